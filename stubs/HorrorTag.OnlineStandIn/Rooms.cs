// Stand-in lobby rooms (codes, seats, tickets) and the /ws game relay, for local play and tests
// only. Each room runs the project's own AuthoritativeGameServer; the room itself is the
// IRealtimeTransport that carries its frames over the players' WebSockets.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.OnlineStandIn;

/// <summary>All stand-in state, in memory; every route works under one lock.</summary>
sealed partial class StandInState(IConfiguration configuration, ILogger logger)
{
    readonly object _gate = new();
    readonly CancellationTokenSource _stopping = new();
    readonly Dictionary<Guid, Room> _rooms = [];
    readonly Dictionary<string, Room> _roomsByCode = [];
    readonly Dictionary<string, (Room Room, Seat Seat)> _seatsByToken = new(StringComparer.Ordinal);
    readonly int _graceSeconds = configuration.GetValue("StandIn:ReconnectGraceSeconds", 60);

    public void Stop() => _stopping.Cancel();

    public void MapRooms(WebApplication app)
    {
        app.MapGet("/api/lobbies", () =>
        {
            lock (_gate) return _rooms.Values.Where(room => !room.Settings.IsPrivate).OrderBy(room => room.CreatedAt).Select(room => room.Lobby()).ToArray();
        });
        app.MapGet("/api/lobbies/{id:guid}", (Guid id) =>
        {
            lock (_gate)
            {
                var room = _rooms.GetValueOrDefault(id) ?? throw new StandInError(404, "This room has closed.");
                // Every connected player can ready; a player-hunter room waits for its starting Hunter.
                return new OnlineRoster(room.Lobby(),
                    [.. room.Seats.Select(seat => new OnlinePlayer(seat.PlayerId, seat.DisplayName, seat.IsHost, seat.Connection is not null, seat.Connection is not null, seat.Ready))],
                    room.StartingHunter?.PlayerId, room.StartingHunterChoice, room.RoundGeneration,
                    StartBlocker: room.Settings.PlayerHunter && room.StartingHunter is null ? "The host chooses a player hunter." : null);
            }
        });
        app.MapPost("/api/lobbies", (HttpRequest request, OnlineCreateRequest body, string? region) =>
        {
            lock (_gate)
            {
                var hostName = Http.Name(body.HostName, "host name");
                var room = OpenRoom(body, region, allocation: null);
                return Ticket(request, room, AddSeat(room, hostName, memberId: null));
            }
        });
        app.MapPost("/api/lobbies/{idOrCode}/join", (HttpRequest request, string idOrCode, JoinBody body) =>
        {
            lock (_gate)
            {
                var room = (Guid.TryParse(idOrCode, out var id) ? _rooms.GetValueOrDefault(id) : _roomsByCode.GetValueOrDefault(idOrCode.ToUpperInvariant()))
                    ?? throw new StandInError(404, "No open room has that code.");
                if (body.ObservatoryDemoOnly && !room.Settings.ObservatoryDemo)
                    throw new StandInError(403, "The Observatory demo can join only Observatory demo rooms.");
                return Ticket(request, room, AddSeat(room, Http.Name(body.Name, "player name"), memberId: null));
            }
        });
        app.MapPost("/api/lobbies/{lobbyId:guid}/players/{playerId:guid}/resume", (HttpRequest request, Guid lobbyId, Guid playerId, ResumeBody body) =>
        {
            lock (_gate)
            {
                var room = _rooms.GetValueOrDefault(lobbyId);
                var seat = room?.Seats.FirstOrDefault(seat => seat.PlayerId == playerId && !seat.Left)
                    ?? throw new StandInError(404, "This seat was released.");
                if (!Http.SameSecret(seat.ResumeToken, body.ResumeToken ?? ""))
                    throw new StandInError(403, "This resume token is not valid.");
                // A resumed seat gets fresh tokens; the old access token stops working.
                _seatsByToken.Remove(seat.AccessToken);
                seat.AccessToken = Http.NewToken();
                seat.ResumeToken = Http.NewToken();
                _seatsByToken[seat.AccessToken] = (room!, seat);
                return Ticket(request, room!, seat);
            }
        });
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) throw new StandInError(400, "This address takes a WebSocket.");
            (Room Room, Seat Seat) found;
            lock (_gate)
                if (Http.Bearer(context.Request) is not { } token || !_seatsByToken.TryGetValue(token, out found) || found.Seat.Left)
                    throw new StandInError(401, "This ticket is not valid.");
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await found.Room.RunConnectionAsync(found.Seat, socket, context.RequestAborted);
        });
    }

    public sealed record JoinBody(string? Name, bool ObservatoryDemoOnly);
    public sealed record ResumeBody(string? ResumeToken);

    /// <summary>Checks a room request, then opens the room with its bots and starts its game loop.</summary>
    Room OpenRoom(OnlineCreateRequest request, string? region, Allocation? allocation)
    {
        // An Observatory demo room is a private Friends Night Case at the Observatory for four people; a curated 1v4 holds five.
        if (request.ObservatoryDemo) request = request with { IsPrivate = true, FriendsNight = true, MatchMode = MatchMode.Case, Style = HouseStyle.Observatory, MaxPlayers = 4 };
        else if (request.CuratedVersus) request = request with { MaxPlayers = 5 };
        var name = request.Name?.Trim() ?? "";
        if (name.Length is < 1 or > 40) throw new StandInError(400, "The room name must be 1 to 40 characters.");
        if (request.MaxPlayers is < 2 or > 8) throw new StandInError(400, "A room holds 2 to 8 players.");
        if (request.HiderBots < 0 || request.HunterBots < 0 || request.HiderBots + request.HunterBots > 7)
            throw new StandInError(400, "A room takes at most seven bots.");
        if (!GameConfig.IsValidHunterSpeedMultiplier(request.HunterSpeedMultiplier))
            throw new StandInError(400, "The Hunter speed is out of range.");
        if (!Enum.IsDefined(request.MatchMode) || !Enum.IsDefined(request.Difficulty) || request.Style is { } style && !Enum.IsDefined(style))
            throw new StandInError(400, "The room settings are not valid.");
        if (region is not null && (!request.IsPrivate || !Regions.Contains(region)))
            throw new StandInError(400, "Only a private room can be pinned to an available region.");
        string code;
        do code = string.Concat(Enumerable.Range(0, 6).Select(_ => LobbyInvite.CodeAlphabet[RandomNumberGenerator.GetInt32(LobbyInvite.CodeAlphabet.Length)]));
        while (_roomsByCode.ContainsKey(code));
        Room room;
        // The game's own rules (GameSimulation, AddBot) have the last word on the settings.
        try { room = new Room(request with { Name = name }, code, region, allocation, _gate, logger); }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException) { throw new StandInError(400, error.Message); }
        _rooms[room.Id] = room;
        _roomsByCode[code] = room;
        _ = room.RunAsync(this, _stopping.Token);
        return room;
    }

    /// <summary>Adds a player to a room that is still waiting and has a free seat.</summary>
    Seat AddSeat(Room room, string displayName, Guid? memberId)
    {
        if (room.Phase != RoundPhase.Waiting) throw new StandInError(409, "The round is already in progress.");
        if (room.Seats.Count >= room.Settings.MaxPlayers) throw new StandInError(409, "The room is full.");
        // The first seat ever taken is the host's, as the game server makes its first joiner host.
        var seat = new Seat(displayName, memberId, isHost: !room.HadHost);
        room.HadHost = true;
        room.Seats.Add(seat);
        _seatsByToken[seat.AccessToken] = (room, seat);
        return seat;
    }

    OnlineTicket Ticket(HttpRequest request, Room room, Seat seat) => new(
        room.Lobby(), seat.PlayerId, seat.IsHost, seat.AccessToken, seat.ResumeToken, _graceSeconds, room.Code,
        $"{(request.IsHttps ? "wss" : "ws")}://{request.Host}/ws");

    /// <summary>
    /// Called by a room after every tick: releases seats whose connection stayed lost past the grace
    /// period (or that left), and closes a room that has stayed empty as long. True when closed.
    /// </summary>
    public bool SweepRoom(Room room)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var seat in room.Seats.ToArray())
            {
                if (seat.Connection is not null || !seat.Left && now - seat.LostAt < TimeSpan.FromSeconds(_graceSeconds)) continue;
                room.Seats.Remove(seat);
                _seatsByToken.Remove(seat.AccessToken);
                room.Release(seat);
            }
            if (room.Seats.Count > 0) room.LastOccupied = now;
            else if (now - room.LastOccupied >= TimeSpan.FromSeconds(_graceSeconds))
            {
                _rooms.Remove(room.Id);
                _roomsByCode.Remove(room.Code);
                return true;
            }
            return false;
        }
    }
}

/// <summary>A player's place in a room; its id is also the player's actor id in the game.</summary>
sealed class Seat(string displayName, Guid? memberId, bool isHost)
{
    public Guid PlayerId { get; } = Guid.NewGuid();
    public string DisplayName { get; } = displayName;
    /// <summary>The account or party member who holds the seat, for matchmade and party rooms.</summary>
    public Guid? MemberId { get; } = memberId;
    public bool IsHost { get; } = isHost;
    public bool Ready;
    public string AccessToken = Http.NewToken();
    public string ResumeToken = Http.NewToken();
    public RoomConnection? Connection;
    /// <summary>When the seat last had no connection; a new seat counts from its creation.</summary>
    public DateTimeOffset LostAt = DateTimeOffset.UtcNow;
    /// <summary>Set when the player sent a DisconnectMessage: the seat is released once its socket closes.</summary>
    public volatile bool Left;
    /// <summary>The last snapshot frame the game server sent this player, replayed while the lobby waits.</summary>
    public byte[]? LastSnapshot;
    public string PeerId => PlayerId.ToString("D");
}

/// <summary>
/// One room: its settings, seats and game. As the game server's IRealtimeTransport it takes
/// channel-0 frames from the players' sockets and sends the server's frames back in the
/// 18-byte envelope; channel-1 voice is relayed straight to the other players.
/// </summary>
sealed class Room : IRealtimeTransport
{
    const int EnvelopeBytes = 18;
    readonly ConcurrentQueue<TransportPacket> _inbox = new();
    readonly ConcurrentDictionary<string, Seat> _seatsByPeer = new();
    readonly object _gate;
    readonly ILogger _logger;

    public Room(OnlineCreateRequest settings, string code, string? region, Allocation? allocation, object gate, ILogger logger)
    {
        Settings = settings;
        Code = code;
        Region = region;
        Allocation = allocation;
        _gate = gate;
        _logger = logger;
        Server = new AuthoritativeGameServer(this, new GameConfig
        {
            MatchMode = settings.MatchMode,
            // Seats are for people; the room's bots play beside them.
            MaxPlayers = settings.MaxPlayers + settings.HiderBots + settings.HunterBots,
            HunterSpeedMultiplier = settings.HunterSpeedMultiplier,
            CuratedVersus = settings.CuratedVersus,
            CaseChallengeId = settings.CaseChallengeId,
            Style = settings.Style ?? HouseStyle.Victorian,
            // A daily challenge plays the day's map and round modifier.
            Seed = ChallengeDay is { } day ? DailyChallengeRules.Seed(day, settings.MatchMode, 0) : Random.Shared.Next(),
            Modifier = ChallengeDay is { } today ? DailyChallengeRules.Modifier(today, settings.MatchMode, 0) : RoundModifier.Standard,
        });
        for (var index = 0; index < settings.HiderBots; index++) Server.AddBot($"Hider bot {index + 1}", Team.Hider, settings.Difficulty);
        for (var index = 0; index < settings.HunterBots; index++) Server.AddBot($"Hunter bot {index + 1}", Team.Haunted, settings.Difficulty);
    }

    public Guid Id { get; } = Guid.NewGuid();
    public string Code { get; }
    public OnlineCreateRequest Settings { get; }
    public string? Region { get; }
    public Allocation? Allocation { get; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastOccupied = DateTimeOffset.UtcNow;
    public List<Seat> Seats { get; } = [];
    public bool HadHost;
    /// <summary>In a player-hunter room, the player the host named to start as the Hunter, and the Hunter that player picked.</summary>
    public Seat? StartingHunter;
    public HunterArchetype? StartingHunterChoice;
    public AuthoritativeGameServer Server { get; }
    /// <summary>Copied from the simulation after every tick, so routes never read it mid-step.</summary>
    public volatile RoundPhase Phase = RoundPhase.Waiting;
    public volatile int RoundGeneration;

    DateOnly? ChallengeDay => Settings.DailyChallenge ? DateOnly.FromDateTime(CreatedAt.UtcDateTime) : null;

    public OnlineLobby Lobby() => new(Id, Settings.Name, Settings.IsPrivate, Seats.Count, Settings.MaxPlayers, CreatedAt, Phase, MessageCodec.ProtocolVersion,
        Settings.MatchMode, Settings.FriendsNight, Settings.Style ?? HouseStyle.Victorian, ChallengeDay, Settings.PlayerHunter,
        Settings.CaseChallengeId, Settings.CuratedVersus, Settings.ObservatoryDemo);

    /// <summary>Ticks the game at its own rate until the room closes or the stand-in stops.</summary>
    public async Task RunAsync(StandInState state, CancellationToken stopping)
    {
        await Server.OpenAsync(stopping);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1d / Server.Simulation.Config.TickRate));
        var lobbyTicks = 0;
        try
        {
            while (await timer.WaitForNextTickAsync(stopping))
            {
                try { await Server.TickAsync(stopping); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    // One bad request (say, a start without a Hunter) must not end the room.
                    _logger.LogWarning(error, "Room {Code}: the game server rejected a request.", Code);
                }
                Phase = Server.Simulation.State.Phase;
                RoundGeneration = Server.Simulation.State.RoundGeneration;
                // The waiting server is silent, but a client drops a link after 15 s without a
                // frame: every 5 s in the lobby each player gets its last snapshot again.
                if (Phase == RoundPhase.Waiting && ++lobbyTicks % (5 * Server.Simulation.Config.TickRate) == 0)
                    foreach (var seat in _seatsByPeer.Values)
                        if (seat.LastSnapshot is { } last) seat.Connection?.Send(last, dropWhenFull: false);
                if (state.SweepRoom(this)) break;
            }
        }
        catch (OperationCanceledException) { }
        await Server.DisposeAsync();
    }

    /// <summary>Tells the game server that a released seat's player is gone; a waiting game lets the player's actor go too.</summary>
    public void Release(Seat seat)
    {
        _inbox.Enqueue(new(seat.PeerId, MessageCodec.Encode(new DisconnectMessage("The seat was released.")), DeliveryMode.Reliable));
        _seatsByPeer.TryRemove(seat.PeerId, out _);
        if (Server.Simulation.State.Phase == RoundPhase.Waiting) Server.Simulation.State.Actors.Remove(seat.PlayerId);
        if (StartingHunter == seat) (StartingHunter, StartingHunterChoice) = (null, null);
    }

    /// <summary>Serves one player's socket until it closes; a newer socket for the seat replaces it.</summary>
    public async Task RunConnectionAsync(Seat seat, WebSocket socket, CancellationToken aborted)
    {
        var connection = new RoomConnection(socket);
        _seatsByPeer[seat.PeerId] = seat;
        Interlocked.Exchange(ref seat.Connection, connection)?.Abort();
        var writer = connection.WriteAsync(aborted);
        try
        {
            var buffer = new byte[1 + 65536];
            while (true)
            {
                int size = 0;
                ValueWebSocketReceiveResult result;
                do
                {
                    if (size == buffer.Length) { await socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Frame too large.", aborted); return; }
                    result = await socket.ReceiveAsync(buffer.AsMemory(size), aborted);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    size += result.Count;
                } while (!result.EndOfMessage);
                if (size < 2) continue;
                var payload = buffer.AsSpan(1, size - 1).ToArray();
                if (buffer[0] == 0)
                {
                    // Byte 1 of a game payload is its MessageKind: a goodbye releases the seat.
                    if (payload[1] == (byte)MessageKind.Disconnect) seat.Left = true;
                    _inbox.Enqueue(new(seat.PeerId, payload, DeliveryMode.Reliable));
                }
                else if (buffer[0] == 1 && VoicePacket.IsValid(payload))
                {
                    var frame = Envelope(1, seat.PlayerId, payload);
                    foreach (var other in _seatsByPeer.Values)
                        if (other != seat) other.Connection?.Send(frame, dropWhenFull: true);
                }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
        finally
        {
            seat.LostAt = DateTimeOffset.UtcNow;
            Interlocked.CompareExchange(ref seat.Connection, null, connection);
            connection.Abort();
            try { await writer; } catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    static byte[] Envelope(byte channel, Guid source, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[EnvelopeBytes + payload.Length];
        frame[0] = 1;
        frame[1] = channel;
        source.TryWriteBytes(frame.AsSpan(2, 16));
        payload.CopyTo(frame.AsSpan(EnvelopeBytes));
        return frame;
    }

    // IRealtimeTransport, as seen by the room's AuthoritativeGameServer.
    public string LocalPeerId => "house";
    public bool IsOpen { get; private set; }
    public ValueTask OpenAsync(CancellationToken cancellationToken = default) { IsOpen = true; return ValueTask.CompletedTask; }
    public ValueTask SendAsync(string peerId, ReadOnlyMemory<byte> payload, DeliveryMode delivery, CancellationToken cancellationToken = default)
    {
        // A player between connections misses the frame, as on a real network; snapshots follow.
        if (!_seatsByPeer.TryGetValue(peerId, out var seat)) return ValueTask.CompletedTask;
        var frame = Envelope(0, Guid.Empty, payload.Span);
        seat.Connection?.Send(frame, dropWhenFull: false);
        // Byte 1 is the MessageKind. A client resuming in the lobby needs a snapshot after its
        // welcome, which the waiting server does not send: the room replays the last one.
        if (payload.Span[1] == (byte)MessageKind.Snapshot) seat.LastSnapshot = frame;
        else if (payload.Span[1] == (byte)MessageKind.Welcome && Server.Simulation.State.Phase == RoundPhase.Waiting && seat.LastSnapshot is { } last)
            seat.Connection?.Send(last, dropWhenFull: false);
        return ValueTask.CompletedTask;
    }
    public bool TryReceive(out TransportPacket packet)
    {
        // The game server asks between ticks; the lobby messages it does not handle stop here.
        while (_inbox.TryDequeue(out packet))
            lock (_gate)
                if (!TakeLobbyMessage(packet)) return true;
        return false;
    }

    /// <summary>
    /// Applies a waiting room's ready flags and starting Hunter, which the game server leaves to the
    /// service; true when the message stops here. A player-hunter round starts only once the host
    /// has named its Hunter, whose actor then joins the game again as the Haunted.
    /// </summary>
    bool TakeLobbyMessage(TransportPacket packet)
    {
        var state = Server.Simulation.State;
        if (state.Phase != RoundPhase.Waiting || !_seatsByPeer.TryGetValue(packet.SenderId, out var seat)) return false;
        INetworkMessage message;
        try { message = MessageCodec.Decode(packet.Payload.Span); }
        catch (Exception error) when (error is IOException or InvalidDataException or ArgumentException or OverflowException) { return false; }
        switch (message)
        {
            case SetLobbyReadyMessage ready when ready.RoundGeneration == state.RoundGeneration:
                seat.Ready = ready.Ready;
                return true;
            case AssignStartingHunterMessage assign when assign.RoundGeneration == state.RoundGeneration && seat.IsHost && Settings.PlayerHunter:
                (StartingHunter, StartingHunterChoice) = (Seats.FirstOrDefault(other => other.PlayerId == assign.ActorId), null);
                return true;
            case SelectStartingHunterMessage select when select.RoundGeneration == state.RoundGeneration && seat == StartingHunter:
                StartingHunterChoice = select.Archetype;
                return true;
            case StartMatchMessage start when start.RoundGeneration == state.RoundGeneration && seat.IsHost && Settings.PlayerHunter:
                if (StartingHunter is null || !state.Actors.Remove(StartingHunter.PlayerId, out var hunter)) return true;
                Server.Simulation.AddActor(hunter.DisplayName, Team.Haunted, difficulty: hunter.Difficulty,
                    hunterArchetype: StartingHunterChoice ?? hunter.HunterArchetype, id: hunter.Id, appearance: hunter.Appearance);
                return false;
            default:
                return false;
        }
    }
    public void Pump() { }
    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        foreach (var seat in _seatsByPeer.Values) seat.Connection?.Abort();
        return ValueTask.CompletedTask;
    }
}

/// <summary>One open socket and its ordered outgoing queue.</summary>
sealed class RoomConnection(WebSocket socket)
{
    readonly Channel<byte[]> _outgoing = Channel.CreateBounded<byte[]>(256);

    /// <summary>Queues a frame; a game frame that finds the queue full drops the stalled connection.</summary>
    public void Send(byte[] frame, bool dropWhenFull)
    {
        if (!_outgoing.Writer.TryWrite(frame) && !dropWhenFull) Abort();
    }

    public async Task WriteAsync(CancellationToken aborted)
    {
        await foreach (var frame in _outgoing.Reader.ReadAllAsync(aborted))
            await socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, aborted);
    }

    public void Abort()
    {
        _outgoing.Writer.TryComplete();
        socket.Abort();
    }
}
