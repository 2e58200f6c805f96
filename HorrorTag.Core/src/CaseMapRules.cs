/*
 * Holds a fixed table of case maps, one per supported house style, and answers lookups against it:
 * titles, hunters, content versions, single site definitions, and which rooms a floor must
 * contain. Lookups on the table go through Map, so an unsupported style raises
 * ArgumentOutOfRangeException rather than returning a default. Sites are stored in a fixed order,
 * and GetSite reads them by the numeric value of the site kind, so the order of each array is part
 * of the contract. DrainsWater and RequiredRooms add style-specific exceptions on top of the
 * table.
 */
namespace HorrorTag.Core;

// Data-driven case definitions: each map's stations and hunter are tabular data.
public static class CaseMapRules
{
    /// <summary>
    /// One map entry: display title, the hunter used on that map, and the site array that GetSite
    /// reads by index; ContentVersion falls back to 1 when an entry does not pass one.
    /// </summary>
    private sealed record CaseMap(string Title, HunterArchetype Hunter, CaseSiteDefinition[] Sites,
        int ContentVersion = 1);

    /// <summary>
    /// Each entry lists five stations followed by two exits, and GetSite maps a site kind to a
    /// definition purely by array position, so inserting, removing or reordering a row changes
    /// which definition every later kind resolves to. In Station calls the float right after the
    /// floor is the noise, and a bare float after the detail text is the exterior bias (for example
    /// -0.45f on the Victorian chapel altar). Exits get an exterior bias of 0.9 unless they pass
    /// their own, as the Outbuildings yard hatch and the rail depot departure platform do with 0.
    /// </summary>
    private static readonly IReadOnlyDictionary<HouseStyle, CaseMap> Maps =
        new Dictionary<HouseStyle, CaseMap>
        {
            [HouseStyle.Victorian] = new("Blackwood Manor Case", HunterArchetype.Wraith,
            [
                Station("Iron Bell", "Take the iron bell", MansionRoomKind.Library, 1, 0.3f,
                    "You recovered the iron bell. Take it to the chapel altar."),
                Station("Chapel altar", "Place the bell on the altar",
                    MansionRoomKind.Chapel, 0, 0.55f, "The bell is ready. Finish the binding at the chapel circle.", -0.45f),
                Station("Binding circle", "Bind the house at the circle",
                    MansionRoomKind.Chapel, 0, 2.45f, "The chapel bell rings. Leave through the chapel door.", effect: CaseSiteEffect.Light),
                Station("Servants' ledger", "Find where the garden is sealed",
                    MansionRoomKind.ServantsQuarters, 1, 0.25f,
                    "The ledger identifies the garden gate linkage. Follow the servants’ wing down to the conservatory."),
                Station("Garden gate linkage", "Sever the garden gate linkage",
                    MansionRoomKind.Conservatory, 0, 0.9f,
                    "The gate swings open. Cross the garden and follow the lane.", effect: CaseSiteEffect.SeverGardenLinkage),
                Exit("Chapel door", MansionRoomKind.Chapel, 0),
                Exit("Garden lane", MansionRoomKind.EscapeHatch, 0)
            ], ContentVersion: 3),
            [HouseStyle.Farmhouse] = new("Hollow Farmhouse Case", HunterArchetype.Caretaker,
            [
                Station("Barn hook", "Take the barn hook", MansionRoomKind.Kitchen, 0, 0.25f,
                    "You have the barn hook. Use it at the counterweight in the machine shed."),
                Station("Barn counterweight", "Release the barn counterweight",
                    MansionRoomKind.Garage, 0, 1.55f, "The drop ladder is released. Lower it from the hayloft."),
                Station("Hayloft ladder", "Lower the hayloft ladder",
                    MansionRoomKind.RafterStorage, 2, 2.35f, "The ladder slams into place. Escape through the hayloft."),
                Station("Cellar crank", "Take the cellar crank",
                    MansionRoomKind.ServantsQuarters, 1, 0.2f,
                    "Take the crank across the field behind the farmhouse to the root-cellar gate."),
                Station("Root-cellar gate", "Crank open the root-cellar gate",
                    MansionRoomKind.Yard, 0, 0.85f, "The cellar gate is open. Take the low passage out.", effect: CaseSiteEffect.OpenCellarGate),
                Exit("Hayloft drop", MansionRoomKind.RafterStorage, 2),
                Exit("Root-cellar passage", MansionRoomKind.EscapeHatch, 0)
            ], ContentVersion: 2),
            [HouseStyle.Asylum] = new("Abandoned Infirmary Case", HunterArchetype.Poltergeist,
            [
                Station("Ward register", "Check the ward register",
                    MansionRoomKind.Library, 1, 0.25f,
                    "The ward register links the ambulance gate to the isolation controls in the security office."),
                Station("Ward isolation terminal", "Isolate the ward from security",
                    MansionRoomKind.FurnaceRoom, 0, 1.35f,
                    "The ground-floor lights go out. Reach the ambulance bay.", effect: CaseSiteEffect.Blackout),
                Station("Ambulance gate", "Release the ambulance gate",
                    MansionRoomKind.Garage, 0, 2.5f, "The ambulance gate clangs open. The drive is clear.", -0.6f),
                Station("Night-shift records", "Collect the night-shift records",
                    MansionRoomKind.Nursery, 1, 0.2f,
                    "The night porter stored the service-door release in the lift. Call it from the laundry."),
                Station("Service lift", "Call the service lift",
                    MansionRoomKind.Laundry, 0, 1.2f, "The lift is bringing the release down. Listen for the landing bell.", -0.6f),
                Exit("Ambulance drive", MansionRoomKind.Garage, 0),
                Exit("Service wing exit", MansionRoomKind.Laundry, 0)
            ], ContentVersion: 3),
            [HouseStyle.HuntingLodge] = new("Hunting Lodge Case", HunterArchetype.Mourner,
            [
                Station("Hunting chart", "Read the blind and creek chart",
                    MansionRoomKind.TrophyRoom, 1, 0.2f,
                    "The chart marks a ford behind the lodge. Get oil for the lookout lantern."),
                Station("Signal oil", "Fuel the creek signal", MansionRoomKind.FurnaceRoom, 0,
                    0.55f, "The lantern is ready. Light it at the lookout by the ford."),
                Station("Lookout marker", "Light the lookout marker",
                    MansionRoomKind.Yard, 0, 1.1f, "The marker is lit. Wade across the exposed ford to the far bank.", effect: CaseSiteEffect.Light),
                Station("Blind whistle", "Trigger the decoy whistle",
                    MansionRoomKind.Yard, 0, 0.25f,
                    "The whistle calls from the far blind. Stay behind the screens and reach the wooded gate.", effect: CaseSiteEffect.Decoy),
                Station("Wooded gate latch", "Unlatch the wooded gate", MansionRoomKind.Yard, 0,
                    0.5f, "The wooded gate is open. Follow the service lane.", effect: CaseSiteEffect.OpenWoodedGate),
                Exit("Far bank of the ford", MansionRoomKind.Yard, 0),
                Exit("Wooded service lane", MansionRoomKind.EscapeHatch, 0)
            ], ContentVersion: 2),
            [HouseStyle.FloodedEstate] = new("Flooded Estate Case", HunterArchetype.Mourner,
            [
                Station("Valve wrench", "Find the pump wrench", MansionRoomKind.Laundry, 1, 0.3f,
                    "The wrench fits the diversion valve in the boiler room."),
                Station("Diversion valve", "Open the diversion valve",
                    MansionRoomKind.BoilerRoom, 0, 0.85f, "The water is ready to drain. Start the pumps at the control box.", -0.55f),
                Station("Pump control", "Start the cellar pumps",
                    MansionRoomKind.BoilerRoom, 0, 1.9f, "The cellar drains. The low route is quiet enough to cross.", 0.45f, CaseSiteEffect.Drain),
                Station("Hoist cable", "Find the hoist cable", MansionRoomKind.RafterStorage, 2,
                    0.3f, "The cable reaches the winch above the flood line.", -0.55f),
                Station("Roof winch", "Rig and run the roof winch", MansionRoomKind.TrophyRoom, 2,
                    2.8f, "The winch gives away your position. Move to the roof hoist while the harness lowers.", effect: CaseSiteEffect.Expose),
                Exit("Drained cellar culvert", MansionRoomKind.FloodedCellar, 0),
                Exit("Upper rescue hoist", MansionRoomKind.RafterStorage, 2)
            ], ContentVersion: 2),
            [HouseStyle.Outbuildings] = new("Misty Outbuildings Case", HunterArchetype.Caretaker,
            [
                Station("Chapel lantern", "Take the chapel signal lantern",
                    MansionRoomKind.Chapel, 0, 0.25f, "Take the chapel light to the watchman's cabin."),
                Station("Watchman's signal", "Light the watchman's lantern",
                    MansionRoomKind.ServantsQuarters, 0, 0.55f,
                    "The cabin signal answers. Light the yard beacon to open the gate.", effect: CaseSiteEffect.Light),
                Station("Yard beacon", "Relay the lantern signal across the yard",
                    MansionRoomKind.Yard, 0, 1.65f, "The beacon releases the north gate. Cross the yard to get out.", effect: CaseSiteEffect.OpenYardGate),
                Station("Hoist sling", "Find the hoist sling",
                    MansionRoomKind.RitualRoom, 0, 0.3f, "The sling fits the hatch hoist at the pump house."),
                Station("Pump-house hoist", "Winch up the yard hatch",
                    MansionRoomKind.BoilerRoom, 0, 2.4f, "The hatch is up. Leave through the yard hatch."),
                Exit("Yard gate", MansionRoomKind.Yard, 0),
                Exit("Yard hatch", MansionRoomKind.EscapeHatch, 0, 0f)
            ], ContentVersion: 2),
            [HouseStyle.Observatory] = new("Observatory Case", HunterArchetype.Wraith,
            [
                Station("Plate station", "Develop the plate", MansionRoomKind.Darkroom, 1, 0.25f,
                    "The plate shows claw marks above the shutter controls. Watch the rafters when the dome turns."),
                Station("Dome controls", "Align the dome shutters",
                    MansionRoomKind.DomeGallery, 2, 1.35f, "The shutters turn. Send the signal from the Chart Archive once the dome opens.", -0.65f),
                Station("Signal lamp", "Send the signal",
                    MansionRoomKind.ChartArchive, 2, 2.6f, "The signal releases the exterior door. Cross the dome gantry.", effect: CaseSiteEffect.OpenObservatoryExit),
                Station("Spare crank", "Take the spare crank",
                    MansionRoomKind.InstrumentWorkshop, 0, 0.25f,
                    "The crank fits the service shutter in the garage."),
                Station("Garage winch", "Crank open the garage",
                    MansionRoomKind.Garage, 0, 2.6f, "The service shutter screeches open. Get outside and down the service ramp.", effect: CaseSiteEffect.OpenObservatoryExit),
                Exit("Dome gantry", MansionRoomKind.EscapeHatch, 2),
                Exit("Service ramp", MansionRoomKind.EscapeHatch, 0)
            ], ContentVersion: 2),
            [HouseStyle.RailDepot] = new("Last Stop Rail Depot Case", HunterArchetype.Wraith,
            [
                Station("Departure ledger", "Read the departure ledger",
                    MansionRoomKind.TicketHall, 0, 0.25f,
                    "The ledger identifies the active track. Set the points at the signal tower."),
                Station("Manual points control", "Set the points for the platform",
                    MansionRoomKind.SignalTower, 1, 1.2f, "The points line up with the passenger platform. Ring the departure bell below."),
                Station("Departure bell", "Ring the departure bell",
                    MansionRoomKind.TicketHall, 0, 2.7f, "The departure bell rings. Cross the yard to the boarding platform while the train approaches.", -0.65f),
                Station("Freight breaker", "Power the freight circuit",
                    MansionRoomKind.RelayOffice, 1, 2.5f,
                    "The freight line has power. Operate the ground-floor freight control.", effect: CaseSiteEffect.Power),
                Station("Freight control", "Open the freight road",
                    MansionRoomKind.FreightShed, 0, 1.3f, "The freight route is open. Cross the yard to the freight road.", effect: CaseSiteEffect.Light),
                Exit("Departure platform", MansionRoomKind.Yard, 0, 0f),
                Exit("Freight road", MansionRoomKind.Yard, 0, 0.9f)
            ], ContentVersion: 2)
        };

    /// <summary>
    /// Keys sorted by enum value once at type initialization, so the list order does not depend on
    /// the dictionary's enumeration order.
    /// </summary>
    public static IReadOnlyList<HouseStyle> SupportedStyles { get; } = [.. Maps.Keys.Order()];
    /// <summary>
    /// Reports an unknown style as false; the accessors below go through Map and throw instead.
    /// </summary>
    public static bool IsSupported(HouseStyle style) => Maps.ContainsKey(style);
    /// <summary>
    /// Title, Hunter and ContentVersion read straight from the map entry and throw
    /// ArgumentOutOfRangeException for unsupported styles.
    /// </summary>
    public static string Title(HouseStyle style) => Map(style).Title;
    public static HunterArchetype Hunter(HouseStyle style) => Map(style).Hunter;
    public static int ContentVersion(HouseStyle style) => Map(style).ContentVersion;
    /// <summary>
    /// The style does not change the result; every supported style returns the same
    /// ObservatoryCaseRules.FirstSeed, and the check makes unsupported styles throw like the other
    /// lookups.
    /// </summary>
    public static int FirstSeed(HouseStyle style) => IsSupported(style) ? ObservatoryCaseRules.FirstSeed
        : throw new ArgumentOutOfRangeException(nameof(style));

    /// <summary>
    /// Resolves a site by casting kind to byte and indexing the style's site array, so the enum
    /// value must line up with the row order in Maps.
    /// </summary>
    public static CaseSiteDefinition GetSite(HouseStyle style, ObservatoryCaseSiteKind kind)
    {
        // Rejects values that are not named members, such as an integer cast to the enum, before
        // they are used as an index; a named value beyond the array's length would still fail at
        // the array access.
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        return Map(style).Sites[(byte)kind];
    }

    /// <summary>
    /// True only for the flooded estate when a case state exists and reports the DomeExit kind
    /// ready; a null ObservatoryCase makes the comparison with true fail, so the result is false
    /// rather than an exception.
    /// </summary>
    public static bool DrainsWater(GameState state) =>
        state.House.Style == HouseStyle.FloodedEstate
        && state.ObservatoryCase?.ExitReady(ObservatoryCaseSiteKind.DomeExit) == true;

    /// <summary>
    /// Collects the distinct room kinds needed by sites on the given floor. For Victorian,
    /// Farmhouse and HuntingLodge, sites in EscapeHatch or BoilerRoom rooms are left out; other
    /// styles keep every room. Example, Victorian floor 0: altar and circle (Chapel), gate linkage
    /// (Conservatory), chapel door (Chapel) and garden lane (EscapeHatch, dropped) yield Chapel and
    /// Conservatory. Farmhouse floor 2 yields RafterStorage once, from the ladder and the hayloft
    /// drop. Map is called right away, so an unknown style throws here, while the filtering waits
    /// until the result is enumerated.
    /// </summary>
    internal static IEnumerable<MansionRoomKind> RequiredRooms(HouseStyle style, int floor) =>
        (from site in Map(style).Sites
        where site.Floor == floor
              && (style is not (HouseStyle.Victorian or HouseStyle.Farmhouse or HouseStyle.HuntingLodge)
                  || site.RoomKind is not (MansionRoomKind.EscapeHatch or MansionRoomKind.BoilerRoom))
        select site.RoomKind).Distinct();

    /// <summary>
    /// Shared lookup behind the accessors; a missing style throws with the parameter name style.
    /// </summary>
    private static CaseMap Map(HouseStyle style) =>
        Maps.TryGetValue(style, out var data) ? data : throw new ArgumentOutOfRangeException(nameof(style));

    /// <summary>
    /// Builds a station definition. The constructor takes detail before room while this helper
    /// takes it after noise, so the row order in Maps differs from the constructor order. Bias
    /// defaults to 0 and effect to None; both are set by initializers after construction.
    /// </summary>
    private static CaseSiteDefinition Station(string name, string action, MansionRoomKind room, int floor,
        float noise, string detail, float bias = 0, CaseSiteEffect effect = CaseSiteEffect.None)
        => new(name, action, detail, room, floor, noise)
        { ExteriorBias = bias, Effect = effect };

    /// <summary>
    /// Builds an exit with an empty detail and zero noise, deriving its action from the name, so
    /// "Chapel door" becomes "Leave through the chapel door". Bias defaults to 0.9.
    /// </summary>
    private static CaseSiteDefinition Exit(string name, MansionRoomKind room, int floor, float bias = .9f) =>
        new CaseSiteDefinition(name, $"Leave through the {name.ToLowerInvariant()}", "", room, floor, 0)
        { ExteriorBias = bias };
}
