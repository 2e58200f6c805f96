/*
 * Provides two realtime transports. EosP2PTransport moves datagrams over one channel of an
 * IEosP2PApi. FragmentingTransport wraps any inner transport: it splits large payloads into
 * headered datagrams and reassembles them on arrival. For both, the caller opens the transport and
 * then calls Pump regularly. Pump pulls from the layer below into a local queue, and TryReceive
 * only reads that queue. Reassembly state lives in a plain Dictionary that only Pump touches.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Concentus;
using Concentus.Enums;
using Concentus.Structs;
using HorrorTag.Core;

namespace HorrorTag.Networking;

public sealed class EosP2PTransport : IRealtimeTransport
{
    public const byte GameplayChannel = 0;
    private readonly IEosP2PApi _api;
    private readonly ConcurrentQueue<TransportPacket> _incoming = new();

    public EosP2PTransport(IEosP2PApi api) => _api = api;
    public string LocalPeerId => _api.LocalProductUserId;
    public bool IsOpen { get; private set; }

    public async ValueTask OpenAsync(CancellationToken cancellationToken = default)
    {
        if (IsOpen) return;
        await _api.InitializeAsync(cancellationToken);
        // If initialization leaves no logged-in user, OpenAsync throws and IsOpen stays false.
        if (!_api.IsLoggedIn) throw new InvalidOperationException("EOS Connect did not return a Product User ID.");
        IsOpen = true;
    }

    public async ValueTask SendAsync(string peerId, ReadOnlyMemory<byte> payload, DeliveryMode delivery, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(!IsOpen, this);
        // Reliable sets the api's reliable flag, and every other mode is sent unreliable.
        await _api.SendAsync(peerId, GameplayChannel, payload, delivery == DeliveryMode.Reliable, cancellationToken);
    }

    public bool TryReceive(out TransportPacket packet) => _incoming.TryDequeue(out packet);

    public void Pump()
    {
        ObjectDisposedException.ThrowIf(!IsOpen, this);
        _api.Tick();
        // The receive call yields only a sender and data, so each packet is tagged Unreliable
        // whatever mode it was sent with.
        while (_api.TryReceive(GameplayChannel, out var sender, out var data))
            _incoming.Enqueue(new TransportPacket(sender, data, DeliveryMode.Unreliable));
    }

    public async ValueTask DisposeAsync()
    {
        if (!IsOpen) return;
        IsOpen = false;
        await _api.DisposeAsync();
    }
}

/// <summary>Self-describing fragmentation adapter below the game protocol.</summary>
public sealed class FragmentingTransport : IRealtimeTransport
{
    private const ushort Magic = 0x4854;
    /// <summary>
    /// The header is 11 bytes, all little-endian: magic (2), message id (4), fragment index (2),
    /// fragment count (2), delivery mode (1).
    /// </summary>
    private const int HeaderSize = 11;
    private const int MaxFragments = 64;
    private readonly IRealtimeTransport _inner;
    private readonly int _fragmentPayloadSize;
    private readonly ConcurrentQueue<TransportPacket> _completePackets = new();
    private readonly Dictionary<(string Peer, uint Id), Assembly> _assemblies = [];
    private uint _nextMessageId;

    public FragmentingTransport(IRealtimeTransport inner, int maxDatagramBytes = 1000)
    {
        // The datagram must leave at least one payload byte after the header.
        if (maxDatagramBytes <= HeaderSize || maxDatagramBytes > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(maxDatagramBytes));
        _inner = inner;
        _fragmentPayloadSize = maxDatagramBytes - HeaderSize;
    }

    public string LocalPeerId => _inner.LocalPeerId;
    public bool IsOpen => _inner.IsOpen;
    public ValueTask OpenAsync(CancellationToken cancellationToken = default) => _inner.OpenAsync(cancellationToken);

    public async ValueTask SendAsync(string peerId, ReadOnlyMemory<byte> payload, DeliveryMode delivery, CancellationToken cancellationToken = default)
    {
        // This is ceiling division with a minimum of one, so an empty payload still sends one
        // header-only fragment. With the default 1000 bytes, each fragment carries 989 bytes. A
        // 2500-byte message gives (2500+988)/989 = 3 fragments, of 989, 989 and 522 bytes.
        var count = Math.Max(1, (payload.Length + _fragmentPayloadSize - 1) / _fragmentPayloadSize);
        if (count > MaxFragments) throw new InvalidDataException($"Message needs {count} fragments; maximum is {MaxFragments}.");
        // Receivers key assemblies by sender and this id, so ids only need to be distinct per
        // sender among messages still being assembled.
        var messageId = ++_nextMessageId;
        for (var index = 0; index < count; index++)
        {
            var offset = index * _fragmentPayloadSize;
            var length = Math.Min(_fragmentPayloadSize, payload.Length - offset);
            var datagram = new byte[HeaderSize + length];
            BinaryPrimitives.WriteUInt16LittleEndian(datagram, Magic);
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(2), messageId);
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(6), (ushort)index);
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(8), (ushort)count);
            datagram[10] = (byte)delivery;
            payload.Span.Slice(offset, length).CopyTo(datagram.AsSpan(HeaderSize));
            await _inner.SendAsync(peerId, datagram, delivery, cancellationToken);
        }
    }

    public bool TryReceive(out TransportPacket packet) => _completePackets.TryDequeue(out packet);

    public void Pump()
    {
        _inner.Pump();
        while (_inner.TryReceive(out var packet)) AcceptFragment(packet);
        var expiry = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(5);
        // Incomplete messages older than five seconds are dropped, so a lost fragment only holds
        // memory until then.
        foreach (var entry in _assemblies.Where(item => item.Value.CreatedAt < expiry).ToArray()) _assemblies.Remove(entry.Key);
    }

    public ValueTask DisposeAsync() => _inner.DisposeAsync();

    private void AcceptFragment(TransportPacket packet)
    {
        var data = packet.Payload.Span;
        // Datagrams that are too short or lack the magic are ignored without error.
        if (data.Length < HeaderSize || BinaryPrimitives.ReadUInt16LittleEndian(data) != Magic) return;
        var id = BinaryPrimitives.ReadUInt32LittleEndian(data[2..]);
        var index = BinaryPrimitives.ReadUInt16LittleEndian(data[6..]);
        var count = BinaryPrimitives.ReadUInt16LittleEndian(data[8..]);
        var delivery = (DeliveryMode)data[10];
        // This rejects a zero or oversized count, an index outside the count, and an unknown
        // delivery byte.
        if (count is 0 or > MaxFragments || index >= count || !Enum.IsDefined(delivery)) return;
        var key = (packet.SenderId, id);
        if (!_assemblies.TryGetValue(key, out var assembly))
            _assemblies.Add(key, assembly = new Assembly(count, delivery));
        // If a fragment disagrees with the pending assembly on count or delivery, the whole
        // assembly is discarded along with that fragment.
        if (assembly.Parts.Length != count || assembly.Delivery != delivery)
        {
            _assemblies.Remove(key);
            return;
        }
        // A duplicated fragment keeps the first copy it received.
        assembly.Parts[index] ??= data[HeaderSize..].ToArray();
        if (assembly.Parts.Any(part => part is null)) return;
        var length = assembly.Parts.Sum(part => part!.Length);
        var payload = new byte[length];
        var offset = 0;
        foreach (var part in assembly.Parts) { part!.CopyTo(payload, offset); offset += part.Length; }
        _assemblies.Remove(key);
        // The finished message carries the delivery mode from the fragment headers, not the inner
        // transport's tag.
        _completePackets.Enqueue(new TransportPacket(packet.SenderId, payload, assembly.Delivery));
    }

    private sealed class Assembly
    {
        public Assembly(int count, DeliveryMode delivery) { Parts = new byte[count][]; Delivery = delivery; }
        public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
        public byte[]?[] Parts { get; }
        public DeliveryMode Delivery { get; }
    }
}
