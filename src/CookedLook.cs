using System.Collections.Generic;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Gives cooked fish a browned look made from the catch's own textures:
    // colours pulled toward a cooked brown, a little noise, and dark char
    // bars laid across the fish. Emission and gloss are switched off so
    // cooked flesh doesn't glow or shine.
    internal static class CookedLook
    {
        /// <summary>
        /// Keyed by mesh and submesh too, since the char bars follow that mesh's UVs. One material
        /// on two meshes gets two cooked copies, and entries are never removed.
        /// </summary>
        private static readonly Dictionary<(Material, Mesh, int), Material> Done = new Dictionary<(Material, Mesh, int), Material>();

        private static readonly Color Brown = new Color(0.60f, 0.36f, 0.17f);

        private static readonly Color Char = new Color(0.13f, 0.07f, 0.03f);

        /// <summary>
        /// Longest side of a model texture copy; a 2048x1024 texture becomes 512x256.
        /// </summary>
        private const int MaxSize = 512;

        // How many char bars run along the fish's long axis.
        private const float BarsAlong = 9f;

        // Angle of the bars, in degrees.
        private const float BarAngle = 60f;

        // Half-width of a bar, as a fraction of the bar spacing.
        private const float BarWidth = 0.075f;

        // Swaps every material on the model (particles aside) for its cooked copy.
        public static void ApplyToModel(GameObject prefab)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                Material[] mats = renderer.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Material slot i is paired with submesh i for the bar layout. With no mesh
                    // found, the material is still browned but gets no bars.
                    mats[i] = Cooked(mats[i], mesh, i);
                }
                // sharedMaterials returns a copy of the array, so the edits only apply once it is
                // assigned back.
                renderer.sharedMaterials = mats;
            }
        }

        // The raw fish's icon, cooked. There is no mesh to follow here, so
        // the bars run diagonally across the picture.
        public static Sprite Icon(Sprite raw)
        {
            if (raw == null || raw.texture == null)
            {
                return null;
            }
            // maxSize is the texture's own width, so the copy only shrinks when the texture is
            // taller than it is wide.
            Texture2D tex = Grab(raw.texture, raw.texture.width);
            if (tex == null)
            {
                return null;
            }
            // Keep only the sprite's own part of the texture.
            Rect r = raw.textureRect;
            float sx = (float)tex.width / raw.texture.width;
            float sy = (float)tex.height / raw.texture.height;
            int cx = Mathf.Clamp(Mathf.FloorToInt(r.x * sx), 0, tex.width - 1);
            int cy = Mathf.Clamp(Mathf.FloorToInt(r.y * sy), 0, tex.height - 1);
            // The clamps keep the crop inside the copy and at least 1x1.
            int cw = Mathf.Clamp(Mathf.RoundToInt(r.width * sx), 1, tex.width - cx);
            int ch = Mathf.Clamp(Mathf.RoundToInt(r.height * sy), 1, tex.height - cy);
            var crop = new Texture2D(cw, ch, TextureFormat.RGBA32, true, false) { name = tex.name };
            crop.SetPixels(tex.GetPixels(cx, cy, cw, ch));
            Object.Destroy(tex);
            tex = crop;
            var coord = new float[tex.width * tex.height];
            for (int y = 0; y < tex.height; y++)
            {
                for (int x = 0; x < tex.width; x++)
                {
                    // Distance along the unit direction (0.8, 0.6), scaled so nine bar spacings
                    // fit across the width. At the right end of the bottom row the value is 0.8 ×
                    // 9 = 7.2, about seven bars.
                    coord[y * tex.width + x] = (x * 0.8f + y * 0.6f) / tex.width * BarsAlong;
                }
            }
            // Icons skip transparent pixels so the silhouette is kept.
            Paint(tex, coord, true);
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        // Cooked copy of a material, cached per material, mesh and submesh.
        private static Material Cooked(Material src, Mesh mesh, int sub)
        {
            if (src == null)
            {
                return src;
            }
            var key = (src, mesh, sub);
            if (Done.TryGetValue(key, out Material cached))
            {
                return cached;
            }
            // Edits go to a copy; the raw fish keeps the source material.
            var mat = new Material(src) { name = src.name + "_cooked" };

            Texture2D tex = src.mainTexture != null ? Grab(src.mainTexture, MaxSize) : null;
            if (tex != null)
            {
                Paint(tex, mesh != null ? BarCoords(mesh, sub, tex.width, tex.height) : null, false);
                mat.mainTexture = tex;
            }
            else
            {
                // No readable texture: a flat colour still beats abstract scales.
                mat.color = src.color * Brown;
            }
            // No glow on cooked flesh.
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.SetColor("_EmissionColor", Color.black);
            }
            // The keyword is turned off even when the property is missing.
            mat.DisableKeyword("_EMISSION");
            // Matte: drop the gloss map and keep smoothness low.
            if (mat.HasProperty("_MetallicGlossMap"))
            {
                mat.SetTexture("_MetallicGlossMap", null);
            }
            mat.DisableKeyword("_METALLICGLOSSMAP");
            if (mat.HasProperty("_Metallic"))
            {
                mat.SetFloat("_Metallic", 0f);
            }
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.18f);
            }
            if (mat.HasProperty("_GlossMapScale"))
            {
                mat.SetFloat("_GlossMapScale", 0.18f);
            }
            Done[key] = mat;
            return mat;
        }

        private static float[] BarCoords(Mesh mesh, int sub, int w, int h)
        {
            if (!mesh.isReadable)
            {
                return null;
            }
            Vector3[] verts = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            // Needs exactly one UV per vertex to pair them up.
            if (uvs == null || uvs.Length != verts.Length || verts.Length == 0)
            {
                return null;
            }
            // Which axis is along and which across, for THIS model.
            Vector3 size = mesh.bounds.size;
            // along is the largest bounds axis and across the smallest. With ties, as in a cube,
            // both can pick the same axis, so across moves on to the next one.
            int along = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
            int across = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            if (across == along)
            {
                across = (along + 1) % 3;
            }
            // Axis indices sum to 0 + 1 + 2 = 3, so this gives the remaining axis; e.g. along 0
            // and across 2 give depth 1.
            int depth = 3 - along - across;
            // Bar spacing follows the fish's length.
            float alongSize = Mathf.Max(size[along] / BarsAlong, 0.0001f);
            // Bars tilted between the long axis and the depth axis.
            float cos = Mathf.Cos(BarAngle * Mathf.Deg2Rad);
            float sin = Mathf.Sin(BarAngle * Mathf.Deg2Rad);
            var val = new float[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                // The projection is measured in bar spacings, so integer values mark bar centres.
                val[i] = (verts[i][along] * cos + verts[i][depth] * sin) / alongSize;
            }
            var coord = new float[w * h];
            for (int i = 0; i < coord.Length; i++)
            {
                // NaN marks texels that no triangle covers; Paint draws no bars there.
                coord[i] = float.NaN;
            }
            // A slot index beyond the submeshes falls back to the whole mesh.
            int[] tris = sub < mesh.subMeshCount ? mesh.GetTriangles(sub) : mesh.triangles;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                Vector2 p0 = Px(uvs[a], w, h), p1 = Px(uvs[b], w, h), p2 = Px(uvs[c], w, h);
                float denom = (p1.x - p0.x) * (p2.y - p0.y) - (p2.x - p0.x) * (p1.y - p0.y);
                // Zero-area triangles in UV space are skipped; they would also divide by zero
                // below.
                if (Mathf.Abs(denom) < 1e-6f)
                {
                    continue;
                }
                int x0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))));
                int x1 = Mathf.Min(w - 1, Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))));
                int y0 = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))));
                int y1 = Mathf.Min(h - 1, Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))));
                for (int yy = y0; yy <= y1; yy++)
                {
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        // Barycentric inside test with a small tolerance so
                        // texels along UV seams are covered too.
                        float u = (xx + 0.5f);
                        float v = (yy + 0.5f);
                        float w0 = ((p1.x - u) * (p2.y - v) - (p2.x - u) * (p1.y - v)) / denom;
                        float w1 = ((p2.x - u) * (p0.y - v) - (p0.x - u) * (p2.y - v)) / denom;
                        float w2 = 1f - w0 - w1;
                        // Weights down to -0.02 still count. Where triangles overlap in UV space,
                        // the last one drawn wins.
                        if (w0 < -0.02f || w1 < -0.02f || w2 < -0.02f)
                        {
                            continue;
                        }
                        coord[yy * w + xx] = w0 * val[a] + w1 * val[b] + w2 * val[c];
                    }
                }
            }
            return coord;
        }

        private static Vector2 Px(Vector2 uv, int w, int h)
        {
            // Only the fractional part is kept, so tiled UVs wrap: 1.25 and -0.75 both land at
            // 0.25 × w.
            return new Vector2((uv.x - Mathf.Floor(uv.x)) * w, (uv.y - Mathf.Floor(uv.y)) * h);
        }

        // Readable copy of a texture, read back through a render target so
        // non-readable textures work too, scaled down to at most maxSize.
        private static Texture2D Grab(Texture src, int maxSize)
        {
            int w = src.width;
            int h = src.height;
            // The scale is at most 1, so textures are never enlarged. The 8-pixel floor keeps tiny
            // textures usable.
            float s = Mathf.Min(1f, (float)maxSize / Mathf.Max(w, h));
            w = Mathf.Max(8, Mathf.RoundToInt(w * s));
            h = Mathf.Max(8, Mathf.RoundToInt(h * s));
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active render texture, so the previous one is saved here
            // and restored in finally.
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var copy = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = src.name + "_cooked" };
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                return copy;
            }
            catch (System.Exception e)
            {
                // On any failure this returns null; a material then gets a flat brown colour and
                // an icon stays raw.
                Plugin.Log.LogWarning($"Cooked look: couldn't copy '{src.name}' ({e.Message}).");
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private static void Paint(Texture2D tex, float[] coord, bool skipClear)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.GetPixels32();
            for (int yy = 0; yy < h; yy++)
            for (int x = 0; x < w; x++)
            {
                int i = yy * w + x;
                var c = (Color)px[i];
                if (skipClear && c.a < 0.02f)
                {
                    continue; // cleared pixels stay cleared: the fish keeps its shape
                }
                float s = (float)x / w;
                float t = (float)yy / h;
                float lum = c.r * 0.3f + c.g * 0.55f + c.b * 0.15f;
                // Moves 85% of the way toward brown scaled by brightness: black aims at 0.5 ×
                // Brown, white at 1.55 × Brown.
                Color col = Color.Lerp(c, Brown * (0.50f + 1.05f * lum), 0.85f);
                // Noise varies brightness between 74% and 108%.
                col *= Mathf.Lerp(0.74f, 1.08f, Mathf.PerlinNoise(s * 7f + 3.1f, t * 7f + 1.7f));
                if (coord != null && !float.IsNaN(coord[i]))
                {
                    // f is the distance to the nearest bar centre, from 0 to 0.5.
                    float f = Mathf.Abs(coord[i] - Mathf.Round(coord[i]));
                    // Full char where f ≤ 0.0525 (0.7 × BarWidth), fading out by f = 0.075.
                    float m = 1f - Smooth(BarWidth * 0.7f, BarWidth, f);
                    col = Color.Lerp(col, Char, m * 0.85f);
                }
                col.a = c.a; // keep the source alpha
                px[i] = col;
            }
            tex.SetPixels32(px);
            // Rebuilds mipmaps and drops the CPU-side pixels, so the texture can't be read back
            // afterwards.
            tex.Apply(true, true);
        }

        private static float Smooth(float a, float b, float x)
        {
            // Smoothstep between a and b; this needs a < b.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }
}
