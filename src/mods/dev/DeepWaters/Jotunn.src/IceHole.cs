/*
 * Keeps a networked ice hole alive on each client that loads it. Awake adds it to the shared All
 * list, hooks the clear RPC and builds its visuals. Init writes depth and creation time into the
 * ZDO, and clearing rewrites that time. The fallback look (custom model or primitives) is built
 * first; TryCut, retried from Update, replaces it with a cut wall and water once IceCut.Refresh
 * reports surface and bottom heights. Update also grows a skin of ice near the end of
 * IceFishing.RefreezeSeconds and, on the owner only, destroys the object once that age is passed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters
{
    // A hole in the ice. It freezes over twenty minutes after it was made or
    // last cleared, and then it is removed.
    internal sealed class IceHole : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Network view on the same object; when it is null or invalid, most members fall back to
        /// defaults instead of reading the ZDO.
        /// </summary>
        private ZNetView _nview;
        private Transform _skin;

        /// <summary>
        /// Key looked up in CustomModels for the fallback mesh and material.
        /// </summary>
        private const string ModelKey = "piece_ice_hole";
        /// <summary>
        /// Radius of the open water, shared by the cut wall, the primitive water disc (diameter
        /// twice this), the rim's inner edge and the full size of the skin.
        /// </summary>
        private const float WaterRadius = 0.25f;

        /// <summary>
        /// These materials are static, so every hole shares them; each is created lazily by Mat the
        /// first time a hole needs it.
        /// </summary>
        private static Material _waterMat;
        private static Material _slushMat;
        private static Material _chipMat;
        private static Material _skinMat;
        /// <summary>
        /// Shader taken from the first hole that finds a custom or ice material; Mat uses it only
        /// when "Standard" can't be found.
        /// </summary>
        private static Shader _lit;

        /// <summary>
        /// Ice material found under this particular hole; may be null, so users fall back to
        /// _skinMat.
        /// </summary>
        private Material _ice;
        /// <summary>
        /// Container for the water visuals; TryCut destroys its children before building the cut,
        /// so the fallback and the cut are never drawn together.
        /// </summary>
        private GameObject _water;

        /// <summary>
        /// Holds each hole that got through Awake with a ZDO; OnDestroy removes it, and Near still
        /// skips null entries.
        /// </summary>
        internal static readonly List<IceHole> All = new List<IceHole>();
        public float Depth
        {
            // Defaults to 2 both when the key was never set and when the view is invalid.
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().GetFloat("vdw_depth", 2f) : 2f; }
        }

        /// <summary>
        /// Compares horizontal distance only and returns null when no hole is within the limit.
        /// Because the test is &lt;=, a later hole at an equal distance wins. With holes at 1.5 and
        /// 0.8 and within = 2, the 0.8 one is returned.
        /// </summary>
        public static IceHole Near(Vector3 at, float within)
        {
            IceHole best = null;
            float bestD = within;
            foreach (IceHole h in All)
            {
                if (h == null) continue;
                Vector3 d = h.transform.position - at; d.y = 0;
                if (d.magnitude <= bestD) { bestD = d.magnitude; best = h; }
            }
            return best;
        }

        public void Init(float depth)
        {
            // Has no effect without a valid view; otherwise it sets the depth and starts the
            // freeze countdown from the current network time.
            if (_nview == null || !_nview.IsValid()) return;
            _nview.GetZDO().Set("vdw_depth", depth);
            _nview.GetZDO().Set("vdw_made", Now);
        }

        /// <summary>
        /// Network time in seconds, as a float; 0 when there is no ZNet instance.
        /// </summary>
        private static float Now { get { return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : 0; } }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a ZDO the hole is not registered, gets no RPC and builds no visuals.
            if (_nview == null || _nview.GetZDO() == null) return;
            All.Add(this);
            // The name must match the one Interact invokes.
            _nview.Register("vdw_clear", RPC_Clear);
            BuildLook();
        }

        private void OnDestroy()
        {
            All.Remove(this);
            // Only when a cut was made is IceCut refreshed again at this spot. Its outputs are
            // discarded, and any exception is swallowed so destruction still completes.
            if (_cut)
            {
                try
                {
                    IceCut.Refresh(transform.position, out _, out _);
                }
                catch
                {
                }
            }
        }

        // How long until it's gone again, counting from the last time it was cleared.
        private float Left
        {
            get
            {
                // Reads "vdw_made" with Now as the default, so a missing time counts as age 0 and
                // gives the full time. The result goes negative once the time is up.
                if (_nview == null || !_nview.IsValid()) return IceFishing.RefreezeSeconds;
                return IceFishing.RefreezeSeconds - (Now - _nview.GetZDO().GetFloat("vdw_made", Now));
            }
        }

        public string GetHoverName() { return "Ice Hole"; }

        public string GetHoverText()
        {
            float s = Left;
            // Above 60 seconds it shows minutes rounded up: 61 s gives "2 min" and 125 s gives "3
            // min". At or below 60 it shows seconds rounded up and clamped at 0: 59.2 gives "60 s"
            // and a negative value gives "0 s".
            string t = s > 60 ? string.Format("{0} min", Mathf.CeilToInt(s / 60f)) : string.Format("{0} s", Mathf.Max(0, Mathf.CeilToInt(s)));
            // Localize replaces $KEY_Use with the bound use key.
            return Localization.instance.Localize("Ice Hole\n<color=#9fd3ff>Freezes over in " + t + "</color>\n[<color=yellow><b>$KEY_Use</b></color>] Clear the slush");
        }

        public float GetHoverOffset() { return 0f; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Clearing it resets the time until it freezes over.
            if (hold || _nview == null || !_nview.IsValid()) return false;
            // RPC_Clear writes only where it runs on the owner, so the reset lands in the ZDO
            // once.
            _nview.InvokeRPC("vdw_clear");
            user.Message(MessageHud.MessageType.Center, "You scoop the slush out of the hole. It'll stay open a while longer.");
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        /// <summary>
        /// Sets the start time to the owner's Now. The countdown restarts, and Update's grow drops
        /// back to 0, hiding the skin again.
        /// </summary>
        private void RPC_Clear(long sender)
        {
            if (_nview == null || !_nview.IsOwner()) return;
            _nview.GetZDO().Set("vdw_made", Now);
        }

        private static Material Mat(Color c, float smooth)
        {
            // Shader preference is Standard, then the shared _lit, then Sprites/Default.
            var m = new Material(Shader.Find("Standard") ?? _lit ?? Shader.Find("Sprites/Default")) { color = c };
            m.SetFloat("_Glossiness", smooth);
            return m;
        }

        private void BuildLook()
        {
            Mesh templateMesh; Material templateMat;
            // The custom model is looked up even when a cut follows; it is used only on the
            // fallback path.
            bool haveModel = CustomModels.TryGetCustom(ModelKey, out templateMesh, out templateMat);
            Material vanillaMat = VanillaIce();

            // Locked in once, from the custom model's material or else the ice's.
            if (_lit == null)
                _lit = (haveModel ? templateMat?.shader : null) ?? vanillaMat?.shader;

            if (_skinMat == null) _skinMat = Mat(new Color(0.62f, 0.74f, 0.82f), 0.85f);
            // _ice, _skinMat and _water must exist before TryCut, because BuildCut reads _ice ??
            // _skinMat and parents everything under _water.
            _ice = vanillaMat;

            _water = new GameObject("vdw_water");
            _water.transform.SetParent(transform, false);

            // Cut a hole in the ice when it can be; otherwise fall back to the
            // custom model or to a set of primitives, and keep trying in Update.
            if (!TryCut())
            {
                // This fallback exists only until a later TryCut succeeds; that call destroys
                // everything under _water, including these pieces.
                if (haveModel)
                {
                    var wet = new GameObject("vdw_model");
                    wet.transform.SetParent(_water.transform, false);
                    wet.AddComponent<MeshFilter>().sharedMesh = templateMesh;
                    var mr = wet.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = templateMat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
                else
                {
                    if (_waterMat == null) _waterMat = Mat(new Color(0.02f, 0.05f, 0.08f), 0.95f);
                    if (_slushMat == null) _slushMat = Mat(new Color(0.72f, 0.8f, 0.86f), 0.35f);
                    if (_chipMat == null) _chipMat = Mat(new Color(0.78f, 0.88f, 0.95f), 0.8f);

                    // AddPrimitive places each piece under this transform; reparenting with
                    // worldPositionStays true moves it under _water and keeps its placement.
                    AddPrimitive(PrimitiveType.Cylinder, new Vector3(0, 0.005f, 0), new Vector3(1f, 0.012f, 1f), _slushMat).transform.SetParent(_water.transform, true);
                    AddPrimitive(PrimitiveType.Cylinder, new Vector3(0, 0.012f, 0), new Vector3(WaterRadius * 2, 0.01f, WaterRadius * 2), _waterMat).transform.SetParent(_water.transform, true);

                    // Seeded with the instance ID, so a given instance always scatters the same
                    // layout.
                    var rnd = new System.Random(GetInstanceID());
                    for (int k = 0; k < 9; k++)
                    {
                        // Nine chips scatter 0.45 to 0.75 from the centre, 0.05 to 0.14 in size,
                        // tilted up to 30 degrees on x and z.
                        float a = (float)rnd.NextDouble() * Mathf.PI * 2, rr = 0.45f + (float)rnd.NextDouble() * 0.3f;
                        float s = 0.05f + (float)rnd.NextDouble() * 0.09f;
                        AddPrimitive(PrimitiveType.Cube, new Vector3(Mathf.Cos(a) * rr, s * 0.3f, Mathf.Sin(a) * rr), new Vector3(s * 1.4f, s * 0.6f, s), _chipMat,
                           Quaternion.Euler((float)rnd.NextDouble() * 30, (float)rnd.NextDouble() * 360, (float)rnd.NextDouble() * 30)).transform.SetParent(_water.transform, true);
                    }
                }
            }

            // The rim of broken ice around it.
            BuildRim(vanillaMat ?? _skinMat);

            // The ice that forms over the hole as it closes; hidden until then.
            _skin = AddPrimitive(PrimitiveType.Cylinder, new Vector3(0, 0.016f, 0), Vector3.zero, vanillaMat ?? _skinMat).transform;
            // The skin starts at zero scale with its renderer off; Update sizes it and shows it.
            _skinRenderer = _skin.GetComponent<Renderer>();
            _skinRenderer.enabled = false;

            var hover = new GameObject("vdw_hover");
            hover.transform.SetParent(transform, false);
            // A thin 0.9 by 0.04 by 0.9 box on the piece_nonsolid layer is what hover and
            // interaction hit.
            hover.layer = LayerMask.NameToLayer("piece_nonsolid");
            var bc = hover.AddComponent<BoxCollider>();
            bc.size = new Vector3(0.9f, 0.04f, 0.9f); bc.center = new Vector3(0, 0.02f, 0);
        }

        private Renderer _skinRenderer;
        private bool _cut;      // the wall and surface are built
        /// <summary>
        /// Counts cut attempts; Update stops retrying after eight.
        /// </summary>
        private float _cutTries;
        private float _nextCutTry;

        // Cut a hole in the ice here and build the water in it. True when it's there.
        private bool TryCut()
        {
            // Repeat calls after a success do nothing.
            if (_cut) return true;
            float surface, bottom;
            // surface and bottom are world heights; they are made local by subtracting this
            // object's y.
            if (!IceCut.Refresh(transform.position, out surface, out bottom)) return false;
            _cut = true;

            if (_water != null)
                foreach (Transform t in _water.transform)
                    UnityEngine.Object.Destroy(t.gameObject);
            BuildCut(surface - transform.position.y, bottom - transform.position.y);
            return true;
        }

        // The wall of the cut, the water surface down in it, and bits of slush and ice.
        private void BuildCut(float top, float bottom)
        {
            // Top and bottom are local heights. Example: top 0 and bottom -1 give floorY = -1.08.
            // Bottom -0.05 is above top - 0.12, so floorY = -0.12 - 0.08 = -0.2.
            Material iceM = _ice ?? _skinMat;
            Transform parent = _water.transform;

            const float r = WaterRadius;
            const int sides = 28;
            float wallTop = top + 0.035f;
            float floorY = Mathf.Min(bottom, top - 0.12f) - 0.08f;

            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            // Loops sides + 1 times, so the seam at 2π gets its own vertices. Each step adds a top
            // vertex, then a floor vertex: index 2i is top and 2i + 1 is floor.
            for (int i = 0; i <= sides; i++)
            {
                float a = Mathf.PI * 2 * i / sides;
                // The radius wobbles by ±4% in five lobes around the circle.
                float rr = r * (1f + 0.04f * Mathf.Sin(a * 5f + 0.7f));
                foreach (float y in new[] { wallTop, floorY })
                { v.Add(new Vector3(rr * Mathf.Cos(a), y, rr * Mathf.Sin(a))); uv.Add(new Vector2(a * r, y)); }
            }
            for (int i = 0; i < sides; i++)
            {
                // Each step builds one quad between column i and column i + 1 from two triangles.
                int b = i * 2;
                tri.Add(b); tri.Add(b + 2); tri.Add(b + 1);
                tri.Add(b + 1); tri.Add(b + 2); tri.Add(b + 3);
            }
            var wall = new Mesh { name = "vdw_ice_hole_wall" };
            wall.SetVertices(v); wall.SetUVs(0, uv); wall.SetTriangles(tri, 0);
            wall.RecalculateNormals();
            // The wall faces inward; flip the winding if the normals point out.
            if (wall.normals[0].x * v[0].x + wall.normals[0].z * v[0].z > 0) { tri.Reverse(); wall.SetTriangles(tri, 0); wall.RecalculateNormals(); }
            wall.RecalculateTangents(); wall.RecalculateBounds();
            var wallGo = new GameObject("vdw_wall");
            wallGo.transform.SetParent(parent, false);
            wallGo.AddComponent<MeshFilter>().sharedMesh = wall;
            var wmr = wallGo.AddComponent<MeshRenderer>();
            wmr.sharedMaterial = iceM;

            // Local water height comes from ZoneSystem's water level; with no ZoneSystem it is
            // taken as 0.1 below this object.
            float waterLevel = (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : transform.position.y - 0.1f) - transform.position.y;
            // When a water volume lies under this spot, a disc is drawn 0.06 below the ice top,
            // and the slush floats at that height instead.
            if (RaisedWater(parent, top - 0.06f))
                waterLevel = top - 0.06f;

            if (_slushMat == null) _slushMat = Mat(new Color(0.6f, 0.66f, 0.7f), 0.3f);
            // Uses the same seed as the fallback chips; Rnd maps the next draw into [lo, hi).
            var rnd = new System.Random(GetInstanceID());
            float Rnd(float lo, float hi) { return lo + (float)rnd.NextDouble() * (hi - lo); }

            // Slush floating on the water.
            for (int k = 0; k < 6; k++)
            {
                // Six pieces float within 0.05 to 0.19 of the centre, inside the wall, alternating
                // between slush and ice material.
                float a = Rnd(0, Mathf.PI * 2), s = Rnd(0.05f, r - 0.06f), sz = Rnd(0.04f, 0.09f);
                Piece(parent, new Vector3(Mathf.Cos(a) * s, waterLevel + 0.004f, Mathf.Sin(a) * s),
                      new Vector3(sz, 0.008f, sz * Rnd(0.6f, 1f)), k % 2 == 0 ? _slushMat : iceM,
                      Quaternion.Euler(Rnd(-6, 6), Rnd(0, 360), Rnd(-6, 6)));
            }

            // Broken bits of ice around the hole.
            for (int k = 0; k < 5; k++)
            {
                // Five ice bits lie 0.34 to 0.55 out, on the ice top, outside the water.
                float a = Rnd(0, Mathf.PI * 2), s = Rnd(0.34f, 0.55f), sz = Rnd(0.025f, 0.055f);
                Piece(parent, new Vector3(Mathf.Cos(a) * s, top + sz * 0.2f, Mathf.Sin(a) * s),
                      new Vector3(sz * 1.3f, sz * 0.5f, sz), iceM,
                      Quaternion.Euler(Rnd(0, 25), Rnd(0, 360), Rnd(0, 25)));
            }
        }

        // A disc of water at the given height, drawn with the material of the
        // water volume under this spot. False when there is none.
        private bool RaisedWater(Transform parent, float y)
        {
            // Any exception is logged at debug level and treated as no water.
            try
            {
                Vector3 spot = transform.position;
                WaterVolume under = null;
                foreach (var w in WaterVolume.Instances)
                {
                    if (w == null || w.m_waterSurface == null) continue;
                    var sb = w.m_waterSurface.bounds;
                    // The match is the first volume whose surface renderer's bounds contain this
                    // spot in x and z; height is not checked.
                    if (spot.x < sb.min.x || spot.x > sb.max.x || spot.z < sb.min.z || spot.z > sb.max.z) continue;
                    under = w;
                    break;
                }
                if (under == null) return false;
                var source = under.m_waterSurface;
                var mat = source.material;
                if (mat == null) return false;

                // This radius is 0.26, just larger than WaterRadius 0.25, so the disc reaches
                // under the wall.
                const float r = 0.26f;
                Bounds b = source.bounds;
                // Vertex 0 is the centre and vertices 1 to 24 form the ring, which makes a
                // triangle fan.
                var v = new List<Vector3> { new Vector3(0, y, 0) };
                const int Sweep = 24;
                for (int i = 0; i < Sweep; i++)
                {
                    float a = Mathf.PI * 2 * i / Sweep;
                    v.Add(new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a)));
                }
                // UVs map world x and z to 0 to 1 across the source surface's bounds, so the disc
                // samples the material as the surface would here. The 0.01 floor avoids division
                // by zero.
                var uv = new List<Vector2>(v.Select(p => { var w = transform.TransformPoint(p); return new Vector2((w.x - b.min.x) / Mathf.Max(0.01f, b.size.x), (w.z - b.min.z) / Mathf.Max(0.01f, b.size.z)); }));
                var tri = new List<int>();
                // The modulo wraps the last triangle back to vertex 1.
                for (int i = 0; i < Sweep; i++) { tri.Add(0); tri.Add(1 + (i + 1) % Sweep); tri.Add(1 + i); }
                var mesh = new Mesh { name = "vdw_ice_hole_water" };
                mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
                mesh.RecalculateNormals();
                // If the fan faces down, the winding is reversed so it faces up.
                if (mesh.normals[0].y < 0) { tri.Reverse(); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); }
                mesh.RecalculateBounds();

                var go = new GameObject("vdw_raised_water");
                go.transform.SetParent(parent, false);
                // Takes the layer of the source surface.
                go.layer = source.gameObject.layer;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return true;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Ice holes: no raised water (" + ex.Message + ").");
                return false;
            }
        }

        /// <summary>
        /// Puts a collider-less cube under the given parent, with local position, scale and
        /// rotation.
        /// </summary>
        private static void Piece(Transform parent, Vector3 pos, Vector3 scale, Material mat, Quaternion rot)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the piece has no collision.
            UnityEngine.Object.Destroy(p.GetComponent<Collider>());
            p.transform.SetParent(parent, false);
            p.transform.localPosition = pos;
            p.transform.localScale = scale;
            p.transform.localRotation = rot;
            var r = p.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // The material of the ice under the hole, or else the one from the
        // IceSheet prefab.
        private Material VanillaIce()
        {
            try
            {
                // Casts from 3 above down 8 (to 5 below) on all layers, ignoring triggers, and
                // checks hits nearest first.
                foreach (var h in Physics.RaycastAll(transform.position + Vector3.up * 3f, Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore)
                                         .OrderBy(h => h.distance))
                {
                    // Hits on any ice hole or character are skipped.
                    if (h.collider == null || h.collider.GetComponentInParent<IceHole>() != null
                        || h.collider.GetComponentInParent<Character>() != null)
                        continue;
                    // The first thing below that isn't ice ends the search.
                    if (!IceFishing.IsIce(h.collider)) break;
                    var r = h.collider.GetComponent<Renderer>()
                         ?? h.collider.GetComponentInParent<Renderer>()
                         ?? h.collider.GetComponentInChildren<Renderer>();
                    // Only the first ice hit counts: its renderer's material is returned if it has
                    // one; otherwise the search stops.
                    if (r != null && r.sharedMaterial != null)
                        return r.sharedMaterial;
                    break;
                }
                // The cached IceSheet material is the first non-null one among the prefab's
                // renderers, inactive ones included. If none is found, it stays null and is looked
                // up again next time.
                if (_sheetIce == null)
                {
                    var iceSheet = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>("IceSheet");
                    _sheetIce = iceSheet?.GetComponentsInChildren<MeshRenderer>(true)
                       .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
                }
                return _sheetIce;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogDebug("Ice hole: no vanilla ice material (" + ex.Message + ")");
                return null;
            }
        }

        /// <summary>
        /// Shared by all holes once found.
        /// </summary>
        private static Material _sheetIce;

        // A rim of broken ice around the hole: rings at fixed radii and heights,
        // wobbled along the edge and roughened where the rim stands up.
        private void BuildRim(Material mat)
        {
            // Builds 56 columns of nine rings each. Ring radii are offsets from WaterRadius, so
            // the first ring sits just inside the water edge at 0.24. The last sits at 0.77, 0.022
            // below the object's origin. The peak is 0.11 high at offset 0.09.
            const int sides = 56;
            float[] radii = { -0.01f, 0.01f, 0.04f, 0.09f, 0.16f, WaterRadius, 0.34f, 0.44f, 0.52f };
            float[] heights = { 0.030f, 0.075f, 0.105f, 0.110f, 0.085f, 0.050f, 0.022f, 0.004f, -0.022f };
            int n = radii.Length;
            var v = new Vector3[sides * n];
            var uv = new Vector2[sides * n];
            for (int s = 0; s < sides; s++)
            {
                float ang = Mathf.PI * 2 * s / sides;
                // The edge wobble stays within ±0.04.
                float w = 0.025f * Mathf.Sin(ang * 5f + 1.3f) + 0.015f * Mathf.Sin(ang * 11f + 0.4f);
                for (int i = 0; i < n; i++)
                {
                    // The wobble scales with the offset, and negative offsets ignore it. Example:
                    // the outer ring at offset 0.52 with w = 0.04 gives 0.25 + 0.52 * 1.1 = 0.822.
                    float rad = WaterRadius + radii[i] * (1f + 2.5f * w * Mathf.Max(0, radii[i]) / 0.52f);
                    float rough = 0.018f * Mathf.Sin(ang * 7f + i * 1.3f) + 0.012f * Mathf.Sin(ang * 13f + i * 2.1f) + 0.008f * Mathf.Sin(ang * 23f + 0.5f);
                    // Roughness applies only to rings with offsets strictly between 0 and 0.44,
                    // scaled by height / 0.06 clamped to 1. The ring at 0.01 (height 0.075) gets
                    // it fully; the ring at 0.34 (height 0.022) gets about 0.37 of it.
                    float h = heights[i] + (radii[i] > 0f && radii[i] < 0.44f ? rough * Mathf.Clamp01(heights[i] / 0.06f) : 0f);
                    var p = new Vector3(rad * Mathf.Cos(ang), h, rad * Mathf.Sin(ang));
                    v[s * n + i] = p;
                    // The UV is a planar projection of x and z, halved.
                    uv[s * n + i] = new Vector2(p.x, p.z) * 0.5f;
                }
            }
            var tri = new List<int>();
            for (int s = 0; s < sides; s++)
            {
                // b wraps to column 0 at the last side, so the ring closes without duplicate seam
                // vertices.
                int a = s * n, b = ((s + 1) % sides) * n;
                for (int i = 0; i < n - 1; i++)
                {
                    tri.Add(a + i); tri.Add(b + i); tri.Add(a + i + 1);
                    tri.Add(a + i + 1); tri.Add(b + i); tri.Add(b + i + 1);
                }
            }
            var mesh = new Mesh { name = "vdw_ice_hole_rim", vertices = v, uv = uv, triangles = tri.ToArray() };
            mesh.RecalculateNormals();
            // A normal pointing down on the top of the rim means the faces are inside out.
            if (mesh.normals[n + 2].y < 0)
            {
                tri.Reverse();
                mesh.triangles = tri.ToArray();
                mesh.RecalculateNormals();
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            var go = new GameObject("vdw_rim");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
        }

        /// <summary>
        /// Like Piece, but it parents to this object, defaults the rotation to identity and returns
        /// the object.
        /// </summary>
        private GameObject AddPrimitive(PrimitiveType type, Vector3 pos, Vector3 scale, Material mat, Quaternion? rot = null)
        {
            var g = GameObject.CreatePrimitive(type);
            UnityEngine.Object.Destroy(g.GetComponent<Collider>());
            g.transform.SetParent(transform, false);
            g.transform.localPosition = pos;
            g.transform.localScale = scale;
            g.transform.localRotation = rot ?? Quaternion.identity;
            var r = g.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g;
        }

        private void Update()
        {
            // Nothing runs without a valid view and a ZNet instance, so retries and the countdown
            // pause.
            if (_nview == null || !_nview.IsValid() || ZNet.instance == null) return;

            // Until it's cut, try again once a second, up to eight times.
            if (!_cut && _cutTries < 8 && Time.time >= _nextCutTry)
            {
                _nextCutTry = Time.time + 1f;
                _cutTries++;
                TryCut();
            }

            // Here a missing time defaults to 0, not Now, so the made > 0 guard below stops such a
            // hole from being destroyed.
            float made = _nview.GetZDO().GetFloat("vdw_made", 0f);
            float age = Now - made;

            // The skin of ice grows over the last two minutes of the twenty, and
            // then the hole is gone.
            if (_skin != null && _skinRenderer != null)
            {
                // grow stays 0 until age reaches RefreezeSeconds - 120, then rises linearly to 1
                // at RefreezeSeconds. Sixty seconds before the end, grow is 0.5 and the diameter
                // is 0.5 * √0.5 ≈ 0.354; the square root makes the covered area grow linearly.
                float grow = Mathf.Clamp01((age - IceFishing.RefreezeSeconds + 2f * 60f) / (2f * 60f));
                _skinRenderer.enabled = grow > 0f;
                float s = WaterRadius * 2 * Mathf.Sqrt(grow);
                _skin.localScale = new Vector3(s, 0.004f, s);
            }
            // Only the owner destroys the hole, through ZNetScene, so its removal reaches the
            // network object.
            if (made > 0 && age > IceFishing.RefreezeSeconds && _nview.IsOwner())
                ZNetScene.instance.Destroy(gameObject);
        }
    }
}
