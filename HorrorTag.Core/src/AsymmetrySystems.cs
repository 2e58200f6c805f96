/*
 * Fixed tuning tables turn difficulty and hunter enum values into numbers, and the gaze lock rules
 * decide when a Porcelain Doll hunter and a hider are looking at each other. FindTarget picks a
 * new hider to lock onto, CanMaintain rechecks a lock already held against the hunter's current
 * facing, and IsSlowed reads the lock ticks stored on the hider. A gaze only counts when both
 * sides look at each other: the hunter's aim points at the hider, the hider faces the doll on the
 * same floor, there is line of sight, and no closed door lies between them. HasCoordinatedCounter
 * asks whether a second human hider watches the doll from a clearly different bearing.
 */
using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public sealed record DifficultyProfile(
    float ThinkInterval,
    float HearingRadius,
    float SightRadius,
    float AimError,
    float ReactionDelay,
    float HunterSpeedMultiplier,
    float IncidentChance)
{
    /// <summary>
    /// Arguments follow the record's parameter order; for example, Normal gives ThinkInterval 0.40
    /// and HearingRadius 11. An undefined enum value, such as a cast integer, throws.
    /// </summary>
    public static DifficultyProfile For(AiDifficulty difficulty) => difficulty switch
    {
        AiDifficulty.Easy => new DifficultyProfile(0.75f, 7f, 6f, 0.40f, 0.80f, 0.85f, 0.25f),
        AiDifficulty.Normal => new DifficultyProfile(0.40f, 11f, 9f, 0.22f, 0.35f, 1.00f, 0.50f),
        AiDifficulty.Hard => new DifficultyProfile(0.20f, 15f, 12f, 0.10f, 0.15f, 1.12f, 0.75f),
        AiDifficulty.Nightmare => new DifficultyProfile(0.10f, 21f, 16f, 0.02f, 0.05f, 1.25f, 1.00f),
        _ => throw new ArgumentOutOfRangeException(nameof(difficulty))
    };
}

public sealed record HunterProfile(
    string Title,
    float SpeedMultiplier,
    float HearingMultiplier,
    float SightMultiplier,
    float FearAuraPerSecond,
    string Description)
{
    /// <summary>
    /// Any archetype not listed here throws, so each new archetype needs its own case.
    /// </summary>
    public static HunterProfile For(HunterArchetype archetype) => archetype switch
    {
        HunterArchetype.Caretaker => new("The Caretaker", 1.0f, 1.15f, 1.0f, 0f,
            "Balanced tracker. Hears careless footsteps and seals escape routes."),
        HunterArchetype.Wraith => new("The Wraith", 1.18f, 0.9f, 1.1f, 0f,
            "Wall-crawling ambusher. Circles prey, crosses ceilings, then shadow dashes."),
        HunterArchetype.Poltergeist => new("The Poltergeist", 0.92f, 1.3f, 0.85f, 1.5f,
            "Noisy controller. Orbits prey, slams routes shut, and hunts by sound."),
        HunterArchetype.PorcelainDoll => new("The Porcelain Doll", 0.78f, 0.8f, 1.4f, 5f,
            "Stop-motion stalker. Freezes under direct gaze, then rushes when unseen."),
        HunterArchetype.Mourner => new("The Mourner", 0.96f, 1.02f, 0.94f, 2f,
            "A veiled stalker that follows the last eight seconds of a runner's trail."),
        _ => throw new ArgumentOutOfRangeException(nameof(archetype))
    };
}

/// <summary>The Porcelain Doll's signature hold: long, readable, and mutual.</summary>
public static class GazeLockRules
{
    public const float WarningSeconds = 1.05f;
    public const float HoldSeconds = 1.65f;
    public const float MovementMultiplier = 0.66f;
    public const float Reach = 7.5f;
    /// <summary>
    /// Kept squared so it can be compared with DistanceSquared without a square root; hiders closer
    /// than 2.3 units cannot become targets.
    /// </summary>
    private const float MinDistanceSquared = 2.3f * 2.3f;
    private const float MinimumHelperAimDot = 0.85f;
    /// <summary>
    /// Cosine limit between the two bearings from the doll, so a helper must stand at least about
    /// 20 degrees away from the target's bearing.
    /// </summary>
    private const float MaximumSharedAngleDot = 0.94f;

    /// <summary>
    /// The ready tick is inclusive and the until tick exclusive: with ready 100 and until 150, the
    /// hider is slowed on ticks 100 through 149.
    /// </summary>
    public static bool IsSlowed(int tick, ActorState actor) => actor.GazeLockSourceId is not null
        && actor.GazeLockReadyTick <= tick && actor.GazeLockUntilTick > tick;

    public static ActorState? FindTarget(GameState state, ActorState hunter, Vector2 aim)
    {
        // Returns null if this doll already holds a lock on any actor, so FindTarget never starts
        // a second lock for the same doll.
        if (state.Phase != RoundPhase.Hunting || !CanUseGaze(state, hunter)
            || state.Actors.Values.Any(hider => hider.GazeLockSourceId == hunter.Id)) return null;
        // The nearest qualifying hider wins, and Id breaks ties so the result does not depend on
        // dictionary order.
        return state.Actors.Values.Where(hider => hider.GazeLockSourceId is null
                && Vector2.DistanceSquared(hunter.Position, hider.Position) >= MinDistanceSquared
                && MeetsGaze(state, hunter, hider, aim))
            .OrderBy(hider => Vector2.DistanceSquared(hunter.Position, hider.Position))
            .ThenBy(hider => hider.Id).FirstOrDefault();
    }

    /// <summary>
    /// Uses the hunter's stored Facing rather than a fresh aim, and fails if the source actor is no
    /// longer in Actors.
    /// </summary>
    public static bool CanMaintain(GameState state, ActorState hider) =>
        hider.GazeLockSourceId is { } sourceId
        && state.Actors.TryGetValue(sourceId, out var hunter)
        && CanUseGaze(state, hunter) && MeetsGaze(state, hunter, hider, hunter.Facing);

    /// <summary>
    /// Bots never count as watchers; the helper must also pass the hider checks in LooksAtDoll.
    /// </summary>
    public static bool IsWatchingDoll(GameState state, ActorState survivor, ActorState doll) =>
        !survivor.IsBot && CanUseGaze(state, doll)
        && LooksAtDoll(state, doll, survivor, MinimumHelperAimDot);

    internal static bool HasCoordinatedCounter(GameState state, ActorState target, ActorState doll)
    {
        var targetBearing = Vector2.Normalize(target.Position - doll.Position);
        // The target itself is excluded, so the counter needs a different watcher.
        return state.Actors.Values.Any(helper => helper.Id != target.Id
            && IsWatchingDoll(state, helper, doll)
            && Vector2.Dot(targetBearing, Vector2.Normalize(helper.Position - doll.Position))
                <= MaximumSharedAngleDot);
    }

    private static bool CanUseGaze(GameState state, ActorState hunter) => hunter.Team == Team.Haunted
        && hunter.HunterArchetype == HunterArchetype.PorcelainDoll && hunter.CanAct
        && hunter.CanSeeAt(state.Tick) && !hunter.IsInFallSequence;

    /// <summary>
    /// A 0.7 threshold applies in both directions: the hunter toward the hider and the hider toward
    /// the doll.
    /// </summary>
    private static bool MeetsGaze(GameState state, ActorState hunter, ActorState hider, Vector2 hunterAim) =>
        HunterSignatureAim.PointsAt(hunter, hunterAim, hider.Position, Reach, 0.7f)
        && LooksAtDoll(state, hunter, hider, 0.7f);

    /// <summary>
    /// Hidden, falling, airborne-blind or incapacitated hiders, and hiders on other floors, never
    /// count as looking at the doll.
    /// </summary>
    private static bool LooksAtDoll(GameState state, ActorState hunter, ActorState hider, float minimumAimDot) =>
        hider.Team == Team.Hider && hider.Floor == hunter.Floor && hider.CanAct
        && hider.CanSeeAt(state.Tick) && !hider.IsInFallSequence && hider.HiddenSpotId is null
        && HunterSignatureAim.PointsAt(hider, hider.Facing, hunter.Position, Reach, minimumAimDot)
        && HouseGeometry.HasLineOfSight(state.House, hunter.Floor, hunter.Position, hider.Position, false)
        && !HouseGeometry.CrossesClosedDoor(state.House, hunter.Floor, hunter.Position, hider.Position);
}
