// Stand-in for HarmonyX's addition to Harmony: PatchAll(Type), which Lib.Harmony lacks.
using System;

namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>Patches the hooks of one class, as its HarmonyPatch attributes say.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
