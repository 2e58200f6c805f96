/*
 * Looks up the farmhouse's field, cellar, field door and cellar gate by fixed ids, and opens the
 * locked gate. It also models one fuse panel per floor and the range test for a flare blinding an
 * actor. Install picks a panel spot on each floor and follows a navigation route from it to the
 * nearest staircase. It wires up to four of the closest eligible lights to that panel and switches
 * them off. Each circuit packs three three-way switches as base-3 digits in one byte, and it
 * counts as powered only when that byte equals its Goal. FindUsable decides which actor may reach
 * an unpowered panel, and the IsUnpowered family lets a light check its circuit.
 */
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Reads the signed farmhouse's two-part escape route out of proceduralisation.</summary>
public static class FarmhouseCaseFieldRules
{
    /// <summary>The exterior side of the farmhouse, separate from the three-storey mansion.</summary>
    public const float HouseDepth = 36;

    internal const float LayoutDepth = 80;
    /// <summary>
    /// Fixed door ids the farmhouse passages are found by; FieldEntrance, CellarGate,
    /// IsManagedPassage and IsLockedGate all match on them, so changing one changes all four.
    /// </summary>
    internal const int YardDoorId = 920, GateId = 921;
    /// <summary>
    /// Room ids for the field and cellar; Field and Cellar also require the matching room kind, so
    /// a room with this id but another kind yields null.
    /// </summary>
    internal const int FieldRoomId = 60, CellarRoomId = 61;

    /// <summary>Walled outside space behind the farmhouse; outbuilding paths do not use this case marker.</summary>
    public static MansionRoom? Field(HouseState house) =>
        house.Style == HouseStyle.Farmhouse
            ? house.Layout?.Rooms.FirstOrDefault(room => room.Id == FieldRoomId && room.Kind == MansionRoomKind.Yard)
            : null;

    /// <summary>The padlocked flooded cellar at the end of the rear path.</summary>
    public static MansionRoom? Cellar(HouseState house) =>
        house.Style == HouseStyle.Farmhouse
            ? house.Layout?.Rooms.FirstOrDefault(room => room.Id == CellarRoomId && room.Kind == MansionRoomKind.EscapeHatch)
            : null;

    /// <summary>The farmhouse-to-field door; the gate is a separate passage.</summary>
    public static DoorState? FieldEntrance(HouseState house) =>
        house.Style == HouseStyle.Farmhouse ? house.Doors.GetValueOrDefault(YardDoorId) : null;

    /// <summary>
    /// Null unless the house is a farmhouse and its doors hold the gate id; OpenGate relies on this
    /// lookup.
    /// </summary>
    public static DoorState? CellarGate(HouseState house) =>
        house.Style == HouseStyle.Farmhouse ? house.Doors.GetValueOrDefault(GateId) : null;

    internal static bool IsManagedPassage(HouseState house, DoorState door) =>
        house.Style == HouseStyle.Farmhouse &&
        door.Id is YardDoorId or GateId;

    internal static bool IsLockedGate(HouseState house, DoorState door) =>
        house.Style == HouseStyle.Farmhouse && door.Id == GateId && door.IsLocked;

    /// <summary>
    /// Fixed offset from the gate: a gate at (10, 5) puts the crank at (11.7, 6.28).
    /// </summary>
    internal static Vector2 CrankPosition(DoorState gate) => gate.Position + new Vector2(1.7f, 1.28f);

    internal static void OpenGate(HouseState house)
    {
        var gate = CellarGate(house);
        // Returns without change when there is no gate or it is already unlocked, so repeated
        // calls never bump TopologyRevision more than once.
        if (gate is not { IsLocked: true }) return;
        gate.IsLocked = false;
        gate.IsOpen = true;
        // The gate now lets actors through, so the house's topology revision advances along with
        // the door flags.
        house.TopologyRevision++;
    }
}

/// <summary>
/// One floor's fuse panel. Goal and SwitchPositions are base-3 numbers whose digits are the three
/// switch settings (0, 1 or 2), and the panel is solved while the two are equal.
/// </summary>
public sealed class FuseCircuitState
{
    public const int SwitchCount = 3;
    public const int MaximumPattern = 26;
    public const int MaximumLights = 7;

    /// <summary>
    /// Place value of each switch digit: index 0 is the ones digit, 1 the threes, 2 the nines.
    /// </summary>
    private static readonly int[] SwitchPlaces = { 1, 3, 9 };

    public required int Floor { get; init; }
    public required Vector2 Position { get; init; }
    public required byte Goal { get; init; }
    public required IReadOnlyList<int> LightIds { get; init; }
    public byte SwitchPositions { get; set; }

    public int SustainedLoadTicks { get; set; }

    /// <summary>Survivor-only warning before protective shutdown.</summary>
    public int OverloadWarningUntilTick { get; set; }

    /// <summary>Nonzero only while an overloaded breaker is intentionally tripped.</summary>
    public int OutageUntilTick { get; set; }

    /// <summary>
    /// Requires all three digits to match exactly; overload is tracked separately, which is why
    /// IsUnpowered also checks IsOverloaded.
    /// </summary>
    public bool Powered => SwitchPositions == Goal;
    public bool IsOverloaded => OutageUntilTick > 0;
    /// <summary>
    /// Pattern 5 reads switch 0 as 5 % 3 = 2, switch 1 as (5 / 3) % 3 = 1 and switch 2 as (5 / 9) %
    /// 3 = 0.
    /// </summary>
    public static int ReadSwitch(int pattern, int index) => (pattern / SwitchPlaces[index]) % 3;
    internal void CycleSwitch(int index)
    {
        if (index is < 0 or >= SwitchCount) return;
        // Steps the digit 0 to 1 to 2 and back to 0; from 2 it subtracts two place values instead
        // of adding one, so nothing carries into the next switch. Cycling switch 0 of pattern 5
        // gives 3; cycling switch 1 of 5 gives 8.
        int delta = ReadSwitch(SwitchPositions, index) == 2 ? -2 : 1;
        SwitchPositions = (byte)(SwitchPositions + delta * SwitchPlaces[index]);
    }
    /// <summary>
    /// Copies every property; LightIds is assigned by reference, so a clone shares the same list.
    /// </summary>
    internal FuseCircuitState Clone() => new()
    {
        Floor = Floor, Position = Position, Goal = Goal, LightIds = LightIds,
        SwitchPositions = SwitchPositions, SustainedLoadTicks = SustainedLoadTicks,
        OverloadWarningUntilTick = OverloadWarningUntilTick, OutageUntilTick = OutageUntilTick
    };
}

/// <summary>Gives each floor one fuse panel and the set of lights it powers.</summary>
public static class FuseCircuitRules
{
    private const int StandardCircuitLights = 4;
    public const float RestoreSoundRange = 36;

    /// <summary>
    /// Horizontal panel offsets as fractions of room width, tried left, right, then centre.
    /// </summary>
    private static readonly float[] PanelOffsets = { -0.27f, 0.27f, 0f };
    /// <summary>
    /// Candidate Goal patterns; Install draws one per circuit from its seeded generator.
    /// </summary>
    private static readonly byte[] Goals =
    {
        0b000101, 0b000111, 0b001011, 0b001101, 0b001111,
        0b010000, 0b010001, 0b010011, 0b010101, 0b010110, 0b011001
    };

    /// <summary>Simultaneously active fixtures on one floor that overload its circuit.</summary>
    public const int OverloadFixtureCount = 3;
    /// <summary>Continuous survivor demand before protective shutdown.</summary>
    public const int SustainedLoadSeconds = 12;
    /// <summary>A survivor has two seconds to reduce Watch or react to Shadow before darkness.</summary>
    public const int OverloadWarningSeconds = 2;
    /// <summary>Generated blackout period, after which repaired lights resume at the same switch setting.</summary>
    public const int OutageSeconds = 6;
    /// <summary>Survivor-only wall-body alert for equipment protection, not a Shadow scent cue.</summary>
    public const float OverloadSoundRange = 25;
    /// <summary>
    /// Maximum panel distance; FindUsable compares squared distances against Reach * Reach.
    /// </summary>
    private const float Reach = 1.75f;

    public static FuseCircuitState? FindUsable(GameState state, ActorState actor)
    {
        var house = state.House;
        // Any failing condition returns null. Because && binds tighter than ||, the phase test and
        // the backup-circuit test form one term: outside Hunting, the floor matching Escape's
        // backup circuit is refused. A powered circuit is refused too, so a solved panel can't be
        // reused.
        if (actor.Team != default || actor.IsBot || !actor.CanAct ||
            actor.HiddenSpotId is not null || actor.VerticalPosition > 0.2f ||
            !house.FuseCircuits.TryGetValue(actor.Floor, out var circuit) ||
            state.Phase != RoundPhase.Hunting && state.Escape?.BackupCircuitFloor == circuit.Floor ||
            circuit.Powered || Vector2.DistanceSquared(actor.Position, circuit.Position) > Reach * Reach ||
            !HouseGeometry.HasLineOfSight(house, actor.Floor, actor.Position, circuit.Position) ||
            HouseGeometry.CrossesClosedDoor(house, actor.Floor, actor.Position, circuit.Position)) return null;
        return circuit;
    }

    /// <summary>
    /// True for a listed light while its circuit is unsolved or in outage, which equals
    /// IsUnrepaired or IsInOutage for the same light.
    /// </summary>
    public static bool IsUnpowered(HouseState house, HouseLightState light) =>
        house.FuseCircuits.TryGetValue(light.Floor, out var circuit) &&
        (!circuit.Powered || circuit.IsOverloaded) && circuit.LightIds.Contains(light.Id);

    public static bool IsUnrepaired(HouseState house, HouseLightState light) =>
        house.FuseCircuits.TryGetValue(light.Floor, out var circuit) &&
        !circuit.Powered && circuit.LightIds.Contains(light.Id);

    public static bool IsInOutage(HouseState house, HouseLightState light) =>
        house.FuseCircuits.TryGetValue(light.Floor, out var circuit) &&
        circuit.IsOverloaded && circuit.LightIds.Contains(light.Id);

    internal static void Install(HouseState house)
    {
        var layout = house.Layout; if (layout is null) return;
        // The seed comes from the layout seed, so the same layout yields the same goals. Next is
        // called only for floors that get a circuit, so a skipped floor shifts the goals drawn for
        // later floors.
        var navigation = HouseNavigation.ForHouse(house); var random = new DeterministicRandom(layout.Seed ^ 0x3B568A01);
        for (int floor = 0; floor < layout.Floors; floor++)
        {
            var panel = FindPanel(house, layout, floor); if (panel is null) continue;
            // Picks the staircase touching this floor that is nearest the panel by squared
            // distance, or the origin when the floor has none.
            var stairPosition = house.Staircases.Values.Where(stair => stair.LowerFloor == floor || stair.UpperFloor == floor)
                .MinBy(stair => Vector2.DistanceSquared(stair.Position, panel.Value))?.Position
                ?? Vector2.Zero;
            // The route runs panel, navigation waypoints, then staircase. It always has at least
            // two points, so DistanceToRoute measures at least one segment. A null path leaves a
            // straight panel-to-stair segment.
            var route = new List<Vector2> { panel.Value };
            var ids = navigation?.FindPath(panel.Value, floor, stairPosition, floor);
            if (ids is not null) route.AddRange(ids.Select(id => navigation!.GetWaypoint(id).Position));
            route.Add(stairPosition);
            // Keeps the lights closest to the route, breaking ties by id so the choice is stable,
            // up to four of them; lookout lamps and case beacons never join a circuit.
            var lightIds = house.Lights.Values.Where(light => light.Floor == floor &&
                    !HuntingLodgeCaseRules.IsLookoutLamp(house, light.Id) &&
                    !OutbuildingRules.IsCaseBeacon(house, light.Id))
                .OrderBy(light => DistanceToRoute(light.Position, route)).ThenBy(light => light.Id)
                .Take(StandardCircuitLights).Select(light => light.Id).ToArray();
            if (lightIds.Length == 0) continue;
            house.FuseCircuits.Add(floor, new FuseCircuitState {
                Floor = floor, Position = panel.Value, Goal = Goals[random.Next(Goals.Length)],
                LightIds = Array.AsReadOnly(lightIds) });
            // Wired lights are switched off both in their current and desired state.
            foreach (int id in lightIds) { house.Lights[id].IsOn = false; house.Lights[id].DesiredOn = false; }
        }
    }

    private static Vector2? FindPanel(HouseState house, HouseLayout layout, int floor) =>
        (from room in layout.Rooms where room.Floor == floor && MathF.Abs(room.Center.Y) > 1 &&
                room.Kind != MansionRoomKind.GuestLanding && !OutbuildingRules.IsOutdoors(room)
         orderby room.Kind is MansionRoomKind.FloodedCellar or MansionRoomKind.FurnaceRoom or
             MansionRoomKind.ServantsQuarters or MansionRoomKind.TrunkRoom or MansionRoomKind.RafterStorage descending,
             room.Id select room).SelectMany(room =>
        {
            // The panel sits on the wall farther from Y = 0, 0.6 units inside it. For room centre
            // (4, 6) and size (10, 8): Y = 6 + 4 − 0.6 = 9.4, and X is tried at 1.3, 6.7 and 4.
            int sign = MathF.Sign(room.Center.Y);
            return PanelOffsets.Select(offset => room.Center + new Vector2(room.Size.X * offset, sign * (room.Size.Y * 0.5f - 0.6f)));
        }).Where(position =>
        {
            int sign = MathF.Sign(position.Y);
            // The standing spot is one unit back toward Y = 0; both spots must be unblocked and
            // see each other.
            var walking = position - new Vector2(0, sign);
            // The Cast to Vector2? makes FirstOrDefault return null rather than the origin when no
            // candidate passes.
            return !HidingRules.IsPositionBlocked(house, floor, position) &&
                !HidingRules.IsPositionBlocked(house, floor, walking) &&
                HouseGeometry.HasLineOfSight(house, floor, walking, position);
        }).Cast<Vector2?>().FirstOrDefault();

    private static float DistanceToRoute(Vector2 position, List<Vector2> route)
    {
        float best = float.PositiveInfinity;
        for (int i = 1; i < route.Count; i++)
        {
            var a = route[i - 1]; var delta = route[i] - a;
            // Projects the point onto the segment, clamped to its ends; the 0.001 floor avoids
            // dividing by zero on a zero-length segment. For route (0,0)-(10,0) and light (4,3):
            // along is 0.4, the nearest point is (4,0), and the result is 9.
            float along = Math.Clamp(Vector2.Dot(position - a, delta) / MathF.Max(.001f, delta.LengthSquared()), 0, 1);
            best = MathF.Min(best, Vector2.DistanceSquared(position, a + along * delta));
        }
        // Returns a squared distance, which Install only uses for ranking.
        return best;
    }
}

/// <summary>A six-second disturbance in a case where light has a direct mechanical answer.</summary>
public readonly record struct FlareState(int Id, int Floor, System.Numerics.Vector2 Position,
    int ExpiresAtTick, FlareHue Hue = FlareHue.Ember);

/// <summary>Matchbook flares use the supplied pursuit-event vocabulary without changing battery-torch authority.</summary>
public static class FlareRules
{
    public const int MaximumActive = 4;
    public const float BurnSeconds = 6;
    public const float BlindSeconds = 2, HearingRange = 16f;
    private const float BlindRadius = 4;

    /// <summary>
    /// Only Haunted actors on the flare's floor within 4 units (16 squared) qualify, with a clear
    /// line of sight and no closed door between.
    /// </summary>
    public static bool CanBlind(HouseState house, FlareState flare, ActorState actor) =>
        actor.Team == Team.Haunted && actor.Floor == flare.Floor &&
        Vector2.DistanceSquared(flare.Position, actor.Position) <= BlindRadius * BlindRadius &&
        HouseGeometry.HasLineOfSight(house, flare.Floor, flare.Position, actor.Position) &&
        !HouseGeometry.CrossesClosedDoor(house, flare.Floor, flare.Position, actor.Position);
}
