/*
 * Drives the local player's first-person presentation: waiting for audio mixes to settle, the
 * floor map overlay, final-act audio cues, peek leaning, hand gestures and flare lighting with the
 * blinded afterimage. The build methods create the map and flare HUD nodes that the update and
 * present methods later dereference, so they must run first. PlayFirstPersonGesture records a
 * gesture in shared fields (_handGesture, _gestureActorId, _gestureDuration, _gestureRemaining,
 * _gestureSide), and UpdateFirstPersonHands reads them each frame, building the arm meshes lazily
 * with BuildFirstPersonArm.
 */
using Godot;
using HorrorTag.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Finishes after two fresh audio mixes or 0.5 s (GetTicksUsec counts microseconds), whichever
    /// comes first, then waits two more process frames; it returns early once the node leaves the
    /// tree.
    /// </summary>
    async Task DrainStoppedAudio()
    {
        var stopped = Time.GetTicksUsec();
        // Starting lastMix at the call time means a mix that finished before the call is not
        // counted.
        double lastMix = stopped;
        int mixes = 0;
        while (IsInsideTree() && Time.GetTicksUsec() - stopped < 500_000 && mixes < 2)
        {
            await Task.Delay(8);
            // The delay resumes later, and the node may have left the tree in the meantime.
            if (!IsInsideTree()) return;
            // This estimates when the last mix happened: now minus seconds-since-mix times 1e6. It
            // counts as new only if it is more than 1 ms later than the last counted one, so
            // polling one mix repeatedly does not inflate the count.
            double mixedAt = Time.GetTicksUsec() - AudioServer.GetTimeSinceLastMix() * 1e6d;
            if (mixedAt > lastMix + 1_000)
            {
                lastMix = mixedAt;
                mixes++;
            }
        }
        if (!IsInsideTree()) return;
        var tree = GetTree();
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
    }
    void BuildExplorationMap(CanvasLayer layer)
    {
        // The map sits in a fixed pixel rectangle, ignores the mouse so it never swallows clicks,
        // and starts hidden until UpdateExplorationMap shows it.
        _explorationMap = new ExplorationMap
        {
            Name = "ExplorationMap",
            Position = new Vector2(952, 375), Size = new Vector2(302, 207), MouseFilter = Control.MouseFilterEnum.Ignore,
            TooltipText = "Map of the current floor",
            Visible = false
        };
        layer.AddChild(_explorationMap);
    }
    void UpdateExplorationMap(GameState state, ActorState local, bool inMatch)
    {
        var layout = state.House.Layout;
        // The chart is wiped whenever the viewing actor, round generation, layout seed or house
        // style changes, so explored state never carries across rounds or layouts. A null layout
        // gives a null seed.
        if (_chartOwner != local.Id || _chartGeneration != state.RoundGeneration
            || _chartSeed != layout?.Seed || _chartStyle != state.House.Style)
        {
            _chartOwner = local.Id;
            _chartGeneration = state.RoundGeneration;
            _chartSeed = layout?.Seed;
            _chartStyle = state.House.Style;
            _explorationMap.ResetChart();
        }
        // The actor is treated as able to see the map only in a match, when not captured or
        // escaped, and when able to see this tick. The panel also needs the player's request and a
        // layout.
        bool visible = inMatch && local.Condition is not (ActorCondition.Captured or ActorCondition.Escaped) && local.CanSeeAt(state.Tick);
        _explorationMap.Visible = visible && _explorationMapRequested && layout != null;
        // Observe still runs while the panel is closed, as long as the actor can see and a layout
        // exists.
        if (!visible || layout == null) return;
        var room = HouseGeometry.FindRoom(state.House, local.Floor, local.Position);
        // A null modifier id or an id missing from Doors both yield a null door.
        var modifierDoor = state.ModifierDoorId is int id ? state.House.Doors.GetValueOrDefault(id) : null;
        var aid = EffectiveNavigationAid(local.Difficulty);
        // The shared hint list is refilled only for a shown map with full navigation aid.
        // Otherwise it is cleared so stale hints are not passed on.
        if (_explorationMap.Visible && aid == NavigationAid.Full)
            CollectSurvivalObjectiveHints(state, local, _mapObjectiveHints);
        else
            _mapObjectiveHints.Clear();
        _explorationMap.Observe(layout, state.House.Style, local.Floor, local.Position, room, modifierDoor, aid, _usingController, _mapObjectiveHints);
    }
    bool PresentFinalActCue(WorldIncident incident)
    {
        // Only FinalActBegan returns false-free; every such incident returns true whether or not a
        // sound plays, and any other kind returns false.
        if (incident.Kind != IncidentKind.FinalActBegan) return false;
        // Acknowledge the host's authoritative sequencing even on headless
        // smoke, but perform no physical playback there.
        if (DisplayServer.GetName() == "headless" || _simulation is null
            || !_simulation.State.Actors.TryGetValue(_localActorId, out var listener)) return true;
        // Detail picks the clip, its audible range and base gain in dB. Clips are created on first
        // use and cached in fields by ??=, and unknown details fall back to the resonance clip.
        var (audio, range, gain) = incident.Detail switch
        {
            "TagDawn" => (_dawnClock ??= HorrorAudio.DawnClock(), 42f, -8f),
            "EscapeRun" => (_exitGateStrain ??= HorrorAudio.DoorJambImpact(), 18f, -18f),
            _ => (_circleResonance ??= HorrorAudio.ShutterStrain(), 22f, -12f)
        };
        // A missing floor is treated as floor 0.
        int floor = incident.Floor ?? 0;
        var propagation = AcousticRules.Propagation(_simulation.State.House, listener.Floor, listener.Position, floor, incident.Position, range);
        if (!propagation.IsAudible) return true;
        // The played gain is the base minus propagation loss; for example TagDawn at -8 dB with 10
        // dB of loss plays at -18 dB. The danger cue is prioritised only when playback reports
        // success.
        if (PlaySpatialContactSound(audio, AcousticOrigin(propagation, SpatialPosition(incident.Position, floor)), AcousticBus(propagation), gain - propagation.TotalLossDb))
            PrioritizeDangerCue(950);
        if (incident.Detail == "TagDawn") ShowActionFeedback("Dawn is close. The hunt quickens.");
        return true;
    }
    float ApplyFirstPersonPeek(ActorState actor, float delta)
    {
        // The lean stays 0 unless the actor is a hider who can act, is not falling, is crouching
        // or hidden, and has the mouse captured with the session panel closed. Right minus left
        // strength gives a value from -1 to 1.
        float requested = 0;
        if (actor.Team == Team.Hider && actor.CanAct && !actor.IsInFallSequence
            && (actor.IsCrouching || actor.HiddenSpotId is not null)
            && Input.MouseMode == Input.MouseModeEnum.Captured && !_sessionPanel.Visible)
            requested = Input.GetActionStrength("peek_right") - Input.GetActionStrength("peek_left");
        // The lean moves at 7 units per second, so swinging from centre to full lean takes about
        // 0.14 s.
        _peekLean = Mathf.MoveToward(_peekLean, requested, delta * 7f);
        // With no simulation or a lean of exactly zero, the camera is left untouched and no tilt
        // is returned.
        if (_simulation is null || _peekLean == 0f) return 0;

        var head = _camera.Position;
        var origin = new System.Numerics.Vector2(head.X, head.Z);
        var facing = new System.Numerics.Vector2(MathF.Cos(_yaw), -MathF.Sin(_yaw));
        var requestedCamera = origin + facing * (_peekLean * PeekDistance);
        var peek = HidingRules.ResolveCameraPeek(_simulation.State.House, actor.Floor, origin, requestedCamera, actor.HiddenSpotId);
        // The resolved position is projected back onto the offset direction and divided by
        // PeekDistance. If geometry clips a full lean to half its distance, visibleLean is 0.5 and
        // the returned tilt is -0.055.
        float visibleLean = System.Numerics.Vector2.Dot(peek - origin, facing) / PeekDistance;
        _camera.Position = new Vector3(peek.X, head.Y, peek.Y);
        return -visibleLean * 0.11f;
    }
    void PlayFirstPersonGesture(WorldIncident incident)
    {
        bool fromLocal = incident.SourceActorId == _localActorId;
        // Only the local player's own actions, or teamwork aimed at them, play a gesture, and
        // only while the local actor is a survivor.
        if (!fromLocal && !(incident.Kind == IncidentKind.Teamwork && incident.TargetActorId == _localActorId)
            || _simulation?.State is not { } state
            || state.Actors.GetValueOrDefault(_localActorId) is not { Team: Team.Hider } actor) return;
        // Arm order matters: the slammed-door DoorToggled case must come before the general one.
        // The bed slide needs the local actor to have just hidden in a bed spot, and revive needs
        // a teammate other than the local actor. Any other incident yields null and no gesture.
        var gesture = incident.Kind switch
        {
            IncidentKind.DoorToggled when incident.Detail == "The door slams shut." => HandGesture.Shove,
            IncidentKind.DoorToggled => HandGesture.Latch,
            IncidentKind.DoorSecured or IncidentKind.DoorUnlocked => HandGesture.Bolt,
            IncidentKind.LanternToggled => HandGesture.Flashlight,
            IncidentKind.EscapeShortcutChanged => HandGesture.Bolt,
            IncidentKind.HideStateChanged when fromLocal && incident.Detail.StartsWith("Hidden ", StringComparison.Ordinal)
                && actor.HiddenSpotId is int spotId && state.House.HideSpots.TryGetValue(spotId, out var spot)
                && HidingRules.IsBed(spot) => HandGesture.SlideUnderBed,
            IncidentKind.Teamwork when fromLocal && incident.TargetActorId == null && incident.Detail == BraceConfirmation => HandGesture.Brace,
            IncidentKind.Teamwork when IsConfirmedRelicHandoff(state, incident) => fromLocal ? HandGesture.GiveRelic : HandGesture.ReceiveRelic,
            IncidentKind.SurvivorRescued or IncidentKind.VoodooRevived when incident.TargetActorId is Guid teammate && teammate != actor.Id => HandGesture.Revive,
            _ => (HandGesture?)null
        };
        if (gesture is not { } played) return;

        // A new gesture overwrites one still in progress and restarts its timer.
        _handGesture = played;
        _gestureActorId = actor.Id;
        _gestureDuration = played == HandGesture.Brace ? 0.72f
            : played == HandGesture.Revive ? 0.68f
            : played == HandGesture.SlideUnderBed ? 0.6f : 0.52f;
        _gestureRemaining = _gestureDuration;

        // A receiving hand turns toward the giver's current position if the giver exists; every
        // other gesture aims at the incident position.
        System.Numerics.Vector2 target = played == HandGesture.ReceiveRelic
            && incident.SourceActorId is Guid sourceId
            && state.Actors.TryGetValue(sourceId, out var source) ? source.Position : incident.Position;
        var offset = target - actor.Position;
        // This takes the yaw-rotated x component of the offset as the side. It is clamped to
        // ±0.75, and with the later 0.34 scale the hand shifts at most 0.255 sideways.
        float side = offset.X * MathF.Cos(_yaw) - offset.Y * MathF.Sin(_yaw);
        _gestureSide = Math.Clamp(side, -0.75f, 0.75f);
    }
    /// <summary>
    /// A handoff counts only with an active ritual, two different actors both present, and a Detail
    /// that matches exactly, by ordinal equality, the sentence built for some relic kind.
    /// </summary>
    static bool IsConfirmedRelicHandoff(GameState state, WorldIncident incident)
        => state.Ritual is { } ritual && incident.SourceActorId is Guid giverId
            && incident.TargetActorId is Guid recipientId && giverId != recipientId
            && state.Actors.TryGetValue(giverId, out var giver)
            && state.Actors.TryGetValue(recipientId, out var recipient)
            && ritual.Relics.Any(relic => incident.Detail == $"{giver.DisplayName} passed the {RitualRules.RelicName(relic.Kind)} to {recipient.DisplayName}.");
    void UpdateFirstPersonHands(ActorState actor, float delta)
    {
        // The timer counts down and stops at zero.
        _gestureRemaining = MathF.Max(0, _gestureRemaining - delta);
        bool inFirstPerson = actor.Team == Team.Hider && actor.CanAct && !_sessionPanel.Visible && !_menu.Visible;
        // Arms are built only once first-person view is needed, and rebuilt when the appearance
        // changes. The old nodes are queued for freeing first.
        if (inFirstPerson && (_flashlightHand is null || _handAppearance != actor.Appearance))
        {
            _flashlightHand?.QueueFree();
            _actionHand?.QueueFree();
            _handAppearance = actor.Appearance;
            _flashlightHand = BuildFirstPersonArm(actor.Appearance, true);
            // The gripping arm rides on the held flashlight with a fixed pose. The action arm
            // hangs off the camera and is placed every frame below.
            _heldFlashlight.AddChild(_flashlightHand);
            _flashlightHand.Position = new Vector3(0.015f, -0.068f, 0.046f);
            _flashlightHand.Rotation = new Vector3(0.64f, 0.05f, 0.27f);
            _actionHand = BuildFirstPersonArm(actor.Appearance, false);
            _camera.AddChild(_actionHand);
        }
        if (_flashlightHand is null || _actionHand is null) return;

        _flashlightHand.Visible = inFirstPerson;
        // For brace, relic, revive and bed gestures, camera shake scales the motion, and a shake
        // of 0 hides the hand entirely. Other gestures use 1.
        float shake = _handGesture is HandGesture.Brace or HandGesture.GiveRelic or HandGesture.ReceiveRelic
            or HandGesture.Revive or HandGesture.SlideUnderBed ? _cameraShake : 1f;
        // A gesture only shows for the actor it was started for.
        _actionHand.Visible = inFirstPerson && _gestureActorId == actor.Id && _gestureRemaining > 0 && shake > 0;
        if (!_actionHand.Visible) return;

        // Progress runs from 0 to 1 over the gesture; with duration 0.52 and 0.26 s left it is
        // 0.5. For a default gesture that gives phase SmoothStep(0,0.42,0.5)=1 times
        // (1-SmoothStep(0.58,1,0.5))=1.
        float progress = 1f - _gestureRemaining / _gestureDuration;
        var (enter, recover) = _handGesture switch
        {
            HandGesture.Shove => (0.22f, 0.34f),
            HandGesture.Brace => (0.25f, 0.73f),
            HandGesture.Revive => (0.36f, 0.67f),
            HandGesture.SlideUnderBed => (0.22f, 0.57f),
            _ => (0.42f, 0.58f)
        };
        // The hand eases in over the progress range 0 to enter and eases out from recover to 1. A
        // shove uses 0.9 as its end point instead of 1.
        float phase = Mathf.SmoothStep(0, enter, progress)
            * (1 - Mathf.SmoothStep(recover, _handGesture == HandGesture.Shove ? 0.9f : 1f, progress));
        phase *= shake;
        // Pulse rises from 0 to 1 between progress 0.33 and 0.64. It drives the bolt's ±0.0325
        // sideways slide and the revive and default rotations.
        float pulse = Mathf.SmoothStep(0.33f, 0.64f, progress);
        // The holding pose lies low and out of view, so phase 0 hides the motion at both ends.
        var holdingPose = _handGesture == HandGesture.SlideUnderBed
            ? new Vector3(-0.31f, -0.13f, -0.38f) : new Vector3(-0.37f, -0.61f, -0.44f);
        float lateral = _gestureSide * 0.34f;
        var rest = new Vector3(0.04f + lateral, -0.185f, -0.67f);
        var target = _handGesture switch
        {
            HandGesture.Flashlight => new Vector3(0.25f, -0.29f, -0.66f),
            HandGesture.Shove => rest + new Vector3(0.04f, 0.04f, -0.14f),
            HandGesture.Bolt => rest + new Vector3((pulse - 0.5f) * 0.065f, 0, 0),
            HandGesture.Brace => new Vector3(-0.11f + lateral, -0.16f, -0.83f),
            HandGesture.GiveRelic => new Vector3(0.06f + lateral, -0.31f, -0.79f),
            HandGesture.ReceiveRelic => new Vector3(-0.1f + lateral, -0.27f, -0.7f),
            HandGesture.Revive => new Vector3(0.02f + lateral, -0.39f + pulse * 0.11f, -0.72f),
            HandGesture.SlideUnderBed => new Vector3(-0.17f + lateral, -0.105f, -0.51f),
            _ => rest
        };
        _actionHand.Position = holdingPose.Lerp(target, phase);
        // Rotations scale with phase so they return to zero at the ends, except the default Y
        // term, which follows only pulse.
        _actionHand.Rotation = _handGesture switch
        {
            HandGesture.Brace => new Vector3(0.22f, 0.08f, -0.21f) * phase,
            HandGesture.GiveRelic => new Vector3(1.04f, 0.27f, -0.54f) * phase,
            HandGesture.ReceiveRelic => new Vector3(1.15f, -0.39f, -0.38f) * phase,
            HandGesture.Revive => new Vector3(0.86f - pulse * 0.27f, 0.1f, -0.24f) * phase,
            HandGesture.SlideUnderBed => new Vector3(0.92f, 0.08f, -0.14f) * phase,
            _ => new Vector3(0.78f * phase, 0.2f + pulse * 0.49f, (-0.26f + pulse * 0.41f) * phase)
        };
    }
    /// <summary>
    /// Builds a hidden arm: a sleeve, a palm, four fingers and a thumb. UpdateFirstPersonHands
    /// controls visibility.
    /// </summary>
    static Node3D BuildFirstPersonArm(PlayerAppearance appearance, bool gripping)
    {
        var root = new Node3D { Visible = false };
        var (skin, _) = SkinColors(appearance.SkinTone);
        var material = MakeMaterial(skin.Darkened(0.14f), roughness: 0.73f);
        var sleeve = ClothMaterial(CoatColor(appearance.Coat));
        AddSculpted(root, "Sleeve", "first-person-sleeve", 0.33f, [new Vector3(0, 0.065f, 0.058f), new Vector3(0.35f, 0.057f, 0.051f), new Vector3(0.75f, 0.043f, 0.038f), new Vector3(1, 0.032f, 0.029f)],
            sleeve, new Vector3(0, -0.33f, 0), 0.007f, SculptShape.Garment, 0f, 1f);
        AddEllipsoid(root, new Vector3(0, 0.027f, 0), new Vector3(0.036f, 0.056f, 0.022f), material);
        for (int index = 0; index < 4; index++)
        {
            // Fingers sit at x = -0.02625, -0.00875, 0.00875 and 0.02625. The outer two are
            // shorter, with radius 0.045 against 0.056.
            float x = (index - 1.5f) * 0.0175f;
            float radius = index is 0 or 3 ? 0.045f : 0.056f;
            // Gripping curls run from 0.76 to 0.97 radians and open ones from 0.2 to 0.335,
            // increasing toward the fourth finger.
            float curl = gripping ? 0.76f + index * 0.07f : 0.2f + index * 0.045f;
            AddEllipsoid(root, new Vector3(x, 0.065f + radius * 0.36f, -0.009f), new Vector3(0.009f, radius * 0.65f, 0.011f), material, rotation: new Vector3(-curl, 0, x * 3));
            // Keep the first-person hand as sculpted as the avatar while keeping
            // the added detail subtle near the camera: blunt, outcurled tips.
            if (gripping)
                AddEllipsoid(root, new Vector3(x, 0.065f + radius * 0.44f, -0.029f), new Vector3(0.008f, radius * 0.39f, 0.009f), material, rotation: new Vector3(-1.35f, 0, x * 3));
        }
        // The thumb mirrors sides between the gripping and open hand.
        AddEllipsoid(root, new Vector3(gripping ? -0.036f : 0.036f, 0.036f, -0.006f), new Vector3(0.013f, 0.038f, 0.015f), material,
            rotation: new Vector3(-0.5f, 0, gripping ? 0.58f : -0.58f));
        // Shadows are turned off only for direct MeshInstance3D children of the root.
        foreach (var mesh in root.GetChildren(false).OfType<MeshInstance3D>()) mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return root;
    }
    void BuildFlareHud(CanvasLayer layer)
    {
        // This makes a full-screen tint whose alpha is amount, brightest at the slightly widened
        // centre and falling off exponentially. Reduced glare scales the colour to 22%.
        _flareAfterimageMaterial = new ShaderMaterial { Shader = new Shader { Code = """
            shader_type canvas_item;
            render_mode unshaded;
            uniform float amount = 0.0;
            uniform bool reduced_glare = false;
            void fragment() {
                float center = exp(-5.0 * length((UV - 0.5) * vec2(1.2, 1.0)));
                vec3 afterimage = mix(vec3(0.08, 0.061, 0.048), vec3(0.43, 0.34, 0.25), center);
                COLOR = vec4(afterimage * (reduced_glare ? 0.22 : 1.0), amount);
            }
            """ } };
        // The overlay covers a fixed 1280×720 area and ignores the mouse.
        _flareAfterimage = new() { Size = new Vector2(1280, 720), MouseFilter = Control.MouseFilterEnum.Ignore, Material = _flareAfterimageMaterial, Visible = false };
        layer.AddChild(_flareAfterimage);
        _flareBlindNotice = CreateHudLabel(layer, new Vector2(440, 492), new Vector2(400, 30), 16, new Color("#e0ccc0"));
        _flareBlindNotice.HorizontalAlignment = HorizontalAlignment.Center;
        _flareBlindNotice.Hide();
    }
    void PresentFlares(GameState state, ActorState local)
    {
        // This returns only an unexpired flare with the given id.
        FlareState? FindFlare(int id)
        {
            foreach (var item in state.Flares) if (item.Id == id && item.ExpiresAtTick > state.Tick) return item;
            return null;
        }
        int tickRate = _simulation!.Config.TickRate;
        // Index 0 of the flare node array is never used.
        for (int id = 1; id < _flareNodes.Length; id++)
        {
            var flare = FindFlare(id);
            var node = _flareNodes[id];
            // A node is freed whenever its stored state no longer equals the current flare,
            // including expiry, and it is rebuilt below if the flare still burns.
            if (node is not null && flare != node.State) { node.Root.QueueFree(); node = _flareNodes[id] = null; }
            if (flare is null) continue;
            node ??= _flareNodes[id] = BuildFlareVisual(flare.Value);
            // The clamp means a flare dims only in its last second. At 30 ticks per second with 15
            // ticks left, remaining is 0.5, and energy is 2.25, or 0.8 with reduced flashes.
            float remaining = Mathf.Clamp((float)(flare.Value.ExpiresAtTick - state.Tick) / tickRate, 0, 1);
            node.Light.LightEnergy = (_reduceFlashes ? 1.6f : 4.5f) * remaining;
            node.Glow.Transparency = 1f - remaining * (_reduceFlashes ? 0.45f : 1f);
            // The light only shines on the storey the flare burns on.
            node.Light.Visible = local.Floor == flare.Value.Floor;
        }
        // Blindness applies only to the haunted team, and the overlay hides while a menu or the
        // session panel is open.
        float blindSeconds = (float)(local.BlindedUntilTick - state.Tick) / tickRate;
        bool blinded = local.Team == Team.Haunted && blindSeconds > 0f
            && !_sessionPanel.Visible && !_menu.Visible;
        _flareAfterimage.Visible = _flareBlindNotice.Visible = blinded;
        if (blinded)
        {
            // Alpha ramps up over the first 0.52 s of remaining blindness and holds at 0.97 beyond
            // that.
            _flareAfterimageMaterial.SetShaderParameter("amount", Mathf.SmoothStep(0f, 0.52f, blindSeconds) * 0.97f);
            _flareAfterimageMaterial.SetShaderParameter("reduced_glare", _reduceFlashes);
            // Seconds round up, so 1.2 s shows as "2s".
            _flareBlindNotice.Text = $"BLINDED  ·  {MathF.Ceiling(blindSeconds):0}s";
        }
    }
}
