/*
 * Builds the Godot scene for a house from a HouseState, and sets up the camera with its carried
 * beam and held torch. BuildHouse clears the old house's node maps and presentation state, frees
 * the old root, and rebuilds everything under a new "House" node: floors from the layout or a
 * fixed shell, then hide spots, props, doors, lights and stairs. Each door takes two steps in a
 * set order: AddDoorFrame stores the frame and stop nodes in _doorFrames, then AddHingedDoor
 * appends the strike to that same entry. PresentCarriedLight reconfigures the shared beam only
 * when the viewer switches between the survivor and the Haunted tunings.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
	/// <summary>
	/// Stands two posts 1.13 either side of the door centre along the doorway axis, with a lintel
	/// over them, and records all frame and stop nodes under the door's id.
	/// </summary>
	private void AddDoorFrame(DoorState door, Texture2D wood)
	{
		float floorY = door.Floor * FloorHeight;
		Color painted = new("#1e1512");
		bool firstAxis = door.Orientation == DoorOrientation.Horizontal;
		// A horizontal door runs along X, so its posts are offset in X; otherwise they are offset
		// in Z, and the box sizes swap their X and Z extents to match.
		Vector3 post = firstAxis ? new Vector3(1.13f, 0, 0) : new Vector3(0, 0, 1.13f);
		Vector3 postSize = firstAxis ? new Vector3(0.18f, 3.12f, 0.42f) : new Vector3(0.42f, 3.12f, 0.18f);
		Vector3 lintelSize = firstAxis ? new Vector3(2.46f, 0.24f, 0.46f) : new Vector3(0.46f, 0.24f, 2.46f);
		Vector3 center = new(door.Position.X, floorY, door.Position.Y);
		// 1.56 is half the 3.12 post height, so each post stands on floorY.
		MeshInstance3D first = AddBox($"DoorFrame{door.Id}A", center + post + Vector3.Up * 1.56f, postSize, painted, wood, 0.74f);
		MeshInstance3D second = AddBox($"DoorFrame{door.Id}B", center - post + Vector3.Up * 1.56f, postSize, painted, wood, 0.74f);
		// The lintel is centred at 3.02 with a height of 0.24, so it spans 2.90 to 3.14 and caps
		// the 3.12 posts. Its 2.46 length covers the 2.26 between post centres plus the 0.18 post
		// width.
		MeshInstance3D lintel = AddBox($"DoorFrame{door.Id}Lintel", center + Vector3.Up * 3.02f, lintelSize, new Color("#17100e"), wood, 0.68f);
		// This assignment replaces any earlier entry. AddHingedDoor reads and extends it later, so
		// the frame must be built first.
		_doorFrames[door.Id] = new[] { first, second, lintel }.Concat(AddDoorStops(_houseRoot, door, wood)).ToArray();
	}

	/// <summary>
	/// Returns two jamb stops and a head stop in the wood timber, set 0.116 off the frame's centre
	/// plane in the direction normal to the doorway.
	/// </summary>
	private static Node3D[] AddDoorStops(Node3D parent, DoorState door, Texture2D wood)
	{
		bool horizontal = door.Orientation == DoorOrientation.Horizontal;
		Vector3 across = horizontal ? Vector3.Right : Vector3.Back;
		Vector3 along = horizontal ? Vector3.Forward : Vector3.Right;
		Vector3 origin = SpatialPosition(door.Position, door.Floor) + along * 0.116f;
		var stopMaterial = StairTimber("#493124", wood);
		BoxMesh stop = new()
		{
			Size = horizontal ? new Vector3(0.108f, 2.89f, 0.061f) : new Vector3(0.061f, 2.89f, 0.108f)
		};
		BoxMesh head = new()
		{
			Size = horizontal ? new Vector3(2.09f, 0.091f, 0.061f) : new Vector3(0.061f, 0.091f, 2.09f)
		};
		// The stops sit 1.015 to either side and are centred at 1.445, half their 2.89 height, so
		// they rest on the floor. The head is centred at 2.887, level with their tops.
		return new Node3D[]
		{
			AddPrimitive(parent, stop, origin - across * 1.015f + Vector3.Up * 1.445f, stopMaterial, name: "DoorStop"),
			AddPrimitive(parent, stop, origin + across * 1.015f + Vector3.Up * 1.445f, stopMaterial, name: "DoorStop"),
			AddPrimitive(parent, head, origin + Vector3.Up * 2.887f, stopMaterial, name: "DoorStopHead")
		};
	}

	// Each door is a hinged pivot, so state can rotate it.
	private void AddHingedDoor(DoorState door, Texture2D wood, bool gardenGate)
	{
		// Hinge and strike are separate children of the house root. The strike therefore stays
		// fixed in the jamb when the hinge yaws the leaf.
		var visual = CreateHingedDoor(door, wood, gardenGate);
		_houseRoot.AddChild(visual.Hinge);
		_houseRoot.AddChild(visual.Strike);
		_doorNodes.Add(door.Id, visual);
		_doorLeaves.Add(door.Id, visual.Leaf);
		// Depends on AddDoorFrame having already stored this door's entry, which is then extended
		// with the strike.
		_doorFrames[door.Id] = _doorFrames[door.Id].Append(visual.Strike).ToArray();
	}

	/// <summary>
	/// Builds a door on a hinge at the end of the doorway opposite HingeDirection along the door's
	/// axis, as Core's AjarDoorLeaf has it: the leaf runs from the hinge across the doorway toward
	/// HingeDirection, so the hinge yaw the pose applies (angle times HingeDirection) swings it the way
	/// Core swings the ajar leaf. The leaf is axis-aligned like the frame; the knobs, bolt and strike
	/// sit at the far (latch) end.
	/// </summary>
	private static DoorVisual CreateHingedDoor(DoorState door, Texture2D wood, bool gardenGate)
	{
		bool horizontal = door.Orientation == DoorOrientation.Horizontal;
		Vector3 along = horizontal ? Vector3.Right : Vector3.Back;
		Vector3 normal = horizontal ? Vector3.Back : Vector3.Right;
		// From the hinge across the doorway to the latch end.
		float side = HingeDirection(door);
		// The latch end as a world offset from the doorway centre. For example, a horizontal door
		// whose HingeDirection is 1 has its latch toward +X.
		Vector3 latch = along * side;
		// Maps leaf-local width, height and depth onto the door's axes, so one set of sizes serves
		// both orientations.
		Vector3 Sized(float width, float height, float depth) => along * width + Vector3.Up * height + normal * depth;
		// The leaf is centred at half its height, so this is the absolute height 1.05 expressed
		// relative to the leaf centre. The strike seat uses the same 1.05, which keeps bolt and
		// strike level.
		float latchY = 1.05f - DoorLeafHeight / 2f;
		// The hinge sits DoorHalfWidth back from the centre on the side away from the latch, and
		// the leaf's offset of latch times DoorHalfWidth brings its centre back over the doorway.
		var hinge = new Node3D
		{
			Name = $"DoorHinge{door.Id}",
			Position = SpatialPosition(door.Position, door.Floor) - latch * HouseGeometry.DoorHalfWidth
		};
		var material = gardenGate
			? MakeMaterial(new Color("#2b2a26"), roughness: 0.62f, metallic: 0.6f)
			: StairTimber("#3b2a20", wood);
		// The leaf is 2.02 wide, leaving a small gap to both posts, and 0.12 thick like Core's leaf.
		// A garden gate's leaf is its middle rail, with bars and outer rails hung from it.
		var leaf = new MeshInstance3D
		{
			Name = gardenGate ? "GateLeaf" : "DoorLeaf",
			Mesh = new BoxMesh { Size = gardenGate ? Sized(2.02f, 0.09f, 0.07f) : Sized(2.02f, DoorLeafHeight, 0.12f) },
			Position = latch * HouseGeometry.DoorHalfWidth + Vector3.Up * (DoorLeafHeight / 2f),
			MaterialOverride = material
		};
		hinge.AddChild(leaf);
		// Bars at -5 to 5 times 0.18 span ±0.9, inside the leaf's ±1.01. Rails sit just inside the
		// top and bottom of DoorLeafHeight, relative to the middle rail.
		if (gardenGate)
		{
			// Eleven bars 0.18 apart, between a top and a bottom rail.
			for (int bar = -5; bar <= 5; bar++)
				AddPrimitive(leaf, new BoxMesh { Size = Sized(0.035f, DoorLeafHeight, 0.035f) }, along * (bar * 0.18f), material, name: "GateBar");
			foreach (float end in new[] { -1f, 1f })
				AddPrimitive(leaf, new BoxMesh { Size = Sized(2.02f, 0.09f, 0.07f) }, Vector3.Up * (end * (DoorLeafHeight / 2f - 0.05f)), material, name: "GateRail");
		}
		else
		{
			// A raised panel above and below the lock rail on each face.
			foreach (float face in new[] { -1f, 1f })
			{
				// Panels 0.02 thick are centred at ±0.065, just outside the leaf's 0.06
				// half-thickness, so one shows on each face.
				AddPrimitive(leaf, new BoxMesh { Size = Sized(1.56f, 1.04f, 0.02f) }, Vector3.Up * 0.7f + normal * (face * 0.065f), material, name: "DoorPanel");
				AddPrimitive(leaf, new BoxMesh { Size = Sized(1.56f, 0.92f, 0.02f) }, Vector3.Up * -0.82f + normal * (face * 0.065f), material, name: "DoorPanel");
			}
		}

		// One knob on each face, turned by the pose about its mount's Z, which faces out of the leaf;
		// the handle points back toward the hinge.
		var knobs = new Node3D[2];
		for (int i = 0; i < 2; i++)
		{
			// Index 0 is the back face and index 1 the front face, along the door's normal.
			float face = i == 0 ? -1f : 1f;
			// Placed at 0.86 along the latch direction from the leaf centre, 0.15 in from the free
			// edge. Turning a vertical door's mount a quarter-turn about Y swings its local Z from
			// +Z to +X, the same as that door's normal.
			var mount = new Node3D
			{
				Position = latch * 0.86f + Vector3.Up * latchY + normal * (face * 0.06f),
				Rotation = Vector3.Up * (horizontal ? 0f : MathF.PI / 2f)
			};
			leaf.AddChild(mount);
			knobs[i] = new Node3D { Name = "DoorKnob" };
			mount.AddChild(knobs[i]);
			// The rose cylinder is tipped a quarter-turn about X so that its axis points out of
			// the face.
			AddPrimitive(knobs[i], new CylinderMesh { TopRadius = 0.034f, BottomRadius = 0.034f, Height = 0.012f, RadialSegments = 16 },
				Vector3.Back * (face * 0.006f), DoorKnobFinish, rotation: Vector3.Right * (MathF.PI / 2f));
			// The mount's local X is world +X on a horizontal door but world -Z on a turned one,
			// where along is +Z. The flipped sign keeps the handle pointing toward the hinge in
			// both cases.
			AddPrimitive(knobs[i], new BoxMesh { Size = new Vector3(0.11f, 0.022f, 0.02f) },
				new Vector3((horizontal ? -0.04f : 0.04f) * side, 0f, face * 0.045f), DoorKnobFinish, name: "DoorHandle");
		}

		// The latch bolt rests at the leaf's free edge and slides along the doorway into the strike.
		var bolt = new Node3D { Name = "DoorBolt", Position = latch * 0.99f + Vector3.Up * latchY };
		// The bolt is a leaf child, 0.99 out against the leaf's 1.01 half-length, so it swings
		// with the leaf.
		leaf.AddChild(bolt);
		AddPrimitive(bolt, new BoxMesh { Size = Sized(0.05f, 0.03f, 0.025f) }, Vector3.Zero, DoorKnobFinish);

		// The strike stays in the far jamb, outside the hinge, so the leaf can swing away from it.
		Vector3 seat = SpatialPosition(door.Position, door.Floor) + latch * 1.035f + Vector3.Up * 1.05f;
		// The seat is measured from the doorway centre in world space: 1.035 out along the latch
		// direction and 1.05 up. It is also returned in DoorVisual together with the latch
		// direction.
		var strike = new Node3D { Name = $"DoorStrike{door.Id}", Position = seat };
		AddPrimitive(strike, new BoxMesh { Size = Sized(0.012f, 0.19f, 0.06f) }, Vector3.Zero, DoorKnobFinish, name: "StrikePlate");
		// The socket is nudged 0.002 back toward the doorway from the plate's centre.
		AddPrimitive(strike, new BoxMesh { Size = Sized(0.014f, 0.05f, 0.026f) }, latch * -0.002f, DoorStrikeSocketFinish, name: "StrikeSocket");
		return new DoorVisual(hinge, leaf, knobs, bolt, strike, seat, latch);
	}

	/// <summary>
	/// Places eight windows on each floor, four along each long wall, centred 1.85 above the floor.
	/// A window counts as facing south when its z is positive.
	/// </summary>
	private void AddStormWindows(int floor)
	{
		float floorY = floor * FloorHeight;
		float[] zPositions = { -26.15f, 26.15f };
		float[] xPositions = { -29.0f, -14.0f, 14.0f, 29.0f };
		foreach (float z in zPositions)
		foreach (float x in xPositions)
			AddStormWindow(new Vector3(x, floorY + 1.85f, z), floor, z > 0);
	}

	// Fixed storm glass with mullions and rain streaks.
	private void AddStormWindow(Vector3 position, int floor, bool facesSouth)
	{
		// Pulls the pane 0.18 toward the house centre, so z 26.15 becomes 25.97 and -26.15 becomes
		// -25.97. Mullions and streaks step further inward by 0.04 and 0.08.
		float paneZ = position.Z - (facesSouth ? 0.18f : -0.18f);
		var glass = MakeMaterial(new Color("#31485b"), 0.48f, null, 1f, 0.34f);
		var mullion = new Color("#181311");
		// Every box name includes the window's coordinates, so names stay distinct across windows
		// and floors.
		AddBox(
			$"F{floor}WindowPane{position.X}_{position.Z}",
			new Vector3(position.X, position.Y, paneZ),
			new Vector3(3.05f, 2.28f, 0.055f),
			new Color("#31485b"),
			null).MaterialOverride = glass;

		// The outer mullions at ±1.62 fall just outside the pane's ±1.525 half-width.
		foreach (float x in new[] { -1.62f, 0f, 1.62f })
			AddBox(
				$"F{floor}WindowFrameX{position.X}_{position.Z}_{x}",
				new Vector3(position.X + x, position.Y, paneZ - (facesSouth ? 0.04f : -0.04f)),
				new Vector3(0.13f, 2.62f, 0.13f),
				mullion);
		foreach (float y in new[] { -1.28f, 0f, 1.28f })
			AddBox(
				$"F{floor}WindowFrameY{position.X}_{position.Z}_{y}",
				new Vector3(position.X, position.Y + y, paneZ - (facesSouth ? 0.04f : -0.04f)),
				new Vector3(3.38f, 0.13f, 0.13f),
				mullion);

		// Single, readable rain streaks inside the pane; no transparent streaming texture.
		for (int i = 0; i < 5; i++)
		{
			float track = -1.25f + i * 0.61f;
			// Fixed streak heights vary by index and floor. On floor 0, i = 0 gives 0 × 0.18 - 0.7
			// = -0.7. i = 1 gives (37 % 9) = 1, so 0.18 - 0.7 = -0.52.
			float drop = ((i * 37 + floor * 19) % 9) * 0.18f - 0.7f;
			AddBox(
				$"F{floor}Rain{position.X}_{position.Z}_{i}",
				new Vector3(position.X + track, position.Y + drop, paneZ - (facesSouth ? 0.08f : -0.08f)),
				new Vector3(0.025f, 0.58f, 0.018f),
				new Color("#87a6b8"));
		}

		// Only the ±29 windows pass this test. Each gets a dark five-sided cone 0.72 to the side,
		// placed 0.09 further inside than the pane.
		if (position.X < -20f || position.X > 20f)
		{
			float side = facesSouth ? -1f : 1f;
			AddPrimitive(_houseRoot,
				new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.22f, Height = 1.7f, RadialSegments = 5 },
				new Vector3(position.X + 0.72f, position.Y - 0.25f, paneZ + side * 0.09f),
				MakeMaterial(new Color("#080b0c"), 0f, null, 1f, 0.94f));
		}

		// An invisible thunder source for the central ground-floor windows.
		if (floor == 0 && Mathf.Abs(position.X) < 16f)
		{
			// Only the ±14 windows on floor 0 qualify, which gives four lights per house. Each
			// light sits 2 units inside its window.
			OmniLight3D thunder = new()
			{
				Position = new Vector3(position.X, position.Y,
					position.Z + (facesSouth ? -2.0f : 2.0f)),
				LightColor = new Color("#7294aa"),
				LightEnergy = 0.28f,
				OmniRange = 5.5f,
				ShadowEnabled = false
			};
			_houseRoot.AddChild(thunder);
			// Registered with its own base energy, 0.28, alongside a second value of 1.1.
			_windowLights.Add((thunder, 0.28f, 1.1f));
		}
	}

	private void BuildWorld()
	{
		_worldEnvironment = new WorldEnvironment { Environment = CreateManorEnvironment() };
		AddChild(_worldEnvironment);
		_camera = new Camera3D
		{
			Current = true,
			Fov = 74,
			Near = 0.04f
		};
		AddChild(_camera);
		// The beam starts hidden and as the survivor tuning. PresentCarriedLight later sets its
		// visibility and retunes it when the team changes.
		_flashlight = CreateCarriedBeam(survivor: true);
		_flashlight.Name = "CarriedBeam";
		_flashlight.Hide();
		_camera.AddChild(_flashlight);
		_heldFlashlight = BuildFlashlight();
		_camera.AddChild(_heldFlashlight);
	}

	/// <summary>
	/// Returns a hidden torch model parented to the camera, placed below and right of the view with
	/// a slight tilt.
	/// </summary>
	private static Node3D BuildFlashlight()
	{
		var held = new Node3D
		{
			Name = "HeldFlashlight",
			Position = new Vector3(0.33f, -0.29f, -0.64f),
			Rotation = new Vector3(0.07f, -0.12f, 0.06f),
			Visible = false
		};
		void Barrel(string name, float frontRadius, float rearRadius, float length,
			float z, Material material)
		{
			var mesh = new CylinderMesh
			{
				TopRadius = frontRadius,
				BottomRadius = rearRadius,
				Height = length,
				RadialSegments = 24
			};
			// The quarter-turn about -X points a cylinder's top at -Z, the view direction, so the
			// top radius is the front one. A negative z moves a part forward, so the lens at -0.13
			// is at the front and the tail cap at 0.116 at the rear.
			AddPrimitive(held, mesh, Vector3.Back * z, material,
				rotation: Vector3.Left * Mathf.Pi / 2, name: name).CastShadow =
				GeometryInstance3D.ShadowCastingSetting.Off;
		}
		// A stepped black aluminium torch: cylindrical grip, metal reflector housing,
		// polished front bezel and only a small lens window.
		var anodised = MakeMaterial(new Color("#40464b"), 0.08f, null, 1f, 0.46f, 0.67f);
		var blackAnodise = MakeMaterial(new Color("#22262a"), 0.055f, null, 1f, 0.89f, 0f);
		var polished = MakeMaterial(new Color("#74767a"), 0.055f, null, 1f, 0.30f, 0.73f);
		var lens = MakeMaterial(new Color("#80909d"), 0f, null, 1f, 0.16f, 0.52f);
		Barrel("Grip", 0.036f, 0.038f, 0.18f, 0.030f, anodised);
		Barrel("TailCap", 0.043f, 0.041f, 0.029f, 0.116f, blackAnodise);
		Barrel("ReflectorHousing", 0.059f, 0.037f, 0.074f, -0.083f, anodised);
		Barrel("Bezel", 0.061f, 0.059f, 0.017f, -0.121f, polished);
		Barrel("Lens", 0.05f, 0.05f, 0.003f, -0.13f, lens);
		// Five rings at 0.067 down to -0.025 sit within the grip, which spans -0.06 to 0.12.
		for (int ring = 0; ring < 5; ring++)
			Barrel("GripRing", 0.038f, 0.038f, 0.007f, 0.067f - ring * 0.023f, blackAnodise);
		AddPrimitive(held, new BoxMesh { Size = new Vector3(0.028f, 0.011f, 0.036f) },
			new Vector3(0f, 0.047f, -0.055f), blackAnodise, name: "Switch").CastShadow =
			GeometryInstance3D.ShadowCastingSetting.Off;
		return held;
	}

	// First-person beam, tuned separately for survivors and hunters.
	private static SpotLight3D CreateCarriedBeam(bool survivor)
	{
		var beam = new SpotLight3D { ShadowEnabled = true };
		ConfigureCarriedBeam(beam, survivor);
		return beam;
	}

	private static void ConfigureCarriedBeam(SpotLight3D beam, bool survivor)
	{
		// Origin at the view, slightly below so the cone reads as held in the hand.
		beam.Position = survivor
			? new Vector3(0.035f, -0.055f, -0.03f)
			: new Vector3(0.075f, -0.13f, -0.09f);
		beam.LightColor = new Color(survivor ? "#e4efff" : "#f5d3aa");
		beam.LightEnergy = survivor ? 6.35f : 3.1f;
		beam.SpotRange = survivor ? 18f : 19f;
		beam.SpotAngle = survivor ? 39f : 34f;
		beam.SpotAttenuation = survivor ? 0.95f : 1.11f;
		beam.SpotAngleAttenuation = survivor ? 0.8f : 0.62f;
		beam.LightVolumetricFogEnergy = survivor ? 0.38f : 0.82f;
		beam.ShadowNormalBias = survivor ? 0.24f : 0.49f;
		beam.ShadowBlur = survivor ? 1.15f : 1.45f;
		// Each lens texture is created once by ??=, held in a static field, and reused by every
		// later call. The gradient reaches its last stop, black, at the edge midpoint, so the
		// corners beyond it stay black and only a disc of light is projected.
		beam.LightProjector = survivor ? _flashlightLens ??= CreateBeamLens(
			new[] { 0f, 0.12f, 0.27f, 0.43f, 0.67f, 0.88f, 1f },
			new[] {
				Colors.White,
				new Color("#f4f4f4"),
				new Color("#cacaca"),
				new Color("#9a9a9a"),
				new Color("#646464"),
				new Color("#303030"),
				Colors.Black
			}) : _hunterLens ??= CreateBeamLens(
			new[] { 0f, 0.22f, 0.47f, 0.74f, 0.92f, 1f },
			new[] {
				Colors.White,
				new Color("#fbf8f1"),
				new Color("#ccc6bb"),
				new Color("#777173"),
				new Color("#302e32"),
				Colors.Black
			});
	}

	// Square source projected through a circular, slightly softened lens. The whole disc
	// remains inside the real cone, so the edge cannot diverge from the room shadow.
	private static GradientTexture2D CreateBeamLens(float[] offsets, Color[] colors) => new()
	{
		Width = 128,
		Height = 128,
		Fill = GradientTexture2D.FillEnum.Radial,
		FillFrom = new Vector2(0.5f, 0.5f),
		FillTo = new Vector2(0.5f, 1),
		Gradient = new Gradient { Offsets = offsets, Colors = colors }
	};

	private void PresentCarriedLight(ActorState? actor, bool showEquipment)
	{
		// A missing actor counts as a survivor; anyone not on the Haunted team gets the survivor
		// beam.
		bool survivor = actor is null || actor.Team != Team.Haunted;
		// All beam properties are reassigned only when the tuning actually changes, not on every
		// call.
		if (survivor != _usingSurvivorBeam)
		{
			_usingSurvivorBeam = survivor;
			ConfigureCarriedBeam(_flashlight, survivor);
		}
		// With an actor present, a Haunted viewer always sees the beam, while others see it only
		// with their flashlight on. With no actor, the beam stays hidden.
		_flashlight.Visible = actor is not null && (!survivor || actor.FlashlightOn);
		// The survivor's torch is a hand-held prop.
		_heldFlashlight.Visible = showEquipment && actor is not null
			&& actor.Team == Team.Hider && actor.CanAct && actor.HiddenSpotId is null
			&& !actor.NightVisionActive && RitualRules.HeldRelic(_simulation!.State, actor.Id) is null;
	}

	private void BuildHouse(HouseState house)
	{
		ResetHunterSignaturePresentation();
		ResetFlarePresentation();
		ResetPipeSteam();
		ResetFloorCollapsePresentation();
		ResetMansionReactions();
		ResetRoomScarePresentation();
		ResetObservatoryPresentation();
		ResetVoodooPresentation();
		StopSpatialContactVoices();
		if (_houseRoot is not null)
		{
			// Detaching now frees the "House" name for the new root at once. Godot renames a
			// sibling that would share a name, and QueueFree only deletes the node later.
			RemoveChild(_houseRoot);
			_houseRoot.QueueFree();
		}
		_doorNodes.Clear();
		ResetLoosePropPresentation();
		_doorContactVoices.Clear();
		_audibleAttackTicks.Clear();
		_doorDustBursts.Clear();
		_doorContactRound = -1;
		_sealedPassages.Clear();
		_lastHauntingSerial = -1;
		_passingFigureSerial = -1;
		_rockingPropId = 0;
		_hauntingSound?.Stop();
		_doorFrames.Clear();
		_roomPlaques.Clear();
		_sealMarkers.Clear();
		_doorSecurity.Clear();
		_propNodes.Clear();
		_doorLeaves.Clear();
		_doorPresentationState.Clear();
		_houseLightNodes.Clear();
		_wallSwitchLevers.Clear();
		ResetLightingBudget();
		_windowLights.Clear();
		_lastWindowFlash = -1;
		_lastThunderStrike = -1;
		_windowThunder?.Stop();
		_floorSlabs.Clear();
		_ceilingSlabs.Clear();
		// The new root must exist before the door and light loops below, which add nodes to
		// _houseRoot.
		_houseRoot = new Node3D { Name = "House" };
		AddChild(_houseRoot);
		PrepareOutbuildings(house);
		PrepareRailDepot(house);
		BuildPracticalScareFixtures(house.Layout);
		BuildFuseBoxes(house);
		BuildEscapeWorld(_simulation?.State.Escape);
		BuildRitualWorld(_simulation?.State.Ritual);
		// The hatch is built only when outbuildings are shown, no hatch hinge exists yet, and the
		// rules give a position.
		if (_presentOutbuildings && _outbuildingHatchHinge is null
			&& OutbuildingRules.HatchPosition(house) is { } hatch)
		{
			BuildOutbuildingHatch(hatch);
			PresentManorExit(false);
		}
		BuildHangingChains(house);
		BuildRoomRoutes(house);
		BuildBloodStains(house);
		var theme = ThemeFor(house.Style);
		var wall = LoadMansionSurface(theme.WallSurface);
		var floorTexture = LoadMansionSurface("wood_floor_worn");
		var portrait = ResourceLoader.Load<Texture2D>(
			"res://assets/textures/haunted-family-portrait.png", cacheMode: ResourceLoader.CacheMode.Reuse);
		var partition = house.Style switch
		{
			HouseStyle.RailDepot => new Color("#b0a186"),
			HouseStyle.Asylum => new Color("#93a49b"),
			HouseStyle.Observatory => new Color("#947a5c"),
			_ => new Color("#a1a39b")
		};
		// The floor count is the highest door floor plus one, so doors on floors 0 and 2 give 3
		// floors, and a house with no doors still gets floor 0.
		int floors = house.Doors.Values.Select(door => door.Floor).DefaultIfEmpty(0).Max() + 1;
		for (int floor = 0; floor < floors; floor++)
		{
			float floorY = floor * FloorHeight;
			if (house.Layout is { } layout)
				BuildGeneratedFloor(house, layout, floor, theme, wall, floorTexture, portrait);
			else
			{
			var paper = floor switch
			{
				0 => Colors.White,
				1 => new Color("#c2b7a0"),
				_ => new Color("#8d8b83")
			};
			// A floor slab is cut where stairs arrive from below, and a ceiling where stairs leave
			// upward.
			var baseHoles = house.Staircases.Values.Where(stair => stair.UpperFloor == floor);
			var ceilingHoles = house.Staircases.Values.Where(stair => stair.LowerFloor == floor);
			// This slab is 0.24 thick and centred 0.12 below floorY, so its top lies at floorY.
			// The ceiling spans 3.46 to 3.64 above the floor.
			_floorSlabs[floor] = AddSlabWithStairHoles(
				$"Floor{floor}", floorY - 0.12f, 0.24f, baseHoles, paper, floorTexture, 73f, 53f);
			_ceilingSlabs[floor] = AddSlabWithStairHoles(
				$"Ceiling{floor}", floorY + 3.55f, 0.18f, ceilingHoles,
				new Color("#111311"), null, 73f, 53f);
			// The shell walls are 3.5 high and centred at 1.75. They stand at ±26.5 in z and ±36.5
			// in x, around the 73 by 53 slabs.
			AddTiledBox($"NorthWall{floor}", new Vector3(0, floorY + 1.75f, -26.5f),
				new Vector3(73f, 3.5f, 0.6f), partition, wall, 7f);
			AddTiledBox($"SouthWall{floor}", new Vector3(0, floorY + 1.75f, 26.5f),
				new Vector3(73f, 3.5f, 0.6f), partition, wall, 7f);
			AddTiledBox($"WestWall{floor}", new Vector3(-36.5f, floorY + 1.75f, 0),
				new Vector3(0.6f, 3.5f, 53f), partition, wall, 7f);
			AddTiledBox($"EastWall{floor}", new Vector3(36.5f, floorY + 1.75f, 0),
				new Vector3(0.6f, 3.5f, 53f), partition, wall, 7f);
			foreach (float z in HouseGeometry.WallRows)
				AddInteriorWall(z, wall, floor);
			foreach (var segment in HouseGeometry.VerticalWalls)
				AddInteriorVerticalWall(segment, wall, floor);
			AddVictorianArchitecture(floorTexture, floor);
			AddStormWindows(floor);
			AddHauntedProps(portrait, floorTexture, floor);
			AddRoomIdentityLandmarks(floorTexture, floor);
			AddRoomClutter(floorTexture, floor);
			}
		}
		foreach (var spot in house.HideSpots.Values)
		{
			// Layout houses pass the room kind of the spot's position. This is null when no room
			// is found.
			if (house.Layout is not null)
				AddScannedShelter(spot, floorTexture,
					HouseGeometry.FindRoom(house, spot.Floor, spot.Position)?.Kind);
			else
				AddHideSpotVisual(spot, floorTexture);
		}
		if (house.Layout is { } caseLayout)
			foreach (var prop in caseLayout.Props)
			{
				if (InfirmarySecurityRules.IsTerminal(house, prop))
					continue;
				AddScannedProp(prop);
			}
		if (_presentRailDepot && house.Layout is { } depotLayout)
			BuildRailDepotYard(house, depotLayout);
		// Managed rail passages and service shutters get no frame, leaf or sealed passage. Garden
		// gates get the metal gate leaf.
		foreach (var door in house.Doors.Values)
		{
			if (RailDepotRules.IsManagedPassage(house, door) ||
				ObservatoryCaseGantryRules.IsServiceShutter(house, door))
				continue;
			AddDoorFrame(door, floorTexture);
			AddHingedDoor(door, floorTexture, ManorGardenRules.IsGate(house, door));
			AddSealedPassage(door, wall, floorTexture);
		}
		// One material and three meshes are shared by every suspended fixture, rather than built
		// per light.
		var lightCap = MakeMaterial(new Color("#302a20"), 0f, null, 1f, 0.62f, 0.45f);
		var lightCapMesh = new CylinderMesh { TopRadius = 0.18f, BottomRadius = 0.32f,
			Height = 0.22f, RadialSegments = 24 };
		var socket = new CylinderMesh { TopRadius = 0.029f, BottomRadius = 0.035f,
			Height = 0.245f, RadialSegments = 10 };
		var filament = new CylinderMesh { TopRadius = 0.107f, BottomRadius = 0.082f,
			Height = 0.045f, RadialSegments = 12 };
		foreach (var light in house.Lights.Values)
		{
			// A wall switch is added for every light, special fixtures included.
			AddWallSwitch(light);
			float floorY = light.Floor * FloorHeight;
			var fixturePosition = SpatialPosition(light.Position, light.Floor);
			// A special fixture gets no shade geometry outside the asylum, and its light hangs at
			// 1.26 instead of 2.65. Asylum houses always get the ward fixture.
			bool specialFixture = HuntingLodgeCaseRules.IsLookoutLamp(house, light.Id)
				|| OutbuildingRules.IsCaseBeacon(house, light.Id);
			if (house.Style == HouseStyle.Asylum)
			{
				// A mounted wired lamp with its own direct bulb.
				AddWardLightFixture(fixturePosition + Vector3.Up * 3.22f);
			}
			else if (!specialFixture)
			{
				// A simple suspended shade with a small socket and filament.
				AddPrimitive(_houseRoot, lightCapMesh,
					fixturePosition + Vector3.Up * 3.22f, lightCap);
				AddPrimitive(_houseRoot, socket, fixturePosition + Vector3.Up * 3.428f, lightCap);
				AddPrimitive(_houseRoot, filament, fixturePosition + Vector3.Up * 3.447f, lightCap);
			}
			// Visibility starts from the light's IsOn state. The light fades out between 24 and 32
			// units from the view, and it casts no shadows.
			var omni = new OmniLight3D
			{
				Position = new Vector3(
					light.Position.X,
					floorY + (specialFixture ? 1.26f : 2.65f),
					light.Position.Y),
				LightColor = theme.Lamp,
				LightEnergy = FixtureEnergy,
				OmniRange = 8.2f,
				OmniAttenuation = 1.55f,
				ShadowBlur = 1.65f,
				ShadowNormalBias = 0.55f,
				ShadowEnabled = false,
				DistanceFadeEnabled = true,
				DistanceFadeBegin = 24.0f,
				DistanceFadeLength = 8.0f,
				Visible = light.IsOn
			};
			_houseRoot.AddChild(omni);
			_houseLightNodes.Add(light.Id, omni);
			RegisterDetailLight(omni);
		}
		foreach (var stair in house.Staircases.Values)
		{
			AddStaircaseVisual(stair, floorTexture);
			// Stair signs are added only to houses built from a layout.
			if (house.Layout is not null)
				AddStairSigns(house, stair);
		}
	}
}
