/*
 * Tests drive a fresh game session through text commands and check either the returned command
 * output or what the local player carries. Each test starts from fixture.Fresh(), sets weather or
 * location, moves time forward with "wait" commands, and then asserts on the outcome. The tests
 * run in the "game" collection.
 */
using System.Linq;
using DeepWatersHost;
using UnityEngine;
using Xunit;

namespace DeepWatersTests;

// The world: fish in the water, rain worms, flies, worm mounds and the vanilla gear swap.
[Collection("game")]
public sealed class WorldTests(GameFixture fixture)
{
    /// <summary>
    /// Runs the command, then "wait 1", over and over until the joined output contains wanted or
    /// the tries run out. It returns everything it saw so a failing assertion can show the full
    /// transcript. For example, tries 20 allows at most 20 command-and-wait pairs.
    /// </summary>
    private static string Until(GameSession game, string line, string wanted, int tries)
    {
        string seen = "";
        // The check reads the joined text, so a match from any earlier round stops the loop.
        for (int i = 0; i < tries && !seen.Contains(wanted); i++) seen += game.Run(line) + game.Run("wait 1");
        return seen;
    }

    [Fact]
    public void TheModsFishSwimInTheirOwnWaters()
    {
        var game = fixture.Fresh();
        string meadows = game.Run("spawns");
        foreach (string fish in new[] { "Fish1", "VDW_trout", "VDW_bass", "VDW_bluegill", "VDW_baitfish" }) Assert.Contains(fish, meadows);
        Assert.DoesNotContain("VDW_eikthyr_elver", meadows); // boss fish need a rod
        Assert.DoesNotContain("VDW_mackerel", meadows);
        game.Run("go ocean");
        string ocean = game.Run("spawns");
        Assert.Contains("VDW_mackerel", ocean);
        Assert.DoesNotContain("VDW_trout", ocean);
    }

    [Fact]
    public void ARainWormIsTakenAndTheRestBurrowWhenTheRainStops()
    {
        var game = fixture.Fresh();
        game.Run("weather Rain");
        game.Run("wait 20");
        Assert.Contains("Added", game.Run("use VDW_RainWorm"));
        Assert.Equal(1, Carried.Count("VDW_Bait_worm"));
        game.Run("weather Clear");
        game.Run("wait 4");
        // Four waits after the weather clears must leave no rain worm to hover over.
        Assert.Contains("nothing named", game.Run("hover VDW_RainWorm"));
    }

    [Fact]
    public void AFlyIsCaughtInDryWeatherAtTheShore()
    {
        var game = fixture.Fresh();
        game.Run("weather Clear");
        game.Run("wait 3");
        string seen = Until(game, "use VDW_Fly", "Caught a fly", 20);
        Assert.Contains("Caught a fly", seen);
        // Passing seen as the message prints the whole transcript if no fly bait was carried.
        Assert.True(Carried.Count("VDW_Bait_fly") >= 1, seen);
    }

    [Fact]
    public void AWormMoundPickedInTheRainGivesTwoOrThreeWorms()
    {
        var game = fixture.Fresh();
        game.Run("weather Rain");
        // The mound is picked while it rains, and only then is the weather cleared.
        game.Run("use VDW_Pickable_Worm");
        game.Run("weather Clear");
        for (int i = 0; i < 3; i++) game.Run("use VDW_Bait_worm");
        Assert.InRange(Carried.Count("VDW_Bait_worm"), 2, 3);
    }

    [Fact]
    public void DroppedVanillaGearBecomesTheModsGear()
    {
        var game = fixture.Fresh();
        var bag = Player.m_localPlayer.GetInventory();
        bag.AddItem("FishingRod", 1);
        bag.AddItem("FishingBaitSwamp", 7);
        game.Run("drop FishingRod");
        game.Run("drop FishingBaitSwamp");
        // What lies within reach is picked up again, as in the game: look on the ground and in the bag.
        var drops = Object.FindObjectsOfType<ItemDrop>().Select(d => (Utils.GetPrefabName(d.gameObject), d.m_itemData.m_stack))
            .Concat(bag.GetAllItems().Select(i => (i.m_dropPrefab.name, i.m_stack))).ToList();
        Assert.DoesNotContain(drops, d => d.Item1 == "FishingRod" || d.Item1 == "FishingBaitSwamp");
        Assert.Contains(("VDW_FishingRod", 1), drops);
        Assert.Contains(("VDW_Bait_leech", 7), drops);
    }
}
