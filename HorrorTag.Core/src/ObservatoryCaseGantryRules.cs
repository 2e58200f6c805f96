using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Geometry and state transition of the Observatory gantry escape hatch and
/// the service shutter. Both are sealed horizontal slabs that only the
/// round's own inputs open.
/// </summary>
public static class ObservatoryCaseGantryRules
{
    public const float HouseDepth = 40f;
    internal const float LayoutDepth = 62f;
    /// <summary>
    /// The gantry must carry this id on floor 2 with the EscapeHatch kind; a room lacking any of
    /// these is not the gantry.
    /// </summary>
    internal const int GantryRoomId = 60;
    private const int ThresholdId = 940;

    // Service route on the ground floor, closed by the service shutter.
    internal const int ServiceRampRoomId = 61;
    private const int ServiceShutterId = 941;

    public static MansionRoom? Gantry(HouseState house)
        => house.Style == HouseStyle.Observatory
            ? house.Layout?.Rooms.FirstOrDefault(room => IsGantry(house.Style, room))
            : null;

    public static bool IsGantry(HouseStyle style, MansionRoom room)
        => style == HouseStyle.Observatory
           && room.Floor == 2
           && room.Kind == MansionRoomKind.EscapeHatch
           && room.Id == GantryRoomId;

    public static MansionRoom? ServiceRamp(HouseState house)
        => house.Style == HouseStyle.Observatory
            ? house.Layout?.Rooms.FirstOrDefault(room => room.Id == ServiceRampRoomId
                                                         && room.Kind == MansionRoomKind.EscapeHatch)
            : null;

    public static DoorState? ServiceShutter(HouseState house)
        => house.Style == HouseStyle.Observatory
            ? house.Doors.GetValueOrDefault(ServiceShutterId)
            : null;

    public static bool IsServiceShutter(HouseState house, DoorState door)
        => house.Style == HouseStyle.Observatory && door.Id == ServiceShutterId;

    public static DoorState? Threshold(HouseState house)
        => house.Style == HouseStyle.Observatory
            ? house.Doors.GetValueOrDefault(ThresholdId)
            : null;

    /// <summary>
    /// Matches both slabs, so the service shutter also counts as a threshold here.
    /// </summary>
    public static bool IsThreshold(HouseState house, DoorState door)
        => house.Style == HouseStyle.Observatory && door.Id is ThresholdId or ServiceShutterId;

    // Teams stage 2.8 metres from the gantry centre, away from the middle
    // of the house.
    internal static Vector2 BoardingPoint(MansionRoom gantry)
        => gantry.Center + new Vector2(0f, MathF.CopySign(2.8f, gantry.Center.Y));

    internal static Vector2 ShutterWinch(DoorState shutter)
        => shutter.Position - new Vector2(0f, MathF.CopySign(1.86f, shutter.Position.Y));

    internal static void AddThreshold(HouseState house, int floor, Vector2 position)
    {
        // Floor 0 always becomes the service shutter and any other floor the gantry threshold;
        // Dictionary.Add throws if that id is already present.
        var id = floor == 0 ? ServiceShutterId : ThresholdId;
        house.Doors.Add(id, new DoorState
        {
            Id = id,
            Floor = floor,
            Position = position,
            Orientation = DoorOrientation.Horizontal,
            IsLocked = true
        });
    }

    internal static void OpenThreshold(HouseState house, ObservatoryCaseSiteKind site)
    {
        // The dome signal opens the gantry threshold; any other input opens
        // the service shutter. Each opens exactly its own slab.
        var threshold = site == ObservatoryCaseSiteKind.DomeSignal
            ? Threshold(house)
            : ServiceShutter(house);
        // A missing or already unlocked slab is left alone, so repeat inputs do not bump the
        // topology revision.
        if (threshold is not { IsLocked: true })
        {
            return;
        }

        threshold.IsLocked = false;
        threshold.IsOpen = true;
        // Revision changes only when a slab actually opens, signalling that the walkable layout
        // changed.
        house.TopologyRevision++;
    }
}
