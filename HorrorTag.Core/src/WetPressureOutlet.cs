/*
 * Finds the single pressured-water outlet of a FloodedEstate room and decides who can hear it, see
 * its spill or witness it. The public FindOutlet resolves the room, and the private overload maps
 * the cellar, boiler room and laundry to a pipe, boiler or sink, then works out the mount and
 * spill points. CreateOutlet validates both points and stores the unit direction from mount to
 * spill. CanContinue rebuilds the outlet on each call, so the result always reflects the current
 * house state.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Authored, bounded pressured-water cause: a pipe/boiler release and a distinct floor spill.</summary>
public readonly record struct WetPressureOutlet(
    int RoomId, int Floor, Vector2 Position, Vector2 Direction, float Height,
    Vector2 SpillPosition, WetPressureFixture Fixture);

public static class WetPressureRules
{
    /// <summary>
    /// All the beat times are in ascending order from FirstKnock to FinalDrip, and every one is
    /// inside Duration.
    /// </summary>
    public const float FirstKnock = 0.22f, SecondKnock = 0.93f, ThirdKnock = 1.61f;
    public const float PulseStart = 2.55f, PulseEnd = 4.2f, FinalDrip = 5.12f, Duration = 6.8f;
    public const float HearingRange = 17f;

    public static WetPressureOutlet? FindOutlet(HouseState house, int roomId)
    {
        // Outside FloodedEstate, with no layout, or with no room of that id, there is no outlet.
        var room = house.Style == HouseStyle.FloodedEstate
            ? house.Layout?.Rooms.FirstOrDefault(room => room.Id == roomId) : null;
        return room is null ? null : FindOutlet(house, room);
    }

    public static SoundPropagation? Hear(
        GameState state, ActorState listener, WetPressureOutlet outlet, Vector2 source)
    {
        // Captured or escaped listeners and listeners on other floors hear nothing; otherwise
        // propagation over HearingRange decides audibility.
        if (listener.Floor != outlet.Floor || listener.Condition is ActorCondition.Captured or ActorCondition.Escaped)
            return null;
        var hearing = AcousticRules.Propagation(state.House, listener.Floor, listener.Position,
            outlet.Floor, source, HearingRange);
        return hearing.IsAudible ? hearing : null;
    }

    /// <summary>The spill is visible to a viewer in the outlet's room who can see it as a room scare.</summary>
    public static bool CanSeePulse(GameState state, ActorState viewer, WetPressureOutlet outlet) =>
        HouseGeometry.FindRoom(state.House, viewer.Floor, viewer.Position)?.Id == outlet.RoomId
        && RoomScareRules.CanSeeRoomScare(state, viewer, outlet.Floor, outlet.SpillPosition, 13f);

    /// <summary>
    /// Only non-bot hiders who can act, are not hidden or falling, and are not flagged by
    /// HunterCloseTo qualify, and they must be able to hear the mount.
    /// </summary>
    internal static bool CanWitness(GameState state, ActorState viewer, WetPressureOutlet outlet) =>
        !viewer.IsBot && viewer.Team == Team.Hider && viewer.CanAct && viewer.HiddenSpotId is null
        && !viewer.IsInFallSequence && !StagedScareRules.HunterCloseTo(state, viewer.Floor, viewer.Position)
        && Hear(state, viewer, outlet, outlet.Position) is not null;

    internal static bool CanContinue(GameState state, HauntingEventState haunting)
    {
        // The haunting's PropId is used as the room id. The haunting stops if the rebuilt outlet
        // differs in floor or position, or if HunterCloseTo is true at the spill.
        if (FindOutlet(state.House, haunting.PropId) is not { } outlet || outlet.Floor != haunting.Floor
            || outlet.Position != haunting.Position || StagedScareRules.HunterCloseTo(state, outlet.Floor, outlet.SpillPosition)) return false;
        return state.Actors.Values.Any(viewer => CanWitness(state, viewer, outlet));
    }

    private static WetPressureOutlet? FindOutlet(HouseState house, MansionRoom room)
    {
        var fixture = room.Kind switch
        {
            MansionRoomKind.FloodedCellar => WetPressureFixture.Pipe,
            MansionRoomKind.BoilerRoom => WetPressureFixture.Boiler,
            MansionRoomKind.Laundry => WetPressureFixture.Sink,
            _ => (WetPressureFixture?)null
        };
        if (fixture is not { } fixtureKind) return null;
        if (fixtureKind == WetPressureFixture.Pipe)
        {
            var water = AcousticRules.WaterPatchHalfExtents(house.Style, room);
            // The pipe sits 0.55 inside the wall farther from Y=0 and spills 0.42 inside the water
            // patch, with x capped at 24% of the width. Example: centre (0,8), size (10,6) and
            // water half extents (3,2) give x=2.4, mount (2.4,10.45) and spill (2.4,9.58).
            float direction = room.Center.Y < 0 ? -1f : 1f, x = MathF.Min(water.X - .42f, room.Size.X * .24f);
            var mount = room.Center + new Vector2(x, direction * (room.Size.Y / 2f - .55f));
            var spill = room.Center + new Vector2(x, direction * (water.Y - .42f));
            return CreateOutlet(house, room, mount, spill, 1.19f, fixtureKind);
        }
        var propKind = fixtureKind == WetPressureFixture.Boiler ? HousePropKind.Boiler : HousePropKind.Sink;
        // The only caller found this room in Layout, so Layout is non-null here; the first
        // matching prop inside the room is used.
        foreach (var prop in house.Layout!.Props)
        {
            if (prop.Kind != propKind || prop.Floor != room.Floor || !room.Contains(prop.Position)) continue;
            float outward = prop.FacesSouth ? 1f : -1f;
            if (fixtureKind == WetPressureFixture.Boiler)
            {
                var mount = prop.Position + new Vector2(.62f, .91f) * prop.HalfExtents * outward;
                // The boiler mount is offset by (0.62,0.91) of the half extents, flipped by
                // facing, and the water spills 1.08 straight out along Y.
                return CreateOutlet(house, room, mount, mount + Vector2.UnitY * (1.08f * outward), .53f, fixtureKind);
            }
            var nozzle = prop.Position + RoomScareRules.SinkBurstNozzle * prop.HalfExtents * (2f * outward);
            // The sink reuses the pipe-burst nozzle, and its spill lies 0.95 along the unit
            // direction (0.6,0.8).
            return CreateOutlet(house, room, nozzle, nozzle + new Vector2(.6f, .8f) * (.95f * outward), .62f, fixtureKind);
        }
        return null;
    }

    private static WetPressureOutlet? CreateOutlet(
        HouseState house, MansionRoom room, Vector2 mount, Vector2 spill, float height, WetPressureFixture fixture) =>
        room.Contains(mount, -.32f) && room.Contains(spill, -.32f)
        && Vector2.DistanceSquared(mount, spill) > .01f
        && !HidingRules.IsPositionBlocked(house, room.Floor, spill)
        && HouseGeometry.HasLineOfSight(house, room.Floor, mount, spill)
            ? new WetPressureOutlet(room.Id, room.Floor, mount, Vector2.Normalize(spill - mount), height, spill, fixture)
            : null;
}
