/*
 * Builds the rail depot variant of the house and animates it: yard ground, tracks and lamp poles,
 * fence runs, managed gates, wagon and interior props, room signs, and the boarding train.
 * BuildRailDepotYard collects repeated sleeper and rail boxes in a StaticFloorBatches and attaches
 * them once, then builds a gate for each door that RailDepotRules marks as managed and stores it
 * in _railGates by door id. PresentRailDepot takes a frame delta and, when _presentRailDepot is
 * set, eases yard fog and each gate's shutter toward the simulation state and recolors its lamps.
 * It then hands off to PresentRailDepotTrain, which builds the train on first use and resets it
 * whenever the round generation changes.
 */
using System;
using System.Linq;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
	/// <summary>
	/// The gravel slab spans the full layout width and is centered at z 12 with depth 24, so it
	/// covers z 0 to 24, which holds the three tracks and the lamp row.
	/// </summary>
	void BuildRailDepotYard(HouseState house, HouseLayout layout)
	{
		var ballast = new Color("#777773");
		var sleeper = new Color("#393231");
		var rail = new Color("#595d59");
		var pole = MakeMaterial(new Color("#363f3d"), 0f, null, 1f, 0.67f, 0.72f);
		var gravel = LoadMansionSurface("damaged_plaster");
		AddTiledBox("GravelYard", new Vector3(0f, 0.009f, 12f),
			new Vector3(layout.Width, 0.016f, 24f), ballast, gravel, 2.9f);
		// Sleepers and rails go into the batch rather than the scene, and nothing is visible until
		// AddTo runs after both loops.
		var floorBatches = new StaticFloorBatches(0);
		foreach (var trackZ in new[] { 6.2f, 11.7f, 18f })
		{
			// The loop runs from -36.8 in 0.92 steps and stops once x passes 37.1, giving 81
			// sleepers per track. Each track also gets two full-width rails 0.74 either side of
			// its center.
			for (var x = -36.8f; x <= 37.1f; x += 0.92f)
				floorBatches.Add("WeatheredSleeper", new Vector3(x, 0.05f, trackZ),
					new Vector3(0.39f, 0.05f, 2.42f), sleeper);
			foreach (var side in new[] { -1f, 1f })
				floorBatches.Add("Rail", new Vector3(0f, 0.101f,
					trackZ + side * 0.74f),
					new Vector3(layout.Width, 0.12f, 0.1f), rail);
		}

		// Each pole's cylinder is 4.26 tall and centered 2.12 up, so it stands on the ground. The
		// arm sits near the top and the light hangs just below and beyond it. Shadows are off, and
		// the light fades out from 25 to 37 units of distance.
		foreach (var poleX in new[] { -34.2f, -13.8f, 11.2f, 32.3f })
		{
			var p = new Vector3(poleX, 0f, 2.12f);
			AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = 0.052f, BottomRadius = 0.12f, Height = 4.26f, RadialSegments = 10 }, p + Vector3.Up * 2.12f, pole);
			AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(0.55f, 0.1f, 0.30f) }, p + new Vector3(0.18f, 4.25f, 0f), pole);
			var light = new OmniLight3D
			{
				Position = p + new Vector3(0.23f, 4.06f, 0f), LightColor = new Color("#cfb88f"),
				LightEnergy = 0.64f, OmniRange = 9.4f, OmniAttenuation = 1.14f,
				ShadowEnabled = false, DistanceFadeEnabled = true,
				DistanceFadeBegin = 25f, DistanceFadeLength = 12f
			};
			_houseRoot.AddChild(light);
			RegisterDetailLight(light);
		}

		floorBatches.AddTo(_houseRoot);
		BuildOutbuildingTreeline(layout);
		// Gates are built only for doors that pass IsManagedGate; other doors get no gate node and
		// no _railGates entry.
		foreach (var gate in house.Doors.Values.Where(door => RailDepotRules.IsManagedGate(house, door)))
			BuildRailGate(house, gate);
	}
	/// <summary>
	/// The wall runs along X when its X half extent is larger, and along Z otherwise, ties
	/// included. Wall.Center is 2D, and its Y becomes world Z. Pieces are added to the caller's
	/// batches, not to the scene.
	/// </summary>
	void AddRailYardFence(StaticFloorBatches batches, HouseWall wall)
	{
		var alongX = wall.HalfExtents.X > wall.HalfExtents.Y;
		var length = (alongX ? wall.HalfExtents.X : wall.HalfExtents.Y) * 2f;
		var along = alongX ? Vector3.Right : Vector3.Back;
		var across = alongX ? Vector3.Back : Vector3.Right;
		var position = new Vector3(wall.Center.X, 0f, wall.Center.Y);
		var metal = new Color("#333e3e");

		// Empty or inverted ranges are dropped, which happens when the boarding gap reaches past
		// an end of the wall. AddRange keeps the wall's Z and only moves X, so it is only used for
		// X-running walls.
		void AddRange(float start, float end)
		{
			if (end <= start) return;
			AddSection(new Vector3((start + end) * 0.5f, position.Y, position.Z), end - start);
		}

		void AddSection(Vector3 at, float width)
		{
			// For a 5-unit section, ceil(5 / 1.26) gives 4 intervals, and the inclusive loop
			// places 5 pickets 1.25 apart from -2.5 to +2.5. The minimum of 1 interval keeps at
			// least two end pickets on very short sections.
			var posts = Math.Max(1, (int)MathF.Ceiling(width / 1.26f));
			for (var i = 0; i <= posts; i++)
				batches.Add("FencePick", at + along * ((i / (float)posts - 0.5f) * width)
					+ Vector3.Up * 1.23f, new Vector3(0.074f, 2.46f, 0.085f), metal);
			// Along and across are unit axes, so the box size is width along the wall, 0.086
			// across it and 0.07 tall.
			foreach (var height in new[] { 0.36f, 1.35f, 2.11f })
				batches.Add("FenceRail", at + Vector3.Up * height,
					along * width + across * 0.086f + Vector3.Up * 0.07f, metal);
		}

		// Only X-running walls in the far half of the layout are split, and only while the rail
		// depot case applies. The split leaves a gap of twice RailBoardingGateHalfWidth around the
		// boarding point. For example, a wall from -20 to 20 with gateX 5 and half width 2 gives
		// sections -20..3 and 7..20.
		if (alongX && _simulation?.State is { } state
			&& RailDepotCaseRules.Applies(state) && state.House.Layout is { } layout
			&& wall.Center.Y >= layout.Depth * 0.5f)
		{
			var gateX = RailDepotCaseRules.BoardingPoint(layout).X;
			var left = position.X - length * 0.5f;
			var right = position.X + length * 0.5f;
			AddRange(left, Math.Min(right, gateX - RailBoardingGateHalfWidth));
			AddRange(Math.Max(left, gateX + RailBoardingGateHalfWidth), right);
		}
		else AddSection(position, length);
	}
	/// <summary>
	/// Vertical doors rotate the gate a quarter turn about Y. The two labels face opposite ways,
	/// with the back one turned by pi, so the text reads from both sides.
	/// </summary>
	void BuildRailGate(HouseState house, DoorState door)
	{
		var gate = new Node3D { Name = $"DepotGate{door.Id}", Position = SpatialPosition(door.Position, door.Floor), Rotation = Vector3.Up * (door.Orientation == DoorOrientation.Vertical ? MathF.PI / 2f : 0f) };
		_houseRoot.AddChild(gate);
		var iron = MakeMaterial(new Color("#4b4941"), 0f, null, 1f, 0.58f, 0.68f);
		var signalGreen = MakeMaterial(new Color("#3f514b"), 0f, null, 1f, 0.69f, 0.58f);
		foreach (var side in new[] { -1f, 1f })
			AddPrimitive(gate, new BoxMesh { Size = new Vector3(0.19f, 2.72f, 0.33f) },
				new Vector3(side * 1.05f, 1.36f, 0f), iron);
		AddPrimitive(gate, new BoxMesh { Size = new Vector3(2.39f, 0.28f, 0.44f) }, Vector3.Up * 2.69f, iron);
		var label = HorrorTag.Core.RailDepotRules.IsDirectGate(house, door)
			? "Direct passage" : "Relief passage";
		foreach (var z in new[] { -1f, 1f })
			gate.AddChild(new Label3D { Text = label, FontSize = 41, PixelSize = 0.0042f, OutlineSize = 4,
				Modulate = new Color("#dfc89a"), Position = new Vector3(0f, 2.95f, z * 0.243f),
				Rotation = z > 0f ? Vector3.Zero : Vector3.Up * MathF.PI });

		var shutter = new Node3D { Name = "Shutter" };
		gate.AddChild(shutter);
		// Slat centers run from -1.186 to +1.186, so the 13 alternating slats fill 2.57 units
		// around the shutter origin. ApplyRailGateOpening moves and squashes this whole node.
		for (var i = 0; i < 13; i++)
			AddPrimitive(shutter, new BoxMesh { Size = new Vector3(1.95f, 0.185f, 0.087f) },
				Vector3.Up * ((i + 0.5f) * 2.57f / 13f - 1.285f), i % 2 == 0 ? iron : signalGreen);
		// Both lamp spheres share this one emissive material, so recoloring it later changes both.
		var material = MakeMaterial(new Color("#d1a34f"), 1.1f, null, 1f, 0.94f, 0f);
		foreach (var z in new[] { -1f, 1f })
			AddPrimitive(gate, LowPolySphere(0.068f), new Vector3(0.85f, 2.7f, z * 0.31f), material);
		// The starting opening comes from the seal state, so a new gate shows up fully shut or
		// fully open with no animation.
		var opening = door.IsSealed ? 0f : 1f;
		var railGate = new RailGate(shutter, material, opening);
		ApplyRailGateOpening(railGate);
		_railGates.Add(door.Id, railGate);
	}
	/// <summary>
	/// At Opening 0 the shutter sits 1.285 up at full scale, covering 0 to 2.57. At Opening 1 it
	/// sits 2.535 up at scale 0.034, about 0.09 tall, tucked under the lintel at 2.69.
	/// </summary>
	static void ApplyRailGateOpening(RailGate gate)
	{
		gate.Shutter.Position = Vector3.Up * (1.285f + gate.Opening * 1.25f);
		gate.Shutter.Scale = new Vector3(1f, 1f - gate.Opening * 0.966f, 1f);
	}
	void PresentRailDepot(GameState state, float delta)
	{
		if (!_presentRailDepot) return;
		var cameraPosition = _camera.Position;
		// The camera counts as inside the garage when it is below FloorHeight and past z 0.15. Fog
		// moves 1.4 per second, so going from 0.16 to 0.87 takes about half a second.
		var inGarage = cameraPosition.Y < FloorHeight && cameraPosition.Z > 0.15f;
		_railDepotFog = Mathf.MoveToward(_railDepotFog, inGarage ? 0.87f : 0.16f, delta * 1.4f);
		SetOutbuildingFog(_worldEnvironment.Environment, _railDepotFog);
		// Lockdown shows only after a lockdown tick is recorded and while no direct gate is
		// sealed.
		var lockdown = state.DepotLockdownAtTick > 0 &&
			!state.House.Doors.Values.Any(door => RailDepotRules.IsDirectGate(state.House, door) && door.IsSealed);
		foreach (var entry in _railGates)
		{
			// Entries whose door is gone from the state are skipped but stay in _railGates.
			if (!state.House.Doors.TryGetValue(entry.Key, out var door)) continue;
			var target = door.IsSealed ? 0f : 1f;
			// Reduced scare motion snaps to the target; otherwise a full open or close takes about
			// 0.28 seconds at 3.6 per second.
			entry.Value.Opening = _reduceScareMotion
				? target : Mathf.MoveToward(entry.Value.Opening, target, delta * 3.6f);
			ApplyRailGateOpening(entry.Value);
			var color = lockdown ? new Color("#ce913a")
				: door.IsSealed ? new Color("#913828") : new Color("#84a283");
			entry.Value.Status.AlbedoColor = color;
			entry.Value.Status.Emission = color;
			// During lockdown the glow alternates every 9 ticks between 1.8 and 1.1.
			entry.Value.Status.EmissionEnergyMultiplier = lockdown ? 1.1f +
				(state.Tick % 18 < 9 ? 0.7f : 0f) : 0.95f;
		}
		PresentRailDepotTrain(state, delta);
	}
	/// <summary>
	/// The wagon has a body, roof and underframe, six framed windows per side with the pane set
	/// slightly outside the frame, and four wheels per side. The wheels are turned a quarter turn
	/// about X so their axles point across the car.
	/// </summary>
	Node3D BuildDepotWagon(HouseProp prop)
	{
		var wagon = new Node3D { Name = "AbandonedRailCar", Position = SpatialPosition(prop.Position, prop.Floor) };
		_houseRoot.AddChild(wagon);
		var darkMetal = MakeMaterial(new Color("#313b3a"), 0f, null, 1f, 0.69f, 0.62f);
		var seat = MakeMaterial(new Color("#59615a"), 0f, LoadMansionSurface("wood_floor_worn"), 1f, 0.94f, 0f);
		var signal = MakeMaterial(new Color("#2b3534"), 0f, null, 1f, 0.27f, 0.42f);
		AddPrimitive(wagon, new BoxMesh { Size = new Vector3(11.72f, 2.22f, 2.4f) },
			Vector3.Up * 1.99f, seat);
		AddPrimitive(wagon, new BoxMesh { Size = new Vector3(11.92f, 0.24f, 2.61f) },
			Vector3.Up * 3.17f, darkMetal);
		AddPrimitive(wagon, new BoxMesh { Size = new Vector3(11.83f, 0.31f, 2.46f) },
			Vector3.Up * 0.8f, darkMetal);
		foreach (var side in new[] { -1f, 1f })
		{
			foreach (var windowX in new[] { -3.9f, -2.4f, -0.9f, 0.9f, 2.4f, 3.9f })
			{
				AddPrimitive(wagon, new BoxMesh { Size = new Vector3(1f, 0.79f, 0.038f) },
					new Vector3(windowX, 2.28f, side * 1.217f), darkMetal);
				AddPrimitive(wagon, new BoxMesh { Size = new Vector3(0.87f, 0.65f, 0.028f) },
					new Vector3(windowX, 2.28f, side * 1.235f), signal);
			}
			foreach (var wheelX in new[] { -4.42f, -3.33f, 3.33f, 4.42f })
				AddPrimitive(wagon, new CylinderMesh { TopRadius = 0.42f, BottomRadius = 0.42f, Height = 0.19f, RadialSegments = 16 },
					new Vector3(wheelX, 0.49f, side * 0.79f), darkMetal, rotation: Vector3.Right * (MathF.PI / 2f));
		}
		return wagon;
	}
	/// <summary>
	/// Kinds other than ticket booth and bench get the default pair of banded crates.
	/// </summary>
	Node3D BuildDepotInteriorProp(HouseProp prop)
	{
		var root = new Node3D { Name = prop.Kind.ToString(), Position = SpatialPosition(prop.Position, prop.Floor) };
		void Box(Vector3 size, Vector3 position, Material material) =>
			AddPrimitive(root, new BoxMesh { Size = size }, position, material);
		_houseRoot.AddChild(root);
		var crate = MakeMaterial(new Color("#584835"), 0f, LoadMansionSurface("wood_floor_worn"), 1f, 0.94f, 0f);
		var iron = MakeMaterial(new Color("#3b423f"), 0f, null, 1f, 0.71f, 0.61f);
		switch (prop.Kind)
		{
			case HousePropKind.DepotTicketBooth:
				Box(new Vector3(5.02f, 0.98f, 1.66f), Vector3.Up * 0.49f, crate);
				Box(new Vector3(5.1f, 0.12f, 1.69f), Vector3.Up * 1.04f, iron);
				Box(new Vector3(5.1f, 0.22f, 1.69f), Vector3.Up * 2.37f, crate);
				foreach (var x in new[] { -2.43f, -0.81f, 0.81f, 2.43f })
					Box(new Vector3(0.18f, 1.36f, 1.66f), new Vector3(x, 1.7f, 0f), crate);
				// The grille places 15 thin bars: x takes -2, 0 and 2, and z runs -2 to 2, so each
				// of three groups has five bars 0.238 apart.
				for (var x = -2; x <= 2; x += 2)
					for (var z = -2; z <= 2; z++)
						Box(new Vector3(0.025f, 0.95f, 0.025f),
							new Vector3(x * 0.806f + z * 0.238f, 1.77f, 0.42f), iron);
				break;
			case HousePropKind.DepotBench:
				for (var z = 0; z < 4; z++)
					Box(new Vector3(3.16f, 0.078f, 0.116f), new Vector3(0f, 0.46f, z * 0.17f - 0.25f), crate);
				for (var i = 0; i < 3; i++)
					Box(new Vector3(3.16f, 0.12f, 0.055f), new Vector3(0f, 0.68f + i * 0.15f, -0.315f), crate);
				foreach (var side in new[] { -1f, 1f })
				{
					Box(new Vector3(0.12f, 0.45f, 0.69f), new Vector3(side * 1.39f, 0.225f, 0f), iron);
					Box(new Vector3(0.12f, 0.69f, 0.11f), new Vector3(side * 1.39f, 0.66f, -0.34f), iron);
				}
				break;
			default:
				foreach (var side in new[] { -1f, 1f })
				{
					Box(new Vector3(1.53f, 1.08f, 1.66f), new Vector3(side * 0.79f, 0.54f, 0f), crate);
					foreach (var x in new[] { -0.54f, 0.54f })
						Box(new Vector3(0.092f, 1.1f, 1.68f),
							new Vector3(side * 0.79f, 0.54f, 0f) + Vector3.Right * x, iron);
				}
				break;
		}
		return root;
	}
	/// <summary>
	/// The plaque sits 21% of the room width left of center and 0.42 in from the back wall. The
	/// label is pushed 0.051 forward, just past the front face of the 0.079-deep sign.
	/// </summary>
	void AddRailDepotRoomFinish(MansionRoom room, Vector3 center)
	{
		var sign = MakeMaterial(new Color("#403f37"), 0f, null, 1f, 0.81f, 0.61f);
		var brass = MakeMaterial(new Color("#c09a62"), 0f, null, 1f, 0.7f, 0.54f);
		var plaque = center + new Vector3(-room.Size.X * 0.21f, 1.99f,
			-room.Size.Y * 0.5f + 0.42f);
		var label = room.Kind switch
		{
			MansionRoomKind.TicketHall => "TICKETS     ·     LOST PROPERTY",
			MansionRoomKind.SignalTower => "NORTH SIGNAL     ·     CONTROL",
			MansionRoomKind.FreightShed => "FREIGHT     /     No. 03",
			_ => room.Name.ToUpperInvariant()
		};
		AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(3.38f, 0.63f, 0.079f) }, plaque, sign);
		_houseRoot.AddChild(new Label3D { Text = label, FontSize = 40, PixelSize = 0.0048f, OutlineSize = 4,
			Modulate = new Color("#ead0a0"), Position = plaque + Vector3.Back * 0.051f });
		if (room.Kind != MansionRoomKind.SignalTower) return;
		var board = plaque + new Vector3(2.8f, -0.89f, 0.06f);
		AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(2.9f, 0.61f, 0.25f) }, board, sign);
		// Lamp x offsets of (i - 5.5) * 0.211 center the 12 lamps on the board, from -1.16 to
		// +1.16. Every third lamp (0, 3, 6, 9) is red.
		for (var i = 0; i < 12; i++)
		{
			var color = i % 3 == 0 ? new Color("#a84838") : new Color("#7c9481");
			AddPrimitive(_houseRoot, LowPolySphere(0.055f), board + new Vector3((i - 5.5f) * 0.211f, 0.13f, 0.145f),
				MakeMaterial(color, 0.91f, null, 1f, 0.94f, 0f));
			AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(0.032f, 0.145f, 0.046f) },
				board + new Vector3((i - 5.5f) * 0.211f, -0.09f, 0.158f), brass);
		}
	}
	void PresentRailDepotTrain(GameState state, float delta)
	{
		// Nothing is shown or built unless the depot case applies and both the observatory case
		// state and the layout exist.
		if (!RailDepotCaseRules.Applies(state) || state.ObservatoryCase is not { } caseState
			|| state.House.Layout is not { } layout) return;
		var train = _railDepotTrain ??= BuildRailDepotTrain(layout);
		var bellTick = RailDepotCaseRules.DepartureBellTick(state);
		var arrived = caseState.ExitReady(ObservatoryCaseSiteKind.DomeExit);
		var calling = bellTick > 0 && !arrived && state.Phase == RoundPhase.Hunting;
		var fixedDelta = _simulation.Config.FixedDelta;
		var rawProgress = RailDepotCaseRules.ArrivalProgress(state, fixedDelta);
		var reducedMotion = _reduceScareMotion || _cameraShake <= 0f;
		// A new round resets the heard bell, jumps progress to the current value and stops any
		// arrival audio.
		if (train.RoundGeneration != state.RoundGeneration)
		{
			train.RoundGeneration = state.RoundGeneration;
			train.HeardCallTick = 0;
			train.Progress = rawProgress;
			train.Arrival.Stop();
		}
		// Progress snaps on arrival or when the raw value goes backward; otherwise it eases
		// forward at 0.68 per second.
		train.Progress = arrived || rawProgress < train.Progress ? rawProgress
			: Mathf.MoveToward(train.Progress, rawProgress, delta * 0.68f);
		train.Carriage.Visible = arrived || bellTick > 0 && !reducedMotion;
		train.Barrier.Visible = !arrived;
		// The remaining distance is RailTrainApproachDistance times (1 - stop) squared, so the
		// train slows as it nears the dock. At stop 0.5, a quarter of the distance is left.
		var stop = Mathf.Clamp(train.Progress / RailTrainStopAt, 0f, 1f);
		train.Carriage.Position = new Vector3(train.DockX +
			RailTrainApproachDistance * (1f - stop) * (1f - stop), 0f, train.Carriage.Position.Z);
		// The doors start opening only after progress passes RailTrainStopAt, then slide up to 0.9
		// outward by progress 1.
		var open = arrived ? 1f : Mathf.SmoothStep(RailTrainStopAt, 1f, train.Progress);
		train.LeftDoor.Position = new Vector3(-0.445f - open * 0.9f, 1.55f, -1.365f);
		train.RightDoor.Position = new Vector3(0.445f + open * 0.9f, 1.55f, -1.365f);
		var status = arrived ? GameText("BOARD THROUGH THE OPEN DOORS")
			: bellTick > 0 ? GameText("TRAIN APPROACHING · WAIT HERE") : GameText("RING THE DEPARTURE BELL");
		var boardingText = GameText("PASSENGER BOARDING") + "\n" + status;
		// Text is assigned only when it changes.
		if (train.BoardingSign.Text != boardingText) train.BoardingSign.Text = boardingText;
		var barrierText = bellTick > 0 ? GameText("WAIT FOR THE TRAIN") : GameText("RING THE DEPARTURE BELL");
		if (train.BarrierInstructions.Text != barrierText) train.BarrierInstructions.Text = barrierText;
		var vestibuleText = GameText("BOARD HERE");
		if (train.VestibuleInstructions.Text != vestibuleText) train.VestibuleInstructions.Text = vestibuleText;
		train.VestibuleInstructions.Visible = arrived;
		var lampColor = arrived ? RailBoardingOpen : RailBoardingClosed;
		train.Signal.AlbedoColor = lampColor;
		train.Signal.Emission = lampColor;
		train.Signal.EmissionEnergyMultiplier = _reduceFlashes ? 0.59f : 0.85f;
		// The bell is handled once per distinct bellTick. If FixedDelta were 1/60 and the bell
		// rang at tick 100, at tick 160 the audio would start 1 second in.
		if (bellTick > 0 && train.HeardCallTick != bellTick)
		{
			train.HeardCallTick = bellTick;
			var bellAge = (state.Tick - bellTick) * fixedDelta;
			if (calling && DisplayServer.GetName() != "headless")
			{
				// Audio follows the bell tick: late joiners seek into the call
				// instead of replaying it from zero.
				_railArrivalAudio ??= CreateRailArrivalAudio();
				train.Arrival.Stream = _railArrivalAudio;
				train.Arrival.Play(bellAge);
			}
		}
		// Audio stops if the call ends without the train having arrived.
		if (!calling && !arrived && train.Arrival.Playing) train.Arrival.Stop();
	}
}
