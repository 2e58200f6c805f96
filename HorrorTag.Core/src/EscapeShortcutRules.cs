/*
 * Locates the two handles beside a sealed shortcut door and decides which one a hider can use.
 * GetHandle mirrors a handle point and an approach point across the door's center for side A
 * (negative normal) or side B (positive normal), and rejects a side whose room, open floor or line
 * of sight fails. FindReachableHandle picks the side the actor stands on and then checks the
 * handle's distance, facing and sight.
 */
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct EscapeShortcutHandle(
    EscapeShortcutSide Side,
    int RoomId,
    int Floor,
    Vector2 Position,
    Vector2 Approach);

public static class EscapeShortcutRules
{
    public const float WindowSeconds = 25f;
    public const float InteractionRange = 1.65f;

    public static EscapeShortcutSide Opposite(EscapeShortcutSide side) =>
        side == EscapeShortcutSide.A ? EscapeShortcutSide.B : EscapeShortcutSide.A;

    public static EscapeShortcutHandle? GetHandle(HouseState house, int doorId, EscapeShortcutSide side)
    {
        if (house.Layout is null || !house.Doors.TryGetValue(doorId, out var door)
            || side is not (EscapeShortcutSide.A or EscapeShortcutSide.B))
        {
            return null;
        }
        var normal = DoorNormal(door);
        var tangent = new Vector2(normal.Y, -normal.X);
        var offset = side == EscapeShortcutSide.A ? -1f : 1f;
        // For a horizontal door at (10, 4), side B puts the handle at (10.68, 4.72) and its
        // approach at (10.68, 5.50); side A mirrors these to (9.32, 3.28) and (9.32, 2.50).
        var position = door.Position + offset * (normal * 0.72f + tangent * 0.68f);
        var approach = position + normal * (0.78f * offset);
        var room = HouseGeometry.FindRoom(house, door.Floor, approach);
        // The room is looked up at the approach point, and the handle must also pass that room's
        // Contains test with a margin of -0.18.
        return room is null || !room.Contains(position, -0.18f)
            || HidingRules.IsPositionBlocked(house, door.Floor, approach)
            || !HouseGeometry.HasLineOfSight(house, door.Floor, approach, position)
            ? null
            : new EscapeShortcutHandle(side, room.Id, door.Floor, position, approach);
    }

    public static EscapeShortcutHandle? FindReachableHandle(GameState state, ActorState actor)
    {
        // Only an unopened shortcut whose door is still sealed offers handles, and only to a
        // grounded, visible hider on the door's floor.
        if (state.Phase != RoundPhase.Hunting || state.Escape?.Shortcut is not { IsOpened: false } shortcut
            || actor.Team != Team.Hider || !actor.CanAct || actor.HiddenSpotId is not null
            || actor.IsInFallSequence || actor.VerticalPosition > 0.2f
            || !state.House.Doors.TryGetValue(shortcut.DoorId, out var door)
            || !door.IsSealed || actor.Floor != door.Floor)
        {
            return null;
        }
        var side = Vector2.Dot(actor.Position - door.Position, DoorNormal(door));
        // Actors within 0.4 of the door line along the normal get no handle, because the side is
        // too close to call.
        if (MathF.Abs(side) < 0.4f
            || GetHandle(state.House, door.Id, side < 0f ? EscapeShortcutSide.A : EscapeShortcutSide.B)
                is not { } handle)
        {
            return null;
        }
        var delta = handle.Position - actor.Position;
        var distance = delta.Length();
        // Beyond 1.65 always fails; within 0.35 facing is ignored; otherwise the dot with Facing
        // must reach 0.28 times the distance. The closed-door test ignores the shortcut door
        // itself.
        return distance > InteractionRange || distance >= 0.35f
            && Vector2.Dot(actor.Facing, delta) < distance * 0.28f
            || !HouseGeometry.HasLineOfSight(state.House, actor.Floor, actor.Position, handle.Position)
            || HouseGeometry.CrossesClosedDoor(state.House, actor.Floor, actor.Position,
                handle.Position, door.Id)
            ? null
            : handle;
    }

    internal static Vector2 DoorNormal(DoorState door) => door.Orientation == DoorOrientation.Horizontal
        ? Vector2.UnitY
        : Vector2.UnitX;
}
