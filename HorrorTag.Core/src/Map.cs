/*
 * Byte-backed enums for sound boundaries and surfaces, door opening and orientation, shortcut
 * sides, floor collapse, footstep gaits, hiding spots, house props, styles, bell interactions,
 * room kinds and route hazards, plus an int-backed door latch state.
 */
namespace HorrorTag.Core;

public enum AcousticBoundary : byte
{
    Open,
    Door,
    Wall,
    Floor,
    Stairwell,
    AjarDoor,
}

public enum AcousticSurface : byte
{
    Wood,
    Carpet,
    Tile,
    Stairs,
    Debris,
    Water,
    Blood,
    Grass,
    Gravel,
    Concrete,
}

public enum DoorLatchState
{
    /// <summary>
    /// Open is 0 here, so a default DoorLatchState reads as Open while a default DoorOpening reads
    /// as Closed; the shared names also carry different numbers in the two enums, for example Ajar
    /// is 8 here but 2 in DoorOpening.
    /// </summary>
    Open,
    Closed,
    Blocked,
    Locked,
    Barricaded,
    RuneSealed,
    WalledShut,
    Deadbolted,
    Ajar,
}

public enum DoorOpening : byte
{
    Closed,
    Open,
    Ajar,
}

public enum DoorOrientation : byte
{
    Horizontal,
    Vertical,
}

public enum EscapeShortcutSide : byte
{
    A,
    B,
}

public enum FloorCollapseStage : byte
{
    Bending,
    Cracking,
    Breaking,
    Open,
}

public enum FootstepGait : byte
{
    Crouch,
    Walk,
    Sprint,
    Hunter,
    Landing,
}

public enum HideSpotKind : byte
{
    Under,
    Behind,
    Above,
}

/// <summary>
/// The 23 prop kinds take values 0 to 22; adding a member at the end keeps every existing number.
/// </summary>
public enum HousePropKind : byte
{
    Armchair,
    Bookshelf,
    RockingChair,
    Statue,
    KitchenRange,
    KitchenCounter,
    Bathtub,
    Sink,
    Toilet,
    Workbench,
    MetalShelf,
    WashingMachine,
    GarageCar,
    ExamTable,
    Boiler,
    ObservatoryTelescope,
    DepotWagon,
    DepotTicketBooth,
    DepotBench,
    DepotCargo,
    WardrobeCloset,
    ChestOfDrawers,
    MedicineCabinet,
}

public enum HouseStyle : byte
{
    Victorian,
    Farmhouse,
    Asylum,
    HuntingLodge,
    FloodedEstate,
    Outbuildings,
    Observatory,
    RailDepot,
}

public enum ManorBellInteraction : byte
{
    Send,
    AwaitArrival,
    Receive,
}

/// <summary>
/// The 41 room kinds take values 0 to 40, well inside the byte range of 0 to 255.
/// </summary>
public enum MansionRoomKind : byte
{
    FloodedCellar,
    DiningHall,
    GrandFoyer,
    FurnaceRoom,
    Kitchen,
    Chapel,
    GuestLanding,
    Nursery,
    MasterBedroom,
    TrophyRoom,
    Conservatory,
    Bathroom,
    Library,
    ServantsQuarters,
    AtticLanding,
    RitualRoom,
    TrunkRoom,
    RafterStorage,
    PowderRoom,
    Garage,
    Laundry,
    Ossuary,
    AnatomyTheatre,
    BellTower,
    BoilerRoom,
    GuestSuite,
    Yard,
    EscapeHatch,
    InstrumentWorkshop,
    Darkroom,
    DomeGallery,
    ChartArchive,
    TicketHall,
    WaitingRoom,
    FreightShed,
    RelayOffice,
    SignalTower,
    DispatchWalk,
    WestWing,
    BilliardRoom,
    StoneVault,
}

public enum RoomRouteHazard : byte
{
    LoosePans,
    GarageChain,
    SteamJet,
    DeepWater,
}
