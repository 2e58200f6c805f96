/*
 * Builds a fixed single-floor tutorial house; the seed is stored in the layout, but the geometry
 * never changes with it. Configure sets the match options, and Create builds walls, two open doors
 * and one lit light per room. CreateObjective places a single Iron Bell and reads the exit from
 * the layout it is given.
 */
using System.Numerics;

namespace HorrorTag.Core;

// Deterministic 32 × 24 m single-floor tutorial: Bell Chamber, Ritual Hall and
// Entrance Gallery joined by open doors.
internal static class RitualTutorialLayout
{
	/// <summary>
	/// The three rooms are 11 + 10 + 11 = 32 m wide, with centers at x = -10.5, 0 and 10.5.
	/// BellWallX and GalleryWallX at ±5 are the boundaries between them.
	/// </summary>
	const float Width = 32f, Depth = 24f, BellWallX = -5f, GalleryWallX = 5f, WallThickness = .28f;
	/// <summary>
	/// Becomes HoldoutRequiredTicks = 4 × tickRate, for example 120 ticks at 30 ticks per second.
	/// </summary>
	const int HoldoutSeconds = 4;
	static readonly MansionRoom BellChamber = new(MansionRoomKind.BellTower, "Bell Chamber", 0,
		new(-(Width / 2f - 5.5f), 0f), new(11f, Depth)) { Id = 1 };
	static readonly MansionRoom RitualHall = new(MansionRoomKind.RitualRoom, "Ritual Hall", 0,
		Vector2.Zero, new(10f, Depth)) { Id = 2 };
	static readonly MansionRoom Gallery = new(MansionRoomKind.GrandFoyer, "Entrance Gallery", 0,
		new(Width / 2f - 5.5f, 0f), new(11f, Depth)) { Id = 3 };
	/// <summary>
	/// Hiding and round times are set to zero, StillRevealSeconds to infinity, and only one player
	/// is allowed.
	/// </summary>
	internal static GameConfig Configure(GameConfig config) => config with
	{
		MatchMode = MatchMode.Ritual, HouseWidth = Width, HouseHeight = Depth, MansionFloors = 1,
		ProceduralHouses = true, Style = HouseStyle.Victorian, HidingTimeSeconds = 0f,
		RoundTimeSeconds = 0f, MaxPlayers = 1, StillRevealSeconds = float.PositiveInfinity
	};
	/// <summary>
	/// x = -13 lies inside the Bell Chamber, which spans x = -16 to -5.
	/// </summary>
	internal static readonly Vector2 SpawnPosition = new(-13f, 0f);

	internal static HouseState Create(int seed)
	{
		// The north, south and west walls are solid. The east wall, at x = 16.28, is built later
		// with a gap.
		var walls = new List<HouseWall>
		{
			new(0, new(0f, -(Depth / 2f + WallThickness)), new(Width / 2f + WallThickness, WallThickness)),
			new(0, new(0f, Depth / 2f + WallThickness), new(Width / 2f + WallThickness, WallThickness)),
			new(0, new(-(Width / 2f + WallThickness), 0f), new(WallThickness, Depth / 2f))
		};
		AddDoorWall(walls, BellWallX);
		AddDoorWall(walls, GalleryWallX);
		// No DoorState is added for this east gap, unlike the two inner gaps.
		AddDoorWall(walls, Width / 2f + WallThickness);
		var house = new HouseState { Layout = new(seed, 1, Width, Depth, [BellChamber, RitualHall, Gallery], walls) };
		house.Doors.Add(1, OpenDoor(1, BellWallX));
		house.Doors.Add(2, OpenDoor(2, GalleryWallX));
		foreach (var room in house.Layout.Rooms) house.Lights.Add(room.Id,
			new() { Id = room.Id, Floor = room.Floor, Position = room.Center, IsOn = true, DesiredOn = true });
		return house;
	}
	/// <summary>
	/// There is no alternate circle, so the Ritual Hall circle is active as soon as the relic is
	/// delivered.
	/// </summary>
	internal static RitualState CreateObjective(HouseLayout layout, int tickRate) => new()
	{
		Relics = Array.AsReadOnly(
		[
			new RitualRelic { Kind = RitualRelicKind.IronBell, SpawnRoomId = BellChamber.Id, SpawnFloor = 0, SpawnPosition = BellChamber.Center, Floor = BellChamber.Floor, Position = BellChamber.Center }
		]),
		AnchorRoomId = RitualHall.Id, AnchorFloor = 0, AnchorPosition = RitualHall.Center,
		ExitPosition = EscapeRules.ExitPosition(layout), HoldoutRequiredTicks = HoldoutSeconds * tickRate
	};
	static DoorState OpenDoor(int id, float x) => new()
	{ Id = id, Floor = 0, Position = new(x, 0f), Orientation = DoorOrientation.Vertical, IsOpen = true };
	static void AddDoorWall(List<HouseWall> walls, float x)
	{
		const float halfDoor = 1.05f, thickness = WallThickness;
		// Leaves a 2.1 m gap centered at y = 0. Each segment is (12 - 1.05) / 2 = 5.475, centered
		// at ±6.525, so it spans from 1.05 to 12.
		var lowerHalf = (Depth / 2f - halfDoor) / 2f;
		var size = new Vector2(thickness, lowerHalf);
		walls.Add(new(0, new(x, -(halfDoor + lowerHalf)), size));
		walls.Add(new(0, new(x, halfDoor + lowerHalf), size));
	}
}
