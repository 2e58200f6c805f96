/*
 * Works out each tick's movement for a hunter as a pair: an aim vector, whose length carries
 * speed, and a navigation direction. DecideHauntedMovement checks its options in a fixed order: a
 * Porcelain Doll freezing while watched, pursuing a sensed hider, following a sprint track,
 * working a sound investigation, searching from memory, and finally patrolling rooms. A per-hunter
 * HunterPlan from _hunterPlans holds contact memory, pressure, the current technique and
 * investigation progress. The path state from GetPathState holds search targets and dwell timers.
 * RememberObservation is the single place where contact memory and pressure are refreshed.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    /// <summary>
    /// Builds a point ahead of the hunter at contact distance × 0.42, clamped to 1.7–3.5 units,
    /// then offsets it 2.25 units sideways. FlankRight flips the sign of the sideways offset. If
    /// that side is not navigable, the mirrored side is tried, and null is returned when neither
    /// works. Example: contact at 5 units gives 2.1 units ahead.
    /// </summary>
    private static Vector2? PickFlank(GameState state, ActorState hunter, HunterPlan plan, HunterObservation contact, Vector2 ahead)
    {
        var normal = Perpendicular(ahead);
        var sign = plan.Technique == HunterTechnique.FlankRight ? -1f : 1f;
        var wide = hunter.Position + ahead * Math.Clamp(contact.Distance * 0.42f, 1.7f, 3.5f);
        var candidate = wide + normal * sign * 2.25f;
        if (Navigable(candidate)) return candidate;
        candidate = wide - normal * sign * 2.25f;
        return Navigable(candidate) ? candidate : null;

        // A point counts only if it is not blocked and a walkable segment reaches it from the
        // hunter's current position; closed doors are not checked here.
        bool Navigable(Vector2 point)
        {
            return !HidingRules.IsPositionBlocked(state.House, hunter.Floor, point) &&
                HouseGeometry.HasWalkableSegment(state.House, hunter.Floor, hunter.Position, point);
        }
    }

    /// <summary>
    /// Same test as the flank check, plus a ban on crossing a closed door.
    /// </summary>
    private static bool CanTakePursuitStep(GameState state, ActorState hunter, Vector2 destination)
    {
        return !HidingRules.IsPositionBlocked(state.House, hunter.Floor, destination) &&
            HouseGeometry.HasWalkableSegment(state.House, hunter.Floor, hunter.Position, destination) &&
            !HouseGeometry.CrossesClosedDoor(state.House, hunter.Floor, hunter.Position, destination);
    }
    private (Vector2 AimDirection, Vector2 NavigationDirection) DecideHauntedMovement(GameState state, ActorState hunter)
    {
        var profile = DifficultyProfile.For(hunter.Difficulty);
        var plan = GetHunterPlan(hunter, state.Tick);
        // Pressure decays by 0.035 per second, spread over the ticks and never below 0; at 20
        // ticks per second that is 0.00175 per tick.
        plan.Pressure = MathF.Max(0f, plan.Pressure - 0.035f / _tickRate);
        // A watched doll returns zero aim and zero navigation, so it neither moves nor turns. The
        // flag records that it was watched.
        if (hunter.HunterArchetype == HunterArchetype.PorcelainDoll && IsObservedByHider(state, hunter))
        {
            plan.WatchedByHider = true;
            return (Vector2.Zero, Vector2.Zero);
        }

        // The first unwatched tick after being watched opens a rush window of 0.75 s, at least one
        // tick; at 20 ticks per second that is 15 ticks.
        if (plan.WatchedByHider)
        {
            plan.WatchedByHider = false;
            plan.DollRushUntilTick = state.Tick + Math.Max(1, (int)(0.75f * _tickRate));
        }

        if (SenseHiders(state, hunter, plan) is { } contact)
        {
            TrackCasePursuit(state, hunter, contact);
            ClearInvestigationAssignment(hunter, plan);
            // The stair exit is read before RememberObservation because that call clears
            // StairLead; it is written back on the next lines.
            var seenStairs = KnownStairExit(state, plan, contact);
            RememberObservation(plan, contact, state.Tick);
            plan.StairLead = seenStairs;
            var navigation = SafeNormalize(contact.Position - hunter.Position);
            hunter.Facing = navigation;
            // Only sight drives direct pursuit; heard or indirect contacts go through memory
            // search, though facing has already turned toward them.
            if (contact.Stimulus != HunterStimulus.Sight)
                return FollowMemoryAndSearch(state, hunter, plan);
            var (routeDirection, remaining) = ChooseVisiblePursuit(state, hunter, plan, contact, navigation);
            // The random error is uniform in ±AimError and is used as a rotation angle in radians.
            // It is zeroed while the hunter is on a stair route, so stair travel stays straight.
            var error = (_random.NextFloat() * 2f - 1f) * profile.AimError;
            if (GetPathState(hunter).ActiveStairId != 0) error = 0;
            var aim = SafeNormalize(Vector2.Transform(routeDirection, Matrix3x2.CreateRotation(error)));
            // Aim length is the commitment, which ramps up after acquisition, times the remaining
            // factor from ChooseVisiblePursuit.
            aim *= PursuitCommitment(hunter, plan, state.Tick) * remaining;
            return (aim, navigation);
        }

        if (TryFollowSprintTrack(state, hunter, plan) is { } sprintMovement)
            return sprintMovement;

        if (hunter.InvestigationTarget is { } assigned)
        {
            // A new assignment is detected when nothing is remembered yet, the floor changed, or
            // the target moved more than 0.5 units (0.25 squared). Only then are the timers
            // restarted.
            if (plan.InvestigationTarget is not { } remembered || plan.InvestigationFloor != hunter.InvestigationFloor ||
                Vector2.DistanceSquared(remembered, assigned) > 0.25f)
            {
                var accessible = AccessibleInvestigationTarget(state, hunter.InvestigationFloor, assigned);
                plan.InvestigationTarget = assigned;
                plan.InvestigationFloor = hunter.InvestigationFloor;
                plan.InvestigationStartedTick = state.Tick;
                plan.InvestigationLastProgressTick = state.Tick;
                plan.InvestigationProgressPosition = hunter.Position;
                plan.InvestigationProgressFloor = hunter.Floor;
                // The assignment is seeded into contact memory as a Debug-stimulus observation at
                // the nearest unblocked point, so the memory search below travels to it.
                RememberObservation(plan, new HunterObservation(null, accessible, hunter.InvestigationFloor, HunterStimulus.Debug,
                    Vector2.Distance(hunter.Position, accessible), 0.48f), state.Tick);
            }
            else
            {
                var routeState = GetPathState(hunter);
                // Progress counts on a floor change, or when a route was requested last tick, was
                // available, recovery is over and the hunter moved at least 0.6 units (0.36
                // squared) from the last progress mark.
                if (hunter.Floor != plan.InvestigationProgressFloor || (routeState.RequestedRouteTick == state.Tick - 1 &&
                    !routeState.RouteUnavailable && state.Tick > routeState.RecoveryUntilTick &&
                    Vector2.DistanceSquared(hunter.Position, plan.InvestigationProgressPosition) >= 0.36f))
                {
                    plan.InvestigationProgressPosition = hunter.Position;
                    plan.InvestigationProgressFloor = hunter.Floor;
                    plan.InvestigationLastProgressTick = state.Tick;
                }
                // An assignment is dropped after more than 6 s without progress, or more than 30 s
                // overall. The path is cleared so a fresh route is planned.
                var stalled = state.Tick - plan.InvestigationLastProgressTick > InvestigationStallTicks();
                var expired = state.Tick - plan.InvestigationStartedTick > InvestigationLifetimeTicks();
                if (stalled || expired)
                {
                    ClearInvestigationAssignment(hunter, plan);
                    ForgetContact(plan);
                    GetPathState(hunter).Path = null;
                }
                else
                {
                    // Keeps contact memory from lapsing while the investigation is still live.
                    plan.LastContactTick = state.Tick;
                }
            }

            // Arriving at the remembered point on the assigned floor ends the assignment; the
            // memory search below can still use the point.
            if (hunter.InvestigationTarget.HasValue && hunter.InvestigationFloor == hunter.Floor &&
                plan.LastKnownTarget is { } sounded &&
                IsAtSearchPoint(state, hunter, sounded, 4f))
            {
                ClearInvestigationAssignment(hunter, plan);
            }
        }
        else if (plan.InvestigationTarget.HasValue)
        {
            ResetInvestigationTracking(plan);
        }

        // Memory lasts MemoryDurationTicks after the last contact, but pending search points keep
        // the memory search going past that.
        var remembering = state.Tick - plan.LastContactTick <= MemoryDurationTicks(hunter.Difficulty);
        if (plan.LastKnownTarget.HasValue && (remembering || plan.SearchPoints.Count > 0))
            return FollowMemoryAndSearch(state, hunter, plan);

        ForgetContact(plan);
        return SearchRooms(state, hunter);
    }
    /// <summary>
    /// Reports pursuit to the observatory case, if one exists, keyed by stimulus kind. Contacts
    /// naming the hunter itself and stimuli without a mapping, such as Debug, are ignored.
    /// </summary>
    private void TrackCasePursuit(GameState state, ActorState hunter, HunterObservation contact)
    {
        if (state.ObservatoryCase is null || contact.ActorId == hunter.Id) return;
        var kind = contact.Stimulus switch
        {
            HunterStimulus.Sight or HunterStimulus.ShelterEntry => ObservatoryCaseEventKind.PursuitSight,
            HunterStimulus.Sound or HunterStimulus.ShelterNoise => ObservatoryCaseEventKind.PursuitSound,
            HunterStimulus.Reveal or HunterStimulus.Incident => ObservatoryCaseEventKind.PursuitReveal,
            HunterStimulus.Decoy => ObservatoryCaseEventKind.PursuitDecoy,
            _ => (ObservatoryCaseEventKind?)null
        };
        if (kind is { } eventKind) state.ObservatoryCase.TrackPursuit(
            eventKind,
            hunter.Id,
            contact.ActorId,
            state.Tick,
            MemoryDurationTicks(hunter.Difficulty));
    }

    /// <summary>
    /// Overwrites the plan's contact memory with the observation. Search points survive only when
    /// the observation repeats the same actor, floor and stimulus within 2 units of the search
    /// origin.
    /// </summary>
    private void RememberObservation(HunterPlan plan, HunterObservation observation, int tick)
    {
        // A new actor, or a gap of more than half a second (at least one tick), counts as fresh
        // acquisition. That restarts the commitment ramp, zeroes ExpiresAtTick so the next
        // GetHunterPlan rerolls the technique, and drops any maneuver.
        var refreshed = plan.FocusActorId != observation.ActorId || tick - plan.LastContactTick > Math.Max(1, _tickRate / 2);
        var sameAssignment = plan.SearchPoints.Count > 0 &&
            plan.FocusActorId == observation.ActorId && plan.LastKnownFloor == observation.Floor &&
            plan.LastStimulus == observation.Stimulus &&
            Vector2.DistanceSquared(plan.SearchOrigin, observation.Position) <= 4f;
        if (refreshed) { plan.AcquiredTick = tick; plan.ExpiresAtTick = 0; plan.ManeuverTarget = null; }
        plan.FocusActorId = observation.ActorId;
        plan.StairLead = null;
        plan.LastKnownTarget = observation.Position;
        plan.LastKnownFloor = observation.Floor;
        plan.LastContactTick = tick;
        // SampleTick, when present, records when the clue actually happened rather than when it
        // was processed.
        plan.LastClueTick = observation.SampleTick ?? tick;
        plan.LastStimulus = observation.Stimulus;
        RememberTagLureContact(plan, observation);
        plan.ContactConfidence = observation.Confidence;
        if (!sameAssignment)
        {
            plan.SearchPoints.Clear();
            ResetSearchPoint(plan, 0);
            plan.SearchUntilTick = -1;
        }

        if (observation.Stimulus == HunterStimulus.Sight) plan.LastSeenTick = tick; else if (observation.Stimulus == HunterStimulus.Sound) plan.LastHeardTick = tick;
        // These stimuli replace any pending clue; Reveal and Debug observations leave it in place.
        if (observation.Stimulus is HunterStimulus.Sight or HunterStimulus.Sound or HunterStimulus.ShelterEntry or HunterStimulus.ShelterNoise
            or HunterStimulus.Incident or HunterStimulus.Decoy)
            plan.PendingClue = null;
        var impulse = observation.Stimulus switch
        {
            HunterStimulus.Sight or HunterStimulus.ShelterEntry => 0.42f,
            HunterStimulus.Reveal => 0.28f,
            HunterStimulus.Sound or HunterStimulus.ShelterNoise => 0.2f,
            HunterStimulus.Incident => 0.12f,
            _ => 0f
        };
        // The impulse is per second and is divided by the tick rate. Sight at 20 ticks per second
        // adds 0.021, with the total clamped to 0–1.
        plan.Pressure = Math.Clamp(plan.Pressure + impulse / _tickRate, 0, 1);
    }

    /// <summary>
    /// Ramps from the difficulty floor to 1 over the reaction delay since AcquiredTick, with
    /// pressure adding up to 0.08. Example: Normal with 10 reaction ticks, 4 ticks in and pressure
    /// 0.5 gives ripening 0.5, then 0.52 + 0.24 + 0.04 = 0.80.
    /// </summary>
    private float PursuitCommitment(ActorState hunter, HunterPlan plan, int tick)
    {
        var reactionTicks = Math.Max(1, (int)MathF.Ceiling(DifficultyProfile.For(hunter.Difficulty).ReactionDelay * _tickRate));
        var ripening = Math.Clamp((tick - plan.AcquiredTick + 1f) / reactionTicks, 0f, 1f);
        var floor = hunter.Difficulty switch
        {
            AiDifficulty.Easy => 0.38f,
            AiDifficulty.Normal => 0.52f,
            AiDifficulty.Hard => 0.7f,
            AiDifficulty.Nightmare => 0.9f,
            _ => 0.52f
        };
        return Math.Clamp(floor + (1 - floor) * ripening + plan.Pressure * 0.08f, floor, 1);
    }

    /// <summary>
    /// Converts memory seconds to ticks, rounding up with a minimum of 1; Hard at 20 ticks per
    /// second gives 280.
    /// </summary>
    private int MemoryDurationTicks(AiDifficulty difficulty)
    {
        var seconds = difficulty switch
        {
            AiDifficulty.Easy => 5f,
            AiDifficulty.Normal => 9f,
            AiDifficulty.Hard => 14f,
            AiDifficulty.Nightmare => 20f,
            _ => 9f
        };
        return Math.Max(1, (int)MathF.Ceiling(seconds * _tickRate));
    }

    private int InvestigationStallTicks() => Math.Max(1, (int)MathF.Ceiling(6f * _tickRate));
    /// <summary>
    /// The lifetime is never shorter than the stall limit.
    /// </summary>
    private int InvestigationLifetimeTicks() => Math.Max(InvestigationStallTicks(), (int)MathF.Ceiling(30f * _tickRate));

    /// <summary>
    /// If the sound target is blocked, rings of radius 0.75, 1.5 and so on up to HearingRadius are
    /// probed in eight directions, and the first unblocked point wins. If none is found, the
    /// blocked point is returned as is.
    /// </summary>
    private static Vector2 AccessibleInvestigationTarget(GameState state, int floor, Vector2 target)
    {
        var preferred = AccessibleSoundTarget(state, floor, target);
        if (!HidingRules.IsPositionBlocked(state.House, floor, preferred)) return preferred;
        ReadOnlySpan<Vector2> directions = [
            Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY,
            Vector2.Normalize(Vector2.One), Vector2.Normalize(new(1, -1)),
            Vector2.Normalize(new(-1, 1)), Vector2.Normalize(-Vector2.One)];
        for (var radius = 0.75f; radius <= HearingRadius; radius += 0.75f)
            foreach (var direction in directions)
            {
                var candidate = preferred + direction * radius;
                if (!HidingRules.IsPositionBlocked(state.House, floor, candidate)) return candidate;
            }
        return preferred;
    }

    private static void ClearInvestigationAssignment(ActorState hunter, HunterPlan plan)
    {
        hunter.InvestigationTarget = null;
        ResetInvestigationTracking(plan);
    }

    private static void ResetInvestigationTracking(HunterPlan plan)
    {
        plan.InvestigationTarget = null;
        plan.InvestigationFloor = -1;
        plan.InvestigationStartedTick = -1;
        plan.InvestigationLastProgressTick = -1;
    }

    /// <summary>
    /// Patrols by walking to one target, dwelling there, then picking the next nearest unsearched
    /// hide spot or room, and switching floors after two searches.
    /// </summary>
    private (Vector2 AimDirection, Vector2 NavigationDirection) SearchRooms(GameState state, ActorState hunter)
    {
        if (GetNavigation(state) is null) { var wander = Wander(hunter.Id, state.Tick); return (wander, wander); }
        var pathState = GetPathState(hunter);
        if (state.Tick < pathState.SearchDwellUntilTick)
        {
            // Deliberately wait in place long enough for subtle footsteps to become heard evidence.
            return (Vector2.Zero, SearchLookDirection(state.Tick, hunter,
                pathState.SearchDwellStartedTick, pathState.SearchLookPoint));
        }
        if (pathState.SearchTarget is { } target)
        {
            // A hiding spot is a container, not walkable floor. Close enough means the hunter has
            // inspected its section without insisting on the spot's center, which is usually blocked.
            var reach = pathState.SearchTargetHideSpotId.HasValue ? 2.25f : SearchReachRadiusSquared;
            // Travel continues until the target expires or the hunter is on its floor within
            // reach. Reach is 1.5 units (2.25 squared) for hide spots.
            if (state.Tick < pathState.SearchTargetExpiresAt && (hunter.Floor != pathState.SearchTargetFloor || Vector2.DistanceSquared(hunter.Position, target) > reach))
            {
                var route = RouteToward(state, hunter, target, pathState.SearchTargetFloor);
                return ApplyDoorwayPause(state, hunter, GetHunterPlan(hunter, state.Tick), route * SearchSpeed(hunter), route);
            }

            // Expiry also lands here, so an unreached target is still logged as searched. The log
            // keeps the 9 newest entries.
            pathState.RecentSearches.Add((pathState.SearchTargetFloor, target));
            if (pathState.RecentSearches.Count > 9) pathState.RecentSearches.RemoveAt(0);
            pathState.SearchTarget = null;
            if (hunter.Floor == pathState.SearchTargetFloor) pathState.RoomsSearchedOnFloor++;
            pathState.SearchLookPoint = pathState.SearchTargetHideSpotId is { } inspectedId &&
                state.House.HideSpots.TryGetValue(inspectedId, out var inspected) ? inspected.Position : target;
            pathState.SearchTargetHideSpotId = null;
            pathState.SearchDwellStartedTick = state.Tick;
            // The dwell lasts 0.9 s, at least one tick, during which the hunter stands and looks
            // at the spot.
            pathState.SearchDwellUntilTick = state.Tick + Math.Max(1, (int)(0.9f * _tickRate));
            return (Vector2.Zero, SafeNormalize(target - hunter.Position));
        }

        // Without a layout, the floor count is the highest stair upper floor plus one, or 1 when
        // there are no stairs.
        var floorCount = state.House.Layout?.Floors ?? (state.House.Staircases.Count == 0 ? 1 : state.House.Staircases.Values.Max(stair => stair.UpperFloor) + 1);
        var patrolFloor = hunter.Floor;
        // After two searches the patrol moves one floor in the current direction and bounces at
        // the ends. Example: 3 floors, on floor 2 going up, 3 is out of range, so the direction
        // flips and the next floor is 1.
        if (floorCount > 1 && pathState.RoomsSearchedOnFloor >= 2)
        {
            var nextFloor = hunter.Floor + pathState.PatrolFloorDirection;
            if (nextFloor < 0 || nextFloor >= floorCount)
            {
                // Reverse instead of favoring lower floors when one end has fewer rooms.
                pathState.PatrolFloorDirection *= -1;
                nextFloor = hunter.Floor + pathState.PatrolFloorDirection;
            }
            patrolFloor = nextFloor;
            pathState.RoomsSearchedOnFloor = 0;
        }
        var spots = state.House.HideSpots.Values.Where(spot => spot.Floor == patrolFloor).OrderBy(spot => spot.Id).ToArray();
        var plan = GetHunterPlan(hunter, state.Tick);
        // Every sixth wander handoff wipes the recent-search log so old spots become eligible
        // again.
        if (plan.RoomSearchSinceReset >= 6) { plan.RoomSearchSinceReset = 0; pathState.RecentSearches.Clear(); }
        // Picks the nearest hide spot not recently inspected and not within 1 unit of a logged
        // search on its floor. Ties are broken by StableSearchBias, then by Id, so the choice
        // stays deterministic.
        var hidingSpot = spots.Where(candidate => !WasRecentlyInspected(plan, candidate.Id, state.Tick))
            .Where(candidate => pathState.RecentSearches.All(recent => Vector2.DistanceSquared(recent.Position, candidate.InteractionPosition) >= 1.0 / 1.0 || recent.Floor != candidate.Floor))
            .OrderBy(candidate => Vector2.DistanceSquared(hunter.Position, candidate.InteractionPosition))
            .ThenBy(candidate => StableSearchBias(hunter, candidate.Id))
            .ThenBy(candidate => candidate.Id)
            .FirstOrDefault();
        // The fallback is the nearest room centre more than 2 units from logged searches, skipping
        // rooms within 3 units of the hunter on its own floor.
        Vector2? next = hidingSpot?.InteractionPosition ?? HouseGeometry.RoomsFor(state.House)
            .Where(room => room.Floor == patrolFloor && pathState.RecentSearches.All(recent =>
                recent.Floor != room.Floor || Vector2.DistanceSquared(recent.Position, room.Center) > 4))
            .Where(room => patrolFloor != hunter.Floor || Vector2.DistanceSquared(room.Center, hunter.Position) > 9)
            .OrderBy(room => Vector2.DistanceSquared(room.Center, hunter.Position))
            .Select(room => (Vector2?)room.Center)
            .FirstOrDefault();
        if (next is { } destination)
        {
            pathState.SearchTarget = destination;
            pathState.SearchTargetFloor = patrolFloor;
            // High floors can have long stair detours; expire too early and the recorded search
            // entry makes the hunter hop between rooms before physically checking any of them.
            pathState.SearchTargetExpiresAt = state.Tick + _tickRate * (patrolFloor == hunter.Floor ? 26 : 40);
            pathState.SearchTargetHideSpotId = hidingSpot?.Id;
            var route = RouteToward(state, hunter, destination, patrolFloor);
            return ApplyDoorwayPause(state, hunter, plan, route * SearchSpeed(hunter), route);
        }

        // Always advance the handoff counter.
        plan.RoomSearchSinceReset++;
        pathState.RoomsSearchedOnFloor++;
        pathState.RecentSearches.Clear();
        var moving = Wander(hunter.Id, state.Tick);
        return ApplyDoorwayPause(state, hunter, plan, moving * SearchSpeed(hunter), moving);
    }

    /// <summary>
    /// Creates the plan on first use. Once ExpiresAtTick has passed, it rerolls the technique from
    /// the first 3, 4 or 5 values by difficulty and sets a new expiry of 2 seconds plus
    /// _random.Next(5) seconds. Repeated calls within a tick return the same plan unchanged.
    /// </summary>
    private HunterPlan GetHunterPlan(ActorState hunter, int tick)
    {
        if (!_hunterPlans.TryGetValue(hunter.Id, out var plan))
        {
            plan = new HunterPlan();
            _hunterPlans[hunter.Id] = plan;
        }

        if (tick < plan.ExpiresAtTick)
            return plan;

        var techniqueCount = hunter.Difficulty switch
        {
            AiDifficulty.Easy => 3,
            AiDifficulty.Normal => 4,
            _ => 5
        };
        plan.Technique = (HunterTechnique)_random.Next(techniqueCount);
        plan.ExpiresAtTick = tick + _tickRate * (2 + _random.Next(5));
        return plan;
    }

    /// <summary>
    /// Techniques change movement only with direct sight. Flanks blend in a sideways push of 0.78.
    /// Feint backs away for 14 of every 50 ticks within 9 units. Lurk stands still for 20 of every
    /// 60 ticks between 4 and 11 units.
    /// </summary>
    private static Vector2 ApplyTechnique(Vector2 navigation, Vector2 targetDirection, HunterTechnique technique, int tick, float distance, bool directSight)
    {
        return technique switch
        {
            HunterTechnique.FlankLeft when directSight => SafeNormalize(navigation + Perpendicular(targetDirection) * 0.78f),
            HunterTechnique.FlankRight when directSight => SafeNormalize(navigation - Perpendicular(targetDirection) * 0.78f),
            HunterTechnique.Feint when directSight && distance < 9f && tick % 50 < 14 => -targetDirection,
            HunterTechnique.Lurk when directSight && distance > 4f && distance < 11f && tick % 60 < 20 => Vector2.Zero,
            _ => navigation
        };
    }
}
