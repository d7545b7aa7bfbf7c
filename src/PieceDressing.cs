using System.Linq;
using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// Dresses a piece's own model (vdw_model) in the game's wood: the parts named or textured as wood take
    /// the wood of the vanilla piece it was built on, darkened for dark wood (every wooden part when
    /// <c>dark</c>), and are named vdw_wood / vdw_darkwood so later steps (a plaque's gilding) leave them be.
    /// </summary>
    internal static class PieceDressing
    {
        public static void Dress(GameObject piece, bool dark = false)
        {
            Transform model = piece.transform.Find("vdw_model");
            if (model == null) return;
            // The wood is taken from the vanilla parts outside vdw_model: the first material whose
            // name contains "wood".
            Material wood = piece.GetComponentsInChildren<Renderer>(true)
                .Where(r => !r.transform.IsChildOf(model))
                .SelectMany(r => r.sharedMaterials)
                .FirstOrDefault(m => m != null && m.name.ToLowerInvariant().Contains("wood"));
            // With no vanilla wood to copy, the model is left as it is.
            if (wood == null) return;
            Material darkWood = null;
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            {
                // The renderer's name and all its material names are matched together, in lower
                // case.
                string name = (r.name + " " + string.Join(" ", r.sharedMaterials.Where(m => m != null).Select(m => m.name))).ToLowerInvariant();
                if (!name.Contains("wood")) continue;
                bool isDark = dark || name.Contains("darkwood");
                // One dark material is made the first time it is needed and shared by every dark
                // part of this piece.
                if (isDark && darkWood == null)
                {
                    darkWood = new Material(wood) { name = "vdw_darkwood" };
                    // The tint applies only when the shader has _Color; otherwise the copy looks
                    // like plain wood.
                    if (darkWood.HasProperty("_Color")) darkWood.SetColor("_Color", new Color(0.36f, 0.26f, 0.2f));
                }
                // Every slot is replaced, so the number of materials still matches the submeshes.
                r.sharedMaterials = Enumerable.Repeat(isDark ? darkWood : wood, r.sharedMaterials.Length).ToArray();
                // "vdw_darkwood" still contains "darkwood", so dressing the piece again keeps a
                // dark part dark.
                r.name = isDark ? "vdw_darkwood" : "vdw_wood";
            }
        }
    }
}
