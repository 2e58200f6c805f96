/*
 * Runs an authoritative match over a realtime transport: each tick pumps and decodes every waiting
 * packet, binds transport peers to simulation actors, and queues only input that a peer sends for
 * its own actor. Outside the Waiting phase, it then admits queued commands, steps the
 * GameSimulation, and routes each resulting incident by team, by target or by visibility rules.
 * Snapshots go out filtered per recipient. The first peer to join successfully becomes host and is
 * the only one allowed to start the round, and joins are refused once the phase leaves Waiting.
 */
using HorrorTag.Core;

namespace HorrorTag.Networking;

public sealed class AuthoritativeGameServer {
    private readonly IRealtimeTransport _transport;
    /// <summary>
    /// Set once through ??= by the first successful join, and compared with sender ids both to gate
    /// StartMatch and to set the host flag in welcomes.
    /// </summary>
    private string? _hostPeerId;
    /// <summary>
    /// Maps a transport peer id to the actor it controls. This is the only mapping that decides
    /// whose input is accepted and who receives sends.
    /// </summary>
    private readonly Dictionary<string, Guid> _actorsByPeer = [];
    /// <summary>
    /// Validated commands waiting for a tick. Commands held back from one tick stay here in their
    /// original relative order.
    /// </summary>
    private readonly Queue<PlayerCommand> _pendingCommands = new();
    private readonly List<PlayerCommand> _tickCommands = [];
    /// <summary>
    /// Actors that already had an action-edge command admitted in the current tick.
    /// </summary>
    private readonly HashSet<Guid> _appliedEdges = [];

    public AuthoritativeGameServer(IRealtimeTransport transport, GameConfig? config = null) {
        _transport = transport;
        Simulation = new GameSimulation(config);
    }

    public GameSimulation Simulation { get; }

    public async ValueTask OpenAsync(CancellationToken cancellationToken = default) =>
        await _transport.OpenAsync(cancellationToken);

    public ActorState AddBot(
        string name,
        Team team,
        AiDifficulty difficulty = AiDifficulty.Normal,
        HunterArchetype hunterArchetype = HunterArchetype.Wraith) =>
        Simulation.AddActor(name, team, isBot: true, difficulty: difficulty, hunterArchetype: hunterArchetype);

    public async ValueTask TickAsync(CancellationToken cancellationToken = default) {
        _transport.Pump();
        while (_transport.TryReceive(out var packet)) await HandlePacketAsync(packet, cancellationToken);

        // While waiting, the simulation is not stepped and queued commands stay pending.
        if (Simulation.State.Phase == RoundPhase.Waiting) return;

        _tickCommands.Clear();
        _appliedEdges.Clear();
        // The loop runs exactly the count present at its start, so commands re-enqueued here are
        // not revisited this tick. Example: a queue of [A edge #1, B move, A move #2] admits A#1
        // and B, then defers A#2, which leads the queue next tick.
        for (var count = _pendingCommands.Count; count > 0; count--) {
            var command = _pendingCommands.Dequeue();
            // Once an actor has an action edge admitted, every later command from that actor waits
            // for the next tick, not just later edges.
            if (_appliedEdges.Contains(command.ActorId)) {
                _pendingCommands.Enqueue(command);
                continue;
            }

            _tickCommands.Add(command);
            if (command.HasActionEdge) _appliedEdges.Add(command.ActorId);
        }

        var incidents = Simulation.Step(_tickCommands);
        foreach (var incident in incidents) {
            var message = new IncidentMessage(incident);
            if (incident.Kind is IncidentKind.CaseRescueSignal or IncidentKind.TeamPing) {
                // Rescue signals go only to the Hider team; private incidents are
                // routed only to their target. Team pings follow their own rules.
                foreach (var (peer, actorId) in _actorsByPeer) {
                    if (!Simulation.State.Actors.TryGetValue(actorId, out var teammate)) continue;
                    // Pings follow TeamPingRules. Rescue signals reach every peer whose actor is a
                    // Hider. A peer whose actor is gone from the state gets nothing.
                    var eligible = incident.Kind == IncidentKind.TeamPing
                        ? TeamPingRules.CanReceive(Simulation.State, incident, teammate, Simulation.Config.TickRate)
                        : teammate.Team == Team.Hider;
                    if (eligible) await SendAsync(peer, message, DeliveryMode.Reliable, cancellationToken);
                }
            } else if (MatchVisibilityRules.IsPrivateIncident(incident)) {
                // When no peer controls the target, FirstOrDefault yields a default pair whose Key
                // is null, so the incident is dropped.
                var recipient = _actorsByPeer.FirstOrDefault(pair => pair.Value == incident.TargetActorId).Key;
                if (recipient is not null)
                    await SendAsync(recipient, message, DeliveryMode.Reliable, cancellationToken);
            } else {
                await BroadcastAsync(message, DeliveryMode.Reliable, cancellationToken);
            }
        }

        // Snapshots go out every second tick and unreliably, because a lost one is replaced by the
        // next.
        if (Simulation.State.Tick % 2 == 0)
            await BroadcastAsync(new SnapshotMessage(Simulation.State.Clone(), IncludeMournerTracks: true), DeliveryMode.Unreliable, cancellationToken);
    }

    public async ValueTask DisposeAsync() => await _transport.DisposeAsync();

    private async ValueTask HandlePacketAsync(TransportPacket packet, CancellationToken cancellationToken) {
        INetworkMessage message;
        try {
            // Payloads that fail with these exception types are silently dropped. Any other
            // exception propagates out of TickAsync.
            message = MessageCodec.Decode(packet.Payload.Span);
        } catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or OverflowException) {
            return;
        }

        switch (message) {
            case JoinRequestMessage join:
                await HandleJoinAsync(packet.SenderId, join, cancellationToken);
                break;
            case StartMatchMessage start:
                // Only the host peer may start a round.
                if (packet.SenderId != _hostPeerId) break;
                // The preceding drain applied every reliable round-scoped packet from
                // the old round in FIFO order; one from a newer round is always later.
                if (start.RoundGeneration != Simulation.State.RoundGeneration) break;
                // Starting only from Waiting makes a repeated StartMatch harmless. The reliable
                // snapshot ensures every peer sees the round begin.
                if (Simulation.State.Phase == RoundPhase.Waiting) {
                    Simulation.StartRound();
                    await BroadcastAsync(new SnapshotMessage(Simulation.State.Clone(), IncludeMournerTracks: true), DeliveryMode.Reliable, cancellationToken);
                }
                break;
            case PlayerInputMessage input:
                // Never let a client address another participant by forging
                // ActorId: transport sender is the sole identity boundary.
                if (input.RoundGeneration == Simulation.State.RoundGeneration
                    && _actorsByPeer.TryGetValue(packet.SenderId, out var controlledActorId)
                    && input.Command.ActorId == controlledActorId)
                    _pendingCommands.Enqueue(input.Command);
                break;
            case DisconnectMessage:
                // A peer that never joined, or one already removed, finds no entry and triggers
                // nothing.
                if (_actorsByPeer.Remove(packet.SenderId, out var disconnected)) Simulation.ReleaseLoosePropOnDisconnect(disconnected);
                break;
        }
    }

    private async ValueTask HandleJoinAsync(string peerId, JoinRequestMessage join, CancellationToken cancellationToken) {
        // Duplicate reliable join requests are idempotent; creating another actor
        // for one peer would corrupt teams and balancing.
        if (_actorsByPeer.TryGetValue(peerId, out var existingActor)) {
            // Resends the welcome with the same actor id instead of adding a second actor.
            await SendAsync(peerId, new WelcomeMessage(existingActor, Simulation.Config.TickRate, peerId == _hostPeerId), DeliveryMode.Reliable, cancellationToken);
            return;
        }

        if (Simulation.State.Phase != RoundPhase.Waiting) {
            await SendAsync(peerId, new DisconnectMessage("The round is already in progress."), DeliveryMode.Reliable, cancellationToken);
            return;
        }

        try {
            // Blank or whitespace names become "Lost Soul", and any other name is trimmed.
            var safeName = string.IsNullOrWhiteSpace(join.DisplayName) ? "Lost Soul" : join.DisplayName.Trim();
            var actor = Simulation.AddActor(
                safeName, join.PreferredTeam, isBot: false, difficulty: join.BotDifficulty,
                hunterArchetype: MatchSelection.ResolveHunter(join.HunterArchetype, Random.Shared),
                // A peer named by a Guid (a relay ticket's player id) plays as the actor of that id,
                // which is the id its client expects in the welcome.
                id: Guid.TryParse(peerId, out var ticketedActorId) ? ticketedActorId : null,
                appearance: join.Appearance);
            // The mapping is recorded only after AddActor succeeds. If AddActor throws
            // InvalidOperationException, the peer gets a disconnect message with that text and
            // stays unmapped.
            _actorsByPeer[peerId] = actor.Id;
            _hostPeerId ??= peerId;
            await SendAsync(peerId, new WelcomeMessage(actor.Id, Simulation.Config.TickRate, peerId == _hostPeerId), DeliveryMode.Reliable, cancellationToken);
            // A reliable broadcast so every peer learns of the new actor.
            await BroadcastAsync(new SnapshotMessage(Simulation.State.Clone(), IncludeMournerTracks: true), DeliveryMode.Reliable, cancellationToken);
        } catch (InvalidOperationException exception) {
            await SendAsync(peerId, new DisconnectMessage(exception.Message), DeliveryMode.Reliable, cancellationToken);
        }
    }

    private async ValueTask BroadcastAsync(INetworkMessage message, DeliveryMode delivery, CancellationToken cancellationToken) {
        // Snapshots are shaped per recipient. Other messages are encoded once and sent unchanged
        // to everyone they may reach.
        if (message is SnapshotMessage snapshot) {
            // Most recipients need one of exactly two views: with or without
            // the Mourner tracks. Encode those at most once per broadcast
            // instead of once per player.
            byte[]? visible = null;
            byte[]? hidden = null;
            // Example: for four peers with neither filtered tracks nor recipient state, two seeing
            // the tracks and two not, this does two encodes instead of four.
            foreach (var (peerId, actorId) in _actorsByPeer) {
                var view = snapshot.ForRecipient(actorId, Simulation.Config.TickRate);
                // Recipient-specific views are encoded individually.
                var payloadForRecipient = (view.HasFilteredTracks || view.HasRecipientState)
                    ? MessageCodec.Encode(view)
                    : view.IncludeMournerTracks ? visible ??= MessageCodec.Encode(view) : hidden ??= MessageCodec.Encode(view);
                await _transport.SendAsync(peerId, payloadForRecipient, delivery, cancellationToken);
            }
            return;
        }
        var payload = MessageCodec.Encode(message);
        foreach (var (peerId, actorId) in _actorsByPeer) {
            // Incidents skip recipients that fail the world visibility check. A peer whose actor
            // is missing from the state still receives them.
            if (message is IncidentMessage incident && Simulation.State.Actors.TryGetValue(actorId, out var recipient)
                && !MatchVisibilityRules.CanReceiveWorldIncident(Simulation.State, recipient, incident.Incident))
                continue;
            await _transport.SendAsync(peerId, payload, delivery, cancellationToken);
        }
    }

    private async ValueTask SendAsync(string peerId, INetworkMessage message, DeliveryMode delivery, CancellationToken cancellationToken) =>
        await _transport.SendAsync(peerId, MessageCodec.Encode(message), delivery, cancellationToken);
}
