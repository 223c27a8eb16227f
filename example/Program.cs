/*
 * The start: does the host's part so that the add-on runs from its real entry point.
 *   dotnet run --project example -- GAME_DIR CLUB [LANGUAGE]
 * As the user, it installs the add-on into GAME_DIR/BepInEx/plugins/VelvoNo.Stadiums3D/ (and the
 * match mod where its folder is). As the loader, it loads the add-on from there and calls Load.
 * As the game, it loads a save of 1000 clubs in leagues of 20 (CLUB and the 999 after it; club N
 * plays at stadium N + 100000, named "Stadium N"; CLUB is the player's), shows CLUB's screen,
 * runs frames until the card has drawn the stadium, then clicks the card, drags across the
 * viewer, scrolls, presses Escape and quits.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FM.Game;
using SI.Translation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

if (args.Length < 2 || !int.TryParse(args[1], out var clubId))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- GAME_DIR CLUB [LANGUAGE]");
    return 2;
}
var plugins = Path.Combine(Path.GetFullPath(args[0]), "BepInEx", "plugins");
var own = Path.Combine(plugins, "VelvoNo.Stadiums3D");
Directory.CreateDirectory(own);
Directory.CreateDirectory(Path.Combine(plugins, "..", "config"));
foreach (var file in new[] { "VelvoNo.Stadiums3D.dll", "K4os.Compression.LZ4.dll", "kernel32.dll" })
    File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(own, file), true);
if (Directory.Exists(Path.Combine(plugins, "StadiumInjection")))
    File.Copy(Path.Combine(AppContext.BaseDirectory, "StadiumInjection.dll"), Path.Combine(plugins, "StadiumInjection", "StadiumInjection.dll"), true);

// The loader: its folders, and the plugins folder for the assemblies plugins use.
Paths.ConfigPath = Path.GetFullPath(Path.Combine(plugins, "..", "config"));
Paths.PluginPath = plugins;
var loader = new PluginContext(plugins);
var addOn = loader.LoadFromAssemblyPath(Path.Combine(own, "VelvoNo.Stadiums3D.dll"));
var pluginType = addOn.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
((BasePlugin)Activator.CreateInstance(pluginType)!).Load();

// The game: the save, in the language asked for, and the player's club screen.
TranslationManager.CurrentLanguage = args.Length > 2 ? args[2] : "English";
for (int i = 0; i < 1000; i++)
    GameHost.Clubs.Add(new Club { Uid = clubId + i, Name = $"Club {clubId + i}", StadiumUid = clubId + i + 100000, StadiumName = $"Stadium {clubId + i}", Competition = i / 20 + 1 });
var club = GameHost.Player = GameHost.Clubs[0];
GameHost.LoadSave();
var screen = GameHost.ShowClubScreen(club);

VisualElement? Find(string name) => All(screen.Document.rootVisualElement).FirstOrDefault(e => e.name == name);
RenderTexture? CardTexture() => Find("actionlink-stadium-card") is { } card
    ? All(card).Select(e => e.resolvedStyle.backgroundImage.renderTexture).FirstOrDefault(t => t != null) : null;
void Frames(int count)
{
    for (int i = 0; i < count; i++)
    {
        EngineHost.Frame();
        Thread.Sleep(16);
    }
}

for (int frame = 0; frame < 30 * 60 && (CardTexture()?.DrawnFrames ?? 0) == 0; frame++) Frames(1);
var cardRect = Find("actionlink-stadium-card")?.worldBound ?? default;
var status = Find("actionlink-stadium-card") is { } shown ? All(shown).OfType<Label>().First().text : "(no card)";
int drawn = CardTexture()?.DrawnFrames ?? 0;

// The player: a click on the card, a drag across the viewer, a scroll, then Escape.
var mouse = Mouse.current;
mouse.position.Set(new Vector2(cardRect.center.x, Screen.height - cardRect.center.y));
mouse.leftButton.Press();
Frames(1);
mouse.leftButton.Release();
Frames(1);
bool opened = Find("actionlink-stadium-viewer") != null;
mouse.position.Set(new Vector2(400, Screen.height - 300));
mouse.leftButton.Press();
Frames(1);
for (int i = 1; i <= 10; i++)
{
    mouse.position.Set(new Vector2(400 + 20 * i, Screen.height - 300 - 5 * i));
    Frames(1);
}
mouse.leftButton.Release();
mouse.scroll.Set(new Vector2(0, 120));
Frames(1);
Keyboard.current.escapeKey.Press();
Frames(30);
bool closed = Find("actionlink-stadium-viewer") == null;
EngineHost.Quit();

Console.WriteLine($"database: club {club.Uid} plays at stadium {club.StadiumUid} '{club.StadiumName}'");
Console.WriteLine($"card status: '{status}'");
Console.WriteLine($"card drawn: {drawn} frame(s) before the click");
Console.WriteLine($"viewer: {(opened ? "opened" : "not opened")}, {(closed ? "closed" : "still open")}");
return drawn > 0 && opened && closed ? 0 : 1;

static System.Collections.Generic.IEnumerable<VisualElement> All(VisualElement e) =>
    Enumerable.Range(0, e.hierarchy.childCount).SelectMany(i => All(e.hierarchy.ElementAt(i))).Prepend(e);

/// <summary>The loader's resolution: the host's assemblies are shared, plugins' come from the plugins folder.</summary>
sealed class PluginContext(string plugins) : AssemblyLoadContext
{
    protected override Assembly? Load(AssemblyName name) =>
        Directory.EnumerateFiles(plugins, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault() is { } file
            ? LoadFromAssemblyPath(file)
            : null;
}
