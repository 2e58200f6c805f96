/*
 * Defines the message records exchanged over the network, each reporting its MessageKind.
 * SnapshotMessage also builds a per-actor copy of the game state: ForRecipient first narrows
 * footprint tracks through WithTracksFor, then withholds opponent poses the recipient may not see,
 * and finally marks which actor the personal horror and investigation state belongs to.
 */
using HorrorTag.Core;

namespace HorrorTag.Networking;

public sealed record MapVoteCount(HouseStyle Style, int Count);

public sealed record SelectRoundModifierMessage(
    int RoundGeneration,
    RoundModifier Modifier) : INetworkMessage
{
    public MessageKind Kind => MessageKind.SelectRoundModifier;
}

public sealed record PlayerInputMessage(PlayerCommand Command, int RoundGeneration = 0) : INetworkMessage
{
    public MessageKind Kind => MessageKind.PlayerInput;
}

public sealed record SnapshotMessage(GameState State, bool IncludeMournerTracks = true) : INetworkMessage
{
    public MessageKind Kind => MessageKind.Snapshot;

    /// <summary>
    /// When null, all of State.SprintTracks are treated as visible; when set, it holds only the
    /// tracks that passed a previous filter.
    /// </summary>
    internal IReadOnlyList<SprintTrack>? VisibleTracks { get; init; }

    /// <summary>
    /// Guid.Empty marks personal state as belonging to no one, which is different from null, where
    /// no marking was made.
    /// </summary>
    internal Guid? PersonalStateRecipient { get; init; }

    internal IReadOnlySet<Guid>? WithheldPoses { get; init; }

    public bool CanIncludeTracksFor(Guid actorId)
    {
        return IncludeMournerTracks &&
            State.Actors.TryGetValue(actorId, out var viewer) &&
            MournerRules.CanSeeFootprints(State, viewer);
    }

    /// <summary>
    /// Examples: if 5 tracks exist and 2 are visible, the copy keeps just those 2; if none are
    /// visible, tracks are turned off; if all 5 are visible, this same instance is returned.
    /// </summary>
    public SnapshotMessage WithTracksFor(Guid actorId, int tickRate)
    {
        if (!CanIncludeTracksFor(actorId))
            return this with { IncludeMournerTracks = false };

        var viewer = State.Actors[actorId];
        // An already-filtered list is filtered again rather than the full state list, so the
        // result can only shrink.
        var tracks = VisibleTracks ?? State.SprintTracks;
        var visible = tracks.Where(track =>
            MournerRules.CanSeeFootprint(State, viewer, track, tickRate))
            .ToArray();
        return visible.Length == 0
            ? this with { IncludeMournerTracks = false, VisibleTracks = null }
            : visible.Length == tracks.Count
                ? this
                : this with { VisibleTracks = visible };
    }

    public bool HasFilteredTracks => VisibleTracks is not null;
    /// <summary>
    /// True when poses are withheld or a non-empty recipient has been marked.
    /// </summary>
    public bool HasRecipientState => WithheldPoses is not null || PersonalStateRecipient is { } recipient && recipient != Guid.Empty;

    /// <summary>
    /// Builds the copy of this snapshot sent to one actor: footprint tracks are
    /// filtered for that actor, opponent poses they may not see are withheld,
    /// and personal state is marked as belonging to them or to nobody.
    /// </summary>
    public SnapshotMessage ForRecipient(Guid actorId, int tickRate)
    {
        // With no sprint tracks there is nothing to filter, so the footprint visibility checks are
        // skipped.
        var filtered = State.SprintTracks.Count == 0
            ? this
            : WithTracksFor(actorId, tickRate);
        var recipient = State.Actors.GetValueOrDefault(actorId);
        if (recipient is not null)
        {
            // A live spectator loses each opposing actor that no actor in the state can see. An
            // active escape hunter loses hiders sitting in a hidden spot. Any other recipient gets
            // null, so no poses are withheld.
            var opponents = SpectatorVisibilityRules.IsLiveSpectator(State, recipient)
                ? State.Actors.Values.Where(opponent =>
                    opponent.Team != recipient.Team &&
                    !State.Actors.Values.Any(teammate =>
                        SpectatorVisibilityRules.CanSeeOpponent(
                            State,
                            teammate,
                            opponent)))
                : MatchVisibilityRules.IsActiveEscapeHunter(State, recipient)
                    ? State.Actors.Values.Where(opponent =>
                        opponent.Team == Team.Hider &&
                        opponent.HiddenSpotId.HasValue)
                    : null;
            var withheld = opponents?.Select(opponent => opponent.Id).ToHashSet();
            // An empty set is not attached, so HasRecipientState stays false when nothing is
            // hidden.
            if (withheld is { Count: > 0 })
                filtered = filtered with { WithheldPoses = withheld };
        }
        var director = State.HorrorDirector;
        var personalHaunting = director.ActiveHaunting is { } haunting &&
            MatchVisibilityRules.IsPersonalHaunting(haunting.Kind)
            ? haunting
            : null;
        // If no personal state exists for anyone, the snapshot is returned without a recipient
        // mark.
        if (personalHaunting is null &&
            director.ActiveWatcher is null &&
            director.Players.Count == 0 &&
            !State.Actors.Values.Any(HasInvestigationState))
            return filtered;
        // The recipient's own id is set only when some personal state concerns them; otherwise
        // Guid.Empty is set.
        return filtered with
        {
            PersonalStateRecipient = personalHaunting?.TargetActorId == actorId ||
                director.ActiveWatcher?.TargetActorId == actorId ||
                director.Players.ContainsKey(actorId) ||
                State.Actors.TryGetValue(actorId, out var investigated) &&
                HasInvestigationState(investigated)
                ? actorId
                : Guid.Empty
        };
    }

    /// <summary>
    /// An actor counts as investigating when they have a target, a nonzero timer, or an
    /// investigation floor that differs from their current floor.
    /// </summary>
    private static bool HasInvestigationState(ActorState actor) =>
        actor.InvestigationTarget is not null ||
        actor.InvestigationTimer != 0 ||
        actor.InvestigationFloor != actor.Floor;
}

public sealed record IncidentMessage(WorldIncident Incident) : INetworkMessage
{
    public MessageKind Kind => MessageKind.Incident;
}

public sealed record DisconnectMessage(string Reason) : INetworkMessage
{
    public MessageKind Kind => MessageKind.Disconnect;
}
