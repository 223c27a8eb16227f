/*
 * The stadium from the game's data bindings: a club outside the database gets its main
 * team's stadium and name through them; then which data nodes holding the club are asked first,
 * and the request given up after 10 s without an answer.
 */
using System.Linq;
using FM.Game;
using FM.UI;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class BindingsTests
{
    [Fact]
    public void ClubOutsideTheDatabaseGetsItsStadiumThroughTheBindings()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Save();
        var visitor = new Club { Uid = 4242, Name = "Visitors", StadiumUid = 7000, StadiumName = "Far Ground" };
        Fresh.Bundle(7000);
        Fresh.Load();
        GameHost.ShowClubScreen(visitor);

        Assert.True(Fresh.Until(() => Fresh.Loaded("arena.bundle")), Fresh.Log);
        Assert.Contains("club 4242: stadium 7000 'Far Ground'", Fresh.Log);
        Assert.Contains("club 4242: stadium index 7000 'Far Ground' -> arena.bundle", Fresh.Log);
    }

    // The game shows a club: its reference is the current panel's argument.
    private static TypedValue Shown(int index)
    {
        var club = new TypedValue(new ClubReference { CombinedIndexAndType = (1 << 23) | index });
        var history = ManualSingleton<PanelHistoryManagerModule>.Instance!.PanelHistoryManager;
        var panel = new Panel();
        panel.Arguments.Add(new PanelArgument { Value = club });
        history.m_history.Add(panel);
        history.m_current = history.m_history.Count - 1;
        return club;
    }

    // A data node at that path holding the club, with its main team's stadium (none when null).
    private static void Holds(string path, TypedValue club, int? stadium)
    {
        var node = path.Split('.').Aggregate(GameHost.Bindings.RootNode, (n, name) => n.Add(name));
        var main = node.Add("Club", club).Add("MainTeam");
        var ground = stadium is { } s ? main.Add("Stadium", new TypedValue(new StadiumReference { CombinedIndexAndType = (2 << 23) | s })) : main.Add("Stadium");
        ground.Add("Name", new TypedValue($"Ground {stadium}"));
    }

    private static ClubStadiumId.Result? Ask(long club)
    {
        ClubStadiumId.Get(club);
        ClubStadiumId.Tick();
        return ClubStadiumId.Get(club);
    }

    [Fact]
    public void SiteNodesComeFirstIgeNodesNeverAndNoAnswerEndsAfterTenSeconds()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        GameHost.LoadSave();

        var first = Shown(1);
        Holds("a", first, 6001);
        Holds("IGE", first, 6002);
        Holds("x.site-variables", first, 6003);
        Assert.Equal((6003, "Ground 6003"), Ask(1) is { } r ? (r.Stadium, r.Name) : default);

        var second = Shown(2);
        Holds("IGE", second, 6002);
        Holds("abcdefghijk", second, 6001);
        Holds("abcd", second, 6004);
        Assert.Equal(6004, Ask(2)?.Stadium);

        Holds("a", Shown(3), null);
        Assert.Null(Ask(3));
        EngineHost.Frame(9.5f);
        ClubStadiumId.Tick();
        Assert.False(ClubStadiumId.Failed(3));
        EngineHost.Frame(1f);
        ClubStadiumId.Tick();
        Assert.True(ClubStadiumId.Failed(3));
        Assert.Contains("stadium of club 3: no answer in 10 s", Fresh.Log);
        Assert.Equal(0, GameHost.Bindings.BindingCount);
    }
}
