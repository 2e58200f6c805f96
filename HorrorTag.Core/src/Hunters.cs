/*
 * Byte-backed enums for hunter archetypes and adornments, haunting kinds and stages, scare steps,
 * watcher phases and poses, wet fixtures and wraith cling surfaces.
 */
namespace HorrorTag.Core;

public enum HunterArchetype : byte
{
    Caretaker,
    Wraith,
    Poltergeist,
    PorcelainDoll,
    Mourner,
}

public enum HunterAdornment : byte
{
    Classic,
    RustChains,
    FuneralShroud,
    BrassMourningMask,
    IronCage,
    CinderCowl,
    AntlerCrown,
    BriarHarness,
    BoneGorget,
    OxidizedChains,
}

/// <summary>
/// The 22 haunting kinds take values 0 to 21 in listed order.
/// </summary>
public enum HauntingKind : byte
{
    Knocking,
    FalseFootsteps,
    Breathing,
    RockingChair,
    LightWave,
    PassingFigure,
    PassageShift,
    DoorPressure,
    ShelterSearch,
    DistantScream,
    MirrorFigure,
    FalseBell,
    PipeBurst,
    CupboardSlam,
    GarageShutter,
    ThresholdPursuit,
    BlackoutFigure,
    FootstepAftermath,
    WetPressure,
    ServicePhoneRing,
    ServicePhoneReceiver,
    Dumbwaiter,
}

public enum HauntingStage : byte
{
    /// <summary>
    /// Stages are numbered 0 to 3 in listed order, so ordered comparisons between stages follow
    /// this sequence.
    /// </summary>
    Unease,
    Disturbance,
    Manifestation,
    Delirium,
}

internal enum PracticalScareStep : byte
{
    /// <summary>
    /// Unused is 0, so an unassigned field of this internal enum reads as Unused.
    /// </summary>
    Unused,
    Ringing,
    WaitingForPhoneReturn,
    Finished,
}

public enum WatcherEventPhase : byte
{
    Watching,
    Noticed,
}

public enum WatcherPose : byte
{
    Standing,
    Crouched,
    Veiled,
}

public enum WetPressureFixture : byte
{
    Pipe,
    Boiler,
    Sink,
}

public enum WraithClingSurface : byte
{
    Wall,
    Ceiling,
    Dropping,
}
