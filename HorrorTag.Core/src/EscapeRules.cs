/*
 * Works out where a house's exit is, whether an actor stands at it, which escape seal a hider can
 * reach, and which floor points lie near escape objects. ExitPosition fixes the exit from the
 * layout, and IsAtExit tests actors against it by house style. FindReachableSeal works only while
 * the exit is still locked and, when a mission exists, only after its key is found and its key
 * door opened. It then returns the nearest unbroken required seal that passes CanReachSeal.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class EscapeRules
{
    public const int SealCount = 2;
    public const float ChannelSeconds = 2f;
    public const float InteractionRange = 1.6f;
    public const float ExitHalfWidth = 0.7f;
    public const float ProgressSoundRange = 29f;
    public const float ExitBellRange = 42f;

    /// <summary>
    /// Uses the hatch position when OutbuildingRules gives one; otherwise the exit sits 0.68 inside
    /// the east half-width, for example x 19.32 for width 40, with y taken from the rail platform
    /// when a ticket hall exists and 0 otherwise.
    /// </summary>
    public static Vector2 ExitPosition(HouseLayout layout) =>
        OutbuildingRules.HatchPosition(layout) ?? new Vector2(
            layout.Width / 2f - 0.68f,
            layout.Rooms.Any(room => room.Kind == MansionRoomKind.TicketHall) ? RailDepotRules.ExitPlatformY : 0f);

    public static bool IsAtExit(EscapeState escape, ActorState actor, HouseStyle style = HouseStyle.Victorian) =>
        IsAtExit(escape.ExitPosition, actor, style);

    /// <summary>
    /// Only the ground floor counts. Outbuildings use a circle of HatchRadius; other styles accept
    /// any X at or past the exit within 0.7 of its Y, so an actor beyond the exit line still
    /// counts.
    /// </summary>
    internal static bool IsAtExit(Vector2 exit, ActorState actor, HouseStyle style) =>
        actor.Floor == 0 && (style == HouseStyle.Outbuildings
            ? Vector2.DistanceSquared(actor.Position, exit) <= OutbuildingRules.HatchRadius * OutbuildingRules.HatchRadius
            : actor.Position.X >= exit.X
              && MathF.Abs(actor.Position.Y - exit.Y) <= ExitHalfWidth);

    /// <summary>
    /// The height limit of 0.2 is stricter than the 0.6 used for door slams; the range test
    /// compares against 1.6 squared, which is 2.56.
    /// </summary>
    public static bool CanReachSeal(GameState state, ActorState actor, EscapeSeal seal) =>
        state.Phase == RoundPhase.Hunting
        && actor.Team == Team.Hider
        && actor.CanAct
        && actor.HiddenSpotId is null
        && actor.VerticalPosition <= 0.2f
        && actor.Floor == seal.Floor
        && Vector2.DistanceSquared(actor.Position, seal.Position)
            <= EscapeRules.InteractionRange * EscapeRules.InteractionRange
        && HouseGeometry.HasLineOfSight(state.House, actor.Floor, actor.Position, seal.Position)
        && !HouseGeometry.CrossesClosedDoor(state.House, actor.Floor, actor.Position, seal.Position);

    /// <summary>
    /// A null mission matches neither property pattern, so without a mission only the escape state
    /// gates the search.
    /// </summary>
    public static EscapeSeal? FindReachableSeal(GameState state, ActorState actor) =>
        state.Escape is null || state.Escape.ExitUnlocked
            || state.Mission is { KeyDoorOpened: false } or { KeyFound: false }
            ? null
            : state.Escape.RequiredSeals.Where(seal => !seal.IsBroken && CanReachSeal(state, actor, seal))
                .MinBy(seal => Vector2.DistanceSquared(seal.Position, actor.Position));

    public static MansionRoom? BackupCircuitRoom(HouseState house, FuseCircuitState circuit) =>
        HouseGeometry.FindRoom(house, circuit.Floor, circuit.Position);

    /// <summary>
    /// Steps one unit along Y toward y 0 from the circuit, on the side of the room's center; a room
    /// centered on y 0 gives the circuit's own position.
    /// </summary>
    internal static Vector2 BackupCircuitApproach(MansionRoom room, FuseCircuitState circuit) =>
        circuit.Position - Vector2.UnitY * MathF.Sign(room.Center.Y);

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so a point is protected by the mission, or, when
    /// escape state exists, by being within 3 of the ground-floor exit or a seal, 4 of the backup
    /// circuit on its floor, or 3.5 of the shortcut door.
    /// </summary>
    internal static bool IsProtectedFloorPoint(GameState state, int floor, Vector2 point) =>
        MissionRules.Protects(state, floor, point) || state.Escape is { } escape
        && (floor == 0 && Vector2.DistanceSquared(point, escape.ExitPosition) <= 3f * 3f
            || escape.Seals.Any(seal => seal.Floor == floor
                && Vector2.DistanceSquared(point, seal.Position) <= 3f * 3f)
            || escape.BackupCircuitFloor == floor
            && state.House.FuseCircuits.TryGetValue(floor, out var circuit)
            && Vector2.DistanceSquared(point, circuit.Position) <= 4f * 4f
            || escape.Shortcut is { } shortcut
            && state.House.Doors.TryGetValue(shortcut.DoorId, out var door) && door.Floor == floor
            && Vector2.DistanceSquared(point, door.Position) <= 3.5f * 3.5f);
}

public sealed class EscapeShortcutState
{
    public required int DoorId { get; init; }
    public bool IsOpened { get; set; }
    public EscapeShortcutSide? ArmedSide { get; set; }
    public Guid? ArmedBy { get; set; }
    public int ExpiresAtTick { get; set; }

    /// <summary>
    /// Returns the shortcut to unarmed and leaves DoorId and IsOpened as they are.
    /// </summary>
    internal void ClearPrime()
    {
        ArmedSide = null;
        ArmedBy = null;
        ExpiresAtTick = 0;
    }

    internal EscapeShortcutState Clone() => (EscapeShortcutState)MemberwiseClone();
}
