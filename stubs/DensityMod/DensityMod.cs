// Stand-in for DensityMod, another mod: a BepInEx plug-in whose postfix on the game's population
// multiplier searches every city tile to scale it.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace DensityMod
{
    [BepInPlugin("DensityMod", "DensityMod", "1.0.0")]
    public class DensityModPlugin : BasePlugin
    {
        public override void Load() => new Harmony("DensityMod").PatchAll(typeof(DensityModHook.Citydata_PopulationMultiplier));
    }

    public static class DensityModHook
    {
        [HarmonyPatch(typeof(CityData), nameof(CityData.PopulationMultiplier))]
        public static class Citydata_PopulationMultiplier
        {
            /// <summary>More people where more of the city's tiles are denser than its average.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(ref float __result)
            {
                var tiles = CityData.Instance?.cityTiles;
                if (tiles == null || tiles.Count == 0) return;
                float sum = 0;
                for (int i = 0; i < tiles.Count; i++) sum += tiles[i].baseDensity;
                int dense = 0;
                for (int i = 0; i < tiles.Count; i++) if (tiles[i].baseDensity > sum / tiles.Count) dense++;
                __result *= 1f + 0.5f * dense / tiles.Count;
            }
        }
    }
}
