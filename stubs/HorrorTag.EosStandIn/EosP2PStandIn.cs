// STAND-IN for the EOS SDK's P2P interface (IEosP2PApi). The Epic Online Services SDK is not
// served on these machines, so this in-memory fabric plays its part: every peer lives in this
// process, logs in to get a Product User ID, and hands packets to other peers per channel.
using System.Collections.Concurrent;
using HorrorTag.Networking;

namespace HorrorTag.EosStandIn;

/// <summary>In-process stand-in for the EOS P2P relay: the set of logged-in peers.</summary>
public sealed class EosP2PStandInNetwork
{
    /// <summary>EOS_P2P_MAX_PACKET_SIZE: the SDK refuses a larger packet.</summary>
    public const int MaxPacketBytes = 1170;
    private readonly ConcurrentDictionary<string, EosP2PStandInPeer> _peers = new();
    private int _nextUser;

    /// <summary>A peer that has not logged in yet; InitializeAsync logs it in.</summary>
    public EosP2PStandInPeer CreatePeer() => new(this);

    internal string LogIn(EosP2PStandInPeer peer)
    {
        // Product User IDs are 32 lowercase hex digits.
        var id = Interlocked.Increment(ref _nextUser).ToString("x32");
        _peers[id] = peer;
        return id;
    }

    internal void LogOut(string id) => _peers.TryRemove(id, out _);

    /// <summary>A packet for a peer that is not logged in is lost, as on the real relay.</summary>
    internal void Deliver(string senderId, string remoteId, byte channel, byte[] payload)
    {
        if (_peers.TryGetValue(remoteId, out var remote)) remote.Arrive(senderId, channel, payload);
    }
}

/// <summary>
/// One peer. Arriving packets wait until the next Tick, as the SDK only surfaces them while it is
/// ticked; then each channel is received from its own queue in arrival order.
/// </summary>
public sealed class EosP2PStandInPeer : IEosP2PApi
{
    private readonly EosP2PStandInNetwork _network;
    private readonly ConcurrentQueue<(string Sender, byte Channel, byte[] Payload)> _arrived = new();
    private readonly ConcurrentDictionary<byte, ConcurrentQueue<(string Sender, byte[] Payload)>> _channels = new();

    internal EosP2PStandInPeer(EosP2PStandInNetwork network) => _network = network;

    public string? LocalProductUserId { get; private set; }
    public bool IsLoggedIn => LocalProductUserId is not null;

    public ValueTask InitializeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        LocalProductUserId ??= _network.LogIn(this);
        return ValueTask.CompletedTask;
    }

    public void Tick()
    {
        while (_arrived.TryDequeue(out var packet))
            _channels.GetOrAdd(packet.Channel, _ => new()).Enqueue((packet.Sender, packet.Payload));
    }

    public bool TryReceive(byte channel, out string remoteProductUserId, out byte[] payload)
    {
        if (_channels.TryGetValue(channel, out var queue) && queue.TryDequeue(out var packet))
        {
            (remoteProductUserId, payload) = packet;
            return true;
        }
        (remoteProductUserId, payload) = (string.Empty, []);
        return false;
    }

    /// <summary>
    /// The in-memory link neither loses nor reorders, so reliable (ordered) and unreliable packets
    /// both arrive in send order; the payload is copied so the caller may reuse its buffer.
    /// </summary>
    public ValueTask SendAsync(string remoteProductUserId, byte channel, ReadOnlyMemory<byte> payload, bool reliable,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (LocalProductUserId is not { } localId) throw new InvalidOperationException("EOS P2P: the local user is not logged in.");
        if (payload.Length > EosP2PStandInNetwork.MaxPacketBytes)
            throw new ArgumentOutOfRangeException(nameof(payload), $"EOS P2P packets carry at most {EosP2PStandInNetwork.MaxPacketBytes} bytes.");
        _network.Deliver(localId, remoteProductUserId, channel, payload.ToArray());
        return ValueTask.CompletedTask;
    }

    internal void Arrive(string senderId, byte channel, byte[] payload) => _arrived.Enqueue((senderId, channel, payload));

    /// <summary>Logs out: the ID is released and packets not yet received are dropped.</summary>
    public ValueTask DisposeAsync()
    {
        if (LocalProductUserId is { } id) _network.LogOut(id);
        LocalProductUserId = null;
        _arrived.Clear();
        _channels.Clear();
        return ValueTask.CompletedTask;
    }
}
