/*
 * Keeps the add-on's DLL up to date from a feed. Start reads the feed's address from
 * VelvoNo.Updater.cfg in the loader's config folder (a line "feed = http://..."; lines starting
 * with # are comments) and, in the background, fetches <feed>/<name>.json, which holds
 * {"version": "x.y.z", "url": "..."}. When that version is newer than the running one, the new
 * DLL is downloaded beside the old one and swapped in; the game uses it from the next start, and
 * until then InstalledPendingRestart and RestartNotice tell the card so. Without a feed nothing is
 * fetched, and any failure is logged as a warning and leaves the installed files as they were.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using VelvoNo.Stadiums;

namespace VelvoNo.Updater;

public static class PluginAutoUpdater
{
    // Keyed like Texts' sets, so Texts' own language matching picks the entry.
    private static readonly Dictionary<string, string> Notices = new()
    {
        ["en"] = "Update {0} installed: restart the game to use it",
        ["pt"] = "Atualização {0} instalada: reinicie o jogo para usá-la",
        ["es"] = "Actualización {0} instalada: reinicia el juego para usarla",
        ["es419"] = "Actualización {0} instalada: reinicia el juego para usarla",
        ["fr"] = "Mise à jour {0} installée : redémarrez le jeu pour l'utiliser",
        ["de"] = "Update {0} installiert: Starte das Spiel neu, um es zu nutzen",
        ["it"] = "Aggiornamento {0} installato: riavvia il gioco per usarlo",
        ["nl"] = "Update {0} geïnstalleerd: start het spel opnieuw om deze te gebruiken",
        ["da"] = "Opdatering {0} installeret: genstart spillet for at bruge den",
        ["no"] = "Oppdatering {0} installert: start spillet på nytt for å bruke den",
        ["sv"] = "Uppdatering {0} installerad: starta om spelet för att använda den",
        ["pl"] = "Aktualizacja {0} zainstalowana: uruchom grę ponownie, aby z niej korzystać",
        ["tr"] = "{0} güncellemesi yüklendi: kullanmak için oyunu yeniden başlatın",
        ["el"] = "Η ενημέρωση {0} εγκαταστάθηκε: επανεκκινήστε το παιχνίδι για να τη χρησιμοποιήσετε",
        ["ru"] = "Обновление {0} установлено: перезапустите игру, чтобы его использовать",
        ["ja"] = "アップデート {0} をインストールしました：使うにはゲームを再起動してください",
        ["ko"] = "업데이트 {0} 설치 완료: 사용하려면 게임을 다시 시작하세요",
        ["zh"] = "更新 {0} 已安装：请重启游戏以使用",
        ["ar"] = "تم تثبيت التحديث {0}: أعد تشغيل اللعبة لاستخدامه",
    };

    private static string? addOnName;
    // Written by the background check, read by the card on the main thread.
    private static volatile string? installed;

    /// <summary>The version installed and waiting for a restart, else null.</summary>
    public static string? InstalledPendingRestart => installed;

    /// <summary>
    /// The card's line for the pending update in the game's language (English when unknown or
    /// null), with the add-on's name in front when withName; null while no update is pending.
    /// </summary>
    public static string? RestartNotice(string? language, bool withName)
    {
        string? version = installed;
        if (version == null)
            return null;
        string line = string.Format(CultureInfo.InvariantCulture, Notices[Texts.Pick(language)], version);
        return withName && addOnName != null ? $"{addOnName}: {line}" : line;
    }

    /// <summary>
    /// Checks the feed in the background; returns at once and never throws, so a broken updater
    /// cannot stop the add-on from loading.
    /// </summary>
    public static void Start(string name, string version, ManualLogSource log)
    {
        addOnName = name;
        try
        {
            string dll = typeof(PluginAutoUpdater).Assembly.Location;
            // The file replaced by an earlier update was in use until the game restarted; now it can go.
            if (File.Exists(dll + ".old"))
                File.Delete(dll + ".old");

            string path = Path.Combine(Paths.ConfigPath, "VelvoNo.Updater.cfg");
            string? feed = File.Exists(path) ? ReadFeed(path) : null;
            if (feed == null)
            {
                log.LogInfo($"[Updater] no feed set in {path}: updates off");
                return;
            }
            var entry = new Uri(feed.TrimEnd('/') + "/" + Uri.EscapeDataString(name) + ".json");
            Task.Run(() => Check(entry, name, version, dll, log));
        }
        catch (Exception e)
        {
            log.LogWarning($"[Updater] could not start: {e.Message}");
        }
    }

    // The first "feed = ..." line with a value; lines starting with # are comments.
    private static string? ReadFeed(string path) => File.ReadLines(path)
        .Select(line => line.Trim())
        .Where(line => !line.StartsWith('#'))
        .Select(line => line.Split('=', 2))
        .Where(pair => pair.Length == 2 && pair[0].Trim().Equals("feed", StringComparison.OrdinalIgnoreCase))
        .Select(pair => pair[1].Trim())
        .FirstOrDefault(value => value.Length > 0);

    private static async Task Check(Uri entry, string name, string version, string dll, ManualLogSource log)
    {
        string temp = dll + ".new";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            using JsonDocument doc = JsonDocument.Parse(await http.GetStringAsync(entry));
            string offered = Text(doc.RootElement, "version");
            string url = Text(doc.RootElement, "url");
            if (Full(Version.Parse(offered)) <= Full(Version.Parse(version)))
            {
                log.LogInfo($"[Updater] {name} {version} is up to date (feed offers {offered})");
                return;
            }

            // A relative url is taken relative to the feed entry.
            byte[] bytes = await http.GetByteArrayAsync(new Uri(entry, url));
            // Written beside the DLL first, so a failed write leaves the DLL alone.
            await File.WriteAllBytesAsync(temp, bytes);

            // A loaded DLL can be renamed but not overwritten, so the running one moves aside.
            File.Move(dll, dll + ".old", overwrite: true);
            try
            {
                File.Move(temp, dll);
            }
            catch
            {
                // Put back, so the next start still finds the add-on.
                File.Move(dll + ".old", dll);
                throw;
            }
            installed = offered;
            log.LogInfo($"[Updater] {name} {offered} installed: restart the game to use it");
        }
        catch (Exception e)
        {
            log.LogWarning($"[Updater] update from {entry} failed: {e.Message}");
        }
        finally
        {
            try { File.Delete(temp); } catch { /* a leftover is overwritten by the next download */ }
        }
    }

    private static string Text(JsonElement entry, string key) =>
        entry.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : throw new InvalidDataException($"the feed entry has no \"{key}\" text");

    // "1.2" and "1.2.0.0" are the same version, but System.Version orders missing parts first.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
