/*
 * Plays matches between an AuthoritativeGameServer and NetworkGameClients over a LoopbackNetwork,
 * ticking the server and pumping clients by hand so each step happens in a set order. The first
 * test follows a round through joining, a host-only start, movement, a guest leaving and a late
 * join being turned away. The second shows that input sent from one peer cannot move an actor that
 * belongs to another. Every send is followed by server.TickAsync, and by a Pump where client state
 * is checked.
 */
using System.Numerics;
using HorrorTag.Core;
using HorrorTag.Networking;
using Xunit;

namespace HorrorTag.Tests.Networking;

public class LoopbackMatchTests
{
    [Fact]
    public async Task A_match_runs_from_join_to_disconnect_between_server_and_clients()
    {
        var net = new LoopbackNetwork();
        var server = new AuthoritativeGameServer(net.CreatePeer("server"), new GameConfig { Seed = 11 });
        await server.OpenAsync();
        server.AddBot("Bot hunter", Team.Haunted);
        var host = new NetworkGameClient(net.CreatePeer("host"), "server");
        var guestPeer = net.CreatePeer("guest");
        var guest = new NetworkGameClient(guestPeer, "server");
        await host.ConnectAsync("Host", Team.Hider, AiDifficulty.Normal);
        // The server ticks between the two joins, so the host's join is handled first and that
        // client becomes the host.
        await server.TickAsync();
        await guest.ConnectAsync("Guest", Team.Hider, AiDifficulty.Normal);
        await server.TickAsync();
        host.Pump(); guest.Pump();
        Assert.True(host.IsHost);
        Assert.False(guest.IsHost);
        // Three actors: the bot hunter plus the two joined hiders.
        Assert.Equal(3, host.LatestState!.Actors.Count);
        await Assert.ThrowsAsync<InvalidOperationException>(() => guest.StartMatchAsync().AsTask());

        await host.StartMatchAsync();
        await server.TickAsync();
        host.Pump();
        Assert.Equal(RoundPhase.Hiding, host.LatestState!.Phase);
        var hostId = host.LocalActorId!.Value;
        var guestId = guest.LocalActorId!.Value;
        var hostStart = server.Simulation.State.Actors[hostId].Position;
        // Snapshots go out on even ticks, so the run stops on one.
        for (var tick = 0; tick < 20 || server.Simulation.State.Tick % 2 != 0; tick++)
        {
            await host.SendInputAsync(new Vector2(1f, 0f), false, false, null, null, new Vector2(1f, 0f));
            await server.TickAsync();
        }
        host.Pump();
        Assert.NotEqual(hostStart, server.Simulation.State.Actors[hostId].Position);
        // Because the loop stopped on an even tick, the host's latest snapshot is from this very
        // tick, so tick and position can be compared exactly.
        Assert.Equal(server.Simulation.State.Tick, host.LatestState!.Tick);
        Assert.Equal(server.Simulation.State.Actors[hostId].Position, host.LatestState.Actors[hostId].Position);

        // The guest leaves: its later input no longer reaches its actor and no snapshots follow it.
        guest.Pump();
        // The leave message is sent raw on the guest's peer, so the guest client keeps sending
        // input afterwards as if it were still connected.
        await guestPeer.SendAsync("server", MessageCodec.Encode(new DisconnectMessage("Left the house.")), DeliveryMode.Reliable);
        await server.TickAsync();
        guest.Pump();
        var guestTick = guest.LatestState!.Tick;
        var guestPosition = server.Simulation.State.Actors[guestId].Position;
        for (var tick = 0; tick < 10; tick++)
        {
            await guest.SendInputAsync(new Vector2(1f, 0f), false, false, null, null, new Vector2(1f, 0f));
            await server.TickAsync();
        }
        guest.Pump();
        // The actor stays in the simulation, but its position no longer changes and the guest's
        // snapshot tick stays where it was.
        Assert.Equal(guestPosition, server.Simulation.State.Actors[guestId].Position);
        Assert.Equal(guestTick, guest.LatestState.Tick);

        // A late joiner is turned away with a reason.
        var late = new NetworkGameClient(net.CreatePeer("late"), "server");
        await late.ConnectAsync("Late", Team.Hider, AiDifficulty.Normal);
        await server.TickAsync();
        late.Pump();
        Assert.Equal("The round is already in progress.", late.DisconnectReason);
        Assert.Null(late.LocalActorId);
    }

    [Fact]
    public async Task A_joined_peer_cannot_steer_another_actor()
    {
        var net = new LoopbackNetwork();
        var server = new AuthoritativeGameServer(net.CreatePeer("server"), new GameConfig { Seed = 5 });
        await server.OpenAsync();
        server.AddBot("Bot hunter", Team.Haunted);
        var host = new NetworkGameClient(net.CreatePeer("host"), "server");
        var rogue = net.CreatePeer("rogue");
        await host.ConnectAsync("Host", Team.Hider, AiDifficulty.Normal);
        await server.TickAsync();
        await rogue.OpenAsync();
        // The rogue joins with a hand-encoded JoinRequestMessage, giving the server a third actor
        // whose owner is the rogue peer.
        await rogue.SendAsync("server", MessageCodec.Encode(new JoinRequestMessage("Rogue", Team.Hider, AiDifficulty.Normal)), DeliveryMode.Reliable);
        await server.TickAsync();
        host.Pump();
        Assert.Equal(3, server.Simulation.State.Actors.Count);

        await host.StartMatchAsync();
        await server.TickAsync();
        var hostId = host.LocalActorId!.Value;
        var start = server.Simulation.State.Actors[hostId].Position;
        for (uint sequence = 1; sequence <= 10; sequence++)
        {
            // The forged commands name the host's actor id. The host sends no input of its own, so
            // any movement could only come from these commands.
            var forged = new PlayerCommand(hostId, sequence, new Vector2(1f, 0f), true, false, null, null, new Vector2(1f, 0f));
            await rogue.SendAsync("server", MessageCodec.Encode(new PlayerInputMessage(forged)), DeliveryMode.Reliable);
            await server.TickAsync();
        }
        Assert.Equal(start, server.Simulation.State.Actors[hostId].Position);
    }
}
