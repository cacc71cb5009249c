/*
 * Times chosen game methods, other mods' per-frame methods and other mods' Harmony patches, then
 * sorts each frame's measured time into report buckets. Attach and TimeMods install a prefix and
 * finalizer pair per method; these add each call's ticks to a Timer on the main thread, and also
 * to the current load stage while Stage is set. StageWatch follows CityConstructor's load state to
 * name stages and detect new loads, and LoadDone marks the arrival. Frame, called once per frame,
 * passes the frame to Record and then zeroes every timer's per-frame counters, so Record must read
 * them before that reset. Build turns the shared static state into the text that Write,
 * WriteLatest and WriteLastAtExit save.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix
{
    // Measuring mode: off unless switched on. Splits every frame time into parts, so a test
    // can show where the game's time goes instead of one frame time.
    internal static class Measure
    {
        /// <summary>
        /// When false, Frame only updates AvgFrame and returns; a failure inside Record also sets
        /// it back to false.
        /// </summary>
        internal static bool Enabled;
        /// <summary>
        /// Set by LoadDone and by each play frame recorded after the arrival has settled; only
        /// Write clears it.
        /// </summary>
        internal static bool Dirty;
        internal static double LastLoadMs;
        /// <summary>
        /// Timestamp at which the current load state began; a stage's time is measured from here to
        /// the next state change.
        /// </summary>
        private static long stateStarted;
        /// <summary>
        /// Stays 0 until StageWatch sees a load begin, and LoadDone then reports a load time of 0.
        /// </summary>
        private static long loadStarted;
        /// <summary>
        /// Set once the arrival counts as settled; this class only ever sets it to true.
        /// </summary>
        internal static bool JustSettled;
        /// <summary>
        /// Name of the current load state, or null once a load is done; the finalizer adds
        /// per-stage time only while it is set.
        /// </summary>
        internal static string Stage;
        /// <summary>
        /// Reset to the arrival time in LoadDone, so the quiet period is counted from arrival even
        /// before any long frame occurs.
        /// </summary>
        private static long lastLongFrameAt;
        private static bool settled;
        private static double settledAfter;
        private const double QuietSeconds = 30;
        private const double LongFrameMs = 1000;
        private const double ArrivalMaxSeconds = 1200;
        /// <summary>
        /// Stays 0 until the first LoadDone; until then Record ignores frames and SinceArrival
        /// returns 0.
        /// </summary>
        private static long arrivedAt;
        /// <summary>
        /// Timestamp of the previous measured frame, giving the time span a slow frame's log lines
        /// are taken from.
        /// </summary>
        private static long lastFrameAt;
        private const float ArrivalSeconds = 60f;
        // The load state from which a city counts as loaded
        private const int LoadedState = 22;
        /// <summary>
        /// Finished stages of the load in progress, in the order they ended, with their times in
        /// milliseconds.
        /// </summary>
        private static readonly List<(string stage, double ms)> stages = new List<(string, double)>();
        internal static List<(string stage, double ms)> LastLoad = new List<(string, double)>();
        /// <summary>
        /// -1 means no load is being followed; StageWatch compares each new state with this.
        /// </summary>
        private static int lastState = -1;
        /// <summary>
        /// Keys are patched methods; Find can add more keys that point to an existing Timer.
        /// </summary>
        private static readonly Dictionary<MethodBase, Timer> timers = new Dictionary<MethodBase, Timer>();
        /// <summary>
        /// Each Timer once, in creation order; this is the list that reports and the per-frame
        /// reset walk.
        /// </summary>
        private static readonly List<Timer> timerList = new List<Timer>();

        internal static string Folder => Path.Combine(Paths.BepInExRootPath, "SoDLoadFix");

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000 ticks per
        /// second, 25,000,000 ticks give 2500 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        // A load just finished (loading screen dropped): keep its stage times for the report, and
        // clear the arrival's frames so the next numbers are for one arrival
        internal static void LoadDone()
        {
            long now = Stopwatch.GetTimestamp();
            // Closes the stage still open when the loading screen drops, so the last stage gets
            // its time as well.
            if (lastState >= 0) stages.Add((((CityConstructor.LoadState)lastState).ToString(), Ms(now - stateStarted)));
            // A copy, because stages is cleared just below while the report still needs the list.
            LastLoad = new List<(string, double)>(stages);
            LastLoadMs = loadStarted != 0 ? Ms(now - loadStarted) : 0;
            // With lastState back at -1, StageWatch adopts the loaded state on its next call
            // without treating it as a new load.
            lastState = -1;
            stages.Clear();
            Stage = null;
            arrivedAt = now;
            lastLongFrameAt = now;
            settled = false;
            settledAfter = 0;
            // Arrival data is cleared per arrival, so a report describes only the latest city.
            arrival.Clear();
            ResetBucket(arrivalBucket);
            RepeatChecks.Passes.Clear();
            // With these reset, RouteWatch reads the caches on its next call and measures growth
            // from the new city.
            firstRoutesAt = -1;
            nextRoutes = 0;
            Dirty = true;
            // Only stages of 500 ms or more are named in this log line; the report lists all of
            // them.
            Plugin.L.LogInfo($"[LOADFIX] load took {LastLoadMs / 1000.0:0.0} s: " +
                string.Join(", ", LastLoad.Where(x => x.ms >= 500).Select(x => $"{x.stage} {x.ms / 1000.0:0.0} s")));
            // The same in sentence form, so it can be seen without opening the report
            var top = StageTop(0.5).Take(8).ToList();
            // Lists up to eight part-and-stage pairs of 0.5 s or more, slowest first.
            if (top.Count > 0)
                Plugin.L.LogInfo("[LOADFIX] most time in timed parts during the load: " +
                    string.Join(", ", top.Select(x => $"{x.part.Trim()} in {x.stage} {x.sec:0.0} s")));
        }

        /// <summary>
        /// Flattens every timer's per-stage ticks into label, stage and seconds, keeps entries of
        /// at least minSec and orders them slowest first; a timer with 3.2 s in one stage and 0.2 s
        /// in another gives one entry at 0.5.
        /// </summary>
        private static IEnumerable<(string part, string stage, double sec)> StageTop(double minSec) =>
            timerList.SelectMany(t => t.StageTicks.Select(kv => (t.Label, kv.Key, sec: Ms(kv.Value) / 1000.0)))
                .Where(x => x.sec >= minSec).OrderByDescending(x => x.sec);

        private static void Add(Harmony h, Type type, string method, string label, Type[] args = null)
        {
            // Passing args selects one overload by parameter types; without it, AccessTools picks
            // by name alone.
            MethodInfo m = args != null ? AccessTools.Method(type, method, args) : AccessTools.Method(type, method);
            // A missing method is logged and skipped, so the other timers are still installed.
            if (m == null) { Plugin.L.LogWarning($"[LOADFIX] measuring: {type.Name}.{method} not found, not timed"); return; }
            AddMethod(h, m, label);
        }

        // Times one method with a prefix and a finalizer: when another mod runs after us, a
        // postfix never runs after a prefix that blocked the method. The finalizer keeps the
        // time in step if the method throws.
        private static bool AddMethod(Harmony h, MethodBase m, string label)
        {
            try
            {
                // The Timer is registered before patching, because the prefix finds it through
                // timers on the very first call.
                var t = new Timer(label);
                timers[m] = t;
                timerList.Add(t);
                // The earliest prefix and latest finalizer make the measured span include other
                // patches on the same method.
                var pre = new HarmonyMethod(typeof(Measure), nameof(TimerPrefix)) { priority = Priority.First };
                var fin = new HarmonyMethod(typeof(Measure), nameof(TimerFinalizer)) { priority = Priority.Last };
                h.Patch(m, prefix: pre, finalizer: fin);
                return true;
            }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] measuring: could not time {m.DeclaringType?.Name}.{m.Name}: {e.Message}"); return false; }
        }

        /// <summary>
        /// Makes TimeMods, and the TimePatches it calls, run once per process.
        /// </summary>
        private static bool modsTimed;

        // Times Update, LateUpdate and FixedUpdate that other mods put in their own scripts, found
        // from the list of loaded mods. The game's own method with the same name is no other mod.
        internal static void TimeMods(Harmony h)
        {
            if (modsTimed) return;
            modsTimed = true;
            int n = 0;
            try
            {
                // This mod's own scripts are left out.
                var ours = typeof(Measure).Assembly;
                foreach (var pi in IL2CPPChainloader.Instance.Plugins.Values)
                {
                    var inst = pi.Instance;
                    if (inst == null) continue;
                    var asm = inst.GetType().Assembly;
                    if (asm == ours) continue;
                    Type[] types;
                    // On a partial load failure, the types that did load are still used; the array
                    // can then hold nulls, which are skipped below.
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (var t in types)
                    {
                        // Abstract and open generic types have no concrete instance method to
                        // patch here.
                        if (t == null || t.IsAbstract || t.ContainsGenericParameters) continue;
                        bool mono;
                        // The check can throw for a type whose dependencies fail to resolve; such
                        // a type is skipped.
                        try { mono = typeof(MonoBehaviour).IsAssignableFrom(t); } catch { continue; }
                        if (!mono) continue;
                        foreach (var name in new[] { "Update", "LateUpdate", "FixedUpdate" })
                        {
                            MethodInfo m;
                            // DeclaredOnly with no parameters: only a parameterless method written
                            // in that type itself is taken, so an Update inherited from a game
                            // class is not timed as the mod's.
                            try { m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null); }
                            catch { continue; }
                            if (m == null || m.IsAbstract) continue;
                            // Counts only methods that were actually patched.
                            if (AddMethod(h, m, $"mod {pi.Metadata.Name}: {t.Name}.{name}")) n++;
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] measuring: other mods not timed: {e.Message}"); }
            Plugin.L.LogInfo($"[LOADFIX] measuring: timing {n} per-frame methods of other mods");
            // Runs after the mods' own methods are timed, so patches found here that are already
            // timers are recognised.
            TimePatches(h);
        }

        // Times every patch method another mod put on the game with Harmony, found from the
        // list of all patched methods (prefixes, postfixes and finalizers).
        private static void TimePatches(Harmony h)
        {
            int n = 0;
            try
            {
                // Maps each plugin's assembly to its name, used in labels.
                var byAssembly = new Dictionary<Assembly, string>();
                foreach (var pi in IL2CPPChainloader.Instance.Plugins.Values)
                    if (pi.Instance != null) byAssembly[pi.Instance.GetType().Assembly] = pi.Metadata.Name;
                var ours = typeof(Measure).Assembly;
                // A patch method applied to several game methods is timed once and labelled with
                // the first target found.
                var done = new HashSet<MethodBase>();
                // Taken as a list first, since patching inside the loop adds to the set of patched
                // methods.
                foreach (var target in Harmony.GetAllPatchedMethods().ToList())
                {
                    Patches pi;
                    // A target whose patch info cannot be read is skipped.
                    try { pi = Harmony.GetPatchInfo(target); } catch { continue; }
                    if (pi == null) continue;
                    foreach (var p in pi.Prefixes.Concat(pi.Postfixes).Concat(pi.Finalizers))
                    {
                        var pm = p.PatchMethod;
                        var owner = pm?.DeclaringType;
                        if (pm == null || owner == null) continue;
                        // Skips this mod's own patches, which include the timer prefix and
                        // finalizer themselves.
                        if (owner.Assembly == ours) continue;
                        // Open generic patch methods cannot be patched directly.
                        if (pm.ContainsGenericParameters || owner.ContainsGenericParameters) continue;
                        // A patch that is another timer of ours is the same method found elsewhere
                        if (timers.ContainsKey(pm)) continue;
                        if (!done.Add(pm)) continue;
                        // Prefers the plugin's name, then the assembly's name, then "?".
                        var by = byAssembly.TryGetValue(owner.Assembly, out var name) ? name : owner.Assembly.GetName().Name ?? "?";
                        if (AddMethod(h, pm, $"patch {by}: {owner.Name}.{pm.Name} on {target.DeclaringType?.Name}.{target.Name}")) n++;
                    }
                }
            }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] measuring: other mods' patches not timed: {e.Message}"); }
            Plugin.L.LogInfo($"[LOADFIX] measuring: timing {n} patches of other mods on the game");
        }

        /// <summary>
        /// Looks up the timer for the method Harmony reports; if that object is not a stored key, a
        /// key with the same name, declaring type and parameter count is taken and stored under the
        /// new object, so the scan runs once per method.
        /// </summary>
        private static Timer Find(MethodBase m)
        {
            if (timers.TryGetValue(m, out var t)) return t;
            foreach (var kv in timers)
                if (kv.Key.Name == m.Name && kv.Key.DeclaringType == m.DeclaringType &&
                    kv.Key.GetParameters().Length == m.GetParameters().Length)
                { timers[m] = kv.Value; return kv.Value; }
            return null;
        }
        private static void TimerPrefix(MethodBase __originalMethod, out long __state)
        {
            __state = 0;
            // Calls off the main thread are not counted and leave __state at 0, so the finalizer
            // adds no time for them.
            if (Environment.CurrentManagedThreadId != Plugin.MainThread) return;
            var t = Find(__originalMethod); if (t == null) return;
            t.FrameCalls++;
            // Only the outermost call of a nested or recursive run gets a start time; inner calls
            // leave __state at 0, so their time is not counted twice, though every call adds to
            // FrameCalls.
            if (t.Depth++ == 0) __state = Stopwatch.GetTimestamp();
        }
        private static void TimerFinalizer(MethodBase __originalMethod, long __state)
        {
            // Same thread check as the prefix, so Depth is only raised and lowered on the main
            // thread.
            if (Environment.CurrentManagedThreadId != Plugin.MainThread) return;
            var t = Find(__originalMethod); if (t == null) return;
            // Lowered before the check below, so inner calls also balance the count raised in the
            // prefix.
            t.Depth--;
            if (__state == 0) return;
            // A prefix at tick 1,000,000 and a finalizer at 1,150,000 give 150,000 ticks, 15 ms at
            // 10,000,000 ticks per second.
            long d = Stopwatch.GetTimestamp() - __state;
            t.FrameTicks += d;
            // During a load the same time also goes to the current stage's total.
            if (Stage != null) { t.StageTicks.TryGetValue(Stage, out long cur); t.StageTicks[Stage] = cur + d; }
        }

        /// <summary>
        /// Installs timers on a fixed set of game methods; labels starting with spaces mark a part
        /// inside the one above, and reports trim them.
        /// </summary>
        internal static void Attach(Harmony h)
        {
            Add(h, typeof(CitizenBehaviour), "Update", "citizen decisions (AI ticks)");
            Add(h, typeof(NewAIController), "AITick", "  of which single AI ticks");
            Add(h, typeof(CitizenBehaviour), "LateUpdate", "citizen movement");
            Add(h, typeof(CitizenBehaviour), "GameWorldCheck", "game world check");
            Add(h, typeof(ObjectPoolingController), "LateUpdate", "object and room content loading");
            Add(h, typeof(NewRoom), "LoadRoomStuff", "room content (furniture)");
            Add(h, typeof(NewRoom), "SetVisible", "rooms shown and hidden");
            Add(h, typeof(GenerationController), "LoadGeometryRoom", "room geometry");
            Add(h, typeof(GeometryCullingController), "Update", "room visibility queue");
            Add(h, typeof(GeometryCullingController), "UpdateCullingForRoom", "visibility on room change");
            Add(h, typeof(AudioController), "UpdateAllLoopingSoundOcclusion", "sound occlusion");
            Add(h, typeof(PathFinder), "GetPath", "routes");
            Add(h, typeof(SideJobController), "JobCreationCheck", "side job check");
            Add(h, typeof(Player), "OnRoomChange", "player room change");
            Plugin.L.LogInfo($"[LOADFIX] measuring mode on: {timerList.Count} timers");
        }

        // ===================== Arrival and frame reporting ======================

        internal static long ArrivedAt => arrivedAt;

        /// <summary>
        /// Seconds since the last LoadDone, or 0 before any.
        /// </summary>
        internal static double SinceArrival()
        {
            if (arrivedAt == 0) return 0;
            return Ms(Stopwatch.GetTimestamp() - arrivedAt) / 1000.0;
        }

        private static int Collections()
        {
            // Count of generation-0 collections in the game's runtime; if the call fails, 0 is
            // returned, so no collection is seen.
            try { return Il2CppSystem.GC.CollectionCount(0); } catch { return 0; }
        }

        /// <summary>
        /// The n slowest timers of the current frame, such as "routes 12.3 ms (40x)".
        /// </summary>
        private static string TopTimers(int n)
        {
            return string.Join(", ", timerList.Where(t => t.FrameTicks > 0)
                .OrderByDescending(t => t.FrameTicks).Take(n)
                .Select(t => $"{t.Label.Trim()} {Ms(t.FrameTicks):0.0} ms ({t.FrameCalls}x)"));
        }

        // =========================== Frame loop =================================

        private static int lastCollections = -1;
        /// <summary>
        /// Unscaled game time of the first play frame after settling or after a report; -1 until
        /// set, and play hitch times are measured from it.
        /// </summary>
        private static float sessionStart = -1;

        internal static void Frame()
        {
            // Moving average of frame time with weight 0.05, kept even when measuring is off: 16.7
            // ms and a 33.3 ms frame give 0.95·16.7 + 0.05·33.3 = 17.5 ms.
            float dt = Time.unscaledDeltaTime;
            // Zero frames and frames of 0.5 s or more, such as loading stalls, are left out of the
            // average.
            if (dt > 0f && dt < 0.5f) AvgFrame = AvgFrame * 0.95f + dt * 0.05f;
            if (!Enabled) return;
            long now = Stopwatch.GetTimestamp();
            // On the first measured frame prev equals now, so its log span is empty.
            long prev = lastFrameAt != 0 ? lastFrameAt : now;
            lastFrameAt = now;
            try { Record(dt, prev, now); }
            catch (Exception e) { Plugin.L.LogWarning($"[LOADFIX] measuring: {e.Message}"); Enabled = false; }
            // Runs even when Record returns early, so a frame's timers never carry time from
            // earlier frames.
            foreach (var t in timerList) { t.FrameTicks = 0; t.FrameCalls = 0; }
        }

        // How many of the slowest frames in play a report lists
        private const int WorstKept = 10;

        // One measured frame: into the arrival's numbers until the arrival has settled, into play's
        // after that, while a game is running.
        private static void Record(float dt, long prev, long now)
        {
            float ms = dt * 1000f;
            int gcs = Collections();
            // The first frame only takes the count, so it never shows a collection.
            bool collected = lastCollections >= 0 && gcs != lastCollections;
            lastCollections = gcs;
            var sd = SessionData.Instance;
            // Nothing counts until a game has started and a load has finished.
            if (sd == null || !sd.startedGame || arrivedAt == 0) return;
            if (!settled)
            {
                // Every arrival frame goes into the arrival bucket, not into play.
                Add(arrivalBucket, ms, dt, collected);
                double since = Ms(now - arrivedAt) / 1000.0;
                // Frames of 100 ms or more are kept with their time since arrival.
                if (ms >= 100) arrival.Add(Slow(ms, (float)since, prev, now, collected));
                // A frame of 1000 ms or more restarts the quiet period.
                if (ms >= LongFrameMs) lastLongFrameAt = now;
                // Settled once a minute has passed with no long frame for QuietSeconds, or at
                // ArrivalMaxSeconds at the latest.
                if (since >= ArrivalSeconds && Ms(now - lastLongFrameAt) / 1000.0 >= QuietSeconds || since >= ArrivalMaxSeconds)
                {
                    settled = true;
                    settledAfter = since;
                    JustSettled = true;
                }
                // The frame that settles the arrival is not counted as play.
                return;
            }
            if (sessionStart < 0) sessionStart = Time.unscaledTime;
            // Bucket 0 is for frames with fixes on and bucket 1 for fixes off, chosen per frame.
            Add(buckets[Fixes.On ? 0 : 1], ms, dt, collected);
            // The slowest frames, slowest first; a frame faster than all of a full list is left out.
            if (worst.Count < WorstKept || ms > worst[worst.Count - 1].Ms)
            {
                // With ten kept, the fastest at 120 ms, a 150 ms frame goes before the first
                // slower-than entry and the list is cut back to ten; equal times keep the earlier
                // frame ahead.
                int at = worst.FindIndex(h => h.Ms < ms);
                worst.Insert(at < 0 ? worst.Count : at, Slow(ms, Time.unscaledTime - sessionStart, prev, now, collected));
                if (worst.Count > WorstKept) worst.RemoveAt(WorstKept);
            }
            // Only play frames mark new data; arrival frames do not.
            Dirty = true;
        }

        /// <summary>
        /// Snapshots a slow frame: the three slowest timers of this frame and the log text
        /// LogWatch.Between returns for the span from the previous frame to this one.
        /// </summary>
        private static Hitch Slow(float ms, float at, long prev, long now, bool collected) => new Hitch
        {
            Ms = ms, At = at, Top = TopTimers(3), Logs = LogWatch.Between(prev, now, 3),
            FixesOn = Fixes.On, Collected = collected
        };

        // Follows the game's load states, so each stage of a load gets its time
        [HarmonyPatch(typeof(CityConstructor), "Update")]
        internal static class StageWatch
        {
            /// <summary>
            /// Runs before each CityConstructor.Update and follows the load stage even when
            /// measuring is off; only Interiors.Tick depends on Enabled.
            /// </summary>
            private static void Prefix(CityConstructor __instance)
            {
                try
                {
                    if (Enabled) Interiors.Tick();
                    InteriorThreads.Tick(Stage);
                    int state = (int)__instance.loadState;
                    // No change of state means no stage boundary.
                    if (state == lastState) return;
                    if (lastState < 0 && state >= LoadedState) { lastState = state; return; }
                    long now = Stopwatch.GetTimestamp();
                    // Nothing followed yet, or a state lower than the last one, such as going from
                    // 22 back to 0, counts as a new load.
                    if (lastState < 0 || state < lastState)
                    {
                        // A new load begins
                        stages.Clear();
                        loadStarted = now;
                        // Per-stage times start fresh, so stage tables describe this load only.
                        foreach (var t in timerList) t.StageTicks.Clear();
                        Plugin.NewLoad();
                    }
                    else stages.Add((((CityConstructor.LoadState)lastState).ToString(), Ms(now - stateStarted)));
                    lastState = state;
                    Stage = ((CityConstructor.LoadState)state).ToString();
                    stateStarted = now;
                    // Runs on the change into LoadedState, not on every frame spent there.
                    if (state == LoadedState) Compat.CheckLoaded();
                }
                catch { }
            }
        }

        /// <summary>
        /// FrameTicks and FrameCalls cover one frame and are zeroed by Frame; Depth counts open
        /// calls so nested calls are timed once.
        /// </summary>
        internal sealed class Timer
        {
            public readonly string Label;
            public long FrameTicks, FrameCalls;
            public int Depth;
            // Time in this part during each stage of the load, whichever stage is current
            public readonly Dictionary<string, long> StageTicks = new Dictionary<string, long>();
            public Timer(string label) => Label = label;
        }

        // Counters per accounting bucket: fixes on, or off
        private sealed class Bucket
        {
            /// <summary>
            /// Each frame's time in ms, kept for the percentiles in WriteBucket.
            /// </summary>
            public readonly List<float> Frames = new List<float>();
            public double Seconds;
            public int Over50, Over100, Collections, Over1s;
            public double Seconds1s;
            /// <summary>
            /// Sums and a sample count for averaging the game's two waiting queues.
            /// </summary>
            public long BacklogSum, RoomQueueSum, Samples;
            public int BacklogMax, RoomQueueMax;
            /// <summary>
            /// Per timer: total ms, total calls and the largest time in one frame.
            /// </summary>
            public readonly Dictionary<Timer, (double ms, long calls, double worst)> Totals = new Dictionary<Timer, (double, long, double)>();
        }

        /// <summary>
        /// Play windows, reset by Write.
        /// </summary>
        private static readonly Bucket[] buckets = { new Bucket(), new Bucket() };
        // Frames from arrival until the city has calmed down
        private static readonly Bucket arrivalBucket = new Bucket();

        private sealed class Hitch
        {
            public float Ms, At;
            public string Top = "", Logs = "";
            public bool FixesOn, Collected;
            /// <summary>
            /// Shows "no timed part" when no timer ran in that frame.
            /// </summary>
            public string Text => (Top.Length > 0 ? Top : "no timed part") + " | log: " + Logs;
        }

        /// <summary>
        /// Starts at a 60 FPS frame so early values are not 0.
        /// </summary>
        internal static float AvgFrame = 1f / 60;
        internal static string LatestPath => Path.Combine(Folder, "report-latest.txt");
        /// <summary>
        /// -1 until RouteWatch takes its first reading after a load.
        /// </summary>
        private static float firstRoutesAt = -1;

        /// <summary>
        /// Adds one frame to a bucket: a 100 ms frame counts as over 50 but not over 100, and 1000
        /// ms or more also adds its seconds to Seconds1s.
        /// </summary>
        private static void Add(Bucket b, float ms, float dt, bool collected)
        {
            b.Frames.Add(ms);
            if (ms >= 1000f) { b.Over1s++; b.Seconds1s += dt; }
            b.Seconds += dt;
            if (ms > 50) b.Over50++;
            if (ms > 100) b.Over100++;
            if (collected) b.Collections++;
            foreach (var t in timerList)
            {
                // Timers not called this frame add nothing.
                if (t.FrameCalls == 0) continue;
                b.Totals.TryGetValue(t, out var cur);
                double tms = Ms(t.FrameTicks);
                // worst keeps the largest single-frame time seen for that timer.
                b.Totals[t] = (cur.ms + tms, cur.calls + t.FrameCalls, Math.Max(cur.worst, tms));
            }
            // Queue sizes are sampled every frame; if the game objects cannot be read, the sample
            // is skipped.
            try
            {
                var cb = CitizenBehaviour.Instance;
                var poc = ObjectPoolingController.Instance;
                int backlog = cb != null ? cb.aiTickBacklog : 0;
                int roomQ = poc != null ? poc.roomStuffToLoad : 0;
                b.BacklogSum += backlog; b.RoomQueueSum += roomQ; b.Samples++;
                b.BacklogMax = Math.Max(b.BacklogMax, backlog); b.RoomQueueMax = Math.Max(b.RoomQueueMax, roomQ);
            }
            catch { }
        }

        private static void ResetBucket(Bucket b)
        {
            b.Frames.Clear(); b.Seconds = 0;
            b.Over50 = b.Over100 = b.Collections = 0; b.Over1s = 0; b.Seconds1s = 0;
            b.Totals.Clear(); b.BacklogSum = b.RoomQueueSum = b.Samples = 0; b.BacklogMax = b.RoomQueueMax = 0;
        }

        // Logs every five minutes how large the game's route caches are and how fast they grow
        private static float nextRoutes;
        private static int firstPlaces, firstInside, lastPlaces, lastInside;
        private static float lastRoutesAt;
        /// <summary>
        /// Reads the sizes of the two route caches at most once every 300 s while a game runs, and
        /// keeps the first reading after a load as the base for growth.
        /// </summary>
        internal static void RouteWatch()
        {
            if (!Enabled) return;
            float t = Time.unscaledTime;
            if (t < nextRoutes) return;
            // Set before reading, so a failed read also waits the full interval.
            nextRoutes = t + 300f;
            try
            {
                var sd = SessionData.Instance; var pf = PathFinder.Instance;
                if (sd == null || !sd.startedGame || pf == null) return;
                lastPlaces = pf.gameLocationRoutes?.Count ?? 0;
                lastInside = pf.internalRoutes?.Count ?? 0;
                lastRoutesAt = t;
                // The first reading after a load becomes the base line.
                if (firstRoutesAt < 0) { firstRoutesAt = t; firstPlaces = lastPlaces; firstInside = lastInside; }
                Plugin.L.LogInfo($"[LOADFIX] route caches: {RouteText()}");
            }
            catch { }
        }

        /// <summary>
        /// Growth per hour of real time from first to last reading: 1000 routes at 0 s and 1600 at
        /// 1800 s give 0.5 h and 1200 per hour.
        /// </summary>
        private static string RouteText()
        {
            if (firstRoutesAt < 0) return "not read yet";
            float hours = (lastRoutesAt - firstRoutesAt) / 3600f;
            // Until a few minutes have passed it is too early to say how fast it grows
            string growth = hours > 0.05f ? $", growing {(lastPlaces - firstPlaces) / hours:0} and {(lastInside - firstInside) / hours:0} per hour of real time" : "";
            return $"{lastPlaces} routes between places, {lastInside} routes inside buildings{growth}";
        }

        private static void WriteBucket(StringBuilder s, string title, Bucket b)
        {
            s.AppendLine("== " + title);
            // Under 30 frames the percentiles would mean little, so only a note is written.
            if (b.Frames.Count < 30) { s.AppendLine("   not enough frames yet"); s.AppendLine(); return; }
            var sorted = b.Frames.OrderByDescending(x => x).ToList();
            // Worst 1% is the slowest count/100 frames, at least one: from 2500 frames the 25
            // slowest are averaged, and the 25th is the 99th percentile.
            int n1 = Math.Max(1, sorted.Count / 100);
            double worst1 = sorted.Take(n1).Average();
            // Per-minute rates divide by the bucket's own play time, not by wall time.
            double minutes = b.Seconds / 60.0;
            s.AppendLine($"   {b.Seconds:0} s of play, {b.Frames.Count} frames");
            s.AppendLine($"   average FPS {b.Frames.Count / b.Seconds:0.0}, average frame {b.Seconds * 1000 / b.Frames.Count:0.0} ms");
            s.AppendLine($"   worst 1% of frames: {worst1:0.0} ms on average ({1000.0 / worst1:0.0} FPS), 99th percentile {sorted[n1 - 1]:0.0} ms, worst {sorted[0]:0.0} ms");
            s.AppendLine($"   frames over 50 ms: {b.Over50 / minutes:0.0} per minute ({b.Over50} in all); over 100 ms: {b.Over100 / minutes:0.0} per minute; 1 s or more: {b.Over1s} ({b.Seconds1s:0} s in them)");
            s.AppendLine($"   garbage collections: {b.Collections / minutes:0.0} per minute");
            if (b.Samples > 0) s.AppendLine($"   citizen decisions waiting: {(double)b.BacklogSum / b.Samples:0} on average, {b.BacklogMax} at most; rooms waiting for content: {(double)b.RoomQueueSum / b.Samples:0.0} on average, {b.RoomQueueMax} at most");
            if (b.Totals.Count > 0)
            {
                s.AppendLine("   time per minute of play in each timed part (inclusive, a part can contain another):");
                foreach (var kv in b.Totals.OrderByDescending(k => k.Value.ms))
                    s.AppendLine($"     {kv.Key.Label,-38} {kv.Value.ms / minutes,9:0} ms/min  {kv.Value.calls / minutes,9:0} calls/min  worst frame {kv.Value.worst,7:0.0} ms");
            }
            s.AppendLine();
        }

        // Worst frames in play, and the long frames of the arrival
        private static readonly List<Hitch> worst = new List<Hitch>();
        private static readonly List<Hitch> arrival = new List<Hitch>();

        /// <summary>
        /// Saves a timestamped report and starts a new play window; arrival data and the last
        /// load's stages are kept.
        /// </summary>
        internal static string Write(string why)
        {
            // Cleared before building, so new data arriving afterwards marks the report as out of
            // date again.
            Dirty = false;
            string text = Build(why);
            Directory.CreateDirectory(Folder);
            string file = Path.Combine(Folder, $"report-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
            File.WriteAllText(file, text);
            LastText = text;
            // A fresh window after a report has been written
            foreach (var b in buckets) ResetBucket(b);
            worst.Clear();
            sessionStart = -1;
            return file;
        }

        // The rolling copy: written to another file first and copied, so it is never read
        // half written
        internal static string LastText;
        /// <summary>
        /// Rebuilds the rolling report without resetting any window or Dirty, so it can be written
        /// as often as needed.
        /// </summary>
        internal static void WriteLatest(string why)
        {
            string text = Build(why);
            LastText = text;
            Directory.CreateDirectory(Folder);
            string tmp = LatestPath + ".new";
            File.WriteAllText(tmp, text);
            // Overwrites the previous rolling copy in one step from the finished temporary file.
            File.Copy(tmp, LatestPath, true);
            File.Delete(tmp);
        }

        // When the process ends (window closed) the last rolling copy is kept as a named report
        internal static void WriteLastAtExit()
        {
            // Nothing is written if no report text has been built yet.
            if (LastText == null) return;
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, $"report-{DateTime.Now:yyyyMMdd-HHmmss-fff}-at-exit.txt"),
                LastText + Environment.NewLine + "(written as the process ended, from the last rolling copy)" + Environment.NewLine);
        }

        /// <summary>
        /// Builds the full report: setup and settings lines, last load stages, the two play
        /// buckets, the arrival, the worst play frames and the stage table.
        /// </summary>
        private static string Build(string why)
        {
            var s = new StringBuilder();
            s.AppendLine($"Faster Loading {Plugin.VER} report, {DateTime.Now:yyyy-MM-dd HH:mm:ss}, written because: {why}");
            // Each game read has its own try, so one missing object only drops its own line.
            try { s.AppendLine("game build " + Game.Instance?.buildID); } catch { }
            try { var cd = CityData.Instance; if (cd != null) s.AppendLine($"citizens {cd.citizenDirectory?.Count ?? 0}, rooms {cd.roomDirectory?.Count ?? 0}, objects {cd.interactableDirectory?.Count ?? 0}"); } catch { }
            s.AppendLine("SOD Performance: " + (Compat.Found ? "found (" + Compat.How + ")" : "not found"));
            s.AppendLine("fixes: " + Fixes.Summary());
            s.AppendLine($"play fixes: used in cities from {PlayGate.FromCitizens} citizens; this city has {PlayGate.Citizens}");
            try
            {
                var cb = CitizenBehaviour.Instance; var poc = ObjectPoolingController.Instance;
                // What the game itself is set to
                if (cb != null) s.AppendLine($"game settings: {cb.AITicksPerFrame} citizen decisions per frame, {cb.loadCitizensPerFrame} citizens drawn per frame");
                if (poc != null) s.AppendLine($"game settings: gradual room loading {poc.allowGradualRoomLoading}, {poc.roomsLoadedPerFrame} rooms per frame, {poc.loadNewObjectPerFrame} new and {poc.loadPooledObjectPerFrame} pooled objects per frame");
                var pf = PathFinder.Instance;
                if (pf != null) s.AppendLine($"routes: {pf.totalPathCalls} asked, {pf.calculatedRoomRoutes} room routes worked out, {pf.returnedCachedRoomRoutes} room routes from the game's own cache, {pf.calculatedInternalRoutes} routes inside buildings");
            }
            catch { }
            s.AppendLine($"our fixes: {FarMovement.Summary()}; {AiBudget.Summary()}; {RoomLoading.Summary()}; {Extras.Summary()}; {JobSample.Summary()}");
            s.AppendLine("whole city room data: " + FullRoomSave.Status);
            s.AppendLine("route caches: " + RouteText());
            s.AppendLine();
            s.AppendLine($"== last load: {LastLoadMs / 1000.0:0.0} s in all");
            foreach (var (stage, ms) in LastLoad) s.AppendLine($"   {stage,-22} {ms / 1000.0,7:0.00} s");
            s.AppendLine("   room data: " + RoomCache.Status);
            s.AppendLine("   " + FactLookup.Summary());
            s.AppendLine("   " + Breakers.Summary());
            s.AppendLine();
            WriteBucket(s, "play with our fixes ON", buckets[0]);
            WriteBucket(s, "play with our fixes OFF (vanilla)", buckets[1]);
            // Either how long the arrival took to settle or how long it has run so far.
            s.AppendLine(settled ? $"== arrival: settled after {settledAfter:0} s (a minute after arrival and no frame of 1 s or more for {QuietSeconds:0} s); not counted as play above" : $"== arrival: not settled yet, {SinceArrival():0} s so far");
            s.AppendLine();
            WriteBucket(s, "arrival, all frames until it settled", arrivalBucket);
            s.AppendLine("   side job check passes of 250 ms or more since arrival:");
            if (RepeatChecks.Passes.Count == 0) s.AppendLine("     none");
            foreach (var pline in RepeatChecks.Passes) s.AppendLine("     " + pline);
            s.AppendLine();
            s.AppendLine("   longest frames of the arrival (100 ms or more, in time order):");
            if (arrival.Count == 0) s.AppendLine("     none (or measuring mode was off during the last arrival)");
            // Arrival frames are listed in time order, while worst play frames keep their
            // slowest-first order.
            foreach (var h in arrival.OrderBy(a => a.At)) s.AppendLine($"   at {h.At,6:0.0} s: {h.Ms,7:0} ms, fixes {(h.FixesOn ? "on " : "off")}{(h.Collected ? ", garbage collection" : "")}: {h.Text}");
            s.AppendLine();
            s.AppendLine("== worst frames in play");
            if (worst.Count == 0) s.AppendLine("   none yet");
            foreach (var h in worst) s.AppendLine($"   at {h.At,7:0} s: {h.Ms,7:0} ms, fixes {(h.FixesOn ? "on " : "off")}{(h.Collected ? ", garbage collection" : "")}: {h.Text}");
            s.AppendLine();
            s.AppendLine("== last load: time in timed parts and other mods' patches per stage (0.5 s or more)");
            // The same per-stage entries as the log line at LoadDone, up to 30 here.
            var top = StageTop(0.5).Take(30).ToList();
            if (top.Count == 0) s.AppendLine("   none (mods are timed from the first load of the session on)");
            foreach (var x in top) s.AppendLine($"   {x.stage,-22} {x.sec,8:0.0} s  {x.part.Trim()}");
            return s.ToString();
        }
    }
}
