/*
 * Places at most one hanging chain per floor beside a door inside certain room kinds, and tests
 * whether a movement step passes close enough to touch a chain. FindSites groups chain rooms by
 * floor and puts the preferred kinds first, then room id. It then takes the first site that
 * FindRoomSites yields. Because FindRoomSites is a lazy iterator, Take(1) stops scanning doors
 * once a valid site is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct HangingChainSite(int Floor, Vector2 Position);

public static class HangingChainRules
{
    public const float HearingRange = 18f;
    private const float TouchRadius = 0.46f;

    public static HangingChainSite[] FindSites(HouseState house)
    {
        // Without a layout there are no rooms, so no chains.
        if (house.Layout is null) return [];
        // OrderByDescending on a bool puts the preferred room kinds first.
        return house.Layout.Rooms.Where(room => IsChainRoom(room.Kind))
            .GroupBy(room => room.Floor)
            .SelectMany(floor => floor.OrderByDescending(room => room.Kind is MansionRoomKind.GuestLanding
                or MansionRoomKind.DomeGallery or MansionRoomKind.WestWing).ThenBy(room => room.Id)
                .SelectMany(room => FindRoomSites(house, room)).Take(1)).ToArray();
    }

    /// <summary>Continuous swept tests prevent a fast frame from skipping a side-mounted chain.</summary>
    public static bool BrushedAgainst(Vector2 previous, Vector2 current, Vector2 chain)
    {
        var step = current - previous;
        var squared = step.LengthSquared();
        // A step shorter than 0.01 units never touches, and neither does a step that starts
        // already within reach, so only entering the radius counts.
        if (squared < 1e-4f || Vector2.DistanceSquared(previous, chain) <= TouchRadius * TouchRadius) return false;
        // Projects the chain onto the step and clamps it to the segment: from (0,0) to (2,0) with
        // the chain at (1,0.3), t = 0.5, the closest point is (1,0), and 0.09 ≤ 0.2116, so it
        // touches.
        var t = Math.Clamp(Vector2.Dot(chain - previous, step) / squared, 0f, 1f);
        var closest = previous + step * t;
        return Vector2.DistanceSquared(closest, chain) <= TouchRadius * TouchRadius;
    }

    private static bool IsChainRoom(MansionRoomKind kind) => kind is MansionRoomKind.WestWing
        or MansionRoomKind.BilliardRoom or MansionRoomKind.DomeGallery or MansionRoomKind.GuestLanding
        or MansionRoomKind.FurnaceRoom or MansionRoomKind.RafterStorage or MansionRoomKind.StoneVault;

    private static IEnumerable<HangingChainSite> FindRoomSites(HouseState house, MansionRoom room)
    {
        foreach (var door in house.Doors.Values
            .Where(door => door.Floor == room.Floor && room.Contains(door.Position, 0.12f))
            .OrderBy(door => door.Id))
        {
            var horizontal = door.Orientation == DoorOrientation.Horizontal;
            var across = horizontal ? Vector2.UnitY : Vector2.UnitX;
            var along = horizontal ? Vector2.UnitX : Vector2.UnitY;
            var inward = Vector2.Dot(room.Center - door.Position, across);
            // A room centre less than 0.5 units off the door line leaves the inward side unclear,
            // so that door is skipped.
            if (MathF.Abs(inward) < 0.5f) continue;
            var normal = across * MathF.Sign(inward);
            var threshold = door.Position + normal * 1.28f;
            // Alternate chains to either side of the threshold by door id.
            var side = (door.Id & 1) == 0 ? 1f : -1f;
            // Even door ids put the chain 0.46 units along the positive axis, odd ids along the
            // negative.
            var chain = threshold + along * side * TouchRadius;
            const float MinimumChainOpening = 0.2f;
            // The chain must sit at least 0.2 inside the room, with walkable paths back to the
            // threshold and 0.76 further inward.
            if (!room.Contains(chain, -MinimumChainOpening)
                || !HouseGeometry.HasWalkableSegment(house, room.Floor, chain, threshold)
                || !HouseGeometry.HasWalkableSegment(house, room.Floor, chain, chain + normal * 0.76f))
                continue;
            yield return new HangingChainSite(room.Floor, chain);
        }
    }
}
