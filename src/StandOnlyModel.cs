using UnityEngine;

namespace ValheimDeepWaters
{
    /// <summary>
    /// A copy of an item's model under its attach point that only shows when the item is shown off on an
    /// item stand; in the hand the item's own (animated) model is what shows.
    /// </summary>
    internal sealed class StandOnlyModel : MonoBehaviour
    {
        public bool ShowOffItem;

        private void Start()
        {
            // This is decided once, at Start: shown only on an item stand and only when
            // ShowOffItem is set.
            bool shown = ShowOffItem && GetComponentInParent<ItemStand>() != null;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = shown;
        }
    }
}
