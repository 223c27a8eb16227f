/*
 * Chooses one of nineteen fixed bundles of panel strings by matching the language name the game
 * reports against a table of name fragments, and hands that bundle out through the Current
 * property. Current reads the language and compares it with the name seen on the previous access.
 * Only when the name has changed does it run Pick, look up the chosen key in Sets, cache the
 * bundle and log the decision. The static fields lastLanguage and current carry that cache between
 * calls, so every caller shares one cached Set. Every key Pick can return must exist in Sets,
 * because the lookup uses the indexer and would throw otherwise.
 */
using System.Collections.Generic;
using SI.Translation;

namespace VelvoNo.Stadiums;

/// <summary>
/// Texts of the stadium panel in the game's current language
/// (SI.Translation.TranslationManager.CurrentLanguage). The language is checked on every
/// access, so a change in the game's settings is picked up without a restart.
/// Unknown languages fall back to English.
/// </summary>
internal static class Texts
{
    /// <summary>
    /// Keyed by the short names that Pick returns. The English entry is required both as the
    /// starting value of current and as the result whenever nothing matches. Adding a language
    /// means adding an entry here and a row with the same key in Matches. Sets must stay declared
    /// above current, because static field initializers run in textual order and current reads
    /// Sets["en"] while it is being initialized.
    /// </summary>
    private static readonly Dictionary<string, Set> Sets = new()
    {
        ["en"] = new(
            searching:     "Looking for the stadium",
            loading:       "Loading stadium",
            noStadium:     "No 3D stadium for this club",
            afterHomeMatch:"The stadium shows up after one of this club's home matches",
            modMissing:    "Stadium mod not found",
            modMissingHint:"Install pitchsmith's CustomStadium",
            modMissingShort:"No 3D stadium: install pitchsmith's CustomStadium",
            openFailed:    "Could not open the stadium",
            openFailedShort:"3D stadium did not open",
            viewerHint:    "Drag to turn and tilt · mouse wheel to zoom · double click to reset"),
        ["pt"] = new(
            searching:     "Procurando estádio",
            loading:       "Carregando estádio",
            noStadium:     "Sem estádio 3D para este clube",
            afterHomeMatch:"Estádio aparece depois de um jogo em casa deste clube",
            modMissing:    "Mod de estádios não encontrado",
            modMissingHint:"Instale o CustomStadium do pitchsmith",
            modMissingShort:"Sem estádio 3D: instale o CustomStadium do pitchsmith",
            openFailed:    "Não consegui abrir o estádio",
            openFailedShort:"Estádio 3D não abriu",
            viewerHint:    "Arraste para girar e inclinar · roda do mouse para zoom · duplo clique volta ao início"),
        ["es"] = new(
            searching:     "Buscando el estadio",
            loading:       "Cargando el estadio",
            noStadium:     "Sin estadio 3D para este club",
            afterHomeMatch:"El estadio aparece tras un partido en casa de este club",
            modMissing:    "Mod de estadios no encontrado",
            modMissingHint:"Instala CustomStadium de pitchsmith",
            modMissingShort:"Sin estadio 3D: instala CustomStadium de pitchsmith",
            openFailed:    "No se pudo abrir el estadio",
            openFailedShort:"El estadio 3D no se abrió",
            viewerHint:    "Arrastra para girar e inclinar · rueda del ratón para zoom · doble clic para volver"),
        ["es419"] = new(
            searching:     "Buscando el estadio",
            loading:       "Cargando el estadio",
            noStadium:     "Sin estadio 3D para este club",
            afterHomeMatch:"El estadio aparece después de un partido de local de este club",
            modMissing:    "Mod de estadios no encontrado",
            modMissingHint:"Instala CustomStadium de pitchsmith",
            modMissingShort:"Sin estadio 3D: instala CustomStadium de pitchsmith",
            openFailed:    "No se pudo abrir el estadio",
            openFailedShort:"El estadio 3D no se abrió",
            viewerHint:    "Arrastra para girar e inclinar · rueda del mouse para zoom · doble clic para volver"),
        ["fr"] = new(
            searching:     "Recherche du stade",
            loading:       "Chargement du stade",
            noStadium:     "Pas de stade 3D pour ce club",
            afterHomeMatch:"Le stade apparaît après un match à domicile de ce club",
            modMissing:    "Mod de stades introuvable",
            modMissingHint:"Installez CustomStadium de pitchsmith",
            modMissingShort:"Pas de stade 3D : installez CustomStadium de pitchsmith",
            openFailed:    "Impossible d'ouvrir le stade",
            openFailedShort:"Le stade 3D ne s'est pas ouvert",
            viewerHint:    "Faites glisser pour pivoter et incliner · molette pour zoomer · double-clic pour revenir"),
        ["de"] = new(
            searching:     "Stadion wird gesucht",
            loading:       "Stadion wird geladen",
            noStadium:     "Kein 3D-Stadion für diesen Verein",
            afterHomeMatch:"Das Stadion erscheint nach einem Heimspiel dieses Vereins",
            modMissing:    "Stadion-Mod nicht gefunden",
            modMissingHint:"Installiere CustomStadium von pitchsmith",
            modMissingShort:"Kein 3D-Stadion: installiere CustomStadium von pitchsmith",
            openFailed:    "Stadion konnte nicht geöffnet werden",
            openFailedShort:"3D-Stadion nicht geöffnet",
            viewerHint:    "Ziehen zum Drehen und Neigen · Mausrad zum Zoomen · Doppelklick zum Zurücksetzen"),
        ["it"] = new(
            searching:     "Ricerca dello stadio",
            loading:       "Caricamento dello stadio",
            noStadium:     "Nessuno stadio 3D per questo club",
            afterHomeMatch:"Lo stadio compare dopo una partita in casa di questo club",
            modMissing:    "Mod degli stadi non trovata",
            modMissingHint:"Installa CustomStadium di pitchsmith",
            modMissingShort:"Nessuno stadio 3D: installa CustomStadium di pitchsmith",
            openFailed:    "Impossibile aprire lo stadio",
            openFailedShort:"Lo stadio 3D non si è aperto",
            viewerHint:    "Trascina per ruotare e inclinare · rotellina per lo zoom · doppio clic per tornare"),
        ["nl"] = new(
            searching:     "Stadion zoeken",
            loading:       "Stadion laden",
            noStadium:     "Geen 3D-stadion voor deze club",
            afterHomeMatch:"Het stadion verschijnt na een thuiswedstrijd van deze club",
            modMissing:    "Stadionmod niet gevonden",
            modMissingHint:"Installeer CustomStadium van pitchsmith",
            modMissingShort:"Geen 3D-stadion: installeer CustomStadium van pitchsmith",
            openFailed:    "Kon het stadion niet openen",
            openFailedShort:"3D-stadion niet geopend",
            viewerHint:    "Sleep om te draaien en te kantelen · scrollwiel om te zoomen · dubbelklik om terug te gaan"),
        ["da"] = new(
            searching:     "Søger efter stadion",
            loading:       "Indlæser stadion",
            noStadium:     "Intet 3D-stadion for denne klub",
            afterHomeMatch:"Stadionet vises efter en af klubbens hjemmekampe",
            modMissing:    "Stadion-mod ikke fundet",
            modMissingHint:"Installer pitchsmiths CustomStadium",
            modMissingShort:"Intet 3D-stadion: installer pitchsmiths CustomStadium",
            openFailed:    "Kunne ikke åbne stadionet",
            openFailedShort:"3D-stadion åbnede ikke",
            viewerHint:    "Træk for at dreje og vippe · musehjul for at zoome · dobbeltklik for at nulstille"),
        ["no"] = new(
            searching:     "Leter etter stadion",
            loading:       "Laster stadion",
            noStadium:     "Ingen 3D-stadion for denne klubben",
            afterHomeMatch:"Stadionet vises etter en av klubbens hjemmekamper",
            modMissing:    "Stadion-mod ikke funnet",
            modMissingHint:"Installer pitchsmiths CustomStadium",
            modMissingShort:"Ingen 3D-stadion: installer pitchsmiths CustomStadium",
            openFailed:    "Kunne ikke åpne stadionet",
            openFailedShort:"3D-stadion åpnet ikke",
            viewerHint:    "Dra for å rotere og vippe · musehjul for å zoome · dobbeltklikk for å tilbakestille"),
        ["sv"] = new(
            searching:     "Letar efter arenan",
            loading:       "Laddar arenan",
            noStadium:     "Ingen 3D-arena för den här klubben",
            afterHomeMatch:"Arenan visas efter en av klubbens hemmamatcher",
            modMissing:    "Arena-mod hittades inte",
            modMissingHint:"Installera pitchsmiths CustomStadium",
            modMissingShort:"Ingen 3D-arena: installera pitchsmiths CustomStadium",
            openFailed:    "Kunde inte öppna arenan",
            openFailedShort:"3D-arenan öppnades inte",
            viewerHint:    "Dra för att rotera och luta · mushjulet för att zooma · dubbelklicka för att återställa"),
        ["pl"] = new(
            searching:     "Szukanie stadionu",
            loading:       "Wczytywanie stadionu",
            noStadium:     "Brak stadionu 3D dla tego klubu",
            afterHomeMatch:"Stadion pojawi się po meczu domowym tego klubu",
            modMissing:    "Nie znaleziono moda stadionów",
            modMissingHint:"Zainstaluj CustomStadium od pitchsmith",
            modMissingShort:"Brak stadionu 3D: zainstaluj CustomStadium od pitchsmith",
            openFailed:    "Nie udało się otworzyć stadionu",
            openFailedShort:"Stadion 3D się nie otworzył",
            viewerHint:    "Przeciągnij, aby obrócić i pochylić · kółko myszy, aby przybliżyć · dwuklik, aby wrócić"),
        ["tr"] = new(
            searching:     "Stadyum aranıyor",
            loading:       "Stadyum yükleniyor",
            noStadium:     "Bu kulüp için 3D stadyum yok",
            afterHomeMatch:"Stadyum bu kulübün bir iç saha maçından sonra görünür",
            modMissing:    "Stadyum modu bulunamadı",
            modMissingHint:"pitchsmith'in CustomStadium modunu kurun",
            modMissingShort:"3D stadyum yok: pitchsmith'in CustomStadium modunu kurun",
            openFailed:    "Stadyum açılamadı",
            openFailedShort:"3D stadyum açılmadı",
            viewerHint:    "Döndürmek ve eğmek için sürükleyin · yakınlaştırmak için fare tekerleği · sıfırlamak için çift tıklayın"),
        ["el"] = new(
            searching:     "Αναζήτηση γηπέδου",
            loading:       "Φόρτωση γηπέδου",
            noStadium:     "Δεν υπάρχει γήπεδο 3D για αυτόν τον σύλλογο",
            afterHomeMatch:"Το γήπεδο εμφανίζεται μετά από εντός έδρας αγώνα του συλλόγου",
            modMissing:    "Δεν βρέθηκε το mod γηπέδων",
            modMissingHint:"Εγκαταστήστε το CustomStadium του pitchsmith",
            modMissingShort:"Χωρίς γήπεδο 3D: εγκαταστήστε το CustomStadium του pitchsmith",
            openFailed:    "Δεν ήταν δυνατό να ανοίξει το γήπεδο",
            openFailedShort:"Το γήπεδο 3D δεν άνοιξε",
            viewerHint:    "Σύρετε για περιστροφή και κλίση · ροδέλα για ζουμ · διπλό κλικ για επαναφορά"),
        ["ru"] = new(
            searching:     "Поиск стадиона",
            loading:       "Загрузка стадиона",
            noStadium:     "Нет 3D-стадиона для этого клуба",
            afterHomeMatch:"Стадион появится после домашнего матча этого клуба",
            modMissing:    "Мод стадионов не найден",
            modMissingHint:"Установите CustomStadium от pitchsmith",
            modMissingShort:"Нет 3D-стадиона: установите CustomStadium от pitchsmith",
            openFailed:    "Не удалось открыть стадион",
            openFailedShort:"3D-стадион не открылся",
            viewerHint:    "Перетащите, чтобы повернуть и наклонить · колесо мыши для масштаба · двойной щелчок для сброса"),
        ["ja"] = new(
            searching:     "スタジアムを検索中",
            loading:       "スタジアムを読み込み中",
            noStadium:     "このクラブの3Dスタジアムはありません",
            afterHomeMatch:"このクラブのホーム試合の後にスタジアムが表示されます",
            modMissing:    "スタジアムMODが見つかりません",
            modMissingHint:"pitchsmithのCustomStadiumをインストールしてください",
            modMissingShort:"3Dスタジアムなし：pitchsmithのCustomStadiumをインストールしてください",
            openFailed:    "スタジアムを開けませんでした",
            openFailedShort:"3Dスタジアムが開きませんでした",
            viewerHint:    "ドラッグで回転・傾き · ホイールでズーム · ダブルクリックでリセット"),
        ["ko"] = new(
            searching:     "경기장 찾는 중",
            loading:       "경기장 불러오는 중",
            noStadium:     "이 클럽의 3D 경기장이 없습니다",
            afterHomeMatch:"이 클럽의 홈 경기 후에 경기장이 표시됩니다",
            modMissing:    "경기장 모드를 찾을 수 없습니다",
            modMissingHint:"pitchsmith의 CustomStadium을 설치하세요",
            modMissingShort:"3D 경기장 없음: pitchsmith의 CustomStadium을 설치하세요",
            openFailed:    "경기장을 열 수 없습니다",
            openFailedShort:"3D 경기장이 열리지 않았습니다",
            viewerHint:    "드래그하여 회전 및 기울이기 · 휠로 확대 · 더블 클릭으로 초기화"),
        ["zh"] = new(
            searching:     "正在查找球场",
            loading:       "正在加载球场",
            noStadium:     "该俱乐部没有 3D 球场",
            afterHomeMatch:"该俱乐部进行一场主场比赛后将显示球场",
            modMissing:    "未找到球场模组",
            modMissingHint:"请安装 pitchsmith 的 CustomStadium",
            modMissingShort:"没有 3D 球场：请安装 pitchsmith 的 CustomStadium",
            openFailed:    "无法打开球场",
            openFailedShort:"3D 球场未能打开",
            viewerHint:    "拖动以旋转和倾斜 · 滚轮缩放 · 双击复位"),
        ["ar"] = new(
            searching:     "جارٍ البحث عن الملعب",
            loading:       "جارٍ تحميل الملعب",
            noStadium:     "لا يوجد ملعب ثلاثي الأبعاد لهذا النادي",
            afterHomeMatch:"يظهر الملعب بعد إحدى مباريات النادي على أرضه",
            modMissing:    "لم يتم العثور على تعديل الملاعب",
            modMissingHint:"ثبّت CustomStadium من pitchsmith",
            modMissingShort:"لا يوجد ملعب ثلاثي الأبعاد: ثبّت CustomStadium من pitchsmith",
            openFailed:    "تعذر فتح الملعب",
            openFailedShort:"لم يُفتح الملعب ثلاثي الأبعاد",
            viewerHint:    "اسحب للتدوير والإمالة · عجلة الفأرة للتكبير · نقرتان لإعادة الضبط"),
    };

    /// <summary>
    /// Rows are scanned in array order and the first hit wins, so more specific rows must come
    /// before broader ones: es419 sits above es, so "Español (Latinoamérica)", lowercased to
    /// "español (latinoamérica)", matches "latin" and never reaches the "españ" needle of es.
    /// Latin needles of three characters or fewer are compared with the first word of the name
    /// only, while longer ones and those in another script ("日本", "عرب") are searched anywhere in
    /// the whole lowercased name. This keeps "de" from matching inside "Nederlands", which instead
    /// reaches nl through "neder". The en row gives the same result as the fallback in Pick.
    /// </summary>
    private static readonly (string Key, string[] Needles)[] Matches =
    {
        ("es419", new[] { "latin", "latino", "es-419", "es_419", "es-mx", "americ" }),
        ("pt",    new[] { "portug", "pt" }),
        ("es",    new[] { "españ", "espan", "spanish", "es" }),
        ("fr",    new[] { "fran", "french", "fr" }),
        ("de",    new[] { "deutsch", "german", "de" }),
        ("it",    new[] { "ital", "it" }),
        ("nl",    new[] { "neder", "dutch", "nl" }),
        ("da",    new[] { "dansk", "danish", "da" }),
        ("no",    new[] { "norsk", "norw", "no", "nb" }),
        ("sv",    new[] { "svensk", "swed", "sv" }),
        ("pl",    new[] { "polsk", "polish", "pl" }),
        ("tr",    new[] { "türk", "turk", "tr" }),
        ("el",    new[] { "ελλην", "greek", "el" }),
        ("ru",    new[] { "русск", "russ", "ru" }),
        ("ja",    new[] { "日本", "japan", "ja" }),
        ("ko",    new[] { "한국", "korea", "ko" }),
        ("zh",    new[] { "中文", "简体", "chinese", "zh" }),
        ("ar",    new[] { "عرب", "arab", "ar" }),
        ("en",    new[] { "english", "en" }),
    };

    /// <summary>
    /// Starts as a string holding only the NUL character, so the first access differs from it and
    /// runs Pick and logs, even when the game reports null.
    /// </summary>
    private static string? lastLanguage = "\0";
    /// <summary>
    /// Holds the bundle chosen for lastLanguage; its English starting value is replaced on the
    /// first access that sees a different language name.
    /// </summary>
    private static Set current = Sets["en"];

    /// <summary>
    /// Cheap on repeated access: when the name is unchanged, a call costs one property read and one
    /// string comparison and returns the same shared instance.
    /// </summary>
    public static Set Current
    {
        get
        {
            string? language;
            // Any exception from the game's translation system is swallowed and treated as no
            // language, which Pick maps to English. While the failure repeats, null equals the
            // stored null, so the cached English set is returned without further logging.
            try { language = TranslationManager.CurrentLanguage; }
            catch { language = null; }
            // The == operator on strings compares contents ordinally and treats two nulls as
            // equal, so "pt-BR" followed by "pt-br" counts as a change even though both pick pt.
            if (language == lastLanguage)
                return current;

            // Stored before picking, so the next access with the same name hits the cache; the raw
            // name is kept, not its trimmed or lowercased form.
            lastLanguage = language;
            string key = Pick(language);
            // Cannot miss as long as every key in Matches and the literal "en" have entries in
            // Sets.
            current = Sets[key];
            // Runs only when the name changes, so the log gets one line per switch, for example
            // game language 'Deutsch' -> texts 'de'.
            StadiumsPlugin.Logger.LogInfo($"[Stadiums] game language '{language}' -> texts '{key}'");
            return current;
        }
    }

    /// <summary>
    /// Maps a raw language name to a key of Sets without throwing on null or blank input, returning
    /// "en" when no needle matches.
    /// </summary>
    internal static string Pick(string? language)
    {
        // Null, empty and whitespace-only names go straight to English without touching the table.
        if (string.IsNullOrWhiteSpace(language))
            return "en";
        // The check above has already returned for null, so the ! only silences the nullable
        // warning. Lowercasing with the invariant culture keeps the result the same whatever
        // culture the machine uses.
        string lowered = language!.Trim().ToLowerInvariant();
        // Takes the part before the first hyphen, underscore or space, for example "pt-BR" ->
        // "pt", "zh_CN" -> "zh" and "norsk bokmål" -> "norsk". Split on a string with no separator
        // returns the whole string, so element 0 always exists.
        string primary = lowered.Split(new[] { '-', '_', ' ' })[0];
        // Each row is tried in full before the next, so a row's long needle beats a later row's
        // short one. For a trace of "Suomi": the first word is "suomi", no short needle equals it
        // and no long needle occurs in it, so both loops finish and the method falls through
        // below.
        foreach (var (key, needles) in Matches)
            foreach (string needle in needles)
                if (needle.Length <= 3 && char.IsAscii(needle[0]) ? primary == needle : lowered.Contains(needle))
                    return key;
        // Reached for any name that no row recognises; unlike the blank case above, the caller
        // still logs the raw name next to the "en" result.
        return "en";
    }

    /// <summary>
    /// Immutable bundle of the ten panel texts for one language: the class is sealed and every
    /// field is readonly, so the instance Current hands out can be shared by all callers without
    /// copying.
    /// </summary>
    public sealed class Set
    {
        public readonly string Searching;
        public readonly string Loading;
        public readonly string NoStadium;
        public readonly string AfterHomeMatch;
        public readonly string ModMissing;
        public readonly string ModMissingHint;
        /// <summary>
        /// A one-line form that puts the missing-mod message and the install hint together, as the
        /// English entry shows.
        /// </summary>
        public readonly string ModMissingShort;
        public readonly string OpenFailed;
        /// <summary>
        /// A shorter form of OpenFailed.
        /// </summary>
        public readonly string OpenFailedShort;
        public readonly string ViewerHint;

        /// <summary>
        /// Every entry in Sets passes its arguments by name, so the parameter order can change
        /// without swapping texts, but a renamed parameter has to be renamed in all nineteen
        /// entries.
        /// </summary>
        public Set(string searching, string loading, string noStadium,
            string afterHomeMatch, string modMissing, string modMissingHint,
            string modMissingShort, string openFailed, string openFailedShort,
            string viewerHint)
        {
            // No argument is checked for null; each field takes its value unchanged from the
            // matching parameter.
            Searching = searching;
            Loading = loading;
            NoStadium = noStadium;
            AfterHomeMatch = afterHomeMatch;
            ModMissing = modMissing;
            ModMissingHint = modMissingHint;
            ModMissingShort = modMissingShort;
            OpenFailed = openFailed;
            OpenFailedShort = openFailedShort;
            ViewerHint = viewerHint;
        }
    }
}
