/*
 * Lets peers in one process exchange datagrams through a shared LoopbackNetwork that keeps one
 * named queue per peer. CreatePeer registers the queue, and OpenAsync must run before sending or
 * receiving. A send copies the payload straight into the recipient's queue, so Pump has nothing to
 * do. Delivery mode is recorded on the packet, but every packet arrives in send order. Disposing
 * removes the queue, which frees the name for a new CreatePeer.
 */
using System.Collections.Concurrent;

namespace HorrorTag.Networking;

/// <summary>In-process datagram fabric.</summary>
public sealed class LoopbackNetwork
{
    private readonly ConcurrentDictionary<string, ConcurrentQueue<TransportPacket>> _queues = new();

    public LoopbackTransport CreatePeer(string peerId)
    {
        // A duplicate name throws and leaves the existing peer's queue untouched.
        if (!_queues.TryAdd(peerId, new())) throw new InvalidOperationException($"A loopback peer named '{peerId}' already exists.");
        return new LoopbackTransport(this, peerId);
    }

    internal bool TryReceive(string peerId, out TransportPacket packet)
    {
        packet = default;
        // An unknown or removed peer reads as an empty queue instead of throwing.
        return _queues.TryGetValue(peerId, out var queue) && queue.TryDequeue(out packet);
    }

    internal void Send(string senderId, string peerId, ReadOnlyMemory<byte> payload, DeliveryMode delivery)
    {
        // Sending to a peer that was never created or has been disposed throws. Sends are not
        // silently dropped.
        if (!_queues.TryGetValue(peerId, out var queue)) throw new InvalidOperationException($"Loopback peer '{peerId}' does not exist.");
        // ToArray copies the bytes, so the caller may reuse its buffer once the send returns.
        queue.Enqueue(new(senderId, payload.ToArray(), delivery));
    }

    internal void Remove(string peerId)
    {
        _queues.TryRemove(peerId, out _);
    }
}

public sealed class LoopbackTransport : IRealtimeTransport
{
    private readonly LoopbackNetwork _network;
    internal LoopbackTransport(LoopbackNetwork network, string peerId) { _network = network; LocalPeerId = peerId; }
    public string LocalPeerId { get; }
    public bool IsOpen { get; private set; }
    public ValueTask OpenAsync(CancellationToken cancellationToken = default) { cancellationToken.ThrowIfCancellationRequested(); IsOpen = true; return ValueTask.CompletedTask; }
    public ValueTask SendAsync(string peerId, ReadOnlyMemory<byte> payload, DeliveryMode delivery, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(!IsOpen, this);
        _network.Send(LocalPeerId, peerId, payload, delivery);
        return ValueTask.CompletedTask;
    }
    public bool TryReceive(out TransportPacket packet) { ObjectDisposedException.ThrowIf(!IsOpen, this); return _network.TryReceive(LocalPeerId, out packet); }
    public void Pump() { }
    /// <summary>
    /// Only the first call removes the queue, so repeated disposal does nothing.
    /// </summary>
    public ValueTask DisposeAsync() { if (IsOpen) { IsOpen = false; _network.Remove(LocalPeerId); } return ValueTask.CompletedTask; }
}
