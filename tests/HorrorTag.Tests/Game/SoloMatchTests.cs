/*
 * Runs the solo modes the client offers through the GameRootCalls helpers: local matches of each
 * mode, tag round rules, weekly and prologue cases, hunter practice, the ritual tutorial and
 * companion orders. Each test starts a simulation and advances it with Step, passing the local
 * actor's move, interact, ability or teamwork input. Several tests set positions or conditions
 * directly, to skip travel or force a situation. Step returns the tick's incidents, which the
 * companion test reads for order messages.
 */
using System.Numerics;
using HorrorTag.Core;
using Xunit;
using static HorrorTag.Tests.Game.GameRootCalls;

namespace HorrorTag.Tests.Game;

/// <summary>The local matches the Godot client starts, through the Core calls GameRoot makes for them.</summary>
public class SoloMatchTests
{
    [Theory]
    [InlineData(MatchMode.Tag, true)]
    [InlineData(MatchMode.Escape, false)]
    [InlineData(MatchMode.Ritual, false)]
    [InlineData(MatchMode.Case, false, HouseStyle.Asylum)]
    public void A_solo_match_runs_from_the_config_StartLocalMatch_builds(MatchMode mode, bool playAsHunter, HouseStyle? map = null)
    {
        // Two Hunters, the first picked in the options; the map left to chance; a slowed Hunter speed.
        var setup = new SoloSetup(map, HunterArchetype.Mourner, playAsHunter, HunterCount: 2, HunterSpeed: 0.8f);
        var (simulation, local) = StartLocalMatch(mode, AiDifficulty.Hard, null, setup, 4242);
        var state = simulation.State;
        // Case mode keeps a hunter speed of 1 even though the setup asks for 0.8.
        Assert.Equal(mode == MatchMode.Case ? 1f : 0.8f, state.HunterSpeedMultiplier);
        // Each mode's own state must be present in that mode and absent in the others.
        Assert.Equal(mode == MatchMode.Escape, state.Escape is { Seals.Count: > 0 });
        Assert.Equal(mode == MatchMode.Ritual, state.Ritual is { Relics.Count: RitualRules.RelicCount } && state.Mission is not null);
        Assert.Equal(mode == MatchMode.Case, state.ObservatoryCase is { Sites.Count: 7 });

        // The hunt begins after the ten-second head start; the player walks throughout.
        var start = local.Position;
        // Eleven seconds of ticks cover the ten-second head start plus one second of walking along
        // +X.
        for (var tick = 0; tick < 11 * simulation.Config.TickRate; tick++) Step(simulation, local, Vector2.UnitX);
        Assert.Equal(RoundPhase.Hunting, state.Phase);
        Assert.NotEqual(start, local.Position);
    }

    [Theory]
    [InlineData(1, RoundModifier.PowerOut)]
    [InlineData(2, RoundModifier.ServiceRoute)]
    public void Solo_tag_rounds_rotate_the_house_rules(int round, RoundModifier modifier)
    {
        var standard = StartLocalMatch(MatchMode.Tag, AiDifficulty.Normal, null, new SoloSetup(HouseStyle.Victorian), 77).Simulation.State;
        // Same style and seed as the standard match, so only the tag round number can change the
        // modifier.
        var state = StartLocalMatch(MatchMode.Tag, AiDifficulty.Normal, null, new SoloSetup(HouseStyle.Victorian, TagRound: round), 77).Simulation.State;
        Assert.Equal(RoundModifier.Standard, standard.Modifier);
        Assert.Equal(modifier, state.Modifier);
        if (modifier == RoundModifier.PowerOut)
            // More lights are out, and each hangs on a fuse circuit to restore.
            Assert.True(state.House.Lights.Values.Count(light => !light.IsOn) > standard.House.Lights.Values.Count(light => !light.IsOn));
        else
            Assert.True(state.House.Doors[state.ModifierDoorId!.Value] is { IsSealed: true, IsOpen: false });
    }

    [Fact]
    public void The_weekly_case_played_solo_lets_a_caught_player_free_themself_once()
    {
        // GameRoot.EvidenceRoom.cs: the Evidence Room plays the weekly challenge through StartLocalMatch.
        var weekly = CaseSchedule.Weekly(new DateOnly(2026, 12, 7));
        // The seed passed here is 5, but the config must take the challenge's own seed, as
        // asserted below.
        var (simulation, local) = StartLocalMatch(MatchMode.Case, weekly.Difficulty, weekly, new SoloSetup(), 5);
        var state = simulation.State;
        Assert.Equal(weekly.Id, simulation.Config.CaseChallengeId);
        Assert.Equal(weekly.Seed, simulation.Config.Seed);
        var hunter = Assert.Single(state.Actors.Values, actor => actor.Team == Team.Haunted);
        Assert.Equal(weekly.Hunter, hunter.HunterArchetype);

        while (state.Phase == RoundPhase.Hiding) Step(simulation, local);
        void CaughtThenInteract()
        {
            // Moves the hunter 0.5 units beside the player every tick, for at most 200 ticks,
            // until a capture happens.
            for (var tick = 0; tick < 200 && local.Condition != ActorCondition.Captured; tick++)
            {
                hunter.Floor = local.Floor;
                hunter.Position = local.Position + new Vector2(0.5f, 0f);
                Step(simulation, local);
            }
            Assert.Equal(ActorCondition.Captured, local.Condition);
            // An interact while captured spends the single rescue.
            Step(simulation, local, interact: true);
        }
        CaughtThenInteract();
        Assert.Equal(ActorCondition.Active, local.Condition);
        Assert.True(state.MissionRescues[local.Id].Used);
        // The second capture cannot be undone because the rescue is already marked used.
        CaughtThenInteract();
        Assert.Equal(ActorCondition.Captured, local.Condition);
    }

    [Fact]
    public void The_observatory_prologue_opens_on_the_plate_or_the_service_log()
    {
        // Seed 99 is passed, yet the prologue forces seed 1, as checked on the next lines.
        var (simulation, local) = StartLocalMatch(MatchMode.Case, Prologue.Difficulty, Prologue, new SoloSetup(), 99);
        var state = simulation.State;
        // Not a scheduled challenge: the generated first-seed Observatory case with its own Hunter.
        Assert.Null(simulation.Config.CaseChallengeId);
        Assert.Equal((HouseStyle.Observatory, 1), (state.House.Style, simulation.Config.Seed));
        Assert.Equal(HunterArchetype.Wraith, Assert.Single(state.Actors.Values, actor => actor.Team == Team.Haunted).HunterArchetype);
        // Sites must appear in the enum's declaration order.
        Assert.Equal(Enum.GetValues<ObservatoryCaseSiteKind>(), state.ObservatoryCase!.Sites.Select(site => site.Kind));

        while (state.Phase == RoundPhase.Hiding) Step(simulation, local);
        Assert.Equal([ObservatoryCaseSiteKind.Darkroom, ObservatoryCaseSiteKind.WorkshopCrank],
            ObservatoryCaseRules.NextSites(state).Select(site => site.Kind));
        var darkroom = state.ObservatoryCase.Sites[0];
        // Places the player directly on the darkroom site, so the interact reaches it without
        // walking.
        local.Floor = darkroom.Floor;
        local.Position = darkroom.Position;
        Step(simulation, local, interact: true);
        Assert.True(state.ObservatoryCase.Progress.HasFlag(ObservatoryCaseProgress.PlateDeveloped));
        Assert.Contains(ObservatoryCaseSiteKind.DomeShutter, ObservatoryCaseRules.NextSites(state).Select(site => site.Kind));
    }

    [Fact]
    public void Hunter_practice_unlocks_reveal_and_dash_when_the_hunt_begins()
    {
        var (simulation, hunter) = StartHunterPractice();
        var state = simulation.State;
        // With no staircases, the practice house has a single floor.
        Assert.Empty(state.House.Staircases);
        // The house fits the 32x24 area that movement is clamped to.
        static bool Inside(Vector2 point) => Math.Abs(point.X) <= 16f && Math.Abs(point.Y) <= 12f;
        Assert.All(state.House.HideSpots.Values, spot => Assert.True(Inside(spot.Position)));
        Assert.All(state.House.Doors.Values, door => Assert.True(Inside(door.Position)));

        // The practice HUD marks an ability used once its cooldown runs (GameRoot.PracticeMode.cs PresentPractice).
        Step(simulation, hunter, ability: AbilityKind.RevealPulse);
        // Using reveal during hiding starts no cooldown.
        Assert.Equal(0f, hunter.Cooldowns[AbilityKind.RevealPulse]);
        while (state.Phase == RoundPhase.Hiding) Step(simulation, hunter);
        Step(simulation, hunter, ability: AbilityKind.RevealPulse);
        // The practice's camera starts at yaw -pi/2, looking along +X (GameRoot.DoorContact.cs).
        Step(simulation, hunter, ability: AbilityKind.ShadowDash, aim: Vector2.UnitX);
        // Once hunting, both abilities enter cooldown after use.
        Assert.True(hunter.Cooldowns[AbilityKind.RevealPulse] > 0f);
        Assert.True(hunter.Cooldowns[AbilityKind.ShadowDash] > 0f);
    }

    [Fact]
    public void The_ritual_tutorial_is_won_by_carrying_the_bell_holding_the_circle_and_leaving()
    {
        var (simulation, local) = StartRitualTutorial();
        var state = simulation.State;
        var ritual = state.Ritual!;
        // The tutorial starts already in the hunting phase.
        Assert.Equal((MatchMode.Ritual, RoundPhase.Hunting), (state.MatchMode, state.Phase));
        // A ritual-tutorial simulation rejects an added bot survivor.
        Assert.Throws<InvalidOperationException>(() => new GameSimulation(new GameConfig { RitualTutorial = true }).AddActor("Bot", Team.Hider, true));

        var bell = Assert.Single(ritual.Relics);
        WalkTo(simulation, local, bell.Position, 1f);
        Step(simulation, local, interact: true);
        Assert.Equal(local.Id, bell.CarrierId);
        WalkTo(simulation, local, ritual.AnchorPosition, 1f);
        Step(simulation, local, interact: true);
        Assert.True(bell.Delivered);
        // Steps one tick past the required holdout count, so the exit has time to unlock.
        for (var tick = 0; tick <= ritual.HoldoutRequiredTicks; tick++) Step(simulation, local);
        Assert.True(ritual.ExitUnlocked);
        // Walking 0.5 units past the exit on X ends the round with the player escaped.
        WalkTo(simulation, local, ritual.ExitPosition + new Vector2(0.5f, 0f), 0.2f);
        Assert.Equal(RoundPhase.HidersWon, state.Phase);
        Assert.Equal(ActorCondition.Escaped, local.Condition);
    }

    [Fact]
    public void A_case_companion_takes_follow_hold_and_operate_orders()
    {
        // GameRoot.BenchmarkDiagnostics.cs TryQueueBotOrder queues the order; the next tick carries it as the command's teamwork.
        var (simulation, local) = StartLocalMatch(MatchMode.Case, AiDifficulty.Normal, null, new SoloSetup(CaseCompanion: true), 3);
        var state = simulation.State;
        // The companion is the only bot survivor.
        var mara = Assert.Single(state.Actors.Values, actor => actor.Team == Team.Hider && actor.IsBot);
        // The order goes to a companion in view, out of hiding.
        for (var tick = 0; tick < 90 * simulation.Config.TickRate && (state.Phase == RoundPhase.Hiding || mara.HiddenSpotId is not null); tick++)
            Step(simulation, local);

        string Order(TeamworkAction order)
        {
            local.Floor = mara.Floor;
            // Placing the player 0.1 units from the companion keeps it within reach of the order.
            local.Position = mara.Position + new Vector2(0.1f, 0f);
            // Exactly one teamwork incident must come out of the ordering tick; its detail text is
            // returned.
            return Assert.Single(Step(simulation, local, teamwork: order), incident => incident.Kind == IncidentKind.Teamwork).Detail;
        }
        Assert.Equal("Mara will follow you.", Order(TeamworkAction.BotFollow));
        Assert.Equal("Mara will hold here.", Order(TeamworkAction.BotHold));
        Assert.StartsWith("Mara will operate ", Order(TeamworkAction.BotInteract));

        // A fright ends a hold order, and Mara goes back to her own plans.
        Order(TeamworkAction.BotHold);
        var anchor = mara.Position;
        mara.Condition = ActorCondition.Frightened;
        // Steps for at most one second, stopping as soon as the companion leaves its hold anchor.
        for (var tick = 0; tick < simulation.Config.TickRate && mara.Position == anchor; tick++) Step(simulation, local);
        Assert.NotEqual(anchor, mara.Position);
    }
}
