/*
 * Lets hiders send short pings to their own team and decides who may still see them. A ping
 * travels as a TeamPing incident whose Detail text names the kind. TryGetKind parses that text,
 * ExpiresAtTick gives the five-second lifetime, and CanReceive re-validates the incident against
 * the current state on each call. TryGetActionKind maps input actions to kinds. ResolvePosition
 * snaps location and item pings onto the nearest anchor the sender can actually see. It uses
 * range, an aim cone, walls, closed doors and lighting to decide.
 */
using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Shared pointing and readable-location callouts for one side.</summary>
public static class TeamPingRules
{
    public const int LifetimeSeconds = 5;
    public const float CooldownSeconds = 1.5f;

    private const float TargetRange = 8f;
    private const float TargetAimDot = 0.7f;

    public static bool TryGetKind(WorldIncident incident, out TeamPingKind kind)
    {
        TeamPingKind? parsed = incident.Kind != IncidentKind.TeamPing ? null : incident.Detail switch
        {
            "Danger" => TeamPingKind.Danger,
            "Help" => TeamPingKind.Help,
            "Location" => TeamPingKind.Location,
            "Item" => TeamPingKind.Item,
            _ => null
        };
        // On failure, kind holds the enum default, so only the return value tells whether parsing
        // succeeded.
        kind = parsed.GetValueOrDefault();
        return parsed.HasValue;
    }

    public static int ExpiresAtTick(WorldIncident incident, int tickRate) =>
        (int)System.Math.Min(int.MaxValue, incident.Tick +
            System.Math.Max(1, tickRate) * (long)LifetimeSeconds);

    public static bool CanSend(GameState state, ActorState sender) =>
        state.Phase == RoundPhase.Hunting &&
        state.MatchMode is MatchMode.Ritual or MatchMode.Case or MatchMode.Escape &&
        sender.Team == Team.Hider && !sender.IsBot && sender.CanAct && !sender.IsInFallSequence;

    public static bool CanReceive(GameState state, WorldIncident incident,
        ActorState receiver, int tickRate = 20)
    {
        // The sender must still pass CanSend now, so a ping stops showing once, for instance, the
        // round leaves Hunting. Incidents stamped more than one second ahead are refused. The
        // floor must be below the layout's floor count, or 3 when there is no layout. The receiver
        // is re-read from state by Id.
        if (!TryGetKind(incident, out _) || incident.Tick < 0 ||
            state.Tick >= ExpiresAtTick(incident, tickRate) ||
            incident.Tick > (long)state.Tick + System.Math.Max(1, tickRate) ||
            incident.SourceActorId is not { } sourceId || incident.TargetActorId != null ||
            incident.Floor is not { } floor || floor < 0 ||
            floor >= (state.House.Layout?.Floors ?? 3) ||
            !IsInWorldBounds(state.House, incident.Position) ||
            !state.Actors.TryGetValue(sourceId, out var sender) || !CanSend(state, sender) ||
            !state.Actors.TryGetValue(receiver.Id, out var recipient) ||
            recipient.Team != sender.Team || recipient.IsBot) return false;
        return recipient.Condition is not (ActorCondition.Captured or ActorCondition.Escaped);
    }

    internal static bool TryGetActionKind(TeamworkAction action, out TeamPingKind kind)
    {
        kind = action switch
        {
            TeamworkAction.PingDanger => TeamPingKind.Danger,
            TeamworkAction.PingHelp => TeamPingKind.Help,
            TeamworkAction.PingLocation => TeamPingKind.Location,
            TeamworkAction.PingItem => TeamPingKind.Item,
            _ => default
        };
        return action is TeamworkAction.PingDanger or TeamworkAction.PingHelp or
            TeamworkAction.PingLocation or TeamworkAction.PingItem;
    }

    /// <summary>Snaps a location or item ping to the nearest visible anchor the sender aims at.</summary>
    internal static Vector2 ResolvePosition(GameState state, ActorState sender,
        TeamPingKind kind, float tickSeconds)
    {
        if (sender.HiddenSpotId != null || !sender.CanSeeAt(state.Tick) ||
            kind is not (TeamPingKind.Location or TeamPingKind.Item))
            return sender.Position;
        // Item pings target loose props that are neither carried nor airborne, plus uncarried,
        // undelivered ritual relics (none without a ritual). Location pings target the next
        // observatory sites and doors that are open, unsealed and not fallen.
        var anchors = kind != TeamPingKind.Location
            ? state.LooseProps
                .Where(prop => prop.Floor == sender.Floor && prop.CarrierId == null && !prop.IsAirborne)
                .Select(prop => prop.Position)
                .Concat(state.Ritual?.Relics
                    .Where(relic => relic.Floor == sender.Floor && relic.CarrierId == null &&
                                   !relic.Delivered)
                    .Select(relic => relic.Position) ?? [])
            : ObservatoryCaseRules.NextSites(state, tickSeconds)
                .Where(site => site.Floor == sender.Floor)
                .Select(site => site.Position)
                .Concat(state.House.Doors.Values
                    .Where(door => door.Floor == sender.Floor && door.IsOpen &&
                                   !door.IsSealed && !door.HasFallen)
                    .Select(door => door.Position));
        return anchors
            .Where(position =>
            {
                var delta = position - sender.Position;
                var distance = delta.Length();
                // An anchor must lie within 8 units, fall inside the 0.7 aim cone (skipped under
                // 0.2 units) and have no wall or closed door in between. It must then be lit:
                // within 2.25 units, by the sender's own light, or by a working lamp within 4
                // units.
                if (distance > TargetRange || (distance >= 0.2f &&
                    Vector2.Dot(delta, sender.Facing) < distance * TargetAimDot) ||
                    !OpenSight(state.House, sender.Floor, sender.Position, position))
                    return false;
                return distance < 2.25f || sender.FlashlightOn || sender.NightVisionActive ||
                       state.House.Lights.Values.Any(light => light.Floor == sender.Floor &&
                           light.IsOn && Vector2.DistanceSquared(light.Position, position) <= 16f &&
                           !FuseCircuitRules.IsUnpowered(state.House, light) &&
                           !RitualRelicTacticsRules.IsFixtureDimmed(state, light) &&
                           OpenSight(state.House, sender.Floor, light.Position, position));
            })
            .OrderBy(position => Vector2.DistanceSquared(sender.Position, position))
            .ThenBy(position => position.X).ThenBy(position => position.Y)
            .Cast<Vector2?>().FirstOrDefault() ?? sender.Position;
    }

    private static bool IsInWorldBounds(HouseState house, Vector2 point)
    {
        if (!float.IsFinite(point.X) || !float.IsFinite(point.Y)) return false;
        var layout = house.Layout;
        // Without a layout, every finite point passes. Otherwise the layout is centred on the
        // origin, so a width of 20 accepts X from -10 to 10.
        return layout == null || (MathF.Abs(point.X) <= layout.Width * 0.5f &&
                                  MathF.Abs(point.Y) <= layout.Depth * 0.5f);
    }

    private static bool OpenSight(HouseState house, int floor, Vector2 origin, Vector2 target) =>
        HouseGeometry.HasLineOfSight(house, floor, origin, target) &&
        !HouseGeometry.CrossesClosedDoor(house, floor, origin, target);
}
