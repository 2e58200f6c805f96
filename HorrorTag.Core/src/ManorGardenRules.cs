/*
 * Looks up the Victorian manor's garden rooms and its two managed doors by fixed ids, and returns
 * null for other house styles. AddPassages creates the entrance open and the gate closed and
 * locked. SeverLinkage later unlocks and opens the gate and bumps the topology revision.
 * MansionRoom and MansionHideSpot are the records that describe rooms and hiding places in the
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Garden rooms and the entrance and gate passages of the Victorian manor.
/// </summary>
public static class ManorGardenRules
{
    public const float HouseDepth = 36f;
    internal const float LayoutDepth = 62f;
    /// <summary>
    /// Both door ids are fixed, so lookups, IsGate and IsManagedPassage find these doors without
    /// any stored references.
    /// </summary>
    const int EntranceId = 950;
    const int GateId = 951;
    internal const int GardenRoomId = 60;
    internal const int GardenExitId = 61;

    public static MansionRoom? Garden(HouseState house) => OpeningRoom(house, GardenRoomId);

    public static MansionRoom? Exit(HouseState house) => OpeningRoom(house, GardenExitId);

    public static DoorState? Entrance(HouseState house) =>
        house.Style == HouseStyle.Victorian
            ? house.Doors.GetValueOrDefault(EntranceId)
            : null;

    public static DoorState? Gate(HouseState house) =>
        house.Style == HouseStyle.Victorian
            ? house.Doors.GetValueOrDefault(GateId)
            : null;

    public static bool IsGate(HouseState house, DoorState door) =>
        house.Style == HouseStyle.Victorian && door.Id == GateId;

    internal static bool IsManagedPassage(HouseState house, DoorState door) =>
        house.Style == HouseStyle.Victorian && door.Id is EntranceId or GateId;

    /// <summary>
    /// Shifts the point 1.81 units along Y toward zero. An entrance at Y = -18 gives Y = -16.19.
    /// </summary>
    internal static Vector2 LinkagePosition(DoorState entrance) =>
        entrance.Position + new Vector2(0, MathF.CopySign(1.81f, -entrance.Position.Y));

    internal static void AddPassages(HouseState house, Vector2 entrance, Vector2 gate)
    {
        // An open passage is unlocked and a closed one is locked, so the two flags always start as
        // opposites.
        void add(int id, Vector2 position, bool open) => house.Doors.Add(id, new DoorState
        {
            Id = id,
            Floor = 0,
            Position = position,
            Orientation = DoorOrientation.Horizontal,
            IsOpen = open,
            IsLocked = !open
        });

        add(EntranceId, entrance, open: true);
        add(GateId, gate, open: false);
    }

    internal static void SeverLinkage(HouseState house)
    {
        var gate = Gate(house);
        // Runs only while the gate is locked. After the first call the gate is unlocked, so
        // further calls change nothing.
        if (gate is null || !gate.IsLocked) return;
        gate.IsLocked = false;
        gate.IsOpen = true;
        // The revision bump records that the gate now connects the areas on either side.
        house.TopologyRevision++;
    }

    static MansionRoom? OpeningRoom(HouseState house, int id) =>
        house.Style == HouseStyle.Victorian
            ? house.Layout?.Rooms.FirstOrDefault(room => room.Id == id)
            : null;
}

public sealed record MansionRoom(
    MansionRoomKind Kind,
    string Name,
    int Floor,
    Vector2 Center,
    Vector2 Size)
{
    public int Id { get; init; }

    /// <summary>
    /// This is an axis-aligned box test with inclusive edges, and the margin widens every side. For
    /// example, a size of (10, 6) with margin 1 accepts points within 6 units of the center in X
    /// and 4 units in Y.
    /// </summary>
    public bool Contains(Vector2 position, float margin = 0)
    {
        var half = Size * 0.5f + new Vector2(margin);
        return MathF.Abs(position.X - Center.X) <= half.X
            && MathF.Abs(position.Y - Center.Y) <= half.Y;
    }
}

/// <summary>
/// Besides the spot's own position, it holds separate points for interacting, for being hidden and
/// for two exits.
/// </summary>
public sealed record MansionHideSpot(
    MansionRoomKind Room,
    Vector2 Position,
    HideSpotKind Kind,
    string Label,
    Vector2 FootprintHalfExtents,
    Vector2 InteractionPosition,
    Vector2 HiddenPosition,
    Vector2 ExitPosition,
    Vector2 AlternateExitPosition);
