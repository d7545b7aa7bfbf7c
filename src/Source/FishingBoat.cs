/*
 * Adds a small rowing boat to the hammer's build menu by cloning the vanilla raft piece and
 * rebuilding that prefab around an imported model. Register first checks that the model and the
 * raft exist. Build then hides the raft's meshes and solid colliders, adds the model and box
 * colliders shaped to it, and moves the float box, the "on board" triggers, the rowing controls
 * and the ladder. It also adds a passenger seat and a bow holdfast, and attaches FishingBoatOars.
 * The wreck effect is assembled once and stored as a named prefab. Four Harmony prefixes change
 * game behaviour only when FishingBoatOars is found on the ship or above the player's attach
 * point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// A small rowing boat for one angler, built on the vanilla raft. The raft's meshes and solid
    /// colliders are switched off and replaced by the boat model and a set of box colliders shaped
    /// to it. The Ship keeps its water physics, but has no sail and no rudder. The player rows from
    /// the bench, a passenger sits on the stern seat and a third player holds on at the bow.
    /// </summary>
    internal static class FishingBoat
    {
        /// <summary>
        /// Name of the cloned piece prefab, and so the name the build menu registers it under.
        /// </summary>
        public const string PrefabName = "VDW_FishingBoat";
        /// <summary>
        /// One key serves both the bundle model lookup in Register and the icon applied to the
        /// piece.
        /// </summary>
        private const string ModelKey = "fishing_boat";

        // Geometry of the model, in metres.
        internal const float Length = 3.97f;
        internal const float Beam = 1.63f;
        internal const float Height = 0.929f;
        internal const float Waterline = 0.3f;
        internal const float BenchTop = 0.538f;     // rowing bench
        /// <summary>
        /// Build adds this to the average local z of the oar meshes to place the rowing bench and
        /// its controls.
        /// </summary>
        internal const float PinsToBench = 0.41f;    // oar pins -> rowing bench
        internal const float OarInboard = 0.51f;
        internal const float SternSeatTop = 0.556f; // rear bench
        /// <summary>
        /// Build subtracts this from the oar pin z to place the stern seat; with the fallback pin z
        /// of -0.40 the seat lands at z = -1.33.
        /// </summary>
        internal const float OarlockToSternSeat = 0.93f;
        internal const float BowDeckTop = 0.762f;
        internal const float BowStandX = -0.16f;
        internal const float BowStandZ = 1.1f;
        internal const float BowFloor = 0.36f;
        internal const float BowStandTurn = 12f;    // yaw of the bow holdfast
        /// <summary>
        /// The passenger attach point sits this far below the stern seat top: 0.556 - 0.36 gives a
        /// local height of 0.196.
        /// </summary>
        internal const float PassengerDrop = 0.36f;
        private const string WreckName = "vdw_vfx_Destroyed_FishingBoat";

        internal static readonly Vector3 RowerSeat = new Vector3(0f, 0.14f, -0.18f);

        // Lengths of the planks the wreck throws.
        private static readonly float[] WreckPlanks = { 1.6f, 1.3f, 1.1f, 0.9f, 0.6f, 0.45f, 0.35f };

        /// <summary>
        /// Shared by DressInShipPlanks and PlankTilingPerMetre, so the hull material and outside
        /// readers get the same tiling.
        /// </summary>
        private static readonly Vector2 PlankTiling = new Vector2(0.4f, 0.7f);

        /// <summary>
        /// Adds nothing when the model or the raft is missing; each case logs a warning and returns
        /// before any piece is created.
        /// </summary>
        public static void Register()
        {
            GameObject model = CustomModels.GetBundlePrefab(ModelKey);
            if (model == null)
            {
                Plugin.Log.LogWarning("Fishing Boat: no 'fishing_boat' model in the bundles; the boat isn't added.");
                return;
            }

            // The piece is cloned from "Raft" below, so without it there is nothing to build on.
            if (PrefabManager.Instance.GetPrefab("Raft") == null)
            {
                Plugin.Log.LogWarning("Fishing Boat: vanilla 'Raft' not found; the boat isn't added.");
                return;
            }

            var config = new PieceConfig();
            config.Name = Loc.Token("vdw_piece_fishing_boat", "Fishing Boat");
            config.Description = Loc.Token("vdw_piece_fishing_boat_desc",
                "A small rowing boat for one angler. Sit on the bench and row.");
            config.PieceTable = "Hammer";
            config.Category = "Misc";
            config.CraftingStation = "piece_workbench";
            // Each entry gives item, amount, amount per level (zero) and recover = true, so the
            // materials come back when the boat is removed.
            config.Requirements = new[]
            {
                new RequirementConfig("Wood", 24, 0, true),
                new RequirementConfig("Resin", 8, 0, true),
                new RequirementConfig("DeerHide", 4, 0, true),
            };

            var boat = new CustomPiece(PrefabName, "Raft", config);
            // If Build gives up, the CustomPiece is dropped without being added, and no icon is
            // applied.
            if (!Build(boat.PiecePrefab, model))
            {
                return;
            }

            ItemIcons.Apply(boat.PiecePrefab, ModelKey);
            PieceManager.Instance.AddPiece(boat);
            Plugin.Log.LogDebug("Fishing Boat added.");
        }

        /// <summary>
        /// Returns false before touching the prefab when the Ship, its controls or its float
        /// collider is missing; after those checks it always completes and returns true.
        /// </summary>
        private static bool Build(GameObject prefab, GameObject model)
        {
            var ship = prefab.GetComponent<Ship>();
            var controls = ship != null ? ship.m_shipControlls : null;
            if (ship == null || controls == null || ship.m_floatCollider == null)
            {
                Plugin.Log.LogWarning("Fishing Boat: the raft has no ship parts to build on; the boat isn't added.");
                return false;
            }

            var root = prefab.transform;
            // Found before the collider pass so the ladder's colliders are kept there, and so the
            // ladder can be moved at the end.
            var ladder = root.GetComponentsInChildren<Ladder>(true).FirstOrDefault();

            // The vanilla mesh goes, the physics stays.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and line renderers are hidden; other renderer types, such as particle
                // renderers, stay enabled.
                if (r is MeshRenderer || r is SkinnedMeshRenderer || r is LineRenderer)
                {
                    r.enabled = false;
                }
            }

            // Cloth simulation scripts don't belong on the hidden raft either.
            foreach (var m in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matching is done on the runtime type name, so these cloth components are
                // disabled without referencing their types.
                if (m.GetType().Name.StartsWith("Magica"))
                {
                    m.enabled = false;
                }
            }

            // The raft's solid colliders go (except the float box, the controls and the ladder);
            // the boat gets its own box colliders on the same layer.
            var layer = -1;
            GameObject cols = null;
            void BoxCol(string name, Vector3 centre, Vector3 size)
            {
                var node = new GameObject(name)
                {
                    layer = layer
                };
                node.transform.SetParent(cols.transform, false);
                var box = node.AddComponent<BoxCollider>();
                box.center = centre;
                box.size = size;
            }

            foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
            {
                // Kept: the float box, every trigger, anything under the rowing controls and,
                // below, the ladder; every other collider is disabled.
                if (c == ship.m_floatCollider || c.isTrigger || c.transform.IsChildOf(controls.transform))
                {
                    continue;
                }

                if (ladder != null && c.transform.IsChildOf(ladder.transform))
                {
                    continue;
                }

                if (layer < 0)
                {
                    layer = c.gameObject.layer;
                }

                c.enabled = false;
            }

            if (layer < 0)
            {
                // Used only when no raft collider was disabled. NameToLayer gives -1 if the layer
                // doesn't exist.
                layer = LayerMask.NameToLayer("vehicle");
            }

            // Placed at the root with a zero local transform, so the model's local coordinates
            // match the geometry constants above.
            var body = Object.Instantiate(model, root, false);
            body.name = "vdw_model";
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // The model's own colliders are removed at once, so only the boxes added below are
            // solid.
            foreach (var c in body.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }

            var wear = prefab.GetComponent<WearNTear>();
            // Runs before the wreck effect is built because Wreckage takes its plank material from
            // the "hull" renderer, which by then wears the dressed planks.
            DressInShipPlanks(body.transform);
            if (wear != null)
            {
                // All three damage states point at the same model object, so the boat looks the
                // same whatever its health.
                wear.m_new = wear.m_worn = wear.m_broken = body;
                wear.m_destroyedEffect = WoodBreakEffect(wear.m_destroyedEffect, body.transform);
            }

            // The two oars are separate meshes from the hull.
            var oars = body.GetComponentsInChildren<Transform>(true).Where((Transform t) => t.name.StartsWith("oar.")).ToList();
            // The average oar position stands for the oar pins; with oars at z -0.38 and -0.42
            // this gives -0.40, and benchZ becomes 0.01. Without oars the fixed fallbacks are
            // used.
            var pinAt = oars.Count > 0 ? oars.Average((Transform t) => t.localPosition.z) : -0.40f;
            var pinHeight = oars.Count > 0 ? oars.Average((Transform t) => t.localPosition.y) : 0.65f;
            var benchZ = pinAt + PinsToBench;

            // The hull as boxes: floor, bow floor, bow deck, both sides, bow, stern and the rowing bench.
            cols = new GameObject("vdw_colliders");
            cols.layer = layer;
            cols.transform.SetParent(root, false);
            // Floor is 1.17 m wide (0.72 × 1.63) and 2.86 m long (0.72 × 3.97), shifted 0.1 m
            // toward the stern.
            BoxCol("floor", new Vector3(0f, 0.17f, -0.1f), new Vector3(Beam * 0.72f, 0.2f, Length * 0.72f));
            BoxCol("floor_bow", new Vector3(0f, 0.25f, 1.15f), new Vector3(Beam * 0.42f, 0.2f, 0.5f));
            BoxCol("bow_deck", new Vector3(0f, BowDeckTop - 0.04f, 1.62f), new Vector3(Beam * 0.32f, 0.08f, 0.45f));
            // The side walls are 0.08 m thick and stand at x = ±0.766, with full hull height and a
            // length of 3.10 m.
            BoxCol("side_r", new Vector3(Beam * 0.47f, Height / 2f, 0f), new Vector3(0.08f, Height, Length * 0.78f));
            BoxCol("side_l", new Vector3(-Beam * 0.47f, Height / 2f, 0f), new Vector3(0.08f, Height, Length * 0.78f));
            // The bow wall centres at z = 1.75 and the stern wall at z = -1.83.
            BoxCol("bow", new Vector3(0f, Height / 2f, Length * 0.44f), new Vector3(Beam * 0.45f, Height, 0.25f));
            BoxCol("stern", new Vector3(0f, Height / 2f, -Length * 0.46f), new Vector3(Beam * 0.6f, Height, 0.12f));
            // A 0.06 m thick box centred 0.03 below BenchTop, so its top face lies exactly at
            // 0.538.
            BoxCol("bench", new Vector3(0f, BenchTop - 0.03f, benchZ), new Vector3(Beam * 0.85f, 0.06f, 0.32f));

            // Water: the float box sits at the waterline, a little smaller than the hull.
            var floatT = ship.m_floatCollider.transform;
            // The float box is reset to the waterline with an identity transform, so its size
            // below is in boat metres.
            floatT.localPosition = new Vector3(0f, Waterline, 0f);
            floatT.localRotation = Quaternion.identity;
            floatT.localScale = Vector3.one;
            ship.m_floatCollider.center = Vector3.zero;
            // 90% of the hull in beam and length: 1.467 × 0.5 × 3.573 m.
            ship.m_floatCollider.size = new Vector3(Beam - 0.163f, 0.5f, Length - 0.397f);
            ship.m_waterLevelOffset = 1.6f;
            // The steering force acts 3.97 / 2.5 = 1.588 m toward the stern.
            ship.m_stearForceOffset = -Length / 2.5f;
            ship.m_stearForce = 0.5f;
            ship.m_backwardForce = 1.1f;
            // Without a sail and with no rudder object, the boat is moved only by the speed
            // settings that RowingOnly allows.
            ship.m_hasSail = false;
            ship.m_sailForceFactor = 0;
            ship.m_rudderObject = null;
            ship.m_minWaterImpactForce = 6.5f;
            ship.m_waterImpactDamage = 5;

            // Every box trigger (the "on board" volumes) covers the whole hull.
            foreach (BoxCollider c in prefab.GetComponentsInChildren<Collider>(true).Where((c) => c.isTrigger && c is BoxCollider && c != ship.m_floatCollider))
            {
                var t = c.transform;
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                t.localScale = Vector3.one;
                c.center = new Vector3(0, 1.2f, 0);
                c.size = new Vector3(Beam, 2.4f, Length);
            }

            // The rowing bench, facing the stern.
            var cbT = controls.transform;
            cbT.localPosition = new Vector3(0, BenchTop, benchZ);
            // Looking along -z turns the controls 180°, so the rower faces the stern while the
            // boat's bow is +z.
            cbT.localRotation = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
            // Zeroing the attach point puts the rower right on the controls' origin, at bench
            // height.
            if (controls.m_attachPoint != null)
            {
                controls.m_attachPoint.localPosition = Vector3.zero;
                controls.m_attachPoint.localRotation = Quaternion.identity;
            }

            controls.m_attachAnimation = "attach_sitship";
            controls.m_detachOffset = new Vector3(0, 0.5f, 0);
            controls.m_hoverText = Loc.Token("vdw_boat_row", "Row");

            // Each solid box under the controls becomes the 1.39 × 0.9 × 0.75 m volume the player
            // targets to row. It moves to "piece_nonsolid" when that layer exists, and otherwise
            // keeps its layer.
            foreach (var col in cbT.GetComponentsInChildren<BoxCollider>(true))
            {
                if (!col.isTrigger)
                {
                    col.transform.localPosition = Vector3.zero;
                    col.transform.localRotation = Quaternion.identity;
                    col.center = new Vector3(0, 0.45f, 0.1f);
                    col.size = new Vector3(Beam * 0.85f, 0.9f, 0.75f);
                    var nonSolidLayer = LayerMask.NameToLayer("piece_nonsolid");
                    if (nonSolidLayer >= 0)
                    {
                        col.gameObject.layer = nonSolidLayer;
                    }
                }
            }

            if (ship.m_controlGuiPos != null)
            {
                // Keeps the control GUI anchor above the moved bench.
                ship.m_controlGuiPos.localPosition = new Vector3(0, 1.938f, benchZ);
            }

            // The rear bench and its passenger seat.
            var seatZ = pinAt - OarlockToSternSeat;
            // The top face of the seat box is at 0.526 + 0.03 = 0.556, which is SternSeatTop.
            BoxCol("stern_seat", new Vector3(0, SternSeatTop - 0.03f, seatZ), new Vector3(0.8965f, 0.06f, 0.38f));
            var seat = new GameObject("vdw_passenger_seat");
            // Uses the layer of the first collider under the controls, or the shared hull layer
            // when there is none.
            seat.layer = cbT.GetComponentsInChildren<Collider>(true).Select((Collider c) => c.gameObject.layer).DefaultIfEmpty(layer).First();
            seat.transform.SetParent(root, false);
            seat.transform.localPosition = new Vector3(0, SternSeatTop - PassengerDrop, seatZ);
            // The passenger faces +z, toward the bow and the rower.
            seat.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            var col0 = seat.AddComponent<BoxCollider>();
            // The use box runs from 0.235 to 1.185 m above the low attach point, so it covers the
            // seat and the space above it.
            col0.center = new Vector3(0, 0.71f, 0);
            col0.size = new Vector3(Beam * 0.85f, 0.95f, 0.8f);
            var chair = seat.AddComponent<Chair>();
            chair.m_name = Loc.Token("vdw_boat_passenger", "Passenger seat");
            chair.m_attachPoint = seat.transform;
            chair.m_attachAnimation = "attach_sitship";
            chair.m_inShip = true;
            chair.m_detachOffset = new Vector3(0, 0.5f, 0);
            chair.m_useDistance = 2f;

            // The holdfast at the bow.
            var holdfastObject = new GameObject("vdw_bow_holdfast") { layer = seat.layer };
            holdfastObject.transform.SetParent(root, false);
            holdfastObject.transform.localPosition = new Vector3(BowStandX, BowFloor, BowStandZ);
            // The holdfast is turned 12° about the vertical axis and stands left of the centreline
            // near the bow.
            holdfastObject.transform.localRotation = Quaternion.AngleAxis(BowStandTurn, Vector3.up);
            var stand = holdfastObject.AddComponent<BoxCollider>();
            stand.center = new Vector3(0, 0.6f, 0.15f);
            stand.size = new Vector3(0.652f, 1f, 0.4f);
            var holdfast = holdfastObject.AddComponent<Chair>();
            // A game localization token, resolved like the vanilla holdfast's name.
            holdfast.m_name = "$ship_holdfast";
            holdfast.m_attachPoint = holdfastObject.transform;
            holdfast.m_attachAnimation = "attach_dragon";
            holdfast.m_inShip = true;
            holdfast.m_detachOffset = Vector3.zero;
            holdfast.m_useDistance = 2f;

            // The ladder hangs off the starboard flank beside the rowing bench.
            if (ladder != null)
            {
                // Placed outside the starboard side at x = 0.865 (half beam plus 0.05), 0.6 m
                // toward the stern from the bench, facing inward along -x.
                ladder.transform.localPosition = new Vector3(Beam / 2f + 0.05f, 0.1f, benchZ - 0.6f);
                ladder.transform.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
                var targetT = new GameObject("vdw_ladder_target").transform;
                targetT.SetParent(root, false);
                // The climb target lies inside the hull at waterline height, level with the ladder
                // along z.
                targetT.localPosition = new Vector3(0.2934f, Waterline, benchZ - 0.6f);
                targetT.localRotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
                ladder.m_targetPos = targetT;
            }

            // This component also marks the prefab as this boat; every Harmony prefix below looks
            // for it.
            prefab.AddComponent<FishingBoatOars>().Setup(body.transform, oars, pinHeight, holdfastObject.transform);
            return true;
        }

        /// <summary>
        /// The wreck: the raft's destroyed effect with its burst swapped for the boat's own wreckage,
        /// plus the vfx of a wooden half wall breaking.
        /// </summary>
        private static EffectList WoodBreakEffect(EffectList raft, Transform boat)
        {
            // Non-raft entries are kept in order. Each raft burst is replaced by the wreck, or
            // dropped if no wreck could be built.
            var list = new List<EffectList.EffectData>();
            // A null effect list or null array gives an empty loop, so the result still holds the
            // wall's vfx.
            foreach (var e in raft?.m_effectPrefabs ?? new EffectList.EffectData[0])
            {
                if (e?.m_prefab == null)
                {
                    continue;
                }

                if (!e.m_prefab.name.StartsWith("vfx_Destroyed_Raft"))
                {
                    list.Add(e);
                    continue;
                }

                var wreck = Wreckage(boat);
                if (wreck != null)
                {
                    list.Add(new EffectList.EffectData
                    {
                        m_prefab = wreck,
                        m_enabled = true
                    });
                }
            }

            // Only the wall's entries whose prefab name starts with "vfx" are appended, so its
            // other effects are left out.
            var wall = PrefabManager.Instance.GetPrefab("wood_wall_half")?.GetComponent<WearNTear>();
            if (wall?.m_destroyedEffect?.m_effectPrefabs != null)
            {
                list.AddRange(wall.m_destroyedEffect.m_effectPrefabs.Where((EffectList.EffectData e) =>
                    e?.m_prefab != null && e.m_prefab.name.StartsWith("vfx")));
            }

            // A new list is returned, so the raft prefab's own effect list is not modified.
            return new EffectList
            {
                m_effectPrefabs = list.ToArray()
            };
        }

        /// <summary>
        /// The wreck prefab, built once: a clone of the raft's destroyed effect whose debris pieces
        /// become deck planks and the boat's oars, each with a box collider sized to its mesh.
        /// Spare pieces are removed.
        /// </summary>
        private static GameObject Wreckage(Transform boat)
        {
            // A prefab already registered under WreckName is returned as is, so later calls reuse
            // the first build.
            var existing = PrefabManager.Instance.GetPrefab(WreckName);
            if (existing != null)
            {
                return existing;
            }

            // Returns null if the raft's destroyed effect can't be cloned; the caller then leaves
            // the raft burst out.
            var wreck = PrefabManager.Instance.CreateClonedPrefab(WreckName, "vfx_Destroyed_Raft");
            if (wreck == null)
            {
                return null;
            }

            var oarShafts = boat.GetComponentsInChildren<MeshFilter>(true)
                .Where((MeshFilter f) => f.name.StartsWith("oar.") && f.sharedMesh != null).ToList();
            var deckMaterial = boat.GetComponentsInChildren<Renderer>(true).FirstOrDefault((Renderer r) => r.name == "hull")?.sharedMaterial;
            // A temporary cube primitive is created only to borrow Unity's unit cube mesh, then
            // destroyed at once.
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var cubeMesh = cube.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(cube);
            var planks = 0;
            var shafts = 0;
            // Only pieces with a rigidbody on themselves or a parent count as debris. The list is
            // built first because pieces are destroyed inside the loop.
            foreach (var piece in wreck.GetComponentsInChildren<MeshFilter>(true)
                .Where((MeshFilter f) => f.GetComponent<Rigidbody>() != null || f.GetComponentInParent<Rigidbody>() != null).ToList())
            {
                var t = piece.transform;
                var renderer = piece.GetComponent<MeshRenderer>();
                foreach (var col in piece.GetComponents<Collider>())
                {
                    Object.DestroyImmediate(col);
                }

                // The raft's debris spreads wider than this hull.
                t.localPosition *= 0.55f;
                t.localScale = Vector3.one;
                // The first seven debris pieces become planks and the next ones become oars, up to
                // the number of oar meshes; the rest are destroyed. With ten pieces and two oars:
                // seven planks, two oars, one removed.
                var shaft = planks >= WreckPlanks.Length && shafts < oarShafts.Count;
                if (shaft)
                {
                    var oar = oarShafts[shafts++];
                    piece.sharedMesh = oar.sharedMesh;
                    if (renderer != null)
                    {
                        renderer.sharedMaterials = oar.GetComponent<Renderer>()?.sharedMaterials ?? renderer.sharedMaterials;
                    }
                }
                else if (planks < WreckPlanks.Length)
                {
                    var len = WreckPlanks[planks++];
                    piece.sharedMesh = cubeMesh;
                    // The unit cube scaled into a plank 0.17 m wide, 0.03 m thick and len long.
                    t.localScale = new Vector3(0.17f, 0.03f, len);
                    if (renderer != null && deckMaterial != null)
                    {
                        renderer.sharedMaterials = new[]
                        {
                            deckMaterial
                        };
                    }
                }
                else
                {
                    Object.DestroyImmediate(piece.gameObject);
                    continue;
                }

                var col0 = piece.gameObject.AddComponent<BoxCollider>();
                // The box is sized from the mesh bounds in local space, so the transform's scale
                // still applies: a 1.3 m plank gets a 0.17 × 0.03 × 1.3 m collider.
                col0.center = piece.sharedMesh.bounds.center;
                col0.size = piece.sharedMesh.bounds.size;
                var rb = piece.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Oars weigh 3 and planks 2.
                    rb.mass = shaft ? 3f : 2f;
                }
            }

            Plugin.Log.LogDebug($"Fishing Boat: wreckage of {planks} planks and {shafts} oars.");
            return wreck;
        }

        /// <summary>
        /// Valheim's worn ship planks, taken from the longship or the Karve. Null if neither has them.
        /// </summary>
        internal static Material FindShipPlanks()
        {
            // The longship is searched before the Karve; the first material whose name starts with
            // "worn_shipplank" is returned.
            foreach (var source in new[]
            {
                "VikingShip",
                "Karve"
            })
            {
                var prefab = PrefabManager.Instance.GetPrefab(source);
                // Searches every material slot of every renderer, including inactive ones.
                var planks = prefab?.GetComponentsInChildren<Renderer>(true).SelectMany((Renderer r) => r.sharedMaterials)
                    .FirstOrDefault((Material m) => m != null && m.name.StartsWith("worn_shipplank"));
                if (planks != null)
                {
                    return planks;
                }
            }

            return null;
        }

        /// <summary>
        /// Tiling of the ship planks on the hull.
        /// </summary>
        internal static Vector2 PlankTilingPerMetre
        {
            get
            {
                return PlankTiling;
            }
        }

        /// <summary>
        /// Dresses the hull in Valheim's ship planks and the oarlocks in a dark iron made from the same
        /// material. Each renderer keeps its own count of materials.
        /// </summary>
        private static void DressInShipPlanks(Transform boat)
        {
            var hullMaterial = FindShipPlanks();
            if (hullMaterial == null)
            {
                Plugin.Log.LogWarning("Fishing Boat: Valheim's ship planks weren't found; the hull keeps its own planks.");
                return;
            }

            // Works on copies, so the longship's and Karve's own materials are not changed.
            var hullPlank = new Material(hullMaterial)
            {
                name = "VDW_BoatPlanks"
            };
            var vanillaTiling = hullPlank.mainTextureScale; // worn_shipplank's own tiling
            // Only texture slots holding a texture at the main texture's tiling are retiled and
            // their offset cleared; slots tiled differently keep their values.
            foreach (var prop in hullPlank.GetTexturePropertyNames())
            {
                if (hullPlank.GetTexture(prop) != null && hullPlank.GetTextureScale(prop) == vanillaTiling)
                {
                    hullPlank.SetTextureScale(prop, PlankTiling);
                    hullPlank.SetTextureOffset(prop, Vector2.zero);
                }
            }

            // The iron is a flat dark colour.
            var ironDark = new Material(hullMaterial)
            {
                name = "VDW_BoatIron",
                mainTexture = Texture2D.whiteTexture
            };
            // The colour is only set when the shader has "_Color"; otherwise the copy keeps its
            // colour.
            if (ironDark.HasProperty("_Color"))
            {
                ironDark.SetColor("_Color", new Color(0.130f, 0.130f, 0.140f));
            }

            foreach (var r in boat.GetComponentsInChildren<Renderer>(true))
            {
                // Only the renderer named exactly "hull" and those whose names start with
                // "oarlocks" are dressed; all others keep their materials.
                var dress = r.name == "hull" ? hullPlank
                    : r.name.StartsWith("oarlocks") ? ironDark
                    : null;
                if (dress != null)
                {
                    // Fills every existing slot with the one material, so the slot count stays the
                    // same.
                    r.sharedMaterials = Enumerable.Repeat(dress, r.sharedMaterials.Length).ToArray();
                }
            }

            Plugin.Log.LogDebug($"Fishing Boat: hull in Valheim's ship planks ({hullMaterial.shader.name}, vanilla tiling {vanillaTiling}).");
        }

        /// <summary>
        /// While rowing this boat the player's ship controls are not updated from look direction;
        /// only an invalid controller is released.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdateDoodadControls")]
        private static class KeepRowerFacing
        {
            /// <summary>
            /// Reads the player's private controller field by reflection; if the field isn't found,
            /// controls stay null and the original runs.
            /// </summary>
            private static readonly FieldInfo Controller = AccessTools.Field(typeof(Player), "m_doodadController");

            private static bool Prefix(Player __instance)
            {
                var controls = Controller?.GetValue(__instance) as ShipControlls;
                // For any other vehicle or chair the original method runs unchanged.
                if (controls == null || controls.m_ship == null || controls.m_ship.GetComponent<FishingBoatOars>() == null)
                {
                    return true;
                }

                // On this boat the update is skipped. Only a controller that is no longer valid is
                // released.
                if (!controls.IsValid())
                {
                    __instance.StopDoodadControl();
                }

                return false;
            }
        }

        /// <summary>
        /// A player seated on this boat doesn't turn.
        /// </summary>
        [HarmonyPatch(typeof(Character), "UpdateRotation")]
        private static class SeatedStayPut
        {
            /// <summary>
            /// Reflection on the player's private attach point; a null field or value lets the
            /// original run.
            /// </summary>
            private static readonly FieldInfo AttachPoint = AccessTools.Field(typeof(Player), "m_attachPoint");

            private static bool Prefix(Character __instance, ref float __result)
            {
                var player = __instance as Player;
                if (player == null || !player.IsAttached())
                {
                    return true;
                }

                var attach = AttachPoint?.GetValue(player) as Transform;
                // The attach point must lie under this boat's hierarchy, so the rower, the
                // passenger and the holdfast are all covered.
                if (attach == null || attach.GetComponentInParent<FishingBoatOars>() == null)
                {
                    return true;
                }

                // Setting the result to zero and skipping the original leaves the seated player's
                // rotation unchanged.
                __result = 0f;
                return false;
            }
        }

        /// <summary>
        /// Logging out while seated on this boat saves a standing spot on its deck.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), "SetLogoutPoint")]
        private static class LogoutStandingInBoat
        {
            private static readonly FieldInfo AttachPoint = AccessTools.Field(typeof(Player), "m_attachPoint");

            /// <summary>
            /// A spot on the deck in boat-local coordinates, 0.4 m up and 0.7 m toward the stern.
            /// </summary>
            internal static readonly Vector3 StandSpot = new Vector3(0f, 0.4f, -0.7f);

            /// <summary>
            /// Changes the point by reference before the original stores it. This only happens when
            /// the local player is alive and attached under this boat.
            /// </summary>
            private static void Prefix(ref Vector3 point)
            {
                var player = Player.m_localPlayer;
                if (player == null || player.IsDead() || !player.IsAttached())
                {
                    return;
                }

                var attach = AttachPoint?.GetValue(player) as Transform;
                if (attach == null)
                {
                    return;
                }

                var oars = attach.GetComponentInParent<FishingBoatOars>();
                if (oars == null)
                {
                    return;
                }

                // Converts the local spot to world space with the boat's current position and
                // heading.
                point = oars.transform.TransformPoint(StandSpot);
            }
        }

        /// <summary>
        /// This boat only rows: forward steps up from back or stop, never past the slow speed.
        /// </summary>
        [HarmonyPatch(typeof(Ship), "Forward")]
        private static class RowingOnly
        {
            private static bool Prefix(Ship __instance)
            {
                if (__instance.GetComponent<FishingBoatOars>() == null)
                {
                    return true;
                }

                var speed = __instance.GetSpeedSetting();
                // The original Forward runs only from Stop or Back; from any faster setting it is
                // skipped, so the speed stops rising there. Other ships are unaffected.
                return speed == Ship.Speed.Stop || speed == Ship.Speed.Back;
            }
        }
    }
}
