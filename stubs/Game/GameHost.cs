/*
 * Part of the game stand-in (stubs/Game): the game as the host plays it. The host fills the
 * database, loads the save (the database goes into the game's memory, and the panel history and
 * the data bindings start), and opens a club's screen: a document with the club header and, below
 * it, the Stadium card with its photo as a skin draws it, in the current language's words. The
 * panel history's current panel carries the club, and the bindings hold it with its main team's
 * stadium and the stadium's name.
 */
using System.Collections.Generic;
using FM.UI;
using SI.Bindable;
using SI.Core;
using SI.Translation;
using UnityEngine;
using UnityEngine.UIElements;

namespace FM.Game;

/// <summary>How the club header shows the club's id.</summary>
public enum IdShown { Text, Image, None }

public static class GameHost
{
    // The game's own word ids, as the add-on's GameWords looks them up.
    public const int ActionsWord = 15530, LeagueWord = 20659, StadiumWord = 154;

    static GameHost() => GameMemory.Clear();

    public static List<Club> Clubs { get; } = new();
    public static Club? Player { get; set; }

    public static BindingSubsystem Bindings { get; } = new();

    /// <summary>The database goes into the game's memory; the panel history and the bindings start.</summary>
    public static void LoadSave()
    {
        GameMemory.Write(Clubs, Player!);
        if (ManualSingleton<PanelHistoryManagerModule>.Instance == null)
        {
            ManualSingleton<PanelHistoryManagerModule>.Instance = new PanelHistoryManagerModule();
            GameSubsystems.Add(Bindings);
        }
    }

    /// <summary>The screen of a club, in or outside the database, with the header's width given.</summary>
    public static ClubScreen ShowClubScreen(Club club, IdShown id = IdShown.Text, float headerWidth = 1600)
    {
        var reference = new ClubReference
        {
            CombinedIndexAndType = (1 << 23) | (Clubs.Contains(club) ? club.LoadIndex : 0x7FFFFF),
        };
        var history = ManualSingleton<PanelHistoryManagerModule>.Instance!.PanelHistoryManager;
        var panel = new Panel();
        panel.Arguments.Add(new PanelArgument { Value = new TypedValue(reference) });
        history.m_history.Add(panel);
        history.m_current = history.m_history.Count - 1;

        var node = Bindings.RootNode.At("site-variables") ?? Bindings.RootNode.Add("site-variables");
        var stadium = node.Add("Club", new TypedValue(reference)).Add("MainTeam")
            .Add("Stadium", new TypedValue(new StadiumReference { CombinedIndexAndType = (2 << 23) | club.StadiumUid }));
        stadium.Add("Name", new TypedValue(club.StadiumName));
        return new ClubScreen(club, id, headerWidth);
    }

    /// <summary>A word of the game's dictionary in the current language, else the English one.</summary>
    internal static string Word(int id, string english) =>
        new TranslationID(id, "").TranslatedString is { Length: > 0 } word ? word : english;
}

/// <summary>A club screen on show: the header (its side panel with the name, the id, the league
/// label and the right frame with the actions label) and the Stadium card whose photo is the tile.</summary>
public sealed class ClubScreen
{
    internal ClubScreen(Club club, IdShown id, float headerWidth)
    {
        Document = new GameObject("ClubScreen").AddComponent<UIDocument>();
        Block = Place(new VisualElement { name = "HeaderBlock" }, Document.rootVisualElement, 0, 0, headerWidth, 140);
        Header = Place(new VisualElement { name = "ClubHeader" }, Block, 0, 0, null, 120);
        Header.style.width = new Length(100, LengthUnit.Percent);
        var left = Place(new VisualElement { name = "Left" }, Header, 0, 0, 400, 120);
        Place(new Label(club.Name), left, 16, 10, 300, 30);
        if (id == IdShown.Text) Place(new Label($"(site: {club.Uid})"), left, 16, 40, 120, 20);
        if (id == IdShown.Image) Place(new SI.UI.Image { m_imageAddressableID = $"team/{club.Uid}" }, left, 16, 40, 48, 48);
        Place(new Label(GameHost.Word(GameHost.LeagueWord, "Current League")), left, 16, 70, 150, 20);
        var right = Place(new VisualElement { name = "RightFrame" }, Header, null, 0, 300, 120);
        right.style.right = 0;
        Place(new Label(GameHost.Word(GameHost.ActionsWord, "Actions")), right, 20, 40, 100, 24);

        var card = Place(new VisualElement { name = "StadiumCard" }, Document.rootVisualElement, 0, 160, 600, 340);
        Photo = Place(new SI.UI.Image { m_imageAddressableID = $"stadium/{club.StadiumUid}" }, card, 0, 0, 600, 340);
        TopBar = Bar(Photo, top: true);
        Place(new Label(GameHost.Word(GameHost.StadiumWord, "Stadium")), TopBar, 16, 8, 200, 24);
        BottomBar = Bar(Photo, top: false);
    }

    public UIDocument Document { get; }
    public VisualElement Block { get; }
    public VisualElement Header { get; }
    public VisualElement Photo { get; }
    public VisualElement TopBar { get; }
    public VisualElement BottomBar { get; }

    /// <summary>The player moves on to another screen.</summary>
    public void Close() => Object.Destroy(Document.gameObject);

    private static VisualElement Bar(VisualElement tile, bool top)
    {
        var bar = Place(new VisualElement(), tile, 0, top ? 0 : null, 600, 40);
        if (!top) bar.style.bottom = 0;
        bar.style.backgroundColor = new Color(0.05f, 0.07f, 0.1f, 0.85f);
        return bar;
    }

    private static T Place<T>(T element, VisualElement parent, float? left, float? top, float? width, float? height) where T : VisualElement
    {
        if (left != null) element.style.left = left.Value;
        if (top != null) element.style.top = top.Value;
        if (width != null) element.style.width = width.Value;
        if (height != null) element.style.height = height.Value;
        element.style.position = Position.Absolute;
        parent.Add(element);
        return element;
    }
}
