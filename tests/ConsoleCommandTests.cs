/*
 * Runs the mod's two console commands through the host's console. vdw_give is refused unless dev
 * commands are on; otherwise it adds each kind of item by a short name and answers unknown or
 * missing names. vdw_debug tokens writes the English translation template as JSON holding one key
 * per token.
 */
using System.IO;
using System.Linq;
using DeepWatersHost;
using ValheimDeepWaters;
using Xunit;

namespace DeepWatersTests;

// vdw_give and vdw_debug, typed in the console as the host starts the game.
[Collection("game")]
public sealed class ConsoleCommandTests(GameFixture fixture)
{
    /// <summary>
    /// Names each carried item by its drop prefab, or by its shared name when it has no prefab.
    /// </summary>
    internal static string[] Bag() => Player.m_localPlayer.GetInventory().GetAllItems()
        .Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray();

    [Fact]
    public void VdwGiveIsACheatAndGivesEveryKindOfItem()
    {
        GameSession game = fixture.Fresh();
        // The fixture turns dev commands on once at start, so this press turns them off and the
        // finally turns them back on for later tests.
        game.Run("devcommands");
        try { Assert.Contains("'vdw_give' is not valid in the current context.", game.Run("vdw_give rod")); }
        finally { game.Run("devcommands"); }
        // The refused give added nothing.
        Assert.Empty(Bag());

        foreach (string what in new[] { "rod_silver", "hook_small", "tackle_reel_bronze", "tacklebox_t1", "cooler_c1", "buff_angler_minor", "worm 10", "trout", "perch" })
            Assert.Contains("Added ", game.Run("vdw_give " + what));
        // The bag keeps the order of the gives; tacklebox_t1 becomes VDW_TackleChest_t1, and the
        // perch is named through the registry.
        Assert.Equal(new[] { "VDW_Rod_silver", "VDW_Hook_small", "VDW_Tackle_reel_bronze", "VDW_TackleChest_t1", "VDW_Cooler_c1",
            "VDW_Buff_angler_minor", "VDW_Bait_worm", "VDW_Fish_trout", ContentRegistry.FishItems["perch"].name }, Bag());
        Assert.Contains("Unknown item.", game.Run("vdw_give nonsense"));
        Assert.Contains("Usage: vdw_give", game.Run("vdw_give"));
    }

    [Fact]
    public void VdwDebugTokensWritesTheTranslationTemplate()
    {
        string said = fixture.Fresh().Run("vdw_debug tokens");
        string path = Path.Combine(Plugin.ConfigDirectory, "translation_template_English.json");
        Assert.Contains("Wrote " + Loc.English.Count + " tokens to " + path, said);
        string json = File.ReadAllText(path);
        Assert.Contains("\"vdw_plaque_trout\": \"Trout Gold Plaque\"", json);
        // The file's key count equals Loc.English.Count, so every English token is written once.
        Assert.Equal(Loc.English.Count, Newtonsoft.Json.Linq.JObject.Parse(json).Count);
    }
}
