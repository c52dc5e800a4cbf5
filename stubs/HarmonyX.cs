// Stand-in for the one member that BepInEx's Harmony build (HarmonyX) adds and the plugin calls:
// UnpatchSelf, which removes every patch made under this Harmony instance's id. It hands on to
// the real Harmony package. Not HarmonyX's code.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
