/*
 * Decides which observatory-case objective sites are open, which of them a given actor may use,
 * and when an actor counts as standing at an exit. IsAvailable gates each site kind on progress
 * flags in the case state, so the darkroom plate unlocks the dome shutter, and the shutter unlocks
 * the dome signal, while the workshop crank separately unlocks the garage shutter. Exits defer to
 * the case state's own readiness check. NextSites filters sites by availability, and CanActivate
 * adds bot, bell-carrier and reach checks on top. FindReachableObjective picks the nearest
 * activatable site, but may give way to a hiding spot the player is facing.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class ObservatoryCaseRules
{
    public const byte DefinitionVersion = 1;
    public const int FirstSeed = 1;
    public const int MaxJournalEntries = 64;
    public const float SoloSelfReleaseSeconds = 8f;
    public const float RescueSignalCooldownSeconds = 10f;
    public const float ExitRadius = 0.85f;
    private const float DefaultTickSeconds = 0.05f;
    private const float ShaftControlRadius = 2.5f;

    /// <summary>
    /// Fixed room kind and floor for each site kind, with no house style involved; an unlisted kind
    /// throws.
    /// </summary>
    public static (MansionRoomKind Kind, int Floor) ExpectedRoom(ObservatoryCaseSiteKind kind) => kind switch
    {
        ObservatoryCaseSiteKind.Darkroom => (MansionRoomKind.Darkroom, 1),
        ObservatoryCaseSiteKind.DomeShutter => (MansionRoomKind.DomeGallery, 2),
        ObservatoryCaseSiteKind.DomeExit => (MansionRoomKind.EscapeHatch, 2),
        ObservatoryCaseSiteKind.DomeSignal => (MansionRoomKind.ChartArchive, 2),
        ObservatoryCaseSiteKind.WorkshopCrank => (MansionRoomKind.InstrumentWorkshop, 0),
        ObservatoryCaseSiteKind.GarageShutter => (MansionRoomKind.Garage, 0),
        ObservatoryCaseSiteKind.GarageExit => (MansionRoomKind.EscapeHatch, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Style-aware variant that reads the site definition from CaseMapRules, so the floor may be
    /// null.
    /// </summary>
    public static (MansionRoomKind Kind, int? Floor) ExpectedRoom(HouseStyle style, ObservatoryCaseSiteKind kind)
    {
        CaseSiteDefinition site = CaseMapRules.GetSite(style, kind);
        return (site.RoomKind, site.Floor);
    }

    public static bool IsExit(ObservatoryCaseSiteKind kind) =>
        kind is ObservatoryCaseSiteKind.DomeExit or ObservatoryCaseSiteKind.GarageExit;

    /// <summary>
    /// Returns false whenever no observatory case is running; tickSeconds only matters for the dome
    /// signal, where it converts ticks into shutter travel time.
    /// </summary>
    public static bool IsAvailable(GameState state, ObservatoryCaseSiteKind kind, float tickSeconds = DefaultTickSeconds)
    {
        ObservatoryCaseState? caseState = state.ObservatoryCase;
        if (caseState is null)
            return false;
        // Under manor-bell rules the darkroom follows the bell's location instead of the plate
        // flag. The dome signal also needs the departure bell tick at zero and, in Observatory
        // houses, a fully open shutter. The garage shutter needs both the lift request and the
        // hoist start at zero.
        return kind switch
        {
            ObservatoryCaseSiteKind.Darkroom => ManorBellRules.Applies(state) ? ManorBellRules.BellAtLibrary(caseState) : !caseState.Has(ObservatoryCaseProgress.PlateDeveloped),
            ObservatoryCaseSiteKind.DomeShutter => caseState.Has(ObservatoryCaseProgress.PlateDeveloped) &&
                                                  !caseState.Has(ObservatoryCaseProgress.ShutterAligned) &&
                                                  (!ManorBellRules.Applies(state) || caseState.ManorBell.CarrierId is not null),
            ObservatoryCaseSiteKind.DomeSignal => caseState.Has(ObservatoryCaseProgress.ShutterAligned) &&
                                                  !caseState.Has(ObservatoryCaseProgress.SignalSent) &&
                                                  RailDepotCaseRules.DepartureBellTick(state) == 0 &&
                                                  (state.House.Style != HouseStyle.Observatory || ObservatoryRules.ShutterOpening(state, tickSeconds) >= 1f),
            ObservatoryCaseSiteKind.WorkshopCrank => !caseState.Has(ObservatoryCaseProgress.CrankTaken),
            ObservatoryCaseSiteKind.GarageShutter => caseState.Has(ObservatoryCaseProgress.CrankTaken) &&
                                                    !caseState.Has(ObservatoryCaseProgress.GarageOpened) &&
                                                    InfirmaryCaseLiftRules.RequestedAt(state) == 0 &&
                                                    FloodedEstateHoistRules.StartedAt(state) == 0,
            _ => caseState.ExitReady(kind)
        };
    }

    /// <summary>
    /// Yields an empty sequence when no case is running.
    /// </summary>
    public static IEnumerable<ObservatoryCaseSite> NextSites(GameState state, float tickSeconds = DefaultTickSeconds) =>
        state.ObservatoryCase?.Sites.Where(site => IsAvailable(state, site.Kind, tickSeconds)) ?? Array.Empty<ObservatoryCaseSite>();

    public static ObservatoryCaseSite? FindReachableObjective(GameState state, ActorState actor,
        float tickSeconds = DefaultTickSeconds)
    {
        // The cast to a nullable type makes FirstOrDefault return null when nothing matches,
        // rather than a default struct.
        ObservatoryCaseSite? nearest = NextSites(state, tickSeconds)
            .Where(site => CanActivate(state, actor, site, tickSeconds))
            .OrderBy(site => Vector2.DistanceSquared(actor.Position, site.Position))
            .Select(site => (ObservatoryCaseSite?)site)
            .FirstOrDefault();
        // Bots, actors off the ground, and actors with a near-zero facing vector keep the nearest
        // site without the hiding-spot check.
        if (nearest is null || actor.IsBot || actor.VerticalPosition > 0f || actor.Facing.LengthSquared() < 0.001f)
            return nearest;

        ObservatoryCaseSite site = nearest.Value;
        Vector2 toSite = site.Position - actor.Position;
        // Within 0.2 units (0.04 squared), the site always wins.
        if (toSite.LengthSquared() < 0.04f)
            return nearest;

        HideSpotState? spot = HidingRules.FindEnterableSpot(state, actor);
        if (spot is null)
            return nearest;
        Vector2 toSpot = spot.Position - actor.Position;
        // A spot at the actor's own position is skipped, because normalizing a zero vector would
        // give NaN.
        if (toSpot.LengthSquared() < 0.001f)
            return nearest;

        Vector2 facing = Vector2.Normalize(actor.Facing);
        float siteAlignment = Vector2.Dot(facing, Vector2.Normalize(toSite));
        float spotAlignment = Vector2.Dot(facing, Vector2.Normalize(toSpot));
        // The spot must lie within about 35° of the facing (cosine 0.82) and be at least 0.08
        // better aligned than the site. Example: spot dead ahead gives 1.0, site 30° off gives
        // about 0.87, the gap of 0.13 passes, and null is returned so hiding takes precedence.
        return spotAlignment >= 0.82f && spotAlignment - siteAlignment >= 0.08f ? null : nearest;
    }

    /// <summary>
    /// Exits are never activated here; reaching one is tested by IsAtExit instead.
    /// </summary>
    public static bool CanActivate(GameState state, ActorState actor, ObservatoryCaseSite site, float tickSeconds = DefaultTickSeconds) =>
        !IsExit(site.Kind) &&
        IsAvailable(state, site.Kind, tickSeconds) &&
        (!actor.IsBot || CaseJointWorkRules.CanBotActivate(state, site.Kind)) &&
        CanUseManorBellStation(state, actor, site.Kind) &&
        CanReach(state, actor, site);

    /// <summary>
    /// Without manor-bell rules every actor passes. With them, only humans may use the darkroom,
    /// and only the human currently carrying the bell may use the dome shutter.
    /// </summary>
    internal static bool CanUseManorBellStation(GameState state, ActorState actor, ObservatoryCaseSiteKind kind)
    {
        if (!ManorBellRules.Applies(state))
            return true;
        return kind switch
        {
            ObservatoryCaseSiteKind.Darkroom => !actor.IsBot,
            ObservatoryCaseSiteKind.DomeShutter => !actor.IsBot && state.ObservatoryCase.ManorBell.CarrierId == actor.Id,
            _ => true
        };
    }

    public static bool CanReach(GameState state, ActorState actor, ObservatoryCaseSite site) =>
        MissionRules.CanReach(state, actor, new MissionSite(site.RoomId, site.Floor, site.Position));

    /// <summary>
    /// Compares squared distance against ExitRadius squared. Under rail-depot rules, the dome exit
    /// also requires the actor to be at or beyond the site's Y.
    /// </summary>
    public static bool IsAtExit(GameState state, ActorState actor, ObservatoryCaseSite site) =>
        state.ObservatoryCase?.ExitReady(site.Kind) == true &&
        CanReach(state, actor, site) &&
        Vector2.DistanceSquared(actor.Position, site.Position) <= ExitRadius * ExitRadius &&
        (!RailDepotCaseRules.Applies(state) || site.Kind != ObservatoryCaseSiteKind.DomeExit || actor.Position.Y >= site.Position.Y);

    /// <summary>
    /// True when the point lies within 2.5 units of any case site on that floor, or of either
    /// dumbwaiter hatch's controls.
    /// </summary>
    internal static bool ProtectsFloor(GameState state, int floor, Vector2 point)
    {
        static bool nearSite(ObservatoryCaseSite site, int floor, Vector2 point) =>
            site.Floor == floor && Vector2.DistanceSquared(site.Position, point) <= ShaftControlRadius * ShaftControlRadius;
        static bool nearHatchControls(PracticalScareFixture hatch, int floor, Vector2 point) =>
            hatch.Floor == floor && Vector2.DistanceSquared(ManorBellRules.Controls(hatch), point) <= ShaftControlRadius * ShaftControlRadius;
        if (state.ObservatoryCase?.Sites.Any(site => nearSite(site, floor, point)) == true)
            return true;
        if (!ManorBellRules.HasDumbwaiter(state))
            return false;
        // Relies on HasDumbwaiter guaranteeing that the layout and both hatches are present.
        PracticalScareFixtures fixtures = state.House.Layout!.PracticalFixtures;
        return nearHatchControls(fixtures.UpperHatch!.Value, floor, point) ||
               nearHatchControls(fixtures.LowerHatch!.Value, floor, point);
    }
}
