/*
 * Picks and rebuilds placements for two staged sightings seen by a non-bot hider. One is a figure
 * that stands just inside a lit neighbouring room's doorway and then slides sideways out of view.
 * The other is a route from behind a doorway, through it, to a spot beside a rocking chair. The
 * Find methods scan the viewer's surroundings and return the first candidate that passes the
 * sight, concealment and actor-clearance checks, plus a silence check for the chair route. The
 * Resolve methods rebuild a route from stored ids and positions with no viewer checks. Both sides
 * share the geometry generators and the walkability and sight helpers below, and none of them
 * changes any state.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Placement rules for the two authored Ch6 thresholds.</summary>
public static class ThresholdApparitionPlacement
{
    /// <summary>
    /// Signs used to try both sides of a door's normal and both flanks along its tangent.
    /// </summary>
    private static readonly float[] Sides = [1f, -1f];
    // Each variant is {depth, flank reach}; reachier variants reconstruct a
    // different figure position rather than loosening the same one.
    private static readonly (float Depth, float Reach)[] RevealVariants =
    [
        (0.88f, 2.55f), (1.3f, 3.15f), (1.76f, 3.8f),
    ];
    /// <summary>
    /// Each entry is {split, hug}: split is how far behind the door the origin sits, and hug is its
    /// sideways offset along the door line. Entries are tried in order, so deeper origins win when
    /// they fit.
    /// </summary>
    private static readonly (float Split, float Hug)[] StepOrigins =
    [
        (2.9f, 1.48f), (2.3f, 1.12f), (1.68f, 0.68f),
    ];
    private const float ConcealmentMargin = 0.5f;
    /// <summary>
    /// A retreat point counts as hidden only if the point itself and all eight points 0.5 away from
    /// it (four axis and four diagonal unit directions) are out of the viewer's sight.
    /// </summary>
    private static readonly Vector2[] CoverOffsets =
    [
        Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY,
        new(0.7071f, 0.7071f), new(-0.7071f, 0.7071f),
        new(0.7071f, -0.7071f), new(-0.7071f, -0.7071f),
    ];

    /// <summary>
    /// A path segment is unwalkable if the centre of any collapsed floor cell on that floor lies
    /// within this distance of it.
    /// </summary>
    private const float FloorClearance = 1.28f;

    public static BlackoutFigureRoute? FindBlackout(GameState state, ActorState viewer)
    {
        var house = state.House;
        if (house.Layout is null || !CanWitness(state, viewer)) return null;
        var room = HouseGeometry.FindRoom(house, viewer.Floor, viewer.Position);
        if (room is null) return null;
        // Keeps open doors on the viewer's floor strictly between 2 and 11 away (squared 4 and
        // 121). It prefers distances near 4.5: doors at 3 and 7 score 1.5 and 2.5, so the one at 3
        // is tried first. Id breaks ties so the order is deterministic.
        foreach (var door in house.Doors.Values.Where(door =>
                     door.Floor == viewer.Floor && IsOpen(door) &&
                     Vector2.DistanceSquared(door.Position, viewer.Position) is > 4f and < 121f)
                     .OrderBy(door => MathF.Abs(
                         Vector2.Distance(door.Position, viewer.Position) - 4.5f))
                     .ThenBy(door => door.Id))
        {
            var normal = DoorNormal(door);
            var sideOffset = Vector2.Dot(viewer.Position - door.Position, normal);
            // Skips the door when the viewer stands within 1.4 of the door's line, roughly in the
            // doorway itself.
            if (MathF.Abs(sideOffset) < 1.4f) continue;
            // Despite its name, toNear is the unit normal pointing from the viewer's side through
            // the door. The next lines check that the viewer's room lies behind the door and look
            // up the room in front of it.
            var toNear = -MathF.Sign(sideOffset) * normal;
            if (!room.Contains(door.Position - toNear * 0.8f)) continue;
            var beyond = HouseGeometry.FindRoom(house, door.Floor, door.Position + toNear * 0.8f);
            // The far room must hold its own light on this floor, inside the room at the -0.42
            // margin, switched on and meant to be on, not flickering, and powered.
            if (beyond is null ||
                !house.Lights.TryGetValue(beyond.Id, out var light) ||
                light.Floor != door.Floor || !beyond.Contains(light.Position, -0.42f) ||
                !light.IsOn || !light.DesiredOn || light.FlickerTimer > 0f ||
                FuseCircuitRules.IsUnpowered(house, light)) continue;
            foreach (var candidate in BlackoutRoutes(house, door, beyond, light.Id))
            {
                // BlackoutRoutes is called with the far room, so its inward equals toNear and
                // Facing equals -toNear. This keeps routes that face back toward the viewer. The
                // reveal must be seen at 2.4–12 within the facing cone, the retreat fully
                // concealed, and the reveal-to-retreat path clear of other actors.
                if (candidate.Facing != -toNear ||
                    !IsVisible(house, viewer, candidate.Reveal, 2.4f, 12f, 0.45f) ||
                    !IsConcealed(house, viewer.Floor, viewer.Position, candidate.Retreat) ||
                    !HasClearRoute(state, candidate.Floor, viewer,
                        candidate.Reveal, candidate.Retreat)) continue;
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Rebuilds a route from the stored light id and reveal position by regenerating candidates for
    /// doors within 2 of that position. A reveal lies at most about 1.77 from its door (1.76 deep,
    /// 0.15 aside). The match uses exact float equality, so the position must be one that
    /// BlackoutRoutes produced.
    /// </summary>
    public static BlackoutFigureRoute? ResolveBlackout(
        HouseState house, int lightId, Vector2 position, int floor)
    {
        if (house.Layout is null || !house.Lights.TryGetValue(lightId, out var light) ||
            light.Floor != floor) return null;
        var room = HouseGeometry.FindRoom(house, floor, light.Position);
        if (room is null) return null;
        foreach (var door in house.Doors.Values.Where(door =>
                     door.Floor == floor && IsOpen(door) &&
                     Vector2.DistanceSquared(door.Position, position) < 4f)
                     .OrderBy(door => door.Id))
            foreach (var route in BlackoutRoutes(house, door, room, lightId))
                if (route.Reveal == position) return route;
        return null;
    }

    public static FootstepAftermathRoute? FindAftermath(GameState state, ActorState viewer)
    {
        var house = state.House;
        var layout = house.Layout;
        if (layout is null || !CanWitness(state, viewer)) return null;
        // Keeps rocking chairs on the viewer's floor strictly between 2.4 and 14 away, nearest
        // first.
        foreach (var chair in layout.Props.Where(prop =>
                     prop.Kind == HousePropKind.RockingChair && prop.Floor == viewer.Floor &&
                     Vector2.DistanceSquared(viewer.Position, prop.Position) is > 5.76f and < 196f)
                     .OrderBy(prop => Vector2.DistanceSquared(viewer.Position, prop.Position))
                     .ThenBy(prop => prop.Id))
        {
            var route = ResolveAftermath(house, chair.Id, chair.Position, chair.Floor);
            // The origin must be visible at 1.8–11 within a wide cone while the approach and the
            // chair itself are out of sight. The viewer must be at least 1.2 from the
            // origin-to-door leg, both legs must be clear of actors, and the approach must not be
            // audible from the viewer.
            if (route is not { } value ||
                !IsVisible(house, viewer, value.Origin, 1.8f, 11f, 0.22f) ||
                !IsConcealed(house, value.Floor, viewer.Position, value.Approach) ||
                HasSight(house, value.Floor, viewer.Position, chair.Position) ||
                DistanceToSegmentSquared(viewer.Position, value.Origin, value.Threshold) < 1.44f ||
                !HasClearRoute(state, value.Floor, viewer, value.Origin, value.Threshold) ||
                !HasClearRoute(state, value.Floor, viewer, value.Threshold, value.Approach) ||
                AcousticRules.Propagation(house, viewer.Floor, viewer.Position,
                    value.Floor, value.Approach, 26f).IsAudible)
                continue;
            return value;
        }
        return null;
    }

    /// <summary>
    /// Matches the chair by id, kind, floor and exact position, then recomputes its route. The
    /// result is returned only while the chosen door is still open and both legs are walkable.
    /// </summary>
    public static FootstepAftermathRoute? ResolveAftermath(
        HouseState house, int propId, Vector2 position, int floor)
    {
        if (house.Layout is not { } layout) return null;
        var room = HouseGeometry.FindRoom(house, floor, position);
        if (room is null) return null;
        foreach (var chair in layout.Props)
        {
            if (chair.Id != propId || chair.Kind != HousePropKind.RockingChair || chair.Floor != floor ||
                chair.Position != position) continue;
            var route = FindChairRoute(house, room, chair);
            return route is { } value &&
                   IsOpen(house.Doors[value.DoorId]) &&
                   IsWalkable(house, floor, value.Origin, value.Threshold) &&
                   IsWalkable(house, floor, value.Threshold, value.Approach)
                ? value
                : null;
        }
        return null;
    }

    /// <summary>
    /// Yields routes lazily. A door side qualifies when the given room lies along +inward, a
    /// different room lies behind it, and the 1.6-long crossing is walkable. Example: a door at
    /// (0,0) with normal (0,1) and flank +1 gives, for the first variant, reveal (0.15,0.88) and
    /// retreat (2.55,0.88). Facing is -inward, back through the door.
    /// </summary>
    private static IEnumerable<BlackoutFigureRoute> BlackoutRoutes(
        HouseState house, DoorState door, MansionRoom room, int lightId)
    {
        var normal = DoorNormal(door);
        var tangent = new Vector2(normal.Y, -normal.X);
        foreach (var side in Sides)
        {
            var inward = normal * side;
            var other = HouseGeometry.FindRoom(house, door.Floor, door.Position - inward * 0.8f);
            if (other is null || room.Id == other.Id ||
                !room.Contains(door.Position + inward * 0.8f) ||
                !IsWalkable(house, door.Floor,
                    door.Position - inward * 0.8f, door.Position + inward * 0.8f)) continue;
            foreach (var flank in Sides)
                foreach (var (depth, reach) in RevealVariants)
                {
                    var reveal = door.Position + inward * depth + tangent * (flank * 0.15f);
                    var retreat = door.Position + inward * depth + tangent * (flank * reach);
                    if (room.Contains(reveal, -0.43f) && room.Contains(retreat, -0.54f) &&
                        IsWalkable(house, door.Floor, reveal, retreat))
                        yield return new(door.Id, lightId, door.Floor, reveal, retreat, -inward);
                }
        }
    }

    private static FootstepAftermathRoute? FindChairRoute(
        HouseState house, MansionRoom room, HouseProp chair)
    {
        // The front point sits half the chair's Y extent plus 0.59 beyond its facing side. Doors
        // within 18 are tried nearest to that point first.
        var bottom = chair.FacesSouth ? Vector2.UnitY : -Vector2.UnitY;
        var frontApproach = chair.Position + bottom * (chair.HalfExtents.Y + 0.59f);
        foreach (var door in house.Doors.Values.Where(door =>
                     door.Floor == chair.Floor &&
                     Vector2.DistanceSquared(door.Position, chair.Position) < 324f)
                     .OrderBy(door => Vector2.DistanceSquared(door.Position, frontApproach))
                     .ThenBy(door => door.Id))
        {
            if (FindChairApproach(house, room, chair, door, frontApproach) is not { } approach) continue;
            var normal = DoorNormal(door);
            var tangent = new Vector2(normal.Y, -normal.X);
            foreach (var side in Sides)
            {
                var inward = side * normal;
                var other = HouseGeometry.FindRoom(house, chair.Floor, door.Position - inward * 0.8f);
                if (!room.Contains(door.Position + inward * 0.8f) ||
                    other is null || other.Id == room.Id) continue;
                // toward runs along the door line away from the chair. Flank +1 is tried first, so
                // origins on the far side of the chair are preferred.
                var toward = Vector2.Dot(chair.Position - door.Position, tangent) > 0f ? -tangent : tangent;
                foreach (var (split, hug) in StepOrigins)
                    foreach (var flank in Sides)
                    {
                        var origin = door.Position - inward * split + toward * (flank * hug);
                        // The origin must lie inside the room behind the door at the -0.48 margin
                        // and have standing geometry up to the door. Walkability is checked later,
                        // in ResolveAftermath.
                        if (!other.Contains(origin, -0.48f) ||
                            !HouseGeometry.HasStandingGeometrySegment(
                                house, chair.Floor, origin, door.Position)) continue;
                        return new(chair.Id, door.Id, chair.Floor, chair.Position, origin, door.Position, approach);
                    }
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the chair's front point if it is reachable from the door. Otherwise it projects from
    /// the chair toward the door onto its box grown by 0.59. Example: half extents (0.5,0.4) and
    /// direction (0.6,0.8) give 1.09/0.6≈1.82 and 0.99/0.8≈1.24, so the step leaves through the Y
    /// face at 1.24. A zero component divides to infinity, and Min then takes the other axis.
    /// </summary>
    private static Vector2? FindChairApproach(
        HouseState house, MansionRoom room, HouseProp chair, DoorState door, Vector2 front)
    {
        if (room.Contains(front, -0.44f) && HouseGeometry.HasStandingGeometrySegment(house, chair.Floor, door.Position, front))
            return front;
        var offset = door.Position - chair.Position;
        if (offset.LengthSquared() < 1f) return null;
        var direction = Vector2.Normalize(offset);
        var halfProjection = chair.HalfExtents + new Vector2(0.59f);
        var distance = MathF.Min(
            halfProjection.X / MathF.Abs(direction.X), halfProjection.Y / MathF.Abs(direction.Y));
        var step = chair.Position + direction * distance;
        return room.Contains(step, -0.44f) && HouseGeometry.HasStandingGeometrySegment(house, chair.Floor, door.Position, step)
            ? step
            : null;
    }

    /// <summary>
    /// Only a non-bot hider who can act and see this tick, isn't in a hiding spot, isn't falling,
    /// and is within 0.25 of the floor can witness.
    /// </summary>
    private static bool CanWitness(GameState state, ActorState viewer) =>
        viewer.Team == Team.Hider && !viewer.IsBot && viewer.CanAct &&
        viewer.CanSeeAt(state.Tick) && viewer.HiddenSpotId is null &&
        !viewer.IsInFallSequence && viewer.VerticalPosition < 0.25f;

    private static Vector2 DoorNormal(DoorState door) =>
        door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;

    /// <summary>
    /// A fallen door counts as open, but a seal or an active haunt seal always closes it.
    /// </summary>
    private static bool IsOpen(DoorState door) =>
        !door.IsSealed && !HauntSealRules.IsActive(door) && (door.IsOpen || door.HasFallen);

    private static bool IsWalkable(HouseState house, int floor, Vector2 from, Vector2 to) =>
        HouseGeometry.HasWalkableSegment(house, floor, from, to) &&
        !HouseGeometry.CrossesClosedDoor(house, floor, from, to) &&
        !house.FloorCollapses.Keys.Any(cell => cell.Floor == floor &&
            DistanceToSegmentSquared(cell.Center, from, to) < FloorClearance * FloorClearance);

    private static bool HasSight(HouseState house, int floor, Vector2 from, Vector2 to) =>
        HouseGeometry.HasLineOfSight(house, floor, from, to) &&
        !HouseGeometry.CrossesClosedDoor(house, floor, from, to);

    /// <summary>
    /// The cone test compares the dot product with facing × distance. When Facing is a unit vector,
    /// this means the cosine of the angle must be at least facing, so 0.45 allows about 63 degrees
    /// off-axis.
    /// </summary>
    private static bool IsVisible(
        HouseState house, ActorState viewer, Vector2 position, float minimum, float maximum, float facing)
    {
        var delta = position - viewer.Position;
        var distance = delta.Length();
        return distance >= minimum && distance <= maximum &&
               Vector2.Dot(viewer.Facing, delta) >= facing * distance &&
               HasSight(house, viewer.Floor, viewer.Position, position);
    }

    private static bool IsConcealed(HouseState house, int floor, Vector2 viewer, Vector2 position) =>
        !HasSight(house, floor, viewer, position) &&
        CoverOffsets.All(offset => !HasSight(house, floor, viewer, position + offset * ConcealmentMargin));

    /// <summary>
    /// Each other actor on the floor who has not escaped or been captured must stay at least 3 from
    /// the segment if Haunted, otherwise 0.86.
    /// </summary>
    private static bool HasClearRoute(GameState state, int floor, ActorState viewer, Vector2 from, Vector2 to)
    {
        foreach (var actor in state.Actors.Values)
        {
            if (actor.Id == viewer.Id || actor.Floor != floor ||
                actor.Condition is ActorCondition.Escaped or ActorCondition.Captured)
                continue;
            var minimum = actor.Team == Team.Haunted ? 3f : 0.86f;
            if (DistanceToSegmentSquared(actor.Position, from, to) < minimum * minimum) return false;
        }
        return true;
    }

    private static float DistanceToSegmentSquared(Vector2 position, Vector2 from, Vector2 to)
    {
        var delta = to - from;
        // Projects onto the segment and clamps to its ends. Example: from (0,0) to (4,0) and
        // position (6,1) give t = 24/16 = 1.5, clamped to 1, so the closest point is (4,0) and the
        // result is 5.
        var t = Math.Clamp(Vector2.Dot(position - from, delta) / delta.LengthSquared(), 0f, 1f);
        return Vector2.DistanceSquared(position, from + delta * t);
    }
}
