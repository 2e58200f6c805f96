/*
 * Holds the mutable snapshot of a round: the house's doors, stairs, hide spots, lights, fuse
 * circuits and floor hazards, and the game's phase, timers, actors and world props. Clone
 * duplicates it so that each nested entry with a Clone call gets its own copy, while the layout
 * and some list and dictionary elements are copied as they stand. WraithClingRules decides where a
 * Wraith hunter may attach to a wall and how it moves while attached. FindAttachment picks the
 * nearest suitable long wall face along the aim, SlideAlongWall and CanTraverseCeiling limit
 * movement, and HasValidAnchor rechecks a cling against the current layout. All geometry works on
 * one floor's 2D plane, and HasSafeTravel is the shared test for bounds, walkability, closed doors
 * and collapsed floor cells.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed class HouseState
{
    public HouseStyle Style { get; init; } = HouseStyle.Victorian;
    public HouseLayout? Layout { get; set; }
    public int TopologyRevision { get; set; }
    public Dictionary<int, DoorState> Doors { get; } = new();
    public Dictionary<int, StaircaseState> Staircases { get; } = new();
    public Dictionary<int, HideSpotState> HideSpots { get; } = new();
    public Dictionary<int, HouseLightState> Lights { get; } = new();
    public Dictionary<int, FuseCircuitState> FuseCircuits { get; } = new();
    public bool FuseOverloadSpent { get; set; }
    public bool WaterDrained { get; set; }
    public HashSet<(int Floor, int Cell)> CreakingFloorCells { get; } = new();
    public Dictionary<FloorCell, FloorCollapseState> FloorCollapses { get; } = new();

    public HouseState Clone()
    {
        // Layout is assigned by reference, so both copies share one layout object and changes to
        // it show in both.
        HouseState copy = new()
        {
            Style = Style,
            Layout = Layout,
            TopologyRevision = TopologyRevision,
            FuseOverloadSpent = FuseOverloadSpent,
            WaterDrained = WaterDrained
        };
        foreach (KeyValuePair<int, DoorState> item in Doors) copy.Doors.Add(item.Key, item.Value.Clone());
        foreach (KeyValuePair<int, StaircaseState> item in Staircases) copy.Staircases.Add(item.Key, item.Value.Clone());
        foreach (KeyValuePair<int, HideSpotState> item in HideSpots) copy.HideSpots.Add(item.Key, item.Value.Clone());
        foreach (KeyValuePair<int, HouseLightState> item in Lights) copy.Lights.Add(item.Key, item.Value.Clone());
        foreach (KeyValuePair<int, FuseCircuitState> item in FuseCircuits) copy.FuseCircuits.Add(item.Key, item.Value.Clone());
        // The set holds value tuples, so UnionWith gives the copy an independent set.
        copy.CreakingFloorCells.UnionWith(CreakingFloorCells);
        foreach (KeyValuePair<FloorCell, FloorCollapseState> item in FloorCollapses) copy.FloorCollapses.Add(item.Key, item.Value.Clone());
        return copy;
    }
}

public sealed class GameState
{
    public int Tick { get; set; }
    public int RoundGeneration { get; set; }
    public int FinalActStartedAtTick { get; set; }
    public int DomeShutterAtTick { get; set; }
    public int DepotLockdownAtTick { get; set; }
    public RoundPhase Phase { get; set; } = RoundPhase.Waiting;
    public MatchMode MatchMode { get; set; }
    public RoundModifier Modifier { get; set; }
    public int? ModifierDoorId { get; set; }
    public EscapeState? Escape { get; set; }
    public RitualState? Ritual { get; set; }
    public SurvivalMissionState? Mission { get; set; }
    public ObservatoryCaseState? ObservatoryCase { get; set; }
    public Dictionary<Guid, MissionRescue> MissionRescues { get; } = new();
    public float PhaseTimeRemaining { get; set; }
    public float HunterSpeedMultiplier { get; set; } = 1;
    public Dictionary<Guid, ActorState> Actors { get; } = new();
    public HouseState House { get; set; } = new();
    public HorrorDirectorState HorrorDirector { get; set; } = new();
    public List<SprintTrack> SprintTracks { get; } = new();
    public List<WorldIncident> RecentIncidents { get; } = new();
    public List<FlareState> Flares { get; } = new();
    public List<LoosePropState> LooseProps { get; } = new();
    public Dictionary<Guid, VoodooDollState> VoodooDolls { get; } = new();

    /// <summary>
    /// Optional states use ?.Clone(), so a null Escape, Ritual, Mission or ObservatoryCase stays
    /// null in the copy.
    /// </summary>
    public GameState Clone()
    {
        GameState copy = new()
        {
            Tick = Tick,
            RoundGeneration = RoundGeneration,
            FinalActStartedAtTick = FinalActStartedAtTick,
            DomeShutterAtTick = DomeShutterAtTick,
            DepotLockdownAtTick = DepotLockdownAtTick,
            Phase = Phase,
            MatchMode = MatchMode,
            Modifier = Modifier,
            ModifierDoorId = ModifierDoorId,
            Escape = Escape?.Clone(),
            Ritual = Ritual?.Clone(),
            Mission = Mission?.Clone(),
            ObservatoryCase = ObservatoryCase?.Clone(),
            PhaseTimeRemaining = PhaseTimeRemaining,
            HunterSpeedMultiplier = HunterSpeedMultiplier,
            House = House.Clone(),
            HorrorDirector = HorrorDirector.Clone()
        };
        foreach (KeyValuePair<Guid, ActorState> item in Actors)
            copy.Actors.Add(item.Key, item.Value.Clone());
        // No Clone is called on rescues, incidents, sprint tracks or flares; their elements are
        // added as they are.
        foreach ((Guid id, MissionRescue rescue) in MissionRescues)
            copy.MissionRescues.Add(id, rescue);
        copy.RecentIncidents.AddRange(RecentIncidents);
        copy.SprintTracks.AddRange(SprintTracks);
        copy.Flares.AddRange(Flares);
        foreach (LoosePropState prop in LooseProps)
            copy.LooseProps.Add(prop.Clone());
        foreach ((Guid id, VoodooDollState doll) in VoodooDolls)
            copy.VoodooDolls.Add(id, doll.Clone());
        return copy;
    }
}
/// <summary>
/// WallIndex indexes layout.Walls, and WallNormal must equal plus or minus that wall's thin axis,
/// or TryGetWall rejects the cling.
/// </summary>
public record struct WraithClingState(
    WraithClingSurface Surface, int WallIndex, System.Numerics.Vector2 WallNormal, int UntilTick);

public static class WraithClingRules
{
    public const string AttachCue = "WraithCling";
    public const string DropCue = "WraithDrop";
    public const string LandCue = "WraithLand";
    public const float ClingSeconds = 6;
    /// <summary>
    /// Distance kept between a wall face and the clinging wraith's position, and also the margin
    /// kept from each end of the wall's run.
    /// </summary>
    public const float WallOffset = .52f;
    public const float CeilingHeight = 3.36f;
    internal const float InitialHeight = .1f;
    internal const float DropSeconds = 1.35f;
    public const float DropWarningSeconds = .85f;
    internal const float LandingRecoverySeconds = .42f;
    /// <summary>
    /// Maximum distance along the aim from the wraith to a wall face; it also seeds the
    /// nearest-wall search.
    /// </summary>
    private const float AttachRange = 1.72f;
    /// <summary>
    /// Compared as a square against squared distances, both here and in ProtectsLanding.
    /// </summary>
    private const float FloorHazardClearance = 1.28f;

    /// <summary>
    /// Returns the wall index, mounted position and outward normal of the nearest qualifying wall
    /// face, or null when no wall fits.
    /// </summary>
    public static (int Wall, Vector2 Position, Vector2 Normal)? FindAttachment(
        GameState state, ActorState wraith, Vector2 aim)
    {
        HouseState house = state.House;
        HouseLayout? layout = house.Layout;
        // Attachment needs a grounded, seeing, non-crouching, unveiled, unlit Wraith on the
        // Haunted team during Hunting that is not already clinging and is not in an open-air room.
        if (layout is null || state.Phase != RoundPhase.Hunting ||
            wraith.Team != Team.Haunted || wraith.HunterArchetype != HunterArchetype.Wraith ||
            !wraith.CanAct || !wraith.CanSeeAt(state.Tick) || wraith.IsCrouching ||
            wraith.IsInFallSequence || wraith.VerticalPosition > .05f ||
            wraith.WraithCling.HasValue || wraith.VeiledUntilTick > state.Tick ||
            IsLitByFlare(state, wraith) ||
            HouseGeometry.IsOpenAir(house, wraith.Floor,
                HouseGeometry.FindRoom(house, wraith.Floor, wraith.Position)))
            return default;
        float aimLengthSquared = aim.LengthSquared();
        if (!float.IsFinite(aimLengthSquared)) return default;
        // An aim shorter than about 0.032 (squared length .001) falls back to the wraith's facing;
        // a non-finite aim is rejected first.
        Vector2 direction = aimLengthSquared > .001f ? aim : wraith.Facing;
        if (!float.IsFinite(direction.LengthSquared()) || direction.LengthSquared() <= .001f)
            return default;
        direction = Vector2.Normalize(direction);
        float best = AttachRange;
        (int Wall, Vector2 Position, Vector2 Normal)? result = default;
        for (int i = 0; i < layout.Walls.Count; i++)
        {
            HouseWall wall = layout.Walls[i];
            if (wall.Floor != wraith.Floor || !TryGetLongFace(wall, out Vector2 axis,
                    out float depth, out float run)) continue;
            // Signed distance from the wall's centre line along its thin axis; a magnitude within
            // the half depth means the wraith stands inside the wall's thickness.
            float separation = Vector2.Dot(wraith.Position - wall.Center, axis);
            if (MathF.Abs(separation) <= depth) continue;
            // The normal points from the wall toward the side the wraith is on.
            Vector2 normal = axis * MathF.Sign(separation);
            float approach = -Vector2.Dot(direction, normal);
            // Approach is the cosine between the aim and the direction into the wall, so only aims
            // within about 48 degrees of head-on pass.
            if (approach < .67f) continue;
            // Distance along the aim to the face: separation 1.2 and half depth .1 give 1.1
            // head-on, or 1.1 / .67 ≈ 1.64 at the steepest allowed angle, both within AttachRange.
            float distance = (MathF.Abs(separation) - depth) / approach;
            if (distance > best) continue;
            Vector2 intersection = wraith.Position + direction * distance;
            Vector2 tangent = Tangent(normal);
            // The hit point must lie at least WallOffset inside either end of the wall's run.
            if (MathF.Abs(Vector2.Dot(intersection - wall.Center, tangent)) > run - WallOffset)
                continue;
            Vector2 mounted = intersection + normal * WallOffset;
            // Travel is checked up to the mounted point, but the closed-door test runs only up to
            // the face itself.
            if (!HasSafeTravel(house, wraith.Floor, wraith.Position, mounted) ||
                HouseGeometry.CrossesClosedDoor(
                    house, wraith.Floor, wraith.Position, intersection)) continue;
            // Lowering best makes later walls beat this one only when strictly closer, so ties
            // keep the lower wall index.
            best = distance;
            result = (i, mounted, normal);
        }
        return result;
    }

    /// <summary>
    /// Moves the wraith along its wall face by offset, clamped to the run, and returns origin
    /// unchanged if the wall no longer qualifies or the path is unsafe.
    /// </summary>
    internal static Vector2 SlideAlongWall(
        HouseState house, int floor, WraithClingState cling, Vector2 origin, Vector2 offset)
    {
        if (!TryGetWall(house, floor, cling, out HouseWall wall, out float depth, out float run))
            return origin;
        Vector2 tangent = Tangent(cling.WallNormal);
        float along = Math.Clamp(Vector2.Dot(origin + offset - wall.Center, tangent),
            -run + WallOffset, run - WallOffset);
        Vector2 target = wall.Center + tangent * along
            + cling.WallNormal * (depth + WallOffset);
        return HasSafeTravel(house, floor, origin, target) ? target : origin;
    }

    /// <summary>
    /// Ceiling movement must stay in the origin's indoor room, pass the room test with a -.38
    /// margin, pass HasSafeTravel, and avoid doors and stair cutouts grown by .38 on each axis.
    /// </summary>
    internal static bool CanTraverseCeiling(
        HouseState house, int floor, Vector2 origin, Vector2 target)
    {
        MansionRoom? room = HouseGeometry.FindRoom(house, floor, origin);
        if (room is null || HouseGeometry.IsOpenAir(house, floor, room) ||
            !room.Contains(target, -.38f) || !HasSafeTravel(house, floor, origin, target))
            return false;
        return !house.Doors.Values.Any(door => door.Floor == floor &&
            HouseGeometry.CrossesBox(origin, target, door.Position,
                HouseGeometry.SealedDoorHalfExtents(door) + new Vector2(.38f))) &&
            !house.Staircases.Values.Any(stair => stair.LowerFloor == floor &&
                HouseGeometry.CrossesBox(origin, target, stair.Position,
                    stair.CutoutHalfExtents + new Vector2(.38f)));
    }

    /// <summary>
    /// Only flares whose expiry tick is still ahead of the current tick count.
    /// </summary>
    internal static bool IsLitByFlare(GameState state, ActorState wraith) =>
        state.Flares.Any(flare => flare.ExpiresAtTick > state.Tick &&
            FlareRules.CanBlind(state.House, flare, wraith));

    /// <summary>
    /// True when any clinging actor on the given floor is within FloorHazardClearance of the point;
    /// squared distances avoid a square root.
    /// </summary>
    internal static bool ProtectsLanding(GameState state, int floor, Vector2 point) =>
        state.Actors.Values.Any(actor => actor.WraithCling.HasValue && actor.Floor == floor &&
            Vector2.DistanceSquared(actor.Position, point) < FloorHazardClearance * FloorHazardClearance);

    /// <summary>
    /// A wall cling must sit within .015 of the expected offset from the face and within the run
    /// limits; a ceiling cling is rechecked with a zero-length ceiling move.
    /// </summary>
    public static bool HasValidAnchor(HouseState house, ActorState wraith, WraithClingState cling)
    {
        if (!TryGetWall(house, wraith.Floor, cling, out HouseWall wall, out float depth, out float run))
            return false;
        if (cling.Surface == WraithClingSurface.Wall)
        {
            Vector2 delta = wraith.Position - wall.Center;
            if (MathF.Abs(Vector2.Dot(delta, cling.WallNormal) - (depth + WallOffset)) > .015f ||
                MathF.Abs(Vector2.Dot(delta, Tangent(cling.WallNormal))) > run - WallOffset + .015f)
                return false;
        }
        return cling.Surface == WraithClingSurface.Ceiling
            ? CanTraverseCeiling(house, wraith.Floor, wraith.Position, wraith.Position)
            : HasSafeTravel(house, wraith.Floor, wraith.Position, wraith.Position);
    }

    /// <summary>
    /// Fails on a missing layout, an out-of-range index, a wall on another floor, a wall that no
    /// longer qualifies as a long face, or a normal that is not exactly the wall's axis or its
    /// negation.
    /// </summary>
    private static bool TryGetWall(
        HouseState house, int floor, WraithClingState cling, out HouseWall wall,
        out float halfDepth, out float halfRun)
    {
        wall = default; halfDepth = halfRun = 0;
        HouseLayout? layout = house.Layout;
        if (layout is null || cling.WallIndex < 0 || cling.WallIndex >= layout.Walls.Count)
            return false;
        wall = layout.Walls[cling.WallIndex];
        return wall.Floor == floor && TryGetLongFace(wall, out Vector2 normal, out halfDepth,
            out halfRun) && (cling.WallNormal == normal || cling.WallNormal == -normal);
    }

    /// <summary>
    /// The shorter half extent is the thickness; a square wall counts as thick along Y. The wall
    /// qualifies only when its half depth is at most .45 and its half run exceeds .832.
    /// </summary>
    private static bool TryGetLongFace(
        HouseWall wall, out Vector2 axis, out float halfDepth, out float halfRun)
    {
        bool xDepth = wall.HalfExtents.X < wall.HalfExtents.Y;
        axis = xDepth ? Vector2.UnitX : Vector2.UnitY;
        halfDepth = xDepth ? wall.HalfExtents.X : wall.HalfExtents.Y;
        halfRun = xDepth ? wall.HalfExtents.Y : wall.HalfExtents.X;
        return halfDepth <= .45f && halfRun > .832f;
    }

    /// <summary>
    /// The target must stay .38 inside the layout's half width and half depth, which assumes the
    /// layout is centred on the origin.
    /// </summary>
    private static bool HasSafeTravel(
        HouseState house, int floor, Vector2 origin, Vector2 target)
    {
        HouseLayout? layout = house.Layout;
        return layout is not null && MathF.Abs(target.X) <= layout.Width * .5f - .38f &&
            MathF.Abs(target.Y) <= layout.Depth * .5f - .38f &&
            HouseGeometry.HasWalkableSegment(house, floor, origin, target) &&
            !HouseGeometry.CrossesClosedDoor(house, floor, origin, target) &&
            !house.FloorCollapses.Keys.Any(cell => cell.Floor == floor &&
                DistanceToSegment(cell.Center, origin, target) < FloorHazardClearance * FloorHazardClearance);
    }

    /// <summary>
    /// Returns the squared distance from point to the segment; for a zero-length segment the
    /// MathF.Max guard avoids division by zero and the result is the squared distance to start.
    /// </summary>
    private static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
    {
        Vector2 delta = end - start;
        float amount = Math.Clamp(Vector2.Dot(point - start, delta) / MathF.Max(.00001f, delta.LengthSquared()),
            0, 1);
        return Vector2.DistanceSquared(point, start + delta * amount);
    }

    /// <summary>
    /// Rotates the normal a quarter turn counterclockwise, so (1, 0) gives (0, 1), running along
    /// the wall face.
    /// </summary>
    private static Vector2 Tangent(Vector2 normal) => new(-normal.Y, normal.X);
}
