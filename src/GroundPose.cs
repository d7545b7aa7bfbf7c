using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>How an item lies on the ground once its look has been replaced.</summary>
    internal static class GroundPose
    {
        /// <summary>
        /// Swaps the item's solid colliders for one box around the model it shows on the ground (not its
        /// attach point), so it rests on that model rather than on the vanilla one's shape.
        /// </summary>
        public static void FitCollider(GameObject prefab)
        {
            Transform root = prefab.transform;
            Bounds box = default;
            bool any = false;
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // A skinned mesh has no MeshFilter; its mesh sits on the renderer itself.
                Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || !r.enabled || !OnGround(r.transform, root)) continue;
                Bounds b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Each bit of i picks the low or high side on one axis, giving the eight
                    // corners of the mesh's own box. Mapping them into the root's space keeps
                    // rotated or scaled children correctly enclosed.
                    Vector3 corner = root.InverseTransformPoint(r.transform.TransformPoint(b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                    // The first corner seeds the box, because a default Bounds would also enclose
                    // the root's origin.
                    if (!any) { box = new Bounds(corner, Vector3.zero); any = true; }
                    else box.Encapsulate(corner);
                }
            }
            // With no shown mesh, the existing colliders are kept rather than leaving the item
            // with none.
            if (!any) return;
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                if (!c.isTrigger) Object.DestroyImmediate(c);
            BoxCollider fitted = prefab.AddComponent<BoxCollider>();
            fitted.center = box.center;
            // Each side is at least 0.02, so a flat model still gets a box with some thickness.
            fitted.size = Vector3.Max(box.size, Vector3.one * 0.02f);
        }

        /// <summary>
        /// A fish item that also swims: landed or swimming, it is picked up as itself (by its own name),
        /// not as the vanilla fish it was cloned from, and it has a solid collider to lie on.
        /// </summary>
        public static void PrepareFishPrefab(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            Fish fish = prefab.GetComponent<Fish>();
            if (drop == null) return;
            if (fish != null)
            {
                fish.m_name = drop.m_itemData.m_shared.m_name;
                fish.m_pickupItem = prefab;
                fish.m_pickupItemStackSize = 1;
            }
            if (!prefab.GetComponentsInChildren<Collider>(true).Any(c => !c.isTrigger)) FitCollider(prefab);
        }

        // Shown where the item lies: active up to the root and not under the attach point.
        private static bool OnGround(Transform t, Transform root)
        {
            for (; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf || t.name == "attach") return false;
            return true;
        }
    }
}
