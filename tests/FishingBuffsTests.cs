using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class FishingBuffsTests(GameFixture fixture)
{
    private static Player Me => Player.m_localPlayer;

    private static float Bite(Vector3? at = null) => FishingBuffs.Total(Me, "BiteSpeed", at);

    private static void ClearBuffs()
    {
        // The list is copied first, so removing effects doesn't change the collection the loop
        // walks.
        foreach (var se in Me.GetSEMan().GetStatusEffects().OfType<SE_FishingBuff>().ToList()) Me.GetSEMan().RemoveStatusEffect(se, true);
    }

    // A mead drunk shows on the player and adds its bite (one of its kind at a time); a totem built close by adds its own each second,
    // and lets it lapse once the player walks off.
    [Fact]
    public void AMeadAndATotemAddTheirBiteToTheTotal()
    {
        var game = fixture.Fresh();
        ClearBuffs();
        // The starting bite is read first, so each assert tests what was added, not an absolute
        // value.
        float bite = Bite();
        game.Run("vdw_give buff_angler_minor");
        game.Run("useitem VDW_Buff_angler_minor");
        Assert.Contains("Minor Angler's Mead", game.Run("screen"));
        Assert.Equal(bite + 0.1f, Bite(), 3);
        // One angler's mead at a time.
        game.Run("vdw_give buff_angler_medium");
        Assert.Contains("can't consume this yet", game.Run("useitem VDW_Buff_angler_medium"));
        Assert.Equal(bite + 0.1f, Bite(), 3);

        // Materials for the workbench and the totem are spawned and picked up.
        foreach (string item in new[] { "Wood 10", "FineWood 10", "ElderBark 4", "Guck 2" })
        {
            game.Run("spawn " + item);
            game.Run("use " + item.Split(' ')[0]);
        }
        // Pieces already standing are noted, so only those built here are destroyed at the end.
        var before = Object.FindObjectsOfType<Piece>().ToHashSet();
        game.Run("build piece_workbench");
        game.Run("go log");
        game.Run("build VDW_Buff_totem_fisher");
        game.Run("wait 2");
        // The mead's 0.1 and the totem's 0.15 make 0.25.
        Assert.Equal(bite + 0.25f, Bite(), 3);
        game.Run("go ocean");
        game.Run("wait 5");
        // Five seconds on the ocean and the totem has lapsed; only the mead's 0.1 is left.
        Assert.Equal(bite + 0.1f, Bite(), 3);
        foreach (var piece in Object.FindObjectsOfType<Piece>().Except(before)) Object.Destroy(piece.gameObject);
        ClearBuffs();
    }

    // A chum is set down on the bank, never in the water; its bucket draws within its radius and is
    // gone with its time.
    [Fact]
    public void AChumBucketDrawsWithinItsRadiusUntilItsTimeIsUp()
    {
        var game = fixture.Fresh();
        game.Run("vdw_give buff_chum_basic");
        // Facing the water makes the use aim at it, which is refused.
        Me.transform.rotation = Quaternion.LookRotation(Vector3.right); // facing the water from the shore
        Assert.Contains("not in the water", game.Run("useitem VDW_Buff_chum_basic"));
        game.Run("go log");
        Assert.Contains("You set down the Chum Bucket", game.Run("useitem VDW_Buff_chum_basic"));
        Assert.Contains("Chumming the water for 4:5", game.Run("hover VDW_ChumPlaced_chum_basic"));
        Vector3 bucket = ChumBuckets.Active.Single().transform.position;
        // The radius lies between 19 and 21 m: 0.15 inside it, nothing beyond.
        Assert.Equal(0.15f, ChumBuckets.Total("BiteSpeed", bucket + Vector3.right * 19f), 3);
        Assert.Equal(0f, ChumBuckets.Total("BiteSpeed", bucket + Vector3.right * 21f));
        // The 297 seconds of world time and the four-second wait take the bucket past the time its
        // hover showed.
        ZNet.instance.m_netTime += 297; // world time passes, as in a sleep
        game.Run("wait 4");
        Assert.Contains("nothing named", game.Run("hover VDW_ChumPlaced_chum_basic"));
        Assert.Equal(0f, ChumBuckets.Total("BiteSpeed", bucket));
    }

    // The horn is blown without being used up, then rests half an hour: a blow is refused until then, or until vdw_debug horn rests it.
    [Fact]
    public void TheHornRestsAfterABlow()
    {
        var game = fixture.Fresh();
        ClearBuffs();
        game.Run("vdw_give buff_relic_horn");
        Assert.Contains("You sound the Horn of Ægir", game.Run("useitem VDW_Buff_relic_horn"));
        var horn = Me.GetInventory().GetAllItems().Single(i => HornOfAegir.IsHorn(i));
        Assert.True(horn.m_customData.ContainsKey("vdw_horn_ready"));
        // Buffs were cleared, so the horn's 0.5 is the whole total.
        Assert.Equal(0.5f, Bite(), 3);
        Assert.Contains("The horn needs to rest", game.Run("useitem VDW_Buff_relic_horn"));
        Assert.Contains("rested", game.Run("vdw_debug horn"));
        Assert.Contains("You sound the Horn of Ægir", game.Run("useitem VDW_Buff_relic_horn"));
        // Half an hour is 1800 s: after 1790 s the horn still rests, and the 10 s left show as 1
        // min.
        ZNet.instance.m_netTime += 1790;
        Assert.Contains("again in 1 min", game.Run("useitem VDW_Buff_relic_horn"));
        // 20 s more is past 1800 s, so the horn sounds again.
        ZNet.instance.m_netTime += 20;
        Assert.Contains("You sound the Horn of Ægir", game.Run("useitem VDW_Buff_relic_horn"));
        Assert.Single(Me.GetInventory().GetAllItems(), i => HornOfAegir.IsHorn(i));
        ClearBuffs();
    }
}
