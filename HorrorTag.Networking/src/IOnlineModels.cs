using HorrorTag.Core;

namespace HorrorTag.Networking;

/// <summary>
/// Positional record, so equality compares every field; the trailing optional parameters default to
/// a plain generated-house lobby when a caller omits them.
/// </summary>
public sealed record OnlineLobby(
    Guid Id,
    string Name,
    bool IsPrivate,
    int PlayerCount,
    int MaxPlayers,
    DateTimeOffset CreatedAt,
    RoundPhase Phase,
    int Protocol,
    MatchMode MatchMode = MatchMode.Tag,
    bool FriendsNight = false,
    HouseStyle Style = HouseStyle.Victorian,
    DateOnly? ChallengeDay = null,
    bool PlayerHunter = false,
    string? CaseChallengeId = null,
    bool CuratedVersus = false,
    bool ObservatoryDemo = false);

/// <summary>
/// Carries both an access token and a resume token, plus the reconnect grace period in seconds.
/// </summary>
public sealed record OnlineTicket(
    OnlineLobby Lobby,
    Guid PlayerId,
    bool IsHost,
    string AccessToken,
    string ResumeToken,
    int ReconnectGraceSeconds,
    string InviteCode,
    string WebSocketUrl);

/// <summary>
/// CanReady and Ready both default to false when omitted; Ping is the round trip in milliseconds
/// the lobby service measured for the player, 0 when it has none.
/// </summary>
public sealed record OnlinePlayer(
    Guid Id,
    string DisplayName,
    bool IsHost,
    bool IsConnected,
    bool CanReady = false,
    bool Ready = false,
    int Ping = 0);
