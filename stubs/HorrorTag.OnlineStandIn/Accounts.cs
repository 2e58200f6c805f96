// Stand-in accounts, persistent parties and cloud Case evidence, for local play and tests only.
// Sign-in has no real identity provider: opening the browser address approves the request.
using System.Net;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.OnlineStandIn;

/// <summary>A party identity or signed-in account, known by its bearer token.</summary>
sealed class Member(string displayName)
{
    public Guid Id { get; } = Guid.NewGuid();
    public string DisplayName { get; } = displayName;
    public string AccessToken { get; } = Http.NewToken();
    public bool Verified;
    public HashSet<Guid> Blocked { get; } = [];
    public Party? Party;
    public CaseProfile? Profile;
}

sealed class Party(Member leader)
{
    public Guid Id { get; } = Guid.NewGuid();
    public Member Leader = leader;
    public List<Member> Members { get; } = [leader];
    public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
    public PartyInvite? Invite;
    public Room? Room;
}

/// <summary>A browser sign-in in progress: approved when its browser address is opened.</summary>
sealed class SignIn(string displayName, Member? member)
{
    public string BrowserKey { get; } = Http.NewToken();
    public string PollToken { get; } = Http.NewToken();
    public string DisplayName { get; } = displayName;
    public Member? Member { get; } = member;
    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddMinutes(10);
    public bool Approved;
}

/// <summary>Case evidence shared by linked devices: the routes seen per house style, only ever added to.</summary>
sealed class CaseProfile
{
    public Guid Id { get; } = Guid.NewGuid();
    public int Revision;
    public SortedDictionary<HouseStyle, CloudCaseRoutes> Evidence { get; } = [];

    /// <summary>ORs the routes in; the revision moves only when something was added.</summary>
    public void Merge(IEnumerable<CloudCaseEvidence> evidence)
    {
        var changed = false;
        foreach (var item in evidence)
        {
            var merged = Evidence.GetValueOrDefault(item.Style) | item.Routes;
            changed |= merged != Evidence.GetValueOrDefault(item.Style);
            Evidence[item.Style] = merged;
        }
        if (changed) Revision++;
    }

    public CloudCaseProfile View() => new(Id, Revision, [.. Evidence.Select(pair => new CloudCaseEvidence(pair.Key, pair.Value))]);
}

sealed partial class StandInState
{
    const int MaxPartySize = 8;
    readonly Dictionary<Guid, Member> _members = [];
    readonly Dictionary<string, Member> _membersByToken = new(StringComparer.Ordinal);
    readonly Dictionary<string, SignIn> _signInsByPoll = new(StringComparer.Ordinal);
    readonly Dictionary<string, SignIn> _signInsByBrowser = new(StringComparer.Ordinal);
    readonly Dictionary<Guid, Party> _parties = [];
    readonly List<(Guid Id, Guid From, Guid About, PartyReportReason Reason, string? Detail, DateTimeOffset At)> _reports = [];
    readonly Dictionary<string, (CaseProfile Profile, DateTimeOffset ExpiresAt)> _deviceCodes = new(StringComparer.Ordinal);
    readonly TimeSpan _inviteLifetime = TimeSpan.FromSeconds(configuration.GetValue("StandIn:PartyInviteSeconds", 86400));

    public void MapAccounts(WebApplication app)
    {
        // Account sign-in: matchmaking requires a verified account.
        app.MapGet("/api/account/status", (HttpRequest request) =>
        {
            lock (_gate)
            {
                var member = Http.Bearer(request) is { } token ? _membersByToken.GetValueOrDefault(token) : null;
                return new VerifiedIdentityStatus(Required: true, member?.Verified == true, member is not null);
            }
        });
        app.MapPost("/api/account/sign-in", (HttpRequest request, VerifiedIdentityStartRequest body) =>
        {
            lock (_gate)
            {
                var signIn = new SignIn(Http.Name(body.DisplayName, "display name"), Http.Bearer(request) is null ? null : Authenticate(request));
                _signInsByPoll[signIn.PollToken] = signIn;
                _signInsByBrowser[signIn.BrowserKey] = signIn;
                return new VerifiedIdentityChallenge(new Uri(Http.Origin(request), $"api/account/sign-in/browser?request={signIn.BrowserKey}"),
                    signIn.PollToken, signIn.ExpiresAt);
            }
        });
        app.MapGet("/api/account/sign-in/browser", (string? request) =>
        {
            lock (_gate)
            {
                if (request is null || !_signInsByBrowser.TryGetValue(request, out var signIn) || signIn.ExpiresAt <= DateTimeOffset.UtcNow)
                    return Results.Content("<p>This sign-in link has expired. Start again from the game.</p>", "text/html", statusCode: 404);
                signIn.Approved = true;
                return Results.Content($"<p>Signed in to the HorrorTag stand-in as {WebUtility.HtmlEncode(signIn.DisplayName)}. Return to the game.</p>", "text/html");
            }
        });
        app.MapPost("/api/account/sign-in/poll", (VerifiedIdentityPollRequest body) =>
        {
            lock (_gate)
            {
                if (body.PollToken is null || !_signInsByPoll.TryGetValue(body.PollToken, out var signIn))
                    throw new StandInError(404, "This sign-in was not started or has already finished.");
                if (signIn.ExpiresAt > DateTimeOffset.UtcNow && !signIn.Approved) return new VerifiedIdentityPollResult(VerifiedIdentityPollState.Waiting);
                _signInsByPoll.Remove(signIn.PollToken);
                _signInsByBrowser.Remove(signIn.BrowserKey);
                if (!signIn.Approved) return new VerifiedIdentityPollResult(VerifiedIdentityPollState.Failed, Detail: "The sign-in expired. Start again.");
                var member = signIn.Member ?? AddMember(signIn.DisplayName);
                member.Verified = true;
                return new VerifiedIdentityPollResult(VerifiedIdentityPollState.Verified, new PartyCredentials(member.Id, member.AccessToken));
            }
        });

        // Party identity and parties.
        app.MapPost("/api/parties/identity", (NameBody body) =>
        {
            lock (_gate)
            {
                var member = AddMember(Http.Name(body.DisplayName, "display name"));
                return new PartyCredentials(member.Id, member.AccessToken);
            }
        });
        app.MapDelete("/api/parties/identity", (HttpRequest request) =>
        {
            lock (_gate)
            {
                var member = Authenticate(request);
                if (member.Party is not null) Leave(member);
                _queue.Remove(member.Id);
                _members.Remove(member.Id);
                _membersByToken.Remove(member.AccessToken);
            }
            return Results.NoContent();
        });
        app.MapPost("/api/parties", (HttpRequest request) =>
        {
            lock (_gate)
            {
                var member = Authenticate(request);
                if (member.Party is not null) throw new StandInError(409, "Leave your current party first.");
                var party = member.Party = new Party(member);
                _parties[party.Id] = party;
                party.Invite = NewInvite(party);
                return new PartyCreation(View(party), party.Invite);
            }
        });
        app.MapGet("/api/parties/current", (HttpRequest request) =>
        {
            lock (_gate) return Authenticate(request).Party is { } party ? Results.Ok(View(party)) : Results.NoContent();
        });
        app.MapPost("/api/parties/join", (HttpRequest request, InviteBody body) =>
        {
            lock (_gate)
            {
                var member = Authenticate(request);
                if (!PartyInviteLink.TryRead(Http.Origin(request), body.InviteCode ?? "", out var code))
                    throw new StandInError(400, "That is not a party invite.");
                var party = _parties.GetValueOrDefault(Guid.ParseExact(code.AsSpan(0, 32), "N"));
                if (party?.Invite is not { } invite || !Http.SameSecret(invite.InviteCode, code))
                    throw new StandInError(404, "This party invite is not valid.");
                if (member.Party == party) return View(party);
                if (invite.ExpiresAt <= DateTimeOffset.UtcNow) throw new StandInError(410, "This party invite has expired. Ask the leader for a new one.");
                if (invite.UsesRemaining <= 0 || party.Members.Count >= MaxPartySize) throw new StandInError(410, "This party invite has been used up.");
                if (member.Party is not null) throw new StandInError(409, "Leave your current party first.");
                if (party.Members.Any(other => Blocks(member, other))) throw new StandInError(403, "You can't join this party.");
                party.Members.Add(member);
                member.Party = party;
                party.Invite = invite with { UsesRemaining = invite.UsesRemaining - 1 };
                party.UpdatedAt = DateTimeOffset.UtcNow;
                return View(party);
            }
        });
        app.MapPost("/api/parties/{partyId:guid}/invite", (HttpRequest request, Guid partyId) =>
        {
            lock (_gate)
            {
                var party = LeaderOf(request, partyId);
                party.UpdatedAt = DateTimeOffset.UtcNow;
                return party.Invite = NewInvite(party);
            }
        });
        app.MapDelete("/api/parties/{partyId:guid}/invite", (HttpRequest request, Guid partyId) =>
        {
            lock (_gate)
            {
                var party = LeaderOf(request, partyId);
                party.Invite = null;
                party.UpdatedAt = DateTimeOffset.UtcNow;
            }
            return Results.NoContent();
        });
        app.MapPost("/api/parties/{partyId:guid}/leader", (HttpRequest request, Guid partyId, MemberBody body) =>
        {
            lock (_gate)
            {
                var party = LeaderOf(request, partyId);
                party.Leader = party.Members.FirstOrDefault(member => member.Id == body.MemberId) ?? throw new StandInError(404, "That player is not in the party.");
                party.UpdatedAt = DateTimeOffset.UtcNow;
                return View(party);
            }
        });
        app.MapDelete("/api/parties/{partyId:guid}/members/{memberId}", (HttpRequest request, Guid partyId, string memberId) =>
        {
            lock (_gate)
            {
                var (member, party) = PartyOf(request, partyId);
                if (memberId == "me" || memberId == member.Id.ToString("D")) Leave(member);
                else if (party.Leader != member) throw new StandInError(403, "Only the party leader can remove players.");
                else Leave(party.Members.FirstOrDefault(other => other.Id.ToString("D") == memberId) ?? throw new StandInError(404, "That player is not in the party."));
            }
            return Results.NoContent();
        });

        // Blocks and reports.
        app.MapGet("/api/parties/blocks", (HttpRequest request) =>
        {
            lock (_gate)
                return Authenticate(request).Blocked.Where(_members.ContainsKey).Select(id => new PartyMember(id, _members[id].DisplayName)).ToArray();
        });
        app.MapPost("/api/parties/blocks", (HttpRequest request, MemberBody body) =>
        {
            lock (_gate) return Block(Authenticate(request), MemberOf(body.MemberId));
        });
        app.MapDelete("/api/parties/blocks/{memberId:guid}", (HttpRequest request, Guid memberId) =>
        {
            lock (_gate) Authenticate(request).Blocked.Remove(memberId);
            return Results.NoContent();
        });
        app.MapPost("/api/parties/reports", (HttpRequest request, PartyReportBody body) =>
        {
            lock (_gate) return Report(Authenticate(request), MemberOf(body.MemberId), body.Reason, body.Detail);
        });

        // Rooms hosted for a party.
        app.MapPost("/api/parties/{partyId:guid}/room", (HttpRequest request, Guid partyId, PublishBody body) =>
        {
            lock (_gate)
            {
                var party = LeaderOf(request, partyId);
                var room = _rooms.GetValueOrDefault(body.LobbyId) ?? throw new StandInError(404, "That room has closed.");
                if (!room.Seats.Any(seat => seat.IsHost && seat.PlayerId == body.HostId && Http.SameSecret(seat.AccessToken, body.HostAccessToken ?? "")))
                    throw new StandInError(403, "That is not the room's host ticket.");
                if (!room.Settings.IsPrivate || !room.Settings.FriendsNight) throw new StandInError(400, "A party plays in a private Friends Night room.");
                party.Room = room;
                party.UpdatedAt = DateTimeOffset.UtcNow;
                return RoomView(party)!;
            }
        });
        app.MapPost("/api/parties/{partyId:guid}/room/create", (HttpRequest request, Guid partyId, PartyRoomBody body) =>
        {
            lock (_gate)
            {
                var party = LeaderOf(request, partyId);
                var hostName = Http.Name(body.Room?.HostName, "host name");
                var room = OpenRoom(body.Room!, body.PreferredRegion, allocation: null);
                var seat = AddSeat(room, hostName, party.Leader.Id);
                party.Room = room;
                party.UpdatedAt = DateTimeOffset.UtcNow;
                return Ticket(request, room, seat);
            }
        });
        app.MapPost("/api/parties/{partyId:guid}/room/join", (HttpRequest request, Guid partyId) =>
        {
            lock (_gate)
            {
                var (member, party) = PartyOf(request, partyId);
                var room = party.Room is { } current && _rooms.ContainsKey(current.Id) ? current : throw new StandInError(404, "The party has no room to join.");
                var seat = room.Seats.FirstOrDefault(seat => seat.MemberId == member.Id) ?? AddSeat(room, member.DisplayName, member.Id);
                return Ticket(request, room, seat);
            }
        });

        // Cloud Case evidence, shared by linked devices.
        app.MapGet("/api/profile/cases", (HttpRequest request) =>
        {
            lock (_gate) return Authenticate(request).Profile is { } profile ? Results.Ok(profile.View()) : Results.NoContent();
        });
        app.MapPut("/api/profile/cases", (HttpRequest request, CloudCaseMergeRequest body) =>
        {
            lock (_gate)
            {
                var member = Authenticate(request);
                if (body.Evidence is null || body.Evidence.Any(item => item is null || !CaseMapRules.IsSupported(item.Style) ||
                        item.Routes is not (CloudCaseRoutes.Main or CloudCaseRoutes.Alternate or (CloudCaseRoutes.Main | CloudCaseRoutes.Alternate))))
                    throw new StandInError(400, "That Case evidence is not valid.");
                (member.Profile ??= new CaseProfile()).Merge(body.Evidence);
                return member.Profile.View();
            }
        });
        app.MapPost("/api/profile/cases/device-code", (HttpRequest request) =>
        {
            lock (_gate)
            {
                var profile = Authenticate(request).Profile ??= new CaseProfile();
                // 76 characters, the length the game's link field asks for.
                var code = profile.Id.ToString("N") + "." + Http.NewToken();
                var expiresAt = DateTimeOffset.UtcNow.AddMinutes(10);
                _deviceCodes[code] = (profile, expiresAt);
                return new CloudCaseDeviceCode(code, expiresAt);
            }
        });
        app.MapPost("/api/profile/cases/device-link", (HttpRequest request, CloudCaseLinkRequest body) =>
        {
            lock (_gate)
            {
                var member = Authenticate(request);
                var code = body.Code?.Trim() ?? "";
                if (!_deviceCodes.Remove(code, out var linked)) throw new StandInError(404, "That link code is not valid.");
                if (linked.ExpiresAt <= DateTimeOffset.UtcNow) throw new StandInError(410, "That link code has expired.");
                if (member.Profile == linked.Profile) throw new StandInError(409, "This device is already linked.");
                // Linking combines the evidence this device already had with the linked profile's.
                if (member.Profile is { } own) linked.Profile.Merge(own.View().Evidence);
                member.Profile = linked.Profile;
                return linked.Profile.View();
            }
        });
    }

    public sealed record NameBody(string? DisplayName);
    public sealed record InviteBody(string? InviteCode);
    public sealed record MemberBody(Guid MemberId);
    public sealed record PartyReportBody(Guid MemberId, PartyReportReason Reason, string? Detail);
    public sealed record PublishBody(Guid LobbyId, Guid HostId, string? HostAccessToken);
    public sealed record PartyRoomBody(OnlineCreateRequest? Room, string? PreferredRegion);

    Member AddMember(string displayName)
    {
        var member = new Member(displayName);
        _members[member.Id] = member;
        _membersByToken[member.AccessToken] = member;
        return member;
    }

    Member Authenticate(HttpRequest request) =>
        Http.Bearer(request) is { } token && _membersByToken.TryGetValue(token, out var member)
            ? member : throw new StandInError(401, "Your sign-in has expired. Sign in again.");

    Member MemberOf(Guid memberId) => _members.GetValueOrDefault(memberId) ?? throw new StandInError(404, "That player does not exist.");

    (Member, Party) PartyOf(HttpRequest request, Guid partyId)
    {
        var member = Authenticate(request);
        return member.Party is { } party && party.Id == partyId ? (member, party) : throw new StandInError(404, "You are not in that party.");
    }

    Party LeaderOf(HttpRequest request, Guid partyId)
    {
        var (member, party) = PartyOf(request, partyId);
        return party.Leader == member ? party : throw new StandInError(403, "Only the party leader can do that.");
    }

    /// <summary>An invite is the party id, a dot and a secret; it admits as many players as the party has room for.</summary>
    PartyInvite NewInvite(Party party) =>
        new(party.Id.ToString("N") + "." + Http.NewToken(), DateTimeOffset.UtcNow + _inviteLifetime, MaxPartySize - party.Members.Count);

    /// <summary>Takes a member out of its party; the longest-standing member leads next, and an empty party ends.</summary>
    void Leave(Member member)
    {
        var party = member.Party!;
        party.Members.Remove(member);
        member.Party = null;
        party.UpdatedAt = DateTimeOffset.UtcNow;
        if (party.Members.Count == 0) _parties.Remove(party.Id);
        else if (party.Leader == member) party.Leader = party.Members[0];
    }

    bool Blocks(Member first, Member second) => first.Blocked.Contains(second.Id) || second.Blocked.Contains(first.Id);

    /// <summary>Blocking someone in your own party also takes you out of it.</summary>
    PartyBlockResult Block(Member member, Member target)
    {
        if (target == member) throw new StandInError(400, "You can't block yourself.");
        member.Blocked.Add(target.Id);
        var leftParty = member.Party is { } party && party.Members.Contains(target);
        if (leftParty) Leave(member);
        return new PartyBlockResult(leftParty);
    }

    PartyReportReceipt Report(Member member, Member target, PartyReportReason reason, string? detail)
    {
        if (target == member) throw new StandInError(400, "You can't report yourself.");
        if (!Enum.IsDefined(reason) || detail?.Length > 500) throw new StandInError(400, "Choose a reason and keep the detail under 500 characters.");
        var receipt = new PartyReportReceipt(Guid.NewGuid(), DateTimeOffset.UtcNow);
        _reports.Add((receipt.ReportId, member.Id, target.Id, reason, detail, receipt.ReceivedAt));
        return receipt;
    }

    PartyView View(Party party) => new(party.Id, party.Leader.Id, [.. party.Members.Select(member => new PartyMember(member.Id, member.DisplayName))],
        party.UpdatedAt, party.Invite is { } invite ? new PartyInviteStatus(invite.ExpiresAt, invite.UsesRemaining) : null!, RoomView(party));

    PartyRoomView? RoomView(Party party) => party.Room is { } room && _rooms.ContainsKey(room.Id)
        ? new PartyRoomView(room.Id, room.Settings.Name, room.Phase, room.Settings.MatchMode, room.Settings.Style ?? HouseStyle.Victorian, room.Region)
        : null;
}
