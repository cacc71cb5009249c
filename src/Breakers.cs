using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace SoDLoadFix
{
    // A breaker that has no object yet is looked up in the game's object directory by id.
    // When the id is not in the directory, an empty list is given instead, so the search
    // finds nothing without walking the whole directory.
    internal static class Breakers
    {
        /// <summary>
        /// Ids read from the game's directory so far. An id here only lets the game's own search
        /// run, so an id left over from a removed object costs one search, not a wrong answer.
        /// </summary>
        static readonly HashSet<int> ids = new HashSet<int>();
        static Il2CppSystem.Collections.Generic.List<Interactable> real;     // The game's list while an empty one is given
        static nint listSeen;
        static nint lastItem;
        /// <summary>
        /// How many slots of listSeen have been read; lastItem is the pointer that was in the last
        /// of them.
        /// </summary>
        static int read;
        static long skipped;
        static long searched;
        static long rereads;
        static long audited;
        static long wrong;
        internal static bool Audit;
        static bool layoutChecked, layoutOk;

        // How a List<Interactable> lays out: its items array and its count sit 16 and 24 bytes in,
        // an array's first item 32 bytes in, and an object's id 16 bytes in.
        const int ListItems = 16;
        const int ListSize = 24;
        const int ArrayFirst = 32;
        const int ObjectId = 16;

        /// <summary>
        /// Slots are pointer-sized and follow the array header. On 64-bit, slot 3 is at 32 + 3 × 8
        /// = 56.
        /// </summary>
        static nint ItemAt(nint array, int i)
            => Marshal.ReadIntPtr(array, ArrayFirst + i * IntPtr.Size);

        // Read the layout once instead of trusting it on faith. On a game that lays this out differently
        // the searches are left as the game has them, with the reason in the log once.
        static bool Layout(Il2CppSystem.Collections.Generic.List<Interactable> list)
        {
            if (layoutChecked) return layoutOk;
            int n = list.Count;
            if (n == 0) return false;   // not decided on an empty one, there is nothing to look at
            // Set before the checks, so a layout that fails is not checked again.
            layoutChecked = true;
            long size = Marshal.ReadInt32(list.Pointer, ListSize);
            nint a = Marshal.ReadIntPtr(list.Pointer, ListItems);
            Interactable last = list[n - 1];
            // The raw count, the last slot and the last object's id must all agree with what the
            // game itself reports.
            layoutOk = size == n && last != null &&
                ItemAt(a, n - 1) == last.Pointer && Marshal.ReadInt32(last.Pointer, ObjectId) == last.id;
            if (!layoutOk) Plugin.L.LogWarning(
                "[LOADFIX] this game version lays out its lists differently, breaker searches left as they are");
            return layoutOk;
        }

        // Which ids the game's directory holds right now. What was read last time is not read
        // again unless the list changed under it: only what came after it, which is read as
        // numbers rather than through the game's objects.
        static void Catch(Il2CppSystem.Collections.Generic.List<Interactable> list)
        {
            long size = Marshal.ReadInt32(list.Pointer, ListSize);
            nint a = Marshal.ReadIntPtr(list.Pointer, ListItems);
            // Everything is read again when the list is another object, has shrunk, or no longer
            // holds the last read item in its slot. With read at 10 and a size of 8, all 8 slots
            // are read again.
            if (list.Pointer != listSeen || size < read || (read > 0 && ItemAt(a, read - 1) != lastItem))
            {
                ids.Clear();
                read = 0;
                listSeen = list.Pointer;
                rereads++;
            }
            while (read < size)
            {
                nint n = ItemAt(a, read);
                // An empty slot adds no id but still counts as read.
                if (n != IntPtr.Zero) ids.Add(Marshal.ReadInt32(n, ObjectId));
                read++;
            }
            lastItem = size > 0 ? ItemAt(a, read - 1) : IntPtr.Zero;
        }

        internal readonly struct Swap
        {
            // Null when nothing was swapped; otherwise the list to put back afterwards.
            public readonly Il2CppSystem.Collections.Generic.List<Interactable> Back;
            public Swap(Il2CppSystem.Collections.Generic.List<Interactable> back) => Back = back;
        }

        // unset is whether this breaker has no object yet. Anything that is not the game's
        // main thread is left alone, since the swap changes a shared place.
        internal static Swap Before(bool unset, int id)
        {
            // A breaker that already has its object is never swapped for.
            if (!unset || !Plugin.BreakerFix.Active || Environment.CurrentManagedThreadId != Plugin.MainThread)
                return default;
            CityData c = CityData.Instance;
            var list = c?.interactableDirectory;
            if (list == null) return default;
            // The empty list stands in for the game's one; while it is in place, the game's
            // own list is the one to search.
            bool ours = list.Pointer == nothing.Pointer;
            // When the empty list was left in place, the list saved on an earlier call is the
            // game's.
            var real = ours ? Breakers.real : list;
            // Kept so that Settle and later calls can put the game's list back.
            Breakers.real = real;
            if (!Layout(real)) return default;     // read the layout rather than trust it, and decide once
            Catch(real);
            if (ids.Contains(id))                  // there: let the game search
            {
                searched++;
                // The game's list is already in place, so there is nothing to swap.
                if (!ours) return default;
                // The game's list goes in for this search. The finalizer brings the empty one
                // back.
                c.interactableDirectory = real;
                return new Swap(list);
            }
            skipped++;
            // With Audit on, every 200th skip is checked against the full list.
            if (Audit && skipped % 200 == 0) Check(real, id);
            // The empty list is already in place, so there is nothing to change.
            if (ours) return default;
            // The game's search then walks no objects. The finalizer puts the game's list back.
            c.interactableDirectory = nothing;
            return new Swap(list);
        }

        // Put the game's list back if the empty one was left in place.
        internal static string Settle()
        {
            CityData c = CityData.Instance;
            var list = c?.interactableDirectory;
            if (list == null) return "no object list";
            if (list.Pointer != nothing.Pointer) return "object list is the game's (" + list.Count + " objects)";
            if (real != null) { c.interactableDirectory = real; return "object list was the empty one, put back"; }
            return "object list was the empty one, nothing to put back";
        }

        internal static void After(Swap s)
        {
            // This runs as a finalizer, so the list goes back even when the game's search throws.
            if (s.Back != null) CityData.Instance.interactableDirectory = s.Back;
        }

        // Every so many skips: is the id there after all? Reads the game's list directly and
        // compares the id where it lives.
        static void Check(Il2CppSystem.Collections.Generic.List<Interactable> list, int id)
        {
            audited++;
            long size = Marshal.ReadInt32(list.Pointer, ListSize);
            nint a = Marshal.ReadIntPtr(list.Pointer, ListItems);
            // A match means an id that was skipped was in the list after all.
            for (long i = 0; i < size; i++)
            {
                nint n = Marshal.ReadIntPtr(a, ArrayFirst + (int)i * IntPtr.Size);
                if (n != IntPtr.Zero && Marshal.ReadInt32(n, ObjectId) == id) { wrong++; return; }
            }
        }

        internal static string Summary() =>
            $"breaker searches: {skipped} skipped, {searched} searched, list read {rereads} times, "
            + $"{ids.Count} ids; checked {audited} skips, {wrong} wrong";

        internal static void Apply(Harmony h, FixInfo fix)
        {
            fix.PatchClass(h, typeof(AddressSecurity));
            fix.PatchClass(h, typeof(AddressLights));
            fix.PatchClass(h, typeof(AddressDoors));
            fix.PatchClass(h, typeof(FloorSecurity));
            fix.PatchClass(h, typeof(FloorLights));
            fix.PatchClass(h, typeof(FloorDoors));
        }

        [HarmonyPatch(typeof(NewAddress), "GetBreakerSecurity")]
        internal static class AddressSecurity
        {
            static void Prefix(NewAddress __instance, out Swap __state) =>
                __state = Before(__instance.breakerSecurity == null, __instance.breakerSecurityID);
            static void Finalizer(Swap __state) => After(__state);
        }

        [HarmonyPatch(typeof(NewAddress), "GetBreakerLights")]
        internal static class AddressLights
        {
            static void Prefix(NewAddress __instance, out Swap __state) =>
                __state = Before(__instance.breakerLights == null, __instance.breakerLightsID);
            static void Finalizer(Swap __state) => After(__state);
        }

        [HarmonyPatch(typeof(NewAddress), "GetBreakerDoors")]
        internal static class AddressDoors
        {
            static void Prefix(NewAddress __instance, out Swap __state) =>
                __state = Before(__instance.breakerDoors == null, __instance.breakerDoorsID);
            static void Finalizer(Swap __state) => After(__state);
        }

        [HarmonyPatch(typeof(NewFloor), "GetBreakerSecurity")]
        internal static class FloorSecurity
        {
            static void Prefix(NewFloor __instance, out Swap __state) =>
                __state = Before(__instance.breakerSecurity == null, __instance.breakerSecurityID);
            static void Finalizer(Swap __state) => After(__state);
        }

        [HarmonyPatch(typeof(NewFloor), "GetBreakerLights")]
        internal static class FloorLights
        {
            static void Prefix(NewFloor __instance, out Swap __state) =>
                __state = Before(__instance.breakerLights == null, __instance.breakerLightsID);
            static void Finalizer(Swap __state) => After(__state);
        }

        [HarmonyPatch(typeof(NewFloor), "GetBreakerDoors")]
        internal static class FloorDoors
        {
            static void Prefix(NewFloor __instance, out Swap __state) =>
                __state = Before(__instance.breakerDoors == null, __instance.breakerDoorsID);
            static void Finalizer(Swap __state) => After(__state);
        }

        /// <summary>
        /// A single instance, compared by pointer to tell whether the empty list is in place.
        /// </summary>
        static readonly Il2CppSystem.Collections.Generic.List<Interactable> nothing = new();     // The empty list, while one is being put in
    }
}
