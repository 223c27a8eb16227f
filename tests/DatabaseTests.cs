/*
 * The stadium from the game's database in memory: read in the background, tried again once
 * a save is loaded, read again when the database changes, and the player's league handed to the
 * fast copies; then the rules of that league.
 */
using System.Linq;
using FM.Game;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class DatabaseTests
{
    [Fact]
    public void StadiumComesFromTheDatabaseAndFollowsItsChanges()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        Assert.True(Fresh.Until(() => Fresh.Log.Contains("database read unavailable: no team table yet")), Fresh.Log);

        var club = Fresh.Save();
        Fresh.Bundle(5000, "a.bundle");
        Fresh.Bundle(5001, "b.bundle");
        Fresh.Bundle(5002, "c.bundle");
        Fresh.Bundle(5020, "other-league.bundle");
        var screen = GameHost.ShowClubScreen(club);
        Assert.True(Fresh.Until(() => Fresh.Log.Contains("club 1000: stadium 5000 (database) -> a.bundle")), Fresh.Log);
        Assert.Contains("fast copies: player's league, 3 stadiums", Fresh.Log);

        // The player loads another save, where the club has moved, and opens its screen again.
        screen.Close();
        Fresh.Run(1.5f);
        club.StadiumUid = 6000;
        Fresh.Bundle(6000, "new.bundle");
        GameHost.LoadSave();
        GameHost.ShowClubScreen(club);
        Assert.True(Fresh.Until(() => Fresh.Log.Contains("club 1000: stadium 6000 (database) -> new.bundle")), Fresh.Log);
        Assert.Contains("database changed (club 1000): read again", Fresh.Log);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(14, true)]
    [InlineData(2, false)] // a cup, say: no league to hand on
    public void PlayersLeagueIsTheirCompetitionWithTheirClubFirst(byte category, bool league)
    {
        if (Fresh.Outside(this, new object?[] { category, league })) return;
        Fresh.Load();
        Fresh.Save();
        foreach (var c in GameHost.Clubs.Where(c => c.Competition == 2)) c.Category = category;
        GameHost.Player = GameHost.Clubs[25];
        GameHost.LoadSave();
        NativeStadiums.Warm();
        Assert.True(Fresh.Until(() => NativeStadiums.Ready), Fresh.Log);

        var expected = league ? Enumerable.Range(1020, 20).Where(u => u != 1025).Prepend(1025) : new[] { 1025 };
        Assert.Equal(expected.Select(u => ((long)u, u + 4000)), NativeStadiums.PlayerLeague);
    }
}
