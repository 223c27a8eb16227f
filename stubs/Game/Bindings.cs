/*
 * Stand-in for the game's data bindings (SI.Bindable): a tree of named nodes holding typed values,
 * and the two native Bind methods, registered with the bridge's runtime behind the fields that the
 * interop layer names them by. Binding hands the callback the node's value at once and returns the
 * binding's key.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;

namespace SI.Bindable
{
    public sealed class TypedValue : Il2CppSystem.Object
    {
        private readonly object? value;

        public TypedValue(Il2CppSystem.Object? value) => this.value = value;

        public TypedValue(string value) => this.value = value;

        public bool IsNull => value == null;

        public Il2CppSystem.Type? DataType => value == null ? null : new Il2CppSystem.Type(value.GetType());

        public Il2CppSystem.Object? Get() => value as Il2CppSystem.Object;

        public string? AsString() => value as string;

        public override bool Equals(object? other) => other is TypedValue t && Equals(value, t.value);

        public override int GetHashCode() => value?.GetHashCode() ?? 0;
    }

    public interface IReadOnlyNode
    {
        string Name { get; }
        TypedValue? Value { get; }
        Bindings.Key Key { get; }
        IReadOnlyNode? FirstChild { get; }
        IReadOnlyNode? NextSibling { get; }
    }

    public sealed class Node : Il2CppSystem.Object, IReadOnlyNode
    {
        private static ulong lastKey;
        private readonly List<Node> children = new();

        public Node(string name, TypedValue? value = null)
        {
            Name = name;
            Value = value;
            Key = new Bindings.Key(++lastKey);
        }

        public string Name { get; }
        public TypedValue? Value { get; }
        public Bindings.Key Key { get; }
        public Node? Parent { get; private set; }
        public IReadOnlyNode? FirstChild => children.Count > 0 ? children[0] : null;
        public IReadOnlyNode? NextSibling
        {
            get
            {
                int next = Parent?.children.IndexOf(this) + 1 ?? 0;
                return next > 0 && next < Parent!.children.Count ? Parent.children[next] : null;
            }
        }

        public Node Add(string name, TypedValue? value = null)
        {
            var child = new Node(name, value) { Parent = this };
            children.Add(child);
            return child;
        }

        internal Node? Find(ulong key)
        {
            if (Key.m_key == key) return this;
            foreach (var child in children)
                if (child.Find(key) is { } found) return found;
            return null;
        }

        internal Node? At(string path)
        {
            Node? node = this;
            foreach (var name in path.Split('.'))
                node = node?.children.Find(c => c.Name == name);
            return node;
        }
    }

    public class Bindings : Il2CppSystem.Object
    {
        public struct Key
        {
            public ulong m_key;

            public Key(ulong key) => m_key = key;
        }

        public sealed class ValueChangedCallback : Il2CppSystem.Delegate
        {
            public void Invoke(Key key, TypedValue value) => (Managed as Action<Key, TypedValue>)?.Invoke(key, value);

            public static implicit operator ValueChangedCallback(Action<Key, TypedValue> managed) => new() { Managed = managed };
        }

        private static unsafe readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
            IL2CPP.RegisterMethod((self, args) => At(self).Bind(*(ulong*)args[0], args[1], args[2]));

        private static unsafe readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
            IL2CPP.RegisterMethod((self, args) => At(self).Bind(null, args[0], args[1]));

        private readonly Dictionary<ulong, (Node Node, ValueChangedCallback Callback)> bound = new();
        private ulong lastBinding;

        public Node RootNode { get; } = new("root");

        public int BindingCount => bound.Count;

        private static Bindings At(IntPtr self) => (Bindings)IL2CPP.PointerToObject(self)!;

        /// <summary>The native side: a span is a pointer to its characters and its length.</summary>
        private unsafe IntPtr Bind(ulong? root, void* span, void* callback)
        {
            var path = new string(*(char**)span, 0, *(int*)((byte*)span + sizeof(IntPtr)));
            var from = root is { } key ? RootNode.Find(key) ?? throw new ArgumentException($"no node with key {key}") : RootNode;
            var node = from.At(path) ?? throw new ArgumentException($"no node at '{path}'");
            var handler = (ValueChangedCallback)IL2CPP.PointerToObject((IntPtr)callback)!;
            var binding = new Key(0x100000000UL + ++lastBinding);
            bound[binding.m_key] = (node, handler);
            handler.Invoke(binding, node.Value ?? new TypedValue((Il2CppSystem.Object?)null));
            return IL2CPP.Box(binding);
        }

        public string? GetPathDebug(ref Key key)
        {
            var names = new List<string>();
            for (var node = RootNode.Find(key.m_key); node?.Parent != null; node = node.Parent) names.Insert(0, node.Name);
            return names.Count > 0 ? string.Join(".", names) : null;
        }

        public void Unbind(ref Key key, ValueChangedCallback callback) => bound.Remove(key.m_key);
    }

    public sealed class BindingSubsystem : Bindings { }
}
