/*
 * Holds the progress of one survival mission: the key, the locked door and a completion bit per
 * mechanism. Ready combines them.
 */
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct MissionSite(int RoomId,int Floor,Vector2 Position);

/// <summary>
/// World state for the main match's walk-around survival mission.
/// </summary>
public sealed class SurvivalMissionState
{
    public IReadOnlyList<MissionSite> Mechanisms { get; set; } = Array.Empty<MissionSite>();
    public required MissionSite Key { get; init; }
    public required int KeyDoorId { get; init; }
    public required int KeyDoorRoomId { get; init; }

    public int ShortcutDoorId { get; init; }

    public bool KeyFound { get; set; }
    public bool MainDoorUnlocked { get; set; }
    public bool ShortcutUnlocked { get; set; }
    public int MechanismMask { get; set; }

    /// <summary>
    /// A KeyDoorId of 0 counts as having no locked door.
    /// </summary>
    public bool KeyDoorOpened => KeyDoorId==0||MainDoorUnlocked;
    public bool Ready => KeyFound&&KeyDoorOpened&&CompleteMechanisms==Mechanisms.Count;

    public int TeamSize{get;set;}=1;
    /// <summary>
    /// Bit i of MechanismMask marks mechanism i done. A mask of 0b101 gives 2.
    /// </summary>
    public int CompleteMechanisms => System.Numerics.BitOperations.PopCount((uint)MechanismMask);
    public bool MechanismComplete(int index)=>(MechanismMask&(1<<index))!=0;
    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares the same Mechanisms list.
    /// </summary>
    internal SurvivalMissionState Clone()=>(SurvivalMissionState)MemberwiseClone();
}

public readonly record struct MissionRescue(bool Used,Guid? RescuerId = null,int CompleteAtTick = 0);
