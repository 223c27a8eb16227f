/*
 * Records, for each home club id, the stadium id seen in StadiumInjection's match events, and
 * saves the whole map as indented JSON beside the plugin. Hook subscribes to the events, Load
 * reads the file once on first use, and StadiumFor answers from the map in memory.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace VelvoNo.Stadiums;

// Stadiums discovered live, by listening to StadiumInjection's match-info
// events: the stadium each home club was played at is kept, by club, in a
// file beside the plugin.
internal static class LearnedStadiums
{
    private static readonly string FilePath = Path.Combine(
        Path.GetDirectoryName(typeof(LearnedStadiums).Assembly.Location) ?? "", "learned_stadiums.json");

    private static Dictionary<long, int>? byClub;

    public static void Hook()
    {
        // If StadiumInjection can't be loaded, the failure comes up as an exception here and the
        // plugin carries on without learning.
        try
        {
            // JIT at the call site, not at assembly load.
            Subscribe();
            StadiumsPlugin.Logger.LogInfo("[Stadiums] listening to StadiumInjection's matches");
        }
        catch (System.Exception e)
        {
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] StadiumInjection not available ({e.GetType().Name}): no learning from matches");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // defer StadiumEvents' type load to Hook
    private static void Subscribe()
        => StadiumInjection.StadiumEvents.OnMatchDataReady += OnMatch;

    private static void OnMatch(StadiumInjection.MatchInfo info)
    {
        try
        {
            if (info.StadiumID <= 0) return; // no stadium given
            if (info.HomeTeamID == 0 || (int)info.HomeTeamID == info.StadiumID) return; // nothing to learn

            Load();
            // A club already mapped to the same stadium causes no write, so the file changes only
            // when something new is learned.
            if (byClub!.TryGetValue(info.HomeTeamID, out var known) && known == info.StadiumID) return;
            byClub[info.HomeTeamID] = info.StadiumID;
            // The whole map is rewritten each time. A failed write is logged by the catch, while
            // the map in memory keeps the new entry.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(byClub, new JsonSerializerOptions { WriteIndented = true }));
            StadiumsPlugin.Logger.LogInfo($"[Stadiums] learned: club {info.HomeTeamID} plays at stadium {info.StadiumID}");
        }
        catch (System.Exception e)
        {
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] learning from the match: {e.Message}");
        }
    }

    public static int? StadiumFor(long club)
    {
        Load();
        // Null means no recorded match had this club at home.
        return byClub!.TryGetValue(club, out var id) ? id : null;
    }

    private static void Load()
    {
        if (byClub != null) return;
        // The map is set before the file is read. A missing, unreadable or null-valued file leaves
        // it empty, and the file is not read again this run.
        byClub = new Dictionary<long, int>();
        try
        {
            if (File.Exists(FilePath))
                byClub = JsonSerializer.Deserialize<Dictionary<long, int>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (System.Exception e)
        {
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] learned_stadiums.json unreadable: {e.Message}");
        }
    }
}
