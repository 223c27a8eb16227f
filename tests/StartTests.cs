/*
 * The start: the loader calls Load, and the add-on comes up whether or not the match mod
 * is there.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class StartTests
{
    [Fact]
    public void LoadRegistersTheComponentAndClearsTheSessionCopies()
    {
        // Returns early, doing nothing, when Fresh.Outside reports true for this test.
        if (Fresh.Outside(this)) return;
        // A file is left inside the session cache first, so the test shows that Load deletes the
        // whole folder with its contents, not only an empty one.
        var session = Path.Combine(Fresh.PluginDir, "cache", "sessao");
        Directory.CreateDirectory(session);
        File.WriteAllText(Path.Combine(session, "old.bundle"), "left by an earlier run");

        Fresh.Load();

        // Single fails on none and on duplicates, so one Load must leave exactly one ClubStadium
        // object.
        Assert.Single(Object.FindObjectsByType(Il2CppInterop.Runtime.Il2CppType.Of<ClubStadium>(), FindObjectsSortMode.None));
        Assert.False(Directory.Exists(session));
        Assert.Contains("listening to StadiumInjection's matches", Fresh.Log);
        Assert.Contains("[Updater]", Fresh.Log);
        Assert.Contains("[Info   :FM ActionLink - Club Stadiums 3D] [Stadiums] 1.1.0 loaded", Fresh.Log);
    }

    [Fact]
    public void WithoutTheMatchModTheRestStillRuns()
    {
        // With matchMod false the run has no StadiumInjection, so Load must log its absence and
        // still finish.
        if (Fresh.Outside(this, matchMod: false)) return;
        Fresh.Load();
        Assert.Contains("StadiumInjection not available", Fresh.Log);
        Assert.Contains("1.1.0 loaded", Fresh.Log);
        Fresh.Run(1);
        Assert.Contains("game language 'English'", Fresh.Log);
    }
}
