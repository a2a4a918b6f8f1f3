// Stand-in for the mod loader's own Harmony build, whose Harmony has UnpatchSelf: Lib.Harmony does the work.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
