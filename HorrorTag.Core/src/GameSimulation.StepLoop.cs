/*
 * Advances the simulation by one fixed tick and supports that loop with state replacement, spawn
 * placement, the Caretaker deadbolt lifecycle, door slams and Escape objective setup. Step clears
 * the previous tick's incidents, expires timed effects, merges human commands with bot decisions,
 * then moves each actor and applies its action before running hunt-only systems, objectives and
 * the round clock. Every incident goes through Emit into State.RecentIncidents. Step returns that
 * same collection, and the next Step clears it, so callers must read it before stepping again.
 * Deadbolts are cast, latched by UpdateDeadbolts and undone only through ReleaseDeadbolt.
 */
using System.Numerics;
using System.Linq;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    public IReadOnlyList<WorldIncident> Step(IEnumerable<PlayerCommand>? commands = null)
    {
        // The AI must see last tick's incidents before the clear below wipes them; swapping these
        // two lines would hand it an empty list.
        _ai.RememberRecentIncidents(State);
        State.RecentIncidents.Clear();
        // Outside Hiding and Hunting the tick does not advance and the returned list is empty.
        if (State.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting))
            return State.RecentIncidents;

        // Captured before any update so UpdateEscapeObjective can tell whether the exit became
        // unlocked during this tick.
        var wasUnlocked = State.Escape?.ExitUnlocked == true;
        // The tick advances before the expiry checks, so an effect whose expiry equals the new
        // tick ends now; a track expiring at tick 50 is removed when Tick becomes 50.
        State.Tick++;
        State.SprintTracks.RemoveAll(track => track.ExpiresAtTick <= State.Tick);
        ExpireHauntSeals();
        ExpireDeadbolts();
        ExpireFlares();
        foreach (var actor in State.Actors.Values)
        {
            AdvanceTagRecovery(actor);
            // Expired timers are reset to zero so a later check sees no effect rather than a stale
            // past tick.
            if (actor.BlindedUntilTick <= State.Tick) actor.BlindedUntilTick = 0;
            if (actor.VeiledUntilTick <= State.Tick) actor.VeiledUntilTick = 0;
            if (actor.SteamBlindedUntilTick <= State.Tick) actor.SteamBlindedUntilTick = 0;
            if (actor.PropStaggerImmuneUntilTick <= State.Tick) actor.PropStaggerImmuneUntilTick = 0;
        }

        // Human commands are gathered first; AddAiCommands then adds entries only for bots, which
        // CollectCommands never keeps.
        var commandByActor = CollectCommands(commands);
        UpdateHunterInvestigations();
        AddAiCommands(commandByActor);

        foreach (var actor in State.Actors.Values)
        {
            UpdateTimers(actor);
            UpdateNightVision(actor);
            ApplyFearAura(actor);
            if (!actor.CanAct)
            {
                // Captured actors can still send input: Interact feeds the case capture and a
                // scare target drives the spectator scare. Every actor that cannot act has sprint
                // and breath-hold cleared.
                if (actor.Condition == ActorCondition.Captured && commandByActor.TryGetValue(actor.Id, out var hiderCommand))
                {
                    if (hiderCommand.Interact) TryCaseCaptureInput(actor);
                    if (hiderCommand.SpectatorScareTarget is { } requestedTarget)
                        TryScareFromSpectator(actor, requestedTarget);
                }
                if (actor.WraithCling is not null)
                    ApplyWraithClingMovement(actor, default, announce: true);
                actor.IsSprinting = false;
                actor.IsHoldingBreath = false;
                continue;
            }

            // An actor with no command still goes through movement; the ActorId check below keeps
            // ApplyAction for commands actually addressed to this actor.
            commandByActor.TryGetValue(actor.Id, out var command);
            // Origin and floor are taken before ApplyMovement because reveal history and chain
            // contact both need the path from the old position.
            var movementOrigin = actor.Position;
            var movementFloor = actor.Floor;
            ApplyMovement(actor, command);
            _revealHistory.RecordMovement(State, actor, movementOrigin, movementFloor);
            if (actor.WraithCling is null)
                UpdateHangingChainContact(actor, movementOrigin, movementFloor);
            // CanAct and WraithCling are checked again because movement and chain contact may have
            // changed them this tick.
            if (command.ActorId == actor.Id && actor.CanAct && actor.WraithCling is null)
            {
                ApplyAction(actor, command);
            }
        }

        UpdateFloorCollapses();
        UpdateLooseProps();
        UpdateHouseLights();
        UpdateCaseComposure();
        if (!_config.RitualTutorial && State.Phase == RoundPhase.Hunting)
        {
            CompleteVeilDashes();
            ResolveTags();
            UpdateVoodooDolls();
            // Tag resolution or the dolls can end the hunt; returning here skips the remaining
            // systems, objectives and round clock for this tick.
            if (State.Phase != RoundPhase.Hunting) return State.RecentIncidents;
            UpdateTagLures();
            UpdateHorrorDirector();
            TriggerHauntedHouseIncidents();
            UpdateDeadbolts();
            UpdateGazeLocks();
            UpdateFixtureFollowUps();
        }

        UpdatePuzzleAndHidingScores();
        CloseInvalidFusePuzzles();
        UpdateMissionRescues();
        UpdateEscapeObjective(wasUnlocked);
        UpdateRitualObjective();
        UpdateObservatoryCase();
        ResolveMissionOutcome();
        // The ritual tutorial runs without a round clock, final act or lockdown.
        if (!_config.RitualTutorial)
        {
            if (State.Phase is RoundPhase.Hiding or RoundPhase.Hunting)
                AdvanceRoundClock();
            UpdateFinalAct();
            ObservatoryRules.ObserveRoundProgress(State);
            UpdateRailDepotLockdown();
        }
        return State.RecentIncidents;
    }

    /// <summary>
    /// Stores the result of Clone rather than the argument itself, then empties every per-round
    /// cache so nothing from the previous state carries over.
    /// </summary>
    public void ReplaceState(GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        State = state.Clone();
        ResetCasePassageObservations();
        _ai.ClearCaseBotOrders();

        _nextTeamPingAt.Clear();
        _tagLures.Clear();
        _hangingChains = null;
        _chainCooldowns.Clear();
        _revealHistory.Clear();
        _fixtureFollowUps.Clear(); _veilWindups.Clear(); _bracedDoors.Clear(); _braceReadyAt.Clear(); _creditedBraces.Clear(); _dollRoutes.Clear(); _dollRouteRetry.Clear(); _spectatorScareReadyTick = 0;
    }

    /// <summary>
    /// Keeps one command per human actor. Unknown actors and bots are ignored, and a command is
    /// taken only if its Sequence is above the actor's LastCommandSequence, which is raised as the
    /// batch is read. With a last sequence of 4 and a batch of 5, 7, 6: 5 and 7 are accepted, 6 is
    /// dropped, and the result holds 7.
    /// </summary>
    private Dictionary<Guid, PlayerCommand> CollectCommands(IEnumerable<PlayerCommand>? commands)
    {
        var latest = new Dictionary<Guid, PlayerCommand>();
        if (commands is null) return latest;
        foreach (var command in commands)
        {
            if (!State.Actors.TryGetValue(command.ActorId, out var actor) || actor.IsBot) continue;
            if (command.Sequence <= actor.LastCommandSequence) continue;
            actor.LastCommandSequence = command.Sequence;
            latest[command.ActorId] = command;
        }
        return latest;
    }

    /// <summary>
    /// Bot decisions overwrite any entry for that bot. A Haunted bot during the hunt that barely
    /// moves, with movement length at most 0.1, and that the AI reports as having just started
    /// listening at a hide emits a telltale at that hide.
    /// </summary>
    private void AddAiCommands(IDictionary<Guid, PlayerCommand> commands)
    {
        _ai.ClearOrdersForHumanControlledBots(State);
        foreach (var actor in State.Actors.Values)
        {
            if (!actor.IsBot || !actor.CanAct) continue;
            var decision = _ai.Decide(State, actor);
            commands[actor.Id] = decision;
            if (State.Phase == RoundPhase.Hunting && actor.Team == Team.Haunted &&
                decision.Movement.LengthSquared() <= 0.01f &&
                _ai.StartedListeningAt(State, actor) is { } listeningHide)
                Emit(IncidentKind.HunterTelltale, listeningHide.InteractionPosition, actor.Id, null,
                    $"Listening near {listeningHide.Label}.", listeningHide.Floor);
        }
    }

    /// <summary>
    /// Each incident is stamped with the current tick.
    /// </summary>
    private void Emit(IncidentKind kind, Vector2 position, Guid? sourceActorId = null, Guid? targetId = null, string detail = "", int? floor = null, HunterArchetype? sourceArchetype = null) =>
        State.RecentIncidents.Add(new WorldIncident(kind, State.Tick, position, sourceActorId, targetId, detail, floor, sourceArchetype));

    /// <summary>
    /// Hunters always spawn on floor 0. Hiders are spread across floors and rooms by index. A
    /// missing layout falls back to fixed formulas based on the configured house size.
    /// </summary>
    private Vector2 SpawnPosition(Team team, int index)
    {
        if (_config.RitualTutorial) return RitualTutorialLayout.SpawnPosition;
        var layout = State.House.Layout;
        if (layout is not null)
        {
            if (team == Team.Haunted)
            {
                // Outbuildings use columns of seven 1.35 apart: index 8 gives column 1, row 1, so
                // x = -Width/2 + 3.45 and y = -2.7. Otherwise hunters pair up: index 3 gives x =
                // -0.4·Width + 1.4 and y = 0.7.
                var hunterSpawn = State.House.Style == HouseStyle.Outbuildings
                    ? new Vector2(-layout.Width / 2f + 2.1f + index / 7 * 1.35f, (index % 7 - 3) * 1.35f)
                    : new Vector2(-layout.Width * 0.40f + index / 2 * 1.4f, index % 2 == 0 ? -0.7f : 0.7f);
                if (CanSpawnAt(0, hunterSpawn)) return hunterSpawn;
                // Fallback sweep: 20 steps of 1.05 eastward from -0.46·Width, each trying y
                // offsets -1.25, 0 and 1.25 on floor 0.
                for (var attempt = 0; attempt < 20; attempt++)
                {
                    foreach (var offset in new[] { -1.25f, 0, 1.25f })
                    {
                        var candidate = new Vector2(-layout.Width * 0.46f + attempt * 1.05f, offset);
                        if (CanSpawnAt(0, candidate)) return candidate;
                    }
                }
                throw new InvalidOperationException("The generated map has no clear hunter spawn.");
            }

            // With two floors, index 5 goes to floor 1 and starts at room 2 modulo the room count.
            // Rooms are ordered east-first, then by Id, so the choice is deterministic.
            var floor = index % layout.Floors;
            var rooms = layout.Rooms
                .Where(room => room.Floor == floor && room.Kind != MansionRoomKind.GuestLanding &&
                    !OutbuildingRules.IsOutdoors(room))
                .OrderByDescending(room => room.Center.X)
                .ThenBy(room => room.Id)
                .ToArray();
            var roomIndex = index / layout.Floors % rooms.Length;
            var railDepotCase = RailDepotCaseRules.Applies(State);
            // Offsets form the outer loop, so every room's centre is tried before any shifted
            // point.
            foreach (var offset in new[] { Vector2.Zero, Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY })
            {
                for (var attempt = 0; attempt < rooms.Length; attempt++)
                {
                    var room = rooms[(roomIndex + attempt) % rooms.Length];
                    var candidate = room.Center + offset;
                    // Besides the room-containment and spacing checks, the rail depot case also
                    // requires a walkable point.
                    if (room.Contains(candidate, -0.38f) && CanSpawnAt(floor, candidate) &&
                        (!railDepotCase || HouseGeometry.HasWalkableSegment(State.House, floor, candidate, candidate)))
                        return candidate;
                }
            }
            throw new InvalidOperationException("The generated map has no clear hider spawn.");
        }

        if (team == Team.Haunted)
        {
            // Without a layout, hunters line up 2 units apart in y, starting 3 units in from the
            // west edge.
            return new Vector2(-_config.HouseWidth / 2f + 3f, index * 2f - 2f);
        }

        // Hiders fill rows of three, 2 units apart: index 4 gives x = Width/4 + 2 and y = Height/2
        // - 3.
        return new Vector2(_config.HouseWidth / 4f + (index % 3) * 2f, _config.HouseHeight / 2f - 5f + (index / 3) * 2f);
    }

    /// <summary>
    /// A spot is free only if it is safe and no actor on that floor is within 0.76 units.
    /// </summary>
    private bool CanSpawnAt(int floor, Vector2 position) =>
        HidingRules.IsSafeWorldPosition(State.House, floor, position, _config) &&
        State.Actors.Values.All(actor => actor.Floor != floor || Vector2.DistanceSquared(actor.Position, position) >= 0.76f * 0.76f);

    /// <summary>
    /// Only a hunter bot with teamCount zero becomes a HunterBot; any further hunter bot becomes a
    /// Wraith.
    /// </summary>
    private static ActorKind ResolveActorKind(Team team, bool isBot, int teamCount)
    {
        if (team == Team.Hider) return isBot ? ActorKind.HiderBot : ActorKind.Human;
        if (!isBot) return ActorKind.Hunter;
        return teamCount == 0 ? ActorKind.HunterBot : ActorKind.Wraith;
    }

    /// <summary>
    /// The bolt latches after the warning time and lets go after the warning plus the hold time,
    /// with the caster recorded as owner for UpdateDeadbolts.
    /// </summary>
    private bool CastDeadboltSignature(ActorState hunter, Vector2 aim)
    {
        var door = DeadboltRules.FindSafeTarget(State, hunter, aim);
        if (door is null) return false;
        door.DeadboltOwnerId = hunter.Id;
        door.DeadboltLatchAtTick = DeadlineAfter(DeadboltRules.WarningSeconds);
        door.DeadboltUntilTick = DeadlineAfter(DeadboltRules.WarningSeconds + DeadboltRules.HoldSeconds);
        Emit(IncidentKind.DeadboltChanged, door.Position, hunter.Id, null,
            "The Caretaker's bolt starts moving.", door.Floor);
        return true;
    }

    /// <summary>
    /// Runs every active tick, while UpdateDeadbolts runs only during the hunt, so bolts still time
    /// out whenever Step proceeds.
    /// </summary>
    private void ExpireDeadbolts()
    {
        foreach (var door in State.House.Doors.Values.Where(DeadboltRules.IsActive))
            if (door.DeadboltUntilTick <= State.Tick) ReleaseDeadbolt(door, null, false);
    }
    private void UpdateDeadbolts()
    {
        foreach (var door in State.House.Doors.Values.Where(DeadboltRules.IsActive))
        {
            // A bolt is released once its owner is gone or is no longer a Haunted Caretaker.
            if (!State.Actors.TryGetValue(door.DeadboltOwnerId!.Value, out var hunter) ||
                hunter.Team != Team.Haunted || hunter.HunterArchetype != HunterArchetype.Caretaker)
            { ReleaseDeadbolt(door, null, false); continue; }

            // Once latched, a bolt no longer depends on its owner's sight; only expiry or the
            // owner check above ends it.
            if (DeadboltRules.IsLatched(door)) continue;
            // Before latching, the owner must be able to act and see, or the pending bolt is
            // dropped.
            if (!hunter.CanAct || !hunter.CanSeeAt(State.Tick))
            { ReleaseDeadbolt(door, null, false); continue; }

            if (door.DeadboltLatchAtTick > State.Tick) continue;
            // At latch time the bolt is released instead if either CanLatch or the room
            // connectivity check fails.
            if (!DeadboltRules.CanLatch(State, door) ||
                !LivingHouseRules.AllRoomsConnected(State.House, door.Id))
            { ReleaseDeadbolt(door, null, false); continue; }
            door.IsOpen = false;
            door.IsLocked = true;
            // Bumped together with IsLocked, here and in ReleaseDeadbolt, so anything keyed on the
            // revision sees the lock change.
            State.House.TopologyRevision++;
            Emit(IncidentKind.DeadboltChanged, door.Position, hunter.Id, null,
                "The Caretaker's bolt slides home.", door.Floor);
        }
    }

    /// <summary>
    /// Unlocks only a latched bolt. A pending bolt just has its owner and ticks cleared.
    /// </summary>
    private void ReleaseDeadbolt(DoorState door, Guid? actorId, bool open, bool announce = true)
    {
        if (DeadboltRules.IsLatched(door))
        {
            door.IsLocked = false;
            State.House.TopologyRevision++;
        }
        if (open) door.IsOpen = true;
        door.DeadboltOwnerId = null;
        door.DeadboltUntilTick = door.DeadboltLatchAtTick = 0;
        if (announce) Emit(IncidentKind.DeadboltChanged, door.Position, actorId, null,
            "The deadbolt falls loose.", door.Floor);
    }

    /// <summary>
    /// shoveHunter marks the hider path, which has a cooldown and may stun a hunter in the doorway.
    /// Otherwise the longer hunter reach is used with no cooldown or victim. Bots never target
    /// walled doors.
    /// </summary>
    private bool TrySlamDoor(ActorState actor, bool shoveHunter)
    {
        if (shoveHunter && !DoorInteractionRules.CanSlamAsHider(State, actor))
        {
            RejectAction(actor, "Slam doors on your feet during the hunt.");
            return false;
        }
        var distance = shoveHunter ? DoorInteractionRules.SlamReach : DoorInteractionRules.HunterSlamReach;
        var door = DoorInteractionRules.FindDoor(State, actor, distance, false, includeWalled: !actor.IsBot);
        if (door is null)
        {
            RejectAction(actor, "Face a door within reach.");
            return false;
        }
        var latch = DoorInteractionRules.LatchState(State, door);
        if (latch is not (DoorLatchState.Open or DoorLatchState.Blocked))
        {
            RejectAction(actor, DoorInteractionRules.LatchFeedback(latch));
            return false;
        }
        if (shoveHunter && door.SlamReadyTick > State.Tick)
        {
            // Remaining ticks become whole seconds rounded up: 45 ticks at a FixedDelta of 1/30 is
            // 1.5 s, shown as 2s.
            var seconds = MathF.Ceiling((door.SlamReadyTick - State.Tick) * _config.FixedDelta);
            RejectAction(actor, $"Door slam ready in {seconds:0}s.");
            return false;
        }
        var away = DoorInteractionRules.SlamDirection(actor, door);
        var victim = shoveHunter ? DoorInteractionRules.HiderSlamVictim(State, door, away) : null;
        // The slam fails if anyone other than the victim occupies the door, or if the victim
        // cannot be pushed clear.
        if (DoorInteractionRules.IsOccupied(State, door, victim?.Id) ||
            (victim is not null && !ClearHunterFromClosingDoor(victim, door, away)))
        {
            RejectAction(actor, DoorInteractionRules.LatchFeedback(DoorLatchState.Blocked));
            return false;
        }

        door.IsOpen = false;
        if (shoveHunter) door.SlamReadyTick = DeadlineAfter(DoorInteractionRules.SlamCooldownSeconds);
        if (victim is not null)
        { victim.Condition = ActorCondition.Stunned; victim.ConditionTimer = DoorInteractionRules.SlamStunSeconds; victim.IsSprinting = false; }
        Emit(IncidentKind.DoorToggled, door.Position, actor.Id, null, "The door slams shut.", door.Floor);
        return true;
    }

    /// <summary>
    /// Pushes the hunter along away until its distance from the door centre equals the padded
    /// half-extent projected on away plus 0.05. With away (1,0) and half extents (0.1,0.6), padding
    /// gives 0.48, so the required distance is 0.53; a hunter at 0.2 moves 0.33. If the spot is
    /// unsafe, crowded or unreachable, nothing moves and false is returned.
    /// </summary>
    private bool ClearHunterFromClosingDoor(ActorState hunter, DoorState door, Vector2 away)
    {
        if (!DoorInteractionRules.OverlapsThreshold(hunter, door)) return true;
        var halfExtents = HouseGeometry.SealedDoorHalfExtents(door) + new Vector2(0.38f);
        var currentDistance = Vector2.Dot(hunter.Position - door.Position, away);
        var requiredDistance = Vector2.Dot(halfExtents, Vector2.Abs(away)) + 0.05f;
        var destination = hunter.Position + away * (requiredDistance - currentDistance);
        if (!HidingRules.IsSafeWorldPosition(State.House, door.Floor, destination, _config) ||
            !HidingRules.HasActorClearance(State, hunter, door.Floor, destination) ||
            !HouseGeometry.HasWalkableSegment(State.House, door.Floor, hunter.Position, destination)) return false;
        hunter.Position = destination;
        return true;
    }

    private void InstallEscapeObjective()
    {
        // All choices derive from the layout seed, so the same layout always gets the same seals
        // and backup circuit.
        if (State.MatchMode != MatchMode.Escape) return;
        var layout = State.House.Layout ??
                     throw new InvalidOperationException("Escape needs a generated mansion.");
        var layoutRandom = new DeterministicRandom(layout.Seed ^ 0x29B1_467C);
        var floorOrder = Enumerable.Range(0, layout.Floors)
            .OrderBy(_ => layoutRandom.Next(1024))
            .ToArray();
        // Rooms with more than one unlocked entrance come first; within each group the order is
        // random.
        var preferredRooms = layout.Rooms
            .Where(room => room.Kind != MansionRoomKind.GuestLanding &&
                           !OutbuildingRules.IsOutdoors(room) &&
                           !HidingRules.IsPositionBlocked(State.House, room.Floor,
                               room.Center, allowServicePassage: false))
            .Select(room => (Room: room, Entrances: CountStandingEntrances(room)))
            .OrderByDescending(entry => entry.Entrances > 1)
                   .ThenBy(_ => layoutRandom.Next(1024))
            .ToArray();
        var mainSeal = preferredRooms.First(entry => entry.Room.Floor == floorOrder[0]).Room;
        var backupFloor = _config.SurvivalMissions
            ? null
            : SelectBackupCircuit(layout, mainSeal);
        var backupCircuitRoom = backupFloor is null
            ? null
            : EscapeRules.BackupCircuitRoom(
                State.House,
                State.House.FuseCircuits[backupFloor.Value]);
        var backupRoomId = backupCircuitRoom?.Id;
        // The second seal uses the second floor in floorOrder, or the only floor in a one-floor
        // house, and avoids the main seal room and the backup circuit room.
        var backupSeal = preferredRooms.First(entry =>
            entry.Room.Id != mainSeal.Id && entry.Room.Id != backupRoomId &&
            entry.Room.Floor == floorOrder[Math.Min(1, floorOrder.Length - 1)]).Room;
        State.Escape = new EscapeState
        {
            Seals = Array.AsReadOnly(new[]
            {
                new EscapeSeal { RoomId = mainSeal.Id, Floor = mainSeal.Floor, Position = mainSeal.Center },
                new EscapeSeal { RoomId = backupSeal.Id, Floor = backupSeal.Floor, Position = backupSeal.Center }
            }),
            ExitPosition = EscapeRules.ExitPosition(layout),
            BackupCircuitFloor = backupFloor
        };
        State.Escape.Shortcut = InstallEscapeShortcut();
    }
    /// <summary>
    /// The config can force backup power on or off; otherwise it is chosen one time in three. A
    /// navigation graph is also required.
    /// </summary>
    private int? SelectBackupCircuit(HouseLayout layout, MansionRoom mainSeal)
    {
        var random = new DeterministicRandom(layout.Seed ^ 0x460E_39A7);
        var preferredBackup = random.Next(3) == 0;
        if (!(_config.EscapeBackupPower ?? preferredBackup) ||
            HouseNavigation.ForHouse(State.House) is not { } navigation)
            return null;

        foreach (var circuit in State.House.FuseCircuits.Values
                     .OrderBy(_ => random.Next(1024)).ThenBy(circuit => circuit.Floor))
        {
            // In a multi-floor house the circuit on the main seal's floor is skipped so the backup
            // sits elsewhere.
            var room = layout.Floors > 1 && circuit.Floor == mainSeal.Floor
                ? null
                : EscapeRules.BackupCircuitRoom(State.House, circuit);
            if (room is null || room.Id == mainSeal.Id) continue;
            var approach = EscapeRules.BackupCircuitApproach(room, circuit);
            // The approach must be unblocked and reachable by a path from the origin on floor 0.
            if (!HidingRules.IsPositionBlocked(
                    State.House, circuit.Floor, approach) &&
                navigation.FindPath(Vector2.Zero, 0, approach, circuit.Floor) is not null)
                return circuit.Floor;
        }
        return null;
    }

    /// <summary>
    /// Probes one unit to either side of each unlocked door on the room's floor; a door counts if
    /// either probe lands in the room.
    /// </summary>
    private int CountStandingEntrances(MansionRoom room)
    {
        var entrances = 0;
        foreach (var door in State.House.Doors.Values
                     .Where(d => d.Floor == room.Floor && !d.IsLocked))
        {
            var across = door.Orientation == DoorOrientation.Horizontal
                ? Vector2.UnitY
                : Vector2.UnitX;
            if (room.Contains(door.Position + across) || room.Contains(door.Position - across))
                entrances++;
        }
        return entrances;
    }

    private bool TryBeginEscapeSeal(ActorState actor)
    {
        var seal = EscapeRules.FindReachableSeal(State, actor);
        if (seal is null) return false;
        // A seal already being channelled is reported as handled without restarting its timer.
        if (seal.InteractingActorId is not null) return true;
        seal.InteractingActorId = actor.Id;
        // Channel time is rounded up to whole ticks: 3 s at a FixedDelta of 1/30 gives 90 ticks.
        seal.CompleteAtTick = State.Tick + (int)MathF.Ceiling(EscapeRules.ChannelSeconds / _config.FixedDelta);
        Emit(IncidentKind.EscapeSealStarted, seal.Position, actor.Id, null, "A manor seal stirs.", seal.Floor);
        return true;
    }

    private Vector2 ConstrainObjectiveExit(ActorState actor, Vector2 destination)
    {
        if (State.House.Style == HouseStyle.Outbuildings) return destination;
        // Escape's locked exit takes precedence over the ritual's; once the exit is unlocked
        // nothing is clamped.
        var exitPosition = State.Escape is { ExitUnlocked: false } escape
                ? escape.ExitPosition
                : State.Ritual is { ExitUnlocked: false } ritual
                    ? ritual.ExitPosition
                    : ((Vector2?)null);
        // Only ground-floor moves within 1.05 units of the exit's y are held 0.34 units west of
        // it.
        if (exitPosition is not { } exit || actor.Floor != 0 || MathF.Abs(destination.Y - exit.Y) > 1.05f) return destination;
        if (destination.X > exit.X - 0.34f) destination.X = exit.X - 0.34f;
        return destination;
    }

    private void RecordEscapePowerRestored(FuseCircuitState circuit, ActorState actor)
    {
        var escape = State.Escape;
        if (State.Phase != RoundPhase.Hunting || escape is null || escape.BackupCircuitRestored ||
            escape.BackupCircuitFloor != circuit.Floor || !circuit.Powered) return;
        // Re-lighting the board after an existing seal lights is a safe resilience move. Only the
        // decisive power-then-seal order forfeits surprise.
        if (!escape.Seals.Any(seal => seal.IsBroken))
            Emit(IncidentKind.PowerRestored, circuit.Position, actor.Id, null,
                "The exit relay answers.", circuit.Floor);
        // Set even when no incident is emitted, so the restoration is recorded only once.
        escape.BackupCircuitRestored = true;
    }
}
