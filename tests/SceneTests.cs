/*
 * The stadium scene: the bundle is opened from its fast copy when one is ready, else from
 * the original (also when the copy does not open), else the copy the match mod already loaded is
 * borrowed; the stadium is built far off-screen with the lightmaps of its _lightmaps.json, an
 * unlit pitch, a frame on the pitch, an added ground and a camera of its own; a change of club
 * lets it go.
 */
using System.IO;
using System.Linq;
using FM.Game;
using UnityEngine;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class SceneTests
{
    private const int Studio = 30;

    // Where the log stood when the screen last changed: Logged looks at what came after.
    private int mark;

    private bool Logged(string line) => Fresh.Until(() => Fresh.Log[mark..].Contains(line));

    [Fact]
    public void StadiumIsBuiltOffScreenWithItsLightmapsAndCamera()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        var bundle = Fresh.Bundle(club.StadiumUid);
        File.WriteAllText(Path.ChangeExtension(bundle, null) + "_lightmaps.json", """
            { "lightmapCount": 1, "renderers": [ { "path": "STANDS/stands", "lightmapIndex": 0,
              "scaleOffsetX": 0.5, "scaleOffsetY": 0.25, "scaleOffsetZ": 0.125, "scaleOffsetW": 0.75 } ] }
            """);
        Fresh.Load();
        GameHost.ShowClubScreen(club);
        Assert.True(Logged("'arena' ready"), Fresh.Log);
        Fresh.Run(0.5f);

        var own = Fresh.Live<Renderer>().Where(r => r.gameObject.layer == Studio).ToDictionary(r => r.name);
        Assert.Equal(["ground", "pitch", "stands"], own.Keys.Order());
        Assert.All(own.Values, r => Assert.True(r.bounds.center.magnitude > 10000));

        var stands = own["stands"];
        Assert.Equal(0, stands.lightmapIndex);
        Assert.Equal(new Vector4(0.5f, 0.25f, 0.125f, 0.75f), stands.lightmapScaleOffset);
        Assert.True(stands.sharedMaterial!.IsKeywordEnabled("LIGHTMAP_ON"));
        Assert.True(stands.sharedMaterial.IsKeywordEnabled("DIRLIGHTMAP_COMBINED"));
        // The lightmaps go into the engine's settings for the studio's renders only.
        Assert.Empty(LightmapSettings.lightmaps);

        var pitch = own["pitch"].sharedMaterial!;
        Assert.Equal("Sprites/Default", pitch.shader.name);
        Assert.Equal("grass", pitch.mainTexture!.name);

        var camera = Fresh.Live<Camera>().Single();
        Assert.False(camera.enabled);
        Assert.Equal(1 << Studio, camera.cullingMask);
        // Framed on the pitch, not the stands: the far plane is 12 radii of half its 105 m and 15%.
        Assert.Equal(52.5f * 1.15f * 12, camera.farClipPlane, 0.1);
    }

    [Fact]
    public void OpensTheFastCopyElseTheOriginalAndLetsGoOnAClubChange()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Save();
        // Outside the player's league, so that only the card asks for a fast copy; the other club
        // has no 3D stadium, so nothing else takes the place of the first.
        var (club, other) = (GameHost.Clubs[100], GameHost.Clubs[101]);
        Fresh.Bundle(club.StadiumUid);
        Fresh.Load();
        var screen = GameHost.ShowClubScreen(club);
        Assert.True(Logged("bundle open in") && Logged("fast copy of 'arena.bundle' ready"), Fresh.Log);
        Assert.Contains("ms (original)", Fresh.Log);

        void Show(Club c)
        {
            screen.Close();
            mark = Fresh.Log.Length;
            screen = GameHost.ShowClubScreen(c);
            Assert.True(Logged($"club {c.Uid}: stadium"), Fresh.Log);
        }

        Show(other);
        Assert.Contains("'arena.bundle' let go", Fresh.Log);
        Assert.False(Fresh.Loaded("arena.bundle"));
        Show(club);
        Assert.True(Logged("ms (fast copy)"), Fresh.Log);

        // A copy that no longer opens: the original instead.
        var copy = Directory.GetFiles(Path.Combine(Fresh.PluginDir, "cache"), "arena.bundle", SearchOption.AllDirectories).Single();
        Show(other);
        File.WriteAllText(copy, "damaged");
        Show(club);
        Assert.True(Logged("fast copy of 'arena.bundle' did not open: original instead") && Logged("'arena' ready"), Fresh.Log);
    }

    [Fact]
    public void BundleTheMatchModHasOpenIsBorrowedAndKept()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        var path = Fresh.Bundle(club.StadiumUid);
        var theirs = AssetBundle.LoadFromFileAsync(path);
        Assert.True(Fresh.Until(() => theirs.isDone));
        Fresh.Load();
        var screen = GameHost.ShowClubScreen(club);
        Assert.True(Logged("(borrowed from StadiumInjection)") && Logged("'arena' ready"), Fresh.Log);

        screen.Close();
        Assert.True(Logged("'arena.bundle' let go"), Fresh.Log);
        Assert.Contains(theirs.assetBundle!, Fresh.Live<AssetBundle>());
    }
}
