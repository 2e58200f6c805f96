/*
 * Client side of a session with one server peer over an IRealtimeTransport. ConnectAsync opens the
 * transport and sends a join request. A Welcome later received through Pump sets LocalActorId and
 * IsHost, and these gate input and match start. Pump must be called repeatedly; it is the only
 * place that updates LatestState, Incidents and DisconnectReason. All messages pass through
 * MessageCodec.
 */
using System.Numerics;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public sealed class NetworkGameClient(IRealtimeTransport transport, string serverPeerId)
{
    private readonly IRealtimeTransport _transport = transport;
    private readonly string _serverPeerId = serverPeerId;
    /// <summary>
    /// Pre-incremented per command, so the first command carries 1.
    /// </summary>
    private uint _sequence;

    public Guid? LocalActorId { get; private set; }
    public bool IsHost { get; private set; }
    public GameState? LatestState { get; private set; }
    public string? DisconnectReason { get; private set; }
    /// <summary>
    /// Pump only enqueues; callers must dequeue, or incidents pile up.
    /// </summary>
    public Queue<WorldIncident> Incidents { get; } = new();

	    public async ValueTask ConnectAsync(
	        string displayName,
	        Team preferredTeam,
	        AiDifficulty difficulty,
	        CancellationToken cancellationToken = default)
	    {
	        // The transport is opened before the join is sent. The actor id comes later, from a
	        // Welcome.
	        await _transport.OpenAsync(cancellationToken);
	        await SendAsync(
	            new JoinRequestMessage(displayName, preferredTeam, difficulty),
	            DeliveryMode.Reliable,
	            cancellationToken);
	    }

    public async ValueTask StartMatchAsync(CancellationToken cancellationToken = default)
    {
        // IsHost stays false until a Welcome says otherwise, so calling this before then throws.
        if (!IsHost) throw new InvalidOperationException("Only the lobby host can start the match.");
        await SendAsync(new StartMatchMessage(), DeliveryMode.Reliable, cancellationToken);
    }

	    public async ValueTask SendInputAsync(
	        Vector2 movement,
	        bool sprint,
	        bool interact,
	        ToolKind? tool,
	        AbilityKind? ability,
	        Vector2 aim,
	        float voiceActivity = 0f,
	        bool whispering = false,
	        bool crouch = false,
	        bool jump = false,
	        CancellationToken cancellationToken = default,
	        bool throwProp = false,
	        bool dropProp = false,
	        float propThrowPitch = 0f)
	    {
        // Input sent before a Welcome is dropped without using up a sequence number.
        if (LocalActorId is not { } actorId) return;
        var command = new PlayerCommand(
            actorId,
            ++_sequence,
            movement,
            sprint,
            interact,
            tool,
            ability,
            aim,
            ToggleFlashlight: false,
            VoiceActivity: voiceActivity,
            Whispering: whispering,
            Crouch: crouch,
            Jump: jump,
            ThrowProp: throwProp,
            DropProp: dropProp,
	            PropThrowPitch: propThrowPitch);
	        // Interact, throw and drop commands go reliably; all other input goes unreliably.
	        await SendAsync(
	            new PlayerInputMessage(command),
	            (command.Interact || command.ThrowProp || command.DropProp) ? DeliveryMode.Reliable : DeliveryMode.Unreliable,
	            cancellationToken);
	    }

    public void Pump()
    {
        // The transport is pumped first, so any packets it delivers can be drained in the same
        // call.
        _transport.Pump();
        while (_transport.TryReceive(out var packet))
        {
            // Packets from any peer other than the server are ignored.
            if (packet.SenderId != _serverPeerId) continue;
            INetworkMessage message;
            // Decode failures of these four types drop the packet and move on; any other exception
            // escapes Pump.
            try { message = MessageCodec.Decode(packet.Payload.Span); }
            catch (Exception exception) when (exception is
                IOException or InvalidDataException or ArgumentException or OverflowException) { continue; }
            switch (message)
            {
                case WelcomeMessage welcome:
                    LocalActorId = welcome.ActorId;
                    IsHost = welcome.IsHost;
                    break;
                case SnapshotMessage snapshot:
                    // Older snapshots are ignored and an equal tick replaces the state: with 120
                    // held, 119 is dropped and 120 is taken.
                    if (LatestState is null || snapshot.State.Tick >= LatestState.Tick)
                        LatestState = snapshot.State;
                    break;
                case IncidentMessage incident:
                    Incidents.Enqueue(incident.Incident);
                    break;
                case DisconnectMessage disconnect:
                    // Only the reason is recorded; Pump keeps reading packets and does not close
                    // the transport.
                    DisconnectReason = disconnect.Reason;
                    break;
            }
        }
    }

    /// <summary>
    /// Disposes the transport; the client keeps no other resources.
    /// </summary>
    public async ValueTask DisposeAsync() => await _transport.DisposeAsync();

	    private async ValueTask SendAsync(
	        INetworkMessage message,
	        DeliveryMode delivery,
	        CancellationToken cancellationToken)
	    {
	        await _transport.SendAsync(
	            _serverPeerId,
	            MessageCodec.Encode(message),
	            delivery,
	            cancellationToken);
	    }
}
