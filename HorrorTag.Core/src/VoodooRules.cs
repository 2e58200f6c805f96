using System.Numerics;
using System.Text.Json.Serialization;

namespace HorrorTag.Core;

public sealed class VoodooDollState {
    public required Guid OwnerId { get; init; }
    public int Floor { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 Facing { get; set; }
    public int NextScareTick { get; set; }
    /// <summary>
    /// A shallow copy is enough because every field is a value type.
    /// </summary>
    internal VoodooDollState Clone() => (VoodooDollState)MemberwiseClone();
}

public static class VoodooRules {
    public const float ReviveReach = 1.65f;
    public const float ScareCooldownSeconds = 25f;
    /// <summary>
    /// Both the ritual modifier and the ritual match mode are required.
    /// </summary>
    public static bool IsEnabled(GameState state) => state.Modifier == RoundModifier.VoodooRitual && state.MatchMode == MatchMode.Ritual;
    public static bool IsPrivateCue(WorldIncident incident) => incident.Kind == IncidentKind.SpectatorScare;
    /// <summary>Returns a doll only if no wall or closed door lies between rescuer and doll.</summary>
    public static VoodooDollState? FindReachableDoll(GameState state, ActorState rescuer) {
        // The rescuer must be an active, unhidden hider who is not falling and is standing no
        // higher than .25.
        if (!IsEnabled(state) || state.Phase != RoundPhase.Hunting || rescuer.Team != Team.Hider || !rescuer.CanAct || rescuer.HiddenSpotId.HasValue || rescuer.IsInFallSequence || rescuer.VerticalPosition > .25f) return null;
        // Takes the nearest doll within reach, with ties broken by owner id so the pick is
        // deterministic.
        return state.VoodooDolls.Values.Where(doll => doll.Floor == rescuer.Floor && Vector2.DistanceSquared(doll.Position, rescuer.Position) <= ReviveReach * ReviveReach && HouseGeometry.HasLineOfSight(state.House, doll.Floor, rescuer.Position, doll.Position) && !HouseGeometry.CrossesClosedDoor(state.House, doll.Floor, rescuer.Position, doll.Position)).OrderBy(doll => Vector2.DistanceSquared(doll.Position, rescuer.Position)).ThenBy(doll => doll.OwnerId).FirstOrDefault();
    }
}
