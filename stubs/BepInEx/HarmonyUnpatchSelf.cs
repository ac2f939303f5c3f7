// Stand-in for the HarmonyX member the plug-in calls that Lib.Harmony lacks: Harmony.UnpatchSelf.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
