/*
 * Places and gates room-specific scares: mirrors, bathroom pipe bursts, the garage shutter and
 * kitchen cupboard slams. Position helpers work out each spot from the room's centre and size, or
 * from layout props and hide spots, and return null when the room lacks the fixture. The
 * visibility checks require the same floor, a line of sight and no closed door in between.
 * CupboardSwingIsClear tests whether a cupboard front can swing without meeting anyone, and
 * LightWavePulseAge times a pulse spreading out from an origin.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Concrete one-off beats planted in particular rooms of each procedural style.</summary>
public static class RoomScareRules
{
    public const float PipeBurstBlindSeconds = 1.5f;
    public const float PipeBurstDurationSeconds = 3.2f;
    public const float PipeBurstNozzleHeight = 0.62f;
    public const float CupboardDurationSeconds = 3.8f;
    public const float ShutterDurationSeconds = 4.4f;
    private const float PipeBurstRange = 5.2f;

    public static readonly Vector2 TubBurstNozzle = new(-0.28f, -0.416f);
    public static readonly Vector2 SinkBurstNozzle = new(0.31f, 0.18f);

    /// <summary>Rooms having a reflective fixture the game may show its brief apparition in.</summary>
    public static bool HasMirror(MansionRoom room) => room.Kind switch
    {
        MansionRoomKind.Nursery or MansionRoomKind.MasterBedroom or MansionRoomKind.TrophyRoom
            or MansionRoomKind.Bathroom or MansionRoomKind.ServantsQuarters => true,
        _ => false
    };

    /// <summary>Mirrors are mounted slightly within one wall.</summary>
    public static Vector2 MirrorPosition(MansionRoom room)
    {
        // The mirror goes on the wall farther from Y=0, 0.49 inside it, and 28% of the width right
        // of centre. Example: centre (0,−5), size (6,4) gives (1.68,−6.51).
        float sign = room.Center.Y < 0 ? 1f : -1f;
        return room.Center + new Vector2(room.Size.X * 0.28f, -sign * (room.Size.Y / 2f - 0.49f));
    }

    /// <summary>
    /// Range is compared squared; the player must also be able to act, be able to see at the
    /// current tick and not be hidden.
    /// </summary>
    public static bool CanSeeRoomScare(
        GameState state, ActorState player, int floor, Vector2 position, float range) =>
        player.Floor == floor && player.CanAct && player.CanSeeAt(state.Tick) && player.HiddenSpotId is null
        && Vector2.DistanceSquared(player.Position, position) <= range * range
        && HouseGeometry.HasLineOfSight(state.House, floor, player.Position, position)
        && !HouseGeometry.CrossesClosedDoor(state.House, floor, player.Position, position);

    public static Vector2? PipeBurstPosition(HouseState house, MansionRoom room) =>
        PipeBurstSource(house, room)?.Nozzle;

    public static (Vector2 Nozzle, Vector2 Direction)? PipeBurstSource(HouseState house, MansionRoom room)
    {
        // Only bathrooms and powder rooms in a house with a layout have a source, and the first
        // matching sink or tub in the room is used.
        if (house.Layout is null || room.Kind is not (MansionRoomKind.Bathroom or MansionRoomKind.PowderRoom))
            return null;
        foreach (var prop in house.Layout.Props)
        {
            if (prop.Floor != room.Floor || prop.Kind is not (HousePropKind.Sink or HousePropKind.Bathtub)
                || !room.Contains(prop.Position)) continue;
            float outward = prop.FacesSouth ? 1f : -1f;
            bool tub = prop.Kind == HousePropKind.Bathtub;
            var local = tub ? TubBurstNozzle : SinkBurstNozzle;
            var direction = tub ? new Vector2(0.38f, 0.925f) : new Vector2(0.6f, 0.8f);
            // The local nozzle offset is scaled by the full prop size (twice the half extents),
            // and it and the unit direction flip with facing. Example: a south-facing sink at
            // (4,2) with half extents (0.5,0.3) gives nozzle (4.31,2.108) and direction (0.6,0.8).
            return (prop.Position + local * prop.HalfExtents * (2f * outward), direction * outward);
        }
        return null;
    }

    /// <summary>The spray reaches only actors in the same room, in sight of it and not through a closed door.</summary>
    internal static bool IsInPipeBurst(HouseState house, ActorState actor, MansionRoom room, Vector2 position) =>
        actor.Floor == room.Floor && !actor.IsInFallSequence
        && actor.Condition is not (ActorCondition.Captured or ActorCondition.Escaped)
        && Vector2.DistanceSquared(actor.Position, position) <= PipeBurstRange * PipeBurstRange
        && HouseGeometry.FindRoom(house, actor.Floor, actor.Position)?.Id == room.Id
        && HouseGeometry.HasLineOfSight(house, room.Floor, actor.Position, position)
        && !HouseGeometry.CrossesClosedDoor(house, room.Floor, actor.Position, position);

    /// <summary>Shutter position near one wall of the garage.</summary>
    public static Vector2 GarageShutterPosition(MansionRoom room)
    {
        float sign = room.Center.Y < 0 ? 1f : -1f;
        // The sign of centre X puts the shutter toward the outer X end, 1.66 from the corner; a
        // room centred at X=0 gets along=0, because MathF.Sign(0) is 0.
        float along = MathF.Sign(room.Center.X) * (room.Size.X / 2f - 1.66f);
        return room.Center + new Vector2(along, -sign * (room.Size.Y / 2f - 0.09f));
    }

    /// <summary>Position of a fixture haunt: the garage shutter or the front of a kitchen cupboard.</summary>
    public static Vector2? FixtureHauntPosition(HouseState house, MansionRoom room, HauntingKind kind)
    {
        if (kind == HauntingKind.GarageShutter && room.Kind == MansionRoomKind.Garage)
        {
            var shutter = ObservatoryCaseGantryRules.ServiceShutter(house);
            // With a service shutter, the haunt sits 0.56 from the shutter toward Y=0, and only
            // while the shutter is closed, so an open shutter yields null. Without a service
            // shutter, the fixed wall position is used.
            return shutter is null ? GarageShutterPosition(room)
                : !shutter.IsOpen ? shutter.Position - new Vector2(0, MathF.CopySign(.56f, shutter.Position.Y)) : null;
        }
        // The cupboard is the hide spot keyed by the kitchen's room id; it must be a Behind spot
        // on the same floor and inside the room.
        if (kind != HauntingKind.CupboardSlam || room.Kind != MansionRoomKind.Kitchen
            || !house.HideSpots.TryGetValue(room.Id, out var cupboard) || cupboard.Floor != room.Floor
            || cupboard.Kind != HideSpotKind.Behind || !room.Contains(cupboard.Position)) return null;
        // The front lies one footprint half-depth from the spot's centre, on the side facing Y=0.
        float outward = cupboard.Position.Y < 0 ? 1f : -1f;
        return cupboard.Position + Vector2.UnitY * (outward * cupboard.FootprintHalfExtents.Y);
    }

    /// <summary>Any occupant whose capsule the fixed cupboard front would travel through cancels that apparition.</summary>
    internal static bool CupboardSwingIsClear(GameState state, int cupboardId)
    {
        // A cupboard id that has no hide spot counts as blocked.
        if (!state.House.HideSpots.TryGetValue(cupboardId, out var cupboard)) return false;
        // The swing zone is the footprint widened by 0.40 on each side and extended 0.78 in depth,
        // on the outward side only.
        Vector2 swing = cupboard.FootprintHalfExtents + new Vector2(.40f, .78f);
        float outward = cupboard.Position.Y < 0 ? 1f : -1f;
        foreach (var actor in state.Actors.Values)
        {
            // Captured or escaped actors are ignored, as they are in the pipe burst and the
            // water sound checks.
            if (actor.Floor != cupboard.Floor || actor.Condition is ActorCondition.Captured or ActorCondition.Escaped) continue;
            // An actor hiding in this cupboard blocks it wherever that actor stands.
            if (actor.HiddenSpotId == cupboardId) return false;
            var offset = actor.Position - cupboard.Position;
            // Example: half extents (0.5,0.3) give a zone of |x|<0.9 and 0<y<1.08 outward, so an
            // actor 1.0 out blocks the swing and one 1.1 out does not.
            if (MathF.Abs(offset.X) < swing.X && offset.Y * outward > 0f && offset.Y * outward < swing.Y) return false;
        }
        return true;
    }

    /// <summary>
    /// Subtracts travel time at a speed of one fifth of the layout diagonal, never less than 10; a
    /// negative age means the pulse has not arrived yet. Example: a 60×80 layout gives speed 20, so
    /// a light 40 away has age elapsed−2.
    /// </summary>
    public static float LightWavePulseAge(HouseLayout? layout, Vector2 light, Vector2 origin, float elapsed) =>
        elapsed - Vector2.Distance(light, origin) / (layout is null ? 10f
            : MathF.Max(10f, new Vector2(layout.Width, layout.Depth).Length() / 5f));
}
