/*
 * Holds the mutable state of props that can be carried or thrown, and the rules for picking one
 * up. A prop counts as carried when CarrierId is set, and as airborne when it is not carried but
 * has any horizontal or vertical velocity. FindReachable skips props that are carried, airborne or
 * on another floor. It then keeps the nearest one within Reach that the actor can see and that has
 * no closed door in the way. HeldProp finds an actor's prop by scanning every prop for a matching
 * CarrierId.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Small physical object that can be carried or thrown.</summary>
public sealed class LoosePropState
{
    public required int Id { get; init; }
    public required LoosePropKind Kind { get; init; }
    public required int SpawnFloor { get; init; }
    public required Vector2 SpawnPosition { get; init; }
    public required int Floor { get; set; }
    public required Vector2 Position { get; set; }
    public required float Height { get; set; }
    public Vector2 Velocity { get; set; }
    public float VerticalVelocity { get; set; }
    public Guid? CarrierId { get; set; }
    public Guid? ThrowerId { get; set; }

    /// <summary>
    /// A carried prop is never airborne, even with leftover velocity; an uncarried prop is at rest
    /// only when both velocities are exactly zero.
    /// </summary>
    public bool IsAirborne => CarrierId is null && (Velocity != Vector2.Zero || VerticalVelocity != 0f);

    /// <summary>
    /// MemberwiseClone is shallow, but every property here is a value type or a nullable value
    /// type, so the copy shares no mutable state.
    /// </summary>
    internal LoosePropState Clone() => (LoosePropState)MemberwiseClone();
}

public static class LoosePropRules
{
    public const int MaximumPerFloor = 2;
    public const int MaximumCount = 6;
    public const float CarrySpeedMultiplier = 0.88f;
    public const float Reach = 1.45f;
    public const float StaggerSeconds = 0.5f;
    public const float ImmunitySeconds = 8f;
    public const float MaximumPitch = MathF.PI / 2f;
    public const float MinimumPitch = -MathF.PI / 2f;
    public const float CeilingHeight = 3.46f;
    public const float ImpactSoundRange = 24f;

    /// <summary>Physical collision radius of a loose prop.</summary>
    public static float Radius(LoosePropKind kind) => kind switch
    {
        LoosePropKind.Bottle => 0.075f,
        LoosePropKind.Brick => 0.115f,
        _ => 0.105f
    };

    /// <summary>
    /// NaN and infinities fail float.IsFinite; any other pitch must lie between straight down and
    /// straight up, −π/2 to π/2 inclusive.
    /// </summary>
    public static bool IsValidThrowPitch(float pitch) =>
        float.IsFinite(pitch) && pitch >= MinimumPitch && pitch <= MaximumPitch;

    /// <summary>
    /// Returns the first prop carried by the actor, or null; if several match, the order of
    /// state.LooseProps decides which one is returned.
    /// </summary>
    public static LoosePropState? HeldProp(GameState state, Guid actorId)
    {
        foreach (var prop in state.LooseProps)
            if (prop.CarrierId == actorId) return prop;
        return null;
    }

    public static LoosePropState? FindReachable(GameState state, ActorState actor, bool allowNpc = false)
    {
        // An actor that cannot handle props, is more than 0.2 above the floor, or already holds a
        // prop or relic can reach nothing.
        if (!CanHandle(state, actor, allowNpc) || actor.VerticalPosition > 0.2f || HeldProp(state, actor.Id) is not null
            || RitualRules.HeldRelic(state, actor.Id) is not null) return null;
        LoosePropState? best = null;
        // Starting at Reach squared (about 2.10) caps candidates without a square root, and each
        // accepted prop tightens the bound.
        float bestDistance = Reach * Reach;
        foreach (var prop in state.LooseProps)
        {
            if (prop.CarrierId is not null || prop.IsAirborne || prop.Floor != actor.Floor) continue;
            float distance = Vector2.DistanceSquared(actor.Position, prop.Position);
            // On an exact distance tie the lower Id wins. Distance is tested before the costlier
            // sight and door checks.
            if (distance > bestDistance || (distance == bestDistance && best is not null && best.Id < prop.Id)) continue;
            if (!HouseGeometry.HasLineOfSight(state.House, prop.Floor, actor.Position, prop.Position, actor.IsCrouching)
                || HouseGeometry.CrossesClosedDoor(state.House, prop.Floor, actor.Position, prop.Position)) continue;
            best = prop;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>
    /// True only during Hiding or Hunting, for a hider that can act, is not hidden or falling, has
    /// no WraithCling and is in no door or fuse puzzle; bots also need allowNpc.
    /// </summary>
    internal static bool CanHandle(GameState state, ActorState actor, bool allowNpc = false) =>
        state.Phase is RoundPhase.Hiding or RoundPhase.Hunting
        && actor.Team == Team.Hider
        && (allowNpc || !actor.IsBot)
        && actor.CanAct
        && actor.HiddenSpotId is null
        && !actor.IsInFallSequence
        && actor.WraithCling is null
        && actor.DoorPuzzleId is null
        && actor.FusePuzzleFloor is null;
}
