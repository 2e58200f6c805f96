/*
 * Runs the online client classes against StandInApp hosted in the same process, with a fresh
 * server for each test so lobby lists and rosters start empty. The tests cover rooms made, listed
 * and joined by invite code, and play and voice relay between two dedicated clients after a
 * reconnect. They also cover public matchmaking with reporting and blocking, browser-based account
 * verification and persistent parties. The rest cover cloud evidence merged across linked
 * identities, staging a desktop update and a wrong room code. StandIn owns the web app's lifetime,
 * Room builds a connected host and guest, and Until polls asynchronous conditions with a time
 * limit.
 */
using System.IO.Compression;
using System.Net;
using System.Numerics;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.OnlineStandIn;
using HorrorTag.Updates;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace HorrorTag.Tests.Online;

/// <summary>
/// The project's own online clients, end to end against the loopback stand-in
/// (stubs/HorrorTag.OnlineStandIn), which runs in-process on a free port for each test.
/// </summary>
public class OnlineTests
{
    [Fact]
    public async Task Rooms_are_created_listed_and_joined_by_code()
    {
        // Because of await using, the server is stopped and disposed at the end of each test, even
        // when an assertion fails.
        await using var standIn = await StandIn.StartAsync();
        using var api = standIn.Api();
        await api.CheckVersionAsync();
        var host = await api.CreateAsync(new OnlineCreateRequest("Night run", "Ann", IsPrivate: false));
        // The fresh server holds only this room, so the list must contain exactly it, still
        // Waiting and on the codec's current protocol version.
        var listed = Assert.Single(await api.ListAsync());
        Assert.Equal(host.Lobby.Id, listed.Id);
        Assert.Equal(RoundPhase.Waiting, listed.Phase);
        Assert.Equal(MessageCodec.ProtocolVersion, listed.Protocol);

        // Turning the invite code into a link and reading it back must yield a code that JoinAsync
        // accepts.
        Assert.True(LobbyInvite.TryRead(LobbyInvite.Link(host.InviteCode), out var code));
        var guest = await api.JoinAsync(code, "Bo");
        Assert.Equal(host.Lobby.Id, guest.Lobby.Id);
        Assert.False(guest.IsHost);
        var roster = await api.RosterAsync(host.Lobby.Id);
        // Roster order follows join order, and the creator is the one flagged as host.
        Assert.Equal(["Ann", "Bo"], roster.Players.Select(player => player.DisplayName));
        Assert.True(roster.Players.Single(player => player.Id == host.PlayerId).IsHost);
    }

    [Fact]
    public async Task Two_players_play_online_and_a_dropped_connection_resumes()
    {
        await using var standIn = await StandIn.StartAsync();
        await using var room = await Room.ConnectAsync(standIn);
        var (host, guest) = (room.Host, room.Guest);
        Assert.True(host.Welcome!.IsHost);
        Assert.False(guest.Welcome!.IsHost);
        var guestId = guest.Ticket.PlayerId;
        // Waits until the guest shows up in the host's snapshots before its connection is cut.
        await Until(() => host.LatestState?.Actors.ContainsKey(guestId) == true);

        var firstToken = guest.Ticket.AccessToken;
        // After the interrupt the client reconnects by itself. Generation 2 marks the second
        // connection, which keeps the same actor id and holds a new access token.
        guest.InterruptConnection();
        await Until(() => guest.ConnectionGeneration == 2 && guest.Status == OnlineConnectionState.Connected);
        Assert.Equal(guestId, guest.Welcome!.ActorId);
        Assert.NotEqual(firstToken, guest.Ticket.AccessToken);

        Assert.True(host.Send(new StartMatchMessage(host.LatestState!.RoundGeneration)));
        await Until(() => guest.LatestState?.Phase == RoundPhase.Hiding);
        var round = guest.LatestState!.RoundGeneration;
        var start = guest.LatestState.Actors[guestId].Position;
        uint sequence = 0;
        // The condition sends one input with a fresh sequence on every poll, about every 50 ms,
        // until the guest's own snapshots show it more than 0.5 units from its starting position.
        await Until(() =>
        {
            guest.Send(new PlayerInputMessage(new PlayerCommand(guestId, ++sequence, Vector2.UnitX, false, false, null, null, Vector2.UnitX), round));
            return Vector2.Distance(guest.LatestState!.Actors[guestId].Position, start) > 0.5f;
        });
    }

    [Fact]
    public async Task Voice_sent_by_one_player_reaches_the_other()
    {
        await using var standIn = await StandIn.StartAsync();
        await using var room = await Room.ConnectAsync(standIn);
        using var encoder = new VoiceEncoder();
        var packets = new List<byte[]>();
        // FrameSamples samples at SampleRate fill exactly one frame, so exactly one packet
        // results.
        encoder.Push([.. Enumerable.Range(0, VoicePacket.FrameSamples).Select(i => 0.3f * MathF.Sin(i * 0.2f))], VoicePacket.SampleRate, false, packets.Add);

        Assert.True(room.Host.SendVoice(Assert.Single(packets)));
        await Until(() => !room.Guest.Voices.IsEmpty);
        Assert.True(room.Guest.Voices.TryDequeue(out var voice));
        Assert.Equal(room.Host.Ticket.PlayerId, voice.SpeakerId);
        Assert.Equal(packets[0], voice.Packet);
        // The guest gets the packet unchanged with the host as speaker, while the host's own queue
        // stays empty, so a speaker does not receive its own voice.
        Assert.Empty(room.Host.Voices);
    }

    [Fact]
    public async Task Public_matchmaking_pairs_claims_and_moderates_peers()
    {
        await using var standIn = await StandIn.StartAsync();
        using var api = standIn.Api();
        using var matchmaking = new PublicMatchmakingApi(api);
        // The server offers a single region, used for both players.
        var region = Assert.Single((await matchmaking.GetRegionsAsync()).Available);
        var ann = await SignInAsync(api, "Ann");
        var bo = await SignInAsync(api, "Bo");

        var request = new MatchmakingRequest(MatchmakingPlaylist.CuratedVersus, MatchmakingRole.Hunter, region, 20);
        Assert.Equal(MatchmakingState.Waiting, (await matchmaking.JoinAsync(ann, request)).State);
        // Ann waits as Hunter, and Bo asks for Either and is paired as Survivor. Ann's view then
        // shows the same allocation with the Hunter role.
        var paired = await matchmaking.JoinAsync(bo, request with { Role = MatchmakingRole.Either });
        Assert.Equal(MatchmakingState.Matched, paired.State);
        Assert.Equal(MatchmakingRole.Survivor, paired.AssignedRole);
        var annView = await matchmaking.GetCurrentAsync(ann);
        Assert.Equal((paired.AllocationId, MatchmakingRole.Hunter), (annView!.AllocationId, annView.AssignedRole));

        // Each player claims its own allocation, and both tickets must point to the same lobby.
        var annTicket = await matchmaking.ClaimAsync(ann, annView.AllocationId!.Value);
        var boTicket = await matchmaking.ClaimAsync(bo, paired.AllocationId!.Value);
        var lobby = annTicket.Lobby.Id;
        Assert.Equal(lobby, boTicket.Lobby.Id);
        // Ann's peer list holds Bo alone and unblocked. After the report and the block it still
        // lists Bo, now marked blocked, and blocking does not make Ann leave the party.
        var peer = Assert.Single(await matchmaking.ListPeersAsync(ann, lobby));
        Assert.Equal((boTicket.PlayerId, "Bo", false), (peer.PlayerId, peer.DisplayName, peer.IsBlocked));
        await matchmaking.ReportPeerAsync(ann, lobby, peer.PlayerId, PartyReportReason.DisruptiveBehavior, "Camped the exit.");
        Assert.False((await matchmaking.BlockPeerAsync(ann, lobby, peer.PlayerId)).LeftParty);
        Assert.True(Assert.Single(await matchmaking.ListPeersAsync(ann, lobby)).IsBlocked);

        // Cancelling clears Ann's current matchmaking entry.
        await matchmaking.CancelAsync(ann);
        Assert.Null(await matchmaking.GetCurrentAsync(ann));
    }

    [Fact]
    public async Task Account_sign_in_polls_to_verified_credentials()
    {
        await using var standIn = await StandIn.StartAsync();
        using var api = standIn.Api();
        using var account = new VerifiedIdentityApi(api);
        // Without credentials, the status reports that verification is required and that nothing
        // is verified yet.
        var anonymous = await account.GetStatusAsync();
        Assert.True(anonymous.Required);
        Assert.False(anonymous.CredentialVerified);

        var challenge = await account.BeginAsync("Ann");
        // Polling before the browser address has been opened reports Waiting. The plain HttpClient
        // GET plays the part of the player's browser, after which the same poll token yields
        // Verified credentials.
        Assert.Equal(VerifiedIdentityPollState.Waiting, (await account.PollAsync(challenge.PollToken)).State);
        using (var browser = new HttpClient())
            (await browser.GetAsync(challenge.BrowserUrl)).EnsureSuccessStatusCode();
        var result = await account.PollAsync(challenge.PollToken);
        Assert.Equal(VerifiedIdentityPollState.Verified, result.State);
        var status = await account.GetStatusAsync(result.Credentials);
        Assert.True(status.CredentialVerified && status.CredentialValid);
    }

    [Fact]
    public async Task A_persistent_party_invites_reorganises_and_plays_in_its_room()
    {
        await using var standIn = await StandIn.StartAsync();
        using var api = standIn.Api();
        using var parties = new PersistentPartyApi(api);
        // Three separate identities: Ann creates the party, and Bo and Cy join with a code read
        // back from a full invite link built on the server origin.
        var ann = await parties.CreateIdentityAsync("Ann");
        var bo = await parties.CreateIdentityAsync("Bo");
        var cy = await parties.CreateIdentityAsync("Cy");
        var created = await parties.CreateAsync(ann);
        Assert.True(PartyInviteLink.TryRead(api.Origin, PartyInviteLink.Create(api.Origin, created.Invite.InviteCode), out var code));
        await parties.JoinAsync(bo, code);
        var party = await parties.JoinAsync(cy, code);
        // Members are listed in joining order, with the creator first.
        Assert.Equal([ann.MemberId, bo.MemberId, cy.MemberId], party.Members.Select(member => member.MemberId));

        // After the transfer Bo leads, so the kick is done by Bo rather than Ann, and Cy then has
        // no current party.
        party = await parties.TransferLeadershipAsync(ann, party.Id, bo.MemberId);
        Assert.Equal(bo.MemberId, party.LeaderId);
        await parties.KickAsync(bo, party.Id, cy.MemberId);
        Assert.Null(await parties.GetCurrentAsync(cy));
        await parties.ReportAsync(ann, cy.MemberId, PartyReportReason.InappropriateName, "Rude name.");
        // Ann can still report and block Cy after the kick, and blocking does not take Ann out of
        // the party.
        Assert.False((await parties.BlockAsync(ann, cy.MemberId)).LeftParty);
        Assert.Equal(cy.MemberId, Assert.Single(await parties.ListBlocksAsync(ann)).MemberId);

        // The leader creates a private room for the party. Ann's party view then shows it as the
        // current room, and Ann joins it through the party rather than with an invite code.
        var hostTicket = await parties.CreateRoomAsync(bo, party.Id,
            new OnlineCreateRequest("Party Case", "Bo", IsPrivate: true, FriendsNight: true, Style: HouseStyle.Farmhouse), "local");
        Assert.Equal(hostTicket.Lobby.Id, (await parties.GetCurrentAsync(ann))!.CurrentRoom!.LobbyId);
        var annTicket = await parties.JoinRoomAsync(ann, party.Id);
        Assert.Equal(hostTicket.Lobby.Id, annTicket.Lobby.Id);
        // The roster lists Bo, who created the room, before Ann.
        Assert.Equal(["Bo", "Ann"], (await api.RosterAsync(hostTicket.Lobby.Id)).Players.Select(player => player.DisplayName));
    }

    [Fact]
    public async Task Cloud_case_evidence_merges_across_linked_devices()
    {
        await using var standIn = await StandIn.StartAsync();
        using var api = standIn.Api();
        using var parties = new PersistentPartyApi(api);
        using var cloud = new CloudCaseProfileApi(api);
        // The first two supported case styles give two separate evidence entries.
        var (first, second) = (CaseMapRules.SupportedStyles[0], CaseMapRules.SupportedStyles[1]);
        // Two identities with the same name act as two devices, and before any merge the phone has
        // no cloud profile.
        var phone = await parties.CreateIdentityAsync("Ann");
        var desktop = await parties.CreateIdentityAsync("Ann");
        Assert.Null(await cloud.GetAsync(phone));

        await cloud.MergeAsync(phone, [new(first, CloudCaseRoutes.Main)]);
        // A second merge for the same style ORs its routes into the existing entry instead of
        // adding another one, giving Main | Alternate.
        var merged = await cloud.MergeAsync(phone, [new(first, CloudCaseRoutes.Alternate)]);
        Assert.Equal(CloudCaseRoutes.Main | CloudCaseRoutes.Alternate, Assert.Single(merged.Evidence).Routes);
        await cloud.MergeAsync(desktop, [new(second, CloudCaseRoutes.Main)]);

        var code = await cloud.CreateDeviceCodeAsync(phone);
        // The test pins the device code at 76 characters.
        Assert.Equal(76, code.Code.Length);
        // Linking the desktop with the phone's code joins it to the phone's profile, whose id is
        // returned. The phone then reads back the evidence of both devices, ordered here by style.
        var linked = await cloud.LinkDeviceAsync(desktop, code.Code);
        Assert.Equal(merged.Id, linked.Id);
        var readBack = await cloud.GetAsync(phone);
        Assert.Equal([new(first, CloudCaseRoutes.Main | CloudCaseRoutes.Alternate), new CloudCaseEvidence(second, CloudCaseRoutes.Main)],
            readBack!.Evidence.OrderBy(evidence => evidence.Style));
    }

    [Fact]
    public async Task The_desktop_update_is_fetched_validated_and_staged()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = DesktopReleaseClient.CreateDefault();
        // The origin ends in a slash, so the relative path is appended to it rather than replacing
        // its last segment.
        var manifest = await client.FetchManifestAsync(new Uri(standIn.Origin, "api/releases/latest/linux"), default, requireLinuxArtifact: true);
        var artifact = manifest.FindArtifact(ReleaseTargets.Linux, ReleaseTargets.X64)!;
        var folder = Directory.CreateTempSubdirectory("horrortag-update-");
        try
        {
            var staged = await client.StageArtifactAsync(manifest, artifact, folder.FullName, default);
            // The staged file must have the manifest's size and must open as a zip holding one
            // README.txt.
            Assert.Equal(artifact.SizeBytes, new FileInfo(staged).Length);
            using var zip = ZipFile.OpenRead(staged);
            Assert.Equal("README.txt", Assert.Single(zip.Entries).Name);
        }
        finally { folder.Delete(recursive: true); }
    }

    [Fact]
    public async Task A_wrong_room_code_is_not_found()
    {
        await using var standIn = await StandIn.StartAsync();
        using var api = standIn.Api();
        var host = await api.CreateAsync(new OnlineCreateRequest("Night run", "Ann", IsPrivate: true));
        // The wrong code is chosen to differ from the real one, so the lookup cannot hit the
        // created room by chance.
        var wrong = host.InviteCode == "ZZZZZZ" ? "YYYYYY" : "ZZZZZZ";
        var error = await Assert.ThrowsAsync<LobbyApiException>(() => api.JoinAsync(wrong, "Bo"));
        Assert.Equal(HttpStatusCode.NotFound, error.Status);
    }

    /// <summary>Signs in through the account routes, opening the browser address as the player would.</summary>
    static async Task<PartyCredentials> SignInAsync(OnlineLobbyApi api, string name)
    {
        using var account = new VerifiedIdentityApi(api);
        var challenge = await account.BeginAsync(name);
        using (var browser = new HttpClient())
            (await browser.GetAsync(challenge.BrowserUrl)).EnsureSuccessStatusCode();
        // Returns the credentials from the poll that follows the browser step; the null-forgiving
        // operator relies on that poll having reached Verified.
        return (await account.PollAsync(challenge.PollToken)).Credentials!;
    }

    static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms for up to 10 seconds, then checks once more so that a timeout fails as
        // an assertion. A condition with side effects runs once per poll.
        for (var waited = 0; waited < 10_000 && !condition(); waited += 50) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>The stand-in on 127.0.0.1 with a port the system picks.</summary>
    sealed class StandIn(WebApplication app, Uri origin) : IAsyncDisposable
    {
        public Uri Origin { get; } = origin;

        public static async Task<StandIn> StartAsync(params string[] settings)
        {
            // Port 0 lets the system pick a free port, warnings-only logging keeps test output
            // short, and any extra settings are appended after these arguments.
            var app = StandInApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. settings]);
            await app.StartAsync();
            // The bound address is read back after start, and a trailing slash is added so
            // relative URIs resolve beneath it.
            return new StandIn(app, new Uri(app.Urls.Single().TrimEnd('/') + "/"));
        }

        /// <summary>
        /// Each call returns a new OnlineLobbyApi that the caller must dispose.
        /// </summary>
        public OnlineLobbyApi Api() => new(Origin);

        public async ValueTask DisposeAsync()
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    /// <summary>A room with two hider bots and a Hunter bot, its host and one guest connected over /ws.</summary>
    sealed class Room(OnlineLobbyApi api, DedicatedGameClient host, DedicatedGameClient guest) : IAsyncDisposable
    {
        public DedicatedGameClient Host { get; } = host;
        public DedicatedGameClient Guest { get; } = guest;

        public static async Task<Room> ConnectAsync(StandIn standIn)
        {
            var api = standIn.Api();
            // Both tickets come from the HTTP API before either client connects, and the host
            // connects first.
            var hostTicket = await api.CreateAsync(new OnlineCreateRequest("Night run", "Ann", IsPrivate: false, HiderBots: 2, HunterBots: 1));
            var guestTicket = await api.JoinAsync(hostTicket.InviteCode, "Bo");
            var room = new Room(api, new DedicatedGameClient(api, hostTicket, "Ann", Team.Hider), new DedicatedGameClient(api, guestTicket, "Bo", Team.Hider));
            await room.Host.ConnectAsync();
            await room.Guest.ConnectAsync();
            return room;
        }

        public async ValueTask DisposeAsync()
        {
            // The guest is disposed before the host, and the shared API client is disposed last,
            // after both game clients that use it.
            await Guest.DisposeAsync();
            await Host.DisposeAsync();
            api.Dispose();
        }
    }
}
