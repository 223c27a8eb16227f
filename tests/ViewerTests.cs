/*
 * The viewer: a click on the card opens it; a drag turns and tilts the stadium (tilt held
 * to 8..75 degrees), the wheel zooms (1..4 times), a double click resets both, and it turns by
 * itself 3 s after the last drag; the × button, Escape or a click outside the card close it.
 * The view is read from the studio camera, which looks at the centre of the stand-in's pitch:
 * the studio's origin.
 */
using System;
using System.Linq;
using FM.Game;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace VelvoNo.Stadiums.Tests;

public class ViewerTests
{
    // The stand-in lays the viewer's 960x540 stage out at the screen's top-left corner.
    private static readonly Vector2 Stage = new(480, 270);

    private static VisualElement? Viewer(ClubScreen screen) =>
        Fresh.All(screen.Document.rootVisualElement).FirstOrDefault(e => e.name == "actionlink-stadium-viewer");

    // Opens the viewer with a click on the card, once the card shows the stadium.
    private static ClubScreen Open()
    {
        var screen = CardTests.ShowClubWithBundle().Screen;
        Assert.True(Fresh.Until(() => CardTests.Status(screen) == ""), Fresh.Log);
        Reopen(screen);
        return screen;
    }

    private static void Reopen(ClubScreen screen)
    {
        Fresh.Click(CardTests.Card(screen)!.worldBound.center);
        Assert.NotNull(Viewer(screen));
    }

    // Tilt above the horizontal, heading and distance of the studio camera, in degrees and metres.
    private static (float Tilt, float Heading, float Distance) View()
    {
        var camera = (Camera)Object.FindObjectsByType(Il2CppType.Of<Camera>(), FindObjectsSortMode.None).Single();
        var d = camera.transform.position - camera.transform.parent!.position;
        return (MathF.Asin(d.y / d.magnitude) / Mathf.Deg2Rad, MathF.Atan2(d.x, d.z) / Mathf.Deg2Rad, d.magnitude);
    }

    private static void Point(Vector2 at) => Mouse.current.position.Set(new Vector2(at.x, Screen.height - at.y));

    // A drag across the stage, then a pause long enough that the next press is no double click.
    private static void Drag(float dx, float dy)
    {
        Point(Stage);
        Mouse.current.leftButton.Press();
        EngineHost.Frame();
        Point(Stage + new Vector2(dx, dy));
        EngineHost.Frame();
        Mouse.current.leftButton.Release();
        Fresh.Run(0.5f);
    }

    private static void Wheel(float notches)
    {
        Point(Stage);
        Mouse.current.scroll.Set(new Vector2(0, notches * 120));
        EngineHost.Frame();
    }

    [Fact]
    public void DragTurnsAndTiltsWheelZoomsDoubleClickResets()
    {
        if (Fresh.Outside(this)) return;
        Open();
        EngineHost.Frame();
        var start = View();
        Assert.Equal(28, start.Tilt, 0.5);

        Drag(100, 0);
        // 0.3 degrees a pixel, whichever way round; the heading is taken modulo 360.
        Assert.Equal(30, Math.Abs(Math.IEEERemainder(View().Heading - start.Heading, 360)), 1.0);
        Drag(0, -300);
        Assert.Equal(8, View().Tilt, 0.5);
        Drag(0, 400);
        Assert.Equal(75, View().Tilt, 0.5);

        Wheel(20);
        Assert.Equal(start.Distance / 4, View().Distance, 0.5);
        Fresh.Click(Stage);
        Fresh.Click(Stage);
        Assert.Equal(28, View().Tilt, 0.5);
        Assert.Equal(start.Distance, View().Distance, 0.5);
        Wheel(-30);
        Assert.Equal(start.Distance, View().Distance, 0.5);

        // Still since the last press; it turns by itself once 3 s have passed.
        var still = View().Heading;
        Fresh.Run(2.5f);
        Assert.Equal(still, View().Heading, 0.01);
        Fresh.Run(1);
        Assert.NotEqual(still, View().Heading, 1);
    }

    [Fact]
    public void CloseButtonEscapeOrAClickOutsideCloseIt()
    {
        if (Fresh.Outside(this)) return;
        var screen = Open();
        Fresh.All(Viewer(screen)!).OfType<Button>().Single().Click();
        Assert.Null(Viewer(screen));

        Reopen(screen);
        Keyboard.current.escapeKey.Press();
        EngineHost.Frame();
        Assert.Null(Viewer(screen));

        Reopen(screen);
        Fresh.Click(Stage);
        Assert.NotNull(Viewer(screen));
        Fresh.Click(new Vector2(1500, 900));
        Assert.Null(Viewer(screen));
    }
}
