/*
 * Decides when a hider may work mission objectives during the hunting phase: opening the key door,
 * operating mechanisms and freeing captured hiders. Every check starts from CanInteract, which
 * requires the hunting phase and a hider who can act, is not hidden, is not falling and is near
 * the ground. Checks tied to a position add InReach, which requires the same floor, a distance
 * within InteractionRange, line of sight and no closed door in between. Mechanisms unlock only
 * after the key door is open, and the number required and the ritual hold time grow with team
 * size.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace HorrorTag.Core;

/// <summary>
/// Shared extraction rules for mission rounds. Key and mechanism names are
/// house-specific; mechanical actions still require their associated room key.
/// </summary>
public static class MissionRules
{
    public const float InteractionRange = 1.65f;
    public const int MaximumMechanisms = 3;
    public const float RescueSeconds = 2;
    public const float RescueProtectionSeconds = 3;

    /// <summary>
    /// Two extra seconds per player beyond two, so 2 players give 24, 5 give 30, and team sizes
    /// below 2 clamp to 24.
    /// </summary>
    public static int RitualHoldSeconds(int teamSize) => 24 + 2 * Math.Max(0, teamSize - 2);

    /// <summary>
    /// Escape needs 1 mechanism, 2 from four players and 3 from seven, which reaches
    /// MaximumMechanisms. Ritual needs none below five players, 1 at five or six and 2 from seven.
    /// Other modes need none.
    /// </summary>
    public static int RequiredMechanisms(MatchMode mode, int teamSize) => mode switch
    {
        MatchMode.Escape => 1 + (teamSize >= 4 ? 1 : 0) + (teamSize >= 7 ? 1 : 0),
        MatchMode.Ritual => teamSize >= 7 ? 2 : teamSize >= 5 ? 1 : 0,
        _ => 0
    };

    /// <summary>
    /// Unlisted styles fall back to the chapel names here and in MechanismName.
    /// </summary>
    public static string KeyName(HouseStyle style) => style switch
    {
        HouseStyle.Observatory => "Darkroom Key",
        HouseStyle.Asylum => "Ward Key",
        HouseStyle.HuntingLodge => "Service Key",
        HouseStyle.Farmhouse => "Barn Key",
        HouseStyle.FloodedEstate => "Pump Room Key",
        HouseStyle.Outbuildings => "Groundskeeper's Key",
        HouseStyle.RailDepot => "Relay Office Key",
        _ => "Chapel Key"
    };

    public static string MechanismName(HouseStyle style) => style switch
    {
        HouseStyle.Observatory => "Shutter Control",
        HouseStyle.Asylum => "Security Release",
        HouseStyle.HuntingLodge => "Winch",
        HouseStyle.Farmhouse => "Gate Latch",
        HouseStyle.FloodedEstate => "Drainage Valve",
        HouseStyle.Outbuildings => "Hatch Relay",
        HouseStyle.RailDepot => "Signal Switch",
        _ => "Gate Release"
    };

    // Flooded Estate geometry flag: the water drains once a ready mission
    // has mechanisms to work.
    public static bool DrainsWater(GameState state)
        => state.House.Style == HouseStyle.FloodedEstate
           && state.Mission is { Ready: true } mission
           && mission.Mechanisms.Count > 0;

    // Machinery stays dead until the key is found and its door opened; when
    // an escape is running, its first seal must also be broken.
    public static bool MayUseMechanisms(GameState state)
    {
        var mission = state.Mission;
        // With no escape running, the null-coalescing true lets the seal test pass. Only the first
        // seal is checked.
        return mission is { KeyFound: true, KeyDoorOpened: true }
               && (state.Escape?.Seals[0].IsBroken ?? true);
    }

    public static DoorState? ReachableKeyDoor(GameState state, ActorState actor)
    {
        var mission = state.Mission;
        // The door search reaches 0.15 past the normal range, 1.80 in total. It accepts open and
        // walled doors, but only a sealed key door or shortcut door. Returns null when there is no
        // mission or the actor cannot interact.
        return mission is not null && CanInteract(state, actor)
            ? DoorInteractionRules.FindDoor(state, actor, InteractionRange + 0.15f,
                closedOnly: false, includeWalled: true,
                filter: door => door.IsSealed && (door.Id == mission.KeyDoorId
                                                     || door.Id == mission.ShortcutDoorId))
            : null;
    }

    public static int ReachableMechanism(GameState state, ActorState actor)
    {
        // -1 means no usable mechanism: machinery is locked, there is no mission, or nothing is
        // within reach.
        if (!MayUseMechanisms(state) || state.Mission is not { } mission)
        {
            return -1;
        }

        // Picks the first incomplete mechanism in list order that passes the reach test, not the
        // closest one.
        for (var index = 0; index < mission.Mechanisms.Count; index++)
        {
            if (!mission.MechanismComplete(index) && CanReach(state, actor, mission.Mechanisms[index]))
            {
                return index;
            }
        }

        return -1;
    }

    public static ActorState? RescueTarget(GameState state, ActorState rescuer)
    {
        // Rescue applies only in rounds with a mission or an Observatory case.
        if (state.Mission is null && state.ObservatoryCase is null)
        {
            return null;
        }

        // Voodoo rounds disable the ordinary rescue.
        if (VoodooRules.IsEnabled(state))
        {
            return null;
        }

        // Skips captives that already have a rescuer assigned. Picks the nearest by squared
        // distance and breaks ties by Id, so equal distances always resolve the same way. Returns
        // null when no one qualifies.
        return state.Actors.Values
            .Where(target => CanRescue(state, rescuer, target)
                             && state.MissionRescues.GetValueOrDefault(target.Id).RescuerId is null)
            .OrderBy(target => Vector2.DistanceSquared(rescuer.Position, target.Position))
            .ThenBy(target => target.Id)
            .FirstOrDefault();
    }

    /// <summary>
    /// Only a captured hider with an unused rescue entry can be rescued; no entry means no
    /// rescue.
    /// </summary>
    public static bool CanRescue(GameState state, ActorState rescuer, ActorState target)
        => CanReachTrappedPerson(state, rescuer, target)
           && InReach(state, rescuer, target.Floor, target.Position);

    /// <summary>
    /// CanRescue without the reach test: a captive the rescuer may walk to and then rescue.
    /// </summary>
    public static bool CanReachTrappedPerson(GameState state, ActorState rescuer, ActorState target)
        => target.Team == Team.Hider
           && target.Condition == ActorCondition.Captured
           && state.MissionRescues.TryGetValue(target.Id, out var rescue)
           && !rescue.Used
           && CanInteract(state, rescuer);

    public static bool CanReach(GameState state, ActorState actor, MissionSite site)
        => InReach(state, actor, site.Floor, site.Position);

    /// <summary>
    /// A point is protected inside the Observatory case's own zones, or strictly within 2.5 units
    /// (6.25 squared) of the key site or any mechanism site on the same floor.
    /// </summary>
    internal static bool Protects(GameState state, int floor, Vector2 position)
        => ObservatoryCaseRules.ProtectsFloor(state, floor, position)
           || state.Mission is { } mission
               && (NearSite(mission.Key, floor, position)
                   || mission.Mechanisms.Any(site => NearSite(site, floor, position)));

    /// <summary>
    /// Hiders in a hiding spot, mid-fall or more than 0.2 above the floor cannot interact at all.
    /// </summary>
    private static bool CanInteract(GameState state, ActorState actor)
        => state.Phase == RoundPhase.Hunting
           && actor.Team == Team.Hider
           && actor.CanAct
           && actor.HiddenSpotId is null
           && !actor.IsInFallSequence
           && actor.VerticalPosition <= 0.2f;

    /// <summary>
    /// Compares squared distances, 1.65² ≈ 2.72, so no square root is needed. A point exactly at
    /// range still counts. Line of sight and the closed-door test both run on the actor's floor.
    /// </summary>
    private static bool InReach(GameState state, ActorState actor, int floor, Vector2 point)
        => CanInteract(state, actor)
           && actor.Floor == floor
           && Vector2.DistanceSquared(actor.Position, point) <= InteractionRange * InteractionRange
           && HouseGeometry.HasLineOfSight(state.House, floor, actor.Position, point)
           && !HouseGeometry.CrossesClosedDoor(state.House, floor, actor.Position, point);

    private static bool NearSite(MissionSite site, int floor, Vector2 point)
        => site.Floor == floor && Vector2.DistanceSquared(site.Position, point) < 6.25f;
}
