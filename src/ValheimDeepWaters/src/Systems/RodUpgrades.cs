using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// A fishing rod gains quality levels through its upgrade recipe. Each level above the first
/// raises cast distance, line capacity, line strength, reel speed, power and hook bonus, and
/// lowers the stamina used while reeling.
/// </summary>
internal static class RodUpgrades
{
    public const int MaxLevel = 4;

    // ---- Upgrading a rod --------------------------------------------------------------------

    public const float DurabilityPerLevel = 0.25f;

    // ---- How each level reads (the base rod × these factors per level above the first) ------

    private static readonly Dictionary<string, int> StationMax = new();

    private const float Cast = 0.05f, Line = 0.12f, Strength = 1.5f, Reel = 0.04f,
        PowerUp = 0.07f, Hook = 0.01f, Stamina = 0.03f;

    /// <summary>A rod's stats at its quality - the base rod, multiplied up.</summary>
    public static RodDefinition Scaled(RodDefinition rod, int level)
    {
        var steps = Mathf.Clamp(level, 1, MaxLevel) - 1;
        if (steps == 0) return rod;
        var s = rod.Copy();
        s.CastDistance *= 1f + Cast * steps;
        s.LineCapacity *= 1f + Line * steps;
        s.BreakTension = Mathf.Min(99.5f, rod.BreakTension + Strength * steps);
        s.ReelSpeed *= 1f + Reel * steps;
        s.Power *= 1f + PowerUp * steps;
        s.HookBonus += Hook * steps;
        s.StaminaUse *= 1f - Stamina * steps;
        return s;
    }

    public static string Stats(RodDefinition r) =>
        $"Cast: {r.CastDistance:0} m\n" +
        $"Line: {r.LineCapacity:0} m\n" +
        $"Line strength: {r.BreakTension:0.#}\n" +
        $"Reel speed: {r.ReelSpeed:0.0} m/s\n" +
        $"Power: {r.Power:0.##}\n" +
        $"Hook bonus: +{r.HookBonus * 100f:0}%\n" +
        $"Reel stamina: {r.StaminaUse * 100f:0}%";

    // ---- Station level and tooltip -----------------------------------------------------------

    /// <summary>A rod recipe never asks for a higher station level than the station can reach.</summary>
    [HarmonyPatch(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel))]
    private static class StationLevelCap
    {
        // only rod recipes are capped
        private static void Postfix(Recipe __instance, ref int __result)
        {
            if (__instance.m_item == null || __instance.m_craftingStation == null) return;
            if (ContentRegistry.GetRod(__instance.m_item.m_itemData) == null) return;
            __result = Mathf.Min(__result, MaxStationLevel(__instance.m_craftingStation));
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
        { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    private static class RodTooltip
    {
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            var rod = ContentRegistry.GetRod(item);
            if (rod == null) return;
            __result += "\n\n" + Stats(Scaled(rod, qualityLevel));
            // a rod that can still be upgraded says how far, and what the last level needs
            if (rod.Upgrade.Count > 0 && qualityLevel < MaxLevel)
                __result += $"\n<size=85%>Upgrades to level {MaxLevel}{(qualityLevel == MaxLevel - 1 ? "; the last level needs a Trophy Fin" : "")}.</size>";
        }
    }

    /// <summary>The highest level a station can reach: one plus the number of extensions known for
    /// it, cached per station once the scene is loaded.</summary>
    private static int MaxStationLevel(CraftingStation station)
    {
        if (StationMax.TryGetValue(station.m_name, out var max)) return max;
        if (ZNetScene.instance == null) return 99;
        var extensions = ZNetScene.instance.m_prefabs.Select(p => p ? p.GetComponent<StationExtension>() : null)
            .Count(e => e != null && e.m_craftingStation != null && e.m_craftingStation.m_name == station.m_name);
        return StationMax[station.m_name] = 1 + extensions;
    }

    /// <summary>Rods carried in the inventory or the tackle box that can still be upgraded have
    /// their recipe counted as known, so the upgrade shows up at the station.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
    private static class CarriedRodsKnown
    {
        private static readonly System.Reflection.FieldInfo Known =
            AccessTools.Field(typeof(Player), "m_knownRecipes");

        private static void Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || ObjectDB.instance == null) return;
            if (Known?.GetValue(__instance) is not HashSet<string> set) return;
            foreach (var item in __instance.GetInventory().GetAllItems().Concat(Tackle.Get(__instance).GetAllItems()))
            {
                if (ContentRegistry.GetRod(item) == null || item.m_quality >= item.m_shared.m_maxQuality) continue;
                var rec = ObjectDB.instance.GetRecipe(item);
                if (rec != null && rec.m_enabled) set.Add(rec.m_item.m_itemData.m_shared.m_name);
            }
        }
    }
}
