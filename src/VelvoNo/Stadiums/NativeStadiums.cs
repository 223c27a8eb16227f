namespace VelvoNo.Stadiums;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

/// <summary>Which stadium each club calls home, read from the team table in the loaded
/// game's memory, together with the clubs of the human manager's league.</summary>
internal static class NativeStadiums
{
    /// <summary>Offsets of the team table's root and of the human managers slot in the game
    /// module, one pair per known game build.</summary>
    private static readonly (long Root, long Manager)[] Roots =
    {
        (0x04E49610L, 0x04E360F8L),
        (0x04E47610L, 0x04E340F8L),
        (0x04E393F0L, 0x04E25EC8L),
        (0x04D814A0L, 0x04D6E568L),
        (0x0642ED68L, 0x06365118L),
    };
    private const int ContainerOffset = 128;
    private const int TeamType = 40;        // short
    private const int TeamClub = 48;        // pointer
    private const int TeamCompetition = 80; // pointer, present value
    private const int TeamNextCompetition = 88; // pointer, next season's value
    private const int TeamStadium = 120;    // pointer
    private const int TeamManager = 128;    // pointer
    private const int RecordUid = 12;       // int
    private const int CompetitionCategory = 248; // byte
    private const int HumanManagers = 24;   // pointer
    private const int MinTeams = 1000;
    private const int MaxTeams = 2_000_000;

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer, int size, out nint read);
    private static readonly nint Self = GetCurrentProcess();

    private static Dictionary<long, int> stadiumByClub;
    private static List<(long Uid, int Stadium)> playerLeague = new();
    private static Dictionary<long, long> teamOfClub = new();
    private static Task building;
    private static bool failed;
    private static DateTime retryAt;
    private static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(30);
    /// <summary>The club table's root lies this many bytes before the team table's root.</summary>
    private const long ClubRootBeforeTeamRoot = 136;
    private static long clubRootAddress;

    /// <summary>The root pointer's signature: container address, team count, and the human
    /// manager this database was read through. Zero until the table is read.</summary>
    private static (long Address, long Count, long Manager) tableSignature;
    /// <summary>The root's address and the human managers slot the table was read through,
    /// for Recheck.</summary>
    private static (long Root, long Manager) tableAddresses;

    /// <summary>The UID of the club at a load index of the club table, or null.</summary>
    public static long? ClubUidAtIndex(int index)
    {
        if (clubRootAddress == 0 || index < 0) return null;
        if (!ReadPtr(clubRootAddress, out var block) || !ReadPtr(block + ContainerOffset, out var container)
            || !ReadPtr(container, out var start) || !ReadPtr(container + 8, out var end)) return null;
        if (index >= (end - start) / 8) return null;
        if (!ReadPtr(start + index * 8L, out var record) || !ReadInt(record + 8, out var loadIndex) || loadIndex != index)
            return null;
        if (!ReadInt(record + RecordUid, out var uid) || uid <= 0) return null;
        return uid;
    }

    /// <summary>The stadium a club hosts, once the loaded competitions have been read.</summary>
    public static int? StadiumFor(long club)
    {
        Warm();
        return stadiumByClub != null && stadiumByClub.TryGetValue(club, out var stadium)
            ? stadium : null;
    }

    /// <summary>Starts the read in the background, unless it is done, running, or waiting
    /// out the retry delay after a failure.</summary>
    public static void Warm()
    {
        if (stadiumByClub != null || building is { IsCompleted: false }) return;
        if (failed && DateTime.UtcNow < retryAt) return;
        failed = false;
        building = Task.Run(Build);
    }

    public static bool Ready => stadiumByClub != null;

    /// <summary>Bumps on every successful read.</summary>
    public static int Generation { get; private set; }

    public static bool Failed => failed;
    /// <summary>Seconds until the next automatic try, with some slack.</summary>
    public static float RetryWaitSeconds => (float)RetryAfter.TotalSeconds + 5f;

    /// <summary>Ends the retry delay so the next Warm tries again at once.</summary>
    public static void RetryNow()
    {
        if (failed) retryAt = DateTime.MinValue;
    }

    /// <summary>Drops the tables, to be read again, when the loaded database has changed:
    /// the root's signature differs, or this club's stadium in memory no longer matches
    /// the one read.</summary>
    public static void Recheck(long club)
    {
        if (stadiumByClub == null || building is { IsCompleted: false }) return;
        var now = Signature(tableAddresses.Root, tableAddresses.Manager);
        var was = tableSignature;
        if (now.Address == was.Address && now.Count == was.Count && now.Manager == was.Manager
            && (!stadiumByClub.ContainsKey(club) || StadiumInMemory(club) == StadiumFor(club)))
            return;
        StadiumsPlugin.Logger.LogInfo(
            $"[Stadiums] database changed (club {club}): read again");
        stadiumByClub = null; // the next Ready consumer rebuilds it
    }

    /// <summary>A database's own signature: the team container's address and element count,
    /// plus the human manager read through the managers slot.</summary>
    private static (long Address, long Count, long Manager) Signature(long rootAddress, long managerAddress)
    {
        long address = 0, end = 0, manager = 0;
        if (ReadPtr(rootAddress, out var rootBlock) && ReadPtr(rootBlock + ContainerOffset, out var container)
            && ReadPtr(container, out address) && ReadPtr(container + 8, out end)
            && ReadPtr(managerAddress, out var human) && ReadPtr(human + HumanManagers, out var humans))
            ReadPtr(humans, out manager);
        return (address, (end - address) / 8, manager);
    }

    /// <summary>What the loaded database says now about one club's home stadium, through the
    /// team it was read from - one short read, for the staleness check above.</summary>
    private static int? StadiumInMemory(long club)
    {
        if (!teamOfClub.TryGetValue(club, out var team) || !ReadPtr(team + TeamClub, out var record)
            || !ReadInt(record + RecordUid, out var uid) || uid != club
            || !ReadPtr(team + TeamStadium, out var stadiumBlock) || !ReadInt(stadiumBlock + RecordUid, out var stadium))
            return null;
        return stadium;
    }

    /// <summary>The human manager's club first, then the other clubs in its league, each
    /// with its home stadium.</summary>
    public static IReadOnlyList<(long Uid, int Stadium)> PlayerLeague => playerLeague;

    private static void Build()
    {
        var clock = Stopwatch.StartNew();
        try
        {
            var module = GameModule();
            if (module == nint.Zero) { Fail("game_plugin.dll not found"); return; }
            foreach (var (rootOffset, managerOffset) in Roots)
            {
                if (!TryTable(module + rootOffset, module + managerOffset)) continue;
                StadiumsPlugin.Logger.LogInfo(
                    $"[Stadiums] database: {stadiumByClub.Count} clubs with a home stadium, " +
                    $"player's league {playerLeague.Count} clubs " +
                    $"(team table at +0x{rootOffset:X}, {clock.ElapsedMilliseconds} ms)");
                return;
            }
            Fail("no team table yet (no save loaded, or another game build)");
        }
        catch (Exception error) { Fail(error.GetType().Name + ": " + error.Message); }
    }

    /// <summary>Reads root, container and team list from memory and builds the tables from
    /// them. Returns false when the memory there does not hold a plausible team table.</summary>
    private static bool TryTable(long rootAddress, long managerAddress)
    {
        if (!ReadPtr(rootAddress, out var block) || !ReadPtr(block + ContainerOffset, out var container)
            || !ReadPtr(container, out var start) || !ReadPtr(container + 8, out var end)) return false;
        var count = (end - start) / 8;
        if (start == 0 || count < MinTeams || count > MaxTeams || (end - start) % 8 != 0) return false;

        long humanManager = 0;
        if (ReadPtr(managerAddress, out var human) && ReadPtr(human + HumanManagers, out var humans))
            ReadPtr(humans, out humanManager);

        var table = new Dictionary<long, int>();
        var clubsTeams = new Dictionary<long, long>();
        var competitionOfClub = new Dictionary<long, long>();
        long humanClub = 0;
        var valid = 0;
        for (long index = 0; index < count; index++)
        {
            if (!ReadPtr(start + index * 8, out var team) || team == 0) continue;
            if (!ReadPtr(team + TeamClub, out var record) || record == 0
                || !ReadInt(record + RecordUid, out var uid) || uid <= 0) continue;
            if (humanManager != 0 && humanClub == 0 && ReadPtr(team + TeamManager, out var manager) && manager == humanManager)
                humanClub = uid;
            if (!ReadShort(team + TeamType, out var type) || type != 0) continue; // teams only
            valid++;
            var competition = League(team); // the present season's value, else next season's
            if (competition != 0) competitionOfClub[uid] = competition;
            if (ReadPtr(team + TeamStadium, out var stadium) && stadium != 0
                && ReadInt(stadium + RecordUid, out var ground) && ground > 0
                && table.TryAdd(uid, ground)) // the first team per club wins
                clubsTeams[uid] = team; // the same team the stadium was read from
        }
        if (valid < 500 || table.Count < 300) return false;

        // The human manager's club first, then the other clubs in its league.
        List<(long Uid, int Stadium)> league = new();
        if (humanClub != 0 && table.TryGetValue(humanClub, out var own)) league.Add((humanClub, own));
        if (humanClub != 0 && competitionOfClub.TryGetValue(humanClub, out var ownCompetition))
            foreach (var (club, competition) in competitionOfClub)
                if (club != humanClub && competition == ownCompetition && table.TryGetValue(club, out var other))
                    league.Add((club, other));
        playerLeague = league;
        clubRootAddress = rootAddress - ClubRootBeforeTeamRoot;
        teamOfClub = clubsTeams;
        tableAddresses = (rootAddress, managerAddress);
        tableSignature = Signature(rootAddress, managerAddress);
        Generation++;
        stadiumByClub = table; // set last: a Ready consumer reads consistent tables
        return true;
    }

    /// <summary>The competition a team is in when its category is 0, 1 or 14: the present
    /// season's competition, else next season's; 0 when neither qualifies.</summary>
    private static long League(long team)
    {
        foreach (var offset in new[] { TeamCompetition, TeamNextCompetition })
        {
            var inLeague = ReadPtr(team + offset, out var competition)
                && Read(competition + CompetitionCategory, 1)
                && (buffer[0] <= 1 || buffer[0] == 14);
            if (inLeague) return competition;
        }
        return 0;
    }

    private static void Fail(string why)
    {
        failed = true;
        retryAt = DateTime.UtcNow + RetryAfter;
        if (why == lastFailure) return;
        lastFailure = why;
        StadiumsPlugin.Logger.LogWarning($"[Stadiums] database read unavailable: {why}");
    }
    private static string lastFailure;

    private static IntPtr GameModule()
    {
        foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            if (string.Equals(module.ModuleName, "game_plugin.dll", StringComparison.OrdinalIgnoreCase))
                return module.BaseAddress;
        return IntPtr.Zero;
    }

    [ThreadStatic] private static byte[] buffer;

    private static bool Read(long address, int size)
    {
        buffer ??= new byte[8];
        return address > 0x10000 && ReadProcessMemory(Self, (nint)address, buffer, size, out var read) && read == size;
    }
    private static bool ReadPtr(long address, out long value)
    {
        value = Read(address, 8) ? BitConverter.ToInt64(buffer, 0) : 0;
        return value != 0;
    }
    private static bool ReadShort(long address, out short value)
    {
        var ok = Read(address, 2);
        value = ok ? BitConverter.ToInt16(buffer, 0) : (short)0;
        return ok;
    }
    private static bool ReadInt(long address, out int value)
    {
        var ok = Read(address, 4);
        value = ok ? BitConverter.ToInt32(buffer, 0) : 0;
        return ok;
    }
}
