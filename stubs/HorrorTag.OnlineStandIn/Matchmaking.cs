// Stand-in public matchmaking, for local play and tests only: a queue that pairs two signed-in
// players into a private room, tickets claimed per allocation, and peer reports and blocks.
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.OnlineStandIn;

/// <summary>One player's search; once paired it carries the allocation and the role it got.</summary>
sealed class QueueEntry(Member member, MatchmakingRequest request, DateTimeOffset now)
{
    public Member Member { get; } = member;
    public MatchmakingRequest Request { get; } = request;
    public DateTimeOffset QueuedAt { get; } = now;
    public DateTimeOffset ExpiresAt = now.AddMinutes(5);
    public Allocation? Allocation;
    public MatchmakingRole? AssignedRole;

    public MatchmakingView View() => new(Request.Playlist, Allocation is null ? MatchmakingState.Waiting : MatchmakingState.Matched,
        QueuedAt, ExpiresAt, Allocation?.Id, AssignedRole, Allocation?.Room.Region);
}

/// <summary>A paired match: the room it plays in and the members allowed to claim a seat.</summary>
sealed class Allocation
{
    public Guid Id { get; } = Guid.NewGuid();
    public Room Room = null!;
    public HashSet<Guid> Members { get; } = [];
}

sealed partial class StandInState
{
    /// <summary>The stand-in's one relay region, which the game labels "Current relay".</summary>
    static readonly string[] Regions = ["local"];
    readonly Dictionary<Guid, QueueEntry> _queue = [];

    public void MapMatchmaking(WebApplication app)
    {
        app.MapGet("/api/matchmaking/queue/regions", () => new MatchmakingRegions(Regions));
        app.MapPost("/api/matchmaking/queue", (HttpRequest request, MatchmakingRequest body) =>
        {
            lock (_gate)
            {
                var member = Authenticate(request);
                if (!member.Verified) throw new StandInError(403, "Public matchmaking needs a verified account. Sign in first.");
                if (!Enum.IsDefined(body.Playlist) || !Enum.IsDefined(body.Role) || body.PreferredRegion is { } region && !Regions.Contains(region))
                    throw new StandInError(400, "That search is not available.");
                if (CurrentEntry(member) is not null) throw new StandInError(409, "You are already searching.");
                var entry = _queue[member.Id] = new QueueEntry(member, body, DateTimeOffset.UtcNow);
                Pair(entry);
                return entry.View();
            }
        });
        app.MapGet("/api/matchmaking/queue", (HttpRequest request) =>
        {
            lock (_gate) return CurrentEntry(Authenticate(request)) is { } entry ? Results.Ok(entry.View()) : Results.NoContent();
        });
        app.MapDelete("/api/matchmaking/queue", (HttpRequest request) =>
        {
            lock (_gate) _queue.Remove(Authenticate(request).Id);
            return Results.NoContent();
        });
        app.MapPost("/api/matchmaking/queue/{allocationId:guid}/ticket", (HttpRequest request, Guid allocationId) =>
        {
            lock (_gate)
            {
                var member = Authenticate(request);
                var allocation = CurrentEntry(member)?.Allocation is { } paired && paired.Id == allocationId && _rooms.ContainsKey(paired.Room.Id)
                    ? paired : throw new StandInError(404, "That match is no longer available.");
                var room = allocation.Room;
                // Claiming again hands back the same seat.
                var seat = room.Seats.FirstOrDefault(seat => seat.MemberId == member.Id) ?? AddSeat(room, member.DisplayName, member.Id);
                // The player matched to hunt is the room's starting Hunter.
                if (_queue[member.Id].AssignedRole == MatchmakingRole.Hunter) room.StartingHunter = seat;
                return Ticket(request, room, seat);
            }
        });
        app.MapGet("/api/matchmaking/matches/{lobbyId:guid}/peers", (HttpRequest request, Guid lobbyId) =>
        {
            lock (_gate)
            {
                var (member, room) = MatchOf(request, lobbyId);
                return room.Seats.Where(seat => seat.MemberId is { } id && id != member.Id)
                    .Select(seat => new PublicMatchPeer(seat.PlayerId, seat.DisplayName, member.Blocked.Contains(seat.MemberId!.Value))).ToArray();
            }
        });
        app.MapPost("/api/matchmaking/matches/{lobbyId:guid}/peers/{playerId:guid}/block", (HttpRequest request, Guid lobbyId, Guid playerId) =>
        {
            lock (_gate)
            {
                var (member, room) = MatchOf(request, lobbyId);
                return Block(member, PeerOf(room, member, playerId));
            }
        });
        app.MapPost("/api/matchmaking/matches/{lobbyId:guid}/peers/{playerId:guid}/report", (HttpRequest request, Guid lobbyId, Guid playerId, ReportBody body) =>
        {
            lock (_gate)
            {
                var (member, room) = MatchOf(request, lobbyId);
                return Report(member, PeerOf(room, member, playerId), body.Reason, body.Detail);
            }
        });
    }

    public sealed record ReportBody(PartyReportReason Reason, string? Detail);

    /// <summary>The member's search, dropping it once it has expired.</summary>
    QueueEntry? CurrentEntry(Member member)
    {
        if (!_queue.TryGetValue(member.Id, out var entry)) return null;
        if (entry.ExpiresAt > DateTimeOffset.UtcNow) return entry;
        _queue.Remove(member.Id);
        return null;
    }

    /// <summary>
    /// Pairs a new search with the longest-waiting compatible one (same playlist, a shared region,
    /// no block either way, roles that fit) and opens their room.
    /// </summary>
    void Pair(QueueEntry entry)
    {
        foreach (var other in _queue.Values.OrderBy(other => other.QueuedAt).ToArray())
        {
            if (other == entry || other.Allocation is not null || CurrentEntry(other.Member) is null) continue;
            if (other.Request.Playlist != entry.Request.Playlist || Blocks(entry.Member, other.Member)) continue;
            if (entry.Request.PreferredRegion is { } mine && other.Request.PreferredRegion is { } theirs && mine != theirs) continue;
            if (Roles(entry.Request, other.Request) is not (var entryRole, var otherRole)) continue;
            var versus = entry.Request.Playlist == MatchmakingPlaylist.CuratedVersus;
            // Co-op Escape: two players and a Hunter bot. Curated 1v4: a player Hunter, a player survivor and three bots.
            var settings = versus
                ? new OnlineCreateRequest("Public 1v4", "", true, 5, 3, 0, AiDifficulty.Normal, 1f, MatchMode.Escape, PlayerHunter: true, CuratedVersus: true)
                : new OnlineCreateRequest("Public co-op escape", "", true, 4, 0, 1, AiDifficulty.Normal, 1f, MatchMode.Escape);
            var allocation = new Allocation();
            allocation.Room = OpenRoom(settings, entry.Request.PreferredRegion ?? other.Request.PreferredRegion ?? Regions[0], allocation);
            var claimBy = DateTimeOffset.UtcNow.AddMinutes(2);
            foreach (var (paired, role) in new[] { (entry, entryRole), (other, otherRole) })
            {
                allocation.Members.Add(paired.Member.Id);
                (paired.Allocation, paired.AssignedRole, paired.ExpiresAt) = (allocation, role, claimBy);
            }
            return;
        }
    }

    /// <summary>Co-op pairs two survivors; versus needs one side willing to hunt and the other to survive.</summary>
    static (MatchmakingRole, MatchmakingRole)? Roles(MatchmakingRequest first, MatchmakingRequest second)
    {
        if (first.Playlist == MatchmakingPlaylist.Cooperative) return (MatchmakingRole.Survivor, MatchmakingRole.Survivor);
        if (first.Role != MatchmakingRole.Survivor && second.Role != MatchmakingRole.Hunter) return (MatchmakingRole.Hunter, MatchmakingRole.Survivor);
        if (first.Role != MatchmakingRole.Hunter && second.Role != MatchmakingRole.Survivor) return (MatchmakingRole.Survivor, MatchmakingRole.Hunter);
        return null;
    }

    /// <summary>The caller and the matchmade room it holds a seat in.</summary>
    (Member, Room) MatchOf(HttpRequest request, Guid lobbyId)
    {
        var member = Authenticate(request);
        var room = _rooms.GetValueOrDefault(lobbyId);
        if (room?.Allocation is null || !room.Seats.Any(seat => seat.MemberId == member.Id))
            throw new StandInError(404, "You are not in that match.");
        return (member, room);
    }

    Member PeerOf(Room room, Member caller, Guid playerId) =>
        room.Seats.FirstOrDefault(seat => seat.PlayerId == playerId && seat.MemberId != caller.Id)?.MemberId is { } id && _members.TryGetValue(id, out var peer)
            ? peer : throw new StandInError(404, "That player is not in this match.");
}
