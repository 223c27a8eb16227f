/*
 * Stand-in for the game's own types (FM.UI, SI.Core, SI.Translation, SI.UI): references to clubs
 * and stadiums, the panel history with each panel's arguments, singletons and subsystems, the
 * dictionary in the current language, and the image element.
 */
using Il2CppSystem.Collections.Generic;
using SI.Bindable;

namespace FM.UI
{
    public sealed class ClubReference : Il2CppSystem.Object
    {
        /// <summary>The low 23 bits are the club's index in the club table.</summary>
        public int CombinedIndexAndType { get; set; }
    }

    public sealed class StadiumReference : Il2CppSystem.Object
    {
        /// <summary>The low 23 bits are the stadium's record number.</summary>
        public int CombinedIndexAndType { get; set; }
    }

    public sealed class PanelArgument : Il2CppSystem.Object
    {
        public TypedValue? Value { get; set; }
    }

    public sealed class Panel : Il2CppSystem.Object
    {
        public List<PanelArgument> Arguments { get; } = new();
    }

    public sealed class PanelHistoryManager : Il2CppSystem.Object
    {
        public List<Panel> m_history { get; } = new();
        public int m_current { get; set; } = -1;
    }

    public sealed class PanelHistoryManagerModule : Il2CppSystem.Object
    {
        public PanelHistoryManager PanelHistoryManager { get; } = new();
    }
}

namespace SI.Core
{
    public static class ManualSingleton<T> where T : class
    {
        public static T? Instance { get; set; }
    }

    public static class GameSubsystems
    {
        private static readonly System.Collections.Generic.List<object> subsystems = new();

        public static T? Get<T>() where T : class
        {
            foreach (var s in subsystems)
                if (s is T found) return found;
            return null;
        }

        public static void Add(object subsystem) => subsystems.Add(subsystem);
    }
}

namespace SI.Translation
{
    public static class TranslationManager
    {
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, string>> words = new();

        public static string? CurrentLanguage { get; set; } = "English";

        /// <summary>The game's dictionary: a word by its id, in one language.</summary>
        public static void AddWord(string language, int id, string word)
        {
            if (!words.TryGetValue(language, out var set)) words[language] = set = new();
            set[id] = word;
        }

        internal static string Word(int id) =>
            CurrentLanguage != null && words.TryGetValue(CurrentLanguage, out var set) && set.TryGetValue(id, out var word) ? word : "";
    }

    public sealed class TranslationID : Il2CppSystem.Object
    {
        private readonly int id;

        public TranslationID(int id, string context) => this.id = id;

        /// <summary>In the current language; empty when the dictionary lacks it.</summary>
        public string TranslatedString => TranslationManager.Word(id);
    }
}

namespace SI.UI
{
    public sealed class Image : UnityEngine.UIElements.VisualElement
    {
        public string m_imageAddressableID { get; set; } = "";
    }
}
