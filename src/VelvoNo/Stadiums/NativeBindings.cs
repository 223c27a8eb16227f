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
