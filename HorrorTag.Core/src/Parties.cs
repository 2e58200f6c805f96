/*
 * Byte-backed enums for survivor hats, coats and skin tones, teams, actor kinds and AI difficulty.
 */
namespace HorrorTag.Core;

public enum SurvivorHat : byte
{
    /// <summary>
    /// None is 0, so an unassigned hat reads as no hat.
    /// </summary>
    None,
    FlatCap,
    KnitCap,
    Fedora,
    OilskinHood,
    StormCap,
    SignalmanCap,
    CinderBowler,
    ReedTrapper,
    SurveyorHat,
    WardenHood,
}

public enum SurvivorCoat : byte
{
    Charcoal,
    FieldOlive,
    Tobacco,
    Burgundy,
    Gravedigger,
    MourningBlue,
    Saltworn,
    Stationmaster,
    ChapelKeeper,
    CanvasDuster,
    Gamekeeper,
    FoundryApron,
    Stormwatch,
    NightPorter,
}

public enum SkinTone : byte
{
    /// <summary>
    /// Medium is listed first, so it is 0 and the default tone rather than Fair.
    /// </summary>
    Medium,
    Fair,
    Light,
    Olive,
    Brown,
    Deep,
}

public enum Team : byte
{
    Hider,
    Haunted,
}

public enum ActorKind : byte
{
    Human,
    Hunter,
    HiderBot,
    HunterBot,
    Wraith,
}

public enum AiDifficulty : byte
{
    Easy,
    Normal,
    Hard,
    Nightmare,
}
