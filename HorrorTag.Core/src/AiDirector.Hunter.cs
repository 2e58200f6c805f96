/*
 * Steers a hunter that has lost direct contact: it turns remembered evidence into an ordered list
 * of search points, walks to each point, stands and sweeps its gaze there, and can pause to peek
 * at doorways on the way. All progress lives in the shared HunterPlan: SearchIndex, the dwell
 * ticks, and markers that use -1 for "unset". FollowMemoryAndSearch drives the plan each tick and
 * calls EnsureSearchPlan to build it. On a hide-spot point, ShouldHunterInteract issues an
 * inspection once the listening delay has passed and stamps PendingInspectionTick.
 * TakePlannedInspection then hands that spot out only within the same tick.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    /// <summary>
    /// Returns true when some active, unhidden hider on the hunter's floor can currently see it, is
    /// within HiderHideSearchRadius with a clear, door-free sightline, and faces it closely enough;
    /// as a side effect the hunter is turned toward that hider.
    /// </summary>
    private static bool IsObservedByHider(GameState state, ActorState hunter)
    {
        foreach (var hider in state.Actors.Values)
        {
            if (hider.Team != Team.Hider || hider.Floor != hunter.Floor
                || hider.Condition is ActorCondition.Captured or ActorCondition.Escaped
                || hider.HiddenSpotId is not null || !hider.CanSeeAt(state.Tick))
                continue;
            var toHunter = hunter.Position - hider.Position;
            float distance = toHunter.Length();
            // The lower bound keeps the division on the next check away from near-zero lengths;
            // hiders standing on the hunter are ignored rather than counted as watching.
            if (distance is < .01f or > HiderHideSearchRadius
                || !HouseGeometry.HasLineOfSight(state.House, hider.Floor, hider.Position, hunter.Position)
                || HouseGeometry.CrossesClosedDoor(state.House, hider.Floor,
                    hider.Position, hunter.Position))
                continue;
            var direction = SafeNormalize(hider.Facing);
            // A dot product of at least .7 between the hider's facing and the unit vector to the
            // hunter means the hunter is within roughly 45 degrees of the hider's view direction.
            if (Vector2.Dot(direction, toHunter / distance) >= .7f)
            {
                hunter.Facing = SafeNormalize(hider.Position - hunter.Position);
                return true;
            }
        }
        return false;
    }

    private (Vector2 direction, Vector2 look) FollowMemoryAndSearch(
        GameState state, ActorState hunter, HunterPlan plan)
    {
        // A stair lead is consumed once: it overwrites the remembered target and floor and is
        // treated as an Incident clue from here on.
        if (plan.StairLead is { } lead)
        {
            plan.StairLead = null;
            plan.LastKnownTarget = lead.Position;
            plan.LastKnownFloor = lead.Floor;
            plan.LastStimulus = HunterStimulus.Incident;
        }
        if (plan.LastKnownTarget is not { } last)
            return SearchRooms(state, hunter);

        var toLast = SafeNormalize(last - hunter.Position);
        // The reach is compared squared, so sight-based memory must be approached to within 1.25
        // units (1.5625) and other evidence to within 2 units (4).
        float reach = plan.LastStimulus == HunterStimulus.Sight ? 1.25f : 2f;
        Vector2 navigationTarget = state.House.Layout is not null
            ? HouseNavigation.ResolveStandingDestination(state.House, plan.LastKnownFloor, last)
            : last;
        // The hunter travels to the remembered point only while no search plan exists yet; once
        // points have been built, it goes straight to working through them.
        if (plan.SearchPoints.Count == 0
            && (hunter.Floor != plan.LastKnownFloor
                || !IsAtSearchPoint(state, hunter, navigationTarget, reach * reach)))
        {
            var route = RouteToward(state, hunter, navigationTarget, plan.LastKnownFloor);
                        // On the same floor with no route to the point, nothing is returned here
                        // and control falls through to building and running a search plan around
                        // the last-known point.
                        if (hunter.Floor == plan.LastKnownFloor
                && IsRouteUnavailable(hunter, navigationTarget, plan.LastKnownFloor))
            {
                // Do not slide or bisect closed doors. The evidence is readable
                // and useful, but its route is genuinely gone; search adjacent
                // rooms from a legal approach instead of leaning on nothing.
            }
            else
            {
                // Fresh sight (no more than two seconds old) is chased at full route speed; older
                // or non-visual memory is approached at the slower stalking speed.
                bool sight = state.Tick - plan.LastSeenTick <= _tickRate * 2
                    && plan.LastStimulus == HunterStimulus.Sight;
                return ApplyDoorwayPause(
                    state, hunter, plan,
                    route * (sight ? 1f : StalkSpeed(hunter, plan)),
                    hunter.Floor != plan.LastKnownFloor && route != Vector2.Zero ? route : toLast);
            }
        }

        EnsureSearchPlan(state, hunter, plan, last);
        // The search is abandoned, and all contact memory dropped, when the hunter leaves the
        // evidence floor, the search window expires or every point has been used.
        if (hunter.Floor != plan.LastKnownFloor || state.Tick >= plan.SearchUntilTick
            || plan.SearchIndex >= plan.SearchPoints.Count)
        {
            ForgetContact(plan);
            return SearchRooms(state, hunter);
        }

        var point = plan.SearchPoints[plan.SearchIndex];
        HideSpotState? plannedSpot = point.HideSpotId is { } id
            ? state.House.HideSpots.GetValueOrDefault(id) : null;
        // A hide-spot point is skipped if the spot no longer exists, the clue has gone stale or
        // its approach is now blocked or near a collapse; the skip always advances the index here,
        // so the recursion moves on.
        if (point.HideSpotId is not null
            && (plannedSpot is null || !HasRecentShelterClue(state, hunter, plan)
                || !IsSafeShelterApproach(state, plannedSpot)))
        {
            TrySkipEvidenceSearchPoint(state, hunter, plan);
            return FollowMemoryAndSearch(state, hunter, plan);
        }
        // Hide-spot points keep their exact interaction position; other points are snapped to a
        // standing destination when a layout exists.
        var target = plannedSpot is null && state.House.Layout is not null
            ? HouseNavigation.ResolveStandingDestination(
                state.House, hunter.Floor, point.Position)
            : point.Position;
        float distanceToTarget = Vector2.DistanceSquared(hunter.Position, target);
        // Arrival at a hide spot needs the hunter within 1.1 units (1.21 squared) and able to
        // approach the spot at inspection range; plain points only need the search reach plus a
        // clear, door-free sightline.
        bool atPoint = plannedSpot is null
            ? IsAtSearchPoint(state, hunter, target, SearchReachRadiusSquared)
            : distanceToTarget <= 1.21f && HidingRules.CanApproach(state.House, hunter, plannedSpot, HidingRules.InspectionRange);
        if (!atPoint)
        {
            // Leaving the point clears any dwell, so the full dwell restarts on the next arrival.
            plan.SearchDwellUntilTick = -1; plan.SearchDwellStartedTick = -1;
            var route = RouteToward(state, hunter, target, hunter.Floor);
            if (IsRouteUnavailable(hunter, target, hunter.Floor))
            {
                // Both branches advance SearchIndex, so the recursive call cannot loop on the same
                // unreachable point.
                if (!TrySkipEvidenceSearchPoint(state, hunter, plan))
                    ResetSearchPoint(plan, plan.SearchIndex + 1);
                return FollowMemoryAndSearch(state, hunter, plan);
            }
            // Within 3 units of a hide spot (9 squared) the hunter creeps at 66% of search speed,
            // always facing the spot itself rather than its standing target.
            return ApplyDoorwayPause(
                state, hunter, plan, route * SearchSpeed(hunter) * (plannedSpot is not null
                    && distanceToTarget < 9f ? .66f : 1f),
                SafeNormalize((plannedSpot?.Position ?? target) - hunter.Position));
        }

        // Dwell state: -1 means not started and is below any non-negative tick, so a dwell begins;
        // a set value below the current tick means the dwell finished, and the plan moves on.
        if (plan.SearchDwellUntilTick < state.Tick)
        {
            if (plan.SearchDwellUntilTick >= 0)
            {
                ResetSearchPoint(plan, plan.SearchIndex + 1);
                return FollowMemoryAndSearch(state, hunter, plan);
            }
            plan.SearchDwellStartedTick = state.Tick;
            // At a hide spot the dwell lasts at least the listening period plus 4 ticks, so
            // ShouldHunterInteract's listening threshold is crossed while the hunter is still
            // dwelling there.
            int dwell = SearchDwellTicks(hunter, plannedSpot is not null);
            if (plannedSpot is not null)
                dwell = Math.Max(dwell,
                    ShelterListeningTicks(hunter, plan.LastStimulus) + 4);
            plan.SearchDwellUntilTick = state.Tick + dwell;
        }

        // While dwelling, the hunter stands still and sweeps its look around the point.
        return (Vector2.Zero, SearchLookDirection(
            state.Tick, hunter, plan.SearchDwellStartedTick, plannedSpot?.Position ?? target));
    }

    /// <summary>
    /// Rebuilds the plan only when there are no points or the evidence origin has moved more than 2
    /// units (4 squared); otherwise the existing list and index are kept.
    /// </summary>
    private void EnsureSearchPlan(GameState state, ActorState hunter, HunterPlan plan, Vector2 origin)
    {
        if (plan.SearchPoints.Count > 0 && Vector2.DistanceSquared(plan.SearchOrigin, origin) <= 4f)
            return;

        plan.SearchOrigin = origin;
        ResetSearchPoint(plan, 0);
        plan.SearchPoints.Clear();

        // This radius is used only for the neighbouring-room check below, scaled by 1.5, for
        // example 11 × 1.5 = 16.5 units on Normal.
        float radius = hunter.Difficulty switch
        {
            AiDifficulty.Easy => 7f,
            AiDifficulty.Normal => 11f,
            AiDifficulty.Hard => 15f,
            AiDifficulty.Nightmare => 19f,
            _ => 11f
        };
        // Sets how far from the evidence a hide spot may be; a zero radius disables hide-spot
        // points entirely.
        float evidenceRadius = plan.LastStimulus switch
        {
            HunterStimulus.Sight => 3.6f,
            HunterStimulus.ShelterEntry => .8f,
            HunterStimulus.ShelterNoise => 2.8f,
            HunterStimulus.Sound when plan.ContactConfidence >= .48f => 3.4f,
            // A loud impact/high-jump mid-air sample has no shelter. Do not
            // make it imply a two-metre shelter-side volume.
            _ => 0f
        };
        bool witnessed = plan.LastStimulus == HunterStimulus.ShelterEntry;
        // A witnessed entry is an exact continuity target. Do not split its
        // search across a neighbouring cupboard or let archetype shelter bias
        // consume the only useful dwell/inspection point.
        int hideLimit = witnessed || hunter.HunterArchetype == HunterArchetype.Wraith ? 1 : hunter.HunterArchetype is HunterArchetype.Caretaker or HunterArchetype.Poltergeist || hunter.Difficulty is AiDifficulty.Hard or AiDifficulty.Nightmare ? 2 : 1;
        // Candidate shelters must lie on the hunter's floor within the evidence radius, not be
        // covered by an unexpired recheck and be safe to approach. Non-witnessed clues also need a
        // clear, door-free sightline from the origin. Ranking adds the archetype bias to squared
        // distance: a favoured spot at 2 units scores 4 − 1.5 = 2.5 and beats a plain spot at 1.8
        // units (3.24).
        if (evidenceRadius > 0 && HasRecentShelterClue(state, hunter, plan))
            plan.SearchPoints.AddRange(state.House.HideSpots.Values
                .Where(spot => spot.Floor == hunter.Floor
                    && Vector2.DistanceSquared(spot.InteractionPosition, origin) <= evidenceRadius * evidenceRadius
                    && (!witnessed || spot.InteractionPosition == origin)
                    && !WasRecentlyInspected(
                        plan, spot.Id, state.Tick,
                        witnessed ? plan.LastClueTick : null)
                    && IsSafeShelterApproach(state, spot)
                    && (witnessed || HouseGeometry.HasLineOfSight(
                        state.House, spot.Floor, origin, spot.InteractionPosition)
                        && !HouseGeometry.CrossesClosedDoor(
                            state.House, spot.Floor, origin, spot.InteractionPosition)))
                .OrderBy(spot => Vector2.DistanceSquared(spot.InteractionPosition, origin)
                    + (witnessed ? 0f : ShelterSearchBias(
                        hunter, plan.LastStimulus, spot)))
                .ThenBy(spot => spot.Id)
                .Take(hideLimit)
                .Select(spot => new HunterSearchPoint(spot.InteractionPosition, spot.Id)));
        // The origin becomes the first point unless the first chosen shelter is already within 1
        // unit of it.
        if (plan.SearchPoints.Count == 0
            || Vector2.DistanceSquared(plan.SearchPoints[0].Position, origin) > 1f)
            plan.SearchPoints.Insert(0, new HunterSearchPoint(origin));
        var originRoom = HouseGeometry.FindRoom(state.House, hunter.Floor, origin);
        // Decoy evidence limits the search to the origin and any shelters; otherwise the room
        // centre is added when it lies more than 1.5 units from the origin.
        if (plan.LastStimulus != HunterStimulus.Decoy && originRoom is not null
            && Vector2.DistanceSquared(originRoom.Center, origin) > 2.25f)
            plan.SearchPoints.Add(new HunterSearchPoint(originRoom.Center));
        // Picks the closest other room centre on the same floor; it is added only within 1.5 times
        // the difficulty radius.
        var nearbyRoom = HouseGeometry.RoomsFor(state.House)
            .Where(room => room.Floor == hunter.Floor && room != originRoom)
            .OrderBy(room => Vector2.DistanceSquared(room.Center, origin))
            .FirstOrDefault();
        if (plan.LastStimulus != HunterStimulus.Decoy && nearbyRoom is not null
            && Vector2.DistanceSquared(nearbyRoom.Center, origin) <= radius * radius * 2.25f)
            plan.SearchPoints.Add(new HunterSearchPoint(nearbyRoom.Center));

        float seconds = hunter.Difficulty switch
        {
            AiDifficulty.Easy => 6f,
            AiDifficulty.Normal => 10f,
            AiDifficulty.Hard => 15f,
            AiDifficulty.Nightmare => 20f,
            _ => 10f
        };
        // The search window is at least one tick; for example, Normal at a tick rate of 20 gives
        // 200 ticks.
        plan.SearchUntilTick = state.Tick + Math.Max(1, (int)MathF.Ceiling(seconds * _tickRate));
    }

    private bool HasRecentShelterClue(GameState state, ActorState hunter, HunterPlan plan)
    {
        // Clue lifetime by stimulus; any other stimulus, such as Incident or Decoy, never counts
        // as a recent shelter clue.
        float seconds = plan.LastStimulus switch
        {
            HunterStimulus.ShelterEntry => 9f,
            HunterStimulus.Sight or HunterStimulus.Sound => 6f,
            HunterStimulus.ShelterNoise => 7f,
            _ => 0f
        };
        // The window is also capped by the difficulty's memory duration, and the comparison is
        // strict, so the clue expires exactly at the limit.
        return seconds > 0f && state.Tick - plan.LastClueTick
            < Math.Min(MemoryDurationTicks(hunter.Difficulty),
                (int)MathF.Ceiling(seconds * _tickRate));
    }

    /// <summary>
    /// Being in range is not enough: a point behind a wall or a closed door does not count as
    /// reached.
    /// </summary>
    private static bool IsAtSearchPoint(GameState state, ActorState hunter, Vector2 point,
        float reachSquared) => Vector2.DistanceSquared(hunter.Position, point) <= reachSquared
            && HouseGeometry.HasLineOfSight(state.House, hunter.Floor, hunter.Position, point)
            && !HouseGeometry.CrossesClosedDoor(state.House, hunter.Floor, hunter.Position, point);

    /// <summary>
    /// A spot is unsafe if its interaction position is blocked or lies within 2.2 units of a floor
    /// collapse on the same floor.
    /// </summary>
    private static bool IsSafeShelterApproach(GameState state, HideSpotState spot) => !HidingRules.IsPositionBlocked(
        state.House, spot.Floor, spot.InteractionPosition, spot.Id)
        && !state.House.FloorCollapses.Values.Any(hazard => hazard.Cell.Floor == spot.Floor
            && Vector2.DistanceSquared(hazard.Cell.Center, spot.InteractionPosition) <= 2.2f * 2.2f);

    /// <summary>
    /// Returns false when the current point is not a hide spot on the evidence floor, leaving the
    /// caller to advance the index itself.
    /// </summary>
    private bool TrySkipEvidenceSearchPoint(
        GameState state, ActorState hunter, HunterPlan plan)
    {
        if (hunter.Floor != plan.LastKnownFloor || plan.SearchIndex >= plan.SearchPoints.Count
            || plan.SearchPoints[plan.SearchIndex].HideSpotId is not { } spotId)
            return false;

        // Provenance may move the search to another room before this spot is
        // reached. If it later becomes unsafe/traversable, check that exact
        // cupboard on the provenance floor and advance the plan instead of
        // abandoning all remaining informed search points.
        RememberShelterCheck(plan, spotId, state.Tick, 3f);
        // The three-second recheck entry keeps this spot out of a plan rebuilt shortly afterwards,
        // through WasRecentlyInspected.
        ResetSearchPoint(plan, plan.SearchIndex + 1);
        return true;
    }

    /// <summary>
    /// Moving to a point clears its dwell, inspection-issued and pending-inspection markers to -1,
    /// so nothing carries over from the previous point.
    /// </summary>
    private static void ResetSearchPoint(HunterPlan plan, int index)
    {
        plan.SearchIndex = index;
        plan.SearchDwellUntilTick = plan.SearchDwellStartedTick =
            plan.SearchInspectionIssuedIndex = plan.PendingInspectionTick = -1;
    }

    /// <summary>
    /// Listening time is the archetype's seconds times the tick rate, rounded up with a minimum of
    /// one tick; a Mourner listens longer only for sound-type stimuli.
    /// </summary>
    private int ShelterListeningTicks(
        ActorState hunter, HunterStimulus stimulus) => Math.Max(1,
            (int)MathF.Ceiling((hunter.HunterArchetype switch
            {
                HunterArchetype.Caretaker => .7f,
                HunterArchetype.Wraith => .5f,
                HunterArchetype.Poltergeist => .85f,
                HunterArchetype.PorcelainDoll => 1.25f,
                HunterArchetype.Mourner when stimulus
                    is HunterStimulus.Sound or HunterStimulus.ShelterNoise => .95f,
                _ => .65f
            }) * _tickRate));

    /// <summary>
    /// A negative result lowers a spot's sort key in EnsureSearchPlan, pulling the archetype's
    /// preferred shelter kind ahead of closer ones.
    /// </summary>
    private static float ShelterSearchBias(
        ActorState hunter, HunterStimulus stimulus, HideSpotState spot) => (
            hunter.HunterArchetype, spot.Kind) switch
        {
            (HunterArchetype.Caretaker, HideSpotKind.Behind) => -1.5f,
            (HunterArchetype.Poltergeist, HideSpotKind.Under) => -1.5f,
            (HunterArchetype.PorcelainDoll, HideSpotKind.Above) => -1.5f,
            // Mourners are outwardly docile; entering a room to inspect a
            // cupboard a wraith might use is itself an unusually visible probe.
            // Keep that specialist for noisy evidence and let its hunt continue.
            (HunterArchetype.Mourner, HideSpotKind.Behind)
                when stimulus is HunterStimulus.Sound or HunterStimulus.ShelterNoise => -1f,
            _ => 0f
        };

    /// <summary>
    /// Either passes the movement through or makes the hunter stand still and sweep its look while
    /// a doorway peek runs.
    /// </summary>
    private (Vector2 direction, Vector2 look) ApplyDoorwayPause(
        GameState state, ActorState hunter, HunterPlan plan, Vector2 movement, Vector2 look)
    {
        if (state.Tick < plan.PeekUntilTick)
            return (Vector2.Zero, DoorwayLookDirection(state.Tick, hunter, look));

        // A new peek needs the hunter at least 2.5 units (6.25 squared) from where it last peeked,
        // the cooldown to have ended and a doorway nearby.
        bool newPeekPosition = plan.LastPeekPosition is null ||
            Vector2.DistanceSquared(hunter.Position, plan.LastPeekPosition.Value) > 6.25f;
        bool holdsPosition = state.Tick >= plan.NextPeekTick && newPeekPosition &&
            HouseGeometry.IsNearDoorway(state.House, hunter.Floor, hunter.Position);
        if (!holdsPosition)
            return (movement, look);

        float seconds = hunter.Difficulty switch
        {
            AiDifficulty.Easy => 1.1f,
            AiDifficulty.Normal => .85f,
            AiDifficulty.Hard => .55f,
            AiDifficulty.Nightmare => .3f,
            _ => .85f
        };
        // For example, a Normal PorcelainDoll peeks for .85 × 1.45 ≈ 1.23 seconds.
        seconds *= hunter.HunterArchetype switch
        {
            HunterArchetype.Caretaker => 1.15f, HunterArchetype.Wraith => .7f,
            HunterArchetype.Poltergeist => .9f, HunterArchetype.PorcelainDoll => 1.45f,
            _ => 1f
        };
        plan.PeekUntilTick = state.Tick + Math.Max(1, (int)MathF.Ceiling(seconds * _tickRate));
        // A two-second cooldown follows the end of each peek.
        plan.NextPeekTick = plan.PeekUntilTick + 2 * _tickRate;
        plan.LastPeekPosition = hunter.Position;
        return (Vector2.Zero, DoorwayLookDirection(state.Tick, hunter, look));
    }

    private static Vector2 DoorwayLookDirection(int tick, ActorState hunter, Vector2 targetDirection)
    {
        Vector2 baseDirection = targetDirection == Vector2.Zero ? SafeNormalize(hunter.Facing) : targetDirection;
        // The offset flips sign every 5 ticks, swinging the gaze about 19 degrees to either side
        // of the base direction.
        float sweep = (tick / 5) % 2 == 0 ? .34f : -.34f;
        return SafeNormalize(baseDirection + Perpendicular(baseDirection) * sweep);
    }

    private Vector2 SearchLookDirection(int tick, ActorState hunter, int startedTick, Vector2 point)
    {
        var toPoint = SafeNormalize(point - hunter.Position);
        var baseDirection = toPoint == Vector2.Zero ? SafeNormalize(hunter.Facing) : toPoint;
        if (baseDirection == Vector2.Zero) baseDirection = Vector2.UnitY;

        // Unset start ticks (-1) are treated as 0, and the look oscillates ±.44 radians (about 25
        // degrees) at 5.2 radians per second of elapsed time.
        float elapsed = (float)(tick - Math.Max(0, startedTick)) / _tickRate;
        float angle = MathF.Sin(elapsed * 5.2f) * .44f;
        return SafeNormalize(Vector2.Transform(baseDirection,
            Matrix3x2.CreateRotation(angle)));
    }

    private int SearchDwellTicks(ActorState hunter, bool hidingSpot)
    {
        float seconds = hunter.Difficulty switch
        {
            AiDifficulty.Easy => 1.4f,
            AiDifficulty.Normal => 1.05f,
            AiDifficulty.Hard => .75f,
            AiDifficulty.Nightmare => .5f,
            _ => 1.05f
        };
        // Hide-spot dwells last at least 1.1 seconds; for example, Nightmare gives .5 × 1.3 = .65,
        // which is raised to 1.1.
        if (hidingSpot) seconds = MathF.Max(1.1f, seconds * 1.3f);
        if (hunter.HunterArchetype == HunterArchetype.PorcelainDoll) seconds *= 1.35f;
        return Math.Max(1, (int)MathF.Ceiling(seconds * _tickRate));
    }

    private static float SearchSpeed(ActorState hunter) => hunter.HunterArchetype switch
    {
        HunterArchetype.Caretaker => .72f,
        HunterArchetype.Wraith => .9f,
        HunterArchetype.Poltergeist => .82f,
        HunterArchetype.PorcelainDoll => .58f,
        _ => .75f
    };
    private static float StalkSpeed(ActorState hunter, HunterPlan plan)
    {
        float archetype = hunter.HunterArchetype switch
        {
            HunterArchetype.Caretaker => .78f, HunterArchetype.Wraith => .92f,
            HunterArchetype.Poltergeist => .84f, HunterArchetype.PorcelainDoll => .62f,
            _ => .8f
        };
        // Pressure adds up to .18 per unit, and the result is held between .5 and 1; for example,
        // a Wraith at pressure 1 gives 1.1, which is clamped to 1.
        return Math.Clamp(archetype + plan.Pressure * .18f, .5f, 1f);
    }

    /// <summary>
    /// Derives a repeatable value in [0, 2] from one byte of the hunter's id, chosen by the spot id
    /// and the archetype.
    /// </summary>
    private static float StableSearchBias(ActorState hunter, int spotId)
    {
        int seed = (int)hunter.HunterArchetype * 17;
        var bytes = hunter.Id.ToByteArray();
        byte value = bytes[(spotId + seed) % bytes.Length];
        return (value / 255f) * 2f;
    }
    /// <summary>
    /// Drops every remembered target, lead, clue and search point, and keeps only 45% of the
    /// current pressure.
    /// </summary>
    private static void ForgetContact(HunterPlan plan)
    {
        plan.FocusActorId = null; plan.LastKnownTarget = null; plan.LastKnownFloor = -1;
        plan.StairLead = null; plan.PendingClue = null; plan.TagLureContact = null;
        plan.SearchPoints.Clear(); ResetSearchPoint(plan, 0);
        plan.SearchUntilTick = -1; plan.Pressure *= .45f;
    }

    /// <summary>
    /// With a witness tick, an earlier check counts only if it was made for that sighting or a
    /// newer one; a newer witnessed entry forces a recheck.
    /// </summary>
    private static bool WasRecentlyInspected(HunterPlan plan, int spotId, int tick,
        int? witnessTick = null) =>
        plan.ShelterRecheck.TryGetValue(spotId, out var remembered) && tick < remembered.UntilTick
        && (witnessTick is not { } observed || remembered.ObservedTick >= observed);

    /// <summary>
    /// Records the current LastClueTick as the observed tick, so that a later witnessed entry with
    /// a newer clue tick forces a recheck.
    /// </summary>
    private void RememberShelterCheck(HunterPlan plan, int spotId, int tick, float seconds) =>
        plan.ShelterRecheck[spotId] = (plan.LastClueTick,
            tick + (int)MathF.Ceiling(seconds * _tickRate));

    /// <summary>
    /// Returns the hide spot only on the exact tick a dwell began at a hide-spot point; on every
    /// other tick it returns null.
    /// </summary>
    internal HideSpotState? StartedListeningAt(GameState state, ActorState hunter)
    {
        var plan = GetHunterPlan(hunter, state.Tick);
        return plan.SearchDwellStartedTick == state.Tick
            && plan.SearchIndex < plan.SearchPoints.Count && plan.SearchPoints[
                plan.SearchIndex].HideSpotId is { } spotId
            ? state.House.HideSpots.GetValueOrDefault(spotId) : null;
    }

    /// <summary>
    /// A PorcelainDoll seen by a hider never interacts, and the visibility check also turns it
    /// toward that hider. A moving hunter interacts only when a closed door is found.
    /// </summary>
    private bool ShouldHunterInteract(GameState state, ActorState hunter, bool moving)
    {
        if (state.Phase != RoundPhase.Hunting
            || (hunter.HunterArchetype == HunterArchetype.PorcelainDoll
                && IsObservedByHider(state, hunter))) return false;
        if (moving) return DoorInteractionRules.FindDoor(state, hunter, closedOnly: true) is not null;

        var plan = GetHunterPlan(hunter, state.Tick);
        // Do not open a free check the instant the search point is reached.
        // Only tensely wait through the configured shelter-listening period at
        // a destination that the stored clue still explains, then choose a
        // distinct scripted point instead of spending only one short dwell.
        if (plan.SearchIndex < plan.SearchPoints.Count
            && plan.SearchDwellStartedTick >= 0
            && state.Tick - plan.SearchDwellStartedTick
                >= ShelterListeningTicks(hunter, plan.LastStimulus)
            && HasRecentShelterClue(state, hunter, plan)
            && plan.SearchInspectionIssuedIndex != plan.SearchIndex
            && plan.SearchPoints[plan.SearchIndex].HideSpotId is { } spotId
            && !WasRecentlyInspected(
                plan, spotId, state.Tick,
                plan.LastStimulus == HunterStimulus.ShelterEntry
                    ? plan.LastClueTick : null)
            && state.House.HideSpots.TryGetValue(spotId, out var spot)
            && HidingRules.CanApproach(state.House, hunter, spot, HidingRules.InspectionRange))
        {
            // Recording the index ensures at most one inspection per search point, and the pending
            // tick lets TakePlannedInspection pick it up on this same tick.
            plan.SearchInspectionIssuedIndex = plan.SearchIndex;
            plan.PendingInspectionTick = state.Tick;
            RememberShelterCheck(plan, spotId, state.Tick, HiderDwellSeconds);
            return true;
        }
        return false;
    }

    internal int? TakePlannedInspection(GameState state, ActorState hunter)
    {
        // An inspection is handed out only on the tick it was issued; resetting the marker makes
        // any later call return null.
        if (!_hunterPlans.TryGetValue(hunter.Id, out var plan)
            || plan.PendingInspectionTick != state.Tick) return null;
        plan.PendingInspectionTick = -1;
        return plan.SearchPoints[plan.SearchIndex].HideSpotId;
    }
}
