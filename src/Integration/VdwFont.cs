using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Valheim's own UI font, Jotunn's GUIManager.AveriaSerifBold, which the fishing HUD text uses so it matches
/// the rest of the game. Get() returns null when the font is not available. A failure is logged once, and
/// callers then fall back to the default GUI font.
/// </summary>
internal static class VdwFont
{
    private static Font _font;
    private static bool _logged;

    public static Font Get()
    {
        if (_font != null) return _font;
        try
        {
            _font = Jotunn.Managers.GUIManager.Instance != null
                ? Jotunn.Managers.GUIManager.Instance.AveriaSerifBold
                : null;
        }
        catch (System.Exception ex)
        {
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogWarning($"Fishing HUD: could not get Valheim's font from GUIManager ({ex.Message}); using the default GUI font instead.");
            }
        }
        return _font;
    }
}
