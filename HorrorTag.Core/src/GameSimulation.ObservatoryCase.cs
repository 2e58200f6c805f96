/*
 * Carries out the observatory-style case objective and several per-tick house systems on the
 * shared simulation State, with timing from _config. Case sites apply their effects here. During
 * Hunting, UpdateObservatoryCase advances exit progress, fires the dome perch cue and lets actors
 * escape in the Extraction stage. Captures, rescue calls and escapes are written to a capped case
 * journal. Fuse puzzles restore circuits, and a one-shot overload can trip one circuit per house.
 * A phone or dumbwaiter practical scare moves through its steps: the phone rings, the witness
 * visits and leaves the phone room, then a later return at the phone starts the receiver scare.
 */
using System.Numerics;

namespace HorrorTag.Core
{
    public sealed partial class GameSimulation
    {
        /// <summary>
        /// Applies one site effect to the house or to the acting actor. Effects with no matching
        /// case do nothing.
        /// </summary>
        private void ApplyCaseSiteEffect(ActorState actor, ObservatoryCaseSite site, CaseSiteEffect effect)
        {
            var house = State.House;
            switch (effect)
            {
                // Turns on only the single nearest light on the site's floor, by squared distance,
                // and skips lights whose circuit is unpowered. If every light on that floor is
                // unpowered, nothing changes.
                case CaseSiteEffect.Light:
                    var nearest = house.Lights.Values
                        .Where(light => light.Floor == site.Floor && !FuseCircuitRules.IsUnpowered(house, light))
                        .MinBy(light => Vector2.DistanceSquared(light.Position, site.Position));
                    if (nearest is not null)
                    {
                        // Setting DesiredOn as well as IsOn keeps the light on when the overload
                        // logic later copies DesiredOn back into IsOn.
                        nearest.IsOn = nearest.DesiredOn = true;
                        nearest.FlickerTimer = 0;
                    }
                    break;
                // Switches off every light on the site's floor whether or not its circuit is
                // powered. Fuse circuits are left as they are.
                case CaseSiteEffect.Blackout:
                    foreach (var lamp in house.Lights.Values.Where(lamp => lamp.Floor == site.Floor))
                        lamp.IsOn = lamp.DesiredOn = false;
                    break;
                // Solves every fuse circuit in the house, on all floors, by snapping its switches
                // to the goal.
                case CaseSiteEffect.Power:
                    foreach (var circuit in house.FuseCircuits.Values)
                    {
                        circuit.SwitchPositions = circuit.Goal;
                        foreach (var id in circuit.LightIds)
                        {
                            var lamp = house.Lights[id];
                            // An overloaded circuit's lamps stay dark for now, but DesiredOn is
                            // true, so EndFuseOverloads lights them later.
                            lamp.IsOn = !circuit.IsOverloaded;
                            lamp.DesiredOn = true;
                            lamp.FlickerTimer = 0;
                        }
                    }
                    break;
                case CaseSiteEffect.Drain:
                    // WaterDrained takes whatever CaseMapRules reports for the current state, so
                    // this can also leave it false. An active wet-pressure haunting is cancelled
                    // either way.
                    house.WaterDrained = CaseMapRules.DrainsWater(State);
                    if (State.HorrorDirector.ActiveHaunting?.Kind == HauntingKind.WetPressure)
                        State.HorrorDirector.ActiveHaunting = null;
                    break;
                case CaseSiteEffect.Decoy:
                    // Needs both a layout and a room whose Id matches the site. Otherwise no decoy
                    // is recorded and no incident is emitted.
                    var room = house.Layout?.Rooms.FirstOrDefault(room => room.Id == site.RoomId);
                    if (room is not null)
                    {
                        var target = house.Style == HouseStyle.HuntingLodge
                            ? HuntingLodgeCaseRules.DecoyPosition(room)
                            : room.Center;
                        // The decoy goes into the reveal history first, on the site's floor, and
                        // then the whistle incident is emitted at the same target point.
                        _revealHistory.RecordDecoy(State, target, site.Floor);
                        Emit(IncidentKind.NoiseDecoy, target, actor.Id, detail: "The decoy whistle sounds from the far blind.",
                            floor: site.Floor);
                    }
                    break;
                case CaseSiteEffect.OpenCellarGate:
                    FarmhouseCaseFieldRules.OpenGate(house);
                    break;
                case CaseSiteEffect.OpenWoodedGate:
                    HuntingLodgeCaseRules.OpenGate(house);
                    break;
                case CaseSiteEffect.OpenYardGate:
                    OutbuildingRules.LightCaseBeacon(house);
                    break;
                case CaseSiteEffect.OpenObservatoryExit:
                    ObservatoryCaseGantryRules.OpenThreshold(house, site.Kind);
                    break;
                case CaseSiteEffect.SeverGardenLinkage:
                    ManorGardenRules.SeverLinkage(house);
                    break;
                case CaseSiteEffect.Expose:
                    // Reveals the actor for at least 3 seconds without shortening a longer reveal.
                    // A timer of 5 stays 5, and a timer of 1 becomes 3.
                    actor.RevealedTimer = MathF.Max(actor.RevealedTimer, 3.0f);
                    break;
            }
        }

        /// <summary>
        /// Runs once per tick and does nothing outside the Hunting phase or when no observatory
        /// case exists.
        /// </summary>
        private void UpdateObservatoryCase()
        {
            if (State.Phase != RoundPhase.Hunting || State.ObservatoryCase is not { } caseState) return;
            // A bell carrier who has left the actor table, is a bot or can no longer act loses the
            // bell.
            if (caseState.ManorBell.CarrierId is { } carrierId && (!State.Actors.TryGetValue(carrierId, out var carrier) || carrier.IsBot || !carrier.CanAct))
                ReturnManorBell(caseState, carrierId);
            UpdateCaseJointWork(caseState);
            UpdateObservatoryPerchCue(caseState);
            // The ExitReady check comes before ArrivalProgress, so once the dome exit is ready the
            // depot progress call is skipped entirely.
            if (RailDepotCaseRules.Applies(State) && !caseState.ExitReady(ObservatoryCaseSiteKind.DomeExit) &&
                RailDepotCaseRules.ArrivalProgress(State, _config.FixedDelta) >= 1)
                caseState.Progress |= ObservatoryCaseProgress.SignalSent;
            // Same pattern for the infirmary lift. It is gated on the garage exit not yet being
            // ready.
            if (InfirmaryCaseLiftRules.Applies(State) && !caseState.ExitReady(ObservatoryCaseSiteKind.GarageExit) &&
                InfirmaryCaseLiftRules.Progress(State, _config.FixedDelta) >= 1)
            {
                caseState.Progress |= ObservatoryCaseProgress.GarageOpened;
                // Single throws unless exactly one garage shutter site exists.
                var gate = caseState.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.GarageShutter);
                Emit(IncidentKind.ObservatoryCaseProgress, gate.Position, detail: "The service lift has landed. The service wing exit is open.",
                    floor: gate.Floor);
            }
            // Only IsDeploying guards the hoist, with no ExitReady check. The announcement is
            // placed at the garage exit site rather than at the shutter.
            if (FloodedEstateHoistRules.IsDeploying(State) && FloodedEstateHoistRules.Progress(State, _config.FixedDelta) >= 1)
            {
                caseState.Progress |= ObservatoryCaseProgress.GarageOpened;
                var gate = caseState.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.GarageExit);
                Emit(IncidentKind.ObservatoryCaseProgress, gate.Position, detail: "The rescue harness is ready. Step into it to escape.",
                    floor: gate.Floor);
            }
            // Escapes are checked only in the Extraction stage. The progress updates above run in
            // every hunting tick.
            if (caseState.Stage != ObservatoryCaseStage.Extraction) return;
            // Actors go in id order, which keeps the order of escapes deterministic. Each actor
            // escapes through the first site that IsAtExit accepts, and the break leaves only the
            // inner loop.
            foreach (var actor in State.Actors.Values.OrderBy(actor => actor.Id))
            foreach (var exit in caseState.Sites)
            {
                if (!ObservatoryCaseRules.IsAtExit(State, actor, exit)) continue;
                // The bell is returned before the escape is marked, so an escaping carrier never
                // leaves holding it.
                ReturnManorBell(caseState, actor.Id);
                MarkMissionEscape(actor);
                RecordCaseEvent(ObservatoryCaseEventKind.Escaped, actor.Id, siteKind: exit.Kind);
                break;
            }
        }

        /// <summary>
        /// Fires on exactly one tick: DomeShutterAtTick plus the delay. A DomeShutterAtTick of 0
        /// means the shutter has not opened.
        /// </summary>
        private void UpdateObservatoryPerchCue(ObservatoryCaseState caseState)
        {
            // The delay is rounded up to whole ticks and is at least 1. For example, 0.5 seconds
            // at 30 ticks per second gives 15 ticks.
            int delayTicks = Math.Max(1, (int)MathF.Ceiling(ObservatoryPerchCueDelaySeconds * _config.TickRate));
            if (State.DomeShutterAtTick == 0 || State.Tick != State.DomeShutterAtTick + delayTicks) return;
            var shutter = caseState.Sites.Single(site => site.Kind == ObservatoryCaseSiteKind.DomeShutter);
            // The range is compared squared to avoid a square root.
            var near = State.Actors.Values.Where(actor => actor.Floor == shutter.Floor && Vector2.DistanceSquared(actor.Position, shutter.Position) <= ObservatoryPerchCueRange * ObservatoryPerchCueRange);
            // Any Haunted actor within range blocks the cue. Otherwise at least one human hider
            // who can act must see the shutter with no closed door between them. The near query is
            // lazy and is evaluated again for each Any.
            if (near.Any(actor => actor.Team == Team.Haunted) ||
                !near.Any(actor => actor.Team == Team.Hider && !actor.IsBot && actor.CanAct &&
                    HouseGeometry.HasLineOfSight(State.House, shutter.Floor, actor.Position, shutter.Position, false) &&
                    !HouseGeometry.CrossesClosedDoor(State.House, shutter.Floor, actor.Position, shutter.Position))) return;
            // The cue is emitted as a spell cast from the Wraith archetype at the shutter.
            Emit(IncidentKind.SpellCast, shutter.Position, detail: WraithClingRules.DropCue,
                floor: shutter.Floor, sourceArchetype: HunterArchetype.Wraith);
        }

        /// <summary>
        /// Does nothing without an observatory case. Otherwise it takes the bell from the captured
        /// hider and logs the capture under the hunter's id.
        /// </summary>
        private void RecordCaseCapture(ActorState hunter, ActorState hider)
        {
            var caseState = State.ObservatoryCase;
            if (caseState is null) return;
            ReturnManorBell(caseState, hider.Id);
            RecordCaseEvent(ObservatoryCaseEventKind.Captured, hunter.Id, hider.Id);
            // A solo self-release needs the config flag, a human hider with an unused rescue, and
            // exactly one Hider-team actor in the match, counted in any condition.
            bool soloCase = _config.CaseSoloSelfRelease && !hider.IsBot && !State.MissionRescues[hider.Id].Used &&
                State.Actors.Values.Count(actor => actor.Team == Team.Hider) == 1;
            if (soloCase)
                caseState.SoloSelfReleaseUntilTick = DeadlineAfter(ObservatoryCaseRules.SoloSelfReleaseSeconds);
        }

        /// <summary>
        /// Handles input from a captured actor. It needs a hunting round, a case, and a rescue
        /// entry for this actor that is not yet used.
        /// </summary>
        private void TryCaseCaptureInput(ActorState actor)
        {
            if (State.Phase != RoundPhase.Hunting || State.ObservatoryCase is not { } caseState ||
                !State.MissionRescues.TryGetValue(actor.Id, out var rescue) || rescue.Used) return;
            // During the solo window the actor frees themself, passed as both rescuer and rescued.
            if (State.Tick < caseState.SoloSelfReleaseUntilTick)
            {
                ReleaseCapturedMissionHider(actor, actor);
                return;
            }
            // A missing cooldown entry reads as 0, so the first call is always off cooldown. There
            // must also be another hider who is neither captured nor escaped to call.
            if (caseState.RescueSignalReadyAtTicks.GetValueOrDefault(actor.Id) > State.Tick ||
                !State.Actors.Values.Any(teammate => teammate.Id != actor.Id && teammate.Team == Team.Hider &&
                    teammate.Condition is not (ActorCondition.Captured or ActorCondition.Escaped))) return;
            // The cooldown is set before emitting, so the next call waits
            // RescueSignalCooldownSeconds.
            caseState.RescueSignalReadyAtTicks[actor.Id] = DeadlineAfter(ObservatoryCaseRules.RescueSignalCooldownSeconds);
            Emit(IncidentKind.CaseRescueSignal, actor.Position, actor.Id, detail: $"{actor.DisplayName} is calling for help.",
                floor: actor.Floor);
        }

        /// <summary>
        /// Appends an event stamped with the current tick. Once the journal holds
        /// MaxJournalEntries, further events are dropped silently.
        /// </summary>
        private void RecordCaseEvent(
            ObservatoryCaseEventKind kind,
            Guid? actorId = default,
            Guid? targetActorId = default,
            ObservatoryCaseSiteKind? siteKind = default)
        {
            if (State.ObservatoryCase is { } caseState && caseState.Journal.Count < ObservatoryCaseRules.MaxJournalEntries)
                caseState.Journal.Add(new ObservatoryCaseEvent(kind, State.Tick, actorId, targetActorId, siteKind));
        }

        /// <summary>
        /// Drains the battery by one fixed step per tick while night vision is on.
        /// </summary>
        private void UpdateNightVision(ActorState actor)
        {
            if (!actor.NightVisionActive) return;
            // A bot, or an actor who cannot act, loses night vision without a message, and the
            // battery is not drained.
            if (!actor.CanAct || actor.IsBot)
            {
                actor.NightVisionActive = false;
                return;
            }
            actor.NightVisionCharge = MathF.Max(0, actor.NightVisionCharge - _config.FixedDelta);
            // The small threshold absorbs float leftovers. A charge of 0.00005 after subtraction
            // counts as empty, is snapped to 0, and reports the dead battery.
            if (actor.NightVisionCharge <= 0.0001f)
            {
                actor.NightVisionCharge = 0;
                actor.NightVisionActive = false;
                RejectAction(actor, "The night-vision battery died.");
            }
        }

        /// <summary>
        /// Turning night vision on forces the flashlight off. Turning it off leaves the flashlight
        /// as it is.
        /// </summary>
        private void ToggleNightVision(ActorState actor)
        {
            if (actor.NightVisionCharge <= 0)
                RejectAction(actor, "The night-vision battery is empty.");
            else
            {
                actor.NightVisionActive = !actor.NightVisionActive;
                if (actor.NightVisionActive) actor.FlashlightOn = false;
            }
        }

        /// <summary>
        /// Works as a toggle. An open puzzle is closed. Otherwise a puzzle opens on the usable
        /// circuit's floor, and false means there is no fuse box to use.
        /// </summary>
        private bool TryUseFuseBox(ActorState actor)
        {
            if (actor.FusePuzzleFloor is not null)
            {
                actor.FusePuzzleFloor = null;
                return true;
            }
            var circuit = FuseCircuitRules.FindUsable(State, actor);
            if (circuit is null) return false;
            // Opening the fuse puzzle clears any door puzzle, so the actor has only one puzzle
            // open.
            actor.ClearDoorPuzzle();
            actor.FusePuzzleFloor = circuit.Floor;
            return true;
        }

        /// <summary>
        /// Returns false only when no fuse puzzle is open. Every other path consumes the input.
        /// </summary>
        private bool TryAdjustFuse(ActorState actor, SealRune rune)
        {
            if (actor.FusePuzzleFloor is null) return false;
            var circuit = FuseCircuitRules.FindUsable(State, actor);
            // If the usable circuit is gone or is on a different floor, the puzzle closes instead
            // of cycling a switch.
            if (circuit is null || circuit.Floor != actor.FusePuzzleFloor)
            {
                actor.FusePuzzleFloor = null;
                return true;
            }
            circuit.CycleSwitch((byte)rune);
            if (!circuit.Powered) return true;
            bool taggedMatch = State.MatchMode == MatchMode.Tag;
            // Humans gain a manor task each time this path is reached in other modes. In Tag mode
            // only their first restoration counts, so a second restore in Tag adds nothing.
            if (!actor.IsBot && (!taggedMatch || !actor.RestoredFloorCircuit)) actor.ManorTasks++;
            if (taggedMatch && !actor.RestoredFloorCircuit)
            {
                actor.RestoredFloorCircuit = true;
                if (!actor.IsBot)
                    Emit(IncidentKind.TagJobCompleted, circuit.Position,
                        actor.Id, actor.Id, detail: "Power restored.", floor: circuit.Floor);
            }
            RecordEscapePowerRestored(circuit, actor);
            foreach (var id in circuit.LightIds)
            {
                var lamp = State.House.Lights[id];
                lamp.IsOn = true;
                lamp.DesiredOn = true;
                lamp.FlickerTimer = 0;
            }
            // Restoring power costs the actor at least 7 seconds of reveal and a noise level of at
            // least 2.8.
            actor.RevealedTimer = MathF.Max(actor.RevealedTimer, 7);
            actor.Noise = MathF.Max(actor.Noise, 2.8f);
            Emit(IncidentKind.PowerRestored, circuit.Position, actor.Id,
                detail: "Power is back. The relay gave away your position.", floor: circuit.Floor);
            return true;
        }

        /// <summary>
        /// Closes the fuse puzzle of any actor who no longer has a usable circuit on the puzzle's
        /// floor.
        /// </summary>
        private void CloseInvalidFusePuzzles()
        {
            foreach (var actor in State.Actors.Values)
                if (actor.FusePuzzleFloor is { } floor && FuseCircuitRules.FindUsable(State, actor)?.Floor != floor)
                    actor.FusePuzzleFloor = null;
        }

        /// <summary>
        /// At most one overload trips per house. After that the method only reports circuits whose
        /// outage deadline has passed.
        /// </summary>
        private void UpdateFuseOverloads()
        {
            var house = State.House;
            if (house.FuseOverloadSpent)
            {
                foreach (var circuit in house.FuseCircuits.Values)
                {
                    if (!circuit.IsOverloaded || State.Tick < circuit.OutageUntilTick) continue;
                    // Zeroing OutageUntilTick is what ends the outage for that circuit.
                    circuit.OutageUntilTick = 0;
                    Emit(IncidentKind.FuseCircuitRecovered, circuit.Position,
                        detail: "The fuse relay closes again.", floor: circuit.Floor);
                }
                return;
            }

            // The load counter is capped at longLoad ticks, so a circuit becomes a candidate after
            // SustainedLoadSeconds of three or more wanted lights.
            int longLoad = FuseCircuitRules.SustainedLoadSeconds * _config.TickRate;
            FuseCircuitState? overdue = null;
            FuseCircuitState? next = null;
            foreach (var circuit in house.FuseCircuits.Values)
            {
                int lit = 0;
                // Counts lights that are wanted on, and only on powered circuits. An unpowered
                // circuit counts as 0 and resets.
                if (circuit.Powered) foreach (int id in circuit.LightIds) if (house.Lights[id].DesiredOn) lit++;
                // Dropping below the fixture threshold resets the sustained load and cancels any
                // running warning.
                if (lit < FuseCircuitRules.OverloadFixtureCount)
                {
                    circuit.SustainedLoadTicks = 0;
                    circuit.OverloadWarningUntilTick = 0;
                    continue;
                }
                // With 30 ticks per second and a 10-second sustain, longLoad is 300, and the
                // counter stops there.
                circuit.SustainedLoadTicks = Math.Min(longLoad, circuit.SustainedLoadTicks + 1);
                // A circuit whose warning is running is overdue, and the last one iterated wins.
                // Otherwise a fully loaded circuit is the next candidate, with the lowest floor
                // preferred and ties kept by the first one seen.
                if (circuit.OverloadWarningUntilTick > 0) overdue = circuit;
                else if (circuit.SustainedLoadTicks >= longLoad && (next is null || circuit.Floor < next.Floor)) next = circuit;
            }
            if (overdue is null)
            {
                // A new warning starts only when no warning is running, so at most one circuit is
                // warned at a time.
                if (next is not null) next.OverloadWarningUntilTick = DeadlineAfter(FuseCircuitRules.OverloadWarningSeconds);
                return;
            }
            // The trip waits until the warning deadline. It then marks the house spent, starts the
            // outage and clears every circuit's counters.
            if (State.Tick < overdue.OverloadWarningUntilTick) return;
            house.FuseOverloadSpent = true;
            overdue.OutageUntilTick = DeadlineAfter(FuseCircuitRules.OutageSeconds);
            foreach (var circuit in house.FuseCircuits.Values) { circuit.SustainedLoadTicks = 0; circuit.OverloadWarningUntilTick = 0; }
            Emit(IncidentKind.FuseCircuitTripped, overdue.Position,
                detail: "The overworked fuse trips.", floor: overdue.Floor);
        }

        /// <summary>
        /// Ends overload tracking: counters are cleared and any tripped circuit's lamps go back to
        /// their wanted state. FuseOverloadSpent is left unchanged.
        /// </summary>
        private void EndFuseOverloads()
        {
            foreach (var circuit in State.House.FuseCircuits.Values)
            {
                circuit.SustainedLoadTicks = 0;
                circuit.OverloadWarningUntilTick = 0;
                if (!circuit.IsOverloaded) continue;
                circuit.OutageUntilTick = 0;
                foreach (int id in circuit.LightIds)
                    State.House.Lights[id].IsOn = State.House.Lights[id].DesiredOn;
            }
        }

        /// <summary>
        /// Returns true when a practical scare starts this tick.
        /// </summary>
        private bool TryStartPracticalScare()
        {
            var house = State.House;
            var director = State.HorrorDirector;
            var scare = director.PracticalScare;
            // Blocked while a haunting runs, while the phone rings or once the scare is finished.
            // It is also blocked until PhaseTimeRemaining falls to RoundTimeSeconds minus 32; for
            // a 300-second round that is 268.
            if (director.ActiveHaunting is not null || scare.Step is PracticalScareStep.Ringing or PracticalScareStep.Finished ||
                house.Layout is not { } layout || State.PhaseTimeRemaining > _config.RoundTimeSeconds - 32f) return false;

            // The follow-up needs the witness to have left the phone room earlier, to be able to
            // witness, to be at the phone and not to be yielding.
            if (scare.Step == PracticalScareStep.WaitingForPhoneReturn)
            {
                if (!scare.WitnessLeft || layout.PracticalFixtures.Phone is not { } returnedPhone ||
                    !State.Actors.TryGetValue(scare.WitnessId, out var witness) || !PracticalScareRules.CanWitness(witness) ||
                    !AtPhone(witness, returnedPhone) || PracticalScareRules.YieldToPriority(State, witness, returnedPhone)) return false;
                StartPracticalScare(HauntingKind.ServicePhoneReceiver, witness, returnedPhone);
                director.PracticalScare = scare with { Step = PracticalScareStep.Finished };
                return true;
            }

            var fixtures = layout.PracticalFixtures;
            // The dumbwaiter is tried first only without a manor-bell dumbwaiter and with an odd
            // layout seed. Approaching means being within 7 units of the upper hatch, or on the
            // upper floor within 7 of the lower hatch's position.
            if (!ManorBellRules.HasDumbwaiter(State) && (layout.Seed & 1) != 0 &&
                fixtures.UpperHatch is { } upper && fixtures.LowerHatch is { } lower &&
                TryAtticApproach(HauntingKind.Dumbwaiter, upper, actor =>
                    (actor.Floor == upper.Floor && Vector2.Distance(actor.Position, lower.Position) <= 7f) ||
                    Vector2.Distance(actor.Position, upper.Position) <= 7f))
                return true;
            // Without a manor-bell dumbwaiter, the phone waits until half the round is left. With
            // one, it can ring as soon as the 32-second gate opens.
            if (!ManorBellRules.HasDumbwaiter(State) && State.PhaseTimeRemaining > _config.RoundTimeSeconds * .5f) return false;
            return fixtures.Phone is { } initialPhone &&
                TryAtticApproach(HauntingKind.ServicePhoneRing, initialPhone,
                    actor => PracticalScareRules.CanSee(State, actor, initialPhone));
        }

        private void StartPracticalScare(
            HauntingKind kind,
            ActorState witness,
            PracticalScareFixture fixture)
        {
            // Starts the haunting aimed at the witness at the fixture. Only a phone ring also sets
            // the director's haunting cooldown.
            StartHaunting(kind, witness.Id, fixture.Position, fixture.Floor, fixture.RoomId);
            if (kind == HauntingKind.ServicePhoneRing)
                State.HorrorDirector.HauntingCooldown = 8.8f;
        }

        /// <summary>
        /// Starts a phone ring or dumbwaiter for the first human witness, in id order, who is
        /// approaching the fixture and can hear it. The ring waits for the receiver follow-up; a
        /// dumbwaiter finishes the practical scare.
        /// </summary>
        private bool TryAtticApproach(HauntingKind kind, PracticalScareFixture fixture, Func<ActorState, bool> approaching)
        {
            // The dumbwaiter and the phone use separate hearing ranges.
            float range = kind == HauntingKind.Dumbwaiter ? PracticalScareRules.DumbwaiterRange : PracticalScareRules.PhoneRange;
            foreach (var witness in State.Actors.Values.OrderBy(actor => actor.Id))
            {
                // Witnesses are skipped if they cannot witness, are not approaching, yield to a
                // higher priority or cannot hear the fixture within range.
                if (!PracticalScareRules.CanWitness(witness) || !approaching(witness) ||
                    PracticalScareRules.YieldToPriority(State, witness, fixture) ||
                    PracticalScareRules.Hear(State.House, witness, fixture, range) is not { IsAudible: true }) continue;
                StartPracticalScare(kind, witness, fixture);
                State.HorrorDirector.PracticalScare = new PracticalScareProgress(
                    kind == HauntingKind.ServicePhoneRing ? PracticalScareStep.Ringing : PracticalScareStep.Finished, witness.Id);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tracks the phone room in two stages. The first tick inside sets VisitedPhone, and a
        /// later tick outside sets WitnessLeft, after which tracking stops.
        /// </summary>
        private void TrackPhoneVisit()
        {
            var director = State.HorrorDirector;
            var scare = director.PracticalScare;
            if (scare.Step is not (PracticalScareStep.Ringing or PracticalScareStep.WaitingForPhoneReturn) || scare.WitnessLeft ||
                State.House.Layout?.PracticalFixtures.Phone is not { } phone ||
                !State.Actors.TryGetValue(scare.WitnessId, out var witness)) return;
            // A position with no room never counts as present.
            bool present = witness.Floor == phone.Floor && HouseGeometry.FindRoom(State.House, witness.Floor, witness.Position)?.Id == phone.RoomId;
            if (present && !scare.VisitedPhone)
                director.PracticalScare = scare with { VisitedPhone = true };
            else if (!present && scare.VisitedPhone)
                director.PracticalScare = scare with { WitnessLeft = true };
        }

        /// <summary>
        /// Being at the phone requires seeing it, standing in its room and facing it with the .45
        /// threshold.
        /// </summary>
        private bool AtPhone(ActorState witness, PracticalScareFixture phone) =>
            PracticalScareRules.CanSee(State, witness, phone) &&
            HouseGeometry.FindRoom(State.House, witness.Floor, witness.Position)?.Id == phone.RoomId &&
            PracticalScareRules.Facing(witness, phone, .45f);

        /// <summary>
        /// Advances a practical-scare haunting by one tick.
        /// </summary>
        private void AdvancePracticalScare(HauntingEventState haunting)
        {
            var director = State.HorrorDirector;
            var scare = director.PracticalScare;
            // If the witness or fixture cannot be resolved, the scare is finished and the haunting
            // ends at once with Elapsed set to Duration.
            if (!State.Actors.TryGetValue(haunting.TargetActorId, out var witness) ||
                !PracticalScareRules.CanWitness(witness) ||
                PracticalScareRules.Resolve(State.House.Layout, haunting.Kind) is not { } fixture)
            {
                director.PracticalScare = scare with { Step = PracticalScareStep.Finished };
                haunting.Elapsed = haunting.Duration;
                return;
            }
            // While the witness yields to a higher priority, the haunting is paused and no time
            // passes.
            haunting.IsPaused = PracticalScareRules.YieldToPriority(State, witness, fixture);
            if (haunting.IsPaused) return;
            float before = haunting.Elapsed;
            float delta = _config.FixedDelta;
            if (haunting.Kind == HauntingKind.Dumbwaiter && before <= PracticalScareRules.AwaitTurn)
            {
                // Turned latches through SawEmpty. Before the first latch, EmptyVisible must have
                // elapsed and the witness must see and face the fixture at .65.
                bool turned = scare.SawEmpty || (before >= PracticalScareRules.EmptyVisible && PracticalScareRules.CanSee(State, witness, fixture) &&
                    PracticalScareRules.Facing(witness, fixture, .65f));
                bool watching = turned && witness.Floor == fixture.Floor && PracticalScareRules.CanSee(State, witness, fixture) &&
                    !PracticalScareRules.Facing(witness, fixture, .18f);
                // Waiting time accumulates only once Elapsed has reached AwaitTurn.
                float waited = scare.WaitedSeconds + (before >= PracticalScareRules.AwaitTurn ? delta : 0f);
                director.PracticalScare = scare with { SawEmpty = turned, WaitedSeconds = waited };
                // Stalled at AwaitTurn without a watching witness, the haunting holds. After 7
                // seconds of waiting it is cut short.
                if (before >= PracticalScareRules.AwaitTurn && !watching)
                {
                    if (waited >= 7f) haunting.Elapsed = haunting.Duration;
                    return;
                }
                // The step is clipped so Elapsed lands exactly on AwaitTurn. With AwaitTurn 2.0,
                // Elapsed 1.99 and a 0.0333 step, it advances only 0.01.
                if (!watching) delta = MathF.Min(delta, PracticalScareRules.AwaitTurn - before);
            }
            haunting.Elapsed += delta;
            // When the ring ends, the scare moves to waiting for the witness to return to the
            // phone.
            if (haunting.Kind == HauntingKind.ServicePhoneRing && haunting.Elapsed >= haunting.Duration)
                director.PracticalScare = scare with { Step = PracticalScareStep.WaitingForPhoneReturn };
        }

        /// <summary>
        /// Runs a client-side prediction step for one command.
        /// </summary>
        public void PredictLocalMovement(PlayerCommand command)
        {
            // Prediction is skipped outside the hiding and hunting phases, for an unknown actor,
            // or during a fall. An actor who cannot act is still predicted when recovering from a
            // tag or clinging.
            if (State.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting) ||
                !State.Actors.TryGetValue(command.ActorId, out var actor) ||
                (!actor.CanAct && actor.Condition != ActorCondition.RecoveringFromTag &&
                    actor.WraithCling is null) ||
                actor.IsInFallSequence) return;
            State.Tick++;
            AdvanceTagRecovery(actor);
            // CanAct is read again after AdvanceTagRecovery has run.
            if (actor.CanAct)
            {
                ApplyMovement(actor, command, false);
                // A gaze lock is released when it expires or can no longer be maintained.
                if (actor.GazeLockSourceId is not null &&
                    (actor.GazeLockUntilTick <= State.Tick || !GazeLockRules.CanMaintain(State, actor)))
                    ReleaseGazeLock(actor, false, "The Doll's grip breaks.");
            }
            else if (actor.WraithCling is not null)
            {
                ApplyWraithClingMovement(actor, default, false);
            }
            actor.LastCommandSequence = command.Sequence;
            // RecentIncidents is cleared, so incidents raised during prediction do not remain.
            State.RecentIncidents.Clear();
        }
    }
}
