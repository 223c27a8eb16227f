/*
 * Parses the settings file into the static Skin and Enabled values that the rest of the add-on
 * reads. Each read starts again from the defaults, so removing a line resets that setting. Refresh
 * returns true only when a value actually differs from the one it replaces, so a caller can
 * rebuild only then. Any input or output error is logged and treated as no change.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;

namespace VelvoNo.Stadiums;

// which skin draws the club screen, read from a small settings file next to the config file.
// skin = ctrl26 draws it into CTRL 26's own card, skin = asf into ASF's own Stadium card, and skin = default
// leaves the game's own screens as they are. stadium_3d = off turns the 3D stadium off completely.
// a settings file under the earlier name is moved to the current one. the file is checked about once a second
// and read again only when it has changed, so a change made while the game is running is picked up.
internal static class StadiumsLook
{
    /// <summary>
    /// Also the name shown in every warning, even when the settings came from the file under the
    /// earlier name.
    /// </summary>
    public const string FileName = "VelvoNo.Stadiums3D.cfg";

    // the settings file's earlier name
    private const string OldFileName = "VelvoNo.Stadiums.cfg";

    public const string SkinDefault = "default";
    public const string SkinCtrl26 = "ctrl26";
    public const string SkinAsf = "asf";
    /// <summary>
    /// Matched against a value that has been lowercased and stripped of spaces, hyphens and
    /// underscores, so every entry here must already be in that form or it can never match.
    /// </summary>
    private static readonly string[] KnownSkins = { SkinDefault, SkinCtrl26, SkinAsf };

    /// <summary>
    /// Written only when neither the current nor the earlier file exists; its values are the same
    /// as the property defaults.
    /// </summary>
    private const string DefaultText =
        "# FM ActionLink - Club Stadiums 3D\n" +
        "# skin: the skin that draws the club screen. default = the game's own screens,\n" +
        "#       ctrl26 = CTRL 26 skin, asf = ASF skin (the stadium goes in the skin's Stadium card)\n" +
        "skin = default\n" +
        "# stadium_3d: on = the club's 3D stadium on the club screen, off = turned off completely\n" +
        "stadium_3d = on\n";

    public static string Skin { get; private set; } = SkinDefault;

    // stadium_3d = off: the whole 3D stadium stays off
    public static bool Enabled { get; private set; } = true;

    public static bool Asf => Skin == SkinAsf;

    private static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

    /// <summary>
    /// Starts at MinValue so that the first check of an existing file differs from it and the file
    /// is parsed.
    /// </summary>
    private static DateTime lastWrite = DateTime.MinValue;

    /// <summary>
    /// Starts at zero, so the first call with a time of zero or more goes through.
    /// </summary>
    private static float nextCheck;

    public static bool Refresh(float now)
    {
        // now is in the caller's seconds: calls at 0.0, 0.5 and 1.0 check the file at 0.0 and 1.0
        // only.
        if (now < nextCheck) return false;
        nextCheck = now + 1f;
        try
        {
            string path = FilePath;
            string oldPath = Path.Combine(Paths.ConfigPath, OldFileName);
            if (!File.Exists(path) && File.Exists(oldPath))
            {
                // Moved only when the current file is missing, so an existing current file wins
                // and the earlier one is left in place.
                File.Move(oldPath, path);
                StadiumsPlugin.Logger.LogInfo($"[Stadiums] settings moved from {OldFileName} to {FileName}");
            }
            if (!File.Exists(path)) File.WriteAllText(path, DefaultText);
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            if (stamp == lastWrite) return false;
            // Stored before parsing, so if reading fails this stamp is not retried until the file
            // is written again.
            lastWrite = stamp;

            string skin = SkinDefault;
            bool enabled = true;
            foreach (string raw in File.ReadAllLines(path))
            {
                // Text after the first '#' is dropped, and Split with a limit of 2 keeps any later
                // '=' in the value: "skin = CTRL-26 # note" gives the key "skin" and the value
                // "ctrl-26".
                string line = raw.Split('#')[0].Trim();
                string[] kv = line.Split('=', 2);
                if (kv.Length != 2) continue;
                string key = kv[0].Trim();
                string value = kv[1].Trim().ToLowerInvariant();
                if (key.Equals("stadium_3d", StringComparison.OrdinalIgnoreCase))
                {
                    // An unknown value leaves enabled as it was; with repeated keys, the last
                    // valid line wins.
                    if (value == "off" || value == "on") enabled = value == "on";
                    else StadiumsPlugin.Logger.LogWarning($"[Stadiums] {FileName}: stadium_3d '{kv[1].Trim()}' unknown, using 'on' (known: on, off)");
                }
                else if (key.Equals("skin", StringComparison.OrdinalIgnoreCase))
                {
                    // "CTRL 26" becomes "ctrl26", and "A-S-F" becomes "asf".
                    string normal = value.Replace(" ", "").Replace("-", "").Replace("_", "");
                    if (Array.IndexOf(KnownSkins, normal) >= 0) skin = normal;
                    else StadiumsPlugin.Logger.LogWarning($"[Stadiums] {FileName}: skin '{kv[1].Trim()}' unknown, using '{SkinDefault}' (known: {string.Join(", ", KnownSkins)})");
                }
            }
            // Compared before the properties are overwritten, so this reports a real change and
            // not just a new stamp.
            bool changed = skin != Skin || enabled != Enabled;
            Skin = skin;
            Enabled = enabled;
            StadiumsPlugin.Logger.LogInfo($"[Stadiums] look: skin {Skin}, stadium_3d {(Enabled ? "on" : "off")}");
            return changed;
        }
        catch (Exception error)
        {
            // Skin and Enabled keep their previous values.
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] {FileName}: {error.Message}");
            return false;
        }
    }
}
