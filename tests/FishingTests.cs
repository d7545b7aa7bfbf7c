using System.Globalization;
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class FishingTests(GameFixture fixture)
{
    private GameSession Game => fixture.Game;

    // A rod (the copper one unless named) in hand, with worms and small hooks in the tackle.
    internal static GameSession RodReady(GameSession game, string rod = "rod", string prefab = "VDW_FishingRod")
    {
        foreach (string line in new[] { "vdw_give " + rod, "vdw_give worm 5", "vdw_give hook_small 5", "equip " + prefab, "press H", "press B" })
            game.Run(line);
        return game;
    }

    // Casts from the shore with vdw_debug catch, sets the hook on "FISH ON!", reels until the fish lands.
    internal static string CatchOne(GameSession game, string fish, bool look = false)
    {
        RodReady(game).Run("go shore");
        return Land(game, fish, look: look);
    }

    // Casts (Attack held for a while) with vdw_debug catch, sets the hook on "FISH ON!" and reels until the fish
    // lands; setting the hook is a chance, as in the game, so it casts again after a miss. With look, what the
    // screen shows as the fight starts is in the text too.
    internal static string Land(GameSession game, string fish, float hold = 1f, bool look = false)
    {
        string seen = "";
        // At most six casts; the loop ends once a catch shows.
        for (int cast = 0; cast < 6 && !seen.Contains("Caught "); cast++)
        {
            game.Run("vdw_debug catch " + fish);
            string now = game.Run("hold Attack") + game.Run("wait " + hold) + game.Run("release Attack");
            // Up to 120 quarter-second waits, 30 s in all, for the bite.
            for (int i = 0; i < 120 && !now.Contains("FISH ON!"); i++) now += game.Run("wait 0.25");
            seen += now + StrikeAndReel(game, look);
        }
        return seen;
    }

    // Sets the hook and reels until the fish lands or the line is in.
    internal static string StrikeAndReel(GameSession game, bool look = false)
    {
        // The press sets the hook; the hold that follows reels.
        string now = game.Run("press Block") + game.Run("hold Block") + (look ? game.Run("screen") : "");
        // Up to 60 s of reeling, ending on a landing, a line reeled in, or a fish lost under the
        // ice.
        for (int i = 0; i < 120 && !now.Contains("Caught ") && !now.Contains("reel in your line") && !now.Contains("out of the hole"); i++)
            now += game.Run("wait 0.5");
        game.Run("release Block");
        return now;
    }

    [Fact]
    public void ACastEndsWithTheFishLandedWeighedAndLogged()
    {
        var game = fixture.Fresh();
        string seen = CatchOne(game, "perch");
        Assert.True(seen.Contains("Caught Perch!"), seen);
        // The fish may be in the bag or dropped near the player, so both are searched.
        var fish = Object.FindObjectsOfType<ItemDrop>().Select(d => d.m_itemData)
            .Concat(Player.m_localPlayer.GetInventory().GetAllItems())
            .First(i => i.m_customData.ContainsKey("vdw_weight_kg"));
        Assert.Equal(ContentRegistry.FishItems["perch"].GetComponent<ItemDrop>().m_itemData.m_shared.m_name, fish.m_shared.m_name);
        // The invariant culture keeps a comma-decimal locale from misreading the weight.
        float kg = float.Parse(fish.m_customData["vdw_weight_kg"], CultureInfo.InvariantCulture);
        Assert.InRange(kg, 0.01f, 5f);
        string perch = ContentRegistry.FishItems["perch"].name;
        game.Run("use " + perch);
        string tip = game.Run("tooltip " + perch);
        Assert.Matches(@"Size: <color=[^>]+>(Small|Medium|Large|Trophy)</color>  \(\d+\.\d kg\)", tip);
        Assert.Contains("Caught by " + Player.m_localPlayer.GetPlayerName(), tip);
        Assert.True(CatchLog.Load(Player.m_localPlayer)["perch"].Count >= 1);
    }

    [Fact]
    public void TheVanillaRodAndACastWithoutBaitAreRefused()
    {
        var game = fixture.Fresh();
        // The vanilla rod goes straight into the bag, as vdw_give hands out only this plug-in's
        // items.
        var oldRod = Player.m_localPlayer.GetInventory().AddItem("FishingRod", 1);
        Assert.Contains("This old rod is no use here", game.Run("equip FishingRod"));
        Assert.False(oldRod.m_equipped);

        game.Run("vdw_give rod");
        game.Run("vdw_give hook_small 1");
        game.Run("equip VDW_FishingRod");
        game.Run("press H");
        // There is a hook but no bait; the extra second lets the refusal show.
        string cast = game.Run("hold Attack") + game.Run("wait 1") + game.Run("release Attack") + game.Run("wait 1");
        Assert.True(cast.Contains("Put bait in your tackle slot"), cast);
        Assert.DoesNotContain("Cast...", cast);
    }
}
