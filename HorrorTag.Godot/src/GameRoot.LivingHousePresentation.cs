/*
 * Builds the sealed-door false walls and, each frame, turns the simulation's active haunting into
 * what the local player sees and hears. UpdateLivingHousePresentation first undoes last frame's
 * transient effects. It resets everything and returns when no hunting-phase haunting applies.
 * Otherwise it routes either to the practical-scare path or through pipe steam, fixture, room,
 * wet-pressure, threshold, door, rocking-chair, passing-figure, shelter-search and cue
 * presentation. Per-haunting fields such as _lastHauntingSerial, _thresholdPursuitRoute,
 * _hauntingDoorId and _hauntingFarSide are recomputed only when the haunting serial changes.
 * VisibleHauntingTime supplies the smoothed clock used by the door angle and the figure
 * animations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Godot.Vector3;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private void AddSealedPassage(DoorState door, Texture2D wallpaper, Texture2D wood)
    {
        var halfExtents = HouseGeometry.SealedDoorHalfExtents(door);
        // The door's 2D position maps X to world X and Y to world Z, and height comes from the
        // floor index.
        var origin = new Vector3(door.Position.X, door.Floor * FloorHeight, door.Position.Y);
        // The false wall is 3.55 tall, so the infill box centred 1.775 up sits flush on the floor.
        var size = new Vector3(halfExtents.X * 2f, 3.55f, halfExtents.Y * 2f);
        var holder = new Node3D
        {
            Name = $"SealedPassage{door.Id}",
            Visible = door.IsSealed && !IsMissionDoor(door.Id) && !ShowsEscapeGrate(door.Id)
        };
        _houseRoot!.AddChild(holder);
        // Doors on floor 2 use damaged plaster instead of the supplied wallpaper.
        var floorPlaster = door.Floor == 2
            ? ResourceLoader.Load<Texture2D>("res://assets/polyhaven/damaged_plaster/albedo.jpg")
            : wallpaper;
        var infill = AddTiledBox($"FalseWall{door.Id}", origin + Vector3.Up * 1.775f, size, Color.FromHtml("#c5bea9"), floorPlaster, 2.4f);
        // Dado and skirting are 0.035 and 0.08 wider and deeper than the infill, so they stand
        // proud of its faces.
        var dado = AddTiledBox($"FalseDado{door.Id}", origin + Vector3.Up * 0.7f, new Vector3(size.X + 0.035f, 1.05f, size.Z + 0.035f), Color.FromHtml("#594b3b"), wood, 1.5f);
        var skirting = AddTiledBox($"FalseSkirt{door.Id}", origin + Vector3.Up * 0.13f, new Vector3(size.X + 0.08f, 0.26f, size.Z + 0.08f), Color.FromHtml("#594b3b"), wood, 1.5f);
        // Moving the boxes under the holder lets the holder's Visible flag show or hide all three
        // together.
        foreach (var visual in new[] { infill, dado, skirting })
            visual.Reparent(holder);
        // The occluder matches the infill's size and centre.
        holder.AddChild(new OccluderInstance3D
        {
            Position = origin + Vector3.Up * 1.775f,
            Occluder = new BoxOccluder3D { Size = size }
        });
        _sealedPassages[door.Id] = holder;
    }

    /// <summary>
    /// Runs once per presentation update. The top block clears transient state so an effect that
    /// stops being presented this frame does not linger.
    /// </summary>
    private void UpdateLivingHousePresentation()
    {
        HideRoomScares();
        _passingFigure?.Hide();
        _shelterSearchPressure = 0;
        // The rocking chair's tilt is zeroed every frame and only reapplied further down while a
        // RockingChair haunting is still active.
        if (_rockingPropId != 0 && _propNodes.TryGetValue(_rockingPropId, out var rockedProp))
            rockedProp.Rotation = Vector3.Zero;
        _rockingPropId = 0;
        var state = _simulation?.State;
        // The full reset path covers any phase other than Hunting, a missing local actor, or no
        // active haunting.
        if (state?.Phase != RoundPhase.Hunting || !state.Actors.TryGetValue(_localActorId, out var localActor) || state.HorrorDirector.ActiveHaunting is not { } haunting)
        {
            _shelterFigure?.Hide();
            _thresholdPursuer?.Hide();
            ResetPracticalFixtureMotion();
            _hauntingSound?.Stop();
            ResetPipeSteam();
            ResetWetPressure();
            RestoreFixtureScare();
            // Setting the serials to -1 makes the next haunting count as new.
            _lastHauntingSerial = -1;
            _passingFigureSerial = -1;
            _thresholdPursuitRoute = null;
            return;
        }
        if (haunting.Kind != HauntingKind.ThresholdPursuit)
            _thresholdPursuer?.Hide();
        // The listed personal kinds are shown only to the hider they target, and ShelterSearch
        // also needs the local actor hidden in that prop. For example, Breathing aimed at another
        // actor is invisible here.
        var visibleToLocal = (haunting.Kind is not (HauntingKind.Breathing or HauntingKind.MirrorFigure or HauntingKind.PassingFigure or HauntingKind.ShelterSearch or HauntingKind.FalseFootsteps) ||
                              haunting.TargetActorId == localActor.Id && localActor.Team == Team.Hider) &&
                             (haunting.Kind != HauntingKind.ShelterSearch || localActor.HiddenSpotId == haunting.PropId);
        if (!visibleToLocal)
        {
            _shelterFigure?.Hide();
            _hauntingSound?.Stop();
            ResetPipeSteam();
            RestoreFixtureScare();
            return;
        }
        // This runs once per haunting serial, so the route, nearby door and far side stay fixed
        // for the whole event.
        if (_lastHauntingSerial != haunting.Serial)
        {
            _hauntingSound?.Stop();
            ResetWetPressure();
            _lastHauntingSerial = haunting.Serial;
            _lastHauntingBeat = -1;
            _thresholdVisualSerial = -1;
            _thresholdPursuitRoute = haunting.Kind == HauntingKind.ThresholdPursuit
                ? ThresholdPursuitRules.TryGetRoute(state.House, haunting.PropId, haunting.Floor, haunting.Position)
                : null;
            // DoorPressure treats PropId as a door id. Other kinds take the closest door on the
            // haunting's floor by squared distance.
            var nearestDoor = haunting.Kind == HauntingKind.DoorPressure
                ? state.House.Doors.GetValueOrDefault(haunting.PropId)
                : state.House.Doors.Values.Where(door => door.Floor == haunting.Floor).MinBy(door => Vector2.DistanceSquared(door.Position, haunting.Position));
            // The door counts only if it lies within a squared distance of 2.4, which is about
            // 1.55 units.
            _hauntingDoorId = nearestDoor is not null && Vector2.DistanceSquared(nearestDoor.Position, haunting.Position) < 2.4f
                ? nearestDoor.Id
                : null;
            if (_hauntingDoorId.HasValue && nearestDoor is not null)
            {
                var normal = DoorNormal(nearestDoor);
                // The far side is the door normal pointing away from the local actor. An actor on
                // the normal's side (dot product ≥ 0) gets -normal.
                _hauntingFarSide = Vector2.Dot(localActor.Position - nearestDoor.Position, normal) >= 0 ? -normal : normal;
            }
        }
        var elapsed = VisibleHauntingTime(haunting);
        // Practical scares are presented entirely by PresentPracticalScare, which skips every
        // effect below.
        if (PracticalScareRules.IsPractical(haunting.Kind))
        {
            PresentPracticalScare(state, localActor, haunting, elapsed);
            return;
        }
        ResetPracticalFixtureMotion();
        PresentPipeSteam(state, haunting, localActor, elapsed);
        PresentFixtureScare(haunting, elapsed);
        PresentRoomScare(state, localActor, haunting, elapsed);
        if (haunting.Kind == HauntingKind.WetPressure)
        {
            PresentWetPressure(state, localActor, haunting, elapsed);
            return;
        }
        // Wet-pressure visuals are reset only when they exist and the current kind is not
        // WetPressure.
        if (_wetPressureVisual is not null || _wetPressureWheel is not null)
            ResetWetPressure();
        // Without a route the pursuer is hidden and nothing more is presented. With one, the
        // method goes on to the door and cue logic.
        if (haunting.Kind == HauntingKind.ThresholdPursuit)
        {
            if (_thresholdPursuitRoute is not { } thresholdRoute)
            {
                _thresholdPursuer?.Hide();
                return;
            }
            PresentThresholdPursuit(state, localActor, haunting, thresholdRoute, elapsed);
        }
        // The door is re-read from the current state, so IsOpen, HasFallen and IsSealed reflect
        // this frame.
        var nearestDoorId = _hauntingDoorId;
        var door = nearestDoorId.HasValue ? state.House.Doors.GetValueOrDefault(nearestDoorId.Value) : null;
        // Door pressure needs a closed, standing, unsealed door to rattle. Otherwise its sound is
        // stopped.
        if (haunting.Kind == HauntingKind.DoorPressure && (door is null || door.IsOpen || door.HasFallen || door.IsSealed))
        {
            _hauntingSound?.Stop();
            return;
        }
        if (haunting.Kind == HauntingKind.RockingChair && _propNodes.TryGetValue(haunting.PropId, out var rockingProp))
        {
            // The envelope rises from 0 to 1 at mid-duration and back to 0. For example, with
            // Duration 4 and elapsed 2, the chair tilts up to ±0.12 rad at 3.4 rad/s.
            var envelope = MathF.Sin(MathF.PI * elapsed / haunting.Duration);
            rockingProp.Rotation = new Vector3(MathF.Sin(elapsed * 3.4f) * 0.12f * envelope, 0, 0);
            _rockingPropId = haunting.PropId;
        }
        if (haunting.Kind == HauntingKind.PassingFigure && door is not null)
            ShowFigureCrossing(haunting, door, localActor, elapsed);
        // A shelter exists only for ShelterSearch with a known hide spot. Its visitor is shown
        // only when the local actor is on the same floor.
        var shelter = haunting.Kind == HauntingKind.ShelterSearch && state.House.HideSpots.TryGetValue(haunting.PropId, out var searchedShelter)
            ? searchedShelter
            : null;
        if (shelter is not null && localActor.Floor == shelter.Floor)
            ShowShelterSearch(haunting, shelter, localActor, elapsed);
        else
            _shelterFigure?.Hide();
        // The door and shelter passed to the cue may be null.
        PlayHauntingCue(state.House, localActor, haunting, door, shelter, elapsed);
    }

    /// <summary>
    /// When the haunting is not paused, this adds the time since the last simulation update to
    /// Elapsed. Offline, that is the accumulator clamped to 0–0.05 s. Online, it is the time since
    /// the last snapshot clamped to 0–0.1 s.
    /// </summary>
    private float VisibleHauntingTime(HauntingEventState haunting)
    {
        if (haunting.IsPaused)
            return haunting.Elapsed;
        var localFrameAge = _onlineClient is null
            ? Math.Clamp((float)_accumulator, 0f, 0.05f)
            : Math.Clamp((float)(Time.GetTicksMsec() - _onlineSnapshotAt) / 1000f, 0f, 0.1f);
        // The dumbwaiter scare is held at 3.65 s until the simulation itself passes that point. Other
        // kinds are capped at Duration.
        return MathF.Min(haunting.Kind == HauntingKind.Dumbwaiter && haunting.Elapsed <= 3.65f
            ? 3.65f
            : haunting.Duration, haunting.Elapsed + localFrameAge);
    }

    /// <summary>
    /// Returns a hinge-angle offset only when the active haunting targets this standing, unsealed
    /// door. A passage warning rattles any such door, while door pressure requires it to be closed.
    /// </summary>
    private float HauntedDoorAngle(DoorState door, float hingeDirection)
    {
        if (door.HasFallen || door.IsSealed || _simulation?.State.HorrorDirector.ActiveHaunting is not { } haunting ||
            haunting.PropId != door.Id)
            return 0;
        var passageWarning = LivingHouseRules.IsPassageWarning(haunting);
        if (!passageWarning && (door.IsOpen || haunting.Kind != HauntingKind.DoorPressure))
            return 0;

        var elapsed = VisibleHauntingTime(haunting);
        if (passageWarning)
        {
            // The rattle fades in over 0.26 s and out between 2.7 and 3.0 s, oscillating at 38
            // rad/s with amplitude 0.068.
            var envelope = SmoothRange(elapsed, 0, 0.26f) * (1 - SmoothRange(elapsed, 2.7f, 3.0f));
            return MathF.Sin(elapsed * 38) * envelope * 0.068f * hingeDirection;
        }

        // Door pressure has a slow lean that rises from 2.54 s and settles by 4.1 s, plus damped
        // knocks at each pressure beat.
        var lean = 0.038f * SmoothRange(elapsed, 2.54f, 3.5f) * (1 - SmoothRange(elapsed, 3.55f, 4.1f));
        // Each beat adds a knock that lasts 0.25 s and decays exponentially. Beats at 2, 2.4 and
        // 3.98 s are four times stronger. For example, 0.03 s into a strong beat,
        // sin(1.47)·exp(-0.42)·0.093 is about 0.061.
        foreach (var beatStart in DoorPressureBeats)
        {
            var localTime = elapsed - beatStart;
            if (localTime is < 0 or > 0.25f) continue;
            var envelope = MathF.Sin(localTime * 49) * MathF.Exp(-localTime * 14);
            lean += envelope * (beatStart is 2f or 2.4f or 3.98f ? 0.093f : 0.023f);
        }
        return lean * hingeDirection;
    }

    /// <summary>
    /// The search pressure ramps in over 1.9 s and out between 6.7 and 8.3 s. The figure itself is
    /// drawn only between 0.2 and 7.92 s.
    /// </summary>
    private void ShowShelterSearch(HauntingEventState haunting, HideSpotState shelter, ActorState local, float elapsed)
    {
        _shelterSearchPressure = SmoothRange(elapsed, 0, 1.9f) * (1 - SmoothRange(elapsed, 6.7f, 8.3f));
        if (elapsed is < 0.2f or > 7.92f)
        {
            _shelterFigure?.Hide();
            return;
        }
        // The visitor and its rig are built once on first use and reused by later searches.
        if (_shelterFigure is null)
        {
            _shelterFigure = BuildGroundedFigure(HunterArchetype.Wraith);
            _shelterFigure.Name = "ShelterVisitor";
            _shelterFigure.Scale = new Vector3(0.92f, 1.04f, 0.92f);
            var shelterLantern = _shelterFigure.GetNode<OmniLight3D>("LeftArm/Lantern/Glow");
            shelterLantern.LightEnergy = 0.72f;
            shelterLantern.OmniRange = 2.85f;
            _shelterFigure.GetNode<Node3D>("LeftArm/Lantern").Position = new Vector3(0.015f, -0.76f, -0.1f);
            AddChild(_shelterFigure);
            _shelterFigureRig = new HunterAnimationRig(_shelterFigure, local, 0, _simulation?.State.Tick ?? 0);
        }
        // The figure crouches between 3.12 and 4.36 s and rises again between 5.25 and 6.21 s.
        var folding = SmoothRange(elapsed, 3.12f, 4.36f) * (1 - SmoothRange(elapsed, 5.25f, 6.21f));
        var approach = shelter.InteractionPosition - haunting.Position;
        var travel = ShelterVisitorTravel(elapsed);
        // The side-to-side check oscillates with the distance covered and is suppressed while
        // crouched.
        var wallCheck = MathF.Sin(travel * approach.Length() * 2.7f) * (1 - folding);
        // The figure faces the shelter, then turns half a circle between 5.38 and 6.21 s to leave.
        var heading = MathF.Atan2(-approach.X, -approach.Y) +
                      MathF.PI * SmoothRange(elapsed, 5.38f, 6.21f);
        var position = Vector2.Lerp(haunting.Position, shelter.InteractionPosition, travel);
        _shelterFigure.Position = SpatialPosition(position, haunting.Floor,
            -0.22f * folding + MathF.Abs(wallCheck) * 0.018f);
        _shelterFigure.Rotation = new Vector3(0.21f * folding, heading, wallCheck * 0.01f);
        _shelterFigure.Show();
        var rig = _shelterFigureRig;
        // The limb offsets drop and pull forward in proportion to folding, bending the figure over
        // the shelter.
        rig.Head.Position = new Vector3(0.06f * folding, 1.72f - 0.61f * folding, -0.02f - 0.47f * folding);
        rig.Body.Position = new Vector3(0, 0.87f - 0.13f * folding, -0.19f * folding);
        rig.LeftArm.Position = new Vector3(-0.24f, 1.48f - 0.43f * folding, -0.28f * folding);
        rig.RightArm.Position = new Vector3(0.24f, 1.48f - 0.44f * folding, -0.3f * folding);
        Pose(rig.Head, rig.HeadRest, -0.77f * folding, 0.14f * folding, 0.23f * folding);
        Pose(rig.Body, rig.BodyRest, -0.78f * folding, -0.12f * folding, -0.09f * folding);
        Pose(rig.LeftArm, rig.LeftArmRest, 0.38f * folding + wallCheck * 0.31f, 0, -0.1f);
        Pose(rig.RightArm, rig.RightArmRest, -0.54f * folding - wallCheck * 0.31f, 0, 0.1f);
        Pose(rig.LeftLeg, rig.LeftLegRest, 0.7f * folding - wallCheck * 0.38f, 0, 0);
        Pose(rig.RightLeg, rig.RightLegRest, -0.7f * folding + wallCheck * 0.38f, 0, 0);
    }

    /// <summary>
    /// Travel goes from 0 to 1 between 0.18 and 3.24 s and back to 0 between 6.16 and 8 s, so the
    /// visitor walks to the shelter and returns.
    /// </summary>
    private static float ShelterVisitorTravel(float elapsed) =>
        SmoothRange(elapsed, 0.18f, 3.24f) * (1 - SmoothRange(elapsed, 6.16f, 8f));

    /// <summary>
    /// The figure was already hidden earlier in the frame, so any early return here leaves it
    /// unseen.
    /// </summary>
    private void ShowFigureCrossing(HauntingEventState haunting, DoorState door, ActorState local, float elapsed)
    {
        var travel = elapsed / haunting.Duration;
        // It appears only between 14% and 91% of Duration, with the local actor on the same floor
        // and not hidden, and the door unsealed and either open or fallen.
        if (travel is < 0.14f or > 0.91f || local.Floor != haunting.Floor || local.HiddenSpotId.HasValue ||
            door.IsSealed || !door.IsOpen && !door.HasFallen)
            return;
        var anchor = haunting.Position;
        // An anchor within about 0.32 units of the door is replaced by an adjacent anchor from
        // LivingHouseRules. If none is found, nothing is drawn.
        if (Vector2.DistanceSquared(anchor, door.Position) < 0.1f)
        {
            if (LivingHouseRules.FindPassingFigureAnchor(_simulation!.State.House, local, door) is not { } adjacentAnchor)
                return;
            anchor = adjacentAnchor;
        }
        if (_passingFigure is null)
        {
            _passingFigure = BuildGroundedFigure(HunterArchetype.Wraith);
            _passingFigure.Name = "PassingFigure";
            _passingFigure.Scale = new Vector3(0.81f, 1.17f, 0.81f);
            AddChild(_passingFigure);
            _passingFigureRig = new HunterAnimationRig(_passingFigure, local, 0, _simulation?.State.Tick ?? 0);
        }
        var direction = FigureDirection(door, haunting.Serial);
        var position = FigurePosition(anchor, direction, travel);
        var stride = MathF.Sin((position - anchor).LengthSquared() + travel * MathF.Tau * 2.15f);
        var heading = MathF.Atan2(-direction.X, -direction.Y);
        _passingFigure.Position = SpatialPosition(position, haunting.Floor, 0.012f + MathF.Abs(stride) * 0.035f);
        _passingFigure.Rotation = new Vector3(0, heading, stride * 0.035f);
        _passingFigure.Show();
        var rig = _passingFigureRig;
        // The head turn peaks between 47% and 54% of travel.
        var doorPhase = SmoothRange(travel, 0.29f, 0.47f) * (1 - SmoothRange(travel, 0.54f, 0.73f));
        var doorSide = door.Position - anchor;
        // The sign of the 2D cross product of the walking direction and the door offset turns the
        // head 0.94 rad toward the door side.
        var passingLook = MathF.CopySign(0.94f, direction.X * doorSide.Y - direction.Y * doorSide.X);
        Pose(rig.Head, rig.HeadRest, -0.075f, doorPhase * passingLook, 0);
        Pose(rig.Body, rig.BodyRest, -0.12f, stride * -0.09f, stride * 0.025f);
        Pose(rig.LeftArm, rig.LeftArmRest, stride * 0.29f - 0.12f, 0, -0.065f);
        Pose(rig.RightArm, rig.RightArmRest, -stride * 0.29f - 0.12f, 0, 0.065f);
        Pose(rig.LeftLeg, rig.LeftLegRest, -stride * 0.36f, 0, 0);
        Pose(rig.RightLeg, rig.RightLegRest, stride * 0.36f, 0, 0);
        var renderFeet = SpatialPosition(position, haunting.Floor, 0.012f);
        // A new serial or a feet jump over 1.2 units (1.44 squared) restarts the rig with zero
        // movement.
        var initializing = _passingFigureSerial != haunting.Serial || renderFeet.DistanceSquaredTo(rig.LastRenderFeet) > 1.44f;
        _passingFigureSerial = haunting.Serial;
        var movement = initializing ? Vector3.Zero : renderFeet - rig.LastRenderFeet;
        rig.LastRenderFeet = renderFeet;
        rig.BodyYaw = heading;
        rig.AmbientTime = elapsed;
        // The gait completes 1.9 cycles over the full travel, wrapped into [0, 1).
        rig.GaitCycle = travel * 1.9f % 1;
        // Odd haunting serials make the figure crawl, while even ones make it walk.
        rig.CrawlBlend = (haunting.Serial & 1) == 1 ? 1f : 0f;
        var frameSeconds = (float)GetProcessDeltaTime();
        ApplyCrawlPosture(rig, renderFeet, movement, 0.52f, frameSeconds, initializing, doorPhase * passingLook);
        PoseHunterLegs(rig, local, renderFeet, movement, 0.52f, initializing, frameSeconds);
    }
}
