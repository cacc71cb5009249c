/*
 * Three Harmony-driven load tweaks share this file, with static counters that later logging can
 * read. LightInteriors runs before PlaceObjects while a new city is generated and, for addresses
 * with no inhabitants, owners or company, removes most queued objects that have no owner or link.
 * InteriorThreads is ticked with the current stage; it raises Game.maxThreads on entering
 * "generateInteriors" and restores the saved value on leaving. JobSample works by call order on
 * the main thread: Begin arms a flag when JobCreationCheck starts, the first MotivePass inside it
 * swaps the citizen directory for a random sample, and End puts the real list back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace SoDLoadFix
{
    internal static class LightInteriors
    {
        /// <summary>
        /// Becomes true only after the PlaceObjects prefix has been attached.
        /// </summary>
        internal static bool On;

        /// <summary>
        /// Running totals over all prefix calls: queued objects removed, unlinked objects kept, and
        /// addresses that reached trimming.
        /// </summary>
        internal static long Trimmed;
        internal static long Kept;
        internal static long Addresses;

        /// <summary>
        /// Fraction of unlinked objects kept; 0 or below still keeps the first one found, because
        /// seen starts at 0.
        /// </summary>
        internal static float Keep = 0.25f;

        internal static void Attach(Harmony h)
        {
            // If PlaceObjects cannot be found, nothing is patched and On stays false.
            MethodInfo m = AccessTools.Method(typeof(NewGameLocation), "PlaceObjects");
            if (m == null)
            {
                Plugin.L.LogWarning("[LOADFIX] lighter interiors off: PlaceObjects missing");
                return;
            }
            h.Patch(m, prefix: new HarmonyMethod(typeof(LightInteriors), nameof(Prefix)));
            On = true;
            Plugin.L.LogInfo($"[LOADFIX] lighter interiors on: empty addresses keep {Keep:0%} of their loose objects");
        }

        private static void Prefix(NewGameLocation __instance)
        {
            try
            {
                // Runs when the recorded stage is "generateInteriors" or when no stage is recorded
                // at all.
                if (Measure.Stage != "generateInteriors" && Measure.Stage != null) return;
                CityConstructor cc = CityConstructor.Instance;
                if (cc == null || !cc.generateNew) return;                                       // only while a new city is generated
                // TryCast yields null for locations that are not addresses, so those pass through
                // untouched.
                NewAddress a = __instance.TryCast<NewAddress>();
                if (a == null || a.isOutsideAddress || a.isLobbyAddress || a.company != null) return; // outside, lobbies, companies keep theirs
                if (a.inhabitants != null && a.inhabitants.Count > 0) return;                    // people live here
                if (a.owners != null && a.owners.Count > 0) return;                              // someone owns it
                Il2CppSystem.Collections.Generic.List<NewGameLocation.ObjectPlace> left = __instance.objectsToPlace;
                if (left == null || left.Count == 0) return;
                // Counted before the loop, even if every queued object turns out to be linked.
                Addresses++;
                // Every Nth loose item is kept, so roughly that fraction survives.
                // Items tied to someone or something are never removed.
                int step = Keep <= 0f ? int.MaxValue : Math.Max(1, (int)Math.Round(1f / Keep));
                int seen = 0;
                // Walking backwards lets RemoveAt run without shifting unvisited items, so
                // selection counts from the list's end.
                for (int i = left.Count - 1; i >= 0; i--)
                {
                    NewGameLocation.ObjectPlace p = left[i];
                    // Linked objects are never removed and do not advance seen, so they do not
                    // shift which unlinked ones survive.
                    bool owned = p.belongsTo != null || p.writer != null || p.receiver != null ||
                        p.passedObject != null || (p.passedVars != null && p.passedVars.Count > 0) ||
                        p.priority > 0 || p.security > 0;
                    if (owned) continue;
                    // With step 4 and ten unlinked objects, seen 0, 4 and 8 are kept and seven are
                    // removed.
                    if (seen++ % step == 0) { Kept++; continue; }
                    left.RemoveAt(i);
                    Trimmed++;
                }
            }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] lighter interiors: {e.Message}"); }
        }
    }

    // Raises the game's thread count while interiors are generated and puts it back afterwards.
    internal static class InteriorThreads
    {
        /// <summary>
        /// Target thread count; 0 or below turns raising off, and an exception resets it to 0.
        /// </summary>
        internal static int Wanted;
        /// <summary>
        /// Game's thread count from before the raise, or -1 when nothing is saved.
        /// </summary>
        private static int saved = -1;
        private static bool active;

        /// <summary>
        /// Acts only when the wanted state differs from active, so repeated ticks in one stage do
        /// nothing.
        /// </summary>
        internal static void Tick(string stage)
        {
            try
            {
                bool on = Wanted > 0 && stage == "generateInteriors";
                if (on == active) return;
                Game g = Game.Instance;
                // active is left unchanged here, so the transition is retried on a later tick.
                if (g == null) return;
                if (on)
                {
                    saved = g.maxThreads;
                    // A game already at or above Wanted is left alone but still marked active.
                    if (Wanted <= saved) { active = true; Plugin.L.LogInfo($"[LOADFIX] interior threads: game uses {saved}, kept"); return; }
                    g.maxThreads = Wanted;
                    Plugin.L.LogInfo($"[LOADFIX] interior threads: {saved} raised to {Wanted} while interiors are created");
                }
                else if (saved >= 0)
                {
                    // Restores only if the value still equals Wanted, so a count changed meanwhile
                    // is kept.
                    if (g.maxThreads == Wanted) g.maxThreads = saved;
                    Plugin.L.LogInfo($"[LOADFIX] interior threads: back to {g.maxThreads}");
                    saved = -1;
                }
                active = on;
            }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] interior threads: {e.Message}"); Wanted = 0; }
        }
    }

    // While a side job creation check runs on the main thread, the citizen directory
    // is swapped for a random sample and put back when the check ends.
    internal static class JobSample
    {
        /// <summary>
        /// Must be assigned before Attach, which reads and writes it.
        /// </summary>
        internal static FixInfo Fix = null;
        /// <summary>
        /// A swap happens only above Size + Size/5 citizens, so 1500 needs more than 1800.
        /// </summary>
        internal static int Size = 1500;
        private static readonly Random rng = new Random();
        private static readonly List<int> picks = new List<int>();

        /// <summary>
        /// inCheck is armed by Begin and used up by the first MotivePass; swapped and real hold the
        /// swap until End.
        /// </summary>
        private static bool inCheck;
        private static bool swapped;
        private static Il2CppSystem.Collections.Generic.List<Citizen> real;
        private static long checks;
        private static long sampled;

        internal static void Attach(Harmony h)
        {
            string what = Fixes.Missing(
                (typeof(SideJobController), "JobCreationCheck", null),
                (typeof(SideJobController), "MotivePass", null),
                (typeof(CityData), "citizenDirectory", null));
            // A non-null result names what the game lacks, and no hooks are attached.
            if (what != null)
            {
                Fix.Status = "off: the game has no " + what;
                Plugin.L.LogWarning($"[LOADFIX] side job sample off: the game has no {what}");
                return;
            }

            Fix.Patch(h, AccessTools.Method(typeof(SideJobController), "JobCreationCheck"),
                AccessTools.Method(typeof(JobSample), nameof(Begin)), null,
                AccessTools.Method(typeof(JobSample), nameof(End)), -1);
            Fix.Patch(h, AccessTools.Method(typeof(SideJobController), "MotivePass"),
                AccessTools.Method(typeof(JobSample), nameof(FirstQuestion)), null, null, 800);
            Fix.Attached = true;
            Fix.Status = $"on, {Size} citizens";
        }

        /// <summary>
        /// All three hooks ignore calls from other threads.
        /// </summary>
        private static bool OffMain => Environment.CurrentManagedThreadId != Plugin.MainThread;

        /// <summary>
        /// True only between a swap and End.
        /// </summary>
        internal static bool SampledNow => swapped;

        private static void Begin()
        {
            if (OffMain || !Fix.Active) return;
            inCheck = true;
            swapped = false;
            real = null;
            checks++;
        }

        private static void FirstQuestion()
        {
            // Clearing inCheck limits each check to one swap, at its first MotivePass.
            if (!inCheck || swapped || OffMain) return;
            inCheck = false;
            try
            {
                CityData cd = CityData.Instance;
                Il2CppSystem.Collections.Generic.List<Citizen> all = cd?.citizenDirectory;
                if (all == null) return;
                int count = all.Count;
                if (count <= Size + Size / 5) return;
                picks.Clear();
                for (int i = 0; i < count; i++) picks.Add(i);
                // Partial Fisher–Yates: each of the first Size slots takes a uniform pick from the
                // indices not yet placed.
                for (int i = 0; i < Size; i++)
                {
                    int j = i + rng.Next(count - i);
                    (picks[i], picks[j]) = (picks[j], picks[i]);
                }
                picks.RemoveRange(Size, count - Size);
                // Sorting keeps sampled citizens in their directory order.
                picks.Sort();
                Il2CppSystem.Collections.Generic.List<Citizen> sample = new Il2CppSystem.Collections.Generic.List<Citizen>(Size);
                foreach (int i in picks) sample.Add(all[i]);
                // The full list is held so End can restore it.
                real = all;
                cd.citizenDirectory = sample;
                swapped = true;
                sampled++;
            }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] side job sample: {e.Message}"); }
        }

        private static void End()
        {
            if (OffMain) return;
            inCheck = false;
            if (!swapped) return;
            try
            {
                // If this throws, the error is logged and the swap state is still cleared.
                CityData.Instance.citizenDirectory = real;
            }
            catch (Exception e) { Plugin.L.LogError("[LOADFIX] could not put the citizen list back: " + e); }
            swapped = false;
            real = null;
        }

        internal static string Summary() => $"side job sample: {checks} checks, {sampled} with a sample";
    }
}
