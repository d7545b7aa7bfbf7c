/*
 * Spawns shared fly swarms around the local player, re-checking at most once a second. The world
 * is split into 16-unit cells, and each cell has a 150-second time slot shifted by its own offset.
 * A random generator seeded from the cell and slot decides whether a swarm appears, and where, so
 * clients with the same world and server time get the same swarms and fly ids. Spawned records
 * cells already decided for a slot. Gone records fly ids removed here or reported through the
 * routed RPC, so they are not spawned again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Shared fly swarms near the shore in meadows, black forest, swamp and plains: seeded per cell and
/// 150 s window like fish schools, synced over RPC and removed when caught or scared off.
/// </summary>
internal static class FlySwarm
{
    private const float Cell = 16f;
    private const float Window = 150f;
    private const float Reach = 25f;
    private const float SwarmChance = 0.30f;
    private const string Rpc = "VDW_Fly";
    private static readonly Heightmap.Biome FlyBiomes =
        Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

    private static float _nextCheck;
    private static readonly List<FlyCritter> Flies = new();
    private static readonly HashSet<string> Spawned = new();
    private static readonly HashSet<string> Gone = new();

    public static int Count => Flies.Count(f => f != null);

    public static void Update()
    {
        Flies.RemoveAll(f => f == null);
        var local = Player.m_localPlayer;
        // Clear empties Spawned but keeps Gone.
        if (local == null || ZNet.instance == null || !VdwConfig.Enabled.Value || !VdwConfig.SpawnFlies.Value)
        {
            Clear();
            return;
        }
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + 1f;

        // This is checked after the throttle, so wet weather stops new swarms but leaves existing
        // flies alone.
        if (EnvMan.instance == null || EnvMan.IsWet() || WorldGenerator.instance == null || ZoneSystem.instance == null)
            return;

        double now = ZNet.instance.GetTimeSeconds();
        float water = ZoneSystem.instance.m_waterLevel;
        Vector3 pos = local.transform.position;

        // Example: with pos.x = 10, (10-25)/16 floors to -1 and (10+25)/16 floors to 2, so cells
        // -1 to 2 are scanned.
        int minX = Mathf.FloorToInt((pos.x - Reach) / Cell), maxX = Mathf.FloorToInt((pos.x + Reach) / Cell);
        int minZ = Mathf.FloorToInt((pos.z - Reach) / Cell), maxZ = Mathf.FloorToInt((pos.z + Reach) / Cell);
        for (int cx = minX; cx <= maxX; cx++)
            for (int cz = minZ; cz <= maxZ; cz++)
                TrySwarm(cx, cz, now, water, pos);

        // Both sets are reset together once more than 400 keys pile up, so cells may be decided
        // again.
        if (Spawned.Count > 400) { Spawned.Clear(); Gone.Clear(); }
    }

    private static int Hash(int a, int b, int c)
    {
        unchecked
        {
            // Mixes three ints, then scrambles the bits and masks off the sign bit, so the result
            // works both as a seed and with the modulo.
            int h = (int)2166136261 ^ a; h *= 16777619; h ^= b; h *= 16777619; h ^= c; h *= 16777619;
            uint x = (uint)h; x ^= x >> 13; x *= 0x5BD1E995; x ^= x >> 15;
            return (int)(x & 0x7fffffff);
        }
    }

    private static void TrySwarm(int cx, int cz, double now, float water, Vector3 playerPos)
    {
        // Example: a hash remainder of 400 gives a 60 s offset; at now = 1000, (1060)/150 floors
        // to slot 7.
        float offset = Hash(cx, cz, 7) % 1000 / 1000f * Window;
        long slot = (long)Math.Floor((now + offset) / Window);
        string key = $"{cx},{cz},{slot}";
        if (Spawned.Contains(key)) return;
        // Per-cell chance, same for every client at this slot.
        var rng = new System.Random(Hash(cx, cz, (int)slot));
        // A failed draw is recorded, so the cell stays empty for the rest of its slot.
        if (rng.NextDouble() > SwarmChance) { Spawned.Add(key); return; }

        var center = new Vector3((cx + (float)rng.NextDouble()) * Cell, 0f, (cz + (float)rng.NextDouble()) * Cell);
        // An out-of-reach cell is not recorded, so it is retried as the player approaches;
        // reseeding yields the same center.
        if (Vector3.Distance(new Vector3(playerPos.x, 0, playerPos.z), center) > Reach) return;
        Spawned.Add(key);

        if ((WorldGenerator.instance.GetBiome(center) & FlyBiomes) == 0) return;
        float ground = ZoneSystem.instance.GetGroundHeight(center);
        // Only shore ground counts, from half a unit below water level to three above.
        if (ground < water - 0.5f || ground > water + 3f) return;

        var pos = new Vector3(center.x, Mathf.Max(ground, water) + 0.6f + (float)rng.NextDouble() * 0.7f, center.z);
        // Continuing the example: (7+1)*150-60 = 1140, the server-time second this slot ends.
        double gone = (slot + 1) * Window - offset;
        var cloud = FlyCritter.HasCustomModel ? null : FlyCloud.Create(pos, !EnvMan.IsDay());
        int n = 2 + rng.Next(3);          // 2-4 flies share one wing buzz
        for (int i = 0; i < n; i++)
        {
            var off = new Vector3((float)rng.NextDouble() - 0.5f, ((float)rng.NextDouble() - 0.5f) * 0.5f,
                (float)rng.NextDouble() - 0.5f) * 1.2f;
            string fid = key + "," + i;
            // The id is the cell key plus the index, and ids in Gone are skipped.
            if (!Gone.Contains(fid)) Flies.Add(FlyCritter.Create(pos + off, cloud, fid, gone));
        }
    }

    public static void Share(string id, bool caught)
    {
        Gone.Add(id);
        // Target 0 sends the message to every peer.
        if (ZRoutedRpc.instance != null && id.Length > 0)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, id, caught);
    }

    private static void OnFly(long sender, string id, bool caught)
    {
        // The sender has already handled its own fly through Share.
        if (sender == ZNet.GetUID()) return;
        Gone.Add(id);
        foreach (var f in Flies)
        {
            if (f == null || f.Id != id) continue;
            if (caught) UnityEngine.Object.Destroy(f.gameObject);
            else f.FlyAway(false);
        }
    }

    /// <summary>Register the routed RPC once the network exists.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    private static class RegisterRpc
    {
        private static void Postfix()
        {
            ZRoutedRpc.instance?.Register<string, bool>(Rpc, OnFly);
        }
    }
    public static void Clear()
    {
        foreach (var f in Flies) { if (f != null) UnityEngine.Object.Destroy(f.gameObject); }
        Flies.Clear();
        Spawned.Clear();
    }
}
