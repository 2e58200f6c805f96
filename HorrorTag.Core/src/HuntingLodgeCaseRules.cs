/*
 * Locates the Hunting Lodge's three outdoor yard rooms and its service gate, places fixed
 * objective and prop spots relative to them, and opens the gate in response to an objective. Each
 * lookup first checks that the house style is HuntingLodge, so other houses get null or false.
 * Site reuses the observatory site kinds, tying each kind to one yard room by Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Rooms, passages and objective sites of the Hunting Lodge's outdoor case.
/// </summary>
public static class HuntingLodgeCaseRules
{
    public const float HouseDepth = 36f;
    /// <summary>
    /// LayoutDepth is larger than HouseDepth, leaving depth for the outdoor yards.
    /// </summary>
    internal const float LayoutDepth = 80f;
    internal const int FordRoomId = 60, WoodsRoomId = 61, ExitRoomId = 62;
    internal const int FordDoorId = 930, WoodsDoorId = 931, GateId = 932;

    public static MansionRoom? Ford(HouseState house) => FindYard(house, FordRoomId);
    public static MansionRoom? Woods(HouseState house) => FindYard(house, WoodsRoomId);
    public static MansionRoom? ServiceLane(HouseState house) => FindYard(house, ExitRoomId);
    public static DoorState? ServiceGate(HouseState house) => house.Style == HouseStyle.HuntingLodge
        ? house.Doors.GetValueOrDefault(GateId) : null;
    /// <summary>
    /// Returns true only for id 60 (FordRoomId) on a Hunting Lodge.
    /// </summary>
    public static bool IsLookoutLamp(HouseState house, int id) => house.Style == HouseStyle.HuntingLodge && id == FordRoomId;
    /// <summary>
    /// The water spans the ford's width less 0.15 on each side, and 1.4 either side of its center
    /// in depth.
    /// </summary>
    public static Vector2 FordWaterHalfExtents(MansionRoom ford) => new(ford.Size.X / 2 - 0.15f, 1.4f);
    public static Vector2 LookoutPosition(MansionRoom ford) => ford.Center + new Vector2(1.8f, 5.4f);
    public static Vector2 DecoyPosition(MansionRoom woods) => woods.Center + new Vector2(8, .5f);
    /// <summary>
    /// A wall is blind when it is on the woods' floor and its center passes woods.Contains with a
    /// margin of -0.6.
    /// </summary>
    public static bool IsBlindWall(HouseWall wall, MansionRoom woods) => wall.Floor == woods.Floor && woods.Contains(wall.Center, -.6f);
    internal static bool IsManagedPassage(HouseState house, DoorState door) => house.Style == HouseStyle.HuntingLodge && door.Id is FordDoorId or WoodsDoorId or GateId;
    internal static bool IsLockedGate(HouseState house, DoorState door) => house.Style == HouseStyle.HuntingLodge && door.Id == GateId && door.IsLocked;
    /// <summary>
    /// Each site kind resolves only for its own yard room; any other pairing returns null. The
    /// shutter site is offset from the gate rather than from the room.
    /// </summary>
    internal static Vector2? Site(ObservatoryCaseSiteKind kind, MansionRoom room, DoorState gate) => kind switch
    {
        ObservatoryCaseSiteKind.DomeSignal when room.Id == FordRoomId => LookoutPosition(room),
        ObservatoryCaseSiteKind.DomeExit when room.Id == FordRoomId => room.Center + new Vector2(0, -7.4f),
        ObservatoryCaseSiteKind.WorkshopCrank when room.Id == WoodsRoomId => room.Center + new Vector2(6.7f, 5.2f),
        ObservatoryCaseSiteKind.GarageShutter when room.Id == WoodsRoomId => gate.Position + new Vector2(1.7f, 1.28f),
        ObservatoryCaseSiteKind.GarageExit when room.Id == ExitRoomId => room.Center,
        _ => null
    };
    // Objective response: unlocks and opens the service gate.
    internal static void OpenGate(HouseState house)
    {
        var gate = ServiceGate(house);
        // Does nothing when the gate is missing or already unlocked, so repeated calls are
        // harmless.
        if (gate is not { IsLocked: true }) return;
        // TopologyRevision is bumped so code that compares revisions sees that the gate's state
        // changed.
        gate.IsLocked = false; gate.IsOpen = true; house.TopologyRevision++;
    }

    /// <summary>
    /// Returns null for other house styles, for a missing layout, or when no room has the Id.
    /// </summary>
    static MansionRoom? FindYard(HouseState house, int id) => house.Style != HouseStyle.HuntingLodge ? null
        : house.Layout?.Rooms.FirstOrDefault(room => room.Id == id);
}
