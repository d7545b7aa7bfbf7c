using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Reads a Wavefront .obj into a mesh: positions, texture coordinates and normals, faces of any size
    /// (fanned into triangles) with v, v/vt, v//vn or v/vt/vn indices, negative ones counting back. OBJ is
    /// right-handed and Unity left-handed, so x is negated and the winding reversed.
    /// </summary>
    internal static class ObjLoader
    {
        /// <summary>The mesh, or null with a warning when the file can't be read.</summary>
        public static Mesh Load(string path)
        {
            // Other exceptions are not caught here and reach the caller.
            try { return Read(path); }
            catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or IndexOutOfRangeException)
            {
                Plugin.Log.LogWarning($"Custom models: failed loading '{path}' ({ex.Message}).");
                return null;
            }
        }

        private static Mesh Read(string path)
        {
            var v = new List<Vector3>();
            var vt = new List<Vector2>();
            var vn = new List<Vector3>();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            var seen = new Dictionary<(int, int, int), int>();
            foreach (string line in File.ReadLines(path))
            {
                // A null separator splits on any whitespace, and dropping empty entries makes runs
                // of spaces or tabs act as one.
                string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and a keyword with no values are skipped, as is any keyword not
                // handled below.
                if (p.Length < 2) continue;
                switch (p[0])
                {
                    case "v": v.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3]))); break;
                    // The v coordinate may be left out and then is 0; a third w value is ignored.
                    case "vt": vt.Add(new Vector2(F(p[1]), p.Length > 2 ? F(p[2]) : 0f)); break;
                    case "vn": vn.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3]))); break;
                    case "f":
                        var face = new List<int>();
                        for (int i = 1; i < p.Length; i++)
                        {
                            string[] ix = p[i].Split('/');
                            // Indices are resolved against what has been read so far, so -1 means
                            // the last vertex before this face.
                            var key = (Index(ix, 0, v.Count), Index(ix, 1, vt.Count), Index(ix, 2, vn.Count));
                            // Each distinct position/uv/normal triple becomes one mesh vertex.
                            // Corners sharing a position but not a uv or normal are split.
                            if (!seen.TryGetValue(key, out int at))
                            {
                                seen[key] = at = verts.Count;
                                verts.Add(v[key.Item1]);
                                uvs.Add(key.Item2 >= 0 ? vt[key.Item2] : Vector2.zero);
                                normals.Add(key.Item3 >= 0 ? vn[key.Item3] : Vector3.zero);
                            }
                            face.Add(at);
                        }
                        // Fan around the first corner in reversed order to match the negated x. A
                        // quad 0,1,2,3 gives (0,2,1) and (0,3,2).
                        for (int i = 1; i + 1 < face.Count; i++) tris.AddRange(new[] { face[0], face[i + 1], face[i] });
                        break;
                }
            }
            if (tris.Count == 0) throw new FormatException("it has no faces");
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // Past 65535 vertices, 16-bit indices can't reach them all.
            if (verts.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris.ToArray();
            // Once any vn line exists, the gathered normals are used, and corners without a normal
            // index get zero.
            if (vn.Count > 0) mesh.normals = normals.ToArray();
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // 1-based, or negative from the end of what was read so far; -1 when the slot is left out.
        private static int Index(string[] ix, int slot, int count)
        {
            // "v//vn" leaves the middle slot empty, which counts as left out.
            if (ix.Length <= slot || ix[slot] == "") return -1;
            int i = int.Parse(ix[slot], CultureInfo.InvariantCulture);
            // For example, 1 becomes 0, and -1 with 10 read becomes 9.
            return i < 0 ? count + i : i - 1;
        }
    }
}
