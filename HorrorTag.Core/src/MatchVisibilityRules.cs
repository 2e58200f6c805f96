/*
 * Decides which events and features reach which actor. The spectator check runs first, then
 * Escape-mode hunters get extra limits on hide events.
 */
namespace HorrorTag.Core;

public static class MatchVisibilityRules{
    public static bool IsActiveEscapeHunter(GameState state,ActorState actor)=>state.MatchMode==MatchMode.Escape
        &&state.Phase is RoundPhase.Hiding or RoundPhase.Hunting
        &&actor.Team==Team.Haunted;

    /// <summary>
    /// A spectator-rule veto wins outright. Only a HideStateChanged incident sent to an active
    /// Escape hunter goes on to the floor and sound test.
    /// </summary>
    public static bool CanReceiveWorldIncident(GameState state,ActorState recipient,WorldIncident incident){
        if(!SpectatorVisibilityRules.CanReceiveIncident(state,recipient,incident))return false;
        if(incident.Kind!=IncidentKind.HideStateChanged||!IsActiveEscapeHunter(state,recipient))return true;
        // The hunter learns of the hide change only on the same floor, and only when AcousticRules
        // finds sound from the incident position audible at the hunter's position.
        return incident.Floor==recipient.Floor
            &&AcousticRules.Propagation(state.House,recipient.Floor,recipient.Position,recipient.Floor,incident.Position,4).IsAudible;
    }

    /// <summary>
    /// Bots and actors who are captured or escaped can't use voice.
    /// </summary>
    public static bool CanUseProximityVoice(ActorState actor)=>!actor.IsBot&&actor.Condition is not (ActorCondition.Captured or ActorCondition.Escaped);

    public static bool IsPersonalHaunting(HauntingKind kind)=>kind is HauntingKind.FalseFootsteps
        or HauntingKind.Breathing or HauntingKind.PassingFigure or HauntingKind.ShelterSearch or HauntingKind.MirrorFigure;

    /// <summary>
    /// An incident is private if its kind is in this list or if any of the four cue rules claims
    /// it.
    /// </summary>
    public static bool IsPrivateIncident(WorldIncident incident)=>incident.Kind is IncidentKind.WatcherAppeared or IncidentKind.WatcherNoticed
            or IncidentKind.WatcherVanished
            or IncidentKind.DoorPuzzleFeedback or IncidentKind.RitualTacticHint
            or IncidentKind.CaseDoorListen or IncidentKind.JumpscareHit or IncidentKind.ActionUnavailable
        ||RevealRules.IsPrivateCue(incident)||HunterSignatureRules.IsPrivateCue(incident)
        ||TagJobsRules.IsPrivateCue(incident)||VoodooRules.IsPrivateCue(incident);
}
