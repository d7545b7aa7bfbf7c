using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Local thematic reward for rain fishing: worms can surface on wet ground during rain. There is no sync.
/// </summary>
internal static class RainWorms
{
    // Ground the spawn ray can hit: default geometry, static solids, terrain and build pieces.
    private static readonly int GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

    // max simultaneous ground worms
    private const int MaxWorms = 6;

    private static readonly Heightmap.Biome WormBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest |
        Heightmap.Biome.Swamp | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

    private static readonly List<WormCritter> Worms = new();

    /// <summary>Live count for the inspection GUI.</summary>
    public static int Count => Worms.Count(w => w != null);

    /// <summary>True while the weather is wet.</summary>
    public static bool Raining => EnvMan.instance != null && EnvMan.IsWet();

    private static float _nextSpawn;

    public static void Update()
    {
        Worms.RemoveAll(w => w == null);
        var local = Player.m_localPlayer;
        if (local == null || !VdwConfig.Enabled.Value || !VdwConfig.RainWorms.Value)
        {
            Clear();
            return;
        }
        if (Time.time < _nextSpawn || Worms.Count >= MaxWorms) return;
        _nextSpawn = Time.time + UnityEngine.Random.Range(3f, 7f);

        // Ground worms need rain, a valid biome, the world API (GetBiome) and the worm bait item.
        if (!Raining || WorldGenerator.instance == null || ZoneSystem.instance == null) return;
        if (BaitSources.WormBait == null) return;
        if ((WorldGenerator.instance.GetBiome(local.transform.position) & WormBiomes) == 0) return;  // cold biomes stay bare

        float water = ZoneSystem.instance.m_waterLevel;
        for (int tries = 0; tries < 10; tries++)     // a few casts outward to find dry ground
        {
            var flat = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 16f);
            var from = local.transform.position + new Vector3(flat.x, 30f, flat.y);
            if (!Physics.Raycast(from, Vector3.down, out var hit, 80f, GroundMask)) continue;

            // Skip anything that isn't terrain (a worm must never spawn inside a house), ground at or
            // below the shoreline, and steep faces.
            if (hit.collider.GetComponentInParent<Heightmap>() == null) continue;       // not terrain: skip pieces
            if (hit.point.y < water + 0.3f) continue;                                   // terrain below/at shore
            if (hit.normal.y < 0.8f) continue;

            // Each spawn re-checks rain and biome, so worms stop appearing once you leave either.
            Worms.Add(WormCritter.Create(hit.point, hit.normal));
            return;
        }
    }

    public static void Clear()
    {
        foreach (var w in Worms) { if (w != null) UnityEngine.Object.Destroy(w.gameObject); }
        Worms.Clear();
    }
}
