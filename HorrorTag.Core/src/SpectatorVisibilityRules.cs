/*
 * Decides what a hider who is Captured or Escaped during the Hunting phase may learn about the
 * hunt. CanReceiveIncident is the entry point. It finds the Haunted actor tied to an incident and
 * passes the incident only if some active hider would see both that actor and the incident spot.
 * It does this through CanSeeOpponent and CanSeePoint. CanSeePoint combines range, a facing cone,
 * walls and closed doors, and a lighting test.
 */
using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Sightlines shared with eliminated hiders while they spectate the hunt.</summary>
public static class SpectatorVisibilityRules
{
    /// <summary>
    /// HasPose treats an actor at exactly this point as having no usable position, so that actor
    /// can be neither seen nor act as a viewer.
    /// </summary>
    public static readonly Vector2 WithheldPosition = new(4096, 4096);
    private const float SightRange = 18f;
    private const float NearSilhouetteRange = 4f;
    private const float ViewConeDot = 0.68f;

    public static bool HasPose(ActorState actor) => actor.Position != WithheldPosition;

    /// <summary>A captured or downed hider who keeps watching the ongoing hunt.</summary>
    public static bool IsLiveSpectator(GameState state, ActorState actor) =>
        state.Phase == RoundPhase.Hunting && actor.Team == Team.Hider &&
        actor.Condition is ActorCondition.Captured or ActorCondition.Escaped;

    /// <summary>Whether a live hider currently sees the opponent.</summary>
    public static bool CanSeeOpponent(GameState state, ActorState teammate, ActorState opponent) =>
        teammate.Team == Team.Hider && opponent.Team == Team.Haunted && HasPose(opponent) && !opponent.HiddenSpotId.HasValue &&
        opponent.Condition is not (ActorCondition.Captured or ActorCondition.Escaped) &&
        !HunterSignatureRules.IsVeiled(state, opponent) &&
        CanSeePoint(state, teammate, opponent.Floor, opponent.Position);

    /// <summary>Spectators only receive hunter incidents that a live teammate could see.</summary>
    public static bool CanReceiveIncident(GameState state, ActorState recipient, WorldIncident incident)
    {
        if (!IsLiveSpectator(state, recipient)) return true;
        var source = FindActor(state, incident.SourceActorId);
        var target = FindActor(state, incident.TargetActorId);
        // The source wins when both source and target are Haunted. With neither, opponent stays
        // null and only the archetype check below keeps the incident filtered.
        var opponent = source is { Team: Team.Haunted } ? source : target is { Team: Team.Haunted } ? target : null;
        if (opponent == null && !incident.SourceHunterArchetype.HasValue) return true;
        // A capture reported at the captured hider's own floor and position is always delivered,
        // even when no active teammate is watching.
        if (incident.Kind == IncidentKind.ActorCaptured && target is { Team: Team.Hider } &&
            target.Floor == incident.Floor && target.Position == incident.Position) return true;
        // When neither the incident nor an opponent supplies a floor, nothing can be checked and
        // the incident is withheld.
        var floor = incident.Floor ?? opponent?.Floor;
        return floor.HasValue && state.Actors.Values.Any(teammate =>
            (opponent == null || CanSeeOpponent(state, teammate, opponent)) &&
            CanSeePoint(state, teammate, floor.Value, incident.Position));
    }

    private static ActorState? FindActor(GameState state, System.Guid? id) =>
        id is { } value ? state.Actors.GetValueOrDefault(value) : null;

    private static bool CanSeePoint(GameState state, ActorState teammate, int floor, Vector2 point)
    {
        if (teammate.Team != Team.Hider || !teammate.CanAct ||
            !teammate.CanSeeAt(state.Tick) || teammate.IsInFallSequence ||
            teammate.HiddenSpotId.HasValue || teammate.Floor != floor ||
            !HasPose(teammate)) return false;
        Vector2 toAnchor = point - teammate.Position;
        float distanceSquared = toAnchor.LengthSquared();
        // Eighteen squared is 324. The cone rejects points whose projection on Facing falls below
        // 0.68 of their distance; for a unit-length facing that is about 47 degrees either side.
        // Points closer than about 0.03 units skip the cone test.
        if (distanceSquared > SightRange * SightRange ||
            (distanceSquared > 0.001f && Vector2.Dot(teammate.Facing, toAnchor) <
             MathF.Sqrt(distanceSquared) * ViewConeDot)) return false;
        if (!ClearSight(state.House, floor, teammate.Position, point)) return false;
        // A point in clear sight counts as visible if it lies within 4 units, or the viewer has a
        // flashlight or night vision on. It also counts if an on, powered, undimmed lamp on that
        // floor lies within 4 units of it (16 squared) and has its own clear line to it.
        return distanceSquared <= NearSilhouetteRange * NearSilhouetteRange ||
               teammate.FlashlightOn || teammate.NightVisionActive ||
               state.House.Lights.Values.Any(light => light.Floor == floor && light.IsOn &&
                   Vector2.DistanceSquared(light.Position, point) <= 16f && !FuseCircuitRules.IsUnpowered(state.House, light) &&
                   !RitualRelicTacticsRules.IsFixtureDimmed(state, light) && ClearSight(state.House, floor, light.Position, point));
    }

    private static bool ClearSight(HouseState house, int floor, Vector2 origin, Vector2 target) =>
        HouseGeometry.HasLineOfSight(house, floor, origin, target) &&
        !HouseGeometry.CrossesClosedDoor(house, floor, origin, target);
}
