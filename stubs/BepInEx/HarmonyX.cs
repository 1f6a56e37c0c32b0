// Stand-in for the one HarmonyX member the plug-in calls (the loader ships HarmonyX; the project
// builds on Lib.Harmony, which names it otherwise): UnpatchSelf removes this instance's patches.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
