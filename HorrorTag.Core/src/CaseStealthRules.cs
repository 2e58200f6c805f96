using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Deterministic stealth checks for a Case: standing in fixture light, latching a door quietly,
/// recovering composure, and listening for movement through a closed door.
/// </summary>
public static class CaseStealthRules
{
    public const string HeardMovement = "You hear movement beyond the door.";
    public const string HeardNothing = "You hear nothing through the door.";
    public const float ListenReach = 1.65f;
    internal const float AdditionalComposurePerSecond = 3.25f;

    /// <summary>
    /// Range is compared squared to avoid a square root; a closed door between actor and light
    /// blocks it.
    /// </summary>
    public static bool IsInFixtureLight(GameState state, ActorState actor, float range) =>
        state.House.Lights.Values.Any(light => light.IsOn && light.Floor == actor.Floor &&
            Vector2.DistanceSquared(light.Position, actor.Position) <= range * range &&
            HasClearSight(state.House, actor.Floor, actor.Position, light.Position));

    internal static bool CanUseQuietLatch(GameState state, ActorState actor) =>
        state.ObservatoryCase is not null && state.Phase == RoundPhase.Hunting &&
        actor.Team == Team.Hider && actor.IsCrouching;

    /// <summary>
    /// A deliberate exposure-clearing habit: he must be motionless, not poised to tag, not blind,
    /// lit/hidden cleanly, quiet enough, and not under a witnessing Hunter's eye or ear. A moving
    /// Hunter need not be seen to interrupt the long pause.
    /// </summary>
    internal static bool CanRecoverComposure(GameState state, ActorState actor)
    {
        // Nothing to recover at zero fear, and a hider making more than 0.62 noise cannot calm
        // down.
        if (!(actor.Team == Team.Hider && actor.CanAct && !actor.IsInFallSequence && !actor.IsSprinting &&
            !(actor.Fear <= 0f) && actor.Noise <= 0.62f))
            return false;
        // 36 is 6 squared, so only actors within 6 units on the same floor can interrupt or
        // support recovery.
        var others = state.Actors.Values.Where(other => other.Id != actor.Id && other.CanAct &&
            other.Floor == actor.Floor && Vector2.DistanceSquared(actor.Position, other.Position) <= 36f);
        // A Hunter blocks recovery if seen, or, with noise of 0.75 or more, if merely audible
        // within 10 units.
        if (others.Any(other => other.Team == Team.Haunted &&
                (HasClearSight(state.House, actor.Floor, actor.Position, other.Position) ||
                    (other.Noise >= 0.75f && AcousticRules.Propagation(state.House, actor.Floor, actor.Position,
                        other.Floor, other.Position, 10f).IsAudible))))
            return false;
        // Recovery needs either fixture light within 5 units or a visible fellow Hider within 4
        // units (16 squared).
        return IsInFixtureLight(state, actor, 5f) ||
            others.Any(other => other.Team == Team.Hider && Vector2.DistanceSquared(actor.Position, other.Position) <= 16f &&
                HasClearSight(state.House, actor.Floor, actor.Position, other.Position));
    }

    internal static bool HearsMovementAcross(GameState state, ActorState listener, DoorState door)
    {
        // The door's normal is its facing axis; a horizontal door separates along Y.
        var normal = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
        var listenerSide = Vector2.Dot(listener.Position - door.Position, normal);
        // Louder sources carry further: the audible range grows from 10 by twice the noise, capped
        // at noise 3, so at most 16.
        return state.Actors.Values.Any(other => other.Id != listener.Id && other.CanAct && other.Floor == door.Floor &&
            other.Noise >= 0.4f && SameLintel(other.Position) &&
            HouseGeometry.HasLineOfSight(state.House, door.Floor, listener.Position, other.Position) &&
            // The walls/doors themselves, not another visibility predicate, must be the blocker.
            !HouseGeometry.CrossesClosedDoor(state.House, door.Floor, listener.Position, other.Position, door.Id) &&
            AcousticRules.Propagation(state.House, listener.Floor, listener.Position, other.Floor, other.Position,
                10f + MathF.Min(other.Noise, 3f) * 2f).IsAudible);

        bool SameLintel(Vector2 source)
        {
            var sourceSide = Vector2.Dot(source - door.Position, normal);
            // Same sign, or zero, means the source is on the listener's side or on the door line,
            // so nothing is heard across it.
            if (listenerSide * sourceSide >= 0f) return false;
            // Interpolate the exact ray's lintel crossing.
            var crossing = Vector2.Lerp(listener.Position, source, listenerSide / (listenerSide - sourceSide));
            // The crossing must fall within 1.05 units of the door centre, so sound passing the
            // wall beside the door does not count.
            return Vector2.DistanceSquared(crossing, door.Position) <= 1.05f * 1.05f;
        }
    }

    /// <summary>
    /// Clear sight needs both open line of sight and no closed door along the way.
    /// </summary>
    static bool HasClearSight(HouseState house, int floor, Vector2 origin, Vector2 target) =>
        HouseGeometry.HasLineOfSight(house, floor, origin, target) &&
        !HouseGeometry.CrossesClosedDoor(house, floor, origin, target);
}
