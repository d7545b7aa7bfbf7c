/*
 * Serves as the mod's BepInEx entry point. Awake makes the config folder, moves settings over from
 * the older config file, loads settings, queues content registration for Jotunn's vanilla-prefab
 * event, applies Harmony patches class by class and registers console commands. LateUpdate and
 * OnGUI then drive per-frame work, sending any exception to FishingController.ReportError.
 * OnDestroy unhooks the event and removes the patches.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ValheimDeepWaters;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.jotunn.jotunn", "2.30.0")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "valheimdeepwaters";
    public const string Name = "Valheim: Deep Waters";
    public const string Version = "1.0.5";

    /// <summary>
    /// Set at the start of Awake, so other code must not read these before Awake runs.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    internal static string ConfigDirectory = null!;

    private Harmony? _harmony;

    private void Awake()
    {
        Log = Logger;
        ConfigDirectory = Path.Combine(Paths.ConfigPath, "ValheimDeepWaters");
        Directory.CreateDirectory(ConfigDirectory);
        CustomModels.EnsureFolder();

        // The move comes before VdwConfig.Load so the loaded values come from the moved file.
        // Orphans are dropped after the load so that only settings Load did not bind count as
        // removed.
        bool movedOldConfig = MoveOldConfig();
        VdwConfig.Load(Config);
        if (movedOldConfig) DropRemovedSettings();
        PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;

        _harmony = new Harmony(Guid);
        foreach (var type in typeof(Plugin).Assembly.GetTypes())
        {
            // Only types carrying a HarmonyPatch attribute are processed. Each one gets its own
            // try, so one failing patch class does not stop the others.
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
            try { _harmony.CreateClassProcessor(type).Patch(); }
            catch (Exception e) { Log.LogError($"Failed to apply patch {type.Name}: {e.Message}"); }
        }

        try { CommandRegistry.Initialize(); }
        catch (Exception e) { Log.LogError($"Failed to register console commands: {e.Message}"); }
        Log.LogInfo(Name + " " + Version + " loaded.");
    }

    // One-time move of settings from the older config file, so nothing resets.
    private bool MoveOldConfig()
    {
        try
        {
            var old = Path.Combine(Paths.ConfigPath, "trippy.valheimdeepwaters.cfg");
            // Does nothing if there is no old file or if the current config file already exists,
            // so an existing file is never overwritten.
            if (!File.Exists(old) || File.Exists(Config.ConfigFilePath)) return false;
            File.Move(old, Config.ConfigFilePath);
            Config.Reload();
            Log.LogInfo("Settings moved from trippy.valheimdeepwaters.cfg to valheimdeepwaters.cfg.");
            return true;
        }
        catch (Exception e) { Log.LogWarning("Could not move the old config file: " + e.Message); return false; }
    }

    // Options this version doesn't have anymore are dropped when their old file folds in.
    private void DropRemovedSettings()
    {
        // OrphanedEntries is read by reflection. The method returns early if the property is
        // missing, is not a dictionary, or is empty.
        if (HarmonyLib.AccessTools.Property(typeof(BepInEx.Configuration.ConfigFile), "OrphanedEntries")?.GetValue(Config)
                is not System.Collections.IDictionary orphans || orphans.Count == 0) return;
        orphans.Clear();
        Config.Save();
    }

    private void LateUpdate()
    {
        try
        {
            FishingController.LateUpdateVisuals();
            FlySwarm.Update();
            RainWorms.Update();
            TackleBoxes.UpdateLocal();
            Coolers.UpdateLocal();
            IceDrill.LateUpdate();
        }
        catch (Exception e) { FishingController.ReportError(e); }
    }

    private void OnGUI()
    {
        try
        {
            FishingController.ProcessScrollEvent();
            FishingHud.Draw();
        }
        catch (Exception e) { FishingController.ReportError(e); }
    }

    private void RegisterContent()
    {
        // Unsubscribing first makes registration run at most once, even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;
        try { ContentRegistry.Initialize(); }
        catch (Exception e) { Log.LogError($"Failed to initialize content registry: {e}"); }
    }

    private void OnDestroy()
    {
        // Unsubscribes here too, for the case where the event never fired.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;
        FishingController.Shutdown();
        _harmony?.UnpatchSelf();
    }
}
