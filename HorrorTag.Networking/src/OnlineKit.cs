/*
 * Matchmaking and party-report enums. The JSON attribute on each makes them serialize as member
 * names rather than numbers. Members without explicit values count up from the previous one.
 */
using System.Text.Json.Serialization;

namespace HorrorTag.Networking;

[JsonConverter(typeof(JsonStringEnumConverter<MatchmakingState>))]
public enum MatchmakingState { Waiting = 1, Matched = 2 }

/// <summary>
/// Queue intent. The default selects either side.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<MatchmakingRole>))]
public enum MatchmakingRole { Either, Survivor, Hunter }

[JsonConverter(typeof(JsonStringEnumConverter<MatchmakingPlaylist>))]
public enum MatchmakingPlaylist { Cooperative = 1, CuratedVersus }

[JsonConverter(typeof(JsonStringEnumConverter<PartyReportReason>))]
public enum PartyReportReason { Harassment = 1, InappropriateName, DisruptiveBehavior, Other }
