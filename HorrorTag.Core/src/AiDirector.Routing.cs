/*
 * Chooses bot movement and hunter abilities. Survival objectives (rescues, observatory case sites,
 * the mission key, key door and mechanisms), sprint-track pursuit and wandering all turn targets
 * into movement through RouteToward. RouteToward keeps a per-actor HunterPathState in _pathStates
 * and a shared HouseNavigation that is rebuilt, and every path state reset, whenever the house,
 * its layout, or its door or staircase count changes. RouteToward stamps RequestedRouteTick, which
 * ApplyStuckRecovery reads in the same tick to tell a route found unusable this tick from a bot
 * that is merely blocked, so routing has to run before stuck recovery. Intents are (Movement, Aim)
 * pairs, and null means the caller should fall back to other behaviour.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    /// <summary>
    /// Objectives are tried in a fixed priority: rescue a reachable trapped actor, then observatory
    /// case sites, then the mission key, key door and mechanisms. An objective already in reach
    /// gives zero movement with aim at it. An objective whose route is flagged unavailable is
    /// skipped for the next one, and null comes back when none can be routed.
    /// </summary>
    private (Vector2 Movement, Vector2 Aim)? DecideSurvivalMissionMovement(
        GameState state,
        ActorState actor)
    {
        // && binds tighter than ||, so this returns null outside the hunting phase or when there
        // is neither a mission nor an observatory case.
        if (state.Phase != RoundPhase.Hunting ||
            state.Mission is null && state.ObservatoryCase is null)
        {
            return null;
        }

        // false sorts before true, so trapped humans come before trapped bots, and the nearest
        // wins within each group.
        var rescueTarget = state.MissionRescues.Keys
            .Select(id => state.Actors[id])
            .Where(candidate => MissionRules.CanReachTrappedPerson(
                state,
                actor,
                candidate))
            .OrderBy(candidate => candidate.IsBot)
            .ThenBy(candidate => Vector2.DistanceSquared(actor.Position, candidate.Position))
            .FirstOrDefault();
        if (rescueTarget is not null)
        {
            if (MissionRules.CanRescue(state, actor, rescueTarget))
                return (Vector2.Zero, SafeNormalize(rescueTarget.Position - actor.Position));

            // RouteToward runs first because it refreshes the RouteUnavailable flag that
            // IsRouteUnavailable then reads for this same destination; an unroutable rescue falls
            // through to the other objectives.
            var rescueDirection = RouteToward(
                state,
                actor,
                rescueTarget.Position,
                rescueTarget.Floor);
            if (!IsRouteUnavailable(
                    actor,
                    rescueTarget.Position,
                    rescueTarget.Floor))
                return ToIntent(rescueDirection);
        }

        if (state.ObservatoryCase is not null)
        {
            // Sites are generated with a one-tick time step and ordered exits first, then by
            // squared distance.
            foreach (var site in ObservatoryCaseRules.NextSites(
                         state,
                         1f / _tickRate)
                         .OrderByDescending(site => ObservatoryCaseRules.IsExit(site.Kind))
                         .ThenBy(site => Vector2.DistanceSquared(actor.Position, site.Position)))
            {
                // Exit sites skip the reach check and are always routed toward; only non-exit
                // sites can end in a stand-and-face intent.
                if (!ObservatoryCaseRules.IsExit(site.Kind) &&
                    ObservatoryCaseRules.CanReach(state, actor, site))
                {
                    return (
                        Vector2.Zero,
                        SafeNormalize(site.Position - actor.Position));
                }
                var direction = RouteToward(state, actor, site.Position, site.Floor);
                if (!IsRouteUnavailable(actor, site.Position, site.Floor))
                    return ToIntent(direction);
            }
            // While a case exists, the mission branch below is never reached, even if a mission is
            // also present.
            return null;
        }

        var mission = state.Mission;
        if (mission is null) return null;
        if (!mission.KeyFound) return Approach(mission.Key);
        if (!mission.KeyDoorOpened)
        {
            // Deferred LINQ: the handles are looked up only when the foreach enumerates them, and
            // OfType drops sides for which GetHandle gives no handle.
            var sideDoors = Enum.GetValues<EscapeShortcutSide>()
                .Select(side => EscapeShortcutRules.GetHandle(state.House, mission.KeyDoorId, side))
                .OfType<EscapeShortcutHandle>()
                .OrderBy(door => Vector2.DistanceSquared(
                    actor.Position,
                    door.Approach));
            // With a key door already in reach, the bot stands still and keeps its current facing.
            if (MissionRules.ReachableKeyDoor(state, actor) is not null)
                return (Vector2.Zero, actor.Facing);
            // The nearest side whose route is not flagged unavailable wins; if every side is
            // blocked, control falls through to the mechanisms.
            foreach (var sideDoor in sideDoors)
            {
                var direction = RouteToward(
                    state,
                    actor,
                    sideDoor.Approach,
                    sideDoor.Floor);
                if (!IsRouteUnavailable(
                        actor,
                        sideDoor.Approach,
                        sideDoor.Floor))
                    return ToIntent(direction);
            }
        }
        if (MissionRules.MayUseMechanisms(state) &&
            mission.CompleteMechanisms < mission.Mechanisms.Count)
        {
            // The index-aware Where keeps positions aligned with the MechanismComplete indices, so the
            // filtering happens before the ordering.
            var mechanisms = mission.Mechanisms
                .Where((_, index) =>
                    !mission.MechanismComplete(index))
                .OrderBy(mechanism => Vector2.DistanceSquared(
                    actor.Position,
                    mechanism.Position));
            foreach (var mechanism in mechanisms)
            {
                // Approach runs before the check so its RouteToward call has updated the path
                // state for this mechanism; the first mechanism not flagged unavailable is
                // returned.
                var approach = Approach(mechanism);
                if (!IsRouteUnavailable(actor, mechanism.Position, mechanism.Floor))
                    return approach;
            }
        }
        return null;

        (Vector2 Movement, Vector2 Aim) Approach(MissionSite site)
        {
            if (MissionRules.CanReach(state, actor, site))
                return (Vector2.Zero, SafeNormalize(site.Position - actor.Position));
            return ToIntent(RouteToward(state, actor, site.Position, site.Floor));
        }
    }

    /// <summary>
    /// True when any interaction is in reach this tick. &amp;&amp; binds tighter than ||, so the
    /// three mission checks apply only when a mission exists.
    /// </summary>
    private bool ShouldInteractWithMission(GameState state, ActorState actor) =>
        MissionRules.RescueTarget(state, actor) is not null ||
        ObservatoryCaseRules.FindReachableObjective(state, actor, 1f / _tickRate).HasValue ||
        state.Mission is { } mission &&
        ((!mission.KeyFound && MissionRules.CanReach(state, actor, mission.Key)) ||
         (mission.KeyFound && MissionRules.ReachableKeyDoor(state, actor) is not null) ||
         MissionRules.ReachableMechanism(state, actor) >= 0);

    /// <summary>
    /// Walks the track list from its end backwards and follows the first track on the hunter's
    /// floor that is unexpired, visible and not behind a closed door. Returns null when the hunter
    /// cannot see tracks or no track qualifies.
    /// </summary>
    private (Vector2 Movement, Vector2 Aim)? TryFollowSprintTrack(
        GameState state,
        ActorState hunter,
        HunterPlan plan)
    {
        if (!MournerRules.CanSeeTracks(state, hunter))
            return null;

        for (var index = state.SprintTracks.Count - 1; index >= 0; index--)
        {
            var track = state.SprintTracks[index];
            if (track.Floor != hunter.Floor || track.ExpiresAtTick <= state.Tick) continue;
            var distanceSquared = Vector2.DistanceSquared(track.Position, hunter.Position);
            // The bounds compare squared distance: 1.3 keeps tracks closer than about 1.14 units
            // out, and 12 × 12 drops tracks farther than 12 units.
            if (distanceSquared < 1.3f || distanceSquared > 12f * 12f ||
                !HouseGeometry.HasLineOfSight(
                    state.House,
                    hunter.Floor,
                    hunter.Position,
                    track.Position) ||
                HouseGeometry.CrossesClosedDoor(
                    state.House,
                    hunter.Floor,
                    hunter.Position,
                    track.Position))
            {
                continue;
            }

            // Aims 1.3 track-direction lengths past the print, so the hunter keeps going the way
            // the runner went; if that stretch is blocked, it aims at the print itself.
            var target = track.Position + track.Direction * 1.3f;
            if (!HouseGeometry.HasWalkableSegment(
                    state.House,
                    hunter.Floor,
                    track.Position,
                    target) ||
                HouseGeometry.CrossesClosedDoor(
                    state.House,
                    hunter.Floor,
                    track.Position,
                    target))
            {
                target = track.Position;
            }

            var direction = RouteToward(state, hunter, target, hunter.Floor);
            // A zero direction means routing gave nothing usable, so the next track back is tried
            // instead.
            if (direction == Vector2.Zero) continue;
            state.ObservatoryCase?.TrackPursuit(
                ObservatoryCaseEventKind.PursuitTracks,
                hunter.Id,
                null,
                state.Tick,
                MemoryDurationTicks(hunter.Difficulty));
            // Movement is scaled to 0.89 of full speed while aim keeps the full route direction.
            return ApplyDoorwayPause(state, hunter, plan, direction * 0.89f, direction);
        }
        return null;
    }

    /// <summary>
    /// Each actor keeps its random unit direction until its first call or any tick that is a
    /// multiple of 35. Every wandering actor re-rolls on those same ticks, for example 35 and 70.
    /// </summary>
    private Vector2 Wander(Guid actorId, int tick)
    {
        if (!_wanderDirections.TryGetValue(actorId, out var direction) || tick % 35 == 0)
        {
            var radians = _random.NextFloat() * MathF.Tau;
            direction = new Vector2(MathF.Cos(radians), MathF.Sin(radians));
            _wanderDirections[actorId] = direction;
        }

        return direction;
    }

    /// <summary>
    /// _navigationResolved separates "not built yet" from a cached null result. A rebuild clears
    /// every actor's path and stair state, because stored paths hold node indices into the old
    /// navigation.
    /// </summary>
    private HouseNavigation? GetNavigation(GameState state)
    {
        var house = state.House;
        if (!_navigationResolved || !ReferenceEquals(_navigationHouse, house) ||
            !ReferenceEquals(_navigationLayout, house.Layout) ||
            _navigationDoorCount != house.Doors.Count ||
            _navigationStairCount != house.Staircases.Count)
        {
            _navigation = HouseNavigation.ForHouse(house);
            _navigationResolved = true;
            _navigationHouse = house;
            _navigationLayout = house.Layout;
            _navigationDoorCount = house.Doors.Count;
            _navigationStairCount = house.Staircases.Count;
            foreach (var path in _pathStates.Values)
            {
                path.Path = null;
                path.RouteUnavailable = false;
                path.ActiveStairId = 0;
                path.AvoidedStairId = 0;
            }
        }
        // Door costs are refreshed on every call, whether or not the navigation was rebuilt.
        _navigation?.RefreshDoorCosts(state.Tick);
        return _navigation;
    }

    private HunterPathState GetPathState(ActorState actor)
    {
        if (!_pathStates.TryGetValue(actor.Id, out var path))
        {
            // Progress starts at the actor's current position and floor, so the first stuck check
            // measures movement from here rather than from the origin.
            path = new HunterPathState
            {
                LastProgressPosition = actor.Position,
                LastProgressFloor = actor.Floor
            };
            _pathStates[actor.Id] = path;
        }
        return path;
    }

    /// <summary>
    /// Returns a unit direction, or zero, toward target on targetFloor. Checks run in this order:
    /// an active stair commitment, standing on a stair lane, a clear straight line, no navigation,
    /// the unavailable-route throttle, replanning, and then waypoint following. Path state is
    /// updated along the way.
    /// </summary>
    private Vector2 RouteToward(
        GameState state,
        ActorState hunter,
        Vector2 target,
        int targetFloor)
    {
        var navigation = GetNavigation(state);
        var path = GetPathState(hunter);
        // ApplyStuckRecovery compares this stamp with the current tick to know the route flags are
        // fresh.
        path.RequestedRouteTick = state.Tick;
        if (path.AvoidedStairId != 0 && state.Tick >= path.AvoidedStairUntilTick)
            path.AvoidedStairId = 0;
        if (state.House.Layout is not null &&
            path.ActiveStairId != 0 &&
            state.House.Staircases.TryGetValue(path.ActiveStairId, out var activeStair) &&
            activeStair.Connects(hunter.Floor))
        {
            // Still short of the committed destination floor, so keep climbing or descending that
            // stair.
            if (hunter.Floor != path.StairDestinationFloor)
                return StairDirection(
                    state,
                    hunter,
                    activeStair,
                    path.StairDestinationFloor > hunter.Floor);
            // Already on the destination floor: keep heading for this floor's landing while still
            // inside the stair area and more than 0.3 units (0.09 squared) from it, then release
            // the commitment.
            var destinationLanding = activeStair.Landing(hunter.Floor, StaircaseState.LandingDistance);
            if (activeStair.Contains(hunter.Position, 1.55f, 3.3f) &&
                Vector2.DistanceSquared(destinationLanding, hunter.Position) > 0.09f)
                return SafeNormalize(destinationLanding - hunter.Position);
            path.ActiveStairId = 0;
        }
        // Layout mode only: the first staircase whose lane contains the hunter on this floor.
        if (state.House.Layout is not null &&
            state.House.Staircases.Values.FirstOrDefault(stair =>
                stair.Connects(hunter.Floor) &&
                stair.Contains(hunter.Position, StaircaseState.LaneHalfWidth, StaircaseState.LaneHalfLength)) is { } activeStaircase)
        {
            path.RouteUnavailable = false;
            // Commits only when the stair leads toward the target floor from here. For example,
            // with the hunter on floor 1, the target on floor 2 and the stair's LowerFloor 1, it
            // commits to the stair's UpperFloor. A stair being avoided from this floor is never
            // committed to.
            if (targetFloor != hunter.Floor &&
                !IsAvoidingStair(path, activeStaircase.Id, hunter.Floor) &&
                ((targetFloor > hunter.Floor && activeStaircase.LowerFloor == hunter.Floor) ||
                 (targetFloor < hunter.Floor && activeStaircase.UpperFloor == hunter.Floor)))
            {
                return CommitToStair(
                    state,
                    hunter,
                    path,
                    activeStaircase,
                    targetFloor > hunter.Floor
                        ? activeStaircase.UpperFloor
                        : activeStaircase.LowerFloor);
            }
            // Any other case on a stair lane steps off to this floor's landing before normal
            // routing resumes.
            var exitLanding = activeStaircase.Landing(hunter.Floor, StaircaseState.LandingDistance);
            return SafeNormalize(exitLanding - hunter.Position);
        }
        if (hunter.Floor == targetFloor &&
            navigation is not null &&
            state.House.Layout is not null &&
            navigation.IsClearDirectRoute(hunter.Floor, hunter.Position, target))
        {
            path.RouteUnavailable = false;
            path.Path = null;
            return SafeNormalize(target - hunter.Position);
        }
        // Without a layout, the straight line is used only when it is walkable, crosses no closed
        // door, and movement resolution ends within 0.1 units of the target.
        if (hunter.Floor == targetFloor &&
            state.House.Layout is null &&
            HouseGeometry.HasWalkableSegment(
                state.House,
                hunter.Floor,
                hunter.Position,
                target) &&
            !HouseGeometry.CrossesClosedDoor(
                state.House,
                hunter.Floor,
                hunter.Position,
                target) &&
            Vector2.DistanceSquared(
                HidingRules.ResolveMovement(
                    state.House,
                    hunter.Floor,
                    hunter.Position,
                    target),
                target) <= 0.01f)
        {
            path.RouteUnavailable = false;
            path.Path = null;
            return SafeNormalize(target - hunter.Position);
        }
        if (navigation is null)
        {
            // With no navigation graph, same-floor targets use door-aware legacy steering and
            // other floors give zero movement.
            path.RouteUnavailable = hunter.Floor != targetFloor;
            path.Destination = target;
            path.DestinationFloor = targetFloor;
            return path.RouteUnavailable
                ? Vector2.Zero
                : LegacySteer(state, hunter, target);
        }

        // 2.25 is 1.5 squared: a target moved by 1.5 units or less counts as the same destination,
        // matching IsRouteUnavailable.
        var destinationChanged =
            path.DestinationFloor != targetFloor ||
            Vector2.DistanceSquared(path.Destination, target) > 2.25f;
        var doorChanged = navigation.DoorRevision != path.DoorRevision;
        // While a route is unavailable, FindPath is not retried until RetryRouteAtTick, unless the
        // destination or doors change or the hunter moves a unit or more from where it planned or
        // changes floor.
        if (path.RouteUnavailable && !destinationChanged && !doorChanged &&
            state.Tick < path.RetryRouteAtTick &&
            hunter.Floor == path.PlannedFromFloor &&
            Vector2.DistanceSquared(hunter.Position, path.PlannedFrom) < 1f)
        {
            return UnavailableRoute(state, hunter, path);
        }
        if (path.Path is null || destinationChanged || doorChanged)
        {
            // In layout mode the path ends at a standable point near the target, and that point is
            // stored as RouteTarget.
            var routeTarget = state.House.Layout is null
                ? target
                : HouseNavigation.ResolveStandingDestination(
                    state.House,
                    targetFloor,
                    target);
            // A path that avoids the recently failed stair is tried first; if there is none, or no
            // stair is being avoided, an unrestricted path is searched.
            path.Path = path.AvoidedStairId == 0
                ? null
                : navigation.FindPath(
                    hunter.Position,
                    hunter.Floor,
                    routeTarget,
                    targetFloor,
                    path.AvoidedStairId,
                    path.AvoidedStairFromFloor);
            path.Path ??= navigation.FindPath(
                hunter.Position,
                hunter.Floor,
                routeTarget,
                targetFloor);
            path.PathIndex = 0;
            path.Destination = target;
            path.RouteTarget = routeTarget;
            path.DestinationFloor = targetFloor;
            path.DoorRevision = navigation.DoorRevision;
            path.RouteUnavailable = path.Path is null;
            path.PlannedFrom = hunter.Position;
            path.PlannedFromFloor = hunter.Floor;
            // The retry delay is 0.9 s and at least one tick, so at 30 ticks per second a failed
            // search is retried after 27 ticks.
            path.RetryRouteAtTick =
                state.Tick + Math.Max(1, (int)(0.9f * _tickRate));
            if (path.RouteUnavailable) return UnavailableRoute(state, hunter, path);
        }

        var nodes = path.Path!;
        // Reached waypoints on the current floor are consumed; the loop stops at the first
        // unreached one or at one on another floor.
        while (path.PathIndex < nodes.Count &&
               navigation.GetWaypoint(nodes[path.PathIndex]).Floor == hunter.Floor)
        {
            var waypoint = navigation.GetWaypoint(nodes[path.PathIndex]);
            var isLastWaypoint = path.PathIndex == nodes.Count - 1;
            var routeDestination = isLastWaypoint &&
                                   state.House.Layout is null
                ? target
                : waypoint.Position;
            // Stair waypoints use 0.3 with a layout, or StairWaypointReachRadius without one.
            // Other waypoints use 0.2 with a layout, or otherwise the final or ordinary waypoint
            // radius.
            var reachRadius = waypoint.StaircaseId != 0
                ? state.House.Layout is null ? StairWaypointReachRadius : 0.3f
                : state.House.Layout is not null ? 0.2f
                : isLastWaypoint ? FinalReachRadius : WaypointReachRadius;
            if (Vector2.DistanceSquared(hunter.Position, routeDestination) <=
                reachRadius * reachRadius)
            {
                path.PathIndex++;
                continue;
            }
            break;
        }

        // With every waypoint consumed, the bot heads straight for the resolved route target.
        if (path.PathIndex >= nodes.Count)
            return SafeNormalize(path.RouteTarget - hunter.Position);

        var waypointToUse = navigation.GetWaypoint(nodes[path.PathIndex]);
        // A waypoint on another floor is reached by committing to its staircase. If that staircase
        // id is unknown, the path is dropped so the next call replans, and the bot heads straight
        // at the target meanwhile.
        if (waypointToUse.Floor != hunter.Floor)
        {
            if (state.House.Staircases.TryGetValue(
                    waypointToUse.StaircaseId,
                    out var staircase))
            {
                return CommitToStair(
                    state,
                    hunter,
                    path,
                    staircase,
                    waypointToUse.Floor);
            }
            path.Path = null;
            return SafeNormalize(target - hunter.Position);
        }

        var isLast = path.PathIndex == nodes.Count - 1;
        var toUse = isLast && state.House.Layout is null
            ? target
            : waypointToUse.Position;
        return SafeNormalize(toUse - hunter.Position);
    }

    /// <summary>
    /// Reads only the stored state. It is true only when the last route request for this actor
    /// failed on the same floor and with a destination within 1.5 units; an actor with no path
    /// state is never unavailable.
    /// </summary>
    private bool IsRouteUnavailable(ActorState actor, Vector2 target, int targetFloor) =>
        _pathStates.TryGetValue(actor.Id, out var path) &&
        path.RouteUnavailable &&
        targetFloor == path.DestinationFloor &&
        Vector2.DistanceSquared(target, path.Destination) <= 2.25f;

    private static bool IsAvoidingStair(
        HunterPathState path,
        int stair,
        int floor) =>
        path.AvoidedStairId == stair &&
        path.AvoidedStairFromFloor == floor;

    /// <summary>
    /// On the destination floor, a failed route falls back to door-aware steering toward the
    /// resolved target; on any other floor it stands still.
    /// </summary>
    private static Vector2 UnavailableRoute(
        GameState state,
        ActorState actor,
        HunterPathState route) =>
        actor.Floor == route.DestinationFloor
            ? LegacySteer(state, actor, route.RouteTarget)
            : Vector2.Zero;

    /// <summary>
    /// Records the stair and destination floor so later RouteToward calls keep following this stair
    /// until the floor changes.
    /// </summary>
    private static Vector2 CommitToStair(
        GameState state,
        ActorState actor,
        HunterPathState path,
        StaircaseState stair,
        int floor)
    {
        path.ActiveStairId = stair.Id;
        path.StairDestinationFloor = floor;
        return StairDirection(
            state,
            actor,
            stair,
            floor > actor.Floor);
    }

    private static Vector2 LegacySteer(GameState state, ActorState actor, Vector2 target) =>
        SafeNormalize(HouseGeometry.NavigateTowardDoor(
            state.House,
            actor.Floor,
            actor.Position,
            target) - actor.Position);

    /// <summary>
    /// The bot first goes to the source landing so it enters the stair from the proper end, and
    /// heads for the destination landing only once it is inside the stair. With a layout, inside
    /// means the stair space or a narrow band 2.6 to 3.5 along the stair; without one, it means
    /// IsInsideStairLane, and otherwise the bot steers toward a point 2.25 out from the source end.
    /// </summary>
    private static Vector2 StairDirection(
        GameState state,
        ActorState hunter,
        StaircaseState staircase,
        bool ascending)
    {
        var sourceFloor = ascending ? staircase.LowerFloor : staircase.UpperFloor;
        var targetFloor = ascending ? staircase.UpperFloor : staircase.LowerFloor;
        var targetLanding = staircase.Landing(targetFloor, StaircaseState.LandingDistance);
        if (state.House.Layout is not null)
        {
            var sourceLanding = staircase.Landing(sourceFloor, StaircaseState.LandingDistance);
            var insideStairSpace = staircase.Contains(
                hunter.Position,
                StaircaseState.LaneHalfWidth,
                StaircaseState.LaneHalfLength);
            var local = staircase.ToLocal(hunter.Position);
            // The stair's local Y is negated for descent, so progress grows in the direction of
            // travel either way.
            var progress = ascending ? local.Y : -local.Y;
            var insideLane = MathF.Abs(local.X) <= 0.45f &&
                             progress >= 2.6f &&
                             progress <= 3.5f;
            return SafeNormalize((insideStairSpace || insideLane
                ? targetLanding
                : sourceLanding) - hunter.Position);
        }
        var sourceExit = staircase.Landing(sourceFloor, 2.25f);
        var destination = IsInsideStairLane(hunter, staircase, ascending)
            ? targetLanding
            : HouseGeometry.NavigateTowardDoor(
                state.House,
                hunter.Floor,
                hunter.Position,
                sourceExit);
        return SafeNormalize(destination - hunter.Position);
    }

    private static bool IsInsideStairLane(
        ActorState hunter,
        StaircaseState staircase,
        bool ascending)
    {
        // Within 1.35 of the stair's centre line, and not past 2.8 along local Y toward the upper
        // end when ascending, or toward the lower end when descending.
        var local = staircase.ToLocal(hunter.Position);
        return MathF.Abs(local.X) <= 1.35f &&
               (ascending ? local.Y <= 2.8f : local.Y >= -2.8f);
    }

    /// <summary>
    /// Passes the intent through while the hunter makes progress. After 0.7 s of standing still
    /// while trying to move, it substitutes a short escape direction and clears the path and stair
    /// commitment so the next route is planned afresh.
    /// </summary>
    private (Vector2 Movement, Vector2 Aim) ApplyStuckRecovery(
        GameState state,
        ActorState hunter,
        (Vector2 Movement, Vector2 Aim) intent)
    {
        var path = GetPathState(hunter);
        // An unavailable route counts as a stall only when it was flagged by this tick's own
        // RouteToward call.
        var verifiedUnavailable = path.RouteUnavailable &&
                                  path.RequestedRouteTick == state.Tick;
        // Outside the hunting phase, or when intentionally standing still, stuck tracking resets.
        if (state.Phase != RoundPhase.Hunting ||
            (intent.Movement.LengthSquared() < 0.01f && !verifiedUnavailable))
        {
            path.StuckTime = 0;
            path.LastProgressPosition = hunter.Position;
            return intent;
        }
        if (state.Tick < path.RecoveryUntilTick)
            return (path.RecoveryDirection, intent.Aim);

        // Progress means a floor change or moving more than 0.3 units (0.09 squared). Moving more
        // than 2 units (4 squared) from the last recovery origin also clears the recovery count.
        if (hunter.Floor != path.LastProgressFloor ||
            Vector2.DistanceSquared(hunter.Position, path.LastProgressPosition) > 0.09f)
        {
            path.LastProgressPosition = hunter.Position;
            path.LastProgressFloor = hunter.Floor;
            path.StuckTime = 0;
            if (Vector2.DistanceSquared(hunter.Position, path.RecoveryOrigin) > 4f)
                path.RecoveryCount = 0;
            return intent;
        }

        // Waiting at a usable closed door is not counted as stuck. The door must be within 1.6
        // units and more than 0.42 units ahead along the movement direction, because the dot
        // product uses the raw offset against a unit vector.
        var approachingDoor = !verifiedUnavailable &&
            DoorInteractionRules.FindDoor(
                state,
                hunter,
                1.6f,
                true,
                false,
                candidate => !HauntSealRules.IsActive(candidate) &&
                             Vector2.Dot(
                                 candidate.Position - hunter.Position,
                                 SafeNormalize(intent.Movement)) > 0.42f) is not null;
        if (approachingDoor)
        {
            path.StuckTime = 0;
            return intent;
        }

        path.StuckTime += 1f / _tickRate;
        const float stuckDelay = 0.7f;
        if (path.StuckTime < stuckDelay)
            return intent;
        path.StuckTime = 0;
        if (state.Tick < path.RecoverySuppressedUntilTick)
            return intent;

        path.RecoveryCount++;
        path.RecoveryOrigin = hunter.Position;
        // For a verified unavailable route, the escape is built against the direction to the
        // destination, since the movement intent may be zero.
        var blockedDirection = verifiedUnavailable
            ? SafeNormalize(path.Destination - hunter.Position)
            : intent.Movement;
        path.RecoveryDirection = FindRecoveryDirection(
            state,
            hunter,
            blockedDirection,
            path.RecoveryCount);
        // The escape move lasts 0.55 s, at least one tick. Recovery is then held off for 1.2 s
        // more, so the next stuck check does not fire at once.
        path.RecoveryUntilTick =
            state.Tick + Math.Max(
                1,
                (int)(0.55f * _tickRate));
        path.RecoverySuppressedUntilTick =
            path.RecoveryUntilTick +
            (int)(1.2f * _tickRate);
        // Stuck while committed to a stair and not yet on its destination floor, that stair is
        // avoided from this floor for the investigation lifetime, and the escape heads back to
        // this floor's landing.
        if (path.RequestedRouteTick == state.Tick &&
            path.ActiveStairId != 0 &&
            path.StairDestinationFloor != hunter.Floor &&
            state.House.Staircases.TryGetValue(path.ActiveStairId, out var failedStair))
        {
            path.AvoidedStairId = failedStair.Id;
            path.AvoidedStairFromFloor = hunter.Floor;
            path.AvoidedStairUntilTick =
                state.Tick + InvestigationLifetimeTicks();
            path.RecoveryDirection = SafeNormalize(
                failedStair.Landing(hunter.Floor, StaircaseState.LandingDistance) -
                hunter.Position);
        }
        // A second recovery before moving 2 units from the first gives up the current search point
        // or investigation and remembers the search target as recently tried. Recovery is then
        // held off for 3 s after the escape instead of 1.2 s.
        if (path.RecoveryCount >= 2)
        {
            var plan = GetHunterPlan(hunter, state.Tick);
            if (!TrySkipEvidenceSearchPoint(state, hunter, plan))
            {
                ClearInvestigationAssignment(hunter, plan);
                ForgetContact(plan);
            }
            if (path.SearchTarget is { } rejectedSearch)
                path.RecentSearches.Add((path.SearchTargetFloor, rejectedSearch));
            path.SearchTarget = null;
            path.RecoveryCount = 0;
            path.RecoverySuppressedUntilTick =
                path.RecoveryUntilTick +
                (int)(3f * _tickRate);
        }
        // Clearing these makes the next RouteToward replan from scratch instead of replaying the
        // path that stalled.
        path.Path = null;
        path.ActiveStairId = 0;
        path.RouteUnavailable = false;
        return (path.RecoveryDirection, intent.Aim);
    }

    /// <summary>
    /// Tries five rotations of the reverse of the blocked direction: ±0.8 rad, straight back, then
    /// ±1.58 rad. It returns the first that moves a full unit without being pushed more than 0.2
    /// units (0.04 squared) and crosses no closed door, or straight back if none qualifies.
    /// </summary>
    private static Vector2 FindRecoveryDirection(
        GameState state,
        ActorState hunter,
        Vector2 blocked,
        int attempt)
    {
        var normal = SafeNormalize(blocked);
        if (normal == Vector2.Zero) normal = hunter.Facing;
        // + binds tighter than &, so the parity of attempt plus the id hash picks the side tried
        // first, alternating between attempts and differing between hunters.
        var sign = (attempt + hunter.Id.GetHashCode() & 1) == 0 ? 1f : -1f;
        var backward = -normal;
        var angles = new[] { sign * 0.8f, -sign * 0.8f, 0f, sign * 1.58f, -sign * 1.58f };
        foreach (var angle in angles)
        {
            var direction = Vector2.Transform(backward, Matrix3x2.CreateRotation(angle));
            var probe = hunter.Position + direction;
            var resolved = HidingRules.ResolveMovement(
                state.House,
                hunter.Floor,
                hunter.Position,
                probe);
            if (Vector2.DistanceSquared(resolved, probe) < 0.04f &&
                !HouseGeometry.CrossesClosedDoor(
                    state.House,
                    hunter.Floor,
                    hunter.Position,
                    resolved))
                return direction;
        }
        return backward;
    }

    /// <summary>
    /// The ability a hunter bot casts this tick, or null. Contact on this floor within the last
    /// half second is pressed with the archetype's signature, a close Jumpscare or a mid-range
    /// Shadow Dash; a colder trail is worked with Haunt Echo and the trail signatures, and with no
    /// memory at all the reveal pulse looks for a clue.
    /// </summary>
    private AbilityKind? DecideAbility(GameState state, ActorState hunter, Vector2 aim)
    {
        if (!hunter.IsBot || state.Phase != RoundPhase.Hunting || !hunter.CanAct || hunter.IsInFallSequence)
            return null;
        var plan = GetHunterPlan(hunter, state.Tick);
        bool onFloor = plan.LastKnownTarget.HasValue && plan.LastKnownFloor == hunter.Floor;
        var target = plan.LastKnownTarget.GetValueOrDefault();
        float distance = onFloor ? Vector2.Distance(hunter.Position, target) : float.MaxValue;
        // Live contact means a sighting on this floor within half a second, at least one tick.
        bool live = onFloor && state.Tick - plan.LastContactTick <= Math.Max(1, _tickRate / 2);
        if (!live)
        {
            // Listen and the reveal pulse both hand their clue back through RememberRevealClue.
            // Echo and rattle near a cold clue frighten a hider hiding there into making noise.
            bool trailSignature = IsReady(hunter, AbilityKind.Signature) && hunter.HunterArchetype switch
            {
                HunterArchetype.Mourner => HunterSignatureRules.FindListenClue(state, hunter) is not null,
                HunterArchetype.Poltergeist => onFloor &&
                    HunterFixtureRattleRules.FindTarget(state, hunter, aim) is not null,
                _ => false
            };
            if (trailSignature) return AbilityKind.Signature;
            if (plan.LastKnownTarget is null)
                return IsReady(hunter, AbilityKind.RevealPulse) ? AbilityKind.RevealPulse : null;
            // Distance is float.MaxValue off the remembered floor, so Haunt Echo is cast only when
            // the remembered target on this floor is within 7 units.
            return ReadyWithin(hunter, AbilityKind.HauntEcho, distance, 7f);
        }

        // A dot of 0.9 or more between unit vectors means aim within about 25.8 degrees of the
        // target.
        bool aimedAtTarget = Vector2.Dot(SafeNormalize(aim), SafeNormalize(target - hunter.Position)) >= 0.9f;
        bool signature = IsReady(hunter, AbilityKind.Signature) && hunter.HunterArchetype switch
        {
            HunterArchetype.PorcelainDoll => GazeLockRules.FindTarget(state, hunter, aim) is not null,
            // The veil dash always covers its full distance after the windup, so it is thrown from
            // just beyond that distance.
            HunterArchetype.Wraith => aimedAtTarget &&
                distance >= HunterSignatureRules.VeilDashDistance &&
                distance <= HunterSignatureRules.VeilDashDistance + 1.5f &&
                HunterSignatureRules.FindVeilDash(state, hunter, aim) is not null,
            // Only a door behind the target traps it; a door nearer than the target would lock
            // the Caretaker out.
            HunterArchetype.Caretaker => DeadboltRules.FindSafeTarget(state, hunter, aim) is { } door &&
                Vector2.Distance(hunter.Position, door.Position) > distance,
            _ => false
        };
        if (signature) return AbilityKind.Signature;
        // Jumpscare reaches 4.5 with a clear view; the 5-unit Shadow Dash along the aim brings a
        // target 4.5 to 6.5 away to within about 1.5.
        return (plan.LastStimulus == HunterStimulus.Sight
                ? ReadyWithin(hunter, AbilityKind.Jumpscare, distance, 4.5f)
                : null) ??
            (aimedAtTarget ? ReadyBetween(hunter, AbilityKind.ShadowDash, distance, 4.5f, 6.5f) : null);
    }

    /// <summary>
    /// An ability with no cooldown entry, or zero or less remaining, counts as ready.
    /// </summary>
    private static bool IsReady(ActorState actor, AbilityKind ability) =>
        !actor.Cooldowns.TryGetValue(ability, out var remaining) || remaining <= 0;

    private static AbilityKind? ReadyWithin(
        ActorState actor,
        AbilityKind ability,
        float distance,
        float maximum) =>
        distance <= maximum && IsReady(actor, ability) ? ability : null;

    private static AbilityKind? ReadyBetween(
        ActorState actor,
        AbilityKind ability,
        float distance,
        float minimum,
        float maximum) =>
        distance >= minimum && distance <= maximum && IsReady(actor, ability)
            ? ability
            : null;

    private static bool HasTool(ActorState actor, ToolKind tool) =>
        actor.Tools.TryGetValue(tool, out var count) && count > 0;

    /// <summary>
    /// Only intact, unsealed, closed doors on the given floor within 1.6 units count.
    /// </summary>
    private static bool IsNearClosedDoor(
        GameState state,
        Vector2 position,
        int floor) =>
        state.House.Doors.Values.Any(door =>
            door.Floor == floor && !door.HasFallen && !door.IsSealed && !door.IsOpen &&
            Vector2.Distance(position, door.Position) < 1.6f);

    /// <summary>
    /// Vectors shorter than 0.01 units become zero instead of being normalized, which keeps NaN out
    /// of intents.
    /// </summary>
    private static Vector2 SafeNormalize(Vector2 value) =>
        value.LengthSquared() < 0.0001f ? Vector2.Zero : Vector2.Normalize(value);

    /// <summary>
    /// Rotates a quarter turn counter-clockwise in a y-up frame, keeping the length.
    /// </summary>
    private static Vector2 Perpendicular(Vector2 value) =>
        new(-value.Y, value.X);
}
