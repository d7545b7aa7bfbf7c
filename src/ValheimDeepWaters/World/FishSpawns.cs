using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

internal static class FishSpawns
{
    private static SpawnSystemList _list;
    private static bool _built;

    // Native swimming-fish spawns: the mod's fish are cloned from vanilla
    // fish spawns and added to the world SpawnSystem's lists.

    // Freshwater-lake biomes.
    private const Heightmap.Biome FreshwaterBiomes =
        Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain |
        Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

    private static bool _vanillaBiomesRead;

    private static void Build(SpawnSystem sys)
    {
        // Set before any work so an early return or exception never causes a rebuild on each later
        // SpawnSystem Awake.
        _built = true;
        // One donor per habitat (ocean / freshwater), taken from the vanilla
        // fish spawns; fall back to the other habitat's donor.
        SpawnSystem.SpawnData oceanDonor = null, freshDonor = null;
        foreach (SpawnSystem.SpawnData s in sys.m_spawnLists.Where(l => l != null).SelectMany(l => l.m_spawners))
        {
            // Only spawners whose prefab has a Fish component can serve as donors.
            if (s?.m_prefab == null || s.m_prefab.GetComponent<Fish>() == null) continue;
            // Any spawner whose biome mask includes Ocean counts as an ocean donor, even if it
            // also covers land biomes.
            bool fresh = (s.m_biome & Heightmap.Biome.Ocean) == 0;
            if (fresh && freshDonor == null) freshDonor = s;
            if (!fresh && oceanDonor == null) oceanDonor = s;
        }
        if (oceanDonor == null && freshDonor == null)
        {
            // No vanilla fish spawns to copy — our fish stay out of the world.
            Plugin.Log.LogWarning("Fish spawns: no vanilla fish spawns found to copy; Deep Waters fish won't swim in the world.");
            return;
        }

        var host = new GameObject("VDW_FishSpawns");
        // One shared list, kept across scene loads, is attached to every SpawnSystem instead of
        // being rebuilt for each.
        UnityEngine.Object.DontDestroyOnLoad(host);
        _list = host.AddComponent<SpawnSystemList>();

        // A negative density is treated as zero, which disables the spawns.
        float density = Mathf.Max(0f, VdwConfig.SwimmingFishDensity.Value);
        foreach (FishDefinition f in ContentRegistry.Fish.Values)
        {
            if (f.IsVanilla || BossFish.IsBoss(f.Id) || f.IceOnly) continue; // vanilla fish keep their own spawns; bosses and ice-only fish don't swim here
            bool isBait = !string.IsNullOrWhiteSpace(f.CatchBait);
            GameObject prefab = null;
            if (isBait) ContentRegistry.SwimmingBaitfish.TryGetValue(f.Id, out prefab);
            else ContentRegistry.FishItems.TryGetValue(f.Id, out prefab);
            if (prefab == null || prefab.GetComponent<Fish>() == null) continue;

            bool ocean = f.Water == WaterType.Ocean || f.Water == WaterType.DeepOcean;
            // At least one donor exists past the check above, so this is never null.
            SpawnSystem.SpawnData donor = ocean ? oceanDonor ?? freshDonor : freshDonor ?? oceanDonor;

            SpawnSystem.SpawnData sp = donor.Clone();
            sp.m_name = "VDW_" + f.Id;
            sp.m_prefab = prefab;
            sp.m_enabled = true;
            sp.m_biome = ocean ? Heightmap.Biome.Ocean : ParseBiomes(f.Biomes);
            // For example, BiteWeight 4 gives round(3) = 3 spawned and groups of up to 2, while
            // BiteWeight 0 gives 1 and 1.
            sp.m_maxSpawned = f.Legendary ? 1 : Mathf.Clamp(Mathf.RoundToInt(1f + f.BiteWeight / 2f), 1, 4);
            // Groups stay below the spawn cap.
            sp.m_groupSizeMax = f.Legendary ? 1 : Mathf.Max(1, sp.m_maxSpawned - 1);
            // For example, BiteWeight 2 scales the donor's chance by 0.5. Weights near zero are
            // floored at 0.02 rather than never spawning.
            sp.m_spawnChance = donor.m_spawnChance * Mathf.Clamp(f.BiteWeight / 4f, 0.02f, 1f) * density;
            if (isBait)
            {
                // Baitfish school up.
                sp.m_maxSpawned = 6;
                sp.m_groupSizeMin = 3;
                sp.m_groupSizeMax = 5;
                sp.m_spawnChance = donor.m_spawnChance * density;
            }
            // Any ActiveTime other than "Night" or "Day", including null, spawns at both times.
            sp.m_spawnAtDay = !string.Equals(f.ActiveTime, "Night", StringComparison.OrdinalIgnoreCase);
            sp.m_spawnAtNight = !string.Equals(f.ActiveTime, "Day", StringComparison.OrdinalIgnoreCase);
            // Deep-ocean fish need deep water.
            if (f.Water == WaterType.DeepOcean)
                sp.m_minOceanDepth = Mathf.Max(sp.m_minOceanDepth, 15f);
            sp.m_minLevel = sp.m_maxLevel = 1;
            _list.m_spawners.Add(sp);
        }
    }

    // Vanilla fish biomes are read from the world's spawn lists.
    private static void ReadVanillaBiomes(SpawnSystem sys)
    {
        _vanillaBiomesRead = true;
        var biomesByFish = new Dictionary<string, Heightmap.Biome>();
        foreach (SpawnSystem.SpawnData s in sys.m_spawnLists.Where(l => l != null).SelectMany(l => l.m_spawners))
        {
            if (s?.m_prefab == null) continue;
            if (ContentRegistry.FishIdByPrefab.TryGetValue(s.m_prefab.name, out string id))
                biomesByFish[id] = (biomesByFish.TryGetValue(id, out var b) ? b : Heightmap.Biome.None) | s.m_biome;
        }
        // Vanilla fish take their biome list from the spawn lists.
        foreach (FishDefinition f in ContentRegistry.Fish.Values)
        {
            if (!f.IsVanilla || !biomesByFish.TryGetValue(f.Id, out var biomes)) continue;
            f.Biomes.Clear();
            foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
                if (b != Heightmap.Biome.None && (biomes & b) == b && Mathf.IsPowerOfTwo((int)b))
                    f.Biomes.Add(b.ToString());
        }
    }

    private static Heightmap.Biome ParseBiomes(List<string> names)
    {
        var result = Heightmap.Biome.None;
        if (names != null)
            foreach (string n in names)
                if (Enum.TryParse(n, true, out Heightmap.Biome b))
                    result |= b;
        // No/invalid biome list: fall back to the vanilla freshwater set
        // rather than Biome.None.
        return result != Heightmap.Biome.None ? result : FreshwaterBiomes;
    }

    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    private static class SpawnSystemAwakePatch
    {
        private static void Postfix(SpawnSystem __instance)
        {
            try
            {
                // Runs even when fish spawning is disabled, so vanilla fish still get their biome
                // lists.
                if (!_vanillaBiomesRead) ReadVanillaBiomes(__instance);
                if (!VdwConfig.Enabled.Value || !VdwConfig.SpawnSwimmingFish.Value) return;
                if (!_built) Build(__instance);
                // Awake may run again on the same instance, and the list must be added only once.
                if (_list != null && !__instance.m_spawnLists.Contains(_list))
                    __instance.m_spawnLists.Add(_list);
            }
            catch (Exception e)
            {
                // A failure here must not break world loading — fish just
                // won't swim in the world.
                _built = true;
                Plugin.Log.LogError("Fish spawns: failed (" + e.Message + "); fish won't swim in the world.");
            }
        }
    }
}
