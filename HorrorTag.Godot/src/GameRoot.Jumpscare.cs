using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private string LegacyControlReference(ActorState local)
    {
        string ControlHelp(string action, string text) => KeyCap(action) + " " + GameText(text);
        string Tool(string action, string text, ToolKind tool) => $"{ControlHelp(action, text)} ×{local.Tools.GetValueOrDefault(tool)}";

        var movement = (_usingController
            ? GameText("Left stick move   Right stick look")
            : GameFormat("{0}/{1}/{2}/{3} move", new object[] { KeyCap("move_up"), KeyCap("move_left"), KeyCap("move_down"), KeyCap("move_right") }))
            + "   " + ControlHelp("exploration_map", "map");
        var voice = $"{ControlHelp("calibrate_voice", "mic")}   {ControlHelp("push_to_talk", "talk")}   {ControlHelp("whisper", "whisper")}   ({VoiceStatusText()})";
        if (local.Team == Team.Haunted)
            return $"{movement}   {ControlHelp("interact", "break or open")}   {voice}\n" + HunterAbilityReference(local);
        return $"{movement}   {ControlHelp("sprint", "sprint")}   {ControlHelp("crouch", "crouch")}   {ControlHelp("jump", "jump")}   {ControlHelp("interact", "interact")}   {ControlHelp("flashlight", "flashlight")}   {ControlHelp("night_vision", "camcorder")}\n" +
               $"{ControlHelp("hunter_radar", "dial")}   {ControlHelp("hold_breath", "hold breath")}   {KeyCap("peek_left")}/{KeyCap("peek_right")} {GameText("peek")}   {voice}\n" +
               $"{Tool("slot_1", "Lock", ToolKind.DoorLock)}   {Tool("slot_2", "Barricade", ToolKind.Barricade)}   {Tool("slot_3", "Flash", ToolKind.FlashCharm)}   {Tool("slot_4", "Decoy", ToolKind.NoiseMaker)}   {ControlHelp("slot_5", "Rattle")}   {ControlHelp("throw_flare", "Flare")} ×{(local.FlareSpent ? 0 : 1)}   {ControlHelp("slam_door", "Slam door")}\n" +
               $"{ControlHelp("throw_prop", "Throw object")}   {ControlHelp("drop_prop", "Put down")}   {ControlHelp("brace_door", "Brace door")}   {ControlHelp("pass_item", "Pass item")}";
    }

    private string HunterAbilityReference(ActorState hunter)
    {
        string Slot(int number, string label, AbilityKind ability)
        {
            // Cooldowns are rounded up, so 0.2 s left shows as "1s", and only exactly zero shows
            // as Ready.
            var seconds = (int)MathF.Ceiling(hunter.Cooldowns.GetValueOrDefault(ability));
            return $"{KeyCap($"slot_{number}")} {GameText(label)} · {(seconds > 0 ? $"{seconds}s" : GameText("Ready"))}";
        }

        var abilities = $"{Slot(1, "Reveal", AbilityKind.RevealPulse)}    {Slot(2, "Dash", AbilityKind.ShadowDash)}    {Slot(3, "Slam", AbilityKind.DoorSlam)}\n{Slot(4, "Jumpscare", AbilityKind.Jumpscare)}    {Slot(5, "Seal", AbilityKind.HauntSeal)}    ";
        var echo = Slot(6, "Echo", AbilityKind.HauntEcho);
        // While the wraith clings to a wall or ceiling, slot 7 becomes the drop action instead of
        // the signature ability.
        var clinging = hunter.WraithCling?.Surface is WraithClingSurface.Wall or WraithClingSurface.Ceiling;
        return abilities + echo + "\n" + (clinging
            ? GameFormat("{0} drop from the wall or ceiling", new object[] { KeyCap("slot_7") })
            : Slot(7, HunterSignatureRules.For(hunter.HunterArchetype).Name, AbilityKind.Signature));
    }

    private bool ReceiveRevealCue(WorldIncident incident)
    {
        var listening = HunterSignatureRules.IsPrivateCue(incident);
        // Returns true for any private cue, including one aimed at another actor, so the caller
        // treats it as consumed even when nothing is shown locally.
        if (!listening && !RevealRules.IsPrivateCue(incident)) return false;
        if (incident.TargetActorId == _localActorId)
        {
            _revealBearing = incident.Position;
            // The cue stays up for 1.75 s on the engine's millisecond clock, which UpdateRevealCue
            // compares against.
            _revealCueUntil = Time.GetTicksMsec() + 1750;
            _listeningForTracks = listening;
            if (listening) PresentListenSignature(incident);
        }
        return true;
    }

    private void UpdateRevealCue(ActorState actor, bool hunting)
    {
        var now = Time.GetTicksMsec();
        // Leaving the hunter role, being eliminated, or stopping the hunt clears any pending cue
        // so it never carries over into another state.
        if (!hunting || actor.Team != Team.Haunted || actor.Condition == ActorCondition.RecoveringFromTag)
            _revealCueUntil = 0;
        _revealCue.Visible = now < _revealCueUntil;
        if (!_revealCue.Visible) return;
        // Fades out over the last 400 ms of the cue. With 200 ms left, alpha is 0.5; earlier than
        // that it stays clamped at 1.
        _revealCue.Modulate = new Color(1, 1, 1, Math.Min(1f, (_revealCueUntil - now) / 400f));
        // A zero bearing means the cue carried no position, so a "nothing found" line is shown
        // instead of a direction.
        if (_revealBearing == System.Numerics.Vector2.Zero)
        {
            _revealCue.Text = GameText(_listeningForTracks ? "LISTEN · NO FRESH TRACKS" : "REVEAL · NOTHING AUDIBLE");
            return;
        }
        // Forward and right are derived from yaw alone, so pitch never changes the reported
        // direction.
        var forward = new System.Numerics.Vector2(-MathF.Sin(_yaw), -MathF.Cos(_yaw));
        var right = new System.Numerics.Vector2(MathF.Cos(_yaw), -MathF.Sin(_yaw));
        // Projects the bearing onto the camera's right and forward axes, so Atan2 gives the signed
        // angle from straight ahead (positive to the right). Dividing by 45 degrees and rounding
        // snaps it to an octant in -4..4; for example an angle of 100 degrees gives 2.22, which
        // rounds to 2, "right".
        var octant = (int)MathF.Round(MathF.Atan2(System.Numerics.Vector2.Dot(_revealBearing, right), System.Numerics.Vector2.Dot(_revealBearing, forward)) / (MathF.PI / 4));
        // Both -4 and 4 mean directly behind, and the default arm catches them together.
        var direction = octant switch
        {
            0 => "ahead",
            1 => "ahead right",
            -1 => "ahead left",
            2 => "right",
            -2 => "left",
            3 => "behind right",
            -3 => "behind left",
            _ => "behind"
        };
        _revealCue.Text = GameText(_listeningForTracks ? "LISTEN" : "REVEAL") + " · " + GameText(direction).ToUpperInvariant();
    }

    private void BuildIntroSplash(CanvasLayer layer)
    {
        // The splash is skipped in headless runs, diagnostic runs, and when any of the automation
        // environment variables is set.
        if (DisplayServer.GetName() == "headless" || DiagnosticCapture || OnlineDiagnostic ||
            OS.HasEnvironment("HORROR_TAG_AUTOSTART") || OS.HasEnvironment("HORROR_TAG_RELEASE_SMOKE") || OS.HasEnvironment("HORROR_TAG_SKIP_INTRO"))
            return;
        var artwork = ResourceLoader.Load<Texture2D>(KeyArtworkPath);
        // If the key artwork is missing, no splash is built, and the menu is never hidden here.
        if (artwork is null) return;
        var backdrop = new ColorRect { Color = Colors.Black, Size = new Vector2(1280, 720), ClipContents = true };
        _introSplash = backdrop;
        layer.AddChild(backdrop);
        // The cover is oversized and offset past the 1280x720 backdrop, which clips it, leaving
        // slack at the edges.
        var cover = new TextureRect { Texture = artwork, Size = new Vector2(1332, 750), Position = new Vector2(-24, -15), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore };
        backdrop.AddChild(cover);
        var title = OnlineText(backdrop, "No Dawn at Blackwood", new Vector2(60, 534), new Vector2(880, 80), 47);
        StyleMenuHeading(title);
        OnlineButton(backdrop, "SKIP INTRO", new Vector2(1074, 646), new Vector2(144, 34), FinishIntroSplash).TooltipText = GameText("Press a key, a controller button, or click to skip.");
        _menu.Hide();
        // The timeout ignores time scale, so a paused or slowed game still ends the splash after
        // 2.5 s.
        var timer = new Timer { WaitTime = IntroSeconds, OneShot = true, IgnoreTimeScale = true };
        timer.Timeout += FinishIntroSplash;
        backdrop.AddChild(timer);
        AnimateIntroSplash(backdrop, cover, title, timer);
    }

    private bool TrySkipIntro(InputEvent input)
    {
        if (_introSplash is null) return false;
        var skip = input switch
        {
            InputEventKey key => key.Pressed && !key.Echo,
            InputEventMouseButton mouse => mouse.Pressed && mouse.ButtonIndex is MouseButton.Left or MouseButton.Right,
            InputEventJoypadButton joypad => joypad.Pressed,
            _ => false
        };
        if (skip)
        {
            GetViewport().SetInputAsHandled();
            FinishIntroSplash();
        }
        // Returns true for any input while the splash is up, so the splash swallows input even
        // when that input does not skip it.
        return true;
    }

    private void FinishIntroSplash()
    {
        var splash = _introSplash;
        if (splash is null) return;
        // Clearing the field first makes a second call, from the timer and a key press together,
        // return early.
        _introSplash = null!;
        _introTween?.Kill();
        _introTween = null;
        splash.Hide();
        splash.QueueFree();
        ShowTitleHome();
    }

    /// <summary>
    /// Fades the splash in from black, drifts the oversized cover across its slack, raises the
    /// title after the artwork, and starts the timeout. Like the timer, the tween ignores time
    /// scale; FinishIntroSplash kills it.
    /// </summary>
    private void AnimateIntroSplash(ColorRect backdrop, TextureRect cover, Label title, Timer timer)
    {
        cover.Modulate = title.Modulate = new Color(1, 1, 1, 0);
        _introTween = backdrop.CreateTween().SetParallel().SetIgnoreTimeScale();
        _introTween.TweenProperty(cover, "modulate:a", 1f, 0.6);
        _introTween.TweenProperty(cover, "position", cover.Position + new Vector2(24, 15), timer.WaitTime)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        _introTween.TweenProperty(title, "modulate:a", 1f, 0.5).SetDelay(0.45);
        timer.Start();
    }

    private Vector2I ScareStageSize => _graphicsQuality switch
    {
        GraphicsQuality.Performance => new Vector2I(960, 540),
        GraphicsQuality.Cinematic => new Vector2I(2560, 1440),
        _ => new Vector2I(1600, 900)
    };
    /// <summary>
    /// The blackout starts a fixed hold and blend after the computed contact moment, so it moves
    /// whenever contact moves.
    /// </summary>
    private float ScareBlackoutAt => _scareContactTime + ScareHoldAfterImpact + ScareBlackoutBlend;

    /// <summary>
    /// While a wraith scare is still before its blackout, new scare incidents are ignored so that
    /// the world capture in progress is not disturbed.
    /// </summary>
    private bool WorldCaptureInProgress =>
        _scareIncidentKind == IncidentKind.ActorCaptured &&
        _jumpscareTimer > 0 &&
        _scareDuration - _jumpscareTimer < ScareBlackoutAt;

    private void PresentJumpscareIncident(WorldIncident incident)
    {
        if (DisplayServer.GetName() == "headless" || WorldCaptureInProgress) return;
        var announce = incident.Kind is IncidentKind.ActorCaptured or IncidentKind.ActorTagged;
        var repeatedAnnouncement = _scareIncidentTick == incident.Tick;
        // The same tick arriving again is dropped, unless both the new incident and the stored one
        // are wraith or ceiling announcements, which may upgrade or refresh the scare.
        if (repeatedAnnouncement && !(announce && _scareIncidentKind is IncidentKind.ActorCaptured or IncidentKind.ActorTagged))
            return;
        var source = incident.SourceActorId is { } actorId
            ? _simulation?.State.Actors.GetValueOrDefault(actorId)
            : null;
        // The archetype falls back from the incident, to the source actor, and then to the solo
        // hunter choice (its default when unset).
        var archetype = incident.SourceHunterArchetype ?? source?.HunterArchetype ?? _soloHunterChoice.GetValueOrDefault();
        _scareIncidentTick = incident.Tick;
        _scareIncidentKind = incident.Kind;
        if (announce) PrioritizeDangerCue(1180);
        // An announced repeat with the same figure already staged only re-prioritises the danger
        // cue. It does not restart the scare.
        if (repeatedAnnouncement && _scareFigure is not null && archetype == _scareArchetype) return;
        // A Wraith scare counts as a bite only within two seconds' worth of ticks after that
        // Wraith's recorded landing. At 30 ticks per second that is up to 60 ticks after landing.
        var recognizedBite = archetype == HunterArchetype.Wraith && incident.SourceActorId is { } biteId && _simulation is { } simulation &&
            _wraithLandTicks.TryGetValue(biteId, out var landedTick) && incident.Tick >= landedTick &&
            incident.Tick - landedTick <= simulation.Config.TickRate * 2;
        var motion = SelectScareMotion(archetype, recognizedBite);
        var side = ChooseScareSide(source, incident);
        TriggerJumpscare(archetype, announce ? 1.18f : 0.94f, motion, source?.Appearance.HunterAdornment ?? HunterAdornment.Classic, side);
    }

    // A seek-range jump scare or a confirmed Wraith bite: a quick, dark full-screen take plus a
    // sting. The caption is intentionally abstract ("Hunter attack") for
    // players who do not want a literal fright notification.
    private void TriggerJumpscare(HunterArchetype archetype, float duration = 1.05f, ScareMotion? motion = null, HunterAdornment adornment = HunterAdornment.Classic, float? side = null)
    {
        if (DisplayServer.GetName() == "headless") return;
        EnsureScareStage();
        RemoveScareFigure();
        _scareArchetype = archetype;
        _scareMotion = motion ?? SelectScareMotion(archetype, false);
        _scareSide = side ?? RandomScareSide();
        _scareReducedMotion = _reduceScareMotion;
        // The bite has to land on the sting's impact transient. A walk-in is a
        // deliberate telegraph and is fixed around the audible arrival instead.
        _scareContactTime = AttackContactTime(archetype, _scareMotion, _scareReducedMotion);
        // The scare never ends before the blackout plus a short tail, which is longer with reduced
        // motion. A requested duration shorter than that is stretched.
        _jumpscareTimer = _scareDuration = MathF.Max(duration, ScareBlackoutAt + (_scareReducedMotion ? 0.28f : 0.19f));
        // A prepared scare owns its model, stage attachment, rings, and light mask.
        // The visible frame only wakes and samples that exact resource, so every
        // family, adornment, and reduced-motion branch appears without a synthesis hitch.
        _scareFigure = TakeAttackModel(archetype, adornment, out var warmedFace);
        if (_scareViewport.Size != ScareStageSize) _scareViewport.Size = ScareStageSize;
        // A jump scare is not a victim's field lantern. Once an actor has entered the
        // shared attack stage its companion is either a prepared container or removal-marked.
        HideScareLantern(_scareFigure);
        _scareHead = _scareFigure.GetNode<Node3D>("Head");
        _scareBody = _scareFigure.GetNode<Node3D>("Body");
        _scareLeftArm = _scareFigure.GetNode<Node3D>("LeftArm");
        _scareRightArm = _scareFigure.GetNode<Node3D>("RightArm");
        _scareLeftRest = warmedFace?.LeftRest ?? _scareLeftArm.Rotation;
        _scareRightRest = warmedFace?.RightRest ?? _scareRightArm.Rotation;
        _wraithScareRig = IsWraithBite ? (warmedFace?.WraithRig ?? BuildWraithScareRig(_scareFigure)) : null;
        (_wraithScareRig ?? warmedFace?.WraithRig)?.SetBiteVisible(IsWraithBite);
        // Keeping this offscreen 3D world updating for its whole duration shows
        // later modifier ticks in the foreground. It renders live only until the
        // blackout, where the presentation freezes it.
        _scareViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        _scareLayer.Show();
        UpdateJumpscarePresentation(0);
        _jumpscareSound.Stop();
        // A prepared variant is used once and then cleared, so the next scare with this face rolls
        // a fresh variant from 0 to 2.
        var variant = warmedFace is not null && warmedFace.UsePreparedVariant
            ? warmedFace.SoundVariant
            : System.Random.Shared.Next(3);
        if (warmedFace is not null) warmedFace.UsePreparedVariant = false;
        // Stings are cached per archetype, motion, side, variant and reduced-motion, because each
        // of these changes the audio's timing or panning.
        var stingKey = (archetype, _scareMotion, (int)_scareSide, variant, _scareReducedMotion);
        if (!_scareStings.TryGetValue(stingKey, out var sting))
        {
            AudioStreamWav? prepared = null;
            // A prerecorded sting is taken out of the face's set so it is used at most once.
            // Otherwise a recorded attack is aligned to contact, or a sting is synthesised.
            var recorded = warmedFace?.SoundVariant == variant &&
                           warmedFace.RecordedStings.Remove((_scareMotion, (int)_scareSide, _scareReducedMotion), out prepared);
            if (recorded && prepared is not null)
                sting = prepared;
            else if (RecordedAttack(archetype, variant) is { } recordedSound)
                sting = AlignRecordedAttack(recordedSound, _scareContactTime, _scareSide);
            else
                sting = HorrorAudio.JumpscareSting(archetype, _scareContactTime, _scareMotion, _scareSide);
            // The cache is capped at 24 entries and simply emptied when full, rather than evicting
            // single entries.
            if (_scareStings.Count >= 24) _scareStings.Clear();
            _scareStings.Add(stingKey, sting);
        }
        _jumpscareSound.Stream = sting; _jumpscareSound.VolumeDb = -4.5f; _jumpscareSound.Play();
    }

    private void EnsureScareStage()
    {
        // Built once on first use. Later scares reuse the same viewport, lights and layer.
        if (_scareViewport is not null) return;
        // The stage owns a live hunter model, its own two lights, and a freshly
        // baked environment/sky pair. Reusing the shared Hunter scene made the
        // rig non-unique, so the old world's sky/light/material promotion
        // re-authored or orphaned the prewarmed copy and deferred the real
        // first attack to its frame. Teardown below covers only this path.
        TreeExiting += DiscardPrewarmedAttack;
        _scareViewport = new SubViewport { Name = "ScareStage", OwnWorld3D = true, Size = ScareStageSize, RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled };
        AddChild(_scareViewport);
        _scareViewport.AddChild(new WorldEnvironment { Environment = new global::Godot.Environment { BackgroundMode = global::Godot.Environment.BGMode.Color, BackgroundColor = new Color("#040303"), AmbientLightSource = global::Godot.Environment.AmbientSource.Color, AmbientLightColor = new Color("#9b8077"), AmbientLightEnergy = 0.055f, TonemapMode = global::Godot.Environment.ToneMapper.Aces } });
        // A slightly longer frame keeps the attacker's scale, shoulders, and limb displacement
        // comparable; the previous near lens made every realization look cropped close.
        _scareViewport.AddChild(new Camera3D { Current = true, Fov = 49, Near = 0.035f });
        _scareKey = new SpotLight3D { Position = new Vector3(-0.31f, -0.34f, 0.21f), Rotation = new Vector3(0.23f, -0.18f, 0), LightColor = new Color("#edcdb4"), SpotRange = 3.2f, SpotAngle = 40f };
        _scareViewport.AddChild(_scareKey);
        _scareRim = new OmniLight3D { Position = new Vector3(0.44f, 0.28f, -0.73f), LightColor = new Color("#9ab1cb"), OmniRange = 1.7f };
        _scareViewport.AddChild(_scareRim);
        _scareLayer = new CanvasLayer { Name = "FullScreenScare", Layer = 12, Visible = false };
        AddChild(_scareLayer);
        // One full-viewport darkness beneath the tiny render. The render's old black
        // rectangle could otherwise leave slices of the gray world at the corners, which
        // reads as a rendering artifact rather than the intended scare blackout.
        _scareDarkness = new ColorRect { MouseFilter = Control.MouseFilterEnum.Ignore };
        _scareImage = new TextureRect { Texture = _scareViewport.GetTexture(), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore };
        _scareLayer.AddChild(_scareDarkness);
        _scareLayer.AddChild(_scareImage);
        _scareDarkness.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _scareImage.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Caption starts below the live-player status block so health and flashlight
        // plate text is not run over by the danger line.
        _scareCaption = CreateHudLabel(_scareLayer, new Vector2(350, 626), new Vector2(580, 36), 17, new Color("#f1d8a4"));
        _scareCaption.Text = "Hunter attack";
        _scareCaption.HorizontalAlignment = HorizontalAlignment.Center;
    }

    private void UpdateJumpscarePresentation(float delta)
    {
        if (_scareFigure is null) return;
        // Each frame advances by at most 50 ms, so a long hitch cannot skip past contact or the
        // blackout.
        _jumpscareTimer = MathF.Max(0, _jumpscareTimer - MathF.Min(delta, 0.05f));
        // When the timer runs out, the figure is removed, the layer is hidden and the offscreen
        // render is stopped. Later calls return early because the figure is null.
        if (_jumpscareTimer <= 0)
        {
            RemoveScareFigure();
            _scareLayer.Hide();
            _scareViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
            return;
        }
        var elapsed = _scareDuration - _jumpscareTimer;
        var style = StyleFor(_scareArchetype);
        var contact = _scareContactTime;
        var held = contact + ScareHoldAfterImpact;
        // Release the one frame after the first complete other-world frame that
        // contains the computed curtain.
        if (elapsed >= ScareBlackoutAt && _scareViewport.RenderTargetUpdateMode != SubViewport.UpdateMode.Disabled)
            _scareViewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled;
        var progress = SmoothRange(elapsed, contact - (_scareReducedMotion ? 0.28f : 0.1f), contact + 0.1f);
        var held01 = SmoothRange(elapsed, held, ScareBlackoutAt);
        var dark = SmoothRange(elapsed, ScareBlackoutAt + 0.05f, _scareDuration);
        (var position, var rotation) = SampleScareMotion(elapsed, contact, style);
        _scareFigure.Rotation = rotation;
        // Offsets the figure by its head position in the rotated basis, so the sampled motion path
        // is where the head goes, not the model's origin.
        _scareFigure.Position = position - _scareFigure.Basis * _scareHead.Position;
        var motionScale = _scareReducedMotion ? 0.35f : 1f;
        var armDepth = progress * motionScale;
        var armReach = Mathf.Lerp(0.18f, style.Reach, progress) * motionScale;
        var clawPose = Mathf.Lerp(0.12f, style.Reach * 0.64f, SmoothRange(elapsed, contact - 0.02f, contact + 0.16f)) * motionScale;
        var headTilt = style.HeadTilt * (0.45f + progress * 0.55f) * motionScale;
        Pose(_scareHead, Vector3.Zero, (0.12f - 0.39f * progress) * motionScale, _scareSide * (0.2f - 0.31f * progress) * motionScale, headTilt);
        Pose(_scareBody, Vector3.Zero, 0.12f * armDepth, 0.19f * armDepth * _scareSide, 0.07f * armDepth);
        // The arm on the scare's side reaches toward the camera. The other arm takes the claw
        // pose.
        Pose(_scareLeftArm, _scareLeftRest, _scareSide < 0 ? armReach : clawPose, -0.14f * armDepth, -0.26f * armDepth);
        Pose(_scareRightArm, _scareRightRest, _scareSide > 0 ? armReach : clawPose, 0.14f * armDepth, 0.26f * armDepth);
        if (_wraithScareRig is { } rig) PoseWraithScare(_scareFigure, rig, _scareMotion, _scareSide, _scareReducedMotion, elapsed, contact);
        // Keep the two renderers' close-light and shadow origin identical at the
        // moment world capture ends. A ceiling bite has no side visit, so only its
        // subsequent width change may move the light; that word-for-word match is
        // what lets the ledger require the shared room to be truly unchanged.
        var blackFade = SmoothRange(elapsed, contact - 0.22f, contact + ScareBlackoutBlend);
        var keySide = _scareMotion == ScareMotion.CeilingDrop ? -0.31f : _scareSide * Mathf.Lerp(0.52f, 0.16f, blackFade);
        _scareKey.Position = new Vector3(keySide, _scareMotion == ScareMotion.CeilingDrop ? 0.18f - blackFade * 0.42f : -0.34f, 0.21f);
        _scareKey.Rotation = new Vector3(0.23f, keySide * 0.48f, 0);
        _scareKey.LightColor = style.KeyColor;
        var baseline = IsWraithBite ? 0.4f : 0.17f;
        _scareKey.LightEnergy = _reduceFlashes ? 0.68f : Mathf.Lerp(baseline, style.KeyEnergy, SmoothRange(elapsed, contact - (_scareReducedMotion ? 0.31f : 0.11f), contact + 0.09f));
        _scareRim.LightEnergy = _reduceFlashes ? 0.58f : 0.58f + progress * 0.94f;
        // Scares must be readable, but sudden strobes are a vestibular hazard.
        // Reduce flashes keeps the same image with slower luminance attack and
        // no firelight flutter, even when the researched intensity is restored.
        var open = SmoothRange(elapsed, 0, _reduceFlashes ? 0.24f : (_scareReducedMotion ? 0.14f : 0.04f));
        // The image fades in over 40 ms normally, 140 ms with reduced motion, and 240 ms with
        // reduced flashes. It fades out across the hold before the blackout.
        _scareImage.Modulate = new Color(1, 1, 1, open * (1 - held01));
        // Darkness is the neutral floor that spans the complete viewport so no
        // ordinary shared-world fragments are left around the fear render. The
        // old color is the facility's stable sRGB whitepoint; zeroing one channel
        // turns 0.006 into a visibly magenta room while the raw Godot
        // surface remains clean.
        _scareDarkness.Color = new Color(0.008f, 0.005f, 0.006f, (_scareReducedMotion || _reduceFlashes ? open : 1) * (1 - dark));
        // Hide the other renderer only for the final blend frame. The ordinary
        // shared world must then be byte-identical at capture start to capture
        // end, dynamic lights included; retired fear geometry may not remain as
        // foreground or metadata literature in that otherwise static room.
        SetScareWorldCovered(elapsed < ScareBlackoutAt && _scareDarkness.Color.A >= 1);
        _scareCaption.Visible = _dangerCaptions && elapsed < ScareBlackoutAt + 0.05f;
    }

    private void SetScareWorldCovered(bool covered)
    {
        // The original cull mask is saved only once. Repeated covered calls keep that first saved
        // value instead of overwriting it with 0.
        if (covered && !_scareWorldCullMask.HasValue)
        {
            _scareWorldCullMask = _camera.CullMask;
            _camera.CullMask = 0;
            return;
        }
        // The saved mask is restored once and then cleared, so uncovered calls without a saved
        // mask do nothing.
        if (!covered && _scareWorldCullMask is { } cullMask)
        {
            _camera.CullMask = cullMask;
            _scareWorldCullMask = null;
        }
    }
}
