/*
 * Stages a scripted scene from HORROR_TAG_CAPTURE_* environment variables, waits, saves one
 * rendered frame as a PNG, prints render statistics and quits the game; a second method joins an
 * online match. CaptureStartupFrame applies the variables in a fixed order: room placement,
 * hunter, darkness, an injected haunting, then watcher, seal and passage poses. Each step may move
 * the local actor, set the camera fields _yaw and _pitch, and replace captureDuration, so later
 * steps override earlier ones. EnterOnlineSession connects a DedicatedGameClient first and only on
 * success stores it and resets the per-session UI and prediction state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Does nothing unless a capture path is set, a simulation exists and the display server is not
    /// headless, since a headless display has no drawn viewport to save.
    /// </summary>
    private async void CaptureStartupFrame()
    {
        var capturePath = OS.GetEnvironment("HORROR_TAG_CAPTURE_PATH");
        if (string.IsNullOrWhiteSpace(capturePath) || _simulation == null ||
            DisplayServer.GetName() == "headless") return;
        var captureActor = _simulation.State.Actors[_localActorId];
        var captureRoom = OS.GetEnvironment("HORROR_TAG_CAPTURE_ROOM");
        // The room name is matched ignoring case; when the variable is unset or the layout is
        // null, room stays null and the actor is not moved.
        var room = _simulation.State.House.Layout?.Rooms.FirstOrDefault(candidate =>
            candidate.Name.Equals(captureRoom, StringComparison.OrdinalIgnoreCase));
        if (room != null)
        {
            // Moves the actor 2 units from the room center toward the Y = 0 line and picks the yaw
            // that looks the same way. For example, a center of (5, -6) gives position (5, -4) and
            // yaw 0.
            captureActor.Position = room.Center +
                new Vector2(0, room.Center.Y < 0 ? 2 : -2);
            captureActor.Floor = room.Floor;
            _yaw = room.Center.Y < 0 ? 0 : MathF.PI;
            _pitch = -0.04f;
        }
        if (Enum.TryParse<HunterArchetype>(OS.GetEnvironment(
            "HORROR_TAG_CAPTURE_HUNTER"), out var captureHunter))
        {
            // First throws if no Haunted actor exists.
            var captureHunterActor = _simulation.State.Actors.Values.First(a => a.Team == Team.Haunted);
            captureHunterActor.HunterArchetype = captureHunter;
            captureHunterActor.Floor = captureActor.Floor;
            captureHunterActor.Position =
                captureActor.Position + new Vector2(-MathF.Sin(_yaw), -MathF.Cos(_yaw)) * 3;
            captureHunterActor.Facing = Vector2.Normalize(
                captureActor.Position - captureHunterActor.Position);
            SpawnActorNodes();
        }
        if (OS.HasEnvironment("HORROR_TAG_CAPTURE_DARK"))
            captureActor.FlashlightOn = false;
        // Default wait of 6 seconds before the frame is saved. The branches below shorten or
        // replace it.
        var captureDuration = 6.0;
        if (Enum.TryParse<HauntingKind>(OS.GetEnvironment(
            "HORROR_TAG_CAPTURE_HAUNTING"), out var hauntingKind))
        {
            _simulation.State.Phase = RoundPhase.Hunting;
            _simulation.State.PhaseTimeRemaining = 300;
            // By default the haunting sits at the same point 3 units ahead of the camera.
            var hauntingPosition = captureActor.Position +
                new Vector2(-MathF.Sin(_yaw), -MathF.Cos(_yaw)) * 3;
            var hauntingProp = 0;
            // The default lifetime is 12. Only the shelter scene sets its own
            // lifetime.
            var hauntingLifetime = 12f;
            if (hauntingKind == HauntingKind.MirrorFigure)
            {
                // Needs a layout with at least one mirror room; First throws otherwise.
                var mirrorRoom = _simulation.State.House.Layout.Rooms.First(
                    RoomScareRules.HasMirror);
                hauntingPosition = RoomScareRules.MirrorPosition(mirrorRoom);
                hauntingProp = mirrorRoom.Id;
                captureActor.Floor = mirrorRoom.Floor;
                // side is +1 when the room lies at negative Y, which puts the actor 3.25 units
                // toward +Y of the mirror, facing -Y, with yaw 0 looking back at it.
                var side = mirrorRoom.Center.Y < 0 ? 1f : -1f;
                captureActor.Position = hauntingPosition +
                    Vector2.UnitY * (3.25f * side);
                captureActor.Facing = -Vector2.UnitY * side;
                _yaw = side > 0 ? 0 : MathF.PI;
                _pitch = 0.1f;
                captureDuration = 1.2;
            }
            if (hauntingKind == HauntingKind.LightWave &&
                OS.HasEnvironment("HORROR_TAG_CAPTURE_FLICKER_FIGURE"))
            {
                var house = _simulation.State.House;
                // Picks the first powered ground-floor light whose spot, offset by (0.95, 0.4), is
                // not blocked. The figure stands at that spot, and the actor stands 3 units away
                // along Y.
                var light = house.Lights.Values.First(light =>
                    light.Floor == 0 &&
                    !FuseCircuitRules.IsUnpowered(house, light) &&
                    !HidingRules.IsPositionBlocked(house, light.Floor,
                        light.Position + new Vector2(0.95f, 0.4f)));
                var lampRoom = HouseGeometry.FindRoom(house, light.Floor, light.Position);
                var side = lampRoom.Center.Y < 0 ? 1f : -1f;
                hauntingPosition = light.Position + new Vector2(0.95f, 0.4f);
                hauntingProp = light.Id;
                captureActor.Floor = light.Floor;
                captureActor.Position = hauntingPosition +
                    Vector2.UnitY * (3f * side);
                captureActor.Facing = -Vector2.UnitY * side;
                _yaw = side > 0 ? 0 : MathF.PI;
                _pitch = 0.02f;
                captureActor.FlashlightOn = false;
                // The light is switched off and so is the flashlight, and the short 0.43 s wait
                // catches the moment of the flicker.
                light.DesiredOn = false;
                captureDuration = 0.43;
            }
            if (hauntingKind == HauntingKind.PassageShift)
            {
                var oldPassage = LivingHouseRules.TryShiftPassage(
                    _simulation.State, 5, null, null, false);
                // When no passage was shifted the actor stays put, and the haunting keeps its
                // default position.
                if (oldPassage != null)
                {
                    var delta = oldPassage.Orientation == DoorOrientation.Horizontal
                        ? Vector2.UnitY : Vector2.UnitX;
                    captureActor.Position = oldPassage.Position + delta * 4;
                    captureActor.Floor = oldPassage.Floor;
                    // atan2(delta.X, delta.Y) gives yaw 0 for UnitY and π/2 for UnitX. Both make
                    // the forward vector -delta, so the actor, 4 units out, looks back at the old
                    // passage.
                    _yaw = MathF.Atan2(delta.X, delta.Y);
                    hauntingPosition = oldPassage.Position;
                }
            }
            if (hauntingKind == HauntingKind.RockingChair)
            {
                var layout = _simulation.State.House.Layout;
                // With no layout the actor is not moved and the prop id stays 0.
                if (layout != null)
                {
                    var prop = layout.Props.First(
                        p => p.Kind == HousePropKind.RockingChair);
                    hauntingProp = prop.Id;
                    captureActor.Floor = prop.Floor;
                    // The actor stands 4 units along the side the chair faces. For example,
                    // FacesSouth gives +4 on Y and yaw 0, which looks back at the chair along -Y.
                    captureActor.Position = prop.Position + new Vector2(
                        0, prop.FacesSouth ? 4 : -4);
                    _yaw = prop.FacesSouth ? 0 : MathF.PI;
                    hauntingPosition = prop.Position;
                }
            }
            if (hauntingKind == HauntingKind.FalseFootsteps)
            {
                // Needs a sealed door with a hide spot in the room behind it. First throws if none.
                var hiddenDoor = _simulation.State.House.Doors.Values.First(door =>
                    door.IsSealed &&
                    _simulation.State.House.HideSpots.Values.Any(spot => spot.Floor == door.Floor &&
                        HouseGeometry.FindRoom(_simulation.State.House, spot.Floor, spot.Position) is { } shelterRoom &&
                        shelterRoom == HouseGeometry.FindRoom(_simulation.State.House, door.Floor, door.Position - DoorNormal(door))));
                var doorNormal = DoorNormal(hiddenDoor);
                captureActor.Position = hiddenDoor.Position + doorNormal * 3.5f;
                // The forward vector works out to -normal, so the actor, 3.5 units out along the
                // normal, faces the closed door.
                _yaw = MathF.Atan2(doorNormal.X, doorNormal.Y);
                hauntingPosition = hiddenDoor.Position;
                hauntingProp = hiddenDoor.Id;
                hiddenDoor.IsOpen = false;
                captureDuration = 3.9;
            }
            if (hauntingKind == HauntingKind.ShelterSearch)
            {
                var shelter = _simulation.State.House.HideSpots.Values.First(spot =>
                    IsSearchableShelter(spot));
                captureActor.Position = shelter.HiddenPosition;
                captureActor.Floor = shelter.Floor;
                captureActor.HiddenSpotId = shelter.Id;
                captureActor.FlashlightOn = false;
                // The yaw is built from hidden minus interaction position, so the forward vector
                // points from the hidden spot out toward where a searcher would stand.
                var delta = shelter.HiddenPosition - shelter.InteractionPosition;
                _yaw = MathF.Atan2(delta.X, delta.Y);
                _pitch = -0.034f;
                var searchStart = LivingHouseRules.FindShelterSearchStart(
                    _simulation.State.House, shelter).Value;
                hauntingPosition = searchStart;
                hauntingProp = shelter.Id;
                hauntingLifetime = 8.3f;
                captureDuration = 4.7;
            }
            _simulation.State.HorrorDirector.HauntingSerial = 1;
            _simulation.State.HorrorDirector.HauntingCooldown = 60;
            // Installs the haunting straight into the director as the active event, targeting the
            // local actor on its current floor.
            _simulation.State.HorrorDirector.ActiveHaunting =
                new HauntingEventState
                {
                    Serial = 1, Kind = hauntingKind,
                    TargetActorId = captureActor.Id,
                    Floor = captureActor.Floor, Position = hauntingPosition,
                    PropId = hauntingProp, Duration = hauntingLifetime
                };
            // For these four kinds every Haunted actor is stunned for the wait plus 2 s, for
            // example 1.2 + 2 = 3.2 s for the mirror. Later steps that change captureDuration do
            // not change this timer.
            if (hauntingKind is HauntingKind.LightWave or
                HauntingKind.FalseFootsteps or
                HauntingKind.ShelterSearch or
                HauntingKind.MirrorFigure)
                foreach (var actor in _simulation.State.Actors.Values
                    .Where(a => a.Team == Team.Haunted))
                {
                    actor.Condition = ActorCondition.Stunned;
                    actor.ConditionTimer = (float)captureDuration + 2f;
                }
        }
        var watcherStyle = OS.GetEnvironment(
            "HORROR_TAG_CAPTURE_WATCHER");
        // Any non-blank value poses the watcher and sets a 1.25 s wait. Only "corner" passes true,
        // while "away" and "pitch" also add motion after the wait.
        if (!string.IsNullOrWhiteSpace(watcherStyle))
        {
            PoseWatcherDiagnostic(captureActor, watcherStyle.Equals(
                "corner", StringComparison.OrdinalIgnoreCase));
            captureDuration = 1.25;
        }
        if (OS.HasEnvironment(
            "HORROR_TAG_CAPTURE_SEAL")) PoseSealDiagnostic(captureActor);
        if (OS.HasEnvironment(
            "HORROR_TAG_CAPTURE_PASSAGE"))
        {
            var servicePassage = _simulation.State.House.Layout?.ServicePassages.FirstOrDefault();
            // Only the first service passage is used, and only when its Id is positive. The actor
            // stands 2.35 units behind it and faces along its normal, which this yaw formula
            // reproduces.
            if (servicePassage is { } passage && passage.Id > 0)
            {
                captureActor.Position = passage.Position - passage.Normal * 2.35f;
                captureActor.Floor = passage.Floor;
                captureActor.Facing = passage.Normal;
                _yaw = MathF.Atan2(-captureActor.Facing.X, -captureActor.Facing.Y);
                _pitch = -0.32f;
                captureDuration = 1.25;
            }
        }
        Input.MouseMode = Input.MouseModeEnum.Visible;
        // The arguments are processAlways true, processInPhysics false and ignoreTimeScale false,
        // so the timer keeps running while the tree is paused.
        await ToSignal(GetTree().CreateTimer(captureDuration,
            true, false, false),
            SceneTreeTimer.SignalName.Timeout);
        if (watcherStyle.Equals("away", StringComparison.OrdinalIgnoreCase))
        {
            // Turns the camera and the actor's facing around for 0.24 s and then restores both,
            // with a further 0.2 s wait after.
            _yaw += MathF.PI; captureActor.Facing = -captureActor.Facing;
            await ToSignal(GetTree().CreateTimer(0.24,
                true), SceneTreeTimer.SignalName.Timeout);
            _yaw -= MathF.PI; captureActor.Facing = -captureActor.Facing;
            await ToSignal(GetTree().CreateTimer(0.2,
                true), SceneTreeTimer.SignalName.Timeout);
        }
        if (watcherStyle.Equals("pitch", StringComparison.OrdinalIgnoreCase))
        {
            // Tilts the camera up to 1.05 rad for 0.24 s and then levels it to 0.
            _pitch = 1.05f;
            await ToSignal(GetTree().CreateTimer(0.24,
                true), SceneTreeTimer.SignalName.Timeout);
            _pitch = 0f;
            await ToSignal(GetTree().CreateTimer(0.2,
                true), SceneTreeTimer.SignalName.Timeout);
        }
        if (Enum.TryParse<HunterArchetype>(OS.GetEnvironment(
            "HORROR_TAG_CAPTURE_JUMPSCARE"), out var captureScare))
        {
            // The motion stays null when the variable is unset or does not parse.
            var captureMotion = Enum.TryParse<ScareMotion>(
                OS.GetEnvironment(
                    "HORROR_TAG_CAPTURE_SCARE_MOTION"), out var motion)
                ? (ScareMotion?)motion : null;
            TriggerJumpscare(captureScare, 1.05f, captureMotion);
            // Waits until the scare's impact plus 0.1 s. The time comes from the _scareMotion
            // field as it stands after TriggerJumpscare, not from captureMotion.
            var impactTime = ScareImpactTime(_scareMotion) +
                StyleFor(captureScare).TimingOffset + 0.1f;
            await ToSignal(GetTree().CreateTimer(impactTime,
                true), SceneTreeTimer.SignalName.Timeout);
        }
        // Waiting for FramePostDraw makes the viewport texture hold a frame that has finished
        // drawing.
        await ToSignal(RenderingServer.Singleton,
            RenderingServer.SignalName.FramePostDraw);
        var error = GetViewport().GetTexture().GetImage().SavePng(capturePath);
        var frameTimes = _captureFrameTimes.OrderBy(time => time).ToArray();
        // The 95th percentile index is floor(n × 0.95), clamped to n - 1. For example, 10 samples
        // give index 9, 100 give 95, and an empty list reports 0.
        var p95FrameMs = frameTimes.Length == 0 ? 0 :
            frameTimes[Math.Min(frameTimes.Length - 1,
                (int)(frameTimes.Length * 0.95))];
        // error is the result of SavePng, printed with quality, fps and draw statistics.
        GD.Print($"CAPTURE {capturePath}: {error}; quality={_graphicsQuality}; fps={Engine.GetFramesPerSecond()}; " +
            $"p95_frame_ms={p95FrameMs:F2}; " +
            $"draw_calls={Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame)}; " +
            $"objects={Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame)}");
        GetTree().Quit();
    }

    private async Task EnterOnlineSession(OnlineTicket ticket, Team? assignedTeam = null)
    {
        _benchmarkStatus.Hide();
        var api = LobbyApi;
        var name = _onlineName.Text.Trim();
        // An assigned team wins. Otherwise a non-default match mode uses the default team, and
        // only the default mode reads the picker's selected id.
        var team = assignedTeam ?? (ticket.Lobby.MatchMode != default(MatchMode)
            ? default(Team) : (Team)(byte)_onlineTeam.GetSelectedId());
        var appearance = _playerAppearance;
        // No hunter preference is sent on a friends night.
        var hunter = ticket.Lobby.FriendsNight
            ? (HunterArchetype?)null : HunterChoice(_onlineHunterPicker);
        var client = new DedicatedGameClient(api, ticket, name, team,
            appearance, hunter);
        // On a failed connect the client is disposed and the exception rethrown, so no session
        // fields have been changed.
        try { await client.ConnectAsync(_onlineUiStop.Token); }
        catch
        {
            await client.DisposeAsync(); throw;
        }
        _onlineClient = client;
        _onlinePrediction = new ClientPrediction();
        // Clears the previous snapshot, seed and generation so the first messages from the new
        // session are not mixed with old state.
        _onlineCurrentSnapshot = null; _onlineHouseSeed = null;
        _onlineGeneration = -1;
        _isOnlineHost = client.Welcome?.IsHost ?? false;
        ResetMotionPresentation();
        _menu.Visible = false; _onlinePanel.Visible = false;
        _sessionPanel.Visible = true;
        _friendsNightPanel.Hide();
        _sessionInvite.Visible = _copyInvite.Visible = false;
        _playAgain.Visible = _copyRoundRecap.Visible = false;
        _inviteCopiedUntil = _recapCopiedUntil = 0;
        _roundCommandFeedback = string.Empty;
        ClearStartingHunter(); _waitingRoster = null;
        _mapVoteGeneration = -1; _mapVoteSummary.Text = string.Empty;
        _onlineRosterForDisplay = null; RefreshOnlineLocale();
        Input.MouseMode = Input.MouseModeEnum.Visible;
        _accumulator = 0; _rosterPollTime = 0;
    }
}
