/*
 * Times the rail depot case train, which sets off at the first dome signal activation recorded in
 * the case journal. ArrivalProgress turns the ticks elapsed since then into a 0 to 1 fraction over
 * ArrivalSeconds, and jumps straight to 1 once the dome exit is ready.
 */
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public static class RailDepotCaseRules
{
    public const float ArrivalSeconds = 4.6f;

    /// <summary>
    /// X is fixed at -27; Y sits one unit short of half the layout depth.
    /// </summary>
    public static Vector2 BoardingPoint(HouseLayout layout) =>
        new(
            -27f,
            layout.Depth / 2f - 1f);

    public static bool Applies(GameState state) =>
        state.MatchMode == MatchMode.Case &&
        state.House.Style == HouseStyle.RailDepot;

    /// <summary>
    /// Gives 0 when the case rules do not apply or there is no case state. ArrivalProgress reads 0
    /// or less as not yet departed.
    /// </summary>
    public static int DepartureBellTick(GameState state) =>
        Applies(state) && state.ObservatoryCase is { } caseState
            ? caseState.Journal.FirstOrDefault(entry =>
                entry.Kind == ObservatoryCaseEventKind.StationActivated &&
                entry.SiteKind == ObservatoryCaseSiteKind.DomeSignal).Tick
            : 0;

    /// <summary>
    /// Rounds up, so a tick length of 0.5 gives 9.2, which becomes 10 ticks.
    /// </summary>
    public static int ArrivalTicks(float tickSeconds) =>
        (int)MathF.Ceiling(ArrivalSeconds / tickSeconds);

    public static float ArrivalProgress(GameState state, float tickSeconds)
    {
        if (state.ObservatoryCase?.ExitReady(ObservatoryCaseSiteKind.DomeExit) == true &&
            Applies(state))
            return 1f;
        var departed = DepartureBellTick(state);
        // For example, a departure at tick 100 with 10 arrival ticks gives 0.5 at tick 105,
        // clamped to 1 from tick 110 on.
        return departed <= 0
            ? 0f
            : Math.Clamp(
                (state.Tick - departed) / (float)ArrivalTicks(tickSeconds),
                0f,
                1f);
    }
}
