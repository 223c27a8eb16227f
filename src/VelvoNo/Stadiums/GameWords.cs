/*
 * Keeps three word sets, for the actions control, the league and the stadium. Each set is filled
 * from the game's translation lookup plus fixed fallbacks. Tick compares the current language with
 * the last one seen and refills all three only when it has changed.
 */
using System.Collections.Generic;
using SI.Translation;

namespace VelvoNo.Stadiums;

// The words the game shows, found in the game's OWN dictionary rather than
// written here: 'Ações' only calls itself that in Portuguese, and the same
// control has another name in another language.
internal static class GameWords
{
    // The ids of each word in the game's dictionary.
    private static readonly int[] ActionsIds = { 15530, 15532, 15539, 20166, 21119, 23223, 23702,
        23705, 27064, 30196, 30534, 30535, 31016, 31032, 31155, 32190, 36896, 38682, 38839, 39143 };
    private static readonly int[] LeagueIds = { 20659, 38456 };
    private static readonly int[] StadiumIds = { 154, 769, 6619, 10315, 11975, 16390, 17307, 18171,
        18770, 19252, 19984, 20393, 20669, 21526, 25007, 26152, 26542, 27462, 36131, 36786, 38373, 38398 };

    // Fallbacks, for when the dictionary gives nothing usable.
    private static readonly string[] ActionsFallback = { "Acções", "Ações", "Actions" };
    private static readonly string[] LeagueFallback = { "Liga Actual", "Liga Atual", "Current League", "Current Division", "Divisão Actual", "Divisão Atual" };
    private static readonly string[] StadiumFallback = { "Estádio", "Estadio", "Stadium" };

    /// <summary>
    /// Fill refills these sets in place rather than replacing them, so a reference held elsewhere
    /// sees the new words.
    /// </summary>
    public static readonly HashSet<string> Actions = new(System.StringComparer.OrdinalIgnoreCase);
    public static readonly HashSet<string> League = new(System.StringComparer.OrdinalIgnoreCase);
    public static readonly HashSet<string> Stadium = new(System.StringComparer.OrdinalIgnoreCase);

    // Filled again whenever the game's language changes, rather than found once.
    private static string? language = "\0";

    public static void Tick()
    {
        string? now;
        // If the language can't be read it counts as null. That differs from the starting value,
        // so the sets are always filled at least once.
        try { now = TranslationManager.CurrentLanguage; } catch { now = null; }
        if (now == language) return;

        language = now;
        Fill(Actions, ActionsIds, ActionsFallback);
        Fill(League, LeagueIds, LeagueFallback);
        Fill(Stadium, StadiumIds, StadiumFallback);
        StadiumsPlugin.Logger.LogInfo(
            $"[Stadiums] game language '{now}': looking for {Show(Actions)} / {Show(League)} / {Show(Stadium)}");
    }

    private static string Show(HashSet<string> words) => "'" + string.Join("', '", words) + "'";

    private static void Fill(HashSet<string> words, int[] ids, string[] fallback)
    {
        words.Clear();
        // Fallbacks go in first and stay even when the dictionary has words, so each set is the
        // fallbacks plus whatever translations were found.
        foreach (var word in fallback) words.Add(word);
        foreach (var id in ids)
        {
            var word = Translate(id);
            // Blank results are skipped and the rest are trimmed. Duplicates, including one that
            // matches a fallback, collapse because the set ignores case.
            if (!string.IsNullOrWhiteSpace(word)) words.Add(word.Trim());
        }
    }

    // The game's text for an id, or null.
    private static string? Translate(int id)
    {
        // Any failure in the lookup gives null, which Fill skips.
        try { return new TranslationID(id, "").TranslatedString; }
        catch { return null; }
    }
}
