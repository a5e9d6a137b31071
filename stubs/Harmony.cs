// Stand-in for the two members that BepInEx's build of Harmony adds: they hand on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, System.Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
