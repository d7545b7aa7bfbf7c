/*
 * Swaps the look of an item or building-piece prefab for a model found in asset bundles, or in an
 * .obj file with an image texture, searched in one or two Models folders. ApplyToPrefab is the
 * entry point. It tries, in order, a rigged rod, an animated model, a held tool, a fitted leister,
 * a piece model and a whole multi-part model, and only then swaps a single mesh and material into
 * every MeshFilter. Each bundle path is loaded once when the load succeeds, and every bundle's
 * assets are indexed by lower-case name on first need. Meshes, animated and rigged lookups and
 * tool shapes are cached per base name, misses included. Loading bakes node scale and rod rotation
 * into readable meshes; for unreadable ones it records the scale in UnbakedScale, so Load has to
 * run before that table is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Custom models that replace the look of our own items, taken from asset bundles or from
    /// .obj files (with a .png or .jpg texture beside them) in the Models folders.
    /// </summary>
    internal static class CustomModels
    {
        /// <summary>Animated models from the bundles, for items that move.</summary>
        private static readonly Dictionary<string, GameObject> AnimatedCache = new();

        /// <summary>The animated model for an item, or null if it has none.</summary>
        public static GameObject GetAnimated(string baseName)
        {
            // Cache hits include stored nulls, so a name with no animated model is searched for in
            // the bundles only once.
            if (AnimatedCache.TryGetValue(baseName, out GameObject found)) return found;
            GameObject model = null;
            GameObject prefab = FindBundlePrefab(baseName, out string source);
            // A prefab counts as animated only with a skinned renderer and an Animator or legacy
            // Animation below it, inactive children included; a bundled prefab without these falls
            // through to the other replacement paths.
            if (prefab != null
                && prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null
                && (prefab.GetComponentInChildren<Animator>(true) != null || prefab.GetComponentInChildren<Animation>(true) != null))
            {
                model = prefab;
                Plugin.Log.LogDebug($"Custom models: '{baseName}' is animated (from '{source}').");
            }
            // Stored even when null, which marks the name as already checked.
            AnimatedCache[baseName] = model;
            return model;
        }

        /// <summary>
        /// Instantiates the model at parent's local origin with the asset's root scale and strips
        /// colliders and rigidbodies, so the visual copy can't collide or fall. updateWhenOffscreen
        /// is off, so the skinned renderers use the mesh's precomputed bounds instead of
        /// recalculating them each frame.
        /// </summary>
        public static FishModelAnimator SpawnAnimated(GameObject model, Transform parent)
        {
            GameObject instance = UnityEngine.Object.Instantiate(model, parent, false);
            instance.name = "vdw_model";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = model.transform.localScale;
            // DestroyImmediate removes the components at once, before the next lines run and
            // before anything clones the result.
            foreach (Collider c in instance.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Rigidbody r in instance.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
            foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true)) smr.updateWhenOffscreen = false;
            return instance.AddComponent<FishModelAnimator>();
        }

        /// <summary>
        /// Hides the prefab's renderers and puts a live animated copy under its root. When the
        /// prefab has an attach node, it also adds a static copy of the first skinned renderer's
        /// mesh under attachobj, or under attach when there is none.
        /// </summary>
        private static void ApplyAnimated(GameObject prefab, GameObject model)
        {
            Transform attach = prefab.transform.Find("attach");
            // The model's own materials and animation take over.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Spawned after the renderers were hidden, so the copy's own renderers stay enabled.
            SpawnAnimated(model, prefab.transform);
            // Without an attach node only the live copy is added.
            if (attach == null) return;
            SkinnedMeshRenderer smr = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (smr == null || smr.sharedMesh == null) return;
            Transform parent = attach.Find("attachobj") ?? attach;
            GameObject still = new GameObject("vdw_model_still");
            still.transform.SetParent(parent, false);
            // The lossy scale of the skinned node inside the model asset, so the still mesh shows
            // at the size the skinned mesh has in the model.
            still.transform.localScale = smr.transform.lossyScale;
            still.AddComponent<MeshFilter>().sharedMesh = smr.sharedMesh;
            Renderer stillRenderer = still.AddComponent<MeshRenderer>();
            stillRenderer.sharedMaterials = smr.sharedMaterials;
            // Left disabled here; nothing in this method turns it on.
            stillRenderer.enabled = false;
            still.AddComponent<StandOnlyModel>().ShowOffItem = true;
        }

        /// <summary>Where models that came with the plugin live.</summary>
        public static string ShippedFolder => Path.Combine(Path.GetDirectoryName(typeof(CustomModels).Assembly.Location) ?? "", "Models");

        /// <summary>Where the player puts their own.</summary>
        public static string UserFolder => Path.Combine(Plugin.ConfigDirectory, "Models");

        /// <summary>
        /// Filled once by Folders on first use; later changes to the folders on disk are not picked
        /// up.
        /// </summary>
        private static string[] _folders;

        /// <summary>Folders to look in, in order. Normally the two folders above, but when the
        /// shipped folder exists and the user folder holds packed bundles, that user folder is an
        /// old copy of the shipped models and is ignored. Delete it to silence the warning.</summary>
        public static IEnumerable<string> Folders => _folders ??= FindFolders();

        /// <summary>
        /// Builds the search order: the user folder first, then the shipped folder. The user folder
        /// is dropped when the shipped folder exists and the user folder holds at least one .vdwpak
        /// file. Example: with both folders present and only .bundle files in the user folder, the
        /// result is [user, shipped], so a user bundle wins over a shipped one of the same name.
        /// </summary>
        private static string[] FindFolders()
        {
            var list = new List<string>();
            if (Directory.Exists(UserFolder))
            {
                if (Directory.Exists(ShippedFolder) && Directory.GetFiles(UserFolder, "*.vdwpak").Length > 0)
                {
                    // An old version's copy of the shipped models. Ignoring it keeps the new models working.
                    Plugin.Log.LogWarning($"Custom models: ignoring {UserFolder}, an older version's copy of the shipped models (it can be deleted).");
                }
                else list.Add(UserFolder);
            }
            // The Contains check, ignoring case, keeps one path from being listed twice when both
            // folder strings are the same.
            if (Directory.Exists(ShippedFolder) && !list.Contains(ShippedFolder, StringComparer.OrdinalIgnoreCase)) list.Add(ShippedFolder);
            return list.ToArray();
        }

        /// <summary>The shipped folder if there is one, otherwise the user's.</summary>
        public static string ModelsFolder => Directory.Exists(ShippedFolder) ? ShippedFolder : UserFolder;

        /// <summary>Finds a file by name in any models folder.</summary>
        public static string FindFile(string fileName)
        {
            // Folders are tried in their order, so a user file hides a shipped file of the same
            // name; returns null when no folder has it, or when there are no folders.
            foreach (string folder in Folders)
            {
                string candidate = Path.Combine(folder, fileName);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>Warns when there is no Models folder at all.</summary>
        public static void EnsureFolder()
        {
            // Only logs; no folder is created.
            if (!Directory.Exists(ShippedFolder) && !Directory.Exists(UserFolder))
            {
                Plugin.Log.LogWarning($"Custom models: no Models folder found (looked in {ShippedFolder} and {UserFolder}); items keep their vanilla looks.");
            }
        }

        /// <summary>
        /// Per base name, the loaded mesh and material, with (null, null) stored for a miss so Load
        /// runs at most once per name.
        /// </summary>
        private static readonly Dictionary<string, (Mesh mesh, Material mat)> Cache = new Dictionary<string, (Mesh, Material)>();

        /// <summary>A mesh and material for this item, from a bundle or an .obj file, if one exists.</summary>
        public static bool TryGetCustom(string baseName, out Mesh mesh, out Material mat)
        {
            mesh = null;
            mat = null;
            // The first request for a name runs Load, which may load bundles and read files; its
            // result is cached whatever it is.
            if (!Cache.TryGetValue(baseName, out var entry))
            {
                entry = Load(baseName);
                Cache[baseName] = entry;
            }
            // Both parts are needed; a mesh without a material counts as no model.
            if (entry.mesh == null || entry.mat == null) return false;
            mesh = entry.mesh;
            mat = entry.mat;
            return true;
        }

        /// <summary>Replaces the vanilla mesh and material in a prefab with our own.</summary>
        public static bool ApplyToPrefab(GameObject prefab, string baseName)
        {
            // The order of the attempts below matters, because the first kind that succeeds wins.
            // Each successful path also applies the item's icon before returning true.
            if (prefab == null) return false;
            // Any name starting with "rod" tries the rigged path first; without a skinned prefab
            // it falls through to the same checks as other items.
            if (baseName.StartsWith("rod"))
            {
                GameObject rigged = GetRiggedRod(baseName);
                if (rigged is not null)
                {
                    ApplyRiggedRod(prefab, rigged, baseName);
                    ItemIcons.Apply(prefab, baseName);
                    return true;
                }
            }
            // An animated bundled prefab wins over every mesh-based path below.
            GameObject animated = GetAnimated(baseName);
            if (animated is not null)
            {
                ApplyAnimated(prefab, animated);
                ItemIcons.Apply(prefab, baseName);
                return true;
            }
            // The ice auger is fitted as a held tool with its grip 0.8 m up from its point; if
            // fitting fails, it continues to the general paths.
            if (baseName == "tool_ice_auger" && ApplyHeldAt(prefab, baseName, 0.8f)) { ItemIcons.Apply(prefab, baseName); return true; }
            // Leisters are fitted into each vanilla mesh's box instead of having the mesh replaced
            // outright.
            if (baseName.StartsWith("leister_") && ApplyFittedToVanilla(prefab, baseName)) { ItemIcons.Apply(prefab, baseName); return true; }
            // Short-circuit: the piece model is tried first, and the whole-item model only when
            // that returns false.
            if (ApplyPieceModel(prefab, baseName) || ApplyWholeItemModel(prefab, baseName)) { ItemIcons.Apply(prefab, baseName); return true; }
            // With no usable custom mesh only the hand-made icon is applied, and false tells the
            // caller nothing was replaced.
            if (!TryGetCustom(baseName, out Mesh mesh, out Material mat))
            {
                ItemIcons.ApplyHandMadeOnly(prefab, baseName);
                return false;
            }
            // fix stays Vector3.zero when BakeTransform could bake the scale, which is why zero
            // means no correction below.
            UnbakedScale.TryGetValue(baseName, out Vector3 fix);
            // Every MeshFilter on the prefab, inactive ones included, gets the same mesh and
            // material, so all its parts show the one model.
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                mf.sharedMesh = mesh;
                MeshRenderer r = mf.GetComponent<MeshRenderer>();
                if (r != null) r.sharedMaterial = mat;
                // Example: an unbaked node scale of (0.01, 0.01, 0.01) turns a child scale of (1,
                // 1, 1) into (0.01, 0.01, 0.01). On the root it only warns, because scaling the
                // root would also scale everything under it.
                if (fix != Vector3.zero)
                {
                    // Needed when a model's mesh can't be baked (no Read/Write).
                    if (mf.transform == prefab.transform)
                    {
                        Plugin.Log.LogWarning($"Custom models: '{baseName}' needs a scale correction but its renderer is on the prefab root - enable Read/Write on the model in Unity and rebuild the bundle.");
                    }
                    else mf.transform.localScale = Vector3.Scale(mf.transform.localScale, fix);
                }
            }
            // Food and prepared items are shown at the size they were modelled at.
            if (baseName.StartsWith("food_") || baseName.StartsWith("prep_"))
                ShowTrueSize(prefab, baseName, fix == Vector3.zero ? Vector3.one : fix);
            // span is non-null only for bait, hook and tackle names other than reels and lines;
            // the "is var" pattern only names the result.
            if (GroundSize(baseName) is var span && span != null)
            {
                // Show one copy, sized so its largest side falls within the item's range.
                OnlyOneModel(prefab);
                // n is the scale the mesh still owes: one when baked, otherwise the unbaked node
                // scale.
                Vector3 n = fix == Vector3.zero ? Vector3.one : fix;
                Vector3 size = Vector3.Scale(mesh.bounds.size, n);
                float big = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                // Example: a hook whose largest side is 0.5 m, with range 0.07 to 0.20, gets 0.20
                // / 0.5 = 0.4, so n becomes (0.4, 0.4, 0.4); one of 0.03 m grows by 0.07 / 0.03,
                // about 2.33. A near-zero size is skipped, which avoids dividing by it.
                if (big > 0.0001f) ShowTrueSize(prefab, baseName, n * (Mathf.Clamp(big, span.Value.min, span.Value.max) / big));
            }
            // The new node sits under the skinned renderer's parent with its local pose, so it
            // appears where the skinned mesh did.
            foreach (SkinnedMeshRenderer smr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Custom objects are static, so they need a static renderer.
                GameObject go = new GameObject("custom_static");
                go.transform.SetParent(smr.transform.parent, false);
                go.transform.localPosition = smr.transform.localPosition;
                go.transform.localRotation = smr.transform.localRotation;
                go.transform.localScale = smr.transform.localScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                smr.enabled = false;
            }
            ItemIcons.Apply(prefab, baseName);
            return true;
        }

        /// <summary>
        /// Fits the custom model into each vanilla mesh's box: the long axes are lined up and the
        /// model is scaled so its length matches the vanilla one. One instance per vanilla mesh.
        /// </summary>
        internal static bool ApplyFittedToVanilla(GameObject prefab, string baseName)
        {
            // Axis builds a unit vector along axis index w (0 = x, 1 = y, 2 = z) with the given
            // sign.
            static Vector3 Axis(int w, float sign) { Vector3 v = Vector3.zero; v[w] = sign; return v; }
            // Returns false without touching the prefab when there is no custom mesh, letting
            // ApplyToPrefab try the next path.
            if (!TryGetCustom(baseName, out Mesh custom, out Material material)) return false;
            // w is our mesh's longest axis, sign its forward direction along it, and g its widest
            // cross axis.
            var sc = LongAxis(custom); int w = sc.w; float sw = sc.sign; int ng = sc.g;
            Bounds cb = custom.bounds;
            int done = 0;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh vm = mf.sharedMesh;
                MeshRenderer vr = mf.GetComponent<MeshRenderer>();
                // Skips fitted copies left by an earlier call, so they are not fitted again.
                if (vm == null || vr == null || mf.name == "vdw_fitted") continue;
                var vv = LongAxis(vm); int u = vv.w; float su = vv.sign; int gu = vv.g;
                Bounds vb = vm.bounds;
                // Read right to left: the inverse turns our long and cross axes onto forward (z)
                // and up (y), then the first rotation turns those onto vanilla's long and cross
                // axes. Example: ours runs along +y with cross x, and vanilla's along +x with
                // cross z; q maps our +y to vanilla +x and our x to vanilla z.
                Quaternion q = Quaternion.LookRotation(Axis(u, su), Axis(gu, 1f)) * Quaternion.Inverse(Quaternion.LookRotation(Axis(w, sw), Axis(ng, 1f)));
                // Uniform scale that matches the lengths. Example: a vanilla long side of 1.2 and
                // ours of 0.4 give s = 3; widths just follow and are not matched.
                float s = vb.size[u] / Mathf.Max(0.0001f, cb.size[w]);
                GameObject piece = new GameObject("vdw_fitted");
                piece.transform.SetParent(mf.transform, false);
                piece.transform.localRotation = q;
                piece.transform.localScale = Vector3.one * s;
                // Centred on the vanilla mesh's box.
                piece.transform.localPosition = vb.center - q * (cb.center * s);
                // Subtracting our rotated, scaled bounds centre puts our box centre on vb.center
                // in the vanilla node's space. The layer is copied so culling masks treat the copy
                // like the vanilla mesh.
                piece.layer = mf.gameObject.layer;
                piece.AddComponent<MeshFilter>().sharedMesh = custom;
                piece.AddComponent<MeshRenderer>().sharedMaterial = material;
                // The vanilla renderer is disabled, not removed, so its node and transform stay in
                // place.
                vr.enabled = false;
                done++;
                Plugin.Log.LogInfo($"Custom models: '{baseName}' fitted to {mf.name} (vanilla long axis {u}{(su > 0 ? "+" : "-")}, ours {w}{(sw > 0 ? "+" : "-")}, x{s:0.###}).");
            }
            // True only when at least one vanilla mesh with a renderer was fitted.
            return done > 0;
        }

        /// <summary>
        /// Finds the long axis w, the widest cross axis g and which way along w counts as forward.
        /// On ties w prefers x, then y; g prefers the axis after w. Example: bounds size (0.1, 2,
        /// 0.3) gives w = 1 (y) and g = 2 (z).
        /// </summary>
        private static (int w, float sign, int g) LongAxis(Mesh m)
        {
            Vector3 s = m.bounds.size;
            int w = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
            int a = (w + 1) % 3, b = (w + 2) % 3;
            int g = s[a] >= s[b] ? a : b; // the widest of the other two is the section
            // The end whose cross-section spreads widest is taken as the forward end.
            float sign = 1f;
            // Vertices can only be read from a readable mesh; an unreadable one keeps +1, and so
            // does any exception while reading, which is swallowed.
            try
            {
                if (m.isReadable)
                {
                    float lo = m.bounds.min[w], sz = s[w];
                    float spreadLo = 0f, spreadHi = 0f;
                    foreach (Vector3 v in m.vertices)
                    {
                        // f runs from 0 at the bounds minimum to 1 at the maximum along w; only
                        // the end fifths, below 0.2 and above 0.8, are measured.
                        float f = (v[w] - lo) / Mathf.Max(0.0001f, sz);
                        // The spread is the distance from the bounds centre along the cross axis g
                        // only.
                        float sp = Mathf.Abs(v[g] - m.bounds.center[g]);
                        if (f < 0.2f) spreadLo = Mathf.Max(spreadLo, sp);
                        else if (f > 0.8f) spreadHi = Mathf.Max(spreadHi, sp);
                    }
                    // Ties give +1, including a mesh with no vertices near either end.
                    sign = spreadHi >= spreadLo ? 1f : -1f;
                }
            }
            catch { }
            return (w, sign, g);
        }

        /// <summary>
        /// Size range for small items: their largest side is clamped into it, so a tiny thing
        /// isn't a speck and a big one doesn't fill the room.
        /// </summary>
        private static (float min, float max)? GroundSize(string k)
        {
            // Prefixes are checked in order and the first match wins; null means no size clamp.
            if (k.StartsWith("bait_")) return (0.09f, 0.20f);
            if (k.StartsWith("hook_")) return (0.07f, 0.20f);
            if (k.StartsWith("tackle_") && !k.StartsWith("tackle_reel_") && !k.StartsWith("tackle_line_"))
                return (0.06f, 0.20f);
            return null;
        }

        /// <summary>
        /// Keeps one copy of each group of sibling meshes, centred horizontally on its parent,
        /// and hides the rest.
        /// </summary>
        private static void OnlyOneModel(GameObject prefab)
        {
            // The attach node is used only to note in the log whether a group sits on a stand; it
            // doesn't change what is hidden.
            Transform attach = prefab.transform.Find("attach");
            // Group meshes by their parent; a mesh on the prefab root is left alone.
            var groups = new Dictionary<Transform, List<Transform>>();
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Transform node = mf.transform;
                // A mesh on the root has no sibling group to thin out.
                if (node == prefab.transform || node.parent == null) continue;
                if (!groups.TryGetValue(node.parent, out var list)) groups[node.parent] = list = new List<Transform>();
                list.Add(node);
            }
            foreach (var kv in groups)
            {
                List<Transform> copies = kv.Value;
                // A lone mesh is left as it is, horizontal offset included.
                if (copies.Count < 2) continue;
                bool onStand = attach != null && (kv.Key == attach || kv.Key.IsChildOf(attach));
                // The first copy found keeps its height but loses its x and z offset, so it sits
                // over the parent's origin; the others are deactivated, not destroyed. Example:
                // three copies at x = -0.1, 0 and 0.1 leave only the first, moved to x = 0.
                copies[0].localPosition = new Vector3(0f, copies[0].localPosition.y, 0f);
                for (int i = 1; i < copies.Count; i++) copies[i].gameObject.SetActive(false);
                Plugin.Log.LogDebug($"Custom models: '{prefab.name}' shows one of {copies.Count} copies{(onStand ? " (on a stand)" : "")}.");
            }
        }

        /// <summary>
        /// Scales every mesh node so the model shows at the wanted size, making up for the scales
        /// of the nodes above it. On the attach point the attach node itself takes the size.
        /// </summary>
        private static void ShowTrueSize(GameObject prefab, string baseName, Vector3 want)
        {
            // Divides each component separately; the caller rules out zero components in b first.
            static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
            Transform attach = prefab.transform.Find("attach");
            // stand is attachobj under attach when present, otherwise attach itself, and null
            // without an attach node.
            Transform stand = attach == null ? null : attach.Find("attachobj") ?? attach;
            List<string> fixes = new List<string>();
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Transform node = mf.transform;
                if (node == prefab.transform) continue;
                // A node is on the stand when it is the stand, or when an ancestor below the
                // prefab root has the stand's name.
                bool onStand = stand != null && (node == stand || IsUnder(node, prefab.transform, stand.name));
                // The stand node's own mesh is sized through the attach node: attach's scale is
                // set to want, and the stand node itself is not changed.
                if (onStand && node == stand)
                {
                    if ((attach.localScale - want).sqrMagnitude > 1e-6f)
                    {
                        fixes.Add($"{node.name} {attach.localScale}");
                        attach.localScale = want;
                    }
                    continue;
                }
                // For a node under the stand the product starts from attach's current scale and
                // multiplies each parent up to, not including, the stand. Other nodes multiply
                // parents up to, not including, the prefab root.
                Vector3 parentScale = onStand ? attach.localScale : Vector3.one;
                Transform stop = onStand ? stand : prefab.transform;
                for (Transform p = node.parent; p != null && p != stop; p = p.parent)
                    parentScale = Vector3.Scale(parentScale, p.localScale);
                // A zero scale anywhere above would make the division meaningless, so that node is
                // skipped.
                if (parentScale.x == 0 || parentScale.y == 0 || parentScale.z == 0) continue;
                // Example: want (1, 1, 1) under parents scaled 0.5 and 2 gives a product of 1, so
                // the node stays at 1; under a single parent at 0.25 it gets 4.
                Vector3 local = Div(want, parentScale);
                // Differences with a squared length under 1e-6 count as equal and are neither
                // changed nor logged.
                if ((node.localScale - local).sqrMagnitude > 1e-6f)
                {
                    fixes.Add($"{node.name} {Vector3.Scale(parentScale, node.localScale)}");
                    node.localScale = local;
                }
            }
            // One log line lists each changed node with its old effective scale.
            if (fixes.Count > 0)
                Plugin.Log.LogInfo($"Custom models: '{baseName}' shown at its real size (vanilla scale was {string.Join(", ", fixes)}).");
        }

        /// <summary>A prefab for the item: from a bundle named after it, otherwise from any bundle that holds an asset of that name.</summary>
        private static GameObject FindBundlePrefab(string baseName, out string source)
        {
            // source stays empty unless a bundle supplies the prefab, so callers can log where it
            // came from.
            source = "";
            string file = BundleFile(baseName);
            if (file != null)
            {
                AssetBundle bundle = GetBundle(file);
                if (bundle is not null)
                {
                    source = Path.GetFileName(file);
                    // The asset named after the item is preferred; otherwise the first GameObject
                    // in the bundle named after the item is used, whatever its name.
                    GameObject prefab = bundle.LoadAsset<GameObject>(baseName) ?? FirstGameObject(bundle);
                    if (prefab is not null) return prefab;
                }
            }
            // Second chance: the index of every bundle's assets, keyed in lower case, so this
            // lookup ignores the case of baseName. It returns null when the indexed asset of that
            // name isn't a GameObject.
            if (BundleIndex.TryGetValue(baseName.ToLowerInvariant(), out var entry))
            {
                source = entry.file;
                return entry.bundle.LoadAsset<GameObject>(entry.asset);
            }
            return null;
        }

        /// <summary>A bundled model first, then an .obj file with its texture.</summary>
        private static (Mesh mesh, Material mat) Load(string baseName)
        {
            // A bundled prefab is tried first; if it gives no usable mesh and material, the .obj
            // file of the same name is tried.
            GameObject prefab = FindBundlePrefab(baseName, out string source);
            if (prefab != null)
            {
                var extracted = ExtractFromPrefab(prefab, baseName, source, out Vector3 nodeScale);
                if (extracted.mesh != null && extracted.mat != null)
                    return (BakeTransform(extracted.mesh, baseName, nodeScale, true), extracted.mat);
            }
            string objFile = FindFile(baseName + ".obj");
            if (objFile == null) return (null, null);
            // An .obj mesh has no node scale, so only a rod rotation can change it, and it is
            // baked without copying.
            Mesh mesh = ObjLoader.Load(objFile);
            if (mesh == null) return (null, null);
            mesh = BakeTransform(mesh, baseName, Vector3.one, false);
            return (mesh, BuildMaterial(baseName));
        }

        /// <summary>A prefab with the model in it, from a bundle named after it or from any bundle in the folders.</summary>
        public static GameObject GetBundlePrefab(string baseName) => FindBundlePrefab(baseName, out _);

        /// <summary>True if a bundled prefab or a custom mesh exists for the item.</summary>
        public static bool HasModel(string baseName)
        {
            // A bundled prefab counts even without a usable mesh; otherwise TryGetCustom may run
            // Load and cache its result.
            if (FindBundlePrefab(baseName, out _) != null) return true;
            return TryGetCustom(baseName, out _, out _);
        }

        /// <summary>An asset from any bundle in the folder - a readable material, for one.</summary>
        public static T LoadBundleAsset<T>(string name) where T : UnityEngine.Object
        {
            // Names match in lower case without extension; the first call builds the whole bundle
            // index.
            if (!BundleIndex.TryGetValue(name.ToLowerInvariant(), out var entry)) return null;
            return entry.bundle.LoadAsset<T>(entry.asset);
        }

        /// <summary>An icon shipped in a bundle.</summary>
        public static Sprite LoadBundleSprite(string name)
        {
            // A bundled Sprite is returned as is; a plain texture is wrapped in a Sprite covering
            // the whole image with its pivot at the centre.
            if (!BundleIndex.TryGetValue(name.ToLowerInvariant(), out var entry)) return null;
            Sprite sprite = entry.bundle.LoadAsset<Sprite>(entry.asset);
            if (sprite != null) return sprite;
            Texture2D tex = entry.bundle.LoadAsset<Texture2D>(entry.asset);
            return tex == null ? null : Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Built once on first use and never rebuilt, so bundles added to the folders later are not
        /// indexed.
        /// </summary>
        private static Dictionary<string, (AssetBundle bundle, string asset, string file)> _bundleIndex;

        /// <summary>Maps an asset name (lower-cased, no extension) to the bundle and asset that hold it.</summary>
        private static Dictionary<string, (AssetBundle bundle, string asset, string file)> BundleIndex
        {
            get
            {
                if (_bundleIndex != null) return _bundleIndex;
                _bundleIndex = new Dictionary<string, (AssetBundle, string, string)>();
                // BundleFiles yields one path per bundle name, resolved by BundleFile, so each
                // name is loaded from the folder a direct lookup would use.
                foreach (string path in BundleFiles())
                {
                    AssetBundle bundle = GetBundle(path);
                    if (bundle == null) continue;
                    foreach (string asset in bundle.GetAllAssetNames())
                    {
                        // Bundle asset names are full paths; only the file name is the key, so
                        // same-named assets in different paths or bundles collide. A later prefab
                        // replaces any earlier entry and a later non-prefab never does, so among
                        // prefabs the last one indexed wins.
                        string key = Path.GetFileNameWithoutExtension(asset).ToLowerInvariant();
                        // Prefer a prefab over anything else that shares the name.
                        if (!_bundleIndex.ContainsKey(key) || asset.EndsWith(".prefab"))
                            _bundleIndex[key] = (bundle, asset, Path.GetFileName(path));
                    }
                }
                return _bundleIndex;
            }
        }

        /// <summary>A bundle whose file is named after the item, in any models folder.</summary>
        private static string BundleFile(string name)
        {
            // Folder order comes first, then extension: in one folder a .bundle beats a .vdwpak,
            // but a .vdwpak in an earlier folder beats a .bundle in a later one.
            foreach (string folder in Folders)
                foreach (string ext in new[] { ".bundle", ".vdwpak" })
                {
                    string candidate = Path.Combine(folder, name + ext);
                    if (File.Exists(candidate)) return candidate;
                }
            return null;
        }

        /// <summary>
        /// Lists every .bundle and .vdwpak name across the folders, drops duplicates ignoring case
        /// and resolves each name through BundleFile, so a name in two folders or with both
        /// extensions comes back once.
        /// </summary>
        private static IEnumerable<string> BundleFiles() =>
            Folders.SelectMany(d => Directory.GetFiles(d, "*.bundle").Concat(Directory.GetFiles(d, "*.vdwpak")))
                   .Select(Path.GetFileNameWithoutExtension).Distinct(StringComparer.OrdinalIgnoreCase)
                   .Select(BundleFile)
                   .Where(p => p != null);

        /// <summary>
        /// Successful loads are kept per path; a failed load isn't remembered and is retried on the
        /// next request. The Unity null check means a bundle that was unloaded is loaded again.
        /// </summary>
        private static AssetBundle GetBundle(string path)
        {
            if (LoadedBundles.TryGetValue(path, out var loaded) && loaded != null) return loaded;
            try
            {
                // A .vdwpak, matched ignoring case, goes through PackedBundles; anything else
                // loads straight from the file.
                AssetBundle bundle = path.EndsWith(".vdwpak", StringComparison.OrdinalIgnoreCase)
                    ? PackedBundles.Load(path)
                    : AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    Plugin.Log.LogWarning($"Custom models: could not load '{path}' - likely built with an incompatible Unity version.");
                    return null;
                }
                LoadedBundles[path] = bundle;
                Plugin.Log.LogDebug($"Custom models: loaded {Path.GetFileName(path)} ({bundle.GetAllAssetNames().Length} assets).");
                return bundle;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into null, so one bad file doesn't stop the
                // index or a lookup.
                Plugin.Log.LogWarning($"Custom models: failed loading '{path}' ({ex.Message}).");
                return null;
            }
        }

        /// <summary>Falls back to anything in the bundle that is a prefab.</summary>
        private static GameObject FirstGameObject(AssetBundle bundle)
        {
            // Loads assets as GameObjects in the order GetAllAssetNames gives and returns the
            // first that is one.
            foreach (string asset in bundle.GetAllAssetNames())
            {
                GameObject go = bundle.LoadAsset<GameObject>(asset);
                if (go is not null) return go;
            }
            return null;
        }
        /// <summary>
        /// Keyed by the path string as built from the folder and file name.
        /// </summary>
        private static readonly Dictionary<string, AssetBundle> LoadedBundles = new Dictionary<string, AssetBundle>();

        /// <summary>The first mesh and material in a bundled prefab, with the scale of the node that carries them.</summary>
        private static (Mesh mesh, Material mat) ExtractFromPrefab(GameObject prefab, string baseName, string source, out Vector3 nodeScale)
        {
            // The mesh filter and renderer are each the first active one found and may sit on
            // different nodes; inactive children aren't searched.
            nodeScale = Vector3.one;
            MeshFilter mf = prefab.GetComponentInChildren<MeshFilter>();
            MeshRenderer mr = prefab.GetComponentInChildren<MeshRenderer>();
            if (mf == null || mf.sharedMesh == null || mr == null || mr.sharedMaterial == null)
            {
                Plugin.Log.LogWarning($"Custom models: '{prefab.name}' in '{source}' has no usable mesh and material.");
                return (null, null);
            }
            // lossyScale includes every scale above the mesh in the prefab, so baking it shows the
            // mesh at the size it has in the prefab.
            nodeScale = mf.transform.lossyScale;
            return (mf.sharedMesh, mr.sharedMaterial);
        }

        /// <summary>
        /// Bakes the node scale and the rod's model rotation into the mesh vertices. A mesh
        /// without Read/Write can't be baked; its scale is kept in <see cref="UnbakedScale"/> instead.
        /// </summary>
        private static Mesh BakeTransform(Mesh mesh, string baseName, Vector3 nodeScale, bool copy)
        {
            // Vertices become rotation * (vertex scaled per axis): scale first, then rotate.
            // Example: scale (2, 2, 2) with 90 degrees about y moves vertex (1, 0, 0) to (0, 0,
            // -2).
            Vector3 scale = nodeScale;
            Quaternion rotation = RotationFor(baseName);
            // Nothing to bake, so the mesh comes back as is, not copied.
            if (scale == Vector3.one && rotation == Quaternion.identity) return mesh;
            // An unreadable mesh can't have its vertices changed, so its scale is recorded for
            // ApplyToPrefab to put on transforms; any rotation is lost in that case.
            if (!mesh.isReadable)
            {
                Plugin.Log.LogWarning($"Custom models: '{baseName}' mesh isn't readable, so its scale goes on the transform instead{(rotation == Quaternion.identity ? "" : " and its ModelRotation can't be applied")}. Enable Read/Write on the model in Unity and rebuild the bundle to fix.");
                UnbakedScale[baseName] = scale;
                return mesh;
            }
            // Copying keeps the shared bundle asset unchanged.
            if (copy) mesh = UnityEngine.Object.Instantiate(mesh);
            Vector3[] vertices = mesh.vertices;
            for (int i = 0; i < vertices.Length; i++) vertices[i] = rotation * Vector3.Scale(vertices[i], scale);
            mesh.vertices = vertices;
            // Normals are recomputed from the new vertices, replacing the authored ones; bounds
            // must be recomputed because size checks and fitting read mesh.bounds.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Plugin.Log.LogDebug($"Custom models: '{baseName}' scaled by {scale}{(rotation == Quaternion.identity ? "" : $", rotated {rotation.eulerAngles}")} - final size {mesh.bounds.size}.");
            return mesh;
        }

        /// <summary>The model rotation a rod's definition asks for, or none.</summary>
        private static Quaternion RotationFor(string baseName)
        {
            // Only names starting with "rod_"; the rod id is the rest of the name after those four
            // characters.
            if (!baseName.StartsWith("rod_")) return Quaternion.identity;
            float[] rotation = ContentRegistry.Rods.FirstOrDefault(r => r.Id == baseName.Substring(4))?.ModelRotation;
            // A missing rod, a missing rotation or one without exactly three numbers means no
            // rotation; the three values are Euler degrees about x, y and z.
            if (rotation == null || rotation.Length != 3) return Quaternion.identity;
            return Quaternion.Euler(rotation[0], rotation[1], rotation[2]);
        }

        /// <summary>
        /// Found once and reused for every .obj material.
        /// </summary>
        private static Shader _shader;

        /// <summary>A material for an .obj model, with the image file of the same name as its texture.</summary>
        private static Material BuildMaterial(string baseName)
        {
            // Falls back to a second shader when Standard can't be found.
            if (_shader == null) _shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            Material mat = new Material(_shader) { name = baseName + "_mat" };
            // Extensions are tried in this order and only the first image found is used; the break
            // also ends the loop after a failed load, so a bad .png doesn't fall back to a .jpg.
            foreach (string ext in new[] { ".png", ".jpg", ".jpeg" })
            {
                string file = FindFile(baseName + ext);
                if (file == null) continue;
                try
                {
                    // The 2 by 2 size is only a start; LoadImage resizes the texture to the image.
                    Texture2D tex = new Texture2D(2, 2);
                    if (ImageConversion.LoadImage(tex, File.ReadAllBytes(file)) && mat.HasProperty("_MainTex"))
                        mat.mainTexture = tex;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Custom models: failed loading texture for '{baseName}' ({ex.Message}).");
                }
                break;
            }
            return mat;
        }

        /// <summary>
        /// Scale that could not be baked into a mesh without Read/Write, per custom model.
        /// It goes on the transform where the vanilla mesh was instead.
        /// </summary>
        private static readonly Dictionary<string, Vector3> UnbakedScale = new Dictionary<string, Vector3>();

        /// <summary>Where a tool model's point is, which way it runs from there, its cross axis and its length.</summary>
        internal sealed class ToolShape
        {
            /// <summary>
            /// A point on the bounds' face at the point end, centred on the other two axes.
            /// </summary>
            public Vector3 Point;
            /// <summary>
            /// Unit axis running from the point end towards the far end.
            /// </summary>
            public Vector3 Up;
            /// <summary>
            /// Unit axis with the widest spread at the far end.
            /// </summary>
            public Vector3 Cross;
            /// <summary>
            /// Size of the bounds along the long axis.
            /// </summary>
            public float Length;
        }

        /// <summary>
        /// Fits the custom tool to each vanilla mesh. Under the attach node it is held
        /// gripFromPoint metres up from its point where the hand is; elsewhere it is centred.
        /// </summary>
        internal static bool ApplyHeldAt(GameObject prefab, string key, float gripFromPoint)
        {
            // Returns false, changing nothing, when there is no custom mesh or no shape.
            if (!TryGetCustom(key, out Mesh m, out Material mat)) return false;
            ToolShape shape = Shape(key);
            if (shape == null) return false;
            // Remove models left over from an earlier fit.
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true).Where(t => t != null && t.name == "vdw_fitted").ToList())
                UnityEngine.Object.DestroyImmediate(t.gameObject);
            // attach is a direct child of the prefab root; meshes under it are treated as held in
            // the hand.
            Transform attach = prefab.transform.Find("attach");
            int fitted = 0;
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh vm = mf.sharedMesh;
                MeshRenderer vr = mf.GetComponent<MeshRenderer>();
                if (vm == null || vr == null || mf.name == "vdw_fitted") continue;
                // The vanilla mesh's long axis, forward sign and widest cross axis, from LongAxis.
                var va = LongAxis(vm); int w = va.w; float sw = va.sign; int g = va.g;
                Bounds vb = vm.bounds;
                Vector3 wa = Vector3.zero, ga = Vector3.zero;
                // q turns -shape.Up, the direction towards the tool's point, onto wa, vanilla's
                // forward along its long axis, and the tool's cross axis onto ga.
                wa[w] = sw; ga[g] = 1f;
                // The tool runs along vanilla's long axis, its cross axis along vanilla's section.
                Quaternion q = Quaternion.LookRotation(wa, ga) * Quaternion.Inverse(Quaternion.LookRotation(-shape.Up, shape.Cross));
                // inRod means the vanilla mesh sits under the attach node.
                bool inRod = attach != null && mf.transform.IsChildOf(attach);
                // fs cancels the vanilla node's own x scale so the tool keeps its modelled size;
                // under attach, attach's x scale is applied back. Example: outside attach, a
                // vanilla node with lossy x 0.5 gives fs = 2.
                float fs = (inRod ? attach.lossyScale.x : 1f) / Mathf.Max(0.0001f, mf.transform.lossyScale.x);
                // grip is the model-space point gripFromPoint metres from the point along Up.
                Vector3 grip = shape.Point + shape.Up * gripFromPoint;
                Vector3 at = vb.center;
                // Outside attach the grip is instead the tool's middle, half its length from the
                // point, placed on the box centre.
                if (inRod)
                {
                    // The grip lands where the attach node meets the vanilla mesh's long axis.
                    Vector3 hand = mf.transform.InverseTransformPoint(attach.position);
                    // Projects the attach position onto the line through vb.center along wa, so
                    // the grip lands on vanilla's long axis level with the hand.
                    at = vb.center + wa * Vector3.Dot(hand - vb.center, wa);
                }
                else grip = shape.Point + shape.Up * (shape.Length * 0.5f);
                GameObject piece = new GameObject("vdw_fitted");
                piece.transform.SetParent(mf.transform, false);
                piece.transform.localRotation = q;
                piece.transform.localScale = Vector3.one * fs;
                // The grip, scaled and rotated, is subtracted from the target, so it lands on at
                // in the vanilla node's space.
                piece.transform.localPosition = at - q * (grip * fs);
                piece.layer = mf.gameObject.layer;
                piece.AddComponent<MeshFilter>().sharedMesh = m;
                piece.AddComponent<MeshRenderer>().sharedMaterial = mat;
                vr.enabled = false;
                fitted++;
            }
            if (fitted > 0)
                Plugin.Log.LogInfo($"Custom models: '{key}' held at {gripFromPoint:0.##} m up from its point ({fitted} copies).");
            return fitted > 0;
        }

        /// <summary>The shape of a custom tool model, measured from its mesh once and cached.</summary>
        internal static ToolShape Shape(string key)
        {
            // A null shape is cached too, so a missing mesh isn't looked for again.
            if (Shapes.TryGetValue(key, out ToolShape shape)) return shape;
            shape = null;
            if (TryGetCustom(key, out Mesh m, out Material _))
            {
                Bounds b = m.bounds;
                Vector3 size = b.size;
                // The long and cross axes start from the bounds as in LongAxis; for readable
                // meshes the cross axis is chosen again below.
                int w = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
                int a1 = (w + 1) % 3, a2 = (w + 2) % 3;
                int g = size[a1] >= size[a2] ? a1 : a2;
                float sign = 1f;
                try
                {
                    if (m.isReadable)
                    {
                        Vector3[] vertices = m.vertices;
                        float lo = b.min[w];
                        float len = Mathf.Max(0.0001f, size[w]);
                        // Vertex counts in the lowest and highest 40% decide the ends: the point
                        // is at the minimum when the low count is at least the high one. Example:
                        // 300 low and 100 high give sign +1.
                        int low = 0, high = 0;
                        foreach (Vector3 v in vertices)
                        {
                            float f = (v[w] - lo) / len;
                            if (f < 0.4f) low++;
                            else if (f > 0.6f) high++;
                        }
                        sign = low >= high ? 1f : -1f;
                        // The spread at the far end decides the cross axis.
                        float spreadA = 0f, spreadB = 0f;
                        foreach (Vector3 v in vertices)
                        {
                            float f = (v[w] - lo) / len;
                            // Only the last 5% of the length, at the end opposite the point, is
                            // measured.
                            if (sign > 0f ? f < 0.95f : f > 0.05f) continue;
                            spreadA = Mathf.Max(spreadA, Mathf.Abs(v[a1] - b.center[a1]));
                            spreadB = Mathf.Max(spreadB, Mathf.Abs(v[a2] - b.center[a2]));
                        }
                        // Ties go to a1, the axis after w, including when no vertices fall in that
                        // end.
                        g = spreadA >= spreadB ? a1 : a2;
                    }
                }
                catch { }
                Vector3 up = Vector3.zero, cross = Vector3.zero;
                up[w] = sign;
                cross[g] = 1f;
                Vector3 point = b.center;
                // Example: with w = y, bounds from y 0 to 1.5 and sign -1, the point sits at y 1.5
                // and Up is (0, -1, 0).
                point[w] = sign > 0f ? b.min[w] : b.max[w];
                shape = new ToolShape { Point = point, Up = up, Cross = cross, Length = size[w] };
            }
            Shapes[key] = shape;
            return shape;
        }

        /// <summary>
        /// Tool shapes per key, nulls included.
        /// </summary>
        private static readonly Dictionary<string, ToolShape> Shapes = new Dictionary<string, ToolShape>();

        /// <summary>A rigged (skinned) rod model from the bundles, or null.</summary>
        private static GameObject GetRiggedRod(string baseName)
        {
            // Any bundled prefab with a skinned renderer counts as a rigged rod; unlike
            // GetAnimated, no animation component is needed. Misses are cached as null.
            if (RiggedRodCache.TryGetValue(baseName, out var found)) return found;
            GameObject prefab = FindBundlePrefab(baseName, out string source);
            GameObject model = prefab != null && prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null ? prefab : null;
            if (model != null) Plugin.Log.LogDebug($"Custom models: '{baseName}' is a rigged rod (from '{source}') - it bends and its reel turns.");
            RiggedRodCache[baseName] = model;
            return model;
        }

        private static readonly Dictionary<string, GameObject> RiggedRodCache = new Dictionary<string, GameObject>();

        /// <summary>
        /// Puts a rig copy under each vanilla MeshFilter that has a MeshRenderer and hides that
        /// renderer. The list is taken before the loop, so MeshFilters inside the new copies aren't
        /// visited. Each copy loses physics and animation, gets the listed vanilla materials and a
        /// RodRig, and is shifted so its Rod.Grip node sits on the vanilla attach node.
        /// </summary>
        private static void ApplyRiggedRod(GameObject prefab, GameObject model, string baseName)
        {
            Quaternion rotation = RotationFor(baseName);
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true).ToList())
            {
                MeshRenderer r = mf.GetComponent<MeshRenderer>();
                if (r == null) continue;
                GameObject instance = UnityEngine.Object.Instantiate(model, mf.transform, false);
                instance.name = "vdw_rod_rig";
                instance.transform.localPosition = Vector3.zero;
                // The rod's model rotation goes on the instance transform, since this path doesn't
                // go through BakeTransform.
                instance.transform.localRotation = rotation;
                instance.transform.localScale = model.transform.localScale;
                foreach (Collider c in instance.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (Rigidbody rb in instance.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                // Animator and Animation are removed, so the bundle's own animation can't drive
                // the bones.
                foreach (Animator a in instance.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(a);
                foreach (Animation a in instance.GetComponentsInChildren<Animation>(true)) UnityEngine.Object.DestroyImmediate(a);
                // Turned on, unlike in SpawnAnimated, so the renderer's bounds are recomputed
                // every frame from the bones.
                foreach (SkinnedMeshRenderer smr in instance.GetComponentsInChildren<SkinnedMeshRenderer>(true)) smr.updateWhenOffscreen = true;
                UseVanillaMaterials(instance);
                // The rig's grip goes where the vanilla attach node is.
                Transform grip = mf.transform;
                // Walks up from the vanilla mesh to the nearest node named attach; when there is
                // none, grip ends null and the copy isn't moved.
                for (; grip != null && grip.name != "attach"; grip = grip.parent) ;
                Transform rodGrip = Array.Find(instance.GetComponentsInChildren<Transform>(true), t => t.name == "Rod.Grip");
                // Moves the whole instance in world space by the offset between the two nodes, so
                // Rod.Grip lands on attach.
                if (grip != null && rodGrip != null) instance.transform.position += grip.position - rodGrip.position;
                instance.AddComponent<RodRig>();
                r.enabled = false;
            }
        }

        /// <summary>Gives the listed rig parts the material of a vanilla prefab, looked up once and cached.</summary>
        private static void UseVanillaMaterials(GameObject go)
        {
            // Renderers are matched by their own GameObject's name; a hit takes the first non-null
            // MeshRenderer material of the named vanilla prefab. A material that can't be found
            // isn't cached, so it is looked up again for the next matching part.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!VanillaMaterialParts.TryGetValue(renderer.gameObject.name, out string vanilla)) continue;
                if (!VanillaMaterialCache.TryGetValue(vanilla, out Material mat))
                {
                    Material material = PrefabManager.Cache.GetPrefab<GameObject>(vanilla)?.GetComponentsInChildren<MeshRenderer>(true).Select(m => m.sharedMaterial).FirstOrDefault(m => m != null);
                    if (material == null) { Plugin.Log.LogDebug($"Rod parts: no '{vanilla}' material in this game; '{renderer.gameObject.name}' keeps its own."); continue; }
                    VanillaMaterialCache[vanilla] = mat = material;
                }
                // Keeps the slot count, with one copy of the vanilla material per existing slot.
                renderer.sharedMaterials = Enumerable.Repeat(mat, renderer.sharedMaterials.Length).ToArray();
            }
        }

        /// <summary>
        /// Vanilla prefab name to the material found on it; only hits are stored.
        /// </summary>
        private static readonly Dictionary<string, Material> VanillaMaterialCache = new Dictionary<string, Material>();
        /// <summary>Rig parts, by object name, that wear the material of a vanilla prefab.</summary>
        private static readonly Dictionary<string, string> VanillaMaterialParts = new Dictionary<string, string> {
            { "bloodgold", "Gold" } };

        /// <summary>A building piece takes a bundled model whole, with a box collider fitted to it.</summary>
        private static bool ApplyPieceModel(GameObject prefab, string baseName)
        {
            // Only building pieces: a Piece without an ItemDrop, with a bundled model that has at
            // least one MeshFilter.
            if (prefab.GetComponent<Piece>() == null || prefab.GetComponent<ItemDrop>() != null) return false;
            GameObject model = FindBundlePrefab(baseName, out string source);
            if (model == null || model.GetComponentInChildren<MeshFilter>(true) == null) return false;
            // Hides every vanilla renderer; below, solid colliders are destroyed while trigger
            // colliders stay.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Cloth is switched off by its type name, its module isn't referenced.
            foreach (Component comp in prefab.GetComponentsInChildren<Component>(true).Where(c => c != null && c.GetType().Name == "Cloth"))
                comp.GetType().GetProperty("enabled")?.SetValue(comp, false);
            foreach (Collider col in prefab.GetComponentsInChildren<Collider>(true))
                if (!col.isTrigger) UnityEngine.Object.DestroyImmediate(col);
            GameObject instance = UnityEngine.Object.Instantiate(model, prefab.transform, false);
            instance.name = "vdw_model";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = model.transform.localScale;
            foreach (Collider c in instance.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            foreach (Rigidbody rb in instance.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            // Copies the prefab's layer onto every node of the model, so it renders and is hit by
            // raycasts like the piece.
            foreach (Transform t in instance.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = prefab.layer;
            // box gathers, in the prefab root's space, the eight corners of every mesh's bounds
            // after each node's transform, giving one axis-aligned box around the model.
            Bounds box = default;
            bool any = false;
            foreach (MeshFilter mf in instance.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh != null))
            {
                Bounds b = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i from 0 to 7 visits
                    // each corner once. Example: i = 5 is binary 101, giving (+x, -y, +z).
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = prefab.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { box = new Bounds(local, Vector3.zero); any = true; }
                    else box.Encapsulate(local);
                }
            }
            if (any)
            {
                // The collider starts 0.05 above the bottom, capped at the top minus 0.05 for thin
                // models. Example: a box from y 0 to 1 gives floor 0.05 and a collider 0.95 tall
                // centred at 0.525; one from 0 to 0.06 gives floor 0.01.
                float floor = Mathf.Min(box.max.y - 0.05f, box.min.y + 0.05f);
                BoxCollider collider = prefab.AddComponent<BoxCollider>();
                collider.center = new Vector3(box.center.x, (floor + box.max.y) / 2f, box.center.z);
                // Each side is at least 0.05, so a flat model still gets a collider with some
                // size.
                collider.size = Vector3.Max(new Vector3(box.size.x, box.max.y - floor, box.size.z), Vector3.one * 0.05f);
            }
            prefab.GetComponent<Piece>().m_clipGround = true;
            // When no mesh had bounds, box stays default and the logged height is 0.
            Plugin.Log.LogDebug($"Custom models: '{baseName}' is a piece model (from '{source}'), {box.size.y:0.##} m tall.");
            return true;
        }

        /// <summary>
        /// Replaces an item's looks with a whole bundled model of several parts, both where it
        /// lies and on its attach point. Meads also get their light colour and garnish.
        /// </summary>
        private static bool ApplyWholeItemModel(GameObject prefab, string baseName)
        {
            // Only items with an ItemDrop. A single-part model, one renderer with at most one
            // material slot, is left to the plain mesh swap, except for buff_ names, which take
            // this path whenever the prefab has a renderer.
            if (prefab.GetComponent<ItemDrop>() == null) return false;
            GameObject model = FindBundlePrefab(baseName, out string source);
            if (model == null) return false;
            MeshRenderer[] renderers = model.GetComponentsInChildren<MeshRenderer>(true);
            if (renderers.Length == 0) return false;
            if (renderers.Length <= 1 && renderers.Sum(r => r.sharedMaterials.Length) <= 1 && !baseName.StartsWith("buff_")) return false;

            // Place puts a copy of the model at parent's origin with the asset's root scale and
            // without colliders or rigidbodies.
            GameObject Place(Transform parent, string name)
            {
                GameObject instance = UnityEngine.Object.Instantiate(model, parent, false);
                instance.name = name;
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                instance.transform.localScale = model.transform.localScale;
                foreach (Collider c in instance.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                foreach (Rigidbody rb in instance.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                return instance;
            }

            Transform attach = prefab.transform.Find("attach");
            Color? tint = MeadColour(baseName);
            // Renderers under a node named attach_skin stay visible; for meads with a colour,
            // particle renderers also stay, so the vanilla effect still shows.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (IsUnder(r.transform, prefab.transform, "attach_skin")) continue;
                if (tint.HasValue && r is ParticleSystemRenderer) continue;
                r.enabled = false;
            }
            // Every light on the prefab takes the mead's colour.
            if (tint is { } light)
                foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) l.color = light;
            // The live copy sits at the prefab root, with garnish added when the name has any.
            AddGarnish(Place(prefab.transform, "vdw_model").transform, baseName);
            if (attach != null)
            {
                // A second copy goes under attachobj, or attach when there is none; unlike
                // ApplyAnimated, each of its renderers is disabled and gets its own StandOnlyModel
                // with ShowOffItem set.
                GameObject still = Place(attach.Find("attachobj") ?? attach, "vdw_model_still");
                AddGarnish(still.transform, baseName);
                foreach (Renderer r in still.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = false;
                    r.gameObject.AddComponent<StandOnlyModel>().ShowOffItem = true;
                }
            }
            Plugin.Log.LogDebug($"Custom models: '{baseName}' is a whole model (from '{source}'), {renderers.Length} parts.");
            return true;
        }

        /// <summary>The light colour for a mead: one hue per family, and one for the north variants.</summary>
        private static Color? MeadColour(string baseName)
        {
            // Names must be buff_, then a family and a grade, with exactly two parts after the
            // prefix and a listed grade; north overrides the family. Example: buff_steady_major
            // gives hue 205/360 at saturation 0.7 and value 1, and buff_chum_basic returns null
            // because basic isn't a listed grade.
            if (!baseName.StartsWith("buff_")) return null;
            string[] parts = baseName.Substring(5).Split('_');
            if (parts.Length != 2 || Array.IndexOf(new[] { "minor", "medium", "major", "north" }, parts[1]) < 0) return null;
            // An unlisted family gets -1, which becomes no colour unless the grade is north.
            float hue = parts[1] == "north" ? 350f : parts[0] switch
                { "angler" => 34f, "steady" => 205f, "grip" => 105f, _ => -1f };
            return hue < 0f ? null : Color.HSVToRGB(hue / 360f, 0.7f, 1f);
        }

        /// <summary>
        /// Checks t and its ancestors, stopping before root, for a node with exactly this name;
        /// root itself is never checked.
        /// </summary>
        private static bool IsUnder(Transform t, Transform root, string name)
        {
            for (; t != null && t != root; t = t.parent) if (t.name == name) return true;
            return false;
        }

        private static void AddGarnish(Transform model, string baseName)
        {
            // Only names listed in Garnish get extras.
            if (!Garnish.TryGetValue(baseName, out var extras)) return;
            // cx and cz are horizontal offsets, cy the height above the liquid level, the angles
            // are in degrees, and largestSize is the length wanted for the part's largest side.
            foreach (var (part, cx, cz, cy, yaw, pitch, roll, largestSize) in extras)
            {
                // A prefab that the prefab manager doesn't have is skipped.
                GameObject source = PrefabManager.Instance.GetPrefab(part);
                if (source == null) continue;
                // holder carries the placement and rotation while rig, inside it, carries the
                // centring and scale, so the part turns about its own centre.
                GameObject holder = new GameObject("garnish_" + part);
                holder.transform.SetParent(model, false);
                GameObject rig = new GameObject("look");
                rig.transform.SetParent(holder.transform, false);
                Bounds box = default;
                bool any = false;
                foreach (MeshFilter mf in source.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer r = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || r == null) continue;
                    // Meshes under a node named attach in the source prefab are left out; only its
                    // other meshes are copied.
                    bool inAttach = false;
                    for (Transform t = mf.transform; t != null && t != source.transform; t = t.parent)
                        if (t.name == "attach") inAttach = true;
                    if (!inAttach)
                    {
                        GameObject copy = new GameObject(mf.name);
                        copy.transform.SetParent(rig.transform, false);
                        // m maps the mesh node into the source root's space, so the copy keeps its
                        // place relative to the root but not the root's own transform.
                        Matrix4x4 m = source.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                        copy.transform.localPosition = m.GetColumn(3);
                        copy.transform.localRotation = m.rotation;
                        copy.transform.localScale = m.lossyScale;
                        copy.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                        copy.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                        Bounds b = mf.sharedMesh.bounds;
                        for (int i = 0; i < 8; i++)
                        {
                            // Corners go through m too, so box is in the same space as the copies
                            // under rig.
                            Vector3 corner = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(
                                (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                            if (!any) { box = new Bounds(corner, Vector3.zero); any = true; }
                            else box.Encapsulate(corner);
                        }
                    }
                }
                // A part that gave no mesh leaves no empty holder behind.
                if (!any)
                {
                    UnityEngine.Object.DestroyImmediate(holder);
                    continue;
                }
                // Example: a part whose box is 0.4 by 0.1 by 0.2, with largestSize 0.13, gets size
                // 0.325.
                float size = largestSize / Mathf.Max(0.001f, Mathf.Max(box.size.x, Mathf.Max(box.size.y, box.size.z)));
                // Moves the scaled box centre onto holder's origin.
                rig.transform.localPosition = -box.center * size;
                rig.transform.localScale = Vector3.one * size;
                // Rests on the chum's surface, ChumLiquid above the model's origin.
                holder.transform.localPosition = new Vector3(cx, ChumLiquid + cy, cz);
                // Quaternion.Euler takes angles about x, y and z, so pitch turns about x, yaw
                // about y and roll about z, applied in Unity's z, x, y order.
                holder.transform.localRotation = Quaternion.Euler(pitch, yaw, roll);
            }
        }

        /// <summary>Vanilla parts laid on top of a chum: prefab, x, z, height, yaw, pitch, roll and largest size.</summary>
        private static readonly Dictionary<string, (string, float, float, float, float, float, float, float)[]> Garnish = new Dictionary<string, (string, float, float, float, float, float, float, float)[]>
        {
            // A prefab name may repeat; each entry adds its own copy with its own placement.
            ["buff_chum_basic"] = new[]
            {
                ("NeckTail", -0.07f, 0.06f, 0.012f, 30f, 15f, 70f, 0.13f),
                ("NeckTail", 0.08f, -0.03f, 0.015f, 200f, 25f, -60f, 0.12f),
                ("RawMeat", -0.02f, -0.08f, 0.01f, 110f, 10f, 20f, 0.11f),
            },
            ["buff_chum_blood"] = new[]
            {
                ("Entrails", -0.06f, -0.05f, 0.008f, 40f, 5f, 0f, 0.12f),
                ("Entrails", 0.07f, 0.02f, 0.01f, 250f, 10f, 15f, 0.11f),
                ("Bloodbag", -0.04f, 0.08f, 0.02f, 160f, 30f, 10f, 0.09f),
            },
            ["buff_chum_abyssal"] = new[]
            {
                ("Chitin", -0.07f, 0.04f, 0.012f, 20f, 20f, 40f, 0.1f),
                ("Chitin", 0.02f, -0.09f, 0.01f, 140f, 15f, -30f, 0.09f),
                ("Ooze", 0.09f, -0.02f, 0.008f, 0f, 0f, 0f, 0.07f),
                ("Ooze", -0.01f, 0.08f, 0.006f, 70f, 0f, 0f, 0.06f),
                ("Bloodbag", -0.09f, -0.06f, 0.015f, 300f, 35f, 0f, 0.08f),
            },
        };

        /// <summary>
        /// Shared by every garnish entry, so changing it moves all garnish up or down together.
        /// </summary>
        private const float ChumLiquid = 0.344f;
    }
}
