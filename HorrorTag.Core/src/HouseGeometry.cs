/*
 * Answers collision, line-of-sight and door-seeking questions for actors moving on a 2D floor
 * plan. It works in two tiers: a fixed grid of horizontal wall rows with staggered door gaps plus
 * a few vertical wall segments, and a house's own resolved layout of walls, doors, passages,
 * stairs, hide spots and props. Each house-aware overload first applies the house's doors, then
 * falls back to the grid methods when the house has no Layout. Grid tests sample points along a
 * segment. Layout tests share the segment-versus-box primitive CrossesBox, built on SlabClip.
 * Movement slides along walls, and navigation yields one waypoint per call, so callers re-ask each
 * step.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class HouseGeometry
{
    /// <summary>
    /// A vertical wall at X running from MinY to MaxY, with one door gap centred at DoorY and
    /// DoorHalfWidth to either side.
    /// </summary>
    public readonly record struct VerticalWallSegment(float X, float MinY, float MaxY, float DoorY);

    public const float WallHalfThickness = 0.28f;
    public const float DoorHalfWidth = 1.05f;
    private const float ActorRadius = 0.38f;

    public static readonly float[] WallRows = [-15f, -5f, 5f, 15f];
    /// <summary>
    /// Holds the union of the two four-column sets that GetDoorColumns alternates between.
    /// </summary>
    public static readonly float[] DoorColumns = [-22f, -20f, -8f, -6f, 6f, 8f, 20f, 22f];
    public static readonly VerticalWallSegment[] VerticalWalls =
    [
        new(-24f, -26f, -15f, -20f),
        new(-10f, -15f, -5f, -10f),
        new(1f, -15f, -5f, -10f),
        new(12f, -5f, 5f, 0f),
        new(-2f, 5f, 15f, 10f),
        new(26f, 5f, 15f, 10f),
        new(-18f, 15f, 26f, 20f)
    ];

    public static IReadOnlyList<float> GetDoorColumns(float wallY)
    {
        // Rounds the row's offset from WallRows[0] into a row index: -15→0, -5→1, 5→2, 15→3. Even
        // rows (-15, 5) open at -20, -6, 8 and 22, and odd rows at -22, -8, 6 and 20, so gaps in
        // neighbouring rows never line up. Any wallY is accepted; 4 rounds to row 2.
        int row = (int)MathF.Round((wallY - WallRows[0]) / 10f);
        return row % 2 == 0 ? [-20f, -6f, 8f, 22f] : [-22f, -8f, 6f, 20f];
    }

    public static IEnumerable<Vector2> Doorways
    {
        get
        {
            // Yields the 16 row doorways (4 rows × 4 columns) first, then the 7 vertical-wall door
            // centres, so the 23 entries come in a fixed order that MinBy ties depend on.
            foreach (var y in WallRows)
            {
                foreach (var x in GetDoorColumns(y))
                {
                    yield return new Vector2(x, y);
                }
            }

            foreach (var wall in VerticalWalls)
            {
                yield return new Vector2(wall.X, wall.DoorY);
            }
        }
    }

    public static Vector2 ResolveMovement(Vector2 current, Vector2 desired)
    {
        // Wall sliding: try the full move, then keep only the X change, then only the Y change,
        // else stay put. A diagonal push into a horizontal wall keeps current.Y and so slides
        // along it.
        if (!IsInsideWall(desired))
        {
            return desired;
        }

        var xOnly = new Vector2(desired.X, current.Y);
        if (!IsInsideWall(xOnly))
        {
            return xOnly;
        }

        var yOnly = new Vector2(current.X, desired.Y);
        return IsInsideWall(yOnly) ? current : yOnly;
    }

    public static Vector2 NavigateTowardDoor(Vector2 origin, Vector2 target)
    {
        // Only the first row that separates origin and target, nearest row first, is handled.
        // OrderBy is stable, so on a distance tie the earlier row wins. Points lying exactly on a
        // row (Sign 0) never count as crossing it.
        foreach (var wallY in WallRows.OrderBy(row => MathF.Abs(origin.Y - row)))
        {
            var originSide = MathF.Sign(origin.Y - wallY);
            var targetSide = MathF.Sign(target.Y - wallY);
            if (originSide == 0f || targetSide == 0f || originSide == targetSide)
            {
                continue;
            }

            var doorColumns = GetDoorColumns(wallY);
            // Chooses the gap with the least combined horizontal detour. Origin (0,-10) to target
            // (0,0): rows -15 and -5 tie at 5, and -15 goes first but has both points above it.
            // Row -5 is crossed; it is odd, and the costs are 16 for -8 and 12 for 6, so doorX is
            // 6.
            var doorX = doorColumns.MinBy(column => MathF.Abs(origin.X - column) + MathF.Abs(target.X - column));
            // Once the origin is lined up with the gap within 0.756, it heads straight for the
            // target. Otherwise the waypoint sits about 0.91 back on the origin's side of the
            // wall, giving (6, -5.91) in the example above.
            if (MathF.Abs(origin.X - doorX) < 0.756f)
            {
                return target;
            }

            return new Vector2(doorX, wallY + originSide * 0.90999997f);
        }

        // Reached only when no row separates the points. Vertical walls are tried nearest X first,
        // and only one whose X lies strictly between the two points.
        foreach (var wall in VerticalWalls.OrderBy(candidate => MathF.Abs(origin.X - candidate.X)))
        {
            var originSide = MathF.Sign(origin.X - wall.X);
            var targetSide = MathF.Sign(target.X - wall.X);
            if (originSide == 0f || targetSide == 0f || originSide == targetSide)
            {
                continue;
            }

            var deltaX = target.X - origin.X;
            // Guards the division below against a near-zero X change.
            if (MathF.Abs(deltaX) < 0.001f)
            {
                continue;
            }

            // Crossing parameter t along the segment and the Y where it meets the wall's X. The
            // wall is skipped if the crossing misses its span or already passes through its door
            // gap.
            var crossingT = (wall.X - origin.X) / deltaX;
            var crossingY = origin.Y + (target.Y - origin.Y) * crossingT;
            if (crossingT <= 0f || crossingT >= 1f ||
                crossingY < wall.MinY || crossingY > wall.MaxY ||
                MathF.Abs(crossingY - wall.DoorY) < DoorHalfWidth)
            {
                continue;
            }

            if (MathF.Abs(origin.Y - wall.DoorY) < 0.756f)
            {
                return target;
            }

            return new Vector2(wall.X + originSide * 0.90999997f, wall.DoorY);
        }

        // No blocking wall was found, so the target itself is the waypoint.
        return target;
    }

    public static bool HasLineOfSight(Vector2 origin, Vector2 target)
    {
        var distance = Vector2.Distance(origin, target);
        // Samples at most 0.3 apart with a 0.04 radius, skipping both endpoints. Distance 1 gives
        // 4 steps and samples at 0.25, 0.5 and 0.75; distance 0 gives no samples and counts as in
        // sight. A wall band is 0.64 thick here, so a path crossing it square-on always has a
        // sample inside.
        var steps = Math.Max(1, (int)MathF.Ceiling(distance / 0.3f));
        for (var step = 1; step < steps; step++)
        {
            var sample = Vector2.Lerp(origin, target, step / (float)steps);
            if (IsInsideWall(sample, 0.04f)) return false;
        }
        return true;
    }

    public static bool IsNearDoorway(Vector2 position, float radius = 1.5f)
    {
        // Compares squared distances to avoid a square root. Always uses the grid doorways,
        // whatever the floor.
        return Doorways.Any(doorway => Vector2.DistanceSquared(position, doorway) <= radius * radius);
    }

    public static Vector2 NearestDoorway(Vector2 position)
    {
        // The doorway set is never empty, so MinBy always has a result; ties go to the earlier
        // doorway in Doorways order.
        return Doorways.MinBy(doorway => Vector2.DistanceSquared(position, doorway));
    }

    public static bool IsInsideWall(Vector2 position)
    {
        return IsInsideWall(position, ActorRadius);
    }

    /// <summary>
    /// A point collides with a row if it lies within WallHalfThickness + radius of the row's Y and
    /// is not in a gap. A gap narrows by only a quarter of the radius: for ActorRadius it is |x -
    /// column| &lt; 1.05 - 0.095 = 0.955. Vertical walls extend their Y span by the full radius at
    /// both ends and narrow their gap the same way.
    /// </summary>
    static bool IsInsideWall(Vector2 position, float radius)
    {
        foreach (var y in WallRows)
        {
            if (MathF.Abs(position.Y - y) > WallHalfThickness + radius)
            {
                continue;
            }

            var inDoor = GetDoorColumns(y).Any(column => MathF.Abs(position.X - column) < DoorHalfWidth - radius * 0.25f);
            if (!inDoor)
            {
                return true;
            }
        }

        foreach (var wall in VerticalWalls)
        {
            if (position.Y < wall.MinY - radius || position.Y > wall.MaxY + radius ||
                MathF.Abs(position.X - wall.X) > WallHalfThickness + radius)
            {
                continue;
            }

            var inDoor = MathF.Abs(position.Y - wall.DoorY) < DoorHalfWidth - radius * 0.25f;
            if (!inDoor)
            {
                return true;
            }
        }

        return false;
    }

    // ---- Per-house data: a house without a resolved layout falls back to the
    //      fixed grid above; otherwise rooms, walls, doors and staircases come
    //      from the house's own state --------------------------------------------

    public static IReadOnlyList<MansionRoom> RoomsFor(HouseState house) => house.Layout?.Rooms ?? MansionLayout.Rooms;

    /// <summary>
    /// With a layout, only that floor's rooms are searched and the first containing room wins.
    /// Without one, the static room list is filtered by floor. Both paths give null when no room
    /// contains the point.
    /// </summary>
    public static MansionRoom? FindRoom(HouseState house, int floor, Vector2 position)
    {
        if (house.Layout is { } layout)
        {
            foreach (var room in layout.GeometryOn(floor).Rooms)
            {
                if (room.Contains(position)) return room;
            }
            return null;
        }

        return MansionLayout.Rooms.FirstOrDefault(room => room.Floor == floor && room.Contains(position));
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. A gantry room is open air on any floor. On floor 0, a room
    /// counts when OutbuildingRules says it is outdoors, except a Farmhouse escape hatch. With no
    /// room on floor 0, only an Outbuildings house counts.
    /// </summary>
    public static bool IsOpenAir(HouseState house, int floor, MansionRoom? room)
        => room is not null && ObservatoryCaseGantryRules.IsGantry(house.Style, room)
        || floor == 0 && (room is { } internalRoom
            ? OutbuildingRules.IsOutdoors(internalRoom) && !(house.Style == HouseStyle.Farmhouse && internalRoom.Kind == MansionRoomKind.EscapeHatch)
            : house.Style == HouseStyle.Outbuildings);

    /// <summary>
    /// Without a layout, floor is ignored and the 23 grid doorways are returned. Otherwise unsealed
    /// doors on the floor come sorted by Id, so later stable orderings break ties toward the lower
    /// id.
    /// </summary>
    public static IEnumerable<Vector2> DoorwaysFor(HouseState house, int floor)
        => house.Layout is null
            ? Doorways
            : house.Doors.Values
                .Where(door => door.Floor == floor && !door.IsSealed)
                .OrderBy(door => door.Id)
                .Select(door => door.Position);

    /// <summary>Whether a position overlaps an ajar door panel, a door that bars
    /// passage, a service passage (unless allowed), or any wall at this floor's
    /// resolved layout. Houses without a layout keep the fixed grid test.</summary>
    public static bool IsInsideWall(HouseState house, int floor, Vector2 position, float radius = ActorRadius,
        bool allowServicePassage = false)
    {
        // Doors are tested before the layout fallback, so even a grid house honours ajar panels
        // and barring doors. A barring door is its SealedDoorHalfExtents box grown by radius, with
        // strict overlap.
        foreach (var door in house.Doors.Values)
        {
            if (door.Floor != floor) continue;
            if (door.IsAjar && new AjarDoorLeaf(door).Contains(position, radius)) return true;
            if (!BlocksPassage(house, door)) continue;
            var delta = Vector2.Abs(position - door.Position);
            var extent = SealedDoorHalfExtents(door) + new Vector2(radius);
            if (delta.X < extent.X && delta.Y < extent.Y) return true;
        }

        if (house.Layout is not { } layout) return IsInsideWall(position, radius);
        // Service passages count as walls unless the caller allows them. Wall boxes are grown by
        // radius on each axis, so corners stay square.
        if (!allowServicePassage && IsInServicePassage(house, floor, position, radius)) return true;
        foreach (var wall in layout.GeometryOn(floor).Walls)
        {
            var delta = Vector2.Abs(position - wall.Center);
            if (delta.X < wall.HalfExtents.X + radius && delta.Y < wall.HalfExtents.Y + radius) return true;
        }
        return false;
    }

    /// <summary>Line of sight that treats a door barring passage, an ajar door panel
    /// and every wall at the floor as an occluder. Houses without a layout keep the
    /// fixed grid test.</summary>
    public static bool HasLineOfSight(HouseState house, int floor, Vector2 origin, Vector2 target,
        bool allowServicePassage = false)
        => !CrossesImpassableDoor(house, floor, origin, target, 0f)
           && HasClearWallSpan(house, floor, origin, target, allowServicePassage);

    /// <summary>Line of sight that ignores the ajar panel of the given door, the one
    /// being crossed.</summary>
    internal static bool HasClearDoorFace(HouseState house, int floor, Vector2 origin, Vector2 target, int doorId)
        => !CrossesImpassableDoor(house, floor, origin, target, 0f, doorId)
           && HasClearWallSpan(house, floor, origin, target);

    /// <summary>Line of sight for sound: a door barring passage blocks it, an ajar
    /// panel does not.</summary>
    internal static bool HasClearSoundSpan(HouseState house, int floor, Vector2 origin, Vector2 target)
        => !CrossesImpassableDoor(house, floor, origin, target, 0f, includeAjar: false)
           && HasClearWallSpan(house, floor, origin, target);

    internal static bool HasClearWallSpan(HouseState house, int floor, Vector2 origin, Vector2 target,
        bool allowServicePassage = false)
    {
        // Walls are tested with no margin, which suits sight rather than body width.
        if (house.Layout is not { } layout) return HasLineOfSight(origin, target);
        if (!allowServicePassage && CrossesServicePassage(house, floor, origin, target, 0f)) return false;
        foreach (var wall in layout.GeometryOn(floor).Walls)
        {
            if (CrossesBox(origin, target, wall.Center, wall.HalfExtents)) return false;
        }
        return true;
    }

    /// <summary>Line of sight for where a being can step — a door barring passage
    /// blocks it like a wall, and so does a wall, a staircase body, a hide spot, a piece
    /// of furniture, or a service passage. Houses without a layout keep the fixed grid
    /// test.</summary>
    public static bool HasWalkableSegment(HouseState house, int floor, Vector2 origin, Vector2 target)
    {
        // Doors here get the ActorRadius margin, unlike the sight tests' zero margin.
        if (CrossesImpassableDoor(house, floor, origin, target, ActorRadius)) return false;
        return HasStandingGeometrySegment(house, floor, origin, target);
    }

    /// <summary>Walls, service passages, stair bodies, hide spots and furniture from
    /// the resolved layout — the doors are the caller's business.</summary>
    internal static bool HasStandingGeometrySegment(HouseState house, int floor, Vector2 origin, Vector2 target)
    {
        // Every obstacle except the stair body is grown by ActorRadius, and service passages
        // always block here. Only staircases that connect this floor count, and hide spots are
        // filtered by their own floor.
        if (house.Layout is not { } layout) return HasLineOfSight(origin, target);
        if (CrossesServicePassage(house, floor, origin, target, ActorRadius)) return false;
        var geometry = layout.GeometryOn(floor);
        var margin = new Vector2(ActorRadius);
        foreach (var wall in geometry.Walls)
        {
            if (CrossesBox(origin, target, wall.Center, wall.HalfExtents + margin)) return false;
        }
        foreach (var stair in house.Staircases.Values)
        {
            if (!stair.Connects(floor)) continue;
            if (CrossesStairLane(stair, origin, target)) return false;
        }
        foreach (var unit in house.HideSpots.Values)
        {
            if (unit.Floor == floor && CrossesBox(origin, target, unit.Position, unit.FootprintHalfExtents + margin)) return false;
        }
        foreach (var prop in geometry.Props)
        {
            if (CrossesBox(origin, target, prop.Position, prop.HalfExtents + margin)) return false;
        }
        return true;
    }

    /// <summary>The standing stairs' rectangular body in the staircase's local frame.</summary>
    internal static readonly Vector2 StandingStairHalfExtents = new(1.8f, 2.8f);

    /// <summary>
    /// ToLocal maps both ends into the staircase's frame, where its body is a 3.6 × 5.6 box centred
    /// on the origin with no actor margin.
    /// </summary>
    internal static bool CrossesStairLane(StaircaseState stair, Vector2 origin, Vector2 target)
        => CrossesBox(stair.ToLocal(origin), stair.ToLocal(target), Vector2.Zero, StandingStairHalfExtents);

    /// <summary>Wall-sliding movement against the house's walls and doors at the floor.</summary>
    public static Vector2 ResolveMovement(HouseState house, int floor, Vector2 current, Vector2 desired,
        bool allowServicePassage = false)
    {
        // On a grid house, grid sliding runs first, and its result is then checked against the
        // house's doors. In Free, walls are tested only at the candidate point, while doors and
        // passages are tested along the whole step from current.
        if (house.Layout is null) desired = ResolveMovement(current, desired);
        bool Free(Vector2 candidate)
            => !IsInsideWall(house, floor, candidate, ActorRadius, allowServicePassage)
            && !CrossesImpassableDoor(house, floor, current, candidate, ActorRadius)
            && (allowServicePassage || !CrossesServicePassage(house, floor, current, candidate, ActorRadius));
        if (Free(desired)) return desired;
        var xOnly = new Vector2(desired.X, current.Y);
        if (Free(xOnly)) return xOnly;
        var yOnly = new Vector2(current.X, desired.Y);
        return Free(yOnly) ? yOnly : current;
    }

    /// <summary>A waypoint toward the target: the target itself when it is in sight,
    /// otherwise the doorway in sight with the shortest route through it, or the
    /// origin when no doorway is in sight.</summary>
    public static Vector2 NavigateTowardDoor(HouseState house, int floor, Vector2 origin, Vector2 target)
    {
        // Ranks each doorway in sight by the length of the route through it. Cast to Vector2?
        // makes an empty list give null, so the origin comes back. Ties keep DoorwaysFor's
        // lower-id order.
        if (house.Layout is null) return NavigateTowardDoor(origin, target);
        if (HasLineOfSight(house, floor, origin, target)) return target;
        return DoorwaysFor(house, floor)
            .Where(door => HasLineOfSight(house, floor, origin, door))
            .OrderBy(door => Vector2.Distance(origin, door) + Vector2.Distance(door, target))
            .Cast<Vector2?>().FirstOrDefault() ?? origin;
    }

    public static bool IsNearDoorway(HouseState house, int floor, Vector2 position, float radius = 1.5f)
    {
        // The radius is squared once so every doorway test compares squared distances.
        var maxDistance = radius * radius;
        if (house.Layout is null)
        {
            foreach (var doorway in Doorways)
                if (Vector2.DistanceSquared(position, doorway) <= maxDistance) return true;
            return false;
        }
        // Uses the same door set as DoorwaysFor (this floor, unsealed) without sorting it.
        foreach (var door in house.Doors.Values)
            if (door.Floor == floor && !door.IsSealed && Vector2.DistanceSquared(position, door.Position) <= maxDistance) return true;
        return false;
    }

    /// <summary>
    /// Returns position itself when the floor has no unsealed door.
    /// </summary>
    public static Vector2 NearestDoorway(HouseState house, int floor, Vector2 position)
        => DoorwaysFor(house, floor)
        .OrderBy(door => Vector2.DistanceSquared(position, door))
        .Cast<Vector2?>().FirstOrDefault() ?? position;

    /// <summary>Whether a position overlaps any service passage at this floor.
    /// Houses with no layout answer false.</summary>
    public static bool IsInServicePassage(HouseState house, int floor, Vector2 position, float margin = 0f)
    {
        // Strict overlap: a point exactly on a passage's grown edge is outside.
        if (house.Layout is not { } layout) return false;
        foreach (var passage in layout.GeometryOn(floor).Passages)
        {
            var delta = Vector2.Abs(position - passage.Position);
            var extent = passage.HalfExtents + new Vector2(margin);
            if (delta.X < extent.X && delta.Y < extent.Y) return true;
        }
        return false;
    }

    /// <summary>A service passage within reach whose mouth the actor is facing with
    /// clear sight of it.</summary>
    public static ServicePassage? FindServicePassage(HouseState house, ActorState actor)
    {
        if (house.Layout is not { } layout) return null;
        foreach (var passage in layout.GeometryOn(actor.Floor).Passages)
        {
            var delta = passage.Position - actor.Position;
            var distanceSquared = delta.LengthSquared();
            // Needs the passage centre closer than 2.5 and within the facing cone: dot >
            // 0.28·|delta|. For a unit-length Facing that is about 74 degrees either side. Sight
            // is checked with passages allowed, so the passage does not hide itself, and the first
            // match in layout order is returned, not the nearest.
            if (distanceSquared >= 2.5f * 2.5f) continue;
            if (Vector2.Dot(actor.Facing, delta) <= 0.28f * MathF.Sqrt(distanceSquared)) continue;
            if (HasLineOfSight(house, actor.Floor, actor.Position, passage.Position, allowServicePassage: true))
                return passage;
        }
        return null;
    }

    static bool CrossesServicePassage(HouseState house, int floor, Vector2 origin, Vector2 target, float radius)
    {
        if (house.Layout is not { } layout) return false;
        var margin = new Vector2(radius);
        foreach (var passage in layout.GeometryOn(floor).Passages)
        {
            if (CrossesBox(origin, target, passage.Position, passage.HalfExtents + margin)) return true;
        }
        return false;
    }

    /// <summary>
    /// IsLocked alone does not bar passage; it counts only for a case gate, an observatory
    /// threshold or a manor garden gate. Sealed, haunt-sealed, deadbolted and the two case
    /// locked-gate checks bar it regardless.
    /// </summary>
    static bool BlocksPassage(HouseState house, DoorState door)
        => door.IsSealed || HauntSealRules.IsActive(door) || DeadboltRules.IsLatched(door)
           || FarmhouseCaseFieldRules.IsLockedGate(house, door) || HuntingLodgeCaseRules.IsLockedGate(house, door)
           || (door.IsLocked
               && (OutbuildingRules.IsCaseGate(house, door) || ObservatoryCaseGantryRules.IsThreshold(house, door)
                   || ManorGardenRules.IsGate(house, door)));

    /// <summary>
    /// A blocking door is its box grown by margin. An ajar door is its panel, unless includeAjar is
    /// false or it is the excluded id. With a null excluded id, Id != null is always true, so no
    /// door is skipped.
    /// </summary>
    static bool CrossesImpassableDoor(HouseState house, int floor, Vector2 from, Vector2 to, float margin,
        int? excludedAjarDoorId = null, bool includeAjar = true)
        => house.Doors.Values.Any(door => door.Floor == floor && ((BlocksPassage(house, door)
               && CrossesBox(from, to, door.Position, SealedDoorHalfExtents(door) + new Vector2(margin)))
               || includeAjar && door.IsAjar && door.Id != excludedAjarDoorId
                 && new AjarDoorLeaf(door).Crosses(from, to, margin)));

    /// <summary>
    /// The door nearest a staircase on either floor it connects, ties going to the lower id; 0
    /// when those floors have no door.
    /// </summary>
    internal static int NearestDoorId(HouseState house, Vector2 position, int lowerFloor, int upperFloor)
        => house.Doors.Values.Where(door => door.Floor == lowerFloor || door.Floor == upperFloor)
            .OrderBy(door => Vector2.DistanceSquared(door.Position, position)).ThenBy(door => door.Id)
            .FirstOrDefault()?.Id ?? 0;

    /// <summary>
    /// A horizontal door's box is 2.5 wide and 0.6 deep; a vertical door swaps the two.
    /// </summary>
    public static Vector2 SealedDoorHalfExtents(DoorState door)
        => door.Orientation == DoorOrientation.Horizontal ? new Vector2(1.25f, 0.3f) : new Vector2(0.3f, 1.25f);

    /// <summary>
    /// Counts any door that is neither open nor fallen, locked or not. Ajar doors use their panel,
    /// the rest the unmargined box.
    /// </summary>
    internal static bool CrossesClosedDoor(HouseState house, int floor, Vector2 from, Vector2 to, int? excludedId = null)
        => house.Doors.Values.Any(door => door.Floor == floor && door.Id != excludedId && !door.IsOpen && !door.HasFallen
            && (door.IsAjar ? new AjarDoorLeaf(door).Crosses(from, to, 0f)
                            : CrossesBox(from, to, door.Position, SealedDoorHalfExtents(door))));

    /// <summary>Segment-versus-AABB test (slab method): does the segment from
    /// origin to target pass through the box centred at center with the given
    /// half-extents?</summary>
    internal static bool CrossesBox(Vector2 origin, Vector2 target, Vector2 center, Vector2 halfSize)
    {
        // Cheap reject first: both ends beyond the same face of either axis cannot cross.
        var p0 = origin - center;
        var p1 = target - center;
        if ((p0.X < -halfSize.X && p1.X < -halfSize.X) || (p0.X > halfSize.X && p1.X > halfSize.X) ||
            (p0.Y < -halfSize.Y && p1.Y < -halfSize.Y) || (p0.Y > halfSize.Y && p1.Y > halfSize.Y))
        {
            return false;
        }

        // After clipping, the segment must overlap the box away from its very ends. Origin (-3,0)
        // to (-1,0) against a unit box gives entry = exit = 1, which fails entry < 0.999, so
        // merely touching a face at the endpoint is no hit. A segment that starts inside keeps
        // entry 0 and hits.
        var delta = target - origin;
        float entry = 0f, exit = 1f;
        return SlabClip(p0.X, delta.X, halfSize.X, ref entry, ref exit) &&
               SlabClip(p0.Y, delta.Y, halfSize.Y, ref entry, ref exit) &&
               exit > 0.001f && entry < 0.999f;
    }

    static bool SlabClip(float start, float delta, float half, ref float entry, ref float exit)
    {
        // A segment parallel to this slab hits only if it already lies within the slab, and it
        // leaves entry and exit unchanged.
        if (MathF.Abs(delta) < 0.00001f)
        {
            return MathF.Abs(start) <= half;
        }
        // Parameters where the segment meets the slab's two faces. Entry and exit narrow to the
        // overlap with earlier slabs, and an empty interval means a miss.
        var t1 = (-half - start) / delta;
        var t2 = (half - start) / delta;
        entry = MathF.Max(entry, MathF.Min(t1, t2));
        exit = MathF.Min(exit, MathF.Max(t1, t2));
        return entry <= exit;
    }
}
