/*
 * The club screen and the card: the card finds the header, reads the club (from an
 * "(site: id)" text, a team image or the game's data), follows the header and goes with the
 * screen; it shows the loading bar, the turning stadium, the failure message and the update notice.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FM.Game;
using UnityEngine;
using UnityEngine.UIElements;
using VelvoNo.Updater;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class CardTests
{
    internal static VisualElement? Card(ClubScreen screen) =>
        Fresh.All(screen.Document.rootVisualElement).FirstOrDefault(e => e.name == "actionlink-stadium-card");

    // The usual start: a save whose player's club has its stadium's bundle, the add-on loaded and
    // the club's screen shown.
    internal static (Club Club, ClubScreen Screen) ShowClubWithBundle()
    {
        var club = Fresh.Save();
        Fresh.Bundle(club.StadiumUid);
        Fresh.Load();
        return (club, GameHost.ShowClubScreen(club));
    }

    // The status line in the middle of the card.
    internal static string? Status(ClubScreen screen) =>
        Card(screen) is { } card ? Fresh.All(card).OfType<Label>().First().text : null;

    [Fact]
    public void CardBesideTheHeaderDrawsTheClubsStadium()
    {
        if (Fresh.Outside(this)) return;
        var (club, screen) = ShowClubWithBundle();

        Assert.True(Fresh.Until(() => Status(screen) == ""), Fresh.Log);
        Assert.Contains($"club {club.Uid}: stadium {club.StadiumUid} (database) -> arena.bundle", Fresh.Log);
        var target = (RenderTexture)Fresh.All(Card(screen)!).First(e => e.resolvedStyle.backgroundImage.renderTexture != null)
            .resolvedStyle.backgroundImage.renderTexture!;
        int drawn = target.DrawnFrames;
        Fresh.Run(1);
        Assert.InRange(target.DrawnFrames - drawn, 15, 21);
    }

    [Fact]
    public void LoadingBarFillsWhileTheBundleOpens()
    {
        if (Fresh.Outside(this)) return;
        var screen = ShowClubWithBundle().Screen;

        // The bar is the card's last element sized in percent: its width is the progress.
        var filled = new List<float>();
        Assert.True(Fresh.Until(() =>
        {
            if (Status(screen) == "Loading stadium")
                filled.Add(Fresh.All(Card(screen)!).Last(e => e.style.width.value.unit == LengthUnit.Percent).style.width.value.value);
            return Status(screen) == "";
        }), Fresh.Log);
        Assert.Contains(filled, f => f > 0 && f < 100);
        Assert.Equal(filled.OrderBy(f => f), filled);
    }

    [Fact]
    public void BundleThatDoesNotOpenShowsTheFailure()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        File.WriteAllText(Fresh.Bundle(club.StadiumUid), "not a bundle");
        Fresh.Load();
        var screen = GameHost.ShowClubScreen(club);

        Assert.True(Fresh.Until(() => Status(screen) == "Could not open the stadium"), Fresh.Log);
        Assert.Contains("'arena.bundle': bundle could not be opened", Fresh.Log);
    }

    [Fact]
    public void InstalledUpdateIsAnnouncedAlongTheBottom()
    {
        if (Fresh.Outside(this)) return;
        var dll = Path.Combine(Fresh.PluginDir, "VelvoNo.Stadiums3D.dll");
        using var feed = new UpdaterTests.Feed("1.2.0", [.. File.ReadAllBytes(dll), .. "new build"u8]);
        UpdaterTests.UseFeed($"feed = {feed.Address}");
        var screen = ShowClubWithBundle().Screen;

        const string line = "Update 1.2.0 installed: restart the game to use it";
        Assert.True(Fresh.Until(() => Card(screen) is { } card && Fresh.All(card).OfType<Label>()
            .Any(l => l.text == line && ClubStadium.IsShown(l))), Fresh.Log);
        var card = Card(screen)!;
        var notice = Fresh.All(card).OfType<Label>().Single(l => l.text == line);
        Assert.True(notice.worldBound.yMin > card.worldBound.center.y);
    }

    [Theory]
    [InlineData(IdShown.Text)]
    [InlineData(IdShown.Image)]
    [InlineData(IdShown.None)]
    public void ClubIsReadFromTheScreenElseFromTheGamesData(IdShown shown)
    {
        if (Fresh.Outside(this, [shown])) return;
        Fresh.Save();
        var club = GameHost.Clubs[5];
        GameHost.ShowClubScreen(club, shown);

        Fresh.Load();
        Assert.True(Fresh.Until(() => Fresh.Log.Contains($"club {club.Uid}: stadium {club.StadiumUid} (database)")), Fresh.Log);
        // Read from the screen when it shows the id: the game's data is not asked then.
        Assert.Equal(shown == IdShown.None, Fresh.Log.Contains($"club {club.Uid} from the game's data"));
    }

    [Fact]
    public void CardFollowsTheHeaderAndGoesWithTheScreen()
    {
        if (Fresh.Outside(this)) return;
        var screen = ShowClubWithBundle().Screen;
        Assert.True(Fresh.Until(() => Status(screen) == ""), Fresh.Log);
        var card = Card(screen)!;
        var before = card.worldBound;

        screen.Block.style.left = 100;
        Fresh.Run(0.1f);
        Assert.Equal(before.x + 100, card.worldBound.x, 0.01);
        Assert.Equal(before.y, card.worldBound.y, 0.01);

        screen.Close();
        Assert.True(Fresh.Until(() => card.panel == null), Fresh.Log);
        Assert.Contains("'arena.bundle' let go", Fresh.Log);
    }
}
