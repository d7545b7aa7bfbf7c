using HarmonyLib;
using UnityEngine;

namespace ValheimDeepWaters;

/// <summary>
/// Suppresses mouse-wheel input while the rod is equipped, so the wheel does not zoom the camera while
/// fishing. Both the public and the internal scroll-wheel reads of ZInput are zeroed.
/// </summary>
[HarmonyPatch]
internal static class ScrollSuppression
{
    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    [HarmonyPostfix]
    private static void ZInputScrollPostfix(ref float __result)
    {
        if (FishingController.RodEquippedNow)
            __result = 0f;
    }

    [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
    [HarmonyPostfix]
    private static void ZInputInternalScrollPostfix(ref float __result)
    {
        if (FishingController.RodEquippedNow)
            __result = 0f;
    }
}
