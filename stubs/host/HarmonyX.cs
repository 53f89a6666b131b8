// Stand-in for the one call src/ makes of HarmonyX, the Harmony fork that the loader ships:
// UnpatchSelf hands on to the served Lib.Harmony.
namespace HarmonyLib;

public static class HarmonyX
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
