namespace HorrorTag.Core;

/// <summary>
/// Pure helper for the Infirmary case-finale lift wait. The progress is derived
/// from the journal's request tick instead of a second timer.
/// </summary>
public static class InfirmaryCaseLiftRules
{
    public const float TravelSeconds = 3.2f;
    public const string Arrived = "The service lift has landed. The service wing exit is open.";

    public static bool Applies(GameState state)
        => state.House.Style == HouseStyle.Asylum && state.ObservatoryCase is not null;

    public static int RequestedAt(GameState state)
        => Applies(state)
           ? state.ObservatoryCase!.Journal.FirstOrDefault(entry =>
               entry.Kind == ObservatoryCaseEventKind.StationActivated &&
               entry.SiteKind == ObservatoryCaseSiteKind.GarageShutter).Tick
           : 0;

    /// <summary>
    /// Progress runs from 0 to 1 over the travel time rounded up to whole ticks; at 0.05 s per tick
    /// that is 64 ticks, so 32 ticks after the request gives 0.5. A ready exit always reads as 1.
    /// </summary>
    public static float Progress(GameState state, float tickSeconds)
    {
        if (!Applies(state)) return 0;
        if (state.ObservatoryCase!.ExitReady(ObservatoryCaseSiteKind.GarageExit)) return 1;
        int requestedAt = RequestedAt(state);
        // A request tick of 0 is taken as no request, since a missing journal entry also yields 0.
        if (requestedAt == 0) return 0;
        return Math.Clamp(
            (state.Tick - requestedAt) / MathF.Ceiling(TravelSeconds / tickSeconds),
            0, 1);
    }
}
