/*
 * Handles what happens to captured hiders under voodoo rules, several hunter signature abilities
 * and a few haunting and passage checks. A captured hider becomes a doll that wanders between
 * nearby rooms and can be brought back by a rescuer. Abilities that resolve later are queued in
 * _veilWindups and _fixtureFollowUps, and the per-tick UpdateFixtureFollowUps, CompleteVeilDashes
 * and UpdateVoodooDolls passes settle them. Doll walking keeps its state in _dollRoutes and
 * _dollRouteRetry, keyed by owner id, which must be cleared together with State.VoodooDolls. The
 * wraith cling is a state machine on the actor that moves from Wall to Ceiling to Dropping and
 * ends on landing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// Judges whether closing the door would still leave the ritual reachable, by pretending the
    /// door is sealed for the length of one route check. Returns true when there is no ritual and
    /// false when no navigation exists for the house. The finally block resets IsSealed to false
    /// even if the check throws.
    /// </summary>
    private bool KeepsVersusObjectivesAfterClosing(DoorState door)
    {
        RitualState ritual = State.Ritual;
        if (ritual == null) return true;
        HouseNavigation navigation = HouseNavigation.ForHouse(State.House);
        if (navigation == null) return false;
        door.IsSealed = true;
        try
        {
            return KeepsRitualRoutes(navigation, ritual);
        }
        finally
        {
            door.IsSealed = false;
        }
    }

    /// <summary>
    /// Ends a versus passage warning by shifting the warned passage, but only if that passage is
    /// still unsealed and off protected floor points. KeepsVersusStandingRoutes vets each shift, so
    /// a shift that would strand anyone is not kept.
    /// </summary>
    private void FinishVersusPassageWarning(HauntingEventState warning)
    {
        if (!UsesVersusPassageSchedule
            || !LivingHouseRules.AllRoomsConnected(State.House, warning.PropId))
            return;
        LivingHouseRules.TryShiftPassage(State, 0,
            door => door.Id == warning.PropId && !door.IsSealed
                && !RitualRules.IsProtectedFloorPoint(State, door.Floor, door.Position),
            KeepsVersusStandingRoutes, true);
    }

    /// <summary>
    /// Every actor that can act and is not falling must have a path from its standing point to the
    /// standing point resolved near the origin on floor 0. The ritual routes must also hold. With
    /// no such actors, All is true and only the ritual check counts.
    /// </summary>
    private bool KeepsVersusStandingRoutes()
    {
        HouseState house = State.House;
        HouseNavigation navigation = HouseNavigation.TryCreate(house);
        if (navigation == null) return false;
        // Shared destination for every actor's path check below.
        Vector2 destination = HouseNavigation.ResolveStandingDestination(house, 0, Vector2.Zero);
        RitualState ritual = State.Ritual;
        return (ritual == null || KeepsRitualRoutes(navigation, ritual))
            && State.Actors.Values
                .Where(actor => actor.CanAct && !actor.IsInFallSequence)
                .All(actor => navigation.FindPath(
                    HouseNavigation.ResolveStandingDestination(house, actor.Floor, actor.Position),
                    actor.Floor, destination, 0) != null);
    }

    /// <summary>
    /// Turns a caught hider into a voodoo doll and always reports success.
    /// </summary>
    private bool KillVoodooHider(ActorState hunter, ActorState hider, string detail)
    {
        // Read before PrepareCapturedHider clears HiddenSpotId. A hider caught inside a known hide
        // spot drops its doll at the spot's interaction point rather than at its own position.
        Vector2 position = hider.HiddenSpotId is int spotId
            && State.House.HideSpots.TryGetValue(spotId, out HideSpotState spot)
                ? spot.InteractionPosition
                : hider.Position;
        PrepareCapturedHider(hider);
        // Bot hunters earn no tag credit.
        if (!hunter.IsBot) hunter.HunterTags++;
        // Indexed assignment replaces any earlier doll for the same owner. The doll's first scare
        // becomes possible three seconds later.
        State.VoodooDolls[hider.Id] = new VoodooDollState
        {
            OwnerId = hider.Id,
            Position = HouseNavigation.ResolveStandingDestination(State.House, hider.Floor, position),
            Floor = hider.Floor,
            Facing = hider.Facing,
            NextScareTick = DeadlineAfter(3f)
        };
        _ai.ResetActor(hider.Id);
        Emit(IncidentKind.ActorCaptured, position, hunter.Id, hider.Id,
            hider.DisplayName + " was caught. Their voodoo doll is on the move. " + detail,
            hider.Floor, hunter.HunterArchetype);
        return true;
    }

    /// <summary>
    /// Leaves the hider as an inert captive by dropping the relic and loose prop, breaking any gaze
    /// lock and zeroing movement, stance, light, fear and noise state.
    /// </summary>
    private void PrepareCapturedHider(ActorState hider)
    {
        DropRitualRelic(hider, true);
        DropHeldLooseProp(hider);
        ReleaseGazeLock(hider, true, "The Doll's grip breaks.");
        hider.Condition = ActorCondition.Captured;
        hider.ConditionTimer = 0f;
        hider.HiddenSpotId = null;
        hider.HideStreakTicks = 0;
        hider.ClearDoorPuzzle();
        hider.FusePuzzleFloor = null;
        hider.IsSprinting = hider.IsCrouching = hider.IsHoldingBreath = false;
        hider.FlashlightOn = hider.NightVisionActive = false;
        hider.Fear = hider.Noise = hider.VoiceActivity = 0f;
        hider.RevealedTimer = hider.StillTime = 0f;
        hider.VerticalVelocity = hider.VerticalPosition = 0f;
    }

    /// <summary>
    /// Returns false only when no reachable doll exists or its owner is not captured. When the doll
    /// stands where no revival spot fits, the rescuer gets a message and true is still returned, so
    /// the action counts as handled.
    /// </summary>
    private bool TryReviveVoodooHider(ActorState rescuer)
    {
        VoodooDollState doll = VoodooRules.FindReachableDoll(State, rescuer);
        if (doll == null || !State.Actors.TryGetValue(doll.OwnerId, out ActorState owner)
            || owner.Condition != ActorCondition.Captured)
            return false;
        Vector2? spot = FindRevivalSpot(doll, owner);
        if (!spot.HasValue)
        {
            RejectAction(rescuer, "Wait for the doll to reach open floor.");
            return true;
        }
        // The doll and both route entries are removed together so UpdateVoodooDolls never sees a
        // route for a missing doll.
        State.VoodooDolls.Remove(owner.Id);
        _dollRoutes.Remove(owner.Id);
        _dollRouteRetry.Remove(owner.Id);
        owner.Floor = doll.Floor;
        owner.Position = spot.Value;
        owner.Facing = doll.Facing;
        owner.Condition = ActorCondition.Active;
        owner.ConditionTimer = 0f;
        // The revived hider comes back with full stamina, three seconds of tag immunity and its
        // flashlight on.
        owner.Stamina = 100f;
        owner.TagImmunityUntilTick = DeadlineAfter(3f);
        owner.BlindedUntilTick = owner.SteamBlindedUntilTick = 0;
        owner.FlashlightOn = true;
        _ai.ResetActor(owner.Id);
        // Only human rescuers get ManorTasks credit.
        if (!rescuer.IsBot) rescuer.ManorTasks++;
        Emit(IncidentKind.VoodooRevived, doll.Position, rescuer.Id, owner.Id,
            rescuer.DisplayName + " brought " + owner.DisplayName + " back.", doll.Floor, null);
        return true;
    }

    /// <summary>
    /// Tries five points in order: the doll's own position, then one facing vector ahead, behind,
    /// left and right. For example, facing (1,0) gives side (0,1), so the tries are (0,0), (1,0),
    /// (-1,0), (0,1) and (0,-1) added to the doll position. The first point that is safe and has
    /// room for the owner wins. Points other than the first also need a walkable segment from the
    /// doll, so a revival never lands across a wall. Returns null when all five fail.
    /// </summary>
    private Vector2? FindRevivalSpot(VoodooDollState doll, ActorState owner)
    {
        Vector2 forward = doll.Facing;
        Vector2 side = new(-forward.Y, forward.X);
        foreach (Vector2 offset in new[] { Vector2.Zero, forward, -forward, side, -side })
        {
            Vector2 candidate = doll.Position + offset;
            if (HidingRules.IsSafeWorldPosition(State.House, doll.Floor, candidate, _config, null)
                && HidingRules.HasActorClearance(State, owner, doll.Floor, candidate)
                && (offset == Vector2.Zero
                    || HouseGeometry.HasWalkableSegment(State.House, doll.Floor, doll.Position, candidate)))
                return candidate;
        }
        return null;
    }

    /// <summary>
    /// Lets a human spectator whose hider is a doll scare a living human hider during the hunt. Two
    /// cooldowns gate it: one per doll and one shared across all spectators.
    /// </summary>
    private void TryScareFromSpectator(ActorState ghost, Guid targetId)
    {
        if (!VoodooRules.IsEnabled(State) || State.Phase != RoundPhase.Hunting || ghost.IsBot
            || !State.VoodooDolls.TryGetValue(ghost.Id, out VoodooDollState doll)
            || State.Tick < Math.Max(doll.NextScareTick, _spectatorScareReadyTick)
            || !State.Actors.TryGetValue(targetId, out ActorState target)
            || target.Team != Team.Hider || !target.CanAct || target.IsBot || target.IsInFallSequence)
            return;
        doll.NextScareTick = DeadlineAfter(VoodooRules.ScareCooldownSeconds);
        // The shared gate holds every spectator off for five seconds after any scare.
        _spectatorScareReadyTick = DeadlineAfter(5f);
        Emit(IncidentKind.SpectatorScare, target.Position, ghost.Id, target.Id,
            "Something just breathed behind you.", target.Floor, null);
    }

    /// <summary>
    /// Runs once per tick. It first checks whether the round is over, then moves each doll one
    /// fixed step along its route.
    /// </summary>
    private void UpdateVoodooDolls()
    {
        if (!VoodooRules.IsEnabled(State) || State.VoodooDolls.Count == 0) return;
        // Without a mission, the round ends once no hider is left uncaptured.
        if (State.Mission == null && !State.Actors.Values.Any(actor =>
                actor.Team == Team.Hider && actor.Condition != ActorCondition.Captured))
        {
            EndRound(RoundPhase.HauntedWon, "The hunter caught every survivor.");
            return;
        }
        HouseNavigation navigation = HouseNavigation.ForHouse(State.House);
        if (navigation == null) return;
        foreach (VoodooDollState doll in State.VoodooDolls.Values)
        {
            if (!_dollRoutes.TryGetValue(doll.OwnerId, out DollRoute route))
            {
                // A doll without a route replans only after its retry tick. The two-second retry
                // is set after every planning attempt, successful or not, which limits how often
                // paths are searched.
                if (State.Tick < _dollRouteRetry.GetValueOrDefault(doll.OwnerId)) continue;
                route = PlanDollWalk(navigation, doll);
                _dollRouteRetry[doll.OwnerId] = DeadlineAfter(2f);
                if (route == null) continue;
                _dollRoutes[doll.OwnerId] = route;
            }
            HouseNavigation.NavWaypoint waypoint = route.Waypoints[route.NextIndex];
            Vector2 toWaypoint = waypoint.Position - doll.Position;
            float distance = toWaypoint.Length();
            // Distance the doll covers in one fixed step.
            float step = DollWalkSpeed * _config.FixedDelta;
            // When the waypoint is within one step, the doll snaps onto it and takes that
            // waypoint's floor. That floor change is how the doll moves between floors. The route
            // is dropped after its last waypoint, so a new walk gets planned later.
            if (distance <= step)
            {
                doll.Position = waypoint.Position;
                doll.Floor = waypoint.Floor;
                route.NextIndex++;
                if (route.NextIndex >= route.Waypoints.Count) _dollRoutes.Remove(doll.OwnerId);
                continue;
            }
            Vector2 direction = toWaypoint / distance;
            Vector2 wanted = doll.Position + direction * step;
            Vector2 resolved = HidingRules.ResolveMovement(State.House, doll.Floor, doll.Position, wanted, null, false);
            // Movement resolution pulled the doll more than about 0.022 units off its wanted
            // point, which means something blocked it. The doll tries to open a door ahead. If
            // there is none, it abandons the route and replans after 1.5 seconds.
            if (Vector2.DistanceSquared(resolved, wanted) > 0.0005f)
            {
                if (OpenDoorForDoll(doll, direction)) continue;
                _dollRoutes.Remove(doll.OwnerId);
                _dollRouteRetry[doll.OwnerId] = DeadlineAfter(1.5f);
            }
            else
            {
                doll.Position = resolved;
                doll.Facing = direction;
            }
        }
    }

    /// <summary>
    /// Picks a room to walk to. A candidate room is not the doll's current room, is at most one
    /// floor away, and has its center between 4 and 25 units from the doll (squared bounds 16 and
    /// 625).
    /// </summary>
    private DollRoute PlanDollWalk(HouseNavigation navigation, VoodooDollState doll)
    {
        HouseLayout layout = State.House.Layout;
        MansionRoom origin = HouseGeometry.FindRoom(State.House, doll.Floor, doll.Position);
        MansionRoom[] candidates = layout.Rooms.Where(room =>
        {
            if (room.Id == origin?.Id || Math.Abs(room.Floor - doll.Floor) > 1) return false;
            float distanceSquared = Vector2.DistanceSquared(room.Center, doll.Position);
            return distanceSquared > 16f && distanceSquared < 625f;
        }).ToArray();
        // The start index mixes the layout seed, the tick and the owner, so dolls spread out
        // across rooms. For example, with 10 candidates and seed 37, the rooms tried are 7, 8, 9,
        // 0, 1 and 2.
        int seed = layout.Seed ^ State.Tick ^ doll.OwnerId.GetHashCode();
        // Math.Max keeps the modulo away from zero. With no candidates the loop does not run and
        // null is returned.
        int start = (int)((uint)seed % (uint)Math.Max(1, candidates.Length));
        for (int i = 0; i < Math.Min(6, candidates.Length); i++)
        {
            MansionRoom room = candidates[(start + i) % candidates.Length];
            Vector2 destination = HouseNavigation.ResolveStandingDestination(State.House, room.Floor, room.Center);
            List<int> path = navigation.FindPath(doll.Position, doll.Floor, destination, room.Floor);
            // The route is the path's waypoints followed by the standing point in the room itself
            // as the final target.
            if (path != null)
                return new DollRoute
                {
                    Waypoints = path.Select(navigation.GetWaypoint)
                        .Append(new HouseNavigation.NavWaypoint(room.Floor, destination, 0))
                        .ToArray()
                };
        }
        return null;
    }

    /// <summary>
    /// Opens the nearest closed door within 0.95 units that is not locked, barricaded, fallen,
    /// sealed or deadbolted, and lies ahead of the doll (positive dot product with its heading).
    /// Returns false when there is none.
    /// </summary>
    private bool OpenDoorForDoll(VoodooDollState doll, Vector2 direction)
    {
        DoorState door = FindNearestDoor(doll.Position, doll.Floor, 0.95f, candidate =>
            !candidate.IsSealed && !candidate.IsOpen && !candidate.IsLocked && !candidate.IsBarricaded
            && !candidate.HasFallen && !DeadboltRules.IsActive(candidate)
            && Vector2.Dot(candidate.Position - doll.Position, direction) > 0f);
        if (door == null) return false;
        door.IsOpen = true;
        Emit(IncidentKind.DoorToggled, door.Position, null, null, "The door creaks open.", door.Floor, null);
        return true;
    }

    /// <summary>
    /// Resets all doll state, including the shared spectator scare gate.
    /// </summary>
    private void ClearVoodooDolls()
    {
        State.VoodooDolls.Clear();
        _dollRoutes.Clear();
        _dollRouteRetry.Clear();
        _spectatorScareReadyTick = 0;
    }

    /// <summary>
    /// Only fires in an undrained Flooded Estate and never twice in a row. Human hiders are checked
    /// in id order, so the outcome is repeatable for a given random sequence.
    /// </summary>
    private bool TryTriggerWetPressure()
    {
        HorrorDirectorState director = State.HorrorDirector;
        if (State.House.Style != HouseStyle.FloodedEstate || State.House.WaterDrained
            || director.LastHauntingKind == HauntingKind.WetPressure)
            return false;
        foreach (ActorState hider in State.Actors.Values
            .Where(actor => !actor.IsBot && actor.Team == Team.Hider)
            .OrderBy(actor => actor.Id))
        {
            MansionRoom room = HouseGeometry.FindRoom(State.House, hider.Floor, hider.Position);
            if (room == null) continue;
            if (WetPressureRules.FindOutlet(State.House, room.Id) is not { } outlet) continue;
            // A hider qualifies when it can witness the outlet, stands at least 1.5 units away
            // from it, and no hunter is near the spill point.
            if (!WetPressureRules.CanWitness(State, hider, outlet)
                || Vector2.DistanceSquared(hider.Position, outlet.Position) < 2.25f
                || StagedScareRules.HunterCloseTo(State, outlet.Floor, outlet.SpillPosition))
                continue;
            // The first qualifying hider gets a one-in-three roll. A failed roll ends the attempt
            // without trying later hiders.
            if (_random.Next(3) != 0) return false;
            StartHaunting(HauntingKind.WetPressure, hider.Id, outlet.Position, outlet.Floor, outlet.RoomId);
            // MathF.Max only raises cooldowns, so longer cooldowns already running are kept.
            director.HauntingCooldown = MathF.Max(director.HauntingCooldown, 18.8f);
            director.GlobalCooldown = MathF.Max(director.GlobalCooldown, 16.8f);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Attaches the wraith to a wall found along the aim and starts the cling timer. The
    /// attachment's second element is the new position, and its first and third elements go into
    /// the cling state.
    /// </summary>
    private bool TryStartWraithCling(ActorState wraith, Vector2 aim)
    {
        if (WraithClingRules.FindAttachment(State, wraith, aim) is not { } attachment) return false;
        wraith.Position = attachment.Item2;
        wraith.VerticalPosition = WraithClingRules.InitialHeight;
        wraith.VerticalVelocity = 0f;
        wraith.WraithCling = new WraithClingState(WraithClingSurface.Wall, attachment.Item1,
            attachment.Item3, DeadlineAfter(WraithClingRules.ClingSeconds));
        wraith.Noise = MathF.Max(wraith.Noise, 0.75f);
        Emit(IncidentKind.SpellCast, wraith.Position, wraith.Id, null, "WraithCling", wraith.Floor, null);
        return true;
    }

    /// <summary>
    /// Advances an active cling by one tick. Input is read only from the actor's own command, so
    /// commands from other actors leave it still and silent.
    /// </summary>
    private void ApplyWraithClingMovement(ActorState actor, PlayerCommand command, bool announce)
    {
        if (actor.WraithCling is not { } cling) return;
        bool ownCommand = command.ActorId == actor.Id;
        Vector2 movement = ownCommand ? command.Movement : Vector2.Zero;
        // Analog input is capped at unit length, so diagonals are not faster.
        if (movement.LengthSquared() > 1f) movement = Vector2.Normalize(movement);
        if (ownCommand && command.Aim.LengthSquared() > 0.001f) actor.Facing = Vector2.Normalize(command.Aim);
        actor.IsCrouching = actor.IsHoldingBreath = actor.IsSprinting = false;
        actor.VoiceActivity = ownCommand ? Math.Clamp(command.VoiceActivity, 0f, 1f) : 0f;
        actor.IsWhispering = ownCommand && command.Whispering;
        // Noise decays at 0.75 per second but never drops below voice noise. For example, voice
        // 0.4 gives 1.2 when speaking normally and 0.26 when whispering.
        actor.Noise = MathF.Max(MathF.Max(0f, actor.Noise - _config.FixedDelta * 0.75f),
            actor.VoiceActivity * (actor.IsWhispering ? 0.65f : 3f));
        bool stillHolding = cling.UntilTick > State.Tick && actor.CanAct && actor.CanSeeAt(State.Tick)
            && !WraithClingRules.IsLitByFlare(State, actor);
        // The drop starts once the cling deadline passes, the actor can no longer act or see, a
        // flare lights it, or it presses its signature ability again. An actor already dropping is
        // not restarted.
        bool drop = cling.Surface != WraithClingSurface.Dropping
            && (!stillHolding || (ownCommand && command.Ability == AbilityKind.Signature));
        if (drop) cling = StartWraithDrop(actor, cling, announce);
        if (cling.Surface == WraithClingSurface.Dropping)
        {
            AdvanceWraithDrop(actor, cling, announce);
            return;
        }
        Vector2 previousPosition = actor.Position;
        float previousHeight = actor.VerticalPosition;
        if (cling.Surface == WraithClingSurface.Wall)
        {
            // Climb is the part of the input pushing into the wall, and strafe is the input with
            // that part removed. For example, with normal (0,-1) and input (0,1), climb is 1 and
            // strafe is zero, so pushing into the wall only climbs.
            float climb = -Vector2.Dot(movement, cling.WallNormal);
            Vector2 strafe = movement + cling.WallNormal * climb;
            actor.Position = WraithClingRules.SlideAlongWall(State.House, actor.Floor, cling, actor.Position,
                strafe * (WallStrafeSpeed * _config.FixedDelta));
            actor.VerticalPosition = Math.Clamp(actor.VerticalPosition + climb * WallClimbSpeed * _config.FixedDelta,
                WraithClingRules.InitialHeight, WraithClingRules.CeilingHeight);
            // At full height with a firm upward push, the wraith moves onto the ceiling, offset
            // along the wall normal, if that move is traversable. Otherwise it stays on the wall
            // at the top.
            if (actor.VerticalPosition == WraithClingRules.CeilingHeight && climb > 0.15f)
            {
                Vector2 ceilingPosition = actor.Position + cling.WallNormal * CeilingReleaseOffset;
                if (WraithClingRules.CanTraverseCeiling(State.House, actor.Floor, actor.Position, ceilingPosition))
                {
                    actor.Position = ceilingPosition;
                    WraithClingState ceiling = cling;
                    ceiling.Surface = WraithClingSurface.Ceiling;
                    actor.WraithCling = ceiling;
                }
            }
            else if (actor.VerticalPosition == WraithClingRules.InitialHeight && climb < -0.15f)
            {
                // Pushing away from the wall at the lowest height starts a drop. The returned
                // state is not used here, so falling begins on the next tick.
                StartWraithDrop(actor, cling, announce);
            }
        }
        else
        {
            Vector2 next = actor.Position + movement * (CeilingCrawlSpeed * _config.FixedDelta);
            if (WraithClingRules.CanTraverseCeiling(State.House, actor.Floor, actor.Position, next))
                actor.Position = next;
        }
        // Any visible move, on the ground plane or in height, keeps noise at 0.52 or above.
        if (Vector2.DistanceSquared(previousPosition, actor.Position) > 0.0004f
            || MathF.Abs(previousHeight - actor.VerticalPosition) > 0.02f)
            actor.Noise = MathF.Max(actor.Noise, 0.52f);
    }

    /// <summary>
    /// A drop from the ceiling adds a warning delay to the deadline, and only that case announces
    /// WraithDrop. A drop from the wall falls straight away.
    /// </summary>
    private WraithClingState StartWraithDrop(ActorState actor, WraithClingState cling, bool announce)
    {
        float cueDelay = cling.Surface == WraithClingSurface.Ceiling ? WraithClingRules.DropWarningSeconds : 0f;
        WraithClingState dropping = cling;
        dropping.Surface = WraithClingSurface.Dropping;
        dropping.UntilTick = DeadlineAfter(WraithClingRules.DropSeconds + cueDelay);
        actor.WraithCling = dropping;
        actor.VerticalVelocity = -0.6f;
        if (cueDelay > 0f && announce)
            Emit(IncidentKind.SpellCast, actor.Position, actor.Id, null, "WraithDrop", actor.Floor, null);
        return dropping;
    }

    /// <summary>
    /// While the remaining time is longer than DropSeconds, the warning period is still running and
    /// the wraith hangs in place. After that, gravity of at least 10 applies.
    /// </summary>
    private void AdvanceWraithDrop(ActorState actor, WraithClingState cling, bool announce)
    {
        if (cling.UntilTick > DeadlineAfter(WraithClingRules.DropSeconds)) return;
        actor.VerticalVelocity -= MathF.Max(10f, _config.Gravity) * _config.FixedDelta;
        actor.VerticalPosition = MathF.Max(0f, actor.VerticalPosition + actor.VerticalVelocity * _config.FixedDelta);
        // The wraith lands on reaching the floor or when the deadline passes, whichever comes
        // first.
        if (actor.VerticalPosition > 0f && cling.UntilTick > State.Tick) return;
        ClearWraithCling(actor);
        // Only an actor that could act, or one already stunned, is stunned on landing. An existing
        // longer stun is kept.
        if (actor.CanAct || actor.Condition == ActorCondition.Stunned)
        {
            actor.Condition = ActorCondition.Stunned;
            actor.ConditionTimer = MathF.Max(actor.ConditionTimer, WraithClingRules.LandingRecoverySeconds);
        }
        actor.Noise = MathF.Max(actor.Noise, 1.55f);
        if (announce)
            Emit(IncidentKind.SpellCast, actor.Position, actor.Id, null, "WraithLand", actor.Floor, null);
    }

    private static void ClearWraithCling(ActorState actor)
    {
        actor.WraithCling = null;
        actor.VerticalPosition = 0f;
        actor.VerticalVelocity = 0f;
    }

    /// <summary>
    /// Rattles the aimed fixture at once. When the rules find a follow-up, a second rattle is
    /// queued for FollowUpSeconds later.
    /// </summary>
    private bool CastFixtureRattleSignature(ActorState hunter, Vector2 aim)
    {
        if (!hunter.CanSeeAt(State.Tick)) return false;
        if (HunterFixtureRattleRules.FindTarget(State, hunter, aim) is not { } fixture) return false;
        RattleFixture(hunter.Id, fixture, "FixtureRattle");
        if (HunterFixtureRattleRules.FindFollowUp(State.House, hunter, fixture) is { } followUp)
            _fixtureFollowUps.Add((hunter.Id, followUp, DeadlineAfter(HunterFixtureRattleRules.FollowUpSeconds)));
        return true;
    }

    private void UpdateFixtureFollowUps()
    {
        // Iterates backwards so RemoveAt does not skip entries.
        for (int i = _fixtureFollowUps.Count - 1; i >= 0; i--)
        {
            (Guid hunterId, RattledFixture fixture, int dueTick) = _fixtureFollowUps[i];
            // A queued answer is cancelled if its hunter is gone, is no longer a Poltergeist on
            // the Haunted team, cannot act or see, is falling, or can no longer rattle that
            // fixture.
            if (!State.Actors.TryGetValue(hunterId, out ActorState hunter)
                || hunter.Team != Team.Haunted || hunter.HunterArchetype != HunterArchetype.Poltergeist
                || !hunter.CanAct || !hunter.CanSeeAt(State.Tick) || hunter.IsInFallSequence
                || !HunterFixtureRattleRules.CanRattleFrom(State.House, hunter, fixture))
            {
                _fixtureFollowUps.RemoveAt(i);
                continue;
            }
            if (State.Tick < dueTick) continue;
            RattleFixture(hunterId, fixture, "FixtureAnswer");
            _fixtureFollowUps.RemoveAt(i);
        }
    }

    /// <summary>
    /// Each rattle is also logged as a decoy in the reveal history at the fixture.
    /// </summary>
    private void RattleFixture(Guid hunterId, RattledFixture fixture, string detail)
    {
        Emit(IncidentKind.SpellCast, fixture.Position, hunterId, null, detail, fixture.Floor, null);
        _revealHistory.RecordDecoy(State, fixture.Position, fixture.Floor);
    }

    /// <summary>
    /// Allows one pending dash per hunter. A cling attempt takes priority. The dash is queued only
    /// if its full path is unobstructed, meaning movement resolution reaches the destination
    /// exactly.
    /// </summary>
    private bool CastVeilDashSignature(ActorState hunter, Vector2 aim)
    {
        if (_veilWindups.ContainsKey(hunter.Id)) return false;
        if (TryStartWraithCling(hunter, aim)) return true;
        if (HunterSignatureRules.FindVeilDash(State, hunter, aim) is not { } destination
            || ResolveHorizontalMovement(hunter, destination, false) != destination)
            return false;
        _veilWindups.Add(hunter.Id,
            (Vector2.Normalize(destination - hunter.Position), hunter.Floor, DeadlineAfter(HunterSignatureRules.VeilDashWindupSeconds)));
        Emit(IncidentKind.SpellCast, hunter.Position, hunter.Id, null, "VeilDashWarning", hunter.Floor, null);
        return true;
    }

    /// <summary>
    /// Iterates over a snapshot so entries can be removed during the loop. A windup is cancelled if
    /// the hunter changed floor, lost Wraith standing, or cannot act or see.
    /// </summary>
    private void CompleteVeilDashes()
    {
        foreach ((Guid hunterId, (Vector2 direction, int floor, int dueTick)) in _veilWindups.ToArray())
        {
            if (!State.Actors.TryGetValue(hunterId, out ActorState hunter) || hunter.Floor != floor
                || hunter.Team != Team.Haunted || hunter.HunterArchetype != HunterArchetype.Wraith
                || !hunter.CanAct || !hunter.CanSeeAt(State.Tick) || hunter.IsInFallSequence)
            {
                _veilWindups.Remove(hunterId);
                continue;
            }
            if (State.Tick < dueTick) continue;
            _veilWindups.Remove(hunterId);
            // The dash is searched again using the stored direction as the aim. If it is now
            // blocked, it fizzles with no event.
            if (HunterSignatureRules.FindVeilDash(State, hunter, direction) is not { } destination
                || ResolveHorizontalMovement(hunter, destination, false) != destination)
                continue;
            Vector2 origin = hunter.Position;
            hunter.Position = destination;
            hunter.VeiledUntilTick = DeadlineAfter(HunterSignatureRules.VeilDashSeconds);
            Emit(IncidentKind.SpellCast, origin, hunterId, null, "VeilDash", hunter.Floor, null);
        }
    }

    /// <summary>
    /// Bots need a clue and store it in their AI memory. Humans always get a Listen event aimed at
    /// themselves, placed at Vector2.Zero when no clue exists. Both get the inhale cue.
    /// </summary>
    private bool CastListenSignature(ActorState hunter, Vector2 aim)
    {
        if (!MournerRules.CanSeeTracks(State, hunter) || hunter.IsInFallSequence) return false;
        Vector2? clue = HunterSignatureRules.FindListenClue(State, hunter);
        if (hunter.IsBot)
        {
            if (!clue.HasValue) return false;
            _ai.RememberRevealClue(State, hunter, new RevealClue(clue.Value, false));
        }
        else
        {
            Emit(IncidentKind.SpellCast, clue ?? Vector2.Zero, hunter.Id, hunter.Id, "Listen", hunter.Floor, null);
        }
        Emit(IncidentKind.SpellCast, hunter.Position, hunter.Id, null, "MournerInhale", hunter.Floor, null);
        return true;
    }

    /// <summary>
    /// Chooses a cupboard slam in kitchens and a garage shutter in any other room. Returns null for
    /// hidden targets, for a repeat of the last haunting kind, for a fixture the target cannot see
    /// within 11 units, or for a cupboard whose swing is blocked.
    /// </summary>
    private (HauntingKind Kind, MansionRoom Room, Vector2 Position)? FindFixtureHaunt(ActorState target)
    {
        if (target.HiddenSpotId.HasValue) return null;
        MansionRoom room = HouseGeometry.FindRoom(State.House, target.Floor, target.Position);
        if (room == null) return null;
        HauntingKind kind = room.Kind == MansionRoomKind.Kitchen ? HauntingKind.CupboardSlam : HauntingKind.GarageShutter;
        if (State.HorrorDirector.LastHauntingKind == kind) return null;
        if (RoomScareRules.FixtureHauntPosition(State.House, room, kind) is not { } position) return null;
        if (!RoomScareRules.CanSeeRoomScare(State, target, room.Floor, position, 11f)) return null;
        if (kind == HauntingKind.CupboardSlam && !RoomScareRules.CupboardSwingIsClear(State, room.Id)) return null;
        return (kind, room, position);
    }
}
