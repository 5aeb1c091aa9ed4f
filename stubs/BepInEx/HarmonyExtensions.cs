// Stand-in for the member of the Harmony build that ships with BepInEx (HarmonyX) which the mod calls
// and Lib.Harmony lacks: UnpatchSelf, which removes the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
