// Stand-in for Valheim's game start (FejdStartup/main scene loading): builds the world and starts the game for the host.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StandInGame
{
    public static Dictionary<string, Vector3> Places = new Dictionary<string, Vector3>();
    public static GameObject Root;
    public static GameObject Ice;
    public static List<GameObject> Traders = new List<GameObject>();

    static (string fish, Heightmap.Biome biome, float minDepth)[] VanillaFish =
    {
        ("Fish1", Heightmap.Biome.Meadows, 0f), ("Fish2", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 0f),
        ("Fish3", Heightmap.Biome.Ocean, 0f), ("Fish4_cave", Heightmap.Biome.Mountain, 0f), ("Fish5", Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp, 0f),
        ("Fish6", Heightmap.Biome.Ocean, 10f), ("Fish7", Heightmap.Biome.Plains, 0f), ("Fish8", Heightmap.Biome.Ocean, 0f),
        ("Fish9", Heightmap.Biome.Mistlands, 0f), ("Fish10", Heightmap.Biome.DeepNorth, 0f), ("Fish11", Heightmap.Biome.AshLands, 0f), ("Fish12", Heightmap.Biome.Ocean, 0f),
    };

    static T Add<T>(GameObject go) where T : Component => go.GetComponent<T>() ?? go.AddComponent<T>();

    public static Player Boot()
    {
        var prefabs = VanillaPrefabs.CreateAll();
        Root = new GameObject("_GameMain");
        // Valheim gets the managers on _GameMain from its loaded scene. Here each one is added by
        // hand to a new object that is kept across loads, so only the managers the calls below add
        // exist.
        Object.DontDestroyOnLoad(Root);

        Add<ZNet>(Root);
        new ZRoutedRpc(true);
        new ZDOMan();
        WorldGenerator.instance = WorldGenerator.Map;

        var worldPrefabs = new GameObject("_WorldPrefabs");
        worldPrefabs.SetActive(false);
        Object.DontDestroyOnLoad(worldPrefabs);
        prefabs.AddRange(WorldPrefabs(worldPrefabs.transform, prefabs));
        foreach (var ship in prefabs.Where(p => p != null).Select(p => p.GetComponent<Ship>()).Where(s => s != null)) CompleteShip(ship);
        var fire = prefabs.FirstOrDefault(p => p != null && p.name == "fire_pit");
        if (fire != null && fire.GetComponentInChildren<SmokeSpawner>(true) == null)
        {
            var smoke = new GameObject("SmokeSpawner");
            smoke.transform.SetParent(fire.transform, false);
            smoke.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            smoke.AddComponent<SmokeSpawner>();
        }

        // ZNetScene and ObjectDB wake with their lists filled, as the scene's copies do.
        var sceneGo = new GameObject("_NetScene");
        sceneGo.SetActive(false);
        sceneGo.transform.SetParent(Root.transform);
        var scene = sceneGo.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(prefabs.Where(p => p != null && p.GetComponent<ZNetView>() != null));
        scene.m_nonNetViewPrefabs.AddRange(prefabs.Where(p => p != null && p.GetComponent<ZNetView>() == null));
        var dbGo = new GameObject("_ObjectDB");
        dbGo.SetActive(false);
        dbGo.transform.SetParent(Root.transform);
        var db = dbGo.AddComponent<ObjectDB>();
        db.m_items.AddRange(prefabs.Where(p => p != null && p.GetComponent<ItemDrop>() != null));
        sceneGo.SetActive(true);
        dbGo.SetActive(true);

        var zs = Add<ZoneSystem>(Root);
        BuildVegetation(zs, scene);
        BuildSpawnLists(zs, scene);
        Add<EnvMan>(Root);
        Add<RandEventSystem>(Root);
        Add<Console>(Root);
        Add<Chat>(Root);
        Add<Minimap>(Root);
        Add<MessageHud>(Root);
        Add<Hud>(Root);
        Add<InventoryGui>(Root);
        Add<StoreGui>(Root);
        Add<GameCamera>(Root);

        BuildWorld(scene);

        var game = Add<Game>(Root);
        game.m_playerProfile = new PlayerProfile();
        EngineLoop.Step(0f);
        return SpawnPlayer(Places["shore"], Vector3.right);
    }

    public static Player SpawnPlayer(Vector3 at, Vector3 facing)
    {
        var prefab = ZNetScene.instance.GetPrefab("Player");
        // When no Player prefab is registered, the player is a bare object with only a ZNetView
        // and a Player. It lacks the body, colliders and visuals that the game's Player prefab
        // carries.
        var go = prefab != null ? Object.Instantiate(prefab, at, Quaternion.LookRotation(facing)) : new GameObject("Player");
        if (prefab == null) { go.transform.position = at; go.transform.rotation = Quaternion.LookRotation(facing); go.AddComponent<ZNetView>(); go.AddComponent<Player>(); }
        var player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }

    // A ship prefab gets the parts a ship has: hull, float box, on-board volume and the controls with their seat.
    static void CompleteShip(Ship ship)
    {
        GameObject Part(string name, Vector3 center, Vector3 size, bool trigger)
        {
            var go = new GameObject(name);
            go.transform.SetParent(ship.transform, false);
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            box.isTrigger = trigger;
            return go;
        }
        if (ship.GetComponentInChildren<Collider>(true) == null) Part("hull", new Vector3(0f, 0.3f, 0f), new Vector3(2f, 0.6f, 4f), false);
        if (ship.m_floatCollider == null) ship.m_floatCollider = Part("FloatCollider", Vector3.zero, new Vector3(1.8f, 0.5f, 3.6f), true).GetComponent<BoxCollider>();
        if (ship.m_shipControlls != null) return;
        Part("OnboardTrigger", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 4f), true);
        var controls = new GameObject("ship_controls");
        controls.transform.SetParent(ship.transform, false);
        controls.transform.localPosition = new Vector3(0f, 0.6f, -1.5f);
        Part("collider", Vector3.zero, new Vector3(0.5f, 0.5f, 0.5f), false).transform.SetParent(controls.transform, false);
        var attach = new GameObject("attachpoint");
        attach.transform.SetParent(controls.transform, false);
        var c = controls.AddComponent<ShipControlls>();
        c.m_ship = ship;
        c.m_attachPoint = attach.transform;
        ship.m_shipControlls = c;
    }

    public static Vector3 Ground(float x, float z, float above = 0f) => new Vector3(x, WorldGenerator.Map.GroundAt(x, z) + above, z);

    // World prefabs the map needs that the vanilla list lacks.
    static List<GameObject> WorldPrefabs(Transform parent, List<GameObject> have)
    {
        var made = new List<GameObject>();
        GameObject Make(string name)
        {
            if (have.Any(p => p != null && p.name == name)) return null;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<ZNetView>();
            made.Add(go);
            return go;
        }
        var mushroom = Make("Pickable_Mushroom");
        if (mushroom != null)
        {
            var pick = mushroom.AddComponent<Pickable>();
            pick.m_itemPrefab = have.FirstOrDefault(p => p != null && p.name == "Mushroom");
            pick.m_overrideName = "$item_mushroomcommon";
            pick.m_respawnTimeMinutes = 240f;
            var box = new GameObject("collider");
            box.transform.SetParent(mushroom.transform, false);
            box.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        }
        var flint = Make("Pickable_Flint");
        if (flint != null)
        {
            var pick = flint.AddComponent<Pickable>();
            pick.m_itemPrefab = have.FirstOrDefault(p => p != null && p.name == "Flint");
            var visual = new GameObject("visual");
            visual.transform.SetParent(flint.transform, false);
            visual.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.2f, 0.3f);
            pick.m_hideWhenPicked = visual;
        }
        var log = Make("TreeLog");
        if (log != null)
        {
            log.AddComponent<TreeLog>();
            log.AddComponent<BoxCollider>().size = new Vector3(0.6f, 0.6f, 4f);
        }
        foreach (var (name, level, raise, piece) in new[] { ("mud_road_v2", true, false, "$piece_mud_road"), ("raise_v2", false, true, "$piece_raise"), ("digg_v3", true, false, null) })
        {
            var op = Make(name);
            if (op == null) continue;
            if (piece != null) { var pc = op.AddComponent<Piece>(); pc.m_name = piece; pc.m_groundPiece = true; }
            var t = op.AddComponent<TerrainOp>();
            t.m_settings.m_level = level;
            t.m_settings.m_raise = raise;
        }
        return made;
    }

    static void BuildVegetation(ZoneSystem zs, ZNetScene scene)
    {
        void Veg(string prefab, Heightmap.Biome biome, float min, float max)
        {
            var p = scene.GetPrefab(prefab);
            if (p != null) zs.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_name = prefab, m_prefab = p, m_biome = biome, m_min = min, m_max = max, m_minAltitude = 0.5f });
        }
        Veg("Pickable_Mushroom", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 2f, 5f);
        Veg("Pickable_Flint", Heightmap.Biome.Meadows, 0f, 2f);
    }

    static void BuildSpawnLists(ZoneSystem zs, ZNetScene scene)
    {
        var host = new GameObject("_VanillaSpawns");
        host.transform.SetParent(Root.transform);
        var list = host.AddComponent<SpawnSystemList>();
        foreach (var (fish, biome, depth) in VanillaFish)
        {
            var p = scene.GetPrefab(fish);
            if (p == null || p.GetComponent<Fish>() == null) continue;
            list.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = fish, m_prefab = p, m_biome = biome, m_maxSpawned = 2, m_spawnChance = 50f,
                m_groupSizeMin = 1, m_groupSizeMax = 2, m_minOceanDepth = depth, m_groundOffset = 0f,
            });
        }
        zs.m_spawnLists.Add(list);
    }

    static GameObject Box(Transform parent, string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(name == "ground" ? "terrain" : "static_solid") };
        go.transform.SetParent(parent, false);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // Terrain as boxes under a Heightmap (what a ray hits), water volumes, the lake's ice, a log and the traders.
    static void BuildWorld(ZNetScene scene)
    {
        var map = WorldGenerator.Map;
        var world = new GameObject("_World");
        Object.DontDestroyOnLoad(world);
        void Terrain(string name, Vector3 c, float sx, float sz, Heightmap.Biome biome, float step)
        {
            var hm = new GameObject("Terrain " + name).AddComponent<Heightmap>();
            hm.m_biome = biome;
            hm.transform.SetParent(world.transform, false);
            // Ground here is made of box colliders, one per cell of step metres, each 10 m tall
            // with its top at GroundAt of the cell's centre. Valheim's Heightmap instead builds
            // its own mesh and collider from generated heights. For example, the mountain is 100 m
            // wide at a 10 m step, which gives 10 × 10 = 100 boxes.
            for (float x = c.x - sx / 2; x < c.x + sx / 2; x += step)
                for (float z = c.z - sz / 2; z < c.z + sz / 2; z += step)
                {
                    float top = map.GroundAt(x + step / 2, z + step / 2);
                    Box(hm.transform, "ground", new Vector3(x + step / 2, top - 5f, z + step / 2), new Vector3(step, 10f, step));
                }
        }
        for (float x = -60f; x < 160f; x += 20f)
        {
            var hm = new GameObject("Terrain shore " + x).AddComponent<Heightmap>();
            hm.m_biome = map.BiomeAt(x, 0f);
            hm.transform.SetParent(world.transform, false);
            // The shore is cut the same way into strips 1 m wide and 200 m long along z, each as
            // high as the ground at z = 0. So unlike real terrain, this ground does not change
            // height along z.
            for (float s = x; s < x + 20f; s += 1f)
            {
                float top = map.GroundAt(s + 0.5f, 0f);
                Box(hm.transform, "ground", new Vector3(s + 0.5f, top - 5f, 0f), new Vector3(1f, 10f, 200f));
            }
        }
        var lake = WorldGenerator.LakeCenter;
        Terrain("mountain", lake, 100f, 100f, Heightmap.Biome.Mountain, 10f);
        Terrain("swamp", WorldGenerator.SwampCenter, 80f, 80f, Heightmap.Biome.Swamp, 10f);
        Terrain("forest", WorldGenerator.ForestCenter, 60f, 60f, Heightmap.Biome.BlackForest, 20f);
        Terrain("north", WorldGenerator.NorthCenter, 60f, 60f, Heightmap.Biome.DeepNorth, 10f);
        foreach (var (c, b) in WorldGenerator.Shores)
        {
            Terrain(b.ToString(), c, 60f, 60f, b, 5f);
            Places[b.ToString().ToLowerInvariant()] = Ground(c.x - 1f, c.z);
        }

        Water(world.transform, "shore", new Vector3(200f, WorldGenerator.Water, 0f), new Vector3(400f, 0f, 400f));
        Water(world.transform, "lake", lake, new Vector3(WorldGenerator.LakeRadius * 2, 0f, WorldGenerator.LakeRadius * 2));
        Water(world.transform, "north", WorldGenerator.NorthCenter + new Vector3(100f, WorldGenerator.Water, 0f), new Vector3(200f, 0f, 400f));
        foreach (var (c, b) in WorldGenerator.Shores) Water(world.transform, b.ToString(), c + new Vector3(100f, WorldGenerator.Water, 0f), new Vector3(200f, 0f, 400f));
        Water(world.transform, "swamp", WorldGenerator.SwampCenter + new Vector3(100f, WorldGenerator.Water, 0f), new Vector3(200f, 0f, 400f));

        // The frozen lake: a sheet of ice at the water line over 4 m of water.
        Ice = Box(world.transform, "ice", new Vector3(lake.x, WorldGenerator.Water - 0.15f, lake.z), new Vector3(WorldGenerator.LakeRadius * 2, 0.3f, WorldGenerator.LakeRadius * 2));

        var logPrefab = scene.GetPrefab("TreeLog");
        if (logPrefab != null) Object.Instantiate(logPrefab, Ground(-8f, 6f, 0.3f), Quaternion.identity);

        Places["shore"] = Ground(-1f, 0f);
        Places["water"] = new Vector3(20f, WorldGenerator.Water, 0f);
        Places["ocean"] = new Vector3(200f, WorldGenerator.Water, 0f);
        Places["ice"] = new Vector3(lake.x, WorldGenerator.Water, lake.z);
        Places["mountain"] = Ground(lake.x - 45f, lake.z);
        Places["swamp"] = Ground(WorldGenerator.SwampCenter.x - 2f, WorldGenerator.SwampCenter.z);
        Places["forest"] = Ground(WorldGenerator.ForestCenter.x, WorldGenerator.ForestCenter.z);
        Places["deepnorth"] = Ground(WorldGenerator.NorthCenter.x - 2f, WorldGenerator.NorthCenter.z);
        Places["log"] = Ground(-6f, 6f);
        Trader(scene, "Haldor", "haldor", Ground(WorldGenerator.ForestCenter.x + 4f, WorldGenerator.ForestCenter.z));
        Trader(scene, "Hildir", "hildir", Ground(-30f, -40f));
        Trader(scene, "BogWitch", "bogwitch", Ground(WorldGenerator.SwampCenter.x - 20f, WorldGenerator.SwampCenter.z + 10f));
    }

    static void Water(Transform parent, string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject("WaterVolume " + name);
        go.transform.SetParent(parent, false);
        go.transform.position = center;
        var surface = new GameObject("WaterSurface");
        surface.transform.SetParent(go.transform, false);
        var mesh = new Mesh { name = "water" };
        float hx = size.x / 2, hz = size.z / 2;
        mesh.vertices = new[] { new Vector3(-hx, 0, -hz), new Vector3(hx, 0, -hz), new Vector3(hx, 0, hz), new Vector3(-hx, 0, hz) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();
        surface.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = surface.AddComponent<MeshRenderer>();
        r.sharedMaterial = new Material(Shader.Find("Custom/Water")) { name = "water" };
        go.AddComponent<WaterVolume>().m_waterSurface = r;
    }

    static void Trader(ZNetScene scene, string prefab, string place, Vector3 at)
    {
        Places[place] = at + new Vector3(-2.5f, 0f, 0f);
        var p = scene.GetPrefab(prefab);
        if (p == null) return;
        var go = Object.Instantiate(p, at, Quaternion.LookRotation(Vector3.left));
        Traders.Add(go);
    }
}
