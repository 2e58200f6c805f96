/*
 * Runs a headless eight-seat online QA pass and wraps matchmaking UI actions in shared error
 * handling. The diagnostic checks its environment, creates or joins a private Tag room, and enters
 * the session. It then waits for a hunt, has seat 7 interrupt and reconnect, and confirms that
 * actor, layout seed and microphone state survived. It then writes a receipt, can optionally
 * verify a rematch, and finally waits for a release file. RunMatchmakingAction blocks re-entry
 * through _matchmakingBusy, turns failures into status text, and restores the controls in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : global::Godot.Node3D
{
	private async Task RunEightPlayerDiagnostic(string mode)
	{
		// Seat 0 must run in mode "host" and seats 1 to DiagnosticRoomSeats-1 in "guest"; for
		// example, seat 3 with "host" throws.
		if (
			IsObservatoryDemo
			|| DisplayServer.GetName() != "headless"
			|| !LobbyApi.Origin.IsLoopback
			|| !int.TryParse(
				OS.GetEnvironment("HORROR_TAG_ONLINE_QA_SEAT"),
				out int seat
			) || seat is < 0 or >= DiagnosticRoomSeats
			|| mode != (seat == 0 ? "host" : "guest")
		)
			throw new InvalidOperationException(
				"Eight-player QA needs the full headless client, a "
				+ "loopback relay and seats 0–7."
			);
		string releaseFile = OS.GetEnvironment("HORROR_TAG_ONLINE_QA_RELEASE_FILE");
		string receiptFile = OS.GetEnvironment("HORROR_TAG_ONLINE_QA_RECEIPT_FILE");
		// Both paths must be absolute and not yet exist, so a leftover file cannot end the release
		// wait early or collide with the receipt move.
		if (
			!Path.IsPathFullyQualified(releaseFile) || File.Exists(releaseFile)
			|| !Path.IsPathFullyQualified(receiptFile) || File.Exists(receiptFile)
		)
			throw new InvalidOperationException(
				"Eight-player QA needs unused absolute release and receipt paths."
			);
		_eightPlayerDiagnostic = true;
		// Only seats 1 and 2 send voice.
		_eightPlayerVoiceSender = seat is 1 or 2;
		bool host = seat == 0;
		CancellationToken stop = _onlineUiStop.Token;
		// All waits up to the rematch share this one 80-second budget.
		ulong deadline = Time.GetTicksMsec() + 80000ul;
		await LobbyApi.CheckVersionAsync(stop);
		_onlineName.Text = $"QA seat {seat}";
		OnlineTicket ticket = host
			? await LobbyApi.CreateAsync(new(
				"Eight-player QA",
				_onlineName.Text,
				true,
				DiagnosticRoomSeats,
				3,
				2,
				AiDifficulty.Nightmare,
				1f,
				MatchMode.Tag,
				true,
				DiagnosticMap()
			), stop)
			: await LobbyApi.JoinAsync(
				OS.GetEnvironment("HORROR_TAG_ONLINE_QA_CODE"),
				_onlineName.Text,
				stop
			);
		// Host and guests both check that the room they got matches the requested private
		// eight-seat Tag settings.
		if (
			ticket.Lobby.MaxPlayers != DiagnosticRoomSeats
			|| ticket.Lobby.MatchMode != MatchMode.Tag
			|| !ticket.Lobby.IsPrivate
		)
			throw new InvalidOperationException(
				"Eight-player QA did not receive a private eight-seat Tag room."
			);
		await EnterOnlineSession(ticket, Team.Haunted);
		DedicatedGameClient client = _onlineClient!;
		Guid actorId = ticket.PlayerId;
		TraceDiagnosticAdmission(client, "attached");
		if (host)
		{
			// The host publishes the invite code to this file; guests take their code from
			// HORROR_TAG_ONLINE_QA_CODE instead.
			string inviteFile = OS.GetEnvironment("HORROR_TAG_ONLINE_QA_CODE_FILE");
			if (!Path.IsPathFullyQualified(inviteFile))
				throw new InvalidOperationException(
					"The eight-player host needs an absolute invite-file path."
				);
			File.WriteAllText(inviteFile, ticket.InviteCode);
			await StartDiagnosticTagRound(
				client,
				deadline,
				0,
				"first-round"
			);
		}
		// Every seat waits for Hunting with PhaseTimeRemaining below 235, so a hunt that has only
		// just started does not count.
		GameState active = await WaitForDiagnosticRoom(
			client,
			deadline,
			"first Hunt with acknowledged input",
			state => state.Phase == RoundPhase.Hunting && state.PhaseTimeRemaining < 235
		);
		TraceDiagnosticAdmission(client, "first-hunt");
		int round = active.RoundGeneration;
		// The seed is captured here so the same layout can be checked again after the reconnect.
		int expectedSeed = active.House.Layout?.Seed
			?? throw new InvalidOperationException(
				"The native client received no seeded layout."
			);
		// Only seat 7 interrupts its connection, but every seat runs the same post-reconnect wait.
		if (seat == 7)
			client.InterruptConnection();
		GameState reconnected = await WaitForDiagnosticRoom(
			client,
			deadline,
			"first Hunt after reconnect",
			state => state.Phase == RoundPhase.Hunting
				&& state.PhaseTimeRemaining < 235
				&& state.House.Layout?.Seed == expectedSeed
		);
		if (
			client.Welcome?.ActorId != actorId
			|| reconnected.House.Layout?.Seed != expectedSeed
			|| _microphonePlayer is not null
		)
			throw new InvalidOperationException(
				"The native client changed actor, layout, or microphone state."
			);
		string receipt =
			$"EIGHT_PLAYER_QA_OK seat={seat} humans=8 round={round} seed={expectedSeed} "
			+ $"tick={reconnected.Tick} generation={client.ConnectionGeneration} voiceFrames={_voiceDiagnosticFrames} "
			+ $"voiceSent={_diagnosticVoicePacketsSent} voiceReceived={_diagnosticVoicePacketsReceived} microphone=off";
		// Writing to a ".next" file and then moving it means readers of receiptFile never see a
		// partial receipt; the move throws if receiptFile already exists.
		File.WriteAllText(receiptFile + ".next", receipt);
		File.Move(receiptFile + ".next", receiptFile);
		GD.Print(receipt);
		string snapshotFile = OS.GetEnvironment(
			"HORROR_TAG_ONLINE_QA_SNAPSHOT_START_FILE"
		);
		if (!string.IsNullOrEmpty(snapshotFile))
		{
			await WaitForOnlineSettledSnapshot(
				snapshotFile,
				deadline,
				client,
				actorId,
				round
			);
			// The rematch, and the release wait after it, get a fresh 420-second budget.
			deadline = Time.GetTicksMsec() + 420000ul;
			// The human set comes from the first hunt's state, so bots are excluded from the
			// rematch check.
			HashSet<Guid> expectedHumanIds = active.Actors.Values
				.Where(actor => !actor.IsBot)
				.Select(actor => actor.Id)
				.ToHashSet();
			await VerifyDiagnosticRematch(
				client,
				deadline,
				ticket,
				expectedHumanIds,
				round,
				snapshotFile,
				receiptFile
			);
		}
		// Polls every 0.1 s until the release file appears, the deadline passes, or the connection
		// closes or fails.
		while (
			!File.Exists(releaseFile)
			&& Time.GetTicksMsec() < deadline
			&& client.Status is not (OnlineConnectionState.Closed
				or OnlineConnectionState.Failed)
		)
			await ToSignal(GetTree().CreateTimer(0.1), SceneTreeTimer.SignalName.Timeout);
		// Reaching the deadline without a release, or a dropped connection, counts as a failure.
		if (
			!File.Exists(releaseFile)
			|| client.Status != OnlineConnectionState.Connected
		)
			throw new InvalidOperationException(
				"The native client left before the other seats finished verifying."
			);
	}

	private async Task RunMatchmakingAction(
		Func<CancellationToken, Task> action,
		bool passive = false
	)
	{
		// Re-entry and a hidden panel are silent no-ops.
		if (_matchmakingBusy || !_matchmakingPanel.Visible)
			return;
		// Captured so focus moves only when this action is what produced the Matched state.
		bool wasMatched = _matchmakingView?.State == MatchmakingState.Matched;
		_matchmakingBusy = true;
		if (!passive)
			RefreshMatchmakingControls();
		try
		{
			// Cancellation is swallowed only when the UI stop token itself fired; any other
			// OperationCanceledException reaches the generic handler below.
			await action(_onlineUiStop.Token);
		}
		catch (OperationCanceledException)
			when (_onlineUiStop.IsCancellationRequested)
		{
		}
		catch (LobbyApiException error)
			when (error.Status == System.Net.HttpStatusCode.Unauthorized)
		{
			// An Unauthorized response clears the stored party credentials, identity and view so
			// the next search signs in again.
			ForgetPartyCredentials();
			_matchmakingIdentity = null;
			SetMatchmakingView(null);
			_matchmakingStatus.Text =
				"Your sign-in expired. Search again to sign in.";
		}
		catch (LobbyApiException error)
		{
			_matchmakingStatus.Text = error.Message;
		}
		catch (ArgumentException error)
		{
			_matchmakingStatus.Text = error.Message;
		}
		catch (Exception error)
			when (
				error is System.Net.Http.HttpRequestException
					or IOException
					or InvalidDataException
					or UnauthorizedAccessException
					or System.Text.Json.JsonException
					or OperationCanceledException
					or TimeoutException
					or InvalidOperationException
			)
		{
			// Only the listed exception types are reported here; any other exception propagates
			// after finally runs.
			_matchmakingStatus.Text =
				"Could not reach matchmaking or join the room. Try again.";
		}
		finally
		{
			_matchmakingBusy = false;
			// The node may have left the tree while the action was awaited, so the controls are
			// touched only while it is still inside.
			if (IsInsideTree())
			{
				RefreshMatchmakingControls();
				if (
					!wasMatched
					&& _matchmakingPanel.Visible
					&& _matchmakingView?.State == MatchmakingState.Matched
				)
					_matchmakingAction.GrabFocus();
			}
		}
	}
}
