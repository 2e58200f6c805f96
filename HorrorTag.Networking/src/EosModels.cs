/*
 * Shared networking contracts: message kinds carried as a byte, delivery modes, connection states
 * and the transport abstraction. A transport is opened once, then sends to a peer id with a chosen
 * delivery mode, while incoming packets are drained with TryReceive. Pump is the transport's
 * periodic work step.
 */
namespace HorrorTag.Networking;

public enum MessageKind : byte
{
    JoinRequest = 1,
    Welcome = 2,
    StartMatch = 3,
    PlayerInput = 4,
    Snapshot = 5,
    Incident = 6,
    Disconnect = 7,
    PlayAgain = 8,
    SnapshotWithLayoutReference = 10,
    SelectRoundModifier = 11,
    VoteForMap = 12,
    /// <summary>
    /// Each member has an explicit value, so a kind's byte does not depend on where it is declared;
    /// this one is 9 though it is listed after 12.
    /// </summary>
    SelectStartingHunter = 9,
    AssignStartingHunter = 13,
    SetLobbyReady = 14
}

public interface INetworkMessage
{
    MessageKind Kind { get; }
}

public enum DeliveryMode : byte
{
    Unreliable,
    Reliable
}

public enum OnlineConnectionState
{
    Connecting,
    Connected,
    Reconnecting,
    Failed,
    Closed
}

public interface IRealtimeTransport : IAsyncDisposable
{
    string LocalPeerId { get; }
    bool IsOpen { get; }
    ValueTask OpenAsync(CancellationToken cancellationToken = default);
    ValueTask SendAsync(string peerId, ReadOnlyMemory<byte> payload, DeliveryMode delivery, CancellationToken cancellationToken = default);
    bool TryReceive(out TransportPacket packet);
    void Pump();
}
