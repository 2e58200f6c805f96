/*
 * Steers hider actors and lets hunters sense them, inside the partial AiDirector. The hider
 * methods return an (Intent, Aim) pair: a movement direction and a facing direction. Per-hider
 * state lives in _hiderPlans and _hiderPathStates, keyed by actor id and created on first use.
 * HiderArrivalIntent sets WantsToEnterHideSpot, and ShouldHiderInteract later reads and clears it.
 * WanderToShelter chooses a shelter through ChooseHideSpot and steers to it with
 * HiderArrivalIntent. SenseHiders merges sight, reveal, sound and stored-clue evidence through
 * PreferObservation, then can drop the result when a recent decoy or shelter entry applies.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    // ==========================
    // HIDER AI
    // ==========================

    private (Vector2 Intent, Vector2 Aim) HiderArrivalIntent(
        GameState state,
        ActorState hider,
        HideSpotState shelter,
        ActorState? immediateThreat,
        ActorState? audibleThreat)
    {
        var shelterTarget = shelter.InteractionPosition;
        // Squared distance is compared against 1.44, which is 1.2 squared, so arrival means within
        // 1.2 units of the interaction point.
        var approachDistance = (shelterTarget - hider.Position).LengthSquared();
        if (approachDistance <= 1.44f)
        {
            // The flag is read by ShouldHiderInteract, which allows up to 1.6 units, so small
            // drift after arrival still lets the hider enter.
            GetHiderPathState(hider).WantsToEnterHideSpot = shelter.Id;
        }

        // Aim is measured from the shelter point, not from the hider. It faces the immediate
        // threat first, then the audible threat, and otherwise the hidden position inside the
        // spot.
        var aim = immediateThreat is not null
            ? SafeNormalize(immediateThreat.Position - shelterTarget)
            : audibleThreat is not null ? SafeNormalize(audibleThreat.Position - shelterTarget)
            : SafeNormalize(shelter.HiddenPosition - shelterTarget);
        // Once in range the hider stops moving (zero intent) and only turns, waiting for the
        // interaction to fire.
        if (approachDistance <= 1.44f)
            return (Vector2.Zero, aim);

        return NavigateTowardHiderIntent(state, hider, shelterTarget, shelter.Floor, immediateThreat, audibleThreat);
    }

    private (Vector2 Intent, Vector2 Aim) NavigateTowardHiderIntent(
        GameState state,
        ActorState hider,
        Vector2 target,
        int targetFloor,
        ActorState? immediateThreat,
        ActorState? audibleThreat)
    {
        var intent = RouteToward(state, hider, target, targetFloor);
        // Fall back to a local door approach only when no route is available,
        // never instead of one.
        if (intent == Vector2.Zero)
        {
            intent = SafeNormalize(HouseGeometry.NavigateTowardDoor(state.House, hider.Floor, hider.Position, target) - hider.Position);
        }
        // With no threat the hider looks where it is moving.
        var aim = immediateThreat is not null ? SafeNormalize(immediateThreat.Position - hider.Position)
            : audibleThreat is not null ? SafeNormalize(audibleThreat.Position - hider.Position)
            : intent;
        return (intent, aim);
    }

    private (Vector2 Intent, Vector2 Aim) RunAway(
        GameState state,
        ActorState hider,
        ActorState? immediateThreat,
        ActorState? audibleThreat)
    {
        // An immediate threat takes priority over one that is only heard.
        var threat = immediateThreat ?? audibleThreat;
        // With nothing to flee, the hider wanders and keeps its current facing.
        if (threat is null)
            return (Wander(hider.Id, state.Tick), hider.Facing);

        var away = SafeNormalize(hider.Position - threat.Position);
        // If the away vector normalizes to zero, a wander direction replaces it so the hider still
        // moves.
        if (away == Vector2.Zero) away = Wander(hider.Id, state.Tick);
        // The hider flees away from the threat while still facing it.
        return (away, SafeNormalize(threat.Position - hider.Position));
    }

    private (Vector2 Intent, Vector2 Aim) InvestigateNoise(
        GameState state,
        ActorState hider,
        HiderPlan plan,
        HiderNoiseCue noise,
        ActorState? immediateThreat,
        ActorState? audibleThreat)
    {
        plan.PendingInvestigation = noise.Position;
        // A noise on another floor is dropped at once. The hider goes back to shelter seeking,
        // using its difficulty profile.
        if (noise.Floor != hider.Floor)
        {
            plan.PendingInvestigation = null;
            return WanderToShelter(state, hider, plan, DifficultyProfile.For(hider.Difficulty));
        }

        var noiseDistance = Vector2.Distance(hider.Position, noise.Position);
        // Within 1.4 units the investigation counts as done. The hider stops and faces the noise.
        if (noiseDistance < 1.4f)
        {
            plan.PendingInvestigation = null;
            return (Vector2.Zero, SafeNormalize(noise.Position - hider.Position));
        }

        var intent = RouteToward(state, hider, noise.Position, noise.Floor);
        // If routing gives nothing, the hider walks in a straight line toward the noise.
        if (intent == Vector2.Zero) intent = SafeNormalize(noise.Position - hider.Position);
        // Aim follows movement and only falls back to the direct bearing when intent is still
        // zero.
        var aim = intent == Vector2.Zero ? SafeNormalize(noise.Position - hider.Position) : intent;
        return (intent, aim);
    }

    private (Vector2 Intent, Vector2 Aim) WanderToShelter(
        GameState state,
        ActorState hider,
        HiderPlan plan,
        DifficultyProfile profile)
    {
        // A committed shelter is kept until its deadline passes and only while the spot still
        // exists. This keeps a new choice from replacing it every tick.
        if (plan.WanderGoal is not null
            && state.Tick < plan.WanderGoalDeadlineTick
            && plan.CurrentShelter is int committed
            && state.House.HideSpots.TryGetValue(committed, out var committedShelter))
        {
            return HiderArrivalIntent(state, hider, committedShelter, null, null);
        }

        var shelter = ChooseHideSpot(state, hider, plan, null, null, profile);

        if (shelter is not null)
        {
            plan.CurrentShelter = shelter.Id;
            plan.WanderGoal = shelter.InteractionPosition;
            // The deadline is six times _tickRate ticks ahead, and at least 1 tick. For example,
            // _tickRate 30 gives 180 ticks.
            plan.WanderGoalDeadlineTick = state.Tick + Math.Max(1, (int)(_tickRate * 6f));
            return HiderArrivalIntent(state, hider, shelter, null, null);
        }

        // With no eligible shelter, the goal is cleared and the hider wanders, facing its
        // direction of travel.
        plan.WanderGoal = null;
        var goalAim = Wander(hider.Id, state.Tick);
        return (goalAim, goalAim);
    }

    private HideSpotState? ChooseHideSpot(GameState state, ActorState hider, HiderPlan plan, ActorState? immediateThreat, ActorState? audibleThreat, DifficultyProfile profile)
    {
        // The lowest score wins, so every term below is a penalty added to the walking distance.
        HideSpotState? best = null;
        float bestScore = float.MaxValue;
        // The seed depends only on the tick. Hiders evaluated on the same tick therefore share the
        // same tie-breaking offsets, and those offsets change from tick to tick.
        uint seedState = (uint)(state.Tick * unchecked((int)2654435761));
        foreach (var spot in state.House.HideSpots.Values)
        {
            // A spot is eligible only if it is on the hider's floor, its hidden position is not
            // blocked, and the hider fits there.
            if (spot.Floor != hider.Floor) continue;
            if (HidingRules.IsPositionBlocked(state.House, spot.Floor, spot.HiddenPosition, spot.Id)) continue;
            if (!HidingRules.HasActorClearance(state, hider, spot.Floor, spot.HiddenPosition)) continue;

            var target = spot.InteractionPosition;
            var distance = Vector2.Distance(hider.Position, target);
            // The search radius applies only when no threat is close. Under immediate threat, any
            // eligible spot on the floor may be chosen.
            if (distance > HiderHideSearchRadius && immediateThreat is null) continue;

            var clearanceFromThreat = 0f;
            if (immediateThreat is not null)
            {
                // Spots within 10 units of the threat get a penalty of 10 minus that distance. A
                // spot 3 units away adds 7; one 12 units away adds 0.
                clearanceFromThreat = Math.Max(0f, 10f - Vector2.Distance(immediateThreat.Position, target));
            }
            var hearingAvoidance = 0f;
            if (audibleThreat is { } loud && Vector2.Distance(loud.Position, target) < 4f)
            {
                // This is a flat penalty for spots within 4 units of a hunter that can be heard.
                hearingAvoidance = 4f;
            }

            var repeatPenalty = 0f;
            foreach (var recent in plan.RecentShelters)
            {
                // Each time the spot appears in the recent list it adds 1.2. Because the list is
                // trimmed to 3 below, this adds at most 3.6.
                if (recent == spot.Id) repeatPenalty += 1.2f;
            }

            // Bounded hash offset: only settles near-ties, never overcomes
            // real distance.
            var variety = (float)((uint)(seedState ^ spot.Id) % 100u) / 1000f;

            // Worked example: spot A at 5 units that was used once scores 6.2 plus variety. Spot B
            // at 6 units scores 6 plus variety, so B wins. Variety never exceeds 0.099.
            var score = distance + (clearanceFromThreat + hearingAvoidance) + repeatPenalty + variety;
            if (score < bestScore)
            {
                bestScore = score;
                best = spot;
            }
        }

        if (best is not null)
        {
            // The chosen spot is appended and the oldest entries are removed first, keeping the
            // last three choices.
            plan.RecentShelters.Add(best.Id);
            while (plan.RecentShelters.Count > 3) plan.RecentShelters.RemoveAt(0);
        }

        return best;
    }

    private static (ActorState? Hunter, float Distance) NearestVisibleHunter(GameState state, ActorState hider, float senseRadius)
    {
        // A hider that cannot see finds no hunter and reports float.MaxValue as the distance.
        if (!hider.CanSeeAt(state.Tick)) return (null, float.MaxValue);
        ActorState? best = null;
        float bestDistance = float.MaxValue;
        foreach (var actor in state.Actors.Values)
        {
            // Only Haunted actors that can act count as hunters.
            if (actor.Team != Team.Haunted || !actor.CanAct) continue;
            if (actor.Floor != hider.Floor) continue;
            var distance = Vector2.Distance(actor.Position, hider.Position);
            if (distance > senseRadius || !HouseGeometry.HasLineOfSight(state.House, hider.Floor, hider.Position, actor.Position)) continue;
            // Veiled hunters are skipped even when they are in range and in line of sight.
            if (HunterSignatureRules.IsVeiled(state, actor)) continue;
            if (distance < bestDistance)
            {
                best = actor;
                bestDistance = distance;
            }
        }

        return (best, bestDistance);
    }

    private static (ActorState? Hunter, float Distance) NearestAudibleHunter(GameState state, ActorState hider, float hearingRadius)
    {
        ActorState? best = null;
        float bestDistance = float.MaxValue;
        foreach (var actor in state.Actors.Values)
        {
            if (actor.Team != Team.Haunted || !actor.CanAct) continue;
            var floorSep = Math.Abs(actor.Floor - hider.Floor);
            if (floorSep > 1) continue;
            // A floor apart adds 14 to the effective distance, so a hunter directly above or below
            // is heard only if that value is within the hearing radius; two or more floors apart
            // are never heard.
            var distance = Vector2.Distance(actor.Position, hider.Position) + floorSep * 14f;
            // The floor offset is already included here, so the radius check covers both the
            // horizontal gap and the floor gap.
            if (distance > hearingRadius) continue;
            if (distance < bestDistance)
            {
                best = actor;
                bestDistance = distance;
            }
        }

        return (best, bestDistance);
    }

    private HiderNoiseCue? NearestInterestingNoise(GameState state, ActorState hider, HiderPlan plan)
    {
        HiderNoiseCue? bestCue = null;
        var bestDistance = float.MaxValue;
        foreach (var incident in state.RecentIncidents)
        {
            // Incidents up to the last time a noise was taken are skipped.
            if (incident.Tick <= plan.LastNoiseTick) continue;
            // DoorToggled covers both a door opening and a door closing.
            if (incident.Kind != IncidentKind.PropImpact
                && incident.Kind != IncidentKind.DoorToggled)
                continue;
            var directDistance = Vector2.Distance(hider.Position, incident.Position);
            const float hiderMaxTempt = 17.5f;
            // The 17.5 limit uses 2D distance, whatever floor the incident is on.
            if (directDistance > hiderMaxTempt) continue;
            if (directDistance < bestDistance)
            {
                bestDistance = directDistance;
                // The cue's floor is the source actor's current floor when that actor is known.
                // Otherwise it is assumed to be the hider's own floor.
                var floor = hider.Floor;
                if (incident.SourceActorId is Guid sourceId
                    && state.Actors.TryGetValue(sourceId, out var sourceActor))
                {
                    floor = sourceActor.Floor;
                }
                bestCue = new HiderNoiseCue(incident.Position, floor, incident.Tick);
            }
        }

        // The current tick is stored, not the chosen incident's tick. Incidents that lost on this
        // call are therefore also never offered again.
        if (bestCue is not null) plan.LastNoiseTick = state.Tick;
        return bestCue;
    }

    private ToolKind? DecideHiderTool(GameState state, ActorState hider)
    {
        if (state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting)) return null;
        // A pending tool is used only if the hider holds it. Otherwise it stays pending rather
        // than being cleared.
        if (_hiderPlans.TryGetValue(hider.Id, out var plan)
            && plan.PendingTool is ToolKind requested
            && HasTool(hider, requested))
        {
            plan.PendingTool = null;
            return requested;
        }
        return null;
    }

    private bool ShouldHiderInteract(GameState state, ActorState hider)
    {
        if (state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting)) return false;
        if (hider.HiddenSpotId is not null)
        {
            // Already hidden - hold position until the dwell elapses.
            return _hiderPlans.TryGetValue(hider.Id, out var plan) && state.Tick >= plan.DwellDeadlineTick;
        }

        // Use the hider's path intent: they have arrived at the doorway of a
        // hide spot. Enter rather than loiter outside.
        if (_hiderPathStates.TryGetValue(hider.Id, out var pathState)
            && pathState.WantsToEnterHideSpot is int shelterId
            && state.House.HideSpots.TryGetValue(shelterId, out var shelter)
            && shelter.Floor == hider.Floor
            && Vector2.DistanceSquared(hider.Position, shelter.InteractionPosition) <= 1.6f * 1.6f)
        {
            // The flag is cleared so that one arrival produces exactly one enter interaction.
            pathState.WantsToEnterHideSpot = null;
            return true;
        }

        // Otherwise the hider interacts whenever it stands near a closed door, which opens the
        // way.
        return IsNearClosedDoor(state, hider.Position, hider.Floor);
    }

    private HiderPlan GetHiderPlan(ActorState hider)
    {
        // Plans are created lazily and kept per hider id across ticks.
        if (!_hiderPlans.TryGetValue(hider.Id, out var plan))
        {
            plan = new HiderPlan();
            _hiderPlans[hider.Id] = plan;
        }
        return plan;
    }

    private HiderPathState GetHiderPathState(ActorState hider)
    {
        if (!_hiderPathStates.TryGetValue(hider.Id, out var pathState))
        {
            pathState = new HiderPathState();
            _hiderPathStates[hider.Id] = pathState;
        }
        return pathState;
    }

    internal void RememberRevealClue(GameState state, ActorState hunter, RevealClue clue)
    {
        // The clue points 4.5 units along the reveal bearing, snapped to a reachable spot, with
        // fixed confidence 0.65.
        var target = AccessibleSoundTarget(state, hunter.Floor, hunter.Position + clue.Bearing * 4.5f);
        // Any earlier pending clue is overwritten. The clue has no source actor, and decoy reveals
        // are tagged so SenseHiders can treat them apart.
        GetHunterPlan(hunter, state.Tick).PendingClue = new HunterClue(
            target,
            hunter.Floor,
            state.Tick,
            Confidence: 0.65f,
            SourceActorId: null,
            Stimulus: clue.IsDecoy ? HunterStimulus.Decoy : HunterStimulus.Reveal);
    }

    private HunterObservation? SenseHiders(GameState state, ActorState hunter, HunterPlan plan)
    {
        // Recent incidents are recorded before sensing, so clues from this tick can be used.
        RememberRecentIncidents(state);

        HunterObservation? best = null;
        var profile = DifficultyProfile.For(hunter.Difficulty);
        var archetype = HunterProfile.For(hunter.HunterArchetype);
        var facing = SafeNormalize(hunter.Facing);
        var senseSightRadius = profile.SightRadius * archetype.SightMultiplier;
        var canSee = hunter.CanSeeAt(state.Tick);
        var hearingThreshold = HearingThreshold(hunter.Difficulty);

        // Ordering by id makes the pass, and so the choices PreferObservation makes between equal
        // observations, independent of dictionary order.
        foreach (var actor in state.Actors.Values.Where(IsHuntableHider).OrderBy(actor => actor.Id))
        {
            if (actor.Floor != hunter.Floor) continue;

            var toActor = actor.Position - hunter.Position;
            var distance = toActor.Length();
            var direction = SafeNormalize(toActor);
            var closeCue = distance <= 2.25f;
            // A dot product of at least -0.35 covers roughly 110 degrees to either side of the
            // facing direction. A hider within 2.25 units, or a hunter with zero facing, passes
            // regardless of direction.
            var facingCue = facing == Vector2.Zero || Vector2.Dot(facing, direction) >= -0.35f;
            // Hidden hiders cannot be seen. The sight range is scaled by the hider's visibility,
            // and both line of sight and the absence of a closed door are required.
            if (canSee
                && !actor.HiddenSpotId.HasValue
                && (closeCue || facingCue)
                && distance <= senseSightRadius * VisibilityMultiplier(state, actor)
                && HouseGeometry.HasLineOfSight(state.House, hunter.Floor, hunter.Position, actor.Position)
                && !HouseGeometry.CrossesClosedDoor(state.House, hunter.Floor, hunter.Position, actor.Position))
            {
                // Sight has full confidence, and continue skips the weaker cues for this hider.
                best = PreferObservation(best, new HunterObservation(actor.Id, actor.Position, actor.Floor, HunterStimulus.Sight, distance, 1f));
                continue;
            }

            if (actor.RevealedTimer > 0f)
            {
                // A revealed hider is placed with a stable, tick-keyed offset that is snapped to a
                // reachable point, at confidence 0.82.
                best = PreferObservation(best, new HunterObservation(
                    actor.Id,
                    AccessibleSoundTarget(state, actor.Floor, AddStableUncertainty(actor.Position, hunter.Id, actor.Id, state.Tick, RevealedUncertainty(hunter.Difficulty))),
                    actor.Floor,
                    HunterStimulus.Reveal,
                    distance,
                    0.82f));
                continue;
            }

            if (actor.Noise < hearingThreshold)
                continue;

            // Louder hiders are heard from further away, but the noise factor never drops below
            // 0.28. For example, noise 0.1 still uses 0.28.
            var hearingRadius = profile.HearingRadius * archetype.HearingMultiplier * MathF.Max(0.28f, actor.Noise);
            if (distance > hearingRadius)
                continue;

            var propagation = AcousticRules.Propagation(state.House, hunter.Floor, hunter.Position, actor.Floor, actor.Position, hearingRadius);
            if (!propagation.IsAudible)
                continue;

            // Muffled sound widens the position error by 1.7 times.
            var uncertainty = HearingUncertainty(hunter.Difficulty, actor.Noise) * (propagation.IsMuffled ? 1.7f : 1f);
            // The jitter key changes about every half _tickRate ticks instead of every tick, so
            // the estimate holds steady briefly. Confidence is 0.42 + 0.18×noise − 0.2×(effective
            // distance / radius) − 0.15 if muffled, clamped to 0.25–0.92. Noise 1 at half the
            // radius, not muffled, gives 0.5.
            best = PreferObservation(best, new HunterObservation(
                actor.Id,
                AccessibleSoundTarget(state, actor.Floor, AddStableUncertainty(actor.Position, hunter.Id, actor.Id, state.Tick / Math.Max(1, _tickRate / 2), uncertainty)),
                actor.Floor,
                HunterStimulus.Sound,
                distance,
                Math.Clamp(0.42f + actor.Noise * 0.18f - propagation.EffectiveDistance / MathF.Max(hearingRadius, 1f) * 0.2f - (propagation.IsMuffled ? 0.15f : 0f), 0.25f, 0.92f)));
        }

        // A stored clue applies when it is on this floor or was heard across floors, and only
        // within the difficulty's memory window.
        if (plan.PendingClue is { } clue
            && (clue.Floor == hunter.Floor || clue.HeardAcrossFloors)
            && state.Tick - clue.Tick <= MemoryDurationTicks(hunter.Difficulty))
        {
            // Shelter clues keep their exact position; other clues are snapped to a reachable
            // point.
            best = PreferObservation(best, new HunterObservation(clue.SourceActorId, clue.Stimulus is HunterStimulus.ShelterEntry or HunterStimulus.ShelterNoise ? clue.Position : AccessibleSoundTarget(state, clue.Floor, clue.Position), clue.Floor, clue.Stimulus, Vector2.Distance(hunter.Position, clue.Position), clue.Confidence, clue.Tick, clue.TagLure));
        }

        // Right after a decoy, sound-based evidence is ignored until the
        // hunter has reached the last known target.
        if (plan.LastStimulus == HunterStimulus.Decoy
            && plan.LastKnownTarget is { } lastLive && state.Tick - plan.LastContactTick <= _tickRate * 2
            && Vector2.DistanceSquared(hunter.Position, lastLive) > 4f
            && best is { Stimulus: HunterStimulus.Sound or HunterStimulus.Decoy or HunterStimulus.ShelterNoise })
        {
            best = null;
        }

        // After a shelter entry, while a recent shelter clue exists, only sight or another shelter
        // entry can replace the hunter's focus.
        if (plan.LastStimulus == HunterStimulus.ShelterEntry
            && HasRecentShelterClue(state, hunter, plan)
            && best is not null
            && best.Value.Stimulus != HunterStimulus.Sight
            && best.Value.Stimulus != HunterStimulus.ShelterEntry)
        {
            best = null;
        }

        return best;
    }
}
