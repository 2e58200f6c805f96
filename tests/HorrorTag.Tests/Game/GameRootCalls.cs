/*
 * Rebuilds the Core side of the client's match setup so tests can start the same rounds the game
 * starts. StartLocalMatch resolves map, seed, difficulty and hunters from the mode, an optional
 * case challenge and the solo setup. It then builds a GameConfig, adds the local actor, the bot
 * hiders and the hunters, and calls StartRound before returning. The practice and tutorial
 * starters do the same with fixed configs. Step and WalkTo then drive the returned local actor,
 * numbering each command one above its last sequence and aiming along the move unless told
 * otherwise.
 */
using System.Numerics;
using HorrorTag.Core;

namespace HorrorTag.Tests.Game;

/// <summary>The solo setup's choices that GameRoot.StartLocalMatch reads from its fields.</summary>
sealed record SoloSetup(HouseStyle? Map = null, HunterArchetype? Hunter = null, bool PlayAsHunter = false, int HunterCount = 1,
    bool RandomRoster = false, bool CaseCompanion = false, int TagRound = 0, float HunterSpeed = 1f);

/// <summary>
/// The Core calls the Godot client makes to start its local matches, copied from GameRoot
/// (HorrorTag.Godot/src), which cannot run here; the engine parts are left out.
/// </summary>
static class GameRootCalls
{
    /// <summary>GameRoot.NodeLifecycle.cs StartLocalMatch; <paramref name="baseSeed"/> is its random or HORROR_TAG_SEED seed.</summary>
    public static (GameSimulation Simulation, ActorState Local) StartLocalMatch(MatchMode mode, AiDifficulty difficulty,
        CaseChallenge? challenge, SoloSetup setup, int baseSeed, bool caseMapStarted = false)
    {
        var caseMode = mode == MatchMode.Case;
        // The schedule lookup happens only in Case mode. Style, seed and difficulty below read the
        // passed challenge directly, so they still apply when this lookup gives null.
        var caseChallenge = caseMode && challenge != null ? CaseSchedule.Find(challenge.Id) : null;
        // The map pick draws from its own Random built from the base seed, so it does not consume
        // the hunter draws made from hunterRandom.
        var style = challenge?.Style ?? MatchSelection.ResolveMap(setup.Map, new Random(baseSeed ^ 0x4D5A3D0));
        // The seed comes from the challenge first. Failing that, Case mode uses the style's first
        // case seed until the case map has started, and any other match uses the base seed; a Tag
        // match with base seed 8 plays on seed 8.
        var seed = challenge?.Seed ?? (caseMode && !caseMapStarted ? CaseMapRules.FirstSeed(style) : baseSeed);
        difficulty = challenge?.Difficulty ?? difficulty;
        Random hunterRandom = new(seed);
        // In Case mode the hunter comes from the scheduled entry or else the style's case hunter.
        // Otherwise it is resolved from the setup, possibly drawing from hunterRandom.
        var firstHunter = caseMode
            ? caseChallenge?.Hunter ?? CaseMapRules.Hunter(style)
            : MatchSelection.ResolveHunter(setup.Hunter, hunterRandom);
        // Case mode always has exactly one hunter. The companion hider is allowed only in Case
        // mode without a challenge.
        var hunterCount = caseMode ? 1 : setup.HunterCount;
        var companion = caseMode && challenge == null && setup.CaseCompanion;
        // Rounds last 720 s for Escape and Case, 1080 s for Ritual and 360 s otherwise. Only Tag
        // rotates its modifier by TagRound, and a solo case lets the player release themselves
        // unless a companion is present.
        var simulation = new GameSimulation(new GameConfig
        {
            Seed = seed, ProceduralHouses = true, HouseWidth = 40, HouseHeight = 28,
            Style = style, MatchMode = mode,
            HidingTimeSeconds = 10,
            RoundTimeSeconds = mode == MatchMode.Escape ? 720 : mode == MatchMode.Case ? 720 : mode == MatchMode.Ritual ? 1080 : 360,
            SurvivalMissions = mode is MatchMode.Escape or MatchMode.Ritual,
            Modifier = mode == MatchMode.Tag ? RoundModifiers.TagRotation(setup.TagRound) : RoundModifier.Standard,
            CaseSoloSelfRelease = caseMode && !companion,
            CaseChallengeId = caseChallenge?.Id,
            HunterSpeedMultiplier = caseMode ? 1f : setup.HunterSpeed
        });
        ActorState local;
        // Playing as hunter is ignored in Case mode. As hunter, the local actor takes the first
        // archetype, three bot hiders join, and any extra hunters fill slots from 1 upward.
        if (setup.PlayAsHunter && !caseMode)
        {
            local = simulation.AddActor("You", Team.Haunted, false, difficulty, firstHunter);
            foreach (var name in new[] { "Mara", "Noah", "Iris" }) simulation.AddActor(name, Team.Hider, true, difficulty);
            for (var slot = 1; slot < hunterCount; slot++)
                AddHunter(HunterForSlot(firstHunter, slot, hunterRandom, setup.RandomRoster));
        }
        else
        {
            local = simulation.AddActor("You", Team.Hider, false, difficulty);
            if (!caseMode || companion) simulation.AddActor("Mara", Team.Hider, true, difficulty);
            // As hider, slots start at 0, and HunterForSlot returns the first archetype for slot
            // 0, so the first bot hunter is the resolved pick.
            for (var slot = 0; slot < hunterCount; slot++)
                AddHunter(caseMode ? firstHunter : HunterForSlot(firstHunter, slot, hunterRandom, setup.RandomRoster));
        }
        simulation.StartRound();
        return (simulation, local);

        // Bot hunters are named by their profile's title and play at the match difficulty.
        void AddHunter(HunterArchetype hunter) =>
            simulation.AddActor(HunterProfile.For(hunter).Title, Team.Haunted, true, difficulty, hunter);
    }

    /// <summary>GameRoot.NodeLifecycle.cs HunterForSlot.</summary>
    static HunterArchetype HunterForSlot(HunterArchetype first, int slot, Random random, bool randomRoster)
    {
        // Without a random roster, later slots step through the enum order from the first
        // archetype and wrap around. With four archetypes and the first at index 3, slot 1 would
        // give index 0.
        if (slot == 0) return first;
        var roster = Enum.GetValues<HunterArchetype>();
        return randomRoster ? MatchSelection.ResolveHunter(null, random) : roster[(Array.IndexOf(roster, first) + slot) % roster.Length];
    }

    /// <summary>GameRoot.PracticeMode.cs StartObservatoryPrologue: a short case that is not in the schedule.</summary>
    public static CaseChallenge Prologue { get; } = new("observatory-prologue-v1", "The Last Minute", HouseStyle.Observatory,
        CaseMapRules.FirstSeed(HouseStyle.Observatory), AiDifficulty.Normal, 0, 0, HunterArchetype.Wraith);

    /// <summary>GameRoot.PracticeMode.cs StartHunterPractice.</summary>
    public static (GameSimulation Simulation, ActorState Hunter) StartHunterPractice()
    {
        // A one-floor farmhouse on seed 1 with set hider speeds and a single bot hider; the local
        // actor is added first, as the hunter.
        var simulation = new GameSimulation(new GameConfig
        {
            MatchMode = MatchMode.Tag, SurvivalMissions = true, Style = HouseStyle.Farmhouse, MansionFloors = 1,
            ProceduralHouses = true, HouseWidth = 32, HouseHeight = 24, Seed = 1, HidingTimeSeconds = 2, RoundTimeSeconds = 180,
            HiderWalkSpeed = 2.6f, HiderSprintSpeed = 4.1f
        });
        var hunter = simulation.AddActor("You", Team.Haunted);
        simulation.AddActor("Mara", Team.Hider, true);
        simulation.StartRound();
        return (simulation, hunter);
    }

    /// <summary>GameRoot.NodeLifecycle.cs StartRitualTutorial.</summary>
    public static (GameSimulation Simulation, ActorState Local) StartRitualTutorial()
    {
        // Only RitualTutorial is set, so every other setting keeps its GameConfig default.
        var simulation = new GameSimulation(new GameConfig { RitualTutorial = true });
        var local = simulation.AddActor("You", Team.Hider, false);
        simulation.StartRound();
        return (simulation, local);
    }

    /// <summary>One tick of the local player's input as GameRoot.DoorContact.cs SimulateTick sends it.</summary>
    public static IReadOnlyList<WorldIncident> Step(GameSimulation simulation, ActorState local, Vector2 move = default,
        bool interact = false, AbilityKind? ability = null, TeamworkAction? teamwork = null, Vector2? aim = null) =>
        simulation.Step([new PlayerCommand(local.Id, local.LastCommandSequence + 1, move, false, interact, null, ability,
            aim ?? (move == default ? local.Facing : Vector2.Normalize(move)), Teamwork: teamwork)]);

    /// <summary>Walks the local player straight at a point until it stands within reach of it.</summary>
    public static void WalkTo(GameSimulation simulation, ActorState local, Vector2 target, float reach = 0.4f)
    {
        // WalkTo gives up after 60 seconds of ticks even if the target is not reached, so callers
        // should check the position. Each move is a unit vector while more than 1 m away, then the
        // raw offset, which shortens the last steps.
        for (var tick = 0; tick < 60 * simulation.Config.TickRate && Vector2.Distance(local.Position, target) > reach; tick++)
        {
            var toward = target - local.Position;
            Step(simulation, local, toward.Length() > 1f ? Vector2.Normalize(toward) : toward);
        }
    }
}
