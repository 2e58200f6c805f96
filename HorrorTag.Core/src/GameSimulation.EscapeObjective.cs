/*
 * Runs the hunting-phase objectives and hazards of the round: seal channels that unlock the exit,
 * the escape check, a sealed shortcut door opened from both sides, final-act starts, flares,
 * collapsing floors with falling actors, the Doll's gaze lock and hide spots. Every method reads
 * and mutates the shared `State` and reports changes through `Emit`. Door changes that alter
 * routes bump `House.TopologyRevision`. `UpdateFloorCollapses` advances falling actors before it
 * opens new holes, so an actor dropped this tick starts its fall on the next tick. The shortcut's
 * arm and expiry fields are kept consistent by `TryUseEscapeShortcut` and `UpdateEscapeShortcut`
 * together.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    /// <summary>
    /// `exitWasUnlocked` is the caller's reading of `ExitUnlocked` before this tick. Comparing
    /// against it makes the exit-opened incident and channel clearing happen once, on the
    /// transition. `ExitUnlocked` is read again after each seal breaks, so its value can change
    /// inside the seal loop.
    /// </summary>
    private void UpdateEscapeObjective(bool exitWasUnlocked)
    {
        if (State.Phase != RoundPhase.Hunting || State.Escape is not { } escape)
        {
            return;
        }

        if (State.Mission is { } mission)
        {
            // Mission readiness is copied onto the escape state every hunting tick, so it follows
            // the mission as it changes.
            escape.MissionReady = mission.Ready;
        }

        if (escape.Shortcut is { } shortcut)
        {
            // The latch expiry is checked every tick even when nobody touches a handle. An armed
            // side therefore resets when its window runs out or its arming actor stops being a
            // hider.
            UpdateEscapeShortcut(shortcut);
        }

        if (!escape.ExitUnlocked)
        {
            foreach (var seal in escape.RequiredSeals)
            {
                // Only seals with an actor channeling them can progress.
                if (seal.InteractingActorId is not { } actorId)
                {
                    continue;
                }

                // A channel whose actor has left the game, or can no longer reach the seal, is
                // cancelled rather than paused.
                if (!State.Actors.TryGetValue(actorId, out var actor) ||
                    !EscapeRules.CanReachSeal(State, actor, seal))
                {
                    seal.ClearChannel();
                    continue;
                }

                // The channel keeps running until the tick reaches `CompleteAtTick`; the seal
                // breaks on that tick or the first one after it.
                if (State.Tick < seal.CompleteAtTick)
                {
                    continue;
                }

                seal.ClearChannel();
                // This is checked before `IsBroken` is set, so the "seal cracks" progress incident
                // fires only for the first seal broken, and not at all once the backup circuit is
                // restored.
                if (!escape.BackupCircuitRestored &&
                    !escape.Seals.Any(candidate => candidate.IsBroken))
                {
                    Emit(
                        IncidentKind.EscapeProgress,
                        seal.Position,
                        actorId,
                        null,
                        "A seal cracks through the manor.",
                        seal.Floor);
                }

                seal.IsBroken = true;
                if (!actor.IsBot)
                {
                    // Bots break seals without earning `ManorTasks` credit.
                    actor.ManorTasks++;
                }

                Emit(IncidentKind.EscapeSealBroken, seal.Position, actorId, null, "A manor seal breaks.", seal.Floor);
                // Once this break unlocks the exit, the other seals are not processed. Their
                // channels are wiped by `ClearChannels` below.
                if (escape.ExitUnlocked)
                {
                    break;
                }
            }
        }

        if (escape.ExitUnlocked && !exitWasUnlocked)
        {
            // The exit incident is placed on floor 0 and worded by house style: a hatch for
            // outbuildings, the entrance gallery otherwise.
            escape.ClearChannels();
            Emit(
                IncidentKind.EscapeExitOpened,
                escape.ExitPosition,
                null,
                null,
                State.House.Style == HouseStyle.Outbuildings
                    ? "The escape hatch unlocks."
                    : "The entrance gallery exit is open.",
                0);
        }

        if (!escape.ExitUnlocked)
        {
            return;
        }

        // An escaping hider must be able to act and not be hidden or mid-fall. Its vertical
        // position must be at most 0.2, so a jump over the exit does not count, and it must stand
        // at the exit.
        foreach (var actor in State.Actors.Values)
        {
            if (actor.Team != Team.Hider || !actor.CanAct || actor.HiddenSpotId is not null ||
                actor.IsInFallSequence || actor.VerticalPosition > 0.2f ||
                !EscapeRules.IsAtExit(escape, actor, State.House.Style))
            {
                continue;
            }

            // With a mission running, each qualifying hider is marked and the scan continues, so
            // several can escape on one tick. Without one, the first qualifying hider found ends
            // the round as a hider win.
            if (State.Mission is not null)
            {
                MarkMissionEscape(actor);
                continue;
            }

            escape.EscapedActorId = actor.Id;
            actor.Condition = ActorCondition.Escaped;
            EndRound(RoundPhase.HidersWon, "A hider escaped Blackwood Manor.");
            return;
        }
    }

    /// <summary>
    /// Chooses a door to seal as a shortcut and returns its state, or null when there is no layout,
    /// no navigation or no door qualifies. The door stays sealed and closed until both handles are
    /// used.
    /// </summary>
    private EscapeShortcutState? InstallEscapeShortcut()
    {
        var house = State.House;
        if (house.Layout is not { } layout ||
            HouseNavigation.ForHouse(house) is not { } navigation)
        {
            return null;
        }

        // The shuffle is seeded from the layout seed, so the same layout always yields the same
        // candidate order and therefore the same shortcut door.
        var random = new DeterministicRandom(layout.Seed ^ unchecked((int)0x82B70D25));
        foreach (var door in house.Doors.Values
                     .OrderBy(candidate => candidate.Floor)
                     .OrderBy(_ => random.NextUInt()))
        {
            // A candidate must be an ordinary working door and must not be a dome ring door, a
            // gallery bypass door or a managed passage. It must not stand on a protected point,
            // and no staircase end may be protected. Its two handles must exist and lie in
            // different rooms, with unprotected approaches. `AllRoomsConnected` must also accept
            // its id.
            if (door.IsLocked || door.IsBarricaded || door.HasFallen || door.IsSealed ||
                ObservatoryRules.IsDomeRingDoor(house, door) ||
                ProceduralMansionGenerator.IsGalleryBypassDoor(house, door) ||
                DoorInteractionRules.IsManagedPassage(house, door) ||
                EscapeRules.IsProtectedFloorPoint(State, door.Floor, door.Position) ||
                house.Staircases.Values.Any(
                    stair => EscapeRules.IsProtectedFloorPoint(State, stair.LowerFloor, stair.Position)) ||
                house.Staircases.Values.Any(
                    stair => EscapeRules.IsProtectedFloorPoint(State, stair.UpperFloor, stair.Position)) ||
                EscapeShortcutRules.GetHandle(
                    house,
                    door.Id,
                    EscapeShortcutSide.A) is not { } sideA ||
                EscapeShortcutRules.GetHandle(
                    house,
                    door.Id,
                    EscapeShortcutSide.B) is not { } sideB ||
                sideA.RoomId == sideB.RoomId ||
                EscapeRules.IsProtectedFloorPoint(State, sideA.Floor, sideA.Approach) ||
                EscapeRules.IsProtectedFloorPoint(State, sideB.Floor, sideB.Approach) ||
                !LivingHouseRules.AllRoomsConnected(house, door.Id))
            {
                continue;
            }

            // The door is trial-sealed and closed, then a path is searched between the two handle
            // approaches in that state. The original open flag is kept so a rejected trial can be
            // undone.
            var originalOpen = door.IsOpen;
            door.IsSealed = true;
            door.IsOpen = false;
            var path = navigation.FindPath(
                sideA.Approach,
                sideA.Floor,
                sideB.Approach,
                sideB.Floor);
            if (path is not null)
            {
                var distance = RouteLength(
                    navigation,
                    path,
                    sideA.Approach,
                    sideB.Approach);
                // Only a detour of 8 to 55 units is accepted. For example, approach-to-waypoint
                // legs of 3, 20 and 4 total 27 and qualify, while a 60-unit route is rejected and
                // the door is restored.
                if (distance is >= 8f and <= 55f)
                {
                    house.TopologyRevision++;
                    return new EscapeShortcutState { DoorId = door.Id };
                }
            }

            door.IsSealed = false;
            door.IsOpen = originalOpen;
        }

        return null;
    }

    /// <summary>
    /// Measures a route as straight segments from `start` through each waypoint to `destination`.
    /// Start (0,0), one waypoint (3,4) and destination (3,10) give 5 + 6 = 11. An empty path gives
    /// the direct distance.
    /// </summary>
    private static float RouteLength(
        HouseNavigation navigation,
        IReadOnlyList<int> path,
        Vector2 start,
        Vector2 destination)
    {
        var distance = 0f;
        var cursor = start;
        foreach (var waypointId in path)
        {
            var waypoint = navigation.GetWaypoint(waypointId);
            distance += Vector2.Distance(cursor, waypoint.Position);
            cursor = waypoint.Position;
        }

        return distance + Vector2.Distance(cursor, destination);
    }

    /// <summary>
    /// Handles a hider using a shortcut handle and returns true whenever a handle was reachable,
    /// even if nothing changed. Returns false when there is no unopened shortcut or no reachable
    /// handle. The first touch arms a side for `WindowSeconds`. A touch on the opposite side while
    /// it is armed opens the door. Touching the already armed side again changes nothing.
    /// </summary>
    private bool TryUseEscapeShortcut(ActorState actor)
    {
        if (State.Escape?.Shortcut is not { IsOpened: false } shortcut ||
            EscapeShortcutRules.FindReachableHandle(State, actor) is not { } handle)
        {
            return false;
        }

        // Expiry is settled first, so a stale arm cannot be completed. It also guarantees the
        // arming actor still exists when it is looked up below.
        UpdateEscapeShortcut(shortcut);
        if (shortcut.ArmedSide is not { } armedSide)
        {
            shortcut.ArmedSide = handle.Side;
            shortcut.ArmedBy = actor.Id;
            shortcut.ExpiresAtTick = DeadlineAfter(EscapeShortcutRules.WindowSeconds);
            Emit(
                IncidentKind.EscapeShortcutChanged,
                handle.Position,
                actor.Id,
                null,
                "One shortcut handle is armed.",
                handle.Floor);
        }
        else if (armedSide != handle.Side)
        {
            var door = State.House.Doors[shortcut.DoorId];
            // `ArmedBy` is always set together with `ArmedSide`, so it has a value whenever a side
            // is armed.
            var armedActor = State.Actors[shortcut.ArmedBy!.Value];
            if (!actor.IsBot)
            {
                actor.ManorTasks++;
            }

            // One actor can work both sides, but it is credited only once. Each non-bot
            // participant gets one task.
            if (armedActor.Id != actor.Id && !armedActor.IsBot)
            {
                armedActor.ManorTasks++;
            }

            shortcut.ClearPrime();
            shortcut.IsOpened = true;
            door.IsSealed = false;
            door.IsOpen = true;
            // Unsealing and opening the door changes connectivity, so the topology revision is
            // bumped just as it was when the shortcut was installed.
            State.House.TopologyRevision++;
            Emit(
                IncidentKind.EscapeShortcutChanged,
                door.Position,
                actor.Id,
                null,
                "The shortcut swings open.",
                door.Floor);
        }

        return true;
    }

    /// <summary>
    /// Leaves the latch alone unless it is armed and has expired, or its arming actor is gone or no
    /// longer a hider. A reset clears the arm and announces it at the handle that had been armed,
    /// when that handle still resolves.
    /// </summary>
    private void UpdateEscapeShortcut(EscapeShortcutState shortcut)
    {
        if (shortcut.ArmedBy is not { } actorId ||
            (shortcut.ExpiresAtTick > State.Tick &&
             State.Actors.TryGetValue(actorId, out var actor) &&
             actor.Team == Team.Hider))
        {
            return;
        }

        var side = shortcut.ArmedSide!.Value;
        shortcut.ClearPrime();
        if (EscapeShortcutRules.GetHandle(State.House, shortcut.DoorId, side) is { } handle)
        {
            Emit(
                IncidentKind.EscapeShortcutChanged,
                handle.Position,
                null,
                null,
                "The shortcut latch resets.",
                handle.Floor);
        }
    }

    private void UpdateFinalAct()
    {
        // `ReadyStage` returns the stage that begins now, or None. The start tick is recorded, and
        // the stage name is sent as the incident detail.
        var stage = FinalActRules.ReadyStage(
            State,
            _config.RoundTimeSeconds);
        if (stage == FinalActStage.None)
        {
            return;
        }

        State.FinalActStartedAtTick = State.Tick;
        switch (stage)
        {
            case FinalActStage.TagDawn:
                Emit(IncidentKind.FinalActBegan, Vector2.Zero, null, null, nameof(FinalActStage.TagDawn), 0);
                break;
            case FinalActStage.EscapeRun:
                Emit(
                    IncidentKind.FinalActBegan,
                    State.Escape!.ExitPosition,
                    null,
                    null,
                    nameof(FinalActStage.EscapeRun),
                    0);
                break;
            case FinalActStage.RitualCircle:
            {
                var ritual = State.Ritual!;
                var circle = ritual.ActiveCircle!.Value;
                // Under the versus passage schedule, the ritual ignition does not shift any
                // passage.
                if (!UsesVersusPassageSchedule)
                {
                    ShiftAtRitualIgnition(ritual);
                }

                Emit(
                    IncidentKind.FinalActBegan,
                    circle.Position,
                    null,
                    null,
                    nameof(FinalActStage.RitualCircle),
                    circle.Floor);
                break;
            }
        }
    }

    /// <summary>
    /// Tries to move one passage when the ritual ignites, seeded by the layout seed (0 without a
    /// layout) XOR the current tick. Only doors allowed by `CanMoveRitualPassage` are candidates.
    /// The shift is accepted only if the active haunting keeps its route and every ritual route
    /// still exists. Without navigation, nothing shifts.
    /// </summary>
    private void ShiftAtRitualIgnition(RitualState ritual)
    {
        var navigation = HouseNavigation.ForHouse(State.House);
        if (navigation is null)
        {
            return;
        }

        LivingHouseRules.TryShiftPassage(
            State,
            (State.House.Layout?.Seed ?? 0) ^ State.Tick,
            door => FinalActRules.CanMoveRitualPassage(door, ritual),
            () => SupportsHauntingRoute(State) &&
                  KeepsRitualRoutes(navigation, ritual));
    }

    /// <summary>
    /// Requires paths from the ritual anchor to the exit on floor 0, from the alternate circle (if
    /// any) to the exit, and from the exit to every relic spawn. With no relics, the last check
    /// passes.
    /// </summary>
    private static bool KeepsRitualRoutes(
        HouseNavigation navigation,
        RitualState ritual)
    {
        if (navigation.FindPath(
                ritual.AnchorPosition,
                ritual.AnchorFloor,
                ritual.ExitPosition,
                0) is null)
        {
            return false;
        }

        if (ritual.AlternateCircle is { } alternate &&
            navigation.FindPath(
                alternate.Position,
                alternate.Floor,
                ritual.ExitPosition,
                0) is null)
        {
            return false;
        }

        return ritual.Relics.All(relic =>
            navigation.FindPath(
                ritual.ExitPosition,
                0,
                relic.SpawnPosition,
                relic.SpawnFloor) is not null);
    }

    /// <summary>
    /// Only hauntings that depend on placement are checked. A threshold pursuit needs its route, a
    /// blackout figure needs its placement, and a footstep aftermath needs its placement only until
    /// it reaches the impact time. No haunting, or any other kind, passes.
    /// </summary>
    private static bool SupportsHauntingRoute(GameState state)
    {
        return state.HorrorDirector.ActiveHaunting switch
        {
            { Kind: HauntingKind.ThresholdPursuit } pursuit =>
                ThresholdPursuitRules.TryGetRoute(
                    state.House,
                    pursuit.PropId,
                    pursuit.Floor,
                    pursuit.Position) is not null,
            { Kind: HauntingKind.BlackoutFigure } blackout =>
                ThresholdApparitionPlacement.ResolveBlackout(
                    state.House,
                    blackout.PropId,
                    blackout.Position,
                    blackout.Floor) is not null,
            { Kind: HauntingKind.FootstepAftermath } aftermath when aftermath.Elapsed < StagedScareRules.AftermathImpact =>
                ThresholdApparitionPlacement.ResolveAftermath(
                    state.House,
                    aftermath.PropId,
                    aftermath.Position,
                    aftermath.Floor) is not null,
            _ => true
        };
    }

    private void ExpireFlares()
    {
        // Using `<=` removes a flare on the tick its expiry is reached.
        State.Flares.RemoveAll(flare => flare.ExpiresAtTick <= State.Tick);
    }

    /// <summary>
    /// Each actor gets one flare, thrown only while not hidden and only while fewer than
    /// `MaximumActive` flares burn. The target is projected from the aim with a range argument of
    /// 5. It is refused if it lands within collapse radius of an open hole on the thrower's floor.
    /// </summary>
    private bool ThrowFlare(ActorState actor, Vector2 aim)
    {
        if (actor.FlareSpent || actor.HiddenSpotId is not null || State.Flares.Count >= FlareRules.MaximumActive ||
            FindProjectedSoundPosition(actor, aim, 5f) is not { } target ||
            State.House.FloorCollapses.Values.Any(collapse =>
                collapse.Stage == FloorCollapseStage.Open &&
                collapse.Cell.Floor == actor.Floor &&
                Vector2.DistanceSquared(collapse.Cell.Center, target) <= FloorCollapseState.Radius * FloorCollapseState.Radius))
        {
            return false;
        }

        // Takes the smallest free id in 1..MaximumActive; with active ids {1,3}, the new flare
        // gets 2. The count check above leaves at least one id free.
        var id = Enumerable.Range(1, FlareRules.MaximumActive).First(candidate =>
            State.Flares.All(flare => flare.Id != candidate));
        var flare = new FlareState(id, actor.Floor, target, DeadlineAfter(FlareRules.BurnSeconds), actor.Appearance.FlareHue);
        State.Flares.Add(flare);
        actor.FlareSpent = true;

        var blindedUntil = DeadlineAfter(FlareRules.BlindSeconds);
        // Every actor is tested, not only seekers; `CanBlind` decides who is affected. `Math.Max`
        // keeps a longer blind that is already running from being shortened.
        foreach (var seeker in State.Actors.Values)
        {
            if (FlareRules.CanBlind(State.House, flare, seeker))
            {
                seeker.BlindedUntilTick = Math.Max(seeker.BlindedUntilTick, blindedUntil);
            }
        }

        Emit(IncidentKind.FlareIgnited, target, actor.Id, null, "A flare ignited.", actor.Floor);
        return true;
    }

    /// <summary>
    /// Starts a collapse under a hider standing on an upper floor, keyed by the rounded cell. The
    /// new collapse starts at the default stage of `FloorCollapseState` and is advanced by
    /// `UpdateFloorCollapses`. The trigger's fear rises by 4, capped at 100, and the creak incident
    /// names the actor as its target.
    /// </summary>
    public bool TryStartFloorCollapse(Guid actorId)
    {
        if (State.Phase != RoundPhase.Hunting ||
            !State.Actors.TryGetValue(actorId, out var actor) ||
            !CanStartFloorCollapse(actor))
        {
            return false;
        }

        var cell = ToFloorCell(actor);
        State.House.FloorCollapses.Add(cell, new FloorCollapseState
        {
            Cell = cell,
            TriggerActorId = actor.Id
        });
        actor.Fear = MathF.Min(100f, actor.Fear + 4f);
        Emit(
            IncidentKind.FloorCreak,
            cell.Center,
            null,
            actor.Id,
            "The floorboards bend beneath your feet.");
        return true;
    }

    private bool CanStartFloorCollapse(ActorState actor)
    {
        // The actor must be a hider on floor 1 or higher, so there is a floor below to fall to. It
        // must not be hidden, must be standing still on the ground (vertical position and velocity
        // finite and within 0.01), and the house must still have room below `MaxFloorCollapses`.
        if (actor.Team != Team.Hider || !actor.CanAct || actor.Floor <= 0 ||
            actor.HiddenSpotId is not null ||
            !float.IsFinite(actor.VerticalPosition) ||
            !float.IsFinite(actor.VerticalVelocity) ||
            Math.Abs(actor.VerticalPosition) > 0.01f ||
            Math.Abs(actor.VerticalVelocity) > 0.01f ||
            State.House.FloorCollapses.Count >= MaxFloorCollapses)
        {
            return false;
        }

        var cell = ToFloorCell(actor);
        // The cell must be new and must not be a protected wraith landing. Neither the actor nor
        // the cell centre may be inside a wall, and the actor must be at least 1 unit inside the
        // house edges.
        if (State.House.FloorCollapses.ContainsKey(cell) ||
            WraithClingRules.ProtectsLanding(State, cell.Floor, cell.Center) ||
            HouseGeometry.IsInsideWall(State.House, actor.Floor, actor.Position) ||
            HouseGeometry.IsInsideWall(State.House, cell.Floor, cell.Center) ||
            Math.Abs(actor.Position.X) > _config.HouseWidth / 2f - 1f ||
            Math.Abs(actor.Position.Y) > _config.HouseHeight / 2f - 1f)
        {
            return false;
        }

        // Collapses need spacing: any existing one within one floor and closer than 2 units
        // (squared distance 4) blocks the new one. An existing cell (3,4) on floor 2 blocks (4,5)
        // on floor 3, since 1 + 1 = 2 < 4.
        if (State.House.FloorCollapses.Keys.Any(existing =>
                Math.Abs(existing.Floor - cell.Floor) <= 1 &&
                Vector2.DistanceSquared(existing.Center, cell.Center) < 4f))
        {
            return false;
        }

        // Both the floor that opens and the floor below, where actors land, must be clear of
        // objective and ritual protection, walls within the hole radius, doors, staircases and
        // furniture.
        for (var floor = actor.Floor - 1; floor <= actor.Floor; floor++)
        {
            if (EscapeRules.IsProtectedFloorPoint(State, floor, cell.Center) ||
                RitualRules.IsProtectedFloorPoint(State, floor, cell.Center) ||
                HouseGeometry.IsInsideWall(State.House, floor, cell.Center, FloorCollapseState.Radius) ||
                State.House.Doors.Values.Any(
                    door => door.Floor == floor &&
                            Vector2.Distance(door.Position, cell.Center) < FixtureClearance) ||
                State.House.Staircases.Values.Any(
                    stair => stair.Connects(floor) && stair.Contains(cell.Center, StairClearanceX, StairClearanceY)) ||
                HidingRules.OverlapsFurniture(State.House, floor, cell.Center, FloorCollapseState.Radius))
            {
                return false;
            }
        }

        return true;
    }

    private void UpdateFloorCollapses()
    {
        // Actors already falling advance before any new falls begin, so those dropped this tick
        // are not advanced until the next tick.
        AdvanceFallingActors();

        foreach (var collapse in State.House.FloorCollapses.Values)
        {
            if (collapse.Stage != FloorCollapseStage.Open)
            {
                // Each tick adds FixedDelta / max(FixedDelta, duration). With a 0.05 s tick and
                // 1.5 s of bending, that is 1/30, so the stage lasts 30 ticks. A zero or tiny
                // duration completes in one tick.
                var duration = collapse.Stage switch
                {
                    FloorCollapseStage.Bending => _config.FloorBendSeconds,
                    FloorCollapseStage.Cracking => _config.FloorCrackSeconds,
                    FloorCollapseStage.Breaking => _config.FloorBreakSeconds,
                    _ => _config.FixedDelta
                };
                collapse.StageProgress = Math.Clamp(
                    collapse.StageProgress + _config.FixedDelta / MathF.Max(_config.FixedDelta, duration),
                    0f,
                    1f);
                if (collapse.StageProgress >= 1f)
                {
                    AdvanceCollapseStage(collapse);
                }
            }

            // Breaking and open holes swallow actors on every tick, so anyone walking onto one
            // later still falls.
            if (collapse.Stage is FloorCollapseStage.Breaking or FloorCollapseStage.Open)
            {
                BeginFallsAt(collapse);
            }
        }
    }

    /// <summary>
    /// Steps a collapse through Bending, Cracking, Breaking and Open. Progress restarts at 0 for
    /// each timed stage and stays pinned at 1 once open. Open has no next stage, and
    /// `UpdateFloorCollapses` never advances it.
    /// </summary>
    private void AdvanceCollapseStage(FloorCollapseState collapse)
    {
        switch (collapse.Stage)
        {
            case FloorCollapseStage.Bending:
                collapse.Stage = FloorCollapseStage.Cracking;
                collapse.StageProgress = 0f;
                Emit(
                    IncidentKind.FloorCreak,
                    collapse.Cell.Center,
                    null,
                    collapse.TriggerActorId,
                    "Cracks race through the straining floorboards.");
                break;
            case FloorCollapseStage.Cracking:
                collapse.Stage = FloorCollapseStage.Breaking;
                collapse.StageProgress = 0f;
                Emit(
                    IncidentKind.FloorCollapsed,
                    collapse.Cell.Center,
                    null,
                    collapse.TriggerActorId,
                    "The floor tears open.");
                break;
            case FloorCollapseStage.Breaking:
                collapse.Stage = FloorCollapseStage.Open;
                collapse.StageProgress = 1f;
                break;
        }
    }

    private void BeginFallsAt(FloorCollapseState collapse)
    {
        foreach (var actor in State.Actors.Values)
        {
            // Skips actors on another floor, on the ground floor, or already falling, stunned or
            // recovering from a tag. It also skips actors in a fall sequence, above 0.05
            // vertically, or outside the hole radius.
            if (actor.Floor != collapse.Cell.Floor ||
                actor.Floor <= 0 ||
                actor.Condition is ActorCondition.Falling or ActorCondition.Stunned or
                    ActorCondition.RecoveringFromTag ||
                actor.IsInFallSequence ||
                actor.VerticalPosition > 0.05f ||
                Vector2.DistanceSquared(actor.Position, collapse.Cell.Center) > FloorCollapseState.Radius * FloorCollapseState.Radius)
            {
                continue;
            }

            // Carried relics and props are dropped before the floor index changes, so they stay on
            // the floor above.
            DropRitualRelic(actor);
            DropHeldLooseProp(actor);
            actor.Floor--;
            actor.Condition = ActorCondition.Falling;
            actor.ConditionTimer = 0f;
            actor.FallProgress = 0f;
            actor.HiddenSpotId = null;
            actor.StillTime = 0f;
            actor.IsCrouching = false;
            actor.IsSprinting = false;
            actor.VerticalPosition = 0f;
            actor.VerticalVelocity = 0f;
            actor.Noise = 3f;
            if (actor.Team == Team.Hider)
            {
                // Only hiders gain fear from falling: 14 points, capped at 100.
                actor.Fear = MathF.Min(100f, actor.Fear + 14f);
            }
        }
    }

    /// <summary>
    /// A fall lasts `FloorBreakSeconds`, guarded the same way as stage timing. On landing, the
    /// actor is stunned for `FloorRecoverySeconds`, but never less than one tick. The landing
    /// message shows the floor one-based, so floor index 0 reads "floor 1".
    /// </summary>
    private void AdvanceFallingActors()
    {
        foreach (var actor in State.Actors.Values.Where(candidate =>
                     candidate.Condition == ActorCondition.Falling))
        {
            actor.FallProgress = Math.Clamp(
                actor.FallProgress + _config.FixedDelta /
                    MathF.Max(_config.FixedDelta, _config.FloorBreakSeconds),
                0f,
                1f);
            if (actor.FallProgress < 1f)
            {
                continue;
            }

            actor.Condition = ActorCondition.Stunned;
            actor.ConditionTimer = MathF.Max(
                _config.FixedDelta,
                _config.FloorRecoverySeconds);
            actor.Noise = 3f;
            Emit(
                IncidentKind.FloorChanged,
                actor.Position,
                actor.Id,
                actor.Id,
                $"{actor.DisplayName} crashes onto floor {actor.Floor + 1}.",
                actor.Floor);
        }
    }

    private static FloorCell ToFloorCell(ActorState actor)
    {
        // `MathF.Round` rounds halves to even by default, so x = 2.5 maps to cell 2 and x = 3.5 to
        // cell 4.
        return new FloorCell(
            actor.Floor,
            (int)MathF.Round(actor.Position.X),
            (int)MathF.Round(actor.Position.Y));
    }

    /// <summary>
    /// Locks the hider found along the hunter's aim. The slowdown becomes ready after the warning
    /// time and the lock ends after warning plus hold; with 1 s and 3 s, those are 1 s and 4 s from
    /// now. Returns false when no target is found.
    /// </summary>
    private bool CastGazeLockSignature(ActorState hunter, Vector2 aim)
    {
        if (GazeLockRules.FindTarget(State, hunter, aim) is not { } target)
        {
            return false;
        }

        target.GazeLockSourceId = hunter.Id;
        target.GazeLockReadyTick = DeadlineAfter(GazeLockRules.WarningSeconds);
        target.GazeLockUntilTick = DeadlineAfter(GazeLockRules.WarningSeconds + GazeLockRules.HoldSeconds);
        Emit(
            IncidentKind.GazeLockChanged,
            target.Position,
            hunter.Id,
            target.Id,
            "The Doll has caught your eye. Look away.",
            target.Floor);
        return true;
    }

    private void UpdateGazeLocks()
    {
        // This matches the ready tick stored by a lock cast on the current tick. Such a fresh lock
        // cannot be broken by a coordinated counter on the tick it starts.
        var readyTick = DeadlineAfter(GazeLockRules.WarningSeconds);
        foreach (var hider in State.Actors.Values)
        {
            if (hider.GazeLockSourceId is not { } sourceId)
            {
                continue;
            }

            // A lock past its end, or one `CanMaintain` rejects, is released with the default
            // message.
            if (hider.GazeLockUntilTick <= State.Tick ||
                !GazeLockRules.CanMaintain(State, hider))
            {
                ReleaseGazeLock(hider);
                continue;
            }

            if (hider.GazeLockReadyTick != readyTick &&
                GazeLockRules.HasCoordinatedCounter(
                    State,
                    hider,
                    State.Actors[sourceId]))
            {
                ReleaseGazeLock(
                    hider,
                    detail: "Two survivors break the Doll's gaze.");
                continue;
            }

            // Exact equality means the slowdown warning fires once, on the ready tick.
            if (hider.GazeLockReadyTick == State.Tick)
            {
                Emit(
                    IncidentKind.GazeLockChanged,
                    hider.Position,
                    sourceId,
                    hider.Id,
                    "The Doll's stare slows you. Look away.",
                    hider.Floor);
            }
        }
    }

    /// <summary>
    /// Does nothing for a hider without a lock. Otherwise it clears the source and both ticks
    /// together and, unless `announce` is false, reports the release with the given detail.
    /// </summary>
    private void ReleaseGazeLock(
        ActorState hider,
        bool announce = true,
        string detail = "The Doll's grip breaks.")
    {
        if (hider.GazeLockSourceId is not { } sourceId)
        {
            return;
        }

        hider.GazeLockSourceId = null;
        hider.GazeLockReadyTick = 0;
        hider.GazeLockUntilTick = 0;
        if (announce)
        {
            Emit(
                IncidentKind.GazeLockChanged,
                hider.Position,
                sourceId,
                hider.Id,
                detail,
                hider.Floor);
        }
    }

    private bool TryEnterHideSpot(ActorState actor)
    {
        // Only a hider who is not already hidden and not above the ground can hide.
        if (actor.Team != Team.Hider || actor.HiddenSpotId is not null ||
            actor.VerticalPosition > 0f)
        {
            return false;
        }

        var spot = HidingRules.FindEnterableSpot(State, actor);
        // The spot's hidden position must be free of blockers other than the spot itself and must
        // have room for the actor. It must also lie within the house bounds, inset by the actor
        // radius.
        if (spot is null ||
            HidingRules.IsPositionBlocked(State.House, spot.Floor, spot.HiddenPosition, spot.Id) ||
            !HidingRules.HasActorClearance(State, actor, spot.Floor, spot.HiddenPosition) ||
            Math.Abs(spot.HiddenPosition.X) > _config.HouseWidth * 0.5f - HidingRules.ActorRadius ||
            Math.Abs(spot.HiddenPosition.Y) > _config.HouseHeight * 0.5f - HidingRules.ActorRadius)
        {
            return false;
        }

        DropHeldLooseProp(actor);
        actor.HiddenSpotId = spot.Id;
        actor.HideStreakTicks = 0;
        actor.ClearDoorPuzzle();
        // The actor takes the spot's floor and hidden position directly. It is silenced, its
        // motion flags are cleared and its flashlight is switched off, while the incident is
        // placed at the spot's interaction position.
        actor.Floor = spot.Floor;

        actor.Position = spot.HiddenPosition;
        actor.Noise = 0f;
        actor.StillTime = 0f;
        actor.VerticalPosition = 0f;
        actor.VerticalVelocity = 0f;
        actor.IsCrouching = false;
        actor.IsSprinting = false;
        actor.FlashlightOn = false;
        Emit(
            IncidentKind.HideStateChanged,
            spot.InteractionPosition,
            actor.Id,
            null,
            $"Hidden {spot.Label}.",
            spot.Floor);
        return true;
    }
}
