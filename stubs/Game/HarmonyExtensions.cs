// Stands in for the one member of the mod loader's own Harmony build that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
