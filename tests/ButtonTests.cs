/*
 * The small-screen button: where the header is too narrow for the card, a "3D" button
 * beside the club's id text stands in for it and opens the viewer once the stadium is ready.
 */
using System.Linq;
using FM.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class ButtonTests
{
    private static VisualElement? Named(ClubScreen screen, string name) =>
        Fresh.All(screen.Document.rootVisualElement).FirstOrDefault(e => e.name == name);

    [Fact]
    public void NarrowHeaderGetsAButtonThatOpensTheViewer()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        Fresh.Bundle(club.StadiumUid);
        Fresh.Load();
        var screen = GameHost.ShowClubScreen(club, headerWidth: 700);

        Assert.True(Fresh.Until(() => Named(screen, "actionlink-group-500-stadiums") is { } g && ClubStadium.IsShown(g)), Fresh.Log);
        Assert.False(ClubStadium.IsShown(CardTests.Card(screen)));
        var id = Fresh.All(screen.Header).OfType<Label>().Single(l => l.text == $"(site: {club.Uid})").worldBound;
        var button = Named(screen, "actionlink-group-500-stadiums")!.hierarchy.ElementAt(0).worldBound;
        Assert.InRange(button.xMin - id.xMax, 0, 16);
        Assert.True(button.yMin < id.yMax && button.yMax > id.yMin);

        // Shown with the club's first scan, before its stadium has loaded: a click does nothing yet.
        Fresh.Click(button.center);
        Assert.Null(Named(screen, "actionlink-stadium-viewer"));
        Assert.True(Fresh.Until(() => Fresh.Log.Contains("'arena' ready")), Fresh.Log);
        Fresh.Click(button.center);
        Assert.NotNull(Named(screen, "actionlink-stadium-viewer"));
    }
}
