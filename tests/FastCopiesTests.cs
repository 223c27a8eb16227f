/*
 * Fast copies: the wanted stadium's copy in the session folder and the player's league's in
 * the league folder, the session's cleared at quit; then the queue's order, stale copies, the
 * session's trimming and a session copy taken over by the league.
 */
using System.IO;
using System.Linq;
using FM.Game;
using UnityEngine;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class FastCopiesTests
{
    private static string Copy(string folder, string name) => Path.Combine(Fresh.PluginDir, "cache", folder, name);

    private static string Source(string name)
    {
        var path = Path.Combine(Fresh.GameDir, name);
        File.WriteAllBytes(path, Bundles.Make(new byte[1000], new[] { ("CAB-" + name, 0L, 1000L) }));
        return path;
    }

    [Fact]
    public void ShownStadiumGoesToTheSessionAndTheLeagueIsKeptAfterQuit()
    {
        if (Fresh.Outside(this)) return;
        var player = Fresh.Save();
        Fresh.Bundle(player.StadiumUid, "home.bundle");
        var away = GameHost.Clubs[100];
        Fresh.Bundle(away.StadiumUid, "away.bundle");
        Fresh.Load();
        GameHost.ShowClubScreen(away);

        Assert.True(Fresh.Until(() => File.Exists(Copy("sessao", "away.bundle.txt")) && File.Exists(Copy("liga", "home.bundle.txt"))), Fresh.Log);
        EngineHost.Quit();
        Assert.False(Directory.Exists(Path.Combine(Fresh.PluginDir, "cache", "sessao")));
        Assert.True(File.Exists(Copy("liga", "home.bundle")));
    }

    [Fact]
    public void WantedFirstStaleCopiesTrimmingAndTheLeagueTakingOver()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        FastBundles.Paused = true;
        FastBundles.SetLeague(new[] { Source("l1.bundle"), Source("l2.bundle") });
        FastBundles.Want(Source("wanted.bundle"));
        FastBundles.Paused = false;
        Assert.True(Fresh.Until(() => Fresh.Log.Contains("'l2.bundle' ready")), Fresh.Log);
        Assert.True(Fresh.Log.IndexOf("'wanted.bundle' ready") < Fresh.Log.IndexOf("'l1.bundle' ready"));

        // A change to the original makes its copy stale.
        var wanted = Path.Combine(Fresh.GameDir, "wanted.bundle");
        Assert.Equal(Copy("sessao", "wanted.bundle"), FastBundles.ReadyCopy(wanted));
        File.SetLastWriteTimeUtc(wanted, File.GetLastWriteTimeUtc(wanted).AddMinutes(1));
        Assert.Null(FastBundles.ReadyCopy(wanted));

        // Twelve session copies: the ten used last are kept.
        for (int i = 0; i < 12; i++) FastBundles.Want(Source($"s{i}.bundle"));
        var session = Path.Combine(Fresh.PluginDir, "cache", "sessao");
        Assert.True(Fresh.Until(() => Enumerable.Range(0, 12).All(i => Fresh.Log.Contains($"'s{i}.bundle' ready"))), Fresh.Log);
        // The last copy is trimmed away just after its line in the log.
        Assert.True(Fresh.Until(() => Directory.GetFiles(session, "*.bundle").Length == 10), Fresh.Log);

        // A fresh session copy moves to the league folder when the league wants it.
        var last = Directory.GetFiles(session, "*.bundle").First();
        FastBundles.SetLeague(new[] { Path.Combine(Fresh.GameDir, Path.GetFileName(last)) });
        Assert.True(Fresh.Until(() => File.Exists(Copy("liga", Path.GetFileName(last) + ".txt"))), Fresh.Log);
        Assert.False(File.Exists(last));
        Assert.DoesNotContain($"'{Path.GetFileName(last)}' ready in", Fresh.Log.Split("player's league").Last());
    }
}
