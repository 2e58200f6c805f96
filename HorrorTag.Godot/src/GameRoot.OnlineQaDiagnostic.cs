/*
 * Runs a scripted online QA pass chosen by environment variables and ends the process when done.
 * HORROR_TAG_ONLINE_QA selects menu, host or guest behaviour, while a seat variable sends the run
 * to the eight-player diagnostic instead. Host and guest create or join a lobby, wait on
 * scene-tree timers, then check the relay's latest GameState and send test inputs. Each failure
 * throws, and the single catch logs it and quits with exit code 1. Success ends in ExitGame, after
 * saving a screenshot if one was requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    [Flags] private enum InputMotionIntent : byte { None = 0, HasWalk = 1, HasFrontWalk = 2, HasSideWalk = 4 }
    [Flags] private enum PlayerIntentFlags : byte { ForcedMotion = 1, MoveLeft = 2, MoveRight = 4 }

    /// <summary>
    /// Being async void, it returns to its caller at the first await, so the catch below is the
    /// only place its failures are handled.
    /// </summary>
    private async void RunOnlineQaDiagnostic()
    {
        try
        {
            string mode = OS.GetEnvironment("HORROR_TAG_ONLINE_QA");
            // The seat variable is checked before the mode, so it wins whatever the mode says.
            if (OS.HasEnvironment("HORROR_TAG_ONLINE_QA_SEAT"))
            {
                await RunEightPlayerDiagnostic(mode);
                await ExitGame();
                return;
            }

            if (mode == "menu")
            {
                if (IsObservatoryDemo)
                {
                    OpenObservatoryDemoLobby();
                }
                else
                {
                    _onlinePanel.Visible = true;
                    await RefreshOnlineRooms();
                }

                // Keeps the menu on screen for two seconds so a capture below shows the loaded
                // room list.
                await ToSignal(GetTree().CreateTimer(2d, true, false, false), SceneTreeTimer.SignalName.Timeout);
            }
            else
            {
                if (!IsObservatoryDemo)
                {
                    await LobbyApi.CheckVersionAsync(_onlineUiStop.Token);
                }

                _onlineName.Text = "Godot QA " + mode;
                bool voiceQa = OS.HasEnvironment("HORROR_TAG_VOICE_QA");
                // The demo always plays Case. Otherwise the variable is parsed ignoring case, and
                // a number such as "99" parses but fails IsDefined, falling back to the default
                // mode.
                MatchMode matchMode = IsObservatoryDemo
                    ? MatchMode.Case
                    : Enum.TryParse(OS.GetEnvironment("HORROR_TAG_ONLINE_QA_MATCH_MODE"), true, out MatchMode parsed) && Enum.IsDefined(parsed)
                        ? parsed
                        : default;
                bool observatory = matchMode == MatchMode.Case;
                // Index 1 is picked only for voice QA outside the observatory case; every other
                // run takes index 0.
                _onlineTeam.Select(voiceQa && !observatory ? 1 : 0);

                OnlineTicket ticket;
                if (IsObservatoryDemo)
                {
                    // A host passes null so a new lobby is requested, while a guest passes the
                    // invite code it was given.
                    ticket = await RequestObservatoryDemoTicket(mode == "host" ? null : OS.GetEnvironment("HORROR_TAG_ONLINE_QA_CODE"));
                }
                else if (mode == "host")
                {
                    ticket = await LobbyApi.CreateAsync(
                        new OnlineCreateRequest("Godot multiplayer QA", _onlineName.Text, true, 8, 2, 2, AiDifficulty.Normal, 1f, matchMode, observatory,
                            observatory ? HouseStyle.Observatory : DiagnosticMap(), false, false, null, false, false),
                        default);
                }
                else
                {
                    ticket = await LobbyApi.JoinAsync(OS.GetEnvironment("HORROR_TAG_ONLINE_QA_CODE"), _onlineName.Text, default, false);
                }

                await EnterOnlineSession(ticket, null);

                string caseRoute = OS.GetEnvironment("HORROR_TAG_CASE_ROUTE_QA");
                if (observatory && (caseRoute == "primary" || caseRoute == "alternate"))
                {
                    await RunOfficialOnlineCaseRouteAsync(mode == "host", caseRoute == "primary");
                    await ExitGame();
                    return;
                }

                if (mode == "host")
                {
                    string codeFile = OS.GetEnvironment("HORROR_TAG_ONLINE_QA_CODE_FILE");
                    if (!string.IsNullOrWhiteSpace(codeFile))
                    {
                        // Writes the invite code to a file so a separately started guest process
                        // can read it and join.
                        System.IO.File.WriteAllText(codeFile, ticket.InviteCode);
                    }

                    // The host waits 8 seconds so guests can join before the match starts.
                    await ToSignal(GetTree().CreateTimer(8d, true, false, false), SceneTreeTimer.SignalName.Timeout);
                    _onlineClient.Send(new StartMatchMessage(0));
                }
                else
                {
                    // The guest waits 12 seconds, past the host's start, then cuts its connection
                    // to test reconnecting during a live round.
                    await ToSignal(GetTree().CreateTimer(12d, true, false, false), SceneTreeTimer.SignalName.Timeout);
                    _onlineClient.InterruptConnection();
                }

                await ToSignal(GetTree().CreateTimer(24d, true, false, false), SceneTreeTimer.SignalName.Timeout);

                GameState state = _onlineClient.LatestState;
                // Passing needs a live connection, a round in Hiding or Hunting, at least 3 actors
                // (observatory) or 5, and at least 10 acknowledged commands from this player. The
                // last condition shows input kept reaching the relay after the reconnect.
                if (_onlineClient.Status != OnlineConnectionState.Connected
                    || state == null
                    || state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting)
                    || state.Actors.Count < (observatory ? 3 : 5)
                    || state.Actors[_localActorId].LastCommandSequence < 10u)
                {
                    throw new InvalidOperationException(
                        $"Godot online QA failed: status={_onlineClient.Status}; error={_onlineClient.Error}; phase={state?.Phase}; tick={state?.Tick}; actors={state?.Actors.Count}; ack={state?.Actors.GetValueOrDefault(_localActorId)?.LastCommandSequence}; generation={_onlineClient.ConnectionGeneration}");
                }

                ActorState actor = state.Actors[_localActorId];
                // An interact is queued only when the actor is hidden, so the next input should
                // leave the shelter. The flashlight is toggled only for a Hider whose light is
                // off.
                _interactQueued = actor.HiddenSpotId.HasValue;
                _flashlightToggleQueued = actor.Team == Team.Hider && !actor.FlashlightOn;

                await ToSignal(GetTree().CreateTimer(0.8, true, false, false), SceneTreeTimer.SignalName.Timeout);

                state = _onlineClient.LatestState;
                actor = state.Actors[_localActorId];
                // After 0.8 seconds the actor must be out of hiding, which proves queued input
                // went through the resumed connection.
                if (actor.HiddenSpotId.HasValue)
                {
                    throw new InvalidOperationException("Reconnected input did not leave the bot's shelter.");
                }

                MansionRoom room = HouseGeometry.FindRoom(state.House, actor.Floor, actor.Position);
                if (room != null)
                {
                    var toCenter = room.Center - actor.Position;
                    // The 0.01 squared-length threshold means 0.1 units, below which the direction
                    // to the centre is not well defined. For example, toCenter (0, -2) gives
                    // Atan2(0, 2) = 0.
                    if (toCenter.LengthSquared() > 0.01f)
                    {
                        _yaw = MathF.Atan2(-toCenter.X, -toCenter.Y);
                    }
                }

                await ToSignal(GetTree().CreateTimer(0.5, true, false, false), SceneTreeTimer.SignalName.Timeout);

                // The map is only compared when a capture style is set, since only then is the
                // expected map fixed.
                if (OS.HasEnvironment("HORROR_TAG_CAPTURE_STYLE") && state.House.Style != DiagnosticMap())
                {
                    throw new InvalidOperationException("Godot online QA received a different map from the relay.");
                }

                // && binds tighter than ||, so a missing case fails only for observatory runs.
                if (state.MatchMode != matchMode || observatory && state.ObservatoryCase == null)
                {
                    throw new InvalidOperationException("Godot online QA received a different mode or missing case from the relay.");
                }

                GD.Print(
                    $"ONLINE_QA mode={mode}; tick={state.Tick}; actors={state.Actors.Count}; seed={state.House.Layout.Seed}; style={state.House.Style}; match={state.MatchMode}; stairs={state.House.Staircases.Count}; generation={_onlineClient.ConnectionGeneration}; ack={state.Actors[_localActorId].LastCommandSequence}; mic={_microphonePlayer != null}");

                if (IsObservatoryDemo)
                {
                    GD.Print($"OBSERVATORY_DEMO_ONLINE_QA mode={mode}; private={ticket.Lobby.IsPrivate}");
                }

                if (voiceQa && mode == "guest")
                {
                    // Needs at least 20 decoded frames while no microphone player exists, showing
                    // remote voice plays without local capture.
                    if (_voiceDiagnosticFrames < 20 || _microphonePlayer != null)
                    {
                        throw new InvalidOperationException("Synthetic spatial voice did not play independently of the disabled microphone.");
                    }

                    GD.Print($"VOICE_QA decoded spatial frames={_voiceDiagnosticFrames}; microphone=False");
                }
            }

            string capturePath = OS.GetEnvironment("HORROR_TAG_ONLINE_QA_CAPTURE");
            // Skipped on the headless display server, which has no rendered viewport to save.
            if (!string.IsNullOrWhiteSpace(capturePath) && DisplayServer.GetName() != "headless")
            {
                // Waits for a finished draw so the viewport texture holds a complete frame;
                // SavePng's Error result is printed.
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                GD.Print($"ONLINE_CAPTURE {capturePath}: {GetViewport().GetTexture().GetImage().SavePng(capturePath)}");
            }

            await ExitGame();
        }
        catch (Exception ex)
        {
            GD.PushError("ONLINE_QA_FAILED: " + ex);
            // A non-zero exit code lets the calling script detect the failure.
            GetTree().Quit(1);
        }
    }
}
