/*
 * Adds three natural bait sources to the game: a worm-mound pickable cloned from a vanilla
 * pickable, an extra leech-bait drop on leeches, and a chance of a grub when a tree log is
 * destroyed. Register builds the mound prefab, stores it in _wormMound and hooks placement so that
 * every vanilla mushroom vegetation entry gets a mound copy. That placement runs again when
 * vanilla vegetation becomes available and after each configuration sync. Placement does nothing
 * until _wormMound is set. Harmony patches remove mounds caught in terrain edits, randomise each
 * mound's yield only for the duration of one pick, and roll the grub drop. DescribeNearby builds a
 * status text about nearby mounds and the conditions for other bait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Natural bait sources: worm mounds placed like mushrooms, leech bait
    // from leeches and grubs under chopped logs.
    internal static class BaitSources
    {
        /// <summary>
        /// Mounds are recognised by name prefix rather than by equality, because spawned instances
        /// can carry a suffix such as Unity's "(Clone)".
        /// </summary>
        private const string WormMoundName = "VDW_Pickable_Worm";

        // Digging or levelling ground removes worm mounds in the area.
        [HarmonyPatch(typeof(TerrainOp), "Awake")]
        private static class TerrainClearsMounds
        {
            /// <summary>
            /// Runs before TerrainOp.Awake, so mounds inside the edited area are removed as the
            /// edit is applied. Nothing happens when terrain ops are globally disabled or there is
            /// no network scene.
            /// </summary>
            private static void Prefix(TerrainOp __instance)
            {
                if (TerrainOp.m_forceDisableTerrainOps || ZNetScene.instance == null)
                    return;
                var pos = __instance.transform.position;
                // The radius is floored at 0.5 and padded by 0.3, so small edits still reach a
                // mound: a GetRadius of 0.2 searches a 0.8 m sphere.
                var r = Mathf.Max(0.5f, __instance.GetRadius());
                foreach (var c in Physics.OverlapSphere(pos, r + 0.3f))
                {
                    // The collider hit may be a child such as the hitbox added in MakeBreakable,
                    // so the Pickable is looked up through the parents.
                    var pick = c.GetComponentInParent<Pickable>();
                    if (pick == null
                        || !pick.name.StartsWith(WormMoundName))
                        continue;
                    var zn = pick.GetComponent<ZNetView>();
                    if (zn == null || !zn.IsValid()) continue;
                    pick.m_pickEffector?.Create(
                        pick.transform.position, Quaternion.identity,
                        null, 1f);
                    // Ownership is claimed first so that this client performs the networked
                    // destroy as the owner.
                    zn.ClaimOwnership();
                    ZNetScene.instance.Destroy(pick.gameObject);
                }
            }
        }
        /// <summary>
        /// Chance per destroyed log that TreeLogGrubPatch spawns a grub; a random value of 0.2 or
        /// more skips it.
        /// </summary>
        private const float GrubChance = 0.2f;
        /// <summary>
        /// Set at the end of RegisterWormMounds. While it is null, AddWormMoundsLikeMushrooms
        /// returns without adding anything.
        /// </summary>
        private static GameObject _wormMound;

        /// <summary>
        /// Each source is registered in its own try block, so a failure building the mounds still
        /// lets the leech drop be added. Only the exception message is logged.
        /// </summary>
        public static void Register()
        {
            try
            {
                RegisterWormMounds();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Bait sources: worm mounds failed ("
                                    + ex.Message + ").");
            }
            try
            {
                AddLeechDrop();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Bait sources: leech drop failed ("
                                    + ex.Message + ").");
            }
        }

        /// <summary>
        /// Returns null for an id missing from ContentRegistry.BaitItems, and callers treat null as
        /// "skip this source".
        /// </summary>
        private static GameObject BaitPrefab(string id)
        {
            return ContentRegistry.BaitItems.TryGetValue(id, out var p) ? p : null;
        }

        public static GameObject WormBait => BaitPrefab("worm");

        private static void RegisterWormMounds()
        {
            var worm = BaitPrefab("worm");
            // Without worm bait, no prefab is built and no placement handlers are subscribed.
            if (worm == null) return;
            // The mound is cloned from a flint pickable, or a stone one
            // where flint is missing.
            var source = PrefabManager.Instance.GetPrefab("Pickable_Flint") != null
                ? "Pickable_Flint" : "Pickable_Stone";
            var prefab = PrefabManager.Instance.CreateClonedPrefab(
                WormMoundName, source);
            var p = prefab.GetComponent<Pickable>();
            p.m_itemPrefab = worm;
            p.m_amount = 1;
            p.m_overrideName = Loc.Token("vdw_piece_worm_mound", "Wriggling soil");
            p.m_respawnTimeMinutes = 90f;
            // ApplyToPrefab reports whether the custom model was applied. This leads to three
            // set-ups: an animated model, a static custom mesh, or the cloned source's own
            // visuals.
            var posed = CustomModels.ApplyToPrefab(
                prefab, "pickable_worm");
            var animator = posed
                ? prefab.GetComponentInChildren<FishModelAnimator>(true) : null;
            if (animator != null)
            {
                animator.Driven = true;
                animator.Intensity = 0.15f;
                var rend = animator.GetComponentInChildren<
                    SkinnedMeshRenderer>(true);
                // Picking hides the skinned mesh object, or the animator's object when there is no
                // skinned mesh.
                p.m_hideWhenPicked = rend != null
                    ? rend.gameObject : animator.gameObject;
                GroundPose.FitCollider(prefab);
            }
            else
            {
                p.m_hideWhenPicked = VisualsChild(prefab);
                if (posed)
                {
                    // Rest the custom mesh on the ground.
                    SettleOnGround(prefab);
                    GroundPose.FitCollider(prefab);
                }
            }
            MakeBreakable(prefab, p);
            PrefabManager.Instance.AddPrefab(prefab);
            _wormMound = prefab;
            // Removing the handler before adding it keeps a single subscription if this runs
            // again, so placement is not doubled per event.
            ZoneManager.OnVanillaVegetationAvailable -= AddWormMoundsLikeMushrooms;
            ZoneManager.OnVanillaVegetationAvailable += AddWormMoundsLikeMushrooms;
            SynchronizationManager.OnConfigurationSynchronized
                -= OnServerSettings;
            SynchronizationManager.OnConfigurationSynchronized
                += OnServerSettings;
        }

        // Gives the mound a small non-solid hitbox and a one-hit
        // Destructible that reuses the pick effect.
        private static void MakeBreakable(GameObject prefab, Pickable pickable)
        {
            // The hitbox is a 0.6 × 0.3 × 0.6 m box whose centre sits 0.15 m up, so it rests on
            // the origin. If the non-solid layer does not exist, it stays on the default layer.
            var hitbox = new GameObject("vdw_hitbox");
            hitbox.transform.SetParent(prefab.transform, false);
            var nonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");
            if (nonSolidLayer >= 0) hitbox.layer = nonSolidLayer;
            var box = hitbox.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.15f, 0f);
            box.size = new Vector3(0.6f, 0.3f, 0.6f);
            var dest = prefab.AddComponent<Destructible>();
            // With 1 health and tool tier 0, any single hit breaks the mound.
            dest.m_health = 1f;
            dest.m_minToolTier = 0;
            dest.m_destructibleType = DestructibleType.Default;
            // The pick effect is reused for both effects, and an empty list is used when there is
            // none, so neither field is left null.
            dest.m_destroyedEffect = pickable.m_pickEffector ?? new EffectList();
            dest.m_hitEffect = pickable.m_pickEffector ?? new EffectList();
        }

        // Re-applies the placement once the server's settings arrive.
        private static void OnServerSettings(object sender,
                                             ConfigurationSynchronizationEventArgs e)
        {
            // Synced settings can change SpawnWormMounds or WormMoundDensity, so the vegetation
            // entries are rebuilt.
            AddWormMoundsLikeMushrooms();
        }

        private static void AddWormMoundsLikeMushrooms()
        {
            var zs = ZoneSystem.instance;
            if (zs == null || _wormMound == null) return;
            // Out first: this can run more than once.
            zs.m_vegetation.RemoveAll(v =>
                v.m_name != null
                && v.m_name.StartsWith(WormMoundName));
            // With spawning off, the removal above has already cleared every mound entry.
            if (!VdwConfig.SpawnWormMounds.Value) return;
            // Materialised into a list because the loop below adds to m_vegetation; enumerating
            // the live list while adding to it would throw.
            var mushrooms = zs.m_vegetation.Where(v => v.m_prefab != null
                && v.m_prefab.name == "Pickable_Mushroom").ToList();
            // Each mushroom entry is copied field by field, so mounds grow
            // wherever mushrooms do.
            foreach (var vm in mushrooms)
            {
                var entry = new ZoneSystem.ZoneVegetation();
                // This is a shallow copy of every public instance field, so reference-typed fields
                // stay shared with the mushroom entry.
                foreach (var f in typeof(ZoneSystem.ZoneVegetation)
                    .GetFields(System.Reflection.BindingFlags.Public
                               | System.Reflection.BindingFlags.Instance))
                {
                    f.SetValue(entry, f.GetValue(vm));
                }
                entry.m_name = WormMoundName;
                entry.m_prefab = _wormMound;
                entry.m_scaleMin = entry.m_scaleMax = 1f;
                entry.m_chanceToUseGroundTilt = 1f;
                entry.m_randTilt = 0f;
                // The mushroom's ground offset does not suit the mound.
                entry.m_groundOffset = 0f;
                // Density is applied per copied entry, after the fields copied from the mushroom
                // entry are in place.
                ScaleDensity(entry, VdwConfig.WormMoundDensity.Value);
                zs.m_vegetation.Add(entry);
            }
            if (mushrooms.Count == 0)
                Plugin.Log.LogWarning("Bait sources: no vanilla mushroom "
                                      + "placement found to copy; no worm "
                                      + "mounds this world.");
        }

        // m_min and m_max are both per grid cell: below 1 means a cell roll
        // decides everything, above 1 the whole spawn rate scales directly.
        private static void ScaleDensity(ZoneSystem.ZoneVegetation veg,
                                         float density)
        {
            // A density of exactly 1, zero or negative leaves the entry unchanged, so 0 does not
            // switch mounds off.
            if (Mathf.Approximately(density, 1f) || density <= 0f) return;
            // Fractional branch: m_max 0.5 with density 1.5 gives 0.75 and stays a single cell
            // roll. With density 3 it gives 1.5, so m_min becomes 1 and m_max 1.5.
            if (veg.m_max < 1f)
            {
                var max = veg.m_max * density;
                if (max < 1f)
                {
                    veg.m_max = max;
                    return;
                }
                veg.m_min = 1f;
                veg.m_max = Mathf.Max(1f, max);
                return;
            }
            // Here m_max is floored at 1. With m_min 1, m_max 2 and density 0.5, the result is
            // m_min 0.5 and m_max 1, so a low density cannot push m_max below one.
            veg.m_min = Mathf.Max(0f, veg.m_min * density);
            veg.m_max = Mathf.Max(1f, veg.m_max * density);
        }

        // Diagnostic text about nearby bait sources.
        public static string DescribeNearby()
        {
            var player = Player.m_localPlayer;
            // Without a local player there is no position to measure from.
            if (player == null) return "No player.";
            var pos = player.transform.position;
            // Only mounds currently instantiated are found. The distances are sorted ascending, so
            // loaded[0] is the nearest.
            var loaded = UnityEngine.Object.FindObjectsByType<Pickable>(
                    FindObjectsSortMode.None)
                .Where(p => p != null
                    && p.name.StartsWith(WormMoundName))
                .Select(p => Vector3.Distance(pos, p.transform.position))
                .OrderBy(d => d).ToList();
            // Also count the mounds stored in the world save, loaded or not.
            var all = new List<ZDO>();
            var index = 0;
            if (ZDOMan.instance != null)
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                    WormMoundName, all, ref index)) { }
            // The value -1 is only a placeholder; it is never printed because the text below
            // checks all.Count first.
            var nearestAll = all.Count > 0
                ? all.Min(z => Vector3.Distance(pos, z.GetPosition())) : -1f;
            // Distances are formatted with no decimals, so 12.6 prints as "13".
            var wormLines = (loaded.Count == 0
                    ? "No worm mounds in loaded areas."
                    : $"{loaded.Count} worm mound(s) loaded, nearest "
                      + $"{loaded[0]:0} m away.")
                + (all.Count == 0
                    ? " None in this world's save yet (they only grow in "
                      + "ground generated since installing)."
                    : $" {all.Count} in the world in total, nearest "
                      + $"{nearestAll:0} m away.");
            var biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(pos)
                : Heightmap.Biome.None;
            // Day and wet both read as false when there is no environment manager.
            var day = EnvMan.instance != null && EnvMan.IsDay();
            var wet = EnvMan.instance != null && EnvMan.IsWet();
            return wormLines
                + $"\nBiome {biome}, {(day ? "day" : "night")}, "
                + $"{(wet ? "raining" : "dry")}. Flies out: "
                + $"{FlySwarm.Count} (need dry weather and a shoreline "
                + $"within 25 m). Rain worms out: {RainWorms.Count} "
                + $"(need rain).";
        }

        // Centres the first mesh over the prefab's origin and sets its base
        // just above the ground; any further meshes are hidden.
        private static void SettleOnGround(GameObject prefab)
        {
            // Inactive children are included, so a hidden mesh can still be chosen as the first
            // one.
            var meshes = prefab.GetComponentsInChildren<MeshFilter>(true);
            if (meshes.Length == 0 || meshes[0].sharedMesh == null) return;
            var mf = meshes[0];
            // Every renderer after the first mesh is disabled, leaving a single visible mesh.
            for (var i = 1; i < meshes.Length; i++)
            {
                var extra = meshes[i].GetComponent<MeshRenderer>();
                if (extra != null) extra.enabled = false;
            }
            var t = mf.transform;
            t.rotation = prefab.transform.rotation;
            // Cancel out the parent's scale on the mesh.
            if (mf.sharedMesh.isReadable)
            {
                var ps = t.parent != null ? t.parent.lossyScale : Vector3.one;
                t.localScale = new Vector3(1f / ps.x, 1f / ps.y, 1f / ps.z);
            }
            var b = mf.sharedMesh.bounds;
            var s = t.lossyScale;
            // The bounds offset is scaled into world units. With bounds centre x 0.2, min y −0.1
            // and scale 1, the mesh moves by −0.2 on x and up 0.11, which is 0.01 m clearance.
            t.position = prefab.transform.position + new Vector3(
                -b.center.x * s.x,
                -b.min.y * s.y + 0.01f,
                -b.center.z * s.z);
        }

        // Returns the object to hide when picked. A mesh on the prefab root
        // is moved under a new "visual" child; without one, the first child
        // holding a renderer is used, or else an empty "visual" child.
        private static GameObject VisualsChild(GameObject prefab)
        {
            var filter = prefab.GetComponent<MeshFilter>();
            var renderer = prefab.GetComponent<MeshRenderer>();
            // Without a root mesh, the first child whose subtree has a renderer, active or not, is
            // used.
            if (filter == null || renderer == null)
            {
                foreach (Transform child in prefab.transform)
                {
                    if (child.GetComponentInChildren<Renderer>(true) != null)
                        return child.gameObject;
                }
            }
            var visuals = new GameObject("visual");
            visuals.transform.SetParent(prefab.transform, false);
            // The root's mesh and materials are copied to the new child and then removed from the
            // root, so hiding the child hides the mound.
            if (filter != null && renderer != null)
            {
                visuals.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                visuals.AddComponent<MeshRenderer>().sharedMaterials =
                    renderer.sharedMaterials;
                UnityEngine.Object.DestroyImmediate(renderer);
                UnityEngine.Object.DestroyImmediate(filter);
            }
            return visuals;
        }

        // Leeches drop leech bait.
        private static void AddLeechDrop()
        {
            var leechBait = BaitPrefab("leech");
            var leech = PrefabManager.Instance.GetPrefab("Leech");
            var drop = leech != null ? leech.GetComponent<CharacterDrop>() : null;
            // This silently does nothing if the bait, the Leech prefab or its CharacterDrop is
            // missing.
            if (leechBait == null || drop == null) return;
            // A 60% chance of 1 to 2 leech bait, not raised by leech level.
            drop.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = leechBait,
                m_amountMin = 1,
                m_amountMax = 2,
                m_chance = 0.6f,
                m_levelMultiplier = false
            });
        }

        // Mounds give one to three worms; rain adds one.
        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        private static class MoundYieldPatch
        {
            private static void Prefix(Pickable __instance, out int __state)
            {
                // The configured amount is saved for every Pickable before any change, so Postfix
                // can restore it.
                __state = __instance.m_amount;
                if (!__instance.name.StartsWith(WormMoundName)) return;
                // Mostly one wriggling lump; sometimes the soil gives up
                // more.
                var roll = UnityEngine.Random.value;
                // Chances are 8% for 3, 27% for 2 and 65% for 1. A roll of 0.2 gives 2, and rain
                // then adds one, capped at 3.
                var amount = roll < 0.08f ? 3 : roll < 0.35f ? 2 : 1;
                if (RainWorms.Raining) amount = Mathf.Min(3, amount + 1);
                __instance.m_amount = amount;
            }

            private static void Postfix(Pickable __instance, int __state)
            {
                // Restoring after the pick means the rolled amount never persists on the instance.
                __instance.m_amount = __state;
            }
        }

        // A beetle grub turns up under some chopped logs (extra drop
        // roll, not a replacement).
        [HarmonyPatch(typeof(TreeLog), "Destroy")]
        private static class TreeLogGrubPatch
        {
            private static void Postfix(TreeLog __instance)
            {
                // Runs after TreeLog.Destroy as an extra roll; the log's own drops are unaffected.
                if (UnityEngine.Random.value >= GrubChance) return;
                var grub = BaitSources.BaitPrefab("grub");
                if (grub == null) return;
                // The grub spawns 0.5 m above the log's origin, plus a random offset within 0.5 m
                // and a random yaw.
                var pos = __instance.transform.position
                          + Vector3.up * 0.5f
                          + UnityEngine.Random.insideUnitSphere * 0.5f;
                var item = UnityEngine.Object.Instantiate(grub, pos,
                    UnityEngine.Quaternion.Euler(0f,
                        UnityEngine.Random.Range(0f, 360f), 0f))
                    .GetComponent<ItemDrop>();
                // The integer Random.Range excludes its upper bound, so the stack is 1 or 2. The
                // Unity bool check skips prefabs without an ItemDrop.
                if (item) item.SetStack(UnityEngine.Random.Range(1, 3));
            }
        }

    }
}
