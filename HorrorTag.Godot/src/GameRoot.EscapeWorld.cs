/*
 * Presents the escape mode and door effects in the 3D scene: pooled positional contact sounds,
 * pooled dust bursts at door jambs, bolt and barricade props on door leaves, the match mode
 * picker, and the escape world and HUD. BuildEscapeWorld resets the cached escape nodes, builds
 * seal marks, the backup-power sign and the exit, then syncs them once. UpdateEscapePresentation
 * then calls UpdateEscapeWorld each frame to toggle visibility. It rebuilds the objective label
 * only when a tuple of displayed values changes, stored in _escapeHudState.
 */
using Godot;
using HorrorTag.Core;
using System.Collections.Generic;
using System.Linq;
using System;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
	/// <summary>
	/// Reuses an idle player from _doorContactVoices and grows the pool until
	/// SpatialContactVoiceLimit. It returns false when the sound is dropped, and
	/// _priorityContactVoices records which voices are playing priority contacts.
	/// </summary>
	private bool PlaySpatialContactSound(
		AudioStream stream, Vector3 source, string bus,
		float volume, float pitch = 1f, float offset = 0f, bool priority = false)
	{
		var voice = _doorContactVoices.FirstOrDefault(candidate =>
			!candidate.Playing);
		// Voice is still null here only when no player is idle, so the pool-size test alone
		// decides between stealing and growing.
		if (voice is null && _doorContactVoices.Count >= SpatialContactVoiceLimit)
		{
			if (!priority) return false;
			// When every emitter is busy, a priority contact may steal the
			// quietest ordinary one, but priority sounds never cut each other off.
			voice = _doorContactVoices.Where(candidate =>
				!_priorityContactVoices.Contains(candidate)).MinBy(candidate => candidate.VolumeDb);
			// MinBy over an empty sequence of references yields null, which happens when every
			// busy voice is a priority one.
			if (voice is null) return false;
			voice.Stop();
		}

		// Reached when nothing was idle but the pool is below its limit.
		if (voice is null)
		{
			// With attenuation disabled, loudness comes only from VolumeDb and distance does not
			// fade it; the position still drives panning.
			voice = new AudioStreamPlayer3D
			{
				AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled,
				AttenuationFilterDb = 0f,
				PanningStrength = 0.9f
			};
			_houseRoot.AddChild(voice, false, Node.InternalMode.Disabled);
			_doorContactVoices.Add(voice);
		}

		// A reused voice that plays an ordinary sound is removed from the priority set, so it
		// becomes stealable again.
		if (priority) _priorityContactVoices.Add(voice);
		else _priorityContactVoices.Remove(voice);
		voice.Position = source;
		voice.Bus = bus;
		voice.Stream = stream;
		voice.VolumeDb = volume;
		voice.PitchScale = pitch;
		// An offset past the stream's length restarts from zero; for example, an offset of 2 on a
		// 1.5 s stream plays from 0.
		voice.Play(offset < stream.GetLength() ? offset : 0f);
		return true;
	}

	private void StartDoorDust(GameState state, DoorState door, DoorVisual visual, int tick)
	{
		// Dust is skipped on a headless display server, without a local actor, on another floor,
		// or beyond 9 units, since 81 is the squared distance.
		if (DisplayServer.GetName() == "headless" ||
			!state.Actors.TryGetValue(_localActorId, out var actor) ||
			actor.Floor != door.Floor ||
			System.Numerics.Vector2.DistanceSquared(actor.Position, door.Position) >
				81f) return;
		// At most four bursts exist; when all four are emitting, the new dust is simply dropped.
		var burst = _doorDustBursts.FirstOrDefault(burst => !burst.Emitting);
		if (burst is null)
		{
			if (_doorDustBursts.Count >= 4) return;
			burst = CreateDoorDustBurst();
			_houseRoot.AddChild(burst, false, Node.InternalMode.Disabled);
			_doorDustBursts.Add(burst);
		}

		// A horizontal door faces along 2D Y, which is world Z. The sign of the dot product picks
		// the actor's side of the door, and a zero dot product gives +1.
		var normal = door.Orientation == DoorOrientation.Horizontal ? System.Numerics.Vector2.UnitY : System.Numerics.Vector2.UnitX;
		var side = MathF.CopySign(1f, System.Numerics.Vector2.Dot(actor.Position - door.Position, normal));
		var outward = new Vector3(normal.X, 0f, normal.Y) * side;
		// Start from the jamb seat, nudged against the latch direction and
		// out toward the local actor's side of the door.
		burst.Position = visual.Seat - visual.LatchDirection *
			0.1f +
			outward * 0.13f;
		burst.Direction = outward - visual.LatchDirection *
			0.43f +
			Vector3.Up * 0.09f;
		// The seed is deterministic per door and tick; for example, door 3 at tick 10 gives 3*71 +
		// 10*113 = 1343. Overflow wraps because of unchecked.
		burst.Seed = unchecked((uint)(door.Id * 71 + tick * 113));
		burst.Restart(true);
	}

	/// <summary>
	/// Builds one reusable one-shot burst. Fixed-seed mode makes the seed set by StartDoorDust
	/// reproducible, and an explosiveness of 0.94 releases nearly all 20 particles at once. The
	/// colour ramp fades alpha to 0 over the lifetime, and vertex colour as albedo lets that ramp
	/// tint the material.
	/// </summary>
	private static CpuParticles3D CreateDoorDustBurst()
	{
		var dustMaterial = MakeMaterial(new Color("#a29885"));
		dustMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		dustMaterial.VertexColorUseAsAlbedo = true;
		var burst = new CpuParticles3D
		{
			Name = "JambDust",
			Emitting = false,
			OneShot = true,
			UseFixedSeed = true,
			Amount = 20,
			Lifetime = 0.56,
			LifetimeRandomness = 0.24f,
			Explosiveness = 0.94f,
			EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
			EmissionBoxExtents = new Vector3(0.033f, 0.16f, 0.033f),
			Spread = 38f,
			Gravity = Vector3.Down * 1.75f,
			InitialVelocityMin = 0.28f,
			InitialVelocityMax = 0.85f,
			ScaleAmountMin = 0.38f,
			ScaleAmountMax = 1.32f,
			Mesh = new SphereMesh
			{
				Radius = 0.0046f, Height = 0.0092f,
				RadialSegments = 6, Rings = 3,
				Material = dustMaterial
			},
			CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			ColorRamp = new Gradient
			{
				Offsets = [0f, 0.14f, 0.62f, 1f],
				Colors = [
					new Color(1f, 1f, 1f, 0.58f), new Color(1f, 1f, 1f, 0.72f),
					new Color(1f, 1f, 1f, 0.25f), new Color(1f, 1f, 1f, 0f)
				]
			}
		};
		return burst;
	}

	private void UpdateDoorSecurity(DoorState door)
	{
		// Bolt and barricade show only on a closed, unsealed, standing door with no active haunt
		// seal. The deadbolt does not need the door closed.
		var securable = !door.IsOpen && !door.IsSealed && !door.HasFallen &&
			!HauntSealRules.IsActive(door);
		var showBolt = securable && door.IsLocked;
		var showBarricade = securable && door.IsBarricaded;
		var tick = _simulation.State.Tick;
		var showDeadbolt = !door.IsSealed && !door.HasFallen &&
			!HauntSealRules.IsActive(door) && door.DeadboltLatchAtTick > tick;
		// Props are created lazily, only once there is something to show and a leaf node exists.
		// After that they stay in _doorSecurity and are only toggled.
		if (!_doorSecurity.TryGetValue(door.Id, out var visual))
		{
			if ((!showBolt && !showBarricade && !showDeadbolt) ||
				!_doorLeaves.TryGetValue(door.Id, out var leaf)) return;
			visual = CreateDoorSecurity(door, leaf);
			_doorSecurity.Add(door.Id, visual);
		}
		visual.Bolt.Visible = showBolt || showDeadbolt;
		// Motion is the time left until the latch, in seconds; for example, 30 ticks at a
		// FixedDelta of 1/60 gives 0.5. It is 0 when no deadbolt is shown.
		var motion = showDeadbolt ? (door.DeadboltLatchAtTick - tick) *
			_simulation.Config.FixedDelta : 0f;
		visual.Pins.Position = Vector3.Left * visual.LatchSide * 0.19f *
			SmoothRange(motion, 0f, 0.9f);
		visual.Bar.Visible = showBarricade;
	}

	private static DoorSecurity CreateDoorSecurity(DoorState door, Node3D leaf)
	{
		// Parenting to the leaf makes the props swing with the door, and vertical doors turn them
		// a quarter turn.
		var security = new Node3D { Name = "DoorSecurity",
			Rotation = new Vector3(0f, door.Orientation == DoorOrientation.Horizontal ? 0f : Mathf.Pi / 2f, 0f) };
		var bolt = new Node3D { Name = "Bolt" };
		var retractedPins = new Node3D { Name = "BoltPins" };
		var crossbar = new Node3D { Name = "Barricade" };
		leaf.AddChild(security);
		security.AddChild(bolt);
		bolt.AddChild(retractedPins);
		security.AddChild(crossbar);

		// The vertical and horizontal doorways read toward opposite world handedness.
		var hingeSide = (door.Id + door.Floor) % 2 == 0 ? -1f : 1f;
		var latchSide = door.Orientation == DoorOrientation.Vertical ? -hingeSide : hingeSide;
		var iron = MakeMaterial(new Color("#615f53"), roughness: 0.55f, metallic: 0.7f);
		var barMaterial = MakeMaterial(new Color("#614635"), roughness: 0.96f);
		// Side takes -1 and +1, mirroring every piece onto both faces of the leaf.
		for (var side = -1; side <= 1; side += 2)
		{
			AddPrimitive(bolt, new BoxMesh { Size = new Vector3(0.28f, 0.09f, 0.045f) },
				new Vector3(latchSide * 0.84f, 0.1f, side * 0.12f), iron);
			AddPrimitive(retractedPins, new BoxMesh { Size = new Vector3(0.31f, 0.025f, 0.025f) },
				new Vector3(latchSide * 0.89f, 0.1f, side * 0.16f), iron);
			AddPrimitive(crossbar, new BoxMesh { Size = new Vector3(2.02f, 0.15f, 0.09f) },
				new Vector3(0f, 0.18f, side * 0.15f), barMaterial);
		}
		return new DoorSecurity(bolt, retractedPins, crossbar, latchSide);
	}

	private static OptionButton CreateMatchModeSelector(Vector2 position, Vector2 size)
	{
		var selector = new OptionButton
		{
			Position = position, Size = size, FitToLongestItem = false,
			TooltipText = "Choose a survival mission or the Tag minigame."
		};
		// Item ids differ from indices. Select(0) picks index 0, which is RITUAL (id 2), not TAG
		// (id 0).
		selector.AddItem("RITUAL", 2);
		selector.AddItem("ESCAPE", 1);
		selector.AddSeparator("MINIGAMES");
		selector.AddItem("TAG", 0);
		selector.Select(0);
		return selector;
	}

	private void BuildEscapeHud(CanvasLayer layer)
	{
		_escapeObjectiveLabel = CreateHudLabel(layer, new Vector2(26f, 24f), new Vector2(550f, 104f), 15, new Color("#e9d5aa"));
		_escapeObjectiveLabel.Name = "ManorObjectiveLabel";
		// Stays hidden until UpdateEscapePresentation shows it during a match.
		_escapeObjectiveLabel.Hide();
	}

	private void BuildEscapeWorld(EscapeState? escape)
	{
		// Cached references are cleared before the null check, so a match without escape keeps no
		// stale exit or seal references. The shortcut is still handed null.
		_escapeSealMarks.Clear(); _escapeHudState = null;
		_escapeGate = null; _openExitMark = null; _escapeBackupMark = null;
		BuildEscapeShortcut(escape?.Shortcut);
		if (escape is null) return;
		var seal = MakeMaterial(new Color("#403630"), roughness: 0.77f);
		var markMaterial = MakeMaterial(new Color("#d07239"), emissionEnergy: 1.25f, roughness: 0.94f);
		foreach (var required in escape.RequiredSeals)
		{
			// The 2D Y coordinate maps to world Z, and the floor index is multiplied by
			// FloorHeight for elevation.
			var position = new Vector3(required.Position.X, required.Floor * FloorHeight, required.Position.Y);
			AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = 0.3f, BottomRadius = 0.4f, Height = 0.36f },
				position + Vector3.Up * 0.18f, seal, name: $"EscapeSeal{required.RoomId}");
			var mark = AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(0.3f, 0.3f, 0.3f) },
				position + Vector3.Up * 0.62f, markMaterial, null, new Vector3(Mathf.Pi / 4f, 0f, Mathf.Pi / 4f),
				$"EscapeSealMark{required.RoomId}");
			mark.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
			_escapeSealMarks.Add(required.RoomId, mark);
		}
		// The exit-power sign exists only when no mission is required and the backup circuit
		// resolves to a room.
		if (!escape.RequiresMission && _simulation is { } simulation &&
			escape.BackupCircuitFloor is { } floor &&
			simulation.State.House.FuseCircuits.TryGetValue(floor, out var circuit) &&
			EscapeRules.BackupCircuitRoom(simulation.State.House, circuit) is { } room)
		{
			// The sign is placed 0.16 off the circuit and faces by the sign of the room centre's
			// Y. A positive Y gives -1, an offset of -0.16 and a half-turn; a Y of exactly 0 gives
			// no offset but still the half-turn.
			var cellDepth = -MathF.Sign(room.Center.Y);
			_escapeBackupMark = new Label3D
			{
				Name = "EscapeBackupPowerSign", Text = "EXIT POWER", FontSize = 36,
				PixelSize = 0.0045f, Modulate = new Color("#e6ce93"), OutlineSize = 7,
				Position = new Vector3(circuit.Position.X,
					floor * FloorHeight + 1.89f,
					circuit.Position.Y + cellDepth * 0.16f),
				Rotation = new Vector3(0, cellDepth > 0 ? 0f : Mathf.Pi, 0)
			};
			_houseRoot.AddChild(_escapeBackupMark);
		}
		BuildManorExit(escape.ExitPosition);
		// Syncs visibility at once, so a rebuilt world matches an already broken seal or open
		// exit.
		UpdateEscapeWorld(escape);
	}

	private void BuildManorExit(System.Numerics.Vector2 position)
	{
		// With outbuildings the exit is a hatch, and the null gate makes PresentManorExit skip the
		// gate.
		if (_presentOutbuildings) { _escapeGate = null; BuildOutbuildingHatch(position); return; }
		var gateGlow = MakeMaterial(new Color("#8dcc91"), emissionEnergy: 1.2f, roughness: 0.94f);
		var center = new Vector3(position.X, 0f, position.Y);
		_escapeGate = AddBox("EscapeGate", center + Vector3.Up * 1.27f, new Vector3(0.2f, 2.54f, 2.1f), new Color("#474037"));
		AddBox("EscapeLintel", center + Vector3.Up * 3.05f, new Vector3(1.1f, 1.02f, 2.1f), new Color("#4c4037"));
		_openExitMark = AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(0.13f, 0.08f, 0.73f) },
			center + new Vector3(-0.12f, 2.49f, 0f), gateGlow, name: "EscapeExitLight");
		_openExitMark.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
		AddPaintedWayfinding("EscapeExitSign", "Exit", center + new Vector3(-0.556f, 2.96f, 0f),
			Vector3.Left, 1.18f, 701);
	}

	private void UpdateEscapeWorld(EscapeState escape)
	{
		var exitOpen = escape.ExitUnlocked;
		foreach (var seal in escape.Seals)
		{
			if (!_escapeSealMarks.TryGetValue(seal.RoomId, out var visual)) continue;
			// A seal mark hides once its seal breaks or the exit opens. Visible is written only on
			// change.
			var visible = !seal.IsBroken && !exitOpen;
			if (visual.Visible != visible) visual.Visible = visible;
		}
		if (_escapeBackupMark is not null && escape.BackupCircuitRestored &&
			_escapeBackupMark.Text != "EXIT POWER RESTORED")
			_escapeBackupMark.Text = "EXIT POWER RESTORED";
		PresentManorExit(exitOpen);
		PresentEscapeShortcut(escape.Shortcut);
	}

	private void PresentManorExit(bool exitOpen)
	{
		// The gate is shown while the exit is closed and the glow strip while it is open. Each is
		// flipped only when out of step.
		if (_escapeGate is not null && _escapeGate.Visible == exitOpen)
			_escapeGate.Visible = !exitOpen;
		if (_openExitMark is not null && _openExitMark.Visible != exitOpen)
			_openExitMark.Visible = exitOpen;
	}

	private void UpdateEscapePresentation(GameState state, ActorState local, bool inMatch)
	{
		// Ritual matches return before touching the label, which keeps its last visibility.
		if (state.Ritual is not null) return;
		_escapeObjectiveLabel.Visible = inMatch && state.Escape is not null;
		if (state.Escape is not { } escape) return;
		UpdateEscapeWorld(escape);
		// The exit light's emission pulses only in the EscapeRun final-act stage; otherwise it
		// holds steady at 1.2.
		if (_openExitMark?.MaterialOverride is StandardMaterial3D gateMaterial)
			gateMaterial.EmissionEnergyMultiplier = FinalActRules.Stage(state) is FinalActStage.EscapeRun
				? 1.25f + 0.23f * Mathf.Sin(Time.GetTicksMsec() * 0.004f)
				: 1.2f;

		if (!inMatch) return;
		// Ceiling shows 0.2 s as 1, and Max clamps overtime to 0.
		var remaining = Math.Max(0, (int)MathF.Ceiling(state.PhaseTimeRemaining));
		// Needs at least two seals. The broken ones pack into bits, so only the second broken
		// gives 2 and both broken give 3.
		var seals = (escape.Seals[0].IsBroken ? 1 : 0) | (escape.Seals[1].IsBroken ? 2 : 0);
		var shortcut = escape.Shortcut;
		var stateKey = (remaining, state.Phase, local.Team, seals,
			escape.BackupCircuitRestored, shortcut?.IsOpened ?? false, shortcut?.ArmedSide,
			shortcut?.ExpiresAtTick ?? 0);
		// Tuples compare by value, so the strings are rebuilt only when a shown value changes,
		// which the timer does about once per second.
		if (_escapeHudState is { } unchangedState && unchangedState == stateKey) return;
		_escapeHudState = stateKey;
		// The mm:ss format escapes the colon; 75 seconds shows as 01:15.
		var time = TimeSpan.FromSeconds(remaining);
		// The shortcut callout is appended only for the hider team value.
		var callout = local.Team == Team.Hider ? EscapeShortcutCallout(state, shortcut) : string.Empty;
		// The hiding-phase text applies only without a backup circuit. With one, hiding falls
		// through to the backup branch and its HUNT BEGINS prefix.
		if (state.Phase == RoundPhase.Hiding && escape.BackupCircuitFloor is null)
			_escapeObjectiveLabel.Text = $"ESCAPE  {time:mm\\:ss}\nBreak the seals when the hunt begins.{callout}";
		else if (escape.ExitUnlocked)
			_escapeObjectiveLabel.Text = _presentOutbuildings
				? $"HATCH OPEN  {time:mm\\:ss}\n{(local.Team == Team.Hider
					? $"Step into the escape hatch outside.{callout}"
					: "Stop the hiders at the escape hatch.")}"
				: $"EXIT OPEN  {time:mm\\:ss}\n{(local.Team == Team.Hider ? $"Reach the end of the Entrance Gallery.{callout}" : "Stop the hiders in the Entrance Gallery.")}";
		else if (escape.BackupCircuitFloor is { } floor &&
			state.House.FuseCircuits.TryGetValue(floor, out var circuit))
		{
			var room = EscapeRules.BackupCircuitRoom(state.House, circuit);
			var prefix = state.Phase == RoundPhase.Hiding
				? "BACKUP POWER · HUNT BEGINS"
				: local.Team == Team.Hider ? "BACKUP POWER" : "GUARD THE MAIN SEAL";
			var restored = escape.BackupCircuitRestored ? " · Restored" : string.Empty;
			_escapeObjectiveLabel.Text = $"{prefix}  {time:mm\\:ss}\nMain seal: {SealLabel(escape.Seals[0], ref state)}\n" +
				$"Second seal: {SealLabel(escape.Seals[1], ref state)} OR\nExit fuse: {room?.Name ?? "Fuse box"} · {ManorFloorName(floor)}{restored}{callout}";
		}
		else
		{
			var prefix = local.Team == Team.Hider ? "BREAK THE MANOR SEALS" : "GUARD THE MANOR SEALS";
			_escapeObjectiveLabel.Text = $"{prefix}  {time:mm\\:ss}\n{SealLabel(escape.Seals[0], ref state)}\n{SealLabel(escape.Seals[1], ref state)}{callout}";
		}
	}

	/// <summary>
	/// Returns empty when the shortcut or either handle is missing. Otherwise every result starts
	/// with a newline, so it appends as its own HUD line, and room names fall back to Handle A or
	/// Handle B.
	/// </summary>
	private string EscapeShortcutCallout(GameState state, EscapeShortcutState? shortcut)
	{
		if (shortcut is null ||
			EscapeShortcutRules.GetHandle(state.House, shortcut.DoorId,
				EscapeShortcutSide.A) is not { } south ||
			EscapeShortcutRules.GetHandle(state.House, shortcut.DoorId,
				EscapeShortcutSide.B) is not { } north) return string.Empty;
		var southRoom = HouseGeometry.FindRoom(state.House, south.Floor, south.Approach)?.Name ?? "Handle A";
		var northRoom = HouseGeometry.FindRoom(state.House, north.Floor, north.Approach)?.Name ?? "Handle B";
		if (shortcut.IsOpened) return $"\nShortcut open · {southRoom} to {northRoom}";
		if (shortcut.ArmedSide is not { } armed)
			return $"\nShortcut · {southRoom} + {northRoom} · {ManorFloorName(south.Floor)}";
		// For example, 90 ticks at 1/60 is 1.5 s, which rounds up to 2s. An expired timer shows
		// 0s, and the text points to the opposite handle's room.
		var seconds = MathF.Ceiling((shortcut.ExpiresAtTick - state.Tick) * _simulation.Config.FixedDelta);
		return $"\nShortcut {armed} armed · {EscapeShortcutRules.Opposite(armed)} in {(armed == EscapeShortcutSide.A ? northRoom : southRoom)} · {Math.Max(0f, seconds):0}s";
	}
}
