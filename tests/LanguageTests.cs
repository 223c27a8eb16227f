/*
 * The game's language: the card speaks it, and the header and the skin's Stadium tile are
 * found by the game's own words from its dictionary, both again after the language changes; then
 * the rules by which a language name picks the panel texts.
 */
using System.IO;
using System.Linq;
using FM.Game;
using SI.Translation;
using UnityEngine.UIElements;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class LanguageTests
{
    // On the asf skin, with no stadium mod installed, the card warns beside the skin's Stadium title.
    private static bool Warns(ClubScreen screen, string text) =>
        Fresh.All(screen.TopBar).OfType<Label>().Any(l => l.text == text);

    private static void Speak(string language, string actions, string league, string stadium)
    {
        TranslationManager.AddWord(language, GameHost.ActionsWord, actions);
        TranslationManager.AddWord(language, GameHost.LeagueWord, league);
        TranslationManager.AddWord(language, GameHost.StadiumWord, stadium);
        TranslationManager.CurrentLanguage = language;
    }

    [Fact]
    public void CardAndScreenWordsFollowTheGamesLanguage()
    {
        if (Fresh.Outside(this)) return;
        File.WriteAllText(SettingsTests.Cfg, "skin = asf\n");
        var club = Fresh.Save();
        Speak("Deutsch", "Aktionen", "Aktuelle Liga", "Stadion");
        Fresh.Load();
        var screen = GameHost.ShowClubScreen(club);
        Assert.True(Fresh.Until(() => Warns(screen, "Kein 3D-Stadion: installiere CustomStadium von pitchsmith")), Fresh.Log);

        // The player goes to the game's settings, picks Italian and comes back.
        screen.Close();
        Speak("Italiano", "Azioni", "Campionato attuale", "Stadio");
        Fresh.Run(1.5f);
        screen = GameHost.ShowClubScreen(club);
        Assert.True(Fresh.Until(() => Warns(screen, "Nessuno stadio 3D: installa CustomStadium di pitchsmith")), Fresh.Log);
    }

    [Theory]
    [InlineData("Español (Latinoamérica)", "es419")] // the specific row before the broad one
    [InlineData("ESPAÑOL", "es")]
    [InlineData("Nederlands", "nl")] // not "de", which it holds
    [InlineData("日本語", "ja")] // a short needle in its own script, within the name
    [InlineData("pt-BR", "pt")] // a short needle against the first word
    [InlineData("Suomi", "en")]
    [InlineData(null, "en")]
    public void LanguageNamePicksTheTexts(string? language, string key)
    {
        if (Fresh.Outside(this, new object?[] { language, key })) return;
        Assert.Equal(key, Texts.Pick(language));
    }
}
