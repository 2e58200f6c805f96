using HorrorTag.Core;
using System;

namespace HorrorTag.Networking;

/// <summary>Client → host: ask to join with a display name and team preference.</summary>
public sealed record JoinRequestMessage(
    string DisplayName,
    Team PreferredTeam,
    AiDifficulty BotDifficulty,
    PlayerAppearance Appearance = default,
    HunterArchetype? HunterArchetype = null) : INetworkMessage
{
    /// <summary>
    /// Kind is a constant for each record type, so it never depends on the payload.
    /// </summary>
    public MessageKind Kind => MessageKind.JoinRequest;
}

/// <summary>Host → joining client: confirms the connection and the authoritative tick rate.</summary>
public sealed record WelcomeMessage(Guid ActorId, int TickRate, bool IsHost) : INetworkMessage
{
    public MessageKind Kind => MessageKind.Welcome;
}

/// <summary>Host → clients: transition everyone from the lobby into the match.</summary>
public sealed record StartMatchMessage(int RoundGeneration = 0) : INetworkMessage
{
    /// <summary>
    /// A StartMatchMessage built without an argument carries round generation 0.
    /// </summary>
    public MessageKind Kind => MessageKind.StartMatch;
}

/// <summary>Host → clients: transition everyone from a finished match back to the lobby screen.</summary>
public sealed record PlayAgainMessage(int RoundGeneration) : INetworkMessage
{
    /// <summary>
    /// Unlike StartMatchMessage, RoundGeneration has no default here, so every sender must supply
    /// it.
    /// </summary>
    public MessageKind Kind => MessageKind.PlayAgain;
}

/// <summary>Host only: choose one hunter role or request random selection from the selected difficulty pool.</summary>
public sealed record SelectStartingHunterMessage(int RoundGeneration, HunterArchetype? Archetype) : INetworkMessage
{
    /// <summary>
    /// A null Archetype means random selection, not "no hunter".
    /// </summary>
    public MessageKind Kind => MessageKind.SelectStartingHunter;
}

/// <summary>Everyone: id of the peer selected as the starting hunter, or null before a choice has been made.</summary>
public sealed record AssignStartingHunterMessage(int RoundGeneration, Guid? ActorId) : INetworkMessage
{
    /// <summary>
    /// A null ActorId means no starting hunter has been chosen yet.
    /// </summary>
    public MessageKind Kind => MessageKind.AssignStartingHunter;
}

/// <summary>
/// Ready flag for the lobby. Like the other lobby messages, it carries a RoundGeneration that ties
/// it to one round.
/// </summary>
public sealed record SetLobbyReadyMessage(int RoundGeneration, bool Ready) : INetworkMessage
{
    public MessageKind Kind => MessageKind.SetLobbyReady;
}

/// <summary>Client → host: vote for the next match's house style. <c>null</c> returns to random rotation.</summary>
public sealed record VoteForMapMessage(int RoundGeneration, HouseStyle? Style) : INetworkMessage
{
    public MessageKind Kind => MessageKind.VoteForMap;
}
