/*
 * Byte-backed enums for tools, abilities, flare hues, loose props, seal runes, team pings and
 * teamwork actions, each member numbered from zero in the order it is listed.
 */
namespace HorrorTag.Core;

public enum ToolKind : byte
{
    DoorLock,
    Barricade,
    FlashCharm,
    NoiseMaker,
    Flare,
}

public enum AbilityKind : byte
{
    RevealPulse,
    ShadowDash,
    DoorSlam,
    Jumpscare,
    HauntSeal,
    HauntEcho,
    Signature,
}

public enum FlareHue : byte
{
    Ember,
    Violet,
    GhostGreen,
    ColdWhite,
    Cobalt,
    Sulfur,
    SignalRed,
    Rose,
    Magnesium,
}

public enum LoosePropKind : byte
{
    Bottle,
    Brick,
    HandTool,
}

public enum SealRune : byte
{
    Eye,
    Bell,
    Thorn,
}

public enum TeamPingKind : byte
{
    Danger,
    Help,
    Location,
    Item,
}

public enum TeamworkAction : byte
{
    BraceDoor,
    PassItem,
    FetchSupply,
    ScoutRoute,
    BotFollow,
    BotHold,
    BotInteract,
    /// <summary>
    /// PingDanger through PingItem are 7 to 10 here but Danger through Item are 0 to 3 in
    /// TeamPingKind, so a plain cast between the two enums does not line up.
    /// </summary>
    PingDanger,
    PingHelp,
    PingLocation,
    PingItem,
    CrackDoor,
}
