/*
 * Drives the procedural animation of haunted-team hunters. World incidents are filtered into a
 * bounded queue, then drained to set short reaction timers on a per-actor rig. Each frame
 * AnimateHunterPresentation decays those timers, advances the crawl state and gait phase, offsets
 * and tilts the actor's root node, and layers archetype, crawl, leg and capture poses on top. Rigs
 * are cached by actor id and rebuilt when the actor's root node changes or is no longer a valid
 * instance. Capture poses are timed against the simulation tick, so offline play and online play
 * share one timeline.
 */
using Godot;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections;
using System.Net.Http;
using System.Security.Cryptography;
using HorrorTag.Core;
using HorrorTag.Networking;
using System.Text.Json;
using System.Text.RegularExpressions;
using HorrorTag.Updates;
namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Layers a timed capture lunge onto the rig; AnimateHunterPresentation calls it after the
    /// archetype, crawl and leg poses. It does nothing once rig.Capture is cleared.
    /// </summary>
    private void ApplyHunterCapturePose(ActorState hunter, HunterAnimationRig rig, float delta)
    {
        if (rig.Capture is not { } capture) return;
        var simulation = _simulation!;
        // Offline, the render tick adds the fraction of a tick held in the accumulator, clamped to
        // 0..1; for example, tick 100 with 0.01 s accumulated at 60 ticks per second gives 100.6.
        // Online, it uses the remote render tick once the remote clock has started, or else the
        // plain state tick.
        var renderTick = _onlineClient is null
            ? simulation.State.Tick + Math.Clamp(_accumulator * simulation.Config.TickRate, 0, 1)
            : _remoteClockStarted ? _remoteRenderTick : simulation.State.Tick;
        // Taking the larger of the locally accumulated time and the tick-derived time keeps the
        // pose from running backward when the render tick lags. For example, a capture at tick 100
        // seen at render tick 103 with a FixedDelta of 1/60 gives 0.05 s.
        var elapsed = MathF.Max(capture.Elapsed,
            (float)(renderTick - capture.Tick) * simulation.Config.FixedDelta);
        // A floor change or the end of the archetype's pose duration ends the capture for good.
        if (hunter.Floor != capture.Floor ||
            elapsed >= CapturePoseSeconds(hunter.HunterArchetype))
        {
            rig.Capture = null;
            return;
        }
        // Storing elapsed plus delta lets the next frame start no earlier than this one, even if
        // the render tick stalls.
        rig.Capture = capture with { Elapsed = elapsed + delta };
        var contact = capture.Contact - hunter.Position;
        // A negative elapsed time (render tick still before the capture tick) or a contact more
        // than 3 units away (9 is 3 squared) skips the pose for this frame. The capture itself
        // keeps timing.
        if (elapsed < 0 || contact.LengthSquared() > 9f) return;
        var pose = SampleHunterCapturePose(hunter.HunterArchetype, elapsed, _reduceScareMotion);
        var localContact = new Vector3(contact.X, 0, contact.Y);
        // Impact is the sideways share of the contact offset along the root's X axis, clamped to
        // -1..1. It ramps in over the first 0.14 s and fades out from 0.34 s to the end of the
        // pose. It is scaled by 0.22, or by 0.07 with reduced motion, and is applied as extra head
        // yaw.
        var impact = Mathf.Clamp(localContact.Dot(rig.Root.Basis.X), -1, 1) *
                     SmoothRange(elapsed, 0, 0.14f) *
                     (1 - SmoothRange(elapsed, 0.34f, CapturePoseSeconds(hunter.HunterArchetype))) *
                     (_reduceScareMotion ? 0.07f : 0.22f);
        AddRotation(rig.Body, pose.Body);
        AddRotation(rig.Head, pose.Head + Vector3.Up * impact);
        AddRotation(rig.LeftArm, pose.LeftArm);
        AddRotation(rig.RightArm, pose.RightArm);
    }
    /// <summary>
    /// Returns body, head, left-arm and right-arm rotation offsets for a given age. Outside the
    /// pose window it returns default.
    /// </summary>
    private static HunterCapturePose SampleHunterCapturePose(
        HunterArchetype archetype, float age, bool reducedMotion)
    {
        var duration = CapturePoseSeconds(archetype);
        if (age < 0 || age >= duration) return default;
        // Progress is normalised to 0..1 over the archetype's duration, so every envelope below is
        // a share of that duration.
        var progress = age / duration;
        var strike = SmoothRange(progress, 0, reducedMotion ? 0.25f : 0.12f);
        var recovery = 1 - SmoothRange(progress, reducedMotion ? 0.51f : 0.55f, 1);
        // Body is the strike ramp times the recovery fade. For example, at full motion and
        // progress 0.3 both factors are 1, so body is 1; at progress 0.9 the recovery factor has
        // shrunk it.
        var body = strike * recovery;
        // Grip rises between 16% and 39% of progress and shares the recovery fade.
        var grip = SmoothRange(progress, 0.16f, 0.39f) * recovery;
        // The pull only exists with full motion; it rises between 48% and 64% of progress and
        // fades back out by 91%.
        var pull = reducedMotion
            ? 0
            : SmoothRange(progress, 0.48f, 0.64f) * (1 - SmoothRange(progress, 0.64f, 0.91f));
        // Reduced motion scales every pose vector by 0.35 and makes grip follow the body envelope,
        // so Wraith's delayed grip is dropped.
        var motion = reducedMotion ? 0.35f : 1;
        if (reducedMotion) grip = body;
        // Each archetype has its own offset set. Any archetype not listed, such as Mourner, uses
        // the last arm.
        return archetype switch
        {
            HunterArchetype.Caretaker => new(
                new Vector3(.28f, -.1f, -.1f) * body * motion,
                new Vector3(.33f, 0, -.08f) * body * motion,
                new Vector3(.38f, -.11f, -.14f) * body * motion,
                new Vector3(-1.24f * body + .28f * pull, .14f * body, .17f * body) * motion),
            HunterArchetype.Poltergeist => new(
                new Vector3(.39f, 0, 0.04f) * body * motion,
                new Vector3(.22f, -.13f, .17f) * body * motion,
                new Vector3(-.92f * body, .34f * body, -.36f * body - .23f * pull) * motion,
                new Vector3(-.95f * body, -.33f * body, .39f * body + .22f * pull) * motion),
            HunterArchetype.Wraith => new(
                new Vector3(.14f * body, .42f * body - .24f * grip, .23f * body) * motion,
                new Vector3(-.12f, -.18f, -.25f) * body * motion,
                new Vector3(-1.12f * body, .52f * body, -.26f * body) * motion,
                new Vector3(-1.02f * grip, -.51f * grip, .22f * grip) * motion),
            HunterArchetype.PorcelainDoll => new(
                new Vector3(.14f, 0, 0) * body * motion,
                new Vector3(.05f, 0, -.36f) * body * motion,
                new Vector3(-1.02f, .13f, -.12f) * body * motion,
                new Vector3(-1.02f, -.13f, .12f) * body * motion),
            _ => new(
                new Vector3(.46f, .14f, -.23f) * body * motion,
                new Vector3(.56f, .12f, .24f) * body * motion,
                new Vector3(-.58f, .46f, .42f) * body * motion,
                new Vector3(-.61f * body + .18f * pull, -.44f * body, .27f * body) * motion),
        };
    }

    /// <summary>
    /// Builds an arm from two sculpted sleeves, with an Elbow node under the shoulder and a Hand
    /// node under the elbow. It returns the hand so the caller can attach to it.
    /// </summary>
    private static Node3D BuildCrawlingArm(
        Node3D shoulder, float armLength, Material cloth)
    {
        var intimate = armLength > .75f;
        // The upper segment takes 54% of the length and the lower segment the rest plus 0.045. For
        // example, armLength 0.8 gives 0.432 and 0.413, and because 0.8 is above 0.75 the long
        // mesh keys are used.
        var upper = armLength * .54f;
        var lower = armLength - upper + .045f;
        AddSculpted(shoulder, "UpperSleeve",
            intimate ? "crawl-long-upper" : "crawl-upper", upper + .068f, [
                new(0, .063f, .065f), new(.30f, .075f, .077f),
                new(.78f, .103f, .098f), new(.90f, .085f, .079f),
                new(1, .032f, .033f)
            ], cloth, Vector3.Down * (upper + .025f), .012f,
            SculptShape.Sleeve);
        var elbow = new Node3D { Name = "Elbow", Position = Vector3.Down * upper };
        shoulder.AddChild(elbow);
        AddSculpted(elbow, "LowerSleeve",
            intimate ? "crawl-long-lower" : "crawl-lower", lower + .028f, [
                new(0, .041f, .046f), new(.20f, .05f, .052f),
                new(.69f, .064f, .068f), new(1, .061f, .064f)
            ], cloth, Vector3.Down * (lower - .060f), .011f,
            SculptShape.Sleeve);
        var hand = new Node3D { Name = "Hand", Position = Vector3.Down * lower };
        elbow.AddChild(hand);
        return hand;
    }

    /// <summary>
    /// Advances the crawl state machine (Standing, Advancing, Braced, Recovering, then Standing
    /// again) and damps the stair, crawl and brace blends that ApplyCrawlPosture reads.
    /// </summary>
    private void UpdateHunterCrawl(ActorState actor, HunterAnimationRig rig,
        StaircaseState? flight, float delta, bool reset)
    {
        if (rig.LeftReach is null || rig.RightReach is null) return;
        var house = _simulation!.State.House;
        // Stairs count either when already on a flight, or when moving faster than 0.55 with a
        // flight 0.96 units ahead along the facing.
        var walkingOnStairs = flight is not null ||
            rig.MeasuredSpeed > .55f &&
            StairContactRules.FindFlight(house, actor.Floor,
                actor.Position + actor.Facing * .96f) is not null;
        rig.WalkOnStairsBlend = Damp(rig.WalkOnStairsBlend,
            walkingOnStairs ? 1 : 0, 13, delta);
        // That same generic standing loop is legal for an airborne Veil passenger,
        // a posthumous spectator, a round-boundary broadcast, or before the fixed
        // host heartbeat. A missing bodily pocket in one of those frames is not
        // proof that a real Wraith has sought open floor.
        var canPlantCrawlingPose = _simulation?.State.Phase == RoundPhase.Hunting &&
            actor.CanAct && !actor.IsInFallSequence &&
            actor.VerticalPosition <= .025f && !walkingOnStairs;
        // The threshold is lower while already Advancing, so a crawl that has started continues
        // below its starting speed. Poltergeist starts above 1.35 and keeps crawling above 0.75;
        // the others use 3.35 and 2.25.
        var walkingThreshold = actor.HunterArchetype == HunterArchetype.Poltergeist
            ? rig.Crawl == CrawlPhase.Advancing ? .75f : 1.35f
            : rig.Crawl == CrawlPhase.Advancing ? 2.25f : 3.35f;
        // Both speeds must agree: measured speed above the threshold and smoothed speed above 70%
        // of it. This keeps a single fast sample from starting a crawl.
        var isWalking = rig.MeasuredSpeed > walkingThreshold &&
            rig.SmoothedSpeed > walkingThreshold * .7f;
        // While a listening or inspection reaction runs, a Poltergeist stays Braced instead of
        // moving on to Recovering.
        var listeningStop = actor.HunterArchetype == HunterArchetype.Poltergeist &&
            (rig.ListeningReactionRemaining > 0 || rig.InspectionReactionRemaining > 0);
        var target = rig.Crawl;
        // The checks are ordered so that losing the ability to plant, or a reset, forces Standing
        // before any speed test runs. Braced must also last at least 0.39 s before Recovering.
        if (!canPlantCrawlingPose || reset) target = CrawlPhase.Standing;
        else if (isWalking) target = CrawlPhase.Advancing;
        else if (rig.Crawl == CrawlPhase.Advancing) target = CrawlPhase.Braced;
        else if (rig.Crawl == CrawlPhase.Braced && rig.CrawlPhaseAge >= .39f && !listeningStop)
            target = CrawlPhase.Recovering;
        else if (rig.Crawl == CrawlPhase.Recovering && rig.CrawlBlend < .012f)
            target = CrawlPhase.Standing;
        // Phase age counts time in the current phase and restarts at zero on every phase change.
        rig.CrawlPhaseAge = target == rig.Crawl ? rig.CrawlPhaseAge + delta : 0;
        rig.Crawl = target;
        // Only Advancing and Braced pull the crawl blend toward 1. Recovering eases out at rate
        // 7.2, the other plantable phases at 9.2, and non-plantable frames at 19.
        var continuous = target is CrawlPhase.Advancing or CrawlPhase.Braced;
        // A vertical drop is an explicit release from contact with the floor, not
        // ground control. Blend down immediately instead of riding an automatic
        // spring out of a real crawl or Walk Step fall.
        rig.CrawlBlend = reset ? 0 : Damp(rig.CrawlBlend, continuous ? 1f : 0,
            canPlantCrawlingPose
                ? target == CrawlPhase.Recovering ? 7.2f : 9.2f
                : 19f,
            delta);
        rig.BraceBlend = reset ? 0 : Damp(rig.BraceBlend,
            target == CrawlPhase.Braced ? 1f : 0, 12, delta);
    }

    /// <summary>
    /// Blends body, head and coat toward a low crawl stance by CrawlBlend, then plants each reach
    /// through PlantCrawlReach using shared load, basis and stride data.
    /// </summary>
    private static void ApplyCrawlPosture(HunterAnimationRig rig, Vector3 feet, Vector3 travel,
        float stride, float delta, bool reset, float gazeYaw,
        HouseState? house = null, int floor = 0, StaircaseState? flight = null)
    {
        if (rig.LeftReach is null || rig.RightReach is null) return;
        var crawl = rig.CrawlBlend;
        // Impact is a short pulse at the start of an Advancing phase, peaking at 0.065 s and gone
        // by 0.25 s. It applies only when a house is passed.
        var impact = house is not null && rig.Crawl == CrawlPhase.Advancing
            ? SmoothRange(rig.CrawlPhaseAge, 0, .065f) * (1 - SmoothRange(rig.CrawlPhaseAge, .065f, .25f))
            : 0f;
        // Load deepens the crouch while braced or landing. Lean suppresses sway by the same
        // amounts, so a braced body holds still.
        var load = rig.BraceBlend + impact * .85f;
        var lean = house is null ? 1f : (1 - rig.BraceBlend) * (1 - impact * .7f);
        // Sway completes two cycles per gait cycle, one for each reach.
        var sway = MathF.Sin(rig.GaitCycle * MathF.Tau * 2) * lean;
        var lateral = sway * .035f;
        var roll = sway * .14f;
        // The root height is pulled toward the feet by whichever is larger, the crawl blend or the
        // stair blend.
        var floorDatum = Mathf.Lerp(rig.Root.Position.Y, feet.Y, MathF.Max(crawl, rig.WalkOnStairsBlend));
        rig.Root.Position = new(rig.Root.Position.X, floorDatum, rig.Root.Position.Z);
        var breath = MathF.Sin(rig.AmbientTime * 4.2f + rig.Seed) * .017f * rig.BraceBlend;
        rig.Body.Position = rig.BodyPositionRest.Lerp(new(lateral,
            .49f - load * .071f + breath, .24f + load * .074f), crawl);
        rig.Body.Rotation = rig.Body.Rotation.Lerp(new(-1.05f - load * .075f,
            sway * .08f, roll), crawl);
        rig.Head.Position = rig.HeadPositionRest.Lerp(new(sway * .065f,
            .68f - load * .078f + breath, -.58f + load * .06f), crawl);
        var examination = MathF.Sin(rig.AmbientTime * 7.1f + rig.Seed) * (.09f + rig.BraceBlend * .08f);
        rig.Head.Rotation = rig.Head.Rotation.Lerp(new(-.18f - impact * .12f,
            gazeYaw, examination - roll), crawl);
        if (rig.Coat is not null)
        {
            rig.Coat.Position = rig.CoatPositionRest.Lerp(new(0,
                .42f, .63f), crawl);
            rig.Coat.Rotation = new(-.93f * crawl, 0, roll * crawl);
        }
        var currentBasis = new Basis(Vector3.Up, rig.BodyYaw);
        var flatTravel = new Vector3(travel.X, 0, travel.Z);
        // When travel is nearly zero, the stride direction falls back to the body's forward axis
        // (-Z of its basis).
        var strideDirection = flatTravel.LengthSquared() > .000001f
            ? flatTravel.Normalized() : -currentBasis.Z;
        var scale = rig.Root.Scale.Y;

        // The two reaches are offset by 0.38 and 0.88 of the gait cycle, half a cycle apart, so
        // they alternate.
        PlantCrawlReach(rig.LeftReach, -1, (rig.GaitCycle + .38f) % 1,
            house, rig, feet, reset, stride, delta, floor, flight,
            crawl, load, currentBasis, flatTravel, strideDirection, scale);
        PlantCrawlReach(rig.RightReach, 1, (rig.GaitCycle + .88f) % 1,
            house, rig, feet, reset, stride, delta, floor, flight,
            crawl, load, currentBasis, flatTravel, strideDirection, scale);
    }
    /// <summary>
    /// Drops every cached rig and every pending incident, so the next frame rebuilds rigs from
    /// scratch.
    /// </summary>
    private void ResetHunterAnimationPresentation()
    {
        _hunterAnimationRigs.Clear();
        _hunterAnimationIncidents.Clear();
    }
    private void ForgetHunterAnimationPresentation(Guid actorId) =>
        _hunterAnimationRigs.Remove(actorId);
    /// <summary>
    /// Keeps only incident kinds, and SpellCast details, that ObserveHunterAnimationIncidents
    /// reacts to.
    /// </summary>
    private void QueueHunterAnimationIncident(WorldIncident incident)
    {
        var relevant = incident.Kind is IncidentKind.JumpscareHit or
            IncidentKind.ActorTagged or IncidentKind.FloorChanged or
            IncidentKind.HunterTelltale or IncidentKind.DoorToggled or
            IncidentKind.DoorUnlocked or
            IncidentKind.ActorCaptured ||
            incident.Kind == IncidentKind.SpellCast && incident.Detail is
                "VeilDashWarning" or "VeilDash" or "MournerInhale";
        if (!relevant) return;
        // When the queue holds 64 entries, the oldest is dropped so that a burst of incidents
        // cannot grow it without limit.
        if (_hunterAnimationIncidents.Count == 64)
            _hunterAnimationIncidents.Dequeue();
        _hunterAnimationIncidents.Enqueue(incident);
    }
    /// <summary>
    /// Drains the queue and turns each incident into rig timers for the hunter it concerns.
    /// </summary>
    private void ObserveHunterAnimationIncidents()
    {
        if (_simulation is null) return;
        while (_hunterAnimationIncidents.TryDequeue(out var incident))
        {
            // ActorTagged animates the tagged target; every other kind animates its source actor.
            var actorId = incident.Kind switch
            {
                IncidentKind.ActorTagged => incident.TargetActorId,
                IncidentKind.FloorChanged or IncidentKind.HunterTelltale or
                    IncidentKind.DoorToggled or IncidentKind.DoorUnlocked =>
                    incident.SourceActorId,
                IncidentKind.ActorCaptured or IncidentKind.JumpscareHit =>
                    incident.SourceActorId,
                IncidentKind.SpellCast when incident.Detail is
                    "VeilDashWarning" or "VeilDash" or "MournerInhale" =>
                    incident.SourceActorId,
                _ => null,
            };
            // Incidents are skipped unless the actor still exists, is on the Haunted team and has
            // a scene node.
            if (actorId is not { } id ||
                !_simulation.State.Actors.TryGetValue(id, out var actor) ||
                actor.Team != Team.Haunted ||
                !_actorNodes.TryGetValue(id, out var root)) continue;
            var rig = GetHunterAnimationRig(actor, root);
            switch (incident.Kind)
            {
                case IncidentKind.SpellCast when incident.Detail == "VeilDashWarning":
                    rig.VeilWindupRemaining = 0.6f;
                    break;
                case IncidentKind.SpellCast when incident.Detail == "VeilDash":
                    rig.VeilWindupRemaining = 0;
                    break;
                case IncidentKind.SpellCast when incident.Detail == "MournerInhale":
                    rig.ListeningReactionRemaining = 0.6f;
                    break;
                // A tag and a jumpscare hit share one reaction timer.
                case IncidentKind.ActorTagged or IncidentKind.JumpscareHit:
                    rig.TagReactionRemaining = TagReactionSeconds;
                    break;
                case IncidentKind.FloorChanged:
                    rig.FloorTransitionRemaining = FloorTransitionSeconds;
                    break;
                case IncidentKind.DoorToggled or IncidentKind.DoorUnlocked:
                    rig.DoorReachRemaining = .36f;
                    break;
                case IncidentKind.ActorCaptured:
                    ConfirmHunterCapture(incident, actor, rig);
                    break;
                case IncidentKind.HunterTelltale:
                    // "Inspecting" sets a fresh inspection point and floor, falling back to the
                    // actor's floor. "Searched" and "Found" only start a timer when none is
                    // running, so they never move an existing inspection point.
                    if (incident.Detail.StartsWith("Inspecting ", StringComparison.Ordinal))
                    {
                        rig.InspectionReactionRemaining = InspectionReactionSeconds;
                        rig.InspectionPoint = incident.Position;
                        rig.InspectionFloor = incident.Floor ?? actor.Floor;
                        SampleHunterContext(actor, rig);
                    }
                    else if (rig.InspectionReactionRemaining <= 0 &&
                             (incident.Detail.StartsWith("Searched ", StringComparison.Ordinal) ||
                              incident.Detail.StartsWith("Found ", StringComparison.Ordinal)))
                    {
                        rig.InspectionReactionRemaining = InspectionReactionSeconds;
                    }
                    else if (incident.Detail.StartsWith("Listening near ", StringComparison.Ordinal))
                    {
                        rig.ListeningReactionRemaining = ListeningReactionSeconds;
                        rig.InspectionPoint = incident.Position;
                        rig.InspectionFloor = incident.Floor ?? actor.Floor;
                        SampleHunterContext(actor, rig);
                    }
                    break;
            }
        }
    }
    /// <summary>
    /// The per-frame entry point: it updates the rig state, then writes the root transform and the
    /// layered poses in a fixed order.
    /// </summary>
    private void AnimateHunterPresentation(
        ActorState actor, Node3D root, WraithClingState? renderedCling)
    {
        if (_simulation is null) return;
        // Clamping delta to 0.05 s keeps a frame hitch from jumping timers or blends forward in
        // one step.
        var delta = Mathf.Clamp((float)GetProcessDeltaTime(), 0, .05f);
        var rig = GetHunterAnimationRig(actor, root);
        UpdateHunterKinematics(actor, rig);
        var current = root.Position;
        var travel = current - rig.LastRenderFeet;
        var flight = FootstepFlight(actor, current);
        // Motion resets when there is no previous sample, when the feet jump more than 1.2 units
        // (a teleport), or during a fall. Smoothing is then skipped.
        var resetMotion = !rig.HasRenderSample || travel.LengthSquared() > 1.2f * 1.2f || actor.IsInFallSequence;
        var facingYaw = root.Rotation.Y;
        var yawDelta = Mathf.AngleDifference(rig.BodyYaw, facingYaw);
        var turnSmoothing = actor.HunterArchetype == HunterArchetype.PorcelainDoll ? 14f : 8.5f;
        // The Porcelain Doll turns faster (14 versus 8.5) to track its facing.
        rig.BodyYaw = resetMotion ? facingYaw :
            Mathf.LerpAngle(rig.BodyYaw, facingYaw, 1 - MathF.Exp(-delta * turnSmoothing));
        rig.TurnLean = Damp(rig.TurnLean, resetMotion ? 0 : Math.Clamp(yawDelta, -.64f, .64f), 12f, delta);
        rig.LastRenderFeet = current;
        rig.HasRenderSample = true;
        rig.AmbientTime += delta;
        rig.TagReactionRemaining = MathF.Max(0, rig.TagReactionRemaining - delta);
        rig.VeilWindupRemaining = MathF.Max(0, rig.VeilWindupRemaining - delta);
        rig.InspectionReactionRemaining = MathF.Max(0, rig.InspectionReactionRemaining - delta);
        rig.ListeningReactionRemaining = MathF.Max(0, rig.ListeningReactionRemaining - delta);
        rig.ListeningBlend = Damp(rig.ListeningBlend, rig.ListeningReactionRemaining > 0 ? 1f : 0, 9, delta);
        rig.BrakeRemaining = resetMotion ? 0 : MathF.Max(0, rig.BrakeRemaining - delta);
        UpdateHunterCrawl(actor, rig, flight, delta, resetMotion);
        rig.FloorTransitionRemaining = MathF.Max(0, rig.FloorTransitionRemaining - delta);
        rig.DoorReachRemaining = MathF.Max(0, rig.DoorReachRemaining - delta);
        // A rendered Wraith cling takes over the whole presentation for this frame.
        if (PresentWraithCling(actor, rig, renderedCling, current, travel, delta, resetMotion)) return;

        var speedEnergy = SmoothRange(rig.SmoothedSpeed, .08f, .72f);
        var walkEnergy = SmoothRange(rig.SmoothedSpeed, 2.9f, 4.55f);
        var stride = actor.HunterArchetype switch
        {
            HunterArchetype.Caretaker => Mathf.Lerp(.66f, .93f, walkEnergy),
            HunterArchetype.PorcelainDoll => Mathf.Lerp(.41f, .58f, walkEnergy),
            HunterArchetype.Poltergeist => .62f,
            _ => .82f,
        };
        if (flight is not null)
            // An inclined mesh occupies much more travel for one visible footfall;
            // its cadence must not preserve horizontal speed into a higher rate.
            stride = MathF.Min(stride, .56f);

        var travelHorizontal = new Vector2(travel.X, travel.Z).Length();
        // The gait advances one full cycle per two strides of horizontal travel. For example, with
        // stride 0.82, moving 0.164 adds 0.1 to the cycle.
        if (!resetMotion) rig.GaitCycle = (rig.GaitCycle + travelHorizontal / (stride * 2)) % 1;
        rig.LocomotionPhase = rig.GaitCycle * MathF.Tau;
        var targetInspection = rig.InspectionReactionRemaining > 0 ? 1f : 0f;
        rig.InspectionBlend = Damp(rig.InspectionBlend, targetInspection, 8.5f, delta);
        // Doorway peeks are only for bots that are near a doorway, off stairs, mostly upright,
        // slow and not inspecting or listening.
        var targetPeek = actor.IsBot && rig.NearDoorway && flight is null &&
                         rig.CrawlBlend < .15f && rig.SmoothedSpeed < .72f &&
                         rig.InspectionBlend < .35f && rig.ListeningBlend < .35f
            ? 1f : 0f;
        rig.PeekBlend = Damp(rig.PeekBlend, targetPeek, 6.5f, delta);
        rig.StairPitch = Damp(rig.StairPitch, rig.TargetStairPitch, 8, delta);
        rig.TrackingYaw = Damp(rig.TrackingYaw, ResolveTrackingYaw(actor, rig),
            rig.InspectionBlend > .2f ? 12f : 5, delta);

        var strideMotion = MathF.Sin(rig.LocomotionPhase);
        var tagReaction = ReactionArc(rig.TagReactionRemaining, TagReactionSeconds) * (_reduceScareMotion ? .25f : 1f);
        var transition = ReactionArc(rig.FloorTransitionRemaining, FloorTransitionSeconds);
        var doorReach = ReactionArc(rig.DoorReachRemaining, .36f);
        // Braking measures the time since the brake began. The brake ramps in over 0.07 s and
        // fades from 0.1 s to BrakeSeconds.
        var braking = BrakeSeconds - rig.BrakeRemaining;
        var brake = SmoothRange(braking, 0, .07f) * (1 - SmoothRange(braking, .1f, BrakeSeconds));
        var peek = rig.PeekSide * rig.PeekBlend;
        var peekDistance = actor.HunterArchetype switch
        {
            HunterArchetype.Caretaker => .30f,
            HunterArchetype.Poltergeist => .46f,
            HunterArchetype.Wraith => .38f,
            HunterArchetype.PorcelainDoll => .2f,
            _ => .28f,
        };
        // The peek shifts the root sideways, perpendicular to the facing, by the archetype's
        // distance. HidingRules then limits that target against the house.
        if (MathF.Abs(peek) > .01f)
        {
            var anchor = new System.Numerics.Vector2(current.X, current.Z);
            var target = anchor + new System.Numerics.Vector2(actor.Facing.Y, -actor.Facing.X) * peek * peekDistance;
            var reachTarget = HidingRules.ResolveCameraPeek(_simulation.State.House,
                actor.Floor, anchor, target, null);
            root.Position = new(reachTarget.X, root.Position.Y, reachTarget.Y);
        }
        // Floor transitions and brakes lower the root, and a tag reaction lunges it forward unless
        // scare motion is reduced.
        root.Position += Vector3.Down * (transition * (.16f + walkEnergy * .08f) + brake * .085f);
        if (!_reduceScareMotion)
            root.Position += new Vector3(actor.Facing.X, 0, actor.Facing.Y) * (tagReaction * .22f);
        const float peekRoll = .1f;
        // Pitch combines stair slope, transition, tag and brake. Roll combines peek, stride bob
        // and turn lean.
        root.Rotation = new(rig.StairPitch + transition * .08f - tagReaction * .13f - brake * .1f,
            rig.BodyYaw,
            peek * peekRoll + strideMotion * speedEnergy * .022f - rig.TurnLean * .08f);

        switch (actor.HunterArchetype)
        {
            case HunterArchetype.Caretaker:
                PoseCaretaker(rig, strideMotion, speedEnergy, walkEnergy, tagReaction, transition, doorReach);
                break;
            case HunterArchetype.Poltergeist: PoseWraith(rig, strideMotion, speedEnergy, walkEnergy, tagReaction, transition, doorReach); break;
            case HunterArchetype.Wraith: PosePoltergeist(rig, strideMotion, speedEnergy, walkEnergy, tagReaction, transition, doorReach); break;
            case HunterArchetype.PorcelainDoll: PosePorcelainDoll(rig, speedEnergy, walkEnergy, tagReaction, transition, doorReach); break;
            case HunterArchetype.Mourner: PoseMourner(rig, strideMotion, speedEnergy, walkEnergy, tagReaction, transition, doorReach); break;
        }

        // Crawl posture runs after the archetype pose so its blends can pull that pose toward the
        // crawl stance. Gaze yaw adds part of the turn lean to the tracking yaw.
        ApplyCrawlPosture(rig, current, travel, stride, delta, resetMotion,
            rig.TrackingYaw + rig.TurnLean * .43f, _simulation.State.House, actor.Floor, flight);
            PoseActorLegs(rig, actor, flight, current, travel, stride, resetMotion, delta);
            ApplyHunterCapturePose(actor, rig, delta);
        UpdateHunterGlow(rig, actor.HunterArchetype, speedEnergy, walkEnergy);
    }
    /// <summary>
    /// A cached rig is reused only if it was built for this same root node and that node is still a
    /// valid instance. Otherwise a new rig replaces the entry.
    /// </summary>
    private HunterAnimationRig GetHunterAnimationRig(ActorState actor, Node3D root)
    {
        if (_hunterAnimationRigs.TryGetValue(actor.Id, out var rig) &&
            ReferenceEquals(rig.Root, root) && GodotObject.IsInstanceValid(root))
            return rig;
        rig = new(root, actor, GetActorBaseHeight(actor), _simulation?.State.Tick ?? 0);
        _hunterAnimationRigs[actor.Id] = rig;
        return rig;
    }
}
