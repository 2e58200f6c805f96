/*
 * Chooses which door, hanging chain or listed furniture piece a hunter shakes, and which nearby
 * fixture may answer it. FixturesOnFloor builds the candidates on demand from rattlable doors,
 * chain sites and five furniture kinds. FindTarget scores them by distance and aim, FindFollowUp
 * picks a second one in the same room, and Resolve maps a stored position back to a fixture.
 * Targets and answers must pass CanSeeFixture, which needs line of sight and no closed door in
 * between, except the door being rattled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public enum RattledFixtureKind : byte { Door, Chain, Furniture }
public readonly record struct RattledFixture(RattledFixtureKind Kind, int Id, int Floor, Vector2 Position);

/// <summary>Poltergeist rattles the best-aimed visible fixture on its floor; another fixture
/// in the same room may answer.</summary>
public static class HunterFixtureRattleRules
{
    public const float Reach = 6f, HearingRange = 18f, VisualSeconds = 0.9f;
    internal const float FollowUpSeconds = 0.75f;
    public static bool IsCue(WorldIncident incident) => incident.Kind == IncidentKind.SpellCast && incident.Detail is HunterSignatureRules.FixtureRattleCue or HunterSignatureRules.FixtureAnswerCue;
    public static RattledFixture? FindTarget(GameState state, ActorState hunter, Vector2 aim)
    {
        // A near-zero aim falls back to facing, and a NaN aim stays NaN. Either way, the next
        // check returns null when no usable direction is left.
        if (aim.LengthSquared() < 0.001f) aim = hunter.Facing;
        if (!float.IsFinite(aim.LengthSquared()) || aim.LengthSquared() < 0.001f) return null;
        var direction = Vector2.Normalize(aim);
        var bestScore = float.PositiveInfinity;
        RattledFixture? best = null;
        foreach (var fixture in FixturesOnFloor(state.House, hunter.Floor))
        {
            var offset = fixture.Position - hunter.Position;
            var distance = offset.Length();
            // Skips fixtures closer than 0.2 or beyond Reach; the lower bound also keeps the
            // division below away from zero.
            if (distance is < 0.2f or > Reach) continue;
            var alignment = Vector2.Dot(direction, offset) / distance;
            // The alignment is the cosine between aim and offset, so 0.79 allows roughly 38
            // degrees either side.
            if (alignment < 0.79f) continue;
            // A fixture 3 units straight ahead scores 3. One 2 units away at alignment 0.85 scores
            // 2 + 0.15 × 12 = 3.8, so the better-aimed fixture wins.
            var score = distance + (1 - alignment) * 12f;
            // The costly sight test runs only for a candidate that would beat the current best.
            // Ties keep the fixture found first.
            if (score >= bestScore || !CanSeeFixture(state.House, hunter.Position, fixture)) continue;
            best = fixture; bestScore = score;
        }
        return best;
    }
    /// <summary>
    /// Returns the first fixture at exactly this position, checking doors, then chains, then
    /// furniture. Returns null if none is there, including a door that is no longer rattlable.
    /// </summary>
    public static RattledFixture? Resolve(HouseState house, int floor, Vector2 position)
    {
        foreach (var fixture in FixturesOnFloor(house, floor)) if (fixture.Position == position) return fixture;
        return null;
    }
    internal static RattledFixture? FindFollowUp(HouseState house, ActorState hunter, RattledFixture first)
    {
        // Doors sit on walls and may lie in no room, so the hunter's own room is the fallback.
        var here = HouseGeometry.FindRoom(house, first.Floor, first.Position) ??
            HouseGeometry.FindRoom(house, first.Floor, hunter.Position);
        if (here == null) return null;
        // Candidates must be within 4 units of the first fixture, in its room, and rattlable by
        // the hunter. The nearest wins, with ties broken by kind (Door, Chain, Furniture) and then
        // by Id. The cast to nullable makes an empty result null rather than a default struct.
        return FixturesOnFloor(house, first.Floor)
            .Where(candidate => candidate.Position != first.Position &&
                Vector2.DistanceSquared(candidate.Position, first.Position) <= 16f &&
                HouseGeometry.FindRoom(house, first.Floor, candidate.Position)?.Id == here.Id &&
                CanRattleFrom(house, hunter, candidate))
            .OrderBy(candidate => Vector2.DistanceSquared(candidate.Position, first.Position))
            .ThenBy(candidate => candidate.Kind)
            .ThenBy(candidate => candidate.Id)
            .Cast<RattledFixture?>().FirstOrDefault();
    }
    internal static bool CanRattleFrom(HouseState house, ActorState hunter, RattledFixture fixture) =>
        hunter.Floor == fixture.Floor && Vector2.DistanceSquared(hunter.Position, fixture.Position) <= Reach * Reach && CanSeeFixture(house, hunter.Position, fixture);
    public static bool CanSeeFixture(HouseState house, Vector2 viewer, RattledFixture fixture)
    {
        var target = fixture.Position;
        int? exempt = null;
        if (fixture.Kind == RattledFixtureKind.Door)
        {
            if (!house.Doors.TryGetValue(fixture.Id, out var door) || !IsRattlable(door)) return false;
            // A closed door blocks its own wall segment, so test a point just
            // clear of whichever side the viewer is on.
            var normal = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
            // For a horizontal door at (0,0) and a viewer at (1,-3), the dot product is -3, so the
            // target becomes (0,-0.38) on the viewer's side. A viewer exactly on the line gets
            // +0.38.
            target += normal * MathF.CopySign(0.38f, Vector2.Dot(viewer - target, normal));
            // The door's Id is passed to CrossesClosedDoor as exempt, so the rattled door itself
            // does not count as blocking.
            exempt = fixture.Id;
        }
        return HouseGeometry.HasLineOfSight(house, fixture.Floor, viewer, target, false) &&
            !HouseGeometry.CrossesClosedDoor(house, fixture.Floor, viewer, target, exempt);
    }

    static IEnumerable<RattledFixture> FixturesOnFloor(HouseState house, int floor)
    {
        foreach (var door in house.Doors.Values) if (door.Floor == floor && IsRattlable(door)) yield return new(RattledFixtureKind.Door, door.Id, floor, door.Position);
        // Chains all get Id 0, so only Position tells them apart, which is what Resolve matches
        // on.
        foreach (var site in HangingChainRules.FindSites(house)) if (site.Floor == floor) yield return new(RattledFixtureKind.Chain, 0, floor, site.Position);
        if (house.Layout is not { } layout) yield break;
        foreach (var prop in layout.Props) if (prop.Floor == floor && prop.Kind is HousePropKind.RockingChair or HousePropKind.KitchenRange or
            HousePropKind.WardrobeCloset or HousePropKind.ChestOfDrawers or HousePropKind.MedicineCabinet) yield return new(RattledFixtureKind.Furniture, prop.Id, floor, prop.Position);
    }
    /// <summary>
    /// A door counts only if it is closed, unsealed, not fallen and not under an active haunt seal.
    /// </summary>
    static bool IsRattlable(DoorState door) => !door.IsSealed && !door.IsOpen && !door.HasFallen && !HauntSealRules.IsActive(door);
}
