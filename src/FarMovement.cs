using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SoDLoadFix
{
    // While the game's LateUpdate runs, FrequentUpdate is held back for citizens that are out
    // of view, listed in the city's directory and in one of the three nearest movement groups.
    // Those calls are instead queued at each round and run a slice at a time over the frames
    // that follow; what is left of a round is run in full before the next round is queued.
    internal static class FarMovement
    {
        internal static FixInfo Fix;

        // How many rounds apart each movement group is moved; 0 leaves the group to the game.
        static int Period(int rate) => rate switch {
            0 => 17,
            1 => 11,
            2 => 5,
            _ => 0
        };

        /// <summary>
        /// Drops whatever is queued without moving it.
        /// </summary>
        internal static void Reset()
        {
            queue.Clear();
            inLate = false;
            entries = Array.Empty<Entry>();
            builtPtrs = Array.Empty<IntPtr>();
            listed.Clear();
            listedBefore.Clear();
            builtFrom = IntPtr.Zero;
            rebuild = false;
        }
        internal static int Waiting => queue.Count;

        /// <summary>
        /// Layout compares these offsets with the game's own fields before any raw read relies on
        /// them.
        /// </summary>
        const int ActorAi = 224;       // Actor's offset to its movement component
        const int ActorVisible = 39;   // Whether the actor is the one in view
        const int AiTickRate = 856;    // NewAIController's offset to its movement group
        const int ListItems = 16;
        const int ListSize = 24;
        const int ArrayFirst = 32;
        static bool layoutChecked, layoutOk;

        internal static void Attach(Harmony h)
        {
            string why = Fixes.Missing(
                (typeof(CitizenBehaviour), "LateUpdate", null),
                (typeof(CitizenBehaviour), "frequentTickCounter", null),
                (typeof(NewAIController), "FrequentUpdate", Type.EmptyTypes),
                (typeof(NewAIController), "tickRate", null),
                (typeof(CityData), "visibleActors", null),
                (typeof(CityData), "citizenDirectory", null),
                (typeof(Actor), "ai", null),
                (typeof(Actor), "visible", null),
                (typeof(Human), "humanID", null));
            if (why != null)
            {
                Fix.Status = "off: the game has no " + why;
                Plugin.L.LogWarning("[LOADFIX] far movement spread off: the game has no " + why);
                return;
            }
            // A change to the game's movement groups changes what the periods above mean:
            // off until looked at on that game.
            if (Enum.GetValues(typeof(NewAIController.AITickRate)).Length != 5)
            {
                Fix.Status = "off: the game's movement groups changed";
                Plugin.L.LogWarning("[LOADFIX] far movement spread off: the game's movement groups changed");
                return;
            }
            Fix.Patch(h, AccessTools.Method(typeof(CitizenBehaviour), "LateUpdate"),
                prefix: AccessTools.Method(typeof(FarMovement), nameof(LatePrefix)),
                finalizer: AccessTools.Method(typeof(FarMovement), nameof(LateFinalizer)));
            Fix.Patch(h, AccessTools.Method(typeof(NewAIController), "FrequentUpdate", Type.EmptyTypes),
                prefix: AccessTools.Method(typeof(FarMovement), nameof(MovePrefix)));
            Fix.Attached = true;
            Fix.Status = "on";
        }

        // One citizen with a movement component, with its pointers read once.
        sealed class Entry
        {
            public Citizen Cit;
            public NewAIController Ai;
            public IntPtr CitPtr, AiPtr;
            public int Id;
        }
        static Entry[] entries = Array.Empty<Entry>();
        static IntPtr[] builtPtrs = Array.Empty<IntPtr>();     // Each citizen as the game listed it, to find changes without trusting them
        static readonly System.Collections.Generic.HashSet<IntPtr> seenInView = new();
        static readonly Queue<Entry> queue = new();
        static HashSet<IntPtr> listed = new();                 // AI components in the game's directory now
        static HashSet<IntPtr> listedBefore = new();           // And as of the build before
        static IntPtr builtFrom;                               // The game's list the entries were built from
        static bool rebuild;                                   // Something has moved: build again
        static bool inLate, running, seenBuilt;
        static IntPtr visiblePtr;
        static int counterBefore, slice;
        static long ticksSeen, moved, blocked, flushedEarly, maxQueued, rebuilds;

        // Read the layout once rather than trust it: a game that lays out a list or a
        // control differently walks the wrong thing here, which is worse than holding still.
        static bool Layout(Il2CppSystem.Collections.Generic.List<Citizen> list)
        {
            if (layoutChecked) return layoutOk;
            int n = list.Count;
            if (n == 0) return false;
            layoutChecked = true;
            try
            {
                // Only the first 50 citizens are compared. Each must match in slot pointer,
                // movement component, view flag and movement group.
                layoutOk = Marshal.ReadInt32(list.Pointer, ListSize) == n;
                nint a = Marshal.ReadIntPtr(list.Pointer, ListItems);
                for (int i = 0; i < Math.Min(n, 50) && layoutOk; i++)
                {
                    var c = list[i];
                    if (c == null) continue;
                    if (Marshal.ReadIntPtr(a, ArrayFirst + i * IntPtr.Size) != c.Pointer) { layoutOk = false; break; }
                    var ai = c.ai;
                    if (ai == null) continue;
                    if (Marshal.ReadIntPtr(c.Pointer, ActorAi) != ai.Pointer
                        || (Marshal.ReadByte(c.Pointer, ActorVisible) != 0) != c.visible
                        || Marshal.ReadInt32(ai.Pointer, AiTickRate) != (int)ai.tickRate)
                        layoutOk = false;
                }
            }
            catch { layoutOk = false; }
            if (!layoutOk)
            {
                Fix.Status = "off: this game version lays out citizens differently";
                Fix.Overlap = true;
                Plugin.L.LogWarning("[LOADFIX] far movement spread off: this game version lays out citizens differently");
            }
            return layoutOk;
        }

        // The entries are reused while the game's list is the same list holding the same
        // citizens and nothing asked for a rebuild; otherwise they are built again. Returns
        // whether a build took place.
        static bool Build(Il2CppSystem.Collections.Generic.List<Citizen> list)
        {
            int n = Marshal.ReadInt32(list.Pointer, ListSize);
            nint a = Marshal.ReadIntPtr(list.Pointer, ListItems);
            // Raw slots are compared with the last build. An unset items array always builds
            // again.
            if (!rebuild && list.Pointer == builtFrom && n == builtPtrs.Length && a != IntPtr.Zero)
            {
                bool same = true;
                for (int i = 0; i < n; i++)
                    if (Marshal.ReadIntPtr(a, ArrayFirst + i * IntPtr.Size) != builtPtrs[i])
                    { same = false; break; }
                if (same) return false;
            }
            rebuild = false;
            // The entries are built through the game's Count and indexer, not the raw size.
            n = list.Count;
            var ptrs = new IntPtr[n];
            var keep = new List<Entry>(n);
            for (int i = 0; i < n; i++)
            {
                var c = list[i];
                if (c == null) continue;
                // A null citizen stays zero in ptrs, so the next comparison matches the same list.
                ptrs[i] = c.Pointer;
                var ai = c.ai;
                if (ai == null) continue;
                keep.Add(new Entry { Cit = c, Ai = ai, CitPtr = c.Pointer, AiPtr = ai.Pointer,
                    Id = c.humanID & int.MaxValue });
            }
            entries = keep.ToArray();
            // The set from the build before is kept, to tell components that were already
            // listed from ones that are new in this build.
            (listed, listedBefore) = (listedBefore, listed);
            listed.Clear();
            foreach (var e in entries) listed.Add(e.AiPtr);
            builtPtrs = ptrs;
            builtFrom = list.Pointer;
            rebuilds++;
            return true;
        }

        // The movement components of the actors in view, read from the game's visible list.
        static void BuildSeen()
        {
            // Built on demand at the first call that might be held, once per LateUpdate.
            seenBuilt = true;
            seenInView.Clear();
            if (visiblePtr == IntPtr.Zero) return;
            int n = Marshal.ReadInt32(visiblePtr, ListSize);
            nint a = Marshal.ReadIntPtr(visiblePtr, ListItems);
            if (a == IntPtr.Zero) return;
            for (int i = 0; i < n; i++)
            {
                nint c = Marshal.ReadIntPtr(a, ArrayFirst + i * IntPtr.Size);
                if (c == IntPtr.Zero) continue;
                nint ai = Marshal.ReadIntPtr(c, ActorAi);
                if (ai != IntPtr.Zero) seenInView.Add(ai);
            }
        }

        static void LatePrefix(CitizenBehaviour __instance)
        {
            // Cleared first, so an early return holds back no calls this frame.
            inLate = false;
            if (!Fix.Active)
            {
                // With the fix off, what is queued is moved rather than lost.
                if (queue.Count > 0) Flush();
                return;
            }
            try
            {
                SessionData s = SessionData.Instance;
                if (s == null || !s.play) return;             // The game's own directory is not read outside a city
                CityData c = CityData.Instance;
                var list = c?.citizenDirectory;
                if (list == null || !Layout(list)) return;
                var vis = c.visibleActors;
                visiblePtr = vis != null ? vis.Pointer : IntPtr.Zero;
                seenBuilt = false;
                counterBefore = __instance.frequentTickCounter;
                inLate = true;     // The round this is part way through is worked out in the finalizer
            }
            catch (Exception ex) { Off(ex); }
        }

        static bool MovePrefix(NewAIController __instance)
        {
            // Calls made by Move itself, and any made outside the game's LateUpdate, run as usual.
            if (!inLate || running) return true;
            try
            {
                nint n = __instance.Pointer;
                if (Period(Marshal.ReadInt32(n, AiTickRate)) == 0) return true;
                if (!seenBuilt) BuildSeen();
                // A component that is in view, is new since the last build, or falls in a round
                // waiting for a rebuild is left to the game.
                if (seenInView.Contains(n) || !listed.Contains(n) || rebuild) return true;
                blocked++;
                return false;
            }
            catch { return true; }     // A held call that was needed is still needed
        }

        static void LateFinalizer(CitizenBehaviour __instance)
        {
            if (!inLate) return;
            inLate = false;
            try
            {
                // A counter that changed during LateUpdate marks a round the game has just worked.
                // It is scheduled under the counter that round ran with.
                if (__instance.frequentTickCounter != counterBefore) Schedule(counterBefore);
                // One slice runs every frame, whether or not a round ended.
                Slice();
            }
            catch (Exception ex) { Off(ex); }
        }

        static void Schedule(int counter)
        {
            ticksSeen++;
            // What is left of the last round is moved now, before this round is queued.
            if (queue.Count > 0)
            {
                flushedEarly += queue.Count;
                Flush();
            }
            var dir = CityData.Instance?.citizenDirectory;
            if (dir == null) return;
            // A round that had a rebuild waiting queues nothing.
            bool wasRebuild = rebuild;
            bool rebuilt = Build(dir);
            if (wasRebuild) return;
            foreach (var e in entries)
            {
                // After a build, only components that were listed before are queued; one
                // whose citizen no longer points at it asks for a rebuild.
                if (rebuilt && !listedBefore.Contains(e.AiPtr)) continue;
                if (Marshal.ReadIntPtr(e.CitPtr, ActorAi) != e.AiPtr) { rebuild = true; continue; }
                // Citizens in view are left to the game.
                if (Marshal.ReadByte(e.CitPtr, ActorVisible) != 0) continue;
                int p = Period(Marshal.ReadInt32(e.AiPtr, AiTickRate));
                // With an Id of 23 and a period of 5, the citizen is queued at counters 2, 7, 12
                // and so on.
                if (p != 0 && (counter + e.Id) % p == 0) queue.Enqueue(e);
            }
            maxQueued = Math.Max(maxQueued, queue.Count);
            // The queue is spread over up to twelve slices, fewer as frames get slower.
            int slices = Math.Max(1, Math.Min(12, (int)(0.18f / Math.Max(0.004f, Measure.AvgFrame))));
            // Rounded up, so the queue empties within the slices: 25 queued over 6 slices moves 5
            // a frame.
            slice = (queue.Count + slices - 1) / slices;
        }

        static void Slice()
        {
            if (queue.Count == 0) return;
            // Set so that MovePrefix lets these calls through. The finally resets it even when a
            // move throws.
            running = true;
            try
            {
                for (int n = 0; n < slice && queue.Count > 0; n++) Move(queue.Dequeue());
            }
            finally { running = false; }
        }

        // Everything still queued, at once.
        static void Flush()
        {
            running = true;
            try { while (queue.Count > 0) Move(queue.Dequeue()); }
            finally { running = false; }
        }

        static void Move(Entry e)
        {
            // Checked again when run, since the citizen may have come into view or had its
            // component turned off after it was queued.
            if (e.Cit == null || e.Ai == null || !e.Ai.enabled || e.Cit.visible) return;
            e.Ai.FrequentUpdate();
            moved++;
        }

        static void Off(Exception e)
        {
            // Everything unworked is given up on, and the game's own calls are what is there
            // from then on.
            inLate = false;
            Fix.Status = "off after an error: " + e.Message;
            Fix.Overlap = true;
            Plugin.L.LogWarning("[LOADFIX] far movement spread turned itself off: " + e);
            try { queue.Clear(); } catch { }
        }

        internal static string Summary() => ticksSeen == 0
            ? "far movement: not used yet"
            : $"far movement: {ticksSeen} rounds, {moved} moves spread out, {blocked} game calls held "
              + $"back, {flushedEarly} moved early at the next round, largest round {maxQueued}, "
              + $"{entries.Length} citizens listed, list built {rebuilds} times";
    }
}
