namespace VelvoNo.Stadiums;

using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;

/// <summary>The native Bindings methods, resolved by their field names.</summary>
internal static partial class NativeBindings
{
    private static readonly Dictionary<string, nint> methods = new();

    private static nint Method(string field) => methods.TryGetValue(field, out var pointer) ? pointer
        : methods[field] = (nint)(typeof(Bindings).GetField(field, BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(nameof(Bindings), field)).GetValue(null)!;

    /// <summary>Calls the native Bind behind the field on bindings, with its arguments as IL2CPP
    /// passes them: a pointer to the root key (when there is one), a pointer to the path's span and
    /// the callback's object; the new binding's Key comes back boxed.</summary>
    private static unsafe ulong Invoke(string field, Bindings bindings, ulong? root, string path, IntPtr callback)
    {
        var key = root ?? 0;
        fixed (char* chars = path)
        {
            // A ReadOnlySpan<char> is the address of its first character and its length.
            var span = stackalloc IntPtr[] { (IntPtr)chars, path.Length };
            var arguments = stackalloc void*[3];
            var count = 0;
            if (root != null) arguments[count++] = &key;
            arguments[count++] = span;
            arguments[count] = (void*)callback;
            var exception = IntPtr.Zero;
            var result = IL2CPP.il2cpp_runtime_invoke(Method(field), IL2CPP.Il2CppObjectBaseToPtrNotNull(bindings),
                arguments, ref exception);
            Il2CppException.RaiseExceptionIfNecessary(exception);
            return *(ulong*)IL2CPP.il2cpp_object_unbox(result);
        }
    }

    /// <summary>Every callback handed to the game, held until the game lets go of it.</summary>
    private static readonly HashSet<Il2CppObjectBase> keepAlive = new(ReferenceEqualityComparer.Instance);

    /// <summary>Objects to release once the game has let go of them, each held five seconds
    /// from the call to Forget.</summary>
    private static readonly List<(Il2CppObjectBase Callback, float At)> forgetting = new();

    public static void Forget(Il2CppObjectBase callback) =>
        forgetting.Add((callback, UnityEngine.Time.unscaledTime + 5f));

    public static void Tick()
    {
        for (var i = forgetting.Count - 1; i >= 0; i--)
        {
            if (UnityEngine.Time.unscaledTime < forgetting[i].At) continue;
            keepAlive.Remove(forgetting[i].Callback);
            forgetting.RemoveAt(i);
        }
    }

    public static ulong Bind(Bindings bindings, ulong root, string relativePath, Bindings.ValueChangedCallback callback)
    {
        keepAlive.Add(callback);
        return Invoke(
            "NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            bindings, root, relativePath, IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
    }

    public static ulong Bind(Bindings bindings, string path, Bindings.ValueChangedCallback callback)
    {
        keepAlive.Add(callback);
        return Invoke(
            "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            bindings, null, path, IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
    }
}
