/*
 * Crafts and cooks with the mod's items at game stations. Materials are spawned and picked up,
 * stations are built, and crafting, tooltips and carried counts are read back. The rod recipe is
 * also checked directly in ObjectDB for its trophy-fin cost by quality and its required station
 * level.
 */
using System.Linq;
using DeepWatersHost;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class CraftingTests(GameFixture fixture)
{
    // Spawns each "ITEM N" ahead of the player (the game's own cheat) and lets him pick it up.
    private static GameSession Spawn(GameSession game, params string[] items)
    {
        foreach (string item in items) game.Run("spawn " + item);
        // Gives the spawned items time to be picked up before anything needs them.
        game.Run("wait 1");
        return game;
    }

    [Fact]
    public void ARodIsCraftedAtTheWorkbenchAndUpgradedWithMoreDurability()
    {
        var game = Spawn(fixture.Fresh(), "Wood 40", "Copper 6", "LeatherScraps 4");
        game.Run("build piece_workbench");
        game.Run("wait 2");
        Assert.Contains("Crafted Copper Rod", game.Run("craft VDW_FishingRod"));
        // The craft took 2 of the 6 copper, leaving 4.
        Assert.Equal(4, Carried.Count("Copper"));
        Assert.Contains("Durability: 100/100", game.Run("tooltip VDW_FishingRod"));
        // The workbench extension lets the rod be upgraded; durability goes from 100 at quality 1
        // to 125 at quality 2.
        game.Run("build piece_workbench_ext1");
        game.Run("craft VDW_FishingRod upgrade");
        string tip = game.Run("tooltip VDW_FishingRod");
        Assert.Contains("Quality: 2", tip);
        Assert.Contains("Durability: 125/125", tip);
    }

    [Fact]
    public void RodRecipesAskTheTrophyFinOnlyAtTheLastGradeAndNoMoreStationThanThereIs()
    {
        var recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == "VDW_FishingRod");
        var fin = recipe.m_resources.First(r => r.m_resItem.name == "VDW_Mat_trophy");
        // GetAmount by quality: none of the trophy fin for qualities 1 to 3, one for quality 4.
        Assert.Equal(new[] { 0, 0, 0, 1 }, new[] { 1, 2, 3, 4 }.Select(fin.GetAmount));
        // Counts every prefab that extends the workbench, so a quality 4 rod needs the bench's own
        // level plus one for each existing extension and no more.
        int extensions = ZNetScene.instance.m_prefabs.Count(p => p.GetComponent<StationExtension>()?.m_craftingStation?.m_name == "$piece_workbench");
        Assert.Equal(1 + extensions, recipe.GetRequiredStationLevel(4));
    }

    [Fact]
    public void TheCleaningTableTakesAnyOneFishOfItsMaterial()
    {
        var game = Spawn(fixture.Fresh(), "Wood 40", "Flint 4", "Resin 4");
        game.Run("build piece_workbench");
        game.Run("build VDW_CleaningTable");
        Spawn(game, "Fish2 1", "Fish5 1");
        game.Run("use Fish2");
        game.Run("use Fish5");
        game.Run("wait 2");
        // One fish goes into the craft and gives 2 scales, while the other fish stays in the bag.
        Assert.Contains("Crafted Fish Scales", game.Run("craft VDW_Mat_scales"));
        Assert.Equal(2, Carried.Count("VDW_Mat_scales"));
        Assert.Equal(0, Carried.Count("Fish2"));
        // A trollfish gives oil, not scales.
        Assert.Contains("Missing requirements", game.Run("craft VDW_Mat_scales"));
        Assert.Equal(1, Carried.Count("Fish5"));
    }

    [Fact]
    public void ARawFishIsCookedOnTheCookingStation()
    {
        var game = Spawn(fixture.Fresh(), "Stone 10", "Wood 10");
        game.Run("vdw_give trout 1");
        game.Run("build piece_cookingstation");
        // Using the station puts the carried trout on it, which empties the bag of raw trout.
        game.Run("use piece_cookingstation");
        Assert.Equal(0, Carried.Count("VDW_Fish_trout"));
        Assert.Contains("Trout: cooking", game.Run("hover piece_cookingstation"));
        // Waits long enough for it to cook; the next use takes the cooked fish back.
        game.Run("wait 21");
        game.Run("use piece_cookingstation");
        game.Run("wait 1");
        Assert.Equal(1, Carried.Count("VDW_CookedFish_trout"));
        string tip = game.Run("tooltip VDW_CookedFish_trout");
        Assert.Contains("Health: ", tip);
        Assert.Contains("Value: ", tip);
    }
}
