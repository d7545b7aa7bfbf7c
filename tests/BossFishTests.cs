using System.Linq;
using DeepWatersHost;
using UnityEngine;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class BossFishTests(GameFixture fixture)
{
    // The antler lure cast in thunder: the omen, the strike, the flare, the boss bar; landed, it leaves
    // its material and, the first time only, its trophy.
    [Fact]
    public void ABossLandedGivesItsMaterialAndASingleTrophy()
    {
        var game = fixture.Fresh();
        var me = Player.m_localPlayer;
        // Drops the trophy record so this landing counts as the first, whatever earlier tests on
        // the shared fixture did.
        me.m_customData.Remove("vdw_trophies");
        foreach (string line in new[] { "vdw_give rod_allfather", "vdw_give lure_antler 5", "spawn VDW_AnglerFlare",
                     "use VDW_AnglerFlare", "equip VDW_Rod_allfather", "press H", "weather Clear" })
            game.Run(line);
        // Under a clear sky nothing answers the lure.
        string clear = game.Run("hold Attack") + game.Run("wait 1") + game.Run("release Attack") + game.Run("wait 3");
        Assert.Contains("Nothing answers the Antler Lure here", clear);
        // The session still exists after a cast nothing took, which is why Boss is read without a
        // null check.
        Assert.Null(FishingController.Session.Boss);
        game.Run("hold Block");
        // Reels the empty line in for at most 40 seconds (80 half-second waits).
        for (int i = 0; i < 80 && FishingController.Session != null; i++) game.Run("wait 0.5");
        Assert.Null(FishingController.Session);
        game.Run("release Block");
        game.Run("weather ThunderStorm");
        float skill = me.GetSkillLevel(Skills.SkillType.Fishing);
        // Skill and zoom are restored after the casts, because tests in the "game" collection
        // share one world.
        me.m_skills.m_levels[Skills.SkillType.Fishing] = 100f;
        for (int i = 0; i < 5; i++) game.Run("scroll -1");
        string seen = "";
        // A seasoned angler watches the tension: he reels while it is low and lets the boss run when it climbs.
        for (int cast = 0; cast < 4 && !seen.Contains("has landed"); cast++)
        {
            string now = game.Run("press H") + game.Run("hold Attack") + game.Run("wait 1") + game.Run("release Attack");
            for (int i = 0; i < 40 && !now.Contains("FISH ON!"); i++) now += game.Run("wait 0.5");
            now += game.Run("press Block") + game.Run("screen");
            // The fight is capped at 180 seconds (600 steps of 0.3 s).
            for (int i = 0; i < 600 && FishingController.Session?.Phase == FishingPhase.Fighting; i++)
                now += game.Run(FishingController.Session.Tension < 70 ? "hold Block" : "release Block") + game.Run("wait 0.3");
            seen += now + game.Run("release Block");
        }
        me.m_skills.m_levels[Skills.SkillType.Fishing] = skill;
        game.Run("resetenv");
        for (int i = 0; i < 5; i++) game.Run("scroll 1");
        Assert.Contains("Lightning stirs beneath the river", seen);
        Assert.Contains("Stormcaller of the Rivers", seen);
        Assert.Contains("I'VE HOOKED THE EIKTHYR ELVER!", seen);
        Assert.Contains("has landed the Eikthyr Elver", seen);
        Assert.Equal(0, Carried.Count("VDW_AnglerFlare"));
        game.Run("use VDW_Trophy_eikthyr_elver");
        game.Run("use VDW_BossMat_eikthyr_elver");
        Assert.Equal(1, Carried.Count("VDW_Trophy_eikthyr_elver"));
        // The material comes as one or two.
        Assert.InRange(Carried.Count("VDW_BossMat_eikthyr_elver"), 1, 2);
        // A second landing: material again, no second trophy.
        string again = BossFish.OnLanded(me, ContentRegistry.Fish["eikthyr_elver"], me.transform.position);
        Assert.Contains("Storm Barbel", again);
        Assert.DoesNotContain("Trophy", again);
    }

    // Each landing adds one to the lure's later requirements (the first keeps its amount) and half the
    // price at the Bog Witch, both up to three times the base.
    [Fact]
    public void ABossLuresCostRisesWithLandingsUpToThreeTimes()
    {
        var game = fixture.Fresh();
        var me = Player.m_localPlayer;
        // Kept so the real landing count can be put back at the end.
        int before = CatchLog.Load(me).TryGetValue("eikthyr_elver", out var log) ? log.Count : 0;
        var recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "VDW_Bait_lure_antler");
        // Sets the landing count, then reads the recipe's amounts in resource order.
        int[] Landed(int n) { game.Run("vdw_debug master eikthyr_elver " + n); return recipe.m_resources.Select(r => r.m_amount).ToArray(); }
        int[] none = Landed(0), one = Landed(1), many = Landed(9);
        Assert.Equal(none[0], one[0]);
        Assert.Equal(none.Skip(1).Select(a => a + 1), one.Skip(1));
        // Nine landings stop at three times the base: a base of 2 gives 6, not 11.
        Assert.Equal(none.Skip(1).Select(a => a * 3), many.Skip(1));

        game.Run("setkey defeated_eikthyr");
        game.Run("go bogwitch");
        Landed(0);
        string price = game.Run("use BogWitch");
        Landed(2);
        price += game.Run("use BogWitch");
        ZoneSystem.instance.m_globalKeys.Remove("defeated_eikthyr");
        Landed(before);
        // Half the base price per landing: 300 + 2 × 150 = 600.
        Assert.Contains("Antler Lure = 300", price);
        Assert.Contains("Antler Lure = 600", price);
    }
}
