/*
 * Works out end-of-round credits for a human actor once the round has a winner, split into win,
 * tag and task parts.
 */
namespace HorrorTag.Core;

public readonly record struct RoundCreditReward(int Win, int Tags, int Tasks) { public int Total => Win + Tags + Tasks; }

public static class RoundCreditRules
{
    public const int WinCredits = 24, CreditsPerTag = 8, CreditsPerTask = 6, MaximumManorTasks = 7;

    /// <summary>
    /// Bots get zero, and so does every phase other than the two win phases. Haunted actors win on
    /// HauntedWon, and any other team wins on HidersWon. For example, a winning hider with 2 tags
    /// and 9 tasks (capped to 7) earns 24 + 16 + 42 = 82.
    /// </summary>
    public static RoundCreditReward Earned(GameState state, ActorState actor) =>
        actor.IsBot || state.Phase is not (RoundPhase.HauntedWon or RoundPhase.HidersWon) ? default : new(
            (byte)state.Phase == (byte)(actor.Team == Team.Haunted ? RoundPhase.HauntedWon : RoundPhase.HidersWon) ? WinCredits : 0,
            Math.Clamp(actor.HunterTags, 0, 6) * CreditsPerTag,
            Math.Clamp(actor.ManorTasks, 0, MaximumManorTasks) * CreditsPerTask);
}
