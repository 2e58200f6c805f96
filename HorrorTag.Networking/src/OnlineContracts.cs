/*
 * Records for online lobby rosters and lobby creation requests, plus an exception pairing an error
 * message with an HTTP status.
 */
using HorrorTag.Core;
using System.Net;

namespace HorrorTag.Networking;

/// <summary>
/// Only the lobby and players are required; the rest default to null or zero.
/// </summary>
public sealed record OnlineRoster(
    OnlineLobby Lobby,
    OnlinePlayer[] Players,
    Guid? StartingHunterId = null,
    HunterArchetype? StartingHunterChoice = null,
    int RoundGeneration = 0,
    MapVoteCount[]? MapVotes = null,
    string? StartBlocker = null);
/// <summary>
/// Omitted fields default to eight players, three hider and two hunter bots, Normal difficulty and
/// unscaled hunter speed.
/// </summary>
public sealed record OnlineCreateRequest(
    string Name,
    string HostName,
    bool IsPrivate,
    int MaxPlayers = 8,
    int HiderBots = 3,
    int HunterBots = 2,
    AiDifficulty Difficulty = AiDifficulty.Normal,
    float HunterSpeedMultiplier = 1f,
    MatchMode MatchMode = MatchMode.Tag,
    bool FriendsNight = false,
    HouseStyle? Style = null,
    bool DailyChallenge = false,
    bool PlayerHunter = false,
    string? CaseChallengeId = null,
    bool CuratedVersus = false,
    bool ObservatoryDemo = false);
public sealed class LobbyApiException(string message, HttpStatusCode status) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}
