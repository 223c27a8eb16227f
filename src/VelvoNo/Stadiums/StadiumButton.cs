/*
 * Draws a small stadium icon inside a rounded, tinted square and keeps it just past the right edge
 * of an anchor element. Create builds the group and button once. Follow recomputes the group's
 * left and top from world bounds on each call, and hides the group when either rect has no layout
 * yet or ClubStadium.IsShown rejects the anchor. SetState sets display, dimming and the hover
 * tint. Clicked and Holds let the caller test pointer hits. Hide detaches the group and clears
 * lastPlace, so the next placement is logged again.
 */
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace VelvoNo.Stadiums;

/// <summary>
/// The "3D" button on the club profile: a plainly drawn icon that sits beside the 3D control and reads as part of it.
/// </summary>
internal sealed class StadiumButton
{
    private const string GroupName = "actionlink-group-500-stadiums";
    /// <summary>
    /// The button is IconSize plus 4, which leaves a 2-unit margin around the centred icon; Gap is
    /// the space between the anchor's right edge and the group.
    /// </summary>
    private const float IconSize = 22f;
    private const float Gap = 8f;

    /// <summary>
    /// SetState uses BackgroundHover instead of this translucent dark tint only while the button is
    /// ready and the pointer is over it.
    /// </summary>
    private static readonly Color Background = new Color(0f, 0f, 0f, 0.28f);
    private static readonly Color BackgroundHover = new Color(1f, 1f, 1f, 0.14f);
    /// <summary>
    /// Hex turns each 0xRRGGBB constant into an opaque Color; the stand, pitch and line colours are
    /// used only by Draw.
    /// </summary>
    private static readonly Color Stands = Hex(0xB3BDC9);
    private static readonly Color StandsTop = Hex(0xE3E9EF);
    private static readonly Color Pitch = Hex(0x3F9B4A);
    private static readonly Color Lines = new Color(1f, 1f, 1f, 0.85f);

    /// <summary>
    /// group stays null until Create runs, which is why Hide, SetState and Holds return early on
    /// null.
    /// </summary>
    private VisualElement group;
    private VisualElement button;
    /// <summary>
    /// lastPlace is the last placement string that was logged; Follow logs only when it changes, so
    /// an icon that stays still logs once.
    /// </summary>
    private string lastPlace;

    /// <summary>
    /// True only while the group is attached to a panel; Hide detaches it, which makes this false
    /// while the fields keep the elements.
    /// </summary>
    public bool Shown => group?.panel != null;

    private VisualElement Create(VisualElement anchor)
    {
        // The group ignores picking, so its empty area never takes pointer events; only the button
        // does.
        group = new VisualElement { name = GroupName, pickingMode = PickingMode.Ignore };
        group.style.position = Position.Absolute;
        group.style.flexDirection = FlexDirection.Row;
        group.style.alignItems = Align.Center;

        button = new VisualElement { pickingMode = PickingMode.Position };
        button.style.width = IconSize + 4;
        button.style.height = IconSize + 4;
        button.style.justifyContent = Justify.Center;
        button.style.alignItems = Align.Center;
        button.style.backgroundColor = Background;
        button.style.borderTopLeftRadius = 4;
        button.style.borderTopRightRadius = 4;
        button.style.borderBottomLeftRadius = 4;
        button.style.borderBottomRightRadius = 4;
        button.tooltip = "3D";
        button.Add(CreateIcon(IconSize));
        group.Add(button);
        return group;
    }

    /// <summary>Builds the icon once, attaches it to root right after the card, so that it is
    /// drawn over it, and places it beside the anchor on every call.</summary>
    public void Show(VisualElement root, VisualElement anchor, VisualElement card)
    {
        if (group == null)
        {
            Create(anchor);
        }
        if (group.hierarchy.parent?.Pointer != root.Pointer)
        {
            group.RemoveFromHierarchy();
            root.hierarchy.Insert(card?.hierarchy.parent?.Pointer == root.Pointer
                ? root.hierarchy.IndexOf(card) + 1
                : root.hierarchy.childCount, group);
        }
        Follow(root, anchor);
    }

    /// <summary>Keeps the icon level with the 3D control and just past its right edge.</summary>
    private void Follow(VisualElement root, VisualElement anchor)
    {
        Rect rootRect = root.worldBound;
        Rect a = anchor.worldBound;
        // worldBound is NaN before the first layout pass, so placement waits until both rects hold
        // real values.
        bool available = !float.IsNaN(rootRect.xMin) && !float.IsNaN(a.xMin) && ClubStadium.IsShown(anchor);
        if (!available)
        {
            group.style.visibility = Visibility.Hidden;
            return;
        }
        group.style.visibility = Visibility.Visible;
        // Offsets are relative to root's world rect: an anchor xMax of 500 with root xMin 100
        // gives left 408, and an anchor centre y of 300, root yMin 50 and group height 26 give top
        // 237.
        group.style.left = a.xMax - rootRect.xMin + Gap;
        group.style.top = a.center.y - rootRect.yMin - group.layout.height / 2f;
        // Rounding to whole pixels keeps sub-pixel movement from producing a new log line.
        string place = $"{group.style.left.value.value:0},{group.style.top.value.value:0} {group.layout.width:0}x{group.layout.height:0}";
        if (place != lastPlace)
        {
            lastPlace = place;
            StadiumsPlugin.Logger.LogInfo(
                $"[Stadiums] icon at {place} (anchor {a.xMin:0}..{a.xMax:0} x {a.height:0})");
        }
    }

    /// <summary>Takes the icon out of the tree entirely rather than hiding it.</summary>
    public void Hide()
    {
        if (group == null)
        {
            return;
        }
        group.RemoveFromHierarchy();
        lastPlace = null;
    }

    /// <param name="ready">stadium settled, click goes through</param>
    /// <param name="hasStadium">this club has a stadium to show</param>
    public void SetState(bool ready, bool hasStadium)
    {
        if (group == null)
        {
            return;
        }
        // hasStadium switches display, so a club without a stadium takes no space and IsVisible
        // makes Clicked fail; ready only dims the button to 0.45 and gates the hover tint.
        group.style.display = hasStadium ? DisplayStyle.Flex : DisplayStyle.None;
        button.style.opacity = ready ? 1f : 0.45f;
        button.style.backgroundColor = ready && ClubStadium.Over(button) ? BackgroundHover : Background;
    }

    /// <summary>True for the icon's own subtree, so a click on it is not taken for the screen around it.</summary>
    public bool Holds(VisualElement e)
    {
        if (group == null)
        {
            return false;
        }
        // Walks up from e through the hierarchy parents; the Pointer comparison checks the native
        // objects the Il2Cpp wrappers point to, not the wrapper references.
        for (VisualElement a = e; a != null; a = a.hierarchy.parent)
        {
            if (a.Pointer == group.Pointer)
            {
                return true;
            }
        }
        return false;
    }

    public bool Clicked()
    {
        // All four must hold: the group is attached, it is not display None, the pointer is over
        // the button, and ClubStadium.OnTop accepts the button.
        return Shown && IsVisible() && ClubStadium.Over(button) && ClubStadium.OnTop(button);
    }

    private bool IsVisible() => group.resolvedStyle.display != DisplayStyle.None;

    private static VisualElement CreateIcon(float size)
    {
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.style.width = size;
        icon.style.height = size;
        // generateVisualContent takes an Il2Cpp delegate, so the managed lambda is converted; it
        // repaints from the current contentRect each time the mesh is regenerated.
        icon.generateVisualContent = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<MeshGenerationContext>>(
            new System.Action<MeshGenerationContext>(ctx =>
            {
                Draw(ctx.painter2D, icon.contentRect);
            }));
        return icon;
    }

    /// <summary>Two tiers of stands with the pitch inside, a halfway line down the middle and a centre circle.</summary>
    private static void Draw(Painter2D p, Rect r)
    {
        // At 4 units the scale k is 4/24, about 0.17, which would draw shapes under a pixel, so
        // nothing is painted below that size.
        if (r.width < 4 || r.height < 4)
        {
            return;
        }
        // The paths are in a 24-unit viewbox; scale to the rect and point into widget space.
        const float viewBox = 24f;
        // k maps viewbox units to pixels: a 22 by 22 rect gives k ≈ 0.917, so the outer stand
        // radius of 11 becomes about 10.1.
        float k = Mathf.Min(r.width, r.height) / viewBox;
        Vector2 At(float x, float y) => new Vector2(r.x + x * k, r.y + y * k);

        // Each fill covers the one before it: the lower stand first, then the upper stand 3 units
        // higher, then the pitch inside it.
        Ellipse(p, At(12, 14.5f), 11 * k, 7 * k, Stands);
        Ellipse(p, At(12, 11.5f), 11 * k, 7 * k, StandsTop);
        Ellipse(p, At(12, 11.5f), 7.6f * k, 4.4f * k, Pitch);

        p.strokeColor = Lines;
        // The width never drops below one pixel, so the lines stay visible at small sizes.
        p.lineWidth = Mathf.Max(1f, 0.9f * k);
        p.BeginPath();
        // The halfway line runs from 7.3 to 15.7, which keeps it inside the pitch ellipse; that
        // ellipse spans 7.1 to 15.9 (11.5 ± 4.4).
        p.MoveTo(At(12, 7.3f));
        p.LineTo(At(12, 15.7f));
        p.Stroke();
        EllipsePath(p, At(12, 11.5f), 1.9f * k, 1.2f * k);
        p.Stroke();
    }

    private static void Ellipse(Painter2D p, Vector2 c, float rx, float ry, Color fill)
    {
        p.fillColor = fill;
        EllipsePath(p, c, rx, ry);
        p.Fill();
    }

    private static void EllipsePath(Painter2D p, Vector2 c, float rx, float ry)
    {
        p.BeginPath();
        p.MoveTo(new Vector2(c.x + rx, c.y));
        // Four cubic Bézier quarter arcs approximate the ellipse; 0.5523 is the usual
        // control-point factor for a circular quarter arc, scaled per axis by rx and ry.
        p.BezierCurveTo(
            new Vector2(c.x + rx, c.y + ry * 0.5523f), new Vector2(c.x + rx * 0.5523f, c.y + ry), new Vector2(c.x, c.y + ry));
        p.BezierCurveTo(
            new Vector2(c.x - rx * 0.5523f, c.y + ry), new Vector2(c.x - rx, c.y + ry * 0.5523f), new Vector2(c.x - rx, c.y));
        p.BezierCurveTo(
            new Vector2(c.x - rx, c.y - ry * 0.5523f), new Vector2(c.x - rx * 0.5523f, c.y - ry), new Vector2(c.x, c.y - ry));
        p.BezierCurveTo(
            new Vector2(c.x + rx * 0.5523f, c.y - ry), new Vector2(c.x + rx, c.y - ry * 0.5523f), new Vector2(c.x + rx, c.y));
        p.ClosePath();
    }

    private static Color Hex(int rgb)
    {
        // Shifting and masking pull out the red, green and blue bytes, each scaled to 0..1:
        // 0xFF8000 gives (1, about 0.502, 0), and alpha is always 1.
        return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
    }
}
