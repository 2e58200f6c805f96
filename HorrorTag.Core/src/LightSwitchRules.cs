/*
 * Picks the room light an actor can switch by hand and, during house generation, mounts each
 * room's switch on a wall. Install writes SwitchPosition and SwitchNormal into the house's lights,
 * and FindWallSwitch reads them back, so only lights given a switch can be found that way.
 * FindClassicLight serves houses without a layout and measures to the light itself.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Reach, aim and placement rules for room light switches.
/// </summary>
public static class LightSwitchRules
{
    private const float Reach = 1.6f;
    private const float ClassicReach = 2.6f;
    // Minimum cosine between the actor's facing and the direction to the switch.
    private const float AimCosine = 0.82f;
    // Generated switch plates keep this distance from the ends of their wall segment.
    private const float DoorframeClearance = 0.55f;
    // Mount the switch just inside the wall face.
    private const float Inset = 0.02f;

    /// <summary>
    /// Unit outward wall directions; HasClearApproach steps exactly one unit along them.
    /// </summary>
    private static readonly Vector2[] Normals =
        [Vector2.UnitX, new Vector2(-1, 0), Vector2.UnitY, new Vector2(0, -1)];

    public static HouseLightState? FindWallSwitch(HouseState house, ActorState actor)
    {
        // A switch is reached on foot by an actor able to act, never from a
        // shelter or the air.
        if (!actor.CanAct || actor.HiddenSpotId is not null || actor.VerticalPosition > 0.35f) return null;
        HouseLightState? nearest = null;
        // Starting at Reach squared makes the limit inclusive: a switch exactly 1.6 away still
        // counts when nothing nearer was found.
        float nearestDistance = Reach * Reach;
        foreach (var light in house.Lights.Values)
        {
            if (light.Floor != actor.Floor ||
                light.SwitchPosition is not { } candidate) continue;
            Vector2 offset = candidate - actor.Position;
            float squared = offset.LengthSquared();
            // A nearer switch, or an equally near one with a lower id.
            if (squared > nearestDistance ||
                squared == nearestDistance && nearest is not null && light.Id >= nearest.Id) continue;
            // These costlier tests run after the distance test. The actor must stand on the
            // normal's side of the plate and face it within the AimCosine bound, which is a cosine
            // when Facing is unit length. The actor must also see the plate and not reach through
            // a closed door. A nearer switch that fails does not shrink the radius, so a farther
            // one can still win.
            if (Vector2.Dot(offset, light.SwitchNormal) >= 0 ||
                Vector2.Dot(actor.Facing, offset) < AimCosine * MathF.Sqrt(squared) ||
                !HouseGeometry.HasLineOfSight(house, actor.Floor, actor.Position, candidate) ||
                HouseGeometry.CrossesClosedDoor(house, actor.Floor, actor.Position, candidate)) continue;
            (nearest, nearestDistance) = (light, squared);
        }
        return nearest;
    }

    /// <summary>
    /// MinBy yields null when no light is in range.
    /// </summary>
    public static HouseLightState? FindClassicLight(HouseState house, ActorState actor)
        => house.Layout is null
            ? house.Lights.Values
                .Where(light => light.Floor == actor.Floor && Vector2.DistanceSquared(actor.Position, light.Position) <= ClassicReach * ClassicReach)
                .MinBy(light => Vector2.DistanceSquared(actor.Position, light.Position))
            : null;

    /// <summary>
    /// For each generated room, place the light switch on the candidate wall
    /// plate nearest one of the room's doors that still has a clear approach.
    /// </summary>
    internal static void Install(HouseState house, HouseLayout layout)
    {
        foreach (var room in layout.Rooms)
        {
            if (!house.Lights.TryGetValue(room.Id, out var light) ||
                HuntingLodgeCaseRules.IsLookoutLamp(house, light.Id)) continue;
            // A room without doors uses its centre as the target for the distance ranking.
            Vector2[] doors = house.Doors.Values
                .Where(door => door.Floor == room.Floor && room.Contains(door.Position, 0.05f))
                .Select(door => door.Position)
                .DefaultIfEmpty(room.Center)
                .ToArray();
            // One best distance covers every wall and plate of the room, so the switch ends on the
            // plate nearest any door; ties keep the earlier plate.
            float bestDoorDistance = float.PositiveInfinity;
            foreach (Vector2 normal in Normals)
            {
                Vector2 tangent = new(-normal.Y, normal.X);
                // The room's face opposite the normal: with normal (1,0), centre x 10 and width 4
                // this is 8, so only walls whose +normal face lies from 7.99 to 8.29 bound that
                // side.
                float roomFrontFace = Vector2.Dot(room.Center - normal * room.Size * 0.5f, normal);
                float roomCentre = Vector2.Dot(room.Center, tangent);
                float roomTangentRadius = Vector2.Dot(room.Size, Vector2.Abs(tangent)) * 0.5f;
                foreach (HouseWall wall in layout.Walls)
                {
                    if (wall.Floor != room.Floor) continue;
                    float wallFrontFace = Vector2.Dot(wall.Center + normal * wall.HalfExtents, normal);
                    if (wallFrontFace < roomFrontFace - 0.01f ||
                        wallFrontFace > roomFrontFace + 0.28f + 0.01f) continue;
                    float wallCentre = Vector2.Dot(wall.Center, tangent);
                    float wallRadius = Vector2.Dot(wall.HalfExtents, Vector2.Abs(tangent));
                    // Overlap of room and wall along the tangent, shrunk by DoorframeClearance:
                    // room y -3..3 and wall y -5..1 give -2.45..0.45, tried at both ends and at
                    // -1.0.
                    float min = MathF.Max(roomCentre - roomTangentRadius, wallCentre - wallRadius) + DoorframeClearance;
                    float max = MathF.Min(roomCentre + roomTangentRadius, wallCentre + wallRadius) - DoorframeClearance;
                    if (max < min) continue;
                    foreach (float tangentOffset in new[] { min, max, (min + max) * 0.5f })
                    {
                        Vector2 plate = normal * (wallFrontFace + Inset) + tangent * tangentOffset;
                        float doorDistance = doors.Min(door => Vector2.DistanceSquared(door, plate));
                        if (doorDistance >= bestDoorDistance || !HasClearApproach(house, room, plate, normal)) continue;
                        // A room where no plate passes keeps whatever switch fields it had.
                        light.SwitchPosition = plate;
                        light.SwitchNormal = normal;
                        bestDoorDistance = doorDistance;
                    }
                }
            }
        }
    }

    private static bool HasClearApproach(HouseState house, MansionRoom room, Vector2 plate, Vector2 normal)
    {
        // The standing spot one unit out must be in the room. From it, the plate must be visible
        // and walkable to within 0.48, with no furniture within 0.45 of the plate.
        Vector2 walkPosition = plate + normal;
        return room.Contains(walkPosition) &&
               !HidingRules.OverlapsFurniture(house, room.Floor, plate, 0.45f) &&
               HouseGeometry.HasWalkableSegment(house, room.Floor, walkPosition, plate + normal * 0.48f) &&
               HouseGeometry.HasLineOfSight(house, room.Floor, walkPosition, plate);
    }
}
