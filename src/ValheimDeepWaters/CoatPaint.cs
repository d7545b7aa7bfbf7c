using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Paint on the puffer coat. While the coat is worn in the shoulder slot, its pattern is
    /// composited on top of the legs texture (and its normals on top of the legs' normal map),
    /// and the originals are put back when the coat comes off.
    /// </summary>
    internal static class CoatPaint
    {
        private static readonly int LegsTex = Shader.PropertyToID("_LegsTex");
        private static readonly int LegsBump = Shader.PropertyToID("_LegsBumpMap");

        private static readonly Dictionary<int, Texture2D> Composites = new Dictionary<int, Texture2D>();
        private static readonly Dictionary<int, Texture2D> BumpComposites = new Dictionary<int, Texture2D>();

        // what each wearer's legs carried before the coat went on, so it can be restored
        private static readonly ConditionalWeakTable<VisEquipment, State> States = new ConditionalWeakTable<VisEquipment, State>();
        private sealed class State
        {
            public bool Applied;
            public Texture Base;   // what the legs carry - the pattern goes over it
            public Texture Shown;  // what we gave the legs
            public Texture BaseBump; // the normal map it carries - the pattern's normals go over it too
            public Texture ShownBump;
        }

        private static readonly AccessTools.FieldRef<VisEquipment, int> ShoulderHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, Texture> EmptyLegs = AccessTools.FieldRefAccess<VisEquipment, Texture>("m_emptyLegsTexture");

        /// <summary>
        /// Paint the coat's pattern on top of whatever the legs carry. `normals` is the
        /// pattern's normal map; it goes over the legs' own normal map.
        /// </summary>
        public static void Enable(string itemPrefab, Texture paint, Texture normals)
        {
            _coatHash = itemPrefab.GetStableHashCode();
            _paint = paint;
            _normals = normals;
        }

        private static int _coatHash;
        private static Texture _paint;
        private static Texture _normals;

        /// <summary>The legs' own texture - from the worn leg item's armor material, else the empty legs texture.</summary>
        private static Texture BaseLegs(VisEquipment ve)
        {
            int hash = LegHash(ve);
            if (hash != 0)
            {
                Material legArmor = ObjectDB.instance?.GetItemPrefab(hash)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial;
                if (legArmor != null && legArmor.HasProperty(LegsTex)) return legArmor.GetTexture(LegsTex);
            }
            return EmptyLegs(ve);
        }

        private const int Size = 1024;
        private static Color32[] _paintPx;
        private static Color32[] _normalsPx;

        private static Texture2D Composite(Texture under)
        {
            // Composites are cached per base texture instance, with 0 standing for no base, so
            // each base is read back and blended once.
            int key = under != null ? under.GetInstanceID() : 0;
            if (Composites.TryGetValue(key, out Texture2D cached) && cached != null) return cached;

            if (_paintPx == null) _paintPx = _paint != null ? Read(_paint) : null;
            if (_paintPx == null) return null;

            // With no base texture the paint goes over transparent black.
            Color32[] baseColor = under != null ? Read(under) : new Color32[Size * Size];
            Color32[] result = new Color32[baseColor.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Color32 p = _paintPx[i];
                Color32 b = baseColor[i];
                // Paint alpha of 250 or more replaces the legs outright and 5 or less leaves them
                // untouched. Between those it is a linear blend: alpha 128 gives m ≈ 0.502, so
                // base red 0 under paint red 200 becomes 100.
                if (p.a >= 250) { result[i] = new Color32(p.r, p.g, p.b, 255); continue; }
                if (p.a <= 5) { result[i] = b; continue; }
                float m = p.a / 255f;
                result[i] = new Color32(
                    (byte)(b.r + (p.r - b.r) * m), (byte)(b.g + (p.g - b.g) * m), (byte)(b.b + (p.b - b.b) * m),
                    (byte)Mathf.Max(b.a, p.a));
            }

            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
            {
                name = "vdw_coat_over_" + (under != null ? under.name : "none"),
            };
            tex.SetPixels32(result);
            // Builds mipmaps and makes the texture non-readable, which drops its CPU-side pixel
            // copy.
            tex.Apply(true, true);
            Composites[key] = tex;
            return tex;
        }

        /// <summary>
        /// The legs' normal map under the coat's pattern: where the brush is, the pattern's own
        /// normal goes in, and where it isn't the legs keep theirs - same blend as the colour,
        /// weighted by the paint's alpha.
        /// </summary>
        private static Texture BumpComposite(Texture under)
        {
            if (_normals == null) return under;

            // unless the legs carry a painted normal map, the coat's own normal map is used as is
            if (under == null || !under.name.Contains("_paint_") || !under.name.EndsWith("_nrm")) return _normals;

            int key = under.GetInstanceID();
            if (BumpComposites.TryGetValue(key, out Texture2D cached) && cached != null) return cached;

            if (_paintPx == null) _paintPx = _paint != null ? Read(_paint) : null;
            // Normal maps are read linear so their vectors aren't gamma-shifted.
            if (_normalsPx == null) _normalsPx = Read(_normals, linear: true);
            if (_paintPx == null) return _normals;

            Color32[] baseNormals = Read(under, linear: true);
            Color32[] result = new Color32[baseNormals.Length];
            for (int i = 0; i < result.Length; i++)
            {
                // The paint's alpha is the weight, so the normals follow exactly where the colour
                // brush went.
                float m = _paintPx[i].a / 255f;
                Color32 p = _normalsPx[i];
                Color32 b = baseNormals[i];
                result[i] = new Color32(
                    (byte)(b.r + (p.r - b.r) * m), (byte)(b.g + (p.g - b.g) * m),
                    (byte)(b.b + (p.b - b.b) * m), 255);
            }

            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, mipChain: true, linear: true)
            {
                name = "vdw_coat_nrm_over_" + under.name,
            };
            tex.SetPixels32(result);
            tex.Apply(true, true);
            BumpComposites[key] = tex;
            return tex;
        }

        /// <summary>GPU readback of any texture at Size x Size. Normal maps are read linear,
        /// colour textures as sRGB.</summary>
        private static Color32[] Read(Texture tx, bool linear = false)
        {
            // Every texture is resampled to Size x Size through a temporary render target, so
            // paint, base and normals always yield arrays of the same length and the blend loops
            // can index them together.
            RenderTexture rt = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32,
                linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            Graphics.Blit(tx, rt);
            // The active render target is saved and put back so the readback doesn't disturb
            // whatever else is rendering.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D read = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            read.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);

            Color32[] px = read.GetPixels32();
            Object.Destroy(read);
            return px;
        }

        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static class Apply
        {
            private static void Postfix(VisEquipment __instance)
            {
                // A zero hash means Enable hasn't been called yet.
                if (CoatPaint._coatHash == 0 || __instance.m_bodyModel == null) return;
                bool onCoat = ShoulderHash(__instance) == _coatHash;

                if (!onCoat)
                {
                    // the coat is off - give the legs back what they had
                    if (States.TryGetValue(__instance, out State s) && s.Applied)
                    {
                        Material m = __instance.m_bodyModel.material;
                        // The originals are restored only while the material still shows our
                        // composite, so a texture something else set in the meantime is kept.
                        if (m.GetTexture(LegsTex) == s.Shown) m.SetTexture(LegsTex, s.Base);
                        if (s.ShownBump != null && m.GetTexture(LegsBump) == s.ShownBump) m.SetTexture(LegsBump, s.BaseBump);
                        s.Applied = false;
                    }
                    return;
                }

                State st = States.GetOrCreateValue(__instance);
                // Renderer.material hands back this renderer's own material instance, so the swap
                // affects only this wearer.
                Material mat = __instance.m_bodyModel.material;
                Texture legs = mat.GetTexture(LegsTex);

                // already wearing our composite (a refresh for some other reason) - leave it.
                if (st.Applied && legs == st.Shown) return;

                // the legs' own texture - or, if they're still displaying our composite, the
                // base texture of the worn leg item.
                Texture under = legs != null && legs != st.Shown
                    ? legs
                    : BaseLegs(__instance);

                Texture2D tex = Composite(under);
                // If the paint can't be read, nothing is changed and the state stays as it was.
                if (tex == null) return;

                Texture bump = mat.GetTexture(LegsBump);

                st.Base = under;
                st.Shown = tex;
                st.Applied = true;
                // only remember the legs' normal map if it isn't one we put there
                if (bump == null || bump != st.ShownBump) st.BaseBump = bump;
                mat.SetTexture(LegsTex, tex);
                if (_normals != null)
                {
                    // The normal composite is built from the remembered base, never from a map we
                    // already swapped in.
                    st.ShownBump = CoatPaint.BumpComposite(st.BaseBump);
                    mat.SetTexture(LegsBump, st.ShownBump);
                }
            }
        }
    }
}
