using System;
using System.Collections.Generic;

namespace SoDLoadFix
{
    /// <summary>
    /// Fixes hold off until this city has the number of citizens they are for.
    /// A small city shows none of the stalls they answer.
    /// </summary>
    internal static class PlayGate
    {
        /// <summary>Used once the city has at least this many citizens.</summary>
        internal static int FromCitizens = 1000;

        /// <summary>Citizens in this city the last time it was looked.</summary>
        internal static int Citizens = -1;
        /// <summary>
        /// Fixes held back, each with the action that attaches it; the action is expected to set
        /// Attached.
        /// </summary>
        private static readonly List<(FixInfo info, Action attach)> wanted = new List<(FixInfo, Action)>();
        internal static void Want(FixInfo f, Action attach)
        {
            wanted.Add((f, attach));
            f.Status = $"waits for a city with {FromCitizens} citizens or more";
        }
        internal static void Arrive()
        {
            // With nothing waiting, Citizens stays -1 and nothing is logged.
            if (wanted.Count == 0) return;
            var n = 0;
            // A missing or unreadable directory counts as 0 citizens, so the fixes stay off.
            try { n = CityData.Instance?.citizenDirectory?.Count ?? 0; }
            catch { }
            Citizens = n;
            var big = n >= FromCitizens;
            var done = new List<string>();
            foreach (var (f, attach) in wanted)
            {
                // Fixes left to SOD Performance are never attached here.
                if (f.Overlap) continue;
                if (big)
                {
                    if (!f.Attached)
                    {
                        try { attach(); }
                        catch (Exception e)
                        {
                            // Reset in case attach set it before throwing.
                            f.Attached = false;
                            f.Status = "off: could not attach: " + e.Message;
                            Plugin.L.LogWarning($"[LOADFIX] {f.Name} not attached: {e.GetType().Name} {e.Message}");
                        }
                        if (f.Attached) done.Add(f.Name + " on");
                    }
                }
                else
                {
                    // A fix attached for an earlier big city comes off again when this one is
                    // small.
                    if (f.Attached) { f.Unhook(Plugin.H); done.Add(f.Name + " off"); }
                    f.Status = $"not used here: {n} citizens, used from {FromCitizens}";
                }
            }
            Plugin.L.LogInfo($"[LOADFIX] play fixes: this city has {n} citizens, they are used from {FromCitizens}" +
                (done.Count > 0 ? ": " + string.Join(", ", done) : ", nothing changed"));
        }
    }
}
