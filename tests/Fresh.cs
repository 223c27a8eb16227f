/*
 * Runs each test as the loader and the game would run the add-on, and apart from every other test:
 * the test runs again in a load context of its own, with fresh copies of the add-on, the
 * stand-ins and the tests (so no static state is shared), the add-on installed in a temporary
 * game folder (<game>/BepInEx/plugins/VelvoNo.Stadiums3D), and the console kept as its log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using FM.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace VelvoNo.Stadiums.Tests;

internal static class Fresh
{
    private static readonly string[] Own = { "VelvoNo.Stadiums3D", "K4os.Compression.LZ4" };
    private static readonly string[] Host = { "BepInEx", "Il2CppInterop.Runtime", "UnityEngine", "Game", "StadiumInjection", "VelvoNo.Stadiums.Tests" };

    public static string GameDir = "", PluginDir = "", ConfigDir = "";
    private static StringWriter log = new();
    // The console's writer around log: it takes its own lock for every write.
    private static TextWriter console = log;

    /// <summary>The add-on's log so far.</summary>
    public static string Log
    {
        get { lock (console) return log.ToString(); }
    }

    /// <summary>True where the test was called: it has run again, in a context of its own.
    /// False in that context, where the test goes on.</summary>
    public static bool Outside(object test, object?[]? args = null, bool matchMod = true, [CallerMemberName] string name = "")
    {
        if (AssemblyLoadContext.GetLoadContext(typeof(Fresh).Assembly) != AssemblyLoadContext.Default)
        {
            // A new game: no save loaded yet, whatever an earlier test left in the game's memory.
            _ = GameHost.Clubs;
            return false;
        }
        var bin = AppContext.BaseDirectory;
        var game = Directory.CreateTempSubdirectory("stadiums-game-").FullName;
        var plugin = Path.Combine(game, "BepInEx", "plugins", "VelvoNo.Stadiums3D");
        Directory.CreateDirectory(plugin);
        Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
        foreach (var file in Own.Select(n => n + ".dll").Append("kernel32.dll"))
            File.Copy(Path.Combine(bin, file), Path.Combine(plugin, file));

        var context = new Isolated(bin, plugin, matchMod);
        var tests = context.LoadFromAssemblyPath(typeof(Fresh).Assembly.Location);
        var fresh = tests.GetType(typeof(Fresh).FullName!)!;
        var writer = new StringWriter();
        fresh.GetField(nameof(GameDir))!.SetValue(null, game);
        fresh.GetField(nameof(PluginDir))!.SetValue(null, plugin);
        fresh.GetField(nameof(ConfigDir))!.SetValue(null, Path.Combine(game, "BepInEx", "config"));
        var synchronized = TextWriter.Synchronized(writer);
        fresh.GetField(nameof(log), BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, writer);
        fresh.GetField(nameof(console), BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, synchronized);
        var standard = Console.Out;
        Console.SetOut(synchronized);
        try
        {
            var type = tests.GetType(test.GetType().FullName!)!;
            type.GetMethod(name)!.Invoke(Activator.CreateInstance(type), args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Throw(e.InnerException);
        }
        finally
        {
            Console.SetOut(standard);
            try { Directory.Delete(game, true); } catch (IOException) { }
        }
        return true;
    }

    private sealed class Isolated(string bin, string plugin, bool matchMod) : AssemblyLoadContext
    {
        protected override Assembly? Load(AssemblyName name)
        {
            if (Own.Contains(name.Name)) return LoadFromAssemblyPath(Path.Combine(plugin, name.Name + ".dll"));
            if (name.Name == "StadiumInjection" && !matchMod) throw new FileNotFoundException("no StadiumInjection here");
            return Host.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(bin, name.Name + ".dll")) : null;
        }

        protected override IntPtr LoadUnmanagedDll(string name) =>
            File.Exists(Path.Combine(plugin, name)) ? LoadUnmanagedDllFromPath(Path.Combine(plugin, name)) : IntPtr.Zero;
    }

    /// <summary>The loader starts the add-on.</summary>
    public static StadiumsPlugin Load()
    {
        Paths.ConfigPath = ConfigDir;
        Paths.PluginPath = Path.GetDirectoryName(PluginDir)!;
        var plugin = new StadiumsPlugin();
        plugin.Load();
        return plugin;
    }

    /// <summary>Runs frames until the condition holds, for at most that many seconds of real time.</summary>
    public static bool Until(Func<bool> condition, double seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            EngineHost.Frame();
            Thread.Sleep(1);
        }
        return true;
    }

    /// <summary>Runs that many seconds of game time, 60 frames a second.</summary>
    public static void Run(float seconds)
    {
        for (int i = 0; i < seconds * 60; i++) EngineHost.Frame();
    }

    /// <summary>A database of clubs 1000 on, in leagues of 20, each at stadium 5000 on; the first is the player's.</summary>
    public static Club Save(int clubs = 1000)
    {
        for (int i = 0; i < clubs; i++)
            GameHost.Clubs.Add(new Club { Uid = 1000 + i, Name = $"Club {i}", StadiumUid = 5000 + i, StadiumName = $"Ground {i}", Competition = i / 20 + 1 });
        GameHost.Player = GameHost.Clubs[0];
        GameHost.LoadSave();
        return GameHost.Player;
    }

    /// <summary>A bundle for the stadium, listed in the match mod's mappings; its path.</summary>
    public static string Bundle(long stadium, string name = "arena.bundle")
    {
        var plugins = Path.GetDirectoryName(PluginDir)!;
        Directory.CreateDirectory(Path.Combine(plugins, "CustomStadium"));
        Directory.CreateDirectory(Path.Combine(plugins, "StadiumInjection"));
        File.AppendAllText(Path.Combine(plugins, "StadiumInjection", "team_mappings.txt"), $"{stadium}: {name}\n");
        var path = Path.Combine(plugins, "CustomStadium", name);
        File.WriteAllBytes(path, Bundles.Make(new byte[4096], new[] { ("CAB-stadium", 0L, 4096L) }));
        return path;
    }

    /// <summary>The engine's live objects of a type.</summary>
    public static T[] Live<T>() where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType(Il2CppInterop.Runtime.Il2CppType.Of<T>(), FindObjectsSortMode.None).OfType<T>().ToArray();

    /// <summary>Whether a bundle of that name is open.</summary>
    public static bool Loaded(string name) => Live<AssetBundle>().Any(b => b.name == name);

    /// <summary>The element and all below it, parents first.</summary>
    public static IEnumerable<VisualElement> All(VisualElement e) =>
        Enumerable.Range(0, e.hierarchy.childCount).SelectMany(i => All(e.hierarchy.ElementAt(i))).Prepend(e);

    /// <summary>A left click at a point of the panel (y from the top).</summary>
    public static void Click(Vector2 at)
    {
        Mouse.current.position.Set(new Vector2(at.x, Screen.height - at.y));
        Mouse.current.leftButton.Press();
        EngineHost.Frame();
        Mouse.current.leftButton.Release();
        EngineHost.Frame();
    }
}
