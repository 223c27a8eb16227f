/*
 * Keeps recompressed copies of stadium bundles in a cache folder and makes them one at a time on a
 * background worker. Want and SetLeague add sources to a shared queue under one lock, and wanted
 * ones go to the front. The worker takes jobs through Make and ends when the queue is empty; the
 * next Enqueue starts a new one. Each copy has a stamp file beside it holding the source's size
 * and write time, and ReadyCopy returns a copy only while that stamp still matches. Start deletes
 * the session folder, so it should run before any copy is asked for, and Stop sets the flag that
 * ends the worker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelvoNo.Stadiums;

// The fast way to read a stadium mod from disk.
//
// A stadium mod is a Unity asset bundle. In the background, this rewrites a
// mod's bundle once as a recompressed copy in the plugin's cache folder, and
// that copy is what the game is given. It is only ever a copy: delete the
// cache folder and the game reads the mod's own bundles again. Nothing in the
// mod folder is changed.
//
// The league's copies are kept from one run to the next. The rest belong to
// the session: only the newest few are kept, and they are cleared when the
// game starts and when it closes. A copy is reused until its original changes.
// A copy that fails to make leaves the game reading the original.
internal static class FastBundles
{
    private static readonly string CacheDir = Path.Combine(
        Path.GetDirectoryName(typeof(FastBundles).Assembly.Location) ?? "", "cache");
    private static readonly string SessionDir = Path.Combine(CacheDir, "sessao");
    private static readonly string LeagueDir = Path.Combine(CacheDir, "liga");

    /// <summary>
    /// After each new session copy, TrimSession deletes session copies beyond this many, counting
    /// by most recent use.
    /// </summary>
    private const int SessionLimit = 10;

    // Bump this if the recompressor ever changes: old copies then count as stale.
    private const int FormatVersion = 1;

    /// <summary>
    /// Guards queue, leagueStems, worker and working; Enqueue and the worker both take it.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Pending jobs, front first. A source appears at most once, because Enqueue removes any
    /// earlier entry before adding it again.
    /// </summary>
    private static readonly List<(string Source, bool League)> queue = new();
    /// <summary>
    /// The league sources' file names without extension, compared ignoring case. SetLeague replaces
    /// the whole set.
    /// </summary>
    private static HashSet<string> leagueStems = new(StringComparer.OrdinalIgnoreCase);
    private static Task? worker;
    private static volatile bool stopping;
    /// <summary>
    /// The source being copied right now, and whether as a league copy, so a repeat request for it
    /// is dropped rather than queued a second time.
    /// </summary>
    private static string? working;
    private static bool workingLeague;

    // While set, the worker waits before it starts its next copy. A copy
    // already under way finishes.
    public static volatile bool Paused;

    public static void Start()
    {
        // The session folder is this run's own: whatever an earlier run left
        // there is cleared.
        try
        {
            if (Directory.Exists(SessionDir))
                Directory.Delete(SessionDir, true);
        }
        catch (Exception e)
        {
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] fast copies: old session folder: {e.Message}");
        }
    }

    // The fast copy of a mod's bundle if there is a fresh one, either the
    // league's or this session's. Null while there is none.
    public static string? ReadyCopy(string source)
    {
        foreach (var dir in new[] { LeagueDir, SessionDir })
        {
            var copy = CopyPath(dir, source);
            // The league folder is checked first, so when both folders hold a fresh copy the
            // league's is returned.
            if (File.Exists(copy) && Matches(copy, source))
            {
                // Touching the stamp matters because TrimSession keeps the session copies whose
                // stamps are newest.
                try { File.SetLastWriteTimeUtc(StampPath(copy), DateTime.UtcNow); } catch { } // most recently used
                return copy;
            }
        }
        return null;
    }

    // A stadium that is wanted now asks for its fast copy to be made if it has
    // no fresh one yet. It goes to the front of the queue.
    public static void Want(string source)
    {
        Enqueue(source, false, first: true);
    }

    // The player's league, every stadium in it. The worker takes them one at a
    // time, behind whatever is wanted now.
    public static void SetLeague(IReadOnlyList<string> sources)
    {
        lock (gate)
            leagueStems = new HashSet<string>(sources.Select(Path.GetFileNameWithoutExtension),
                StringComparer.OrdinalIgnoreCase);

        // The league's copies are kept between sessions; one for a stadium that
        // is no longer in the league is not, so the folder stays a league's worth.
        try
        {
            // Example: if the league was A, B, C and is now A, B, D, then C.bundle and its stamp
            // are deleted here.
            if (Directory.Exists(LeagueDir))
                foreach (var other in Directory.EnumerateFiles(LeagueDir, "*.bundle"))
                    if (!leagueStems.Contains(Path.GetFileNameWithoutExtension(other)))
                        Delete(other);
        }
        catch (Exception e)
        {
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] fast copies: league folder: {e.Message}");
        }

        // These are appended with first false, so they wait behind anything Want has put at the
        // front.
        foreach (var source in sources)
            Enqueue(source, true, false);
        StadiumsPlugin.Logger.LogInfo($"[Stadiums] fast copies: player's league, {sources.Count} stadiums");
    }

    public static void Stop()
    {
        stopping = true;
        // Waits at most three seconds. The worker checks stopping between jobs and through the
        // callback passed to the recompressor.
        try { worker?.Wait(3000); } catch { }
        // The session folder's copies are nothing kept for anyone: the league's
        // are kept between sessions.
        try { if (Directory.Exists(SessionDir)) Directory.Delete(SessionDir, true); } catch { }
    }

    private static void Enqueue(string source, bool league, bool first)
    {
        // Nothing is queued after Stop, or for a null or empty source.
        if (stopping || string.IsNullOrEmpty(source))
            return;
        lock (gate)
        {
            // A stadium in the league is a league stadium, whoever asks for it.
            league |= leagueStems.Contains(Path.GetFileNameWithoutExtension(source));
            // One already being made is dropped, unless it is made for the session and this asks
            // for the league's: that job then moves the fresh session copy over.
            if (string.Equals(working, source, StringComparison.OrdinalIgnoreCase) && (workingLeague || !league))
                return;
            // Example: a source queued by SetLeague and then wanted is removed here and put back
            // at the front, still marked as league.
            var at = queue.FindIndex(q => string.Equals(q.Source, source, StringComparison.OrdinalIgnoreCase));
            if (at >= 0)
            {
                league |= queue[at].League;
                queue.RemoveAt(at);
            }
            if (first)
                queue.Insert(0, (source, league));
            else
                queue.Add((source, league));
            // Only one worker runs at a time; a finished one is replaced by a new Task.Run.
            if (worker == null || worker.IsCompleted)
                worker = Task.Run(Work);
        }
    }

    private static void Work()
    {
        // Below normal: under a loading game this worker is the one that waits.
        Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
        while (!stopping)
        {
            // Pausing is checked every 250 ms, and only before a job is taken.
            while (Paused && !stopping)
                Thread.Sleep(250);
            (string Source, bool League) job;
            lock (gate)
            {
                // An empty queue ends the worker, and the next Enqueue starts a new one: worker is
                // cleared under the lock, since this task is not yet completed when Enqueue looks.
                if (queue.Count == 0) { working = null; worker = null; return; }
                job = queue[0];
                queue.RemoveAt(0);
                (working, workingLeague) = job;
            }
            // A cancellation ends the worker without a log entry. Any other failure is logged and
            // the next job is taken.
            try { Make(job.Source, job.League); }
            catch (OperationCanceledException) { return; }
            catch (Exception e)
            {
                // Not fatal: what is missing is read the way it always has been.
                StadiumsPlugin.Logger.LogWarning(
                    $"[Stadiums] fast copy of '{Path.GetFileName(job.Source)}' failed: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    // Builds a mod's fast copy if it is not already there and right, and logs
    // how long it took and how it came out.
    private static void Make(string source, bool league)
    {
        // Steps in order: a fresh copy in the target folder means nothing to do, and for a session
        // job so does a fresh league copy. A league job with a fresh session copy moves that copy
        // over. Otherwise the bundle is recompressed.
        var dir = league ? LeagueDir : SessionDir;
        var copy = CopyPath(dir, source);
        if (File.Exists(copy) && Matches(copy, source)) return;

        // A fresh league copy serves the session too.
        var leagueCopy = CopyPath(LeagueDir, source);
        if (!league && File.Exists(leagueCopy) && Matches(leagueCopy, source))
            return;

        Directory.CreateDirectory(dir);
        // A fresh session copy becomes the league's instead of being made again.
        var sessionCopy = CopyPath(SessionDir, source);
        if (league && File.Exists(sessionCopy) && Matches(sessionCopy, source))
        {
            Delete(copy);
            // The copy and its stamp move together, so the stamp still describes the source and
            // the session folder loses that entry.
            File.Move(sessionCopy, copy);
            File.Move(StampPath(sessionCopy), StampPath(copy));
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        // Writing under a .tmp name means the .bundle name appears only once writing has finished;
        // the finally removes a half-written file.
        var made = copy + ".tmp";
        try
        {
            BundleRecompressor.Recompress(source, made, () => stopping);
            Delete(copy);
            File.Move(made, copy);
            // The stamp is written after the move. A copy whose stamp is missing or stale fails
            // Matches and is never handed out.
            File.WriteAllText(StampPath(copy), Stamp(source));
        }
        finally
        {
            if (File.Exists(made)) File.Delete(made);
        }
        // Sizes are shifted right by 20 bits to give whole megabytes: a 5,242,880-byte source
        // shows as 5 MB.
        StadiumsPlugin.Logger.LogInfo(
            $"[Stadiums] fast copy of '{Path.GetFileName(source)}' ready in " +
            $"{stopwatch.ElapsedMilliseconds / 1000f:0.0} s " +
            $"({new FileInfo(source).Length >> 20} -> {new FileInfo(copy).Length >> 20} MB, " +
            $"{(league ? "league" : "session")})");
        // Only session copies are trimmed; SetLeague keeps the league folder to the league.
        if (!league)
            TrimSession();
    }

    // Only the most recently used session copies are kept.
    private static void TrimSession()
    {
        // Copies without a stamp sort last through DateTime.MinValue. Example: with 12 copies,
        // Skip(10) deletes the two with the oldest stamps.
        var copies = Directory.EnumerateFiles(SessionDir, "*.bundle")
            .OrderByDescending(f => File.Exists(StampPath(f))
                ? File.GetLastWriteTimeUtc(StampPath(f)) : DateTime.MinValue)
            .ToList();
        foreach (var old in copies.Skip(SessionLimit))
            Delete(old);
    }

    private static void Delete(string copy)
    {
        // The stamp is deleted as well, so none outlives its copy. A failure, such as a locked
        // file, is logged and the file is left for now.
        try { if (File.Exists(copy)) File.Delete(copy); File.Delete(StampPath(copy)); }
        catch (Exception e) { StadiumsPlugin.Logger.LogInfo($"[Stadiums] fast copy '{Path.GetFileName(copy)}' kept for now: {e.Message}"); }
    }

    // The copy of a mod's bundle is named for it: there is one per stadium, so
    // the name is the mod's and nothing else.
    private static string CopyPath(string dir, string source) => Path.Combine(dir, Path.GetFileName(source));
    private static string StampPath(string copy) => copy + ".txt";

    // What a copy is a copy of: its size, its last change, and the recompressor's version.
    private static string Stamp(string source)
    {
        var f = new FileInfo(source);
        // Example: format 1, a 5,242,880-byte source and UTC write ticks T give "1|5242880|T". Any
        // change to length, time or FormatVersion makes an old stamp differ.
        return $"{FormatVersion}|{f.Length}|{f.LastWriteTimeUtc.Ticks}";
    }

    private static bool Matches(string copy, string source)
    {
        // A missing or unreadable stamp counts as no match, so the copy is treated as stale.
        try { return File.ReadAllText(StampPath(copy)).Trim() == Stamp(source); }
        catch { return false; }
    }
}
