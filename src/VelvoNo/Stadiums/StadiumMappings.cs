/*
 * Resolves a stadium id and club id to a bundle path on disk, drawing on two stores under the
 * plugins folder: team_mappings.txt and a folder of *.stadium.json records. BundleFor reloads both
 * first, and each reader reparses only when its timestamps change. It then tries a record for the
 * stadium, then mapping lines from the most specific to the least, then a record naming the club
 * as home team. Names from the mappings file are matched in CustomStadium, or else in a cached
 * recursive scan of three folders. All state is static, each map is replaced whole on reload, and
 * repeated misses are logged once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace VelvoNo.Stadiums;

/// <summary>
/// Which bundle backs a stadium, answered by whichever store is installed.
/// </summary>
internal static class StadiumMappings
{
    /// <summary>
    /// Two GetDirectoryName steps climb from this assembly's file to the folder above its own
    /// folder, which is taken as the plugins folder; PluginPath is used only when that yields null.
    /// </summary>
    private static readonly string PluginsDir = Path.GetDirectoryName(
        Path.GetDirectoryName(typeof(StadiumMappings).Assembly.Location) ?? "") ?? BepInEx.Paths.PluginPath;

    /// <summary>StadiumInjection's mappings file; its absence means no mappings.</summary>
    private static readonly string MappingsFile = Path.Combine(
        PluginsDir, "StadiumInjection", "team_mappings.txt");

    /// <summary>The folder the mappings file's bundle names are looked up in first.</summary>
    public static readonly string BundlesDir = Path.Combine(PluginsDir, "CustomStadium");

    /// <summary>FMKitsHub's stadium records, one per bundle, keyed by stadiumId and by homeTeam.</summary>
    private static readonly string KitsHubDir = Path.Combine(PluginsDir, "FMKitsHub.Stadiums", "stadiums");

    /// <summary>stadium id to the bundle name written in team_mappings.txt, for clubs sharing a stadium.</summary>
    private static Dictionary<long, string> byStadium = new();
    /// <summary>
    /// Keyed by (stadium, club) from three-part lines, and checked before byStadium, so a line for
    /// a single club wins over the shared one.
    /// </summary>
    private static Dictionary<(long, long), string> byStadiumAndClub = new();
    /// <summary>Every bundle line that names any club, the fallback when a stadium has no line of its own.</summary>
    private static Dictionary<long, string> byStadiumAnyLine = new();
    /// <summary>
    /// The mappings file's write time at its last read; MinValue makes the first call read the
    /// file.
    /// </summary>
    private static DateTime readAt = DateTime.MinValue;
    /// <summary>
    /// Holds bundle names, and "#" plus a stadium id for stadiums with no line, so each problem is
    /// logged once; the prefix keeps ids apart from bundle names.
    /// </summary>
    private static readonly HashSet<string> missingLogged = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>stadiumId to the bundle, from every installed FMKitsHub.Stadiums record.</summary>
    private static Dictionary<long, string> hubByStadium = new();

    /// <summary>homeTeam to the bundle, for the stadium the record claims to serve.</summary>
    private static Dictionary<long, string> hubByClub = new();
    /// <summary>
    /// Every record path joined with its write ticks; empty means no records are loaded.
    /// </summary>
    private static string hubStamp = "";

    /// <summary>
    /// False when neither StadiumInjection nor FMKitsHub.Stadiums is there.
    /// </summary>
    public static bool ModInstalled =>
        File.Exists(MappingsFile) || hubByStadium.Count > 0 || HubHasStadiums();

    /// <summary>Null when neither store has a bundle for this stadium or the one it names is not on disk.</summary>
    public static string BundleFor(long stadium, long club)
    {
        // Both reloads run on every call, but each returns early when its timestamps are
        // unchanged.
        Refresh();
        RefreshHub();
        // A record naming this stadium comes before any line in team_mappings.txt.
        if (hubByStadium.TryGetValue(stadium, out string fromRecord) && File.Exists(fromRecord))
        {
            return fromRecord;
        }
        // Checked from the most specific to the least: a stadium-and-club line, then a two-part
        // line, then the first line of any length naming the stadium.
        if (byStadiumAndClub.TryGetValue((stadium, club), out string bundle)
            || byStadium.TryGetValue(stadium, out bundle)
            || byStadiumAnyLine.TryGetValue(stadium, out bundle))
        {
            string onDisk = InBundlesDir(bundle);
            if (onDisk != null)
            {
                return onDisk;
            }
            // Add returns false for a name already warned about, so a missing bundle is logged
            // once rather than on every lookup.
            if (missingLogged.Add(bundle))
            {
                StadiumsPlugin.Logger.LogWarning(
                    $"[Stadiums] stadium {stadium} is in team_mappings.txt as '{bundle}', but that file is not in {BundlesDir}");
            }
        }
        else if (missingLogged.Add("#" + stadium))
        {
            StadiumsPlugin.Logger.LogInfo(
                $"[Stadiums] stadium {stadium} is not in team_mappings.txt ({byStadium.Count} stadiums listed) nor in FMKitsHub.Stadiums");
        }
        // Reached whenever nothing was returned above, including when a mapped bundle is missing:
        // a record whose homeTeam is this club supplies its bundle even if its stadium ids differ.
        if (hubByClub.TryGetValue(club, out string hubBundle) && File.Exists(hubBundle))
        {
            return hubBundle;
        }
        return null;
    }

    /// <summary>
    /// The bundle in CustomStadium, matched by file name regardless of case, or else wherever Elsewhere finds it.
    /// </summary>
    private static string InBundlesDir(string bundle)
    {
        // Tries the exact path first, then a case-insensitive name match among the *.bundle files
        // directly in CustomStadium.
        string exact = Path.Combine(BundlesDir, bundle);
        if (File.Exists(exact))
        {
            return exact;
        }
        if (!Directory.Exists(BundlesDir))
        {
            return Elsewhere(bundle);
        }
        foreach (string file in Directory.EnumerateFiles(BundlesDir, "*.bundle"))
        {
            if (string.Equals(Path.GetFileName(file), bundle, StringComparison.OrdinalIgnoreCase))
            {
                return file;
            }
        }
        return Elsewhere(bundle);
    }

    /// <summary>
    /// Bundles by file name from CustomStadium, the game's Stadiums folder and the plugins folder, searched again at
    /// most once a minute.
    /// </summary>
    private static Dictionary<string, string> elsewhere;
    private static DateTime elsewhereAt;

    private static string Elsewhere(string bundle)
    {
        // Only the file-name part is matched, so a mapping line that includes folders still finds
        // the file by name.
        string name = Path.GetFileName(bundle);
        // A cached hit is checked on disk again; a miss within a minute of the last scan returns
        // null without scanning again.
        if (elsewhere != null && elsewhere.TryGetValue(name, out string known) && File.Exists(known))
        {
            return known;
        }
        if (elsewhere != null && DateTime.UtcNow - elsewhereAt < TimeSpan.FromMinutes(1))
        {
            return null;
        }
        // The time is set before scanning, so even a scan that finds nothing waits a minute before
        // the next one.
        elsewhereAt = DateTime.UtcNow;
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // gameDir is two levels above the plugins folder.
        string gameDir = Path.GetDirectoryName(Path.GetDirectoryName(PluginsDir) ?? "") ?? "";
        foreach (string dir in new[] { BundlesDir, Path.Combine(gameDir, "Stadiums"), PluginsDir })
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                foreach (string file in Directory.EnumerateFiles(dir, "*.bundle", SearchOption.AllDirectories))
                {
                    // TryAdd keeps the first file seen for each name, so CustomStadium wins over
                    // the Stadiums folder, which wins over the plugins folder.
                    found.TryAdd(Path.GetFileName(file), file);
                }
            }
            catch (Exception e)
            {
                // A folder that cannot be read is logged and skipped; the other folders still
                // count.
                StadiumsPlugin.Logger.LogWarning($"[Stadiums] looking for bundles in {dir}: {e.Message}");
            }
        }
        elsewhere = found;
        if (!found.TryGetValue(name, out string path))
        {
            return null;
        }
        StadiumsPlugin.Logger.LogInfo($"[Stadiums] '{name}' found outside CustomStadium: {path}");
        return path;
    }

    private static bool HubHasStadiums()
    {
        try
        {
            // ModInstalled uses this when no records are loaded yet; any IO error counts as no
            // records.
            return Directory.Exists(KitsHubDir)
                && Directory.GetFiles(KitsHubDir, "*.stadium.json").Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Every FMKitsHub.Stadiums record maps its stadiumId(s) and homeTeam to the bundle it shipped with.</summary>
    private static void RefreshHub()
    {
        try
        {
            if (!Directory.Exists(KitsHubDir))
            {
                // When the folder is gone, the loaded maps are dropped once; the stamp check
                // avoids reallocating them on every call.
                if (hubStamp.Length > 0)
                {
                    hubByStadium = new();
                    hubByClub = new();
                    hubStamp = "";
                }
                return;
            }
            string[] files = Directory.GetFiles(KitsHubDir, "*.stadium.json");
            // Adding, removing or rewriting any record changes this stamp, which triggers a full
            // reload.
            string stamp = string.Join("|", Array.ConvertAll(
                files, f => f + File.GetLastWriteTimeUtc(f).Ticks));
            if (stamp == hubStamp)
            {
                return;
            }
            // The stamp is stored before parsing, so a record that fails to parse is not tried
            // again until some record file changes.
            hubStamp = stamp;
            var byId = new Dictionary<long, string>();
            var byClub = new Dictionary<long, string>();
            foreach (string file in files)
            {
                try
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file));
                    JsonElement root = doc.RootElement;
                    if (!root.TryGetProperty("bundle", out JsonElement bundleEl)
                        || bundleEl.ValueKind != JsonValueKind.String)
                    {
                        continue;
                    }
                    // Record bundle paths are relative to the records folder, are never searched
                    // for elsewhere, and BundleFor uses them only if they exist.
                    string bundle = Path.Combine(KitsHubDir, bundleEl.GetString());
                    if (root.TryGetProperty("stadiumId", out JsonElement id)
                        && id.TryGetInt64(out long stadiumId) && stadiumId > 0)
                    {
                        // Only positive ids count; a later record overwrites an earlier one for
                        // the same id or club, so with duplicates the last file in GetFiles order
                        // wins.
                        byId[stadiumId] = bundle;
                    }
                    if (root.TryGetProperty("stadiumIds", out JsonElement ids)
                        && ids.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement one in ids.EnumerateArray())
                        {
                            if (one.TryGetInt64(out long value) && value > 0)
                            {
                                byId[value] = bundle;
                            }
                        }
                    }
                    if (root.TryGetProperty("homeTeam", out JsonElement home)
                        && home.TryGetInt64(out long club) && club > 0)
                    {
                        byClub[club] = bundle;
                    }
                }
                catch (Exception e)
                {
                    // A malformed record is logged and skipped without stopping the others.
                    StadiumsPlugin.Logger.LogWarning($"[Stadiums] {Path.GetFileName(file)}: {e.Message}");
                }
            }
            // The maps are built in locals and swapped in at the end, so an exception during the
            // loop leaves the previous maps in place.
            hubByStadium = byId;
            hubByClub = byClub;
            StadiumsPlugin.Logger.LogInfo($"[Stadiums] FMKitsHub.Stadiums: {files.Length} stadiums ({byId.Count} stadium ids, {byClub.Count} home clubs)");
        }
        catch (Exception e)
        {
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] FMKitsHub.Stadiums could not be read: {e.Message}");
        }
    }

    /// <summary>
    /// Maps are written as "id: bundle.bundle" for every club of the stadium and as longer lines for odd cases,
    /// "stadium : club : bundle" restricts that bundle to a club alone; any longer line only counts as a fallback
    /// for its stadium. Lines starting with "#" or "//" are skipped.
    /// </summary>
	private static void Refresh()
	{
		try
		{
			if (!File.Exists(MappingsFile))
			{
				// Without the file, all three maps are emptied, so only the records can answer, and
				// the file is read again whenever it comes back, whatever its write time.
				readAt = DateTime.MinValue;
				byStadium = new();
				byStadiumAndClub = new();
				byStadiumAnyLine = new();
				return;
			}
			DateTime writtenAt = File.GetLastWriteTimeUtc(MappingsFile);
			// The file is reparsed only when its write time differs from that of the last read.
			if (writtenAt == readAt)
			{
				return;
			}
			readAt = writtenAt;
			var byStadiumRead = new Dictionary<long, string>();
			var byPairRead = new Dictionary<(long, long), string>();
			var anyLineRead = new Dictionary<long, string>();
			var collisions = new List<string>();
			foreach (string raw in File.ReadAllLines(MappingsFile))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//"))
				{
					continue;
				}
				// "123: a.bundle" splits into 2 parts and "123 : 45 : b.bundle" into 3; the last
				// part is always the bundle and the first must parse as the stadium id.
				string[] parts = line.Split(':');
				string bundle = parts[^1].Trim();
				if (parts.Length < 2 || bundle.Length == 0
				    || !long.TryParse(parts[0].Trim(), out long stadium))
				{
					continue;
				}
				// Every valid line, whatever its length, records the first bundle seen for its
				// stadium as the last fallback.
				anyLineRead.TryAdd(stadium, bundle);
				if (parts.Length == 2)
				{
					// Maps are one line per club and share a stadium, so the first one has to win over the rest.
					if (!byStadiumRead.TryAdd(stadium, bundle)
					    && !byStadiumRead[stadium].Equals(bundle, StringComparison.OrdinalIgnoreCase))
					{
						// A repeat with the same name in different case is not a collision and is
						// ignored silently.
						collisions.Add($"{stadium} keeps '{byStadiumRead[stadium]}', ignores '{bundle}'");
					}
				}
				else if (parts.Length == 3 && long.TryParse(parts[1].Trim(), out long club))
				{
					// The first line wins for each pair; three-part lines with a non-numeric
					// middle, and lines of four or more parts, only feed the fallback map.
					byPairRead.TryAdd((stadium, club), bundle);
				}
			}
			// The three maps are swapped in together, so BundleFor never sees a mix of old and new
			// lines.
			byStadium = byStadiumRead;
			byStadiumAndClub = byPairRead;
			byStadiumAnyLine = anyLineRead;
			StadiumsPlugin.Logger.LogInfo(
				$"[Stadiums] team_mappings.txt: {byStadiumRead.Count} stadiums, {byPairRead.Count} stadium+club/competition lines");
			if (collisions.Count > 0)
			{
				StadiumsPlugin.Logger.LogWarning(
					$"[Stadiums] team_mappings.txt repeats stadiums with different bundles, the first line wins: {string.Join("; ", collisions)}");
			}
		}
		catch (Exception e)
		{
			// On a read error the previous maps stay in use, and readAt already holds the new
			// write time, so the file is read again only after it is written again.
			StadiumsPlugin.Logger.LogWarning($"[Stadiums] team_mappings.txt could not be read: {e.Message}");
		}
	}
}
