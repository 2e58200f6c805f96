/*
 * Each theory pins a payout for hand-chosen inputs, then checks that the random spin helpers agree
 * with the fixed resolvers when given the outcome they drew. The round-credit theory feeds a bare
 * GameState and ActorState to RoundCreditRules. The token test starts a local Ritual match through
 * GameRootCalls and moves actors onto a placed token to probe who may collect it.
 */
using HorrorTag.Core;
using Xunit;
using static HorrorTag.Tests.Game.GameRootCalls;

namespace HorrorTag.Tests.Game;

/// <summary>The wardrobe wallet's Core rules: casino spins, round rewards and manor tokens.</summary>
public class CreditsTests
{
    [Theory]
    [InlineData(CasinoSlotSymbol.Skull, CasinoSlotSymbol.Skull, CasinoSlotSymbol.Skull, 25, 200)]
    [InlineData(CasinoSlotSymbol.Moon, CasinoSlotSymbol.Moon, CasinoSlotSymbol.Moon, 10, 40)]
    [InlineData(CasinoSlotSymbol.Bell, CasinoSlotSymbol.Eye, CasinoSlotSymbol.Bell, 3, 6)]
    [InlineData(CasinoSlotSymbol.Bell, CasinoSlotSymbol.Key, CasinoSlotSymbol.Candle, 5, 0)]
    public void A_slots_spin_pays_by_its_symbols(CasinoSlotSymbol first, CasinoSlotSymbol second, CasinoSlotSymbol third, int stake, int payout)
    {
        // The rows trace the table: three Skulls at stake 25 pay 200 (8×), three Moons at 10 pay
        // 40 (4×), two Bells around an Eye at 3 pay 6 (2×), and three different symbols pay
        // nothing.
        Assert.Equal(payout, CasinoRules.ResolveSlots(stake, first, second, third).Payout);
        // GameRoot.WardrobeEconomy.cs TrySpinCasinoSlots: a stake outside 1-25 never reaches the reels.
        Assert.False(CasinoRules.IsValidStake(0) || CasinoRules.IsValidStake(26));
        // A stake of 26, just above the accepted top of 25, makes SpinSlots throw rather than
        // spin.
        Assert.Throws<ArgumentOutOfRangeException>(() => CasinoRules.SpinSlots(26));
        var spin = CasinoRules.SpinSlots(stake);
        // The random spin must equal resolving its own drawn symbols, so both paths share one
        // payout rule.
        Assert.Equal(CasinoRules.ResolveSlots(stake, spin.First, spin.Second, spin.Third), spin);
    }

    [Theory]
    [InlineData(CasinoRouletteBetKind.Red, 0, 1, 20)]
    [InlineData(CasinoRouletteBetKind.Black, 0, 2, 20)]
    [InlineData(CasinoRouletteBetKind.Red, 0, 0, 0)]
    [InlineData(CasinoRouletteBetKind.Number, 17, 17, 360)]
    public void A_roulette_spin_pays_by_its_pocket(CasinoRouletteBetKind kind, int number, int pocket, int payout)
    {
        var bet = new CasinoRouletteBet(kind, number);
        Assert.True(CasinoRules.IsValidBet(bet));
        // At stake 10, Red on pocket 1 and Black on pocket 2 pay 20, Red on pocket 0 pays nothing,
        // and a hit on number 17 pays 360, which is 36 times the stake.
        Assert.Equal(payout, CasinoRules.ResolveRoulette(10, bet, pocket).Payout);
        // GameRoot.WardrobeEconomy.cs TrySpinCasinoRoulette refuses a bet on a pocket the wheel lacks.
        Assert.False(CasinoRules.IsValidBet(new CasinoRouletteBet(CasinoRouletteBetKind.Number, CasinoRules.RoulettePocketCount)));
        var spin = CasinoRules.SpinRoulette(10, bet);
        Assert.Equal(CasinoRules.ResolveRoulette(10, bet, spin.Number), spin);
    }

    /// <summary>
    /// A winning hider with 9 tasks gets 24 + 7 × 6 = 66, so the win pays 24 and only 7 tasks count
    /// at 6 each. A losing hider with 2 tasks gets 12, and a winning hunter with 8 tags gets 24 +
    /// 48 = 72. A bot earns nothing, and neither does a round still Hunting.
    /// </summary>
    [Theory]
    [InlineData(Team.Hider, RoundPhase.HidersWon, 0, 9, false, 24 + 7 * 6)]
    [InlineData(Team.Hider, RoundPhase.HauntedWon, 0, 2, false, 12)]
    [InlineData(Team.Haunted, RoundPhase.HauntedWon, 8, 0, false, 24 + 6 * 8)]
    [InlineData(Team.Haunted, RoundPhase.HauntedWon, 3, 0, true, 0)]
    [InlineData(Team.Hider, RoundPhase.Hunting, 0, 5, false, 0)]
    public void A_finished_round_pays_the_player_for_the_win_tags_and_tasks(Team team, RoundPhase phase, int tags, int tasks, bool bot, int credits)
    {
        // GameRoot.WardrobeEconomy.cs pays RoundCreditRules.Earned once per round into the wardrobe.
        var state = new GameState { Phase = phase };
        var actor = new ActorState { Id = Guid.NewGuid(), DisplayName = "You", Kind = ActorKind.Human, Team = team, HunterTags = tags, ManorTasks = tasks, IsBot = bot };
        Assert.Equal(credits, RoundCreditRules.Earned(state, actor).Total);
    }

    [Fact]
    public void A_manor_token_is_taken_by_the_player_standing_at_it()
    {
        // GameRoot.CloudCases.cs places the tokens for the round; GameRoot.NodeLifecycle.cs offers the nearest collectible one.
        var (simulation, local) = StartLocalMatch(MatchMode.Ritual, AiDifficulty.Normal, null, new SoloSetup(HouseStyle.Victorian), 8);
        var state = simulation.State;
        var caches = CreditCacheRules.Place(state);
        // Placing twice on the same state gives equal results, so placement depends only on the
        // state.
        Assert.Equal(caches, CreditCacheRules.Place(state));
        var cache = Assert.IsType<CreditCache>(caches.First());
        // The local player starts away from the token and is refused until moved onto the token's
        // floor and position.
        Assert.False(CreditCacheRules.CanCollect(state, local, cache));
        local.Floor = cache.Floor;
        local.Position = cache.Position;
        Assert.True(CreditCacheRules.CanCollect(state, local, cache));
        // Single throws unless exactly one bot hider exists; StartLocalMatch adds one companion
        // hider outside Case mode.
        var mara = state.Actors.Values.Single(actor => actor.IsBot && actor.Team == Team.Hider);
        mara.Floor = cache.Floor;
        mara.Position = cache.Position;
        // A bot on the very same spot is still refused, so position alone does not grant
        // collection.
        Assert.False(CreditCacheRules.CanCollect(state, mara, cache));
    }
}
