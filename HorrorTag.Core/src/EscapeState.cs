/*
 * Holds one round's escape progress: seals, exit point, backup circuit, shortcut and mission
 * gating. ExitUnlocked is derived from these each time it is read. Clone copies each seal and the
 * shortcut, so the copy can change without touching the source.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed class EscapeState
{
    public required IReadOnlyList<EscapeSeal> Seals { get; init; }
    public required Vector2 ExitPosition { get; init; }
    public int? BackupCircuitFloor { get; init; }
    public bool BackupCircuitRestored { get; set; }
    public Guid? EscapedActorId { get; set; }
    public EscapeShortcutState? Shortcut { get; set; }

    public bool RequiresMission { get; set; }
    public bool MissionReady { get; set; }
    /// <summary>
    /// A mission-gated escape needs only the first seal; otherwise every seal is required.
    /// </summary>
    public IEnumerable<EscapeSeal> RequiredSeals => RequiresMission ? Seals.Take(1) : Seals;

    /// <summary>
    /// Two seals with only the first broken still unlock the exit when a backup circuit floor is
    /// set and the circuit has been restored.
    /// </summary>
    public bool ExitUnlocked => RequiresMission
        ? MissionReady && Seals[0].IsBroken
        : Seals.All(seal => seal.IsBroken)
          || BackupCircuitFloor is not null && BackupCircuitRestored && Seals[0].IsBroken;

    public void ClearChannels()
    {
        foreach (var seal in Seals)
        {
            seal.ClearChannel();
        }
    }

    internal EscapeState Clone() => new()
    {
        Seals = Array.AsReadOnly(Seals.Select(seal => seal.Clone()).ToArray()),
        ExitPosition = ExitPosition,
        BackupCircuitFloor = BackupCircuitFloor,
        BackupCircuitRestored = BackupCircuitRestored,
        EscapedActorId = EscapedActorId,
        Shortcut = Shortcut?.Clone(),
        RequiresMission = RequiresMission,
        MissionReady = MissionReady
    };
}

public sealed class EscapeSeal
{
    public required int RoomId { get; init; }
    public required int Floor { get; init; }
    public required Vector2 Position { get; init; }
    public bool IsBroken { get; set; }
    public Guid? InteractingActorId { get; set; }
    public int CompleteAtTick { get; set; }

    /// <summary>
    /// Stops an in-progress channel but leaves IsBroken as it is.
    /// </summary>
    internal void ClearChannel()
    {
        InteractingActorId = null;
        CompleteAtTick = 0;
    }

    internal EscapeSeal Clone() => (EscapeSeal)MemberwiseClone();
}
