/*
 * Puts a slowly turning 3D model of the shown club's stadium on the club screen, and opens a
 * larger viewer when it is clicked. Every frame, Update advances the shared StadiumScene, resolves
 * the stadium and its name, and prepares the league's bundles. Every half second, Scan walks every
 * UIDocument to find the club header and reads the club ID, then places the card beside the header
 * or inside the skin's photo tile. A change of club resets the per-club state and starts the
 * lookup again, which tries the game database, then matches learned earlier, then ClubStadiumId.
 * DrawCard renders the ready scene into a render texture at a limited frame rate, and that texture
 * is the card's background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using VelvoNo.Updater;
using SI.Translation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace VelvoNo.Stadiums
{
    /// <summary>
    /// Puts a turning 3D model of the club's stadium on the club screen: beside the
    /// header panels, or on ASF's skin inside its stadium photo tile.
    ///
    /// The club screen is reused when the club changes, so this compares the club it
    /// reads with the one the card is built for and rebuilds when it changes.
    /// </summary>
    public partial class ClubStadium : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop builds the component through this constructor, passing the pointer to the
        /// native object.
        /// </summary>
        public ClubStadium(IntPtr pointer) : base(pointer) { }

        private const string CardName = "actionlink-stadium-card";

        /// <summary>
        /// The long message with a smaller hint line; the short form is kept in noStadium as the
        /// warning text.
        /// </summary>
        private static string ModMissing =>
            Texts.Current.ModMissing + "\n<size=11>" + Texts.Current.ModMissingHint + "</size>";

        private static string NoStadiumShort => Texts.Current.NoStadium;

        private static string ModMissingShort => Texts.Current.ModMissingShort;

        /// <summary>
        /// The club's ID from the game's own data, when the screen does not show it.
        /// Null when there is no club reference on screen or the data does not have it.
        /// </summary>
        private static long? ClubFromGame()
        {
            try
            {
                // Any null along the chain, including a failed cast to ClubReference, ends in
                // null, and Scan then logs that no ID was found.
                var reference = ClubStadiumId.ClubOnScreen()?.Get()
                    ?.TryCast<FM.UI.ClubReference>();
                if (reference == null)
                {
                    return null;
                }
                // The index part of the combined index and type.
                long? id = NativeStadiums.ClubUidAtIndex(
                    reference.CombinedIndexAndType & ClubStadiumId.IndexMask);
                // loggedGameClub starts at -1, so the first ID read is always logged once.
                if (id.HasValue && id != loggedGameClub)
                {
                    // Only when it differs: this is read on every scan.
                    loggedGameClub = id.Value;
                    StadiumsPlugin.Logger.LogInfo(
                        $"[Stadiums] club {id} from the game's data (no ID on screen)");
                }
                return id;
            }
            catch
            {
                // Any exception from the native reads counts as no club ID, so a scan never fails
                // because of it.
                return null;
            }
        }
        // "(site: 1234)": the word in front of the number can be any site name.
        private static readonly Regex IdText = new(@"\(\s*[^\W\d_]{1,8}\s*[:：]\s*(\d+)\s*\)");
        /// <summary>
        /// Case-insensitive: an address holding "Team_812" or "team/812" gives 812.
        /// </summary>
        private static readonly Regex TeamInAddress = new(@"team[/\\_-](\d+)", RegexOptions.IgnoreCase);

        private static readonly Color CardColour = new(0f, 0f, 0f, 0.22f);
        private static readonly Color Edge = new(1f, 1f, 1f, 0.1f);
        private static readonly Color TextColour = new(0.9f, 0.92f, 0.95f, 1f);
        private static readonly Color Gold = new(0.8f, 0.71f, 0.41f, 1f);
        private static long loggedGameClub = -1;

        /// <summary>
        /// Scan walks every UIDocument tree, so it runs on this interval rather than every frame.
        /// </summary>
        private const float ScanSeconds = 0.5f;
        // The card does not have to be redrawn every display frame.
        private const float CardFramesPerSecond = 20f;
        // One full turn about every 36 seconds.
        private const float CardTurnDegreesPerSecond = 10f;

        /// <summary>
        /// Also the least width, as a share of the tile, that BetweenBars accepts as a bar.
        /// </summary>
        private const float CardWidthShare = 0.8f;
        /// <summary>
        /// Below this width PlaceCard hides the card and shows smallScreenButton instead.
        /// </summary>
        private const float CardMinimumWidth = 140f;
        private const float CardHeightScale = 1.2f;
        private const float CardLiftAboveBlockBottom = 1.5f;
        private const float CardZoom = 0.7857143f;
        private const float AsfCardZoom = 0.8f;

        // The card's render texture is this many times its layout size.
        private const int CardScale = 2;

        private VisualElement root;
        private VisualElement card;
        private VisualElement overlay;
        private VisualElement bar;
        private VisualElement photo;
        private VisualElement header;
        /// <summary>
        /// The card's rectangle relative to the header's top-left corner; on the tile it is the
        /// tile's full size.
        /// </summary>
        private Rect inHeader;
        private Label status;
        /// <summary>
        /// The text last given to SetStatus, kept while there is no card, so that a rebuilt card
        /// shows it again.
        /// </summary>
        private string statusText = "";
        private Label notice;
        /// <summary>
        /// The notice line last applied, so the label is only rewritten when the line changes;
        /// CreateCard resets it so a new card gets its text.
        /// </summary>
        private string noticeShown;
        private RenderTexture cardTarget;
        private bool cardOnAsf;   // which skin the card is on
        /// <summary>
        /// Limits the skin's placement log to one message per card; DropCard resets it.
        /// </summary>
        private bool asfLogged;

        // On ASF's skin the card is the first child of the stadium photo tile and fills it.
        private bool cardInsideTile;
        private VisualElement asfTile;
        private VisualElement asfTitle;
        private Label asfWarning;

        private VisualElement actionsLabel;

        private readonly StadiumButton smallScreenButton = new();
        private readonly StadiumScene scene = new();
        private StadiumViewer viewer;

        /// <summary>
        /// -1 means no club. Otherwise it is the club the card is built for, which Scan compares
        /// with the club it reads.
        /// </summary>
        private long club = -1;
        private float nextScan;
        private float nextCardFrame;
        /// <summary>
        /// Grows by half a degree on each card frame and is handed to the viewer, so the viewer
        /// opens at the card's angle.
        /// </summary>
        private float cardAngle;
        /// <summary>
        /// The short warning while there is no stadium to show, and null otherwise; when set, the
        /// card on the tile is hidden and the small-screen button is marked as failed.
        /// </summary>
        private string noStadium;
        private string lastPlacement;

        /// <summary>
        /// Null means not looked up yet; an empty string means looked up and nothing was found,
        /// which stops further lookups.
        /// </summary>
        private string stadiumName;
        private float waitingSince;
        /// <summary>
        /// Counts scans in a row without a header; a single miss keeps the card, and the second one
        /// calls Leave.
        /// </summary>
        private int missingScans;
        /// <summary>
        /// The NativeStadiums.Generation that PrepareLeague last handled.
        /// </summary>
        private int leagueGeneration;
        private bool treeLogged;
        /// <summary>
        /// Set by ChangeClub and cleared once ResolveStadium reaches either a stadium or a final
        /// no-stadium answer.
        /// </summary>
        private bool waitingForStadium;

        private void Update()
        {
            try
            {
                // Built once, on the first frame, around the same scene the card renders, so both
                // show the same loaded model.
                if (viewer == null)
                {
                    viewer = new StadiumViewer(scene);
                }
                GameWords.Tick();
                NativeBindings.Tick();
                // A dropped card is rebuilt by the next Scan's placement, with the current look.
                if (StadiumsLook.Refresh(Time.unscaledTime))
                {
                    DropCard();
                }

                // Off, nothing here is visible and no stadium is looked up.
                if (!StadiumsLook.Enabled)
                {
                    // Leave runs only while something is still left over, so staying off costs
                    // only the checks and scene.Tick.
                    if (club != -1 || card != null || scene.State != StadiumScene.Stage.Empty)
                    {
                        Leave();
                    }
                    scene.Tick();
                    return;
                }

                scene.Tick();
                // Background bundle work waits while the card's stadium loads.
                FastBundles.Paused = scene.State == StadiumScene.Stage.Loading;
                // These run every frame and each returns early when it has nothing to do.
                ResolveStadium();
                ResolveStadiumName();
                PrepareLeague();

                if (Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + ScanSeconds;
                    Scan();
                }

                // DrawCard comes after Scan so that a card placed this frame is positioned and
                // drawn in the same frame.
                DrawCard();
                CheckSmallScreenButton();
                viewer.Tick();
            }
            catch (Exception ex)
            {
                // Only this frame's work is lost; all state is kept, so the next frame tries
                // again.
                StadiumsPlugin.Logger.LogError($"[Stadiums] {ex}");
            }
        }

        private void Scan()
        {
            // The first document that holds a club header wins, and the method returns after
            // handling it.
            foreach (var o in Object.FindObjectsByType(Il2CppInterop.Runtime.Il2CppType.Of<UIDocument>(),
                         FindObjectsSortMode.None))
            {
                var doc = o.TryCast<UIDocument>();
                var docRoot = doc?.rootVisualElement;
                if (docRoot == null)
                {
                    continue;
                }

                var found = FindHeader(docRoot);
                if (found == null)
                {
                    continue;
                }

                missingScans = 0;
                var (side, right, _, actions) = found.Value;
                actionsLabel = actions;
                // An ID shown on screen comes first; the game's data is used only when the screen
                // has none.
                long? club = ReadId(side) ?? ClubFromGame();
                if (club == null)
                {
                    LogOnce("club header found, but no club ID yet (none on screen, database not read yet)", side);
                    // Returns without touching root or the card, and with missingScans already
                    // reset, so the card stays as it was until an ID appears.
                    return;
                }

                root = docRoot;
                // CreateCard builds a different card for each skin (sky, square corners, fade), so
                // a change of skin drops the card so that it is rebuilt.
                if (StadiumsLook.Asf)
                {
                    // On ASF's skin the card goes inside its stadium photo tile instead.
                    if (!cardOnAsf)
                    {
                        DropCard();
                    }
                    cardOnAsf = true;
                    smallScreenButton.Hide();
                    var photoElement = FindAsfStadiumPhoto(docRoot);
                    if (photoElement != null)
                    {
                        PlaceOnAsfPhoto(photoElement);
                    }
                    else
                    {
                        HideOffTile();
                    }
                }
                else
                {
                    if (cardOnAsf)
                    {
                        DropCard();
                    }
                    cardOnAsf = false;
                    // A shown "RightFrame" with a width takes the place of the right side found by
                    // FindHeader.
                    PlaceCard(side, FindShownNamed(side, "RightFrame") ?? right);
                }
                // The card is placed before the club is checked, so a newly created card is
                // already there to show ChangeClub's searching status.
                if (club != this.club)
                {
                    ChangeClub(club.Value);
                }
                return;
            }

            // Only leaves when a club was set, so scans on other screens do nothing after that.
            if (++missingScans >= 2 && this.club != -1)
            {
                Leave();
            }
        }

        /// <summary>
        /// Resets everything tied to the previous club and starts a new lookup; ResolveStadium
        /// takes it further on the following frames.
        /// </summary>
        private void ChangeClub(long id)
        {
            club = id;
            viewer.Close();
            scene.Unload();
            RenderTextures.SafeDestroy(cardTarget);
            cardTarget = null;
            if (photo != null)
            {
                // Clears the previous club's stadium from the card until the new one renders.
                photo.style.backgroundImage = new StyleBackground(StyleKeyword.Null);
            }

            stadiumName = null;
            noStadium = null;
            waitingForStadium = true;
            waitingSince = Time.unscaledTime;
            NativeStadiums.Recheck(id);
            NativeStadiums.RetryNow();
            SetStatus(Texts.Current.Searching);
        }

        /// <summary>
        /// Sources in order: the game database, then, once that is ready or has failed for longer
        /// than its retry wait, stadiums learned from matches, then ClubStadiumId.
        /// </summary>
        private void ResolveStadium()
        {
            if (!waitingForStadium || club == -1)
            {
                return;
            }

            if (NativeStadiums.StadiumFor(club) is { } fromGame)
            {
                waitingForStadium = false;
                Load(fromGame, $"stadium {fromGame} (database)");
                return;
            }

            // Waits while the database is still loading, or while it has failed less than
            // RetryWaitSeconds ago; the later sources are asked only after that.
            if (!NativeStadiums.Ready && (!NativeStadiums.Failed ||
                                          Time.unscaledTime - waitingSince <
                                          NativeStadiums.RetryWaitSeconds))
            {
                return;
            }

            if (LearnedStadiums.StadiumFor(club) is { } learned)
            {
                waitingForStadium = false;
                Load(learned, $"stadium {learned} (learned from a match)");
                return;
            }

            ClubStadiumId.Tick();
            var result = ClubStadiumId.Get(club);
            // Null while ClubStadiumId is still working; only its final failure ends the wait,
            // with the no-stadium text.
            if (result == null)
            {
                if (ClubStadiumId.Failed(club))
                {
                    waitingForStadium = false;
                    NoStadium(Texts.Current.NoStadium, NoStadiumShort);
                }
                return;
            }

            waitingForStadium = false;
            // Only this source passes the after-home-match text, which Load shows if no 3D file
            // exists.
            Load(result.Value.Stadium, $"stadium index {result.Value.Stadium} '{result.Value.Name}'",
                Texts.Current.AfterHomeMatch);
        }

        /// <summary>
        /// Runs once for each database generation and hands FastBundles the distinct bundle files
        /// for the league's clubs.
        /// </summary>
        private void PrepareLeague()
        {
            NativeStadiums.Warm();
            if (!NativeStadiums.Ready || leagueGeneration == NativeStadiums.Generation)
            {
                return;
            }
            leagueGeneration = NativeStadiums.Generation;

            // By file name, once each.
            var bundles = new List<string>();
            foreach (var (uid, stadium) in NativeStadiums.PlayerLeague)
            {
                // Paths are compared without regard to case, so two clubs that map to the same
                // file add it once.
                if (StadiumMappings.BundleFor(stadium, uid) is { } bundle &&
                    !bundles.Contains(bundle, StringComparer.OrdinalIgnoreCase))
                {
                    bundles.Add(bundle);
                }
            }
            FastBundles.SetLeague(bundles);
        }

        private void OnApplicationQuit()
        {
            // The game can exit while an asset load is still streaming: stop the
            // pump cleanly now.
            FastBundles.Stop();
        }

        /// <summary>
        /// Fills stadiumName from ClubStadiumId once per club; this is separate from ResolveStadium
        /// because the name is still wanted when the stadium came from another source.
        /// </summary>
        private void ResolveStadiumName()
        {
            if (club == -1 || stadiumName != null)
            {
                return;
            }
            ClubStadiumId.Tick();

            if (ClubStadiumId.Failed(club))
            {
                // Nothing there: don't keep asking every fraction of a second.
                stadiumName = "";
                return;
            }

            var result = ClubStadiumId.Get(club);
            if (result != null)
            {
                // A result without a name still becomes an empty string, so the lookup is not
                // repeated.
                stadiumName = result.Value.Name ?? "";
            }
        }

        /// <summary>
        /// Looks up the 3D bundle for the stadium; with none found, the message depends on whether
        /// the stadium mod is installed, and missing overrides the default text.
        /// </summary>
        private void Load(long stadium, string what, string missing = null)
        {
            var bundle = StadiumMappings.BundleFor(stadium, club);
            if (bundle == null)
            {
                if (StadiumMappings.ModInstalled)
                {
                    NoStadium(missing ?? Texts.Current.NoStadium, NoStadiumShort);
                }
                else
                {
                    NoStadium(ModMissing, ModMissingShort);
                }
                StadiumsPlugin.Logger.LogInfo($"[Stadiums] club {club}: {what}: no 3D stadium file for it");
                return;
            }

            noStadium = null;
            // Shows the loading bar at 0 until DrawCard reports the scene's progress.
            SetStatus(Texts.Current.Loading, 0);
            scene.Load(bundle);
            FastBundles.Want(bundle);
            StadiumsPlugin.Logger.LogInfo($"[Stadiums] club {club}: {what} -> {Path.GetFileName(bundle)}");
        }

        /// <summary>
        /// Sets the long text on the card and the short warning used by the tile and the button.
        /// </summary>
        private void NoStadium(string text, string warning)
        {
            SetStatus(text);
            noStadium = warning;
        }

        /// <summary>
        /// Unlike DropCard, this also unloads the scene and forgets the club, so the next Scan that
        /// finds a header goes through ChangeClub again.
        /// </summary>
        private void Leave()
        {
            viewer.Close();
            smallScreenButton.Hide();
            scene.Unload();
            card?.RemoveFromHierarchy();
            card = null;
            status = null;
            overlay = bar = photo = header = null;
            RenderTextures.SafeDestroy(cardTarget);
            cardTarget = null;
            club = -1;
            stadiumName = null;
            noStadium = null;
            waitingForStadium = false;
            asfWarning?.RemoveFromHierarchy();
            asfWarning = null;
        }

        // The header is found from two texts: the Actions label and the league label.
        // The side panel is the first ancestor of the league label that also holds the
        // Actions label; the right side is the child of it on the way to Actions.
        private static (VisualElement side, VisualElement right, VisualElement below, VisualElement actions)?
            FindHeader(VisualElement docRoot)
        {
            // One depth-first walk that stops once both labels are found; a text in both word sets
            // counts as Actions.
            TextElement actions = null;
            TextElement league = null;
            foreach (var item in Descendants(docRoot))
            {
                var text = item.TryCast<TextElement>()?.text?.Trim();
                if (text == null)
                {
                    continue;
                }
                if (actions == null && GameWords.Actions.Contains(text))
                {
                    actions = item.TryCast<TextElement>();
                }
                else if (league == null && GameWords.League.Contains(text))
                {
                    league = item.TryCast<TextElement>();
                }
                if (actions != null && league != null)
                {
                    break;
                }
            }
            // Both labels must be shown, so a hidden copy of the screen is not taken as the
            // header.
            if (actions == null || league == null || !IsShown(actions) || !IsShown(league))
            {
                return null;
            }

            // Index 0 is the Actions label itself, and the last index is the root.
            var chain = new List<VisualElement>();
            for (VisualElement a = actions; a != null; a = a.hierarchy.parent)
            {
                chain.Add(a);
            }

            VisualElement below = null;
            for (VisualElement e = league; e != null; e = e.hierarchy.parent)
            {
                // Example: Actions sits under R, under Side; the league label sits under L, under
                // Side. Walking up from the league label reaches Side at index 2, so side is Side,
                // right is R (index 1) and below is L.
                int holder = chain.FindIndex(x => x.Pointer == e.Pointer);
                if (holder > 0)
                {
                    return (e, chain[holder - 1], below, actions);
                }
                below = e;
            }
            return null;
        }

        /// <summary>
        /// Strips rich-text tags so that a styled title still matches the stadium words.
        /// </summary>
        private static readonly Regex RichTag = new(@"<[^>]+>");

        // ASF's stadium card: a shown "Stadium" title whose ancestor holds a big picture.
        private VisualElement FindAsfStadiumPhoto(VisualElement docRoot)
        {
            List<string> titles = new();
            // Walks every document, not only docRoot, for a shown title that reads as "Stadium" in
            // the game's words.
            foreach (var o in Object.FindObjectsByType(Il2CppInterop.Runtime.Il2CppType.Of<UIDocument>(),
                         FindObjectsSortMode.None))
            {
                var doc = o.TryCast<UIDocument>();
                var docR = doc?.rootVisualElement;
                if (docR == null)
                {
                    continue;
                }
                foreach (var item in Descendants(docR))
                {
                    var text = item.TryCast<TextElement>()?.text;
                    // Texts longer than 40 characters are skipped as not being a title.
                    if (string.IsNullOrEmpty(text) || text.Length > 40)
                    {
                        continue;
                    }
                    var word = RichTag.Replace(text, "").Trim();
                    // Texts inside the card are skipped, so the card can never find itself.
                    if (!GameWords.Stadium.Contains(word) || !IsShown(item) ||
                        card != null && IsInside(item, card))
                    {
                        continue;
                    }
                    // Up to 12 ancestors; only blocks of at least 300 x 150 are looked into.
                    StringBuilder tree = new();
                    int up = 0;
                    for (var a = item.hierarchy.parent; a != null && up < 12; a = a.hierarchy.parent, up++)
                    {
                        // The ancestors are described in the log only for titles that lead
                        // nowhere, capped near 1500 characters.
                        if (tree.Length < 1500)
                        {
                            tree.Append("\n      ").Append(Describe(a));
                        }
                        var r = a.worldBound;
                        if (float.IsNaN(r.width) || r.width < 300 || r.height < 150)
                        {
                            continue;
                        }
                        if (BiggestPicture(a) is { } p)
                        {
                            if (!asfLogged)
                            {
                                asfLogged = true;
                                StadiumsPlugin.Logger.LogInfo(
                                    $"[Stadiums] ASF stadium card '{word}': {Describe(a)}, " +
                                    $"photo {Describe(p)}");
                            }
                            // The title and the photo are found together; the photo returned
                            // becomes the tile the card fills.
                            asfTitle = item;
                            return p;
                        }
                    }
                    // Up to six titles without a photo are kept, only for the log below.
                    if (titles.Count < 6)
                    {
                        titles.Add($"'{word}' {Describe(item)}, above:{tree}");
                    }
                }
            }
            // Logged once per card (DropCard resets asfLogged), so missing tiles do not log on
            // every scan.
            if (!asfLogged)
            {
                asfLogged = true;
                StadiumsPlugin.Logger.LogInfo(
                    "[Stadiums] skin asf: no Stadium card on this screen, card in the header" +
                    (titles.Count > 0
                        ? "; titles seen:\n    " + string.Join("\n    ", titles)
                        : "; no 'Estádio' title on screen"));
            }
            return null;
        }

        // The biggest picture in the block, not counting the card itself.
        private VisualElement BiggestPicture(VisualElement block)
        {
            VisualElement best = null;
            float bestArea = 0;
            foreach (var item in Descendants(block))
            {
                // The block itself and anything hidden are left out.
                if (item.Pointer == block.Pointer || !IsShown(item))
                {
                    continue;
                }
                if (card != null && IsInside(item, card))
                {
                    continue;
                }
                // An SI.UI.Image, or any element with a texture, sprite or render texture as its
                // background, counts as a picture.
                bool picture = item.TryCast<SI.UI.Image>() != null ||
                               item.resolvedStyle.backgroundImage.texture != null ||
                               item.resolvedStyle.backgroundImage.sprite != null ||
                               item.resolvedStyle.backgroundImage.renderTexture != null;
                if (!picture)
                {
                    continue;
                }
                var r = item.worldBound;
                float area = r.width * r.height;
                if (!float.IsNaN(area) && area > bestArea)
                {
                    bestArea = area;
                    best = item;
                }
            }
            // The least area is 20000: a 200 x 100 picture qualifies, and a 100 x 100 badge does
            // not.
            return bestArea >= 20000 ? best : null;
        }

        /// <summary>
        /// A one-line log description: type, name, style classes, image address when it has one,
        /// and size.
        /// </summary>
        private static string Describe(VisualElement e)
        {
            var r = e.worldBound;
            StringBuilder sb = new(e.GetIl2CppType().Name);
            if (!string.IsNullOrEmpty(e.name))
            {
                sb.Append(" #").Append(e.name);
            }
            var classes = e.GetClasses().TryCast<Il2CppSystem.Collections.Generic.List<string>>();
            for (int i = 0; classes != null && i < classes.Count; i++)
            {
                sb.Append(" .").Append(classes[i]);
            }
            try
            {
                var image = e.TryCast<SI.UI.Image>()?.m_imageAddressableID;
                if (!string.IsNullOrEmpty(image))
                {
                    sb.Append(" image ").Append(image);
                }
            }
            catch
            {
            }
            return sb.Append($" [{r.width:0}x{r.height:0}]").ToString();
        }

        private void PlaceOnAsfPhoto(VisualElement photoElement)
        {
            asfTile = photoElement;
            EnsureCardInsideTile(photoElement);
            cardInsideTile = true;
            header = photoElement;
            var r = photoElement.worldBound;
            // The card fills the tile, so its rectangle starts at the tile's corner and takes the
            // tile's size.
            inHeader = new Rect(0, 0, r.width, r.height); // fills the slot

            // With no stadium, the card is hidden so the skin's own photo shows through.
            card.style.display = noStadium == null ? DisplayStyle.Flex : DisplayStyle.None;
            ShowAsfWarning(photoElement);
            var placed = $"ASF stadium card {r.width:0} x {r.height:0}" +
                         (noStadium != null ? ", photo kept: " + noStadium : "");
            // Logged only when the size or the state changes, since this runs on every scan.
            if (placed != lastPlacement)
            {
                lastPlacement = placed;
                StadiumsPlugin.Logger.LogInfo($"[Stadiums] card at {placed}");
            }
            FollowHeader();
        }

        // The card goes in as the tile's first child and fills it, with the tile's corners.
        private void EnsureCardInsideTile(VisualElement tile)
        {
            card ??= CreateCard();
            // Nothing to do when the card is already the tile's first child.
            if (card.hierarchy.parent?.Pointer == tile.Pointer && tile.hierarchy.IndexOf(card) == 0)
            {
                return;
            }
            card.RemoveFromHierarchy();
            // Being the first child, the card is drawn beneath the tile's other children, so the
            // tile's title and bars stay on top of it.
            tile.hierarchy.Insert(0, card);
            card.style.left = card.style.top = card.style.right = card.style.bottom = 0;
            // Zero insets with auto size stretch the card over the tile at whatever size the tile
            // has.
            card.style.width = card.style.height = StyleKeyword.Auto;
            card.style.borderTopLeftRadius = tile.resolvedStyle.borderTopLeftRadius;
            card.style.borderTopRightRadius = tile.resolvedStyle.borderTopRightRadius;
            card.style.borderBottomLeftRadius = tile.resolvedStyle.borderBottomLeftRadius;
            card.style.borderBottomRightRadius = tile.resolvedStyle.borderBottomRightRadius;
        }

        // While there is no stadium, the short warning goes in red beside the skin's Stadium
        // title, whose photo is left showing.
        private void ShowAsfWarning(VisualElement tile)
        {
            if (noStadium == null)
            {
                asfWarning?.RemoveFromHierarchy();
                return;
            }
            asfWarning ??= new Label { pickingMode = PickingMode.Ignore };
            asfWarning.text = noStadium;
            asfWarning.style.color = WarningRed;
            asfWarning.style.fontSize = 11;
            var beside = asfTitle?.hierarchy.parent ?? tile;
            if (asfWarning.hierarchy.parent?.Pointer != beside.Pointer)
            {
                asfWarning.RemoveFromHierarchy();
                beside.hierarchy.Insert(asfTitle != null ? beside.hierarchy.IndexOf(asfTitle) + 1 : beside.hierarchy.childCount,
                    asfWarning);
            }
        }

        // No stadium photo on this screen: the card and its warning are hidden.
        private void HideOffTile()
        {
            asfTile = null;
            asfWarning?.RemoveFromHierarchy();
            if (card != null)
            {
                card.style.display = DisplayStyle.None;
            }
        }

        // A click opens the stadium only over the card, with nothing drawn over it, and
        // on ASF's tile only between the bars at its top and bottom.
        private bool OverStadiumNotBars()
        {
            // The mouse must be inside the card and must not be over anything drawn above it.
            if (!Over(card) || !OnTop(card))
            {
                return false;
            }
            if (!cardOnAsf || asfTile?.panel == null)
            {
                return true;
            }
            var pos = Mouse.current.position.ReadValue();
            // Input System screen y counts from the bottom and panel y from the top, hence the
            // flip; y is then taken from the tile's top edge.
            var p = RuntimePanelUtils.ScreenToPanel(asfTile.panel,
                new Vector2(pos.x, Screen.height - pos.y));
            var (top, bottom) = BetweenBars(asfTile);
            var y = p.y - asfTile.worldBound.yMin;
            return y >= top && y <= bottom;
        }

        // The wide, low elements against the tile's top and bottom edges: where they end
        // and start, in tile coordinates.
        private (float top, float bottom) BetweenBars(VisualElement tile)
        {
            var tileR = tile.worldBound;
            var top = 0f;
            var bottom = tileR.height;
            foreach (var item in Descendants(tile))
            {
                if (item.Pointer == tile.Pointer || !IsShown(item))
                {
                    continue;
                }
                if (card != null && IsInside(item, card))
                {
                    continue;
                }
                var r = item.worldBound;
                // A bar must be at least 80% of the tile's width and between 12 px and 30% of the
                // tile's height.
                if (float.IsNaN(r.width) || r.width < tileR.width * CardWidthShare ||
                    r.height < 12 || r.height > tileR.height * 0.3f)
                {
                    continue;
                }
                // Within 6 px of the top or the bottom edge; the innermost such edge on each side
                // wins.
                if (r.yMin - tileR.yMin <= 6)
                {
                    top = Mathf.Max(top, r.yMax - tileR.yMin);
                }
                else if (tileR.yMax - r.yMax <= 6)
                {
                    bottom = Mathf.Min(bottom, r.yMin - tileR.yMin);
                }
            }
            return (top, bottom);
        }

        /// <summary>
        /// Removes only the card and its parts; the club and the loaded scene are kept, so the same
        /// stadium turns again in the card the next Scan builds.
        /// </summary>
        private void DropCard()
        {
            smallScreenButton.Hide();
            card?.RemoveFromHierarchy();
            card = null;
            status = null;
            overlay = bar = photo = null;
            RenderTextures.SafeDestroy(cardTarget);
            cardTarget = null;
            lastPlacement = null;
            asfLogged = false;
            cardInsideTile = false;
            asfTile = null;
            asfWarning?.RemoveFromHierarchy();
        }

        // Beside the header the card is a child of the document root, since FollowHeader places
        // it in the root's coordinates.
        private void EnsureCardIn(VisualElement header)
        {
            card ??= CreateCard();
            if (card.hierarchy.parent?.Pointer == root.Pointer)
            {
                return;
            }
            card.RemoveFromHierarchy();
            root.hierarchy.Add(card);
        }

        // The card sits in the side panel, between its own content and the right side,
        // ending a little above the bottom of the panel's block.
        private void PlaceCard(VisualElement common, VisualElement right)
        {
            EnsureCardIn(common);
            header = common;

            const float gap = 16f;
            var sideWorld = common.worldBound;

            // Example: content ends 300 px into the panel and the right side starts at 900, so
            // left = 316, rightEdge = 884, width = 568 * 0.8 = 454.4, and left moves to 429.6,
            // keeping the card against the right side.
            float left = RightEdgeOfContent(common, right) + gap;
            float rightEdge = right.worldBound.xMin - sideWorld.xMin - gap;

            var sideBlock = (common.hierarchy.parent ?? common).worldBound;
            const float minHeight = 60;
            // A panel 100 px high gives max(60, 84) * 1.2 = 100.8 px; the card's bottom ends 1.5
            // px above the bottom of the panel's parent block.
            float height = Mathf.Max(minHeight, common.layout.height - 16) * CardHeightScale;
            float top = sideBlock.yMax - CardLiftAboveBlockBottom - sideWorld.yMin - height;
            float width = (rightEdge - left) * CardWidthShare;
            left = rightEdge - width;

            bool fits = width >= CardMinimumWidth;
            card.style.display = fits ? DisplayStyle.Flex : DisplayStyle.None;
            if (fits)
            {
                smallScreenButton.Hide();
            }
            else
            {
                // Too narrow for the card: a button opens the stadium instead.
                smallScreenButton.Show(root, FindIdText(common) ?? actionsLabel, card);
            }

            // The placement is logged only when this description changes.
            var inSide = $"{left:0}..{rightEdge:0} " +
                         $"(right {right.name} {right.worldBound.xMin - sideWorld.xMin:0}) x {height:0} " +
                         $"(header {sideWorld.width:0}x{common.layout.height:0}, block #{common.hierarchy.parent?.name ?? "-"} {sideBlock.height:0})";
            if (inSide != lastPlacement)
            {
                lastPlacement = inSide;
                StadiumsPlugin.Logger.LogInfo($"[Stadiums] card at {inSide}" + (fits ? "" : " -> too narrow, hidden"));
            }

            inHeader = new Rect(left, top, Mathf.Max(0, width), height);
            FollowHeader();
        }

        // Keeps the card over the panel as the panels move with the screen.
        private void FollowHeader()
        {
            // Before the first placement there is nothing to follow.
            if (card == null || root == null)
            {
                return;
            }
            if (header?.panel == null || !IsShown(header))
            {
                // The header is gone or hidden: so is the card.
                card.style.visibility = Visibility.Hidden;
                return;
            }
            // Inside the tile the layout keeps the card in place, so only its visibility is set
            // here.
            if (cardInsideTile)
            {
                // Inside the stadium tile: fills it, whatever size it is at this moment.
                card.style.visibility = Visibility.Visible;
                return;
            }
            var rect = header.worldBound;
            var docRoot = root.worldBound;
            // NaN bounds mean the layout is not computed yet; the card keeps its last position.
            if (float.IsNaN(rect.xMin) || float.IsNaN(docRoot.xMin))
            {
                return;
            }

            card.style.visibility = Visibility.Visible;
            // The header's offset from the document root, plus the card's place within the header.
            card.style.left = rect.xMin - docRoot.xMin + inHeader.x;
            card.style.top = rect.yMin - docRoot.yMin + inHeader.y;
            card.style.width = inHeader.width;
            card.style.height = inHeader.height;
        }

        /// <summary>
        /// How far the side panel's own content reaches, in pixels from its left edge; 0 when there
        /// is none.
        /// </summary>
        private float RightEdgeOfContent(VisualElement common, VisualElement right)
        {
            var headerRect = common.worldBound;
            var sideEdge = right.worldBound.xMin;
            var end = 0f;
            foreach (var item in Descendants(common))
            {
                // The right side, the card and the small-screen button are left out, so none of
                // them push the card further right.
                if (item.Pointer == common.Pointer || !IsShown(item) || IsInside(item, right) ||
                    card != null && IsInside(item, card) || smallScreenButton.Holds(item))
                {
                    continue;
                }
                // Only texts and leaf elements count; containers are measured through their
                // children.
                if (item.TryCast<TextElement>() is { text: { } text } && !string.IsNullOrWhiteSpace(text) ||
                    item.hierarchy.childCount == 0)
                {
                    var r = item.worldBound;
                    // A tile as wide as half the panel is a background, not content.
                    if (float.IsNaN(r.width) || r.width < 1 || r.width > headerRect.width * 0.5f || r.xMax > sideEdge)
                    {
                        continue;
                    }
                    end = Mathf.Max(end, r.xMax - headerRect.xMin);
                }
            }
            return end;
        }

        private static bool IsInside(VisualElement e, VisualElement ancestor)
        {
            // The element itself counts as inside.
            for (var a = e; a != null; a = a.hierarchy.parent)
            {
                if (a.Pointer == ancestor.Pointer)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first shown element with that name that has a width.
        /// </summary>
        private static VisualElement FindShownNamed(VisualElement start, string name)
        {
            foreach (var item in Descendants(start))
            {
                if (item.name == name && IsShown(item))
                {
                    var r = item.worldBound;
                    // Elements of width 1 or less count as collapsed and are skipped.
                    if (!float.IsNaN(r.width) && r.width > 1)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The first element with that name, shown or not.
        /// </summary>
        private static VisualElement FindNamed(VisualElement start, string name)
        {
            foreach (var item in Descendants(start))
            {
                if (item.name == name)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Besides returning the card, this sets the photo, overlay, status, bar and notice fields
        /// that the other methods write to.
        /// </summary>
        private VisualElement CreateCard()
        {
            noticeShown = null;
            var card = new VisualElement
            {
                name = CardName,
                pickingMode = PickingMode.Position,
            };
            card.style.position = Position.Absolute;
            card.style.backgroundColor = new Color(0, 0, 0, 0);
            card.style.borderTopLeftRadius = 6;
            card.style.borderTopRightRadius = 6;
            card.style.borderBottomLeftRadius = 6;
            card.style.borderBottomRightRadius = 6;
            card.style.overflow = Overflow.Hidden;
            card.style.justifyContent = Justify.Center;
            card.style.alignItems = Align.Center;

            // The rendered stadium, as the background of an element filling the card.
            photo = new VisualElement { pickingMode = PickingMode.Ignore };
            photo.style.position = Position.Absolute;
            photo.style.left = photo.style.top = photo.style.right = photo.style.bottom = 0;
            card.hierarchy.Add(photo);

            if (cardOnAsf)
            {
                // On ASF's tile: a sky behind the stadium, square corners and a fade.
                card.style.backgroundImage = new StyleBackground(StadiumScene.SkyTexture());
                card.style.borderTopLeftRadius = 0;
                card.style.borderTopRightRadius = 0;
                card.style.borderBottomLeftRadius = 0;
                card.style.borderBottomRightRadius = 0;
                card.hierarchy.Add(StadiumScene.NewFade());
            }

            // The status text with the progress bar beneath it, centred on the card.
            overlay = new VisualElement { pickingMode = PickingMode.Ignore };
            overlay.style.alignItems = Align.Center;
            overlay.style.width = new Length(70, LengthUnit.Percent);
            status = new Label("") { pickingMode = PickingMode.Ignore };
            status.style.color = TextColour;
            status.style.fontSize = 13;
            status.style.unityFontStyleAndWeight = FontStyle.Bold;
            status.style.unityTextAlign = TextAnchor.MiddleCenter;
            overlay.hierarchy.Add(status);

            var barTrack = new VisualElement { pickingMode = PickingMode.Ignore };
            barTrack.style.width = new Length(100, LengthUnit.Percent);
            barTrack.style.height = 4;
            barTrack.style.marginTop = 8;
            barTrack.style.backgroundColor = new Color(1, 1, 1, 0.12f);
            barTrack.style.borderTopLeftRadius = barTrack.style.borderTopRightRadius =
                barTrack.style.borderBottomLeftRadius = barTrack.style.borderBottomRightRadius = 2;
            bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.style.height = new Length(100, LengthUnit.Percent);
            bar.style.width = new Length(0, LengthUnit.Percent);
            bar.style.backgroundColor = Gold;
            bar.style.borderTopLeftRadius = bar.style.borderTopRightRadius =
                bar.style.borderBottomLeftRadius = bar.style.borderBottomRightRadius = 2;
            barTrack.hierarchy.Add(bar);
            overlay.hierarchy.Add(barTrack);

            card.hierarchy.Add(overlay);

            // An update waiting for a restart, announced along the bottom of the card.
            notice = new Label("") { pickingMode = PickingMode.Ignore };
            notice.style.position = Position.Absolute;
            notice.style.left = notice.style.right = 0;
            notice.style.bottom = 6;
            notice.style.color = Gold;
            notice.style.fontSize = 11;
            notice.style.unityTextAlign = TextAnchor.MiddleCenter;
            notice.style.display = DisplayStyle.None;
            card.hierarchy.Add(notice);

            SetStatus(statusText);
            return card;
        }

        /// <summary>
        /// Only remembers the text until a card exists. Empty text hides the overlay, and a null
        /// progress hides the bar track; a progress of 0.35 fills 35%.
        /// </summary>
        private void SetStatus(string text, float? progress = null)
        {
            statusText = text;
            if (status == null)
            {
                return;
            }
            status.text = text;
            overlay.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            bar.parent.style.display = progress == null ? DisplayStyle.None : DisplayStyle.Flex;
            if (progress != null)
            {
                bar.style.width = new Length(Mathf.Clamp01(progress.Value) * 100, LengthUnit.Percent);
            }
        }

        private void ShowUpdateNotice()
        {
            // An installed update that waits for a restart, in the game's language.
            string line = null;
            if (PluginAutoUpdater.InstalledPendingRestart != null)
            {
                string language;
                // When the language cannot be read, null is passed on to RestartNotice.
                try
                {
                    language = TranslationManager.CurrentLanguage;
                }
                catch
                {
                    language = null;
                }
                line = PluginAutoUpdater.RestartNotice(language, false);
            }
            // The line is remembered even when no label exists yet; CreateCard clears it so that a
            // new card still gets the line.
            if (line == noticeShown)
            {
                return;
            }
            noticeShown = line;
            if (notice == null)
            {
                return;
            }
            notice.text = line ?? "";
            notice.style.display = line != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // The button's own mark: is there a stadium here to open, and has it failed.
        private void CheckSmallScreenButton()
        {
            if (!smallScreenButton.Shown)
            {
                return;
            }
            // The button opens the stadium only when the scene is ready, and shows a failed mark
            // when there is no stadium or the load failed.
            bool open = scene.State == StadiumScene.Stage.Ready;
            smallScreenButton.SetState(open,
                noStadium == null && scene.State != StadiumScene.Stage.Failed);
            if (open && !viewer.IsOpen && root != null &&
                (Mouse.current?.leftButton.wasPressedThisFrame ?? false) &&
                smallScreenButton.Clicked())
            {
                viewer.Open(root, club, cardAngle, stadiumName);
            }
        }

        private void DrawCard()
        {
            if (card == null || card.panel == null)
            {
                return;
            }
            ShowUpdateNotice();
            FollowHeader();

            switch (scene.State)
            {
                // Keeps setting the failure text on every frame while the scene stays failed.
                case StadiumScene.Stage.Failed:
                    NoStadium(Texts.Current.OpenFailed, Texts.Current.OpenFailedShort);
                    return;
                case StadiumScene.Stage.Loading:
                    SetStatus(Texts.Current.Loading, scene.Progress);
                    return;
                // Rendering goes ahead only when the scene is ready and the card is shown; any
                // other state waits.
                case StadiumScene.Stage.Ready when IsShown(card):
                    break;
                default:
                    return;
            }

            if ((Mouse.current?.leftButton.wasPressedThisFrame ?? false) &&
                OverStadiumNotBars() && !viewer.IsOpen && root != null)
            {
                viewer.Open(root, club, cardAngle, stadiumName);
            }

            // The card does not render while the viewer is open, and otherwise renders at most 20
            // times a second.
            if (viewer.IsOpen || Time.unscaledTime < nextCardFrame)
            {
                return;
            }
            nextCardFrame = Time.unscaledTime + 1f / CardFramesPerSecond;

            var rect = card.layout;
            var width = Mathf.Clamp(Mathf.RoundToInt(rect.width) * CardScale, 64, 1600);
            var height = Mathf.Clamp(Mathf.RoundToInt(rect.height) * CardScale, 64, 800);
            // Rebuilt when the card's size changes or the texture has been lost, then set again as
            // the photo's background.
            if (cardTarget == null || cardTarget.width != width || cardTarget.height != height ||
                !cardTarget.IsCreated())
            {
                RenderTextures.SafeDestroy(cardTarget);
                cardTarget = new RenderTexture(width, height, 24) { antiAliasing = 4, name = "ActionLink stadium card" };
                cardTarget.Create();
                photo.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(cardTarget));
            }

            // 10 / 20 = 0.5 degrees per card frame, so 10 degrees a second and a full turn in 36
            // seconds.
            cardAngle += CardTurnDegreesPerSecond / CardFramesPerSecond;
            if (scene.Render(cardTarget, cardAngle, 30f, cardOnAsf ? AsfCardZoom : CardZoom))
            {
                // The status is cleared only after a render succeeds, so it stays until the
                // stadium is actually drawn.
                SetStatus("");
                photo.MarkDirtyRepaint();
            }
        }

        private static VisualElement FindIdText(VisualElement side)
        {
            foreach (var item in Descendants(side))
            {
                var text = item.TryCast<TextElement>()?.text;
                if (text != null && IsShown(item) && IdText.IsMatch(text))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// The club ID shown in the side panel: in an "(site: id)" text, or in the
        /// address of a team image.
        /// </summary>
        private static long? ReadId(VisualElement side)
        {
            // Elements are checked in depth-first order, the text before the image for each
            // element, and the first match wins; an image address "team/4521" gives 4521.
            foreach (var item in Descendants(side))
            {
                var text = item.TryCast<TextElement>()?.text;
                if (text != null)
                {
                    var match = IdText.Match(text);
                    if (match.Success && long.TryParse(match.Groups[1].Value, out var id))
                    {
                        return id;
                    }
                }

                string image;
                try
                {
                    image = item.TryCast<SI.UI.Image>()?.m_imageAddressableID;
                }
                catch
                {
                    image = null;
                }
                if (!string.IsNullOrEmpty(image))
                {
                    var address = TeamInAddress.Match(image);
                    if (address.Success && long.TryParse(address.Groups[1].Value, out var team))
                    {
                        return team;
                    }
                }
            }
            return null;
        }

        private void LogOnce(string message, VisualElement around)
        {
            // The tree dump happens once per component; treeLogged is never reset.
            if (treeLogged)
            {
                return;
            }
            treeLogged = true;
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] {message}");

            int lines = 0;
            void Walk(VisualElement e, int depth)
            {
                // Capped at depth 14 and 260 lines, with texts cut to 30 characters, to keep the
                // log bounded.
                if (depth > 14 || lines >= 260)
                {
                    return;
                }
                lines++;
                StringBuilder sb = new(new string(' ', depth * 2));
                sb.Append(e.GetIl2CppType().Name);
                if (!string.IsNullOrEmpty(e.name))
                {
                    sb.Append(" #").Append(e.name);
                }
                var r = e.layout;
                sb.Append($" [{r.x:0},{r.y:0} {r.width:0}x{r.height:0}]");
                if (e.TryCast<TextElement>()?.text is { } text && !string.IsNullOrEmpty(text))
                {
                    sb.Append(" \"").Append(text.Length > 30 ? text[..30] : text).Append('"');
                }
                StadiumsPlugin.Logger.LogInfo("[Stadiums] " + sb);
                for (int i = 0; i < e.hierarchy.childCount; i++)
                {
                    Walk(e.hierarchy.ElementAt(i), depth + 1);
                }
            }
            Walk(around, 0);
        }

        internal static bool IsShown(VisualElement e)
        {
            // A detached element counts as not shown.
            if (e?.panel == null)
            {
                return false;
            }
            // Any ancestor with display none or hidden visibility hides the element.
            for (VisualElement a = e; a != null; a = a.hierarchy.parent)
            {
                var style = a.resolvedStyle;
                if (style.display == DisplayStyle.None || style.visibility == Visibility.Hidden)
                {
                    return false;
                }
            }
            return true;
        }

        private static readonly Color WarningRed = new(1f, 0.16f, 0.16f, 1f);

        internal static bool OnTop(VisualElement e)
        {
            var mouse = Mouse.current;
            if (mouse == null || e?.panel == null)
            {
                return false;
            }
            var pos = mouse.position.ReadValue();
            var p = RuntimePanelUtils.ScreenToPanel(e.panel, new Vector2(pos.x, Screen.height - pos.y));
            VisualElement top;
            try
            {
                // A failing pick counts as the element being on top.
                top = e.panel.Pick(p);
            }
            catch
            {
                return true;
            }
            if (top == null || IsInside(top, e))
            {
                return true;
            }

            // Something else is picked: the card counts as covered when an element
            // between it and the card, under the mouse, draws a background.
            VisualElement covered = null;
            // Walks up from the picked element until it reaches an ancestor of e; an element under
            // the mouse with a background above 0.3 alpha or any background image counts as
            // covering.
            for (var a = top; a != null && !IsInside(e, a); a = a.hierarchy.parent)
            {
                var style = a.resolvedStyle;
                var r = a.worldBound;
                if (float.IsNaN(r.width) || !r.Contains(p))
                {
                    continue;
                }
                var background = style.backgroundImage;
                if (style.backgroundColor.a > 0.3f || background.texture != null ||
                    background.sprite != null || background.renderTexture != null ||
                    background.vectorImage != null)
                {
                    covered = a;
                    break;
                }
            }
            // Logged on every call; it is only reached on a click over the card.
            StadiumsPlugin.Logger.LogInfo("[Stadiums] click on the stadium: on top is " + Describe(top) +
                                          (covered != null
                                              ? ", covered by " + Describe(covered) + ": not opened"
                                              : ", nothing drawn over it"));
            return covered == null;
        }

        internal static bool Over(VisualElement e)
        {
            var mouse = Mouse.current;
            if (mouse == null || e?.panel == null)
            {
                return false;
            }
            var pos = mouse.position.ReadValue();
            // Same screen-to-panel flip as in OverStadiumNotBars; only the element's bounds are
            // tested.
            var p = RuntimePanelUtils.ScreenToPanel(e.panel, new Vector2(pos.x, Screen.height - pos.y));
            return e.worldBound.Contains(p);
        }

        /// <summary>
        /// A lazy pre-order walk that includes start; children are pushed in reverse so the first
        /// child comes out first, and breaking out of a loop stops the walk.
        /// </summary>
        private static IEnumerable<VisualElement> Descendants(VisualElement start)
        {
            var stack = new Stack<VisualElement>();
            stack.Push(start);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                yield return e;
                for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
                {
                    stack.Push(e.hierarchy.ElementAt(i));
                }
            }
        }
    }
}
