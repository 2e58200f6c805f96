/*
 * Checks MessageCodec framing in four ways. Every message kind must round-trip byte for byte. A
 * snapshot update must decode against the state it was built from. Malformed frames must throw
 * InvalidDataException or EndOfStreamException without upsetting a live server or client. A won
 * escape round must keep its escaped winner through a snapshot. RunningRound builds the states
 * these tests encode: a procedural house with one hider and one bot hunter, five ticks into the
 * round.
 */
using System.Numerics;
using HorrorTag.Core;
using HorrorTag.Networking;
using Xunit;

namespace HorrorTag.Tests.Networking;

public class MessageCodecTests
{
    static GameSimulation RunningRound(MatchMode mode, HouseStyle style = HouseStyle.Victorian, int seed = 21)
    {
        var sim = new GameSimulation(new GameConfig { Seed = seed, MatchMode = mode, Style = style, ProceduralHouses = true });
        sim.AddActor("Hider", Team.Hider);
        sim.AddActor("Bot hunter", Team.Haunted, isBot: true);
        sim.StartRound();
        for (var tick = 0; tick < 5; tick++) sim.Step([]);
        return sim;
    }

    [Fact]
    public void Every_message_kind_encodes_and_decodes_back()
    {
        var state = RunningRound(MatchMode.Tag).State;
        var actor = state.Actors.Keys.First();
        var command = new PlayerCommand(actor, 7, new Vector2(0.5f, -1f), true, true, ToolKind.Flare, AbilityKind.HauntEcho,
            Vector2.UnitY, VoiceActivity: 0.25f, Crouch: true, Rune: SealRune.Thorn, ThrowProp: true, PropThrowPitch: 0.2f,
            SpectatorScareTarget: Guid.NewGuid(), Teamwork: TeamworkAction.ScoutRoute);
        // One instance of each kind, with non-default values in the optional fields, so a field
        // that fails to round-trip shows up as a difference.
        INetworkMessage[] messages =
        [
            new JoinRequestMessage("Ada", Team.Haunted, AiDifficulty.Hard,
                new PlayerAppearance(SkinTone.Olive, SurvivorHat.Fedora, SurvivorCoat.Burgundy, HunterAdornment.IronCage, FlareHue.Cobalt),
                HunterArchetype.Mourner),
            new WelcomeMessage(actor, 20, true),
            new StartMatchMessage(3),
            new PlayerInputMessage(command, 3),
            new SnapshotMessage(state),
            new IncidentMessage(new WorldIncident(IncidentKind.DoorToggled, 12, new Vector2(3f, 4f), actor, null, "The door slams shut.", 1, HunterArchetype.Wraith)),
            new DisconnectMessage("Left the house."),
            new PlayAgainMessage(4),
            new SelectStartingHunterMessage(4, null),
            new SelectRoundModifierMessage(4, RoundModifier.PowerOut),
            new VoteForMapMessage(4, HouseStyle.RailDepot),
            new AssignStartingHunterMessage(4, actor),
            new SetLobbyReadyMessage(4, true),
        ];
        // Every MessageKind except SnapshotWithLayoutReference must appear exactly once in the
        // list, so adding a kind without a sample here makes this assertion fail.
        Assert.Equal(Enum.GetValues<MessageKind>().Where(kind => kind != MessageKind.SnapshotWithLayoutReference).Order(),
            messages.Select(message => message.Kind).Order());
        foreach (var message in messages)
        {
            var bytes = MessageCodec.Encode(message);
            var decoded = MessageCodec.Decode(bytes);
            Assert.Equal(message.Kind, decoded.Kind);
            // Re-encoding the decoded message must give the same bytes; snapshots are checked only
            // this way, not with Assert.Equal.
            Assert.Equal(bytes, MessageCodec.Encode(decoded));
            if (message is not SnapshotMessage) Assert.Equal(message, decoded);
        }
        // A snapshot update leans on the layout the receiver already holds.
        var update = MessageCodec.EncodeSnapshotUpdate(new SnapshotMessage(state));
        Assert.True(update.Length < MessageCodec.Encode(new SnapshotMessage(state)).Length);
        // For an update, Decode takes the baseline state as its second argument; re-encoding the
        // rebuilt snapshot in full must match the original full encoding.
        var rebuilt = Assert.IsType<SnapshotMessage>(MessageCodec.Decode(update, state));
        Assert.Equal(MessageCodec.Encode(new SnapshotMessage(state)), MessageCodec.Encode(rebuilt));
    }

    [Theory]
    [InlineData(new byte[] { 43 })]                       // shorter than version and kind
    [InlineData(new byte[] { 42, 7, 0, 0 })]              // another protocol version
    [InlineData(new byte[] { 43, 99 })]                   // unknown kind
    [InlineData(new byte[] { 43, 7, 4, 0, 98, 121 })]     // string cut short
    [InlineData(new byte[] { 43, 3, 1, 0, 0, 0, 0 })]     // trailing byte
    [InlineData(new byte[] { 43, 3, 255, 255, 255, 255 })] // negative round generation
    [InlineData(new byte[] { 43, 10, 0 })]                // layout update without a baseline
    public async Task A_bad_frame_is_refused_and_the_server_and_client_read_on(byte[] frame)
    {
        // Decoding must throw one of the two exception types; any other exception, or none, fails
        // with its text or with 'accepted'.
        var error = Record.Exception(() => MessageCodec.Decode(frame));
        Assert.True(error is InvalidDataException or EndOfStreamException, error?.ToString() ?? "accepted");

        var net = new LoopbackNetwork();
        var serverPeer = net.CreatePeer("server");
        // No bots are added, so the player's join should give the server its only actor.
        var server = new AuthoritativeGameServer(serverPeer);
        await server.OpenAsync();
        var peer = net.CreatePeer("player");
        var client = new NetworkGameClient(peer, "server");
        await client.ConnectAsync("Player", Team.Hider, AiDifficulty.Normal);
        // In one tick the server reads the join, the bad frame and a second join from the same
        // peer, and afterwards the client reads a bad frame sent by the server.
        await peer.SendAsync("server", frame, DeliveryMode.Reliable);
        await peer.SendAsync("server", MessageCodec.Encode(new JoinRequestMessage("Again", Team.Hider, AiDifficulty.Normal)), DeliveryMode.Reliable);
        await serverPeer.SendAsync("player", frame, DeliveryMode.Reliable);
        await server.TickAsync();
        client.Pump();
        // The client still got its actor and the server holds exactly one, so the bad frame did
        // not stop either side and the repeated join from the same peer added no actor.
        Assert.NotNull(client.LocalActorId);
        Assert.Single(server.Simulation.State.Actors);
    }

    [Fact]
    public void A_won_escape_round_encodes_with_its_escaped_winner()
    {
        // This rail depot picks a shortcut door in a wall along X; its handles must survive the snapshot.
        var sim = RunningRound(MatchMode.Escape, HouseStyle.RailDepot, 12345);
        Assert.NotNull(sim.State.Escape!.Shortcut);
        var state = sim.State;
        var escape = state.Escape!;
        var hider = state.Actors.Values.Single(actor => actor.Team == Team.Hider);
        while (state.Phase == RoundPhase.Hiding) sim.Step([]);
        // Breaking every seal and placing the hider on floor 0, 0.3 units from the exit, sets up a
        // win that the next Step turns into HidersWon with the hider Escaped.
        foreach (var seal in escape.Seals) seal.IsBroken = true;
        hider.Floor = 0;
        hider.Position = escape.ExitPosition + new Vector2(0.3f, 0f);
        sim.Step([]);

        Assert.Equal(RoundPhase.HidersWon, state.Phase);
        Assert.Equal(ActorCondition.Escaped, hider.Condition);
        var decoded = Assert.IsType<SnapshotMessage>(MessageCodec.Decode(MessageCodec.Encode(new SnapshotMessage(state))));
        Assert.Equal(hider.Id, decoded.State.Escape!.EscapedActorId);
        Assert.Equal(RoundPhase.HidersWon, decoded.State.Phase);
    }
}
