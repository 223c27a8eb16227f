/*
 * Stand-in for the IL2CPP bridge's runtime (Il2CppInterop.Runtime): types by class, arrays,
 * delegate conversion, class injection, and native method calls. A native method is a handle that
 * the game stand-in registered with RegisterMethod; il2cpp_runtime_invoke calls it with the
 * argument pointers, and its result comes back boxed as IL2CPP boxes it: the value 16 bytes in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(System.Delegate managed) where T : Il2CppSystem.Delegate, new() =>
            new() { Managed = managed };
    }

    /// <summary>A native method as the game registers it: the instance and the argument pointers in,
    /// a boxed result (or zero) out.</summary>
    public unsafe delegate IntPtr NativeMethod(IntPtr instance, void** arguments);

    public static unsafe class IL2CPP
    {
        private static readonly Dictionary<IntPtr, NativeMethod> methods = new();

        /// <summary>Gives a native method its handle, for the game stand-in's method fields.</summary>
        public static IntPtr RegisterMethod(NativeMethod method)
        {
            var handle = Il2CppObjectBase.NewHandle();
            lock (methods) methods[handle] = method;
            return handle;
        }

        /// <summary>A value boxed as IL2CPP boxes it: a 16-byte object header, then the value.</summary>
        public static IntPtr Box<T>(T value) where T : unmanaged
        {
            var box = Marshal.AllocHGlobal(16 + sizeof(T));
            *(T*)(box + 16) = value;
            return box;
        }

        /// <summary>The bridged object behind a handle, or null.</summary>
        public static Il2CppObjectBase? PointerToObject(IntPtr pointer) => Il2CppObjectBase.FromPointer(pointer);

        public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase o) =>
            o?.Pointer ?? throw new NullReferenceException("null object handed to the IL2CPP runtime");

        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            NativeMethod? call;
            lock (methods) methods.TryGetValue(method, out call);
            try
            {
                if (call == null) throw new MissingMethodException($"no native method at 0x{method:X}");
                return call(obj, param);
            }
            catch (System.Exception e)
            {
                exc = new Il2CppSystem.Exception($"{e.GetType().Name}: {e.Message}").Pointer;
                return IntPtr.Zero;
            }
        }

        public static IntPtr il2cpp_object_unbox(IntPtr obj) => obj + 16;
    }

    public class Il2CppException : System.Exception
    {
        public Il2CppException(string message) : base(message) { }

        public static void RaiseExceptionIfNecessary(IntPtr returnedException)
        {
            if (returnedException == IntPtr.Zero) return;
            var e = Il2CppObjectBase.FromPointer(returnedException) as Il2CppSystem.Exception;
            throw new Il2CppException(e?.Message ?? "native exception");
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly T[] items;

        public Il2CppReferenceArray(long size) => items = new T[size];

        public Il2CppReferenceArray(T[] items) => this.items = items;

        public int Length => items.Length;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (registered) registered.Add(typeof(T));
        }

        public static bool IsTypeRegisteredInIl2Cpp(Type type)
        {
            lock (registered) return registered.Contains(type);
        }
    }
}
