/*
 * Builds the starting HouseState for a game. It returns a ritual tutorial layout or a procedural
 * mansion when the config asks for one, and otherwise a fixed grid mansion of one to three floors.
 * The fixed path fills doors from HouseGeometry first. It then adds staircases, whose nearest door
 * is looked up in that layout, followed by hide spots, room lights and creaking floor cells from
 * MansionLayout and the master cell table. When a DeterministicRandom is present, stair positions,
 * door locks and falls, lights and the creak subset are drawn from it in a fixed order, so the
 * same seed yields the same house.
 */
using System;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public static class HouseFactory
{
    public static HouseState CreateDefault() => Create(new GameConfig());

    public static HouseState Create(GameConfig config)
    {
        if (config.RitualTutorial)
            return RitualTutorialLayout.Create(config.Seed);
        // ConfigureExpedition may rewrite the config, so the ProceduralHouses check and everything
        // below read the returned value, not the caller's argument.
        config = ProceduralMansionGenerator.ConfigureExpedition(config);
        if (config.ProceduralHouses) return ProceduralMansionGenerator.Create(config);
        // For example, 0 becomes 1 and 5 becomes 3. Rooms, hide spots and lights on floors at or
        // above this count are skipped further down.
        var floorCount = Math.Clamp(config.MansionFloors, 1, 3);
        var layout = new HouseState { Style = config.Style };
        var random = config.ProceduralHouses ? new DeterministicRandom(config.Seed) : null;
        // Door IDs start at 1 and keep counting across floors, so every door has a distinct key.
        // On each floor the horizontal wall-row doors come first, then one door per vertical wall.
        int doorId = 1;
        for (int floor = 0; floor < floorCount; floor++)
        {
            foreach (float wallY in HouseGeometry.WallRows)
            {
                foreach (float doorX in HouseGeometry.GetDoorColumns(wallY))
                {
                    var door = new DoorState { Id = doorId++, Position = new(doorX, wallY), Floor = floor, Orientation = DoorOrientation.Horizontal };
                    layout.Doors.Add(door.Id, door);
                }
            }

            foreach (var wall in HouseGeometry.VerticalWalls)
            {
                var door = new DoorState { Id = doorId++, Position = new(wall.X, wall.DoorY), Floor = floor, Orientation = DoorOrientation.Vertical };
                layout.Doors.Add(door.Id, door);
            }
        }

        var lowerStair = DefaultLowerStair;
        var upperStair = DefaultUpperStair;
        // Both stairs are drawn whatever the floor count, so the number of random draws does not
        // depend on floorCount. The upper stair must also lie more than 8 units from the lower
        // one.
        if (random is not null)
        {
            lowerStair = PickStairPosition(random, 0, 1, null);
            upperStair = PickStairPosition(random, 1, 2, lowerStair);
        }

        // Staircases are added only after all doors exist, because NearestDoorId is handed the
        // layout and the two floors the stair joins.
        if (floorCount >= 2) layout.Staircases.Add(1, new StaircaseState { Id = 1, Position = lowerStair, LowerFloor = 0, UpperFloor = 1, NearestDoorId = HouseGeometry.NearestDoorId(layout, lowerStair, 0, 1) });
        if (floorCount >= 3) layout.Staircases.Add(2, new StaircaseState { Id = 2, Position = upperStair, LowerFloor = 1, UpperFloor = 2, NearestDoorId = HouseGeometry.NearestDoorId(layout, upperStair, 1, 2) });

        // This runs after the staircases are added, because doors within 6 units of a stair are
        // kept out of the lockable set.
        if (random is not null)
            DisturbDoors(layout, random);

        // The ID is bumped only when a spot is actually added, so IDs stay contiguous from 1 even
        // when spots on higher floors are skipped.
        int hideSpotId = 1;
        foreach (var spot in MansionLayout.HideSpots)
        {
            var room = MansionLayout.GetRoom(spot.Room);
            if (room.Floor >= floorCount) continue;
            layout.HideSpots.Add(hideSpotId, new()
            {
                Id = hideSpotId, Position = spot.Position, Floor = room.Floor,
                Kind = spot.Kind, Label = spot.Label,
                FootprintHalfExtents = spot.FootprintHalfExtents,
                InteractionPosition = spot.InteractionPosition,
                HiddenPosition = spot.HiddenPosition,
                ExitPosition = spot.ExitPosition,
                AlternateExitPosition = spot.AlternateExitPosition
            });
            hideSpotId++;
        }

        int lightId = 1;
        foreach (var room in MansionLayout.Rooms)
        {
            if (room.Floor >= floorCount) continue;
            // Lights on floor index 2 always start off. Other floors start on, or on with
            // probability 0.85 when randomised. DesiredOn starts equal to IsOn.
            bool on = room.Floor != 2;
            if (random is not null && room.Floor != 2) on = random.NextFloat() < 0.85f;
            var state = new HouseLightState { Id = lightId++, Position = room.Center, Floor = room.Floor, IsOn = on, DesiredOn = on };
            layout.Lights.Add(state.Id, state);
        }

        // Fixed layouts get all 25 master creak cells, while randomised ones get 18 of them after
        // a shuffle.
        if (random is null)
        {
            layout.CreakingFloorCells.UnionWith(MasterCreakCells);
        }
        else
        {
            var cells = MasterCreakCells.ToArray();
            Shuffle(cells, random);
            layout.CreakingFloorCells.UnionWith(cells.Take(18));
        }
        return layout;
    }

    private static void DisturbDoors(HouseState house, DeterministicRandom random)
    {
        // With no staircases, All is true for every door, so every door becomes lockable.
        var lockableDoors = house.Doors.Values.Where(door =>
            house.Staircases.Values.All(stair => Vector2.Distance(door.Position, stair.Position) > 6)).ToArray();
        Shuffle(lockableDoors, random);
        int lockedCount = 2 + random.Next(2);
        foreach (var door in lockableDoors.Take(lockedCount))
            door.IsLocked = true;

        int fallenCount = 0;
        foreach (var door in house.Doors.Values)
        {
            // Condition order matters for reproducibility. Locked doors, and any door checked once
            // four have fallen, draw no random value, so reordering the checks shifts every later
            // draw. A fallen door is also marked open.
            if (door.IsLocked || fallenCount >= 4 || random.NextFloat() >= 0.06f) continue;
            door.HasFallen = true;
            door.IsOpen = true;
            fallenCount++;
        }
    }

    private static Vector2 PickStairPosition(
        DeterministicRandom random, int lowerFloor, int upperFloor, Vector2? other)
    {
        // The shuffle works on a copy, so the static candidate table keeps its order. The first
        // candidate passing both checks wins, and if none passes, the fixed default for that floor
        // pair is returned.
        var candidates = StairCandidates.ToArray();
        Shuffle(candidates, random);
        foreach (var position in candidates)
        {
            if (!IsValidStairPosition(position, lowerFloor, upperFloor)) continue;
            if (other is not null && Vector2.Distance(position, other.Value) <= 8) continue;
            return position;
        }
        return lowerFloor == 0 ? DefaultLowerStair : DefaultUpperStair;
    }

    private static bool IsValidStairPosition(Vector2 position, int lowerFloor, int upperFloor)
    {
        // The stair is a box with half extents 1.7 by 3.3, and walls get a half thickness of 0.66.
        // A wall row rejects any Y overlap regardless of X. With wallY 0, position Y 3 gives -0.3
        // < 0.66 and 6.3 > -0.66, so it overlaps; Y 4 gives 0.7, which is not below 0.66, so it
        // clears.
        if (MathF.Abs(position.X) > 34 || MathF.Abs(position.Y) > 24) return false;
        foreach (float wallY in HouseGeometry.WallRows)
        {
            bool overlapsWall = position.Y - 3.3f < wallY + 0.66f && position.Y + 3.3f > wallY - 0.66f;
            if (overlapsWall) return false;
        }

        // Vertical walls reject a position only when both the X band and the wall's padded Y span
        // overlap.
        foreach (var wall in HouseGeometry.VerticalWalls)
        {
            bool overlapsX = position.X - 1.7f < wall.X + 0.66f && position.X + 1.7f > wall.X - 0.66f;
            bool overlapsY = position.Y - 3.3f < wall.MaxY + 0.66f && position.Y + 3.3f > wall.MinY - 0.66f;
            if (overlapsX && overlapsY) return false;
        }

        var objectHalf = new Vector2(1.7f, 3.3f);
        var padding = new Vector2(0.38f);
        // Hide spots on both connected floors are checked. Their footprint padded by 0.38 must not
        // touch the stair box, and their interaction, exit and alternate exit points must lie
        // outside the stair box grown by the same padding.
        for (int floor = lowerFloor; floor <= upperFloor; floor++)
        {
            foreach (var candidate in MansionLayout.HideSpots.Where(candidate =>
                MansionLayout.GetRoom(candidate.Room).Floor == floor))
            {
                if (HidingRules.FootprintOverlapsBox(candidate.Position, candidate.FootprintHalfExtents + padding, position, objectHalf) ||
                    IsInsideBox(candidate.InteractionPosition, position, objectHalf + padding) ||
                    IsInsideBox(candidate.ExitPosition, position, objectHalf + padding) ||
                    IsInsideBox(candidate.AlternateExitPosition, position, objectHalf + padding))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The test is inclusive, so a point exactly on the box edge counts as inside.
    /// </summary>
    private static bool IsInsideBox(Vector2 point, Vector2 center, Vector2 halfExtents) =>
        MathF.Abs(point.X - center.X) <= halfExtents.X && MathF.Abs(point.Y - center.Y) <= halfExtents.Y;

    /// <summary>
    /// This is an in-place Fisher–Yates shuffle. Given the same random sequence it produces the
    /// same order, which keeps seeded layouts reproducible.
    /// </summary>
    private static void Shuffle<T>(T[] items, DeterministicRandom random)
    {
        for (int i = items.Length - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (items[i], items[j]) = (items[j], items[i]);
        }
    }

    private static readonly (int X, int Z)[] MasterCreakCells =
    {
        (-29, -21), (-17, -18), (-4, -20), (13, -19), (28, -22),
        (-25, -11), (-12, -8), (3, -7), (17, -10), (30, -6),
        (-29, 0), (-16, 2), (-5, 1), (10, 2), (26, -1),
        (-28, 10), (-13, 8), (1, 12), (15, 9), (29, 11),
        (-24, 21), (-9, 19), (6, 22), (20, 18), (31, 20),
    };

    private static readonly Vector2 DefaultLowerStair = new(28, 20);
    private static readonly Vector2 DefaultUpperStair = new(-14, -20.5f);
    /// <summary>
    /// Entries are filtered by IsValidStairPosition only at pick time. DefaultLowerStair and
    /// DefaultUpperStair also appear in this list.
    /// </summary>
    private static readonly Vector2[] StairCandidates =
    {
        new(28, 20), new(-33, 21), new(0, 20), new(10, 21), new(-8, 21),
        new(26.5f, -21.5f), new(-29, -20), new(-14, -20.5f), new(0, -20), new(12, -21),
        new(5.5f, -10), new(-19.5f, -10), new(18, -10),
        new(0, 0), new(-16, 0), new(20, 0), new(-28, 0), new(28, 0),
        new(10, 10), new(-30, 10), new(18, 10),
    };
}
