/* Part of the game stand-in (stubs/Game): writes the host's database into the memory of the
   native module stand-in game_plugin.dll (../native/game_plugin.c), in the layout the game keeps
   its team and club tables in, so that the add-on finds them there with ReadProcessMemory
   (../native/kernel32.c).

   Layout, from the module's base address as Process.Modules reports it:
     *(base + TeamRoot)            = root block;  *(root block + 128) = container;
     *(container) = start, *(container + 8) = end of an array of team pointers.
     team:        +40 short type (0 = first team), +48 club record, +80 competition (this season),
                  +88 competition (next season; 0), +120 stadium record, +128 manager.
     club record: +8 int load index, +12 int uid.     stadium record: +12 int uid.
     competition: +248 byte category (one record per competition id).
     *(base + HumanManagersSlot)   = block;  *(block + 24) = array;  *(array) = the human manager,
                  also the player's team's +128 manager (every other team has one of its own).
     *(base + TeamRoot - 136)      = club block;  *(club block + 128) = container; start/end over
                  club record pointers, index i holding the club whose load index is i.
   Records live in unmanaged memory that is never freed: the add-on may still read an earlier
   save's tables from a background thread. The root pointers are set last. */
namespace FM.Game;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal static class GameMemory
{
    /// <summary>The team table's root and the human managers slot: the first game build the
    /// add-on knows.</summary>
    private const long TeamRoot = 0x04E49610L;
    private const long HumanManagersSlot = 0x04E360F8L;
    /// <summary>The club table's root lies this many bytes before the team table's root.</summary>
    private const long ClubRootBeforeTeamRoot = 136;

    private const string ModuleName = "game_plugin.dll";
    private const string AreaExport = "game_plugin_area";

    private const int ContainerOffset = 128; // in a root block: pointer to { start, end }
    private const int TeamType = 40;         // short
    private const int TeamClub = 48;         // pointer
    private const int TeamCompetition = 80;  // pointer
    private const int TeamNextCompetition = 88; // pointer
    private const int TeamStadium = 120;     // pointer
    private const int TeamManager = 128;     // pointer
    private const int RecordLoadIndex = 8;   // int
    private const int RecordUid = 12;        // int
    private const int CompetitionCategory = 248; // byte
    private const int HumanManagers = 24;    // pointer

    private const int RootBlockSize = ContainerOffset + 8;
    private const int ContainerSize = 16;
    private const int TeamSize = TeamManager + 8;
    private const int RecordSize = RecordUid + 4;
    private const int CompetitionSize = 256;
    private const int ManagerSize = 16;
    private const int HumanBlockSize = HumanManagers + 8;

    private static readonly object Gate = new();
    private static nint library;
    private static long moduleBase;
    private static long areaStart, areaEnd;

    /// <summary>Writes the clubs as the loaded database: one first team per club, the club
    /// table in list order (each club's LoadIndex set to its position), and the player's club
    /// as the human manager's. Replaces an earlier database; its memory stays readable.</summary>
    public static void Write(IReadOnlyList<Club> clubs, Club player)
    {
        ArgumentNullException.ThrowIfNull(clubs);
        var count = clubs.Count;
        var playerIndex = -1;
        for (var i = 0; i < count; i++)
        {
            if (clubs[i] == null) throw new ArgumentException($"club {i} is null", nameof(clubs));
            if (player != null && ReferenceEquals(clubs[i], player)) playerIndex = i;
        }
        if (player != null && playerIndex < 0)
            throw new ArgumentException("the player's club is not among the clubs", nameof(player));

        lock (Gate)
        {
            EnsureModule();

            // One record per distinct competition and per distinct stadium.
            var competitions = new Dictionary<int, (nint Record, byte Category)>();
            var stadiums = new Dictionary<int, nint>();
            foreach (var club in clubs)
            {
                if (club.Competition > 0)
                {
                    if (competitions.TryGetValue(club.Competition, out var known))
                    {
                        if (known.Category != club.Category)
                            throw new ArgumentException(
                                $"competition {club.Competition} has categories {known.Category} and {club.Category}",
                                nameof(clubs));
                    }
                    else
                    {
                        var record = Alloc(CompetitionSize);
                        Marshal.WriteByte(record, CompetitionCategory, club.Category);
                        competitions.Add(club.Competition, (record, club.Category));
                    }
                }
                if (club.StadiumUid > 0 && !stadiums.ContainsKey(club.StadiumUid))
                {
                    var record = Alloc(RecordSize);
                    Marshal.WriteInt32(record, RecordUid, club.StadiumUid);
                    stadiums.Add(club.StadiumUid, record);
                }
            }

            // Club records, teams and managers, each kind in one block.
            var clubRecords = Alloc((long)Math.Max(count, 1) * RecordSize);
            var teams = Alloc((long)Math.Max(count, 1) * TeamSize);
            var managers = Alloc((long)Math.Max(count, 1) * ManagerSize);
            var teamArray = Alloc((long)Math.Max(count, 1) * 8);
            var clubArray = Alloc((long)Math.Max(count, 1) * 8);
            for (var i = 0; i < count; i++)
            {
                var club = clubs[i];
                club.LoadIndex = i;
                var record = clubRecords + (nint)((long)i * RecordSize);
                Marshal.WriteInt32(record, RecordLoadIndex, i);
                Marshal.WriteInt32(record, RecordUid, club.Uid);

                var team = teams + (nint)((long)i * TeamSize);
                Marshal.WriteInt16(team, TeamType, 0);
                Marshal.WriteIntPtr(team, TeamClub, record);
                Marshal.WriteIntPtr(team, TeamCompetition,
                    club.Competition > 0 ? competitions[club.Competition].Record : 0);
                Marshal.WriteIntPtr(team, TeamNextCompetition, 0);
                Marshal.WriteIntPtr(team, TeamStadium,
                    club.StadiumUid > 0 ? stadiums[club.StadiumUid] : 0);
                Marshal.WriteIntPtr(team, TeamManager, managers + (nint)((long)i * ManagerSize));

                Marshal.WriteIntPtr(teamArray + (nint)((long)i * 8), team);
                Marshal.WriteIntPtr(clubArray + (nint)((long)i * 8), record);
            }

            var teamRoot = RootBlock(teamArray, count);
            var clubRoot = RootBlock(clubArray, count);
            nint humanBlock = 0;
            if (playerIndex >= 0)
            {
                var humans = Alloc(8);
                Marshal.WriteIntPtr(humans, managers + (nint)((long)playerIndex * ManagerSize));
                humanBlock = Alloc(HumanBlockSize);
                Marshal.WriteIntPtr(humanBlock, HumanManagers, humans);
            }

            // Publish: the club table and the human managers first, the team root last.
            Publish(ClubSlot, clubRoot);
            Publish(HumanManagersSlot, humanBlock);
            Publish(TeamRoot, teamRoot);
        }
    }

    /// <summary>Zeroes the team root, the human managers slot and the club table's root: no
    /// database is loaded (a process that starts a new game).</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            EnsureModule();
            Publish(TeamRoot, 0);
            Publish(HumanManagersSlot, 0);
            Publish(ClubSlot, 0);
        }
    }

    private const long ClubSlot = TeamRoot - ClubRootBeforeTeamRoot;

    /// <summary>A root block whose container spans the first count pointers of array.</summary>
    private static nint RootBlock(nint array, int count)
    {
        var container = Alloc(ContainerSize);
        Marshal.WriteIntPtr(container, 0, array);
        Marshal.WriteIntPtr(container, 8, array + (nint)((long)count * 8));
        var block = Alloc(RootBlockSize);
        Marshal.WriteIntPtr(block, ContainerOffset, container);
        return block;
    }

    /// <summary>Stores a pointer in a slot of the module, after every earlier write.</summary>
    private static unsafe void Publish(long offset, nint value) =>
        Interlocked.Exchange(ref *(long*)(moduleBase + offset), value); // checked in EnsureModule

    /// <summary>Zeroed unmanaged memory, never freed.</summary>
    private static unsafe nint Alloc(long size)
    {
        var memory = Marshal.AllocHGlobal((nint)size);
        NativeMemory.Clear((void*)memory, (nuint)size);
        return memory;
    }

    /// <summary>Loads the module stand-in from this assembly's folder and finds its base address
    /// the way the add-on does (Process.Modules), and the area its slots lie in.</summary>
    private static unsafe void EnsureModule()
    {
        if (moduleBase != 0) return;
        if (library == 0)
        {
            var folder = Path.GetDirectoryName(typeof(GameMemory).Assembly.Location);
            library = NativeLibrary.Load(Path.Combine(folder ?? ".", ModuleName));
        }

        nuint size;
        var start = ((delegate* unmanaged<nuint*, void*>)NativeLibrary.GetExport(library, AreaExport))(&size);

        long found = 0;
        using (var process = Process.GetCurrentProcess())
            foreach (ProcessModule module in process.Modules)
                if (string.Equals(module.ModuleName, ModuleName, StringComparison.OrdinalIgnoreCase))
                {
                    found = module.BaseAddress;
                    break;
                }
        if (found == 0) throw new InvalidOperationException($"{ModuleName} is loaded but not among the process's modules");

        areaStart = (long)start;
        areaEnd = (long)start + (long)size;
        foreach (var offset in new[] { TeamRoot, HumanManagersSlot, ClubSlot })
            if (found + offset < areaStart || found + offset + 8 > areaEnd)
                throw new InvalidOperationException(
                    $"{ModuleName}+0x{offset:X} (0x{found + offset:X}) lies outside its area 0x{areaStart:X}-0x{areaEnd:X}");
        moduleBase = found;
    }
}
