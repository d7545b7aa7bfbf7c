// Stand-in for Jotunn's plug-in class, logger and utilities (Jotunn can't be had here): patches the stand-in game where Jotunn hooks in.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.0")]
    public class Main : BaseUnityPlugin
    {
        public static Main Instance;
        public static Harmony Harmony;
        static bool vanillaPrefabsRaised;

        public void Awake()
        {
            Instance = this;
            Harmony = new Harmony("com.jotunn.jotunn");
            Patch("ZNetScene", "Awake", postfix: nameof(ZNetSceneAwake));
            Patch("ObjectDB", "Awake", postfix: nameof(ObjectDBAwake));
            Patch("ZoneSystem", "Start", prefix: nameof(ZoneSystemStart));
            Patch("Game", "Start", postfix: nameof(GameStart));
            Patch("Terminal", "InitTerminal", postfix: nameof(InitTerminal), optional: true);
            Patch("Localization", "SetupLanguage", postfix: nameof(SetupLanguage));
            Patch("Player", "TakeInput", postfix: nameof(TakeInput), optional: true);
            Patch("PlayerController", "TakeInput", postfix: nameof(TakeInput), optional: true);
            Patch("GameCamera", "UpdateMouseCapture", prefix: nameof(Blocked), optional: true);
            foreach (var button in new[] { "GetButton", "GetButtonDown", "GetButtonUp" })
                Patch("ZInput", button, prefix: nameof(ButtonBlocked));
            GUIManager.Instance.CreateCanvases();
            Logger.LogInfo("Jotunn 2.30.0 (stand-in) loaded.");
        }

        void Patch(string type, string method, string prefix = null, string postfix = null, bool optional = false)
        {
            var target = AccessTools.Method(AccessTools.TypeByName(type), method);
            if (target == null) { if (!optional) Logger.LogWarning($"Jotunn: {type}.{method} not found; not hooked"); return; }
            Harmony.Patch(target, prefix != null ? new HarmonyMethod(typeof(Main), prefix) : null, postfix != null ? new HarmonyMethod(typeof(Main), postfix) : null);
        }

        public static void ZNetSceneAwake(ZNetScene __instance) => PrefabManager.Instance.RegisterToZNetScene(__instance);

        public static void ObjectDBAwake(ObjectDB __instance)
        {
            if (!vanillaPrefabsRaised)
            {
                vanillaPrefabsRaised = true;
                PrefabManager.InvokeOnVanillaPrefabsAvailable();
            }
            if (ZNetScene.instance) PrefabManager.Instance.RegisterToZNetScene(ZNetScene.instance);
            ItemManager.Instance.Register(__instance);
            PieceManager.Instance.Register();
            ItemManager.InvokeOnItemsRegistered();
            LocalizationManager.Instance.LoadTranslationFiles();
        }

        public static void ZoneSystemStart() => ZoneManager.InvokeOnVanillaVegetationAvailable();

        public static void GameStart() => SynchronizationManager.Instance.ServerStarted(ZNet.instance == null || ZNet.instance.IsServer());

        public static void InitTerminal() => CommandManager.Instance.RegisterAll();

        public static void SetupLanguage(Localization __instance) => LocalizationManager.Instance.SetupLanguage(__instance, __instance.GetSelectedLanguage());

        public static void TakeInput(ref bool __result) { if (GUIManager.InputBlocked) __result = false; }

        public static bool Blocked() => !GUIManager.InputBlocked;

        // While a mod's panel holds the input, the game's buttons take nothing.
        public static bool ButtonBlocked(ref bool __result)
        {
            if (!GUIManager.InputBlocked) return true;
            __result = false;
            return false;
        }
    }

    public static class Logger
    {
        static readonly BepInEx.Logging.ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
        public static void LogDebug(object data) => Source.LogDebug(data);
        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }

    public static class EventExtensions
    {
        static void Safe(Delegate d, params object[] args)
        {
            if (d == null) return;
            foreach (var h in d.GetInvocationList())
                try { h.DynamicInvoke(args); }
                catch (Exception e) { Logger.LogWarning($"Exception thrown at event {h.Method.DeclaringType?.Name}.{h.Method.Name}: {e.InnerException ?? e}"); }
        }
        public static void SafeInvoke(this Action events) => Safe(events);
        public static void SafeInvoke<T>(this Action<T> events, T arg) => Safe(events, arg);
        public static void SafeInvoke<T>(this EventHandler<T> events, object sender, T args) => Safe(events, sender, args);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod, OnlySyncWhenInstalled }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; }
        public HashSet<string> UpdatedPluginGUIDs { get; }
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization, HashSet<string> updatedPluginGUIDs) { InitialSynchronization = initialSynchronization; UpdatedPluginGUIDs = updatedPluginGUIDs; }
    }
}

// The mod imports this namespace but calls none of its extensions; a type keeps the namespace in the assembly.
namespace Jotunn.Extensions { public static class GameObjectExtensions { } }
