/*
 * Sets up the listening drill and the benchmark scenarios for the game root. For the drill,
 * ListeningCuePosition builds a fixed-seed lodge or observatory world once and caches it. It then
 * picks an ear point and a sound source for each cue, and door cues change a door's opening,
 * keeping the old value in fields. For the benchmark, LoadBenchmarkScenarioAsync runs
 * BeginBenchmarkScenario, which clears the per-run counters, builds a simulation and places the
 * actors for the scenario. While sampling runs, UpdateBenchmarkInput and BenchmarkCommands steer
 * the local player, RecordBenchmarkIncident queues named events, and RecordBenchmarkEventFrames
 * stamps those events with frame times.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Outdoor, left, right and direction cues use the lodge world, and every other cue uses the
    /// observatory. Both worlds are built on first use and then reused, so changes a cue makes to a
    /// door stay in the cached world.
    /// </summary>
    ListeningPosition ListeningCuePosition(ListeningCue cue)
    {
        if (cue is ListeningCue.Outdoors or ListeningCue.Left or ListeningCue.Right || IsListeningDirection(cue))
        {
            _listeningLodge ??= ListeningWorld(HouseStyle.HuntingLodge);
            // Takes the first ground-floor room whose outdoor status equals "cue is Outdoors", so
            // Left, Right and direction cues get an indoor room. First throws if no such room
            // exists.
            var room = _listeningLodge.House.Layout.Rooms.First(item => item.Floor == 0 && OutbuildingRules.IsOutdoors(item) == (cue == ListeningCue.Outdoors));
            // Only Left puts the source on the -X side, and all other cues in this branch put it
            // one unit toward +X from the room centre.
            var direction = cue == ListeningCue.Left ? -Vector2.UnitX : Vector2.UnitX;
            return new ListeningPosition(_listeningLodge, room.Center, 0, room.Center + direction, 0);
        }

        _listeningObservatory ??= ListeningWorld(HouseStyle.Observatory);
        var state = _listeningObservatory;
        if (cue is ListeningCue.OpenDoor or ListeningCue.ClosedDoor or ListeningCue.AjarDoor)
        {
            var (door, ear, source) = ListeningDoor(state.House);
            // The chosen door and its previous opening are kept in fields before the opening is
            // overwritten for this cue.
            _listeningChangedDoor = door;
            _listeningDoorOpening = door.Opening;
            door.Opening = cue == ListeningCue.OpenDoor ? DoorOpening.Open :
                cue == ListeningCue.AjarDoor ? DoorOpening.Ajar : DoorOpening.Closed;
            return new ListeningPosition(state, ear, door.Floor, source, door.Floor);
        }

        // The staircase with the lowest Id is the reference for the stairwell and floor cues.
        var stairs = state.House.Staircases.Values.OrderBy(stair => stair.Id).First();
        var lower = StairSoundLanding(stairs, stairs.LowerFloor);
        var upper = StairSoundLanding(stairs, stairs.UpperFloor);
        // The ear sits 1.2 units past the lower landing, on the side away from the upper landing.
        // For example, lower (0,0) and upper (0,4) give a direction of (0,-1) and an ear at
        // (0,-1.2), with the source on the upper landing.
        if (cue == ListeningCue.Stairwell)
            return new ListeningPosition(state, lower + Vector2.Normalize(lower - upper) * 1.2f, stairs.LowerFloor,
                upper, stairs.UpperFloor);
        // Gathers the landings on the reference lower floor for every staircase that reaches that
        // floor.
        var landings = state.House.Staircases.Values.Where(stair => stair.Connects(stairs.LowerFloor))
            .Select(stair => StairSoundLanding(stair, stairs.LowerFloor)).ToArray();
        // Only lower-floor rooms with a room above the same centre qualify. The chosen room is the
        // one whose nearest landing is farthest away, which keeps stair sound out of the test.
        var farthest = state.House.Layout.Rooms.Where(room => room.Floor == stairs.LowerFloor &&
            HouseGeometry.FindRoom(state.House, stairs.UpperFloor, room.Center) != null)
            .OrderByDescending(room => landings.Min(landing => Vector2.DistanceSquared(room.Center, landing))).First();
        // Cues other than ThroughFloor place the source 1.25 units toward +X on the same floor.
        // ThroughFloor places it straight above the ear, on the upper floor.
        if (cue != ListeningCue.ThroughFloor)
            return new ListeningPosition(state, farthest.Center, stairs.LowerFloor, farthest.Center + Vector2.UnitX * 1.25f,
                stairs.LowerFloor);
        return new ListeningPosition(state, farthest.Center, stairs.LowerFloor, farthest.Center, stairs.UpperFloor);
    }

    /// <summary>
    /// Uses the fixed ListeningSeed with procedural generation, so every build with the same style
    /// yields the same two-floor house in the Hunting phase.
    /// </summary>
    static GameState ListeningWorld(HouseStyle style) => new()
    {
        House = HouseFactory.Create(new GameConfig
        {
            MatchMode = MatchMode.Case,
            Style = style,
            Seed = ListeningSeed,
            ProceduralHouses = true,
            MansionFloors = 2,
            HouseWidth = 40,
            HouseHeight = 28
        }),
        MatchMode = MatchMode.Case,
        Phase = RoundPhase.Hunting
    };

    /// <summary>
    /// Each call makes a new Guid, so repeated calls never share an actor id.
    /// </summary>
    static ActorState ListeningActor(Vector2 point, int floor) => new()
    {
        Id = Guid.NewGuid(),
        DisplayName = "Listening drill",
        Position = point,
        Floor = floor,
        Team = Team.Hider,
        Kind = ActorKind.Human
    };

    /// <summary>
    /// Tries the doors in Id order and returns the first one that can show all three acoustic
    /// boundaries. Fallen and sealed doors are skipped.
    /// </summary>
    static (DoorState Door, Vector2 Ear, Vector2 Source) ListeningDoor(HouseState house)
    {
        foreach (var door in house.Doors.Values.OrderBy(door => door.Id))
        {
            if (door.HasFallen || door.IsSealed) continue;
            var normal = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
            var along = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitX : Vector2.UnitY;
            // The test point moves half a unit along the door, to one side or the other depending
            // on whether the Id is even or odd. The ear and the source then sit 1.5 units out on
            // opposite sides along the normal.
            var midpoint = door.Position + along * (door.Id % 2 == 0 ? -0.5f : 0.5f);
            var ear = midpoint - normal * 1.5f;
            var source = midpoint + normal * 1.5f;
            var original = door.Opening;
            var canTest = new[] {
                (DoorOpening.Open, AcousticBoundary.Open),
                (DoorOpening.Ajar, AcousticBoundary.AjarDoor),
                (DoorOpening.Closed, AcousticBoundary.Door)
            }.All(pair => {
                door.Opening = pair.Item1;
                return AcousticRules.Propagation(house, door.Floor, ear, door.Floor, source, 29).Boundary == pair.Item2;
            });
            // The door's opening is put back whether or not the test passed.
            door.Opening = original;
            if (canTest) return (door, ear, source);
        }
        throw new InvalidOperationException("The Listening Drill seed has no comparable door.");
    }

    void BuildBenchmarkInterface(CanvasLayer layer)
    {
        // The button closes the settings panel before starting a benchmark run.
        OnlineButton(_settingsPanel, "RUN BENCHMARK", new global::Godot.Vector2(554, 682), new global::Godot.Vector2(170, 30f), () => {
            CloseSettings();
            RunBenchmark(false);
        });
        _benchmarkStatus = CreateHudLabel(layer, new global::Godot.Vector2(26, 675), new global::Godot.Vector2(1150, 28), 16, new Color("#efdfb8"));
        _benchmarkStatus.Hide();
    }

    /// <summary>
    /// Returns the milliseconds spent loading the scenario plus one drawn frame. With
    /// holdForSamples set, physics processing is turned off here and is not turned back on in this
    /// method.
    /// </summary>
    async Task<double> LoadBenchmarkScenarioAsync(BenchmarkScenario scenario, bool holdForSamples = false)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        if (holdForSamples) SetPhysicsProcess(false);
        await RunLocalMatchLoadingAsync(() => BeginBenchmarkScenario(scenario));
        // Draw one frame without recording it so the next sample begins after
        // renderer/font/world-mesh work rather than inheriting it.
        if (DisplayServer.GetName() != "headless")
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        // Lets the round driver observe the freshly loaded state before any sample is taken.
        if (holdForSamples && _benchmarkRound is { } round && _simulation is { } simulation)
            round.Observe(simulation.State, false);
        return System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;
    }

    void BeginBenchmarkScenario(BenchmarkScenario scenario)
    {
        // All per-run counters, flags and event lists are cleared first, so nothing carries over
        // from an earlier scenario, including a full-round one.
        _benchmarkScenario = scenario;
        _benchmarkFlights = _benchmarkIncidents = _benchmarkDoorCrossings = 0;
        _benchmarkInjectedAttack = false;
        _benchmarkPassageDoor = null;
        _benchmarkPassageStarted = _benchmarkPassageRecorded = false;
        _benchmarkPendingEvents.Clear(); _benchmarkEvents.Clear(); _benchmarkNextFrameEventIndex = 0;
        _benchmarkRound = null;
        _benchmarkStair = null;
        _benchmarkDoor = null;
        if (scenario.FullRound)
        {
            BeginBenchmarkFullRound(scenario);
            return;
        }
        var tagMode = scenario.Mode == MatchMode.Tag;
        var observatory = scenario.Style == HouseStyle.Observatory;
        _simulation = new GameSimulation(new GameConfig
        {
            Seed = scenario.Seed,
            Style = scenario.Style,
            MatchMode = scenario.Mode,
            ProceduralHouses = true,
            MansionFloors = 3,
            HouseWidth = 40,
            HouseHeight = 28,
            HidingTimeSeconds = 0,
            RoundTimeSeconds = observatory ? 59 : 720
        });
        // The fixed ids 1 and 2 let later code find the hider and the hunter without keeping
        // references, as BenchmarkCommands does for the hunter.
        var hider = _simulation.AddActor("Benchmark hider", Team.Hider, false, AiDifficulty.Hard,
            default, BenchmarkActorId(1), default);
        var hunter = _simulation.AddActor("Benchmark hunter", Team.Haunted, !scenario.FirstAttack, AiDifficulty.Nightmare,
            scenario.Mode == MatchMode.Case ? CaseMapRules.Hunter(scenario.Style) : HunterArchetype.Wraith,
            BenchmarkActorId(2), default);
        // Tag mode adds actors 3 to 8, with 3 to 6 as hiders and 7 and 8 as haunted. The archetype
        // is index % 5, so 3 gets 3, 5 gets 0 and 8 gets 3.
        if (tagMode) for (var index = 3; index <= 8; index++)
            _simulation.AddActor($"Benchmark {index}", index <= 6 ? Team.Hider : Team.Haunted, true, AiDifficulty.Nightmare,
                (HunterArchetype)(index % 5), BenchmarkActorId(index), default);
        var state = _simulation.State;
        // Setup takes the first of these that applies, in this order: door traversal, passage
        // shift, ritual, first attack, then stair running.
        if (scenario.DoorTraversal)
        {
            SetUpBenchmarkDoor(state, hider, hunter);
        }
        else if (scenario.PassageShift)
        {
            SetUpBenchmarkPassage(state, hider, hunter);
        }
        else if (state.Ritual is { } ritual)
        {
            // Marking every relic delivered and committing the Gallery circle when an alternate
            // exists puts the ritual straight into its final stage.
            foreach (var relic in ritual.Relics) relic.Delivered = true;
            if (ritual.AlternateCircle.HasValue) ritual.CommittedCircle = RitualCircleChoice.Gallery;
            hider.Floor = ritual.AnchorFloor;
            hider.Position = ritual.AnchorPosition + new Vector2(-1.7f, 0);
            hider.Facing = Vector2.UnitX;
            foreach (var survivor in state.Actors.Values.Where(actor => actor.Team == Team.Hider && actor.Id != hider.Id))
            {
                survivor.Floor = ritual.AnchorFloor;
                survivor.Position = ritual.AnchorPosition;
            }
        }
        else if (scenario.FirstAttack)
        {
            if (scenario.Mode == MatchMode.Case)
            {
                SetUpBenchmarkCaseAttack(state, hider, hunter);
            }
            else
            {
                // Outside Case mode, the two actors start 1.8 units apart on floor 0, facing each
                // other.
                hider.Position = Vector2.Zero; hunter.Position = new(1.8f, 0);
                hider.Floor = hunter.Floor = 0; hider.Facing = Vector2.UnitX; hunter.Facing = -Vector2.UnitX;
            }
        }
        else
        {
            // Among staircases whose lower floor is 1 in the observatory or 0 elsewhere, the one
            // with the highest Id is chosen. Last throws if none match.
            _benchmarkStair = state.House.Staircases.Values.OrderBy(stair => stair.LowerFloor)
                .ThenBy(stair => stair.Id).Last(stair => stair.LowerFloor == (observatory ? 1 : 0));
            hider.Floor = _benchmarkStair.LowerFloor;
            hider.Position = _benchmarkStair.Landing(hider.Floor, 3.3f);
            var facing = Vector2.Normalize(_benchmarkStair.Landing(_benchmarkStair.UpperFloor, 3.3f) - hider.Position);
            hider.Facing = facing;
            // The hunter stands 2.8 units behind the hider on the same line.
            hunter.Position = hider.Position - facing * 2.8f;
            hunter.Floor = hider.Floor;
            hunter.Facing = facing;
            _benchmarkTargetFloor = _benchmarkStair.UpperFloor;
            // Tag immunity lasts the whole round in ticks, for example RoundTimeSeconds 720 times
            // TickRate, so the hunter never ends the stair run.
            hider.TagImmunityUntilTick = (int)(_simulation.Config.RoundTimeSeconds * _simulation.Config.TickRate);
        }
        // The camera yaw comes from the facing with the same Atan2(-x, -y) formula used elsewhere.
        // For example, a facing of +X gives -π/2.
        _yaw = MathF.Atan2(-hider.Facing.X, -hider.Facing.Y);
        _pitch = 0;
        EnterLocalMatch(hider);
        _benchmarkStatus.Show();
    }

    /// <summary>
    /// Puts the index in the first Guid field and zeros everywhere else, so an index always maps to
    /// the same id.
    /// </summary>
    static Guid BenchmarkActorId(int index) => new(index, 0, 0, new byte[8]);

    void UpdateBenchmarkInput(ActorState local, GameState state)
    {
        // Priority order is door traversal, passage shift, stair running, then ritual circling.
        if (!_benchmarkSampling || _benchmarkScenario == null) return;
        if (_benchmarkDoor is { } door) { DriveBenchmarkDoor(local, state, door); return; }
        if (_benchmarkPassageDoor is { } passage)
        {
            if (!_benchmarkPassageStarted && state.Phase == RoundPhase.Hunting)
            {
                // The PassageShift haunting is injected only once, after the Hunting phase has
                // begun, and it takes the next serial number.
                state.HorrorDirector.ActiveHaunting = new HauntingEventState {
                    Serial = ++state.HorrorDirector.HauntingSerial, Kind = HauntingKind.PassageShift,
                    TargetActorId = local.Id, Position = passage.Position, Floor = passage.Floor,
                    PropId = passage.Id, Duration = 3
                };
                state.HorrorDirector.HauntingCooldown = 13;
                _benchmarkPassageStarted = true;
            }
            return;
        }
        if (_benchmarkStair is { } stair)
        {
            var landing = stair.Landing(_benchmarkTargetFloor, 3.3f);
            // The landing counts as reached within about 0.447 units, the square root of 0.20.
            // Flights are counted only while measuring, but the target floor flips either way.
            if (local.Floor == _benchmarkTargetFloor && Vector2.DistanceSquared(local.Position, landing) < 0.20f)
            {
                if (_benchmarkMeasuring)
                {
                    _benchmarkFlights++;
                    _benchmarkPendingEvents.Add(("Stair landing", state.Tick));
                }
                _benchmarkTargetFloor = local.Floor == stair.LowerFloor ? stair.UpperFloor : stair.LowerFloor;
                landing = stair.Landing(_benchmarkTargetFloor, 3.3f);
            }
            var aim = landing - local.Position; _yaw = MathF.Atan2(-aim.X, -aim.Y);
            // Forward and sprint are pressed on every call. ReleaseBenchmarkInput lets them go.
            Input.ActionPress("move_up"); Input.ActionPress("sprint");
            return;
        }

        if (_benchmarkScenario is { FirstAttack: false } &&
            state.Ritual is { } ritual)
        {
            // The target moves round the ritual anchor on a 1.9-unit circle, advancing 0.055
            // radians per tick. Movement stops within about 0.436 units of it.
            var angle = state.Tick * 0.055f;
            var target = ritual.AnchorPosition + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * 1.9f;
            var toTarget = target - local.Position;
            _yaw = MathF.Atan2(-toTarget.X, -toTarget.Y);
            if (toTarget.LengthSquared() > 0.19f) Input.ActionPress("move_up");
            else Input.ActionRelease("move_up");
        }
    }

    IReadOnlyList<PlayerCommand> BenchmarkCommands(PlayerCommand localCommand, GameState state)
    {
        // In a full round, the driver's command replaces the local one. The yaw follows the aim
        // only when the aim is longer than 0.1, so a zero aim does not snap the camera.
        if (_benchmarkSampling && _benchmarkRound is { } round)
        {
            var driven = round.Drive(state, state.Actors[_localActorId], localCommand);
            if (driven.Aim.LengthSquared() > 0.01f) _yaw = MathF.Atan2(-driven.Aim.X, -driven.Aim.Y);
            return [driven];
        }
        // The attack is injected only once per run, and only from tick 4 of the Hunting phase
        // onward.
        if (!_benchmarkSampling || _benchmarkScenario is not { FirstAttack: true } || _benchmarkInjectedAttack ||
            state.Phase != RoundPhase.Hunting || state.Tick < 4) return [localCommand];
        _benchmarkInjectedAttack = true;
        // The hunter's scripted Jumpscare rides alongside the local command in the same tick,
        // aimed along its current facing.
        return [localCommand, new PlayerCommand(BenchmarkActorId(2), 1, Vector2.Zero, false, false,
            null, AbilityKind.Jumpscare, state.Actors[BenchmarkActorId(2)].Facing)];
    }

    void RecordBenchmarkIncident(WorldIncident incident)
    {
        // Incidents are counted only during the measuring window, and the same gate applies to the
        // event labels.
        if (!_benchmarkMeasuring) return;
        _benchmarkIncidents++;
        if (_benchmarkScenario is { FirstAttack: true } && incident.TargetActorId == _localActorId &&
            incident.Kind is IncidentKind.ActorTagged or IncidentKind.JumpscareHit)
        {
            _benchmarkPendingEvents.Add(("First attack", incident.Tick));
        }
        if (_benchmarkDoor is not null && incident.SourceActorId == _localActorId &&
            incident.Kind == IncidentKind.DoorToggled)
        {
            // Opening and closing are told apart only by the exact detail text of the incident.
            _benchmarkPendingEvents.Add((incident.Detail == "The door creaks open." ? "Door opening" : "Door closing",
                incident.Tick));
        }
    }

    void RecordBenchmarkEventFrames(double milliseconds, bool focused)
    {
        // The passage shift is logged once, on the first frame that finds the chosen door sealed.
        if (!_benchmarkPassageRecorded && _benchmarkPassageDoor is { IsSealed: true } && _simulation is { } current)
        {
            _benchmarkPassageRecorded = true;
            _benchmarkPendingEvents.Add(("Passage shift", current.State.Tick));
        }
        var previousEnd = _benchmarkEvents.Count;
        // Events added by the previous call get this frame's time as their next-frame time. For
        // example, events 0 and 1 added in frame A are stamped with frame B here, and the index
        // then moves to 2.
        for (var index = _benchmarkNextFrameEventIndex; index < previousEnd; index++)
            _benchmarkEvents[index] = _benchmarkEvents[index] with {
                NextFrameMs = milliseconds, NextFrameFocused = focused
            };
        _benchmarkNextFrameEventIndex = previousEnd;
        // Pending events take this frame's time as their own, and their next-frame time stays 0
        // until the following call.
        foreach (var (name, tick) in _benchmarkPendingEvents)
            _benchmarkEvents.Add(new BenchmarkEvent(name, tick, milliseconds, 0, focused, false));
        _benchmarkPendingEvents.Clear();
    }

    static void SetUpBenchmarkCaseAttack(GameState state, ActorState hider, ActorState hunter)
    {
        // Scans ground-floor rooms and the directions +X, -X, +Y, -Y in order. It uses the first
        // spot 1.8 units from the room centre that lies inside the room and is reachable from the
        // centre by a walkable line.
        foreach (var room in state.House.Layout.Rooms.Where(room => room.Floor == 0))
        foreach (var direction in new[] { Vector2.UnitX, -Vector2.UnitX, Vector2.UnitY, -Vector2.UnitY })
        {
            var origin = room.Center;
            var attackerPoint = origin + direction * 1.8f;
            if (!room.Contains(attackerPoint) ||
                !HouseGeometry.HasWalkableSegment(state.House, room.Floor, origin, attackerPoint)) continue;
            hider.Position = origin; hunter.Position = attackerPoint;
            hider.Floor = hunter.Floor = room.Floor;
            hider.Facing = direction; hunter.Facing = -direction;
            return;
        }
        throw new InvalidOperationException("The benchmark seed has no clear first attack position.");
    }

    void SetUpBenchmarkPassage(GameState state, ActorState hider, ActorState hunter)
    {
        // The hunter is moved to the top floor and stunned for the whole round time, so it stays
        // out of the passage test.
        hunter.Floor = state.House.Layout.Floors - 1; hunter.Condition = ActorCondition.Stunned;
        hunter.ConditionTimer = _simulation!.Config.RoundTimeSeconds;
        foreach (var door in state.House.Doors.Values.Where(door => door.Floor == 0 && !door.IsSealed))
        {
            var normal = DoorNormal(door);
            foreach (var side in new[] { normal, -normal })
            {
                // The hider is tried 5.5 units out on each side of every unsealed ground-floor
                // door. It is left at the last spot tried if nothing qualifies.
                hider.Floor = door.Floor; hider.Position = door.Position + side * 5.5f; hider.Facing = side;
                if (HidingRules.IsPositionBlocked(state.House, door.Floor, hider.Position) ||
                    !LivingHouseRules.CanChangePassage(state, door) ||
                    !LivingHouseRules.AllRoomsConnected(state.House, door.Id)) continue;
                // The spot must not be blocked, the passage must be changeable while every room
                // stays connected, and the door must be audible within range 24.
                if (AcousticRules.Propagation(state.House, hider.Floor, hider.Position, door.Floor, door.Position, 24).IsAudible)
                {
                    _benchmarkPassageDoor = door; return;
                }
            }
        }
        throw new InvalidOperationException("The benchmark seed has no eligible Case passage.");
    }

    /// <summary>
    /// Lets go of the two actions that stair running presses on every update.
    /// </summary>
    static void ReleaseBenchmarkInput()
    {
        Input.ActionRelease("move_up"); Input.ActionRelease("sprint");
    }
}
