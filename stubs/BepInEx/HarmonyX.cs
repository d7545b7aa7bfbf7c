// Stand-in for what BepInEx's own Harmony build (HarmonyX) adds to Lib.Harmony: UnpatchSelf.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
