using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace SoDLoadFix
{
    // The game loads the contents of the rooms on its waiting list a set number a frame, in the
    // order they were put on it. This works the list itself instead, for a time budget a frame:
    // rooms near the player and rooms that have waited too long first, then the nearest.
    internal static class RoomLoading
    {
        internal static FixInfo Fix;
        internal static float BudgetMs = 3f;      // Time the rooms are allowed a frame
        internal static float MaxDelayMs = 200f;  // A room that waited longer goes first
        internal static float NearMetres = 8f;    // A room closer to the player goes first

        static int savedPerFrame = -1;
        static long frames, loaded, first, cutShort;
        internal static int GameValue = -1;       // The game's own rooms a frame, put back by SwitchCheck

        /// <summary>When each waiting room was first seen on the list, by its native pointer.</summary>
        static readonly Dictionary<nint, long> waitingSince = new Dictionary<nint, long>();

        internal static void Attach(Harmony h)
        {
            string why = Fixes.Missing(
                (typeof(ObjectPoolingController), "LateUpdate", null),
                (typeof(ObjectPoolingController), "roomStuffQueuedToLoad", null),
                (typeof(ObjectPoolingController), "roomsLoadedPerFrame", null),
                (typeof(NewRoom), "LoadRoomStuff", Type.EmptyTypes),
                (typeof(NewRoom), "position", null),
                (typeof(Player), "position", null));
            if (why != null)
            {
                Fix.Status = "off: the game has no " + why;
                Plugin.L.LogWarning("[LOADFIX] room content nearest first off: the game has no " + why);
                return;
            }
            Fix.Patch(h, AccessTools.Method(typeof(ObjectPoolingController), "LateUpdate"),
                prefix: AccessTools.Method(typeof(RoomLoading), nameof(Prefix)),
                finalizer: AccessTools.Method(typeof(RoomLoading), nameof(Finalizer)));
            Fix.Attached = true;
            Fix.Status = "on";
        }

        /// <summary>Forgets the rooms of the last city.</summary>
        internal static void Reset() => waitingSince.Clear();

        static void Prefix(ObjectPoolingController __instance)
        {
            // Cleared first, so an early return leaves the finalizer nothing to put back.
            savedPerFrame = -1;
            if (!Fix.Active) return;
            try
            {
                SessionData s = SessionData.Instance;
                if (s == null || !s.play) return;
                var queue = __instance.roomStuffQueuedToLoad;
                if (queue == null) return;
                int n = __instance.roomsLoadedPerFrame;
                // Only a positive value is kept as the game's own.
                if (n > 0) GameValue = n;
                if (queue.Count > 0) Work(queue);
                savedPerFrame = n;
                // With the count at zero, the game's LateUpdate loads no room a second time.
                __instance.roomsLoadedPerFrame = 0;
            }
            catch (Exception ex)
            {
                Fix.Status = "off after an error: " + ex.Message;
                Fix.Overlap = true;
                Plugin.L.LogWarning("[LOADFIX] room content nearest first turned itself off: " + ex);
            }
        }

        static void Finalizer(ObjectPoolingController __instance)
        {
            if (savedPerFrame < 0) return;
            // This runs after the game's LateUpdate, even when it throws, so the game's count is
            // always put back.
            __instance.roomsLoadedPerFrame = savedPerFrame;
            savedPerFrame = -1;
        }

        // One room after another until the budget is spent, at least one a frame.
        static void Work(Il2CppSystem.Collections.Generic.List<NewRoom> queue)
        {
            long start = Stopwatch.GetTimestamp();
            long budget = (long)(BudgetMs * Stopwatch.Frequency / 1000d);
            long late = (long)(MaxDelayMs * Stopwatch.Frequency / 1000d);
            var player = Player.Instance;
            Vector3 at = player != null ? player.position : default;
            int done = 0;
            while (queue.Count > 0)
            {
                if (done > 0 && Stopwatch.GetTimestamp() - start >= budget) { cutShort++; break; }
                // Near or overdue rooms in the game's order, else the nearest.
                int pick = -1;
                bool urgent = false;
                float nearest = float.MaxValue;
                for (int i = 0; i < queue.Count && !urgent; i++)
                {
                    NewRoom r = queue[i];
                    if (r == null) { pick = i; break; }
                    if (!waitingSince.TryGetValue(r.Pointer, out long since)) waitingSince[r.Pointer] = since = start;
                    float d = Vector3.Distance(r.position, at);
                    urgent = d < NearMetres || start - since > late;
                    if (urgent || d < nearest) { pick = i; nearest = d; }
                }
                NewRoom room = queue[pick];
                queue.RemoveAt(pick);
                if (room == null) continue;
                waitingSince.Remove(room.Pointer);
                room.LoadRoomStuff();
                loaded++;
                if (urgent) first++;
                done++;
            }
            frames++;
        }

        internal static string Summary() => frames == 0 ? "room content: not used yet"
            : $"room content: {loaded} rooms loaded over {frames} frames, {first} first as near or overdue, "
              + $"cut short by time in {cutShort} frames";
    }
}
