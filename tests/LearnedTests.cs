/*
 * Stadiums learned from matches: the match mod's home match is kept in
 * learned_stadiums.json beside the add-on and answers for a club the database does not know; then
 * what an earlier run left, events with nothing to learn, and a file that cannot be read.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using FM.Game;
using StadiumInjection;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class LearnedTests
{
    private static string Learned => Path.Combine(Fresh.PluginDir, "learned_stadiums.json");

    private static Dictionary<long, int> Kept() =>
        JsonSerializer.Deserialize<Dictionary<long, int>>(File.ReadAllText(Learned))!;

    private static void Match(uint home, int stadium) =>
        StadiumEvents.Raise(new MatchInfo { HomeTeamID = home, StadiumID = stadium });

    [Fact]
    public void HomeMatchIsKeptAndUsedWhenTheDatabaseHasNoAnswer()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Save();
        // Outside the database; its own data would say 9000, but a match showed where it plays.
        var visitor = new Club { Uid = 4242, Name = "Visitors", StadiumUid = 9000, StadiumName = "Old Ground" };
        Fresh.Bundle(7000);
        Fresh.Load();
        Match(4242, 7000);
        Assert.Equal(new Dictionary<long, int> { [4242] = 7000 }, Kept());

        GameHost.ShowClubScreen(visitor);
        Assert.True(Fresh.Until(() => Fresh.Log.Contains("club 4242: stadium 7000 (learned from a match) -> arena.bundle")), Fresh.Log);
    }

    [Fact]
    public void EarlierRunsAreKeptAndEventsWithNothingToLearnAreLeftOut()
    {
        if (Fresh.Outside(this)) return;
        File.WriteAllText(Learned, "{ \"4242\": 7000, \"4243\": 7001 }");
        Fresh.Load();
        Match(4242, 0);
        Match(0, 7005);
        Match(4243, 4243);
        Match(4244, 7003);
        Assert.Equal(new Dictionary<long, int> { [4242] = 7000, [4243] = 7001, [4244] = 7003 }, Kept());
        Assert.Null(LearnedStadiums.StadiumFor(0));
        Assert.Contains("learned: club 4244 plays at stadium 7003", Fresh.Log);
    }

    [Fact]
    public void UnreadableFileIsWarnedAndReplacedByWhatIsLearned()
    {
        if (Fresh.Outside(this)) return;
        File.WriteAllText(Learned, "{ not json");
        Fresh.Load();
        Assert.Null(LearnedStadiums.StadiumFor(4242));
        Assert.Contains("learned_stadiums.json unreadable", Fresh.Log);
        Match(4242, 7000);
        Assert.Equal(new Dictionary<long, int> { [4242] = 7000 }, Kept());
    }
}
