using System.Text.Json.Serialization;

namespace HorrorTag.Core;

public sealed record GameConfig
{
    public const float MinimumHunterSpeedMultiplier = 0.65f;
    public const float MaximumHunterSpeedMultiplier = 1.35f;
    /// <summary>
    /// Protocol bounds for encoded floor collapses; they match the state reader's caps (count 128,
    /// floors 1 to 15, grid cells within ±4096).
    /// </summary>
    public const int MaximumAuthoredStageCollapses = 128;
    public const int MaxFloor = 15;
    public const int MaximumFloorGridCoordinate = 4096;

    /// <summary>
    /// Defaults to the shared fixed rate so that FixedDelta matches the simulation step unless
    /// overridden.
    /// </summary>
    public int TickRate { get; init; } = Timing.FixedTickRate;
    public MatchMode MatchMode { get; init; } = MatchMode.Tag;
    public RoundModifier Modifier { get; init; } = RoundModifier.Standard;
    public bool RitualTutorial { get; init; }
    public bool SurvivalMissions { get; init; }

    /// <summary>
    /// A playable Case challenge flow: one Novice Warden can link and escape without waiting for
    /// synthetic clues, reports or closing the niche.
    /// </summary>
    public bool CaseSoloSelfRelease { get; init; }

    /// <summary>
    /// Active single-room Case challenge for daily/share flows. This lets completion surfaces
    /// explain the planned room rather than an arbitrary generated layout.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CaseChallengeId { get; init; }
    /// <summary>
    /// Nullable so that an unset value can be told apart from an explicit false.
    /// </summary>
    public bool? EscapeBackupPower { get; init; }
    public float HouseWidth { get; init; } = 72f;
    public float HouseHeight { get; init; } = 52f;
    public float HidingTimeSeconds { get; init; } = 15f;
    public float RoundTimeSeconds { get; init; } = 240f;
    /// <summary>When true, fair versus spawns and shuffles the hide line for a balanced round.</summary>
    public bool CuratedVersus { get; init; }
    public float HiderWalkSpeed { get; init; } = 3.5f;
    public float HiderCrouchSpeed { get; init; } = 1.8f;
    public float HiderSprintSpeed { get; init; } = 5.8f;
    public float HunterSpeed { get; init; } = 4.25f;
    /// <summary>
    /// Callers should check this with IsValidHunterSpeedMultiplier, since the init accessor itself
    /// accepts any float.
    /// </summary>
    public float HunterSpeedMultiplier { get; init; } = 1f;
    public float JumpVelocity { get; init; } = 4.8f;
    public float Gravity { get; init; } = 13.5f;
    public float CaptureDistance { get; init; } = 1.15f;
    public float TagImmunitySeconds { get; init; } = 2.25f;
    public float TagSeparationDistance { get; init; } = 2.4f;
    public int StartingTools { get; init; } = 2;
    public int MaxPlayers { get; init; } = 8;
    /// <summary>Multi-storey one-way mansion: a sealed fire-stair route joins every floor.</summary>
    public int MansionFloors { get; init; } = 3;
    public float StillRevealSeconds { get; init; } = 25f;
    public float RevealDurationSeconds { get; init; } = 6f;
    public float FloorBendSeconds { get; init; } = 0.75f;
    public float FloorCrackSeconds { get; init; } = 0.45f;
    public float FloorBreakSeconds { get; init; } = 0.65f;
    public float FloorRecoverySeconds { get; init; } = 0.9f;
    /// <summary>
    /// Default seed used when a round supplies none, so layouts repeat across rounds unless it is
    /// overridden.
    /// </summary>
    public int Seed { get; init; } = 0x484F5252; // "HORR"
    /// <summary>
    /// Build a fully generated horror mansion (rooms, hallways, doors, hiding spots) for this
    /// match instead of using the classic hand-built nursery. Falls back to classic when the seed
    /// produces a degenerate layout.
    /// </summary>
    public bool ProceduralHouses { get; init; }

    /// <summary>Period story + era room look (Victorian foreboding by default).</summary>
    public HouseStyle Style { get; init; } = HouseStyle.Victorian;

    /// <summary>
    /// Seconds per simulation tick; with a TickRate of 60 this is about 0.0167. A TickRate of zero
    /// gives infinity, so the rate must stay positive.
    /// </summary>
    public float FixedDelta => 1f / TickRate;

    /// <summary>
    /// NaN fails every comparison and infinities fail the bounds, but the explicit finite check
    /// rejects both before the range test. Both bounds are inclusive, so exactly 0.65 and 1.35
    /// pass.
    /// </summary>
    public static bool IsValidHunterSpeedMultiplier(float multiplier) =>
        float.IsFinite(multiplier)
        && multiplier >= MinimumHunterSpeedMultiplier
        && multiplier <= MaximumHunterSpeedMultiplier;
}

/// <summary>The shared fixed simulation rate, in ticks per second.</summary>
public static class Timing
{
    public const int FixedTickRate = 20;
}
