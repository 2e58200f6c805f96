/*
 * Describes each hunter archetype's signature ability and works out the Wraith's veil dash, its
 * veil cover and the Mourner's listen clue from the current game state. FindVeilDash checks the
 * hunter's state, then projects a fixed-length dash. It rejects the dash if the path leaves the
 * layout, isn't walkable, crosses a closed door, passes near a floor collapse or, with no layout,
 * crosses a stair lane. IsVeiled repeats those state checks for an active veil and defers to
 * HasVeilCover. Cover fails when an active flare, a lit undimmed light or a hider's flashlight
 * pointed at the spot has sight of it. FindListenClue picks the audibly nearest sprint track and
 * returns only its eight-way direction.
 */
using System;
using System.Numerics;
using System.Linq;

namespace HorrorTag.Core;

public readonly record struct HunterSignatureProfile(string Name, float CooldownSeconds, string UnavailableMessage, string Description);

public static class HunterSignatureRules
{
    public const string VeilDashCue = "VeilDash";
    public const string VeilDashWarningCue = "VeilDashWarning";
    public const string FixtureRattleCue = "FixtureRattle";
    public const string FixtureAnswerCue = "FixtureAnswer";
    public const string ListenCue = "Listen";
    public const string ListenTellCue = "MournerInhale";
    public const float VeilDashDistance = 3.6f;
    public const float VeilDashSeconds = 0.85f;
    public const float VeilDashWindupSeconds = 0.6f;
    public const float ListenTellRange = 12f;
    const float ListenRange = 14f, FloorHazardClearance = 1.28f;

    /// <summary>
    /// Any archetype without an arm throws ArgumentOutOfRangeException.
    /// </summary>
    public static HunterSignatureProfile For(HunterArchetype archetype) => archetype switch
    {
        HunterArchetype.Caretaker => new("Deadbolt", 18f,
            "Aim at a reachable door with another way around.",
            "The latch rattles before the door locks. Hiders can interact with the latch to release it from either side."),
        HunterArchetype.Wraith => new("Veil Dash / Wall Crawl", 15f,
            "Aim at a clear route or a nearby wall.",
            "A hiss precedes the dash. Close a door to stop it or use a flashlight to reveal the Wraith. Aim at a wall to climb and use the signature again to drop."),
        HunterArchetype.Poltergeist => new("Rattle Fixture", 14f,
            "Aim at a nearby fixture with a clear view.",
            "Shake one fixture. A second may answer with two knocks. Watch what moved before leaving cover."),
        HunterArchetype.PorcelainDoll => new("Gaze Lock", 16f,
            "Meet the gaze of a nearby hider.",
            "Slow a hider while your eyes meet. Looking away or breaking sight ends it."),
        HunterArchetype.Mourner => new("Listen", 13f,
            "Wait for the trail to clear.",
            "A sharp inhale signals a search for sprint tracks. Walk or crouch to stop leaving tracks. Throw a noise maker while sprinting to leave a false trail."),
        _ => throw new System.ArgumentOutOfRangeException(nameof(archetype))
    };
    /// <summary>
    /// A Listen cue counts as private only when it has a source actor and names that same actor as
    /// its target.
    /// </summary>
    public static bool IsPrivateCue(WorldIncident incident) => incident.Kind == IncidentKind.SpellCast &&
        incident.Detail == ListenCue && incident.SourceActorId.HasValue && incident.SourceActorId == incident.TargetActorId;

    public static Vector2? FindVeilDash(GameState state, ActorState hunter, Vector2 aim)
    {
        // Returns null unless the hunter is an active, seeing, standing Wraith in the Hunting
        // phase who is not clinging, not falling and not already veiled.
        if (state.Phase != RoundPhase.Hunting || hunter.Team != Team.Haunted || hunter.HunterArchetype != HunterArchetype.Wraith ||
            !hunter.CanAct || !hunter.CanSeeAt(state.Tick) || hunter.IsCrouching || hunter.IsInFallSequence ||
            hunter.WraithCling.HasValue || hunter.VeiledUntilTick > state.Tick) return null;
        var lengthSquared = aim.LengthSquared();
        if (!float.IsFinite(lengthSquared)) return null;
        // A non-finite aim was rejected just above. A near-zero aim uses facing, and a zero or
        // non-finite facing gives null.
        var direction = lengthSquared >= 0.001f ? aim : hunter.Facing;
        if (!float.IsFinite(direction.LengthSquared()) || direction.LengthSquared() < 0.001f) return null;
        var origin = hunter.Position;
        var target = origin + Vector2.Normalize(direction) * VeilDashDistance;
        var floor = hunter.Floor;
        var house = state.House;
        // The target must stay 0.38 inside the layout's half extents. For a width of 20, that
        // means |X| < 9.62.
        if (house.Layout is { } layout && (MathF.Abs(target.X) >= layout.Width * 0.5f - 0.38f ||
            MathF.Abs(target.Y) >= layout.Depth * 0.5f - 0.38f)) return null;
        // Any collapse cell whose center lies within 1.28 of the dash segment, not just of its
        // endpoint, blocks the dash.
        if (!HouseGeometry.HasWalkableSegment(house, floor, origin, target) ||
            HouseGeometry.CrossesClosedDoor(house, floor, origin, target) ||
            house.FloorCollapses.Keys.Any(cell => cell.Floor == floor &&
                DistanceToDashSquared(origin, target, cell.Center) < FloorHazardClearance * FloorHazardClearance)) return null;
        // Stair lanes are checked only for houses without a layout.
        if (house.Layout == null && house.Staircases.Values.Any(stair => stair.Connects(floor) &&
            HouseGeometry.CrossesStairLane(stair, origin, target))) return null;
        return target;
    }

    /// <summary>
    /// A live veil still ends as soon as any state check fails or HasVeilCover finds exposure.
    /// </summary>
    public static bool IsVeiled(GameState state, ActorState hunter) => hunter.VeiledUntilTick > state.Tick &&
        state.Phase == RoundPhase.Hunting && hunter.Team == Team.Haunted && hunter.HunterArchetype == HunterArchetype.Wraith &&
        hunter.CanAct && hunter.CanSeeAt(state.Tick) && !hunter.WraithCling.HasValue && !hunter.IsInFallSequence &&
        HasVeilCover(state, hunter, hunter.Position);

    public static bool HasVeilCover(GameState state, ActorState hunter, Vector2 position)
    {
        var floor = hunter.Floor;
        var house = state.House;
        // 39.0625 is 6.25 squared, so flares reach 6.25 units. Lights use 27.039997, about 5.2
        // squared.
        foreach (var flare in state.Flares)
            if (flare.Floor == floor && flare.ExpiresAtTick > state.Tick && Vector2.DistanceSquared(flare.Position, position) <= 39.0625f &&
                HasSight(house, floor, flare.Position, position)) return false;
        foreach (var light in house.Lights.Values)
            if (light.Floor == floor && light.IsOn && Vector2.DistanceSquared(light.Position, position) <= 27.039997f &&
                !RitualRelicTacticsRules.IsFixtureDimmed(state, light) && HasSight(house, floor, light.Position, position)) return false;
        foreach (var seeker in state.Actors.Values)
        {
            var toHunter = position - seeker.Position;
            var distance = toHunter.LengthSquared();
            // Distance here is squared. Within 2.5 units, any active hider with a lit flashlight
            // counts whatever it faces. Out to 8.75 units, facing·toHunter must reach 0.86 times
            // the distance. At 5 units, a dot product of 4.5 meets 4.3 and counts.
            if (seeker.Team != Team.Hider || seeker.Floor != floor || !seeker.CanAct || !seeker.FlashlightOn ||
                seeker.HiddenSpotId.HasValue || distance > 6.25f && (distance >= 76.5625f ||
                Vector2.Dot(seeker.Facing, toHunter) < 0.86f * MathF.Sqrt(distance))) continue;
            if (HasSight(house, floor, seeker.Position, position)) return false;
        }
        return true;
    }

    public static Vector2? FindListenClue(GameState state, ActorState hunter)
    {
        if (!MournerRules.CanSeeTracks(state, hunter) || hunter.IsInFallSequence) return null;
        var best = 0f;
        Vector2? clue = null;
        // Scans from the last track backward. The strict comparison below keeps the higher-index
        // track when two tie.
        for (var index = state.SprintTracks.Count - 1; index >= 0; index--)
        {
            var track = state.SprintTracks[index];
            var toTrack = track.Position - hunter.Position;
            if (track.Floor != hunter.Floor || track.ExpiresAtTick <= state.Tick ||
                toTrack.LengthSquared() is < 0.49f or >= ListenRange * ListenRange) continue;
            var heard = AcousticRules.Propagation(state.House, hunter.Floor, hunter.Position,
                track.Floor, track.Position, ListenRange);
            // Since best starts at 0, a track whose effective distance is 14 or more can never be
            // chosen.
            var perceivedRange = ListenRange - heard.EffectiveDistance;
            if (!heard.IsAudible || perceivedRange <= best) continue;
            best = perceivedRange;
            // Snaps the bearing to 45-degree steps. For toTrack (1,2), atan2 is about 1.107, which
            // divided by π/4 is 1.41 and rounds to 1, giving (0.707, 0.707).
            var step = MathF.Round(MathF.Atan2(toTrack.Y, toTrack.X) / (MathF.PI / 4f)) * (MathF.PI / 4f);
            clue = new Vector2(MathF.Cos(step), MathF.Sin(step));
        }
        return clue;
    }

    static bool HasSight(HouseState house, int floor, Vector2 source, Vector2 target) =>
        HouseGeometry.HasLineOfSight(house, floor, source, target, false) && !HouseGeometry.CrossesClosedDoor(house, floor, source, target);
    /// <summary>
    /// Clamps the point's projection onto the dash segment. The segment is 3.6 long, so the
    /// division has a nonzero denominator.
    /// </summary>
    static float DistanceToDashSquared(Vector2 origin, Vector2 target, Vector2 point)
    {
        var direction = target - origin;
        var amount = Math.Clamp(Vector2.Dot(point - origin, direction) / direction.LengthSquared(), 0f, 1f);
        return Vector2.DistanceSquared(point, origin + direction * amount);
    }
}
