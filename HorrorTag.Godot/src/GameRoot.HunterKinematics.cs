/*
 * Turns simulation ticks into procedural animation for Hunter actors. UpdateHunterKinematics
 * samples each new tick into a HunterAnimationRig: measured and smoothed speed, braking, stair
 * pitch, landing timers, and nearby hide spots or investigation targets. ResolveTrackingYaw reads
 * those samples to choose a head-turn angle. PoseActorLegs drives each foot's GroundContact
 * through PlaceLimbContact, which runs a stance/swing cycle and fits feet to stair treads. It then
 * lowers the pelvis if a planted foot is out of reach, and two-bone IK in SolveHunterLeg rotates
 * the hip, knee and ankle nodes built by BuildArticulatedLeg. The per-archetype Pose methods add
 * body, arm and prop motion from the same rig blends.
 */
using HorrorTag.Core;
using Godot;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Measures motion once per simulation tick, not per render frame, by comparing the rig's last
    /// sampled tick with the current one. The results persist on the rig for the posing code.
    /// </summary>
    private void UpdateHunterKinematics(ActorState actor, HunterAnimationRig rig)
    {
        // A render frame that falls between ticks would otherwise measure zero distance and read
        // as a sudden stop.
        if (_simulation is null || rig.LastTick == _simulation.State.Tick)
        {
            return;
        }

        var ticks = _simulation.State.Tick - rig.LastTick;
        var baseHeight = GetActorBaseHeight(actor);
        // A current tick below the rig's last one gives a non-positive count. Nothing is measured
        // then; the rig is reset to the actor's current state at this tick.
        if (ticks <= 0)
        {
            rig.ResetSample(actor, baseHeight, _simulation.State.Tick);
            SampleHunterContext(actor, rig);
            return;
        }

        // Elapsed simulated seconds, e.g. 3 ticks at a TickRate of 30 give 0.1 s.
        var delta = ticks / (float)_simulation.Config.TickRate;
        var distance = Vector2.Distance(rig.LastPosition, actor.Position);
        // The threshold is the larger of 3.5 m and 9 m/s over the elapsed time. At 0.1 s that is
        // 3.5 m; at 0.5 s it is 4.5 m. Larger jumps count as relocation, not travel.
        var teleported = distance > MathF.Max(3.5f, delta * 9.0f);
        // Relocation and stun both report zero speed so neither drives a stride. The divisor floor
        // of 1 ms guards against a tiny delta.
        var speed = teleported || actor.Condition == ActorCondition.Stunned
            ? 0.0f
            : distance / MathF.Max(delta, 0.001f);
        // Only a grounded drop from above 1.8 m/s to below 0.42 m/s in one sample counts as a
        // stop. Slow drifts and landings do not start the brake timer.
        if (!teleported && !rig.WasAirborne && rig.MeasuredSpeed > 1.8f && speed < 0.42f)
        {
            // Hunters start footfalls before the simulated transform has fully travelled, so their feet cannot sweep
            // backwards underneath them. One authoritative platform update anticipates only that validator lag.
            rig.BrakeRemaining = BrakeSeconds;
        }

        rig.MeasuredSpeed = speed;
        // Frame-rate independent exponential factor. At 0.1 s it is 1 − e^−1 ≈ 0.63 of the gap
        // closed.
        var dampingRate = 1.0f - MathF.Exp(-delta * 10.0f);
        // Speed is capped at 7 before smoothing, so one fast sample cannot spike the smoothed
        // value.
        rig.SmoothedSpeed = Mathf.Lerp(rig.SmoothedSpeed, Math.Clamp(speed, 0.0f, 7.0f), dampingRate);

        var verticalDelta = baseHeight - rig.LastBaseHeight;
        // Both the vertical and the horizontal change must exceed 5 mm. A pure lift or an
        // on-the-spot turn therefore never pitches the body.
        var climbing = MathF.Abs(verticalDelta) > 0.005f &&
                       distance > 0.005f &&
                       actor.Condition != ActorCondition.Stunned;
        // Pitch is −atan2(rise, run) × 0.34, clamped to ±0.2 rad. A 0.2 m rise over 0.25 m gives
        // atan2 ≈ 0.675, scaled to 0.23, so it is clamped to −0.2.
        rig.TargetStairPitch = climbing
            ? Math.Clamp(-MathF.Atan2(verticalDelta, distance) * 0.34f, -0.2f, 0.2f)
            : 0.0f;

        var airborne = actor.VerticalPosition > 0.025f || actor.IsInFallSequence;
        // Only the airborne-to-grounded edge starts the floor transition timer; staying grounded
        // never restarts it.
        if (rig.WasAirborne && !airborne)
        {
            rig.FloorTransitionRemaining = FloorTransitionSeconds;
        }

        // These values become the baseline for the next tick's difference, so they must be stored
        // after every measurement above.
        rig.WasAirborne = airborne;
        rig.LastPosition = actor.Position;
        rig.LastBaseHeight = baseHeight;
        rig.LastTick = _simulation.State.Tick;
        SampleHunterContext(actor, rig);
    }

    /// <summary>
    /// Refreshes the doorway flag, the best inspectable hide spot and the investigation look from
    /// the actor's current position and facing. It is called after every kinematics sample.
    /// </summary>
    private void SampleHunterContext(ActorState actor, HunterAnimationRig rig)
    {
        if (_simulation is null)
        {
            return;
        }

        rig.NearDoorway = HouseGeometry.IsNearDoorway(_simulation.State.House, actor.Floor, actor.Position, 1.38f);
        // Cleared first, so the flags stay false when no spot qualifies below.
        rig.NearInspectableSpot = false;
        rig.InspectionYaw = 0.0f;

        // A brief handle or hesitation should read towards what the Hunter just approached, not reselect some other
        // item which has drifted into range under the body.
        var protectedSpot = rig.InspectionFloor == actor.Floor &&
                            (rig.InspectionReactionRemaining > 0.0f || rig.ListeningReactionRemaining > 0.0f)
            ? rig.InspectionPoint
            : null;

        const float searchRadius = 2.5f;
        // Squared distances avoid a square root. The initial bound of 6.25 excludes spots 2.5 m or
        // farther, and each accepted spot tightens the bound, so the last one accepted is the
        // nearest.
        var bestDistance = searchRadius * searchRadius;
        foreach (var spot in _simulation.State.House.HideSpots.Values)
        {
            // While a reaction is running, only the spot whose interaction position matches the
            // protected point is considered. If that spot no longer exists, no spot is selected.
            if (spot.Floor != actor.Floor || protectedSpot is { } protectedPoint && spot.InteractionPosition != protectedPoint)
            {
                continue;
            }

            var relative = spot.InteractionPosition - actor.Position;
            var distance = relative.LengthSquared();
            if (distance >= bestDistance)
            {
                continue;
            }

            // Range is measured to the interaction position, but the facing test and the yaw use
            // the spot's own position. Standing on that position gives no direction, so the spot
            // is skipped.
            var toSpot = spot.Position - actor.Position;
            if (toSpot.LengthSquared() < 0.001f)
            {
                continue;
            }

            var direction = Vector2.Normalize(toSpot);
            // Accept a modest turn towards the spot rather than recognising only dead-centre contact.
            if (Vector2.Dot(actor.Facing, direction) < 0.05f)
            {
                continue;
            }

            bestDistance = distance;
            rig.NearInspectableSpot = true;
            rig.InspectionYaw = SignedAngle(actor.Facing, direction);
        }

        rig.InvestigationYaw = 0.0f;
        rig.HasInvestigationLook = false;
        // The look applies only on the same floor and beyond 0.2 m (0.04 squared), where the
        // direction is still meaningful.
        if (actor.InvestigationTarget is { } target && actor.InvestigationFloor == actor.Floor)
        {
            var to = target - actor.Position;
            if (to.LengthSquared() > 0.04f)
            {
                rig.HasInvestigationLook = true;
                rig.InvestigationYaw = SignedAngle(actor.Facing, Vector2.Normalize(to));
            }
        }
    }

    /// <summary>
    /// Chooses head yaw by priority: a reacting glance at the selected spot (clamped to ±0.72 rad),
    /// then the investigation target (±0.58 rad), then an idle sway. A reaction blend with no
    /// selected spot falls through to the later cases.
    /// </summary>
    private static float ResolveTrackingYaw(ActorState actor, HunterAnimationRig rig)
    {
        if (rig.InspectionBlend > 0.15f || rig.ListeningBlend > 0.15f)
        {
            if (rig.NearInspectableSpot)
            {
                return Math.Clamp(rig.InspectionYaw, -0.72f, 0.72f);
            }
        }

        if (rig.HasInvestigationLook)
        {
            return Math.Clamp(rig.InvestigationYaw, -0.58f, 0.58f);
        }

        // Slow or idle Hunters sway up to 0.24 rad; faster ones (smoothed speed of 1.4 m/s or
        // more) sway only 0.08 rad.
        var wander = rig.SmoothedSpeed < 1.4f ? 0.24f : 0.08f;
        // The low eight bits of the id hash give each actor a phase offset between 0 and 7.905
        // rad, so Hunters do not sway in unison.
        var phase = ((actor.Id.GetHashCode() & 255) * 0.031f);
        return MathF.Sin(rig.AmbientTime * 0.72f + phase) * wander;
    }

    /// <summary>
    /// Returns the angle from one direction to another in (−π, π] using atan2 of the 2D cross and
    /// dot products. From (1,0) to (0,1) the cross is 1 and the dot is 0, giving π/2.
    /// </summary>
    private static float SignedAngle(Vector2 from, Vector2 to)
    {
        var cross = from.X * to.Y - from.Y * to.X;
        var dot = Vector2.Dot(from, to);
        return MathF.Atan2(cross, dot);
    }

    /// <summary>
    /// Half-sine envelope over a countdown. It rises from 0 to 1 and back to 0 as the remaining
    /// time goes from the full duration to zero, e.g. half the duration remaining gives sin(π/2) =
    /// 1. A non-positive remaining time or duration yields 0.
    /// </summary>
    private static float ReactionArc(float remaining, float duration)
    {
        if (remaining <= 0.0f || duration <= 0.0f)
        {
            return 0.0f;
        }

        var elapsed = Math.Clamp(1.0f - remaining / duration, 0.0f, 1.0f);
        return MathF.Sin(elapsed * MathF.PI);
    }

    /// <summary>
    /// Smoothstep of the value between the two bounds, clamped to 0–1. The midpoint gives 0.5 and
    /// the curve has zero slope at both ends.
    /// </summary>
    private static float SmoothRange(float value, float minimum, float maximum)
    {
        var normalized = Math.Clamp((value - minimum) / (maximum - minimum), 0.0f, 1.0f);
        return normalized * normalized * (3.0f - 2.0f * normalized);
    }

    /// <summary>
    /// Exponential approach toward the target. Sharpness 10 over 0.1 s closes about 63% of the gap
    /// regardless of frame rate.
    /// </summary>
    private static float Damp(float current, float target, float sharpness, float delta) =>
        Mathf.Lerp(current, target, 1.0f - MathF.Exp(-sharpness * delta));
    /// <summary>
    /// Builds the hip → Knee → Ankle node chain that SolveHunterLeg later rotates, with sculpted
    /// trouser meshes on the thigh and shin and a boot under the ankle.
    /// </summary>
    private static void BuildArticulatedLeg(Node3D leg, Material cloth, Material leather)
    {
        // The pivot remains the hip; the thigh and shin are sculpted trouser segments joined at the knee and ankle.
        var thighRings = (new Vector3[]
        {
            new(0.0f, 0.070f, 0.078f),
            new(0.24f, 0.078f, 0.084f),
            new(0.74f, 0.103f, 0.108f),
            new(1.0f, 0.1f, 0.105f)
        }, 0.49f);
        AddSculpted(leg, "Thigh", "hunter-thigh", thighRings.Item2, thighRings.Item1, cloth, new(0, -0.475f, 0),
            0.012f, SculptShape.Trouser);

        // The knee sits exactly HunterThighLength below the hip, matching the thigh length the IK
        // solver assumes. The ankle uses HunterShinLength for the same reason.
        var knee = new Node3D { Name = "Knee", Position = Vector3.Down * HunterThighLength };
        leg.AddChild(knee);
        var shinRings = (new Vector3[]
        {
            new(0.0f, 0.057f, 0.064f),
            new(0.31f, 0.072f, 0.070f),
            new(0.63f, 0.074f, 0.077f),
            new(1.0f, 0.074f, 0.082f)
        }, 0.47f);
        AddSculpted(knee, "Shin", "hunter-shin", shinRings.Item2, shinRings.Item1, cloth, new(0, -0.43f, 0),
            0.009f, SculptShape.Trouser);

        var ankle = new Node3D { Name = "Ankle", Position = Vector3.Down * HunterShinLength };
        knee.AddChild(ankle);
        // The boot is offset down by the ankle height, so its sole meets the ground when the ankle
        // is placed HunterAnkleHeight above a contact point.
        AddFigureBoot(ankle, leather, -HunterAnkleHeight);
    }

    /// <summary>
    /// Adds a shaped boot and a separate dark sole at the given sole height. Both are shifted 0.059
    /// back along Z, and the boot mass starts 0.018 above the sole.
    /// </summary>
    private static void AddFigureBoot(Node3D foot, Material leather, float soleHeight)
    {
        // The contact primitive remains the ankle/bootsole authority. Only the decorative footwear mass is shaped
        // here; the vamp rises on the instep while the heel returns behind the ankle socket.
        AddSculpted(foot, "Boot", "boot", 0.21f, new Vector3[]
        {
            new(0.0f, 0.066f, 0.145f),
            new(0.16f, 0.079f, 0.146f),
            new(0.38f, 0.077f, 0.118f),
            new(0.61f, 0.070f, 0.082f),
            new(1.0f, 0.068f, 0.069f)
        }, leather, new(0, soleHeight + 0.018f, -0.059f), 0.0f, SculptShape.Trouser);
        AddSculpted(foot, "Sole", "sole", 0.026f, new Vector3[]
        {
            new(0.0f, 0.072f, 0.140f),
            new(0.2f, 0.079f, 0.147f),
            new(1.0f, 0.080f, 0.148f)
        }, ClothMaterial(new("#151410"), 0.76f), new(0, soleHeight, -0.059f), 0.0f, SculptShape.Garment);
    }

    /// <summary>
    /// Hunter-only entry point that poses legs with no stair flight, so feet are never fitted to
    /// treads.
    /// </summary>
    private static void PoseHunterLegs(
        HunterAnimationRig rig,
        ActorState actor,
        Vector3 feet,
        Vector3 travel,
        float stride,
        bool reset,
        float delta)
    {
        PoseActorLegs(rig, actor, null, feet, travel, stride, reset, delta);
    }

    /// <summary>
    /// Places both feet from the shared deterministic stride while the body still has an observable displacement,
    /// then solves each socket-to-socket limb. Planted feet step in body-local stance coordinates and settle at
    /// simulated ground, so turns and slow starts or stops never translate a leg.
    /// </summary>
    private static void PoseActorLegs(
        HunterAnimationRig rig,
        ActorState actor,
        StaircaseState? flight,
        Vector3 feet,
        Vector3 travel,
        float stride,
        bool reset,
        float delta)
    {
        // Both foot chains must exist; a rig built without them keeps its legs unposed.
        if (rig.LeftFoot is null || rig.RightFoot is null)
        {
            return;
        }

        // A yaw-only basis: stance offsets turn with the body but never tilt with it. −Z is the
        // body's forward.
        var floorBasis = new Basis(Vector3.Up, rig.BodyYaw);
        var horizontalTravel = new Vector3(travel.X, 0.0f, travel.Z);
        var airborne = actor.VerticalPosition > 0.025f || actor.IsInFallSequence;
        // Movement under 1 mm (1e−6 squared), a reset or being airborne all count as standing.
        var walking = horizontalTravel.LengthSquared() > 0.000001f && !reset && !airborne;
        var direction = walking
            ? horizontalTravel.Normalized()
            : -floorBasis.Z; // a standing figure still cancels toward the body without fabricating longitudinal glide
        // The root's Y scale multiplies every length below, so larger or smaller Hunters keep
        // proportional steps.
        var scale = rig.Root.Scale.Y;
        // Places one foot's contact for this tick and reports whether it landed this tick.
        bool PlaceFoot(HunterFoot foot, float cycle)
        {
            // Crawling slides the hip toward a prone stance rather than using a separate limb rig.
            var proneRatio = rig.CrawlBlend;
            // At CrawlBlend 1 the hip moves to a point 1.3 times as wide, 0.45 high and 0.22
            // forward; intermediate blends interpolate.
            foot.Hip.Position = foot.Rest.Lerp(new Vector3(foot.Rest.X * 1.3f, 0.45f, 0.22f), proneRatio);
            if (!rig.PlaysBootContacts && flight is null && proneRatio < 0.005f)
            {
                // Non-player actors must not walk as actor-root gliding; their native body locomotion supplies the
                // authored stance phase. Reset legacy ground contacts so stale plants cannot resume a step later, and
                // leave flight/prone/player locomotion on the existing contact authority.
                foot.Knee.Quaternion = Quaternion.Identity;
                foot.Ankle.Quaternion = Quaternion.Identity;
                // Ready = false makes SolveFoot skip the limb now and forces PlaceLimbContact to
                // replant from neutral later.
                foot.Contact.Ready = false;
                return false;
            }

            // The neutral stance point: the hip's sideways offset, ankle height above the feet
            // point, and a forward shift proportional to prone blend, all rotated by body yaw.
            var target = feet + floorBasis * new Vector3(
                foot.Hip.Position.X * scale,
                HunterAnkleHeight * scale,
                proneRatio * 0.57f * scale);
            // Airborne ticks are passed as resets, so feet re-snap to neutral while falling. Lift
            // is 0.12 on floors and 0.23 on stairs, and plants are held at rest while braking or
            // mostly prone.
            return PlaceLimbContact(
                foot.Contact, target, direction, rig.BodyYaw, cycle, stride, 0.48f,
                (flight is null ? 0.12f : 0.23f) * scale, walking, reset | airborne, delta, flight,
                HunterAnkleHeight * scale, rig.BrakeRemaining > 0.0f || proneRatio > 0.15f);
        }
        // Returns how far the pelvis must drop for this planted foot to be reachable; swinging or
        // uninitialised feet need no drop.
        float RequiredPelvisDrop(HunterFoot foot)
        {
            if (!foot.Contact.Ready || foot.Contact.Swinging)
            {
                return 0.0f;
            }

            // A fixed hip cannot span a stair tread which lies slightly beyond its own 0.875 m kinematic reach.
            // Compute the exact reachable pelvis correction and apply the larger side only; swing feet retain their
            // commanded lift.
            var required = rig.Root.ToGlobal(foot.Hip.Position) - foot.Contact.Target;
            var reach = 0.875f * scale;
            var horizontalSquared = required.X * required.X + required.Z * required.Z;
            var reachableVertical = MathF.Sqrt(MathF.Max(0.0f, reach * reach - horizontalSquared));
            return required.Y - reachableVertical;
        }

        // Solves the leg toward its contact and, on landing, publishes a footfall for
        // TryGetFootContact.
        void SolveFoot(HunterFoot foot, bool landed)
        {
            if (!foot.Contact.Ready)
            {
                return;
            }

            SolveHunterLeg(rig.Root, foot, foot.Contact.Target);
            if (landed)
            {
                var ankleHeight = HunterAnkleHeight * scale;
                rig.FootContactSequence++;
                // The published position is the ground point directly under the ankle, not the
                // ankle itself.
                rig.FootContactPosition = foot.Ankle.GlobalPosition - Vector3.Up * ankleHeight;
            }
        }

        if (airborne)
        {
            flight = null; // A tumble has no grounded stair authority even when its root is temporarily over a flight
        }

        // The right foot runs half a cycle behind the left, so the feet alternate stance and
        // swing.
        var leftLanded = PlaceFoot(rig.LeftFoot, rig.GaitCycle);
        var rightLanded = PlaceFoot(rig.RightFoot, rig.GaitCycle + 0.5f);
        // The pelvis correction applies only to grounded player, stair or crawling locomotion, the
        // cases where feet keep contact plants.
        if (!airborne && (rig.PlaysBootContacts || flight is not null || rig.CrawlBlend > 0.15f))
        {
            // Lower the pelvis by exactly the larger required foot offset. This carries the planted limb rigidly down
            // a tread without lowering the swing foot's commanded lift target or tilting the Hunter root.
            var requiredDrop = MathF.Max(RequiredPelvisDrop(rig.LeftFoot), RequiredPelvisDrop(rig.RightFoot));
            // A negative drop (the foot is already in reach) is ignored, and the drop is capped at
            // 0.28. The root is lowered before SolveFoot so the IK uses the corrected hip
            // position.
            rig.Root.Position -= Vector3.Up * Math.Clamp(requiredDrop, 0.0f, 0.28f);
        }

        SolveFoot(rig.LeftFoot, leftLanded);
        SolveFoot(rig.RightFoot, rightLanded);
    }

    /// <summary>
    /// Per-foot contact state machine. It snaps to neutral on first use or reset, then either holds
    /// or settles when standing. When moving it splits each gait cycle into stance (fraction below
    /// 0.6) and swing (0.6 to 1). It returns true only on the first stance tick after a swing.
    /// </summary>
    private static bool PlaceLimbContact(
        GroundContact contact,
        Vector3 neutral,
        Vector3 direction,
        float bodyYaw,
        float cycle,
        float stride,
        float landingLead,
        float liftHeight,
        bool moving,
        bool reset,
        float delta,
        StaircaseState? flight = null,
        float ankleHeight = 0.0f,
        bool keepPlantAtRest = false)
    {
        if (!contact.Ready || reset)
        {
            contact.Plant = contact.Target = AlignStairAnkle(neutral, flight, ankleHeight);
            contact.Yaw = bodyYaw;
            contact.Swinging = false;
            contact.Ready = true;
            return false;
        }

        if (!moving)
        {
            if (keepPlantAtRest)
            {
                // A surface transition can select a different stair this tick without the Hunter being observed
                // between steps. Keep resting feet planted, but replace a swinging foot's plant with the exact
                // contact below its current position first.
                if (contact.Swinging)
                {
                    contact.Plant = AlignStairAnkle(
                        contact.Target with { Y = neutral.Y }, flight, ankleHeight, false);
                }

                // Rate 25 closes about 34% of the gap per 1/60 s frame, so a held foot settles
                // onto its plant within a few frames.
                contact.Target = contact.Target.Lerp(
                    contact.Plant,
                    1.0f - MathF.Exp(-delta * 25.0f));
                contact.Swinging = false;
                return false;
            }

            // Rate 10 gives a slower drift toward stance than the held-plant case.
            var dampingRate = 1.0f - MathF.Exp(-delta * 10.0f);
            // Settle from the foot's presented position towards the body-stance point along a short horizontal
            // blend; Y remains the exact stair/floor contact.
            contact.Target = AlignStairAnkle(
                contact.Target.Lerp(neutral, dampingRate), flight, ankleHeight, false);
            contact.Plant = contact.Target;
            contact.Yaw = Mathf.LerpAngle(contact.Yaw, bodyYaw, dampingRate);
            contact.Swinging = false;
            return false;
        }

        // Fractional part of the cycle; flooring also handles negatives, e.g. 1.75 and −0.25 both
        // give 0.75.
        var cycleProgress = cycle - MathF.Floor(cycle);
        if (cycleProgress < 0.6f)
        {
            // Swinging is true only if the previous tick was in swing, so landing is reported once
            // per step.
            var landedThisTick = contact.Swinging;
            contact.Swinging = false;
            contact.Target = contact.Plant;
            return landedThisTick;
        }

        // The new plant is chosen once, when swing begins. With stride 0.5, lead 0.48 and progress
        // 0.6, it lies 0.4 + 0.24 = 0.64 ahead of neutral.
        if (!contact.Swinging)
        {
            contact.Swinging = true;
            contact.SwingStart = contact.Target;
            contact.Plant = AlignStairAnkle(
                neutral + direction * ((1.0f - cycleProgress) * 2.0f * stride + stride * landingLead),
                flight, ankleHeight);
            contact.Yaw = bodyYaw;
        }

        // Maps 0.6–1 to 0–1 for the swing. The lift term peaks at the swing midpoint, e.g. cycle
        // 0.8 gives full lift height.
        var swingProgress = (cycleProgress - 0.6f) / (1.0f - 0.6f);
        var eased = swingProgress * swingProgress * (3.0f - 2.0f * swingProgress);
        contact.Target = contact.SwingStart.Lerp(contact.Plant, eased) +
                         Vector3.Up * (MathF.Sin(swingProgress * MathF.PI) * liftHeight);
        var stair = default(StairContact);
        if (flight is not null && StairContactRules.TrySample(
                flight, new Vector2(contact.Target.X, contact.Target.Z), out stair))
        {
            // A forward swing may legitimately land on a different tread. Do not pull it down onto the old contact;
            // mantle only to that tread's toe or landing height.
            contact.Target = contact.Target with { Y = MathF.Max(contact.Target.Y, stair.Height + ankleHeight) };
        }
        // Landing is only reported from the stance branch above; a swing tick always returns
        // false.
        return false;
    }

    /// <summary>
    /// Fits a foot target to a stair flight: clamps it sideways onto the flight and takes the
    /// sampled tread height plus ankle height. Optionally it also centres the target on its tread.
    /// Without a flight, or if sampling fails, the target is returned unchanged.
    /// </summary>
    private static Vector3 AlignStairAnkle(
        Vector3 target,
        StaircaseState? flight,
        float ankleHeight,
        bool centreTread = true)
    {
        if (flight is null)
        {
            return target;
        }

        var local = flight.ToLocal(new Vector2(target.X, target.Z));
        if (MathF.Abs(local.Y) <= 2.2f)
        {
            // Only points within ±2.2 along the flight's local Y are clamped sideways to ±1.555.
            local = local with { X = Math.Clamp(local.X, -1.555f, 1.555f) };
        }
        var world = flight.ToWorld(local);
        var sample = default(StairContact);
        if (!StairContactRules.TrySample(flight, world, out sample))
        {
            return target;
        }

        // Tread i is centred at 2.2 − (i + 0.5) × 0.20952381 along local Y. Tread 0 lands at about
        // 2.095 and tread 3 at about 1.467.
        if (centreTread && sample.TreadIndex >= 0)
        {
            // Once validation has accepted the exact tread, snap the target to that tread's centreline and keep only
            // the vertical shelf fit.
            local = local with { Y = 2.2f - (sample.TreadIndex + 0.5f) * 0.20952381f };
            world = flight.ToWorld(local);
        }
        // The sampled 2D world point's Y component is the world Z coordinate.
        return new Vector3(world.X, sample.Height + ankleHeight, world.Y);
    }
    /// <summary>
    /// Looks up the stair flight under the feet on the actor's floor, using the same flight data
    /// PlaceLimbContact fits to; there is none without a simulation.
    /// </summary>
    private StaircaseState? FootstepFlight(ActorState actor, Vector3 feet)
    {
        return _simulation is null ? null : StairContactRules.FindFlight(
            _simulation.State.House, actor.Floor, new Vector2(feet.X, feet.Z));
    }
    /// <summary>
    /// Reports the latest footfall only for rigs that play boot contacts and have a render sample.
    /// SolveFoot increments the sequence on each landing, so a caller can tell a new footfall from
    /// a repeated read.
    /// </summary>
    private bool TryGetFootContact(Guid actorId, out int sequence, out Vector3 position)
    {
        if (_hunterAnimationRigs.TryGetValue(actorId, out var rig) && rig.PlaysBootContacts && rig.HasRenderSample)
        {
            sequence = rig.FootContactSequence;
            position = rig.FootContactPosition;
            return true;
        }

        sequence = 0;
        position = Vector3.Zero;
        return false;
    }

    /// <summary>
    /// Applies the IK result. The hip gets the upper rotation in root space, and because the knee
    /// is the hip's child it gets upper⁻¹·lower.
    /// </summary>
    private static void SolveHunterLeg(Node3D root, HunterFoot foot, Vector3 target)
    {
        SolveHunterLimb(root, foot.Hip, target, HunterThighLength, HunterShinLength, Vector3.Forward, out var upper, out var lower);
        foot.Hip.Quaternion = upper;
        foot.Knee.Quaternion = upper.Inverse() * lower;

        // The plant yaw is the contact's floor heading. Remove the thigh/shin chain, then factor the body's current
        // render yaw back out so the final boot keeps that heading.
        var actualFoot = new Quaternion(Vector3.Up, foot.Contact.Yaw);
        var actualBody = root.GlobalTransform.Basis.Orthonormalized().GetRotationQuaternion();
        foot.Ankle.Quaternion = lower.Inverse() * actualBody.Inverse() * actualFoot;
    }

    /// <summary>
    /// Two-bone IK by the law of cosines, in the root's local space relative to the anchor. Rest
    /// bones point down, and each output rotation maps Down onto a segment's direction. The knee
    /// bends toward the bend axis.
    /// </summary>
    private static void SolveHunterLimb(
        Node3D root,
        Node3D anchor,
        Vector3 target,
        float upperLength,
        float lowerLength,
        Vector3 bendAxis,
        out Quaternion upper,
        out Quaternion lower)
    {
        var local = root.ToLocal(target) - anchor.Position;
        // A target at the anchor itself gives no direction, so straight down is used.
        var direction = local.LengthSquared() > 0.00001f ? local.Normalized() : Vector3.Down;
        // The length is kept strictly between |upper − lower| + 0.03 and upper + lower − 0.001, so
        // a knee triangle always exists and the leg never locks straight.
        var length = Math.Clamp(local.Length(), MathF.Abs(upperLength - lowerLength) + 0.03f, upperLength + lowerLength - 0.001f);
        // The knee's projection along the hip-to-target line. With segments 0.5 and 0.45 and
        // length 0.8, it is (0.25 − 0.2025 + 0.64) / 1.6 ≈ 0.43, and the knee lies about 0.256 off
        // the line.
        var along = (upperLength * upperLength - lowerLength * lowerLength + length * length) / (2.0f * length);
        // The bend axis with its component along the leg removed, so the knee offset is
        // perpendicular to the hip-to-target line.
        var side = (bendAxis - direction * direction.Dot(bendAxis)).Normalized();
        var knee = direction * along + side * MathF.Sqrt(MathF.Max(0.0f, upperLength * upperLength - along * along));
        upper = new Quaternion(Vector3.Down, knee.Normalized());
        lower = new Quaternion(Vector3.Down, (direction * length - knee).Normalized());
    }

    /// <summary>
    /// Caretaker pose. Each joint angle is a linear sum of gait, inspection, listening, tag,
    /// landing and door-reach terms, so their effects stack.
    /// </summary>
    private static void PoseCaretaker(
        HunterAnimationRig rig,
        float stride,
        float moving,
        float running,
        float tag,
        float landing,
        float doorReach)
    {
        var arm = stride * moving;
        var inspect = rig.InspectionBlend;
        var listen = rig.ListeningBlend;
        // Body bob at twice the locomotion phase, silenced when not moving.
        var bob = MathF.Sin(rig.LocomotionPhase * 2.0f + 0.58f) * moving;
        var turn = rig.TurnLean * 0.21f;
        Pose(rig.LeftArm, rig.LeftArmRest,
            -arm * (0.19f + running * 0.18f) - inspect * 0.44f - listen * 0.15f - doorReach * 0.38f,
            0.0f,
            -0.11f - rig.PeekBlend * rig.PeekSide * 0.06f);
        Pose(rig.RightArm, rig.RightArmRest,
            0.16f + arm * (0.17f + running * 0.1f) + bob * 0.09f - inspect * 0.66f - tag * 1.18f - doorReach * 0.7f,
            0.0f,
            0.0f);
        Pose(rig.Body, rig.BodyRest,
            0.14f + running * 0.24f + inspect * 0.31f + landing * 0.1f + bob * 0.026f,
            rig.TrackingYaw * 0.19f - turn + arm * 0.047f,
            -0.065f + arm * 0.07f - rig.TurnLean * 0.18f);
        Pose(rig.Head, rig.HeadRest,
            -0.125f + inspect * 0.29f + listen * 0.09f + tag * 0.08f - running * 0.08f,
            rig.TrackingYaw + rig.TurnLean * 0.58f - rig.PeekSide * rig.PeekBlend * 0.24f,
            -rig.PeekSide * (rig.PeekBlend * 0.07f + listen * 0.16f));
        // Adds an offset to the root rather than setting it. Moving with no arm swing lowers it by
        // 0.098, and full inspection by another 0.17.
        rig.Root.Position += Vector3.Up * (moving * (MathF.Abs(arm) * 0.035f - 0.098f) - inspect * 0.17f);
        if (rig.Lantern is { } lantern)
        {
            lantern.Rotation = new Vector3(arm * 0.12f + running * 0.09f, 0.0f, arm * 0.08f);
        }

        if (rig.Keys is not null)
        {
            rig.Keys.Rotation = rig.KeysRest + new Vector3(0.0f, 0.0f, arm * (0.24f + running * 0.16f));
        }

        if (rig.LanternGlow is not null)
        {
            // Glow varies within 0.51 ± 0.065: 0.035 from the bob plus 0.03 of fast flicker offset
            // by the rig seed.
            rig.LanternGlow.LightEnergy = 0.51f +
                                          bob * 0.035f +
                                          MathF.Sin(rig.AmbientTime * 13.0f + rig.Seed) * 0.03f;
        }
    }

    /// <summary>
    /// Wraith pose: a slow seeded sine drives hovering, arms and legs, and a 0.6 s veil wind-up arc
    /// overrides the arms and lowers the hover.
    /// </summary>
    private static void PoseWraith(HunterAnimationRig rig, float stride, float moving, float running,
        float tag, float landing, float doorReach)
    {
        var sustained = MathF.Sin(rig.AmbientTime * 2.2f + rig.Seed);
        // With a 0.6 s duration, the wind-up peaks when 0.3 s remain.
        var windUp = ReactionArc(rig.VeilWindupRemaining, 0.6f);
        var inspect = rig.InspectionBlend * 0.46f + doorReach * 0.35f;
        Pose(rig.LeftArm, rig.LeftArmRest,
            -0.25f - tag * 0.84f - inspect + windUp * 0.51f, 0.0f, -0.1f + sustained * 0.08f - windUp * 0.26f);
        Pose(rig.RightArm, rig.RightArmRest,
            -0.13f - tag * 0.94f - inspect * 0.75f + windUp * 0.64f, 0.0f, 0.1f - sustained * 0.08f + windUp * 0.3f);
        Pose(rig.LeftLeg, rig.LeftLegRest, sustained * 0.045f + moving * 0.18f, 0.0f, -0.045f);
        Pose(rig.RightLeg, rig.RightLegRest, -sustained * 0.055f + moving * 0.23f, 0.0f, 0.03f);
        // Base hover of 0.28 ± 0.12, raised further while running or tagging and lowered by up to
        // 0.22 at the wind-up peak.
        rig.Root.Position += Vector3.Up *
                             (0.28f + sustained * 0.12f + running * 0.08f + tag * 0.12f - windUp * 0.22f);
        Pose(rig.Body, rig.BodyRest, running * 0.22f + landing * 0.1f, rig.TrackingYaw * 0.18f + sustained * 0.035f - rig.TurnLean * 0.24f, stride * moving * 0.025f);
        Pose(rig.Head, rig.HeadRest,
            rig.InspectionBlend * 0.2f + rig.ListeningBlend * 0.12f, rig.TrackingYaw + rig.TurnLean * 0.8f - rig.PeekSide * rig.PeekBlend * 0.34f, 0.16f - rig.PeekSide * (rig.PeekBlend * 0.1f + rig.ListeningBlend * 0.22f));
        Pose(rig.Arms, rig.ArmsRest,
            -rig.InspectionBlend * 0.48f - tag * 1.02f - doorReach * 0.46f, rig.TrackingYaw * 0.2f, sustained * 0.1f);
        // Each tendril uses its own frequency (1.5 + 0.13 × index) and phase, so they never move
        // in lockstep.
        for (var index = 0; index < rig.Tendrils.Length; index++)
        {
            var tendril = rig.Tendrils[index];
            if (tendril is not null)
            {
                tendril.Rotation = rig.TendrilRests[index] + new Vector3(
                    MathF.Sin(rig.AmbientTime * (1.5f + index * 0.13f) + index) * (0.18f + running * 0.14f), 0.0f,
                    MathF.Cos(rig.AmbientTime * (1.2f + index * 0.1f) + rig.Seed) * (0.15f + tag * 0.18f));
            }
        }

        for (var index = 0; index < rig.Fragments.Length; index++)
        {
            var fragment = rig.Fragments[index];
            if (fragment is not null)
            {
                // Even and odd fragments sway to opposite sides.
                var side = index % 2 == 0 ? -1.0f : 1.0f;
                var timing = rig.AmbientTime * (1.1f + index * 0.08f) + index;
                // Offset each resting pose instead of replacing it, preserving each fragment's own rest placement.
                fragment.Position = rig.FragmentPositionRests[index] + new Vector3(
                    side * MathF.Sin(timing) * 0.13f,
                    MathF.Cos(timing * 0.8f) * 0.15f,
                    MathF.Sin(timing * 0.7f) * 0.11f);
                // The rotation offset grows linearly with time, so fragments keep spinning rather
                // than oscillating.
                fragment.Rotation = rig.FragmentRotationRests[index] + new Vector3(
                    timing * 0.16f, timing * 0.28f, side * timing * 0.13f);
            }
        }
    }

    /// <summary>
    /// Poltergeist pose: a seeded sine raised to the 7th power, scaled by movement, running and
    /// tag, drives twitching body and head. Debris pieces orbit the root.
    /// </summary>
    private static void PosePoltergeist(HunterAnimationRig rig, float stride, float moving, float running,
        float tag, float landing, float doorReach)
    {
        // Tag adds directly, so intensity can exceed 1 during a tag.
        var intensity = moving * 0.36f + running * 0.64f + tag;
        // A high odd power keeps the pose near flat for most of the cycle with sharp bursts at its peaks.
        var violentPose = MathF.Pow(MathF.Sin(rig.AmbientTime * 2.1f + rig.Seed), 7.0f) * intensity;
        rig.Root.Position += Vector3.Up * (0.035f + MathF.Abs(violentPose) * 0.11f);
        Pose(rig.Body, rig.BodyRest,
            0.13f + violentPose * 0.18f + landing * 0.08f,
            rig.TrackingYaw * 0.24f + violentPose * 0.13f - rig.TurnLean * 0.18f,
            -0.15f + violentPose * 0.18f);
        Pose(rig.Head, rig.HeadRest,
            -0.12f + rig.InspectionBlend * 0.18f - rig.ListeningBlend * 0.08f,
            rig.TrackingYaw - rig.PeekSide * rig.PeekBlend * 0.3f,
            0.22f - violentPose * 0.18f - rig.PeekSide * (rig.PeekBlend * 0.09f + rig.ListeningBlend * 0.18f));
        Pose(rig.LeftArm, rig.LeftArmRest,
            stride * moving * 0.16f - rig.InspectionBlend * 0.82f - tag * 1.15f - doorReach * 0.45f, 0.0f,
            -running * 0.12f);
        Pose(rig.RightArm, rig.RightArmRest,
            -stride * moving * 0.18f - rig.InspectionBlend * 0.68f - tag * 1.05f - doorReach * 0.68f, 0.0f,
            running * 0.12f);
        // Debris is placed absolutely, not from a rest pose. Pieces are a quarter turn apart, with
        // radius 0.88 + 0.075 per index, plus 0.18 while tagging.
        for (var index = 0; index < rig.Debris.Length; index++)
        {
            var debris = rig.Debris[index];
            if (debris is not null)
            {
                var angle = rig.AmbientTime * (0.76f + index * 0.1f + running * 0.22f) + index * MathF.PI / 2.0f;
                var radius = 0.88f + index * 0.075f + tag * 0.18f;
                debris.Position = new Vector3(MathF.Cos(angle) * radius,
                    1.12f + MathF.Sin(angle * 1.7f) * (0.32f + tag * 0.16f), MathF.Sin(angle) * radius);
                debris.Rotation = new Vector3(angle * 1.4f, angle, -angle * 0.7f);
            }
        }
    }

    /// <summary>
    /// Porcelain doll pose: gait phase, mood and head yaw are all quantised, so the figure moves in
    /// rigid jumps.
    /// </summary>
    private static void PosePorcelainDoll(HunterAnimationRig rig, float moving, float running,
        float tag, float landing, float doorReach)
    {
        // Quantise the gait phase so the rigid doll moves in discrete steps while keeping the stride timing.
        var updates = MathF.Floor(rig.LocomotionPhase * 2.5f);
        var phase = updates / 2.5f;
        var swing = MathF.Sin(phase) * moving;
        // Quantise the doll's mood slowly so its chin settles on a few discrete values.
        var mood = MathF.Round(MathF.Sin(phase * 0.53f + rig.Seed) * 3.0f) / 3.0f;
        // Head yaw snaps to 0.2 rad steps, e.g. 0.33 rounds 1.65 to 2, giving 0.4.
        var faceYaw = MathF.Round(rig.TrackingYaw * 5.0f) / 5.0f;
        Pose(rig.LeftArm, rig.LeftArmRest,
            -swing * 0.42f - rig.InspectionBlend * 0.62f - tag * 1.28f - doorReach * 0.45f, 0.0f,
            -mood * 0.06f);
        Pose(rig.RightArm, rig.RightArmRest,
            swing * 0.38f - rig.InspectionBlend * 0.62f - tag * 1.28f - doorReach * 0.72f, 0.0f,
            mood * 0.06f);
        Pose(rig.Body, rig.BodyRest, running * 0.14f + landing * 0.16f, rig.TrackingYaw * 0.18f, swing * 0.07f);
        Pose(rig.Head, rig.HeadRest,
            mood * 0.16f + rig.InspectionBlend * 0.2f + rig.ListeningBlend * 0.12f,
            faceYaw + mood * 0.34f - rig.PeekSide * rig.PeekBlend * 0.28f,
            -0.18f - mood * 0.22f - rig.PeekSide * (rig.PeekBlend * 0.1f + rig.ListeningBlend * 0.23f));
        rig.Root.Position += Vector3.Up *
                             (MathF.Abs(swing) * 0.021f - moving * 0.056f - rig.InspectionBlend * 0.08f);
    }

    /// <summary>
    /// Mourner pose: a drooping head and hanging arms. Turn lean only takes effect while running,
    /// and this pose adds no root offset.
    /// </summary>
    private static void PoseMourner(HunterAnimationRig rig, float stride, float moving, float running,
        float tag, float landing, float doorReach)
    {
        var swing = stride * moving;
        var sharpTurn = rig.TurnLean * running;
        var listen = rig.ListeningBlend;
        Pose(rig.Head, rig.HeadRest,
            0.22f - listen * 0.26f - running * 0.29f - tag * 0.22f, rig.TrackingYaw * 0.64f + sharpTurn * 0.41f, -0.16f + swing * 0.04f);
        Pose(rig.Body, rig.BodyRest,
            moving * 0.14f + landing * 0.13f, swing * 0.1f, sharpTurn * -0.16f);
        Pose(rig.LeftArm, rig.LeftArmRest,
            -0.37f + swing * 0.17f - listen * 0.36f - doorReach * 0.7f, -0.19f, 0.28f - running * 0.23f);
        Pose(rig.RightArm, rig.RightArmRest,
            -0.26f - swing * 0.24f - tag * 0.88f, 0.14f, -0.24f + running * 0.23f);
    }
}
