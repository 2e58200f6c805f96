/*
 * Decides how a proximity voice reaches a listener: a direct route from acoustic propagation and,
 * when the two positions are exactly one floor apart, an optional route through a staircase. Trace
 * builds both routes and sets the stair route's origin at the listener's landing, so the voice
 * seems to come from the stairs. ProximityVoicePath.AtRange then recomputes both routes for a
 * given range and picks one of them.
 */
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct ProximityVoiceRoute(
    SoundPropagation Sound,
    Vector2 Origin,
    bool ThroughStairs);

public readonly record struct ProximityVoicePath(
    ProximityVoiceRoute Direct,
    ProximityVoiceRoute? OpenStair)
{
    public ProximityVoiceRoute AtRange(float range)
    {
        var direct = Direct with { Sound = Direct.Sound.AtRange(range) };
        if (OpenStair is null) return direct;

        var stair = OpenStair.Value with { Sound = OpenStair.Value.Sound.AtRange(range) };
        // The stair route wins only if it is audible and either the direct route is silent or the
        // stair route loses strictly fewer dB. A tie, or two silent routes, returns the direct
        // route.
        if (stair.Sound.IsAudible && (!direct.Sound.IsAudible || stair.Sound.TotalLossDb < direct.Sound.TotalLossDb))
            return stair;
        return direct;
    }
}

public static class ProximityVoiceRules
{
    /// <summary>
    /// A listener or speaker farther than this from their landing is too far from the stairs for
    /// that staircase to carry the voice.
    /// </summary>
    const float MaximumLandingApproach = 6.5f;

    public static ProximityVoicePath Trace(
        HouseState house,
        int listenerFloor,
        Vector2 listener,
        int sourceFloor,
        Vector2 source,
        float range)
    {
        var direct = AcousticRules.Propagation(house, listenerFloor, listener, sourceFloor, source, range);
        // If the direct sound leaves through a door, it is heard from that doorway rather than
        // from the speaker.
        var directRoute = new ProximityVoiceRoute(
            direct,
            direct.DoorEmergence?.Position ?? source,
            ThroughStairs: false);
        // Any separation other than exactly one floor returns only the direct route.
        if (direct.FloorSeparation != 1) return new ProximityVoicePath(directRoute, null);

        ProximityVoiceRoute? best = null;
        foreach (var staircase in house.Staircases.Values)
        {
            // A staircase counts only if it joins both the listener's floor and the speaker's
            // floor.
            if (!staircase.Connects(listenerFloor) || !staircase.Connects(sourceFloor)) continue;

            var listenerLanding = staircase.Landing(
                listenerFloor,
                StaircaseState.LandingDistance);
            var sourceLanding = staircase.Landing(
                sourceFloor,
                StaircaseState.LandingDistance);
            var listenerApproach = Vector2.Distance(listener, listenerLanding);
            var sourceApproach = Vector2.Distance(source, sourceLanding);
            // Both ground legs must be within reach, in line of sight and free of closed doors.
            // Otherwise this staircase is skipped.
            if (listenerApproach > MaximumLandingApproach ||
                sourceApproach > MaximumLandingApproach ||
                !ClearLeg(house, listenerFloor, listener, listenerLanding) ||
                !ClearLeg(house, sourceFloor, source, sourceLanding))
            {
                continue;
            }

            // The stair span is the hypotenuse of the horizontal gap between landings and the
            // floor height. For example, landings 3 apart with a height of 4 give a span of 5.
            var stairLength = MathF.Sqrt(
                Vector2.DistanceSquared(listenerLanding, sourceLanding) +
                StairContactRules.FloorHeight * StairContactRules.FloorHeight);
            var acousticDistance = listenerApproach + stairLength + sourceApproach;
            // Keeps the shortest total path. On equal distances, the staircase found first is
            // kept.
            if (best is null || best.Value.Sound.Distance > acousticDistance)
            {
                // Copies the direct propagation but swaps in the stair distance, 1.25 of extra
                // effective distance, a fixed 4 dB occlusion and a 3600 Hz low-pass. It clears
                // wall and door penalties because both legs were checked clear.
                var sound = direct with
                {
                    Distance = acousticDistance,
                    EffectiveDistance = acousticDistance + 1.25f,
                    OcclusionLossDb = 4f,
                    LowPassCutoffHz = 3600f,
                    CrossesWall = false,
                    ClosedDoorCount = 0
                };
                best = new ProximityVoiceRoute(
                    sound.AtRange(range),
                    listenerLanding,
                    ThroughStairs: true);
            }
        }
        return new ProximityVoicePath(directRoute, best);
    }

    static bool ClearLeg(HouseState house, int floor, Vector2 start, Vector2 end) =>
        HouseGeometry.HasLineOfSight(house, floor, start, end, false) &&
        !HouseGeometry.CrossesClosedDoor(house, floor, start, end);
}
