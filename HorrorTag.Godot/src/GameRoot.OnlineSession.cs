/*
 * Runs the client side of online play and the Observatory co-op demo. The demo overlay collects a
 * name and an invite, requests a room ticket, checks that the room has the demo's shape, and
 * passes it to the shared online entry path. Each frame, UpdateOnlineSession reads the client's
 * status and latest snapshot and feeds new snapshots into _onlinePrediction, whose View becomes
 * _simulation. It resets presentation when a reconnect, new round or round start is seen, drains
 * queued incidents and refreshes the session panel. The Observatory case helpers turn case state
 * and world incidents into recap text, capture hints, captions and sounds for the local hider.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using AiDifficulty = HorrorTag.Core.AiDifficulty;
using Vector2 = Godot.Vector2;
using MatchMode = HorrorTag.Core.MatchMode;
using ObservatoryCaseState = HorrorTag.Core.ObservatoryCaseState;
using WorldIncident = HorrorTag.Core.WorldIncident;
using IncidentKind = HorrorTag.Core.IncidentKind;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
	private string ObservatoryCaseRecap(GameState state, ObservatoryCaseState observatory)
	{
		var (control, emergency) = CaseRouteSummary(state.House.Style, observatory);
		// Bots are left out of both the count and the total, so a case with no human hiders reads
		// "0 of 0".
		var survivors = state.Actors.Values.Where(actor => actor.Team == Team.Hider && !actor.IsBot).ToArray();
		var escaped = survivors.Count(actor => actor.Condition == ActorCondition.Escaped);
		return GameFormat("{0} of {1} players escaped. {2}. {3}.", escaped, survivors.Length, control, emergency);
	}

	/// <summary>
	/// The checks run in priority order: an open self-release window, then a spent rescue, then no
	/// helper left, then the signal cooldown, and finally the prompt to signal.
	/// </summary>
	private string ObservatoryCaseCapturedHint(GameState state, ObservatoryCaseState observatory, ActorState actor)
	{
		var delta = _simulation.Config.FixedDelta;
		var key = KeyCap("interact");
		if (observatory.SoloSelfReleaseUntilTick > state.Tick)
		{
			// Ticks are converted to seconds with the fixed step and rounded up. For example, 45
			// ticks at 1/30 s gives 1.5 s, which shows as 2s. Rounding up keeps "0s" from showing
			// while the window is still open.
			var remainingSeconds = Math.Ceiling((observatory.SoloSelfReleaseUntilTick - state.Tick) * delta);
			return GameFormat("{0} Break free · {1:0}s left", key, remainingSeconds);
		}
		if (state.MissionRescues.GetValueOrDefault(actor.Id).Used)
			return GameText("You have already used your rescue.");
		// Only other actors count, and only those that CanFollowVoodooHider accepts.
		if (!state.Actors.Values.Any(candidate => candidate.Id != actor.Id && CanFollowVoodooHider(candidate)))
			return GameText("No teammates remain to help.");
		// A missing cooldown entry reads as 0, which is never past the current tick, so the player
		// goes straight to the signal prompt.
		var readyAt = observatory.RescueSignalReadyAtTicks.GetValueOrDefault(actor.Id);
		if (readyAt > state.Tick)
			return GameFormat("Rescue signal sent · Ready again in {0:0}s", Math.Ceiling((readyAt - state.Tick) * delta));
		return GameFormat("{0} Signal your teammates for rescue", key);
	}

	/// <summary>
	/// Only a local hider reacts. The sender gets a short confirmation, and other hiders see who
	/// needs rescue and in which room, and hear the lock sound.
	/// </summary>
	private void PresentObservatoryCaseRescueSignal(WorldIncident incident)
	{
		var state = _simulation?.State;
		if (state?.Actors.GetValueOrDefault(_localActorId) is not { Team: Team.Hider } local) return;
		if (incident.SourceActorId == local.Id)
		{
			ShowActionFeedback(GameText("Rescue signal sent."));
			return;
		}
		// The incident is ignored if it has no source or if the source actor is no longer in the
		// state.
		if (incident.SourceActorId is not { } source || !state.Actors.TryGetValue(source, out var needy)) return;
		_caseRouteDiagnostic?.ObserveRescueSignal(source);
		ShowActionFeedback(GameFormat("{0} needs rescue · {1}", DisplayActorName(needy), PositionRoom(state, needy.Floor, needy.Position)));
		// The volume comes from IncidentDb for this incident rather than from a fixed level.
		PlayInteraction(_lockStream, 1f, IncidentDb(incident, _interactionSound, -13f, 15f));
	}

	/// <summary>
	/// Routes progress incidents by their exact detail text. The lift message goes to the lift
	/// arrival presentation, and the harness message is played spatially. Anything else plays a
	/// lock sound for every local hider and shows feedback only to the actor who caused it.
	/// </summary>
	private void PresentObservatoryCaseProgress(WorldIncident incident)
	{
		var state = _simulation?.State;
		if (state?.Actors.GetValueOrDefault(_localActorId) is not { Team: Team.Hider } local) return;
		// This is an exact string match, so any change to the wording where the incident is raised
		// sends it to the generic branch at the end.
		if (incident.Detail == "The service lift has landed. The service wing exit is open.")
		{
			PlayInfirmaryLiftArrival(state, local, incident);
			return;
		}
		if (incident.Detail == "The rescue harness is ready. Step into it to escape." &&
			incident.Floor is { } floor)
		{
			var propagation = AcousticRules.Propagation(state.House, local.Floor, local.Position, floor, incident.Position, 14f);
			// When the harness cue is inaudible at the listener's position, it produces neither a
			// sound nor a caption.
			if (!propagation.IsAudible) return;
			var origin = SpatialPosition(incident.Position, floor, 1.2f);
			// The base volume is reduced by the propagation's total loss, so walls and distance
			// make the cue quieter.
			PlaySpatialContactSound(_lockStream, AcousticOrigin(propagation, origin), AcousticBus(propagation), -13f - propagation.TotalLossDb, 0.86f);
			ShowDangerCaption(incident.Detail, propagation, true, local, incident.Position, floor);
			return;
		}
		if (incident.SourceActorId == _localActorId) ShowActionFeedback(incident.Detail);
		PlayInteraction(_lockStream, 1f, IncidentDb(incident, _interactionSound, -10f, 12f));
	}

	/// <summary>
	/// Read from the Godot feature tags on every access.
	/// </summary>
	private static bool IsObservatoryDemo => OS.HasFeature("blackwood_demo");
	private void BuildObservatoryDemoLobby(CanvasLayer layer)
	{
		// Without the demo feature, _demoLobbyPanel stays null, and the open, close and cancel
		// handlers all return early.
		if (!IsObservatoryDemo) return;
		_demoLobbyPanel = new ColorRect { Name = "ObservatoryDemoLobby", Color = new Color("#0c1113"), Size = new Vector2(1280, 720), Visible = false };
		layer.AddChild(_demoLobbyPanel);
		StyleMenuHeading(OnlineText(_demoLobbyPanel, "Observatory co-op", new Vector2(90, 55), new Vector2(820, 66), 43));
		OnlineButton(_demoLobbyPanel, "BACK", new Vector2(1030, 64), new Vector2(160, 42), CloseObservatoryDemoLobby);
		AddMenuRule(_demoLobbyPanel, new Vector2(90, 128), new Vector2(1100, 1));
		OnlineText(_demoLobbyPanel, "Invite up to three friends to investigate the Observatory.", new Vector2(90, 158), new Vector2(1000, 46), 19);
		OnlineText(_demoLobbyPanel, "YOUR NAME", new Vector2(90, 228), new Vector2(450, 28), 16);
		_demoName = new LineEdit { Position = new Vector2(90, 265), Size = new Vector2(460, 46), MaxLength = 32, TooltipText = GameText("Your name") };
		_demoLobbyPanel.AddChild(_demoName);
		// The host button passes true. Both join paths, the button and pressing Enter in the
		// invite field, pass false.
		StylePrimaryButton(OnlineButton(_demoLobbyPanel, "HOST DEMO CASE", new Vector2(90, 337), new Vector2(460, 48), async () => await EnterObservatoryDemoLobby(true)));
		OnlineText(_demoLobbyPanel, "DEMO INVITE CODE OR LINK", new Vector2(650, 228), new Vector2(540, 28), 16);
		_demoInvite = new LineEdit { Position = new Vector2(650, 265), Size = new Vector2(540, 46), MaxLength = 160, TooltipText = GameText("Demo invite code or link") };
		_demoLobbyPanel.AddChild(_demoInvite);
		_demoInvite.TextSubmitted += async _ => await EnterObservatoryDemoLobby(false);
		OnlineButton(_demoLobbyPanel, "JOIN DEMO CASE", new Vector2(650, 337), new Vector2(540, 48), async () => await EnterObservatoryDemoLobby(false));
		// The status label starts empty and is cleared again each time the overlay opens.
		_demoStatus = OnlineText(_demoLobbyPanel, "", new Vector2(90, 430), new Vector2(1100, 72), 18);
	}

	private void OpenObservatoryDemoLobby()
	{
		if (_demoLobbyPanel == null) return;
		// The shared online name is carried into the demo field so both screens show the same
		// name.
		_demoName.Text = _onlineName.Text;
		_demoStatus.Text = "";
		HideTitleForOverlay();
		_demoLobbyPanel.Show();
		_demoName.GrabFocus();
	}

	private void CloseObservatoryDemoLobby()
	{
		// Closing is refused while an online request is running, so the overlay stays up until
		// that request finishes.
		if (_onlineBusy || _demoLobbyPanel == null) return;
		_onlineName.Text = _demoName.Text.Trim();
		_demoLobbyPanel.Hide();
		RestoreTitleAfterOverlay();
	}

	private bool TryCloseObservatoryDemoLobby(InputEvent input)
	{
		// Returns true only when it consumed a ui_cancel press. The event is marked handled so
		// other input handlers don't also act on it.
		if (_demoLobbyPanel is not { Visible: true } || !input.IsActionPressed("ui_cancel")) return false;
		CloseObservatoryDemoLobby();
		GetViewport().SetInputAsHandled();
		return true;
	}

	private Task EnterObservatoryDemoLobby(bool host) => RunOnlineUi(host ? "Opening the Observatory…" : "Finding your room…", async () =>
	{
		// The name is saved before the ticket request, because RequestObservatoryDemoTicket sends
		// _onlineName.Text.
		_onlineName.Text = _demoName.Text.Trim();
		var code = "";
		// Joining needs an invite that LobbyInvite.TryRead can parse. Otherwise the request is
		// never made and the message is thrown.
		if (!host && !HorrorTag.Networking.LobbyInvite.TryRead(_demoInvite.Text, out code))
			throw new InvalidOperationException(GameText("Enter an Observatory demo invite code or link."));
		// Passing null for the host selects room creation, and a code selects joining.
		var ticket = await RequestObservatoryDemoTicket(host ? null : code);
		await EnterOnlineSession(ticket);
		// The panel is hidden only after the session has been entered. If an earlier step throws,
		// this line is not reached.
		_demoLobbyPanel?.Hide();
	});

	private async Task<HorrorTag.Networking.OnlineTicket> RequestObservatoryDemoTicket(string? roomCode)
	{
		var token = _onlineUiStop.Token;
		// The version check runs before any create or join call.
		await LobbyApi.CheckVersionAsync(token);
		var ticket = roomCode is null
			? await LobbyApi.CreateAsync(new HorrorTag.Networking.OnlineCreateRequest("Observatory Demo", _onlineName.Text, true, 8, 3, 2, AiDifficulty.Normal, 1f, MatchMode.Case, true, HouseStyle.Observatory, false, false, null, false, true), token)
			: await LobbyApi.JoinAsync(roomCode, _onlineName.Text, token, true);
		var lobby = ticket.Lobby;
		// A room is accepted only if it is a private Case-mode Observatory room flagged as the
		// demo, with exactly 4 players and FriendsNight set. Any other lobby, or a missing one,
		// throws.
		if (lobby is null || !lobby.ObservatoryDemo || lobby.MatchMode != MatchMode.Case || lobby.Style != HouseStyle.Observatory ||
			!lobby.IsPrivate || lobby.MaxPlayers != 4 || !lobby.FriendsNight)
			throw new System.IO.InvalidDataException(GameText("This room is unavailable in the Observatory demo."));
		return ticket;
	}
	/// <summary>
	/// Created on first use and reused after that. The server address is taken from
	/// HORROR_TAG_SERVER when that variable is set, and otherwise null is passed.
	/// </summary>
	private HorrorTag.Networking.OnlineLobbyApi LobbyApi => _lobbyApi ??= new(OS.HasEnvironment("HORROR_TAG_SERVER") ? new(OS.GetEnvironment("HORROR_TAG_SERVER")) : null);

	private void UpdateOnlineSession(double delta)
	{
		// Does nothing until an online client exists.
		if (_onlineClient is not { } client) return;
		if (client.Status is not OnlineConnectionState.Connected)
		{
			StopRitualIntro();
		}
		// The notice shows for every status except Connected. Reconnecting has its own text, and
		// other statuses show the client error or a default line.
		_connectionNotice.Visible = client.Status is not OnlineConnectionState.Connected;
		_connectionNotice.Text = client.Status is OnlineConnectionState.Reconnecting
			? GameText("RECONNECTING…\nYour character remains in the round under NPC control.")
			: GameText(client.Error ?? "Connecting to the house…");
		// Failed and Closed are final: the session panel shows the error and every action
		// control is hidden before the snapshot is processed.
		if (client.Status is OnlineConnectionState.Failed or OnlineConnectionState.Closed)
		{
			_sessionPanel.Visible = true; Input.MouseMode = Input.MouseModeEnum.Visible;
			_sessionTitle.Text = GameText("CONNECTION LOST");
			_sessionRoster.Text = GameText(client.Error ?? "The connection has closed.");
			_sessionInvite.Visible = _copyInvite.Visible = _onlineStart.Visible = _onlineResume.Visible = _playAgain.Visible = _copyRoundRecap.Visible = false;
			_startingHunterPicker.Hide();
			_assignHunterPicker.Hide();
			_readyButton.Hide();
			_lobbyStartHint.Hide();
			return;
		}
		// A snapshot is handled only once the welcome has arrived and the client holds a different
		// snapshot object than the one already handled.
		if (client.LatestState is { } snapshot && client.Welcome is { } welcome && !ReferenceEquals(snapshot, _onlineCurrentSnapshot))
		{
			// A null current snapshot means this is the first snapshot of the session.
			var replaced = _onlineCurrentSnapshot is null;
			var reconnected = client.ConnectionGeneration != _onlineGeneration;
			var previousPhase = _onlineCurrentSnapshot?.Phase;
			// A new round is detected when RoundGeneration changes, for example from 2 to 3. It is
			// never flagged on the first snapshot.
			var nextRound = !replaced && _onlineCurrentSnapshot.RoundGeneration != snapshot.RoundGeneration;
			// The round counts as begun in Hiding or Hunting when it comes out of Waiting, on the
			// first snapshot, or on a new round. This means joining in the middle of a hunt also
			// counts as a start.
			var roundBegan = snapshot.Phase is RoundPhase.Hiding or RoundPhase.Hunting && (previousPhase == RoundPhase.Waiting || replaced || nextRound);
			if (reconnected || nextRound) StopRitualIntro();
			var seedChanged = _onlineHouseSeed != snapshot.House.Layout?.Seed;
			_localActorId = welcome.ActorId;
			_onlineGeneration = client.ConnectionGeneration;
			// Prediction is reset on a reconnect or new round. After this, _simulation points at
			// the predicted view, so all later reads use predicted state.
			_onlinePrediction.Accept(snapshot, _localActorId, reconnected || nextRound);
			_simulation = _onlinePrediction.View;
			_onlineCurrentSnapshot = snapshot;
			_onlineSnapshotAt = Time.GetTicksMsec();
			// The indexer requires the local actor to be present in the snapshot.
			var local = _simulation.State.Actors[_localActorId];
			// Queued inputs and toggles are dropped so input from an old connection or round is
			// never replayed.
			if (reconnected || nextRound || roundBegan) { ClearQueuedInputs(false); ResetMatchInputToggles(); }
			if (nextRound || roundBegan) _roundCommandFeedback = string.Empty;
			if (nextRound)
			{
				ResetMotionPresentation();
				ResetChaseMix();
				ClearHunterAudio();
				ClearRemoteVoices();
				StopManorActionAudio();
				ResetWatcherPresentation();
				_passingFigure?.Hide();
				_scareFigure?.Hide();
				_hauntingSound?.Stop();
				// A stale visual receipt must never survive into the next roster.
				_recapCopiedUntil = 0;
				// Zeroing the timer makes the roster poll run promptly for the new round.
				_rosterPollTime = 0;
				ClearStartingHunter();
				_waitingRoster = null;
			}
			if (seedChanged)
			{
				BuildHouse(snapshot.House);
				_onlineHouseSeed = snapshot.House.Layout?.Seed;
			}
			// With this flag set, remote buffering and local reconciliation snap to the snapshot
			// instead of smoothing toward it.
			var reset = reconnected || seedChanged || nextRound || roundBegan;
			BufferRemoteMotion(snapshot, reset);
			ReconcileLocalMotion(local, reset);
			// Nodes are rebuilt when the house changed, when the counts differ, or when any
			// snapshot actor has no node.
			if (seedChanged || _actorNodes.Count != snapshot.Actors.Count || snapshot.Actors.Keys.Any(id => !_actorNodes.ContainsKey(id))) SpawnActorNodes();
			if (replaced || nextRound || roundBegan)
			{
				// The camera yaw is taken from the facing vector. A facing of (0,-1) gives
				// atan2(0, 1) = 0.
				_yaw = MathF.Atan2(-local.Facing.X, -local.Facing.Y);
				_pitch = 0; ResetFootstepAudio(local); ResetJumpscare();
			}
			if (roundBegan)
			{
				PrewarmFirstMatchAttack(_simulation.State, local);
				_sessionPanel.Visible = false;
				Input.MouseMode = OnlineDiagnostic ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
				// The ritual intro plays only for a Waiting to Hiding step on the same connection,
				// and never in diagnostic mode.
				if (!OnlineDiagnostic && !reconnected && previousPhase == RoundPhase.Waiting && snapshot.Phase == RoundPhase.Hiding)
					TryStartRitualIntro(_simulation.State);
			}
			else if (nextRound && snapshot.Phase == RoundPhase.Waiting)
			{
				_sessionPanel.Show();
				Input.MouseMode = Input.MouseModeEnum.Visible;
			}
			// The end phases always bring the panel and cursor back.
			if (snapshot.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon)
			{
				_sessionPanel.Visible = true;
				Input.MouseMode = Input.MouseModeEnum.Visible;
			}
		}
		// All queued incidents are drained every frame. In the lobby, ActionUnavailable incidents replace
		// the command feedback text instead of being shown as in-world events.
		while (client.Incidents.TryDequeue(out var incident))
			if (_onlineCurrentSnapshot is { Phase: RoundPhase.Waiting } && incident.Kind is IncidentKind.ActionUnavailable)
				_roundCommandFeedback = incident.Detail;
			else ShowIncident(incident);
		// Motion is advanced every frame, even when no new snapshot arrived.
		AdvanceOnlineMotion(delta);
		if (_sessionPanel.Visible)
		{
			if (_onlineCurrentSnapshot is { } current)
			{
				var lobby = current.Phase == RoundPhase.Waiting;
				var ended = current.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon;
				// The picker appears only for the local player, and only while they are the
				// starting hunter in the lobby.
				_startingHunterPicker.Visible = lobby && _startingHunterId == _localActorId;
				_startingHunterPicker.Disabled = client.Status is not OnlineConnectionState.Connected;
				PresentLobbyReadyControls(client, current, lobby);
				_voiceQuickControls.Visible = !ended;
				_voiceDetails.Visible = !lobby && !ended;
				_sessionTitle.AutoTranslateMode = lobby ? Node.AutoTranslateModeEnum.Disabled : Node.AutoTranslateModeEnum.Inherit;
				_sessionTitle.Text = ended ? RoundResultsTitle(current) : lobby ? DisplayLobbyName(client.Ticket.Lobby).ToUpperInvariant() : GameText("THE HUNT CONTINUES");
				var privateParty = client.Ticket.Lobby.Id == _partyMatchLobbyId;
				var matched = client.Ticket.Lobby.Id == _matchmadeLobbyId;
				_publicModerationButton.Visible = matched && (!lobby || current.RoundGeneration > 0);
				_sessionInvite.Visible = lobby && client.Status is OnlineConnectionState.Connected;
				_copyInvite.Visible = _sessionInvite.Visible && !privateParty && !matched;
				if (_sessionInvite.Visible)
				{
					var access = matched ? GameText("Waiting for your matched players") :
						privateParty ? GameText("Party members join from Persistent Party") : GameFormat("Code {0}", ShareableInviteCode(client.Ticket));
					_sessionInvite.Text = $"{LobbyModeName(client.Ticket.Lobby)}  ·  {GameText(MapName(current.House.Style))}  ·  {access}";
					_copyInvite.Text = Time.GetTicksMsec() < _inviteCopiedUntil ? "COPIED" : "COPY INVITE LINK";
				}
				_sessionRoster.Text = ended ? BuildRoundScoreText(current) :
					lobby ? _onlineRosterText :
					_onlineRosterText + "\n\n" + GameText("The house keeps moving while this menu is open.");
				_onlineStart.Visible = lobby;
				// Start is disabled for non-hosts, while disconnected, while the roster reports a
				// blocker, and in player-hunter lobbies until a roster has arrived.
				_onlineStart.Disabled = !_isOnlineHost ||
					client.Status is not OnlineConnectionState.Connected ||
					_waitingRoster?.StartBlocker is not null ||
					client.Ticket.Lobby.PlayerHunter && _waitingRoster is null;
				_onlineStart.Text = _isOnlineHost ? "BEGIN THE HUNT" : "WAITING FOR THE HOST";
				_onlineResume.Visible = !lobby && !ended;
				_onlineResume.Disabled = client.Status is not OnlineConnectionState.Connected;
				_playAgain.Visible = ended && _isOnlineHost;
				_playAgain.Disabled = client.Status is not OnlineConnectionState.Connected;
				_copyRoundRecap.Visible = ended;
				_copyRoundRecap.Text = Time.GetTicksMsec() < _recapCopiedUntil ? "COPIED" : "COPY ROUND RECAP";
				_saveRoundRecap.Visible = ended;
				var observatoryCase = current.MatchMode is MatchMode.Case;
				// The modifier picker is for lobby hosts outside Case mode. In FriendsNight rooms
				// it waits for a later round unless the match is in Ritual mode.
				_roundModifierPicker.Visible = lobby && _isOnlineHost && !observatoryCase &&
					(!client.Ticket.Lobby.FriendsNight || current.RoundGeneration > 0 || current.MatchMode is MatchMode.Ritual);
				var restoredMatch = client.Ticket.Lobby.FriendsNight && current.RoundGeneration == 0;
				// Items 1 and 2 are disabled for a FriendsNight room still on round 0. Item 3 is
				// only available in Ritual mode.
				_roundModifierPicker.SetItemDisabled(1, restoredMatch);
				_roundModifierPicker.SetItemDisabled(2, restoredMatch);
				_roundModifierPicker.SetItemDisabled(3, current.MatchMode is not MatchMode.Ritual);
				var challengeDay = client.Ticket.Lobby.ChallengeDay;
				_roundModifierPicker.Visible &= challengeDay is null && !client.Ticket.Lobby.CuratedVersus;
				_roundModifierPicker.Disabled = client.Status is not OnlineConnectionState.Connected;
				// The map vote is reset once for each round generation, not every frame.
				if (_mapVoteGeneration != current.RoundGeneration)
				{
					_mapVoteGeneration = current.RoundGeneration;
					_rematchMapVote.Select(0);
					_mapVoteSummary.Text = string.Empty;
				}
				_rematchMapVote.Visible = lobby && !observatoryCase && challengeDay is null &&
					client.Ticket.Lobby.FriendsNight && current.RoundGeneration > 0;
				_rematchMapVote.Disabled = client.Status is not OnlineConnectionState.Connected;
				var caseChallengeId = client.Ticket.Lobby.CaseChallengeId;
				var caseChallenge = caseChallengeId is null ? null : HorrorTag.Core.CaseSchedule.Find(caseChallengeId);
				_mapVoteSummary.Visible = _rematchMapVote.Visible ||
					(lobby && (challengeDay is not null || caseChallenge is not null));
				// The summary prefers the case challenge, then the daily challenge. The default
				// vote hint is filled in only when the text is empty.
				if (caseChallenge is not null && lobby)
					_mapVoteSummary.Text = GameFormat("{0}  ·  MAP SEED {1}", GameText(caseChallenge.Title).ToUpperInvariant(), caseChallenge.Seed);
				else if (challengeDay is { } day && lobby)
					_mapVoteSummary.Text = GameFormat("DAILY {0:MMM dd} UTC  ·  MAP SEED {1}", day, current.House.Layout?.Seed.ToString() ?? "");
				else if (_rematchMapVote.Visible && string.IsNullOrEmpty(_mapVoteSummary.Text))
					_mapVoteSummary.Text = "Every connected player can vote.";
				// Keeps the picker in line with the server's modifier, relying on the picker's
				// item indexes matching the enum values.
				if (_roundModifierPicker.Selected != (int)current.Modifier)
					_roundModifierPicker.Select((int)current.Modifier);
				// The poll timer counts down by frame time, and a new poll starts only when none
				// is pending.
				_rosterPollTime -= delta;
				if (_rosterPollTime <= 0 && !_rosterPollPending) PollOnlineRoster(client);
			}
		}
	}
}
