using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDLoadFix;

/// <summary>
/// Keeps the result of the room calculation from one load of a city to the next.
/// Every time a city is loaded, the game works out, for each room, which other
/// rooms can be seen from it. That result is written to a file after a load and
/// put back before the next load of the same city.
///
/// What is kept is only used if the city file, the game build and the other mods
/// are the same as when it was written; otherwise the game works the rooms out
/// itself, as before.
///
/// The rooms are kept by where they are in the city's list of rooms, together with
/// their id, and a copy whose rooms do not line up with the city is not used. Links
/// to rooms that are not in the city's list are left out when the copy is written.
/// </summary>
[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.Finalized))]
internal static class RoomCache
{
    private const int Format = 3;   // 3: the other doors a calculation used are kept too

    internal static bool Restored;
    internal static string Status = "not used";

    private static string path;
    private static string key;
    internal static int SavedRooms;

    /// <summary>The four other sets of a room. 0 adjacent rooms, 1 rooms above,
    /// 2 rooms below, 3 rooms not occluded for sound.</summary>
    private static Il2CppSystem.Collections.Generic.HashSet<NewRoom> Set(NewRoom room, int which)
    {
        return which switch
        {
            0 => room.adjacentRooms,
            1 => room.aboveRooms,
            2 => room.belowRooms,
            _ => room.nonAudioOccludedRooms
        };
    }

    /// <summary>Runs just before the game works the rooms out, and puts the kept copy back if it can.</summary>
    private static void Prefix()
    {
        // Everything from the previous load is cleared first, so that a load that stops early
        // leaves no path or key behind for Postfix or FullRoomSave to write to.
        Restored = false;
        key = null;
        path = null;
        SavedRooms = 0;
        var t0 = Stopwatch.GetTimestamp();

        if (!Plugin.RoomFix.Active)
        {
            Status = "switched off for this load";
            return;
        }

        try
        {
            var cc = CityConstructor.Instance;
            if (cc == null || cc.generateNew)
            {
                Status = "new city, nothing to read";
                return;
            }
            var file = RestartSafeController.Instance?.loadCityFileInfo;
            if (file == null) { Status = "no city file"; return; }

            // Whatever could change what the game works out. For the city: its
            // name, size and time, from the city file it will read. For the game:
            // its build. For the mods: the size of every other mod's file, so that
            // one changed since sets it aside. This mod's own file is left out: it
            // only changes what is done, not what is computed.
            var plugins = IL2CPPChainloader.Instance.Plugins;
            // Sorted with ordinal comparison, so the key does not depend on the order in which the
            // plugins were loaded.
            var mods = string.Join(";", plugins.Where(p => p.Key != "alnotra.sod.loadfix" && !p.Key.StartsWith("alnotra.dev."))
                .Select(p => p.Key + "=" +
                    new FileInfo(p.Value.Location).Length)
                .OrderBy(x => x, StringComparer.Ordinal));
            // For example "Town.sod|52000|638000000000000000|1234|other.mod=80000". A copy is only
            // read back when this whole text is the same.
            key = file.Name + "|" + file.Length + "|" + file.LastWriteTimeUtc.Ticks + "|" + Game.Instance.buildID + "|" + mods;

            // Each character not allowed in a file name becomes '_', so "a:b" becomes "a_b". Two
            // names that differ only there share a file, but the key still keeps one city's copy
            // from being used for the other.
            var safe = new string(file.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            path = Path.Combine(Paths.CachePath, "alnotra.loadfix", safe + ".rooms");

            if (!File.Exists(path)) { Status = "first load of this city"; return; }

            var (rooms, entries, why) = Restore(path, key);
            if (why != null) { Status = "kept data not used: " + why; return; }
            Restored = true;
            SavedRooms = rooms;
            Status = $"read back {rooms} rooms, {entries} entries, {(Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency:0} ms";
        }
        catch (Exception e) { Status = "could not read: " + e.Message; }
    }

    /// <summary>Runs once the game has worked the rooms out, and keeps them if nothing was put back.</summary>
    private static void Postfix()
    {
        // A copy that was rejected or could not be read leaves Restored false with path and key
        // set, so it is replaced by a fresh one here.
        if (Restored || path == null || key == null) return;
        var t0 = Stopwatch.GetTimestamp();
        try
        {
            Status = Status + "; " + Save(path, key) + $", {(Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency:0} ms";
        }
        catch (Exception e) { Status = Status + "; could not keep: " + e.Message; }
    }

    /// <summary>One room as it was read from the kept copy.</summary>
    private sealed class RoomRecord
    {
        public int Index, Id;
        public readonly List<(int Index, int Id, int[][] Lists)> Others = [];
        public int[] Doors = [];
        public readonly (int Index, int Id)[][] Sets = new (int, int)[SetCount][];
    }

    /// <summary>
    /// Reads the kept copy and puts it back; the last item says why, if it could not.
    /// </summary>
    private static (int rooms, long entries, string why) Restore(string file, string wanted)
    {
        var rooms = CityData.Instance.roomDirectory;
        RoomRecord[] read;
        long entries;
        NewRoom[] byIndex;
        int done;

        using (var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(file))))
        {
            // The header is read in the order Writer.Finish writes it: format, key, number of
            // rooms in the city, then the number of records.
            if (reader.ReadInt32() != Format) return (0, 0, "older format");
            if (reader.ReadString() != wanted) return (0, 0, "the city, the game or the mods changed");
            if (reader.ReadInt32() != rooms.Count) return (0, 0, "different number of rooms");

            // Everything is read into memory first, and nothing is changed until
            // it is all known to be usable: a copy half read, or from a city that
            // has since changed, must not be used.
            read = new RoomRecord[reader.ReadInt32()];
            entries = 0;
            for (var i = 0; i < read.Length; i++)
            {
                var r = read[i] = new RoomRecord { Index = reader.ReadInt32(), Id = reader.ReadInt32() };
                var n = reader.ReadInt32();
                for (var j = 0; j < n; j++)
                {
                    var oi = reader.ReadInt32();
                    var oid = reader.ReadInt32();
                    var lists = new int[reader.ReadInt32()][];
                    for (var k = 0; k < lists.Length; k++)
                    {
                        var len = reader.ReadInt32();
                        // A length of -1 stands for an entry without a door list. It stays null
                        // here and is put back as null.
                        if (len < 0) continue;
                        var list = lists[k] = new int[len];
                        for (var l = 0; l < len; l++) list[l] = reader.ReadInt32();
                    }
                    // Counts tree entries, not doors.
                    entries += lists.Length;
                    r.Others.Add((oi, oid, lists));
                }
                r.Doors = new int[reader.ReadInt32()];
                for (var j = 0; j < r.Doors.Length; j++) r.Doors[j] = reader.ReadInt32();
                for (var s = 0; s < SetCount; s++)
                {
                    var set = r.Sets[s] = new (int, int)[reader.ReadInt32()];
                    for (var j = 0; j < set.Length; j++)
                        set[j] = (reader.ReadInt32(), reader.ReadInt32());
                }
            }

            byIndex = [.. rooms];
            foreach (var r in read)
            {
                // Every index, both for the room and for each room it links to, must still point
                // to a room with the same id. Any mismatch rejects the whole copy before anything
                // has been changed.
                if (r.Index < 0 || r.Index >= byIndex.Length || byIndex[r.Index] == null || byIndex[r.Index].roomID != r.Id)
                    return (0, 0, "rooms do not line up");
                foreach (var o in r.Others)
                    if (o.Index < 0 || o.Index >= byIndex.Length || byIndex[o.Index] == null || byIndex[o.Index].roomID != o.Id)
                        return (0, 0, "rooms do not line up");
                foreach (var set in r.Sets)
                    foreach (var (index, id) in set)
                        if (index < 0 || index >= byIndex.Length || byIndex[index] == null || byIndex[index].roomID != id)
                            return (0, 0, "rooms do not line up");
            }
            done = 0;
            foreach (var r in read)
            {
                var room = byIndex[r.Index];
                // Only rooms changed here count in done. That can be fewer than the records read,
                // and FullRoomSave compares against this number.
                if (room.completedTreeCull || room.loadedCullTreeFromSave) continue;   // already there, or handled some other way

                // An existing tree is kept. Entries for the same other room are replaced, not
                // merged.
                var tree = room.cullingTree ??= new Il2CppSystem.Collections.Generic.Dictionary<NewRoom, Il2CppSystem.Collections.Generic.List<NewRoom.CullTreeEntry>>();
                foreach (var o in r.Others)
                {
                    var list = new Il2CppSystem.Collections.Generic.List<NewRoom.CullTreeEntry>();
                    foreach (var l in o.Lists)
                    {
                        Il2CppSystem.Collections.Generic.List<int> req = null;
                        if (l != null)
                        {
                            req = new Il2CppSystem.Collections.Generic.List<int>();
                            foreach (var d in l) req.Add(d);
                        }
                        list.Add(new NewRoom.CullTreeEntry(req));
                    }
                    tree[byIndex[o.Index]] = list;
                }
                var doors = room.doorCheckSet ?? (room.doorCheckSet = new Il2CppSystem.Collections.Generic.HashSet<int>());
                foreach (var d in r.Doors) doors.Add(d);

                for (var s = 0; s < SetCount; s++)
                {
                    var set = Set(room, s);
                    // If the room has no such set, the kept rooms for it are dropped.
                    if (set != null)
                        foreach (var (index, _) in r.Sets[s])
                            set.Add(byIndex[index]);
                }
                // Marks the room as finished so that the game does not work it out again. Writer
                // still includes such rooms, so a later full copy holds them too.
                room.completedTreeCull = true;
                done++;
            }
        }
        return (done, entries, null);
    }

    private static string Save(string file, string keyText)
    {
        var writer = new Writer();
        // With a budget of long.MaxValue, Out never returns true, so the first Step call does all
        // the work.
        while (!writer.Step(long.MaxValue)) { }
        var bytes = writer.Finish(keyText);
        WriteFile(file, bytes);
        // FullRoomSave only writes again when it has more rooms than this.
        SavedRooms = writer.Rooms;
        return writer.Describe(bytes.Length);
    }

    private const int SetCount = 4;

    /// <summary>Collects the copy in pieces, so that it can be done a little at a
    /// time while the player is playing instead of all at once.</summary>
    internal sealed class Writer
    {
        private readonly BinaryWriter b;
        private readonly Il2CppSystem.Collections.Generic.List<NewRoom> directory = CityData.Instance.roomDirectory;
        /// <summary>
        /// Keyed by the native pointer, so the lookup is by the game object and not by whichever
        /// managed wrapper was handed back.
        /// </summary>
        private readonly Dictionary<nint, int> indexOf = [];
        private readonly MemoryStream body = new();
        private int indexedUpTo, next;
        private int leftOut, doorCount, linked;
        private long entries;

        public int Rooms;

        public Writer() => b = new BinaryWriter(body);

        /// <summary>Does a little; true when there is nothing left to do.</summary>
        public bool Step(long budget)
        {
            var started = Stopwatch.GetTimestamp();
            // The budget is in Stopwatch ticks, not milliseconds.
            bool Out() => budget != long.MaxValue && Stopwatch.GetTimestamp() - started >= budget;

            // Every room is indexed before any is written. Otherwise a link to a room later in the
            // list would not be found and would be left out.
            while (indexedUpTo < directory.Count)
            {
                var r = directory[indexedUpTo];
                // Null rooms get no index, so links to them are left out.
                if (r != null) indexOf[r.Pointer] = indexedUpTo;
                // The clock is only read every 256 rooms here and every 32 rooms below, for
                // example at 256 and 512, so a step can run a little past its budget.
                if ((++indexedUpTo & 255) == 0 && Out()) return false;
            }
            while (next < directory.Count)
            {
                WriteRoom(next);
                if ((++next & 31) == 0 && Out()) return false;
            }
            return true;
        }

        private void WriteRoom(int i)
        {
            var r = directory[i];
            // Only the rooms the game has finished working out on its own, and
            // not ones put back from last time or dealt with by the mods, so
            // that none of them is done twice.
            if (r == null || !r.completedTreeCull || r.loadedCullTreeFromSave) return;
            var tree = r.cullingTree;
            if (tree == null) return;

            var others = new List<(int Index, int Id, Il2CppSystem.Collections.Generic.List<NewRoom.CullTreeEntry> List)>();
            foreach (var kv in tree)
            {
                // Empty values are skipped without being counted as left out.
                if (kv.Value == null) continue;
                if (kv.Key == null || !indexOf.TryGetValue(kv.Key.Pointer, out var j)) { leftOut++; continue; }
                others.Add((j, kv.Key.roomID, kv.Value));
            }

            // The order of these writes must match the reads in Restore exactly.
            b.Write(i);
            b.Write(r.roomID);
            b.Write(others.Count);
            foreach (var (j, id, list) in others)
            {
                b.Write(j);
                b.Write(id);
                b.Write(list.Count);
                for (var k = 0; k < list.Count; k++)
                {
                    var req = list[k]?.requiredOpenDoors;
                    if (req == null) b.Write(-1);
                    else
                    {
                        b.Write(req.Count);
                        for (var l = 0; l < req.Count; l++) b.Write(req[l]);
                    }
                }
                entries += list.Count;
            }
            // The doors are copied first so that their count can be written ahead of them.
            var doors = new List<int>();
            var dcs = r.doorCheckSet;
            if (dcs != null) foreach (var d in dcs) doors.Add(d);
            b.Write(doors.Count);
            foreach (var d in doors) b.Write(d);
            doorCount += doors.Count;

            for (var s = 0; s < SetCount; s++)
            {
                // Filtered before the count is written, so the count matches the pairs that
                // follow.
                var rooms = new List<(int Index, int Id)>();
                var set = Set(r, s);
                if (set != null)
                    foreach (var ar in set)
                    {
                        if (ar == null || !indexOf.TryGetValue(ar.Pointer, out var ai)) { leftOut++; continue; }
                        rooms.Add((ai, ar.roomID));
                    }
                b.Write(rooms.Count);
                foreach (var (ai, id) in rooms) { b.Write(ai); b.Write(id); }
                linked += rooms.Count;
            }
            Rooms++;
        }

        /// <summary>
        /// The header is built last because the number of records is only known once every room has
        /// been written.
        /// </summary>
        public byte[] Finish(string keyText)
        {
            b.Flush();
            using var all = new MemoryStream();
            using var head = new BinaryWriter(all);
            head.Write(Format);
            head.Write(keyText);
            head.Write(directory.Count);
            head.Write(Rooms);
            head.Flush();
            // Rewinds the body, which was left at its end, so that it is copied from the start.
            body.Position = 0;
            body.CopyTo(all);
            return all.ToArray();
        }

        public string Describe(long bytes) =>
            $"kept {Rooms} rooms, {entries} entries, {doorCount} doors, {linked} room links, {leftOut} links to rooms not in the city left out, {bytes / 1024} KB";
    }

    internal static string CurrentPath => path;
    internal static string CurrentKey => key;

    /// <summary>Writes to a temporary file first and then replaces the old one, so
    /// that a game that stops while the copy is being written does not leave a
    /// part-written copy behind to be used next time.</summary>
    internal static void WriteFile(string file, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // A ".new" file left over from a stopped write is simply overwritten.
        var temp = file + ".new";
        File.WriteAllBytes(temp, bytes);
        // File.Move cannot replace a file here, so the old one is deleted first. A stop between
        // the two steps leaves only the ".new" file, which is never read, and the next load counts
        // as a first load.
        if (File.Exists(file)) File.Delete(file);
        File.Move(temp, file);
    }
}

/// <summary>
/// While the city is being played, waits for the game to have worked out the rooms
/// still left, then keeps a copy of the whole room data, so that the next load of
/// the city starts from it.
///
/// The game is checked every 10 seconds. Once nothing is waiting and nothing is
/// being worked on, the copy is collected a little at a time, and written in the
/// background only if it holds more rooms than the copy kept before.
/// </summary>
internal static class FullRoomSave
{
    internal static bool Enabled = true;
    /// <summary>How long, in milliseconds, collecting may take each time, so that the
    /// game is not stopped for long.</summary>
    internal static float BudgetMs = 2f;
    internal static string Status = "not yet";

    private static RoomCache.Writer writer;
    private static string path, key;
    private static bool done;
    private static int quietChecks;
    private static float nextCheck;
    private static long started;

    internal static void Reset() { writer = null; done = false; quietChecks = 0; Status = "not yet"; }

    internal static void Tick()
    {
        // Turning this off drops any collection in progress.
        if (!Enabled || done || !Plugin.RoomFix.Active) { writer = null; return; }
        try
        {
            if (writer != null)
            {
                var session = SessionData.Instance;
                // the session ended, or a new one is starting, so there is nothing to go on with
                if (session == null || !session.startedGame) { writer = null; return; }
                // For example, 2 ms at a Frequency of 10,000,000 gives 20,000 ticks per call.
                if (!writer.Step((long)(BudgetMs * Stopwatch.Frequency / 1000.0))) return;
                var w = writer;
                writer = null;
                // Set before writing, so this happens at most once until Reset is called.
                done = true;
                if (w.Rooms <= RoomCache.SavedRooms)
                {
                    Status = $"nothing new ({w.Rooms} rooms, {RoomCache.SavedRooms} kept before)";
                    return;
                }
                // Finish runs on the game's thread. The task below only gets bytes and strings
                // copied into locals, so a later Reset or load cannot change what it writes.
                var bytes = w.Finish(key);
                var file = path;
                var describe = w.Describe(bytes.Length);
                var ms = (Stopwatch.GetTimestamp() - started) * 1000.0 / Stopwatch.Frequency;
                var saved = w.Rooms;
                Status = "writing";
                Task.Run(() =>
                {
                    try
                    {
                        RoomCache.WriteFile(file, bytes);
                        // Raised only after the file has been written.
                        RoomCache.SavedRooms = saved;
                        Status = describe + $", collected over {(ms / 1000):0.0} s";
                        Plugin.L.LogInfo("[LOADFIX] whole city room data: " + Status);
                    }
                    catch (Exception e)
                    {
                        Status = "could not keep: " + e.Message;
                        Plugin.L.LogWarning("[LOADFIX] whole city room data: " + e.Message);
                    }
                });
                return;
            }

            // Checked every 10 seconds by this clock.
            var now = Time.unscaledTime;   // not affected by the game's time scale
            if (now < nextCheck) return;
            nextCheck = now + 10f;

            var s = SessionData.Instance;
            if (s == null || !s.startedGame) return;
            if (RoomCache.CurrentPath == null || RoomCache.CurrentKey == null)
            {
                Status = "no city file for this load";
                done = true;
                return;
            }
            var gc = GeometryCullingController.Instance;
            if (gc == null) return;
            var waiting = gc.toCalculateList?.Count ?? 0;
            if (Measure.Enabled)
                Plugin.L.LogInfo($"[LOADFIX] room queue: {gc.roomsCalculated} done, {waiting} waiting, working {gc.asyncCullingTreeActive}");

            if (waiting > 0 || gc.asyncCullingTreeActive)
            {
                quietChecks = 0;
                Status = $"waiting for the game ({gc.roomsCalculated} rooms done, {waiting} to go)";
                return;
            }
            // If the game reports no rooms done, there is nothing to collect.
            if (gc.roomsCalculated <= 0) { Status = "nothing new to keep"; done = true; return; }
            // give anything that was only just finished a chance to be attached to its room
            if (++quietChecks < 2) return;

            // Taken when collecting starts, so the write goes to the file and key of the load the
            // rooms came from.
            path = RoomCache.CurrentPath;
            key = RoomCache.CurrentKey;
            writer = new RoomCache.Writer();
            started = Stopwatch.GetTimestamp();
            Status = "collecting";
        }
        catch (Exception e)
        {
            // After any error, nothing more is tried until Reset.
            writer = null;
            done = true;
            Status = "stopped: " + e.Message;
            Plugin.L.LogWarning("[LOADFIX] whole city room data: " + e.Message);
        }
    }
}
