/*
 * Governs a two-person dome task during a case. When at least five human hiders are neither
 * captured nor escaped, DomeSignal needs an operator and DomeShutter needs a support. IsAvailable
 * combines the hunting phase, site readiness and that head count. FindReachableRole tests reach
 * for each role, and CanBotActivate stops bots from working the operator site alone.
 */
using System.Numerics;

namespace HorrorTag.Core;

public readonly record struct CaseJointWork(Guid? OperatorId, Guid? SupportId, int CompletesAtTick)
{
    public Guid? ActorFor(CaseJointRole role)
    {
        return role == CaseJointRole.Operator ? OperatorId : SupportId;
    }
}

public static class CaseJointWorkRules
{
    public const ObservatoryCaseSiteKind OperatorSite = ObservatoryCaseSiteKind.DomeSignal;
    public const ObservatoryCaseSiteKind SupportSite = ObservatoryCaseSiteKind.DomeShutter;
    public const int MinimumSurvivors = 5;
    public const float HoldSeconds = 1.25f;
    public const float RoleReach = .95f;

    public static bool RequiresPair(GameState state)
    {
        // Bots are not counted toward the five survivors.
        return state.ObservatoryCase is not null && state.Actors.Values.Count(actor => actor.Team == Team.Hider && !actor.IsBot && actor.Condition is not (ActorCondition.Captured or ActorCondition.Escaped)) >= MinimumSurvivors;
    }

    public static bool IsAvailable(GameState state, float tickSeconds = .05f)
    {
        return state.Phase == RoundPhase.Hunting && ObservatoryCaseRules.IsAvailable(state, OperatorSite, tickSeconds) && RequiresPair(state);
    }

    public static CaseJointRole? FindReachableRole(GameState state, ActorState actor, float tickSeconds = .05f)
    {
        if (!IsAvailable(state, tickSeconds)) return null;
        // Operator is tried first, so an actor within reach of both sites gets Operator.
        if (CanHold(state, actor, CaseJointRole.Operator)) return CaseJointRole.Operator;
        return CanHold(state, actor, CaseJointRole.Support) ? CaseJointRole.Support : null;
    }

    internal static ObservatoryCaseSite Site(GameState state, CaseJointRole role)
    {
        // Single throws unless exactly one site has the kind; ObservatoryCase must not be null.
        return state.ObservatoryCase!.Sites.Single(site => site.Kind == (role == CaseJointRole.Operator ? OperatorSite : SupportSite));
    }

    internal static bool CanHold(GameState state, ActorState actor, CaseJointRole role)
    {
        if (actor.IsBot || !TeamworkRules.CanHelp(state, actor)) return false;
        var site = Site(state, role);
        // Squared distance against squared reach avoids a square root.
        return Vector2.DistanceSquared(actor.Position, site.Position) <= RoleReach * RoleReach && ObservatoryCaseRules.CanReach(state, actor, site);
    }

    internal static bool CanBotActivate(GameState state, ObservatoryCaseSiteKind kind)
    {
        return kind != OperatorSite || !RequiresPair(state);
    }
}
