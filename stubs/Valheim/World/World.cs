// Stand-in for Valheim's world (WorldGenerator, Heightmap, ZoneSystem, water, EnvMan, events, spawning): a small made-up map.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A fixed, hand-laid map replaces world generation. WorldGenerator answers biome and ground height
/// from distances to a few centres. ZoneSystem loads the zones around the local player, placing
/// vegetation seeded by the zone id and adding a SpawnSystem for each new zone. EnvMan picks
/// weather per biome and time slot unless a debug name or the current RandEventSystem event forces
/// one. Each static instance is set in Awake and cleared in OnDestroy only while it still points to
/// the same object.
/// </summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int _x, int _y) { x = _x; y = _y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895
    }

    public Biome m_biome;
    public static Biome FindBiome(Vector3 point) => WorldGenerator.Map.BiomeAt(point.x, point.z);
    public Biome GetBiome(Vector3 point) => FindBiome(point);
    public static float GetHeight(Vector3 point) => WorldGenerator.Map.GroundAt(point.x, point.z);
}

// The made-up map. Shore along x = 0 (Meadows land at x < 0, water deepening at x > 0, Ocean from x = 150);
// a Swamp around (0, 1000); a frozen Mountain lake around (0, 2000); Black Forest around (-3000, 0); Deep North around (0, 5000);
// Plains, Mistlands and Ashlands shores (the same shore) around (0, -1000), (0, -2000), (0, -3000).
public class WorldGenerator
{
    public static WorldGenerator instance;
    public static readonly WorldGenerator Map = new WorldGenerator();
    public const float Water = 30f;
    public static readonly Vector3 LakeCenter = new Vector3(0f, Water, 2000f);
    public const float LakeRadius = 30f;
    public static readonly Vector3 SwampCenter = new Vector3(0f, 0f, 1000f);
    public static readonly Vector3 ForestCenter = new Vector3(-3000f, 0f, 0f);
    public static readonly Vector3 NorthCenter = new Vector3(0f, 0f, 5000f);

    public static readonly (Vector3 center, Heightmap.Biome biome)[] Shores =
    {
        (new Vector3(0f, 0f, -1000f), Heightmap.Biome.Plains), (new Vector3(0f, 0f, -2000f), Heightmap.Biome.Mistlands),
        (new Vector3(0f, 0f, -3000f), Heightmap.Biome.AshLands),
    };

    static float Dist(float x, float z, Vector3 c) => Mathf.Sqrt((x - c.x) * (x - c.x) + (z - c.z) * (z - c.z));

    public Heightmap.Biome GetBiome(Vector3 point) => BiomeAt(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy) => BiomeAt(wx, wy);

    /// <summary>
    /// In this stub biomes come from fixed circles checked in order, then the shore line, unlike
    /// Valheim's seeded noise. Because the lake is checked first, a point such as (0, 2000) is
    /// Mountain. A point outside every circle is Ocean at x &gt;= 150 and Meadows otherwise.
    /// </summary>
    public Heightmap.Biome BiomeAt(float x, float z)
    {
        if (Dist(x, z, LakeCenter) < 300f) return Heightmap.Biome.Mountain;
        if (Dist(x, z, SwampCenter) < 200f) return Heightmap.Biome.Swamp;
        if (Dist(x, z, ForestCenter) < 300f) return Heightmap.Biome.BlackForest;
        if (Dist(x, z, NorthCenter) < 400f) return Heightmap.Biome.DeepNorth;
        foreach (var (c, b) in Shores) if (Dist(x, z, c) < 300f) return b;
        return x >= 150f ? Heightmap.Biome.Ocean : Heightmap.Biome.Meadows;
    }

    /// <summary>
    /// Heights follow the same circles, for example x = -100 gives 30 + 5 = 35, x = 100 gives 30 -
    /// 20 = 10 (underwater), and x &gt;= 150 bottoms out at 0.
    /// </summary>
    public float GroundAt(float x, float z)
    {
        float d;
        if ((d = Dist(x, z, LakeCenter)) < 300f) return d < LakeRadius ? Water - 4f : d < LakeRadius + 10f ? Mathf.Lerp(Water - 4f, 45f, (d - LakeRadius) / 10f) : 45f;
        if (Dist(x, z, SwampCenter) < 200f) return x < 0f ? Water + 0.4f : Water - 1.5f;
        if (Dist(x, z, ForestCenter) < 300f) return Water + 4f;
        if (Dist(x, z, NorthCenter) < 400f) return x < 0f ? Water + 2f : Water - 8f;
        return x < 0f ? Water + Mathf.Min(-x * 0.05f, 10f) : Water - Mathf.Min(0.2f * x, 30f);
    }

    public float GetHeight(float wx, float wy) => GroundAt(wx, wy);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public int m_activeArea = 1;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    public bool m_started;

    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public float m_randTilt;
        public float m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_groundOffset;
        public bool m_inForest;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
        public bool m_foldout;
    }

    public void Awake() { instance = this; }
    public void Start() { m_started = true; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        var p = Player.m_localPlayer;
        if (!m_started || p == null) return;
        var z = GetZone(p.transform.position);
        for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            for (int dz = -m_activeArea; dz <= m_activeArea; dz++)
            {
                var id = new Vector2i(z.x + dx, z.y + dz);
                if (m_loadedZones.Add(id)) LoadZone(id);
            }
    }

    public Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt(point.x / m_zoneSize), Mathf.FloorToInt(point.z / m_zoneSize));
    public Vector3 GetZonePos(Vector2i id) => new Vector3((id.x + 0.5f) * m_zoneSize, 0f, (id.y + 0.5f) * m_zoneSize);

    // A zone comes in: its vegetation is placed (seeded by the zone) and its SpawnSystem wakes.
    public void LoadZone(Vector2i id)
    {
        var center = GetZonePos(id);
        var state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(id.x * 7919 + id.y * 104729);
        // Vegetation placement here checks only biome, altitude and the near-shore case. It
        // ignores tilt, random tilt, m_inForest, group sizes and ocean depth ranges, which
        // Valheim's ZoneSystem applies. Each entry gets at most four tries per wanted instance.
        foreach (var veg in m_vegetation.ToList())
        {
            if (!veg.m_enable || veg.m_prefab == null) continue;
            float count = UnityEngine.Random.Range(veg.m_min, veg.m_max);
            int n = (int)count + (UnityEngine.Random.value < count - (int)count ? 1 : 0);
            for (int i = 0; i < n * 4 && n > 0; i++)
            {
                var at = center + new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f) * m_zoneSize, 0f, UnityEngine.Random.Range(-0.5f, 0.5f) * m_zoneSize);
                if ((WorldGenerator.Map.BiomeAt(at.x, at.z) & veg.m_biome) == 0) continue;
                float ground = GetGroundHeight(at), alt = ground - m_waterLevel;
                if (alt < veg.m_minAltitude || alt > veg.m_maxAltitude || alt < 0.3f && veg.m_minOceanDepth <= 0f) continue;
                at.y = ground + veg.m_groundOffset;
                var go = Instantiate(veg.m_prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                go.transform.localScale = Vector3.one * UnityEngine.Random.Range(veg.m_scaleMin, veg.m_scaleMax);
                if (--n <= 0) break;
            }
        }
        UnityEngine.Random.state = state;
        var host = new GameObject("_ZoneCtrl " + id);
        host.transform.position = center;
        host.AddComponent<SpawnSystem>();
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.Map.GroundAt(p.x, p.z);
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }

    public bool GetSolidHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        foreach (var hit in Physics.RaycastAll(new Vector3(p.x, p.y + 50f, p.z), Vector3.down, 100f))
            if (hit.collider != null && !hit.collider.isTrigger && hit.collider.GetComponentInParent<Character>() == null
                && hit.collider.GetComponentInParent<ItemDrop>() == null && hit.point.y > height)
                height = hit.point.y;
        return true;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());
}

public enum LiquidType { Water, Tar, All = 10 }

public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> Instances = new List<WaterVolume>();
    public MeshRenderer m_waterSurface;
    public void Awake() { Instances.Add(this); }
    public void OnDestroy() { Instances.Remove(this); }
}

public class Floating : MonoBehaviour
{
    public float m_waterLevelOffset;
    /// <summary>
    /// In this stub waveFactor and type are ignored: the level is flat water wherever the ground is
    /// below it and -10000 elsewhere, unlike the game, whose liquid level includes waves and tar.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : WorldGenerator.Water;
        return WorldGenerator.Map.GroundAt(p.x, p.z) < level ? level : -10000f;
    }
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isCold;
    public float m_windMin;
    public float m_windMax = 1f;
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public const float DayLength = 1800f;
    public float m_environmentDuration = 600f;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    public string m_debugEnv = "";
    public float m_debugTimeOfDay = -1f;
    public EnvSetup m_currentEnv;
    public Vector3 m_windDir = new Vector3(0.6f, 0f, 0.8f);
    public float m_windIntensity = 0.4f;
    public Heightmap.Biome m_currentBiome;

    static readonly (string name, bool wet, bool cold)[] Envs =
    {
        ("Clear", false, false), ("Twilight_Clear", false, false), ("Misty", false, false), ("Heath clear", false, false),
        ("DeepForest Mist", false, false), ("GDKing", false, false), ("Rain", true, false), ("LightRain", true, false),
        ("ThunderStorm", true, false), ("Eikthyr", true, false), ("GoblinKing", false, false), ("SwampRain", true, false),
        ("Bonemass", true, false), ("Snow", false, true), ("Twilight_Snow", false, true), ("SnowStorm", false, true),
        ("Twilight_SnowStorm", false, true), ("Moder", false, true), ("Ashrain", false, false), ("Queen", false, false),
        ("Mistlands_clear", false, false), ("Mistlands_rain", true, false), ("Mistlands_thunder", true, false), ("FrozenKing", false, true),
    };

    public void Awake()
    {
        instance = this;
        foreach (var e in Envs)
            m_environments.Add(new EnvSetup { m_name = e.name, m_isWet = e.wet, m_isCold = e.cold, m_isFreezing = e.cold, m_default = e.name == "Clear" });
        void B(Heightmap.Biome b, params string[] envs) => m_biomes.Add(new BiomeEnvSetup
        { m_name = b.ToString(), m_biome = b, m_environments = envs.Select(n => new EnvEntry { m_environment = n, m_env = GetEnv(n) }).ToList() });
        B(Heightmap.Biome.Meadows, "Clear", "Rain", "Misty", "ThunderStorm", "LightRain");
        B(Heightmap.Biome.Ocean, "Clear", "Rain", "Misty", "ThunderStorm");
        B(Heightmap.Biome.Swamp, "SwampRain", "Misty", "Rain");
        B(Heightmap.Biome.Mountain, "Snow", "SnowStorm", "Clear");
        B(Heightmap.Biome.BlackForest, "DeepForest Mist", "Rain", "Clear");
        B(Heightmap.Biome.DeepNorth, "Snow", "SnowStorm", "Twilight_Snow");
        B(Heightmap.Biome.Plains, "Clear", "Heath clear", "Misty", "LightRain");
        B(Heightmap.Biome.Mistlands, "Mistlands_clear", "Mistlands_rain", "Mistlands_thunder");
        B(Heightmap.Biome.AshLands, "Ashrain", "Clear");
        m_currentEnv = GetEnv("Clear");
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        var p = Player.m_localPlayer;
        if (p != null) m_currentBiome = WorldGenerator.Map.GetBiome(p.transform.position);
        string env = GetEnvironmentOverride();
        if (string.IsNullOrEmpty(env)) env = m_debugEnv;
        if (string.IsNullOrEmpty(env))
        {
            // Weather here ignores every EnvEntry m_weight. Each m_environmentDuration slot seeds
            // a Random from the slot and biome; it keeps the biome's first entry 60% of the time
            // and otherwise picks uniformly, so the same slot and biome always give the same
            // weather. A biome with no setup falls back to the first listed biome.
            var setup = m_biomes.FirstOrDefault(b => b.m_biome == m_currentBiome) ?? m_biomes[0];
            long slot = (long)(GetNetTime() / m_environmentDuration);
            var rnd = new System.Random((int)(slot * 31 + (long)m_currentBiome));
            env = rnd.NextDouble() < 0.6 ? setup.m_environments[0].m_environment : setup.m_environments[rnd.Next(setup.m_environments.Count)].m_environment;
        }
        var next = GetEnv(env) ?? m_currentEnv;
        if (next != m_currentEnv)
        {
            m_currentEnv = next;
            Debug.Log("[EnvMan] Weather is now " + next.m_name);
        }
        m_windIntensity = Mathf.Clamp01(Mathf.Lerp(m_currentEnv.m_windMin, m_currentEnv.m_windMax, 0.4f + (m_currentEnv.m_isWet ? 0.4f : 0f)));
    }

    public string GetEnvironmentOverride()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_debugEnv;
        var ev = RandEventSystem.instance?.GetCurrentRandomEvent();
        return ev != null && !string.IsNullOrEmpty(ev.m_forceEnvironment) ? ev.m_forceEnvironment : null;
    }

    public static double GetNetTime() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    public EnvSetup GetEnv(string name) => m_environments.FirstOrDefault(e => e.m_name == name);
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public void SetForceEnvironment(string env) => m_debugEnv = env ?? "";

    public float GetDayFraction() => m_debugTimeOfDay >= 0f ? m_debugTimeOfDay : (float)(GetNetTime() % DayLength / DayLength);
    public int GetDay(double time) => (int)(time / DayLength);
    public static bool IsDay() { float f = instance != null ? instance.GetDayFraction() : 0.5f; return f > 0.25f && f < 0.75f; }
    public static bool IsNight() => !IsDay();
    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
    public Vector3 GetWindDir() => m_windDir;
    public float GetWindIntensity() => m_windIntensity;

    public void SetTimeOfDay(float fraction)
    {
        var net = ZNet.instance;
        if (net == null) { m_debugTimeOfDay = fraction; return; }
        double day = Math.Floor(net.m_netTime / DayLength);
        double target = day * DayLength + Mathf.Repeat(fraction, 1f) * DayLength;
        if (target < net.m_netTime) target += DayLength;
        net.m_netTime = target;
    }
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public float m_duration = 60f;
    public string m_forceEnvironment = "";
    public string m_forceMusic = "";
    public string m_startMessage = "";
    public string m_endMessage = "";
    public Heightmap.Biome m_biome;
    public Vector3 m_pos;
    public float m_time;
    public bool m_active;
    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    public RandomEvent m_randomEvent;
    public RandomEvent m_forcedEvent;
    public string m_music;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update()
    {
        var ev = GetCurrentRandomEvent();
        if (ev != null && (ev.m_time += Time.deltaTime) > ev.m_duration)
        {
            if (ev.m_endMessage.Length > 0) Console.Show(Localization.Localize0(ev.m_endMessage));
            m_randomEvent = m_forcedEvent = null;
        }
        string music = GetMusicOverride();
        if (music != m_music)
        {
            m_music = music;
            Debug.Log("[Music] " + (music ?? "(biome music)"));
        }
    }

    public RandomEvent GetCurrentRandomEvent() => m_forcedEvent ?? m_randomEvent;

    public string GetMusicOverride()
    {
        var ev = GetCurrentRandomEvent();
        return ev != null && !string.IsNullOrEmpty(ev.m_forceMusic) ? ev.m_forceMusic : null;
    }

    public void SetRandomEventByName(string name, Vector3 pos)
    {
        var ev = m_events.FirstOrDefault(e => e.m_name == name);
        if (ev == null) return;
        m_randomEvent = ev.Clone();
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
        m_randomEvent.m_active = true;
        if (ev.m_startMessage.Length > 0) Console.Show(Localization.Localize0(ev.m_startMessage));
    }

    public void ResetRandomEvent() => m_randomEvent = m_forcedEvent = null;
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class SpawnSystem : MonoBehaviour
{
    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = ZoneSystem.instance != null ? new List<SpawnSystemList>(ZoneSystem.instance.m_spawnLists) : new List<SpawnSystemList>();
    public float m_nextSpawn;
    public bool m_awoken;
    public List<GameObject> m_spawned = new List<GameObject>();

    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public int m_maxSpawned = 1;
        public float m_spawnChance = 100f;
        public string m_requiredGlobalKey = "";
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public float m_minOceanDepth;
        public float m_maxOceanDepth;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
        public bool m_foldout;
        public SpawnData Clone()
        {
            var c = (SpawnData)MemberwiseClone();
            return c;
        }
    }

    public void Awake()
    {
        m_awoken = true;
        m_instances.Add(this);
    }

    public void OnDestroy() => m_instances.Remove(this);

    // Every few seconds, fills the zone's water with the fish its lists allow (biome, depth, time of day, cap).
    public void Update()
    {
        // This stub's spawning runs every 4 seconds and tries 8 spots in a 56 m square around the
        // zone centre. It checks biome, day or night, global key, cap, chance and water depth
        // only, ignoring altitude, tilt, forest and level fields, which the game's SpawnSystem
        // uses. Fish need at least 1.5 m of water and are placed up to 1 m below the surface.
        if (!m_awoken || Time.time < m_nextSpawn) return;
        m_nextSpawn = Time.time + 4f;
        var zs = ZoneSystem.instance;
        if (zs == null || Player.m_localPlayer == null) return;
        m_spawned.RemoveAll(g => g == null);
        Vector3 c = transform.position;
        foreach (var sd in m_spawnLists.Where(l => l != null).SelectMany(l => l.m_spawners).ToList())
        {
            if (sd == null || !sd.m_enabled || sd.m_devDisabled || sd.m_prefab == null) continue;
            if (EnvMan.IsDay() ? !sd.m_spawnAtDay : !sd.m_spawnAtNight) continue;
            if (!string.IsNullOrEmpty(sd.m_requiredGlobalKey) && !zs.GetGlobalKey(sd.m_requiredGlobalKey)) continue;
            string prefabName = sd.m_prefab.name;
            if (m_spawned.Count(g => Utils.GetPrefabName(g) == prefabName) >= sd.m_maxSpawned) continue;
            if (UnityEngine.Random.Range(0f, 100f) > sd.m_spawnChance) continue;
            for (int tries = 0; tries < 8; tries++)
            {
                var at = c + new Vector3(UnityEngine.Random.Range(-28f, 28f), 0f, UnityEngine.Random.Range(-28f, 28f));
                if ((WorldGenerator.Map.BiomeAt(at.x, at.z) & sd.m_biome) == 0) continue;
                float depth = zs.m_waterLevel - zs.GetGroundHeight(at);
                bool fish = sd.m_minOceanDepth > 0f || sd.m_prefab.GetComponent<Fish>() != null;
                if (fish ? depth < Mathf.Max(1.5f, sd.m_minOceanDepth) || sd.m_maxOceanDepth > 0f && depth > sd.m_maxOceanDepth : depth > 0f) continue;
                if (IceBlocks(at)) continue;
                int n = UnityEngine.Random.Range(sd.m_groupSizeMin, sd.m_groupSizeMax + 1);
                for (int i = 0; i < n; i++)
                {
                    var p = at + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f)) * sd.m_groupRadius;
                    p.y = fish ? zs.m_waterLevel - Mathf.Min(1f, depth * 0.5f) : zs.GetGroundHeight(p) + sd.m_groundOffset;
                    m_spawned.Add(Instantiate(sd.m_prefab, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)));
                }
                break;
            }
        }
    }

    static bool IceBlocks(Vector3 at) => StandInGame.Ice != null && Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(WorldGenerator.LakeCenter.x, 0f, WorldGenerator.LakeCenter.z)) < WorldGenerator.LakeRadius + 2f;
}
