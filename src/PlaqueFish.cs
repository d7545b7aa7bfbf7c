/*
 * On Start, the mount named by FishId is dressed as a gilded trophy. Its non-wood parts are
 * gilded, and the drop prefab's visible first-LOD meshes are copied into a new rig under this
 * object. The rig is then turned, scaled and placed against the board as measured from the mount's
 * own renderers, and the fish's name is added as TextMeshPro text. LocalBounds does every
 * measurement, in whatever transform's space is passed, and the copies are measured again only
 * after the rig's rotation and scale are set. Gilded materials and the chosen font are kept in
 * statics shared by all plaques.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace ValheimDeepWaters
{
    // A board fish: the real specimen (its first-LOD meshes), gilded and
    // fitted onto the mount's wooden board, with the fish's name engraved
    // on the board's outer face.
    internal sealed class PlaqueFish : MonoBehaviour
    {
        /// <summary>
        /// Key into ContentRegistry.Fish; an id that is not registered makes Mount return without
        /// changing the mount.
        /// </summary>
        public string FishId = "";

        /// <summary>
        /// Ids listed here turn their thinnest extent outward instead of standing their height up.
        /// </summary>
        private static readonly HashSet<string> FlatFish = new HashSet<string> { "halibut" };

        private static readonly Color GoldColor = new Color(1.0f, 0.84f, 0.42f);

        /// <summary>
        /// Keyed by source material, so each material is cloned once for all plaques; an entry
        /// whose clone has been destroyed is rebuilt.
        /// </summary>
        private static readonly Dictionary<Material, Material> GoldCache =
            new Dictionary<Material, Material>();

        // Share of a boss fish's own scale that the trophy is shown at.
        private const float BossShown = 0.80f;

        // Board layout proportions.
        private const float Fill = 0.78f;
        /// <summary>
        /// Nameplate divides the board's measured height by this to get the factor that scales the
        /// plate's size and offset.
        /// </summary>
        private const float BoardTall = 0.609f;
        private const float PlateUp = 0.085f;
        private const float PlateW = 0.50f;
        private const float PlateH = 0.10f;

        /// <summary>
        /// Searched for on first use; if no font asset is loaded it stays null and is searched for
        /// again by the next plaque.
        /// </summary>
        private static TMP_FontAsset _font;

        private void Start()
        {
            // Any exception is logged as a warning with the fish id instead of propagating;
            // whatever was built before the failure stays.
            try { Mount(); }
            catch (Exception e) { Plugin.Log.LogWarning($"Plaque fish '{FishId}': {e.Message}"); }
        }

        // True when every transform from t up to root is active.
        private static bool ActiveChain(Transform t, Transform root)
        {
            // Checks t itself and then each parent, stopping after root; if root is not an
            // ancestor, the walk runs to the scene root.
            for (Transform c = t; c != null; c = c.parent)
            {
                if (!c.gameObject.activeSelf) return false;
                if (c == root) break;
            }
            return true;
        }

        private void Mount()
        {
            if (!ContentRegistry.Fish.TryGetValue(FishId, out FishDefinition fish)) return;
            ItemDrop prefab = ContentRegistry.DropFor(fish);
            Transform model = transform.Find("vdw_model");
            if (prefab == null || model == null) return;

            // Gild the mount's model, leaving its wooden parts as they are.
            foreach (Renderer rr in model.GetComponentsInChildren<Renderer>(true))
            {
                if (rr.name == "vdw_wood" || rr.name == "vdw_darkwood") continue;
                rr.sharedMaterials = rr.sharedMaterials.Select(Gilded).ToArray();
            }

            // The board's bounds in this object's space; zero size means no renderer under the
            // model has a mesh.
            Bounds modelBounds = LocalBounds(model.GetComponentsInChildren<Renderer>(true), transform);
            if (modelBounds.size == Vector3.zero) return;

            // The outward axis is the thinner horizontal one; the other spans
            // the board's width.
            int outAxis = modelBounds.size.x < modelBounds.size.z ? 0 : 2;
            // Example: a size of (1.0, 0.6, 0.1) makes z the outward axis and x the width axis.
            int axisW = outAxis == 0 ? 2 : 0;
            // Outward is the side of the pivot the board's centre lies on; a centre exactly on the
            // pivot defaults to the positive side.
            float outSign = Mathf.Sign(modelBounds.center[outAxis]);
            if (outSign == 0f) outSign = 1f;

            // Renderers listed in the prefab's first LOD level count; those
            // found only in later levels are skipped.
            Transform src = prefab.transform;
            HashSet<Renderer> lod0 = new HashSet<Renderer>();
            // Renderers in no LODGroup are kept, as are those listed in both LOD0 and a later
            // level. It reads lod0, so the loop below must fill lod0 before the copy loop runs.
            bool InLaterLod(Renderer r)
            {
                return src.GetComponentsInChildren<LODGroup>(true).Any(g =>
                    g.GetLODs().Skip(1).Any(l => l.renderers.Contains(r))) && !lod0.Contains(r);
            }

            foreach (LODGroup g in src.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = g.GetLODs();
                if (lods.Length == 0) continue;
                foreach (Renderer r in lods[0].renderers)
                {
                    if (r != null) lod0.Add(r);
                }
            }

            // The rig carries the outward turn, the uniform scale and the position, while spec
            // carries only the turn that lays the fish's axes onto the board's.
            Transform rig = new GameObject("vdw_plaque_fish").transform;
            rig.SetParent(transform, false);
            Transform spec = new GameObject("fish").transform;
            spec.SetParent(rig, false);
            List<Renderer> copies = new List<Renderer>();
            // Prefer the attach child (where these prefabs nest the visible
            // mesh) when it holds any renderer other than a particle one.
            Transform attach = src.Find("attach");
            // Uses "attachobj" under "attach" when it exists, otherwise "attach" itself.
            Transform attachObj = attach == null ? null : (attach.Find("attachobj") ?? attach);
            Component specRoot = attachObj != null &&
                                 attachObj.GetComponentsInChildren<Renderer>(true).Any(r => !(r is ParticleSystemRenderer))
                                 ? attachObj
                                 : src;

            // Maps 0, 1 and 2 to x, y and z; any other value gives forward.
            Vector3 Axis(int axis)
            {
                switch (axis)
                {
                    case 1: return Vector3.up;
                    case 0: return Vector3.right;
                }
                return Vector3.forward;
            }

            // Copy each visible mesh under the specimen, posed relative to
            // the prefab's root.
            foreach (Renderer r in specRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                if (!r.enabled || !ActiveChain(r.transform, src) || InLaterLod(r)) continue;
                // Both skinned and plain meshes are redrawn by a plain MeshRenderer, so a skinned
                // mesh shows unposed by its bones.
                Mesh mesh = r is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                GameObject go = new GameObject(r.name);
                go.transform.SetParent(spec, false);
                // Composing with the prefab root's inverse poses each copy relative to that root
                // wherever the prefab itself sits.
                Matrix4x4 wl = src.worldToLocalMatrix * r.transform.localToWorldMatrix;
                go.transform.localPosition = wl.GetColumn(3);
                go.transform.localRotation = wl.rotation;
                go.transform.localScale = wl.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = r.sharedMaterials.Select(Gilded).ToArray();
                copies.Add(mr);
            }

            // With nothing to show, the empty rig is removed and no nameplate is made.
            if (copies.Count == 0)
            {
                UnityEngine.Object.Destroy(rig.gameObject);
                return;
            }

            Bounds local = LocalBounds(copies, spec);
            Vector3 sz = local.size;

            // The longest extent lies along the board and the fish's height
            // stands up; flat fish keep their thinnest extent facing out.
            int longest = sz.x >= sz.y && sz.x >= sz.z ? 0 : (sz.y >= sz.z ? 1 : 2);
            int tall;
            int second;
            // Example: sizes (1.2, 0.05, 0.6) give longest 0 and thinnest 1, so tall becomes 3 - 0
            // - 1 = 2.
            if (FlatFish.Contains(FishId))
            {
                second = sz.x <= sz.y && sz.x <= sz.z ? 0 : (sz.y <= sz.z ? 1 : 2);
                // When all extents are equal, the thinnest search lands on the longest axis, so
                // the next axis is taken instead.
                if (second == longest) second = (longest + 1) % 3;
                tall = 3 - longest - second;
            }
            else
            {
                // Example: sizes (0.2, 1.0, 0.3) give longest 1 and tall 2 (z beats x), leaving
                // second as 0.
                tall = longest == 1 ? (sz.x >= sz.z ? 0 : 2) : 1;
                second = 3 - longest - tall;
            }

            // The inverse of LookRotation(second, tall) sends second to forward, tall to up and
            // the longest axis to right, and the rig's turn then sends forward outward.
            spec.localRotation = Quaternion.Inverse(
                Quaternion.LookRotation(Axis(second), Axis(tall)));
            rig.localRotation = Quaternion.LookRotation(Axis(outAxis) * outSign, Vector3.up);

            float plaqueW = modelBounds.size[axisW];
            float plaqueH = modelBounds.size.y;
            // Sizes are floored at 0.01. Example: a 1.0-wide, 0.6-tall board with a fish 2.0 long
            // and 0.5 tall gives min(0.39, 0.744) = 0.39.
            float fit = Mathf.Min(plaqueW * Fill / Mathf.Max(0.01f, sz[longest]),
                plaqueH * 0.62f / Mathf.Max(0.01f, sz[tall]));

            // Boss fish are shown at a fixed share of their own scale; the
            // mount and its colliders grow with them when that exceeds the fit.
            if (BossFish.IsBoss(FishId))
            {
                // Example: a boss scale of 2.0 shows at 1.6; against a fit of 0.39, grow is about
                // 4.1. A shown value below the fit keeps grow at 1 but still replaces the fit.
                float shown = BossFish.ScaleFor(FishId) * BossShown;
                float grow = Mathf.Max(1f, shown / fit);
                model.localScale *= grow;
                foreach (BoxCollider box in GetComponents<BoxCollider>())
                {
                    // Only BoxColliders on this object are scaled, and their centres are scaled
                    // along with their sizes.
                    box.center *= grow;
                    box.size *= grow;
                }
                modelBounds = LocalBounds(model.GetComponentsInChildren<Renderer>(true), transform);
                plaqueW = modelBounds.size[axisW];
                plaqueH = modelBounds.size.y;
                fit = shown;
            }

            rig.localScale = Vector3.one * fit;

            // Place the posed fish just outside the board's outer face, at
            // 60% of its height.
            Bounds posed = LocalBounds(copies, transform);
            // The copies are measured after the rig's turn and scale, so the shift below centres
            // them at target. That point sits half the board's depth plus half the fish's depth
            // plus 0.005 beyond the board's centre.
            Vector3 target = modelBounds.center;
            target.y = modelBounds.min.y + plaqueH * 0.60f;
            target[outAxis] = modelBounds.center[outAxis] +
                              outSign * (modelBounds.size[outAxis] * 0.5f + posed.size[outAxis] * 0.5f + 0.005f);
            rig.localPosition += target - posed.center;

            // For a boss, these are the bounds measured again after the mount grew.
            Nameplate(fish.Name, modelBounds, outAxis, outSign);
        }

        // The fish's name in dark lettering on the board's outer face,
        // preferring a Norse font.
        private void Nameplate(string name, Bounds bb, int outAxis, float outSign)
        {
            // Font assets whose names contain "Norse" come first, then those with "Averia", and
            // otherwise any loaded font asset is used.
            if (_font == null)
            {
                _font = Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                    .OrderByDescending(f => f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ThenByDescending(f => f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                    .FirstOrDefault();
            }

            if (_font == null) return;

            // Example: a board 1.218 tall gives a scale of 2, a text rect of 0.92 by 0.18, and a
            // plate 0.17 above the bottom.
            float scale = bb.size.y / BoardTall;
            GameObject go = new GameObject("vdw_plaque_name", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            go.layer = gameObject.layer;

            TextMeshPro tmp = go.AddComponent<TextMeshPro>();
            tmp.font = _font;
            tmp.text = name;
            tmp.alignment = TextAlignmentOptions.Center;
            // Auto-sizing shrinks or grows the single unwrapped line to fit the rect, between 0.05
            // and 2.
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 0.05f;
            tmp.fontSizeMax = 2f;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.color = new Color(0.13f, 0.07f, 0.02f);
            tmp.fontStyle = FontStyles.Bold;
            tmp.rectTransform.sizeDelta = new Vector2(0.46f, 0.09f) * scale;

            Vector3 lp = bb.center;
            lp.y = bb.min.y + PlateUp * scale;
            // The text sits on the outer face's plane plus 0.01 times the scale, so it stays off
            // the wood.
            lp[outAxis] = (outSign > 0f ? bb.max[outAxis] : bb.min[outAxis]) + outSign * 0.01f * scale;
            go.transform.localPosition = lp;
            Vector3 outward = (outAxis == 0 ? Vector3.right : Vector3.forward) * outSign;
            // Pointing the text's forward into the board makes it read from outside.
            go.transform.localRotation = Quaternion.LookRotation(-outward, Vector3.up);
        }

        /// <summary>
        /// Null passes through. Only properties the shader has are touched: texture and gloss map
        /// are removed, and gold colour, metallic, gloss and a faint gold emission are set on a
        /// clone that leaves the source unchanged.
        /// </summary>
        private static Material Gilded(Material own)
        {
            if (own == null) return own;
            if (GoldCache.TryGetValue(own, out Material cached) && cached != null) return cached;
            Material mat = new Material(own) { name = own.name + "_gold" };
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", null);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", GoldColor);
            if (mat.HasProperty("_MetallicGlossMap"))
            {
                mat.SetTexture("_MetallicGlossMap", null);
                mat.DisableKeyword("_METALLICGLOSSMAP");
            }
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.55f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.8f);
            if (mat.HasProperty("_GlossMapScale")) mat.SetFloat("_GlossMapScale", 0.8f);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetTexture("_EmissionMap", null);
                mat.SetColor("_EmissionColor", GoldColor * 0.18f);
                mat.EnableKeyword("_EMISSION");
            }
            GoldCache[own] = mat;
            return mat;
        }

        /// <summary>
        /// The eight corners of each mesh's own bounds are taken through the renderer's and space's
        /// transforms and enclosed, so the result does not depend on renderer state. With no mesh,
        /// an empty box at the origin is returned.
        /// </summary>
        private static Bounds LocalBounds(IEnumerable<Renderer> renderers, Transform space)
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (Renderer r in renderers)
            {
                Mesh mesh = r is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Matrix4x4 rel = space.worldToLocalMatrix * r.transform.localToWorldMatrix;
                Bounds mb = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so the eight values cover
                    // each corner once.
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 wp = rel.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        b = new Bounds(wp, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(wp);
                    }
                }
            }

            return b;
        }
    }
}
