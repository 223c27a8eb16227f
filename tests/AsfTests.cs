/*
 * Skin asf: the card fills the skin's Stadium photo tile and opens the viewer on a click
 * between the tile's bars only; a club without a stadium keeps the photo, with a red warning
 * beside the Stadium title.
 */
using System.IO;
using System.Linq;
using FM.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class AsfTests
{
    private static ClubScreen Show(Club club)
    {
        File.WriteAllText(SettingsTests.Cfg, "skin = asf\n");
        Fresh.Load();
        return GameHost.ShowClubScreen(club);
    }

    private static bool ViewerOpen(ClubScreen screen) =>
        Fresh.All(screen.Document.rootVisualElement).Any(e => e.name == "actionlink-stadium-viewer");

    [Fact]
    public void CardFillsTheTileAndOpensBetweenItsBars()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        Fresh.Bundle(club.StadiumUid);
        var screen = Show(club);

        Assert.True(Fresh.Until(() => CardTests.Status(screen) == ""), Fresh.Log);
        var card = CardTests.Card(screen)!;
        Assert.Same(card, screen.Photo.hierarchy.ElementAt(0));
        Assert.Equal(screen.Photo.worldBound, card.worldBound);

        // The bars let the pointer through here, so only the rule about them keeps these clicks out.
        screen.TopBar.pickingMode = screen.BottomBar.pickingMode = PickingMode.Ignore;
        var tile = screen.Photo.worldBound;
        Fresh.Click(new Vector2(tile.xMax - 20, tile.yMin + 20));
        Fresh.Click(new Vector2(tile.xMax - 20, tile.yMax - 20));
        Assert.False(ViewerOpen(screen));
        Fresh.Click(tile.center);
        Assert.True(ViewerOpen(screen));
    }

    [Fact]
    public void WithoutAStadiumTheTileKeepsItsPhotoAndWarns()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        Fresh.Bundle(club.StadiumUid + 1);
        var screen = Show(club);

        Assert.True(Fresh.Until(() => Fresh.Log.Contains("no 3D stadium file for it")), Fresh.Log);
        Fresh.Run(1);
        Assert.False(ClubStadium.IsShown(CardTests.Card(screen)));
        var title = screen.TopBar.hierarchy.ElementAt(0);
        var warning = (Label)screen.TopBar.hierarchy.ElementAt(1);
        Assert.Equal("No 3D stadium for this club", warning.text);
        Assert.True(warning.style.color.value.r > 0.9f && warning.style.color.value.g < 0.3f);
        Assert.Equal("Stadium", ((Label)title).text);
    }
}
