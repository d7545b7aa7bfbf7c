using UnityEngine;
using UnityEngine.UI;

namespace ValheimDeepWaters
{
    /// <summary>One titled, icon-and-text section of a fishing panel —
    /// status line, body text, and an optional action button.</summary>
    internal sealed class PanelSection
    {
        public string Title = "", Body = "", Status = "", Button = "";
        public Color StatusColor = Color.white;
        public Sprite Icon;
        public bool CanPress;
        public System.Action Press;
    }
}
