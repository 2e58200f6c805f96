/*
 * Finds, ranks and classifies the doors an actor can use, and decides when a hider may slam one on
 * a hunter. FindDoor is the shared search: it keeps doors on the actor's floor that pass the skip
 * rules and a caller filter, and picks the nearest one within range that the actor faces and can
 * reach a face of. LatchState turns a door's flags into one latch state, and LatchFeedback turns
 * that state into a message. FindSlamDoor chains hider eligibility, FindDoor, LatchState and the
 * door's slam cooldown tick, then allows the slam only if no one besides the chosen hunter stands
 * in the doorway. SoundRange maps a door event's detail text to how far it is heard.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class DoorInteractionRules
{
    public const float SlamReach = 2.2f;
    public const float HunterSlamReach = 6f;
    public const float SlamStunSeconds = 1.5f;
    public const float SlamCooldownSeconds = 5f;
    public const float AjarAngleRadians = MathF.PI / 3f;
    private const float CrackReach = 2.2f;

    /// <summary>
    /// Matches only these four exact texts; any other wording, including the slam text, is not
    /// quiet.
    /// </summary>
    public static bool IsQuiet(string detail) => detail is "The latch opens quietly."
        or "The latch closes quietly."
        or "The door eases ajar."
        or "The ajar door eases shut.";

    /// <summary>
    /// The slam text is heard at 25, the four quiet texts at 7, and any other detail at 14.
    /// </summary>
    public static float SoundRange(string detail) => detail switch
    {
        "The door slams shut." => 25f,
        _ when IsQuiet(detail) => 7f,
        _ => 14f
    };

    /// <summary>
    /// Returns null without searching when there is no observatory case, the actor is a bot, or
    /// TeamworkRules.CanHelp refuses; otherwise it searches closed doors within CrackReach and
    /// drops locked, barricaded, haunt-sealed and deadbolted ones.
    /// </summary>
    public static DoorState? FindCrackableDoor(GameState state, ActorState actor) =>
        state.ObservatoryCase is null || actor.IsBot || !TeamworkRules.CanHelp(state, actor)
            ? null
            : FindDoor(state, actor, CrackReach, true, filter: door => !door.IsLocked
                                                                      && !door.IsBarricaded
                                                                      && !HauntSealRules.IsActive(door)
                                                                      && !DeadboltRules.IsActive(door));

    /// <summary>
    /// True when any non-captured actor on the door's floor is in the padded threshold or within
    /// 0.38 of the ajar leaf or its swing; the 0.38 matches the threshold padding in
    /// OverlapsThreshold.
    /// </summary>
    internal static bool IsCrackSweepOccupied(GameState state, DoorState door)
    {
        var leaf = new AjarDoorLeaf(door);
        return state.Actors.Values.Any(actor => actor.Floor == door.Floor
                                                && actor.Condition != ActorCondition.Captured
                                                && (OverlapsThreshold(actor, door)
                                                    || leaf.Contains(actor.Position, 0.38f)
                                                    || leaf.SweepsOver(actor.Position, 0.38f)));
    }

    public static DoorState? FindDoor(
        GameState state,
        ActorState actor,
        float range = 2.8f,
        bool closedOnly = false,
        bool includeWalled = false,
        Func<DoorState, bool>? filter = null)
    {
        // Squared distances avoid square roots; the default range of 2.8 gives a bound of 7.84.
        var bestDistance = range * range;
        DoorState? best = null;
        foreach (var door in state.House.Doors.Values)
        {
            // Sealed doors are skipped unless includeWalled is set, open doors only when
            // closedOnly is set, and the filter runs only for doors that pass the other checks.
            if (door.Floor != actor.Floor || door.HasFallen
                || IsManagedPassage(state.House, door)
                || !includeWalled && door.IsSealed || closedOnly && door.IsOpen || filter is not null && !filter(door))
            {
                continue;
            }
            var delta = door.Position - actor.Position;
            var distance = delta.LengthSquared();
            // A door at the same distance as the current best loses unless its Id is lower, so the
            // pick does not depend on dictionary order; a door exactly at range is still accepted
            // while nothing is chosen yet. Facing and reach are tested only for doors that would
            // win on distance.
            if (distance > bestDistance || distance == bestDistance && best is not null && door.Id >= best.Id
                || !FacesLatch(actor, door) || !CanReachFace(state.House, actor, door))
            {
                continue;
            }
            best = door;
            bestDistance = distance;
        }
        return best;
    }

    /// <summary>
    /// Arm order sets priority: a sealed door reports WalledShut before deadbolt or rune seal, a
    /// null door reports Closed, and an open door reports Blocked whenever any actor overlaps its
    /// threshold.
    /// </summary>
    public static DoorLatchState LatchState(GameState state, DoorState? door) => door switch
    {
        { IsSealed: true } => DoorLatchState.WalledShut,
        _ when DeadboltRules.IsActive(door) => DoorLatchState.Deadbolted,
        _ when HauntSealRules.IsActive(door) => DoorLatchState.RuneSealed,
        null => DoorLatchState.Closed,
        { IsBarricaded: true } => DoorLatchState.Barricaded,
        { IsLocked: true } => DoorLatchState.Locked,
        { IsOpen: true } => IsOccupied(state, door) ? DoorLatchState.Blocked : DoorLatchState.Open,
        { IsAjar: true } => DoorLatchState.Ajar,
        _ => DoorLatchState.Closed
    };

    /// <summary>
    /// Open, Closed and any other state without its own arm get the default message.
    /// </summary>
    internal static string LatchFeedback(DoorLatchState latch) => latch switch
    {
        DoorLatchState.Blocked => "Someone is in the doorway.",
        DoorLatchState.Locked => "The latch is locked.",
        DoorLatchState.Barricaded => "A barricade holds this door shut.",
        DoorLatchState.RuneSealed => "A rune seal holds this door shut.",
        DoorLatchState.WalledShut => "The manor has walled this passage shut.",
        DoorLatchState.Deadbolted => "Use the latch to release the Caretaker's deadbolt.",
        DoorLatchState.Ajar => "Close the door before securing the latch.",
        _ => "The door is already closed."
    };

    /// <summary>
    /// Bots and actors within 0.85 always count as facing. Otherwise the dot product must reach 0.3
    /// times the distance, which is a cosine of at least 0.3 when Facing is a unit vector; at
    /// distance 2 the dot must be at least 0.6.
    /// </summary>
    internal static bool FacesLatch(ActorState actor, DoorState door)
    {
        var toDoor = door.Position - actor.Position;
        var distance = toDoor.Length();
        return actor.IsBot || distance <= 0.85f
            || System.Numerics.Vector2.Dot(actor.Facing, toDoor) >= 0.3f * distance;
    }

    internal static bool IsManagedPassage(HouseState house, DoorState door) =>
        RailDepotRules.IsManagedPassage(house, door)
        || FarmhouseCaseFieldRules.IsManagedPassage(house, door)
        || HuntingLodgeCaseRules.IsManagedPassage(house, door)
        || OutbuildingRules.IsCaseGate(house, door)
        || ObservatoryCaseGantryRules.IsThreshold(house, door)
        || ManorGardenRules.IsManagedPassage(house, door);

    internal static bool CanReachFace(HouseState house, ActorState actor, DoorState door)
    {
        // The normal is the axis that crosses the door, and the target is a point 0.45 from the
        // door's center on the actor's side of it. A side value of positive zero picks the
        // positive side.
        var normal = door.Orientation == DoorOrientation.Horizontal
            ? System.Numerics.Vector2.UnitY
            : System.Numerics.Vector2.UnitX;
        var side = Vector2.Dot(actor.Position - door.Position, normal);
        var target = door.Position + normal * MathF.CopySign(0.45f, side);
        return HouseGeometry.HasClearDoorFace(house, actor.Floor, actor.Position, target, door.Id)
               && !HouseGeometry.CrossesClosedDoor(house, actor.Floor, actor.Position, target, door.Id);
    }

    public static DoorState? FindSlamDoor(GameState state, ActorState actor)
    {
        // Non-bot actors also find walled doors, but LatchState reports those as WalledShut, which
        // fails the Open or Blocked test. A SlamReadyTick later than the current tick means the
        // door is still cooling down.
        if (!CanSlamAsHider(state, actor) || FindDoor(state, actor, SlamReach, includeWalled: !actor.IsBot) is not { } door
            || LatchState(state, door) is not (DoorLatchState.Open or DoorLatchState.Blocked)
            || door.SlamReadyTick > state.Tick)
        {
            return null;
        }
        // A Blocked doorway can still be slammed when its only occupant is the hunter who would be
        // hit.
        var victim = HiderSlamVictim(state, door, SlamDirection(actor, door));
        return IsOccupied(state, door, victim?.Id) ? null : door;
    }

    internal static bool CanSlamAsHider(GameState state, ActorState actor) => state.Phase == RoundPhase.Hunting
        && actor.Team == Team.Hider
        && actor.CanAct
        && actor.HiddenSpotId is null
        && !actor.IsInFallSequence
        && actor.VerticalPosition <= 0.6f;

    /// <summary>
    /// Returns the unit normal pointing from the actor's side across the door. For a horizontal
    /// door at y 5 and an actor at y 3 the dot is 2, giving +UnitY.
    /// </summary>
    internal static System.Numerics.Vector2 SlamDirection(ActorState actor, DoorState door)
    {
        var normal = door.Orientation == DoorOrientation.Horizontal
            ? System.Numerics.Vector2.UnitY
            : System.Numerics.Vector2.UnitX;
        return normal * MathF.CopySign(1f, Vector2.Dot(door.Position - actor.Position, normal));
    }

    /// <summary>
    /// Picks the eligible hunter nearest the door's center by squared distance, or null when none
    /// qualifies.
    /// </summary>
    internal static ActorState? HiderSlamVictim(GameState state, DoorState door, System.Numerics.Vector2 away) =>
        state.Actors.Values.Where(hunter => CanHitWithDoor(state, hunter, door, away))
            .MinBy(hunter => Vector2.DistanceSquared(hunter.Position, door.Position));

    private static bool CanHitWithDoor(GameState state, ActorState hunter, DoorState door, System.Numerics.Vector2 away)
    {
        if (hunter.Team != Team.Haunted || hunter.Floor != door.Floor || !hunter.CanAct
            || hunter.IsInFallSequence || hunter.VerticalPosition > 0.6f)
        {
            return false;
        }
        // The hunter must lie in a box in front of the door: from -0.12 to 1.18 along the slam
        // direction and within 1.05 across it. With direction UnitY and an offset of (0.5, 1.0),
        // along is 1.0 and across is 0.5, so the hunter is hit if the sight and closed-door checks
        // also pass.
        var aheadOfDoor = hunter.Position - door.Position;
        var along = Vector2.Dot(aheadOfDoor, away);
        return along is >= -0.12f and <= 1.18f
            && MathF.Abs(Vector2.Dot(aheadOfDoor, new System.Numerics.Vector2(-away.Y, away.X))) <= 1.05f
            && HouseGeometry.HasLineOfSight(state.House, door.Floor, door.Position, hunter.Position)
            && !HouseGeometry.CrossesClosedDoor(state.House, door.Floor, door.Position, hunter.Position);
    }

    /// <summary>
    /// With no excluded actor the Id test never fails, so every actor is checked.
    /// </summary>
    internal static bool IsOccupied(GameState state, DoorState door, Guid? excludingActor = null) =>
        state.Actors.Values.Any(actor => actor.Id != excludingActor && OverlapsThreshold(actor, door));

    internal static bool OverlapsThreshold(ActorState actor, DoorState door)
    {
        // The door's sealed half-extents are padded by 0.38 on each axis; actors who are captured
        // or on another floor never overlap.
        var threshold = HouseGeometry.SealedDoorHalfExtents(door)
                        + new System.Numerics.Vector2(0.38f, 0.38f);
        return actor.Floor == door.Floor && actor.Condition != ActorCondition.Captured
               && MathF.Abs(actor.Position.X - door.Position.X) <= threshold.X
               && MathF.Abs(actor.Position.Y - door.Position.Y) <= threshold.Y;
    }
}
