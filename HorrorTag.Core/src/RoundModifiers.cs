/*
 * Picks, describes and applies per-round modifiers. Apply sets state.Modifier only when the
 * requested modifier's setup succeeds, so a failed attempt leaves the state as it was. PowerOut
 * wires up to three lit lights into an unpowered fuse circuit and switches them off. ServiceRoute
 * seals one door, but only if its two sides stay connected and every escape and ritual objective
 * can still be reached. Both changes skip lights and doors at protected objective points.
 */
namespace HorrorTag.Core;

public static class RoundModifiers
{
    /// <summary>
    /// Round 0 gives Standard, 1 gives PowerOut, 2 gives ServiceRoute, and 3 starts the cycle
    /// again. A negative index gives a remainder of 0, -1 or -2, all of which fall to Standard.
    /// VoodooRitual never comes from this rotation.
    /// </summary>
    public static RoundModifier TagRotation(int roundIndex) => (roundIndex % 3) switch
    {
        1 => RoundModifier.PowerOut,
        2 => RoundModifier.ServiceRoute,
        _ => RoundModifier.Standard,
    };

    public static string Title(RoundModifier modifier) => modifier switch
    {
        RoundModifier.PowerOut => "Power Out",
        RoundModifier.ServiceRoute => "Service Route",
        RoundModifier.VoodooRitual => "Voodoo Ritual",
        _ => "Standard",
    };

    public static string Description(RoundModifier modifier) => modifier switch
    {
        RoundModifier.PowerOut => "Extra room lights are out. Find the fuse panel to restore them.",
        RoundModifier.ServiceRoute => "One doorway is sealed. Follow the nearby rooms around it.",
        RoundModifier.VoodooRitual => "Caught hiders become ghosts. Catch their walking dolls to bring them back.",
        _ => "Standard house rules.",
    };

    internal static void Apply(GameState state, RoundModifier requested)
    {
        // Without a layout, no modifier is applied.
        if (state.House.Layout is null) return;
        // VoodooRitual takes effect only in Ritual match mode, and a Standard request never
        // changes Modifier.
        if (requested == RoundModifier.VoodooRitual && state.MatchMode == MatchMode.Ritual) state.Modifier = requested;
        else if (requested == RoundModifier.PowerOut && TryExtendDarkCircuit(state)) state.Modifier = requested;
        else if (requested == RoundModifier.ServiceRoute && TryDivertDoorway(state) is { } door)
        {
            state.Modifier = requested;
            state.ModifierDoorId = door.Id;
        }
    }

    static bool TryExtendDarkCircuit(GameState state)
    {
        var house = state.House;
        // Tries circuits from the highest floor down, skipping powered circuits and the escape's
        // backup circuit floor.
        foreach (var circuit in house.FuseCircuits.Values.OrderByDescending(circuit => circuit.Floor))
        {
            if (circuit.Floor == state.Escape?.BackupCircuitFloor || circuit.Powered) continue;
            // A candidate is a light on that floor that is on, not already on this circuit, not an
            // objective point, and not within 6 units (36 squared) of any staircase landing on
            // that floor.
            var extras = house.Lights.Values
                .Where(light => light.Floor == circuit.Floor && light.IsOn && !circuit.LightIds.Contains(light.Id) && !IsObjectivePoint(state, light.Floor, light.Position) &&
                    !house.Staircases.Values.Any(stair => stair.Connects(light.Floor) && System.Numerics.Vector2.DistanceSquared(stair.Landing(light.Floor, StaircaseState.LandingDistance), light.Position) < 36f))
                .OrderBy(light => System.Numerics.Vector2.DistanceSquared(light.Position, circuit.Position)).ThenBy(light => light.Id)
                .Take(3).ToArray();
            if (extras.Length == 0) continue;
            // Replaces the circuit entry with a new object that carries over the listed fields,
            // adding the extra light Ids to LightIds.
            house.FuseCircuits[circuit.Floor] = new()
            {
                Floor = circuit.Floor,
                Position = circuit.Position,
                Goal = circuit.Goal,
                SwitchPositions = circuit.SwitchPositions,
                LightIds = Array.AsReadOnly(circuit.LightIds.Concat(extras.Select(light => light.Id)).ToArray()),
            };
            // Clears DesiredOn as well as IsOn.
            foreach (var light in extras) light.IsOn = light.DesiredOn = false;
            return true;
        }
        return false;
    }

    static DoorState? TryDivertDoorway(GameState state)
    {
        var house = state.House;
        if (HouseNavigation.ForHouse(house) is not { } navigation) return null;
        var seed = house.Layout!.Seed;
        // Orders doors by a hash of Id mixed with the layout seed, so the same seed always tries
        // doors in the same order, while different seeds vary the choice.
        foreach (var door in house.Doors.Values.OrderBy(door => unchecked((uint)(door.Id * 16777619 ^ seed))))
        {
            // Skips doors that are already sealed, cannot change, sit on an objective point, fail
            // AllRoomsConnected for this door, lack a handle on either side, or have both handles
            // in the same room.
            if (door.IsSealed || !LivingHouseRules.CanChangePassage(state, door) || IsObjectivePoint(state, door.Floor, door.Position) ||
                !LivingHouseRules.AllRoomsConnected(house, door.Id) ||
                EscapeShortcutRules.GetHandle(house, door.Id, EscapeShortcutSide.A) is not { } first ||
                EscapeShortcutRules.GetHandle(house, door.Id, EscapeShortcutSide.B) is not { } second || first.RoomId == second.RoomId) continue;
            // Sealing first means the path searches below must route around this door.
            door.IsSealed = true;
            // Keeps the seal only if the two approach points still connect and every objective
            // stays reachable.
            if (navigation.FindPath(first.Approach, first.Floor, second.Approach, second.Floor) is not null && ConnectingObjectives(state, navigation))
            {
                door.IsOpen = false;
                // Bumped only once the seal is kept, so anything reading TopologyRevision sees the
                // change.
                house.TopologyRevision++;
                return door;
            }
            // Undoes the trial seal before the next door is tried.
            door.IsSealed = false;
        }
        return null;
    }

    static bool ConnectingObjectives(GameState state, HouseNavigation navigation)
    {
        // Reachability is measured from the origin on floor 0.
        bool Reachable(int floor, System.Numerics.Vector2 position) => navigation.FindPath(System.Numerics.Vector2.Zero, 0, position, floor) is not null;
        // Fails if the escape exit, any seal, or the backup circuit's approach (when that circuit
        // and its room resolve) can no longer be reached.
        if (state.Escape is { } escape && (!Reachable(0, escape.ExitPosition) || escape.Seals.Any(seal => !Reachable(seal.Floor, seal.Position)) ||
            (escape.BackupCircuitFloor is { } backupFloor && state.House.FuseCircuits.TryGetValue(backupFloor, out var circuit) &&
            EscapeRules.BackupCircuitRoom(state.House, circuit) is { } backupRoom && !Reachable(backupFloor, EscapeRules.BackupCircuitApproach(backupRoom, circuit))))) return false;
        // With no ritual, passing the escape checks is enough.
        if (state.Ritual is not { } ritual) return true;
        // Requires the ritual exit, the anchor, any alternate circle and every relic spawn to be
        // reachable.
        return Reachable(0, ritual.ExitPosition) && Reachable(ritual.AnchorFloor, ritual.AnchorPosition) &&
            (ritual.AlternateCircle is not { } alternate || Reachable(alternate.Floor, alternate.Position)) &&
            ritual.Relics.All(relic => Reachable(relic.SpawnFloor, relic.SpawnPosition));
    }

    /// <summary>
    /// A point counts as protected if either the escape rules or the ritual rules protect it.
    /// </summary>
    static bool IsObjectivePoint(GameState state, int floor, System.Numerics.Vector2 position) =>
        EscapeRules.IsProtectedFloorPoint(state, floor, position) || RitualRules.IsProtectedFloorPoint(state, floor, position);
}
