/*
 * Drives the Godot-side presentation of hunters: glow lights, the Wraith's wall and ceiling crawl,
 * hunter signature cues, and a proximity dial for hiders. PresentWraithCling keeps per-rig surface
 * state from frame to frame and hands limb placement to a WraithLimbPose helper. It returns false
 * when the caller should pose the rig normally; after a landing it first raises the crawl and
 * brace blends. Simulation incidents become spatial sounds, door motion, dust bursts and hint
 * text, but only when the display is not headless and the incident is recent. While the radar
 * action is held, the dial rescans at most every 200 ms.
 */
using HorrorTag.Core;
using Godot;
using System;
using System.Linq;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
	/// <summary>
	/// Wraith glow follows movement only: energy goes from 0.04 at rest to 0.42 at full movement
	/// (0.23 at moving 0.5), and the floor glow scales from 0.62 to 1. Other archetypes flicker
	/// around 0.32 with pulse ±0.07 plus up to 0.05 when running. The face light ignores archetype
	/// and uses its own faster sine. Lights that are null are skipped.
	/// </summary>
	static void UpdateHunterGlow(HunterAnimationRig rig, HorrorTag.Core.HunterArchetype archetype, float moving, float running)
	{
		float pulse = Mathf.Sin(rig.AmbientTime * 3.1f + rig.Seed);
		if (rig.GlowLight is not null)
			rig.GlowLight.LightEnergy = archetype == HorrorTag.Core.HunterArchetype.Wraith ? Mathf.Lerp(0.04f, 0.42f, moving) : 0.32f + pulse * 0.07f + running * 0.05f;
		if (rig.FloorGlow is not null)
		{
			float footprint = archetype == HorrorTag.Core.HunterArchetype.Wraith ? Mathf.Lerp(0.62f, 1f, moving) : 1f + pulse * 0.06f + running * 0.04f;
			rig.FloorGlow.Scale = Vector3.One * footprint;
		}
		if (rig.FaceLight is not null)
			rig.FaceLight.LightEnergy = 0.24f + Mathf.Sin(rig.AmbientTime * 5.7f + rig.Seed) * 0.05f + rig.InspectionBlend * 0.08f;
	}

	/// <summary>
	/// The rotation is rest plus the offset, not added to the current rotation, so calling this
	/// every frame never drifts; a null node is ignored.
	/// </summary>
	static void Pose(Node3D node, Vector3 rest, float x, float y, float z)
	{
		if (node is not null) node.Rotation = rest + new Vector3(x, y, z);
	}

	/// <summary>
	/// Returns true only when it posed the rig itself, clinging or dropping. It returns false for
	/// non-Wraiths, a missing limb rig, or no cling this frame.
	/// </summary>
	private bool PresentWraithCling(ActorState actor, HunterAnimationRig rig, WraithClingState? renderedCling, Vector3 anchor, Vector3 travel, float delta, bool reset)
	{
		// Poses one side for the fall: side -1 or +1 mirrors the x offsets and z rotations, and
		// falling (0 to 1) lifts the shoulder and swings the hip forward.
		void PoseAirborneLimb(HunterReach hand, HunterFoot foot, float side, float falling)
		{
			hand.Shoulder.Position = new Vector3(side * 0.22f, 0.51f + falling * 0.12f, -0.27f);
			hand.Shoulder.Rotation = new Vector3(-1.03f + falling * 0.64f, 0f, side * 0.53f);
			hand.Elbow.Rotation = new Vector3(-1.04f + falling * 0.62f, 0f, -side * 0.25f);
			hand.Hand.Rotation = new Vector3(0.65f, 0f, 0.07f * side);
			foot.Hip.Position = new Vector3(side * 0.19f, 0.44f, 0.24f);
			foot.Hip.Rotation = new Vector3(0.32f + falling * 0.92f, 0f, side * 0.23f);
			foot.Knee.Rotation = new Vector3(-1f - falling * 0.28f, 0f, 0f);
			foot.Ankle.Quaternion = Quaternion.Identity;
		}
		// The property patterns also bind the four limb rigs as non-null locals used below.
		if (actor.HunterArchetype != HorrorTag.Core.HunterArchetype.Wraith ||
			rig.LeftReach is not { } leftHand || rig.RightReach is not { } rightHand ||
			rig.LeftFoot is not { } leftFoot || rig.RightFoot is not { } rightFoot)
			return false;

		WraithClingState cling;
		// First frame without a cling after clinging: rotation settles 35% toward the current
		// root, and Previous is cleared so this runs once. The landing timer is armed only if the
		// actor is within 0.025 of the ground and not in a fall sequence.
		if (!renderedCling.HasValue)
		{
			if (rig.WraithSurface is not { } airborneSurface)
				return false;
			if (airborneSurface.Previous.HasValue)
			{
				SettleWraithSurface(rig, airborneSurface, airborneSurface.Rotation.Slerp(rig.Root.Quaternion, 0.35f));
				airborneSurface.Previous = null;
				if (actor.VerticalPosition <= 0.025f && !actor.IsInFallSequence)
					airborneSurface.LandingRemaining = WraithLandingPoseSeconds;
			}
			airborneSurface.LandingRemaining = Mathf.Max(0f, airborneSurface.LandingRemaining - delta);
			if (airborneSurface.LandingRemaining > 0f)
			{
				// impactWindow runs from 1 down to 0 over the landing, so at halfway it is 0.5,
				// the phase age is 0.15 and brace is at least 0.5. Max only raises blends set
				// elsewhere.
				float impactWindow = airborneSurface.LandingRemaining / WraithLandingPoseSeconds;
				rig.Crawl = CrawlPhase.Braced;
				rig.CrawlPhaseAge = 0.30f * (1f - impactWindow);
				rig.CrawlBlend = Mathf.Max(rig.CrawlBlend, SmoothRange(impactWindow, 0f, 0.72f));
				rig.BraceBlend = Mathf.Max(rig.BraceBlend, impactWindow);
			}
			// Still false, so the caller runs its normal pose with these raised blends.
			return false;
		}
		cling = renderedCling.Value;
		var surface = rig.WraithSurface ??= new() { Rotation = rig.Root.Quaternion };
		// A null Previous also counts as a change, so the first cling frame always resets,
		// settling the surface and clearing limb contacts.
		bool surfaceChanged = surface.Previous != cling.Surface;
		reset |= surfaceChanged;
		if (reset)
			SettleWraithSurface(rig, surface, rig.Root.Quaternion);

		HouseState world = _simulation.State.House;
		// Height of the anchor above the base of the actor's floor.
		float wallHeight = anchor.Y - actor.Floor * FloorHeight;
		// Null when there is no layout or the index is out of range; the ceiling wall-bend below
		// then cannot trigger.
		HouseWall? wall = world.Layout is not null && cling.WallIndex < world.Layout.Walls.Count ?
			world.Layout.Walls[cling.WallIndex] : null;
		// The 2D wall normal's X and Y become world X and Z.
		Vector3 normal = new(cling.WallNormal.X, 0f, cling.WallNormal.Y);
		// The limb posing reads the surface state captured here; the contact frame is added once
		// it is known below.
		var limbs = new WraithLimbPose
		{
			Owner = this, Rig = rig, Actor = actor, World = world, Anchor = anchor, Wall = wall, Normal = normal,
			Surface = surface, Reset = reset, LeftHand = leftHand, RightHand = rightHand, LeftFoot = leftFoot, RightFoot = rightFoot,
		};
		// descent goes 0 to 1 as height goes 0.2 to 2.9. High up, the rotation toward upright at
		// body yaw is slow (rate 3.1); near the floor it is fast (rate 15). With
		// 1-exp(-delta*rate), rate 15 at 60 fps gives about 22% per frame at any frame rate.
		if (cling.Surface == WraithClingSurface.Dropping)
		{
			float descent = SmoothRange(wallHeight, 0.2f, 2.9f);
			Quaternion fallNormal = new(Vector3.Up, rig.BodyYaw);
			surface.Rotation = surface.Rotation.Slerp(fallNormal, 1f - MathF.Exp(-delta * Mathf.Lerp(15f, 3.1f, descent)));
			surface.VisibleOffset = surface.VisibleOffset.Lerp(Vector3.Zero, 1f - MathF.Exp(-delta * 16f));
			rig.Root.Position = anchor + surface.VisibleOffset;
			rig.Root.Quaternion = surface.Rotation;
			limbs.PoseBody(0.36f + descent * 0.24f, 0.65f + descent * 0.29f, 0.2f, 0.09f);
			PoseAirborneLimb(leftHand, leftFoot, -1f, descent);
			PoseAirborneLimb(rightHand, rightFoot, 1f, descent);
			// Recording Dropping makes the next frame without a cling take the landing branch.
			surface.Previous = cling.Surface;
			return true;
		}

		bool ceiling = cling.Surface == WraithClingSurface.Ceiling;
		// The basis below makes support the rig's up axis and direction its forward (-Z). On a
		// ceiling the body is inverted and faces body yaw; on a wall its back faces out along the
		// normal and its head points up.
		Vector3 support = ceiling ? Vector3.Down : normal;
		Vector3 forward = -new Basis(Vector3.Up, rig.BodyYaw).Z;
		// Slide removes travel along the support, leaving only motion in the surface plane.
		Vector3 tangentTravel = travel.Slide(support);
		const float moveThreshold = 1.6e-6f;
		// The threshold is squared, so about 0.0013 units of travel per frame counts as moving;
		// reset frames never do.
		bool moving = tangentTravel.LengthSquared() > moveThreshold && !reset;
		Vector3 direction = ceiling ? forward : Vector3.Up;
		float surfaceOffset = ceiling ? 0.10000014f : 0.52f;
		// Facing into a nearby wall from the ceiling: bend the crawl around the wall.
		if (ceiling && forward.Dot(normal) < -0.3f && wall is { } lowWall &&
			DistanceFromWall(anchor, normal, lowWall) < 1.42f)
		{
			// Heading into the wall (dot below -0.3) within 1.42 of its face: the part of forward
			// along the normal is removed and 0.42 of the normal is added back, so the crawl turns
			// along the wall.
			direction = (forward.Slide(normal) + normal * 0.42f).Normalized();
		}

		// A moving wall crawler leans a little toward its horizontal travel.
		if (!ceiling && moving)
		{
			Vector3 flow = tangentTravel.Slide(Vector3.Up).Normalized();
			direction = (direction + flow * 0.44f).Normalized();
		}
		Vector3 side = direction.Cross(support).Normalized();
		Basis surfaceBasis = new(side, support, -direction);
		Quaternion desiredRotation = surfaceBasis.GetRotationQuaternion();
		// The root sits back from the anchor, opposite the support, by the surface offset minus
		// 0.035.
		Vector3 desiredOffset = -support * (surfaceOffset - 0.035f);

		// && binds tighter than ||. It snaps fully on the first cling frame above 0.45 height, or
		// on an external reset that keeps the same surface kind. Otherwise it eases at rate 15
		// after a surface change and 13 otherwise.
		bool entering = !surface.Previous.HasValue && wallHeight > 0.45f || (!surfaceChanged && reset);
		float alignment = entering ? 1f : 1f - MathF.Exp(-delta * (surfaceChanged ? 15f : 13f));
		surface.Rotation = surface.Rotation.Slerp(desiredRotation, alignment);
		surface.VisibleOffset = surface.VisibleOffset.Lerp(desiredOffset, alignment);
		if (moving)
		{
			// One gait cycle per 0.82 units of surface travel, wrapped to [0, 1).
			surface.Cycle = (surface.Cycle + tangentTravel.Length() / 0.82f) % 1f;
		}

		rig.Root.Quaternion = surface.Rotation;
		rig.Root.Position = anchor + surface.VisibleOffset;
		float scale = rig.Root.Scale.Y;
		// Orthonormalizing strips root scale, which is passed on separately.
		Basis currentBasis = rig.Root.Basis.Orthonormalized();
		// Uses the target offset, not the smoothed one, so limb contacts aim at the pose being
		// eased toward.
		Vector3 contactOrigin = anchor + desiredOffset;
		// Two oscillations per cycle; zero when still.
		float contactGait = moving ? MathF.Sin(surface.Cycle * (MathF.PI * 2f) * 2f) : 0f;
		limbs.Moving = moving; limbs.Ceiling = ceiling; limbs.Support = support; limbs.Direction = direction;
		limbs.TangentTravel = tangentTravel; limbs.DesiredRotation = desiredRotation; limbs.SurfaceBasis = surfaceBasis;
		limbs.ContactOrigin = contactOrigin; limbs.RenderedBasis = currentBasis; limbs.Scale = scale; limbs.ContactGait = contactGait;
		limbs.PoseBody(0.41f - 0.032f * contactGait, 0.62f + (ceiling ? 0.16f : 0.07f), ceiling ? 0.81f : 0.38f, contactGait * 0.13f);

		limbs.PoseLimbPair(leftHand, leftFoot, -1f);
		limbs.PoseLimbPair(rightHand, rightFoot, 1f);
		// Updated last, so the next frame's surfaceChanged compares against this frame's surface.
		surface.Previous = cling.Surface;
		return true;
	}

	/// <summary>
	/// Starts the surface rig over from the given rotation: the gait cycle restarts and every limb
	/// contact snaps to its nominal point at its next placement.
	/// </summary>
	static void SettleWraithSurface(HunterAnimationRig rig, WraithSurfaceRig surface, Quaternion rotation)
	{
		surface.Rotation = rotation;
		surface.Cycle = 0f;
		// Dereferences all four limb rigs, which PresentWraithCling has checked before calling.
		rig.LeftReach.Contact.Ready = rig.RightReach.Contact.Ready = false;
		rig.LeftFoot.Contact.Ready = rig.RightFoot.Contact.Ready = false;
	}

	/// <summary>
	/// Scrapes are limited to one per 560 ms per surface rig and need a local listener within 9.5
	/// routing range. Volume is -10 dB less routing loss, and pitch shifts ±6.5% by side. The
	/// stream is created once and cached.
	/// </summary>
	private void PresentWraithSurfaceContact(ActorState wraith, WraithSurfaceRig surface, Vector3 wrist, float side)
	{
		ulong now = Time.GetTicksMsec();
		if (now < surface.NextScrapeAt || DisplayServer.GetName() == "headless") return;
		if (_simulation?.State is not { } state || !state.Actors.TryGetValue(_localActorId, out ActorState listener)) return;
		System.Numerics.Vector2 wristPoint = new(wrist.X, wrist.Z);
		HunterSoundRoute route = RouteHunterSound(listener, wraith.Floor, wristPoint, wrist, 9.5f);
		if (!route.Audible) return;
		surface.NextScrapeAt = now + 560;
		PlaySpatialContactSound(_wraithContactScrape ??= HorrorAudio.WraithSurfaceScratch(false), route.Position, route.Bus, -10f - route.LossDb, 1f + side * 0.065f);
	}

	/// <summary>
	/// Signed distance from the wall face: the offset from the wall centre projected on the normal,
	/// minus the half thickness. A normal with X 0 faces along Z, so HalfExtents.Y is used. For a
	/// centre at z=0, HalfExtents.Y 0.1, normal +Z and position z=1.5, the result is 1.4.
	/// </summary>
	private static float DistanceFromWall(Vector3 position, Vector3 normal, HouseWall wall)
	{
		Vector3 center = SpatialPosition(wall.Center, wall.Floor, 0f);
		float half = normal.X == 0f ? wall.HalfExtents.Y : wall.HalfExtents.X;
		return (position - center).Dot(normal) - half;
	}

	private void BuildHunterRadar(CanvasLayer layer)
	{
		// Ignoring the mouse keeps the hidden-or-shown dial from catching clicks.
		_hunterRadar = new HunterRadarDial { Position = new Vector2(27, 514), Size = new Vector2(84, 84), MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false,
			TooltipText = "Hunter proximity dial" };
		layer.AddChild(_hunterRadar);
	}

	private void UpdateHunterRadar(GameState state, ActorState local, bool inMatch)
	{
		if (!inMatch || state.Phase != RoundPhase.Hunting || local.Team != Team.Hider || !local.CanAct || !Input.IsActionPressed("hunter_radar"))
		{
			// Zeroing the scan time makes the next press scan at once.
			_hunterRadar.Hide();
			_nextRadarScan = 0;
			return;
		}
		ulong now = Time.GetTicksMsec();
		if (now >= _nextRadarScan)
		{
			_nextRadarScan = now + 200;
			ScanForHunters(state, local);
		}
		// The world direction is turned by the player yaw and snapped to 45° steps, so the dial
		// shows one of eight coarse directions. The pulse swings between 0.82 and 1 about every
		// 628 ms.
		float snappedAngle = Mathf.Snapped(_radarDirection.Angle() + Mathf.Pi / 2f + _yaw, Mathf.Pi / 4f);
		float pulse = 0.82f + 0.18f * MathF.Cos(now * 0.01f);
		_hunterRadar.Direction = Vector2.Up.Rotated(snappedAngle);
		_hunterRadar.Signal = _radarStrength * pulse;
		_hunterRadar.Show();
		_hunterRadar.QueueRedraw();
	}

	private void ScanForHunters(GameState state, ActorState local)
	{
		// Strength drops to zero when nothing qualifies, while the last direction is kept.
		_radarStrength = 0f;
		foreach (ActorState other in state.Actors.Values)
		{
			if (other.Team != Team.Haunted || other.Floor != local.Floor || other.Condition is ActorCondition.Stunned or ActorCondition.RecoveringFromTag)
				continue;
			var propagation = AcousticRules.Propagation(state.House, local.Floor, local.Position, other.Floor, other.Position, RadarRange);
			if (!propagation.IsAudible)
				continue;
			// Capping the ratio at 0.95 gives any audible hunter at least 0.05; half the range
			// gives 0.5. The strongest hunter sets the direction.
			float strength = 1f - Mathf.Clamp(propagation.EffectiveDistance / RadarRange, 0f, 0.95f);
			if (strength > _radarStrength)
			{
				_radarStrength = strength;
				_radarDirection = new(other.Position.X - local.Position.X, other.Position.Y - local.Position.Y);
			}
		}
	}

	/// <summary>
	/// Returns false only for incident kinds it does not present. True means handled, even when
	/// nothing plays because the display is headless, the local actor is missing, there is no
	/// floor, or the incident is stale.
	/// </summary>
	private bool PresentHunterSignature(WorldIncident incident)
	{
		bool fixtureRattle = HunterFixtureRattleRules.IsCue(incident);
		bool veilDash = incident.Kind == IncidentKind.SpellCast && incident.Detail == "VeilDash";
		bool veilWarning = incident.Kind == IncidentKind.SpellCast && incident.Detail == "VeilDashWarning";
		bool mournerInhale = incident.Kind == IncidentKind.SpellCast && incident.Detail == "MournerInhale";
		bool wraithSurface = incident.Kind == IncidentKind.SpellCast && (incident.Detail == "WraithCling" ||
			incident.Detail == "WraithDrop" || incident.Detail == "WraithLand");
		if (!fixtureRattle && !veilDash && !veilWarning && !mournerInhale && !wraithSurface &&
			incident.Kind is not (IncidentKind.DeadboltChanged or IncidentKind.GazeLockChanged))
			return false;
		int floor;
		// Incidents older than half a second of ticks are dropped: with a TickRate of 30, up to 15
		// ticks old.
		if (DisplayServer.GetName() != "headless" && _simulation?.State is { } state &&
			state.Actors.TryGetValue(_localActorId, out ActorState local) && incident.Floor is { } eventFloor &&
			state.Tick - incident.Tick <= _simulation.Config.TickRate / 2) floor = eventFloor; else return true;
		if (fixtureRattle)
		{
			if (HunterFixtureRattleRules.Resolve(state.House, floor, incident.Position) is { } rattle)
				PresentFixtureRattle(state, local, rattle, incident);
		}
		else if (veilDash)
			PresentVeilDash(state, local, floor, incident);
		else if (veilWarning)
		{
			PlaySignatureAt(state, local, floor, incident.Position, SpatialPosition(incident.Position, floor, 1.35f),
				_signatureVeilWarning ??= HorrorAudio.VeilIntake(), -8f, 1f, 12f, 0f);
			HearSignatureAdvice(state, local, floor, incident.Position, 9f,
				"Wraith winding up. Get behind a door or turn on your lantern.");
		}
		else if (mournerInhale)
		{
			if (incident.SourceActorId != local.Id)
				PlaySignatureAt(state, local, floor, incident.Position, SpatialPosition(incident.Position, floor, 1.45f),
					_mournerInhale ??= HorrorAudio.MournerInhale(), -9.5f, 1f, 12f, 0f);
			HearSignatureAdvice(state, local, floor, incident.Position, 12f,
				"The Mourner is listening.\nWalk or crouch to stop leaving tracks. Throw a noise maker while sprinting to leave a false trail.");
		}
		else if (wraithSurface)
		{
			if (incident.Detail == "WraithDrop")
			{
				// Drops have their own audio and dust, so the grip and landing sound below is
				// skipped.
				PresentCeilingDropWarning(state, local, floor, incident);
				return true;
			}
			bool landed = incident.Detail == "WraithLand";
			// Records the landing tick for this actor.
			if (landed && incident.SourceActorId is { } actorId) _wraithLandTicks[actorId] = incident.Tick;
			if (local.Floor == floor)
				PlaySignatureAt(state, local, floor, incident.Position, SpatialPosition(incident.Position, floor, landed ? 0.12f : 0.7f),
					landed ? _wraithLanding ??= HorrorAudio.WraithLanding() : _wraithGrip ??= HorrorAudio.ShelterScratch(),
					landed ? -8f : -14f, landed ? 0.91f : 1.18f, landed ? 18f : 11f);
		}
		else if (incident.Kind == IncidentKind.DeadboltChanged)
		{
			// Doors match on floor and exact position.
			DoorState door = state.House.Doors.Values.FirstOrDefault(door => door.Floor == floor && door.Position == incident.Position);
			if (door is null || door.IsSealed || door.HasFallen || !_doorNodes.TryGetValue(door.Id, out DoorVisual doorVisual)) return true;
			bool locking = incident.Detail == "The Caretaker's bolt slides home.";
			bool loose = incident.Detail == "The deadbolt falls loose.";
			bool visible = local.Floor == floor && (door.IsOpen ?
				RoomScareRules.CanSeeRoomScare(state, local, floor, door.Position, 14f) :
				HunterFixtureRattleRules.CanSeeFixture(state.House, local.Position, new(RattledFixtureKind.Door, door.Id, floor, door.Position)));
			// A visible door gets a motion entry starting at 0, larger when locking.
			if (visible) _signatureDoorMotion[door.Id] = (0f, locking ? 1.15f : 0.65f);
			// The hint shows only for hiders who see an unlocked-turning bolt within 5 units (25
			// squared).
			if (!locking && !loose && visible && local.Team == Team.Hider &&
				System.Numerics.Vector2.DistanceSquared(local.Position, door.Position) <= 25f)
				ShowActionFeedback($"Deadbolt turning. Use {KeyCap("interact")} at the latch or take another route.");
			// Locking and loose bolts reuse _lockStream; other changes play the cached latch
			// rattle.
			PlaySignatureAt(state, local, floor, incident.Position, doorVisual.Seat,
				locking || loose ? _lockStream : _signatureLatch ??= HorrorAudio.LatchRattle(),
				locking ? -4.5f : -8f, locking ? 0.73f : 0.93f, 15f, locking || loose ? 0.4f : 0f);
		}
		else if (incident.Kind == IncidentKind.GazeLockChanged && incident.Detail is not ("The Doll's grip breaks." or "Two survivors break the Doll's gaze.") &&
			incident.SourceActorId is { } dollActorId && state.Actors.TryGetValue(dollActorId, out ActorState gazingDoll) &&
			local.Floor == floor && (local.Id == dollActorId || RoomScareRules.CanSeeRoomScare(state, local, floor, gazingDoll.Position, 11f)))
		{
			bool startle = incident.Detail == "The Doll's stare slows you. Look away.";
			Vector3 gazeSource = SpatialPosition(gazingDoll.Position, floor, 1.35f);
			PlaySignatureAt(state, local, floor, gazingDoll.Position, gazeSource, _signatureGaze ??= HorrorAudio.ShelterScratch(),
				startle ? -9f : -16f, startle ? 1.38f : 1.8f, 11f);
		}
		// Runs for every fresh gaze incident, even when the sound branch above was skipped.
		if (incident.Kind == IncidentKind.GazeLockChanged)
			PresentGazeFeedback(state, local, incident);
		return true;
	}

	private void PresentGazeFeedback(GameState state, ActorState viewer, WorldIncident incident)
	{
		// The targeted hider, onlookers watching the Doll, and the Doll's own player each get
		// different text.
		if (incident.SourceActorId is not { } actorId || !state.Actors.TryGetValue(actorId, out ActorState doll)) return;
		bool targeted = incident.TargetActorId == viewer.Id;
		bool watching = !targeted && GazeLockRules.IsWatchingDoll(state, viewer, doll);
		if (incident.Detail == "Two survivors break the Doll's gaze.")
		{
			if (targeted || watching) ShowActionFeedback(incident.Detail);
			else if (viewer.Id == actorId) ShowActionFeedback("Two survivors broke your gaze.");
			return;
		}
		if (incident.Detail == "The Doll's grip breaks.")
		{
			// The hint is cleared only if it is still one of the gaze messages, so unrelated
			// feedback is not cut short.
			if ((targeted || watching) && _actionFeedback.Text is "The Doll has your gaze. Look away or get behind cover." or "The Doll has your gaze. Look away or get behind cover.\nTwo survivors can break the gaze together." or "Look at the Doll from a different angle to free your teammate.")
				_actionFeedbackUntil = 0;
			return;
		}
		if (targeted)
		{
			// The two-survivor tip appears only if another human hider can act.
			bool canHelp = state.Actors.Values.Any(actor => actor.Id != viewer.Id && actor.Team == Team.Hider && !actor.IsBot && actor.CanAct);
			ShowActionFeedback(canHelp ? "The Doll has your gaze. Look away or get behind cover.\nTwo survivors can break the gaze together." : "The Doll has your gaze. Look away or get behind cover.");
		}
		else if (viewer is not null && viewer.Team == Team.Hider && viewer.CanAct && !viewer.IsBot && RoomScareRules.CanSeeRoomScare(state, viewer, doll.Floor, doll.Position, 7.5f))
			ShowActionFeedback("Look at the Doll from a different angle to free your teammate.");
	}

	private void PresentCeilingDropWarning(GameState state, ActorState viewer, int floor, WorldIncident incident)
	{
		// The source is 3.61 above the floor. Audio plays whether or not the viewer can see the
		// spot; dust needs sight within 13.
		var source = SpatialPosition(incident.Position, floor, 3.61f);
		PlayCeilingDropWarningAudio(state.House, viewer, floor, incident.Position, source);
		if (!RoomScareRules.CanSeeRoomScare(state, viewer, floor, incident.Position, 13f)) return;
		// The dust emitter is created once and rebuilt if it has been freed.
		if (_ceilingDropDust is null || !GodotObject.IsInstanceValid(_ceilingDropDust))
		{
			_ceilingDropDust = CreateDoorDustBurst();
			_ceilingDropDust.Name = "CeilingDropDust";
			_ceilingDropDust.EmissionBoxExtents = new Vector3(0.37f, 0.02f, 0.37f);
			_ceilingDropDust.Direction = Vector3.Down;
			_houseRoot.AddChild(_ceilingDropDust);
		}
		_ceilingDropDust.Position = source;
		// Seeding from the tick gives the same burst shape for the same incident.
		_ceilingDropDust.Seed = (uint)(incident.Tick * 127);
		_ceilingDropDust.Restart(true);
	}

	private void PlayCeilingDropWarningAudio(HouseState house, ActorState viewer, int floor, System.Numerics.Vector2 point, Vector3 source)
	{
		HunterSoundRoute route = RouteHunterSound(house, viewer, floor, point, source, 13f);
		if (!route.Audible) return;
		// The danger cue is raised only when the sound actually started.
		if (PlaySpatialContactSound(_wraithRelease ??= HorrorAudio.WraithSurfaceScratch(true), route.Position, route.Bus, -6f - route.LossDb, 1f, 0f, true))
			PrioritizeDangerCue(820);
	}
}
