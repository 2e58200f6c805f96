/*
 * Drives a loopback match with a bot hunter and two hider clients. It checks that a danger ping
 * from the host reaches the guest as a single TeamPing incident only after hiding ends, and that a
 * repeat sent at once is dropped. The host's pings skip its client and go out as raw input
 * messages. The guest's side is read from its pumped incident list.
 */
using HorrorTag.Core;
using HorrorTag.Networking;
using Xunit;

namespace HorrorTag.Tests.Game;

/// <summary>In-room jobs of the online client, through the project's server over loopback.</summary>
public class RoomTests
{
    [Fact]
    public async Task A_team_ping_reaches_the_teammate_once_per_cooldown()
    {
        var net = new LoopbackNetwork();
        // HidingTimeSeconds = 1 keeps the hiding phase short, so the wait loop below ends after
        // only a few ticks.
        var server = new AuthoritativeGameServer(net.CreatePeer("server"), new GameConfig { Seed = 9, MatchMode = MatchMode.Escape, HidingTimeSeconds = 1 });
        await server.OpenAsync();
        server.AddBot("Bot hunter", Team.Haunted);
        var hostPeer = net.CreatePeer("host");
        var host = new NetworkGameClient(hostPeer, "server");
        var guest = new NetworkGameClient(net.CreatePeer("guest"), "server");
        await host.ConnectAsync("Host", Team.Hider, AiDifficulty.Normal);
        await guest.ConnectAsync("Guest", Team.Hider, AiDifficulty.Normal);
        await server.TickAsync();
        host.Pump();
        await host.StartMatchAsync();
        // LocalActorId is set only once host.Pump has read the server's welcome, which is why the
        // server tick and the pump come before this line.
        var hostId = host.LocalActorId!.Value;
        uint sequence = 0;

        // GameRoot.DoorContact.cs sends the ping chosen on the wheel as the teamwork of the next input.
        async Task<WorldIncident[]> Ping()
        {
            var command = new PlayerCommand(hostId, ++sequence, default, false, false, null, null, System.Numerics.Vector2.UnitY,
                Teamwork: TeamworkAction.PingDanger);
            await hostPeer.SendAsync("server", MessageCodec.Encode(new PlayerInputMessage(command, server.Simulation.State.RoundGeneration)), DeliveryMode.Reliable);
            await server.TickAsync();
            guest.Pump();
            var pings = guest.Incidents.Where(incident => incident.Kind == IncidentKind.TeamPing).ToArray();
            // Clearing the list after reading it means each call reports only the pings produced
            // by its own server tick.
            guest.Incidents.Clear();
            return pings;
        }
        Assert.Empty(await Ping());   // still hiding
        while (server.Simulation.State.Phase == RoundPhase.Hiding) await server.TickAsync();
        var ping = Assert.Single(await Ping());
        Assert.Equal((hostId, "Danger"), (ping.SourceActorId, ping.Detail));
        Assert.True(TeamPingRules.CanReceive(guest.LatestState!, ping, guest.LatestState!.Actors[guest.LocalActorId!.Value]));
        Assert.Empty(await Ping());   // within the 1.5 s cooldown
    }
}
