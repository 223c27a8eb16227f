/*
 * Which bundle backs a stadium: an FMKitsHub.Stadiums record is opened on the card, and the
 * card says why when there is none (no stadium mod, no 3D stadium, one after a home match); then
 * the order of the lookup: records, team_mappings.txt lines, the search by file name, the record
 * by home club.
 */
using System.IO;
using System.Linq;
using FM.Game;
using UnityEngine;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class MappingsTests
{
    private static string Plugins => Path.GetDirectoryName(Fresh.PluginDir)!;
    private static string Hub => Path.Combine(Plugins, "FMKitsHub.Stadiums", "stadiums");

    // A bundle file at that path under the game folder; its full path.
    private static string Put(string path)
    {
        path = Path.Combine(Fresh.GameDir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Bundles.Make(new byte[4096], new[] { ("CAB-stadium", 0L, 4096L) }));
        return path;
    }

    private static string Record(string name, string json)
    {
        var bundle = Put(Path.Combine(Hub, name + ".bundle"));
        File.WriteAllText(Path.Combine(Hub, name + ".stadium.json"), $"{{ \"bundle\": \"{name}.bundle\", {json} }}");
        return bundle;
    }

    [Fact]
    public void RecordOfTheKitsHubIsOpenedOnTheCard()
    {
        if (Fresh.Outside(this)) return;
        var club = Fresh.Save();
        Record("hub-arena", "\"stadiumIds\": [4999, 5000]");
        Fresh.Load();
        GameHost.ShowClubScreen(club);
        Assert.True(Fresh.Until(() => Fresh.Loaded("hub-arena.bundle")), Fresh.Log);
    }

    [Fact]
    public void CardSaysWhyThereIsNoStadium()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Save();
        Fresh.Load();
        var screen = GameHost.ShowClubScreen(GameHost.Clubs[0]);
        Assert.True(Fresh.Until(() => CardTests.Status(screen) == "Stadium mod not found\n<size=11>Install pitchsmith's CustomStadium</size>"), Fresh.Log);

        Fresh.Bundle(4999); // the mod is installed now, with a stadium for someone else
        foreach (var (club, text) in new[] {
            (GameHost.Clubs[1], "No 3D stadium for this club"),
            (new Club { Uid = 4242, Name = "Visitors", StadiumUid = 7000, StadiumName = "Far Ground" },
                "The stadium shows up after one of this club's home matches") })
        {
            screen.Close();
            screen = GameHost.ShowClubScreen(club);
            Assert.True(Fresh.Until(() => CardTests.Status(screen) == text), Fresh.Log);
        }

        // A new look builds the card again, with the text still on it.
        var card = CardTests.Card(screen);
        File.WriteAllText(SettingsTests.Cfg, "skin = ctrl26\n");
        Assert.True(Fresh.Until(() => CardTests.Card(screen) is { } rebuilt && rebuilt != card), Fresh.Log);
        Assert.Equal("The stadium shows up after one of this club's home matches", CardTests.Status(screen));
    }

    [Fact]
    public void LookupGoesFromRecordsThroughTheLinesToTheHomeClub()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        var shared = Put(Path.Combine(Plugins, "CustomStadium", "shared.bundle"));
        var own = Put(Path.Combine(Plugins, "CustomStadium", "own.bundle"));
        Put(Path.Combine(Plugins, "CustomStadium", "other.bundle"));
        Put(Path.Combine(Plugins, "CustomStadium", "mapped.bundle"));
        var found = Put(Path.Combine("Stadiums", "city", "moved.bundle"));
        var byId = Record("by-id", "\"stadiumId\": 5001");
        var byHome = Record("by-home", "\"homeTeam\": 1000");
        Directory.CreateDirectory(Path.Combine(Plugins, "StadiumInjection"));
        File.WriteAllText(Path.Combine(Plugins, "StadiumInjection", "team_mappings.txt"),
            "# stadium: bundle\n5000: shared.bundle\n5000: other.bundle\n5000 : 1001 : own.bundle\n" +
            "5001: mapped.bundle\n5002: moved.bundle\n5003: gone.bundle\n");

        Assert.Equal(shared, StadiumMappings.BundleFor(5000, 1000)); // the first line, before the home club's record
        Assert.Equal(own, StadiumMappings.BundleFor(5000, 1001)); // the club's own line
        Assert.Equal(byId, StadiumMappings.BundleFor(5001, 1001)); // the record before the line
        Assert.Equal(found, StadiumMappings.BundleFor(5002, 1002)); // found by its name elsewhere
        Assert.Equal(byHome, StadiumMappings.BundleFor(5003, 1000)); // the line's bundle is gone
        Assert.Null(StadiumMappings.BundleFor(5003, 1003));
        Assert.Contains("the first line wins: 5000 keeps 'shared.bundle', ignores 'other.bundle'", Fresh.Log);
        Assert.Single(Fresh.Log.Split('\n'), l => l.Contains("stadium 5003 is in team_mappings.txt as 'gone.bundle', but that file is not in"));

        // Taken away, then put back as it was, write time and all: read again.
        var mappings = Path.Combine(Plugins, "StadiumInjection", "team_mappings.txt");
        var (lines, written) = (File.ReadAllText(mappings), File.GetLastWriteTimeUtc(mappings));
        File.Delete(mappings);
        Assert.Null(StadiumMappings.BundleFor(5000, 1002));
        File.WriteAllText(mappings, lines);
        File.SetLastWriteTimeUtc(mappings, written);
        Assert.Equal(shared, StadiumMappings.BundleFor(5000, 1002));
    }
}
