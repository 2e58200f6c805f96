/*
 * Tracks haunting events and decides how the house may change around its players: staging a
 * haunting by elapsed fraction, placing a figure across a doorway or a search start outside a
 * hiding shell, and sealing doorways. TryShiftPassage filters doors through CanChangePassage,
 * which builds on IsMutablePassage. It then seals one tentatively and reruns AllRoomsConnected,
 * rolling back any seal that would cut off a room. A kept shift bumps the house's
 * TopologyRevision.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed class HauntingEventState
{
    public int Serial { get; init; }
    public HauntingKind Kind { get; init; }
    public Guid TargetActorId { get; init; }
    public Vector2 Position { get; init; }
    public int Floor { get; init; }
    public int PropId { get; init; }
    public float Elapsed { get; set; }
    public float Duration { get; init; }
    public bool IsPaused { get; set; }
    /// <summary>
    /// MemberwiseClone gives a separate event, so changing Elapsed or IsPaused on the copy leaves
    /// the original alone.
    /// </summary>
    public HauntingEventState Clone() => (HauntingEventState)MemberwiseClone();
}

/// <summary>Pure living-house rules.</summary>
public static class LivingHouseRules
{
    /// <summary>
    /// Half the width of the strip a passing figure needs beside its anchor, used by
    /// FindPassingFigureAnchor.
    /// </summary>
    public const float FigureCrossingHalfWidth = 1.85F;
    public const float PassageWarningSeconds = 3F;
    public const float PassageWarningRange = 24F;
    public const float CasePassageWarningSeconds = 3F;
    public const float CasePassageWarningRange = 24F;

    public static bool IsPassageWarning(HauntingEventState haunting)
        => haunting.Kind == HauntingKind.PassageShift && haunting.PropId > 0;

    /// <summary>A passage warning aimed at a specific actor.</summary>
    public static bool IsCasePassageWarning(HauntingEventState haunting)
        => IsPassageWarning(haunting) && haunting.TargetActorId != Guid.Empty;

    /// <summary>A passage warning with no target actor.</summary>
    public static bool IsVersusPassageWarning(HauntingEventState haunting)
        => IsPassageWarning(haunting) && haunting.TargetActorId == Guid.Empty;

    /// <summary>
    /// Below 0.22 is Unease, below 0.5 Disturbance, below 0.75 Manifestation, else Delirium; 0.6
    /// gives Manifestation, negatives give Unease and values past 1 give Delirium.
    /// </summary>
    public static HauntingStage StageAt(float elapsedFraction) =>
        elapsedFraction < 0.22F ? HauntingStage.Unease
        : elapsedFraction < 0.5F ? HauntingStage.Disturbance
        : elapsedFraction < 0.75F ? HauntingStage.Manifestation : HauntingStage.Delirium;

    /// <summary>A deterministic doorway-crossing view anchor.</summary>
    public static Vector2? FindPassingFigureAnchor(HouseState house, ActorState viewer, DoorState door)
    {
        // Only an unsealed door on the viewer's floor that is open or fallen can show a crossing.
        if (door.Floor != viewer.Floor || door.IsSealed || !door.IsOpen && !door.HasFallen) return null;
        Vector2 through = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
        // Through is turned away from the viewer so anchors land on the far side of the doorway.
        if (Vector2.Dot(viewer.Position - door.Position, through) >= 0) through = -through;
        Vector2 lateral = new Vector2(through.Y, -through.X) * FigureCrossingHalfWidth;
        // Nearest depth first; each anchor needs a room, the viewer's sight and a walkable strip
        // 1.85 to either side for the figure's crossing.
        foreach (float distance in new[] { 0.82F, 1.12F, 1.48F })
        {
            Vector2 anchor = door.Position + through * distance;
            if (HouseGeometry.FindRoom(house, door.Floor, anchor) is not null &&
                HouseGeometry.HasLineOfSight(house, door.Floor, viewer.Position, anchor) &&
                HouseGeometry.HasWalkableSegment(house, door.Floor, anchor - lateral, anchor + lateral)) return anchor;
        }
        return null;
    }

    /// <summary>The shell's own outward side: away from the tucked hiding pose.</summary>
    public static Vector2? FindShelterSearchStart(HouseState house, HideSpotState spot)
    {
        Vector2 entry = spot.InteractionPosition;
        Vector2 exterior = entry - spot.Position;
        // An interaction point on the shell's own position gives no outward side.
        if (exterior.LengthSquared() < 0.001F) return null;
        exterior = Vector2.Normalize(exterior);
        Vector2 lateral = new(-exterior.Y, exterior.X);
        if (HouseGeometry.FindRoom(house, spot.Floor, entry) is not { } room) return null;
        // Try the diagonals off the shell's outward face before the face itself,
        // farthest start first.
        foreach (float offset in new[] { 0.65F, -0.65F, 0F })
        foreach (float distance in new[] { 6.2F, 4.7F, 3.5F })
        {
            // An offset of 0.65 turns the direction about 33 degrees off the outward face; a start
            // must be in the entry's room and walkable back to the entry.
            Vector2 start = entry + Vector2.Normalize(exterior + lateral * offset) * distance;
            if (HouseGeometry.FindRoom(house, spot.Floor, start)?.Id == room.Id &&
                HouseGeometry.HasWalkableSegment(house, spot.Floor, start, entry)) return start;
        }
        return null;
    }

    /// <summary>Every room except escape hatches is reachable from the first room
    /// through passable doors and stairs.</summary>
    public static bool AllRoomsConnected(HouseState house, int? excludedDoorId = null)
    {
        if (house.Layout is not { } layout) return false;
        Dictionary<int, List<int>> links = layout.Rooms
            .Where(room => room.Kind != MansionRoomKind.EscapeHatch)
            .ToDictionary(room => room.Id, _ => new List<int>());
        // Links are undirected and skip hatches, unresolved sides and self-links; duplicates are
        // harmless since the search skips visited rooms.
        void Link(MansionRoom? a, MansionRoom? b)
        {
            if (a is null || b is null || a.Id == b.Id ||
                a.Kind == MansionRoomKind.EscapeHatch || b.Kind == MansionRoomKind.EscapeHatch) return;
            links[a.Id].Add(b.Id);
            links[b.Id].Add(a.Id);
        }
        // A fallen door links even when locked or barricaded; a sealed door never does.
        foreach (DoorState door in house.Doors.Values.Where(door =>
            door.Id != excludedDoorId && !door.IsSealed &&
            (door.HasFallen || !door.IsLocked && !door.IsBarricaded)))
        {
            // When a door is excluded, only doorways spanned by standing
            // geometry count as links.
            Vector2 through = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
            if (excludedDoorId is not null && !HasStandingDoorway(house, door)) continue;
            // Each side is sampled one unit along the through axis.
            Link(HouseGeometry.FindRoom(house, door.Floor, door.Position + through),
                HouseGeometry.FindRoom(house, door.Floor, door.Position - through));
        }
        // A staircase links the room at its position on each of its two floors.
        foreach (StaircaseState stair in house.Staircases.Values)
            Link(HouseGeometry.FindRoom(house, stair.LowerFloor, stair.Position),
                HouseGeometry.FindRoom(house, stair.UpperFloor, stair.Position));
        HashSet<int> visited = [];
        Queue<int> pending = new();
        // Breadth-first search from the first layout room; connected means every non-hatch room
        // was visited.
        pending.Enqueue(layout.Rooms[0].Id);
        while (pending.TryDequeue(out int id))
            if (visited.Add(id))
                foreach (int other in links[id]) pending.Enqueue(other);
        return visited.Count == links.Count;
    }

    /// <summary>Whether standing geometry spans the doorway across its thickness.</summary>
    internal static bool HasStandingDoorway(HouseState house, DoorState door)
    {
        Vector2 through = door.Orientation == DoorOrientation.Horizontal
            ? Vector2.UnitY : Vector2.UnitX;
        // Checks a two-unit segment straddling the door, one unit each way along its through axis.
        return HouseGeometry.HasStandingGeometrySegment(
            house, door.Floor, door.Position + through, door.Position - through);
    }

    /// <summary>An ordinary doorway: not fallen, locked, barricaded or bolted, not a
    /// dome-ring or managed door, not an escape, modifier or mission door, and not beside a stair.</summary>
    internal static bool IsMutablePassage(GameState state, DoorState door) =>
        state.House.Layout is not null &&
        !door.HasFallen && !door.IsLocked && !door.IsBarricaded && !DeadboltRules.IsActive(door) &&
        !ObservatoryRules.IsDomeRingDoor(state.House, door) &&
        !DoorInteractionRules.IsManagedPassage(state.House, door) &&
        state.Escape?.Shortcut?.DoorId != door.Id &&
        state.ModifierDoorId != door.Id &&
        state.Mission?.KeyDoorId != door.Id &&
        state.Mission?.ShortcutDoorId != door.Id &&
        !state.House.Staircases.Values.Any(stair =>
            stair.Connects(door.Floor) && Vector2.DistanceSquared(stair.Position, door.Position) < 25);

    /// <summary>A passage changes only with nobody close by and no watching human
    /// player able to see either side of the doorway.</summary>
    public static bool CanChangePassage(GameState state, DoorState door)
    {
        if (!IsMutablePassage(state, door)) return false;
        foreach (ActorState actor in state.Actors.Values.Where(actor => actor.Floor == door.Floor))
        {
            Vector2 offset = door.Position - actor.Position;
            // Anyone within 4.5 units blocks the change, bots and captured actors included, since
            // this test comes before they are skipped.
            if (offset.LengthSquared() < 4.5F * 4.5F) return false;
            // Only a free human within 32 units facing toward the door counts as watching; for a
            // unit Facing, 0.25 allows about 75 degrees either side.
            if (actor.IsBot || actor.Condition == ActorCondition.Captured ||
                offset.LengthSquared() >= 32 * 32 ||
                Vector2.Dot(Vector2.Normalize(offset), actor.Facing) <= 0.25F) continue;
            Vector2 through = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
            // Sight of a point 0.7 past the door on either side is enough to block.
            if (HouseGeometry.HasLineOfSight(state.House, door.Floor, actor.Position, door.Position + through * 0.7F) ||
                HouseGeometry.HasLineOfSight(state.House, door.Floor, actor.Position, door.Position - through * 0.7F)) return false;
        }
        return true;
    }

    /// <summary>
    /// Seal one deterministic eligible doorway, reopening a previously sealed one,
    /// as long as every room stays connected; bumps the topology revision.
    /// </summary>
    public static DoorState? TryShiftPassage(
        GameState state,
        int selectionOffset,
        Func<DoorState, bool>? eligible = null,
        Func<bool>? preservesRoutes = null,
        bool ignoreAuthoredSeals = false)
    {
        // Sorting by id makes the choice depend only on selectionOffset, not on dictionary order.
        DoorState[] candidates = state.House.Doors.Values
            .Where(door => (eligible?.Invoke(door) ?? true) && CanChangePassage(state, door))
            .OrderBy(door => door.Id).ToArray();
        // The lowest-id sealed candidate is reopened when a new door is sealed, so a shift swaps
        // one seal for another.
        DoorState? alreadySealed = candidates.FirstOrDefault(door => door.IsSealed);
        // With nothing to swap, a new seal is refused once two or more doors are sealed. The
        // escape shortcut door is not counted, and with ignoreAuthoredSeals only mutable doors are
        // counted.
        if (alreadySealed is null &&
            state.House.Doors.Values.Count(door =>
                door.IsSealed &&
                state.Escape?.Shortcut?.DoorId != door.Id &&
                (!ignoreAuthoredSeals || IsMutablePassage(state, door))) >= 2) return null;
        for (int i = 0; i < candidates.Length; i++)
        {
            // The start index is selectionOffset modulo the count, taken unsigned so negative
            // offsets stay in range; offset 7 with three candidates tries 1, 2, then 0. An empty
            // list never reaches the modulo.
            DoorState selected = candidates[(i + (int)((uint)selectionOffset % (uint)candidates.Length)) % candidates.Length];
            if (selected.IsSealed) continue;
            // Seals change first so AllRoomsConnected and the preservesRoutes callback judge the
            // house as it would be.
            if (alreadySealed is not null) alreadySealed.IsSealed = false;
            selected.IsSealed = true;
            if (AllRoomsConnected(state.House) && (preservesRoutes?.Invoke() ?? true))
            {
                // Open states change only on success: the new seal shuts, the reopened door opens,
                // and TopologyRevision marks the change.
                selected.IsOpen = false;
                if (alreadySealed is not null) alreadySealed.IsOpen = true;
                state.House.TopologyRevision++;
                return selected;
            }
            // A rejected swap restores both seals before the next candidate; IsOpen was left
            // untouched.
            selected.IsSealed = false;
            if (alreadySealed is not null) alreadySealed.IsSealed = true;
        }
        // Null when there is no candidate, or none that keeps every room connected and routes
        // intact.
        return null;
    }
}
