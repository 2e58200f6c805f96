/*
 * Holds one actor's input for one simulation step, tagged with a sequence number, with optional
 * fields defaulting to no action.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>One fixed simulation step's intent.</summary>
public readonly record struct PlayerCommand(
    System.Guid ActorId,
    uint Sequence,
    Vector2 Movement,
    bool Sprint,
    bool Interact,
    ToolKind? Tool,
    AbilityKind? Ability,
    Vector2 Aim,
    bool ToggleFlashlight = false,
    float VoiceActivity = 0f,
    bool Whispering = false,
    bool Crouch = false,
    bool Jump = false,
    SealRune? Rune = null,
    bool Rattle = false,
    bool HoldBreath = false,
    bool ToggleNightVision = false,
    bool SlamDoor = false,
    bool ThrowProp = false,
    bool DropProp = false,
    float PropThrowPitch = 0f,
    System.Guid? SpectatorScareTarget = null,
    TeamworkAction? Teamwork = null)
{
    /// <summary>
    /// True when any one-shot action is requested; Movement, Aim, Sprint, Crouch, HoldBreath,
    /// Whispering, VoiceActivity and PropThrowPitch never set it.
    /// </summary>
    public bool HasActionEdge => Interact || SlamDoor || Jump || ToggleFlashlight || Tool.HasValue || Ability.HasValue || Rune.HasValue
                                || Rattle || ToggleNightVision || ThrowProp || DropProp || SpectatorScareTarget.HasValue || Teamwork.HasValue;
}
