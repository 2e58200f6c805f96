using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using HorrorTag.Core;

namespace HorrorTag.Networking;

/// <summary>WebSocket client ticketed to harness the dedicated authority's fixed 20 Hz state.</summary>
public sealed partial class DedicatedGameClient : IAsyncDisposable {
	/// <summary>
	/// Wire envelope: byte 0 version, byte 1 channel (0 gameplay, 1 voice), bytes 2..17 source
	/// Guid; payload follows.
	/// </summary>
	private const int EnvelopeBytes = 18;
		private readonly CancellationTokenSource _stop = new();
		private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly OnlineLobbyApi _api;
		private OnlineTicket _ticket;
		private readonly string _displayName;
		private readonly Team _team;
		private readonly PlayerAppearance _appearance;
		private readonly HunterArchetype? _hunterArchetype;
	private Task? _runner;
	private volatile ClientWebSocket? _socket;
	private volatile Channel<byte[]>? _outgoing;
	private volatile OnlineConnectionState _status = OnlineConnectionState.Connecting;
	private volatile GameState? _latest;
	private volatile WelcomeMessage? _welcome;
	private volatile string? _error;
	private int _generation;
	private long _lastSnapshotTimestamp;

	public OnlineTicket Ticket => _ticket;
	public OnlineConnectionState Status => _status;
	public string? Error => _error;
	public WelcomeMessage? Welcome => _welcome;
	public GameState? LatestState => _latest;
	public ConcurrentQueue<WorldIncident> Incidents { get; } = new();
	/// <summary>Opus frames relayed from other players, ordered by arrival on the WebSocket.</summary>
	public ConcurrentQueue<ReceivedVoice> Voices { get; } = new();
	public int ConnectionGeneration => Volatile.Read(ref _generation);
	/// <summary>
	/// Zero means no snapshot has arrived on any connection, so age reads as infinite rather than
	/// time since boot.
	/// </summary>
	public double SnapshotAgeSeconds => _lastSnapshotTimestamp == 0 ? double.PositiveInfinity : Stopwatch.GetElapsedTime(Interlocked.Read(ref _lastSnapshotTimestamp)).TotalSeconds;

	public DedicatedGameClient(OnlineLobbyApi api, OnlineTicket ticket, string displayName, Team team, PlayerAppearance appearance = default, HunterArchetype? hunterArchetype = null) {
		api.ValidateTicket(ticket);
		_api = api; _ticket = ticket; _displayName = displayName; _team = team; _appearance = appearance; _hunterArchetype = hunterArchetype;
	}

	public async Task ConnectAsync(CancellationToken token = default) {
		// A client runs one session; a second call would start a competing runner over the same
		// state.
		if (_runner!=null)throw new InvalidOperationException("The session is already running.");
		_runner=Task.Run(RunSession);
		// Completes only once the first snapshot containing this player arrives, not when the
		// socket opens.
		await _ready.Task.WaitAsync(TimeSpan.FromSeconds(15),token);
	}

	public bool Send(INetworkMessage message)=>Queue(0,MessageCodec.Encode(message));
	/// <summary>Queues one Opus voice frame for dedicated server relay.</summary>
	public bool SendVoice(byte[] packet)=>VoicePacket.IsValid(packet)&&Queue(1,packet);

	/// <summary>
	/// Outgoing packets carry a one-byte channel prefix, not the full receive envelope; the server
	/// fills in source and version.
	/// </summary>
	private bool Queue(byte channel,byte[] payload) {
		if (_status!=OnlineConnectionState.Connected||_outgoing is not{} outgoing)return false;
		// Voice stops at 8 queued frames so audio never fills the 32-slot channel ahead of
		// gameplay input.
		if(channel==1&&outgoing.Reader.Count>=8)return false;
		byte[] envelope=new byte[payload.Length+1];envelope[0]=channel;payload.CopyTo(envelope,1);
		if(outgoing.Writer.TryWrite(envelope))return true;
		// Dropped voice is tolerable; only gameplay overflow is treated as a broken connection
		// below.
		if(channel==1)return false;
		// Gameplay input must preserve its ordered stream; stalled transport is a disconnect.
		InterruptConnection();return false;
	}

	/// <summary>
	/// Runs connections until stopped. A lost connection is resumed with the ticket's resume token
	/// until its grace period runs out; a rejection by the server, a loss before the first snapshot
	/// or an expired grace period ends the session as Failed.
	/// </summary>
	private async Task RunSession() {
		long lostAt=0;
		try {
			while(!_stop.IsCancellationRequested) {
				var generation=ConnectionGeneration;
				Exception? failure=null;
				try { await RunConnection(); } catch(Exception error) { failure=error; }
				if(_stop.IsCancellationRequested)break;
				_error=failure?.Message??"The house closed the connection.";
				// A rejection or protocol error from the server, or a loss before the first snapshot, is final.
				if(failure is InvalidDataException||!_ready.Task.IsCompleted) { _status=OnlineConnectionState.Failed; _ready.TrySetException(failure??new IOException(_error)); return; }
				// The grace period runs from the first loss; a connection admitted since then restarts it.
				if(ConnectionGeneration!=generation)lostAt=Stopwatch.GetTimestamp();
				_status=OnlineConnectionState.Reconnecting;
				while(true) {
					if(Stopwatch.GetElapsedTime(lostAt).TotalSeconds>=_ticket.ReconnectGraceSeconds) { _error="The connection was lost and could not be resumed."; _status=OnlineConnectionState.Failed; return; }
					try { _ticket=await _api.ResumeAsync(_ticket,_stop.Token); break; }
					catch(Exception error) when (!_stop.IsCancellationRequested) { _error=error.Message; }
					await Task.Delay(TimeSpan.FromSeconds(1),_stop.Token);
				}
			}
		} catch(Exception) when (_stop.IsCancellationRequested) { /* Stop ends the session below. */ }
		_status=OnlineConnectionState.Closed;_ready.TrySetCanceled();
	}

	private async Task RunConnection() {
		using var socket=new ClientWebSocket();
		using var connection=CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
		socket.Options.SetRequestHeader("Authorization","Bearer "+_ticket.AccessToken);
		socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(10);
		_socket=socket;
		_latest=null;_welcome=null;
		// Queues are drained before join so a reconnect shows nothing from the previous room.
		while(Incidents.TryDequeue(out _)){/* The new root supersedes fading pre-join pickups. */}
		while(Voices.TryDequeue(out _)){/* Pre-join audio is not accepted into a new room. */}
		// Bounded gameplay input cannot accumulate without limit, and every frame remains fire-and-forget.
		var outgoing=Channel.CreateBounded<byte[]>(new BoundedChannelOptions(32){SingleReader=true,FullMode=BoundedChannelFullMode.Wait});
		_outgoing=outgoing;
		using var connectTimeout=CancellationTokenSource.CreateLinkedTokenSource(connection.Token); connectTimeout.CancelAfter(TimeSpan.FromSeconds(10));
		await socket.ConnectAsync(new Uri(_ticket.WebSocketUrl),connectTimeout.Token);
		// Leading byte stays zero, marking the join request as gameplay channel.
		byte[] join=MessageCodec.Encode(new JoinRequestMessage(_displayName,_team,AiDifficulty.Normal,_appearance,_hunterArchetype)); var packet=new byte[join.Length+1]; join.CopyTo(packet,1);
		await socket.SendAsync(new ArraySegment<byte>(packet),WebSocketMessageType.Binary,endOfMessage:true,connection.Token);
		var read=Read(socket,connection.Token); var write=Write(socket,outgoing,connection.Token);
		// Either loop ending (close, error, timeout) ends the whole connection; the survivor is
		// cancelled next.
		await Task.WhenAny(read,write);
		// Abort tears down the socket promptly if the peer process
		// remains alive with a full receive/send window.
		connection.Cancel(); socket.Abort();
		outgoing.Writer.TryComplete();
		Exception? failure=null;
		// Both tasks are awaited so neither fault goes unobserved; the first non-cancellation
		// error is rethrown.
		foreach(var task in new[]{read,write}) {
			try { await task; }
			catch(OperationCanceledException) when (!_stop.IsCancellationRequested) { /* Cancellation follows the local teardown above. */ }
			catch(Exception error) { failure??=error; }
		}
		_outgoing=null;
		if(failure is not null)throw failure;
	}

	private async Task Read(ClientWebSocket socket,CancellationToken token) {
		// Room for the 18-byte envelope plus a 64 KiB payload; anything larger is rejected.
		var buffer=new byte[EnvelopeBytes+65536];
		while(!token.IsCancellationRequested) {
			int size=0;
			using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
			// A fresh 15 s window per message; silence that long from a 20 Hz server counts as a
			// dead link.
			timeout.CancelAfter(TimeSpan.FromSeconds(15));
			ValueWebSocketReceiveResult result;
			do {
				result=await socket.ReceiveAsync(buffer.AsMemory(size),timeout.Token);
				if(result.MessageType==WebSocketMessageType.Close) {
					if(socket.CloseStatus==WebSocketCloseStatus.PolicyViolation)throw new InvalidDataException(socket.CloseStatusDescription??"The server rejected this client. Check for updates.");
					return;
				}
				if(result.MessageType!=WebSocketMessageType.Binary)throw new InvalidDataException("Unexpected server message.");
				// Filling the buffer exactly with more fragments pending means the next receive
				// would get an empty slice.
				size+=result.Count;if(size==buffer.Length&&!result.EndOfMessage)throw new InvalidDataException("Server packet exceeded its bound.");
			} while(!result.EndOfMessage);
			if(size<EnvelopeBytes||buffer[0]!=1)throw new InvalidDataException("Incompatible multiplayer envelope. Check for updates.");
			var source=new Guid(buffer.AsSpan(2,16));
			// Voice with no sender or a bad frame is dropped quietly; the queue keeps only the
			// newest 32 frames.
			if (buffer[1]==1) { var opus=buffer.AsSpan(EnvelopeBytes,size-EnvelopeBytes).ToArray(); if(source==Guid.Empty||!VoicePacket.IsValid(opus))continue; Voices.Enqueue(new(source,opus,Stopwatch.GetTimestamp())); while(Voices.Count>32)Voices.TryDequeue(out _); continue; }
			// Gameplay must come with an empty source Guid, which marks the server itself.
			if(buffer[1]!=0||source!=Guid.Empty)throw new InvalidDataException("Gameplay was not sent by the dedicated server.");
			// The previous state is passed in, so decoding may depend on it as a baseline.
			var message=MessageCodec.DecodeBuffer(buffer,EnvelopeBytes,size-EnvelopeBytes,_latest);
			if(message is WelcomeMessage welcome) {
				if(welcome.ActorId!=_ticket.PlayerId || welcome.TickRate!=Timing.FixedTickRate)throw new InvalidDataException("The session identity or tick rate is incompatible.");
				// Generation increases once per connection, on its first welcome, letting callers
				// spot reconnects.
				if(_welcome is null)Interlocked.Increment(ref _generation);
				_welcome=welcome;
			} else if(message is SnapshotMessage snapshot && _welcome is not null && snapshot.State.Actors.ContainsKey(_welcome.ActorId)) {
				var previous=_latest;
				if(previous is not null) {
					// Network delivery can interleave recovery after a partial bootstrap.
					// Never step gameplay, event, or VFX presentation backward.
					if(snapshot.State.RoundGeneration<previous.RoundGeneration||(snapshot.State.RoundGeneration==previous.RoundGeneration&&snapshot.State.Tick<previous.Tick))continue;
					if(snapshot.State.RoundGeneration!=previous.RoundGeneration) while(Incidents.TryDequeue(out _)){/* Never replay a new root's casting as fading event VFX. */}
				}
				_latest=snapshot.State;Interlocked.Exchange(ref _lastSnapshotTimestamp,Stopwatch.GetTimestamp());_error=null;_status=OnlineConnectionState.Connected;_ready.TrySetResult();
			} else if(message is IncidentMessage incident) { Incidents.Enqueue(incident.Incident); while(Incidents.Count>128)Incidents.TryDequeue(out _);
			} else if(message is DisconnectMessage disconnect) throw new InvalidDataException(disconnect.Reason);
		}
	}

	private static async Task Write(ClientWebSocket socket,Channel<byte[]> outgoing,CancellationToken token) {
		await foreach(var packet in outgoing.Reader.ReadAllAsync(token)) {
			using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(3));
			await socket.SendAsync(packet.AsMemory(),WebSocketMessageType.Binary,endOfMessage:true,timeout.Token);
		}
	}

	public void Stop() { try{_stop.Cancel();InterruptConnection();}catch(ObjectDisposedException){ /* Idempotent public cancellation. */ } }
	public void InterruptConnection() { try{_socket?.Abort();}catch(ObjectDisposedException){ /* The stopped session has already disposed the transport. */ } }
	public async ValueTask DisposeAsync() {
		if(_stop.IsCancellationRequested)return; // Idempotent: Game may already have requested shutdown.
		// The short delay gives the writer time to flush the goodbye before the socket is aborted.
		if(_status==OnlineConnectionState.Connected) { Send(new DisconnectMessage("Left the match")); await Task.Delay(80); }
		_stop.Cancel(); InterruptConnection();
		// Waiting for the runner keeps _stop alive until the session has observed cancellation.
		if(_runner!=null)await _runner;
		_stop.Dispose();
	}
}
