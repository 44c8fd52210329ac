// Stand-in for the two HarmonyX calls the plugin makes (BepInEx 6 ships HarmonyX); both hand on
// to the real Lib.Harmony package.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the [HarmonyPatch] methods of one patch class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch this Harmony id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
