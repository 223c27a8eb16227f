/*
 * The owner creates the viewer with a StadiumScene and calls Open to build a backdrop, card, stage
 * and photo tree under a given root. It then calls Tick every frame. Tick reads the Input System
 * mouse and keyboard, updates yaw, pitch and zoom, and asks the scene to render into a
 * RenderTexture that is the photo element's background. Close removes the tree and drops the
 * texture. Open calls Close first, so one viewer never holds two trees.
 */
using System.IO;
using BepInEx;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace VelvoNo.Stadiums;

// The stadium view card: the stadium turned and tilted by dragging, zoomed by the scroll wheel, and it carries on
// turning by itself after a few seconds of rest. The view is rendered into a texture of its own, the size of a
// full HD screen.
// The close button, Escape, or a click outside the card put the view away.
internal sealed class StadiumViewer
{
    private static readonly Color TextColour = new Color(0.90f, 0.92f, 0.95f, 1f);
    private static readonly Color SecondaryText = new Color(0.62f, 0.67f, 0.74f, 1f);
    private static readonly Color CardColour = new Color(0.075f, 0.10f, 0.135f, 0.98f);
    private static readonly Color Edge = new Color(1f, 1f, 1f, 0.08f);
    // 16:9, the same shape as the render target
    private const int StageWidth = 960;
    private const int StageHeight = 540;
    // one full turn in ~45 seconds
    private const float TurnDegreesPerSecond = 8f;
    /// <summary>
    /// A 100-pixel drag turns or tilts the view by 30 degrees.
    /// </summary>
    private const float DragDegreesPerPixel = 0.3f;
    /// <summary>
    /// Turning by itself starts again once more than 3 seconds have passed since the last drag
    /// movement.
    /// </summary>
    private const float ResumeAfterSeconds = 3f;
    // how low and how high the view may tilt
    private const float MinPitch = 8f;
    private const float MaxPitch = 75f;
    private const float StartPitch = 28f;
    // the widest the zoom may go, in multiples of the view the stadium opens with
    private const float MaxZoom = 4f;
    // one scroll notch zooms by 15%
    private const float ZoomPerNotch = 1.15f;
    // two clicks this close together count as one double click
    private const float DoubleClickSeconds = 0.3f;

    /// <summary>
    /// Does all the drawing; the viewer passes only the angles, the zoom and the target.
    /// </summary>
    private readonly StadiumScene scene;

    // the whole screen: blocker, card build, and the shot
    private VisualElement backdrop;
    private VisualElement card;
    private VisualElement stage;
    private VisualElement photo;
    /// <summary>
    /// Owned by the viewer: replaced in NewTarget and dropped in Close.
    /// </summary>
    private RenderTexture target;

    // where the stadium is turned and where the turning began
    private float yaw;
    private float pitch = StartPitch;
    private float zoom = 1f;
    private Vector2 lastMouse;
    private bool dragging;
    /// <summary>
    /// Starts long in the past, so the stadium turns by itself as soon as the view opens.
    /// </summary>
    private float lastDragAt = -100f;

    // the last click on the stage, and the frame the view was opened on
    private float lastClickAt = -100f;
    /// <summary>
    /// The press that opens the view can still read as pressed this frame; skipping that frame
    /// stops it from closing the view or starting a drag.
    /// </summary>
    private int openedOnFrame = -1;

    public StadiumViewer(StadiumScene scene)
    {
        this.scene = scene;
    }

    // whether the view is on screen
    public bool IsOpen => backdrop?.panel != null;

    // opens the view on the club's own stadium, turned by startYaw
    public void Open(VisualElement root, long club, float startYaw, string stadiumName)
    {
        Close();
        // Yaw comes from the caller; tilt and zoom always start from their defaults.
        yaw = startYaw;
        pitch = StartPitch;
        zoom = 1f;

        backdrop = new VisualElement { name = "actionlink-stadium-viewer" };
        backdrop.style.position = Position.Absolute;
        backdrop.style.left = 0f;
        backdrop.style.top = 0f;
        backdrop.style.right = 0f;
        backdrop.style.bottom = 0f;
        backdrop.style.backgroundColor = new Color(0f, 0f, 0f, 0.6f);
        backdrop.style.alignItems = Align.Center;
        backdrop.style.justifyContent = Justify.Center;

        card = new VisualElement();
        card.style.backgroundColor = CardColour;
        card.style.paddingLeft = 16f;
        card.style.paddingRight = 16f;
        card.style.paddingTop = 12f;
        card.style.paddingBottom = 14f;
        Round(card, 8f);
        Border(card, Edge);
        backdrop.hierarchy.Add(card);

        // the head line: the stadium's name and the close button
        VisualElement head = new VisualElement();
        head.style.flexDirection = FlexDirection.Row;
        head.style.alignItems = Align.Center;
        // With no name, the bundle file's name is used instead: a bundle path ending "main.bundle"
        // gives "MAIN", and a null path gives an empty label.
        Label label = new Label(string.IsNullOrWhiteSpace(stadiumName) ? Path.GetFileNameWithoutExtension(scene.BundlePath ?? "").ToUpperInvariant() : stadiumName);
        label.style.color = TextColour;
        label.style.fontSize = 16f;
        label.style.unityFontStyleAndWeight = FontStyle.Bold;
        label.style.flexGrow = 1f;
        head.hierarchy.Add(label);
        Button close = new Button { text = "×" };
        // Removes the button's default classes, so only the inline styles below apply.
        close.ClearClassList();
        close.style.backgroundColor = new Color(0f, 0f, 0f, 0f);
        close.style.color = TextColour;
        close.style.fontSize = 20f;
        close.style.borderLeftWidth = 0f;
        close.style.borderRightWidth = 0f;
        close.style.borderTopWidth = 0f;
        close.style.borderBottomWidth = 0f;
        // Button.clicked takes an Il2Cpp Action, so the managed Close is wrapped.
        close.clicked += DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new System.Action(Close));
        head.hierarchy.Add(close);
        card.hierarchy.Add(head);

        // the stage, with the photo the render target is shown on
        stage = new VisualElement { pickingMode = PickingMode.Position };
        stage.style.width = StageWidth;
        stage.style.height = StageHeight;
        stage.style.marginTop = 6f;
        Round(stage, 6f);
        stage.style.overflow = Overflow.Hidden;
        stage.style.backgroundImage = new StyleBackground(StadiumScene.SkyTexture());
        photo = new VisualElement { pickingMode = PickingMode.Ignore };
        photo.style.position = Position.Absolute;
        photo.style.left = 0f;
        photo.style.top = 0f;
        photo.style.right = 0f;
        photo.style.bottom = 0f;
        stage.hierarchy.Add(photo);
        // Added after the photo, so it is drawn on top of the rendered shot.
        stage.hierarchy.Add(StadiumScene.NewFade());
        card.hierarchy.Add(stage);

        // Created after the photo exists, so NewTarget can set it as the photo's background; a
        // null result is retried in Tick.
        target = NewTarget();

        // the hint line, and nothing else
        Label hint = new Label(Texts.Current.ViewerHint);
        hint.style.color = SecondaryText;
        hint.style.fontSize = 11f;
        hint.style.alignSelf = Align.Center;
        hint.style.marginTop = 6f;
        card.hierarchy.Add(hint);

        // The tree is attached only once it is complete.
        root.hierarchy.Add(backdrop);
        openedOnFrame = Time.frameCount;
        StadiumsPlugin.Logger.LogInfo($"[Stadiums] big view opened: club {club}");
    }

    // takes the view away
    public void Close()
    {
        backdrop?.RemoveFromHierarchy();
        // Clearing these makes IsOpen false, so Tick stops at once.
        backdrop = card = stage = null;
        photo = null;
        RenderTextures.SafeDestroy(target);
        target = null;
        dragging = false;
    }

    // handles the mouse and keys, turns the stadium and renders the shot
    public void Tick()
    {
        if (!IsOpen) return;
        Mouse mouse = Mouse.current;
        // Escape is checked before the mouse, so it closes the view even during a drag.
        if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
        {
            Close();
            return;
        }
        if (mouse != null)
        {
            Vector2 position = mouse.position.ReadValue();
            if (mouse.leftButton.wasPressedThisFrame && Time.frameCount != openedOnFrame)
            {
                // no size yet: the card has not been laid out, so the click is not judged
                if (!float.IsNaN(card.worldBound.width))
                {
                    // A press on the stage starts a drag, a press on the card outside the stage
                    // does nothing, and a press outside the card closes the view.
                    if (ClubStadium.Over(stage))
                    {
                        // a double click puts tilt and zoom back to where the view opened
                        if (Time.unscaledTime - lastClickAt < DoubleClickSeconds)
                        {
                            pitch = StartPitch;
                            zoom = 1f;
                        }
                        lastClickAt = Time.unscaledTime;
                        dragging = true;
                        lastMouse = position;
                    }
                    else if (!ClubStadium.Over(card))
                    {
                        Close();
                        return;
                    }
                }
            }
            if (ClubStadium.Over(stage))
            {
                // scrolling up zooms in
                float notch = mouse.scroll.ReadValue().y;
                // The step is 1.15 raised to the scroll amount divided by 120, with a minimum
                // power of 1: a value of 120 takes the zoom from 1 to 1.15, and -240 gives
                // 1.15^-2, about 0.76, which is clamped back up to 1. So the view never zooms out
                // past the opening view and never in beyond 4.
                if (notch != 0f) zoom = Mathf.Clamp(zoom * Mathf.Pow(ZoomPerNotch, Mathf.Sign(notch) * Mathf.Max(1f, Mathf.Abs(notch) / 120f)), 1f, MaxZoom);
            }
            if (dragging)
            {
                if (mouse.leftButton.isPressed)
                {
                    Vector2 delta = position - lastMouse;
                    yaw += delta.x * DragDegreesPerPixel;
                    // A positive y movement lowers the pitch: 50 pixels takes off 15 degrees,
                    // always within 8 to 75.
                    pitch = Mathf.Clamp(pitch - delta.y * DragDegreesPerPixel, MinPitch, MaxPitch);
                    lastMouse = position;
                    lastDragAt = Time.unscaledTime;
                }
                else dragging = false;
            }
        }
        // Uses unscaled time, so the turn keeps going when the game's time scale is changed; at 8
        // degrees per second, a 60 fps frame adds about 0.13 degrees.
        if (!dragging && Time.unscaledTime - lastDragAt > ResumeAfterSeconds) yaw += TurnDegreesPerSecond * Time.unscaledDeltaTime;

        // a render target that was lost is made anew
        if (target == null || !target.IsCreated()) target = NewTarget();
        // The photo is repainted only when the scene reports that it rendered.
        if (target != null && scene.Render(target, yaw, pitch, zoom)) photo.MarkDirtyRepaint();
    }

    private RenderTexture NewTarget()
    {
        // Full HD with a 24-bit depth buffer and 4x multisampling.
        RenderTexture texture = new RenderTexture(1920, 1080, 24)
        {
            antiAliasing = 4,
            name = "ActionLink stadium big",
        };
        texture.Create();
        // On failure the current target is left as it was and null is returned, so Tick tries
        // again on a later frame.
        if (!texture.IsCreated())
        {
            RenderTextures.SafeDestroy(texture);
            return null;
        }
        // The previous texture is dropped only after the new one is created, and the photo is then
        // pointed at the new one.
        RenderTextures.SafeDestroy(target);
        if (photo != null) photo.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(texture));
        return texture;
    }

    private static void Round(VisualElement element, float radius)
    {
        element.style.borderTopLeftRadius = radius;
        element.style.borderTopRightRadius = radius;
        element.style.borderBottomLeftRadius = radius;
        element.style.borderBottomRightRadius = radius;
    }

    private static void Border(VisualElement element, Color colour)
    {
        element.style.borderLeftWidth = 1f;
        element.style.borderRightWidth = 1f;
        element.style.borderTopWidth = 1f;
        element.style.borderBottomWidth = 1f;
        element.style.borderLeftColor = colour;
        element.style.borderRightColor = colour;
        element.style.borderTopColor = colour;
        element.style.borderBottomColor = colour;
    }
}
