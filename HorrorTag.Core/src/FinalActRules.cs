/*
 * Decides when each match mode's final act is ready and which stage is running, and supplies its
 * effects. These are a faster hunter pace at tag dawn and a rule keeping doors near ritual
 * circles, the exit and relic spawns from moving. ReadyStage reports a stage only while Hunting
 * and before FinalActStartedAtTick is set; once it is set, Stage maps the mode to its stage.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Coordinates a mode's last mechanical beat without replacing its deadline or shared terms.</summary>
public static class FinalActRules
{
    public const float TagDawnSeconds = 36;
    internal const float EscapePursuitSpeedMultiplier = 1.09f;
    /// <summary>
    /// Already squared: 8 units.
    /// </summary>
    private const float RitualProtectionDistanceSquared = 8 * 8;

    public static FinalActStage Stage(GameState state) =>
        state.Phase == RoundPhase.Hunting && state.FinalActStartedAtTick > 0
            ? StageForMode(state.MatchMode) : FinalActStage.None;

    /// <summary>
    /// Tag is ready once remaining time falls to 36 seconds or a quarter of the round, whichever is
    /// smaller: a 240-second round waits for 36, a 100-second round for 25.
    /// </summary>
    internal static FinalActStage ReadyStage(GameState state, float roundSeconds) =>
        state.Phase != RoundPhase.Hunting || state.FinalActStartedAtTick != 0 ? FinalActStage.None : state.MatchMode switch
        {
            MatchMode.Tag when state.PhaseTimeRemaining <= Math.Min(TagDawnSeconds, roundSeconds * .25f) =>
                FinalActStage.TagDawn,
            MatchMode.Escape when state.Escape is { ExitUnlocked: true } =>
                FinalActStage.EscapeRun,
            MatchMode.Ritual when state.Ritual is { HoldoutTicks: > 0, ActiveCircle: not null, ExitUnlocked: false } =>
                FinalActStage.RitualCircle,
            _ => FinalActStage.None,
        };

    internal static float HunterPace(GameState state) =>
        Stage(state) == FinalActStage.TagDawn ? 1.15f : 1;

    /// <summary>Protects live and pre-delivery kit along required start-to-relic and relic-to-circle routes.</summary>
    internal static bool CanMoveRitualPassage(DoorState door, RitualState ritual) =>
        !(door.Floor == ritual.PrimaryCircle.Floor &&
            Vector2.DistanceSquared(door.Position, ritual.PrimaryCircle.Position) <= RitualProtectionDistanceSquared) &&
        !(ritual.AlternateCircle is { } alternate &&
            door.Floor == alternate.Floor &&
            Vector2.DistanceSquared(door.Position, alternate.Position) <= RitualProtectionDistanceSquared) &&
        !(door.Floor == 0 &&
            Vector2.DistanceSquared(door.Position, ritual.ExitPosition) <= RitualProtectionDistanceSquared) &&
        !ritual.Relics.Any(relic => door.Floor == relic.SpawnFloor &&
            Vector2.DistanceSquared(door.Position, relic.SpawnPosition) <= RitualProtectionDistanceSquared);

    private static FinalActStage StageForMode(MatchMode mode) => mode switch
    {
        MatchMode.Tag => FinalActStage.TagDawn,
        MatchMode.Escape => FinalActStage.EscapeRun,
        MatchMode.Ritual => FinalActStage.RitualCircle,
        _ => FinalActStage.None,
    };
}
