/*
 * Holds the mutable per-round state of actors, doors, staircases, hide spots, house lights and
 * collapsing floor cells, each with a Clone method that builds a new instance property by
 * property. Several timed effects are stored as absolute tick numbers that are compared with the
 * current tick, as CanSeeAt does for blindness. StaircaseState also converts between world space
 * and a staircase-local frame in which landings lie along local Y, and FloorCell is a value-equal
 * key that places a collapse on a floor grid.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// One actor's full simulation state. Every property except Id, DisplayName, Difficulty and
/// Appearance can be reassigned, and Tools and Cooldowns are dictionaries owned by this instance.
/// </summary>
public sealed class ActorState
{
    public required Guid Id { get; init; }
    public required string DisplayName { get; init; }
    public required Team Team { get; set; }
    public required ActorKind Kind { get; set; }
    public bool IsBot { get; set; }
    public AiDifficulty Difficulty { get; init; } = AiDifficulty.Normal;
    public HunterArchetype HunterArchetype { get; set; } = HunterArchetype.Caretaker;
    public PlayerAppearance Appearance { get; init; }
    public Vector2 Position { get; set; }
    public int Floor { get; set; }
    public Vector2 Facing { get; set; } = Vector2.UnitY;
    public ActorCondition Condition { get; set; } = ActorCondition.Active;
    public float Stamina { get; set; } = 100;
    public float Fear { get; set; }
    public float Noise { get; set; }
    public bool FlashlightOn { get; set; } = true;
    public float NightVisionCharge { get; set; } = NightVisionRules.Capacity;
    public bool NightVisionActive { get; set; }
    public bool FlareSpent { get; set; }
    /// <summary>
    /// Blindness lasts while the current tick is below this value; see CanSeeAt.
    /// </summary>
    public int BlindedUntilTick { get; set; }
    public int VeiledUntilTick { get; set; }
    public WraithClingState? WraithCling { get; set; }
    public int SteamBlindedUntilTick { get; set; }
    public float VoiceActivity { get; set; }
    public bool IsWhispering { get; set; }
    public bool IsCrouching { get; set; }
    public bool IsHoldingBreath { get; set; }
    public bool IsSprinting { get; set; }
    public float VerticalPosition { get; set; }
    public float VerticalVelocity { get; set; }
    public float FallProgress { get; set; }
    /// <summary>
    /// Non-null while the actor occupies a hide spot; the threshold pursuit rules treat an actor
    /// with a value here as out of play.
    /// </summary>
    public int? HiddenSpotId { get; set; }
    /// <summary>
    /// These four door and fuse puzzle fields are not all reset together: ClearDoorPuzzle resets
    /// the first three of them (id, progress and read deadline) but leaves FusePuzzleFloor alone.
    /// </summary>
    public int? DoorPuzzleId { get; set; }
    public int? FusePuzzleFloor { get; set; }
    public byte DoorPuzzleProgress { get; set; }
    public int DoorPuzzleReadUntilTick { get; set; }
    public int HideStreakTicks { get; set; }
    public int LongestHideTicks { get; set; }
    public int NoiseBonusPoints { get; set; }
    public int HunterTags { get; set; }
    public int ManorTasks { get; set; }
    public bool RestoredFloorCircuit { get; set; }
    public int RattleCooldownUntilTick { get; set; }
    /// <summary>
    /// Clone copies the entries of Tools and Cooldowns into fresh dictionaries, so later changes to
    /// a clone's tools or cooldowns never reach the original.
    /// </summary>
    public Dictionary<ToolKind, int> Tools { get; } = new();
    public Dictionary<AbilityKind, float> Cooldowns { get; } = new();
    public float StillTime { get; set; }
    public float RevealedTimer { get; set; }
    public Vector2? InvestigationTarget { get; set; }
    public int InvestigationFloor { get; set; }
    public float InvestigationTimer { get; set; }
    public float ConditionTimer { get; set; }
    public int TagImmunityUntilTick { get; set; }
    public uint LastCommandSequence { get; set; }
    public Guid? GazeLockSourceId { get; set; }
    public int GazeLockReadyTick { get; set; }
    public int GazeLockUntilTick { get; set; }
    public int PropStaggerImmuneUntilTick { get; set; }
    /// <summary>
    /// Frightened actors can still act. Every other condition except Active blocks action.
    /// </summary>
    public bool CanAct => Condition is ActorCondition.Active or ActorCondition.Frightened;
    /// <summary>
    /// Sight returns on the exact tick each blindness ends, and both must have ended: with
    /// BlindedUntilTick 50 and SteamBlindedUntilTick 0, tick 49 gives false and tick 50 gives true.
    /// </summary>
    public bool CanSeeAt(int tick) => BlindedUntilTick <= tick && SteamBlindedUntilTick <= tick;
    /// <summary>
    /// A stunned actor counts as recovering from a fall only once FallProgress has reached 1; a
    /// stun with lower progress is an ordinary stun and leaves IsInFallSequence false.
    /// </summary>
    public bool IsRecoveringFromFall => Condition == ActorCondition.Stunned && FallProgress >= 1f;
    public bool IsInFallSequence => Condition is ActorCondition.Falling || IsRecoveringFromFall;

    public void ClearDoorPuzzle() { DoorPuzzleId = null; DoorPuzzleProgress = 0; DoorPuzzleReadUntilTick = 0; }
    /// <summary>
    /// Returns a snapshot built by assigning each property in turn and rebuilding both
    /// dictionaries. A settable property added to the class but not to the initializer below keeps
    /// its default in the copy, while a missing required one fails to compile.
    /// </summary>
    public ActorState Clone()
    {
        var copy = new ActorState { Id = Id, DisplayName = DisplayName, Team = Team, Kind = Kind, IsBot = IsBot, Difficulty = Difficulty, HunterArchetype = HunterArchetype, Appearance = Appearance, Position = Position, Floor = Floor, Facing = Facing, Condition = Condition, Stamina = Stamina, Fear = Fear, Noise = Noise, FlashlightOn = FlashlightOn, NightVisionCharge = NightVisionCharge, NightVisionActive = NightVisionActive, FlareSpent = FlareSpent, BlindedUntilTick = BlindedUntilTick, VeiledUntilTick = VeiledUntilTick, WraithCling = WraithCling, SteamBlindedUntilTick = SteamBlindedUntilTick, VoiceActivity = VoiceActivity, IsWhispering = IsWhispering, IsCrouching = IsCrouching, IsHoldingBreath = IsHoldingBreath, IsSprinting = IsSprinting, VerticalPosition = VerticalPosition, VerticalVelocity = VerticalVelocity, FallProgress = FallProgress, HiddenSpotId = HiddenSpotId, DoorPuzzleId = DoorPuzzleId, FusePuzzleFloor = FusePuzzleFloor, DoorPuzzleProgress = DoorPuzzleProgress, DoorPuzzleReadUntilTick = DoorPuzzleReadUntilTick, HideStreakTicks = HideStreakTicks, LongestHideTicks = LongestHideTicks, NoiseBonusPoints = NoiseBonusPoints, HunterTags = HunterTags, ManorTasks = ManorTasks, RestoredFloorCircuit = RestoredFloorCircuit, RattleCooldownUntilTick = RattleCooldownUntilTick, StillTime = StillTime, RevealedTimer = RevealedTimer, InvestigationTarget = InvestigationTarget, InvestigationFloor = InvestigationFloor, InvestigationTimer = InvestigationTimer, ConditionTimer = ConditionTimer, TagImmunityUntilTick = TagImmunityUntilTick, LastCommandSequence = LastCommandSequence, GazeLockSourceId = GazeLockSourceId, GazeLockReadyTick = GazeLockReadyTick, GazeLockUntilTick = GazeLockUntilTick, PropStaggerImmuneUntilTick = PropStaggerImmuneUntilTick };
        foreach (var item in Tools) copy.Tools[item.Key] = item.Value;
        foreach (var cooldown in Cooldowns) copy.Cooldowns[cooldown.Key] = cooldown.Value;
        return copy;
    }
}

public sealed class DoorState
{
    public required int Id { get; init; }
    public required Vector2 Position { get; init; }
    public int Floor { get; init; }
    public DoorOrientation Orientation { get; init; }
    public DoorOpening Opening { get; set; }
    /// <summary>
    /// Only Open reads as open, so an ajar door gives false; writing false always sets Closed,
    /// which also shuts an ajar door.
    /// </summary>
    public bool IsOpen { get => Opening == DoorOpening.Open; set => Opening = value ? DoorOpening.Open : DoorOpening.Closed; }
    public bool IsAjar => Opening == DoorOpening.Ajar;
    public bool IsLocked { get; set; }
    public bool IsBarricaded { get; set; }
    public bool HasFallen { get; set; }
    public bool IsSealed { get; set; }
    public int HauntSealUntilTick { get; set; }
    public int SlamReadyTick { get; set; }
    public Guid? DeadboltOwnerId { get; set; }
    public int DeadboltLatchAtTick { get; set; }
    public int DeadboltUntilTick { get; set; }
    public DoorState Clone() => new() { Id = Id, Position = Position, Floor = Floor, Orientation = Orientation, Opening = Opening, IsLocked = IsLocked, IsBarricaded = IsBarricaded, HasFallen = HasFallen, IsSealed = IsSealed, HauntSealUntilTick = HauntSealUntilTick, SlamReadyTick = SlamReadyTick, DeadboltOwnerId = DeadboltOwnerId, DeadboltLatchAtTick = DeadboltLatchAtTick, DeadboltUntilTick = DeadboltUntilTick };
}

/// <summary>
/// A flight between LowerFloor and UpperFloor whose local frame is centred on Position and, when
/// IsRotated, turned a quarter turn from world axes.
/// </summary>
public sealed class StaircaseState
{
    public required int Id { get; init; }
    public required Vector2 Position { get; init; }
    public required int LowerFloor { get; init; }
    public required int UpperFloor { get; init; }
    public bool IsRotated { get; init; }
    /// <summary>
    /// The door nearest the staircase on the floors it connects; haunt seals leave it alone.
    /// </summary>
    public int NearestDoorId { get; init; }
    public const float FlightHalfRun = 2.2f, LaneHalfWidth = 1.55f, LaneHalfLength = 2.6f, LandingDistance = 3.3f;
    internal const float LandingThreshold = 2.05f;
    /// <summary>
    /// World-space half extents, swapped when rotated so the long 2.55 side follows local Y, which
    /// ToWorld maps onto world X.
    /// </summary>
    public Vector2 CutoutHalfExtents => IsRotated ? new(2.55f, 1.75f) : new(1.75f, 2.55f);
    public bool Connects(int floor) => floor == LowerFloor || floor == UpperFloor;
    /// <summary>
    /// Rotated local (x, y) becomes world offset (y, -x); ToLocal applies the inverse, so
    /// ToLocal(ToWorld(p)) returns p.
    /// </summary>
    public Vector2 ToWorld(Vector2 local) => Position + (IsRotated ? new Vector2(local.Y, -local.X) : local);
    public Vector2 ToLocal(Vector2 world) { var relative = world - Position; return IsRotated ? new Vector2(-relative.Y, relative.X) : relative; }
    /// <summary>
    /// The LowerFloor landing lies on the +Y local side and any other floor's on the −Y side.
    /// Unrotated at (10, 5): lower landing (10, 8.3), upper (10, 1.7); rotated, the lower landing
    /// is (13.3, 5).
    /// </summary>
    public Vector2 Landing(int floor, float distance = LandingDistance) => ToWorld(new(0, floor == LowerFloor ? distance : -distance));
    /// <summary>
    /// Box test in local space with inclusive edges; taking absolute values makes the box symmetric
    /// about Position.
    /// </summary>
    internal bool Contains(Vector2 point, float halfWidth, float halfLength) { var local = Vector2.Abs(ToLocal(point)); return local.X <= halfWidth && local.Y <= halfLength; }
    public StaircaseState Clone() => new() { Id = Id, Position = Position, LowerFloor = LowerFloor, UpperFloor = UpperFloor, IsRotated = IsRotated, NearestDoorId = NearestDoorId };
}

public sealed class HideSpotState
{
    public required int Id { get; init; }
    public required Vector2 Position { get; init; }
    public required int Floor { get; init; }
    public required HideSpotKind Kind { get; init; }
    public required string Label { get; init; }
    public required Vector2 FootprintHalfExtents { get; init; }
    public required Vector2 InteractionPosition { get; init; }
    public required Vector2 HiddenPosition { get; init; }
    public required Vector2 ExitPosition { get; init; }
    public required Vector2 AlternateExitPosition { get; init; }
    public HideSpotState Clone() => new() { Id = Id, Position = Position, Floor = Floor, Kind = Kind, Label = Label, FootprintHalfExtents = FootprintHalfExtents, InteractionPosition = InteractionPosition, HiddenPosition = HiddenPosition, ExitPosition = ExitPosition, AlternateExitPosition = AlternateExitPosition };
}

public sealed class HouseLightState
{
    public required int Id { get; init; }
    public required Vector2 Position { get; init; }
    public required int Floor { get; init; }
    public Vector2? SwitchPosition { get; set; }
    public Vector2 SwitchNormal { get; set; }
    public bool IsOn { get; set; } = true;
    public bool DesiredOn { get; set; } = true;
    public float FlickerTimer { get; set; }
    public HouseLightState Clone() => new() { Id = Id, Position = Position, Floor = Floor, SwitchPosition = SwitchPosition, SwitchNormal = SwitchNormal, IsOn = IsOn, DesiredOn = DesiredOn, FlickerTimer = FlickerTimer };
}

/// <summary>
/// Value equality over floor and integer coordinates lets cells serve as dictionary keys; Center
/// uses X and Y directly as a world point and ignores Floor.
/// </summary>
public readonly record struct FloorCell(int Floor, int X, int Y) { public Vector2 Center => new(X, Y); }

public sealed class FloorCollapseState
{
    /// <summary>
    /// ThresholdPursuitRules scales this by .8 when keeping pursuit routes clear of collapsing
    /// cells.
    /// </summary>
    public const float Radius = .9f;
    public required FloorCell Cell { get; init; }
    public Guid? TriggerActorId { get; init; }
    public FloorCollapseStage Stage { get; set; } = FloorCollapseStage.Bending;
    public float StageProgress { get; set; }
    public FloorCollapseState Clone() => new() { Cell = Cell, TriggerActorId = TriggerActorId, Stage = Stage, StageProgress = StageProgress };
}
