/*
 * Stand-in for the engine's objects and frames (UnityEngine): live objects by type, GameObjects
 * with their components and transforms, time and screen, and the host calls that run a frame
 * (Update on every live component, by name, as the engine finds it) and quit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object : Il2CppSystem.Object
    {
        /// <summary>Every object not destroyed, in creation order.</summary>
        private static readonly List<Object> live = new();

        public Object() => Track(this);

        public Object(IntPtr pointer) : base(pointer) => Track(this);

        public virtual string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        private static void Track(Object o)
        {
            lock (live) live.Add(o);
        }

        internal static T[] Live<T>(System.Type type) where T : Object
        {
            lock (live) return live.Where(type.IsInstanceOfType).Cast<T>().ToArray();
        }

        /// <summary>Takes the object out of the world; a GameObject takes its children and components along.</summary>
        internal virtual void Discard()
        {
            lock (live) live.Remove(this);
        }

        /// <summary>
        /// Destroy removes the object at once, along with a GameObject's children and components,
        /// so a Live or Find call later in the same frame no longer sees it. Unity instead defers
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object o) => o?.Discard();

        // There is only one scene here: nothing is unloaded with it.
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

        internal virtual Object Clone()
        {
            var copy = (Object)Copy();
            Track(copy);
            return copy;
        }

        /// <summary>
        /// The sort mode is ignored, and results always come in creation order. Unity sorts them by
        /// instance ID when asked to.
        /// </summary>
        public static Il2CppReferenceArray<Object> FindObjectsByType(Il2CppSystem.Type type, FindObjectsSortMode sortMode) =>
            Live<Object>(type.Managed);
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.Live<Object>(type.Managed);
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; } = null!;

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>This component's copy for a copied GameObject.</summary>
        internal virtual Component CopyFor(GameObject owner)
        {
            var copy = (Component)Clone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }

        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }

        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>An injected type is built as the bridge builds it: through its pointer constructor.</summary>
        public Component AddComponent(System.Type type) => Attach(type.GetConstructor(System.Type.EmptyTypes) is { } plain
            ? (Component)plain.Invoke(null)
            : (Component)Activator.CreateInstance(type, Il2CppObjectBase.NewHandle())!);

        public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, since every GameObject here counts as active.
        /// </summary>
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal override void Discard()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Discard();
            transform.SetParent(null, false);
            foreach (var c in components) c.Discard();
            base.Discard();
        }

        internal override Object Clone() => CopyUnder(null, name + "(Clone)");

        private GameObject CopyUnder(Transform? parent, string name)
        {
            var copy = new GameObject(name) { layer = layer };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (var c in components.Where(c => c is not Transform)) copy.Attach(c.CopyFor(copy));
            foreach (var child in transform.children) child.gameObject.CopyUnder(copy.transform, child.name);
            return copy;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform? up;

        public Transform? parent => up;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 position
        {
            get => up == null ? localPosition : up.position + up.rotation * localPosition;
            set => localPosition = up == null ? value : Quaternion.Inverse(up.rotation) * (value - up.position);
        }

        public Quaternion rotation
        {
            get => up == null ? localRotation : up.rotation * localRotation;
            set => localRotation = up == null ? value : Quaternion.Inverse(up.rotation) * value;
        }

        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            var (at, turned) = (position, rotation);
            up?.children.Remove(this);
            up = parent;
            parent?.children.Add(this);
            if (worldPositionStays) (position, rotation) = (at, turned);
        }

        /// <summary>A descendant by its "a/b" path of names.</summary>
        public Transform? Find(string path)
        {
            Transform? t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position, Vector3.up);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size starts at 1920 by 1080 and a host may set it. In Unity, Screen.width and
        /// Screen.height are read-only and follow the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>The host's hold on the engine: it runs the frames, repaints and quits.</summary>
    public static class EngineHost
    {
        /// <summary>One frame: time moves on, every live component's Update runs, this frame's
        /// presses and scrolling end.</summary>
        public static void Frame(float seconds = 1f / 60)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Call("Update");
            Mouse.current.EndFrame();
            Keyboard.current.EndFrame();
        }

        public static void Quit() => Call("OnApplicationQuit");

        /// <summary>Every shown document's elements draw their own content.</summary>
        public static void Repaint()
        {
            foreach (var doc in Object.Live<UIDocument>(typeof(UIDocument)))
                doc.rootVisualElement.Repaint();
        }

        private static void Call(string message)
        {
            foreach (var b in Object.Live<MonoBehaviour>(typeof(MonoBehaviour)))
            {
                if (!b.enabled) continue;
                try
                {
                    b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(b, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    // An exception from the message stops the loop and reaches the host with its
                    // own stack trace, so the remaining behaviours miss this frame. Unity logs
                    // such an exception and goes on to the other behaviours.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
                }
            }
        }
    }
}
