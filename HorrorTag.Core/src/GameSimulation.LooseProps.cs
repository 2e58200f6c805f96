/*
 * Scatters throwable props through the house at match start and runs them every tick: pickup,
 * carrying, dropping, throwing, flight and resettling onto safe floor. It also drives the manor
 * bell dumbwaiter and the survival mission. For that mission it seals doors, picks key and
 * mechanism sites and handles the key, door, mechanism and rescue interactions. Props live in
 * State.LooseProps. A prop with a CarrierId follows its carrier, one that is airborne flies until
 * it hits something, and any other prop rests. Setup randomness is seeded from the layout seed
 * XORed with fixed constants, so the same layout always yields the same placement.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// Does nothing in the ritual tutorial or without a layout and navigation. Props are placed
    /// floor by floor, with at most LoosePropRules.MaximumPerFloor per floor.
    /// </summary>
    private void InstallLooseProps()
    {
        if (_config.RitualTutorial
            || State.House.Layout is not { } layout
            || HouseNavigation.ForHouse(State.House) is not { } navigation)
        {
            return;
        }

        var random = new DeterministicRandom(layout.Seed ^ 0x4B5D_53C1);
        // Rotation offset (0–2) for the kinds that are handed out below.
        int first = random.Next(3);
        // Offsets as fractions of room size. A 10×8 room turns (0.19, 0.18) into (1.9, 1.44) from
        // the centre.
        Vector2[] pockets =
        [
            new(0.19f, 0.18f), new(-0.20f, -0.18f), new(0.18f, -0.20f), new(-0.18f, 0.20f)
        ];
        for (int floor = 0; floor < layout.Floors; floor++)
        {
            int accepted = 0;
            // OrderBy is stable and draws its random keys in source order. Sorting by Id first
            // therefore makes the shuffle depend only on the seed, not on the order of the room
            // list.
            foreach (var room in layout.Rooms
                .Where(room => room.Floor == floor && room.Kind != MansionRoomKind.GuestLanding
                    && !OutbuildingRules.IsOutdoors(room))
                .OrderBy(room => room.Id).OrderBy(_ => random.NextUInt()))
            {
                // Takes the first pocket that is safe and unprotected, more than 1.8 units from
                // every door on the floor (3.24 = 1.8²), and reachable from the origin on floor 0.
                // The cast to Vector2? makes "no match" come out as null rather than Vector2.Zero.
                Vector2? candidate = pockets
                    .Select(offset => room.Center + offset * room.Size)
                    .Where(candidate => IsSafeLoosePropPosition(floor, candidate)
                        && !RitualRules.IsProtectedFloorPoint(State, floor, candidate)
                        && !EscapeRules.IsProtectedFloorPoint(State, floor, candidate)
                        && !State.House.Doors.Values.Any(door => door.Floor == floor
                            && Vector2.DistanceSquared(door.Position, candidate) <= 3.24f))
                    .Select(candidate => (Vector2?)candidate)
                    .FirstOrDefault(candidate => navigation.FindPath(Vector2.Zero, 0, candidate.Value, floor) is not null);
                if (candidate is not { } point) continue;
                // Ids run from 1 and follow list order.
                int id = State.LooseProps.Count + 1;
                // Kinds cycle through enum values 0, 1, 2. With first = 2, ids 1, 2, 3 get kinds
                // 2, 0, 1.
                var kind = (LoosePropKind)((first + id - 1) % 3);
                State.LooseProps.Add(new LoosePropState
                {
                    Id = id, Kind = kind, Floor = floor, SpawnFloor = floor,
                    Position = point, SpawnPosition = point,
                    Height = LoosePropRules.Radius(kind)
                });
                // Only placed props count toward the per-floor cap.
                if (++accepted == LoosePropRules.MaximumPerFloor) break;
            }
        }
    }

    /// <summary>
    /// Claims the prop and snaps it to the actor at once, so it does not lag a tick behind the
    /// carrier.
    /// </summary>
    private bool TryPickUpLooseProp(ActorState actor, bool allowNpc = false)
    {
        if (LoosePropRules.FindReachable(State, actor, allowNpc) is not { } prop) return false;
        prop.CarrierId = actor.Id;
        FollowPropCarrier(prop, actor);
        Emit(IncidentKind.PropPickedUp, actor.Position, actor.Id, null, prop.Kind.ToString(), actor.Floor);
        return true;
    }

    /// <summary>
    /// Returns false when the actor cannot handle props or holds none. A drop request wins over a
    /// throw.
    /// </summary>
    private bool HandleLoosePropAction(ActorState actor, PlayerCommand command)
    {
        if (!LoosePropRules.CanHandle(State, actor)
            || LoosePropRules.HeldProp(State, actor.Id) is not { } prop) return false;
        if (command.DropProp)
        {
            DropHeldLooseProp(actor);
            return true;
        }
        // Bad pitch or non-finite aim rejects the throw and leaves the prop held.
        if (!LoosePropRules.IsValidThrowPitch(command.PropThrowPitch)
            || !float.IsFinite(command.Aim.X) || !float.IsFinite(command.Aim.Y)) return false;
        // Aim shorter than 0.1 falls back to facing, which avoids normalizing a near-zero vector.
        var direction = command.Aim.LengthSquared() > 0.01f ? Vector2.Normalize(command.Aim) : actor.Facing;
        if (direction.LengthSquared() < 0.01f || !float.IsFinite(direction.X) || !float.IsFinite(direction.Y))
            return false;
        // Commit the carry transform before launch so the first flight basis
        // depends only on the command tick, not on whether Update ran first.
        FollowPropCarrier(prop, actor);
        prop.CarrierId = null;
        // A thrower id is needed later for the impact to stagger anyone.
        prop.ThrowerId = actor.Id;
        // Splits ThrowSpeed by pitch. Pitch 0 is all horizontal speed with zero vertical speed.
        prop.Velocity = direction * (ThrowSpeed * MathF.Cos(command.PropThrowPitch));
        prop.VerticalVelocity = ThrowSpeed * MathF.Sin(command.PropThrowPitch);
        Emit(IncidentKind.PropThrown, prop.Position, actor.Id, null, prop.Kind.ToString(), prop.Floor);
        return true;
    }

    /// <summary>
    /// Height is clamped between radius and ceiling minus radius, so the prop stays between floor
    /// and ceiling.
    /// </summary>
    private static void FollowPropCarrier(LoosePropState prop, ActorState carrier)
    {
        prop.Position = carrier.Position;
        prop.Floor = carrier.Floor;
        prop.Height = Math.Clamp(
            carrier.VerticalPosition + (carrier.IsCrouching ? CrouchCarryHeight : CarryHeight),
            LoosePropRules.Radius(prop.Kind), LoosePropRules.CeilingHeight - LoosePropRules.Radius(prop.Kind));
    }

    private void DropHeldLooseProp(ActorState actor)
    {
        if (LoosePropRules.HeldProp(State, actor.Id) is not { } prop) return;
        FollowPropCarrier(prop, actor);
        DropLooseProp(prop, actor.Id);
    }

    /// <summary>
    /// Snaps the prop to the actor's last pose if the actor still exists, then settles it without a
    /// PropDropped incident.
    /// </summary>
    public void ReleaseLoosePropOnDisconnect(Guid actorId)
    {
        if (LoosePropRules.HeldProp(State, actorId) is not { } prop) return;
        if (State.Actors.TryGetValue(actorId, out var actor)) FollowPropCarrier(prop, actor);
        SettleLooseProp(prop, prop.Position);
    }

    /// <summary>
    /// The incident reports the settled position, which may be a nudged spot or the spawn point.
    /// </summary>
    private void DropLooseProp(LoosePropState prop, Guid carrierId)
    {
        SettleLooseProp(prop, prop.Position);
        Emit(IncidentKind.PropDropped, prop.Position, carrierId, null, prop.Kind.ToString(), prop.Floor);
    }

    /// <summary>
    /// Runs once per tick over every prop.
    /// </summary>
    private void UpdateLooseProps()
    {
        for (int index = 0; index < State.LooseProps.Count; index++)
        {
            LoosePropState prop = State.LooseProps[index];
            if (prop.CarrierId is { } carrierId)
            {
                // A carried prop is dropped once its carrier is missing, not a hider, escaped or
                // captured, hiding, or falling.
                bool active = State.Actors.TryGetValue(carrierId, out var carrier)
                    && carrier.Team == Team.Hider
                    && carrier.Condition is not ActorCondition.Escaped
                        and not ActorCondition.Captured
                    && !carrier.HiddenSpotId.HasValue
                    && !carrier.IsInFallSequence;
                if (active) FollowPropCarrier(prop, carrier!);
                else DropLooseProp(prop, carrierId);
            }
            else if (prop.IsAirborne)
            {
                // Props that hit something are removed. index-- keeps the next prop from being
                // skipped.
                if (AdvanceLoosePropFlight(prop)) State.LooseProps.RemoveAt(index--);
            }
            else if (IsOpenPropFloor(prop.Floor, prop.Position))
            {
                SettleLooseProp(prop, prop.Position);
            }
        }
    }

    /// <summary>
    /// Returns true when the flight ends, which tells the caller to remove the prop.
    /// </summary>
    private bool AdvanceLoosePropFlight(LoosePropState prop)
    {
        float interval = _config.FixedDelta;
        float radius = LoosePropRules.Radius(prop.Kind);
        Vector2 nextPosition = prop.Position + prop.Velocity * interval;
        // Constant-acceleration step: h + (v − g·dt/2)·dt.
        float nextHeight = prop.Height + (prop.VerticalVelocity - 0.5f * PropGravity * interval) * interval;
        // Yields the fraction along the step where a hit occurs, or null if the path is clear.
        float? fraction = TraceLooseProp(prop, nextPosition, nextHeight, radius, out var actor);
        if (fraction is null)
        {
            prop.Position = nextPosition;
            prop.Height = nextHeight;
            prop.VerticalVelocity -= PropGravity * interval;
            return false;
        }
        Vector2 impact = Vector2.Lerp(prop.Position, nextPosition, fraction.Value);
        var throwerId = prop.ThrowerId;
        Emit(IncidentKind.PropImpact, impact, throwerId, actor?.Id, prop.Kind.ToString(), prop.Floor);
        // Every impact ends the flight. A stagger also needs a hit actor who is not immune, can
        // act, and a known thrower.
        if (actor is null || actor.PropStaggerImmuneUntilTick > State.Tick
            || !actor.CanAct || throwerId is null) return true;
        actor.Condition = ActorCondition.Stunned;
        actor.ConditionTimer = LoosePropRules.StaggerSeconds;
        actor.IsSprinting = false;
        actor.VeiledUntilTick = 0;
        // The immunity window stops repeated hits from chaining stuns.
        actor.PropStaggerImmuneUntilTick = DeadlineAfter(LoosePropRules.ImmunitySeconds);
        Emit(IncidentKind.PropStaggered, impact, throwerId, actor.Id, prop.Kind.ToString(), prop.Floor);
        return true;
    }

    /// <summary>
    /// Puts the prop at rest and clears its motion, thrower and carrier.
    /// </summary>
    private void SettleLooseProp(LoosePropState prop, Vector2 position)
    {
        int floor = prop.Floor;
        if (!IsSafeLoosePropPosition(floor, position))
        {
            bool settled = false;
            // Searches rings of 0.3 to 1.5 units, each in 8 directions 45° apart. A spot needs
            // line of sight and no closed door in between, so a prop is never nudged through a
            // wall.
            for (int ring = 1; ring <= 5 && !settled; ring++)
            for (int direction = 0; direction < 8 && !settled; direction++)
            {
                float angle = direction * (MathF.PI / 4.0f);
                Vector2 candidate = position + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (ring * 0.30f);
                if (!IsSafeLoosePropPosition(floor, candidate)
                    || !HouseGeometry.HasLineOfSight(State.House, floor, position, candidate)
                    || HouseGeometry.CrossesClosedDoor(State.House, floor, position, candidate)) continue;
                position = candidate;
                settled = true;
            }
            // With no nearby safe spot, the prop returns to its spawn floor and position.
            if (!settled)
            {
                floor = prop.SpawnFloor;
                position = prop.SpawnPosition;
            }
        }
        prop.Position = position;
        prop.Floor = floor;
        prop.Height = LoosePropRules.Radius(prop.Kind);
        prop.Velocity = Vector2.Zero;
        prop.VerticalVelocity = 0.0f;
        prop.ThrowerId = null;
        prop.CarrierId = null;
    }

    /// <summary>
    /// A spot is safe when it is world-safe, not over an active collapse, and outside the footprint
    /// of any staircase serving that floor.
    /// </summary>
    private bool IsSafeLoosePropPosition(int floor, Vector2 position)
        => HidingRules.IsSafeWorldPosition(State.House, floor, position, _config)
            && !IsOpenPropFloor(floor, position)
            && !State.House.Staircases.Values.Any(stair => stair.Connects(floor)
                && stair.Contains(position, FixtureClearance, 2.6f));

    /// <summary>
    /// A collapse counts only while breaking or open, and only within its radius of the cell
    /// centre.
    /// </summary>
    private bool IsOpenPropFloor(int floor, Vector2 position)
        => State.House.FloorCollapses.Values.Any(collapse => collapse.Cell.Floor == floor
            && collapse.Stage is FloorCollapseStage.Breaking or FloorCollapseStage.Open
            && Vector2.DistanceSquared(collapse.Cell.Center, position) <= FloorCollapseState.Radius * FloorCollapseState.Radius);

    private bool TryInteractManorBell(ActorState actor, ObservatoryCaseState caseState)
    {
        // The null-forgiving hatch accesses below require a layout whose fixtures include both
        // hatches.
        if (ManorBellRules.FindInteraction(State, actor, _config.FixedDelta) is not { } interaction)
            return false;
        switch (interaction)
        {
            case ManorBellInteraction.Send:
                // No carrier while in transit. The tick stamps when the bell was sent.
                caseState.ManorBell = new ManorBellTransfer(null, State.Tick);
                // Raises noise to at least 1.25 without lowering any louder value.
                actor.Noise = MathF.Max(actor.Noise, 1.25f);
                AdvanceHatch("The dumbwaiter is taking the iron bell down.",
                    State.House.Layout!.PracticalFixtures.UpperHatch!.Value);
                return true;
            case ManorBellInteraction.AwaitArrival:
                // Returns true, so the rejected attempt still consumes the interaction.
                RejectAction(actor, "The dumbwaiter is still descending.");
                return true;
            case ManorBellInteraction.Receive:
                caseState.ManorBell = new ManorBellTransfer(actor.Id, 0);
                AdvanceHatch("You have the bell. Carry it to the chapel altar.",
                    State.House.Layout!.PracticalFixtures.LowerHatch!.Value);
                return true;
            default:
                return false;
        }

        // Each dumbwaiter step is announced from the hatch that moves, on behalf of the actor
        // working it.
        void AdvanceHatch(string message, PracticalScareFixture hatch) => EmitHatchDistraction(message, hatch, actor);
    }

    private void ReturnManorBell(ObservatoryCaseState caseState, Guid carrier)
    {
        // Only the current carrier can return the bell. Single throws unless there is exactly one
        // darkroom site.
        if (caseState.ManorBell.CarrierId != carrier) return;
        caseState.ManorBell = default;
        var site = caseState.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.Darkroom);
        Emit(IncidentKind.ObservatoryCaseProgress, site.Position, carrier, null,
            "The iron bell is back on its stand in the library.", site.Floor);
    }

    private void InstallSurvivalMission()
    {
        // Skipped when missions are off, in the tutorial, in Escape mode, or without a layout and
        // navigation.
        if (!_config.SurvivalMissions || _config.RitualTutorial || State.MatchMode == MatchMode.Escape
            || State.House.Layout is not { } layout
            || HouseNavigation.ForHouse(State.House) is not { } navigation) return;
        var random = new DeterministicRandom(layout.Seed ^ 0x4477_5CC1);
        var sites = AvailableMissionSites().Where(site => site.Floor == 0)
            .OrderBy(_ => random.Next(int.MaxValue)).ToArray();
        if (sites.Length == 0) return;
        // The first ground-floor site in the seeded shuffle holds the key.
        var key = sites[0];
        // A candidate is a changeable, unsealed, standing door with handles in two different
        // rooms.
        var candidates = State.House.Doors.Values.Where(door => !door.IsSealed && !door.HasFallen
            && LivingHouseRules.CanChangePassage(State, door))
            .Select(door => (Door: door, A: EscapeShortcutRules.GetHandle(State.House, door.Id, EscapeShortcutSide.A),
                B: EscapeShortcutRules.GetHandle(State.House, door.Id, EscapeShortcutSide.B)))
            .Where(candidate => candidate.A is not null && candidate.B is not null
                && candidate.A.Value.RoomId != candidate.B.Value.RoomId)
            .OrderByDescending(candidate => {
                // Doors touching the landmark room sort first (true before false). That room is
                // the last relic's spawn room, or else the first escape seal's room. Remaining
                // ties are shuffled.
                int? landmarkRoom = State.Ritual?.Relics.LastOrDefault()?.SpawnRoomId
                    ?? State.Escape?.Seals[0].RoomId;
                return landmarkRoom == candidate.A?.RoomId || landmarkRoom == candidate.B?.RoomId;
            })
            .ThenBy(_ => random.Next(int.MaxValue)).ToArray();
        int keyDoorId = 0; int keyRoom = key.RoomId; int shortcutDoorId = 0;
        foreach (var candidate in candidates)
        {
            var (door, a, b) = candidate;
            // Seals the door as a trial. It stays sealed only if the key, handle A, and a route
            // from A to B still have paths, so the door never cuts off the key or the far side of
            // itself.
            door.IsSealed = true;
            if (navigation.FindPath(Vector2.Zero, 0, key.Position, key.Floor) is null
                || navigation.FindPath(Vector2.Zero, 0, a!.Value.Approach, a.Value.Floor) is null
                || navigation.FindPath(a.Value.Approach, a.Value.Floor, b!.Value.Approach, b.Value.Floor) is null)
            {
                door.IsSealed = false;
                continue;
            }
            door.IsOpen = false;
            // The revision bump tells other code the passable topology changed.
            State.House.TopologyRevision++;
            // The first door kept becomes the key door, the second the shortcut. Ids stay 0 if
            // none qualify.
            if (keyDoorId == 0)
            {
                keyDoorId = door.Id;
                int? landmarkRoom = State.Ritual?.Relics.LastOrDefault()?.SpawnRoomId
                    ?? State.Escape?.Seals[0].RoomId;
                // The key door's room is the landmark-side room when handle A is in it, otherwise
                // handle B's room.
                keyRoom = landmarkRoom == a!.Value.RoomId ? a.Value.RoomId : b!.Value.RoomId;
                continue;
            }
            shortcutDoorId = door.Id;
            break;
        }
        State.Mission = new SurvivalMissionState { Key = key, KeyDoorId = keyDoorId, KeyDoorRoomId = keyRoom,
            ShortcutDoorId = shortcutDoorId };
        ScaleSurvivalMission();
    }

    /// <summary>
    /// Lazily yields at most one site per eligible room: the first offset that passes every check.
    /// Each enumeration reruns pathfinding.
    /// </summary>
    private IEnumerable<MissionSite> AvailableMissionSites()
    {
        if (State.House.Layout is not { } layout
            || HouseNavigation.ForHouse(State.House) is not { } navigation) yield break;
        foreach (var room in layout.Rooms)
        {
            if (room.Kind is MansionRoomKind.GuestLanding or MansionRoomKind.EscapeHatch
                || OutbuildingRules.IsOutdoors(room)) continue;
            // Edge offsets stay 0.78 inside the half-size, capped at 3.7. A 6-wide room gives 3 −
            // 0.78 = 2.22.
            float x = MathF.Min(3.7f, room.Size.X * 0.5f - 0.78f);
            float y = MathF.Min(3.7f, room.Size.Y * 0.5f - 0.78f);
            var edgeSites = new Vector2[] { new(x, y), new(-x, y), new(x, -y), new(-x, -y),
                new(x, 0f), new(-x, 0f), new(0f, y), new(0f, -y) };
            // Ritual approach offsets are tried before edge points.
            foreach (var offset in RitualApproachOffsets.Concat(edgeSites))
            {
                var point = room.Center + offset;
                if (!room.Contains(point, -0.6f)
                    || HidingRules.IsPositionBlocked(State.House, room.Floor, point)
                    || HidingRules.OverlapsFurniture(State.House, room.Floor, point, 0.45f)
                    || State.House.Staircases.Values.Any(stair => stair.Connects(room.Floor)
                        && stair.Contains(point, FixtureClearance, 3.6f))
                    || State.Escape?.Seals[0] is { } seal && seal.Floor == room.Floor
                        && Vector2.DistanceSquared(point, seal.Position) < 2.5f * 2.5f
                    || RitualRules.IsProtectedFloorPoint(State, room.Floor, point)
                    || navigation.FindPath(Vector2.Zero, 0, point, room.Floor) is null) continue;
                yield return new MissionSite(room.Id, room.Floor, point);
                break;
            }
        }
    }

    private void ScaleSurvivalMission()
    {
        if (State.Mission is not { } mission || State.House.Layout is not { } layout) return;
        // Counts human hiders, clamped to 1–8.
        mission.TeamSize = Math.Clamp(State.Actors.Values.Count(actor => actor.Team == Team.Hider && !actor.IsBot), 1, 8);
        int required = MissionRules.RequiredMechanisms(State.MatchMode, mission.TeamSize);
        var random = new DeterministicRandom(layout.Seed ^ 0x24C7_8374);
        // Mechanisms avoid the key's room and use their own seed. Take can return fewer than
        // required if too few sites exist.
        mission.Mechanisms = Array.AsReadOnly(AvailableMissionSites()
            .Where(site => site.RoomId != mission.Key.RoomId)
            .OrderBy(_ => random.Next(int.MaxValue)).Take(required).ToArray());
        if (State.Escape is not null) State.Escape.RequiresMission = true;
        if (State.Ritual is not null) State.Ritual.HoldoutRequiredTicks = MissionRules.RitualHoldSeconds(mission.TeamSize) * _config.TickRate;
    }

    private bool TryInteractSurvivalMission(ActorState actor)
    {
        // Rescuing a missing hider takes priority over every other mission interaction.
        if (MissionRules.RescueTarget(State, actor) is { } missingHider)
        {
            State.MissionRescues[missingHider.Id] = new MissionRescue(false, actor.Id, DeadlineAfter(MissionRules.RescueSeconds));
            return true;
        }
        SurvivalMissionState? mission = State.Mission;
        // Without a mission, the interaction passes on to the observatory case.
        if (mission is null) return TryInteractObservatoryCase(actor);
        if (!mission.KeyFound && MissionRules.CanReach(State, actor, mission.Key))
        {
            mission.KeyFound = true;
            RecordMissionProgress(actor, $"{MissionRules.KeyName(State.House.Style)} added to the team's keyring.");
            return true;
        }
        if (MissionRules.ReachableKeyDoor(State, actor) is { } door)
        {
            // A key door without the key is rejected but still returns true, consuming the
            // interaction.
            if (!mission.KeyFound) RejectAction(actor, $"Locked. Find the {MissionRules.KeyName(State.House.Style)}.");
            else
            {
                door.IsSealed = false;
                door.IsOpen = true;
                State.House.TopologyRevision++;
                // Any key door other than the main one counts as the shortcut.
                if (door.Id == mission.KeyDoorId) mission.MainDoorUnlocked = true;
                else mission.ShortcutUnlocked = true;
                Emit(IncidentKind.DoorUnlocked, door.Position, actor.Id, null,
                    "Key", door.Floor);
                RecordMissionProgress(actor, door.Id == mission.KeyDoorId ? "The keyed passage is open." : "The shortcut is open.");
            }
            return true;
        }
        int index = MissionRules.ReachableMechanism(State, actor);
        if (index < 0) return false;
        // Each mechanism sets its own bit. CompleteMechanisms presumably reads this mask.
        mission.MechanismMask |= 1 << index;
        // When this mechanism drains the water, it clears an active wet-pressure haunting and
        // reports that instead of the mechanism count.
        if (MissionRules.DrainsWater(State))
        {
            State.House.WaterDrained = true;
            if (State.HorrorDirector.ActiveHaunting?.Kind == HauntingKind.WetPressure)
                State.HorrorDirector.ActiveHaunting = null;
            RecordMissionProgress(actor, "The pumps drain the low rooms. The cellar route is quiet.");
            return true;
        }
        RecordMissionProgress(actor, $"{MissionRules.MechanismName(State.House.Style)} set. {mission.CompleteMechanisms}/{mission.Mechanisms.Count} ready.");
        return true;
    }

    private void RecordMissionProgress(ActorState actor, string detail)
    {
        // Bots make progress but do not add to the task tally. Noise is raised to at least 1.15.
        if (!actor.IsBot) actor.ManorTasks++;
        actor.Noise = MathF.Max(actor.Noise, 1.15f);
        // Mission progress is reported through the MissionProgress incident kind, carrying the detail
        // text.
        Emit(IncidentKind.MissionProgress, actor.Position, actor.Id, null, detail, actor.Floor);
    }
}
