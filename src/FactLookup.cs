using System;
using System.Diagnostics;
using Il2CppInterop.Runtime;
using Il2CppSystem.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;

namespace SoDLoadFix;

// EvidenceCreator.CreateFact decides whether a fact is allowed by walking the game's
// whole fact list looking for one with the same preset and the same two evidences, and,
// for presets that do not allow reverse duplicates, for one with the evidences swapped.
//
// The verdict depends on nothing but the preset and the two evidences, so the list is
// indexed by exactly that, and only the part not yet indexed is read before each check.
// For the call, the game's list is swapped for a short one holding only the matches the
// index found, and whatever the original appends to it is moved back into the game's
// list afterwards.
[HarmonyPatch(typeof(EvidenceCreator), nameof(EvidenceCreator.CreateFact))]
internal static class FactLookup
{
    private static readonly System.Collections.Generic.Dictionary<Key, nint> index = new();
    private static readonly System.Collections.Generic.Dictionary<string, PresetInfo> byName = new();
    /// <summary>
    /// Ids are handed out per preset name, so two preset objects with the same name share an id;
    /// the first name gets 1, the next 2.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> idByPresetName = new();
    private static readonly System.Collections.Generic.Dictionary<nint, int> idByPointer = new();
    private static nint indexedList;
    private static int indexed, depth;
    private static bool playedSinceIndex;

    // One stand-in list per nesting depth, kept for the next call that needs one.
    private static readonly System.Collections.Generic.List<List<Fact>> pool = new();

    private readonly struct Key : IEquatable<Key>
    {
        private readonly int preset;
        private readonly nint from, to;
        public Key(int preset, nint from, nint to) { this.preset = preset; this.from = from; this.to = to; }
        public bool Equals(Key o) => preset == o.preset && from == o.from && to == o.to;
        public override bool Equals(object o) => o is Key k && Equals(k);
        public override int GetHashCode() => ((preset * 397) ^ from.GetHashCode()) ^ (to.GetHashCode() * 31);
    }

    private sealed class PresetInfo
    {
        public int Id;
        public bool Duplicates, Reverse;
        public bool Valid;
    }

    private readonly struct State
    {
        public readonly List<Fact> Real;
        public readonly List<Fact> Scratch;
        public readonly int Placed;
        public State(List<Fact> real, List<Fact> scratch, int placed) { Real = real; Scratch = scratch; Placed = placed; }
    }

    private static int PresetId(FactPreset p)
    {
        nint ptr = p.Pointer;
        if (idByPointer.TryGetValue(ptr, out int id)) return id;
        string name = p.presetName ?? "";
        // Ids come from the count plus one, so they never repeat; a null name shares the id of the
        // empty name.
        if (!idByPresetName.TryGetValue(name, out id)) idByPresetName[name] = id = idByPresetName.Count + 1;
        idByPointer[ptr] = id;
        return id;
    }

    private static PresetInfo Lookup(string name)
    {
        if (byName.TryGetValue(name, out PresetInfo v)) return v;
        v = new PresetInfo();
        // Presets are looked up by lowercased name, and only presets found are cached, so an
        // unknown name is looked up again on every call.
        var d = Toolbox.Instance?.factPresetDictionary; var p = d != null && d.TryGetValue(name.ToLower(), out FactPreset f)
            && f != null ? f : null;
        if (p != null)
        {
            v.Valid = true;
            v.Id = PresetId(p);
            v.Duplicates = p.allowDuplicates;
            v.Reverse = p.allowReverseDuplicates;
            byName[name] = v;
        }
        return v;
    }

    // While this is false, calls made after the game has started are left to the game and
    // the index is started over on the next call that uses it.
    internal static bool InPlay = true;
    internal static long PlayCalls;

    internal static long Rebuilds;

    private static void CatchUp(List<Fact> real)
    {
        int n = real.Count;
        // The index is started over when it was marked stale, when the game's list is a
        // different object, or when the list got shorter or the last entry indexed is no
        // longer where it was.
        bool changed = playedSinceIndex || real.Pointer != indexedList
            || (indexed > 0 && (n < indexed || Ptr(real[indexed - 1]) != lastIndexed));
        if (changed)
        {
            // Only start-overs of an index that held entries are counted.
            if (indexed > 0) Rebuilds++; index.Clear();
            indexed = 0; indexedList = real.Pointer;
            playedSinceIndex = false;
        }
        for (; indexed < n; indexed++)
        {
            Fact f = real[indexed]; lastIndexed = Ptr(f);
            // Facts without a preset or both evidences never enter the index, just as they can
            // never be matched.
            if (f?.preset == null || f.fromEvidence == null || f.toEvidence == null
                || f.fromEvidence.Count == 0 || f.toEvidence.Count == 0) continue;
            Evidence a = f.fromEvidence[0], b = f.toEvidence[0];
            if (a == null || b == null) continue;
            // First one wins, because that is the one the game's own walk finds first.
            index.TryAdd(new Key(PresetId(f.preset), a.Pointer, b.Pointer), f.Pointer);
            Indexed++;
        }
    }

    private static nint lastIndexed;
    internal static long Calls, Swapped, Hits, Ticks, Indexed;

    private static void Prefix(string presetName, Evidence fromEvidenceSingular, Evidence toEvidenceSingular,
        out State __state)
    {
        __state = default;
        long t0 = Stopwatch.GetTimestamp();
        Calls++;
        try
        {
            // Only the main thread is handled, because depth, the pool and the index are shared
            // static state.
            if (!Plugin.FactFix.Active || Environment.CurrentManagedThreadId != Plugin.MainThread
                || string.IsNullOrEmpty(presetName)) return;
            SessionData session = SessionData.Instance;
            if (session == null) return;   // nothing loaded yet
            // During play with InPlay off, the game's own walk decides and the index is marked
            // stale, since facts added meanwhile are not tracked.
            if (session.startedGame) { if (!InPlay) { playedSinceIndex = true; return; } PlayCalls++; }
            GameplayController gc = GameplayController.Instance;
            List<Fact> real = gc?.factList;
            if (real == null) return;
            PresetInfo info = Lookup(presetName);
            // A preset allowing both kinds of duplicate gives the index nothing to answer, so the
            // original runs on the game's list.
            if (!info.Valid || (info.Duplicates && info.Reverse)) return;

            // Above depth zero the slot holds the outer call's short list, so only the outermost
            // call catches up; nested additions reach the game's list when the outer call
            // finishes.
            if (depth == 0) CatchUp(real);
            // The nested calls each get a list of their own for the extra entries to be
            // appended to; the lists are kept for the next call that needs one.
            while (pool.Count <= depth) pool.Add(new List<Fact>());
            List<Fact> scratch = pool[depth];
            scratch.Clear();

            nint from = fromEvidenceSingular != null ? fromEvidenceSingular.Pointer : IntPtr.Zero;
            nint to = toEvidenceSingular != null ? toEvidenceSingular.Pointer : IntPtr.Zero;
            // With either evidence null no key can match, and the short list stays empty.
            if (from != IntPtr.Zero && to != IntPtr.Zero)
            {
                if (!info.Duplicates && index.TryGetValue(new Key(info.Id, from, to), out nint hit))
                { scratch.Add(new Fact(hit)); Hits++; }
                if (!info.Reverse && index.TryGetValue(new Key(info.Id, to, from), out nint reverseHit))
                { scratch.Add(new Fact(reverseHit)); Hits++; }
            }

            // The matches are now in the game's own slot, which is what the original
            // compares against, and what it appends is moved back after it returns.
            __state = new State(real, scratch, scratch.Count);
            // Above depth zero real is the outer call's short list, not the game's.
            if (depth == 0) lastReal = real;
            gc.factList = scratch;
            // Raised only after the swap, so the finalizer lowers it exactly when a swap happened.
            depth++;
            Swapped++;
        }
        catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] fact lookup: " + e.Message); }
        finally { Ticks += Stopwatch.GetTimestamp() - t0; }
    }

    // The game's own list as it was when it was last swapped out.
    private static List<Fact> lastReal;

    /// <summary>
    /// Harmony runs the finalizer even when the original throws, so the game's list goes back
    /// either way.
    /// </summary>
    private static void Finalizer(State __state)
    {
        // A null Real means the prefix did not swap the list.
        if (__state.Real == null) return;
        long t0 = Stopwatch.GetTimestamp();
        depth--;
        try
        {
            // Put the game's list back, then move over whatever the original appended.
            GameplayController.Instance.factList = __state.Real;
            List<Fact> added = __state.Scratch;
            for (int i = __state.Placed; i < added.Count; i++) __state.Real.Add(added[i]);
            added.Clear();
        }
        catch (Exception e) { Plugin.L.LogError("[LOADFIX] could not restore the fact list: " + e); }
        finally { Ticks += Stopwatch.GetTimestamp() - t0; }
    }

    private static nint Ptr(Fact f) => f != null ? f.Pointer : IntPtr.Zero;

    // If one of the stand-in lists is still in the game's slot, the game's own list is put
    // back.
    internal static string Settle()
    {
        GameplayController gc = GameplayController.Instance;
        List<Fact> cur = gc?.factList;
        if (cur == null) return "no fact list";
        bool mine = false;
        foreach (List<Fact> l in pool) if (l.Pointer == cur.Pointer) mine = true;
        if (!mine) return "fact list is the game's (" + cur.Count + " facts)";
        if (lastReal != null) { gc.factList = lastReal; depth = 0; return "fact list was ours, put back"; }
        return "fact list was ours, nothing to put back";
    }

    // Marks the index stale, so the next call that uses it starts it over.
    internal static void Cancelled()
    {
        playedSinceIndex = true;
    }

    internal static string Check()
    {
        long t0 = Stopwatch.GetTimestamp();
        List<Fact> list = GameplayController.Instance?.factList;
        if (list == null) return "fact check: no list";
        // Counts the facts whose preset forbids a duplicate or a reverse duplicate and
        // which nevertheless have one earlier in the list.
        var seen = new System.Collections.Generic.HashSet<Key>();
        int facts = 0, dupA = 0, dupR = 0;
        for (int i = 0; i < list.Count; i++)
        {
            Fact f = list[i];
            if (f?.preset == null || f.fromEvidence == null || f.toEvidence == null
                || f.fromEvidence.Count == 0 || f.toEvidence.Count == 0) continue;
            Evidence a = f.fromEvidence[0], b = f.toEvidence[0];
            if (a == null || b == null) continue;
            int id = PresetId(f.preset);
            facts++;
            if (!f.preset.allowDuplicates && seen.Contains(new Key(id, a.Pointer, b.Pointer))) dupA++;
            // When both evidences are the same object, the reverse key is the forward key, and
            // counting it would count the same fact twice.
            if (!f.preset.allowReverseDuplicates && a.Pointer != b.Pointer
                && seen.Contains(new Key(id, b.Pointer, a.Pointer))) dupR++;
            // Added after both checks, so a fact is never matched against itself.
            seen.Add(new Key(id, a.Pointer, b.Pointer));
        }
        return $"fact check: {facts} facts, {dupA} on the list twice, {dupR} twice in reverse, {(Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency:0} ms";
    }

    internal static string Summary()
    {
        return $"{Calls} facts asked for, {Swapped} through the index ({PlayCalls} in play), {Hits} duplicates found, {Indexed} facts indexed, index started over {Rebuilds} times, {Ticks * 1000.0 / Stopwatch.Frequency:0} ms spent";
    }
}
