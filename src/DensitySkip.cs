using System.Reflection;
using HarmonyLib;

namespace SoDLoadFix;

// DensityMod multiplies the population through a postfix of its own. This puts a prefix
// in front of that postfix, so that it only runs while the game is generating a new city
// and is skipped everywhere else.
internal static class DensitySkip
{
    internal static long Skipped, Allowed;

    internal static void Apply(Harmony h)
    {
        try
        {
            // Matched by assembly simple name only; if DensityMod is not loaded by the time this
            // runs, it counts as not installed.
            var dm = System.Linq.Enumerable.FirstOrDefault(System.AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == "DensityMod");
            if (dm == null)
            {
                Plugin.DensityFix.Status = "DensityMod not installed";
                Plugin.L.LogInfo("[LOADFIX] DensityMod not installed, nothing to do");
                return;
            }
            var t = dm.GetType("DensityMod.DensityModHook+Citydata_PopulationMultiplier");
            var post = t?.GetMethod("Postfix", BindingFlags.Public | BindingFlags.Static);
            if (post == null)
            {
                Plugin.L.LogWarning("[LOADFIX] DensityMod's hook not found, left alone");
                return;
            }
            Plugin.DensityFix.Patch(h, post, AccessTools.Method(typeof(DensitySkip), nameof(Prefix)),
                null, null, -1);
            Plugin.DensityFix.Attached = true;
            Plugin.DensityFix.Status = "on";
            Plugin.L.LogInfo("[LOADFIX] DensityMod's search now runs only while a new city's density is being decided");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[LOADFIX] DensityMod: " + e.Message);
        }
    }

    // The guard. The booleans are the game's own readings of where the city is at.
    private static bool Prefix()
    {
        // With the fix switched off, DensityMod's hook always runs.
        if (!Plugin.DensityFix.Active) return true;
        try
        {
            var cc = CityConstructor.Instance;
            // Returning false makes Harmony skip the method patched, which here is DensityMod's
            // postfix.
            bool on = cc != null && cc.generateNew && (int)cc.loadState <= 7;
            if (on) Allowed++; else Skipped++;
            return on;
        }
        catch { Allowed++; return true; }
    }
}
