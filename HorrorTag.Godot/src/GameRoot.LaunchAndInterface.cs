/*
 * Builds the settings screen and its audio buses, keeps slider and toggle changes in
 * _pendingSettings until a short one-shot timer, closing the panel or leaving the tree writes them
 * to the user config file, and routes keyboard and gamepad input to close panels or capture
 * bindings. Display choices flow from the controls into _clearerShadows and _brightnessCalibration
 * and then through ApplyDisplayVisibility into the world and preview environments. The
 * staged-scare presenters share _stagedScareSerial, so a new haunting serial resets the figure,
 * lamp and chair before anything is drawn, and a beat counter keeps each audio cue to one play.
 * Launch is gated on opening the Steam store client, which the party-invite buttons then use.
 */
using System;
using System.Globalization;
using HorrorTag.Core;
using HorrorTag.Networking;
using Godot;
using Environment = Godot.Environment;

namespace HorrorTag.Godot;
public partial class GameRoot {
    private void BuildSettingsInterface(CanvasLayer layer) {
        BuildCaseClipAudioMix();
        // The buses exist before any slider runs its apply callback, because SetPlaybackVolume
        // looks each bus up by name and needs it present.
        foreach (var bus in new[] { EffectsBus, AmbienceBus, MusicBus, VoiceBus, ScareBus }) EnsureAudioBus(bus);
        // Scare output is sent into the effects bus, so the sound-effects slider also scales scare
        // sounds on top of their own slider.
        AudioServer.SetBusSend(AudioServer.GetBusIndex(ScareBus), EffectsBus);
        // Every occlusion bus feeds the voice bus through its own low-pass filter. A lower cutoff
        // muffles more, so speech through a floor (780 Hz) sounds duller than through an ajar door
        // (4400 Hz).
        AddVoiceOcclusionBus(DoorVoiceBus, 1680f); AddVoiceOcclusionBus(AjarDoorVoiceBus, 4400f); AddVoiceOcclusionBus(WallVoiceBus, 1030f);
        AddVoiceOcclusionBus(FloorVoiceBus, 780f); AddVoiceOcclusionBus(StairVoiceBus, 3600f);
        _settingsPanel = new ColorRect { Color = new Color("#0c1113"), Size = new Vector2(1280f, 720f), Visible = false };
        layer.AddChild(_settingsPanel);
        StyleMenuHeading(OnlineText(_settingsPanel, "Settings", new Vector2(165f, 40f), new Vector2(440f, 57f), 35));
        AddMenuRule(_settingsPanel, new Vector2(165f, 103f), new Vector2(950f, 1f));
        _settingsBack = OnlineButton(_settingsPanel, "BACK", new Vector2(961f, 48f), new Vector2(154f, 42f), CloseSettings);
        OnlineText(_settingsPanel, "AUDIO", new Vector2(165f, 114f), new Vector2(355f, 35f), 19);
        OnlineText(_settingsPanel, "DISPLAY", new Vector2(554f, 114f), new Vector2(550f, 35f), 19);
        // This button sits on the session panel and passes true, so closing settings from a match
        // returns to the match and does not restore the title screen.
        OnlineButton(_sessionPanel, "SETTINGS", new Vector2(222f, 576f), new Vector2(168f, 44f), () => OpenSettings(true));
        OnlineText(_settingsPanel, "CONTROLS", new Vector2(165f, 455f), new Vector2(355f, 31f), 19);
        // Closing settings first flushes any pending values before the controls screen opens with
        // the settings panel passed in.
        OnlineButton(_settingsPanel, "KEY BINDINGS", new Vector2(165f, 624f), new Vector2(160f, 40f), () => { CloseSettings(); OpenControls(_settingsPanel); });
        // Every change restarts this one-shot timer, so a slider drag writes the file once, 0.25 s
        // after the last movement. TreeExiting also flushes, so changes made just before quitting
        // are kept.
        var save = new Timer { WaitTime = .25, OneShot = true };
        AddChild(save); save.Timeout += SavePendingSettings; TreeExiting += SavePendingSettings;
        using var file = new ConfigFile();
        // The load result is not checked. When the file is missing, the config stays empty and
        // every GetValue below falls back to its default.
        file.Load("user://settings.cfg");
        // The sub-builders read from the same loaded file, so they see saved values without
        // loading it again.
        BuildAccessibilitySettings(layer, file); BuildNavigationSettings(layer, file); BuildAudioMixSettings(file); BuildGameLanguageSettings(); BuildCaseClipSettings(file);
        // Each slider restores its saved value (1 when absent or not finite), applies it at once and
        // queues every change for the debounced save. The preview is built only from the open
        // panel, since at start-up the controls panel it hooks does not exist yet.
        void Slider(string section, string key, string label, Vector2 position, float width, float min, float max, Action<float> apply) {
            var stored = (float)file.GetValue(section, key, 1f);
            // Worked cases: a stored 2.5 on a 0–1 slider becomes 1, a stored NaN becomes 1, and a
            // brightness of 0.3 is raised to the 0.65 minimum.
            var value = float.IsFinite(stored) ? Math.Clamp(stored, min, max) : 1f;
            OnlineText(_settingsPanel, label, position, new Vector2(width, 22f), 14);
            var slider = new HSlider { Position = position + new Vector2(0f, 24f), Size = new Vector2(width, 22f), MinValue = min, MaxValue = max, Step = .01, Value = value, TooltipText = label };
            _settingsPanel.AddChild(slider);
            apply(value);
            // The pending map is keyed by (section, key), so a burst of changes keeps only the
            // latest value for each setting.
            slider.ValueChanged += changed => { apply((float)changed); _pendingSettings[(section, key)] = (float)changed; save.Start(); };
        }
        Slider("audio", "master", "Master volume", new Vector2(165f, 153f), 330f, 0f, 1f, value => SetPlaybackVolume("Master", value));
        Slider("audio", "effects", "Sound effects", new Vector2(165f, 203f), 330f, 0f, 1f, value => SetPlaybackVolume(EffectsBus, value));
        Slider("audio", "scare", "Scare volume", new Vector2(165f, 263f - 10f), 330f, 0f, 1f, value => SetPlaybackVolume(ScareBus, value));
        Slider("audio", "ambience", "Atmosphere and heartbeat", new Vector2(165f, 303f), 330f, 0f, 1f, value => SetPlaybackVolume(AmbienceBus, value));
        Slider("audio", "music", "Music", new Vector2(165f, 353f), 330f, 0f, 1f, value => { _musicVolume = value; SetPlaybackVolume(MusicBus, value); });
        Slider("audio", "voice", "Proximity voice", new Vector2(165f, 403f), 330f, 0f, 1f, value => { _voicePlaybackVolume = value; SetPlaybackVolume(VoiceBus, value); });
        Slider("graphics", "camera_shake", "Camera motion", new Vector2(165f, 475f + 80f), 330f, 0f, 1f, value => _cameraShake = value);
        // The preview is rebuilt only while the settings panel is showing. At start-up the saved
        // brightness is applied to the environments without building a preview.
        Slider("graphics", "brightness", "Brightness", new Vector2(554f, 266f), 561f, .65f, 1.6f, value => { _brightnessCalibration = value; ApplyDisplayVisibility(); if (_settingsPanel.Visible) BuildDisplayPreview(); });
        // Both flags are read with a default of false before their toggles are created, so each
        // toggle starts in its saved state.
        _clearerShadows = (bool)file.GetValue("graphics", "clearer_shadows", false);
        _reduceScareMotion = (bool)file.GetValue("graphics", "reduced_scare_motion", false);
        var reducedScareMotion = new CheckButton { Text = "Reduced scare motion", Position = new Vector2(817f, 207f), Size = new Vector2(298f, 45f), ButtonPressed = _reduceScareMotion };
        reducedScareMotion.AddThemeColorOverride("font_color", new Color("#c4bba4")); reducedScareMotion.AddThemeFontSizeOverride("font_size", 16);
        _settingsPanel.AddChild(reducedScareMotion);
        // The pending map holds only floats, so the flag is queued as 1f or 0f.
        reducedScareMotion.Toggled += enabled => { _reduceScareMotion = enabled; _pendingSettings[("graphics", "reduced_scare_motion")] = enabled ? 1f : 0f; save.Start(); };
        var clearerShadows = new CheckButton { Text = "Clearer Shadows", Position = new Vector2(554f, 207f), Size = new Vector2(257f, 45f), ButtonPressed = _clearerShadows };
        clearerShadows.AddThemeColorOverride("font_color", new Color("#c4bba4"));
        clearerShadows.AddThemeFontSizeOverride("font_size", 16);
        _settingsPanel.AddChild(clearerShadows);
        // Applied once after both display flags and the brightness are loaded, so the world
        // environment matches the saved state before any toggle fires.
        ApplyDisplayVisibility();
        // Unlike the brightness slider, this toggle rebuilds the preview without checking
        // visibility. It is only reachable while the panel is open.
        clearerShadows.Toggled += enabled => { _clearerShadows = enabled; ApplyDisplayVisibility(); BuildDisplayPreview(); _pendingSettings[("graphics", "clearer_shadows")] = enabled ? 1f : 0f; save.Start(); };
    }
    /// <summary>
    /// Creates or reuses a named bus, routes it into the voice bus so the voice slider governs it,
    /// and asks EnsureBusEffect for a low-pass filter at the given cutoff, built by the supplied
    /// factory.
    /// </summary>
    private static void AddVoiceOcclusionBus(string name, float cutoff) {
        EnsureAudioBus(name);
        int index = AudioServer.GetBusIndex(name);
        AudioServer.SetBusSend(index, VoiceBus);
        EnsureBusEffect<AudioEffectLowPassFilter>(index, () => new AudioEffectLowPassFilter { CutoffHz = cutoff, Resonance = .12f });
    }

    /// <summary>
    /// The fromMatch flag is stored so that CloseSettings and UpdateSettingsVisibility know whether
    /// to restore the title. Focusing BACK gives gamepad navigation a starting point.
    /// </summary>
    private void OpenSettings(bool fromMatch = false) { _settingsFromMatch = fromMatch; if (!fromMatch) HideTitleForOverlay(); _settingsPanel.Show(); BuildDisplayPreview(); _settingsBack.GrabFocus(); }
    /// <summary>
    /// When the session panel has been hidden, any overlay opened from a match is closed with it.
    /// Controls uses its own flag, and the other three panels share _settingsFromMatch.
    /// </summary>
    private void UpdateSettingsVisibility() {
        if (_controlsPanel.Visible && _controlsFromMatch && !_sessionPanel.Visible) CloseControls();
        if (_settingsPanel.Visible && _settingsFromMatch && !_sessionPanel.Visible) CloseSettings();
        if (_navigationPanel.Visible && _settingsFromMatch && !_sessionPanel.Visible) _navigationPanel.Hide();
        if (_accessibilityPanel.Visible && _settingsFromMatch && !_sessionPanel.Visible) _accessibilityPanel.Hide();
    }

    public override void _Input(InputEvent inputEvent) {
        NoteInputDevice(inputEvent);
        // Each earlier handler gets first claim on the event, and the chain stops at the first one
        // that returns true, so intro skipping and binding capture take priority over closing
        // panels.
        if (TrySkipIntro(inputEvent) || CaptureControllerBinding(inputEvent) || TryCloseAccessibilitySettings(inputEvent) || TryCloseNavigationSettings(inputEvent)) return;
        // A gamepad cancel first cancels an active binding capture or closes controls, and
        // otherwise closes settings. It returns either way, so it never reaches the key handling
        // below.
        if (inputEvent is InputEventJoypadButton && inputEvent.IsActionPressed("ui_cancel")) {
            if (_controlsPanel?.Visible == true) { if (_bindingTarget == null) CloseControls(); else CancelBindingCapture(); GetViewport().SetInputAsHandled(); return; }
            if (_settingsPanel?.Visible == true) { CloseSettings(); GetViewport().SetInputAsHandled(); } return;
        }
        // Only fresh key presses count. Auto-repeat echoes from a held key are ignored, so one
        // Escape closes one layer.
        if (inputEvent is not InputEventKey key || !key.Pressed || key.Echo) return;
        if (_controlsPanel?.Visible == true) {
            // With controls open, Escape cancels an active capture or closes the panel. Any other
            // key becomes the binding while a capture is waiting, and otherwise the key is left
            // unhandled for later processing.
            if (key.PhysicalKeycode == Key.Escape) { if (_bindingTarget == null) CloseControls(); else CancelBindingCapture(); }
            else if (_bindingTarget != null) AcceptBinding(key.PhysicalKeycode); else return;
            GetViewport().SetInputAsHandled();
        } else if (_settingsPanel?.Visible == true && key.PhysicalKeycode == Key.Escape) { CloseSettings(); GetViewport().SetInputAsHandled(); }
    }
    /// <summary>
    /// Hiding settings always flushes pending values, so nothing waits on the timer after the panel
    /// closes.
    /// </summary>
    private void CloseSettings() { _settingsPanel.Hide(); SavePendingSettings(); if (!_settingsFromMatch) RestoreTitleAfterOverlay(); }
    /// <summary>
    /// The preview environment exists only after a preview has been built, so it is updated only
    /// when present.
    /// </summary>
    private void ApplyDisplayVisibility() { ApplyDisplayVisibility(_worldEnvironment.Environment); if (_displayPreviewEnvironment != null) ApplyDisplayVisibility(_displayPreviewEnvironment); }
    private void ApplyDisplayVisibility(Environment environment) {
        // Clearer shadows swaps in fixed ambient and SSAO values and a color-correction ramp.
        // Brightness is applied in both modes.
        environment.AmbientLightEnergy = _clearerShadows ? .26f : ManorAmbientEnergy;
        environment.SsaoIntensity = _clearerShadows ? .88f : 1.16f;
        environment.AdjustmentBrightness = _brightnessCalibration;
        environment.AdjustmentColorCorrection = _clearerShadows ? GetShadowDetailRamp() : null;
        // Adjustments are switched off only when both are neutral. For example, shadows off with
        // brightness 1.0 disables them, and shadows off with brightness 1.2 keeps them on.
        environment.AdjustmentEnabled = _clearerShadows || !Mathf.IsEqualApprox(_brightnessCalibration, 1f);
    }
    /// <summary>
    /// The ramp is built once and cached. It maps input brightness to lifted output, for example
    /// 0.06 to 0.088 and 0.16 to 0.23, which opens up dark tones while keeping black and white
    /// fixed.
    /// </summary>
    private GradientTexture1D GetShadowDetailRamp() {
        return _shadowDetailRamp ??= new GradientTexture1D { Width = 256, Gradient = new Gradient {
            Offsets = [0f, .02f, .06f, .16f, .32f, .62f, 1f],
            Colors = [Colors.Black, Gray(.027f), Gray(.088f), Gray(.23f), Gray(.4f), Gray(.67f), Colors.White]
        } };
    }
    private static Color Gray(float value) => new(value, value, value, 1f);
    /// <summary>
    /// Reloads the file before writing, so keys not held in the pending map keep their saved
    /// values. The map is cleared only after a successful save, so a failed write is retried on the
    /// next flush.
    /// </summary>
    private void SavePendingSettings() {
        if (_pendingSettings.Count == 0) return;
        using var file = new ConfigFile();
        file.Load("user://settings.cfg");
        foreach (var ((section, key), value) in _pendingSettings) file.SetValue(section, key, value);
        if (file.Save("user://settings.cfg") == Error.Ok) _pendingSettings.Clear();
    }
    /// <summary>
    /// Zero or below mutes the bus at SilentDb. Other values convert from linear to decibels, for
    /// example 1 becomes 0 dB and 0.5 becomes about -6 dB.
    /// </summary>
    private static void SetPlaybackVolume(string bus, float value) {
        int index = AudioServer.GetBusIndex(bus);
        AudioServer.SetBusMute(index, value <= 0f);
        AudioServer.SetBusVolumeDb(index, value <= 0f ? SilentDb : Mathf.LinearToDb(value));
    }

    /// <summary>
    /// Only the two staged kinds are drawn, and headless runs skip visuals. The blackout route is
    /// resolved once per haunting serial rather than every frame.
    /// </summary>
    private void PresentStagedRoomScare(GameState state, ActorState viewer, HauntingEventState haunting, float elapsed) {
        if (haunting.Kind is not (HauntingKind.BlackoutFigure or HauntingKind.FootstepAftermath))
            return;
        if (DisplayServer.GetName() == "headless")
            return;

        if (_stagedScareSerial != haunting.Serial) {
            ResetStagedRoomScare();
            _stagedScareSerial = haunting.Serial;
            if (haunting.Kind == HauntingKind.BlackoutFigure)
                _blackoutRoute = ThresholdApparitionPlacement.ResolveBlackout(state.House, haunting.PropId, haunting.Position, haunting.Floor);
        }
        if (haunting.Kind == HauntingKind.BlackoutFigure)
            PresentBlackoutFigure(state, viewer, haunting, elapsed);
        else
            PresentFootstepAftermath(state, viewer, haunting, elapsed);
    }

    /// <summary>
    /// The tied lamp dims toward 0.42 of its energy in the first 0.25 s. From 1.95 s it climbs from
    /// 0.72 back to 1, with an extra flash of up to +0.38 unless flashes are reduced. This only
    /// happens while the light is on, wanted and powered.
    /// </summary>
    private void PresentBlackoutFigure(GameState state, ActorState viewer, HauntingEventState haunting, float elapsed) {
        if (_blackoutRoute is not { } route) { _blackoutFigure?.Hide(); return; }
        var lightNode = state.House.Lights.GetValueOrDefault(route.LightId);
        var lightCycle = elapsed - 1.95f;
        if (lightNode is { IsOn: true, DesiredOn: true } && !FuseCircuitRules.IsUnpowered(state.House, lightNode)
            && _houseLightNodes.TryGetValue(lightNode.Id, out var lamp)) {
            // The lamp is remembered so ResetStagedRoomScare can set it back to FixtureEnergy when
            // the haunting ends.
            _returningLamp = lamp;
            float scale = lightCycle < 0f ? 1f - .58f * SmoothRange(elapsed, .04f, .25f) : .72f + .28f * SmoothRange(lightCycle, 0f, .45f);
            if (!_reduceFlashes && lightCycle >= 0f) scale += .38f * SmoothRange(lightCycle, .02f, .13f) * (1f - SmoothRange(lightCycle, .17f, .46f));
            lamp.LightEnergy = FixtureEnergy * scale * RitualRelicTacticsRules.FixtureIntensityScale(state, lightNode);
        }
        const float PresenceEnd = .79999995f;
        // The figure walks from lightCycle 0.23 to about 0.8, which is elapsed 2.18 s to about
        // 2.75 s, with the walk mapped onto 0–1.
        float position = Mathf.Clamp((lightCycle - .23f) / (PresenceEnd - .23f), 0f, 1f);
        // This eases the walk in. At position 0.5 the figure is at 0.25 × 1.325 ≈ 0.33 of the
        // route, and at position 1 it reaches the end.
        float cinematic = position * position * (1.65f - .65f * position);
        var feet = route.PointAt(cinematic);
        if (!StagedScareRules.CanSeeBlackout(state, viewer, route, feet, elapsed)) { _blackoutFigure?.Hide(); return; }
        // The figure and its rig are built once on first sight and then reused, hidden, across
        // later hauntings.
        if (_blackoutFigure == null) {
            _blackoutFigure = BuildGroundedFigure(HunterArchetype.Wraith);
            _blackoutFigure.Name = "BlackoutFigure";
            _blackoutFigure.Scale = new Vector3(1.15f, 1.23f, 1.12f);
            _blackoutFigure.Hide();
            AddChild(_blackoutFigure);
            _blackoutRig = new HunterAnimationRig(_blackoutFigure, BlackoutAnimationActor, 0f, 0, true);
        }
        var rig = _blackoutRig;
        var renderPosition = SpatialPosition(feet, route.Floor, .01f);
        // A hidden figure, or a jump of more than about 0.95 units (squared distance above 0.9),
        // counts as a reposition. The delta is then zero, so the legs do not treat the jump as a
        // stride.
        bool reposition = !_blackoutFigure.Visible || renderPosition.DistanceSquaredTo(rig.LastRenderFeet) > .9f;
        var delta = reposition ? Vector3.Zero : renderPosition - rig.LastRenderFeet;
        float visible = SmoothRange(position, 0f, .30f);
        float facing = FacingAngle(route.Facing);
        float glanceTarget = FacingAngle(route.Retreat - route.Reveal);
        float glanceAngle = Mathf.LerpAngle(facing, glanceTarget, SmoothRange(position, .05f, .76f));
        // One gait cycle covers every 1.14 units of the reveal-to-retreat distance. The bob from
        // pickup grows with visibility, so it is flat while the figure fades in.
        float gait = cinematic * System.Numerics.Vector2.Distance(route.Reveal, route.Retreat) / 1.14f;
        float pickup = MathF.Sin(gait * MathF.Tau) * visible;
        float armMotion = .04f + .17f * visible;
        _blackoutFigure.Position = renderPosition;
        _blackoutFigure.Rotation = new Vector3(0f, glanceAngle, .015f + pickup * .038f);
        _blackoutFigure.Show();
        if (rig.Body != null) rig.Body.Position = rig.BodyPositionRest + Vector3.Up * (MathF.Abs(pickup) * .036f);
        if (rig.Head != null) rig.Head.Position = rig.HeadPositionRest + Vector3.Up * (MathF.Abs(pickup) * .028f);
        Pose(rig.Head, rig.HeadRest, .045f + .08f * visible, Mathf.AngleDifference(glanceAngle, facing) * .46f, .11f * (1f - visible));
        Pose(rig.Body, rig.BodyRest, -armMotion, pickup * -.12f, .02f + pickup * .046f);
        Pose(rig.LeftArm, rig.LeftArmRest, pickup * .52f - .08f, 0f, -.075f);
        Pose(rig.RightArm, rig.RightArmRest, -pickup * .57f - .12f, 0f, .075f);
        if (rig.Coat != null) rig.Coat.Rotation = new Vector3(-.095f * visible, pickup * .06f, pickup * .035f);
        // These values are stored for the next frame, which measures its step delta against
        // LastRenderFeet.
        rig.LastRenderFeet = renderPosition; rig.BodyYaw = glanceAngle; rig.GaitCycle = gait;
        PoseHunterLegs(rig, BlackoutAnimationActor, renderPosition, delta, .63f + .19f * visible,
            reposition, (float)GetProcessDeltaTime());
    }

    private void PresentFootstepAftermath(GameState state, ActorState viewer, HauntingEventState haunting, float elapsed) {
        // The chair reacts only from 3 s onward and only while it can be found, seen and matched
        // to a scene node. Otherwise any earlier tilt is undone.
        if (elapsed < 3f
            || StagedScareRules.FindChair(state.House, haunting.PropId, haunting.Floor, haunting.Position) is not { } chair
            || !StagedScareRules.CanSeeAftermath(state, viewer, chair)
            || !_propNodes.TryGetValue(chair.Id, out var node)) {
            RestoreAftermathChair(); return;
        }
        // The rest transform is captured on first use only, so later frames build on the original
        // pose and not on the previous frame's tilt.
        if (_aftermathChair == null) { _aftermathChair = node; _aftermathChairRest = node.Transform; }
        float t = elapsed - 3f, direction = chair.FacesSouth ? 1f : -1f;
        // The settle is a damped rock of up to 0.29 rad at 7.8 rad/s. After 1 s its amplitude has
        // shrunk to about 0.29 × e^-1.35 ≈ 0.075.
        float settle = direction * MathF.Sin(t * 7.8f) * MathF.Exp(-t * 1.35f) * .29f;
        // Strength fades in over 0.23 s and fades out between 9.9 s and 10.5 s elapsed. The twist
        // direction is set by serial parity: even serials turn +0.17 rad.
        float strength = SmoothRange(t, 0f, .23f) * (1f - SmoothRange(elapsed, 9.9f, 10.5f));
        float twist = ((haunting.Serial & 1) == 0 ? .17f : -.17f) * strength;
        node.Transform = new Transform3D(new Basis(Vector3.Up, twist) * new Basis(Vector3.Right, settle) * _aftermathChairRest.Basis,
            _aftermathChairRest.Origin + Vector3.Up * (MathF.Abs(settle) * .32f) + Vector3.Back * (.068f * strength * direction));
    }

    private void RestoreAftermathChair() {
        // The stored node may have been freed, so it is restored only while the instance is still
        // valid.
        if (_aftermathChair is { } node && GodotObject.IsInstanceValid(node)) node.Transform = _aftermathChairRest;
        _aftermathChair = null;
    }

    private void ResetStagedRoomScare() {
        _blackoutFigure?.Hide(); RestoreAftermathChair();
        if (_returningLamp is { } lamp && GodotObject.IsInstanceValid(lamp)) lamp.LightEnergy = FixtureEnergy;
        // Setting the serial to -1 makes the next haunting, even one with the same kind, run the
        // full reset and route resolution.
        _returningLamp = null; _blackoutRoute = null; _stagedScareSerial = -1;
    }

    /// <summary>
    /// Plays audio only for listeners on the haunting's floor.
    /// </summary>
    private void PresentStagedScareAudio(GameState state, ActorState listener, HauntingEventState haunting, float elapsed) {
        if (DisplayServer.GetName() == "headless" || listener.Floor != haunting.Floor)
            return;
        var house = state.House;
        bool blackout = haunting.Kind == HauntingKind.BlackoutFigure;
        var cues = blackout ? BlackoutSounds : AftermathSounds;
        // Beat is the last cue whose onset has passed. For cue times of 0, 0.5 and 1.2 at elapsed
        // 0.6, the beat is 1.
        int beat = cues.Length - 1;
        while (beat >= 0 && cues[beat] > elapsed)
            beat--;
        // Each beat plays once. A beat reached more than 0.22 s after its onset, such as after a
        // long frame, is skipped rather than played late.
        if (beat <= _lastHauntingBeat)
            return;
        _lastHauntingBeat = beat;
        float offset = cues[beat];
        if (elapsed - offset > .22f)
            return;
        var origin = haunting.Position;
        // Pitch steps through five values by serial and beat. For example, serial 8 at beat 1
        // gives (8 + 3) % 5 = 1, so the pitch is 0.929.
        float occlusion = .12f, volume = -10f, pitch = .89f + (haunting.Serial + beat * 3) % 5 * .039f;
        AudioStream stream;
        if (blackout) {
            if (!house.Lights.TryGetValue(haunting.PropId, out var light))
                return;
            // The first two blackout beats come from the lamp, passing 3.05 as the third argument
            // to SpatialPosition. Beat 1 is the loudest at -3.7 dB.
            if (beat < 2) { origin = light.Position; occlusion = 3.05f; }
            volume = beat == 1 ? -3.7f : -11f;
            stream = beat switch {
                0 => _failingFixtureStream ??= HorrorAudio.FailingFixture(),
                1 => HauntingStream(HauntingKind.LightWave),
                _ => _shelterScratchStream ??= HorrorAudio.ShelterScratch(),
            };
        } else if (beat < 6) {
            if (ThresholdApparitionPlacement.ResolveAftermath(house, haunting.PropId, haunting.Position, haunting.Floor) is not { } route)
                return;
            // Footstep beats sound along the aftermath route at offset/2.7 of its length. For
            // example, a cue at 1.35 s plays halfway along.
            origin = route.PointAt(offset / 2.7f);
            stream = HauntedFootstepSound(house, haunting, origin, beat);
            volume = beat is 2 or 3 ? -5f : beat == 4 ? -7f : -11f;
        } else {
            occlusion = .53f;
            stream = _doorStrainingStream ??= HorrorAudio.WoodStrain();
            // The strain fades 3.8 dB per beat from beat 6. Beat 7 plays at -11.4 dB.
            volume = -7.6f - (beat - 6) * 3.8f;
        }
        if (!StagedScareRules.CanHearAftermath(state, listener, haunting.Floor, origin))
            return;
        var sound = AcousticRules.Propagation(house, listener.Floor, listener.Position, haunting.Floor, origin, 22f);
        // Distance loss counts at 64% and occlusion in full. For example, 10 dB of distance loss
        // and 4 dB of occlusion lower the sound by 10.4 dB.
        float lossDb = sound.DistanceLossDb * .64f + sound.OcclusionLossDb;
        PlayHauntingSound(stream, sound, SpatialPosition(origin, haunting.Floor, occlusion), volume - lossDb, pitch, 0f, false);
    }

    /// <summary>
    /// No app id means no store check, and launch continues. The id must be plain digits with no
    /// sign or spaces and must be above zero. A refusal stops all processing and input and returns
    /// false.
    /// </summary>
    private bool InitializeSteamLaunch() {
        if (SteamAppId == null) return true;
        if (uint.TryParse(SteamAppId, NumberStyles.None, CultureInfo.InvariantCulture, out uint appId) && appId > 0) {
            _steamStore = SteamStoreClient.TryOpen(OS.GetExecutablePath(), appId);
            if (_steamStore != null) return true;
        }
        _steamLaunchRefused = true;
        SetProcess(false); SetPhysicsProcess(false); SetProcessInput(false); SetProcessUnhandledInput(false);
        // Only an "nl" locale gets the first message, and every other locale gets English.
        string message = OS.GetLocaleLanguage() == "nl"
            ? "Start het spel vanuit je Steam-bibliotheek. Controleer de installatiebestanden als dit bericht terugkomt."
            : "Launch the game from your Steam Library. If this message returns, verify the installed game files.";
        // Headless runs cannot show a dialog, so the message goes to the error log and the game
        // exits with code 2. Either dialog button exits with the same code.
        if (DisplayServer.GetName() == "headless") {
            GD.PushError(message);
            GetTree().Quit(2);
            return false;
        }
        var dialog = new AcceptDialog { Title = GetWindow().Title, DialogText = message };
        dialog.Confirmed += () => GetTree().Quit(2);
        dialog.Canceled += () => GetTree().Quit(2);
        AddChild(dialog);
        dialog.PopupCentered();
        return false;
    }

    /// <summary>
    /// The title button stays hidden until UpdateSteamInvites receives a code. Clicking it uses the
    /// code once, hides the button, and opens the party panel with the code filled in.
    /// </summary>
    private void BuildSteamTitleInvite() {
        if (_steamStore == null || IsObservatoryDemo) return;
        _openSteamPartyInvite = AddTitleAction(_titleHome, "Steam party invite", new Vector2(414f, 628f), new Vector2(220f, 37f), () => {
            if (_steamPartyInviteCode is not { } code) return;
            _steamPartyInviteCode = null; _openSteamPartyInvite.Hide();
            OpenFriendsNight(); OpenPartyPanel(); _partyInviteEntry.Text = code; RefreshPartyControls();
        }, true);
        _openSteamPartyInvite.Hide();
    }

    /// <summary>
    /// Sending is allowed only to the party leader, when not busy, and with an invite that has not
    /// expired. If the overlay cannot open, the player is told to enable it or copy the link.
    /// </summary>
    private void BuildSteamPartyInvite() {
        if (_steamStore == null || IsObservatoryDemo) return;
        _sendSteamPartyInvite = OnlineButton(_partyPanel, "INVITE VIA STEAM", new Vector2(940f, 183f), new Vector2(250f, 43f), () => {
            if (_partyBusy || _partyView?.LeaderId != _partyCredentials?.MemberId
                || _partyInvite is not { } invite || invite.ExpiresAt <= DateTimeOffset.UtcNow) return;
            if (!_steamStore.OpenInvite(SteamPartyConnect.Create(LobbyApi.Origin, invite.InviteCode)))
                _partyFeedback.Text = "Enable the Steam Overlay to send a Steam invite, or copy the party link.";
        });
    }

    /// <summary>
    /// Polls for an incoming invite each call. It is ignored until the title button exists, and
    /// also when the connect URI does not match the lobby origin.
    /// </summary>
    private void UpdateSteamInvites() {
        if (_steamStore?.PollInvite() is not { } connectUri || _openSteamPartyInvite == null || !SteamPartyConnect.TryRead(LobbyApi.Origin, connectUri, out string code))
            return;
        _steamPartyInviteCode = code; _openSteamPartyInvite.Show();
    }
}
