using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Builds a visual stand-in for a rod from its asset bundle. Colliders, physics bodies and
/// animators are removed, so the copy only shows.
///
/// The rod's sections run from the first section to the tip; that line is aimed at
/// <paramref name="dir"/>, leaning along the bend marker, and the mesh is moved so its nearest
/// point along the aim sits at the given butt position (in the parent's space).
/// </summary>
static class RodDisplay
{
    public static GameObject Build(ItemDrop.ItemData item, Transform parent, Vector3 butt, Vector3 dir,
        Vector3 down, out RodRig rig)
    {
        rig = null;
        RodDefinition d = ContentRegistry.GetRod(item);
        if (d == null) return null;
        GameObject asset = CustomModels.GetBundlePrefab("rod_" + d.Id) ?? CustomModels.GetBundlePrefab("rod");
        if (asset == null) return null;

        var go = Object.Instantiate(asset, parent, false);
        go.name = "vdw_shown_rod";
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
        foreach (Rigidbody r in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);
        foreach (Animator a in go.GetComponentsInChildren<Animator>(true)) Object.DestroyImmediate(a);
        // Skinned meshes keep updating even when off-screen, so the display never culls itself.
        foreach (SkinnedMeshRenderer s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            s.updateWhenOffscreen = true;
        // Put the display in the parent's layer.
        foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = parent.gameObject.layer;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = asset.transform.localScale;

        // The landmarks in the bundle: numbered sections, the Tip and the BendDir marker. If they're
        // missing, fall back to the last section, then to fixed directions.
        Transform[] all = go.GetComponentsInChildren<Transform>(true);
        var sections = all.Where(t => t.name.StartsWith("Rod.") && int.TryParse(t.name.Substring(4), out _))
            .OrderBy(t => int.Parse(t.name.Substring(4))).ToList();
        Transform TipMark = all.FirstOrDefault(t => t.name == "Rod.Tip") ?? sections.LastOrDefault();
        Transform dirMark = all.FirstOrDefault(t => t.name == "Rod.BendDir");
        Vector3 spine = sections.Count > 0 && TipMark != null
            ? Local(TipMark, parent) - Local(sections[0], parent) : Vector3.up;
        if (spine.sqrMagnitude < 1e-6f) spine = Vector3.up;
        Vector3 lean = dirMark != null && sections.Count > 0
            ? Vector3.ProjectOnPlane(Local(dirMark, parent) - Local(sections[0], parent), spine) : Vector3.zero;
        if (lean.sqrMagnitude < 1e-6f) lean = Vector3.ProjectOnPlane(Vector3.down, spine);
        if (lean.sqrMagnitude < 1e-6f) lean = Vector3.ProjectOnPlane(Vector3.forward, spine);
        Quaternion from = Quaternion.LookRotation(dir, -down);
        Quaternion to = Quaternion.LookRotation(spine.normalized, -lean.normalized);
        go.transform.localRotation = from * Quaternion.Inverse(to);

        // Pull it back along the aim so the mesh's nearest point along the aim is at the butt.
        float nearest = float.MaxValue;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            Mesh m = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (m == null) continue;
            Bounds b = m.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                nearest = Mathf.Min(nearest, Vector3.Dot(parent.InverseTransformPoint(r.transform.TransformPoint(corner)), dir));
            }
        }
        if (nearest == float.MaxValue)
            nearest = Vector3.Dot(sections.Count > 0 ? Local(sections[0], parent) : Vector3.zero, dir);
        go.transform.localPosition = butt - dir * nearest;

        rig = go.AddComponent<RodRig>();
        return go;
    }
    static Vector3 Local(Transform t, Transform parent) => parent.InverseTransformPoint(t.position);
}
