/*
 * Decides which haunted actors can see sprint tracks and footprints during the hunting phase, and
 * turns noise bonus points into a count of completed lures. A footprint check rejects other floors
 * and expired tracks first, then applies a radius. Mourner hunters see within 26 units with no
 * sightline test. Other hunters need a fresh track within 10 units and a clear sightline that
 * crosses no closed door.
 */
namespace HorrorTag.Core;

public readonly record struct SprintTrack(
    System.Numerics.Vector2 Position, int Floor, System.Numerics.Vector2 Direction, int ExpiresAtTick);

public static class MournerRules {
    public const int TrailSeconds = 8;
    public const int FootprintSeconds = 3;
    public const string HiderCounterplay =
        "Walk or crouch to stop leaving tracks. Throw a noise maker while sprinting to leave a false trail.";
    public const int MaximumTracks = 384;

    public static bool CanSeeFootprints(GameState state, ActorState actor)
        => state.Phase == RoundPhase.Hunting && actor.Team == Team.Haunted && actor.CanAct && actor.CanSeeAt(state.Tick);

    public static bool CanSeeTracks(GameState state, ActorState actor)
        => actor.HunterArchetype == HunterArchetype.Mourner && CanSeeFootprints(state, actor);

    public static bool CanSeeFootprint(GameState state, ActorState actor, SprintTrack track, int tickRate) {
        if (track.Floor != actor.Floor || track.ExpiresAtTick <= state.Tick) return false;
        var distance = System.Numerics.Vector2.DistanceSquared(actor.Position, track.Position);
        // Distances are compared squared, so 26 * 26 stands for a radius of 26 units without a
        // square root.
        if (actor.HunterArchetype == HunterArchetype.Mourner) return distance <= 26 * 26;
        // The remaining lifetime must exceed (8 - 3) seconds of ticks; at tickRate 20 that means
        // more than 100 ticks left.
        return distance <= 10 * 10
            && track.ExpiresAtTick - state.Tick > (TrailSeconds - FootprintSeconds) * tickRate
            && HasFootprintSight(state.House, actor.Floor, actor.Position, track.Position);
    }

    public static bool HasFootprintSight(HouseState house, int floor,
        System.Numerics.Vector2 origin, System.Numerics.Vector2 footprint)
        => HouseGeometry.HasLineOfSight(house, floor, origin, footprint, false)
           && !HouseGeometry.CrossesClosedDoor(house, floor, origin, footprint, null);
}

public static class TagJobsRules {
    public const int MaximumLures = 2;
    public const int PointsPerLure = 5;

    /// <summary>
    /// Integer division counts whole lures, clamped to 0..2: 12 points give 2, 17 give 3 then clamp
    /// to 2, and negative points give 0.
    /// </summary>
    public static int CompletedLures(ActorState actor) => System.Math.Clamp(actor.NoiseBonusPoints / PointsPerLure, 0, MaximumLures);
    public static bool IsPrivateCue(WorldIncident incident) => incident.Kind == IncidentKind.TagJobCompleted;
}
