/*
 * Stand-in for the IL2CPP bridge (Il2CppInterop): every bridged object has a stable Pointer, a
 * handle that the stand-in's runtime maps back to the object, and TryCast checks the managed type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("UnityEngine")]

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> live = new();
        private static long next = 0x10000;

        public IntPtr Pointer { get; private set; }

        protected Il2CppObjectBase() => Register(NewHandle());

        protected Il2CppObjectBase(IntPtr pointer) => Register(pointer);

        /// <summary>A handle no object holds yet, as the native runtime would allocate one.</summary>
        public static IntPtr NewHandle()
        {
            lock (live) return (IntPtr)(next += 16);
        }

        private void Register(IntPtr pointer)
        {
            Pointer = pointer;
            lock (live) live[pointer] = this;
        }

        /// <summary>The object behind a handle, or null.</summary>
        internal static Il2CppObjectBase? FromPointer(IntPtr pointer)
        {
            lock (live) return live.TryGetValue(pointer, out var o) ? o : null;
        }

        /// <summary>A shallow copy with a handle of its own, as the engine's Instantiate makes.</summary>
        internal Il2CppObjectBase Copy()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Register(NewHandle());
            return copy;
        }

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => new(GetType());
    }

    public class Type : Object
    {
        public Type(System.Type managed) => Managed = managed;

        /// <summary>The managed class this type stands for.</summary>
        public System.Type Managed { get; }

        public string Name => Managed.Name;
    }

    /// <summary>A bridged delegate: holds the managed delegate it was converted from.</summary>
    public class Delegate : Object
    {
        public System.Delegate? Managed { get; set; }
    }

    public class Action : Delegate
    {
        public void Invoke() => (Managed as System.Action)?.Invoke();

        public static Action operator +(Action? a, Action? b) =>
            new() { Managed = System.Delegate.Combine(a?.Managed, b?.Managed) };
    }

    public class Action<T> : Delegate
    {
        public void Invoke(T value) => (Managed as System.Action<T>)?.Invoke(value);
    }

    public class Exception : Object
    {
        public Exception(string message) => Message = message;

        public string Message { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> items = new();

        public int Count => items.Count;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(T item) => items.Add(item);

        public void Clear() => items.Clear();
    }
}
