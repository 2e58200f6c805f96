/*
 * Runs whole simulated rounds to check match behaviour: a tag round with bots reaching a result, a
 * hunter bot not flapping doors, bot hiders fetching relics, and a thrown prop stunning the
 * hunter. Each test builds a GameSimulation from a GameConfig, adds actors, calls StartRound, and
 * then advances it with Step, passing that tick's player commands. The tests read and sometimes
 * set actor and prop state directly between steps.
 */
using System.Numerics;
using HorrorTag.Core;
using Xunit;

namespace HorrorTag.Tests.Core;

public class MatchTests
{
    [Fact]
    public void A_tag_round_with_bots_runs_from_hiding_to_a_result()
    {
        var sim = new GameSimulation(new GameConfig { Seed = 7, HidingTimeSeconds = 2f, RoundTimeSeconds = 30f });
        var hider = sim.AddActor("Player", Team.Hider);
        sim.AddActor("Bot hider", Team.Hider, isBot: true);
        var hunter = sim.AddActor("Bot hunter", Team.Haunted, isBot: true);
        sim.StartRound();
        Assert.Equal(RoundPhase.Hiding, sim.State.Phase);
        var start = sim.State.Actors[hider.Id].Position;
        var hunterStart = sim.State.Actors[hunter.Id].Position;

        // Command sequence numbers start at 1 and rise by one each tick through the pre-increment
        // below.
        uint sequence = 0;
        // The loop is capped at 40 seconds of ticks and stops as soon as the phase leaves Hiding
        // or Hunting. With 2 s of hiding and a 30 s round, the result should come before the cap.
        for (var tick = 0; tick < 40 * sim.Config.TickRate && sim.State.Phase is RoundPhase.Hiding or RoundPhase.Hunting; tick++)
            sim.Step([new PlayerCommand(hider.Id, ++sequence, new Vector2(1f, 0f), false, false, null, null, new Vector2(1f, 0f))]);

        Assert.NotEqual(start, sim.State.Actors[hider.Id].Position);
        // The bot hunter goes looking once the hunt begins.
        Assert.NotEqual(hunterStart, sim.State.Actors[hunter.Id].Position);
        // Either win phase passes; the test only checks that the round reached a result.
        Assert.True(sim.State.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon);
    }

    [Fact]
    public void A_moving_hunter_bot_does_not_shut_the_door_it_has_just_opened()
    {
        var sim = new GameSimulation(new GameConfig { Seed = 1000, ProceduralHouses = true, HouseWidth = 40, HouseHeight = 28, HidingTimeSeconds = 10f, RoundTimeSeconds = 60f });
        var hider = sim.AddActor("You", Team.Hider);
        sim.AddActor("Bot hunter", Team.Haunted, isBot: true);
        sim.StartRound();
        var doors = sim.State.House.Doors.Values;
        // Maps each door id to the tick it was last seen opening. It must end non-empty, so the
        // flap check actually ran on at least one opened door.
        var openedAt = new Dictionary<int, int>();
        uint sequence = 0;
        while (sim.State.Phase is RoundPhase.Hiding or RoundPhase.Hunting)
        {
            // Open doors are snapshotted before each step so the loop after it can tell which
            // doors opened or shut during that tick.
            var wasOpen = doors.Where(door => door.IsOpen).Select(door => door.Id).ToHashSet();
            sim.Step([new PlayerCommand(hider.Id, ++sequence, Vector2.Zero, false, false, null, null, hider.Facing)]);
            foreach (var door in doors)
            {
                // A reopening overwrites the stored tick, so the one-second window is measured
                // from the latest opening. A closing more than TickRate ticks later is allowed.
                if (!wasOpen.Contains(door.Id) && door.IsOpen) openedAt[door.Id] = sim.State.Tick;
                // Only the hunter moves, so a door shut within a second of opening was flapped by it.
                Assert.False(wasOpen.Contains(door.Id) && !door.IsOpen && openedAt.TryGetValue(door.Id, out var opened)
                    && sim.State.Tick - opened <= sim.Config.TickRate);
            }
        }
        Assert.NotEmpty(openedAt);
    }

    [Fact]
    public void Bot_hiders_in_a_ritual_round_pick_up_a_relic_instead_of_waiting_empty_handed_at_the_altar()
    {
        // One second of hiding lets the bots start almost at once. The 120 s round outlasts the 30
        // s loop cap below, so the round cannot end by time first.
        var sim = new GameSimulation(new GameConfig { MatchMode = MatchMode.Ritual, ProceduralHouses = true, Seed = 77, HidingTimeSeconds = 1f, RoundTimeSeconds = 120f });
        sim.AddActor("Bot one", Team.Hider, isBot: true);
        sim.AddActor("Bot two", Team.Hider, isBot: true);
        sim.AddActor("Hunter", Team.Haunted);
        sim.StartRound();
        var relics = sim.State.Ritual!.Relics;
        // Only the bots can carry relics; the human hunter stands still.
        for (var tick = 0; tick < 30 * sim.Config.TickRate && !relics.Any(relic => relic.CarrierId is not null || relic.Delivered); tick++)
            sim.Step([]);
        Assert.Contains(relics, relic => relic.CarrierId is not null || relic.Delivered);
    }

    [Fact]
    public void A_prop_thrown_at_the_hunter_staggers_him()
    {
        var sim = new GameSimulation(new GameConfig { ProceduralHouses = true, Seed = 7, HidingTimeSeconds = 1f });
        var hider = sim.AddActor("Player", Team.Hider);
        var hunter = sim.AddActor("Hunter", Team.Haunted);
        sim.StartRound();
        while (sim.State.Phase == RoundPhase.Hiding) sim.Step([]);
        // First throws if no loose prop lies on the hider's floor, so this seed must provide one
        // there.
        var prop = sim.State.LooseProps.First(candidate => candidate.Floor == hider.Floor);
        // Placing the hider on the prop puts it within reach, so the interact flag in the next
        // command picks it up.
        hider.Position = prop.Position;
        sim.Step([new PlayerCommand(hider.Id, 1, Vector2.Zero, false, true, null, null, Vector2.UnitX)]);
        Assert.Equal(hider.Id, prop.CarrierId);
        // The hunter stands 2.5 m off, towards the middle of the room.
        var aim = Vector2.Normalize(HouseGeometry.FindRoom(sim.State.House, hider.Floor, hider.Position)!.Center - hider.Position);
        hunter.Position = hider.Position + aim * 2.5f;
        // The throw goes along the aim toward the hunter. The five empty ticks after it give the
        // prop time to reach him before the stun is checked.
        sim.Step([new PlayerCommand(hider.Id, 2, Vector2.Zero, false, false, null, null, aim, ThrowProp: true)]);
        for (var tick = 0; tick < 5; tick++) sim.Step([]);
        Assert.Equal(ActorCondition.Stunned, hunter.Condition);
    }
}
