using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// The Security Office reuses an existing Asylum furnace-room record on the
/// ground floor. Its console is a workbench prop placed off the room centre.
/// </summary>
public static class InfirmarySecurityRules
{
    internal const string OfficeName = "Security Office";

    public static bool IsSecurityOffice(HouseStyle style, MansionRoom room)
        => style == HouseStyle.Asylum && room.Floor == 0 &&
           room.Kind == MansionRoomKind.FurnaceRoom && room.Name == OfficeName;

    /// <summary>
    /// The console sits 2.15 right of centre and 2.85 toward the side of the house the room lies
    /// on, so a room centred at y -4 gets its console at y -6.85.
    /// </summary>
    public static Vector2 ConsolePosition(MansionRoom room)
        => room.Center + new Vector2(2.15f, MathF.CopySign(2.85f, room.Center.Y));

    /// <summary>
    /// The control point sits 1.26 back from the console toward the room centre on the same axis.
    /// </summary>
    internal static Vector2 ControlPosition(MansionRoom room)
        => ConsolePosition(room) -
           new Vector2(0, MathF.CopySign(1.26f, room.Center.Y));

    /// <summary>
    /// Only a workbench in the Security Office whose id equals twice the room id counts, matching
    /// the id that Terminal assigns.
    /// </summary>
    public static bool IsTerminal(HouseState house, HouseProp prop)
        => house.Style == HouseStyle.Asylum &&
           prop.Kind == HousePropKind.Workbench &&
           HouseGeometry.FindRoom(house, prop.Floor, prop.Position) is { } room &&
           IsSecurityOffice(house.Style, room) && prop.Id == room.Id * 2;

    internal static HouseProp Terminal(MansionRoom room)
        => new(
            room.Id * 2, HousePropKind.Workbench, room.Floor,
            ConsolePosition(room), new Vector2(0.98f, 0.45f),
            room.Center.Y < 0);
}
