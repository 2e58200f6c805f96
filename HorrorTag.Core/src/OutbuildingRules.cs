/*
 * Handles exits for the Outbuildings house style. It finds the escape hatch from the layout and
 * manages a yard gate door and a beacon light under fixed ids. InstallCaseExits adds the gate
 * locked and the beacon off. LightCaseBeacon later turns the beacon on, unlocks and opens the
 * gate, and bumps the house's topology revision.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class OutbuildingRules
{
    public const float HatchRadius = 0.85f;
    /// <summary>
    /// These ids are shared by installation, the lookups and the identity checks below.
    /// </summary>
    private const int YardGateId = 940;
    private const int CaseBeaconLightId = 941;

    public static bool IsOutdoors(MansionRoom room) =>
        room.Kind is MansionRoomKind.Yard or MansionRoomKind.EscapeHatch;

    public static Vector2? HatchPosition(HouseState house) =>
        house.Style == HouseStyle.Outbuildings ? HatchPosition(house.Layout) : null;

    /// <summary>
    /// Null when there is no layout or no EscapeHatch room.
    /// </summary>
    internal static Vector2? HatchPosition(HouseLayout? layout) =>
        layout?.Rooms.FirstOrDefault(room => room.Kind == MansionRoomKind.EscapeHatch)?.Center;

    public static DoorState? CaseYardGate(HouseState house) =>
        house.Style == HouseStyle.Outbuildings && house.Doors.TryGetValue(YardGateId, out DoorState? door) ? door : null;

    public static bool IsCaseBeacon(HouseState house, int lightId) =>
        house.Style == HouseStyle.Outbuildings && lightId == CaseBeaconLightId;

    internal static bool IsCaseGate(HouseState house, DoorState door) =>
        house.Style == HouseStyle.Outbuildings && door.Id == YardGateId;

    /// <summary>
    /// The escape point lies 1.55 units below the gate in Y.
    /// </summary>
    internal static Vector2 YardEscapePosition(DoorState gate) => gate.Position - Vector2.UnitY * 1.55f;

    internal static void InstallCaseExits(HouseState house, Vector2 gatePosition)
    {
        house.Doors.Add(YardGateId, new DoorState
        {
            Id = YardGateId,
            Floor = 0,
            Orientation = DoorOrientation.Horizontal,
            Position = gatePosition,
            IsLocked = true
        });
        house.Lights.Add(CaseBeaconLightId, new HouseLightState
        {
            Id = CaseBeaconLightId,
            Floor = 0,
            Position = CaseBeaconPosition,
            IsOn = false,
            DesiredOn = false
        });
    }

    internal static void LightCaseBeacon(HouseState house)
    {
        DoorState? gate = CaseYardGate(house);
        // Acts only while the gate exists and is still locked, so repeated calls do nothing.
        if (gate is not { IsLocked: true })
            return;
        if (house.Lights.TryGetValue(CaseBeaconLightId, out HouseLightState? beacon))
        {
            beacon.IsOn = beacon.DesiredOn = true;
            beacon.FlickerTimer = 0f;
        }
        gate.IsLocked = false;
        gate.IsOpen = true;
        // Signals that the door topology changed now that the gate stands open.
        house.TopologyRevision++;
    }

    /// <summary>
    /// Where the beacon light is placed on installation.
    /// </summary>
    internal static readonly Vector2 CaseBeaconPosition = new(29f, -8f);
}
