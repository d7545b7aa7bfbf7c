/*
 * Checks that startup writes the settings file and one JSON file for each of the six content
 * kinds. It also checks that the rod item, the holder piece, the rod recipe and the copper rod
 * entry are registered in the game.
 */
using System.IO;
using System.Linq;
using DeepWatersHost;
using Xunit;

namespace DeepWatersTests;

[Collection("game")]
public sealed class StartTests(GameFixture fixture)
{
    private GameSession Game => fixture.Game;

    [Fact]
    public void TheStartPutsTheModsContentIntoTheGame()
    {
        string config = Path.Combine(Game.GameFolder, "BepInEx", "config");
        Assert.True(File.Exists(Path.Combine(config, "valheimdeepwaters.cfg")));
        foreach (string kind in new[] { "Fish", "Baits", "Rods", "Hooks", "Tackle", "Buffs" })
            Assert.True(File.Exists(Path.Combine(config, "ValheimDeepWaters", kind + ".json")), kind);
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("VDW_FishingRod"));
        Assert.NotNull(ZNetScene.instance.GetPrefab("VDW_RodHolder"));
        Assert.Contains(ObjectDB.instance.m_recipes, r => r.m_item != null && r.m_item.name == "VDW_FishingRod");
        Assert.Contains("rod_copper", Game.Run("vdw_debug listrods"));
    }
}
