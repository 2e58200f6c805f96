/*
 * Turns hunter signature incidents into sound and short visual effects, and also handles the
 * hunter speed slider, gameplay input queuing and the frame-rate cap. Fixture rattles record
 * motion in `_signatureDoorMotion` and `_signatureFurnitureMotion`, which
 * `AdvanceSignatureFixtureMotion` ages every frame and `ApplySignatureJambMotion` reads for doors.
 * Positional sounds pass through `AcousticRules.Propagation`, so floors and distance can lower or
 * mute them. Wraith veils and doll gaze reflections change actor nodes directly, keeping the prior
 * mesh settings so `RestoreVeil` and `ResetHunterSignaturePresentation` can undo them. Input
 * handling only sets queued flags and values for later reading.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Starts visual motion only for a viewer who is close and can see the fixture, but still plays
    /// the contact sound, which acoustic propagation may attenuate or mute.
    /// </summary>
    private void PresentFixtureRattle(
        GameState state,
        ActorState viewer,
        RattledFixture fixture,
        WorldIncident incident)
    {
        // The squared distance is compared with 14² = 196, which avoids a square root, so a viewer
        // 13 units away on the same floor qualifies.
        var nearby = viewer.Floor == fixture.Floor
            && System.Numerics.Vector2.DistanceSquared(viewer.Position, fixture.Position)
                < 14f * 14f
            && HunterFixtureRattleRules.CanSeeFixture(
                   state.House, viewer.Position, fixture);
        // Furniture keeps this sound height, while doors and chains replace it.
        var height = 0.95f;
        AudioStream contactSound;
        Vector3 origin;
        switch (fixture.Kind)
        {
        case RattledFixtureKind.Door:
            if (nearby)
                _signatureDoorMotion[fixture.Id] = (0f, 1f);
            height = 1.43f;
            // `??=` builds the stream on first use and then reuses the cached one.
            contactSound = _signatureLatch
                ??= HorrorAudio.LatchRattle();
            break;
        case RattledFixtureKind.Chain:
            if (nearby)
                ObserveChainIncident(incident);
            height = 2.37f;
            contactSound = _fixtureChainRattle
                ??= HorrorAudio.HangingChain();
            break;
        default:
            if (nearby && _propNodes.TryGetValue(
                    fixture.Id, out var furniture))
            {
                // When a prop is already wobbling, it goes back to its rest pose and age 0, so the
                // new rattle starts from rest and does not stack offsets.
                if (_signatureFurnitureMotion.TryGetValue(
                        fixture.Id, out var motion))
                {
                    ResetFixtureRattleTransform(motion);
                    motion.Age = 0f;
                }
                else
                {
                    _signatureFurnitureMotion.Add(
                        fixture.Id,
                        new FixtureRattleVisual(furniture));
                }
            }
            // If the house has no layout, propKind is null, so the prop counts as non-metal and
            // plays the cupboard sound.
            var propKind = state.House.Layout?.Props
                .FirstOrDefault(prop => prop.Id == fixture.Id).Kind;
            var metal = propKind is HousePropKind.MedicineCabinet or
                HousePropKind.MetalShelf or
                HousePropKind.KitchenRange;
            contactSound = metal
                ? _fixtureMetalRattle
                    ??= HorrorAudio.ShutterImpact()
                : _fixtureWoodRattle
                    ??= HorrorAudio.CupboardImpact();
            break;
        }
        origin = SpatialPosition(
            fixture.Position,
            fixture.Floor,
            height);
        // A rendered door uses its Seat position as the sound origin, replacing the computed
        // position and height.
        if (fixture.Kind == RattledFixtureKind.Door && _doorNodes
                .TryGetValue(fixture.Id, out var renderedDoor))
            origin = renderedDoor.Seat;
        // An answer rattle uses a double knock instead, and hiders within earshot (9 units, same
        // floor) also see the advice text.
        if (incident.Detail == "FixtureAnswer")
        {
            contactSound = _fixtureAnswer ??= HorrorAudio.FixtureDoubleKnock();
            HearSignatureAdvice(
                state,
                viewer,
                fixture.Floor,
                fixture.Position,
                9f,
                "Two knocks. Check what moved before leaving cover.");
        }
        // Pitch steps with the tick: tick 10 gives 10 % 7 = 3, so .78 + 3 × .027 = .861, and the
        // range runs from .78 to .942.
        PlaySignatureAt(
            state,
            viewer,
            fixture.Floor,
            fixture.Position,
            origin,
            contactSound,
            -5.8f,
            .78f + incident.Tick % 7 * .027f,
            18f);
    }

    /// <summary>
    /// Plays the veil dash as a dust burst and a breath sound at the dash position.
    /// </summary>
    private void PresentVeilDash(
        GameState state,
        ActorState viewer,
        int floor,
        WorldIncident incident)
    {
        // The dashing actor always sees its own effect, while other viewers need the same floor
        // and a room-scare sighting within 13 units.
        if (viewer.Floor != floor
            || (incident.SourceActorId != viewer.Id
                && !RoomScareRules.CanSeeRoomScare(
                    state, viewer, floor, incident.Position, 13f)))
            return;
        var origin = SpatialPosition(
            incident.Position, floor, 0.22f);
        // One emitter is created and reused for every dash, and it is rebuilt only if the node was
        // freed.
        if (_veilWake is null || !GodotObject.IsInstanceValid(_veilWake))
        {
            _veilWake = CreateDoorDustBurst();
            _veilWake.Name = "VeilFootfall";
            _veilWake.Amount = 12;
            _veilWake.Lifetime = .44;
            _veilWake.Gravity = Vector3.Up * .29f;
            _veilWake.InitialVelocityMax = 1.38f;
            _houseRoot.AddChild(_veilWake);
        }
        // Without a known source actor, facing falls back to +Y, so the dust goes toward −Z.
        var facing = incident.SourceActorId is { } sourceId
                && state.Actors.TryGetValue(sourceId, out var source)
            ? source.Facing
            : System.Numerics.Vector2.UnitY;
        _veilWake.Position = origin;
        // The particles head opposite the source's facing, with the 2D Y axis mapped onto 3D Z and
        // a slight upward tilt.
        _veilWake.Direction = new Vector3(
            -facing.X, .14f, -facing.Y);
        // Seeding from the tick gives the same incident tick the same particle pattern, for
        // example tick 3 always uses seed 321.
        _veilWake.Seed = (uint)(incident.Tick * 107);
        // Restarting replays the burst from the start even if the previous burst is still
        // emitting.
        _veilWake.Restart(true);
        PlaySignatureAt(
            state,
            viewer,
            floor,
            incident.Position,
            origin,
            _signatureVeil ??= HorrorAudio.Breath(),
            -13f,
            .68f,
            13f);
    }

    private void PresentListenSignature(WorldIncident incident)
    {
        // Plays only when the local actor is both source and target, and never on a headless
        // display.
        if (DisplayServer.GetName() == "headless"
            || incident.SourceActorId != _localActorId
            || incident.TargetActorId != _localActorId)
            return;
        PlayInteraction(
            _signatureListen ??= HorrorAudio.Breath(),
            pitch: 0.86f,
            volume: -15f);
    }

    /// <summary>
    /// Volume drops by the propagation loss, so a base of −5.8 dB with 6 dB of loss plays at −11.8
    /// dB, and inaudible paths play nothing.
    /// </summary>
    private void PlaySignatureAt(
        GameState state,
        ActorState viewer,
        int floor,
        System.Numerics.Vector2 position,
        Vector3 source,
        AudioStream stream,
        float volume,
        float pitch,
        float range,
        float offset = 0f)
    {
        var acoustics = AcousticRules.Propagation(
            state.House,
            viewer.Floor,
            viewer.Position,
            floor,
            position,
            range);
        if (!acoustics.IsAudible)
            return;
        PlaySpatialContactSound(
            stream,
            AcousticOrigin(acoustics, source),
            AcousticBus(acoustics),
            volume - acoustics.TotalLossDb,
            pitch,
            offset);
    }

    private void HearSignatureAdvice(
        GameState state,
        ActorState viewer,
        int floor,
        System.Numerics.Vector2 position,
        float range,
        string advice)
    {
        // Only hiders on the same floor with an audible propagation path get the text hint.
        if (viewer.Team == Team.Hider && viewer.Floor == floor
            && AcousticRules.Propagation(
                   state.House,
                   viewer.Floor,
                   viewer.Position,
                   floor,
                   position,
                   range).IsAudible)
            ShowActionFeedback(advice);
    }

    /// <summary>
    /// Puts every wobbling prop back to rest but leaves the dictionary entries in place.
    /// </summary>
    private void RestoreSignatureFixturePose()
    {
        foreach (var motion in _signatureFurnitureMotion.Values)
            ResetFixtureRattleTransform(motion);
    }

    private static void ResetFixtureRattleTransform(
        FixtureRattleVisual motion)
    {
        // The rest pose is written back only while the node still carries the transform this code
        // applied, so a node moved by something else keeps its new transform. Rest is cleared in
        // every case.
        if (motion.Rest is { } rest
            && GodotObject.IsInstanceValid(motion.Node)
            && motion.Node.Transform == motion.Applied)
            motion.Node.Transform = rest;
        motion.Rest = null;
    }

    /// <summary>
    /// Ages both motion tables by delta, drops entries at 0.9 s (where the wave fade ends), and
    /// applies the furniture wobble.
    /// </summary>
    private void AdvanceSignatureFixtureMotion(float delta)
    {
        // `ToArray` takes a snapshot because entries are replaced or removed during the loop.
        if (_signatureDoorMotion.Count > 0)
            foreach (var (doorId, motion) in _signatureDoorMotion.ToArray())
            {
                var age = motion.Age + delta;
                if (age >= 0.9f)
                    _signatureDoorMotion.Remove(doorId);
                else
                    _signatureDoorMotion[doorId] = (age, motion.Strength);
            }
        if (_signatureFurnitureMotion.Count == 0)
            return;
        foreach (var (propId, motion) in _signatureFurnitureMotion.ToArray())
        {
            motion.Age += delta;
            // An entry is also dropped when its node was freed, so a later frame never touches a
            // dead node.
            if (motion.Age >= 0.9f
                || !GodotObject.IsInstanceValid(motion.Node))
            {
                _signatureFurnitureMotion.Remove(propId);
                continue;
            }
            var wave = SignatureRattleWave(motion.Age);
            // If the node still shows last frame's wobble, the stored rest is reused. Otherwise
            // the node was moved elsewhere and its current transform becomes the new rest.
            var current = motion.Rest is { } rest
                && motion.Node.Transform == motion.Applied
                    ? rest
                    : motion.Node.Transform;
            // Records the rest pose from before any wobble so ResetFixtureRattleTransform can
            // put it back. The offset is stacked on that pose rather than replacing it.
            motion.Rest = current;
            // A wave of .76 gives about .018 rad of yaw, .021 rad of pitch and a .0053 lift, and
            // `Abs` keeps the lift upward on both swings.
            motion.Applied = new Transform3D(
                new Basis(Vector3.Up, wave * .024f)
                    * new Basis(Vector3.Right, wave * .027f)
                    * current.Basis,
                current.Origin
                    + Vector3.Up * (MathF.Abs(wave) * .007f));
            motion.Node.Transform = motion.Applied;
        }
    }

    /// <summary>
    /// Decaying shake: a 32 rad/s sine damped by e^(-5.4·age) and faded out between 0.56 s and
    /// 0.9 s. At age 0.05 the sine of 1.6 is about 1.0 and e^-0.27 is about
    /// 0.76, so the wave is about 0.76. At age 0 it is 0, so each rattle starts from the rest pose.
    /// </summary>
    private static float SignatureRattleWave(float age)
        => MathF.Sin(age * 32f)
            * MathF.Exp(-age * 5.4f)
            * (1f - SmoothRange(age, .56f, .9f));

    private void ApplySignatureJambMotion(
        DoorState door,
        ref float knobTurn,
        ref float strikeOffset)
    {
        // Fallen, sealed and haunt-sealed doors never wobble, and an open door wobbles only while
        // its deadbolt rule is active.
        if (door.HasFallen || door.IsSealed
            || HauntSealRules.IsActive(door)
            || door.IsOpen && !DeadboltRules.IsActive(door)
            || !_signatureDoorMotion.TryGetValue(door.Id, out var motion))
            return;
        // With strength 1 and a wave of .76, the knob turns an extra .40 and the strike shifts
        // .0076.
        var wave = SignatureRattleWave(motion.Age) * motion.Strength;
        knobTurn += wave * .52f;
        strikeOffset += wave * .01f;
    }

    private void PresentSignatureActor(
        GameState state,
        ActorState actor,
        Node3D node)
    {
        // A veiled wraith's meshes turn translucent without shadows, and their earlier values are
        // saved once per node.
        if (actor.HunterArchetype == HunterArchetype.Wraith)
        {
            var veiled = HunterSignatureRules.IsVeiled(state, actor);
            // An entry tied to a different node is not treated as current, so a veiled actor is
            // captured again from the new node.
            if (_veilVisuals.TryGetValue(actor.Id, out var visual)
                && ReferenceEquals(visual.Root, node))
            {
                if (!veiled)
                {
                    RestoreVeil(visual);
                    _veilVisuals.Remove(actor.Id);
                }
                return;
            }
            if (!veiled)
                return;
            // Searches recursively for every `MeshInstance3D` below the node, including ones
            // without an owner.
            var meshes = node.FindChildren("*", "MeshInstance3D", true, false)
                .Cast<MeshInstance3D>()
                .ToArray();
            _veilVisuals[actor.Id] = new VeilVisual(
                node,
                meshes.Select(mesh => (
                    mesh,
                    mesh.Transparency,
                    mesh.CastShadow)).ToArray());
            foreach (var mesh in meshes)
            {
                mesh.Transparency = .74f;
                mesh.CastShadow =
                    GeometryInstance3D.ShadowCastingSetting.Off;
            }
        }
        else if (actor.HunterArchetype == HunterArchetype.PorcelainDoll
            && node.GetNodeOrNull<Node3D>("Head") is { } head)
        {
            var reflection = head.GetNodeOrNull<Node3D>("GazeReflection");
            // Takes the first actor gaze-locked by this doll whose lock is still running and who
            // is on the doll's floor.
            var target = state.Actors.Values.FirstOrDefault(target =>
                target.GazeLockSourceId == actor.Id
                && target.GazeLockUntilTick > state.Tick
                && target.Floor == actor.Floor);
            if (target is null)
            {
                reflection?.Hide();
                return;
            }
            // The reflection node and its two small eye spheres, one per side at ±.036, are built
            // once under the head and then only shown or hidden.
            if (reflection is null)
            {
                reflection = new Node3D { Name = "GazeReflection" };
                head.AddChild(reflection);
                var material = MakeMaterial(
                    new Color("#BDB39B"), .48f, null, 1f, .32f, 0f);
                var eyeMesh = new SphereMesh
                {
                    Radius = .009f,
                    Height = .018f,
                    RadialSegments = 8,
                    Rings = 5
                };
                foreach (var side in new[] { -1f, 1f })
                    AddPrimitive(
                        reflection,
                        eyeMesh,
                        new Vector3(
                            side * .036f,
                            .034f,
                            -.111f),
                        material).CastShadow =
                        GeometryInstance3D.ShadowCastingSetting.Off;
            }
            reflection.Show();
            // At 30 ticks/s with 15 ticks remaining, 15 / 31.5 ≈ .476 gives progress .524 and
            // scale ≈ 1.09. Once the lock is ready, the scale holds at 1.3.
            var ticksRemaining = target.GazeLockReadyTick
                - state.Tick;
            var progress = 1
                - Math.Clamp(
                    ticksRemaining
                        / (1.05f
                            * _simulation.Config.TickRate),
                    0f,
                    1f);
            var scale = ticksRemaining > 0
                ? Mathf.Lerp(.5f, 1.63f, progress)
                : 1.3f;
            foreach (var feature in reflection.GetChildren(false)
                         .OfType<Node3D>())
                feature.Scale = Vector3.One * scale;
        }
    }

    /// <summary>
    /// Poses are restored before the tables are cleared, otherwise wobbling furniture would keep
    /// its last offset.
    /// </summary>
    private void ResetHunterSignaturePresentation()
    {
        RestoreSignatureFixturePose();
        _signatureFurnitureMotion.Clear();
        _signatureDoorMotion.Clear();
        _wraithLandTicks.Clear();
        if (_veilWake is { } veilWake
            && GodotObject.IsInstanceValid(veilWake))
            veilWake.Emitting = false;
        if (_ceilingDropDust is { } ceilingDust
            && GodotObject.IsInstanceValid(ceilingDust))
            ceilingDust.Emitting = false;
        foreach (var visual in _veilVisuals.Values)
            RestoreVeil(visual);
        foreach (var player in _doorContactVoices)
            if (GodotObject.IsInstanceValid(player))
                player.Stop();
        _veilVisuals.Clear();
    }

    /// <summary>
    /// Writes back each saved transparency and shadow setting, skipping meshes that have been
    /// freed.
    /// </summary>
    private static void RestoreVeil(VeilVisual veil)
    {
        foreach (var saved in veil.Meshes)
            if (GodotObject.IsInstanceValid(saved.Mesh))
            {
                saved.Mesh.Transparency = saved.Transparency;
                saved.Mesh.CastShadow = saved.ShadowCasting;
            }
    }

    private void BuildSoloHunterSpeedSlider(
        Control parent,
        Vector2 position,
        float width)
    {
        // If loading fails, the config stays empty and `GetValue` returns the default of 1, while
        // `IsFinite` replaces a saved NaN or infinity with 1.
        var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        var saved = (float)settings.GetValue(
            "gameplay",
            "solo_hunter_speed",
            1f);
        _soloHunterSpeed = AddHunterSpeedSlider(
            parent,
            position,
            width,
            float.IsFinite(saved) ? saved : 1f);
    }

    private static HSlider AddHunterSpeedSlider(
        Node parent,
        Vector2 position,
        float width,
        float initial)
    {
        // The clamp keeps the start value inside the slider's .65–1.35 range, for example 2.0
        // becomes 1.35 and shows as 135%.
        var value = Math.Clamp(
            initial,
            .65f,
            1.35f);
        var caption = OnlineText(
            parent,
            $"HUNTER SPEED  {value:P0}",
            position,
            new Vector2(width, 22),
            14);
        var slider = new HSlider
        {
            Position = position + Vector2.Down * 28f,
            Size = new Vector2(width, 22),
            MinValue = .65f,
            MaxValue = 1.35f,
            Step = .05d,
            Value = value,
            TooltipText = "Changes the movement speed "
                + "of every hunter in this match."
        };
        // Live updates format the rounded percent, so .65 shows "65%".
        slider.ValueChanged += speed =>
            caption.Text = $"HUNTER SPEED  {Math.Round(speed * 100.0):0}%";
        parent.AddChild(slider);
        return slider;
    }

    /// <summary>
    /// Diagnostic, smoke-test and headless runs always use speed 1 and skip the save. Other runs
    /// write the slider value (1 if no slider exists) to settings and return it.
    /// </summary>
    private float GetSoloHunterSpeed()
    {
        var value = (float)(_soloHunterSpeed?.Value ?? 1d);
        if (DiagnosticCapture
            || OS.HasEnvironment("HORROR_TAG_RELEASE_SMOKE")
            || DisplayServer.GetName() == "headless")
            return 1f;
        var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        settings.SetValue(
            "gameplay",
            "solo_hunter_speed",
            value);
        settings.Save("user://settings.cfg");
        return value;
    }

    private bool TryQueueGameplayInput(InputEvent input)
    {
        // Input is left unconsumed unless the local actor exists and can act.
        if (_simulation?.State.Actors.GetValueOrDefault(_localActorId)
                is not { CanAct: true } actor)
            return false;
        if (input.IsActionPressed("exploration_map"))
        {
            _explorationMapRequested = !_explorationMapRequested;
            if (_explorationMapRequested)
                _explorationMap.ShowCurrentFloor();
            return true;
        }
        // Wheel up asks for the floor above and wheel down for the floor below, and the event
        // counts as handled only if the map accepts the change.
        if (input is InputEventMouseButton
            {
                Pressed: true,
                ButtonIndex: MouseButton.WheelUp
                    or MouseButton.WheelDown
            } map && _explorationMap.ChangeFloor(
                map.ButtonIndex == MouseButton.WheelUp ? 1 : -1))
            return true;
        if (input is InputEventJoypadButton
            {
                Pressed: true,
                ButtonIndex: JoyButton.DpadLeft or JoyButton.DpadRight
            } mapPad
            && _explorationMap.ChangeFloor(
                mapPad.ButtonIndex == JoyButton.DpadRight ? 1 : -1))
            return true;
        if (input.IsActionPressed("interact"))
        {
            var simulationState = _simulation.State;
            // Interact collects a credit cache only when no priority prompt is available.
            // Otherwise it queues a normal interaction.
            if (PriorityInteractionPrompt(simulationState, actor, "") == null
                && TryCollectCreditCache(simulationState, actor))
                return true;
            _interactQueued = true;
            return true;
        }
        // A slot of 0 means no slot action was pressed.
        var slot = ReadSlot(input);
        // For hiders, the first matching branch in this chain wins. For anyone else, slot n queues
        // ability n − 1, and `??=` keeps an ability already queued.
        if (actor.Team == Team.Hider)
        {
            // On a joypad, holding the reference button while pressing flashlight counts as crack
            // door. With no crackable door nearby, the chain goes on to the flashlight toggle.
            var joypadCrackDoor = input is InputEventJoypadButton
                && Input.IsActionPressed("show_reference")
                && input.IsActionPressed("flashlight");
            if ((input.IsActionPressed("crack_door") || joypadCrackDoor)
                && DoorInteractionRules.FindCrackableDoor(
                       _simulation.State,
                       actor) is not null)
                _queuedTeamwork = TeamworkAction.CrackDoor;
            else if (input.IsActionPressed("brace_door"))
                _queuedTeamwork = TeamworkAction.BraceDoor;
            else if (input.IsActionPressed("pass_item"))
                _queuedTeamwork = TeamworkAction.PassItem;
            else if (input.IsActionPressed("throw_prop"))
                _throwPropQueued = true;
            else if (input.IsActionPressed("drop_prop"))
                _dropPropQueued = true;
            else if (input.IsActionPressed("slam_door"))
                _doorSlamQueued = true;
            else if (input.IsActionPressed("flashlight"))
                _flashlightToggleQueued = true;
            else if (input.IsActionPressed("night_vision"))
                _nightVisionToggleQueued = true;
            else if (input.IsActionPressed("jump"))
                _jumpQueued = true;
            else if (HasPuzzleKeyContext(actor))
            {
                // During a puzzle, slots 1–3 become runes 0–2. Once six runes are queued, further
                // presses are consumed but not stored.
                if (slot is < 1 or > 3)
                    return false;
                if (_queuedRunes.Count < 6)
                    _queuedRunes.Enqueue((SealRune)(slot - 1));
            }
            else if (input.IsActionPressed("throw_flare"))
                _queuedTool ??= ToolKind.Flare;
            else if (slot == 5)
                _rattleQueued = true;
            else if (slot is >= 1 and <= 4)
                _queuedTool ??= (ToolKind)(byte)(slot - 1);
            else return false;
        }
        else if (slot != 0)
            _queuedAbility ??= (AbilityKind)(byte)(slot - 1);
        else
            return false;
        return true;
    }

    /// <summary>
    /// A pending interaction counts only if a puzzle door is found, because `&amp;&amp;` binds
    /// tighter than the surrounding `||`.
    /// </summary>
    private bool HasPuzzleKeyContext(ActorState actor)
        => actor.Team == Team.Hider
            && (actor.DoorPuzzleId.HasValue
                || actor.FusePuzzleFloor.HasValue
                || (_interactQueued
                    || _onlinePrediction.HasPendingInteraction)
                    && _simulation is { } simulation
                    && HauntSealRules.FindPuzzleDoor(
                           simulation.State,
                           actor) is not null);

    private static int ReadSlot(InputEvent input)
    {
        // If several slot actions match, the lowest number wins.
        for (var slot = 1; slot <= 7; slot++)
            if (input.IsActionPressed($"slot_{slot}"))
                return slot;
        return 0;
    }

    private static void ConfigureFrameRate()
    {
        // An unknown or below-30 rate falls back to 60, and the cap is clamped to 60–240: 144
        // stays 144, 50 becomes 60 and 360 becomes 240.
        var refreshRate = DisplayServer.ScreenGetRefreshRate();
        if (!float.IsFinite(refreshRate) || refreshRate < 30f)
            refreshRate = 60;
        Engine.MaxFps = Math.Clamp(
            (int)MathF.Round(refreshRate),
            60,
            240);
    }
}
