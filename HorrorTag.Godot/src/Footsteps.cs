/*
 * Turns a stream of one actor's simulation snapshots into footstep timing and sample choice. Each
 * frame, Observe compares the snapshot with the remembered floor, position, team, hiding spot and
 * suppression flag. It returns Discontinuous on any jump, Suppressed or Airborne when no step
 * should play, and Active with the distance travelled otherwise. Accumulate turns travelled
 * distance into stride crossings. TakeVoiceIndex, NextVariant and AdvanceSequence pick which voice
 * and sample a step uses. Reset runs on the first Observe and clears stride, voice and variant
 * state.
 */
using System;
using System.Numerics;
using HorrorTag.Core;

namespace HorrorTag.Godot;

/// <summary>
/// Joins each coarse player state to simulation time. Audio can only wait for
/// the authoritative interval to arrive; it never extrapolates into another cue.
/// </summary>
internal sealed class FootstepPlaybackState
{
    public const float GroundedHeight = 0.025f;
    private const float RestartDelay = 0.16f;
    private const float MinimumContinuousTravel = 0.9f;

    private Vector2 _lastPosition;
    private int _lastFloor;
    private Team _lastTeam;
    private int? _lastHiddenSpotId;
    private bool _suppressed;
    private bool _initialized;
    /// <summary>
    /// Starting at RestartDelay makes the first Accumulate call count as a restart from standing
    /// still.
    /// </summary>
    private float _stillSeconds = RestartDelay;
    private float _travel;
    private bool _wasAirborne;
    private int _voiceIndex;
    private int _lastVariant = -1;

    public int Sequence { get; private set; }

    public void Reset(ActorState actor)
    {
        Remember(actor, ShouldSuppress(actor));
        _initialized = true;
        _travel = 0;
        _stillSeconds = RestartDelay;
        _wasAirborne = actor.VerticalPosition > GroundedHeight;
        Sequence = 0;
        _voiceIndex = 0;
        _lastVariant = -1;
    }

    public FootstepMotion Observe(
        ActorState actor,
        HouseState house,
        GameConfig config,
        float delta)
    {
        if (!_initialized)
        {
            Reset(actor);
            return FootstepMotion.Discontinuous;
        }

        var floorChanged = actor.Floor != _lastFloor;
        // A floor change only stays continuous when it is not a fall and the stair rules report a
        // landing crossing between the old and new positions.
        var legitimateStair = floorChanged
            && !actor.IsInFallSequence
            && StairContactRules.CrossedLanding(
                house, _lastFloor, _lastPosition, actor.Floor, actor.Position);
        var travelled = Vector2.Distance(actor.Position, _lastPosition);
        var airborne = actor.VerticalPosition > GroundedHeight;
        var suppressed = ShouldSuppress(actor);

        // A change in any of these means the actor teleported, switched role, or entered or left a
        // hiding spot, so stride progress from before cannot carry over.
        var discontinuous = (floorChanged && !legitimateStair)
            || actor.Team != _lastTeam
            || actor.HiddenSpotId != _lastHiddenSpotId
            || suppressed != _suppressed
            || travelled > ContinuousTravelLimit(config, delta);
        // State is stored before branching, so the next frame always compares against this frame,
        // even after a discontinuity.
        Remember(actor, suppressed);

        if (discontinuous)
        {
            ResetMotion(airborne);
            return FootstepMotion.Discontinuous;
        }

        if (suppressed)
        {
            ResetMotion(airborne);
            return FootstepMotion.Suppressed;
        }

        if (airborne)
        {
            _travel = 0;
            _wasAirborne = true;
            return FootstepMotion.Airborne;
        }

        // On the first grounded frame after being airborne, stride progress and still time both
        // restart from zero, and the result is flagged as a landing.
        var landed = _wasAirborne;
        _wasAirborne = false;
        if (landed)
        {
            _travel = 0;
            _stillSeconds = 0;
        }

        // Movement under a millimetre counts as standing still and builds up toward the restart
        // delay.
        if (travelled <= 0.001f)
        {
            _stillSeconds += delta;
            return new FootstepMotion(FootstepMotionKind.Active, landed, 0);
        }

        return new FootstepMotion(FootstepMotionKind.Active, landed, travelled);
    }

    public bool Accumulate(float travelled, float strideLength)
    {
        // After at least 0.16 s still, progress is primed to 48% of a stride. For example, with a
        // stride of 0.86 progress starts at 0.4128, so the first step falls after another 0.4472.
        if (_stillSeconds >= RestartDelay)
            _travel = strideLength * 0.48f;
        _stillSeconds = 0;
        _travel += travelled;
        if (_travel < strideLength)
            return false;

        // The remainder carries the overshoot forward. With a stride of 0.86 and progress of 1.0,
        // 0.14 remains. Only one step is reported per call.
        _travel %= strideLength;
        return true;
    }

    public int TakeVoiceIndex(int voiceCount)
    {
        if (voiceCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(voiceCount));
        var index = _voiceIndex;
        // Voices are handed out in round-robin order, wrapping at voiceCount.
        _voiceIndex = (_voiceIndex + 1) % voiceCount;
        return index;
    }

    public int NextVariant(int variantCount)
    {
        if (variantCount <= 1)
            return 0;

        // Wrapping arithmetic on Sequence, then folding the high bits into the low ones, gives the
        // same pseudo-random value for the same Sequence.
        var raw = unchecked(Sequence * 747796405 + -1403630843);
        var mixed = raw ^ (raw >>> 16);
        var hasRejection = _lastVariant >= 0 && _lastVariant < variantCount;
        var candidates = (uint)(variantCount - (hasRejection ? 1 : 0));
        var selected = (int)((uint)mixed % candidates);
        // The previous variant is left out of the pick, then indices at or above it shift up. With
        // 4 variants and last variant 2, a pick of 2 becomes 3, so the same variant never plays
        // twice in a row.
        if (hasRejection && selected >= _lastVariant)
            selected++;
        _lastVariant = selected;
        return selected;
    }

    public void AdvanceSequence()
    {
        Sequence++;
    }

    public static float SurvivorStride(ActorState actor, bool onStairs)
    {
        var baseline = actor.IsCrouching ? 0.54f : actor.IsSprinting ? 1.05f : 0.86f;
        if (!onStairs)
            return baseline;

        // On stairs the stride is capped at 0.56, so only walking and sprinting get shorter.
        return MathF.Min(baseline, 0.56f);
    }

    public static FootstepGait ResolveGait(ActorState actor)
    {
        if (actor.Team == Team.Haunted)
            return FootstepGait.Hunter;
        return actor.IsCrouching
            ? FootstepGait.Crouch
            : actor.IsSprinting ? FootstepGait.Sprint : FootstepGait.Walk;
    }

    private static bool ShouldSuppress(ActorState actor)
    {
        return actor.HiddenSpotId.HasValue || !actor.CanAct || actor.IsInFallSequence;
    }

    /// <summary>
    /// Accounts for the lowest supported clock plus a fast frame and captures
    /// normal pursuit within one press, while larger jumps still force the
    /// interval discontinuity.
    /// </summary>
    private static float ContinuousTravelLimit(GameConfig config, float delta)
    {
        const float headroomMultiplier = 2.2f;
        var fastestHorizontal = MathF.Max(config.HiderSprintSpeed, config.HunterSpeed * 1.5f);
        // The frame time is clamped between the fixed step and 0.5 s. The limit is never below
        // 0.9.
        var boundedDelta = Math.Clamp(delta, config.FixedDelta, 0.5f);
        return MathF.Max(
            MinimumContinuousTravel,
            fastestHorizontal * boundedDelta * headroomMultiplier);
    }

    private void Remember(ActorState actor, bool suppressed)
    {
        _lastPosition = actor.Position;
        _lastFloor = actor.Floor;
        _lastTeam = actor.Team;
        _lastHiddenSpotId = actor.HiddenSpotId;
        _suppressed = suppressed;
    }

    /// <summary>
    /// Priming still time to RestartDelay means the next movement starts from a half stride.
    /// </summary>
    private void ResetMotion(bool airborne)
    {
        _travel = 0;
        _stillSeconds = RestartDelay;
        _wasAirborne = airborne;
    }
}

internal readonly record struct FootstepMotion(
    FootstepMotionKind Kind,
    bool Landed,
    float Travelled)
{
    public static FootstepMotion Discontinuous =>
        new(FootstepMotionKind.Discontinuous, false, 0);

    public static FootstepMotion Suppressed =>
        new(FootstepMotionKind.Suppressed, false, 0);

    public static FootstepMotion Airborne =>
        new(FootstepMotionKind.Airborne, false, 0);
}

/// <summary>
/// What a footstep observation means for playback: Active carries a stride, the others play nothing.
/// </summary>
internal enum FootstepMotionKind
{
    Active,
    Discontinuous,
    Suppressed,
    Airborne,
}
