/*
 * Runs the authoritative server and a client over EosP2PTransport wrapped in FragmentingTransport,
 * then tests the fragment layer directly over loopback. The first test shows that a snapshot too
 * large for one EOS packet still arrives intact. The second hand-builds fragment datagrams and
 * sends them out of order, one of them twice and with stray datagrams between. It checks that they
 * rebuild into one message that keeps the delivery mode named in the header. It also checks the
 * limit on how many fragments one message may use.
 */
using System.Buffers.Binary;
using System.Numerics;
using HorrorTag.Core;
using HorrorTag.EosStandIn;
using HorrorTag.Networking;
using Xunit;

namespace HorrorTag.Tests.Networking;

public class EosP2PTests
{
    [Fact]
    public async Task A_match_crosses_EOS_P2P_with_snapshots_split_into_fragments()
    {
        var eos = new EosP2PStandInNetwork();
        var serverApi = eos.CreatePeer();
        var server = new AuthoritativeGameServer(new FragmentingTransport(new EosP2PTransport(serverApi)), new GameConfig { Seed = 5 });
        await server.OpenAsync();
        server.AddBot("Bot hunter", Team.Haunted);
        // The client addresses the server by the server peer's LocalProductUserId rather than by a
        // name.
        var client = new NetworkGameClient(new FragmentingTransport(new EosP2PTransport(eos.CreatePeer())), serverApi.LocalProductUserId!);
        await client.ConnectAsync("Player", Team.Hider, AiDifficulty.Normal);
        await server.TickAsync();
        client.Pump();
        Assert.True(client.IsHost);
        Assert.Equal(2, client.LatestState!.Actors.Count);

        await client.StartMatchAsync();
        await server.TickAsync();
        var id = client.LocalActorId!.Value;
        var start = server.Simulation.State.Actors[id].Position;
        // At least ten inputs are sent, then ticking goes on until the server tick is even, the
        // ticks on which a snapshot goes out, so the client's state can match the server exactly.
        for (var tick = 0; tick < 10 || server.Simulation.State.Tick % 2 != 0; tick++)
        {
            await client.SendInputAsync(new Vector2(1f, 0f), false, false, null, null, new Vector2(1f, 0f));
            await server.TickAsync();
        }
        client.Pump();
        Assert.NotEqual(start, server.Simulation.State.Actors[id].Position);
        Assert.Equal(RoundPhase.Hiding, client.LatestState!.Phase);
        Assert.Equal(server.Simulation.State.Actors[id].Position, client.LatestState.Actors[id].Position);
        // Unfragmented, a snapshot is more than one EOS packet may carry.
        Assert.True(MessageCodec.Encode(new SnapshotMessage(server.Simulation.State)).Length > EosP2PStandInNetwork.MaxPacketBytes);
    }

    [Fact]
    public async Task Fragments_rebuild_in_any_order_once_and_keep_their_delivery_mode()
    {
        var net = new LoopbackNetwork();
        var sender = net.CreatePeer("sender");
        var receiver = new FragmentingTransport(net.CreatePeer("receiver"), maxDatagramBytes: 16);
        await sender.OpenAsync();
        await receiver.OpenAsync();
        var payload = Enumerable.Range(0, 12).Select(value => (byte)value).ToArray();
        // Three 5-byte fragments of message 9 (16-byte datagrams less the 11-byte header), last first,
        // one sent twice, with a stray datagram in between.
        foreach (var index in new[] { 2, 0, 0, 1 })
        {
            // For 12 payload bytes the chunks are bytes 0–4, 5–9 and 10–11; index 2 takes
            // Math.Min(5, 12 − 10) = 2 bytes.
            var chunk = payload.AsSpan(index * 5, Math.Min(5, payload.Length - index * 5));
            var datagram = new byte[11 + chunk.Length];
            // Header fields, all little-endian: a set 16-bit value at offset 0, the message id at
            // 2, the fragment index at 6, the fragment count at 8 and the original delivery mode
            // at 10.
            BinaryPrimitives.WriteUInt16LittleEndian(datagram, 0x4854);
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(2), 9);
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(6), (ushort)index);
            BinaryPrimitives.WriteUInt16LittleEndian(datagram.AsSpan(8), 3);
            datagram[10] = (byte)DeliveryMode.Reliable;
            chunk.CopyTo(datagram.AsSpan(11));
            // The fragments travel Unreliable, yet the rebuilt packet must report the Reliable
            // mode written into the header.
            await sender.SendAsync("receiver", datagram, DeliveryMode.Unreliable);
            // Three bytes are shorter than the 11-byte header, so this datagram cannot be a
            // fragment; the final TryReceive shows it never comes out as a packet.
            await sender.SendAsync("receiver", new byte[] { 1, 2, 3 }, DeliveryMode.Unreliable);
        }
        receiver.Pump();
        Assert.True(receiver.TryReceive(out var packet));
        Assert.Equal(payload, packet.Payload.ToArray());
        Assert.Equal(DeliveryMode.Reliable, packet.Delivery);
        Assert.Equal("sender", packet.SenderId);
        Assert.False(receiver.TryReceive(out _));
        // 64 fragments is the most one message may take.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            receiver.SendAsync("sender", new byte[5 * 64 + 1], DeliveryMode.Reliable).AsTask());
    }
}
