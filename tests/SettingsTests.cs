/*
 * The settings file VelvoNo.Stadiums3D.cfg: written with defaults when absent, followed
 * while the game runs (a new skin rebuilds the card, stadium_3d = off takes everything away), then
 * the rules of reading it: comments, unknown values, the last valid line, the earlier file name.
 */
using System;
using System.IO;
using System.Linq;
using FM.Game;
using UnityEngine;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class SettingsTests
{
    internal static string Cfg => Path.Combine(Fresh.ConfigDir, "VelvoNo.Stadiums3D.cfg");
    private static string OldCfg => Path.Combine(Fresh.ConfigDir, "VelvoNo.Stadiums.cfg");
    private static int edits;

    // A stamp of its own for every edit: two writes within one tick of the file system's clock
    // would otherwise look like one.
    private static void Edit(string path, string text)
    {
        File.WriteAllText(path, text);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(++edits));
    }

    private static float now;
    private static bool Read() => StadiumsLook.Refresh(now += 1);

    [Fact]
    public void DefaultsAreWrittenAndAChangeIsFollowedWhileRunning()
    {
        if (Fresh.Outside(this)) return;
        var screen = CardTests.ShowClubWithBundle().Screen;
        Assert.True(Fresh.Until(() => CardTests.Status(screen) == ""), Fresh.Log);
        Assert.Same(screen.Document.rootVisualElement, CardTests.Card(screen)!.hierarchy.parent);
        var text = File.ReadAllText(Cfg);
        Assert.Contains("\nskin = default\n", text);
        Assert.Contains("\nstadium_3d = on\n", text);

        Edit(Cfg, "skin = asf\n");
        Fresh.Run(1.1f);
        Assert.Contains("look: skin asf, stadium_3d on", Fresh.Log);
        Fresh.Run(0.6f); // the next scan builds the card again, on the skin's tile
        Assert.Same(screen.Photo, CardTests.Card(screen)?.hierarchy.parent);

        Edit(Cfg, "skin = asf\nstadium_3d = off\n");
        Fresh.Run(1.1f);
        Assert.Null(CardTests.Card(screen));
        Assert.Empty(Fresh.Live<AssetBundle>());
        Assert.Contains("'arena.bundle' let go", Fresh.Log);
    }

    [Theory]
    [InlineData("# skin = asf\nskin = CTRL 26 # its own card\nstadium_3d = OFF # for now\n", "ctrl26", false, 0)]
    [InlineData("skin = fancy\nstadium_3d = maybe\n", "default", true, 2)]
    [InlineData("skin = asf\nskin = ctrl26\nskin = fancy\nstadium_3d = off\nstadium_3d = maybe\n", "ctrl26", false, 2)]
    public void ValuesAreRead(string text, string skin, bool enabled, int warnings)
    {
        if (Fresh.Outside(this, new object?[] { text, skin, enabled, warnings })) return;
        Fresh.Load();
        Edit(Cfg, text);
        Read();
        Assert.Equal((skin, enabled), (StadiumsLook.Skin, StadiumsLook.Enabled));
        Assert.Equal(warnings, Fresh.Log.Split('\n').Count(l => l.Contains("[Warning") && l.Contains("unknown")));
    }

    [Fact]
    public void OnlyARealChangeCountsAndARemovedLineResets()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        Edit(Cfg, "skin = asf\n");
        Assert.True(Read());
        Edit(Cfg, "# the same look\nskin = ASF\n");
        Assert.False(Read());
        Edit(Cfg, "stadium_3d = on\n");
        Assert.True(Read());
        Assert.Equal("default", StadiumsLook.Skin);
    }

    [Fact]
    public void TheEarlierFileIsMovedUnlessTheCurrentOneExists()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        Edit(OldCfg, "skin = asf\n");
        Read();
        Assert.False(File.Exists(OldCfg));
        Assert.Equal("skin = asf\n", File.ReadAllText(Cfg));
        Assert.Equal("asf", StadiumsLook.Skin);
        Assert.Contains("settings moved from VelvoNo.Stadiums.cfg to VelvoNo.Stadiums3D.cfg", Fresh.Log);

        // Left alone beside the current file, which is still followed.
        Edit(OldCfg, "skin = ctrl26\n");
        Edit(Cfg, "skin = default\n");
        Read();
        Assert.True(File.Exists(OldCfg));
        Assert.Equal("skin = default\n", File.ReadAllText(Cfg));
        Assert.Equal("default", StadiumsLook.Skin);
    }
}
