// Stand-in for Il2CppSystem, the game's own copy of the .NET base types as Il2CppInterop wraps them.
// Objects are equal when they are the same native object. A List keeps its native layout in step
// on every change: the items array's pointer at 16 and the size at 24.
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem
{
    /// <summary>
    /// Only a setter is exposed by this stub's Dictionary indexer, while the real Il2CppSystem
    /// Dictionary indexer can also be read, so code run against it has to use TryGetValue to look
    /// up values.
    /// </summary>
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public override bool Equals(object o) => o is Il2CppObjectBase b && b.Pointer == Pointer;
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public static class GC
    {
        public static int CollectionCount(int generation) => System.GC.CollectionCount(generation);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private const int Items = 16, Size = 24;
        private static readonly bool Objects = typeof(Il2CppObjectBase).IsAssignableFrom(typeof(T));
        private readonly System.Collections.Generic.List<T> items;

        public List() : this(4) { }
        public List(int capacity)
        {
            items = new System.Collections.Generic.List<T>(capacity);
            Grow(Math.Max(capacity, 4));
        }

        public int Count => items.Count;

        public T this[int i]
        {
            get => items[i];
            set { items[i] = value; Write(i); }
        }

        public void Add(T item)
        {
            items.Add(item);
            Write(items.Count - 1);
            Marshal.WriteInt32(Pointer, Size, items.Count);
        }

        public void RemoveAt(int i)
        {
            items.RemoveAt(i);
            for (int j = i; j <= items.Count; j++) Write(j);
            Marshal.WriteInt32(Pointer, Size, items.Count);
        }

        public bool Remove(T item)
        {
            int i = items.IndexOf(item);
            if (i < 0) return false;
            RemoveAt(i);
            return true;
        }

        public void Clear()
        {
            for (int j = 0; j < items.Count; j++) Write(j, clear: true);
            items.Clear();
            Marshal.WriteInt32(Pointer, Size, 0);
        }


        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => items.GetEnumerator();

        private Il2CppReferenceArray<Il2CppObjectBase> array;

        private void Grow(int capacity)
        {
            // This stub mirrors elements into native memory only when T is an Il2CppObjectBase
            // type; for value types it leaves the items pointer unset, unlike the real List, which
            // keeps every element in its native array.
            if (!Objects) return;
            var old = array;
            array = new Il2CppReferenceArray<Il2CppObjectBase>(capacity);
            Marshal.WriteIntPtr(Pointer, Items, array.Pointer);
            if (old != null) for (int j = 0; j < items.Count; j++) Write(j);
        }

        // Slot i of the native array, or a cleared slot past the end.
        private void Write(int i, bool clear = false)
        {
            if (!Objects) return;
            if (i >= array.Length) Grow(array.Length * 2);
            array[i] = clear || i >= items.Count ? null : items[i] as Il2CppObjectBase;
        }
    }

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> map = new();
        public int Count => map.Count;
        public TValue this[TKey key] { set => map[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => map.TryGetValue(key, out value);
        public System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator GetEnumerator() => map.GetEnumerator();
    }

    public class HashSet<T> : Object
    {
        private readonly System.Collections.Generic.HashSet<T> set = new();
        public bool Add(T item) => set.Add(item);
        public System.Collections.Generic.HashSet<T>.Enumerator GetEnumerator() => set.GetEnumerator();
    }
}
