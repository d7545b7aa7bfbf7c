/*
 * Applies test textures to the chest and legs texture slots of the local player's body material,
 * and writes the body mesh, its UV layout, several textures and the shader's property list to
 * disk. Run finds the body renderer, and on its first call it stores the material's current chest
 * and legs textures in static fields. Every later mode, including "off", restores from those
 * stored textures, so they stay the ones seen on that first call. The "dump" mode hands off to
 * Dump, which calls UvLayout for the UV image and Save for each texture it finds.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ValheimDeepWaters
{
    // Debug tool for the body's armour layers: swaps test textures onto the chest and legs layers of
    // the player's body material, and dumps the body mesh (as OBJ), its UV layout and the textures of
    // the body and some armours to PNG files in the config folder.
    internal static partial class ArmorPaintTest
    {
        /// <summary>
        /// Property IDs are hashed once here so each GetTexture/SetTexture call avoids a string
        /// lookup.
        /// </summary>
        private static readonly int ChestTex = Shader.PropertyToID("_ChestTex");
        private static readonly int LegsTex = Shader.PropertyToID("_LegsTex");
        /// <summary>
        /// Filled only once, guarded by _saved; if armour changed after the first call, "off" still
        /// puts back these first-seen textures.
        /// </summary>
        private static Texture _origChest, _origLegs;
        private static bool _saved;
        /// <summary>
        /// Generated textures are created on first use and then reused for the rest of the session.
        /// </summary>
        private static Texture2D _grid, _gridAlpha, _stripes;

        // "chest" / "legs" / "both" put test textures on those layers; "alpha" uses a grid with a
        // transparent left half; "off" restores the original textures; "dump" writes the files
        public static string Run(Player p, string mode)
        {
            var vis = p.GetComponent<VisEquipment>();
            // Null-conditional: a player with no VisEquipment falls through to the "No body model
            // found" reply instead of throwing.
            var body = vis?.m_bodyModel;
            if (body == null)
            {
                return "No body model found.";
            }
            // Renderer.material gives this renderer its own material instance, so texture swaps
            // affect only this body.
            var m = body.material;
            // Capture must happen before any SetTexture below, or a test texture would be saved as
            // the "original".
            if (!_saved)
            {
                _origChest = m.GetTexture(ChestTex);
                _origLegs = m.GetTexture(LegsTex);
                _saved = true;
            }
            switch (mode)
            {
                case "chest":
                    m.SetTexture(ChestTex, Grid(false));
                    // Each single-layer mode resets the other layer, so switching from "both" or
                    // "legs" leaves no stripes behind.
                    m.SetTexture(LegsTex, _origLegs);
                    return "Chest layer: UV grid. Legs layer: back to normal.";
                case "legs":
                    m.SetTexture(ChestTex, _origChest);
                    m.SetTexture(LegsTex, Stripes());
                    return "Legs layer: yellow/black stripes. Chest layer: back to normal.";
                case "both":
                    // both layers at once, to see which one is drawn on top
                    m.SetTexture(ChestTex, Grid(false));
                    m.SetTexture(LegsTex, Stripes());
                    return "Chest layer: UV grid, legs layer: stripes. Where they overlap, whichever shows is the one on top.";
                case "alpha":
                    m.SetTexture(ChestTex, Grid(true));
                    m.SetTexture(LegsTex, _origLegs);
                    return "Chest layer: UV grid with the left half (U < 0.5) transparent - shows whether the chest texture's alpha masks it.";
                case "off":
                    m.SetTexture(ChestTex, _origChest);
                    m.SetTexture(LegsTex, _origLegs);
                    return "Body textures back to normal (re-equip your chest/legs armour if it looks wrong).";
                case "dump":
                    return Dump(p, body);
                default:
                    return "Usage: vdw_debug paint chest | legs | both | alpha | off | dump";
            }
        }

        // Yellow/black diagonal stripes, 24 px bands, 512x512
        private static Texture2D Stripes()
        {
            if (_stripes != null) return _stripes;
            var t = new Texture2D(512, 512, TextureFormat.RGBA32, mipChain: true) { name = "vdw_paint_stripes" };
            var px = new Color32[512 * 512];
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    // Integer division groups x+y into bands of 24 and the low bit alternates the
                    // colour, e.g. x=10, y=20 gives 30/24=1 (odd) and a black pixel, while x+y
                    // from 0 to 23 is yellow.
                    px[y * 512 + x] = (((x + y) / 24) & 1) == 0
                        ? new Color32(250, 210, 30, 255)
                        : new Color32(20, 20, 20, 255);
                }
            }
            t.SetPixels32(px);
            // Apply(true) rebuilds the mip levels, which exist because the texture was created
            // with a mip chain.
            t.Apply(true);
            return _stripes = t;
        }

        // Writes the body mesh as OBJ with its UV layout as a PNG, the body material's textures, the
        // chest/legs textures of some armours, and the body shader's property names
        static string Dump(Player p, SkinnedMeshRenderer body)
        {
            string dir = Path.Combine(Paths.ConfigPath, "ValheimDeepWaters", "armordump");
            // CreateDirectory does nothing if the folder already exists, so repeated dumps
            // overwrite the same files.
            Directory.CreateDirectory(dir);
            var log = new StringBuilder();

            var mesh = body.sharedMesh;
            // The vertex, UV and triangle arrays can only be read on the CPU when the mesh is
            // readable.
            if (mesh != null && mesh.isReadable)
            {
                var obj = new StringBuilder("# Valheim player body (" + mesh.name + "), bind pose\n");
                // Unity is left-handed, OBJ right-handed: x is negated and the face winding reversed
                var inv = CultureInfo.InvariantCulture;
                foreach (var v in mesh.vertices)
                {
                    obj.Append("v ").Append((-v.x).ToString(inv)).Append(' ')
                        .Append(v.y.ToString(inv)).Append(' ').Append(v.z.ToString(inv)).Append('\n');
                }
                // UVs share the vertex indexing, so each face below uses the same index for its
                // position and its texture coordinate.
                var uvs = mesh.uv;
                foreach (var u in uvs)
                {
                    obj.Append("vt ").Append(u.x.ToString(inv)).Append(' ').Append(u.y.ToString(inv)).Append('\n');
                }
                var tris = mesh.triangles;
                for (int f = 0; f + 2 < tris.Length; f += 3)
                {
                    // OBJ indices are 1-based, and writing f, f+2, f+1 reverses the winding:
                    // triangle 0,1,2 becomes "f 1/1 3/3 2/2".
                    obj.Append("f ").Append(tris[f] + 1).Append('/').Append(tris[f] + 1).Append(' ')
                        .Append(tris[f + 2] + 1).Append('/').Append(tris[f + 2] + 1).Append(' ')
                        .Append(tris[f + 1] + 1).Append('/').Append(tris[f + 1] + 1).Append('\n');
                }
                File.WriteAllText(Path.Combine(dir, "body.obj"), obj.ToString());
                File.WriteAllBytes(Path.Combine(dir, "body_uv.png"), UvLayout(uvs, tris, 2048).EncodeToPNG());
                log.Append($"body.obj ({mesh.vertexCount} points, {tris.Length / 3} triangles), body_uv.png; ");
            }
            else
            {
                log.Append("body mesh not readable; ");
            }

            // This reads the material as it is now, so after a test mode the dumped chest or legs
            // texture is the test texture.
            var mat = body.material;
            log.Append("shader " + mat.shader.name + "; ");
            foreach (string prop in new[] {
                "_MainTex", "_ChestTex", "_LegsTex", "_BumpMap", "_ChestBumpMap",
                "_LegsBumpMap", "_ChestMetal", "_LegsMetal", "_SkinBumpMap" })
            {
                if (!mat.HasProperty(prop))
                {
                    continue;
                }
                var t = mat.GetTexture(prop);
                if (t != null)
                {
                    // Property names start with an underscore, giving files such as
                    // "body_ChestTex.png".
                    Save(t, Path.Combine(dir, "body" + prop + ".png"), log);
                }
            }

            foreach (string itemName in new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "ArmorRagsChest",
                                                "ArmorRagsLegs", "ArmorBronzeChest", "ArmorTrollLeatherChest" })
            {
                // If ObjectDB is not yet loaded, or an item or its armour material is missing,
                // that item is skipped.
                var prefab = ObjectDB.instance?.GetItemPrefab(itemName);
                var armorMat = prefab?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_armorMaterial;
                if (armorMat == null)
                {
                    continue;
                }
                foreach (string prop in new[] { "_ChestTex", "_LegsTex", "_ChestBumpMap", "_LegsBumpMap" })
                {
                    if (!armorMat.HasProperty(prop))
                    {
                        continue;
                    }
                    var t = armorMat.GetTexture(prop);
                    if (t != null)
                    {
                        Save(t, Path.Combine(dir, itemName + prop + ".png"), log);
                    }
                }
            }

            // Property names are listed in the shader's own index order, including non-texture
            // properties.
            var props = Enumerable.Range(0, mat.shader.GetPropertyCount()).Select(mat.shader.GetPropertyName);
            File.WriteAllText(Path.Combine(dir, "shader_properties.txt"),
                mat.shader.name + "\n" + string.Join("\n", props));
            Plugin.Log.LogInfo("Armour paint dump: " + log + " -> " + dir);
            return "Written to " + dir + ": " + log;
        }

        // Every UV triangle's edges, drawn white on a transparent n x n texture
        static Texture2D UvLayout(Vector2[] uv, int[] tris, int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, mipChain: false);
            var px = Enumerable.Repeat(new Color32(0, 0, 0, 0), n * n).ToArray();
            void Line(Vector2 a, Vector2 b)
            {
                // The step count is the edge length in pixels rounded up plus one, so samples are
                // under a pixel apart: an edge from (0,0) to (0.5,0) at n=2048 gives 1025 steps.
                int steps = Mathf.CeilToInt((b - a).magnitude * n) + 1;
                for (int s = 0; s <= steps; s++)
                {
                    var p = Vector2.Lerp(a, b, s / (float)steps);
                    // Clamping keeps U or V of exactly 1, or outside 0..1, on the border: u=1.0
                    // maps to 2048 and is clamped to 2047.
                    int x = Mathf.Clamp((int)(p.x * n), 0, n - 1), y = Mathf.Clamp((int)(p.y * n), 0, n - 1);
                    px[y * n + x] = new Color32(255, 255, 255, 255);
                }
            }
            for (int f = 0; f + 2 < tris.Length; f += 3)
            {
                // Edges shared by two triangles are drawn twice, which only rewrites the same
                // white pixels.
                Line(uv[tris[f]], uv[tris[f + 1]]);
                Line(uv[tris[f + 1]], uv[tris[f + 2]]);
                Line(uv[tris[f + 2]], uv[tris[f]]);
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        // any texture as a PNG, whatever its format, by blitting it to a readable render texture
        static void Save(Texture tx, string path, StringBuilder log)
        {
            var rt = RenderTexture.GetTemporary(tx.width, tx.height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            // Blitting to a render texture works even for compressed or non-readable sources,
            // which ReadPixels alone could not read.
            Graphics.Blit(tx, rt);
            // ReadPixels reads from the active render texture, so it is switched for the read and
            // then restored.
            var old = RenderTexture.active;
            RenderTexture.active = rt;
            var t = new Texture2D(tx.width, tx.height, TextureFormat.RGBA32, false);
            t.ReadPixels(new Rect(0, 0, tx.width, tx.height), 0, 0);
            t.Apply();
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, t.EncodeToPNG());
            // The CPU copy is destroyed once it is encoded; the pooled render texture was already
            // released above.
            Object.Destroy(t);
            log.Append(Path.GetFileName(path)).Append(' ');
        }
    }
}
