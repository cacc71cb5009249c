/*
 * Times the game's interiors stage by wrapping a fixed set of game methods in a prefix and a
 * finalizer, then logs each method's cost split between the main thread and the worker threads.
 * AttachTimers registers one Part per method and patches it, and TimeModHooks can add other mods'
 * hooks on three furnishing methods in the same way. Tick starts the counters when Measure.Stage
 * becomes generateInteriors, logs every two minutes, and on leaving the stage logs a final report
 * and removes every timer. Pre and Fin share per-thread nesting depths, so only the outermost call
 * of a nested or recursive method is timed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix
{
    // Who takes how long while the game is furnishing the city. The stage
    // runs on the main thread and fans work out on worker threads, so cost
    // is split per thread and per method. Also logs the worst place objects
    // and address decor calls, and the slowest furniture spot searches.
    internal static class Interiors
    {
        /// <summary>
        /// Counters for one timed method. Index is its slot in each thread's depths array.
        /// MainTicks and MainCalls are only written on the main thread. ThreadTicks, ThreadCalls
        /// and MaxTicks are written through Interlocked because worker threads update them at the
        /// same time.
        /// </summary>
        private sealed class Part
        {
            public readonly string Label;
            public long MainTicks, ThreadTicks, MainCalls, ThreadCalls, MaxTicks;
            public readonly int Index;
            public bool Mod;
            public bool Spot;
            public bool Decor;
            /// <summary>
            /// Index follows creation order and starts again at 0 after Detach resets nextIndex.
            /// </summary>
            public Part(string label) { Label = label; Index = nextIndex++; }
        }
        // Worker threads read it while another stores an alias, so it is a concurrent one.
        private static readonly ConcurrentDictionary<MethodBase, Part> parts = new ConcurrentDictionary<MethodBase, Part>();
        /// <summary>
        /// Holds each Part once, in creation order, for Reset and the report lines. The dictionary
        /// can hold several keys for one Part once PartOf adds aliases.
        /// </summary>
        private static readonly List<Part> partList = new List<Part>();
        private static int nextIndex;
        /// <summary>
        /// Per-thread call depth per Part index, created on first use with 64 slots. A Part with
        /// Index 64 or above is never timed, because Pre leaves its state at 0.
        /// </summary>
        [ThreadStatic] private static int[] depths;
        // Time spent finding each address's furniture spot and how many tries
        // that takes on the worker thread running it, with the share of that
        // taken by other mods' hooks inside the search.
        [ThreadStatic] private static long curSpot;
        [ThreadStatic] private static long curSpotCalls;
        [ThreadStatic] private static long curMod;
        /// <summary>
        /// One entry per slow decor call: total decor ms, ms spent in spot searches, number of
        /// searches, ms in other mods' hooks, and the address text.
        /// </summary>
        private static readonly List<(double ms, double spotMs, long calls, double modMs, string name)> slowSpot = new List<(double, double, long, double, string)>();
        /// <summary>
        /// Guards the three slow lists and the alias scan in PartOf.
        /// </summary>
        private static readonly object slowGate = new object();
        private static readonly List<(double ms, string name)> slowPlace = new List<(double, string)>();
        private static readonly List<(double ms, string name)> slowDecor = new List<(double, string)>();
        /// <summary>
        /// Number of timed decor calls in progress across all threads, raised in Pre and lowered in
        /// Fin.
        /// </summary>
        private static int activeDecor;
        private static long activeSum, activeFrames;
        private static long cpuStart;
        /// <summary>
        /// stageStart is 0 whenever the stage is not being watched, and Tick uses that to spot when
        /// the stage starts and ends.
        /// </summary>
        private static long stageStart, lastLine, lastFrame, frames, longFrames;
        private static double worstFrameMs;

        /// <summary>
        /// Every method that got Pre and Fin, game methods and other mods' hooks alike, so Detach
        /// can take them off.
        /// </summary>
        private static readonly List<MethodBase> patched = new List<MethodBase>();
        private static bool attached;

        internal static void AttachTimers(Harmony h)
        {
            // Makes repeat calls do nothing until Detach clears the flag, so no method is patched
            // twice.
            if (attached) return;
            attached = true;
            // The methods that furnish the city.
            Timed(typeof(GenerationController), "FurnishRoom", "furnish room", h);
            Timed(typeof(GenerationController), "GenerateAddressDecor", "address decor", h);
            Timed(typeof(GenerationController), "GenerateGeometry", "address geometry", h);
            Timed(typeof(GenerationController), "GenerateLightZones", "light zones", h);
            Timed(typeof(GenerationController), "GetBestFurnitureClusterLocation", "  furniture spot search", h);
            // Flags are set by label after the GenerationController timers exist. The spot search
            // label has leading spaces, so it is matched with Contains. Those spaces only indent
            // the label, and Line trims them away.
            foreach (var p in partList)
            {
                if (p.Label.Contains("spot search")) p.Spot = true;
                if (p.Label == "address decor") p.Decor = true;
            }
            Timed(typeof(NewGameLocation), "PlaceObjects", "place objects", h);
            Timed(typeof(NewGameLocation), "AddToPlacementPool", "add to placement pool", h);
            Timed(typeof(FurnitureLocation), "CreateInteractables", "furniture objects", h);
            Timed(typeof(NewNode.NodeAccess), "PreComputeEntranceWeights", "entrance weights", h);
            Timed(typeof(NewAddress), "GenerateJobPathingData", "job pathing data", h);
            Timed(typeof(NewDoor), "PlaceKeys", "place keys", h);
            Timed(typeof(CityConstructor), "CreateSelfEmployed", "self employed", h);
            Timed(typeof(CitizenCreator), "CreateUnemployed", "unemployed", h);
            Timed(typeof(Human), "SetJob", "set job", h);
            Timed(typeof(NewRoom.LightZoneData), "CreateMainLight", "main lights", h);
            Timed(typeof(EvidenceCreator), "CreateFact", "create fact", h);
            Timed(typeof(InteractableCreator), "CreateWorldInteractable", "  world objects", h);
            Timed(typeof(InteractableCreator), "CreateFurnitureSpawnedInteractableThreadSafe", "  furniture spawned objects", h);
            Plugin.L.LogInfo($"[LOADFIX] interiors: timing {partList.Count} parts of the interiors stage");
        }
        /// <summary>
        /// Removes Pre and Fin from each patched method and clears the whole registry, so
        /// AttachTimers and TimeModHooks can run again for a later load. A failed unpatch is logged
        /// and skipped, so n counts only the methods where both removals worked.
        /// </summary>
        private static void Detach()
        {
            int n = 0;
            var pre = AccessTools.Method(typeof(Interiors), nameof(Pre));
            var fin = AccessTools.Method(typeof(Interiors), nameof(Fin));
            foreach (var m in patched)
            {
                try { Plugin.H.Unpatch(m, pre); Plugin.H.Unpatch(m, fin); n++; }
                catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] interiors: could not take timer off {m.Name}: {e.Message}"); }
            }
            patched.Clear();
            parts.Clear();
            partList.Clear();
            nextIndex = 0;
            attached = false;
            modsTimed = false;
            Plugin.L.LogInfo($"[LOADFIX] interiors: {n} timers taken off again");
        }
        private static bool InStage => Measure.Stage == "generateInteriors";
        private static bool modsTimed;

        // Time every other mod's hooks on the spot search, decor and
        // furnishing methods, so their cost shows next to the game's own.
        // Only done once the timers are attached; Detach takes these timers
        // off again together with the others.
        internal static void TimeModHooks(Harmony h)
        {
            if (modsTimed || !attached) return;
            modsTimed = true;
            int n = 0;
            // Maps each loaded plugin's assembly to its display name. If the chainloader can't be
            // read, the map stays empty and the assembly name is used in its place.
            var byAsm = new Dictionary<Assembly, string>();
            try
            {
                foreach (var p in BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.Values)
                    if (p.Instance != null) byAsm[p.Instance.GetType().Assembly] = p.Metadata.Name;
            }
            catch { }
            foreach (var name in new[] { "GetBestFurnitureClusterLocation", "GenerateAddressDecor", "FurnishRoom" })
            {
                var m = AccessTools.Method(typeof(GenerationController), name);
                if (m == null) continue;
                Patches info;
                try { info = Harmony.GetPatchInfo(m); }
                catch { continue; }
                if (info == null) continue;
                // Each prefix, postfix and finalizer of another mod is itself patched with Pre and
                // Fin. Its time then shows up as a Part with the Mod flag.
                foreach (var x in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers))
                {
                    var other = x.PatchMethod;
                    if (other == null || other.DeclaringType == null) continue;
                    var asm = other.DeclaringType.Assembly;
                    // Skips this assembly's own methods so Pre and Fin never time themselves.
                    if (asm == typeof(Interiors).Assembly) continue;
                    // A hook that is already timed, for example one applied to both FurnishRoom
                    // and GenerateAddressDecor, gets only one Part. That Part is labelled with the
                    // first method it was found on.
                    if (parts.ContainsKey(other)) continue;
                    string mod = byAsm.TryGetValue(asm, out var id) ? id : (asm.GetName().Name ?? "?");
                    try
                    {
                        var p = new Part($"mod {mod}: {other.DeclaringType.Name}.{other.Name} on {name}") { Mod = true };
                        parts[other] = p;
                        partList.Add(p);
                        patched.Add(other);
                        h.Patch(other,
                            prefix: new HarmonyMethod(typeof(Interiors), nameof(Pre)) { priority = 800 },
                            finalizer: new HarmonyMethod(typeof(Interiors), nameof(Fin)) { priority = 0 });
                        n++;
                    }
                    catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] interiors: could not time {other.DeclaringType.Name}.{other.Name}: {e.Message}"); }
                }
            }
            Plugin.L.LogInfo($"[LOADFIX] interiors: timing {n} hooks of other mods on furnishing");
        }

        /// <summary>
        /// Looks up the Part for the method Harmony passes in, or returns null when the method is
        /// not timed, which makes Pre and Fin do nothing.
        /// </summary>
        private static Part PartOf(MethodBase m)
        {
            if (parts.TryGetValue(m, out var p)) return p;
            // The same method can arrive as another MethodBase object; match
            // it by name, declaring type and parameter count.
            lock (slowGate)
                foreach (var kv in parts)
                    if (kv.Key.Name == m.Name && kv.Key.DeclaringType == m.DeclaringType && kv.Key.GetParameters().Length == m.GetParameters().Length)
                    {
                        // Stores the alias so later calls with this MethodBase take the fast
                        // lookup. The lock makes only one thread scan and add at a time.
                        parts[m] = kv.Value;
                        return kv.Value;
                    }
            return null;
        }

        /// <summary>
        /// __state holds the start timestamp, or 0 to tell Fin that this call was not timed:
        /// outside the stage, unknown, past 64 parts, or nested.
        /// </summary>
        private static void Pre(MethodBase __originalMethod, out long __state)
        {
            __state = 0;
            if (!InStage) return;
            var p = PartOf(__originalMethod);
            if (p == null) return;
            var d = depths ?? (depths = new int[64]);
            if (p.Index >= d.Length) return;
            // Only the outermost call on this thread starts the clock, when depth goes from 0 to
            // 1. A recursive or nested call raises the depth but keeps state 0.
            if (d[p.Index]++ == 0)
            {
                __state = Stopwatch.GetTimestamp();
                if (p.Decor)
                {
                    // A decor call starts fresh per-thread totals. Spot searches and mod hooks
                    // that run inside it on the same thread add to these totals in Fin.
                    curMod = curSpotCalls = curSpot = 0;
                    Interlocked.Increment(ref activeDecor);
                }
            }
        }
        /// <summary>
        /// Runs after the method, including when it throws. It unwinds the depth, then adds the
        /// elapsed time to the thread split, the maximum and the slow lists.
        /// </summary>
        private static void Fin(MethodBase __originalMethod, long __state, object __instance, object[] __args)
        {
            var p = PartOf(__originalMethod);
            if (p == null) return;
            var d = depths;
            // Depth is lowered even for untimed nested calls, so the outermost call later finds
            // its depth back at 1.
            if (d != null && p.Index < d.Length && d[p.Index] > 0) d[p.Index]--;
            if (__state == 0) return;
            long elapsed = Stopwatch.GetTimestamp() - __state;
            // Spot and mod time go into the thread-static totals. Only the decor call around them
            // on the same thread reads those totals.
            if (p.Spot) { curSpot += elapsed; curSpotCalls++; }
            if (p.Mod) curMod += elapsed;
            if (p.Decor)
            {
                Interlocked.Decrement(ref activeDecor);
                // Ticks become milliseconds through Stopwatch.Frequency. With 10,000,000 ticks per
                // second, 3,000,000 ticks is 300 ms.
                double dms = elapsed * 1000.0 / Stopwatch.Frequency;
                double sms = curSpot * 1000.0 / Stopwatch.Frequency;
                // Only decor calls whose spot searches add up to 200 ms or more are kept.
                if (sms >= 200)
                {
                    string text = Describe(__args != null && __args.Length > 0 ? __args[0] : null);
                    lock (slowGate)
                    {
                        slowSpot.Add((dms, sms, curSpotCalls, curMod * 1000.0 / Stopwatch.Frequency, text));
                        // The list is allowed to grow to 40. When a 41st entry arrives, it is
                        // sorted by spot time and cut to the 20 largest, so the slowest searches
                        // stay without the list growing unbounded.
                        if (slowSpot.Count > 40) { slowSpot.Sort((a, b) => b.spotMs.CompareTo(a.spotMs)); slowSpot.RemoveRange(20, slowSpot.Count - 20); }
                    }
                }
            }
            // Main thread counters are added without Interlocked because only the main thread
            // writes them.
            if (Environment.CurrentManagedThreadId == Plugin.MainThread)
            {
                p.MainTicks += elapsed; p.MainCalls++;
            }
            else
            {
                Interlocked.Add(ref p.ThreadTicks, elapsed);
                Interlocked.Increment(ref p.ThreadCalls);
            }
            // Compare-and-swap loop. It stops when the stored maximum is already at least this
            // call's time, and otherwise retries until it replaces a value no other thread changed
            // in between.
            long max, old;
            do
            {
                max = elapsed;
                old = Interlocked.Read(ref p.MaxTicks);
                if (max <= old) break;
            } while (Interlocked.CompareExchange(ref p.MaxTicks, elapsed, old) != old);

            double ms = elapsed * 1000.0 / Stopwatch.Frequency;
            // Only calls of 200 ms or more reach the slow place and decor lists.
            if (ms < 200) return;
            if (p.Label == "place objects" || p.Label == "address decor")
            {
                // Place objects is described by the instance it runs on. Address decor is
                // described by its first argument.
                string text = Describe(p.Label == "place objects" ? __instance : (__args != null && __args.Length > 0 ? __args[0] : null));
                lock (slowGate)
                {
                    var list = p.Label == "place objects" ? slowPlace : slowDecor;
                    list.Add((ms, text));
                    if (list.Count > 40)
                    {
                        list.Sort((a, b) => b.ms.CompareTo(a.ms));
                        list.RemoveRange(20, list.Count - 20);
                    }
                }
            }
        }

        private static string GcCount()
        {
            // Gen 0 and gen 1 collection counts of the IL2CPP runtime's collector, or "?" if they
            // can't be read.
            try { return Il2CppSystem.GC.CollectionCount(0) + "/" + Il2CppSystem.GC.CollectionCount(1); }
            catch { return "?"; }
        }
        private static string Describe(object o)
        {
            try
            {
                // Any other type, null, or an exception while reading the fields gives "?".
                if (o is NewAddress a) return $"{a.name} (rooms {a.rooms?.Count ?? 0}, people {a.inhabitants?.Count ?? 0}, company {(a.company != null ? "yes" : "no")}, objects to place {a.objectsToPlace?.Count ?? 0})";
                if (o is NewGameLocation l) return $"{l.name} (rooms {l.rooms?.Count ?? 0}, objects to place {l.objectsToPlace?.Count ?? 0})";
            }
            catch { }
            return "?";
        }

        // Watches the stage from Measure.Tick: resets the counters when the
        // stage starts and logs a line every two minutes while it runs, so
        // the numbers are not lost if the load is taken down before the end.
        internal static void Tick()
        {
            // Each call that finds the stage running counts as one frame.
            long now = Stopwatch.GetTimestamp();
            if (!InStage)
            {
                // When the stage ends after it was watched, the final report is logged and every
                // timer is taken off, so later code runs without them.
                if (stageStart != 0) { Line("done"); stageStart = 0; Detach(); }
                return;
            }
            // The first tick in the stage only sets the baselines. The first frame time is
            // measured from here.
            if (stageStart == 0)
            {
                stageStart = lastFrame = lastLine = now;
                Reset();
                cpuStart = Cpu();
                return;
            }
            // Sample how many decor calls are in flight each frame, to see
            // how far the work is spread over the threads.
            activeSum += Volatile.Read(ref activeDecor);
            activeFrames++;
            double frameMs = (now - lastFrame) * 1000.0 / Stopwatch.Frequency;
            lastFrame = now;
            frames++;
            if (frameMs > worstFrameMs) worstFrameMs = frameMs;
            if (frameMs > 1000) longFrames++;
            // Logs a running line every 120 seconds of stage time.
            if ((now - lastLine) / (double)Stopwatch.Frequency >= 120)
            {
                lastLine = now;
                Line("so far");
            }
        }
        // Clears the counters for a new run of the stage.
        private static void Reset()
        {
            // Clears every Part's counters, the slow lists and the frame counters. It also clears
            // the LightInteriors totals, so the lighter line covers only this run.
            foreach (var p in partList)
                p.MainTicks = p.ThreadTicks = p.MainCalls = p.ThreadCalls = p.MaxTicks = 0;
            lock (slowGate) { slowPlace.Clear(); slowDecor.Clear(); slowSpot.Clear(); }
            activeSum = activeFrames = 0; frames = longFrames = 0; worstFrameMs = 0;
            LightInteriors.Addresses = LightInteriors.Kept = LightInteriors.Trimmed = 0;
        }

        private static double Seconds(long ticks) => ticks / (double)Stopwatch.Frequency;
        /// <summary>
        /// TotalProcessorTime ticks are 100 ns each, which is why Line divides by 1e7 to get
        /// seconds. It returns 0 if the time can't be read.
        /// </summary>
        private static long Cpu()
        {
            try { return System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime.Ticks; }
            catch { return 0; }
        }

        private static void Line(string when)
        {
            try
            {
                double total = Seconds(Stopwatch.GetTimestamp() - stageStart);
                // Time on the main thread and summed over the worker
                // threads, one line each.
                var main = partList.Where(p => p.MainCalls > 0).OrderByDescending(p => p.MainTicks)
                    .Select(p => $"{p.Label.Trim()} {Seconds(p.MainTicks):0.0} s/{p.MainCalls}");
                var threads = partList.Where(p => p.ThreadCalls > 0).OrderByDescending(p => p.ThreadTicks)
                    .Select(p => $"{p.Label.Trim()} {Seconds(p.ThreadTicks):0.0} s/{p.ThreadCalls}");
                Plugin.L.LogInfo($"[LOADFIX] interiors {when}: {total:0} s, {frames} frames (worst {worstFrameMs/1000:0.0} s, {longFrames} over 1 s)");
                Plugin.L.LogInfo($"[LOADFIX] interiors main thread: {string.Join(", ", main)}");
                Plugin.L.LogInfo($"[LOADFIX] interiors worker threads (summed over threads): {string.Join(", ", threads)}");
                // What the worker threads got to work with: the threads the
                // game allows, how many decor calls ran at once, and the
                // process cpu time next to the stage's own time.
                double cpu = (Cpu() - cpuStart) / 1e7, decorS = partList.Where(p => p.Decor || p.Label == "address geometry").Sum(p => Seconds(p.ThreadTicks));
                Plugin.L.LogInfo($"[LOADFIX] interiors use: game threads allowed {Game.Instance?.maxThreads}, decor calls running at once {(activeFrames > 0 ? (double)activeSum / activeFrames : 0):0.0} on average, decor and geometry time summed {decorS:0} s, process cpu {cpu:0} s = {(total > 0 ? cpu / total : 0):0.0} cores; il2cpp gc {GcCount()}");
                if (LightInteriors.On)
                    Plugin.L.LogInfo($"[LOADFIX] interiors lighter: {LightInteriors.Addresses} empty addresses, {LightInteriors.Trimmed} loose objects left out, {LightInteriors.Kept} kept");
                // The slow lists are printed only in the final report, each sorted again because
                // the list is only trimmed once it passes 40.
                if (when == "done")
                {
                    lock (slowGate)
                    {
                        foreach (var x in slowPlace.OrderByDescending(x => x.ms).Take(8))
                            Plugin.L.LogInfo($"[LOADFIX] interiors slow place objects {x.ms:0} ms: {x.name}");
                        foreach (var x in slowDecor.OrderByDescending(x => x.ms).Take(8))
                            Plugin.L.LogInfo($"[LOADFIX] interiors slow address decor {x.ms:0} ms: {x.name}");
                        foreach (var x in slowSpot.OrderByDescending(x => x.spotMs).Take(10))
                            Plugin.L.LogInfo($"[LOADFIX] interiors spot search {x.spotMs:0} ms in {x.calls} calls (mod hooks {x.modMs:0} ms) of {x.ms:0} ms decor: {x.name}");
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] interiors line failed: " + e.Message); }
        }

        /// <summary>
        /// A missing method is logged and skipped. The Part is registered before patching, so if
        /// Patch fails the Part stays with no calls, and the report lines leave it out.
        /// </summary>
        private static void Timed(Type t, string name, string label, Harmony h)
        {
            var m = AccessTools.Method(t, name);
            if (m == null) { Plugin.L.LogWarning($"[LOADFIX] interiors: {t.Name}.{name} not found, not timed"); return; }
            try
            {
                var p = new Part(label);
                parts[m] = p;
                partList.Add(p);
                patched.Add(m);
                h.Patch(m,
                    // The prefix runs first and the finalizer last, so the
                    // timing wraps other mods' hooks on the same method.
                    prefix: new HarmonyMethod(typeof(Interiors), nameof(Pre)) { priority = 800 },
                    finalizer: new HarmonyMethod(typeof(Interiors), nameof(Fin)) { priority = 0 });
            }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] interiors: could not time {t.Name}.{name}: {e.Message}"); }
        }
    }
}
