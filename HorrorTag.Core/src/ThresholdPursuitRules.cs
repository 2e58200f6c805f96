/*
 * Plans and re-checks a short scripted pursuit through an open or fallen door: from a cover point
 * beside a corner on the far side, to that corner, then through the doorway to an approach point
 * on the witness's side. FindRoute picks the door and side, TryGetRoute rebuilds the same route
 * from a door id and stored origin, and CanContinue repeats those checks with elapsed time so that
 * moving actors or collapses can end the event.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class ThresholdPursuitRules {
    public const float ApproachSeconds = 3.3f;
    public const float RetreatStart = 4.35f, RetreatEnd = 6.28f;
    /// <summary>
    /// Progress holds at 1 from 3.3 to 4.35 s and reaches 0 at 6.28 s; Duration adds a further .27
    /// s.
    /// </summary>
    public const float Duration = RetreatEnd + .27f;
    private const float CornerDepth = 2.4f, CoverOffset = 2.25f, ApproachDepth = 2.52f;

    public static ThresholdPursuitRoute? TryGetRoute(HouseState house, int doorId, int floor, Vector2 origin) {
        if (house.Layout is null || !house.Doors.TryGetValue(doorId, out var door) || door.Floor != floor || door.IsSealed || !door.IsOpen && !door.HasFallen) return null;
        var normal = DoorNormal(door); var side = new Vector2(normal.Y, -normal.X);
        var relative = origin - door.Position;
        // The normal is turned away from the origin's side and the tangent toward it, just as
        // RouteAt placed the cover point, so a stored origin rebuilds its own route; the exact
        // equality test rejects any other origin.
        normal *= Vector2.Dot(relative, normal) < 0f ? 1f : -1f;
        side *= Vector2.Dot(relative, side) < 0f ? -1f : 1f;
        var route = RouteAt(door, normal, side);
        return route.Origin != origin || !IsWalkable(house, door, route) ? null : route;
    }

    public static (int DoorId, ThresholdPursuitRoute Route)? FindRoute(GameState state, ActorState witness) {
        if (state.House.Layout is null || witness.Team != Team.Hider || witness.HiddenSpotId.HasValue || !witness.CanAct || !witness.CanSeeAt(state.Tick) || witness.IsInFallSequence) return null;
        // Candidate doors lie 3.5 to 10 units away and are tried by how close their distance is to
        // 5.2, then by id.
        foreach (var door in state.House.Doors.Values.Where(door => door.Floor == witness.Floor && !door.IsSealed && (door.IsOpen || door.HasFallen) && Vector2.DistanceSquared(witness.Position, door.Position) is > 12.25f and < 100f).OrderBy(door => MathF.Abs(Vector2.Distance(witness.Position, door.Position) - 5.2f)).ThenBy(door => door.Id)) {
            var normal = DoorNormal(door);
            var offset = Vector2.Dot(witness.Position - door.Position, normal);
            // A witness within 1.6 of the door's plane is on neither side, so the door is skipped;
            // otherwise the normal is flipped toward the witness, putting cover point and corner
            // on the far side.
            if (MathF.Abs(offset) < 1.6f) continue;
            normal *= MathF.Sign(offset);
            var side = new Vector2(normal.Y, -normal.X);
            foreach (var sideSign in new[] { 1f, -1f }) {
                var route = RouteAt(door, normal, sideSign * side);
                var witnessDistance = Vector2.DistanceSquared(witness.Position, route.Approach);
                // The witness must be 2.3 to 9 units from the approach point, see it but not the
                // cover point, and hear the cover point; the first door and side that pass win.
                if (witnessDistance is < 5.29f or > 81f || !HasClearSight(state.House, witness.Floor, witness.Position, route.Approach) || HasClearSight(state.House, witness.Floor, witness.Position, route.Origin) || !AcousticRules.Propagation(state.House, witness.Floor, witness.Position, witness.Floor, route.Origin, 24f).IsAudible || !IsWalkable(state.House, door, route) || !IsClear(state, witness.Floor, route)) continue;
                return (door.Id, route);
            }
        }
        return null;
    }

    /// <summary>
    /// Approach is s + .12·sin(πs) with s = elapsed / 3.3, rising steadily (s = .5 gives .62).
    /// Retreat is 1 − t(1.48 − .48t) with t going 0 to 1 over 4.35–6.28 s (t = .5 gives .38).
    /// </summary>
    public static float Progress(float elapsed) => elapsed <= ApproachSeconds
        ? Math.Clamp(elapsed / ApproachSeconds, 0f, 1f) + MathF.Sin(Math.Clamp(elapsed / ApproachSeconds, 0f, 1f) * MathF.PI) * .12f
        : 1f - Math.Clamp((elapsed - RetreatStart) / (RetreatEnd - RetreatStart), 0f, 1f) * (1.48f - .48f * Math.Clamp((elapsed - RetreatStart) / (RetreatEnd - RetreatStart), 0f, 1f));

    internal static bool CanContinue(GameState state, HauntingEventState haunting) {
        // The target must still be an unhidden hider on the haunting's floor who can act and is
        // not falling; PropId is used as the door id.
        return !state.Actors.TryGetValue(haunting.TargetActorId, out var target) || target.Team != Team.Hider || target.Floor != haunting.Floor || !(!target.HiddenSpotId.HasValue && target.CanAct && !target.IsInFallSequence)
            ? false
            : TryGetRoute(state.House, haunting.PropId, haunting.Floor, haunting.Position) is not { } route ? false : IsClear(state, haunting.Floor, route, haunting.Elapsed);
    }

    private static Vector2 DoorNormal(DoorState door) => door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
    private static ThresholdPursuitRoute RouteAt(DoorState door, Vector2 normal, Vector2 tangent) {
        var corner = door.Position - normal * CornerDepth;
        return new(corner + tangent * CoverOffset, corner, door.Position + normal * ApproachDepth);
    }
    private static bool IsWalkable(HouseState house, DoorState door, ThresholdPursuitRoute route) {
        var origin = HouseGeometry.FindRoom(house, door.Floor, route.Origin); if (origin is null) return false;
        var corner = HouseGeometry.FindRoom(house, door.Floor, route.Corner); var approach = HouseGeometry.FindRoom(house, door.Floor, route.Approach);
        // The cover point and corner must share a room and the approach must lie in another, with
        // neither leg crossing a closed door.
        return corner?.Id == origin.Id && approach is not null && approach.Id != origin.Id && HouseGeometry.HasWalkableSegment(house, door.Floor, route.Origin, route.Corner) && HouseGeometry.HasWalkableSegment(house, door.Floor, route.Corner, route.Approach) && !HouseGeometry.CrossesClosedDoor(house, door.Floor, route.Origin, route.Corner) && !HouseGeometry.CrossesClosedDoor(house, door.Floor, route.Corner, route.Approach);
    }
    private static bool HasClearSight(HouseState house, int floor, Vector2 listener, Vector2 source)
        => HouseGeometry.HasLineOfSight(house, floor, listener, source) && !HouseGeometry.CrossesClosedDoor(house, floor, listener, source);
    private static bool IsClear(GameState state, int floor, ThresholdPursuitRoute route, float? elapsed = null) {
        // Clearance from a collapse cell is .56 + .9 × .8 = 1.28.
        const float radius = .56f + FloorCollapseState.Radius * .8f;
        foreach (var cell in state.House.FloorCollapses.Keys) if (cell.Floor == floor && MathF.Min(SegmentDistanceSquared(cell.Center, route.Origin, route.Corner), SegmentDistanceSquared(cell.Center, route.Corner, route.Approach)) < radius * radius) return false;
        var position = elapsed is { } value ? route.At(Progress(value)) : route.Origin;
        var chasePosition = elapsed is { } seconds ? route.At(Progress(seconds + .18f)) : route.Corner;
        const float hunterRadius = 4.2f;
        foreach (var actor in state.Actors.Values) {
            if (actor.Floor != floor || actor.Condition is ActorCondition.Captured or ActorCondition.Escaped) continue;
            // Only before the event starts, a seeing human hider within 12 units who has clear
            // sight of the origin blocks it. Bots do not block it.
            if (elapsed is null && !actor.IsBot && actor.Team == Team.Hider && actor.HiddenSpotId is null && actor.CanSeeAt(state.Tick) && Vector2.DistanceSquared(actor.Position, route.Origin) < 144f && HasClearSight(state.House, floor, actor.Position, route.Origin)) return false;
            // Team.Haunted actors must stay 4.2 from the whole route at all times; others need .8
            // before the start, and during the event 1.19 from the stretch running .18 s ahead.
            var personalRadius = actor.Team == Team.Haunted ? hunterRadius : elapsed is null ? .8f : 1.19f;
            var distance = actor.Team != Team.Haunted && elapsed is not null
                ? SegmentDistanceSquared(actor.Position, position, chasePosition)
                : MathF.Min(SegmentDistanceSquared(actor.Position, route.Origin, route.Corner), SegmentDistanceSquared(actor.Position, route.Corner, route.Approach));
            if (distance < personalRadius * personalRadius) return false;
        }
        return true;
    }
    private static float SegmentDistanceSquared(Vector2 point, Vector2 a, Vector2 b) {
        var ab = b - a; var lengthSquared = ab.LengthSquared();
        // The projection parameter is clamped to 0..1 and falls back to a for a near-zero segment.
        // Point (1, 1) on (0, 0)–(2, 0) gives t = .5, closest point (1, 0), result 1.
        return Vector2.DistanceSquared(point, a + ab * (lengthSquared <= .00001f ? 0f : Math.Clamp(Vector2.Dot(point - a, ab) / lengthSquared, 0f, 1f)));
    }
}
