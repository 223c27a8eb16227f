/*
 * Stand-in for the engine's UI (UnityEngine.UIElements): documents whose root sits on a panel,
 * elements with inline style, resolved style, a plain layout and picking. Each element is placed
 * by its own style alone: left/top/right/bottom and width/height in px or %; on an axis with
 * neither a size nor both insets it has no extent. worldBound adds up its ancestors' places; a
 * detached element has NaN bounds, as before the engine's first layout pass.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum Position { Relative, Absolute }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Overflow { Visible, Hidden }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    /// <summary>Undefined means the value itself is set; Null means nothing is set.</summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }

        public float value;
        public LengthUnit unit;

        public static implicit operator Length(float value) => new(value);
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;

        public StyleLength(Length value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleLength(float value) => new(new Length(value));
        public static implicit operator StyleLength(Length value) => new(value);
        public static implicit operator StyleLength(StyleKeyword keyword) => new(keyword);
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;

        public static implicit operator StyleFloat(float value) => new() { value = value };
        public static implicit operator StyleFloat(StyleKeyword keyword) => new() { keyword = keyword };
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;

        public static implicit operator StyleColor(Color value) => new() { value = value };
        public static implicit operator StyleColor(StyleKeyword keyword) => new() { keyword = keyword };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;

        public static implicit operator StyleEnum<T>(T value) => new() { value = value };
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new() { keyword = keyword };
    }

    public sealed class VectorImage : Object { }

    public struct Background
    {
        public Texture2D? texture;
        public Sprite? sprite;
        public RenderTexture? renderTexture;
        public VectorImage? vectorImage;

        public static Background FromRenderTexture(RenderTexture t) => new() { renderTexture = t };
        public static Background FromTexture2D(Texture2D t) => new() { texture = t };
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;

        public StyleBackground(Background value) { this.value = value; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D texture) : this(Background.FromTexture2D(texture)) { }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
    }

    /// <summary>An element's inline style: every property starts unset.</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<Position> position { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength right { get; set; } = StyleKeyword.Null;
        public StyleLength bottom { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength marginTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingLeft { get; set; } = StyleKeyword.Null;
        public StyleLength paddingRight { get; set; } = StyleKeyword.Null;
        public StyleLength paddingTop { get; set; } = StyleKeyword.Null;
        public StyleLength paddingBottom { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get; set; } = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get; set; } = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get; set; } = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get; set; } = StyleKeyword.Null;
        public StyleColor borderLeftColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderRightColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderTopColor { get; set; } = StyleKeyword.Null;
        public StyleColor borderBottomColor { get; set; } = StyleKeyword.Null;
        public StyleColor backgroundColor { get; set; } = StyleKeyword.Null;
        public StyleColor color { get; set; } = StyleKeyword.Null;
        public StyleBackground backgroundImage { get; set; } = new(StyleKeyword.Null);
        public StyleLength fontSize { get; set; } = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; } = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get; set; } = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get; set; } = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get; set; } = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get; set; } = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get; set; } = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get; set; } = StyleKeyword.Null;
        public StyleFloat flexGrow { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
    }

    /// <summary>The style an element ends up with: its own inline values, else the defaults.</summary>
    public sealed class ResolvedStyle
    {
        private readonly InlineStyle style;

        internal ResolvedStyle(InlineStyle style) => this.style = style;

        private static T Or<T>(StyleKeyword keyword, T value, T fallback) => keyword == StyleKeyword.Undefined ? value : fallback;

        public DisplayStyle display => Or(style.display.keyword, style.display.value, DisplayStyle.Flex);
        public Visibility visibility => Or(style.visibility.keyword, style.visibility.value, Visibility.Visible);
        public Color backgroundColor => Or(style.backgroundColor.keyword, style.backgroundColor.value, Color.clear);
        public Background backgroundImage => Or(style.backgroundImage.keyword, style.backgroundImage.value, default);
        public float opacity => Or(style.opacity.keyword, style.opacity.value, 1f);
        public float borderTopLeftRadius => Or(style.borderTopLeftRadius.keyword, style.borderTopLeftRadius.value.value, 0f);
        public float borderTopRightRadius => Or(style.borderTopRightRadius.keyword, style.borderTopRightRadius.value.value, 0f);
        public float borderBottomLeftRadius => Or(style.borderBottomLeftRadius.keyword, style.borderBottomLeftRadius.value.value, 0f);
        public float borderBottomRightRadius => Or(style.borderBottomRightRadius.keyword, style.borderBottomRightRadius.value.value, 0f);
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }

        /// <summary>The topmost shown element under the point that takes the pointer.</summary>
        VisualElement? Pick(Vector2 point);
    }

    internal sealed class Panel : IPanel
    {
        public Panel(VisualElement root) => visualTree = root;

        public VisualElement visualTree { get; }

        public VisualElement? Pick(Vector2 point) => Pick(visualTree, point);

        private static VisualElement? Pick(VisualElement e, Vector2 point)
        {
            var style = e.resolvedStyle;
            if (style.display == DisplayStyle.None) return null;
            // Later children are drawn over earlier ones, and children over their parent.
            for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
                if (Pick(e.hierarchy.ElementAt(i), point) is { } hit) return hit;
            // Visibility here is the element's own inline value only, so a child of a hidden
            // parent can still be picked. In Unity visibility is inherited, so such a child is
            // hidden too unless it sets visible itself.
            return e.pickingMode == PickingMode.Position && style.visibility == Visibility.Visible &&
                   e.worldBound.Contains(point) ? e : null;
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Panel pixels are screen pixels, y counted from the top.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    public sealed class MeshGenerationContext : Il2CppSystem.Object
    {
        public Painter2D painter2D { get; } = new();
    }

    /// <summary>Takes the drawing calls; nothing is drawn.</summary>
    public sealed class Painter2D : Il2CppSystem.Object
    {
        public Color fillColor { get; set; }
        public Color strokeColor { get; set; }
        public float lineWidth { get; set; }

        public void BeginPath() { }
        public void MoveTo(Vector2 p) { }
        public void LineTo(Vector2 p) { }
        public void BezierCurveTo(Vector2 c1, Vector2 c2, Vector2 p) { }
        public void ClosePath() { }
        public void Fill() { }
        public void Stroke() { }
    }

    public readonly struct Hierarchy
    {
        private readonly VisualElement owner;

        internal Hierarchy(VisualElement owner) => this.owner = owner;

        public int childCount => owner.children.Count;
        public VisualElement? parent => owner.up;

        public VisualElement ElementAt(int index) => owner.children[index];
        public int IndexOf(VisualElement child) => owner.children.IndexOf(child);
        public void Add(VisualElement child) => Insert(owner.children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            owner.children.Insert(Math.Min(index, owner.children.Count), child);
            child.up = owner;
        }
    }

    public class VisualElement : Il2CppSystem.Object
    {
        internal readonly List<VisualElement> children = new();
        internal VisualElement? up;
        private IPanel? ownPanel;
        private readonly Il2CppSystem.Collections.Generic.List<string> classes = new();

        public string name { get; set; } = "";
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; } = "";
        public InlineStyle style { get; } = new();
        public ResolvedStyle resolvedStyle => new(style);
        public Il2CppSystem.Action<MeshGenerationContext>? generateVisualContent { get; set; }

        /// <summary>How often the element asked to be drawn again.</summary>
        public int DirtyRepaints { get; private set; }

        public Hierarchy hierarchy => new(this);
        public VisualElement? parent => up;

        public IPanel? panel
        {
            get
            {
                var root = this;
                while (root.up != null) root = root.up;
                return root.ownPanel;
            }
        }

        /// <summary>Makes this element the root of a panel of its own.</summary>
        internal void BecomePanelRoot() => ownPanel = new Panel(this);

        public void Add(VisualElement child) => hierarchy.Add(child);

        public void RemoveFromHierarchy()
        {
            up?.children.Remove(this);
            up = null;
        }

        public Il2CppSystem.Collections.Generic.List<string> GetClasses() => classes;
        public void AddToClassList(string className) => classes.Add(className);
        public void ClearClassList() => classes.Clear();

        /// <summary>
        /// MarkDirtyRepaint only counts here, and content is generated again only when the host
        /// calls EngineHost.Repaint. Unity regenerates the marked element on its next panel update.
        /// </summary>
        public void MarkDirtyRepaint() => DirtyRepaints++;

        internal void Repaint()
        {
            // Every element's callback runs here, including ones with display None or hidden
            // visibility, each with a fresh context whose drawing is dropped. Unity generates no
            // content for elements that are not displayed.
            generateVisualContent?.Invoke(new MeshGenerationContext());
            foreach (var child in children.ToArray()) child.Repaint();
        }

        /// <summary>The place within the parent.</summary>
        public Rect layout
        {
            get
            {
                if (panel == null) return new Rect(float.NaN, float.NaN, float.NaN, float.NaN);
                if (up == null) return new Rect(0, 0, Screen.width, Screen.height);
                var outer = up.layout;
                var (x, width) = Axis(style.left, style.right, style.width, outer.width);
                var (y, height) = Axis(style.top, style.bottom, style.height, outer.height);
                return new Rect(x, y, width, height);
            }
        }

        public Rect worldBound
        {
            get
            {
                var own = layout;
                if (up == null || float.IsNaN(own.x)) return own;
                var outer = up.worldBound;
                return new Rect(outer.x + own.x, outer.y + own.y, own.width, own.height);
            }
        }

        /// <summary>
        /// contentRect is the whole layout size here, with padding and border widths ignored. Unity
        /// subtracts both from the content rectangle.
        /// </summary>
        public Rect contentRect => new(0, 0, layout.width, layout.height);

        /// <summary>
        /// Siblings never push each other here, unlike Unity's flex layout. For example, right 20
        /// and width 50 in an outer 300 give start 300 - 20 - 50 = 230 and extent 50, while left 10
        /// and right 10 with no size give start 10 and extent 280. With no size and at most one
        /// inset, the extent is 0, where Unity would stretch a child across its column and size it
        /// to its content.
        /// </summary>
        private static (float Start, float Extent) Axis(StyleLength start, StyleLength end, StyleLength size, float outer)
        {
            float? s = Pixels(start, outer), e = Pixels(end, outer), z = Pixels(size, outer);
            float extent = z ?? (s != null && e != null ? outer - s.Value - e.Value : 0);
            return (s ?? (e != null ? outer - e.Value - extent : 0), extent);
        }

        private static float? Pixels(StyleLength length, float outer) => length.keyword != StyleKeyword.Undefined ? null
            : length.value.unit == LengthUnit.Percent ? outer * length.value.value / 100 : length.value.value;
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }

        public Label(string text) => this.text = text;
    }

    public class Button : TextElement
    {
        public Button() => AddToClassList("unity-button");

        public Il2CppSystem.Action? clicked { get; set; }

        /// <summary>A click landing on the button.</summary>
        public void Click() => clicked?.Invoke();
    }

    public class UIDocument : MonoBehaviour
    {
        public UIDocument()
        {
            // The root exists from construction, named root and with a panel of its own. Unity
            // builds rootVisualElement only once the document is enabled with panel settings.
            rootVisualElement = new VisualElement { name = "root" };
            rootVisualElement.BecomePanelRoot();
        }

        public VisualElement rootVisualElement { get; }
    }
}
