/*
 * Jobs 4 and 9, the club screen and the card: the card finds the header, reads the club, loads
 * the club's stadium and draws it turning.
 */
using System.Linq;
using FM.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class CardTests
{
    internal static VisualElement? Card(ClubScreen screen) =>
        Fresh.All(screen.Document.rootVisualElement).FirstOrDefault(e => e.name == "actionlink-stadium-card");

    [Fact]
    public void CardBesideTheHeaderDrawsTheClubsStadium()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        Fresh.Bundle(club.StadiumUid);
        Fresh.Load();
        var screen = GameHost.ShowClubScreen(club);

        Assert.True(Fresh.Until(() => Card(screen) is { } card && Fresh.All(card).OfType<Label>().First().text == ""), Fresh.Log);
        Assert.Contains($"club {club.Uid}: stadium {club.StadiumUid} (database) -> arena.bundle", Fresh.Log);
        var target = (RenderTexture)Fresh.All(Card(screen)!).First(e => e.resolvedStyle.backgroundImage.renderTexture != null)
            .resolvedStyle.backgroundImage.renderTexture!;
        int drawn = target.DrawnFrames;
        Fresh.Run(1);
        Assert.InRange(target.DrawnFrames - drawn, 15, 21);
    }
}
