namespace HorrorTag.Core;

/// <summary>The voodoo doll a caught survivor moves as during a voodoo ritual.</summary>
public static class DollRules
{
    /// <summary>
    /// The owner's doll while voodoo rules are on and the doll is still in play; null otherwise,
    /// including once a revive has removed it.
    /// </summary>
    public static VoodooDollState? Disguise(GameState state, Guid ownerId) =>
        VoodooRules.IsEnabled(state) && state.VoodooDolls.TryGetValue(ownerId, out var doll) ? doll : null;
}
