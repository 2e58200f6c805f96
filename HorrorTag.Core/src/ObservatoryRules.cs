/*
 * Drives the observatory dome shutter. ObserveRoundProgress records the tick at which the shutter
 * starts moving once the round reaches a mode-specific trigger, and ShutterOpening turns the ticks
 * elapsed since then into a fraction from 0 to 1. IsDomeRingDoor tells whether a second-floor door
 * borders the dome gallery.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class ObservatoryRules
{
    public const float TagShutterThresholdSeconds = 60f;
    private const float ShutterTravelSeconds = 3.2f;

    /// <summary>
    /// A zero start tick means not started. Example: 32 ticks at 0.05 s is 1.6 s, divided by 3.2
    /// gives 0.5, clamped into 0–1.
    /// </summary>
    public static float ShutterOpening(GameState state, float tickSeconds) =>
        state.DomeShutterAtTick > 0
            ? Math.Clamp((state.Tick - state.DomeShutterAtTick) * tickSeconds / ShutterTravelSeconds, 0f, 1f)
            : 0f;

    internal static void ObserveRoundProgress(GameState state)
    {
        // Once the start tick is set it is never overwritten, so the trigger fires at most once.
        if (state.House.Style != HouseStyle.Observatory || state.DomeShutterAtTick != 0)
            return;
        bool start = state.MatchMode switch
        {
            MatchMode.Tag => state.Phase == RoundPhase.Hunting && state.PhaseTimeRemaining <= TagShutterThresholdSeconds,
            MatchMode.Escape => state.Escape is { ExitUnlocked: true },
            MatchMode.Ritual => state.Ritual is { ExitUnlocked: true },
            _ => false
        };
        if (start)
            state.DomeShutterAtTick = state.Tick;
    }

    internal static bool IsDomeRingDoor(HouseState house, DoorState door)
    {
        if (house.Style != HouseStyle.Observatory || door.Floor != 2)
            return false;
        HouseLayout? layout = house.Layout;
        if (layout is null)
            return false;
        MansionRoom? dome = layout.GeometryOn(door.Floor).Rooms
            .FirstOrDefault(room => room.Kind == MansionRoomKind.DomeGallery);
        if (dome is null)
            return false;
        // For a vertical door, points one unit to either side in X are tested; a difference in
        // containment means the door sits on the dome's edge.
        if (door.Orientation == DoorOrientation.Vertical)
            return dome.Contains(door.Position + Vector2.UnitX, 0f) !=
                   dome.Contains(door.Position - Vector2.UnitX, 0f);
        // For other doors, steps one unit toward the dome's centre in Y and accepts any room whose
        // id is within one of the dome's id.
        Vector2 inside = door.Position + Vector2.UnitY * MathF.Sign(dome.Center.Y - door.Position.Y);
        return layout.GeometryOn(door.Floor).Rooms.Any(room =>
            Math.Abs(room.Id - dome.Id) <= 1 && room.Contains(inside, 0f));
    }
}
