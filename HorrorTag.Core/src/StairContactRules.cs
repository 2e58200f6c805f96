/*
 * Maps a point near a staircase to a height, a tread index and the floor whose acoustics apply.
 * Each flight is a strip in its own local frame. Local Y from +2.2 down to -2.2 covers 21 treads
 * climbing from LowerFloor to UpperFloor. The bands out to 3.3 on either side are the lower and
 * upper landings. FindFlight picks the flight for a grounded actor, TrySample reads the surface
 * under a point, and CrossedLanding reports a step onto the far landing between adjacent floors.
 */
using System;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>A surface sample on one generated residential staircase.</summary>
public readonly record struct StairContact(float Height, int AcousticFloor, int TreadIndex);

/// <summary>Local flight and landing geometry for grounded actor movement.</summary>
public static class StairContactRules
{
    public const float FloorHeight = 4.2f;
    public const int TreadCount = 21;
    /// <summary>
    /// The 4.4-unit flight length divided by 21 treads.
    /// </summary>
    public const float TreadDepth = 0.20952381f;
    public const float TreadHalfWidth = 1.645f;
    private const float EdgeTolerance = 0.00001f;
    private const float FlightHalfLength = 2.2f;
    private const float LandingReach = 3.3f;
    private const float LandingHalfWidth = 1.55f;
    private const float LandingThreshold = 2.05f;

    public static StaircaseState? FindFlight(HouseState house, int floor, Vector2 center)
    {
        foreach (var flight in house.Staircases.Values)
        {
            if (!flight.Connects(floor)) continue;
            var local = flight.ToLocal(center);
            // The landing past +2.2 matches only from the lower floor, and the one past -2.2 only
            // from the upper floor. The first flight that matches wins.
            if (Math.Abs(local.X) > TreadHalfWidth ||
                Math.Abs(local.Y) > LandingReach + EdgeTolerance ||
                local.Y >= FlightHalfLength && floor != flight.LowerFloor ||
                local.Y <= -FlightHalfLength && floor != flight.UpperFloor) continue;
            return flight;
        }
        return null;
    }

    public static bool TrySample(StaircaseState stair, Vector2 point, out StairContact contact)
    {
        var local = stair.ToLocal(point);
        if (Math.Abs(local.X) > TreadHalfWidth + EdgeTolerance ||
            Math.Abs(local.Y) > LandingReach + EdgeTolerance)
        {
            contact = default;
            return false;
        }
        if (local.Y > FlightHalfLength)
        {
            contact = new StairContact(stair.LowerFloor * FloorHeight, stair.LowerFloor, -1);
            return true;
        }
        if (local.Y < -FlightHalfLength)
        {
            contact = new StairContact(stair.UpperFloor * FloorHeight, stair.UpperFloor, -1);
            return true;
        }
        var distance = FlightHalfLength - local.Y;
        // Example: local Y 2.0 gives distance 0.2 and tread 0, at height LowerFloor*4.2 + 0.2.
        // Local Y -2.2 gives 21, which is clamped to tread 20, exactly the upper floor's height.
        // Treads 0 to 9 sound on the lower floor and 10 to 20 on the upper.
        var index = Math.Clamp((int)MathF.Floor(distance / TreadDepth), 0, TreadCount - 1);
        contact = new StairContact((stair.LowerFloor + (index + 1f) / TreadCount) * FloorHeight,
            index < TreadCount / 2 ? stair.LowerFloor : stair.UpperFloor, index);
        return true;
    }

    public static bool CrossedLanding(HouseState house, int fromFloor, Vector2 from, int toFloor, Vector2 to)
    {
        if (Math.Abs(fromFloor - toFloor) != 1) return false;
        foreach (var flight in house.Staircases.Values)
        {
            if (!flight.Connects(fromFloor) || !flight.Connects(toFloor) ||
                !flight.Contains(from, LandingHalfWidth, LandingReach) ||
                !flight.Contains(to, LandingHalfWidth, LandingReach)) continue;
            // Climbing from the lower floor flips the sign, so the test fires when local Y moves
            // from above -2.05 to -2.05 or below. Descending mirrors this at +2.05.
            var outward = fromFloor == flight.LowerFloor ? -1f : 1f;
            if (flight.ToLocal(from).Y * outward < LandingThreshold &&
                flight.ToLocal(to).Y * outward >= LandingThreshold) return true;
        }
        return false;
    }
}
