/*
 * Runs two client-side features on top of the simulation state: proximity voice chat and the
 * voodoo spectating view. The voice half builds the session-panel controls for microphone mode,
 * global mute and per-player mute, and keeps the speaker list in step with the online roster. It
 * also feeds each remote speaker's 3D player frame by frame, with gain and placement taken from a
 * traced acoustic route. The spectating half decides from game state whether the local player
 * watches a hider, handles input for switching hiders and queuing haunts, and draws the notice,
 * scare vignette, camera and walking dolls. `_voodooFollow` is shared by input, notice text and
 * camera placement, and the Build methods create the controls that the refresh and update methods
 * later write to.
 */
using System.Diagnostics;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;

namespace HorrorTag.Godot;

// Presents authoritative game state. It never invents consequential outcomes.

public partial class GameRoot
{
    private void BuildVoiceInterface()
    {
        _voiceQuickControls = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _voiceDetails = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _sessionPanel.AddChild(_voiceQuickControls); _sessionPanel.AddChild(_voiceDetails);
        _voiceModeChoice = new OptionButton { Position = new Vector2(40f, 318f), Size = new Vector2(440f, 42f) };
        foreach (var text in new[] { "MIC OFF", "NOISE ONLY — NPCs HEAR YOU", "PUSH TO TALK", "OPEN MIC — NEARBY PLAYERS HEAR YOU" }) _voiceModeChoice.AddItem(text);
        // The selected item index is cast straight to `MicrophoneMode`, so the four labels above
        // must stay in the enum's order.
        _voiceModeChoice.ItemSelected += selected => SetMicrophoneMode((MicrophoneMode)(int)selected);
        _voiceQuickControls.AddChild(_voiceModeChoice);
        var mute = new CheckButton { Position = new Vector2(495f, 318f), Size = new Vector2(270f, 42f), Text = "MUTE ALL VOICES" };
        // Turning global mute on or off disposes every live remote voice.
        mute.Toggled += muted => { _muteAllVoices = muted; ClearRemoteVoices(); }; _voiceQuickControls.AddChild(mute);
        OnlineText(_voiceDetails, "Proximity voice fades with distance. Walls, closed doors and floors muffle it.\nMic starts off. NPCs hear active microphones. Menus pause transmission.\nTalk and whisper keys are in Controls.", new Vector2(40f, 372f), new Vector2(720f, 58f), 15);
        _voiceSpeakerChoice = new OptionButton { Position = new Vector2(40f, 442f), Size = new Vector2(490f, 42f), Disabled = true };
        _voiceSpeakerChoice.AddItem("No other players in this room"); _voiceSpeakerChoice.ItemSelected += _ => RefreshMuteButton();
        _voiceDetails.AddChild(_voiceSpeakerChoice);
        _voiceMuteButton = OnlineButton(_voiceDetails, "MUTE PLAYER", new Vector2(550f, 442f), new Vector2(210f, 42f), () =>
        {
            var selected = _voiceSpeakerChoice.Selected; if (selected < 0 || selected >= _voiceSpeakerIds.Count) return;
            // `HashSet.Add` returns false when the id is already muted, so one button press
            // toggles between mute and unmute.
            var id = _voiceSpeakerIds[selected]; if (!_mutedSpeakers.Add(id)) _mutedSpeakers.Remove(id);
            // The speaker's current voice is disposed whether the press muted or unmuted them.
            if (_remoteVoices.Remove(id, out var voice)) voice.Dispose(); RefreshMuteButton();
        });
        _voiceMuteButton.Disabled = true;
    }
    private void RefreshVoiceRoster(OnlineRoster roster)
    {
        var speakers = roster.Players.Where(player => player.Id != _localActorId).ToArray();
        // The key joins each other player's id with their display name, so a join, a leave or a
        // rename changes it. When it is unchanged, the early return leaves the dropdown and its
        // selection untouched.
        var key = string.Join('|', speakers.Select(player => player.Id + DisplayPlayerName(player.Id, player.DisplayName)));
        if (key == _voiceRosterKey) return;
        _voiceRosterKey = key;
        // Remembers the selection by player id rather than by index, because the list is rebuilt
        // below.
        var selectedId = _voiceSpeakerChoice.Selected >= 0 && _voiceSpeakerChoice.Selected < _voiceSpeakerIds.Count ? _voiceSpeakerIds[_voiceSpeakerChoice.Selected] : Guid.Empty;
        _voiceSpeakerIds.Clear(); _voiceSpeakerChoice.Clear();
        // Auto-translation is turned off while the list holds player names, so they are shown
        // exactly as given; the placeholder alone is still translated.
        foreach (var speaker in speakers) { _voiceSpeakerIds.Add(speaker.Id); _voiceSpeakerChoice.AddItem(DisplayPlayerName(speaker.Id, speaker.DisplayName)); }
        if (speakers.Length == 0) _voiceSpeakerChoice.AddItem("No other players in this room");
        _voiceSpeakerChoice.Disabled = speakers.Length == 0;
        _voiceSpeakerChoice.AutoTranslateMode = _voiceSpeakerChoice.GetPopup().AutoTranslateMode = speakers.Length == 0 ? Node.AutoTranslateModeEnum.Inherit : Node.AutoTranslateModeEnum.Disabled;
        // If the previously selected player has left, `IndexOf` returns -1 and `Math.Max` falls
        // back to the first entry. For example, with A, B and C listed and B selected, B leaving
        // gives A, C and A becomes selected. With nobody listed, index 0 is the placeholder.
        _voiceSpeakerChoice.Select(Math.Max(0, _voiceSpeakerIds.IndexOf(selectedId)));
        RefreshMuteButton();
    }
    private void RefreshMuteButton()
    {
        var selected = _voiceSpeakerChoice.Selected;
        _voiceMuteButton.Disabled = selected < 0 || selected >= _voiceSpeakerIds.Count;
        // The `Disabled` check comes first so `_voiceSpeakerIds` is only indexed when the
        // selection is in range.
        _voiceMuteButton.Text = !_voiceMuteButton.Disabled && _mutedSpeakers.Contains(_voiceSpeakerIds[selected]) ? "UNMUTE PLAYER" : "MUTE PLAYER";
    }
    private RemoteVoice CreateProximityVoice()
    {
        // At 24000 Hz, a 0.12 s buffer holds about 2880 frames.
        var stream = new AudioStreamGenerator { MixRate = 24000f, BufferLength = 0.12f };
        // Built-in distance attenuation is disabled because loudness comes from the route gain
        // computed in `PresentProximityVoice`. An area mask of 0 keeps Area3D nodes from affecting
        // this player.
        var player = new AudioStreamPlayer3D { Stream = stream, Bus = VoiceBus, AreaMask = 0, AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled, VolumeDb = -2f, PanningStrength = 1f, DopplerTracking = AudioStreamPlayer3D.DopplerTrackingEnum.Disabled };
        // `Play` runs before `GetStreamPlayback` so that a generator playback exists to push
        // frames into.
        AddChild(player); player.Play();
        return new RemoteVoice(player, (AudioStreamGeneratorPlayback)player.GetStreamPlayback());
    }
    private void PresentProximityVoice(HouseState house, ActorState local, ActorState speaker, Vector3 speakerPosition, RemoteVoice voice, double now)
    {
        // Traces once at the full 24-unit range; the whisper route is then derived from the same
        // trace at 7 units.
        var fullRange = ProximityVoiceRules.Trace(house, local.Floor, local.Position, speaker.Floor, speaker.Position, 24f);
        var fullRoute = fullRange.AtRange(24f);
        var whisperRoute = fullRange.AtRange(7f);
        var route = voice.Buffer.Whisper ? whisperRoute : fullRoute;
        // Pushes at most three frames per call, and only while the generator has at least 480 free
        // frames (20 ms at 24000 Hz). The eight-player diagnostic skips that space check because
        // it never pushes audio.
        for (var frame = 0; frame < 3 && (_eightPlayerDiagnostic || voice.Playback.GetFramesAvailable() >= 480); frame++)
        {
            if (!voice.Buffer.TryRead(now, _voiceMonoFrame)) break;
            // The route is chosen again after every read, since a read can change the buffer's
            // whisper flag.
            route = voice.Buffer.Whisper ? whisperRoute : fullRoute;
            // An inaudible frame has already been read and is dropped. Gain resets to 0 so the
            // next audible frame fades in from silence.
            if (!route.Sound.IsAudible) voice.Gain = 0f;
            else
            {
                // Converts the route's loss to linear gain; a 6 dB loss gives about 0.5.
                var targetGain = Mathf.DbToLinear(-route.Sound.TotalLossDb);
                // Starting at the lower of target and previous gain means rises are ramped across
                // the frame, while drops take effect at once. For example, going from 0.2 to 0.5
                // ramps linearly and ends at exactly 0.5. Going from 0.8 to 0.5 starts at 0.5 with
                // a step of 0.
                var startGain = MathF.Min(targetGain, voice.Gain); var gainStep = (targetGain - startGain) / _voiceStereoFrame.Length; var peak = 0f;
                for (var sample = 0; sample < _voiceStereoFrame.Length; sample++)
                {
                    var value = _voiceMonoFrame[sample] * (startGain + gainStep * (sample + 1));
                    peak = MathF.Max(peak, MathF.Abs(value));
                    // Both stereo channels get the same sample; direction comes from the 3D
                    // player's position and panning.
                    _voiceStereoFrame[sample] = Vector2.One * value;
                }
                voice.Gain = targetGain;
                QueueProximityVoiceFrame(voice, peak, now);
            }
        }
        if (!route.Sound.IsAudible) voice.Gain = 0f;
        // The player is forced to `SilentDb` when the route is inaudible or during the online
        // diagnostic, so it cannot replay buffered audio.
        voice.Player.VolumeDb = route.Sound.IsAudible && !OnlineDiagnostic ? -2f : SilentDb;
        PlaceVoice(voice.Player, route, speakerPosition, local.Floor);
    }
    private void QueueProximityVoiceFrame(RemoteVoice voice, float peak, double now)
    {
        // The eight-player diagnostic counts non-silent frames but never sends audio to the
        // generator.
        if (_eightPlayerDiagnostic) { if (peak > .001f) _voiceDiagnosticFrames++; return; }
        // If the push fails or the frame's peak is at or below 0.001, `LastAudiblePacket` and the
        // whisper flag are left as they were.
        if (!voice.Playback.PushBuffer(_voiceStereoFrame) || peak <= .001f) return;
        voice.LastAudiblePacket = now; voice.LastAudiblePacketWasWhisper = voice.Buffer.Whisper;
        if (OnlineDiagnostic) _voiceDiagnosticFrames++;
    }
    private static void PlaceVoice(AudioStreamPlayer3D player, ProximityVoiceRoute route, Vector3 speaker, int listenerFloor)
    {
        // A route through the stairs plays from the route origin at the listener's floor height
        // plus 1.15. The origin's 2D Y becomes the world Z.
        player.Position = route.ThroughStairs ? new Vector3(route.Origin.X, listenerFloor * FloorHeight + 1.15f, route.Origin.Y) : AcousticOrigin(route.Sound, speaker);
        // For routes that emerge through a door, a `MaxDistance` of 0 turns off the distance
        // cutoff. Every other route is cut off beyond 26 units.
        player.MaxDistance = route.Sound.DoorEmergence is null ? 26f : 0f;
        // Each boundary kind has its own audio bus; a route with none of these boundaries uses the
        // plain voice bus.
        player.Bus = route.Sound.Boundary == AcousticBoundary.Stairwell ? StairVoiceBus
            : route.Sound.Boundary == AcousticBoundary.Floor ? FloorVoiceBus
            : route.Sound.Boundary == AcousticBoundary.Wall ? WallVoiceBus
            : route.Sound.Boundary == AcousticBoundary.Door ? DoorVoiceBus
            : route.Sound.Boundary == AcousticBoundary.AjarDoor ? AjarDoorVoiceBus : VoiceBus;
    }
    private void ClearRemoteVoices() { foreach (var voice in _remoteVoices.Values) voice.Dispose(); _remoteVoices.Clear(); }
    private void BuildVoodooHud(CanvasLayer layer)
    {
        // The cover spans the full 1280×720 HUD and ignores the mouse, so it never blocks clicks.
        _voodooScareCover = new ColorRect { Size = new Vector2(1280f, 720f), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _voodooScareCover.Material = new ShaderMaterial { Shader = new Shader { Code = """
shader_type canvas_item;
uniform float strength = 0.0;
void fragment() {
    vec2 p = (UV - 0.5) * vec2(1.13, 1.50);
    float edge = smoothstep(0.17, 0.68, length(p));
    COLOR = vec4(0.04, 0.018, 0.025, edge * strength);
}
""" } };
        layer.AddChild(_voodooScareCover);
        _voodooNotice = CreateHudLabel(layer, new Vector2(267f, 624f), new Vector2(746f, 72f), 15, new Color("#e2cec3"));
        _voodooNotice.HorizontalAlignment = HorizontalAlignment.Center; _voodooNotice.Hide();
    }
    /// <summary>
    /// A round with a mission or in Case mode spectates anyone captured or escaped.
    /// Otherwise only an eliminated player who still has a doll on the voodoo board spectates.
    /// </summary>
    private static bool IsVoodooSpectating(GameState state, ActorState local) => state.Phase == RoundPhase.Hunting &&
        ((state.Mission is not null || state.MatchMode == MatchMode.Case) && local.Condition is ActorCondition.Captured or ActorCondition.Escaped ||
        VoodooRules.IsEnabled(state) && local.Condition == ActorCondition.Captured && state.VoodooDolls.ContainsKey(local.Id));
    /// <summary>
    /// Returns false when there is no simulation or the local actor is not in state.
    /// </summary>
    private bool IsLocalVoodooSpectating() => _simulation?.State is { } state && state.Actors.TryGetValue(_localActorId, out var local) && IsVoodooSpectating(state, local);
    private static bool CanFollowVoodooHider(ActorState actor) => actor.Team == Team.Hider && actor.Condition is not (ActorCondition.Captured or ActorCondition.Escaped);
    private static bool CanScareFollowedHider(ActorState actor) => !actor.IsBot && actor.CanAct && !actor.IsInFallSequence;
    /// <summary>
    /// Keeps the current followed hider while they can still be followed; otherwise falls back to
    /// the first candidate.
    /// </summary>
    private ActorState? FollowedVoodooHider(GameState state) => _voodooFollow is { } id && state.Actors.TryGetValue(id, out var actor) && CanFollowVoodooHider(actor) ? actor : SelectVoodooHider(state, 0);
    private ActorState? SelectVoodooHider(GameState state, int step)
    {
        // Human hiders sort before bots, then by id, which gives a stable order for cycling.
        var candidates = state.Actors.Values.Where(CanFollowVoodooHider).OrderBy(actor => actor.IsBot).ThenBy(actor => actor.Id).ToArray();
        if (candidates.Length == 0) { _voodooFollow = null; return null; }
        var index = Array.FindIndex(candidates, actor => actor.Id == _voodooFollow);
        // The index wraps in both directions: with three candidates and the current one at index
        // 0, a step of -1 gives (0 - 1 + 3) % 3 = 2. A missing or invalid current hider resets to
        // index 0.
        var selected = candidates[index < 0 ? 0 : (index + step + candidates.Length) % candidates.Length];
        _voodooFollow = selected.Id;
        return selected;
    }
    private bool TryHandleVoodooInput(GameState state, InputEvent input)
    {
        // Returns true when the event is consumed. Open menus, an in-progress Case world capture,
        // or not spectating let the event through to normal input.
        if (_sessionPanel.Visible || _controlsPanel.Visible || _settingsPanel.Visible ||
            (state.MatchMode == MatchMode.Case && WorldCaptureInProgress) || !IsLocalVoodooSpectating()) return false;
        var direction = input.IsActionPressed("slot_1") ? -1 : input.IsActionPressed("slot_2") ? 1 : 0;
        if (direction != 0) { SelectVoodooHider(state, direction); return true; }
        if (!input.IsActionPressed("interact")) return false;
        // Observatory case capture is a teammate action, not a haunt.
        if (state.ObservatoryCase is not null)
        {
            // In the observatory case, only a captured local player queues an interact, but the
            // key is consumed either way.
            if (state.Actors.GetValueOrDefault(_localActorId) is { Condition: ActorCondition.Captured }) _interactQueued = true;
            return true;
        }
        // A haunt is queued only when the local doll's cooldown has passed and the followed hider
        // is human, able to act and not falling. The interact press is consumed even when none of
        // this holds.
        if (state.VoodooDolls.TryGetValue(_localActorId, out var doll) && state.Tick >= doll.NextScareTick &&
            FollowedVoodooHider(state) is { } target && CanScareFollowedHider(target)) _queuedSpectatorScare = target.Id;
        return true;
    }
    private void UpdateVoodooPresentation(GameState state, ActorState local, ActorState? followed, float delta)
    {
        PresentVoodooDolls(state, delta);
        var spectating = IsVoodooSpectating(state, local);
        // Runs once when spectating ends and the player can act again. It restores yaw from
        // facing, so a facing of (0, -1) gives yaw 0. It then clears camera, jumpscare, queued
        // input and footstep state, and recaptures the mouse unless a panel is open.
        if (_wasVoodooSpectating && !spectating && local.CanAct)
        {
            _yaw = MathF.Atan2(-local.Facing.X, -local.Facing.Y); _pitch = 0f; _cameraEyeHeight = null;
            _onlineCameraCorrection = Vector3.Zero; ResetJumpscare(); ClearQueuedInputs(false); ResetFootstepAudio(local);
            if (!_sessionPanel.Visible && !_controlsPanel.Visible && !_settingsPanel.Visible && !OnlineDiagnostic) Input.MouseMode = Input.MouseModeEnum.Captured;
        }
        _wasVoodooSpectating = spectating;
        if (!spectating) _voodooFollow = null;
        var notice = !_menu.Visible && !_sessionPanel.Visible && state.Phase == RoundPhase.Hunting &&
            (VoodooRules.IsEnabled(state) || (state.MatchMode == MatchMode.Case && spectating && !WorldCaptureInProgress));
        _voodooNotice.Visible = notice && (spectating || local.Team == Team.Hider && local.CanAct && state.VoodooDolls.Count > 0);
        if (_voodooNotice.Visible)
        {
            if (spectating && state.VoodooDolls.TryGetValue(local.Id, out var doll))
            {
                // Remaining cooldown ticks are converted to whole seconds, rounded up and never
                // negative. For example, 45 ticks at a fixed delta of 1/30 gives 1.5, shown as 2s.
                var seconds = Math.Max(0, (int)MathF.Ceiling((doll.NextScareTick - state.Tick) * _simulation.Config.FixedDelta));
                // Uses the room name when the doll's position lies in a room, otherwise the floor
                // name.
                var location = HouseGeometry.FindRoom(state.House, doll.Floor, doll.Position)?.Name ?? ManorFloorName(doll.Floor);
                var haunt = followed is not null && CanScareFollowedHider(followed)
                    ? seconds > 0 ? $"   ·   Haunt in {seconds}s" : $"   ·   {KeyCap("interact")} Haunt" : "";
                _voodooNotice.Text = followed is not null
                    ? $"YOU DIED   ·   WATCHING {DisplayActorName(followed)}\n{KeyCap("slot_1")}/{KeyCap("slot_2")} Switch{haunt}\nYour doll is in {location}."
                    : $"YOU DIED\nYour doll is in {location}. A teammate can revive you.";
            }
            else if (state.MatchMode == MatchMode.Case)
            {
                var fate = GameText(local.Condition == ActorCondition.Escaped ? "YOU ESCAPED" : "YOU WERE CAUGHT");
                var watching = followed is null ? fate : GameFormat("{0}   ·   WATCHING {1}\n{2}/{3} Switch teammate", fate, DisplayActorName(followed), KeyCap("slot_1"), KeyCap("slot_2"));
                _voodooNotice.Text = local.Condition == ActorCondition.Captured && state.ObservatoryCase is { } observatoryCase
                    ? watching + "\n" + ObservatoryCaseCapturedHint(state, observatoryCase, local) : watching;
            }
            else
            {
                // This branch is reached by a living, able hider while dolls exist.
                var dolls = state.VoodooDolls.Count; _voodooNotice.Text = dolls == 1 ? "Find the walking doll to revive your teammate." : $"{dolls} walking dolls can revive your teammates.";
            }
        }
        // The scare vignette only shows to a player who is not spectating, and only until the
        // deadline set by a scare incident.
        var now = Time.GetTicksMsec(); _voodooScareCover.Visible = notice && !spectating && now < _voodooScareUntil;
        if (_voodooScareCover.Visible)
        {
            // Progress falls from 1 to 0 over the 1050 ms window set in `PresentVoodooIncident`.
            // The sine peaks at 0.55 halfway, when 525 ms remain. Reduced scare motion holds a
            // constant 0.16 instead.
            var progress = (float)(_voodooScareUntil - now) / 1050f;
            var flash = _reduceScareMotion ? 0.16f : 0.55f * MathF.Sin(MathF.PI * progress);
            ((ShaderMaterial)_voodooScareCover.Material).SetShaderParameter("strength", flash);
        }
    }
    private void PresentVoodooCamera(ActorState local, ActorState? followed)
    {
        // Views from the followed hider, or from the local actor when none can be followed. Only
        // yaw is applied, so the view never pitches.
        var subject = followed ?? local; var pose = GetActorRenderPose(subject);
        _camera.Position = pose.Feet + Vector3.Up * GetLocalEyeHeight(subject);
        _camera.Rotation = Vector3.Up * pose.Yaw; PresentCarriedLight(followed, false);
        _flashlightHand?.Hide(); _actionHand?.Hide(); PresentNightVision(null);
        UpdateVisionCover(_simulation.State, subject);
    }
    /// <summary>
    /// Returns true when the incident is handled here. Rescue and revive messages depend on whether
    /// the local player was the target, the source, or both.
    /// </summary>
    private bool PresentVoodooIncident(WorldIncident incident)
    {
        if (incident.Kind is IncidentKind.SurvivorRescued or IncidentKind.VoodooRevived)
        {
            PlayFirstPersonGesture(incident);
            if (incident.TargetActorId == _localActorId) ShowActionFeedback(GameText(incident.SourceActorId == _localActorId ? "You broke free." : "A teammate brought you back."));
            else if (incident.SourceActorId == _localActorId) ShowActionFeedback(GameText("Your teammate is alive again."));
            return true;
        }
        if (incident.Kind != IncidentKind.SpectatorScare) return false;
        // Scares aimed at other players are still consumed, but they show nothing locally.
        if (incident.TargetActorId != _localActorId) return true;
        _voodooScareUntil = Time.GetTicksMsec() + 1050;
        // The breath sound is created on first use and reused afterwards.
        _voodooScareSound ??= CreateVoodooScareSound(); _voodooScareSound.Play();
        ShowAudibleDangerCaption("A breath at your shoulder", false, true);
        return true;
    }
    private AudioStreamPlayer CreateVoodooScareSound()
    {
        var player = new AudioStreamPlayer { Stream = HorrorAudio.SpectatorBreath(), VolumeDb = -13f, Bus = RoomAudioBus };
        AddChild(player); return player;
    }
    private void ResetVoodooPresentation()
    {
        // Null-conditional calls below allow a reset before the HUD has been built.
        foreach (var visual in _voodooDolls.Values) visual.Root.QueueFree();
        _voodooDolls.Clear(); _voodooFollow = _queuedSpectatorScare = null; _wasVoodooSpectating = false; _voodooScareUntil = 0;
        _voodooScareSound?.Stop(); _voodooNotice?.Hide(); _voodooScareCover?.Hide();
    }
    private void PresentVoodooDolls(GameState state, float delta)
    {
        // The keys are copied with `ToArray` before removal, so the dictionary is not changed
        // while it is being enumerated.
        if (_voodooDolls.Count > 0)
            foreach (var id in _voodooDolls.Keys.Where(id => !state.VoodooDolls.ContainsKey(id)).ToArray()) { _voodooDolls[id].Root.QueueFree(); _voodooDolls.Remove(id); }
        foreach (var (id, doll) in state.VoodooDolls)
        {
            var target = SpatialPosition(doll.Position, doll.Floor); var yaw = MathF.Atan2(-doll.Facing.X, -doll.Facing.Y);
            // The "Your doll" label is used only with streamer-safe names on for the local
            // player's own doll.
            var owner = _streamerSafeNames && id == _localActorId ? GameText("Your doll") : GameFormat("{0}’s doll", DisplayActorName(state, id, GameText("Teammate")));
            // A new doll is built already at its target, so smoothing starts on the next frame.
            if (!_voodooDolls.TryGetValue(id, out var visual)) { _voodooDolls.Add(id, BuildWalkingDoll(doll.Floor, owner, target, yaw)); continue; }
            if (visual.OwnerLabel.Text != owner) visual.OwnerLabel.Text = owner;
            var distance = visual.Root.Position.DistanceTo(target);
            // Changing floor, or being more than 2.2 units away, snaps the doll to its target.
            // Otherwise it eases by 1 - exp(-13Δ) per frame, which is about 0.195 at 60 fps and
            // keeps the motion independent of frame rate.
            if (visual.Floor != doll.Floor || distance > 2.2f) visual.Root.Position = target;
            else visual.Root.Position = visual.Root.Position.Lerp(target, 1f - MathF.Exp(-delta * 13f));
            visual.Floor = doll.Floor; visual.Root.Rotation = Vector3.Up * Mathf.LerpAngle(visual.Root.Rotation.Y, yaw, 1f - MathF.Exp(-delta * 10f));
            // The distance is measured before this frame's move. Step weight ramps toward 1 while
            // moving more than 0.018 and toward 0 otherwise, at 7 per second, so it takes about
            // 0.14 s to go from still to full stride.
            visual.StepWeight = Mathf.MoveToward(visual.StepWeight, distance > .018f ? 1f : 0f, delta * 7f);
            visual.Stride = (visual.Stride + delta * 15f * visual.StepWeight) % (MathF.PI * 2f);
            var swing = MathF.Sin(visual.Stride) * visual.StepWeight;
            // Limbs 0 and 3 swing opposite to the others, up to 0.49 rad, and the body bobs up to
            // 0.018 with each swing.
            for (var i = 0; i < visual.Limbs.Length; i++) visual.Limbs[i].Rotation = Vector3.Right * (swing * (i is 0 or 3 ? .49f : -.49f));
            visual.Gait.Position = Vector3.Up * MathF.Abs(swing * .018f);
        }
    }
}
