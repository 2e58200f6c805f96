/*
 * Enums for actor conditions, case roles and leads, site effects, final-act stages, incidents,
 * match modes, observatory case events and progress, ritual choices and relics, round modifiers
 * and phases, plus two static classes of constants, one of incident message text and one of a
 * night-vision capacity.
 */
namespace HorrorTag.Core;

public enum ActorCondition : byte
{
    /// <summary>
    /// Active is 0, so an actor whose condition was never set reads as Active.
    /// </summary>
    Active,
    Frightened,
    Stunned,
    Captured,
    Escaped,
    Falling,
    RecoveringFromTag,
}

public enum CaseJointRole : byte
{
    Operator,
    Support,
}

/// <summary>
/// This enum is int-backed, unlike its byte-backed neighbours.
/// </summary>
public enum CasePersonalLeadStatus
{
    FindEvidence,
    ReachExit,
    Missed,
    Verified,
}

internal enum CaseSiteEffect : byte
{
    /// <summary>
    /// None is 0, the value an unassigned site effect holds.
    /// </summary>
    None,
    Light,
    Blackout,
    Power,
    Drain,
    Decoy,
    Expose,
    OpenCellarGate,
    OpenWoodedGate,
    OpenYardGate,
    OpenObservatoryExit,
    SeverGardenLinkage,
}

public enum FinalActStage : byte
{
    /// <summary>
    /// None is 0, the value an unassigned final-act stage holds.
    /// </summary>
    None,
    TagDawn,
    EscapeRun,
    RitualCircle,
}

/// <summary>
/// Const strings are compiled into each referencing call site, so a changed message reaches other
/// assemblies only once they are rebuilt.
/// </summary>
public static class IncidentDetails
{
    public const string DoorOpened = "The door creaks open.";
    public const string DoorClosed = "The door groans shut.";
    public const string QuietDoorOpened = "The latch opens quietly.";
    public const string QuietDoorClosed = "The latch closes quietly.";
    public const string DoorCracked = "The door eases ajar.";
    public const string DoorCrackClosed = "The ajar door eases shut.";
    public const string DoorSlam = "The door slams shut.";
    public const string FloorboardsCreaked = "The floorboards creaked.";
    /// <summary>
    /// These three end with a space, so text appended after them stays separated from the word.
    /// </summary>
    public const string EnteredShelter = "Hidden ";
    public const string ListeningNear = "Listening near ";
    public const string InspectingShelter = "Inspecting ";
    public const string DeadboltWarning = "The Caretaker's bolt starts moving.";
    public const string DeadboltLatched = "The Caretaker's bolt slides home.";
    public const string DeadboltReleased = "The deadbolt falls loose.";
    public const string GazeLockWarning = "The Doll has caught your eye. Look away.";
    public const string GazeLockEngaged = "The Doll's stare slows you. Look away.";
    public const string GazeLockBroken = "The Doll's grip breaks.";
    public const string GazeLockCoordinatedBreak = "Two survivors break the Doll's gaze.";
    public const string LureJobCompleted = "The hunter took the bait.";
    public const string ObjectiveCoverRattle = "You draw attention away from the objective.";
    public const string PowerJobCompleted = "Power restored.";
    public const string EscapeShortcutPrimed = "One shortcut handle is armed.";
    public const string EscapeShortcutOpened = "The shortcut swings open.";
    public const string EscapeShortcutReset = "The shortcut latch resets.";
    public const string DepotLockdownWarning = "Depot lockdown warning.";
    public const string DepotLockdownSwitched = "Depot gates switched.";
}

/// <summary>
/// The 66 incident kinds take values 0 to 65; RoundEnded is 15 here but 4 in
/// ObservatoryCaseEventKind, so casts between the two enums do not map.
/// </summary>
public enum IncidentKind : byte
{
    FloorCreak,
    Lightning,
    DoorFell,
    FloorCollapsed,
    ToolUsed,
    SpellCast,
    DoorToggled,
    LanternToggled,
    LightToggled,
    FloorChanged,
    HideStateChanged,
    LocationRevealed,
    HunterTelltale,
    ActorCaptured,
    ActorTagged,
    RoundEnded,
    WatcherAppeared,
    WatcherNoticed,
    WatcherVanished,
    HunterEcho,
    HiderRattle,
    HauntSealChanged,
    DoorPuzzleFeedback,
    NoiseDecoy,
    JumpscareHit,
    ActionUnavailable,
    DoorSecured,
    DoorUnlocked,
    PowerRestored,
    FlareIgnited,
    EscapeSealStarted,
    EscapeSealBroken,
    EscapeExitOpened,
    EscapeProgress,
    FuseCircuitTripped,
    FuseCircuitRecovered,
    RitualRelicTaken,
    RitualRelicDropped,
    RitualRelicDelivered,
    RitualHoldoutStarted,
    RitualRelicNoise,
    RitualExitOpened,
    HangingChainRattled,
    DeadboltChanged,
    GazeLockChanged,
    TagJobCompleted,
    EscapeShortcutChanged,
    FinalActBegan,
    PropPickedUp,
    PropThrown,
    PropDropped,
    PropImpact,
    PropStaggered,
    SpectatorScare,
    VoodooRevived,
    RoomRouteCrossed,
    Teamwork,
    DepotLockdown,
    MissionProgress,
    SurvivorRescued,
    SurvivorEscaped,
    ObservatoryCaseProgress,
    CaseRescueSignal,
    CaseDoorListen,
    RitualTacticHint,
    TeamPing,
}

public enum MatchMode : byte
{
    Tag,
    Escape,
    Ritual,
    Case,
}

public static class NightVisionRules
{
    /// <summary>
    /// As a const, this value is copied into callers when they compile, and it is the class's only
    /// member.
    /// </summary>
    public const float Capacity = 18f;
}

public enum ObservatoryCaseEventKind : byte
{
    StationActivated,
    Captured,
    Rescued,
    Escaped,
    RoundEnded,
    PursuitSight,
    PursuitSound,
    PursuitTracks,
    PursuitReveal,
    PursuitDecoy,
}

/// <summary>
/// Each stage is its own bit, so progress accumulates with bitwise or; for example PlateDeveloped |
/// SignalSent is 5, and HasFlag(ShutterAligned) on that value is false.
/// </summary>
[System.Flags]
public enum ObservatoryCaseProgress : byte
{
    None = 0,
    PlateDeveloped = 1,
    ShutterAligned = 2,
    SignalSent = 4,
    CrankTaken = 8,
    /// <summary>
    /// Bits 32, 64 and 128 remain free; a flag of 256 would not fit the byte backing.
    /// </summary>
    GarageOpened = 16,
}

public enum ObservatoryCaseSiteKind : byte
{
    Darkroom,
    DomeShutter,
    DomeSignal,
    WorkshopCrank,
    GarageShutter,
    DomeExit,
    GarageExit,
}

public enum ObservatoryCaseStage : byte
{
    Investigate,
    Hunt,
    Extraction,
}

public enum RitualCircleChoice : byte
{
    Gallery,
    Inner,
}

public enum RitualRelicKind : byte
{
    IronBell,
    BoneEffigy,
    AshReliquary,
}

public enum RoundModifier : byte
{
    /// <summary>
    /// Standard is 0, the default modifier.
    /// </summary>
    Standard,
    PowerOut,
    ServiceRoute,
    VoodooRitual,
}

public enum RoundPhase : byte
{
    /// <summary>
    /// Phases are numbered 0 to 4 with Waiting as the default, and the two won phases come last.
    /// </summary>
    Waiting,
    Hiding,
    Hunting,
    HidersWon,
    HauntedWon,
}
