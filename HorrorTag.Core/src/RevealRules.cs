/*
 * Treats a reveal pulse spell that an actor casts on themself as a private cue.
 */
namespace HorrorTag.Core;

public static class RevealRules
{
    public static bool IsPrivateCue(WorldIncident incident) =>
        incident.Kind == IncidentKind.SpellCast &&
        incident.Detail == "RevealPulse" &&
        incident.TargetActorId is { } target &&
        incident.SourceActorId is { } source &&
        source == target;
}
