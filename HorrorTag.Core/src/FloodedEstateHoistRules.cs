/*
 * Tracks the rescue harness in a flooded-estate observatory case. It starts at the first
 * garage-shutter activation in the journal and counts up until the garage exit reports ready. A
 * zero start tick counts as not started.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class FloodedEstateHoistRules
{
    public const float DeploymentSeconds = 3.2f;
    public const string Pending = "Rescue harness lowering";
    public const string Ready = "The rescue harness is ready. Step into it to escape.";

    public static bool Applies(GameState state) =>
        state.House.Style == HouseStyle.FloodedEstate && state.ObservatoryCase is not null;

    public static int StartedAt(GameState state) => Applies(state)
        ? state.ObservatoryCase!.Journal.FirstOrDefault(entry =>
            entry.Kind == ObservatoryCaseEventKind.StationActivated &&
            entry.SiteKind == ObservatoryCaseSiteKind.GarageShutter).Tick
        : 0;

    public static bool IsDeploying(GameState state) =>
        StartedAt(state) > 0 && !state.ObservatoryCase!.ExitReady(ObservatoryCaseSiteKind.GarageExit);

    public static float Progress(GameState state, float tickSeconds)
    {
        if (!Applies(state)) return 0;
        if (state.ObservatoryCase!.ExitReady(ObservatoryCaseSiteKind.GarageExit)) return 1;
        int started = StartedAt(state);
        if (started == 0) return 0;
        // Deployment is measured in whole ticks: at 0.5 s per tick, 3.2 s rounds up to 7, so 3
        // elapsed ticks give about 0.43.
        float duration = MathF.Ceiling(DeploymentSeconds / tickSeconds);
        return Math.Clamp((state.Tick - started) / duration, 0, 1);
    }
}
