/*
 * Handles the online side of a match and a diagnostic harness that is switched on by environment
 * variables. The normal path polls the lobby roster to refresh host, vote and waiting state, sends
 * player commands with local prediction, and tears a match down. The diagnostic path drives an
 * eight-player room: it presses the start and Play Again buttons, waits for server states that
 * satisfy a condition, and traces progress as JSON lines. It also sends a synthetic voice tone,
 * writes JSON receipt files, and fingerprints snapshots with SHA-256. Voice playback of received
 * frames also lives here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// _rosterPollPending stays true for the whole request, because it is raised before the await
    /// and lowered in finally. The flag is also cleared when one of the filtered exceptions is
    /// swallowed or any other exception escapes.
    /// </summary>
    private async Task PollOnlineRoster(DedicatedGameClient session)
    {
        _rosterPollPending = true;
        _rosterPollTime = 2.0;
        try
        {
            var roster = await LobbyApi.RosterAsync(
                session.Ticket.Lobby.Id,
                _onlineUiStop.Token);
            // The session may be replaced or cleared while the request is in flight, as
            // LeaveCurrentMatch does by nulling _onlineClient. A reply for an older session is
            // discarded before it touches any displayed state.
            if (session != _onlineClient)
            {
                return;
            }

            _onlineRosterForDisplay = roster;
            _onlineRosterText = OnlineRosterText(roster, _onlineCurrentSnapshot);
            // Host status is recomputed on every poll, and it falls back to false when the local
            // id is absent from the roster.
            _isOnlineHost = roster.Players.Any(player =>
                player.Id == _localActorId && player.IsHost);
            RefreshVoiceRoster(roster);
            // Round-specific state is applied only when the roster and the visible snapshot share
            // a round generation. With no snapshot, the null-conditional yields null, the
            // comparison is false, and the whole block is skipped.
            if (roster.RoundGeneration == _onlineCurrentSnapshot?.RoundGeneration)
            {
                // Outside the Waiting phase the roster is dropped, so StartDiagnosticTagRound's
                // readiness checks only ever see a roster from Waiting.
                _waitingRoster = roster.Lobby.Phase == RoundPhase.Waiting
                    ? roster
                    : null;
                RefreshStartingHunter(roster);
                if (roster.Lobby.ChallengeDay == null)
                {
                    // The property pattern covers both null and empty vote lists. Two votes would
                    // render as "Name 3  ·  Name 1", each map name passed through GameText.
                    _mapVoteSummary.Text = roster.MapVotes is { Length: > 0 }
                        ? string.Join("  ·  ",
                            roster.MapVotes.Select(vote =>
                                $"{GameText(MapName(vote.Style))} {vote.Count}"))
                        : "Every connected player can vote.";
                }
            }
        }
        catch (Exception exception) when (exception is
            HttpRequestException or
            LobbyApiException or
            OperationCanceledException)
        {
            // The last known roster remains visible.
        }
        finally
        {
            _rosterPollPending = false;
        }
    }

    /// <summary>
    /// The order is: connection check, snapshot check, send tagged with the snapshot's round
    /// generation, then local prediction. If prediction refuses the command after it was already
    /// sent, the connection is interrupted and false is returned.
    /// </summary>
    private bool SendOnlineCommand(PlayerCommand command)
    {
        // Both fields are copied to locals so every check and the send act on the same client and
        // snapshot, even if the fields change.
        var client = _onlineClient;
        if (client?.Status != OnlineConnectionState.Connected)
        {
            return false;
        }
        var snapshot = _onlineCurrentSnapshot;
        if (snapshot is null || !client.Send(new PlayerInputMessage(
            command, snapshot.RoundGeneration)))
        {
            return false;
        }
        if (!_onlinePrediction.Predict(command))
        {
            client.InterruptConnection();
            return false;
        }
        return true;
    }

    /// <summary>
    /// The keepPuzzleRunes flag lets a caller drop every other queued action while preserving the
    /// rune queue.
    /// </summary>
    private void ClearQueuedInputs(bool keepPuzzleRunes = false)
    {
        _interactQueued = _flashlightToggleQueued = _jumpQueued = _rattleQueued = false;
        _nightVisionToggleQueued = false;
        _doorSlamQueued = false;
        _queuedTeamwork = null;
        _throwPropQueued = _dropPropQueued = false;
        _queuedTool = null;
        _queuedAbility = null;
        _queuedSpectatorScare = null;
        if (!keepPuzzleRunes)
        {
            _queuedRunes.Clear();
        }
    }

    /// <summary>
    /// UI, audio and presentation are reset first. _onlineClient is nulled before any await, so a
    /// roster poll that finishes later fails its session check. The old session is disposed last.
    /// </summary>
    private async Task LeaveCurrentMatch()
    {
        ClosePublicMatchModeration();
        _matchmadeLobbyId = null;
        StopRitualIntro();
        _dangerCaptionUntil = 0;
        _dangerCaption.Hide();
        _heldLoosePropHud.Hide();
        _ritualTutorialMarker?.Hide();
        ClearCreditCachePresentation();
        SetMicrophoneMode(MicrophoneMode.Off);
        ClearRemoteVoices();
        _mutedSpeakers.Clear();
        StopManorActionAudio();
        ResetStagedRoomScare();
        ResetVoodooPresentation();
        HideManorHud();
        var session = _onlineClient;
        _onlineClient = null;
        ResetJumpscare();
        DiscardPrewarmedAttack();
        ResetChaseMix();
        _simulation = null;
        _onlineCurrentSnapshot = null;
        _onlineRosterForDisplay = null;
        _isOnlineHost = false;
        ClearStartingHunter();
        _waitingRoster = null; _assignHunterPicker.Hide(); _readyButton.Hide(); _lobbyStartHint.Hide(); _voiceQuickControls.Hide();
        _voiceDetails.Hide(); _playAgain.Hide(); _copyRoundRecap.Hide(); ResetMotionPresentation();
        _sessionPanel.Visible = false;
        _connectionNotice.Visible = false;
        _sessionTitle.AutoTranslateMode = Node.AutoTranslateModeEnum.Inherit;
        ShowTitleHome();
        Input.MouseMode = Input.MouseModeEnum.Visible;
        ClearQueuedInputs();
        ClearHunterAudio();
        // QueueFree defers node deletion to the end of the frame. The dictionary is cleared so no
        // stale node is reused.
        foreach (var node in _actorNodes.Values)
        {
            node.QueueFree();
        }

        _actorNodes.Clear();
        ResetWatcherPresentation();
        _passingFigure?.Hide();
        _scareFigure?.Hide();
        _hauntingSound?.Stop();
        // Disposal is awaited only after every field referring to the session has been cleared.
        if (session is not null)
        {
            await session.DisposeAsync();
        }
    }
    /// <summary>
    /// Only the presence of the variable is tested here; UpdateVoiceDiagnostic separately compares
    /// its value with "host".
    /// </summary>
    private static bool OnlineDiagnostic =>
        OS.HasEnvironment("HORROR_TAG_ONLINE_QA");

    /// <summary>
    /// The method polls every 0.1 s until the deadline passes or the client reports Failed or
    /// Closed. It returns once the given round reaches Hiding or Hunting. It presses Start only
    /// when server state, visible snapshot and roster all agree, and spaces repeated presses by
    /// DiagnosticStartRetryMs. On timeout it traces a failure and throws.
    /// </summary>
    private async Task StartDiagnosticTagRound(
        DedicatedGameClient client,
        ulong deadline,
        int round,
        string milestone,
        HashSet<Guid>? expectedActors = null)
    {
        var attempts = 0;
        var nextAttemptAt = 0ul;
        while (Time.GetTicksMsec() < deadline &&
               client.Status is not (OnlineConnectionState.Failed or OnlineConnectionState.Closed))
        {
            // State is read only while Connected. Otherwise it is null, so neither branch fires
            // during reconnects.
            var state = client.Status == OnlineConnectionState.Connected
                ? client.LatestState
                : null;
            if (state?.RoundGeneration == round &&
                state.Phase is RoundPhase.Hiding or RoundPhase.Hunting)
            {
                TraceDiagnosticAdmission(
                    client,
                    milestone + "-started",
                    attempts);
                return;
            }

            // All three views must match before a press: server state, the displayed snapshot and
            // _waitingRoster. They need the same round, eight non-bot actors, eight connected
            // players who can ready, and no start blocker. When expectedActors is given, SetEquals
            // requires exactly that set of player ids in any order.
            if (state?.RoundGeneration == round &&
                state.Phase == RoundPhase.Waiting &&
                state.Actors.Values.Count(actor => !actor.IsBot) == 8 &&
                _onlineGeneration == client.ConnectionGeneration &&
                _onlineCurrentSnapshot is { Phase: RoundPhase.Waiting } visible &&
                visible.RoundGeneration == round &&
                _waitingRoster is { } waiting &&
                waiting.StartBlocker is null &&
                waiting.RoundGeneration == round &&
                waiting.Players.Length == 8 &&
                waiting.Players.All(player => player.IsConnected && player.CanReady) &&
                (expectedActors is null ||
                 expectedActors.SetEquals(waiting.Players.Select(
                     player => player.Id))) &&
                _onlineStart.Visible && !_onlineStart.Disabled &&
                Time.GetTicksMsec() >= nextAttemptAt)
            {
                TraceDiagnosticAdmission(
                    client,
                    milestone + "-start-attempt",
                    ++attempts);
                // Emitting Pressed runs the same handler a real click would.
                _onlineStart.EmitSignal(BaseButton.SignalName.Pressed);
                // The attempt count goes up only on a press, so the trace reports how many presses
                // were needed.
                nextAttemptAt = Time.GetTicksMsec() + DiagnosticStartRetryMs;
            }

            // processAlways keeps the timer ticking while the scene tree is paused.
            await ToSignal(
                GetTree().CreateTimer(0.1, processAlways: true),
                SceneTreeTimer.SignalName.Timeout);
        }

        TraceDiagnosticAdmission(
            client,
            milestone + "-start-failed",
            attempts);
        throw new InvalidOperationException(
            "The eight-player room could not start its " + milestone + ".");
    }

    /// <summary>
    /// Returns the first connected LatestState that satisfies the condition. It throws after
    /// tracing when the deadline passes or the connection fails or closes.
    /// </summary>
    private async Task<GameState> WaitForDiagnosticRoom(
        DedicatedGameClient client,
        ulong deadline,
        string milestone,
        Func<GameState, bool> condition)
    {
        while (Time.GetTicksMsec() < deadline &&
               client.Status is not (OnlineConnectionState.Failed or OnlineConnectionState.Closed))
        {
            if (client.Status == OnlineConnectionState.Connected &&
                client.LatestState is { } observed && condition(observed))
            {
                return observed;
            }

            await ToSignal(
                GetTree().CreateTimer(0.1, processAlways: true),
                SceneTreeTimer.SignalName.Timeout);
        }

        TraceDiagnosticAdmission(client, milestone + " timed out");
        throw new InvalidOperationException(
            "The native eight-player room did not reach " + milestone + ".");
    }

    /// <summary>
    /// Prints one line: a fixed tag followed by a JSON object. Fields that depend on a missing
    /// state or roster come out as null, except humans, which becomes 0.
    /// </summary>
    private void TraceDiagnosticAdmission(
        DedicatedGameClient client, string milestone, int? attempts = null)
    {
        var state = client.LatestState;
        var roster = _waitingRoster;
        var age = client.SnapshotAgeSeconds;
        GD.Print("EIGHT_PLAYER_QA_ADMISSION " +
            JsonSerializer.Serialize(new
            {
                milestone,
                attempts,
                status = client.Status.ToString(),
                connection = client.ConnectionGeneration,
                phase = state?.Phase.ToString(),
                round = state?.RoundGeneration,
                tick = state?.Tick,
                humans = state is null ? 0 : DiagnosticHumanCount(state),
                inputSequence = state?.Actors
                    .GetValueOrDefault(client.Ticket.PlayerId)?.LastCommandSequence,
                snapshotAgeMilliseconds = double.IsFinite(age)
                    ? (double?)Math.Round(age * 1000d) : null,
                rosterConnected = roster?.Players.Count(player => player.IsConnected),
                rosterReady = roster?.Players.Count(player => player.CanReady),
                blocker = roster?.StartBlocker,
                feedback = _roundCommandFeedback,
                error = client.Error
            }, DiagnosticWitnessJson));
    }

    /// <summary>
    /// A human is any actor that is not a bot, the same rule the inline counts in this file use.
    /// </summary>
    private static int DiagnosticHumanCount(GameState state) =>
        state.Actors.Values.Count(actor => !actor.IsBot);

    /// <summary>
    /// Emits a continuous 440 Hz tone at 24 kHz in 20 ms frames of 480 samples. This happens only
    /// during Hiding or Hunting on a connected diagnostic client. In eight-player mode
    /// _eightPlayerVoiceSender decides who speaks; otherwise only a client whose variable equals
    /// "host" does.
    /// </summary>
    private void UpdateVoiceDiagnostic(double delta)
    {
        if (!OnlineDiagnostic || !OS.HasEnvironment("HORROR_TAG_VOICE_QA") ||
            _onlineClient?.Status != OnlineConnectionState.Connected ||
            _simulation?.State.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting))
        {
            return;
        }

        if (!(_eightPlayerDiagnostic ? _eightPlayerVoiceSender :
            OS.GetEnvironment("HORROR_TAG_ONLINE_QA") == "host"))
        {
            return;
        }
        // Delta is capped at 0.1 s, so a one-second hitch queues only about five frames instead of
        // fifty.
        _voiceDiagnosticTime += Math.Min(delta, 0.1);
        _voiceEncoder ??= new VoiceEncoder();
        while (_voiceDiagnosticTime >= 0.02)
        {
            _voiceDiagnosticTime -= 0.02;
            var samples = new float[480];
            for (var i = 0; i < samples.Length; i++)
            {
                // The sample counter carries across frames, which keeps the sine phase continuous
                // between packets at an amplitude of 0.12.
                samples[i] = 0.12f * MathF.Sin(
                    _voiceDiagnosticSample++ * MathF.Tau * 440 / 24_000);
            }
            _voiceEncoder.Push(samples, 24_000, false, packet =>
            {
                // Only sends accepted by the client are counted, and only in eight-player mode.
                if (_onlineClient!.SendVoice(packet) && _eightPlayerDiagnostic)
                {
                    _diagnosticVoicePacketsSent++;
                }
            });
        }
    }

    /// <summary>
    /// Plays the Opus frames the dedicated client received. A speaker gets a positioned voice on
    /// its first frame; muted speakers, the local player and everything under mute-all are
    /// dropped, and each live voice is traced from the local listener every frame.
    /// </summary>
    private void UpdateProximityVoice()
    {
        // While the client, state or local actor is missing, nothing is dequeued, so received
        // frames wait in the queue.
        if (_onlineClient is not { } client || _simulation?.State is not { } state ||
            !state.Actors.TryGetValue(_localActorId, out var local)) return;
        var now = Time.GetTicksMsec() / 1000.0;
        while (client.Voices.TryDequeue(out var received))
        {
            // The received counter includes frames that are then dropped by muting.
            if (_eightPlayerDiagnostic) _diagnosticVoicePacketsReceived++;
            if (_muteAllVoices || received.SpeakerId == _localActorId || _mutedSpeakers.Contains(received.SpeakerId)) continue;
            if (!_remoteVoices.TryGetValue(received.SpeakerId, out var voice))
                _remoteVoices.Add(received.SpeakerId, voice = CreateProximityVoice());
            // The buffer is fed the frame's arrival time on the game clock, so socket jitter is
            // measured from when the frame came in, not from when this frame drained it.
            voice.LastPacket = now - System.Diagnostics.Stopwatch.GetElapsedTime(received.ArrivalTimestamp).TotalSeconds;
            voice.Buffer.Enqueue(received.Packet, voice.LastPacket);
        }
        // Voices whose speaker is absent from the current state are skipped but kept in
        // _remoteVoices.
        foreach (var (speakerId, voice) in _remoteVoices)
            if (state.Actors.TryGetValue(speakerId, out var speaker))
                PresentProximityVoice(state.House, local, speaker,
                    SpatialPosition(speaker.Position, speaker.Floor, 1.55f), voice, now);
    }

    /// <summary>
    /// Every seat waits for the debrief and writes a debrief receipt. Only the host waits for the
    /// external rematch file, presses Play Again and starts the next round. All seats then wait for
    /// Hiding with eight humans, followed by Hunting with newer acknowledged input. They check that
    /// the lobby, actor and layout survived, and write a rematch receipt.
    /// </summary>
    private async Task VerifyDiagnosticRematch(
        DedicatedGameClient client,
        ulong deadline,
        OnlineTicket ticket,
        HashSet<Guid> expectedActors,
        int round,
        string startPath,
        string receiptPath)
    {
        var debrief = await WaitForDiagnosticRoom(
            client,
            deadline,
            "the first debrief",
            candidate => candidate.RoundGeneration == round &&
                         candidate.Phase >= RoundPhase.HidersWon);
        var debriefPath = receiptPath + ".debrief.json";
        WriteDiagnosticJson(debriefPath, new DiagnosticDebrief(
            debrief.Tick,
            round,
            debrief.Phase.ToString()));
        if (ticket.IsHost)
        {
            // The host blocks until a file named after startPath plus ".rematch" appears, or until
            // the deadline.
            var rematchPath = startPath + ".rematch";
            while (!File.Exists(rematchPath) &&
                   Time.GetTicksMsec() < deadline)
            {
                await ToSignal(
                    GetTree().CreateTimer(0.1, processAlways: true),
                    SceneTreeTimer.SignalName.Timeout);
            }

            if (!File.Exists(rematchPath) || !_playAgain.Visible ||
                _playAgain.Disabled)
            {
                throw new InvalidOperationException(
                    "The host cannot select Play Again after all seats confirm debrief.");
            }

            _playAgain.EmitSignal(BaseButton.SignalName.Pressed);
            await StartDiagnosticTagRound(
                client,
                deadline,
                round + 1,
                "rematch",
                expectedActors);
        }

        var rematch = await WaitForDiagnosticRoom(
            client,
            deadline,
            "rematch Hiding with the original roster",
            candidate => candidate.RoundGeneration == round + 1 &&
                         candidate.Phase == RoundPhase.Hiding &&
                         candidate.Actors.Values.Count(actor => !actor.IsBot) == 8);
        // This records the opening sequence as a baseline. Hunting is accepted only once the
        // server has acknowledged a later command from this player, which proves input still flows
        // after the rematch.
        var openingCommand = rematch.Actors[ticket.PlayerId].LastCommandSequence;
        var released = await WaitForDiagnosticRoom(
            client,
            deadline,
            "rematch Hunt with acknowledged input",
            candidate => candidate.RoundGeneration == round + 1 &&
                         candidate.Phase == RoundPhase.Hunting &&
                         candidate.Actors[ticket.PlayerId].LastCommandSequence >
                             openingCommand);
        // The rematch must keep the same lobby and welcome actor id and must have a generated
        // layout; otherwise the method throws.
        if (client.Ticket.Lobby.Id != ticket.Lobby.Id ||
            client.Welcome?.ActorId != ticket.PlayerId ||
            released.House.Layout is null)
        {
            throw new InvalidOperationException(
                "The rematch changed the room, assigned actor or layout.");
        }

        WriteDiagnosticJson<DiagnosticRematch>(receiptPath + ".rematch.json", new(
            released.Tick,
            released.RoundGeneration,
            released.House.Layout.Seed,
            released.Modifier.ToString(),
            client.ConnectionGeneration));
    }

    /// <summary>
    /// The JSON is written to a ".next" sibling first and then moved into place, so readers never
    /// see a half-written file. File.Move without overwrite throws if the destination already
    /// exists.
    /// </summary>
    private static void WriteDiagnosticJson<T>(string path, T value)
    {
        File.WriteAllText(path + ".next", JsonSerializer.Serialize<T>(value, DiagnosticWitnessJson));
        File.Move(path + ".next", path);
    }

    /// <summary>
    /// Produces two SHA-256 hex digests over one binary stream. The world digest covers round,
    /// phase, house, doors, lights and actor identity. The play digest continues the same stream
    /// with every actor's pose, so it covers the world bytes too. It stays null unless every actor
    /// has a pose.
    /// </summary>
    private static DiagnosticSnapshotDigest FingerprintDiagnosticSnapshot(GameState state)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(state.RoundGeneration);
            writer.Write(state.Tick);
            writer.Write((byte)state.Phase);
            writer.Write(state.PhaseTimeRemaining);
            writer.Write((byte)state.Modifier);
            writer.Write((byte)state.House.Style);
            writer.Write(state.House.Layout.Seed);
            writer.Write(state.House.TopologyRevision);
            writer.Write(state.House.WaterDrained);
            // Each list is preceded by its count and written sorted by Id. That way dictionary
            // enumeration order cannot change the hash, and lists of different lengths cannot
            // serialize to the same bytes.
            writer.Write(state.House.Doors.Count);
            foreach (var door in state.House.Doors.Values
                         .OrderBy(door => door.Id))
            {
                writer.Write(door.Id);
                writer.Write((byte)door.Opening);
                writer.Write(door.IsLocked);
                writer.Write(door.IsBarricaded);
                writer.Write(door.HasFallen);
                writer.Write(door.IsSealed);
            }
            writer.Write(state.House.Lights.Count);
            foreach (var light in state.House.Lights.Values
                         .OrderBy(light => light.Id))
            {
                writer.Write(light.Id);
                writer.Write(light.IsOn);
            }
            var roster = state.Actors.Values.OrderBy(actor => actor.Id).ToArray();
            writer.Write(roster.Length);
            foreach (var actor in roster)
            {
                // Each Guid is written as its 16 raw bytes.
                writer.Write(actor.Id.ToByteArray());
                writer.Write((byte)actor.Team);
                writer.Write((byte)actor.Kind);
                writer.Write(actor.IsBot);
                writer.Write((byte)actor.HunterArchetype);
                writer.Write(actor.HunterTags);
            }

            // GetBuffer returns the whole backing array, which can be longer than the data, so
            // only the first Length bytes are hashed.
            var worldDigest = System.Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(stream.GetBuffer().AsSpan(0, (int)stream.Length)));
            string? playDigest = null;
            if (roster.All(SpectatorVisibilityRules.HasPose))
            {
                foreach (var actor in roster)
                {
                    writer.Write(actor.Floor);
                    writer.Write(actor.Position.X);
                    writer.Write(actor.Position.Y);
                    writer.Write(actor.VerticalPosition);
                    writer.Write(actor.Facing.X);
                    writer.Write(actor.Facing.Y);
                    writer.Write((byte)actor.Condition);
                }
                playDigest = System.Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(stream.GetBuffer().AsSpan(0, (int)stream.Length)));
            }
            return new DiagnosticSnapshotDigest(state.Tick, worldDigest, playDigest);
        }
    }
}
