using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Makes a hole visible in the ice around an ice hole.
    ///
    /// This cuts the HOLE out of the ice meshes, geometrically: a fixed disc of 0.27 m around
    /// each hole's world position, measured in the ice's own frame, so ice moving afterwards
    /// can't grow or shrink it. Flat triangles that touch the disc are subdivided, with shared
    /// midpoints, until they are small enough; a small triangle survives only if its centroid
    /// is outside the disc, and a triangle lying wholly inside is dropped. Walls are never cut.
    /// This touches no renderer material - only the mesh filter's shared mesh is swapped, and
    /// the original mesh is put back once no hole is left on that ice.
    /// </summary>
    internal static class IceCut
    {
        public const float Radius = 0.27f;       // The hole's radius, in metres, around its WORLD position.
        private const float MinEdge = 0.03f;      // A world edge length below which triangles aren't subdivided any further.
        private const int MaxDepth = 16;

        static readonly Dictionary<MeshFilter, Mesh> Originals = new Dictionary<MeshFilter, Mesh>();

        /// <summary>
        /// Cut every ice mesh near <paramref name="at"/> to match the holes. Returns false if
        /// there's no ice surface found here - then top and bottom stay at <paramref name="at"/>.
        /// top/bottom: the ice surfaces above and below that spot.
        /// </summary>
        public static bool Refresh(Vector3 at, out float top, out float bottom)
        {
            top = bottom = at.y;
            bool ok = false;

            foreach (var mf in IceMeshesNear(at))
            {
                try
                {
                    if (!Originals.TryGetValue(mf, out var original))
                        Originals[mf] = original = mf.sharedMesh;
                    if (original == null) continue;
                    if (!original.isReadable)
                    {
                        Plugin.Log.LogDebug($"Ice holes: '{mf.name}' ice isn't readable - the hole keeps its own water.");
                        continue;
                    }

                    var centres = IceHole.All
                        .Where(h => h != null && h.isActiveAndEnabled)
                        .Select(h => h.transform.position)
                        .Where(p => Inside(mf, p, Radius + 0.5f))
                        .ToList();

                    if (centres.Count == 0)
                    {
                        // No hole left on this ice: put the original back.
                        if (mf.sharedMesh != original)
                        {
                            var mine = mf.sharedMesh;
                            mf.sharedMesh = original;
                            UnityEngine.Object.Destroy(mine);
                        }
                        Originals.Remove(mf);
                        continue;
                    }

                    // The surfaces of the first ice found here.
                    if (!ok && Surfaces(original, mf.transform, at, out var iceTop, out var iceBottom))
                    {
                        top = iceTop;
                        bottom = iceBottom;
                        ok = true;
                    }

                    var cut = Cut(original, mf.transform, centres);
                    if (mf.sharedMesh != original && mf.sharedMesh != null)
                        UnityEngine.Object.Destroy(mf.sharedMesh);
                    mf.sharedMesh = cut;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"Ice holes: couldn't cut the ice ({ex.Message}).");
                }
            }

            // Drop entries whose ice is gone.
            foreach (var k in Originals.Keys.Where(k => k == null).ToList()) Originals.Remove(k);

            return ok;
        }

        /// <summary>Every rendered mesh of the ice near here.</summary>
        static IEnumerable<MeshFilter> IceMeshesNear(Vector3 at)
        {
            // Colliders belonging to a hole itself are skipped.
            var seen = new HashSet<MeshFilter>();
            foreach (var c in Physics.OverlapSphere(at, 1.5f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<IceHole>() != null) continue;
                if (!IceFishing.IsIce(c)) continue;

                var host = c.GetComponentInParent<ZNetView>()?.transform ?? c.transform.root;
                foreach (var mf in host.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf == null || mf.GetComponent<MeshRenderer>() == null) continue;
                    if (Inside(mf, at, Radius + 0.5f) && seen.Add(mf)) yield return mf;
                }
            }
        }

        static bool Inside(MeshFilter mf, Vector3 p, float margin)
        {
            var r = mf.GetComponent<Renderer>();
            if (r == null) return false;
            var b = r.bounds;
            b.Expand(new Vector3(margin * 2f, 4f, margin * 2f));   // A centre INSIDE the widened bounds is what tells us to cut.
            return b.Contains(p);
        }
        /// <summary>
        /// Find where the ice is right here: every flat triangle above or below the spot in the
        /// mesh's OWN frame gives a surface height in world space; the highest and lowest of
        /// those are the top and bottom we want.
        /// </summary>
        static bool Surfaces(Mesh mesh, Transform tr, Vector3 at, out float top, out float bottom)
        {
            top = float.MinValue; bottom = float.MaxValue;
            var v = mesh.vertices; var tri = mesh.triangles;

            var p = tr.InverseTransformPoint(at);
            for (int i = 0; i < tri.Length; i += 3)
            {
                var a = v[tri[i]]; var b = v[tri[i + 1]]; var c = v[tri[i + 2]];
                var n = Vector3.Cross(b - a, c - a);
                if (Mathf.Abs(n.normalized.y) < 0.5f) continue;           // A wall, not a surface
                if (!InTriangle(p, a, b, c)) continue;

                // Where the vertical line through (x, z) meets the triangle's plane.
                float y = a.y - (n.x * (p.x - a.x) + n.z * (p.z - a.z)) / n.y;
                float w = tr.TransformPoint(new Vector3(p.x, y, p.z)).y;
                top = Mathf.Max(top, w); bottom = Mathf.Min(bottom, w);
            }
            if (top == float.MinValue) return false;
            if (bottom >= top - 0.02f) bottom = top - 0.3f;               // A single shell - the dive still needs a floor
            return true;
        }

        static bool InTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            float Side(Vector3 p1, Vector3 p2, Vector3 p3) =>
                (p1.x - p3.x) * (p2.z - p3.z) - (p2.x - p3.x) * (p1.z - p3.z);
            float d1 = Side(p, a, b), d2 = Side(p, b, c), d3 = Side(p, c, a);
            bool n = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(n && pos);
        }

        /// <summary>Distance from point p to segment ab in the ice's plane.</summary>
        internal static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-9f, ab.sqrMagnitude));
            return ((a + ab * t) - p).magnitude;
        }

        static Mesh Cut(Mesh src, Transform tr, List<Vector3> holesWorld)
        {
            var v = src.vertices; var n = src.normals; var t = src.tangents;
            var uv = src.uv; var uv2 = src.uv2; var c = src.colors;
            var bld = new Build
            {
                HasN = n.Length == v.Length, HasT = t.Length == v.Length,
                HasUv = uv.Length == v.Length, HasUv2 = uv2.Length == v.Length,
                HasC = c.Length == v.Length,
            };
            for (int i = 0; i < v.Length; i++) bld.Add(src, i, v, n, t, uv, uv2, c);

            // The radius and the edge length are world metres; they're scaled back into the
            // mesh's own space, where the cutting happens.
            var m = tr.lossyScale;
            float r = Radius / Mathf.Max(1e-4f, (Mathf.Abs(m.x) + Mathf.Abs(m.z)) * 0.5f);
            float minEdge = MinEdge / Mathf.Max(1e-4f, (Mathf.Abs(m.x) + Mathf.Abs(m.z)) * 0.5f);
            var holes = holesWorld.Select(h => { var q = tr.InverseTransformPoint(h); return new Vector2(q.x, q.z); }).ToList();

            bool Hole(Vector3 p) { foreach (var h in holes) if ((new Vector2(p.x, p.z) - h).sqrMagnitude < r * r) return true; return false; }

            // One triangle's fate. (a) All three vertexes inside a hole: cut. (b) Touching a
            // hole and still large: subdivide, MIDPOINTS SHARED through a cache so neighbouring
            // triangles keep meeting at the same vertexes. (c) Small enough, or deep enough:
            // cut iff the CENTROID is inside a hole.
            bool Touches(Vector3 a, Vector3 b, Vector3 c) => holes.Any(h =>
                InTriangle(new Vector3(h.x, 0, h.y), a, b, c) ||
                SegDist(h, new Vector2(a.x, a.z), new Vector2(b.x, b.z)) < r ||
                SegDist(h, new Vector2(b.x, b.z), new Vector2(c.x, c.z)) < r ||
                SegDist(h, new Vector2(c.x, c.z), new Vector2(a.x, a.z)) < r);

            void Scrap(int a, int b, int c, int depth, List<int> keep)
            {
                var A = bld.Pos[a]; var B = bld.Pos[b]; var C = bld.Pos[c];
                var nn = Vector3.Cross(B - A, C - A);

                // Degenerate triangles, walls and triangles away from every hole are kept as they are.
                if (nn.sqrMagnitude < 1e-12f || Mathf.Abs(nn.normalized.y) < 0.5f || !Touches(A, B, C)) { keep.Add(a); keep.Add(b); keep.Add(c); return; }
                if (Hole(A) && Hole(B) && Hole(C)) return;   // (a) buried

                bool close = Flat(A - B) < minEdge && Flat(B - C) < minEdge && Flat(C - A) < minEdge;
                if (close || depth >= MaxDepth)               // (c) small enough: by CENTROID
                {
                    if (!Hole((A + B + C) / 3f)) { keep.Add(a); keep.Add(b); keep.Add(c); }
                    return;
                }

                // (b)
                int ab = bld.Middle(a, b), bc = bld.Middle(b, c), ca = bld.Middle(c, a);
                Scrap(a, ab, ca, depth + 1, keep); Scrap(ab, b, bc, depth + 1, keep);
                Scrap(ca, bc, c, depth + 1, keep); Scrap(ab, bc, ca, depth + 1, keep);
            }

            var keepT = new List<int[]>();
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var tri = src.GetTriangles(sm);
                var keep = new List<int>(tri.Length);
                for (int i = 0; i < tri.Length; i += 3)
                    Scrap(tri[i], tri[i + 1], tri[i + 2], 0, keep);
                keepT.Add(keep.ToArray());
            }

            var outMesh = new Mesh { name = src.name + " (ice hole)" };
            if (bld.Pos.Count > 65000) outMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            outMesh.SetVertices(bld.Pos);
            if (bld.HasN) outMesh.SetNormals(bld.Nrm);
            if (bld.HasT) outMesh.SetTangents(bld.Tan);
            if (bld.HasUv) outMesh.SetUVs(0, bld.Uv);
            if (bld.HasUv2) outMesh.SetUVs(1, bld.Uv2);
            if (bld.HasC) outMesh.SetColors(bld.Col);
            outMesh.subMeshCount = keepT.Count;
            for (int sm = 0; sm < keepT.Count; sm++) outMesh.SetTriangles(keepT[sm], sm);
            if (!bld.HasN) outMesh.RecalculateNormals();
            outMesh.RecalculateBounds();
            return outMesh;
        }

        static float Flat(Vector3 d) => Mathf.Sqrt(d.x * d.x + d.z * d.z);

        /// <summary>The mesh we write: every source vertex first, then each shared midpoint once.</summary>
        sealed class Build
        {
            public bool HasN, HasT, HasUv, HasUv2, HasC;
            public readonly List<Vector3> Pos = new List<Vector3>();
            public readonly List<Vector3> Nrm = new List<Vector3>();
            public readonly List<Vector4> Tan = new List<Vector4>();
            public readonly List<Vector2> Uv = new List<Vector2>(), Uv2 = new List<Vector2>();
            public readonly List<Color> Col = new List<Color>();
            public readonly Dictionary<long, int> Mid = new Dictionary<long, int>();

            public int Add(Mesh m, int i, Vector3[] v, Vector3[] n, Vector4[] t, Vector2[] uv, Vector2[] uv2, Color[] c)
            {
                Pos.Add(v[i]);
                if (HasN) Nrm.Add(n[i]);
                if (HasT) Tan.Add(t[i]);
                if (HasUv) Uv.Add(uv[i]);
                if (HasUv2) Uv2.Add(uv2[i]);
                if (HasC) Col.Add(c[i]);
                return Pos.Count - 1;
            }

            public int Middle(int a, int b)
            {
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (Mid.TryGetValue(key, out int index)) return index;
                Pos.Add((Pos[a] + Pos[b]) * 0.5f);
                if (HasN) Nrm.Add((Nrm[a] + Nrm[b]).normalized);
                if (HasT) Tan.Add((Tan[a] + Tan[b]) * 0.5f);
                if (HasUv) Uv.Add((Uv[a] + Uv[b]) * 0.5f);
                if (HasUv2) Uv2.Add((Uv2[a] + Uv2[b]) * 0.5f);
                if (HasC) Col.Add((Col[a] + Col[b]) * 0.5f);
                return Mid[key] = Pos.Count - 1;
            }
        }
    }
}
