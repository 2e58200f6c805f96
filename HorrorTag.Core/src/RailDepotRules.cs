/*
 * Recognizes rail depot gates and platform arches by fixed door ids, and decides when the depot
 * lockdown should start. Every door check first requires the house to be in the RailDepot style.
 */
namespace HorrorTag.Core;

public static class RailDepotRules
{
    internal const int DirectGateId = 910;
    internal const int ServiceGateId = 911;
    public const float LockdownWarningSeconds = 2.8f;
    public const float TagLockdownSeconds = 60f;
    internal const float ExitPlatformY = -2.4f;

    public static bool IsManagedGate(HouseState house, DoorState door) =>
        house.Style == HouseStyle.RailDepot && (door.Id is DirectGateId or ServiceGateId);

    public static bool IsDirectGate(HouseState house, DoorState door) =>
        IsManagedGate(house, door) && door.Id == DirectGateId;

    /// <summary>
    /// Doors 10, 11 and 12 are the platform arches.
    /// </summary>
    public static bool IsPlatformArch(HouseState house, DoorState door) =>
        house.Style == HouseStyle.RailDepot && door.Id is >= 10 and <= 12;

    public static bool IsManagedPassage(HouseState house, DoorState door) =>
        IsManagedGate(house, door) || IsPlatformArch(house, door);

    /// <summary>
    /// This applies only while hunting. Tag triggers in the last 60 seconds, Escape once the exit
    /// unlocks, and Ritual once all relics are delivered and a circle is active. Any other mode
    /// never triggers.
    /// </summary>
    internal static bool ShouldTrigger(GameState state) =>
        state.Phase == RoundPhase.Hunting &&
        state.MatchMode switch
        {
            MatchMode.Tag => state.PhaseTimeRemaining <= TagLockdownSeconds,
            MatchMode.Escape => state.Escape?.ExitUnlocked == true,
            MatchMode.Ritual => state.Ritual?.AllRelicsDelivered == true &&
                (state.Ritual?.ActiveCircle is not null),
            _ => false
        };
}
