using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Which fish a bait takes well, and what kind of bait a fish will go for, both built from the
/// real filter logic (<see cref="Lures.Takes"/>) rather than a fixed list. Shown on the bait
/// tooltip, backed by the catch log, so fish you haven't caught stay hidden.
/// </summary>
internal static class BaitTargets
{
    /// <summary>The fish this bait takes well, ordered by name.</summary>
    public static List<FishDefinition> FishFor(BaitDefinition bait)
    {
        // A boss lure names its one quarry: the boss fish.
        if (BossFish.ForLure(bait.Id) is { } bossInfo)
        {
            // A boss lure whose fish isn't registered names no fish, so its tooltip is left as it
            // is.
            return ContentRegistry.Fish.TryGetValue(bossInfo.FishId, out var bossFish)
                ? new List<FishDefinition> { bossFish } : new List<FishDefinition>();
        }

        // Every non-boss fish without an exclusive bait of its own that takes this one.
        return ContentRegistry.Fish.Values
            .Where(f => !BossFish.IsBoss(f.Id) && string.IsNullOrWhiteSpace(f.CatchBait)
                        && Lures.Takes(f, bait))
            .OrderBy(f => f.Name)
            .ToList();
    }

    /// <summary>The bait kinds a fish prefers.</summary>
    public static string BaitsFor(FishDefinition fish)
    {
        // Only baits the registry knows. A fish with no resolvable preference shows up to two
        // baits that reach it.
        var names = fish.PreferredBaits
            .Where(id => ContentRegistry.Baits.ContainsKey(id))
            .Select(id => ContentRegistry.Baits[id].Name)
            .ToList();
        // No registered preference. The fallback takes the first two baits that reach the fish, in
        // the registry's own order, not by name.
        if (names.Count == 0)
        {
            names = ContentRegistry.Baits.Values
                .Where(b => Lures.Takes(fish, b))
                .Take(2)
                .Select(b => b.Name)
                .ToList();
        }
        // Empty when no bait reaches the fish at all.
        return string.Join(", ", names);
    }

    /// <summary>The catch hints on a bait's tooltip: the fish it takes well, as far as you know
    /// them. Not-yet-caught fish are only counted.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
    {
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
    })]
    private static class BaitTooltip
    {
        // Runs after every item tooltip. Only a known, non-trailer bait that takes at least one
        // fish gets the extra lines.
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            string name = item?.m_shared?.m_name;
            // Trailers get no catch hints of their own.
            if (name == null || !ContentRegistry.BaitByItemName.TryGetValue(name, out var bait)
                || bait.Trailer)
            {
                return;
            }
            var fish = FishFor(bait);
            if (fish.Count == 0)
            {
                return;
            }
            // With no local player there is no log, so every fish counts as unknown.
            var log = Player.m_localPlayer != null
                ? CatchLog.Load(Player.m_localPlayer) : new Dictionary<string, CatchEntry>();
            // What's known comes first by name; the rest are a count.
            var known = fish.Where(f => log.ContainsKey(f.Id)).Select(f => f.Name).ToList();
            int unknown = fish.Count - known.Count;
            string what = string.Join(", ", known);
            if (unknown > 0)
            {
                // Three fish with only Perch caught gives "Perch, ??? (2 more)". One uncaught fish
                // alone gives "???", with no leading comma.
                what += (what.Length > 0 ? ", " : "") + (unknown == 1 ? "???" : $"??? ({unknown} more)");
            }
            __result += "\n\n<color=orange>Catches:</color> " + what +
                        "\n<size=85%>Other fish only rarely take it.</size>";
        }
    }
}
