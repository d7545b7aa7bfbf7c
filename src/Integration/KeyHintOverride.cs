using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Hides the vanilla keyboard hints while the rod is held, because the custom fishing HUD shows its own keys.
/// The KeyHints object is looked up once under the HUD and toggled directly. The restore happens once: KeyHints
/// is only reactivated if this class hid it.
/// </summary>
internal static class KeyHintOverride
{
    private static GameObject _keyHints;
    private static bool _hidden;

    /// <summary>Poll each frame. Hides the hints while <c>hide</c> is true and restores them once when it turns false.</summary>
    public static void SetActive(bool hide)
    {
        if (!hide)
        {
            if (_hidden && _keyHints != null)
                _keyHints.SetActive(true);
            _hidden = false;
            return;
        }
        if (_keyHints == null)
        {
            var t = Hud.instance != null
                ? Hud.instance.transform.Find("hudroot/KeyHints")
                : null;
            if (t == null) return;
            _keyHints = t.gameObject;
        }
        _keyHints.SetActive(false);
        _hidden = true;
    }

    /// <summary>Restores KeyHints if this class hid it.</summary>
    public static void Reset() => SetActive(false);
}
