/*
 * Stand-in for the match mod StadiumInjection: the match information it hands out when a match's
 * data is ready, and the event that carries it. The host raises it when it plays a home match.
 */
using System;

namespace StadiumInjection;

public sealed class MatchInfo
{
    public uint HomeTeamID { get; set; }
    public int StadiumID { get; set; }
}

public static class StadiumEvents
{
    public static event Action<MatchInfo>? OnMatchDataReady;

    /// <summary>The mod's side: a match's data is ready.</summary>
    public static void Raise(MatchInfo info) => OnMatchDataReady?.Invoke(info);
}
