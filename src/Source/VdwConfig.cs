/*
 * Binds the mod's BepInEx settings and exposes them as static entries, along with paths to its
 * JSON data files and a helper for weight text. Load must run once with the plugin's ConfigFile
 * before any entry is read, because every field holds null until then; Units guards against that
 * by falling back to kilograms. Gameplay and world settings go through Server, which marks them
 * admin-only, while HUD, sound, key and interface settings are bound directly without that flag.
 * Changing SeparateTackle at runtime calls Tackle.ApplySeparateSetting through its SettingChanged
 * handler.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimDeepWaters;

internal static class VdwConfig
{
    /// <summary>
    /// Declared with null! because they are only assigned in Load; reading .Value on one before
    /// that throws a NullReferenceException.
    /// </summary>
    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<bool> ShowHud = null!;
    public static ConfigEntry<float> HudScale = null!;
    public static ConfigEntry<float> ReelVolume = null!;
    public static ConfigEntry<float> RodWear = null!;
    public static ConfigEntry<bool> SeparateTackle = null!;
    public static ConfigEntry<bool> SpawnSwimmingFish = null!;
    public static ConfigEntry<float> SwimmingFishDensity = null!;
    public static ConfigEntry<bool> SpawnWormMounds = null!;
    public static ConfigEntry<float> WormMoundDensity = null!;
    public static ConfigEntry<bool> RainWorms = null!;
    public static ConfigEntry<bool> SpawnFlies = null!;
    /// <summary>
    /// Several shortcuts share one declaration, but Load assigns each of them separately.
    /// </summary>
    public static ConfigEntry<KeyboardShortcut> CycleBaitKey = null!, CycleHookKey = null!, LogKey = null!;
    public static ConfigEntry<KeyboardShortcut> RodKey = null!, TackleBoxKey = null!, TackleBoxSetDownKey = null!;
    public static ConfigEntry<string> TacklePanelPosition = null!;
    public static ConfigEntry<KeyboardShortcut> MoveHudKey = null!;
    public static ConfigEntry<string> HudPosColumn = null!, HudPosDials = null!, HudPosHints = null!, HudPosBoss = null!;
    public static ConfigEntry<float> HudSizeColumn = null!, HudSizeDials = null!, HudSizeHints = null!, HudSizeBoss = null!;

    /// <summary>
    /// Load uses the named enum values Kilograms, MouseWheel and AltMouseWheel as defaults, and
    /// Units compares against Pounds.
    /// </summary>
    public static ConfigEntry<WeightUnit> WeightUnits = null!;
    public static ConfigEntry<StepControl> DragControl = null!, ReelSpeedControl = null!;

    /// <summary>
    /// Each path is rebuilt from Plugin.ConfigDirectory on every access instead of being cached.
    /// </summary>
    public static string FishFile => System.IO.Path.Combine(Plugin.ConfigDirectory, "Fish.json");
    public static string BaitFile => System.IO.Path.Combine(Plugin.ConfigDirectory, "Baits.json");
    public static string RodsFile => System.IO.Path.Combine(Plugin.ConfigDirectory, "Rods.json");
    public static string HooksFile => System.IO.Path.Combine(Plugin.ConfigDirectory, "Hooks.json");
    public static string TackleFile => System.IO.Path.Combine(Plugin.ConfigDirectory, "Tackle.json");
    public static string BuffsFile => System.IO.Path.Combine(Plugin.ConfigDirectory, "Buffs.json");

    // Multiplayer settings are flagged IsAdminOnly, so when the server has the mod - players are
    // asked to - only it can change the value, and it takes over every client.
    private static ConfigEntry<T> Server<T>(ConfigFile cfg, string section, string key, T value, string description) =>
        cfg.Bind(section, key, value, new ConfigDescription(
            description + " (Set by the server in multiplayer.)", null,
            new ConfigurationManagerAttributes { IsAdminOnly = true }));

    public static void Load(ConfigFile cfg)
    {
        // Server appends the multiplayer note to the description and flags the entry admin-only;
        // per-player entries such as ShowHud call cfg.Bind directly.
        Enabled = Server(cfg, "1 General", "Enabled", true, "Master toggle for the mod.");
        ShowHud = cfg.Bind("1 General", "Show Fishing HUD", true, "Show the bait, tension, line and drag HUD.");
        HudScale = cfg.Bind("1 General", "HUD Scale", 0.85f, "Size of the fishing HUD and catch log. 1 = same scale as Valheim's own UI.");
        ReelVolume = cfg.Bind("1 General", "Reel Sound Volume", 0.5f, "Volume of the reel clicking while you reel (0-1).");
        RodWear = Server(cfg, "1 General", "Rod Wear", 1f, "How fast rods lose durability while fighting a fish. 0 = rods never wear.");
        SeparateTackle = Server(cfg, "1 General", "Reels, Lines and Floats", true, "Reels, lines and floats are tackle of their own, in their own slots on the tackle screen. Off: a rod fishes with its own reel and line as before, reels and lines can't be crafted, and floats are used like a mead for a while.");
        // The handler is subscribed after Bind returns, so it follows every later change of the
        // value, while the value loaded during binding does not trigger it.
        SeparateTackle.SettingChanged += (_, _) => Tackle.ApplySeparateSetting();
        SpawnSwimmingFish = Server(cfg, "2 World", "Spawn Swimming Fish", true, "Deep Waters fish swim in lakes, rivers and the sea in their own biomes. Species seen near your float are likelier to bite.");
        SwimmingFishDensity = Server(cfg, "2 World", "Swimming Fish Density", 1f, "Multiplies how often Deep Waters fish spawn in the world.");
        SpawnWormMounds = Server(cfg, "2 World", "Spawn Worm Mounds", true, "Wriggling soil you can dig up for worms, growing where red mushrooms do. Only appears in newly generated areas.");
        WormMoundDensity = Server(cfg, "2 World", "Worm Mound Density", 0.5f, "How many worm mounds grow compared to red mushrooms (1 = as many, 0.5 = half as many). Newly generated areas only.");
        RainWorms = Server(cfg, "2 World", "Rain Worms", true, "When it rains, worms come up out of the ground around you to pick up.");
        SpawnFlies = Server(cfg, "2 World", "Spawn Flies", true, "Flies buzz along shorelines in dry weather (fireflies at night); walk up and use them to catch fly bait.");
        CycleBaitKey = cfg.Bind("3 Controls", "Cycle Bait Key", new KeyboardShortcut(KeyCode.B), "Swaps in the next bait you're carrying.");
        CycleHookKey = cfg.Bind("3 Controls", "Cycle Hook Key", new KeyboardShortcut(KeyCode.H), "Swaps in the next hook you're carrying.");
        LogKey = cfg.Bind("3 Controls", "Catch Log Key", new KeyboardShortcut(KeyCode.J), "Opens the catch log.");
        // KeyboardShortcut takes the main key first and modifiers after, so this is Alt+F;
        // TackleBoxSetDownKey is Shift+K and shares K with TackleBoxKey, which is K alone.
        RodKey = cfg.Bind("3 Controls", "Rod Key", new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt), "Takes the rod in your tackle's rod slot in hand, or puts it away.");
        TackleBoxKey = cfg.Bind("3 Controls", "Tackle Box Key", new KeyboardShortcut(KeyCode.K), "Opens (or closes) the tackle box you're wearing.");
        TackleBoxSetDownKey = cfg.Bind("3 Controls", "Tackle Box Set Down Key", new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift), "Sets the tackle box you're wearing down as a chest (Shift+E on it picks it up again).");
        WeightUnits = cfg.Bind("4 Interface", "Weight Unit", WeightUnit.Kilograms, "Show fish weights in kilograms or pounds. Item descriptions update after a restart.");
        // An empty string means default placement beside the inventory; any other value is
        // whatever the tackle screen stores when it is dragged.
        TacklePanelPosition = cfg.Bind("4 Interface", "Tackle Screen Position", "", "Where the tackle screen sits beside the inventory, set by dragging it. Empty: beside the inventory. Double-clicking its title also resets it.");
        // Bound under "3 Controls" even though it is listed among the interface settings: the
        // section string, not the order of the calls, decides where an entry is grouped.
        MoveHudKey = cfg.Bind("3 Controls", "Move HUD Key", new KeyboardShortcut(KeyCode.U, KeyCode.LeftAlt), "Turns the fishing HUD's move mode on and off: drag its parts where you want them, double-click one to put it back, Escape or this key again to finish.");
        // The four HUD position entries follow the same pattern, where an empty string means no
        // offset from the part's usual place.
        HudPosColumn = cfg.Bind("4 Interface", "HUD Position: Bait and Line", "", "Where the bait, tension and line panels sit on screen, set in the HUD's move mode (Move HUD Key): an offset from its usual place, in HUD units. Empty: its usual place.");
        HudPosDials = cfg.Bind("4 Interface", "HUD Position: Drag and Reel", "", "Where the drag and reel dials sit on screen, set in the HUD's move mode (Move HUD Key): an offset from its usual place, in HUD units. Empty: its usual place.");
        HudPosHints = cfg.Bind("4 Interface", "HUD Position: Key Hints", "", "Where the key hints sit on screen, set in the HUD's move mode (Move HUD Key): an offset from its usual place, in HUD units. Empty: its usual place.");
        HudPosBoss = cfg.Bind("4 Interface", "HUD Position: Boss Bar", "", "Where a boss fish's bar sits on screen, set in the HUD's move mode (Move HUD Key): an offset from its usual place, in HUD units. Empty: its usual place.");
        // One range object is shared by all four size entries; BepInEx clamps values to 0.5–2 with
        // it, so a size of 3 in the file becomes 2.
        var hudSizeRange = new AcceptableValueRange<float>(0.5f, 2f);
        HudSizeColumn = cfg.Bind("4 Interface", "HUD Size: Bait and Line", 1f, new ConfigDescription("Size of the bait, tension and line panels, on top of HUD Scale. Also set in the HUD's move mode (mouse wheel over it, or its corner handle).", hudSizeRange));
        HudSizeDials = cfg.Bind("4 Interface", "HUD Size: Drag and Reel", 1f, new ConfigDescription("Size of the drag and reel dials, on top of HUD Scale. Also set in the HUD's move mode (mouse wheel over it, or its corner handle).", hudSizeRange));
        HudSizeHints = cfg.Bind("4 Interface", "HUD Size: Key Hints", 1f, new ConfigDescription("Size of the key hints, on top of HUD Scale. Also set in the HUD's move mode (mouse wheel over it, or its corner handle).", hudSizeRange));
        HudSizeBoss = cfg.Bind("4 Interface", "HUD Size: Boss Bar", 1f, new ConfigDescription("Size of a boss fish's bar, on top of HUD Scale. Also set in the HUD's move mode (mouse wheel over it, or its corner handle).", hudSizeRange));
        // The defaults give drag the plain mouse wheel and reel speed Alt plus the wheel, so the
        // two controls don't collide out of the box.
        DragControl = cfg.Bind("3 Controls", "Drag Control", StepControl.MouseWheel, "What sets the drag while the rod is out: the mouse wheel, Alt + mouse wheel, or the mouse side buttons (Mouse 5 up, Mouse 4 down). If drag and reel speed use the same control, drag gets it.");
        ReelSpeedControl = cfg.Bind("3 Controls", "Reel Speed Control", StepControl.AltMouseWheel, "What sets the reel speed while the rod is out: the mouse wheel, Alt + mouse wheel, or the mouse side buttons (Mouse 5 up, Mouse 4 down). Shift always reels at full speed.");
    }
}

// Fish weights can be shown in kilograms (the default) or pounds.
internal static class Units
{
    /// <summary>
    /// For example, 3.5 kg × 2.20462 ≈ 7.716, which Kg shows as "7.7 lbs" with its default format.
    /// </summary>
    private const float LbsPerKg = 2.20462f;
    /// <summary>
    /// The unit is read on every call, so a change affects strings formatted afterwards; before
    /// Load the entry is null and kilograms are used.
    /// </summary>
    private static bool Pounds => VdwConfig.WeightUnits != null && VdwConfig.WeightUnits.Value == WeightUnit.Pounds;

    /// <summary>
    /// ToString(format) uses the current culture, so the decimal separator here follows the
    /// player's locale.
    /// </summary>
    public static string Kg(float kg, string format = "0.0") =>
        Pounds ? $"{(kg * LbsPerKg).ToString(format)} lbs" : $"{kg.ToString(format)} kg";

    /// <summary>
    /// "0.#" drops a trailing zero: Range(2, 5) gives "2–5 kg", or "4.4–11 lbs" in pounds, since
    /// 11.0231 rounds to "11".
    /// </summary>
    public static string Range(float minKg, float maxKg, string format = "0.#") =>
        Pounds ? $"{(minKg * LbsPerKg).ToString(format)}–{(maxKg * LbsPerKg).ToString(format)} lbs"
               : $"{minKg.ToString(format)}–{maxKg.ToString(format)} kg";
}
