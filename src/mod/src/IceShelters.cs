/*
 * Registers each shelter kind in All as a hammer piece cloned from the wooden pole, then reshapes
 * that clone in Setup: colliders rebuilt from the applied model, snap points and LOD groups
 * stripped, wear and comfort values set, benches added where a kind lists seats, and an IceShelter
 * component tagged with the kind's prefab name. At run time, AnyContains and Around walk
 * IceShelter.Instances and test a point against each kind's Inside volume, after moving the point
 * into that shelter's local space. BiteBonus and the two smoke patches build on that test.
 * AddDragonHeads and UseVanillaMaterials decorate a given object from vanilla prefabs and cache
 * the materials they make in static fields, so later calls share them. Two further patches only
 * log a stack trace when a shelter object or its world data is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Ice shelters to fish from: three kinds, the Lavvu, the Igloo and the Ship-Tent. Each one is built on the wooden pole with its
    // own model (CustomModels.ApplyToPrefab), makes the fish bite sooner for a player standing inside its Kind.Inside volume,
    // and keeps smoke spawners inside that volume from spawning smoke.
    internal static class IceShelters
    {
        /// <summary>
        /// Inside is a vertical cylinder of radius 2.55 m, from 0.5 m below to 4 m above the
        /// shelter's origin, in local space. For example, local (1, 1, 2) is about 2.24 m out
        /// horizontally and counts as inside, while (2, 1, 2) is about 2.83 m out and does not.
        /// </summary>
        public static readonly Kind Lavvu = new Kind
        {
            Prefab = "VDW_Lavvu",
            Model = "piece_shelter_lavvu",
            Key = "vdw_piece_lavvu",
            Name = "Hide Lavvu",
            Desc = "The far north's tent: hides sewn over a cone of poles, pinned shut above the door and open at the top. Room "
                   + "in the middle for a hole: drill one inside and the fish bite sooner (+10%): they can't see you against the "
                   + "sky.",
            Reqs = new[]
            {
                new RequirementConfig("Wood", 20, 0, true),
                new RequirementConfig("WolfPelt", 6, 0, true),
                new RequirementConfig("LeatherScraps", 8, 0, true)
            },
            Bite = 0.10f,
            Comfort = 1,
            Fire = false,
            Inside = l => new Vector2(l.x, l.z).magnitude < 2.55f && l.y > -0.5f && l.y < 4.0f
        };

        /// <summary>
        /// A lower, narrower cylinder than the Lavvu's: radius 2.35 m and height up to 2.9 m. Each
        /// seat spot is about 1.8 m from the middle, for instance √(1.13² + 1.36²) ≈ 1.77, so every
        /// bench lies inside that radius.
        /// </summary>
        public static readonly Kind Igloo = new Kind
        {
            Prefab = "VDW_IceShelter",
            Model = "piece_shelter_igloo",
            Key = "vdw_piece_ice_shelter",
            Name = "Ice Shelter",
            Desc = "A dome of ice blocks, snow packed in the joints, a vent at the top. Room in the middle for a hole: drill one "
                   + "inside and the fish bite sooner (+15%): it's dark in here.",
            Reqs = new[]
            {
                new RequirementConfig("Ice", 30, 0, true),
                new RequirementConfig("Stone", 5, 0, true)
            },
            Bite = 0.15f,
            Comfort = 1,
            Fire = false,
            Inside = l => new Vector2(l.x, l.z).magnitude < 2.35f && l.y > -0.5f && l.y < 2.9f,
            // Three snow benches along the inner wall, facing the middle.
            Seats = new[]
            {
                new Vector3(0f, 0.57f, 1.82f),
                new Vector3(-1.13f, 0.55f, 1.36f),
                new Vector3(1.13f, 0.55f, 1.36f)
            },
        };

        /// <summary>
        /// The only box-shaped volume: 4.2 m across x, 6.3 m along z, up to 3.3 m high. It keeps
        /// Fire at its default and gives FireAt 1.493 m along local +z. Its Bite of 0.20 is the
        /// largest of the three kinds.
        /// </summary>
        public static readonly Kind ShipTent = new Kind
        {
            Prefab = "VDW_ShipTent",
            Model = "piece_shelter_ship_tent",
            Key = "vdw_piece_ship_tent",
            Name = "Ship-Tent",
            Desc = "A Viking ship's tent: hide over a ridge pole between crossed gable boards crowned with carved dragon heads, "
                   + "Elaking hair along the ridge. A hood over a gap in the ridge. A campfire at the back comes with it (it "
                   + "doesn't smoke you out); the front is clear to drill a hole and the fish bite sooner (+20%). The north wind "
                   + "finds you; the fish don't.",
            Reqs = new[]
            {
                new RequirementConfig("FineWood", 12, 0, true),
                new RequirementConfig("ElakingHairBundle", 4, 0, true),
                new RequirementConfig("LoxPelt", 4, 0, true),
                new RequirementConfig("Iron", 2, 0, true),
                new RequirementConfig("Stone", 5, 0, true)
            },
            Bite = 0.20f,
            Comfort = 2,
            Inside = l => Mathf.Abs(l.x) < 2.1f && Mathf.Abs(l.z) < 3.15f && l.y > -0.5f && l.y < 3.3f,
            FireAt = new Vector3(0f, 0f, 1.493f),
        };

        /// <summary>
        /// Both Register and the WhoDeletesData hash set read this array, so a kind added here is
        /// registered and has its deletions logged.
        /// </summary>
        public static readonly Kind[] All = { Lavvu, Igloo, ShipTent };

        /// <summary>
        /// A plain data holder whose field defaults let a kind set only what differs: Inside holds
        /// nothing, Seats is empty and Fire is true. That is why Lavvu and Igloo clear Fire
        /// explicitly.
        /// </summary>
        public sealed class Kind
        {
            public string Prefab = "";
            public string Model = "";
            /// <summary>
            /// Register passes Key with Name, and Key + "_desc" with Desc, to Loc.Token.
            /// </summary>
            public string Key = "";
            public string Name = "";
            public string Desc = "";
            public RequirementConfig[] Reqs = Array.Empty<RequirementConfig>();
            /// <summary>
            /// The fraction BiteBonus returns for a player inside this kind, e.g. 0.15 for the
            /// Igloo.
            /// </summary>
            public float Bite;
            /// <summary>
            /// Setup copies this into the piece's m_comfort.
            /// </summary>
            public int Comfort;
            public Vector3 FireAt = Vector3.zero;
            public bool Fire = true;
            /// <summary>
            /// Takes a point already in the shelter's local space, because AnyContains and Around
            /// transform it first. The volumes therefore turn with a rotated piece.
            /// </summary>
            public Func<Vector3, bool> Inside = _ => false;
            /// <summary>Seat spots relative to the shelter; each gets a bench collider and a chair facing the middle.</summary>
            public Vector3[] Seats = Array.Empty<Vector3>();
        }

        /// <summary>
        /// Cache for WallLayer; -1 means the layer has not been worked out yet.
        /// </summary>
        private static int _wallLayer = -1;

        // The Ship-Tent's dragon heads: placement, size and tint of the vanilla dragon ornament's mesh.
        private const float HeadX = 0.1435f;
        private const float HeadY = 3.579f;
        private const float HeadZ = 3.22f;
        private const float HeadScale = 0.25f;
        /// <summary>
        /// Degrees each head is pitched; AddDragonHeads applies it as a negative x rotation.
        /// </summary>
        private const float HeadLift = 18f;
        private static readonly Color HeadTint = new Color(0.84f, 0.72f, 0.65f, 1f);
        /// <summary>
        /// Tinted copies of the dragon's materials. They are built on the first AddDragonHeads call
        /// and shared by every head after that.
        /// </summary>
        private static Material[] _headMats;
        /// <summary>
        /// The snow material with its noise turned off. UseVanillaMaterials builds it once and
        /// reuses it for every later object.
        /// </summary>
        private static Material _calmSnow;

        public static void Register()
        {
            foreach (Kind k in All)
            {
                // Each kind gets its own try block, so a failure while cloning or setting up one
                // prefab is logged and the remaining kinds still register.
                try
                {
                    // Uses the wooden pole as the base prefab, placed from the hammer's Furniture
                    // tab and needing a workbench.
                    CustomPiece p = new CustomPiece(k.Prefab, "wood_pole", new PieceConfig
                    {
                        Name = Loc.Token(k.Key, k.Name),
                        Description = Loc.Token(k.Key + "_desc", k.Desc),
                        PieceTable = "Hammer", Category = "Furniture", CraftingStation = "piece_workbench", Requirements = k.Reqs
                    });
                    // Setup runs before AddPiece, so the prefab handed to the piece manager
                    // already has its model, colliders and IceShelter component.
                    Setup(p.PiecePrefab, k);
                    PieceManager.Instance.AddPiece(p);
                }
                catch (Exception e) { Plugin.Log.LogError($"Ice shelters: couldn't register '{k.Prefab}' ({e})"); }
            }
        }

        private static void Setup(GameObject prefab, Kind k)
        {
            CustomModels.ApplyToPrefab(prefab, k.Model);

            // The pole's own box colliders go; one mesh collider per visual mesh instead - the fur flap gets none.
            Transform visual = prefab.transform.Find("vdw_model");
            // Colliders are rebuilt only when a child named vdw_model exists; otherwise the pole's
            // box colliders stay.
            if (visual != null)
            {
                foreach (BoxCollider c in prefab.GetComponents<BoxCollider>())
                {
                    UnityEngine.Object.DestroyImmediate(c);
                }

                int layer = prefab.layer;
                int n = 0;
                foreach (MeshFilter mf in visual.GetComponentsInChildren<MeshFilter>(true).Where(m => m.sharedMesh != null).ToList())
                {
                    if (mf.name.StartsWith("fur", StringComparison.OrdinalIgnoreCase)) continue;

                    // Each collider is a new child of the mesh's transform, added with
                    // worldPositionStays false, so it takes that mesh's position, rotation and
                    // scale. The counter only keeps the names unique.
                    GameObject col = new GameObject("vdw_collider_" + n++) { layer = layer };
                    col.transform.SetParent(mf.transform, false);
                    MeshCollider mc = col.AddComponent<MeshCollider>();
                    mc.sharedMesh = mf.sharedMesh;
                }

                bool any = false;
                Bounds b = new Bounds();
                foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                {
                    Bounds rb = new Bounds(prefab.transform.InverseTransformPoint(r.bounds.center), r.bounds.size);
                    if (!any) { b = rb; any = true; }
                    else b.Encapsulate(rb);
                }

                // A 5 cm by 5 cm box, 1 cm thick, on the prefab's layer, spanning from 1.1 cm to
                // 0.1 cm below the origin.
                GameObject baseCol = new GameObject("vdw_base") { layer = prefab.layer };
                baseCol.transform.SetParent(prefab.transform, false);
                BoxCollider bc = baseCol.AddComponent<BoxCollider>();
                bc.size = new Vector3(0.05f, 0.01f, 0.05f);
                bc.center = new Vector3(0f, -0.006f, 0f);
            }
            else Plugin.Log.LogWarning("Ice shelters: no model for '" + k.Prefab + "' - it keeps the pole's shape.");

            // No snap points.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true).Where(t => t != null && t.CompareTag("snappoint")).ToList())
            {
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            }

            // No LOD group.
            foreach (LODGroup g in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                UnityEngine.Object.DestroyImmediate(g);
            }

            WearNTear w = prefab.GetComponent<WearNTear>();
            if (w != null)
            {
                w.m_supports = false;
                w.m_noSupportWear = false;
                w.m_health = 1200f;
            }

            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_comfort = k.Comfort;
                piece.m_comfortGroup = Piece.ComfortGroup.None;
            }

            // Among the kinds in All, only the Igloo lists seats, so only it gets benches.
            if (k.Seats.Length > 0)
            {
                AddSeats(prefab, k);
            }

            // The component records its kind by prefab name. AnyContains and Around skip any
            // instance whose Kind is null.
            prefab.AddComponent<IceShelter>().KindName = k.Prefab;
        }

        /// <summary>
        /// One vanilla-style seat per spot: a bench collider and a chair facing into the middle, its attach point dropped below
        /// the spot by the vanilla bench's seat height.
        /// </summary>
        private static void AddSeats(GameObject prefab, Kind k)
        {
            // The vanilla bench is read only for its measurements and animation. Without it, seat
            // stays at 0.45 and the plain chair animation is used.
            GameObject bench = PrefabManager.Cache.GetPrefab<GameObject>("piece_bench01");
            Chair donor = bench != null ? bench.GetComponentInChildren<Chair>(true) : null;
            // the seat: the top of the vanilla bench's colliders over its attach point, 45 cm if that can't be measured
            float seat = 0.45f;
            if (donor != null && donor.m_attachPoint != null)
            {
                Transform benchTf = bench.transform;
                // Heights are measured in the bench root's local space, so the bench's own
                // placement and its child offsets cancel out.
                float attach = benchTf.InverseTransformPoint(donor.m_attachPoint.position).y;
                float top = float.NegativeInfinity;
                foreach (Collider c in bench.GetComponentsInChildren<Collider>(true))
                {
                    if (c.isTrigger) continue;

                    // Only box and mesh colliders are measured. Any other type gets an empty
                    // Bounds, which the zero-size check skips.
                    Bounds l = c is BoxCollider box
                        ? new Bounds(box.center, box.size)
                        : (c is MeshCollider mesh && mesh.sharedMesh != null ? mesh.sharedMesh.bounds : new Bounds());
                    if (l.size == Vector3.zero) continue;

                    // the four top corners
                    for (int sx = -1; sx <= 1; sx += 2)
                        for (int sz = -1; sz <= 1; sz += 2)
                            top = Mathf.Max(top, benchTf.InverseTransformPoint(
                                c.transform.TransformPoint(l.center + Vector3.Scale(l.extents, new Vector3(sx, 1, sz)))).y);
                }

                // The measurement is used only when it falls between 20 and 80 cm; e.g. attach
                // 0.05 and top 0.50 gives 0.45. If no collider was measured, top stays negative
                // infinity and the 0.45 default remains.
                if (!float.IsInfinity(top) && top - attach > 0.2f && top - attach < 0.8f)
                {
                    seat = top - attach;
                }

                Plugin.Log.LogInfo($"Ice shelters: the vanilla bench's attach point is {attach:0.00} m up, its seat top "
                                   + $"{top:0.00} m: our seats' attach points {seat:0.00} m under the bench top (animation "
                                   + $"'{donor.m_attachAnimation}').");
            }

            for (int i = 0; i < k.Seats.Length; i++)
            {
                Vector3 spot = k.Seats[i];
                Vector3 dir = new Vector3(-spot.x, 0f, -spot.z); // facing the middle (the shelter centered on its own point)

                GameObject go = new GameObject("vdw_seat_" + i) { layer = prefab.layer };
                go.transform.SetParent(prefab.transform, false);
                go.transform.localPosition = spot;
                // A spot at the exact middle has no direction to face, so it falls back to local
                // forward. For example, the Igloo spot (1.13, 0.55, 1.36) faces along (-1.13, 0,
                // -1.36), toward the middle.
                go.transform.localRotation = Quaternion.LookRotation(dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward, Vector3.up);

                BoxCollider col = go.AddComponent<BoxCollider>();
                // The bench is 70 cm wide and 40 cm deep. It is shifted 18 cm behind the spot,
                // away from the middle, and its top is 6 cm above the spot.
                col.size = new Vector3(0.7f, 0.08f, 0.4f);
                col.center = new Vector3(0f, 0.02f, -0.18f);

                Transform attach = new GameObject("attach").transform;
                attach.SetParent(go.transform, false);
                // The attach point sits seat metres below the spot, the same gap the vanilla bench
                // has between its seat top and its attach point.
                attach.localPosition = new Vector3(0f, -seat, 0f);

                Chair sits = go.AddComponent<Chair>();
                sits.m_name = Loc.Token("vdw_ice_bench", "Ice Bench");
                sits.m_attachPoint = attach;
                // the bench's own animation, the chair's if there is no bench
                sits.m_attachAnimation = donor != null ? donor.m_attachAnimation : "attach_chair";
                // With the 0.45 default, this offset is 0.55 m up and 0.6 m along z.
                sits.m_detachOffset = new Vector3(0f, seat + 0.1f, 0.6f);
                sits.m_useDistance = 2f;
            }
        }

        /// <summary>
        /// The wall layer of an ice shelter: the first layer that stops a character but lets the smoke through, the piece layer
        /// if there is none.
        /// </summary>
        private static int WallLayer()
        {
            // The result is cached after the first computation. If the "piece" layer name does not
            // exist, piece is -1, the cache stays at -1 and the search repeats on every call.
            if (_wallLayer >= 0) return _wallLayer;

            int piece = LayerMask.NameToLayer("piece");
            int smoke = LayerMask.NameToLayer("smoke");
            int character = LayerMask.NameToLayer("character");

            _wallLayer = piece;
            if (smoke < 0 || character < 0)
            {
                Plugin.Log.LogWarning("Ice shelters: no smoke/character layer - the walls stay on the piece layer.");
                return _wallLayer;
            }

            // Named candidates come first, then every layer from 0 to 31. Names that don't exist
            // (-1) are dropped, and Distinct keeps the first occurrence, so a qualifying named
            // layer wins over a numbered one.
            foreach (int layer in new[] { "piece_nonsolid", "vehicle", "Default_small", "static_solid", "Default" }
                         .Select(LayerMask.NameToLayer).Concat(Enumerable.Range(0, 32)).Where(l => l >= 0).Distinct())
            {
                // A layer qualifies when it collides with characters but the physics matrix
                // ignores its collisions with the smoke layer.
                if (!Physics.GetIgnoreLayerCollision(character, layer) && Physics.GetIgnoreLayerCollision(smoke, layer))
                {
                    _wallLayer = layer;
                    break;
                }
            }

            Plugin.Log.LogInfo("Ice shelters: walls on layer '" + LayerMask.LayerToName(_wallLayer) + "' (stops the player"
                               + (_wallLayer == piece ? ", and the smoke - no layer lets it through" : ", lets the smoke through")
                               + ").");
            return _wallLayer;
        }

        /// <summary>Whether any shelter's volume holds the point.</summary>
        public static bool AnyContains(Vector3 at)
        {
            foreach (IceShelter s in IceShelter.Instances)
            {
                // The squared-distance test of 25 rejects shelters more than 5 m away before the
                // local-space transform. For example, a point 3 m across and 4 m up is exactly 5 m
                // away and is rejected.
                if (s != null && s.Kind != null && (s.transform.position - at).sqrMagnitude < 25f
                    && s.Kind.Inside(s.transform.InverseTransformPoint(at)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The shelter the player stands in, if there is one.</summary>
        public static IceShelter Around(Player player)
        {
            if (player == null) return null;
            Vector3 at = player.transform.position;
            // Instances are checked in order and the first match wins, so in overlapping shelters
            // the player gets the earlier one's Bite.
            foreach (IceShelter s in IceShelter.Instances)
            {
                if (s != null && s.Kind != null && (s.transform.position - at).sqrMagnitude < 25f
                    && s.Kind.Inside(s.transform.InverseTransformPoint(at)))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns 0 when the player is null or stands in no shelter, and 0.20 inside the
        /// Ship-Tent.
        /// </summary>
        public static float BiteBonus(Player player) => Around(player)?.Kind?.Bite ?? 0f;

        /// <summary>Four tinted copies of the vanilla dragon ornament on the Ship-Tent's gable ends, added once.</summary>
        internal static void AddDragonHeads(GameObject go)
        {
            // Checking for the first head's name means repeated calls on the same object add
            // nothing.
            if (go.transform.Find("vdw_dragon_0") != null) return;

            // Uses ZNetScene once it exists, and the Jotunn prefab cache before that.
            GameObject dragon = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("wood_dragon1")
                : PrefabManager.Cache.GetPrefab<GameObject>("wood_dragon1");
            // Prefers the renderer under the child named New, otherwise the first MeshRenderer
            // anywhere in the dragon.
            MeshRenderer renderer = dragon?.transform.Find("New")?.GetComponentInChildren<MeshRenderer>(true)
                                    ?? dragon?.GetComponentInChildren<MeshRenderer>(true);
            MeshFilter filter = renderer != null ? renderer.GetComponent<MeshFilter>() : null;
            if (renderer == null || filter == null || filter.sharedMesh == null)
            {
                Plugin.Log.LogWarning("Ice shelters: no dragon head for the Ship-Tent.");
                return;
            }

            for (int i = 0; i < 4; i++)
            {
                // For i = 0 to 3, (x, z) runs (+,+), (−,+), (+,−), (−,−). That gives two heads per
                // gable end, HeadZ out, one HeadX to each side of the middle.
                float z = i < 2 ? 1f : -1f;
                float x = i % 2 == 0 ? 1f : -1f;
                GameObject head = new GameObject("vdw_dragon_" + i) { layer = go.layer };
                head.transform.SetParent(go.transform, false);
                head.transform.localPosition = new Vector3(x * HeadX, HeadY, z * HeadZ);
                // A yaw of ±90° points each head out along its own x side, and the negative pitch
                // tilts it upward.
                head.transform.localRotation = Quaternion.Euler(-HeadLift, x * 90f, 0f);
                head.transform.localScale = Vector3.one * HeadScale;
                head.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                // The materials are built from whichever renderer the first call found, and later
                // calls reuse that same array.
                if (_headMats == null)
                {
                    _headMats = renderer.sharedMaterials.Select(m =>
                    {
                        // Empty slots stay null, so the slot positions still line up with the
                        // mesh's submeshes.
                        if (m == null) return m;
                        Material tinted = new Material(m) { name = m.name + "_vdw_tent" };
                        if (tinted.HasProperty("_Color"))
                        {
                            // Colour multiplication works channel by channel, so HeadTint darkens
                            // the colour, most of all in blue (0.65).
                            tinted.SetColor("_Color", m.GetColor("_Color") * HeadTint);
                        }

                        return tinted;
                    }).ToArray();
                }

                head.AddComponent<MeshRenderer>().sharedMaterials = _headMats;
            }
        }

        /// <summary>
        /// The vanilla ice cube's ice and snow materials on the meshes named "ice..." and "snow...", the snow's noise and
        /// scale-out turned off.
        /// </summary>
        internal static void UseVanillaMaterials(GameObject go)
        {
            GameObject icecube = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("piece_icecube")
                : PrefabManager.Cache.GetPrefab<GameObject>("piece_icecube");
            // Nothing changes when the ice cube prefab can't be found.
            if (icecube == null) return;

            // Only each renderer's first material is collected, and the first ice-named and
            // snow-named ones are the ones used.
            List<Material> mats = icecube.GetComponentsInChildren<MeshRenderer>(true)
                .Select(r => r.sharedMaterial).Where(m => m != null).ToList();
            Material ice = mats.FirstOrDefault(m => m.name.StartsWith("ice", StringComparison.OrdinalIgnoreCase));
            Material snow = mats.FirstOrDefault(m => m.name.StartsWith("snow", StringComparison.OrdinalIgnoreCase));
            if (snow != null)
            {
                // The copy is made once, so the first snow material found is the source for every
                // later call.
                if (_calmSnow == null)
                {
                    _calmSnow = new Material(snow) { name = snow.name + "_vdw_igloo" };
                    StringBuilder was = new StringBuilder();
                    foreach (string prop in new[] { "_OffsetNoiseStrengthHigh", "_OffsetNoiseStrengthLow", "_ScaleOutFactor", "_SnowLevelStrength" })
                    {
                        if (_calmSnow.HasProperty(prop))
                        {
                            was.Append($" {prop} {_calmSnow.GetFloat(prop):0.###}");
                            _calmSnow.SetFloat(prop, 0f);
                        }
                    }

                    // These properties are only logged, not changed.
                    foreach (string prop in new[] { "_ScaleOutPoint", "_ObjectCenterHeight", "_SnowLevel", "_TextureSize", "_OffsetNoiseSize" })
                    {
                        if (_calmSnow.HasProperty(prop))
                        {
                            was.Append($" {prop} {_calmSnow.GetFloat(prop):0.###}");
                        }
                    }

                    Plugin.Log.LogInfo($"Ice shelters: the igloo's snow ({snow.shader?.name}) calmed - was{was}.");
                }

                snow = _calmSnow;
            }

            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                string name = r.gameObject.name;
                // Meshes matching neither prefix, or whose material wasn't found, keep their own
                // materials.
                Material mat = name.StartsWith("ice", StringComparison.OrdinalIgnoreCase) ? ice
                    : name.StartsWith("snow", StringComparison.OrdinalIgnoreCase) ? snow : null;
                if (mat != null)
                {
                    // Every slot gets the same material, and the slot count stays the same.
                    r.sharedMaterials = Enumerable.Repeat(mat, r.sharedMaterials.Length).ToArray();
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
        private static class WhoRemoves
        {
            /// <summary>
            /// Diagnostic only: it changes nothing and lets Destroy run, logging the caller for a
            /// placed shelter.
            /// </summary>
            private static void Prefix(GameObject go)
            {
                // Not for placement ghosts.
                if (go != null && go.GetComponent<IceShelter>() != null && !Player.IsPlacementGhost(go))
                {
                    Plugin.Log.LogInfo($"Ice shelters: {go.name} being removed at {go.transform.position} by:\n"
                                       + Environment.StackTrace);
                }
            }
        }

        /// <summary>No smoke spawned inside an ice shelter.</summary>
        [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
        private static class NoSmokeInside
        {
            /// <summary>
            /// Returning false skips Spawn; a null instance lets Spawn run.
            /// </summary>
            private static bool Prefix(SmokeSpawner __instance)
                => __instance == null || !IceShelters.AnyContains(__instance.transform.position);
        }

        /// <summary>No "blocked" from inside a shelter either.</summary>
        [HarmonyPatch(typeof(SmokeSpawner), "IsBlocked")]
        private static class NeverBlockedInside
        {
            private static void Postfix(SmokeSpawner __instance, ref bool __result)
            {
                // Only turns a true result into false, never the other way.
                if (__result && __instance != null && IceShelters.AnyContains(__instance.transform.position))
                {
                    __result = false;
                }
            }
        }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.DestroyZDO))]
        private static class WhoDeletesData
        {
            /// <summary>
            /// Logs the caller's stack trace, and the deletion still goes ahead.
            /// </summary>
            private static void Prefix(ZDO zdo)
            {
                if (zdo != null && Hashes.Contains(zdo.GetPrefab()))
                {
                    Plugin.Log.LogInfo($"Ice shelters: world data of a shelter deleted at {zdo.GetPosition()} by:\n"
                                       + Environment.StackTrace);
                }
            }

            /// <summary>Every shelter's prefab hash.</summary>
            private static readonly HashSet<int> Hashes = new HashSet<int>(All.Select(k => k.Prefab.GetStableHashCode()));
        }
    }
}
