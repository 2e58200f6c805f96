/*
 * Builds one scripted survivor's command per tick for the observatory case route, starting from
 * the incoming command with movement, actions and tool cleared. ReadInput first settles escaped
 * and captured survivors, then moves past stations the journal already shows as activated. It then
 * picks a target: its own station, a partner station to wait by, an exit, or a captured teammate
 * to free. It walks there along cached HouseNavigation waypoints, pressing closed doors and using
 * tools or retreating when the hunter is near. WaitForTeammate holds position between stops, and
 * exceptions end the run when the route cannot go on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GD = Godot.GD;
using Godot;
using HorrorTag.Core;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private sealed partial class CaseRouteDiagnostic
    {
        /// <summary>
        /// Every return builds on the cleared command, so only the fields set below reach the game.
        /// The escaped and captured branches come before the playability check because that check
        /// throws when the phase is not Hiding or Hunting or the actor cannot act.
        /// </summary>
        public PlayerCommand ReadInput(GameState state, ActorState actor, PlayerCommand input)
        {
            ObservatoryCaseState caseState = state.ObservatoryCase;
            // Clearing the toggle request means the driver never toggles the
            // light by itself.
            PlayerCommand command = input with { Movement = Vector2.Zero, Sprint = false, Interact = false, Crouch = false, ToggleFlashlight = false, Tool = null };
            if (actor.Condition == ActorCondition.Escaped)
            {
                // An extracted survivor has to have a logged escape through the chosen exit while
                // the other exit is still not ready. When _autoHost is set or the round is
                // already won, that escape must have come through this exit on its own, and anything
                // else stops the run.
                if (!(caseState.Journal.Any(entry => entry.Kind == ObservatoryCaseEventKind.Escaped && entry.ActorId == actor.Id && entry.SiteKind == Exit) && !caseState.ExitReady(OtherExit(Exit)) && (_autoHost != null || state.Phase == RoundPhase.HidersWon)))
                    throw new InvalidOperationException("The selected exit did not record an independent escape.");
                // Extracted marks the run as done, and the survivor returns an idle command from
                // now on.
                Extracted = true;
                return command;
            }
            // While the solo self-release window is open, a captured survivor only holds interact.
            if (actor.Condition == ActorCondition.Captured && state.Tick < caseState.SoloSelfReleaseUntilTick)
            {
                command = command with { Interact = true };
                return command;
            }
            if (_autoHost != null && actor.Condition == ActorCondition.Captured && state.Phase == RoundPhase.Hunting
                && state.MissionRescues.TryGetValue(actor.Id, out var selfRescue) && !selfRescue.Used)
            {
                // Interact is held once the rescue signal tick for this actor has passed; with no
                // entry the default of 0 makes it press at once.
                command = command with { Interact = caseState.RescueSignalReadyAtTicks.GetValueOrDefault(actor.Id) <= state.Tick };
                return command;
            }
            if (state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting) || !actor.CanAct) throw new InvalidOperationException($"The route is no longer playable. Phase={state.Phase}; survivor={actor.Condition}.");
            // A survivor in a hiding spot only presses interact and does not move this tick.
            if (actor.HiddenSpotId != null) return command with { Interact = true };
            var kind = _stops[_stop];
            // Stops whose station is already logged as activated are skipped with a trace line,
            // and exits are never skipped. Setting _topology to -1 forces a new path on the next
            // path check.
            while (!ObservatoryCaseRules.IsExit(kind) && caseState.Journal.Any(entry => entry.Kind == ObservatoryCaseEventKind.StationActivated && entry.SiteKind == kind))
            {
                GD.Print($"CASE_ROUTE_STATION {state.House.Style} {kind} tick={state.Tick}");
                kind = _stops[++_stop];
                _topology = -1;
            }
            // Single throws unless exactly one site has this kind, and the Haunted lookup below
            // needs exactly one hunter.
            var site = caseState.Sites.Single(candidate => candidate.Kind == kind);
            int destinationFloor = site.Floor;
            // On the rail depot variant the dock manifest desk target moves along +Y by
            // 0.30, so the survivor waits beside the desk and not on it.
            var destination = RailDepotCaseRules.Applies(state) && kind == ObservatoryCaseSiteKind.DomeExit ? site.Position + Vector2.UnitY * 0.30f : site.Position;
            var hunter = state.Actors.Values.Single(candidate => candidate.Team == Team.Haunted);
            var toHunter = hunter.Position - actor.Position;
            double distanceSquared = toHunter.LengthSquared();
            // The hunter counts as seen only while hunting, on the same floor, within 8 units (64
            // squared) and with line of sight.
            bool seesHunter = state.Phase == RoundPhase.Hunting && hunter.Floor == actor.Floor && distanceSquared <= 64 && HouseGeometry.HasLineOfSight(state.House, actor.Floor, actor.Position, hunter.Position);
            bool hostExit = _autoHost != null && !_primary && state.House.Style == HouseStyle.Observatory;
            bool partnerStation = false;
            bool rescuePending = _signalledSurvivor is { } signalledId && state.Actors.TryGetValue(signalledId, out var signalledActor) && signalledActor.Condition == ActorCondition.Captured && !state.MissionRescues.GetValueOrDefault(signalledActor.Id).Used;
            // _autoHost == false is true only for a set flag that is false, not for null, so
            // service cover applies to that host on stop 1 at the observatory.
            bool serviceCover = hostExit && _autoHost == false && _stop == 1;
            bool hunterAtHostExit = hostExit && seesHunter && hunter.CanAct;
            // A pending rescue is put off during service cover or while the hunter is seen at the
            // host exit.
            bool goingToRescue = rescuePending && !serviceCover && !hunterAtHostExit;
            if (goingToRescue)
            {
                var victim = state.Actors[_signalledSurvivor!.Value];
                // Within rescue reach the survivor crouches and presses interact only when the
                // rules pick this victim as the rescue target; otherwise it walks to the victim's
                // floor and position.
                if (MissionRules.CanRescue(state, actor, victim))
                {
                    command = command with { Interact = MissionRules.RescueTarget(state, actor)?.Id == victim.Id, Crouch = true, HoldBreath = false };
                    return command;
                }
                destinationFloor = victim.Floor;
                destination = victim.Position;
            }
            else
            {
                // A stop whose HostOperates value differs from the host flag belongs to the
                // partner, so this survivor waits by it and does not activate it. For example,
                // with _primary and _autoHost both true, stop 0 gives false against true, so the
                // survivor heads to stop 1's site instead.
                if (_autoHost is bool hostOperates && !ObservatoryCaseRules.IsExit(kind) && hostOperates != HostOperates(_stop))
                {
                    partnerStation = true;
                    if (_stop == 0)
                    {
                        kind = _stops[1];
                        site = caseState.Sites.Single(candidate => candidate.Kind == kind);
                        destinationFloor = site.Floor;
                        destination = site.Position;
                    }
                    if (hostExit && _stop == 1)
                    {
                        // Service cover starts one time on first arrival, lasts 7 × _tickRate
                        // ticks, and remembers where it began. A value of zero means cover has not
                        // started yet.
                        if (_serviceCoverUntilTick == 0) (_serviceCoverUntilTick, _serviceCoverOrigin) = (state.Tick + 7 * _tickRate, actor.Position);
                        // Until the cover tick passes, the survivor waits with distraction and
                        // service-cover behaviour enabled.
                        if (state.Tick < _serviceCoverUntilTick) return WaitForTeammate(state, actor, hunter, destination, seesHunter, command, true, true);
                    }
                    // Arrival at the host exit's first stop uses the reach rule; elsewhere it
                    // means the same floor and within 3.25 units.
                    if (hostExit && _stop == 0 ? ObservatoryCaseRules.CanReach(state, actor, site) : actor.Floor == destinationFloor && Vector2.DistanceSquared(actor.Position, destination) <= 3.25f * 3.25f)
                        return WaitForTeammate(state, actor, hunter, destination, seesHunter, command, true);
                }
                // Exits are held until MayExtract allows it, and also while a rescue is pending
                // with the hunter seen at the host exit.
                if (ObservatoryCaseRules.IsExit(kind) && (!MayExtract || rescuePending && hunterAtHostExit))
                {
                    return WaitForTeammate(state, actor, hunter, destination, seesHunter, command, false);
                }
                // Only the survivor's own stations are activated, by pressing interact once the
                // rules allow it.
                if (!partnerStation && ObservatoryCaseRules.CanActivate(state, actor, site, 1f / _tickRate))
                {
                    command = command with { Interact = true };
                    return command;
                }
            }
            // A change of topology revision, destination floor or point rebuilds the waypoint
            // queue. Resetting _lastProgressTick gives the new route a fresh stall window.
            if (_topology != state.House.TopologyRevision || destinationFloor != _destinationFloor || destination != _destination)
            {
                var navigation = HouseNavigation.TryCreate(state.House);
                var path = navigation?.FindPath(actor.Position, actor.Floor, destination, destinationFloor);
                if (path is null) throw new InvalidOperationException($"There is no standing route to {kind}.");
                _waypoints.Clear();
                foreach (int waypoint in path) _waypoints.Enqueue(navigation!.GetWaypoint(waypoint));
                _topology = state.House.TopologyRevision;
                _destinationFloor = destinationFloor;
                _destination = destination;
                _lastProgressTick = state.Tick;
            }
            while (_waypoints.TryPeek(out var reached) && reached.Floor == actor.Floor && Vector2.DistanceSquared(actor.Position, reached.Position) <= 0.03f) _waypoints.Dequeue();
            // Waypoints on this floor within about 0.17 units (0.03 squared) are dropped first;
            // with none left the survivor steers straight at the destination.
            var nextPoint = _waypoints.TryPeek(out var target) ? target.Position : destination;
            Vector2 toward = nextPoint - actor.Position;
            float distance = toward.Length();
            if (_lastFloor != actor.Floor || Vector2.DistanceSquared(_lastPosition, actor.Position) >= 0.04f || distance < 0.2f) (_lastFloor, _lastPosition, _lastProgressTick) = (actor.Floor, actor.Position, state.Tick);
            // No movement for _tickRate × 10 ticks counts as a stall and throws. Progress
            // means changing floor, moving at least 0.2 units (0.04 squared), or being within 0.2
            // of the next point.
            if (state.Tick - _lastProgressTick >= _tickRate * 10) throw new InvalidOperationException($"Movement stalled approaching {kind} at {actor.Position}, floor {actor.Floor}, toward {actor.Position + toward}, next {target}, {_waypoints.Count} waypoints, door {_doorId}.");
            // Within 0.03 units the heading falls back to the current facing, which avoids
            // dividing by a near-zero length.
            Vector2 heading = distance > 0.03f ? toward / distance : actor.Facing;
            // A clone carries the new facing so the door search looks ahead 1.25 units without
            // changing the real actor.
            var stepper = actor.Clone();
            stepper.Facing = heading;
            var blocking = DoorInteractionRules.FindDoor(state, stepper, 1.25f, closedOnly: true);
            if (blocking is not null)
            {
                Vector2 axis = blocking.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
                // The product of the signed offsets from the door line, now and at the next point,
                // is at most 0.015 when the two sit on opposite sides or near the line. For
                // example, -0.5 × 0.4 = -0.2 passes.
                if (Vector2.Dot(actor.Position - blocking.Position, axis) * Vector2.Dot(actor.Position + toward - blocking.Position, axis) <= 0.03f * 0.5f)
                {
                    // A new door is pressed at once, and repeat presses on the same door are
                    // spaced 10 ticks apart.
                    bool pressed = blocking.Id != _doorId || state.Tick >= _nextDoorTick;
                    if (pressed) (_doorId, _nextDoorTick) = (blocking.Id, state.Tick + 10);
                    Vector2 offset = blocking.Position - actor.Position;
                    command = command with { Aim = offset.LengthSquared() > 0.001f ? Vector2.Normalize(offset) : heading, Interact = pressed, Crouch = _autoHost != null, HoldBreath = _autoHost == null && input.HoldBreath };
                    return command;
                }
            }
            // Clearing _doorId makes the next door met count as new.
            _doorId = 0;
            // Pressure means hunting with the hunter on this floor, while going to a rescue or
            // heading for anything but the dome shutter.
            bool observatoryPressure = (goingToRescue || kind != ObservatoryCaseSiteKind.DomeShutter) && state.Phase == RoundPhase.Hunting && hunter.Floor == actor.Floor;
            Vector2 aim = heading;
            bool productiveWindow = seesHunter && (observatoryPressure || _autoHost != null);
            ToolKind? tool = null;
            if (productiveWindow && hunter.CanAct && state.Tick >= _nextToolTick)
            {
                // A flash charm fires within about 4.36 units (19 squared). A flare is used only
                // by an auto host, against a hunter with WraithCling who can see, and it is aimed
                // at the hunter.
                if (distanceSquared <= 19 && actor.Tools.GetValueOrDefault(ToolKind.FlashCharm) > 0)
                {
                    tool = ToolKind.FlashCharm;
                }
                else if (_autoHost != null && distanceSquared > 0.01f && hunter.WraithCling is not null && !actor.FlareSpent && hunter.CanSeeAt(state.Tick) && actor.Tools.GetValueOrDefault(ToolKind.Flare) > 0)
                {
                    tool = ToolKind.Flare;
                    aim = Vector2.Normalize(toHunter);
                }
                // After any tool is used there is a cooldown of 12 ticks when _autoHost is set
                // and 8 ticks otherwise.
                if (tool is not null) _nextToolTick = state.Tick + (_autoHost != null ? 12 : 8);
            }
            // An auto host within 4 units whose heading points toward the hunter retreats instead.
            // The path cache is dropped because the step leaves the route.
            if (_autoHost != null && productiveWindow && hunter.CanAct && distanceSquared <= 16 && Vector2.Dot(heading, toHunter) > 0 && TryRetreat(state, actor, toHunter, out var movement))
            {
                _topology = -1;
                command = command with { Movement = movement, Aim = tool is null ? heading : aim, Sprint = actor.Stamina > 25, Crouch = actor.Stamina <= 25, Tool = tool };
                return command;
            }
            // Speed scales with distance up to full speed at 0.5 units, so 0.25 units gives half
            // speed. Sprint is on in a productive window, or on the way to the dome shutter beyond
            // 1.4 units.
            command = command with
            {
                Aim = aim, Movement = heading * Math.Min(1, distance * 2), Tool = tool,
                Sprint = productiveWindow || (!goingToRescue && kind == ObservatoryCaseSiteKind.DomeShutter && distance > 1.4f),
                Crouch = observatoryPressure && !productiveWindow
            };
            return command;
        }

        private PlayerCommand WaitForTeammate(GameState state, ActorState actor, ActorState hunter, Vector2 station, bool seesHunter, PlayerCommand idle, bool canDistract, bool serviceCover = false)
        {
            // Holding breath starts only above 70 stamina and continues down to 35, so it does not
            // flicker on and off around one value.
            var command = idle with { Crouch = true, HoldBreath = seesHunter && actor.Stamina > (actor.IsHoldingBreath ? 35f : 70) };
            var toHunter = hunter.Position - actor.Position;
            double distanceSquared = toHunter.LengthSquared();
            // Within 4 units of a seen hunter the survivor retreats; a flash charm is thrown only
            // during service cover, with a 12-tick cooldown.
            if (seesHunter && hunter.CanAct && distanceSquared <= 16 && TryRetreat(state, actor, toHunter, out var retreat))
            {
                _topology = -1;
                bool useFlashCharm = serviceCover && state.Tick >= _nextToolTick && actor.Tools.GetValueOrDefault(ToolKind.FlashCharm) > 0;
                if (useFlashCharm) _nextToolTick = state.Tick + 12;
                command = idle with { Movement = retreat, Aim = Vector2.Normalize(toHunter), Sprint = actor.Stamina > 25, Crouch = actor.Stamina <= 25, Tool = useFlashCharm ? ToolKind.FlashCharm : null };
                return command;
            }
            // Once an escape heading exists, service cover keeps walking along it while within 4
            // units of the cover origin and the next 0.8 units are walkable.
            if (serviceCover && _serviceEscapeHeading != Vector2.Zero && Vector2.DistanceSquared(actor.Position, _serviceCoverOrigin) < 4 * 4 && HouseGeometry.HasWalkableSegment(state.House, actor.Floor, actor.Position, actor.Position + _serviceEscapeHeading * 0.8f))
            {
                command = command with { Aim = _serviceEscapeHeading, Movement = _serviceEscapeHeading, Crouch = false, HoldBreath = false };
                return command;
            }
            // A noise maker is aimed along a direction away from the station with 2 units
            // walkable. In service cover it also needs an escape heading away from that throw
            // point; a failed search stores a zero heading.
            if (canDistract && (serviceCover || seesHunter && hunter.CanAct) && state.Tick >= _nextToolTick && actor.Tools.GetValueOrDefault(ToolKind.NoiseMaker) > 0 && TryMoveAwayFromPoint(state, actor, station, 2f, out Vector2 distractionDirection) && (!serviceCover || TryMoveAwayFromPoint(state, actor, actor.Position + distractionDirection, 0.8f, out _serviceEscapeHeading)))
            {
                _nextToolTick = state.Tick + _tickRate;
                // The cover origin moves to the throw spot, so the 4-unit escape limit counts from
                // there.
                if (serviceCover) _serviceCoverOrigin = actor.Position;
                command = command with { Aim = distractionDirection, Tool = ToolKind.NoiseMaker };
                return command;
            }
            return command;
        }

        /// <summary>
        /// Retreat moves away from the hunter's position and needs 0.8 units of walkable ground.
        /// </summary>
        private static bool TryRetreat(GameState state, ActorState actor, Vector2 toHunter, out Vector2 movement)
            => TryMoveAwayFromPoint(state, actor, actor.Position + toHunter, 0.8f, out movement);

        /// <summary>
        /// Tries straight away first, then the two 45-degree diagonals, and takes the first with a
        /// walkable segment of the clearance length. For away (3,0) the order is (1,0),
        /// (0.707,0.707), (0.707,-0.707).
        /// </summary>
        private static bool TryMoveAwayFromPoint(GameState state, ActorState actor, Vector2 obstacle, float clearance, out Vector2 movement)
        {
            var away = actor.Position - obstacle;
            movement = Vector2.Zero;
            // Within 0.1 units of the point there is no usable direction, so it fails with a zero
            // movement.
            if (away.LengthSquared() < 0.01f) return false;
            var primary = Vector2.Normalize(away);
            var side = new Vector2(-primary.Y, primary.X);
            foreach (var candidate in (ReadOnlySpan<Vector2>)[primary, Vector2.Normalize(primary + side), Vector2.Normalize(primary - side)])
            {
                if (HouseGeometry.HasWalkableSegment(state.House, actor.Floor, actor.Position, actor.Position + candidate * clearance)) { movement = candidate; return true; }
            }
            return false;
        }

        /// <summary>
        /// DomeExit maps to GarageExit, and every other kind maps to DomeExit.
        /// </summary>
        private static ObservatoryCaseSiteKind OtherExit(ObservatoryCaseSiteKind exit)
            => exit == ObservatoryCaseSiteKind.DomeExit ? ObservatoryCaseSiteKind.GarageExit : ObservatoryCaseSiteKind.DomeExit;
        /// <summary>
        /// When _primary is set the host runs every stop after the first. Otherwise the host
        /// runs only stop 0.
        /// </summary>
        private bool HostOperates(int stop) => _primary ? stop > 0 : stop == 0;
    }
}
