/*
 * Haunt seals lock doors, and each seal carries a three-rune code derived from the door id and the
 * seal's end tick. Only human hiders standing on the ground can work the panel, from either face
 * of the door. FindPuzzleDoor keeps the door an actor is already solving while it stays reachable
 * and sealed; otherwise it picks the nearest reachable active seal.
 */
using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public static class HauntSealRules
{
    public const int RuneCount = 3;
    public const int MaximumActiveSeals = 2;
    public const float DurationSeconds = 18f;
    public const float InteractionRange = 2.4f;
    public const float ReadSeconds = 2.2f;
    public const float RetryReadSeconds = 1.4f;
    private const float MaximumPanelProbe = InteractionRange;

    /// <summary>
    /// The end tick is not compared with the current tick here; a positive value plus a standing
    /// locked door is enough.
    /// </summary>
    public static bool IsActive(DoorState door) =>
        door.HauntSealUntilTick > 0 && door.IsLocked && !door.HasFallen;

    public static SealRune RuneAt(DoorState door, int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, RuneCount);
        unchecked
        {
            // Wraps on overflow, so the same door and end tick always give the same runes, and
            // resealing with a new end tick reshuffles them.
            var hash = (uint)(door.Id * (int)0x9e3779b1 + door.HauntSealUntilTick * unchecked((int)0x85ebca77)
                + (index + 1) * unchecked((int)0xc2b2ae3d));
            hash ^= hash >> 16;
            // Modulo 3 gives 0 to 2, one SealRune value per result.
            return (SealRune)(byte)(hash % RuneCount);
        }
    }

    public static DoorState? FindPuzzleDoor(GameState state, ActorState actor)
    {
        if (state.Phase != RoundPhase.Hunting || !CanUsePuzzle(actor)) return null;
        // A puzzle already under way wins even when another sealed door is nearer.
        if (actor.DoorPuzzleId is int doorId && state.House.Doors.TryGetValue(doorId, out var current)
            && CanContinuePuzzle(state, actor, current)) return current;
        return state.House.Doors.Values.Where(door => IsActive(door) && CanReachPanel(state.House, actor, door))
            .OrderBy(door => Vector2.DistanceSquared(actor.Position, door.Position))
            .ThenBy(door => door.Id).FirstOrDefault();
    }

    public static bool CanContinuePuzzle(GameState state, ActorState actor, DoorState door) =>
        state.Phase == RoundPhase.Hunting && CanUsePuzzle(actor)
        && IsActive(door) && CanReachPanel(state.House, actor, door);

    internal static bool CanReachPanel(HouseState house, ActorState actor, DoorState door)
    {
        if (actor.Floor != door.Floor
            || Vector2.DistanceSquared(actor.Position, door.Position) > MaximumPanelProbe * MaximumPanelProbe)
            return false;
        var across = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
        var inwardDistance = MathF.Abs(Vector2.Dot(actor.Position - door.Position, across));
        // The actor must stand more than 0.3 units off the door line, clearly on one face rather
        // than in the doorway.
        return inwardDistance > 0.3f
            && DoorInteractionRules.CanReachFace(house, actor, door);
    }

    /// <summary>
    /// VerticalPosition must not be above zero, so jumping or raised hiders cannot use the panel.
    /// </summary>
    private static bool CanUsePuzzle(ActorState actor) =>
        actor.Team == Team.Hider && !actor.IsBot && actor.CanAct && !actor.IsInFallSequence
        && actor.HiddenSpotId is null && actor.VerticalPosition <= 0f;
}
