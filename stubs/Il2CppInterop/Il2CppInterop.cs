// Stand-in for Il2CppInterop: every object lives in a block of native memory, as IL2CPP objects do.
// The block's first slot holds a handle to the object's first managed wrapper, so that a second
// wrapper made from the same pointer sees the same fields.
using System;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        public IntPtr Pointer { get; }
        /// <summary>The first wrapper of this native object; it holds the object's fields.</summary>
        protected Il2CppObjectBase Primary { get; }

        /// <summary>Bytes of native memory the object needs for the fields read from it raw.</summary>
        protected virtual int NativeSize => 32;

        protected Il2CppObjectBase()
        {
            Pointer = IL2CPP.Alloc(NativeSize);
            Primary = Adopt();
        }

        protected Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            Primary = Adopt();
        }

        private Il2CppObjectBase Adopt()
        {
            var handle = Marshal.ReadIntPtr(Pointer);
            if (handle != IntPtr.Zero && GCHandle.FromIntPtr(handle).Target is Il2CppObjectBase first) return first;
            Marshal.WriteIntPtr(Pointer, GCHandle.ToIntPtr(GCHandle.Alloc(this, GCHandleType.Weak)));
            return this;
        }

        public T TryCast<T>() where T : Il2CppObjectBase => Primary as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An IL2CPP array of object pointers: the elements start 32 bytes in, 8 bytes each.</summary>
    public sealed class Il2CppReferenceArray<T> : InteropTypes.Il2CppObjectBase where T : InteropTypes.Il2CppObjectBase
    {
        private const int First = 32;
        public readonly int Length;

        public Il2CppReferenceArray(int length) : base(IL2CPP.Alloc(First + length * IntPtr.Size)) => Length = length;

        public T this[int i]
        {
            set => Marshal.WriteIntPtr(Pointer, First + i * IntPtr.Size, value?.Pointer ?? IntPtr.Zero);
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>Makes the native object of a managed type used as a Unity component.</summary>
    public static class ClassInjector
    {
        public static IntPtr DerivedConstructorPointer<T>() => IL2CPP.Alloc(32);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        /// <summary>A box's data sits after its two-pointer header.</summary>
        public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj + 2 * IntPtr.Size;

        internal static unsafe IntPtr Alloc(int size) => (IntPtr)NativeMemory.AllocZeroed((nuint)size);
    }

    public class Il2CppException : Exception
    {
        public Il2CppException(IntPtr exception) : base("IL2CPP exception at 0x" + exception.ToString("x")) { }
    }
}
