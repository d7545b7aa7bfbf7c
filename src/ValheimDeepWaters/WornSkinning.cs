/*
 * Builds skinned copies of a model's meshes that a body renderer's own bones drive, so an item
 * placed on the body bends with it. Skin works out which of the body's bones the caller allows,
 * then Build moves each mesh of the model into the body's local space. Build gives every vertex
 * bone weights, either blended from nearby body vertices or taken from distance to the allowed
 * bones. Soften then welds, averages and smooths those weights over the mesh and blends them
 * toward one rigid bone. Built meshes are cached per key and body mesh, and each call wraps them
 * in a new holder beside the body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Turns static meshes into skinned meshes that share a body's bones, so worn items
    /// follow the body's animation.
    /// </summary>
    internal static class WornSkinning
    {
        /// <summary>
        /// Number of nearest body vertices blended for each vertex, and also the fewest usable body
        /// vertices needed before the body mesh is used at all.
        /// </summary>
        private const int Neighbours = 4;

        /// <summary>
        /// Meshes built by Build, keyed by the caller's key and the body mesh's instance ID;
        /// entries are never removed, and every holder made from one entry renders the same Mesh
        /// objects.
        /// </summary>
        private static readonly Dictionary<string, List<(Mesh, Material[])>> Cache = new Dictionary<string, List<(Mesh, Material[])>>();

        /// <summary>
        /// Returns a sibling of the body carrying <paramref name="model"/>'s geometry, or null when it has none.
        /// The caller owns the result.
        ///
        /// <paramref name="strength"/> says how far the geometry may move with the body: 1 holds the body's own
        /// per-vertex weights and lets the game bend and stretch it the way it does skin, 0 holds every vertex
        /// rigidly to <paramref name="rigidBone"/>.
        /// </summary>
        public static GameObject Skin(SkinnedMeshRenderer body, GameObject model, string key, string[] bones,
            string rigidBone, float strength)
        {
            // Without a mesh or bones there is nothing to bind to, so the caller gets null, as it
            // would for a model with no geometry.
            if (body.sharedMesh == null || body.bones == null || body.bones.Length == 0)
                return null;

            // Only the bones named by the caller may drive the geometry.
            var allowed = new HashSet<int>();
            // Collects indices into body.bones, which are the same indices the finished weights
            // use; null bones and unlisted names are skipped.
            for (int i = 0; i < body.bones.Length; i++)
                if (body.bones[i] != null && bones.Contains(body.bones[i].name))
                    allowed.Add(i);
            if (allowed.Count == 0)
                return null;

            // The bone the geometry is held to as strength falls.
            int rigid = Array.FindIndex(body.bones, (Transform b) => b != null && b.name == rigidBone);
            // Strength and the bone names are not part of this key, so a later call with the same
            // key and body mesh gets the parts from the first build, with the weights those first
            // settings gave.
            string cacheKey = key + "|" + body.sharedMesh.GetInstanceID();
            if (!Cache.TryGetValue(cacheKey, out var parts))
            {
                // Strength is clamped to 0..1. A missing rigid bone gives index -1, which matches
                // no bone index in Soften, so the (1 - strength) share then goes to no bone.
                parts = Build(body, model, allowed, rigid, Mathf.Clamp01(strength), out var source);
                // An empty result is not cached, so the next call tries the build again.
                if (parts.Count == 0)
                    return null;
                Cache[cacheKey] = parts;
                // The log line appears once for each key prefix (the part before the first '|')
                // and weight source.
                if (Logged.Add(key.Split('|')[0] + source))
                    Plugin.Log.LogDebug($"Worn relic: {key.Split('|')[0]} skinned to the body ({parts.Sum(p => p.Item1.vertexCount)} vertices, weights {source}).");
            }

            // The holder sits under the body's parent with the body's local position, rotation and
            // scale, so its parts share the body's space, which is the space the vertices were
            // moved into.
            var holder = new GameObject(model.name + "_skinned");
            holder.layer = body.gameObject.layer;
            holder.transform.SetParent(body.transform.parent, false);
            holder.transform.localPosition = body.transform.localPosition;
            holder.transform.localRotation = body.transform.localRotation;
            holder.transform.localScale = body.transform.localScale;
            foreach (var (mesh, mats) in parts)
            {
                var part = new GameObject("part") { layer = holder.layer };
                part.transform.SetParent(holder.transform, false);
                var r = part.AddComponent<SkinnedMeshRenderer>();
                r.sharedMesh = mesh;
                r.sharedMaterials = mats;
                // Shared with the body: one bone set, one set of transforms to follow, one cull decision.
                r.bones = body.bones;
                r.rootBone = body.rootBone;
                r.localBounds = body.localBounds;
                r.shadowCastingMode = body.shadowCastingMode;
            }
            return holder;
        }

        // One skinned mesh per mesh filter of the model, moved into the body's space.
        // Weights come from the nearest body vertices driven by the allowed bones, or,
        // when the body mesh can't be read, from the distance to those bones.
        private static List<(Mesh, Material[])> Build(SkinnedMeshRenderer body, GameObject model, HashSet<int> allowed, int rigid, float strength, out string source)
        {
            var parts = new List<(Mesh, Material[])>();
            // The body's bind poses serve twice: their inverses give bone positions for the
            // distance fallback, and they become the new meshes' bind poses.
            var binds = body.sharedMesh.bindposes;
            // Converts world positions into the body renderer's local space, where the body's mesh
            // vertices and bind poses are expressed.
            var toBody = body.transform.worldToLocalMatrix;

            // Body vertices whose heaviest bone is an allowed one, with their weights.
            List<Vector3> anchors = null;
            List<BoneWeight> influences = null;
            // Vertices and weights can only be read from a readable mesh; otherwise the distance
            // fallback is used.
            if (body.sharedMesh.isReadable)
            {
                var vs = body.sharedMesh.vertices;
                var bws = body.sharedMesh.boneWeights;
                // A mesh without one weight per vertex is treated like an unreadable one.
                if (bws.Length == vs.Length)
                {
                    anchors = new List<Vector3>();
                    influences = new List<BoneWeight>();
                    for (int i = 0; i < vs.Length; i++)
                    {
                        // Only the first weight's bone is tested, so a kept vertex can still carry
                        // weights for bones outside the allowed set, and those carry into the
                        // result.
                        if (!allowed.Contains(bws[i].boneIndex0))
                            continue;
                        anchors.Add(vs[i]);
                        influences.Add(bws[i]);
                    }
                    // Too few to interpolate from; fall back to bone distances.
                    if (anchors.Count < Neighbours)
                        anchors = null;
                }
            }
            // Only anchors decides the path below; influences stays filled but unused when anchors
            // was reset.
            source = anchors != null ? "from the body mesh" : "by distance to the bones";

            // Where each allowed bone lies in its bind pose, and where its first child lies.
            var segments = new List<(int, Vector3, Vector3)>();
            // Fallback: each allowed bone becomes a segment from its bind position to its first
            // child's, which FromBones measures distance to.
            if (anchors == null)
                foreach (int j in allowed)
                {
                    if (j >= binds.Length)
                        continue;
                    // Inverting a bind pose gives the bone's transform in mesh space, whose fourth
                    // column is the bone's position there.
                    Vector3 head = binds[j].inverse.GetColumn(3);
                    Vector3 tail = head;
                    // The first bone in array order whose parent is bone j supplies the tail; a
                    // bone with no child keeps tail equal to head and acts as a point.
                    for (int k = 0; k < body.bones.Length && k < binds.Length; k++)
                        if (body.bones[k] != null && body.bones[k].parent == body.bones[j])
                        {
                            tail = binds[k].inverse.GetColumn(3);
                            break;
                        }
                    segments.Add((j, head, tail));
                }

            // Inactive children are included; each mesh filter becomes its own part with its
            // renderer's materials.
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = mf.sharedMesh;
                var mr = mf.GetComponent<MeshRenderer>();
                // Filters without a renderer, without a mesh, or with an unreadable mesh are
                // skipped, since their data can't be copied.
                if (mesh == null || mr == null || !mesh.isReadable)
                    continue;

                // Uses the model's current world placement, so the model must already sit where it
                // belongs on the body when Skin is called.
                var fromLocal = toBody * mf.transform.localToWorldMatrix;
                // The inverse transpose keeps normals perpendicular to their surfaces under
                // non-uniform scale; tangents below use the plain matrix and keep their w
                // handedness sign.
                var nrmMatrix = fromLocal.inverse.transpose;

                var v = mesh.vertices;
                var p = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++)
                    p[i] = fromLocal.MultiplyPoint3x4(v[i]);

                var dst = new Mesh { name = mesh.name + "_skinned" };
                // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
                // indices.
                if (v.Length > 65000)
                    dst.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                dst.vertices = p;

                var nrm = mesh.normals;
                if (nrm.Length == v.Length)
                    dst.normals = nrm.Select(n => nrmMatrix.MultiplyVector(n).normalized).ToArray();
                var tan = mesh.tangents;
                if (tan.Length == v.Length)
                    dst.tangents = tan.Select(t =>
                    {
                        var d = fromLocal.MultiplyVector(t).normalized;
                        return new Vector4(d.x, d.y, d.z, t.w);
                    }).ToArray();
                // Both UV channels and the vertex colours carry over.
                var uvs = new List<Vector2>();
                mesh.GetUVs(0, uvs);
                // Each channel is copied only when it has one entry per vertex; otherwise the new
                // mesh goes without it.
                if (uvs.Count == v.Length)
                    dst.SetUVs(0, uvs);
                var uv2 = new List<Vector2>();
                mesh.GetUVs(1, uv2);
                if (uv2.Count == v.Length)
                    dst.SetUVs(1, uv2);
                var cols = mesh.colors;
                if (cols.Length == v.Length)
                    dst.colors = cols;

                // Submeshes keep their order, so the materials array still lines up with them.
                dst.subMeshCount = mesh.subMeshCount;
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                    dst.SetTriangles(mesh.GetTriangles(sm), sm);

                // Every vertex takes raw weights from the same source, chosen once for the whole
                // body above.
                var weights = new BoneWeight[v.Length];
                for (int i = 0; i < v.Length; i++)
                    weights[i] = anchors != null
                        ? FromBody(p[i], anchors, influences)
                        : FromBones(p[i], segments);
                // Smoothing uses mesh.triangles, which holds the triangles of all submeshes
                // together, so weights blend across submesh borders.
                dst.boneWeights = Soften(weights, p, mesh.triangles, body.bones.Length, rigid, strength);

                // The weights index the body's bones, so the body's bind poses apply.
                dst.bindposes = binds;
                // Bounds are computed, but Skin gives each renderer the body's local bounds.
                dst.RecalculateBounds();
                parts.Add((dst, mr.sharedMaterials));
            }
            return parts;
        }

        // Welds coincident vertices, averages their weights, smooths them over mesh
        // neighbours for a number of passes, and finally blends toward the rigid bone by
        // (1 - strength).
        internal static BoneWeight[] Soften(BoneWeight[] raw, Vector3[] pos, int[] tris, int boneCount, int rigid, float strength, int passes = 8)
        {
            // Positions are scaled by 2000 and rounded, so x = 0.1000 and 0.1002 both give cell
            // 200 and count as one vertex; seam duplicates of a point thus get identical weights
            // and don't pull apart when bent.
            const float weld = 2000f; // vertices within half a millimetre share a cell
            var id = new int[raw.Length];
            var welded = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < raw.Length; i++)
            {
                var cell = Vector3Int.RoundToInt(pos[i] * weld);
                // Welded ids run 0..n-1 in order of first appearance.
                if (!welded.TryGetValue(cell, out int w))
                    welded[cell] = w = welded.Count;
                id[i] = w;
            }

            int n = welded.Count;
            var sum = new float[n, boneCount];
            var count = new int[n];
            // Weights of all vertices in one cell are summed per bone; bone indices outside
            // 0..boneCount-1 are ignored.
            for (int i = 0; i < raw.Length; i++)
            {
                int w = id[i];
                count[w]++;
                Add(raw[i].boneIndex0, raw[i].weight0);
                Add(raw[i].boneIndex1, raw[i].weight1);
                Add(raw[i].boneIndex2, raw[i].weight2);
                Add(raw[i].boneIndex3, raw[i].weight3);
                void Add(int b, float v)
                {
                    if (b >= 0 && b < boneCount)
                        sum[w, b] += v;
                }
            }
            // Dividing by the number of vertices in the cell leaves their average; sum holds n
            // times boneCount floats.
            for (int w = 0; w < n; w++)
                for (int b = 0; b < boneCount; b++)
                    sum[w, b] /= Mathf.Max(1, count[w]);

            var nb = new HashSet<int>[n];
            for (int w = 0; w < n; w++)
                nb[w] = new HashSet<int>();
            // Neighbours are vertices sharing a triangle edge, by welded id, so both sides of a
            // seam are linked; a trailing partial triangle is ignored.
            for (int t = 0; t + 2 < tris.Length; t += 3)
                for (int e = 0; e < 3; e++)
                {
                    int a = id[tris[t + e]], c = id[tris[t + (e + 1) % 3]];
                    if (a == c)
                        continue;
                    nb[a].Add(c);
                    nb[c].Add(a);
                }

            // Each pass mixes a vertex's weights half and half with its neighbours' average.
            var est = new float[n, boneCount];
            // est and sum swap after each pass, so after the loop sum holds the last pass's
            // result.
            for (int r = 0; r < passes; r++)
            {
                for (int w = 0; w < n; w++)
                {
                    int deg = nb[w].Count;
                    for (int b = 0; b < boneCount; b++)
                    {
                        // A vertex with no neighbours keeps its weights unchanged.
                        if (deg == 0)
                        {
                            est[w, b] = sum[w, b];
                            continue;
                        }
                        float acc = 0f;
                        foreach (int q in nb[w])
                            acc += sum[q, b];
                        est[w, b] = 0.5f * sum[w, b] + 0.5f * acc / deg;
                    }
                }
                (est, sum) = (sum, est);
            }

            var result = new BoneWeight[raw.Length];
            var bwSum = new Dictionary<int, float>();
            for (int i = 0; i < raw.Length; i++)
            {
                bwSum.Clear();
                int w = id[i];
                for (int b = 0; b < boneCount; b++)
                {
                    // Example: with strength 0.25, rigid bone chest, and smoothed weights spine
                    // 0.8 and chest 0.2, this gives spine 0.2 and chest 0.05 + 0.75 = 0.8. Values
                    // at or below 0.0001 are dropped before Top4 keeps four and renormalizes.
                    float v = sum[w, b] * strength + (b == rigid ? 1f - strength : 0f);
                    if (v > 0.0001f)
                        bwSum[b] = v;
                }
                result[i] = Top4(bwSum);
            }
            return result;
        }

        /// <summary>
        /// A linear scan over all anchors for each vertex, so the cost grows with model vertices
        /// times anchors.
        /// </summary>
        internal static BoneWeight FromBody(Vector3 p, List<Vector3> pts, List<BoneWeight> wts)
        {
            // Inverse-distance weighting over the nearest body vertices.
            var best = new (float dist, int src)[Neighbours];
            // Slots start empty at MaxValue with source -1; with fewer than four candidates the
            // rest stay empty and are skipped below.
            for (int k = 0; k < Neighbours; k++)
                best[k] = (float.MaxValue, -1);
            for (int i = 0; i < pts.Count; i++)
            {
                float d = (pts[i] - p).sqrMagnitude;
                // best stays sorted by ascending squared distance; a closer point shifts the
                // farther ones down one slot and the last drops out.
                if (d >= best[Neighbours - 1].dist)
                    continue;
                int j = Neighbours - 1;
                while (j > 0 && best[j - 1].dist > d)
                {
                    best[j] = best[j - 1];
                    j--;
                }
                best[j] = (d, i);
            }

            var sum = new Dictionary<int, float>();
            foreach (var (dist, src) in best)
            {
                if (src < 0)
                    continue;
                // The 0.005 offset keeps a coincident vertex finite; distances 0.01 and 0.03 weigh
                // about 66.7 and 28.6, so the nearer counts about 2.3 times as much.
                float w = 1f / (Mathf.Sqrt(dist) + 0.005f);
                var bw = wts[src];
                void Add(int b, float v)
                {
                    if (v > 0f)
                        sum[b] = (sum.TryGetValue(b, out var cur) ? cur : 0f) + v * w;
                }
                Add(bw.boneIndex0, bw.weight0);
                Add(bw.boneIndex1, bw.weight1);
                Add(bw.boneIndex2, bw.weight2);
                Add(bw.boneIndex3, bw.weight3);
            }
            return Top4(sum);
        }

        private static BoneWeight FromBones(Vector3 p, List<(int, Vector3, Vector3)> segments)
        {
            var sum = new Dictionary<int, float>();
            foreach (var (bone, head, tail) in segments)
            {
                var seg = tail - head;
                // t is the clamped projection onto the segment, so d is the distance to the
                // nearest point between head and tail; a zero-length segment measures to its head.
                float t = seg.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - head, seg) / seg.sqrMagnitude) : 0f;
                var d = (head + seg * t - p).magnitude;
                // The fourth power lets the nearest bone dominate: at d = 0.03 and 0.08 the
                // weights are 0.05^-4 = 160000 and 0.10^-4 = 10000, about 0.94 and 0.06 after
                // Top4.
                sum[bone] = 1f / Mathf.Pow(d + 0.02f, 4f);
            }
            return Top4(sum);
        }

        internal static BoneWeight Top4(Dictionary<int, float> sum)
        {
            // Keeps the four largest and scales them to sum to 1; unused slots become bone 0 with
            // weight 0.
            var top = sum.OrderByDescending(kv => kv.Value).Take(4).ToArray();
            float total = top.Sum(kv => kv.Value);
            var bw = default(BoneWeight);
            // Empty input or a non-positive total yields the default BoneWeight, with every weight
            // zero.
            if (top.Length == 0 || total <= 0f)
                return bw;
            (bw.boneIndex0, bw.weight0) = K(0);
            (bw.boneIndex1, bw.weight1) = K(1);
            (bw.boneIndex2, bw.weight2) = K(2);
            (bw.boneIndex3, bw.weight3) = K(3);
            return bw;
            (int, float) K(int k) => k < top.Length ? (top[k].Key, top[k].Value / total) : (0, 0f);
        }

        /// <summary>
        /// Holds key prefix plus weight source for each log message already written.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();
    }
}
