/*
 * Detects whether SOD Performance is present and, if so, hands it the fixes both mods make.
 * CheckFiles looks on disk: the plugin folder, the DLL anywhere under plugins, or the Workshop
 * folder. CheckLoaded looks at loaded plugins and assemblies. Both record only the first match in
 * Found and How, and both return at once when Found is already set, so the first reason wins.
 * Apply then detaches each registered fix that names a shared counterpart, and leaves its config
 * settings alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SoDLoadFix
{
    /// <summary>
    /// Makes this mod step back where SOD Performance does the same fix,
    /// so both can stay in one mod list.
    /// </summary>
    internal static class Compat
    {
        private const string WorkshopId = "3845007837";
        internal static bool Found;
        internal static string How = "";
        /// <summary>
        /// Spaces and underscores are dropped before a case-insensitive search, so
        /// "SOD_Performance" and "sod performance" both match; a null name never matches.
        /// </summary>
        private static bool Named(string s) =>
            s != null && s.Replace(" ", "").Replace("_", "")
                .IndexOf("SODPerformance", StringComparison.OrdinalIgnoreCase) >= 0;
        internal static void CheckFiles()
        {
            if (Found) return;
            try
            {
                // The install folder.
                if (System.IO.Directory.Exists(System.IO.Path.Combine(BepInEx.Paths.PluginPath, "SODPerformance")))
                {
                    Mark("its folder in plugins"); return;
                }
                // Searches every subfolder of plugins, so a renamed install folder still matches
                // when the DLL keeps its name; FirstOrDefault stops at the first hit.
                if (System.IO.Directory.EnumerateFiles(BepInEx.Paths.PluginPath, "SODPerformance.dll",
                        System.IO.SearchOption.AllDirectories).FirstOrDefault() is string)
                {
                    Mark("its DLL in plugins"); return;
                }
                // The same folder any mod keeps its files in when it is on the
                // Steam Workshop rather than downloaded by hand.
                var game = System.IO.Directory.GetParent(BepInEx.Paths.GameRootPath)?.Parent;
                if (game != null && System.IO.Directory.Exists(
                        System.IO.Path.Combine(game.FullName, "workshop", "content", "986130", WorkshopId)))
                {
                    Mark("its Steam Workshop folder"); return;
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] could not look for SOD Performance: " + e.Message); }
        }
        internal static void CheckLoaded()
        {
            if (Found) return;
            try
            {
                foreach (var info in IL2CPPChainloader.Instance.Plugins.Values)
                {
                    // A plugin matches on its GUID, on its display name or on the GUID prefix; the
                    // first match ends the search.
                    if (Named(info.Metadata.GUID) || Named(info.Metadata.Name) ||
                        info.Metadata.GUID.StartsWith("com.example.sod.performance", StringComparison.OrdinalIgnoreCase))
                    {
                        Mark("plugin " + info.Metadata.GUID); return;
                    }
                }
                // Falls back to every assembly loaded in the domain, so a match whose plugin
                // metadata lacks the name is still found.
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (Named(a.GetName().Name)) { Mark("assembly " + a.GetName().Name); return; }
                }
            }
            catch { }
        }
        private static void Mark(string how) { Found = true; How = how; }

        /// <summary>
        /// Takes the fixes also made there off, without taking the settings away.
        /// </summary>
        internal static void Apply(Harmony h)
        {
            if (!Found) return;
            var gone = new List<string>();
            foreach (var f in Fixes.All)
            {
                // Fixes with no shared counterpart stay. Those already marked Overlap were handled
                // in Load or in an earlier Apply, so each fix is detached at most once even though
                // Apply runs on every load.
                if (f.SharedWith != null && !f.Overlap)
                {
                    f.Detach(h, "left to SOD Performance (" + f.SharedWith + ")");
                    gone.Add(f.Name);
                }
            }
            if (gone.Count > 0)
                Plugin.L.LogInfo($"[LOADFIX] SOD Performance found ({How}): left to it " + string.Join(", ", gone));
        }
    }
}
