// Stand-in for the one call of the loader's own Harmony build that the Lib.Harmony package lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this instance's Harmony id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
