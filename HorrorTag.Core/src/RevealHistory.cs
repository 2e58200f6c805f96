/*
 * Keeps short-lived sounds that a hunter can turn into a rough direction. Hider movement stores at
 * most one footstep per actor, overwriting the last, while decoys go into a list capped at
 * sixteen. Both kinds expire at a tick computed from seconds times the tick rate. FindClue scans
 * the live samples on the hunter's floor, propagates each through the house, and returns the
 * strongest one, snapped to one of eight bearings.
 */
using System.Numerics;

namespace HorrorTag.Core;

internal sealed class RevealHistory
{
    const float FootstepMemorySeconds = 0.70f;
    const float DecoyMemorySeconds = 2.25f;
    const int MaximumDecoys = 16;
    /// <summary>
    /// Keyed by actor id, so a newer step replaces that hider's older one.
    /// </summary>
    readonly Dictionary<Guid, SoundSample> _footsteps = new();
    readonly List<SoundSample> _decoys = new();
    readonly int _tickRate;

    public RevealHistory(int tickRate) => _tickRate = tickRate;

    internal void RecordMovement(
        GameState state,
        ActorState actor,
        Vector2 previousPosition,
        int previousFloor)
    {
        // This skips hiders who are crouching, hidden, higher than 0.2, changing floor, or moving
        // less than 0.05 (0.0025 squared). It also skips everything outside the hunting phase.
        if (state.Phase != RoundPhase.Hunting ||
            actor.Team != Team.Hider ||
            actor.IsCrouching ||
            actor.HiddenSpotId is not null ||
            actor.VerticalPosition > 0.2f ||
            actor.Floor != previousFloor ||
            Vector2.DistanceSquared(previousPosition, actor.Position) < 0.0025f)
            return;

        // A carpet walk shrinks the range from 7.5 to 5.7.
        var range = actor.IsSprinting ? 13.5f : 7.5f;
        if (AcousticRules.SurfaceAt(state.House, actor.Floor, actor.Position) ==
            AcousticSurface.Carpet)
            range *= 0.76f;

        // At a tick rate of 20, a step is remembered for 14 ticks.
        _footsteps[actor.Id] = new SoundSample(
            actor.Position,
            actor.Floor,
            state.Tick + (int)MathF.Ceiling(FootstepMemorySeconds * _tickRate),
            range);
    }

    internal void RecordDecoy(GameState state, Vector2 position, int floor)
    {
        // Expired decoys are pruned first, so the oldest live decoy at index 0 is evicted only
        // when sixteen are still live.
        _decoys.RemoveAll(decoy => decoy.ExpiresAtTick <= state.Tick);
        if (_decoys.Count == MaximumDecoys) _decoys.RemoveAt(0);
        _decoys.Add(new SoundSample(
            position,
            floor,
            state.Tick + (int)MathF.Ceiling(DecoyMemorySeconds * _tickRate),
            16f));
    }

    internal RevealClue? FindClue(GameState state, ActorState hunter)
    {
        var hearing = HunterProfile.For(hunter.HunterArchetype).HearingMultiplier;
        RevealClue? clue = null;
        float strongest = 0f;
        const int bearingCount = 8;

        // Decoys are weighed first. Because only a strictly stronger sample replaces the clue, a
        // decoy beats a tied footstep.
        foreach (var sample in _decoys) Consider(sample, isDecoy: true);
        foreach (var (actorId, sample) in _footsteps)
        {
            // Footsteps of actors gone, switched team, escaped or captured are ignored.
            var actorIsCurrentHider = state.Actors.TryGetValue(actorId, out var actor) &&
                actor.Team == Team.Hider &&
                actor.Condition is not (ActorCondition.Escaped or ActorCondition.Captured);
            if (actorIsCurrentHider) Consider(sample, isDecoy: false);
        }
        return clue;

        void Consider(SoundSample sample, bool isDecoy)
        {
            if (sample.ExpiresAtTick <= state.Tick || sample.Floor != hunter.Floor) return;

            var audibleRange = sample.Range * hearing;
            var separation = sample.Position - hunter.Position;
            var distanceSquared = separation.LengthSquared();
            // This drops samples that are practically on top of the hunter or beyond the
            // hearing-scaled range.
            if (distanceSquared < 0.0001f || distanceSquared >= audibleRange * audibleRange) return;

            var sound = AcousticRules.Propagation(
                state.House,
                hunter.Floor,
                hunter.Position,
                sample.Floor,
                sample.Position,
                audibleRange);
            // This is the range left over after propagation. For example, a range of 7.5 with a
            // hearing multiplier of 1.2 gives 9, and an effective distance of 4 leaves 5.
            var perceivedRange = audibleRange - sound.EffectiveDistance;
            if (!sound.IsAudible || perceivedRange <= strongest) return;

            strongest = perceivedRange;
            var angle = MathF.Atan2(separation.Y, separation.X);
            var step = MathF.PI * 2f / bearingCount;
            // The angle is snapped to the nearest 45 degrees, so a direction 30 degrees from the
            // hunter reports 45.
            var bucketAngle = MathF.Round(angle / step) * step;
            clue = new RevealClue(
                new Vector2(MathF.Cos(bucketAngle), MathF.Sin(bucketAngle)),
                isDecoy);
        }
    }

    internal void Clear()
    {
        _footsteps.Clear();
        _decoys.Clear();
    }

    readonly record struct SoundSample(
        Vector2 Position,
        int Floor,
        int ExpiresAtTick,
        float Range);
}

internal readonly record struct RevealClue(Vector2 Bearing, bool IsDecoy);
