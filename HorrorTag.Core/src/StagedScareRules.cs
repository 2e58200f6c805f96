/*
 * Gates two staged scares by elapsed time and by who is placed to notice them. The blackout figure
 * can be seen only after the lights return. The viewer must be a human hider in the room beyond
 * the route's open door. The rocking-chair aftermath can be seen within 12 units or heard along
 * the acoustic path within 22. CanContinue keeps a running haunting alive only while its route
 * still resolves, no hunter is within 9 units of its key points, and at least one witness remains.
 * The blackout also needs its light to have power. IsWitness underlies every seeing and hearing
 * test.
 */
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Timing and witness rules for the staged blackout figure and the
/// rocking-chair footstep aftermath.
/// </summary>
public static class StagedScareRules
{
    /// <summary>
    /// Blackout timeline in seconds: dark from 0.25 until 1.95, figure visible from 1.95 until
    /// 2.75, whole event 4.8.
    /// </summary>
    public const float BlackoutStart = 0.25f;
    public const float BlackoutRestore = 1.95f;
    public const float BlackoutRevealEnd = 2.75f;
    public const float BlackoutDuration = 4.8f;
    /// <summary>
    /// Aftermath timeline in seconds: footsteps until 2.7, impact at 3, whole event 10.5. After the
    /// impact, CanContinue stops checking listeners and hunters.
    /// </summary>
    public const float AftermathFootstepEnd = 2.7f;
    public const float AftermathImpact = 3f;
    public const float AftermathDuration = 10.5f;
    public const float AftermathSoundRange = 22f;
    private const float BlackoutViewRange = 13f;
    private const float AftermathViewRange = 12f;
    /// <summary>
    /// Compared against squared distances, so a hunter counts as close at 9 units or less.
    /// </summary>
    private const float ChaseDistanceSquared = 9f * 9f;

    public static bool IsBlackoutDark(float elapsed) =>
        elapsed >= BlackoutStart && elapsed < BlackoutRestore;

    public static bool CanSeeBlackout(GameState state, ActorState viewer,
        BlackoutFigureRoute route, Vector2 point, float elapsed)
    {
        // Requires the light to be switched on as well as powered. The door, room and hunter rules
        // come from IsEligibleBlackoutWitness.
        return elapsed >= BlackoutRestore && elapsed < BlackoutRevealEnd &&
               state.House.Lights.TryGetValue(route.LightId, out var light) &&
               light.IsOn && HasPower(state.House, light) &&
               IsEligibleBlackoutWitness(state, viewer, route) &&
               RoomScareRules.CanSeeRoomScare(state, viewer, route.Floor, point, BlackoutViewRange);
    }

    public static bool CanSeeAftermath(GameState state, ActorState viewer, HouseProp chair) =>
        IsWitness(viewer) && RoomScareRules.CanSeeRoomScare(state, viewer,
            chair.Floor, chair.Position, AftermathViewRange);

    public static bool CanHearAftermath(GameState state, ActorState listener, int floor, Vector2 source) =>
        IsWitness(listener) && listener.Floor == floor && !HunterCloseTo(state, floor, listener.Position) &&
        AcousticRules.Propagation(state.House, floor, listener.Position, floor, source, AftermathSoundRange).IsAudible;

    public static HouseProp? FindChair(HouseState house, int propId, int floor, Vector2 position)
    {
        var layout = house.Layout;
        if (layout == null) return null;
        // Position uses exact float equality, so the chair must sit at precisely the haunting's
        // stored coordinates.
        foreach (var prop in layout.Props)
            if (prop.Id == propId && prop.Kind == HousePropKind.RockingChair &&
                prop.Floor == floor && prop.Position == position) return prop;
        return null;
    }

    /// <summary>
    /// Haunting kinds other than the two staged scares always continue.
    /// </summary>
    internal static bool CanContinue(GameState state, HauntingEventState haunting, float elapsedBeforeTick)
    {
        if (haunting.Kind == HauntingKind.BlackoutFigure)
        {
            var blackout = ThresholdApparitionPlacement.ResolveBlackout(state.House, haunting.PropId, haunting.Position, haunting.Floor);
            return blackout.HasValue && state.House.Lights.TryGetValue(blackout.Value.LightId, out var light) &&
                   HasPower(state.House, light) && !HunterCloseTo(state, blackout.Value.Floor, blackout.Value.Reveal) &&
                   state.Actors.Values.Any(viewer => IsEligibleBlackoutWitness(state, viewer, blackout.Value));
        }
        if (haunting.Kind != HauntingKind.FootstepAftermath) return true;
        if (!FindChair(state.House, haunting.PropId, haunting.Floor, haunting.Position).HasValue) return false;
        // Once the impact moment has passed, an existing chair is enough. Listeners and hunter
        // distance are only checked before it.
        if (elapsedBeforeTick >= AftermathImpact) return true;
        var footsteps = ThresholdApparitionPlacement.ResolveAftermath(state.House, haunting.PropId, haunting.Position, haunting.Floor);
        return footsteps.HasValue && !HunterCloseTo(state, footsteps.Value.Floor, footsteps.Value.Threshold) &&
               !HunterCloseTo(state, footsteps.Value.Floor, footsteps.Value.Approach) &&
               state.Actors.Values.Any(viewer => CanHearAftermath(state, viewer, footsteps.Value.Floor, footsteps.Value.Origin));
    }

    /// <summary>
    /// Reads DesiredOn rather than IsOn; CanSeeBlackout checks IsOn separately.
    /// </summary>
    public static bool HasPower(HouseState house, HouseLightState light) =>
        light.DesiredOn && !FuseCircuitRules.IsUnpowered(house, light);

    internal static bool HunterCloseTo(GameState state, int floor, Vector2 point) =>
        state.Actors.Values.Any(actor => actor.Team == Team.Haunted && actor.CanAct &&
            !actor.IsInFallSequence && actor.Floor == floor && Vector2.DistanceSquared(actor.Position, point) <= ChaseDistanceSquared);

    internal static bool IsEligibleBlackoutWitness(GameState state, ActorState viewer, BlackoutFigureRoute route)
    {
        // The door must be open or fallen, unsealed and free of an active haunt seal. The positive
        // dot product puts the viewer on the side of the door that route.Facing points to.
        if (!IsWitness(viewer) || viewer.Floor != route.Floor || viewer.HiddenSpotId != null ||
            Vector2.DistanceSquared(viewer.Position, route.Reveal) > BlackoutViewRange * BlackoutViewRange ||
            !state.House.Doors.TryGetValue(route.DoorId, out var door) || (!door.IsOpen && !door.HasFallen) ||
            door.IsSealed || HauntSealRules.IsActive(door) ||
            Vector2.Dot(viewer.Position - door.Position, route.Facing) <= 0f) return false;
        // A probe 0.8 units past the door along Facing picks the far-side room, and the viewer
        // must stand in that same room.
        var beyond = HouseGeometry.FindRoom(state.House, route.Floor, door.Position + route.Facing * 0.8f);
        var viewerRoom = HouseGeometry.FindRoom(state.House, route.Floor, viewer.Position);
        return beyond != null && viewerRoom?.Id == beyond.Id && !HunterCloseTo(state, viewer.Floor, viewer.Position);
    }

    /// <summary>
    /// Bots are never witnesses.
    /// </summary>
    private static bool IsWitness(ActorState actor) =>
        !actor.IsBot && actor.Team == Team.Hider && actor.CanAct && !actor.IsInFallSequence;
}
