using HarmonyLib;

namespace ValheimDeepWaters
{
    /// <summary>Drives the fishing state machine once per frame for the local player.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                FishingController.UpdateLocalPlayer(__instance);
            }
            catch (System.Exception ex)
            {
                FishingController.ReportError(ex);
            }
        }
    }

    /// <summary>Stops the vanilla weapon attack from starting while a rod is equipped.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class RodAttackSuppressPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!VdwConfig.Enabled.Value) return true;
            if (__instance != Player.m_localPlayer) return true;
            if (!ContentRegistry.IsRod(__instance.GetCurrentWeapon())) return true;
            __result = false;
            return false; // skip vanilla StartAttack entirely
        }
    }

    /// <summary>Stops mouse clicks looking like attacks while a rod is in hand.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class NoVanillaRodControls
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool block, ref bool blockHold)
        {
            if (!VdwConfig.Enabled.Value) return;
            if (__instance != Player.m_localPlayer) return;
            if (!ContentRegistry.IsRod(__instance.GetCurrentWeapon())) return;
            attack = false; attackHold = false; block = false; blockHold = false;
        }
    }

    /// <summary>The vanilla Fishing Rod can't be equipped - trying it says what to do instead.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class VanillaRodBlocked
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!VdwConfig.Enabled.Value) return true;
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "FishingRod") return true;

            if (__instance == Player.m_localPlayer)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    "This old rod is no use here - craft a Deep Waters fishing rod at the workbench.");
            __result = false;
            return false;
        }
    }
}
