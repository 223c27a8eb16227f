/*
 * Finds the record number and name of the stadium of the club on screen, caching answers per club.
 * Get returns a cached Result or starts one Request. Start takes the club value from recent panel
 * arguments, walks the binding tree for nodes holding it, and subscribes to the stadium and its
 * name under up to four of them. The callbacks fill the request, and Tick, called every frame,
 * finishes it once values arrive or time runs out. Finish caches a success or records the failure,
 * then removes every subscription the request kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using FM.UI;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;

namespace VelvoNo.Stadiums;

/// <summary>
/// Номер и название стадиона клуба, показанного на экране.
///
/// Клуб берётся из аргументов недавних панелей. Узлы данных с этим клубом ищутся обходом дерева
/// привязок. Номер стадиона и его имя читаются подписками на эти узлы, поэтому ответ приходит
/// через несколько кадров.
/// </summary>
internal static class ClubStadiumId
{
    /// <summary>Путь к стадиону от узла клуба.</summary>
    private const string StadiumPath = "MainTeam.Stadium";

    private const string StadiumNamePath = "MainTeam.Stadium.Name";

    /// <summary>The low 23 bits of CombinedIndexAndType: the record number of a stadium or a club.</summary>
    internal const int IndexMask = 0x7FFFFF;

    /// <summary>
    /// Answers by club id; entries are never removed, so each club is resolved at most once per
    /// session.
    /// </summary>
    private static readonly Dictionary<long, Result> known = [];

    /// <summary>
    /// The single request in flight; asking about another club abandons it.
    /// </summary>
    private static Request? pending;
    /// <summary>
    /// Only the latest failed club is remembered, -1 when none, so a new failure clears the mark
    /// for the previous club.
    /// </summary>
    private static long lastFailed = -1;

    /// <summary>Сколько секунд ждать ответа, прежде чем сдаться.</summary>
    private const float GiveUpAfterSeconds = 10;

    /// <summary>Сколько узлов с клубом подписывается, не больше.</summary>
    private const int MaxAnchors = 4;

    public readonly struct Result
    {
        /// <summary>
        /// Record number taken from the low 23 bits; Name may be null when only the number arrived.
        /// </summary>
        public readonly int Stadium;
        public readonly string? Name;

        public Result(int stadium, string? name) { Stadium = stadium; Name = name; }
    }

    /// <summary>Ответ или null. Первый вопрос про клуб запускает разбор – ответ через несколько кадров.</summary>
    public static Result? Get(long club)
    {
        if (known.TryGetValue(club, out var result)) return result;
        // The same club is already being resolved, so nothing is restarted.
        if (pending?.Club == club) return null;

        // Abandoning another club's request counts as its failure, even if its number had already
        // arrived.
        Finish(pending, ok: false);
        try { Start(club); }
        catch (Exception e) { StadiumsPlugin.Logger.LogWarning($"[Stadiums] stadium of club {club}: {e.GetType().Name}: {e.Message}"); }
        return null;
    }

    /// <summary>Прошлый разбор этого клуба не дал ответа. Не пробуем в каждом кадре.</summary>
    public static bool Failed(long club) => pending == null && !known.ContainsKey(club) && lastFailed == club;

    /// <summary>Звать каждый кадр: завершает разбор, когда пришёл ответ или вышло время.</summary>
    public static void Tick()
    {
        // Kept in a local because Finish clears pending.
        var r = pending;
        if (r == null) return;
        // Пришли и номер, и имя – готово.
        if (r.Stadium != null && r.Name != null)
        {
            Finish(r, ok: true);
            return;
        }
        // Номер есть, а имени нет уже две секунды – отдаём номер без имени.
        if (r.Stadium != null && Time.unscaledTime - r.Since > 2) { Finish(r, ok: true); return; }

        // Only reached without a number; after 10 seconds the request fails.
        if (Time.unscaledTime - r.Since > GiveUpAfterSeconds)
        {
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] stadium of club {r.Club}: no answer in {GiveUpAfterSeconds} s");
            Finish(r, ok: false);
        }
    }

    private static void Start(long club)
    {
        var screen = ClubOnScreen();
        var bindings = GameSubsystems.Get<BindingSubsystem>();
        if (screen == null || bindings == null)
        {
            // No request is created here, so pending stays null and Failed reports this club.
            lastFailed = club;
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] stadium of club {club}: club record {(screen == null ? "not found" : "ok")}, data system {(bindings == null ? "not found" : "ok")}");
            return;
        }

        var nodes = NodesHolding(bindings, screen);
        if (nodes.Count == 0)
        {
            lastFailed = club;
            StadiumsPlugin.Logger.LogWarning($"[Stadiums] stadium of club {club}: no screen node holds the club");
            return;
        }

        var request = new Request { Club = club, Since = Time.unscaledTime };
        // Set before binding; if a Bind throws, the request stays pending until Tick times it out.
        pending = request;

        // Nodes come in preference order, so the best anchors are bound first.
        foreach (var node in nodes.Take(MaxAnchors))
        {
            var anchor = node.Key.m_key;
            ValueChangedCallback onStadium = Callback(request, value =>
            {
                // Номер стадиона берётся из StadiumReference.
                if (request.Stadium != null || value.IsNull) return;
                var stadium = value.Get()?.TryCast<StadiumReference>();
                if (stadium == null) return;
                // Example: CombinedIndexAndType 0x00800005 masked with 0x7FFFFF gives 5.
                request.Stadium = stadium.CombinedIndexAndType & IndexMask;
            });
            Keep(request, NativeBindings.Bind(bindings, anchor, StadiumPath, onStadium), onStadium);

            // Имя – отдельной подпиской.
            ValueChangedCallback onName = Callback(request, value =>
            {
                // Only a value whose data type is named String is taken, and only the first.
                if (request.Name == null && !value.IsNull && value.DataType?.Name == "String") request.Name = value.AsString();
            });
            Keep(request, NativeBindings.Bind(bindings, anchor, StadiumNamePath, onName), onName);
        }
    }

    /// <summary>
    /// Drops values after the request is done and swallows exceptions, so a late or faulty callback
    /// cannot throw into the binding system.
    /// </summary>
    private static ValueChangedCallback Callback(Request r, Action<TypedValue> onValue)
        => (ValueChangedCallback)new Action<Bindings.Key, TypedValue>((_, value) => { try { if (!r.Done && value != null) onValue(value); } catch { } });

    /// <summary>Запоминает привязку в запросе, чтобы снять её в Finish.</summary>
    private static void Keep(Request r, ulong key, ValueChangedCallback callback)
        => r.Binds.Add((new Bindings.Key(key), callback));

    /// <summary>
    /// Shared between the binding callbacks and Tick; Done stops callbacks from writing after
    /// Finish.
    /// </summary>
    private sealed class Request
    {
        public long Club;
        public float Since;
        public bool Done;
        public int? Stadium;
        public string? Name;
        public readonly List<(Bindings.Key key, ValueChangedCallback callback)> Binds = [];
    }

    /// <summary>
    /// Clears pending only if r is still the current request.
    /// </summary>
    private static void Finish(Request? r, bool ok)
    {
        if (r == null) return;
        if (pending == r) pending = null;
        r.Done = true;

        // A success without a number is treated as a failure.
        if (ok && r.Stadium is { } s)
        {
            known[r.Club] = new Result(s, r.Name);
            StadiumsPlugin.Logger.LogInfo($"[Stadiums] club {r.Club}: stadium {r.Stadium} '{r.Name}' ({Time.unscaledTime - r.Since:0.00} s)");
        }
        else lastFailed = r.Club;

        BindingSubsystem? bindings = null;
        // Errors from each Unbind or Forget are swallowed so one bad binding does not stop the
        // rest.
        try { bindings = GameSubsystems.Get<BindingSubsystem>(); } catch { }
        if (bindings == null) return;
        foreach (var (key, callback) in r.Binds)
        {
            try
            {
                var k = key;
                bindings.Unbind(ref k, callback);
                NativeBindings.Forget(callback);
            }
            catch { }
        }
    }

    // — разбор данных

    internal static TypedValue? ClubOnScreen()
    {
        var history = ManualSingleton<PanelHistoryManagerModule>.Instance?.PanelHistoryManager;
        var panels = history?.m_history;
        // Clamps the current index to the last entry; with no history it is -1 and the loop is
        // skipped. Example: m_current 7 with 5 panels gives 4, so panels 4, 3 and 2 are scanned.
        var current = Math.Min(history?.m_current ?? -1, (panels?.Count ?? 0) - 1);
        // Смотрим текущую панель и две предыдущие.
        for (var p = current; p >= Math.Max(0, current - 2); p--)
        {
            var arguments = panels[p].Arguments;
            for (var i = 0; arguments != null && i < arguments.Count; i++)
            {
                string? type;
                // An argument whose value cannot be read is skipped.
                try { type = arguments[i].Value?.Get()?.GetIl2CppType()?.Name; }
                catch { continue; }
                // The newest panel's first ClubReference argument wins.
                if (type == nameof(ClubReference)) return arguments[i].Value;
            }
        }
        return null;
    }

    /// <summary>Узлы, значение которых – наш клуб, в порядке предпочтения.</summary>
    private static List<IReadOnlyNode> NodesHolding(BindingSubsystem bindings, TypedValue club)
    {
        var timer = Stopwatch.StartNew();
        List<(IReadOnlyNode node, string path)> found = [];
        var stack = new Stack<(IReadOnlyNode node, int depth)>();
        stack.Push((bindings.RootNode, 0));
        var visited = 0;
        // Depth-first walk, capped at 50000 nodes read and 8 matches.
        while (stack.Count > 0 && visited++ < 50000 && found.Count < 8)
        {
            var (node, depth) = stack.Pop();
            try
            {
                // A match is a node named Club whose non-null value equals the club value.
                if (node.Name == "Club" && node.Value is { IsNull: false } value && value.Equals(club))
                {
                    var key = node.Key;
                    var debugName = bindings.GetPathDebug(ref key) ?? node.Name;
                    // The debug path is used only for filtering and ordering below.
                    found.Add((node, debugName));
                }
            }
            catch { /* отдельный узел мертв – остальные читаем */ }
            // Children below depth 40 are not explored.
            if (depth >= 40) continue;

            // Pushed in sibling order, so the last child is read first.
            for (var child = node.FirstChild; child != null; child = child.NextSibling) stack.Push((child, depth + 1));
        }
        StadiumsPlugin.Logger.LogInfo($"[Stadiums] {visited} data nodes read in {timer.ElapsedMilliseconds} ms, {found.Count} hold the club");

        // Example: paths "a.Club" and "x.site-variables.Club" put the longer site-variables path
        // first; ties keep the order found.
        return found
            // Пути, начинающиеся с IGE, отбрасываем.
            .Where(f => !f.path.StartsWith("IGE", StringComparison.Ordinal))
            // Пути с site-variables идут первыми.
            .OrderByDescending(f => f.path.Contains("site-variables", StringComparison.OrdinalIgnoreCase))
            // Короче путь – раньше.
            .ThenBy(f => f.path.Length)
            .Select(f => f.node)
            .ToList();
    }
}
