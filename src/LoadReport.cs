/*
 * After a city is built, a postfix on its start event logs the plug-in's status lines and runs the
 * play and timing hooks. When TreeCheck is enabled, it also writes sorted fingerprint files, one
 * line per room and one per camera, tagged by whether room data came from the cache or the game. A
 * second postfix on the culling controller's Update logs the room queue at most once a minute, and
 * only when the finished count changed. Two Quick Menu entries, report and fixes on/off, show text
 * only while a game is in play with measuring enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace SoDLoadFix;

internal static class TreeCheck
{
    internal static bool Enabled;
    /// <summary>
    /// Sorts the door ids so the same set in any order gives one string, e.g. a list of 5,2 gives
    /// "2,5"; a null or empty list gives "".
    /// </summary>
    private static string Doors(Il2CppSystem.Collections.Generic.List<int> doors)
    {
        if (doors == null || doors.Count == 0) return "";
        int[] a = new int[doors.Count];
        for (int i = 0; i < a.Length; i++) a[i] = doors[i];
        Array.Sort(a);
        return string.Join(",", a);
    }
    /// <summary>
    /// 64-bit FNV-1a constants, fed one char at a time. Sorting the lines first makes the hash
    /// independent of enumeration order.
    /// </summary>
    private static ulong Fingerprint(IEnumerable<string> lines)
    {
        ulong h = 14695981039346656037UL;
        foreach (string line in lines.OrderBy(k => k, System.StringComparer.Ordinal))
        {
            for (int i = 0; i < line.Length; i++) { h = (h ^ line[i]) * 1099511628211UL; }
            // A newline is mixed in after each line so that "ab","c" and "a","bc" hash
            // differently.
            h = (h ^ 10) * 1099511628211UL;
        }
        return h;
    }
    internal static void Run()
    {
        long t0 = Stopwatch.GetTimestamp();
        var dir = CityData.Instance?.roomDirectory;
        if (dir == null) { Plugin.L.LogInfo("[LOADFIX] fingerprints: no rooms"); return; }
        int done = 0, skipped = 0; long entries = 0, sharedEntries = 0;
        var roomLines = new List<string>();
        for (int r = 0; r < dir.Count; r++)
        {
            NewRoom room = dir[r];
            if (room == null) continue;
            // A room whose culling tree was neither computed nor loaded from a save is only
            // counted as skipped and gets no line.
            if (!room.completedTreeCull && !room.loadedCullTreeFromSave) { skipped++; continue; }
            done++;
            var all = new List<string>();
            var shared = new List<string>();
            if (room.cullingTree != null)
            {
                var en = room.cullingTree.GetEnumerator();
                while (en.MoveNext())
                {
                    var kv = en.Current;
                    // Unity's equality counts a destroyed room as missing. Missing rooms are
                    // written as -2.
                    int other = kv.Key != null ? kv.Key.roomID : -2;
                    var list = kv.Value;
                    if (list == null) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        string line = other + ":" + Doors(list[i]?.requiredOpenDoors);
                        all.Add(line);
                        // "shared" keeps only entries whose other room is present. Entries for
                        // missing rooms are counted in sharedEntries instead.
                        if (other >= 0) shared.Add(line); else sharedEntries++;
                    }
                }
            }
            entries += all.Count;
            var checks = new List<string>();
            if (room.doorCheckSet != null)
            {
                var en = room.doorCheckSet.GetEnumerator();
                while (en.MoveNext()) checks.Add("d" + en.Current);
            }
            // The set's index goes into each check line ("s0:" to "s3:"), so the same room in two
            // sets still gives different lines.
            var sets = new[] { room.adjacentRooms, room.aboveRooms, room.belowRooms, room.nonAudioOccludedRooms };
            for (int i = 0; i < sets.Length; i++)
            {
                var set = sets[i];
                if (set == null) continue;
                var e = set.GetEnumerator();
                while (e.MoveNext()) { NewRoom o = e.Current; checks.Add("s" + i + ":" + (o != null ? o.roomID : -2)); }
            }
            // Fields are room id, then count and hash of all tree entries, of the shared ones, and
            // of the door and room-set checks.
            roomLines.Add(string.Format("{0} {1} {2:x16} {3} {4:x16} {5} {6:x16}", room.roomID, all.Count, Fingerprint(all), shared.Count, Fingerprint(shared), checks.Count, Fingerprint(checks)));
        }
        var camLines = new List<string>();
        long coverage = 0;
        var recs = CitizenBehaviour.Instance?.sceneRecorders;
        if (recs != null)
        {
            for (int r = 0; r < recs.Count; r++)
            {
                SceneRecorder rec = recs[r];
                if (rec == null) continue;
                var lines = new List<string>();
                if (rec.coveredNodes != null)
                {
                    var en = rec.coveredNodes.GetEnumerator();
                    while (en.MoveNext())
                    {
                        var kv = en.Current;
                        if (kv.Key == null) continue;
                        var c = kv.Key.nodeCoord;
                        lines.Add(c.x + "," + c.y + "," + c.z + ":" + Doors(kv.Value));
                    }
                }
                coverage += lines.Count;
                // A recorder without an interactable is written with id -1.
                camLines.Add(string.Format("{0} {1} {2:x16}", rec.interactable?.id ?? -1, lines.Count, Fingerprint(lines)));
            }
        }
        // Sorting both lists lets files from a cache load and a game load be compared line by
        // line.
        roomLines.Sort(System.StringComparer.Ordinal);
        camLines.Sort(System.StringComparer.Ordinal);
        // The tag keeps the two kinds of load in separate files rather than overwriting each
        // other.
        string tag = RoomCache.Restored ? "cache" : "game";
        File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "loadfix-rooms-" + tag + ".txt"), roomLines);
        File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "loadfix-cameras-" + tag + ".txt"), camLines);
        Plugin.L.LogInfo($"[LOADFIX] fingerprints ({tag}): {done} rooms finished, {skipped} not needed yet, {entries} entries, {sharedEntries} for replaced rooms; {camLines.Count} cameras, {coverage} nodes covered, {(Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency:0} ms");
    }
}

[HarmonyPatch(typeof(GeometryCullingController), nameof(GeometryCullingController.Update))]
internal static class BackgroundWatch
{
    private static float next;
    private static int last = -1;
    private static void Postfix(GeometryCullingController __instance)
    {
        // Any exception is dropped so the game's Update goes on.
        try
        {
            // Unscaled time, so a paused or sped-up game still logs at most once every 60 real
            // seconds.
            if (UnityEngine.Time.unscaledTime < next) return;
            next = UnityEngine.Time.unscaledTime + 60f;
            int now = __instance.roomsCalculated;
            // last starts at -1, so the first check always logs unless the count is -1.
            if (now == last) return;
            last = now;
            Plugin.L.LogInfo($"[LOADFIX] room queue: {now} done, {__instance.toCalculateList?.Count ?? 0} on the list, working {__instance.asyncCullingTreeActive}; {Breakers.Summary()}");
        }
        catch { }
    }
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.TriggerStartEvent))]
internal static class LoadReport
{
    /// <summary>
    /// Later steps each have their own try, so a failing step leaves the rest to run; fingerprints
    /// come last.
    /// </summary>
    private static void Postfix()
    {
        Plugin.L.LogInfo("[LOADFIX] room data: " + RoomCache.Status);
        Plugin.L.LogInfo("[LOADFIX] " + FactLookup.Summary());
        Plugin.L.LogInfo("[LOADFIX] " + Breakers.Summary());
        if (TreeCheck.Enabled)
        {
            try { Plugin.L.LogInfo("[LOADFIX] " + FactLookup.Check()); }
            catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] fact check: " + e.Message); }
        }
        Plugin.L.LogInfo($"[LOADFIX] DensityMod's search: skipped {DensitySkip.Skipped} times, allowed {DensitySkip.Allowed}");
        try { PlayGate.Arrive(); } catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] play fixes: " + e.Message); }
        try { Measure.LoadDone(); } catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] load times: " + e.Message); }
        if (!Fixes.On) Plugin.L.LogInfo("[LOADFIX] this load ran with all fixes switched off");
        if (TreeCheck.Enabled) { try { TreeCheck.Run(); } catch (Exception e) { Plugin.L.LogWarning("[LOADFIX] fingerprints: " + e); } }
    }
}

/// <summary>
/// Entries for the game's quick menu. They are listed only while a game is in play.
/// </summary>
public static class QuickMenuHook
{
    /// <summary>
    /// Measure.Enabled is required too, so with measuring off the entries stay hidden even in play.
    /// </summary>
    private static bool InGame => Measure.Enabled && SessionData.Instance != null && SessionData.Instance.startedGame && Player.Instance != null;

    /// <summary>
    /// An entry's text is computed on each call and is null outside play; the host's menu command
    /// drops entries whose text is null.
    /// </summary>
    public static IEnumerable<(string key, Func<string> text, Action run)> Entries()
    {
        yield return ("loadfix.report", () => InGame ? "Faster Loading: write report" : null, () => Plugin.WriteReport("Quick Menu"));
        yield return ("loadfix.compare", () => InGame ? "Faster Loading: fixes on/off" : null, () => Plugin.SwitchFixes("Quick Menu"));
    }
}
