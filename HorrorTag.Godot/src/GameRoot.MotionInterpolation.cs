using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Moves the remote render clock each frame and trims old snapshots, so that GetActorRenderPose
    /// finds _remoteRenderTick between the first two snapshots.
    /// </summary>
    private void AdvanceOnlineMotion(double delta)
    {
        // The correction decays exponentially with time, independent of snapshots: its half-life
        // is ln 2 / 16, about 43 ms.
        _onlineCameraCorrection *= Mathf.Exp(-(float)delta * 16f);
        // With fewer than two snapshots there is nothing to interpolate between, so the clock does
        // not move.
        if (_simulation is null || _remoteMotion.Count < 2) return;

        var newestTick = _remoteMotion[^1].Tick;
        // Playback waits until the buffer spans at least 2.5 ticks: snapshots at ticks 100 and 102
        // are not enough, but 100 and 103 are. Nothing in this method resets the flag once it is
        // set.
        if (!_remoteClockStarted)
        {
            const double initialBufferTicks = 2.5;
            if (newestTick - _remoteMotion[0].Tick < initialBufferTicks) return;
            _remoteClockStarted = true;
        }
        // If rendering has fallen more than 8 ticks behind, it jumps to 2.5 behind instead of
        // catching up slowly.
        if (newestTick - _remoteRenderTick > 8)
            _remoteRenderTick = newestTick - 2.5;
        const double remoteBufferTicks = 2.5;
        // Positive when more than the 2.5-tick target is buffered. With newest 110 and render tick
        // 105 the error is 2.5, so the rate is 1.2, clamped to 1.15; at render tick 108.5 the
        // error is -1 and the rate is 0.92.
        var bufferError = newestTick - _remoteRenderTick - remoteBufferTicks;
        var playbackRate = Math.Clamp(1 + bufferError * 0.08,
            0.85,
            1.15);
        // Delta is capped at 0.1 s, so one long frame moves the clock at most 0.1 × TickRate ×
        // rate ticks. The clamp to the oldest and newest snapshots means the clock never
        // extrapolates.
        _remoteRenderTick = Math.Clamp(_remoteRenderTick
            + Math.Min(delta, 0.1) * _simulation.Config.TickRate * playbackRate,
            _remoteMotion[0].Tick, newestTick);
        // Drops the oldest snapshot once the render tick reaches the second one, always keeping at
        // least two.
        while (_remoteMotion.Count > 2 && _remoteRenderTick >= _remoteMotion[1].Tick)
            _remoteMotion.RemoveAt(0);
    }

    /// <summary>
    /// Remote actors online use the two oldest snapshots, local and offline actors use their
    /// fixed-step Before/After pair, and any actor without such data is drawn from live state.
    /// </summary>
    private ActorPose GetActorRenderPose(ActorState actor)
    {
        if (_simulation is null) return ReadActorPose(actor);
        if (_onlineClient is not null && actor.Id != _localActorId)
        {
            if (_remoteMotion.Count == 0) return ReadActorPose(actor);
            var remoteBefore = _remoteMotion[0];
            // When the older snapshot lacks the actor, or disagrees with live state on team,
            // hiding spot or pose visibility, live state is drawn so that change shows at once
            // instead of being blended.
            if (!remoteBefore.Actors.TryGetValue(actor.Id, out var from)
                || from.Team != actor.Team || from.HiddenSpotId != actor.HiddenSpotId
                || SpectatorVisibilityRules.HasPose(from) != SpectatorVisibilityRules.HasPose(actor))
                return ReadActorPose(actor);
            var before = ReadActorPose(from);
            // With one snapshot the older pose is held.
            if (_remoteMotion.Count == 1) return before;
            var remoteAfter = _remoteMotion[1];
            // The newer snapshot is checked only for presence and pose visibility. Team and hide
            // changes between the two snapshots are caught by PoseBreak.
            if (!remoteAfter.Actors.TryGetValue(actor.Id, out var to)
                || SpectatorVisibilityRules.HasPose(to) != SpectatorVisibilityRules.HasPose(actor))
                return ReadActorPose(actor);
            var after = ReadActorPose(to);
            // Snapshots at ticks 100 and 102 with the render tick at 101.5 give 0.75.
            var fraction = (float)Math.Clamp(
                (_remoteRenderTick - _remoteMotion[0].Tick)
                    / (remoteAfter.Tick - _remoteMotion[0].Tick),
                0, 1);
            // Across a break the pose snaps: the older pose is held until the fraction reaches 1,
            // then the newer one is shown.
            return PoseBreak(before, after)
                ? fraction < 1 ? before : after
                : InterpolatePose(before, after, fraction);
        }
        if (!_fixedMotion.TryGetValue(actor.Id, out var motion)) return ReadActorPose(actor);
        // Elapsed time inside the current step, in seconds (accumulator plus the physics fraction
        // divided by physics ticks per second), times TickRate. For example, 0.01 s plus 0.5/60 s
        // is 0.0183 s, which at 30 ticks/s gives 0.55.
        var amount = (float)Math.Clamp(
            (_accumulator + Engine.GetPhysicsInterpolationFraction() / Engine.PhysicsTicksPerSecond)
            * _simulation.Config.TickRate, 0, 1);
        return InterpolatePose(motion.Before, motion.After, amount);
    }

    /// <summary>
    /// The simulation's 2D X/Y become world X/Z, and height is base height plus vertical offset.
    /// Yaw is atan2(-x, -y), so facing (0, -1), which is world -Z, gives yaw 0.
    /// </summary>
    private ActorPose ReadActorPose(ActorState actor)
        => new(new Vector3(
                actor.Position.X,
                GetActorBaseHeight(actor) + actor.VerticalPosition,
                actor.Position.Y), MathF.Atan2(-actor.Facing.X, -actor.Facing.Y),
            actor.Team, actor.HiddenSpotId,
            actor.Condition == ActorCondition.Captured,
            actor.WraithCling);

    /// <summary>
    /// Any change of team, hide spot or captured state, or a foot move of more than 1.5 units (2.25
    /// squared), is shown as a snap rather than a blend.
    /// </summary>
    private static bool PoseBreak(ActorPose before, ActorPose after)
        => before.Team != after.Team || before.HideSpot != after.HideSpot
            || before.Captured != after.Captured
            || before.Feet.DistanceSquaredTo(after.Feet) > 2.25f;

    private static ActorPose InterpolatePose(ActorPose before, ActorPose after, float fraction)
    {
        // All fields except feet and yaw come from the newer pose. LerpAngle takes the short way
        // round, so 350° to 10° passes through 0°.
        var result = after with
        {
            Feet = before.Feet.Lerp(after.Feet, fraction),
            Yaw = Mathf.LerpAngle(before.Yaw, after.Yaw, fraction),
        };
        // Cling switches to the newer value at once when the cling surface differs, which includes
        // starting or ending a cling. Otherwise it switches only at 85% of the way.
        result = result with { WraithCling = before.WraithCling?.Surface != after.WraithCling?.Surface || fraction >= 0.85f
            ? after.WraithCling
            : before.WraithCling };
        return result;
    }

    /// <summary>
    /// Eye position for the local camera. Each call advances the bob phase and the smoothing
    /// fields, so it is meant to run once per rendered frame.
    /// </summary>
    private Vector3 GetLocalCameraPosition(ActorState actor, float delta)
    {
        var targetHeight = GetLocalEyeHeight(actor);
        // The network tick rarely lands on a rendered body height. Recording
        // the height with the hiding spot lets a concealment transition change
        // direction without inheriting a stale exponential target.
        _cameraEyeHeight = _cameraEyeHeight is { } heldHeight
            && _cameraHideSpot == actor.HiddenSpotId
            ? Mathf.Lerp(heldHeight, targetHeight, 1 - MathF.Exp(-delta * 14))
            : targetHeight;
        // Stored after the comparison above, so entering a different hide spot jumps straight to
        // the new height.
        _cameraHideSpot = actor.HiddenSpotId;
        // Gait is horizontal distance per tick converted to speed and divided by hider walk speed.
        // For example, 0.1 units per tick at 30 ticks/s is 3 units/s, and against a walk speed of
        // 2 that is 1.5, clamped to 1. It stays 0 when airborne, hidden, unable to act, or without
        // fixed-step motion.
        var gait = 0f;
        if (actor.CanAct && actor.VerticalPosition <= 0 && actor.HiddenSpotId is null
            && _simulation is not null
            && _fixedMotion.TryGetValue(actor.Id, out var motion))
        {
            var stride = motion.After.Feet - motion.Before.Feet;
            gait = Math.Clamp(new Vector2(stride.X, stride.Z).Length()
                * _simulation.Config.TickRate / _simulation.Config.HiderWalkSpeed, 0, 1);
        }
        // Frame-rate independent easing: at 60 fps, 1 - exp(-11/60) is about 0.17 of the gap per
        // frame.
        var gaitBlend = 1 - MathF.Exp(-delta * 11);
        _headBobBlend = Mathf.Lerp(_headBobBlend, gait, gaitBlend);
        // A real stride rhythm is a heel-forward gait, not a symmetric sine.
        // The 2:1 harmonic lands the downward footstep before the mid-pass.
        var cadence = actor.IsCrouching ? 4.4f : actor.IsSprinting ? 8.9f : 6.4f;
        // The phase advances by cadence radians per second scaled by the blend, so the rhythm
        // freezes when standing instead of restarting. It wraps at τ to keep the float small.
        _headBobPhase = (_headBobPhase + cadence * delta * _headBobBlend) % MathF.Tau;
        // Near a doorway the bob eases down to 32% of its size.
        _doorwayBobScale = Mathf.Lerp(_doorwayBobScale,
            _cameraNearDoorway ? 0.32f : 1f, 1 - MathF.Exp(-delta * 12));
        // Starts from the rendered feet so the camera stays on the drawn body.
        var anchored = GetActorRenderPose(actor).Feet;
        var grounded = actor.VerticalPosition <= 0 && !actor.IsInFallSequence
            && !actor.WraithCling.HasValue && actor.HiddenSpotId is null;
        var climbing = grounded && _simulation is { } sim
            && StairContactRules.FindFlight(sim.State.House,
                actor.Floor, actor.Position) is not null;
        // Filter only the head target while on a stair flight; the body pose
        // keeps its exact height.
        if (grounded && (climbing || _trackedStepHeight is not null))
        {
            // The held height eases toward the feet but is kept within 0.11 of them. With held at
            // 1.00 and feet jumping to 1.20, the lerp at 60 fps gives about 1.066, which the clamp
            // raises to 1.09.
            var target = Mathf.Clamp(_trackedStepHeight is { } held
                ? Mathf.Lerp(held, anchored.Y, 1 - MathF.Exp(-delta * 24))
                : anchored.Y, anchored.Y - 0.11f, anchored.Y + 0.11f);
            // Off a flight the filter stays active until it is within 0.003 of the feet, then
            // releases, so stepping off stairs does not snap the view.
            _trackedStepHeight = climbing || MathF.Abs(target - anchored.Y) > .003f ? target : null;
            if (_trackedStepHeight is not null) anchored.Y = target;
        }
        else _trackedStepHeight = null;
        // Bob is zero when not grounded, and on stairs it drops to 48%.
        var effect = _headBobBlend * _cameraShake
            * _doorwayBobScale * (grounded ? climbing ? 0.48f : 1f : 0);
        var verticalAmplitude = actor.IsCrouching ? 0.009f
            : actor.IsSprinting ? 0.049f : 0.021f;
        var lateralAmplitude = actor.IsCrouching ? 0.007f
            : actor.IsSprinting ? 0.027f : 0.013f;
        var phaseX = MathF.Sin(_headBobPhase);
        // Vertical motion repeats twice per phase cycle, once per footstep, while phaseX sways
        // once per stride. At phase 0 the vertical term is -0.63, its lowest point.
        var verticalPhase = -0.63f * MathF.Cos(2 * _headBobPhase)
            + 0.23f * MathF.Sin(4 * _headBobPhase);
        var bob = verticalPhase * verticalAmplitude * effect;
        // Roll follows the same side-to-side term as the lateral sway.
        _strideCameraRoll = phaseX * effect * (actor.IsSprinting ? .014f : .005f);
        // Facing rotated a quarter turn: facing (0, -1) gives (1, 0, 0), the camera's right.
        var side = new Vector3(-actor.Facing.Y, 0, actor.Facing.X);
        // _cameraEyeHeight was assigned above, so Value is present here.
        var camera = anchored + Vector3.Up * (_cameraEyeHeight.Value + bob)
            + side * (lateralAmplitude * phaseX * effect) + _onlineCameraCorrection;
        // While clinging, the camera is capped at 3.14 above the floor's base height.
        if (actor.WraithCling is not null)
            camera.Y = MathF.Min(camera.Y, actor.Floor * FloorHeight + 3.14f);
        return camera;
    }

    /// <summary>
    /// Adds a bonnet and the veil to the given head. The veil mesh is built once into
    /// _mourningVeilMesh and reused for every later head.
    /// </summary>
    private static void AddMournerVeil(Node3D head)
    {
        // The veil is an open cloth surface drawn from both sides; its hem
        // sways in the vertex shader.
        static Vector3 VeilPoint(float across, float drop)
        {
            // across 0..1 maps to about ±1.65 rad around the head. Ripple, hem variation and
            // radius all grow with drop, so the cloth flares and waves more toward the hem.
            var phase = (across - .5f) * 3.3f;
            var hangingWeight = MathF.Cos(phase * 17f - 1.5f * drop)
                * (.004f + .011f * drop);
            var hemWave = (MathF.Sin(phase * 8.4f) + MathF.Sin(phase * 17f) * .5f) * .024f;
            var radius = .166f + drop * .042f + hangingWeight;
            return new Vector3(MathF.Sin(phase) * radius,
                .13f - drop * (.52f + hemWave),
                -MathF.Cos(phase) * radius - .005f);
        }

        var veilMaterial = ClothMaterial(new Color("#252126"), .91f);
        AddSculpted(head, "Bonnet", "mourner-bonnet", .37f, new[]
        {
            new Vector3(0, .098f, .102f), new Vector3(.35f, .161f, .147f),
            new Vector3(.61f, .158f, .168f), new Vector3(.90f, .097f, .119f),
            new Vector3(1, .014f, .022f),
        }, veilMaterial, new Vector3(0, -.14f, .024f),
            .021f, SculptShape.Hood);
        if (_mourningVeilMesh is null)
        {
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);
            // 8 rows of 21 columns give 168 vertices, added row by row.
            for (var row = 0; row <= 7; row++)
            {
                for (var column = 0; column <= 20; column++)
                {
                    var across = column / 20f;
                    var drop = row / 7f;
                    tool.SetUV(new Vector2(across, drop));
                    tool.AddVertex(VeilPoint(across, drop));
                }
            }
            foreach (var index in RingIndices(7, 20, 1))
                tool.AddIndex(index);
            tool.GenerateNormals();
            // The vertex sway grows with UV.y squared, so the top stays attached to the bonnet.
            // Alpha is densest at the side edges and hem and never exceeds 0.86, and cull_disabled
            // draws both faces.
            var veilShader = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = @"shader_type spatial;
render_mode cull_disabled;
uniform sampler2D veil_weave : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
void vertex() {
    float loose_hem = UV.y * UV.y;
    VERTEX.z += sin(TIME * 2.19 + UV.x * 10.0) * loose_hem * 0.016;
}
void fragment() {
    float thread = texture(veil_weave, UV * vec2(2.0, 3.2)).r;
    float edge = smoothstep(0.24, 0.49, abs(UV.x - 0.5));
    float hem = smoothstep(0.84, 0.99, UV.y);
    ALBEDO = vec3(0.027, 0.020, 0.027) * (0.6 + thread * 0.65);
    ALPHA = clamp(0.30 + thread * 0.22 + edge * 0.35 + hem * 0.15, 0.0, 0.86);
    ROUGHNESS = 0.94;
    SPECULAR = 0.26;
}",
                },
            };
            // The weave texture is loaded once, together with the shared material.
            veilShader.SetShaderParameter("veil_weave",
                ResourceLoader.Load<Texture2D>("res://assets/polyhaven/rough_linen/albedo.jpg"));
            tool.SetMaterial(veilShader);
            _mourningVeilMesh = tool.Commit();
        }
        var garment = new MeshInstance3D { Name = "MourningVeil", Mesh = _mourningVeilMesh };
        // The extra margin keeps the swaying hem from being culled when its shader-displaced
        // vertices leave the mesh bounds.
        garment.ExtraCullMargin = .025f;
        garment.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        head.AddChild(garment);
    }

    /// <summary>
    /// Draws visible sprint tracks as pairs of prints in a single 96-instance MultiMesh, hiding it
    /// when the local actor is missing, cannot see footprints, or there are no tracks.
    /// </summary>
    private void PresentSprintFootprints(GameState state)
    {
        if (!state.Actors.TryGetValue(_localActorId, out var mourner)
            || !MournerRules.CanSeeFootprints(state, mourner)
            || state.SprintTracks.Count == 0)
        {
            _sprintTrackInstance?.Hide();
            return;
        }

        if (_sprintTrackInstance is null)
        {
            // Every print shares one pigment texture; only its instance
            // colour changes.
            var ink = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                Roughness = .94f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                AlbedoTexture = MakeTrackPigment(),
            };
            var marks = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = new QuadMesh
                {
                    Size = new Vector2(.105f, .24f),
                    Material = ink,
                },
                InstanceCount = 96,
            };
            _sprintTrackInstance = new MultiMeshInstance3D
            {
                Name = "SprintFootprints",
                Multimesh = marks,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(_sprintTrackInstance);
        }

        var mesh = _sprintTrackInstance.Multimesh;
        var tickRate = _simulation!.Config.TickRate;
        var enhanced = MournerRules.CanSeeTracks(state, mourner);
        // Opacity is (ticks left - hold) / fadeTicks. Enhanced sight fades over the full 8 seconds
        // with no hold. Normal sight holds nothing for 5 s and fades over 3 s: at 30 ticks/s, 200
        // ticks left gives (200 - 150) / 90 = 0.56, and 150 or fewer gives 0.
        var fadeTicks = (enhanced ? 8 : 3) * tickRate;
        var hold = 8 * tickRate - fadeTicks;
        var count = 0;
        // Tracks are stored in tick order. Start at the newest and stop at the
        // render budget so a gameplay-side backlog cannot multiply mesh work.
        for (var index = state.SprintTracks.Count - 1;
            index >= 0 && count < 95; index--)
        {
            var track = state.SprintTracks[index];
            if (!MournerRules.CanSeeFootprint(state, mourner, track, tickRate)) continue;

            var opacity = Math.Clamp(
                (float)(track.ExpiresAtTick - state.Tick - hold) / fadeTicks, 0f, 1f);
            if (opacity <= 0) continue;

            // The right of a track's direction is (direction.Y, -direction.X).
            var right = new System.Numerics.Vector2(track.Direction.Y, -track.Direction.X) * .092f;
            var leftCenter = track.Position + right;
            // The right print is also set back 0.62 along the direction, so the pair reads as a
            // stride.
            var rightCenter = track.Position - right
                - track.Direction * 0.62f;
            // Lays the quad flat (-90° about X), then yaws it with the same atan2 convention as
            // ReadActorPose.
            var basis = new Basis(Vector3.Right, -MathF.PI / 2)
                .Rotated(Vector3.Up,
                    MathF.Atan2(-track.Direction.X, -track.Direction.Y));
            WriteTrackPrint(track, leftCenter, basis, opacity);
            WriteTrackPrint(track, rightCenter, basis, opacity);
        }
        // Instances past count keep stale data from earlier frames, but they are not drawn.
        mesh.VisibleInstanceCount = count;
        _sprintTrackInstance.Visible = count > 0;

        void WriteTrackPrint(SprintTrack track, System.Numerics.Vector2 center, Basis basis, float opacity)
        {
            // Prints sit at a fixed height of 0.026, with simulation Y mapped to world Z.
            mesh.SetInstanceTransform(count, new Transform3D(basis,
                new Vector3(center.X, .026f, center.Y)));
            // The red channel separates tracks under enhanced sight (1) from normal ones (0.42).
            // The alpha carries the fade.
            mesh.SetInstanceColor(count++, new Color(enhanced ? 1 : .42f, 1, 1, opacity));
        }
    }

    /// <summary>
    /// Boot pigment is deliberately authored from one mathematical model and
    /// then applied to every footprint, so its silhouette never depends on a
    /// live rasterisation pass or reader-owned image asset path.
    /// </summary>
    private static Texture2D MakeTrackPigment()
    {
        // u spans about ±0.97 across the width and v runs 0..1 down the image. Heel and sole are
        // ellipses centred at v 0.77 and 0.31, each positive inside its ellipse.
        var image = Image.CreateEmpty(32, 64, false, Image.Format.Rgba8);
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 32; x++)
            {
                var u = (x - 15.5f) / 16f;
                var v = y / 63f;
                var heel = 1f - ((u + .03f) * (u + .03f) / .36f
                    + (v - .77f) * (v - .77f) / .0324f);
                var sole = 1f - ((u - .08f) * (u - .08f) / .59f
                    + (v - .31f) * (v - .31f) / .058f);
                // Rows where y mod 7 is 0 or 1 are dimmed to 53%, giving the brush streaks.
                var brushRow = y % 7 is >= 0 and <= 1 ? .53f : 1f;
                // Pigment is not a filled outline: a deterministic coarse
                // brush pattern erodes its interior.
                var grain = ((x * 1274126177 ^ y * 1892293) & 31) / 31f;
                // Multiplying by 2.6 before clamping turns the ellipse values into a soft rim
                // around a solid interior, and alpha alone carries the shape.
                var paint = Math.Clamp(MathF.Max(heel, sole) * 2.6f, 0, 1)
                    * brushRow * (.45f + grain * .55f);
                image.SetPixel(x, y, new Color(1, 1, 1, paint));
            }
        }
        return ImageTexture.CreateFromImage(image);
    }

    private void BuildNavigationSettings(CanvasLayer layer, ConfigFile configuration)
    {
        // Only an integer from 0 to 3 replaces the current preference. Other stored values keep
        // the default.
        var stored = configuration.GetValue("accessibility", NavigationAidSetting, 0);
        if (stored.VariantType == Variant.Type.Int
            && stored.AsInt64() is >= 0 and <= 3)
            _preferredNavigationAid = (NavigationAid)stored.AsInt64();
        _navigationEntry = OnlineButton(_settingsPanel!, "NAVIGATION AID",
            new Vector2(335, 624), new Vector2(160, 40), OpenNavigationSettings);
        _navigationPanel = new ColorRect { Name = "NavigationSettings",
            Color = new Color("#0c1113"), Size = new Vector2(1280, 720), Visible = false };
        layer.AddChild(_navigationPanel);
        StyleMenuHeading(OnlineText(_navigationPanel, "Navigation aid",
            new Vector2(165, 40), new Vector2(680, 57), 35));
        AddMenuRule(_navigationPanel, new Vector2(165, 103), new Vector2(950, 1));
        _navigationBack = OnlineButton(_navigationPanel, "BACK",
            new Vector2(961, 48), new Vector2(154, 42), CloseNavigationSettings);
        _navigationPicker = new OptionButton { Name = "NavigationAidPicker",
            Position = new Vector2(165, 143), Size = new Vector2(520, 46),
            TooltipText = "Navigation aid preference", FitToLongestItem = false };
        StyleMenuButton(_navigationPicker);
        _navigationPanel.AddChild(_navigationPicker);
        _navigationPicker.AddItem("Match default", (int)NavigationAid.MatchDefault);
        _navigationPicker.AddItem("Full map and objectives", (int)NavigationAid.Full);
        _navigationPicker.AddItem("Nearby", (int)NavigationAid.Nearby);
        _navigationPicker.AddItem("Explored rooms", (int)NavigationAid.Explored);
        // A new selection is saved immediately, with no confirm step.
        _navigationPicker.ItemSelected += _ =>
            SaveNavigationAid((NavigationAid)_navigationPicker.GetSelectedId());
        _navigationStatus = OnlineText(_navigationPanel, "",
            new Vector2(165, 212), new Vector2(850, 86), 18);
        _navigationStatus.Name = "NavigationAidStatus";
    }

    private void OpenNavigationSettings()
    {
        _settingsPanel!.Hide();
        RefreshNavigationSettings();
        _navigationPanel!.Show();
        (_navigationPicker!.Disabled
            ? _navigationBack! : (Control)_navigationPicker).GrabFocus();
    }

    private void CloseNavigationSettings()
    {
        _navigationPanel!.Hide();
        _settingsPanel!.Show();
        _navigationEntry!.GrabFocus();
    }

    /// <summary>
    /// Cancel first closes an open picker popup, then the panel. It marks the input handled in both
    /// cases.
    /// </summary>
    private bool TryCloseNavigationSettings(InputEvent input)
    {
        if (_navigationPanel?.Visible != true || !input.IsActionPressed("ui_cancel"))
            return false;
        if (_navigationPicker!.GetPopup().Visible)
        {
            _navigationPicker.GetPopup().Hide();
            _navigationPicker.GrabFocus();
        }
        else CloseNavigationSettings();
        GetViewport().SetInputAsHandled();
        return true;
    }

    private void SaveNavigationAid(NavigationAid selected)
    {
        // In a locked room the attempted change is rejected, and the picker is reset to the stored
        // preference.
        if (!AllowsPersonalNavigation(_onlineClient?.Ticket.Lobby))
        {
            RefreshNavigationSettings();
            return;
        }
        using var configuration = new ConfigFile();
        // The load result is not checked, so a missing file starts empty and saving writes this
        // key into it.
        configuration.Load("user://settings.cfg");
        configuration.SetValue("accessibility", NavigationAidSetting, (int)selected);
        if (configuration.Save("user://settings.cfg") != Error.Ok)
        {
            RefreshNavigationSettings();
            _navigationStatus!.Text = "Could not save your navigation preference.";
            return;
        }
        // Only updated after a successful save, so the in-memory preference matches the file.
        _preferredNavigationAid = selected;
        RefreshNavigationSettings();
    }

    private void RefreshNavigationSettings()
    {
        // Items were added with the enum value as their id, and GetItemIndex maps that id back to
        // the list position.
        _navigationPicker!.Select(_navigationPicker.GetItemIndex((int)_preferredNavigationAid));
        _navigationPicker.Disabled = !AllowsPersonalNavigation(_onlineClient?.Ticket.Lobby);
        _navigationStatus!.Text = _navigationPicker.Disabled
            ? "Everyone in this room uses the navigation guidance set by the match difficulty."
            : _preferredNavigationAid switch
            {
                NavigationAid.Full => "Read all floors and see current survivor objectives on the map.",
                NavigationAid.Nearby => "Read the area around you. Current survivor objectives have an in-room glow.",
                NavigationAid.Explored => "Read the rooms you have visited on your current floor.",
                _ => "Use the map and objective guidance chosen by the match difficulty."
            };
    }

    /// <summary>
    /// Offline play always allows a personal choice. Online, only private rooms that are not
    /// player-hunter, curated versus or Tag allow it.
    /// </summary>
    private static bool AllowsPersonalNavigation(OnlineLobby? lobby)
        => lobby is null || lobby.IsPrivate
            && !lobby.PlayerHunter && !lobby.CuratedVersus
            && lobby.MatchMode != MatchMode.Tag;

    /// <summary>
    /// Combines the stored preference, the difficulty and the current online lobby. Offline, the
    /// lobby is null.
    /// </summary>
    private NavigationAid EffectiveNavigationAid(AiDifficulty difficulty)
        => ResolveNavigationAid(_preferredNavigationAid, difficulty,
            _onlineClient?.Ticket.Lobby);

    /// <summary>
    /// MatchDefault, or any room that locks the choice, falls back to the difficulty's aid:
    /// Easy gives Full, Normal gives Nearby, and everything else gives Explored.
    /// </summary>
    private static NavigationAid ResolveNavigationAid(
        NavigationAid preferred, AiDifficulty difficulty, OnlineLobby? lobby)
        => preferred != NavigationAid.MatchDefault
            && AllowsPersonalNavigation(lobby)
                ? preferred
                : difficulty switch
                {
                    AiDifficulty.Easy => NavigationAid.Full,
                    AiDifficulty.Normal => NavigationAid.Nearby,
                    _ => NavigationAid.Explored
                };

    private void BuildNightVisionLight()
    {
        // Mounted on the camera slightly right, below and ahead of the eye, so the beam follows
        // the view. It is hidden until night vision turns it on.
        _nightVisionLight = new SpotLight3D
        {
            Position = new Vector3(.08f, -.04f, -.12f),
            LightColor = new Color("#a8e9b1"),
            LightEnergy = 2.45f,
            SpotRange = 22,
            SpotAngle = 42,
            SpotAttenuation = .82f,
            ShadowEnabled = true,
            Visible = false,
        };
        _camera!.AddChild(_nightVisionLight);
    }

    private void BuildNightVisionHud(CanvasLayer layer)
    {
        var shader = new Shader
        {
            Code = @"shader_type canvas_item;
render_mode unshaded;
void fragment() {
    vec2 edge = abs(UV * 2.0 - 1.0);
    float aperture = smoothstep(0.79, 1.04, length(edge * vec2(0.9, 0.77)));
    float grain = fract(sin(dot(floor(FRAGCOORD.xy / 2.0) + floor(TIME * 19.0),
        vec2(127.1, 311.7))) * 43758.5453);
    float scan = step(0.78, fract(FRAGCOORD.y * 0.32));
    COLOR = vec4(mix(vec3(0.13, 0.31, 0.17), vec3(0.002, 0.018, 0.006), aperture),
        clamp(0.025 + grain * 0.09 + scan * 0.04 + aperture * 0.88, 0.0, 1.0));
}",
        };
        _nightVisionView = new ColorRect
        {
            Size = new Vector2(1280, 720),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Material = new ShaderMaterial { Shader = shader },
            Visible = false,
        };
        layer.AddChild(_nightVisionView);
        // The battery label is a child of the overlay, so it shows and hides with it.
        _nightVisionBattery = OnlineText(_nightVisionView, "",
            new Vector2(942, 58), new Vector2(266, 30f), 14);
        _nightVisionBattery.HorizontalAlignment = HorizontalAlignment.Right;
        _nightVisionBattery.Modulate = new Color("#bdd9ac");
    }
}
