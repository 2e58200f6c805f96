/*
 * Sets up and drives the automated benchmark and capture scenes for GameRoot. It picks a door that
 * a scripted hider can latch from both sides, walks that hider back and forth through it while
 * counting crossings, and launches fixed-seed full-round scenarios. It also sizes the window so
 * the render backing hits the target resolution and turns each measured pass into a list of gate
 * failures. SetUpBenchmarkDoor writes the _benchmarkDoor fields that DriveBenchmarkDoor later
 * reads and flips. The rest builds blood stain decals from one shared shader, adds the Case-mode
 * companion toggle and its order input, and poses the watcher and sealed-door capture fixtures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Doors are scanned in Id order, so the same house always yields the same choice. The first
    /// door that qualifies wins: it must be on the ground floor, not sealed, locked, barricaded or
    /// fallen, have a walkable segment through it while open, and be latchable from both sides. If
    /// no door qualifies, the method throws.
    /// </summary>
    void SetUpBenchmarkDoor(GameState state, ActorState hider, ActorState hunter)
    {
        foreach (var candidate in state.House.Doors.Values.OrderBy(candidate => candidate.Id))
        {
            // This probe moves the hider itself, so every test leaves the hider at the probed
            // point. A point qualifies only when no wall switch is found from it, the spot is not
            // blocked, and the door found within 2.8 reach is this candidate.
            bool CanUseLatchFrom(Vector2 point, Vector2 facing)
            {
                hider.Position = point;
                hider.Floor = candidate.Floor;
                hider.Facing = facing;
                return LightSwitchRules.FindWallSwitch(state.House, hider) == null &&
                    !HidingRules.IsPositionBlocked(state.House, candidate.Floor, point)
                    && DoorInteractionRules.FindDoor(state, hider, 2.8f)?.Id == candidate.Id;
            }

            if (candidate.Floor != 0 || candidate.IsSealed || candidate.IsLocked || candidate.IsBarricaded ||
                candidate.HasFallen) continue;
            // The two approach points lie BenchmarkDoorApproach behind and ahead of the door along
            // its normal. For example, a door at (5,3) with normal (0,1) and an approach of 1
            // gives (5,2) and (5,4).
            var normal = DoorNormal(candidate);
            var firstSide = candidate.Position - normal * BenchmarkDoorApproach;
            var secondSide = candidate.Position + normal * BenchmarkDoorApproach;
            // The door is forced open only for the walkability and latch checks, then put back, so
            // a rejected candidate keeps its earlier open state.
            var preparedOpen = candidate.IsOpen;
            candidate.IsOpen = true;
            var usable = HouseGeometry.HasWalkableSegment(state.House, candidate.Floor, firstSide, secondSide) &&
                CanUseLatchFrom(firstSide, normal) && CanUseLatchFrom(secondSide, -normal);
            candidate.IsOpen = preparedOpen;
            if (!usable) continue;
            _benchmarkDoor = candidate;
            // The hider starts on firstSide, so a target side of 1 sends it toward position +
            // normal. The door is left closed, so the first drive call latches it open.
            _benchmarkDoorTargetSide = 1f;
            _benchmarkDoorReachedOtherSide = false;
            candidate.IsOpen = false;
            hider.Position = firstSide;
            hider.Floor = candidate.Floor;
            hider.Facing = normal;
            // The hunter is parked on floor 2 and held Stunned for the whole round, so it cannot
            // interrupt the door loop.
            hunter.Floor = 2;
            hunter.Condition = ActorCondition.Stunned;
            // The stun timer is set to the full round length.
            hunter.ConditionTimer = _simulation.Config.RoundTimeSeconds;
            return;
        }
        throw new InvalidOperationException("The benchmark seed has no suitable unblocked door.");
    }

    /// <summary>
    /// This is a small loop driven by the door's state. While the door is open, the walker heads
    /// for the target side point and latches once it arrives. When the door is next seen closed
    /// after an arrival, one crossing is counted (only while measuring) and the target side flips.
    /// While the door is closed with no pending arrival, the walker just uses the latch again.
    /// </summary>
    void DriveBenchmarkDoor(ActorState local, GameState state, HorrorTag.Core.DoorState door)
    {
        void AimTowards(Vector2 target)
        {
            var delta = target - local.Position;
            // The yaw is chosen so that yaw 0 looks toward -Y. For example, a target straight at
            // -Y gives a delta of (0,-1), and atan2(0,1) is 0.
            _yaw = MathF.Atan2(-delta.X, -delta.Y);
        }

        void UseLatch()
        {
            // Movement is released first so the walker stops before interacting.
            Input.ActionRelease("move_up");
            AimTowards(door.Position);
            // Interaction is queued only during the Hunting phase. Outside it, the walker just
            // stands facing the door.
            _interactQueued = state.Phase == RoundPhase.Hunting;
        }

        // With a target side of -1, the point flips to the other side of the door. For example,
        // (5,3) with normal (0,1) and an approach of 1 becomes (5,2).
        var sidePoint = door.Position +
            DoorNormal(door) * (BenchmarkDoorApproach * _benchmarkDoorTargetSide);
        if (!door.IsOpen)
        {
            if (_benchmarkDoorReachedOtherSide)
            {
                if (_benchmarkMeasuring) _benchmarkDoorCrossings++;
                _benchmarkDoorReachedOtherSide = false;
                _benchmarkDoorTargetSide *= -1;
            }
            UseLatch();
            return;
        }
        // A squared distance of 0.018 means an arrival radius of about 0.134 units.
        if (Vector2.DistanceSquared(local.Position, sidePoint) <= 0.018f)
        {
            _benchmarkDoorReachedOtherSide = true;
            UseLatch();
        }
        else
        {
            AimTowards(sidePoint);
            Input.ActionPress("move_up");
        }
    }

    /// <summary>
    /// The list holds the showcase scenarios flagged FirstAttack or PassageShift, followed by three
    /// full rounds in a fixed order.
    /// </summary>
    static BenchmarkScenario[] LaunchBenchmarkScenarios()
    {
        var scenarios = new List<BenchmarkScenario>();
        scenarios.AddRange(ShowcaseBenchmarkScenarios.Where(scenario =>
            scenario.FirstAttack || scenario.PassageShift));
        scenarios.Add(FullRound(HouseStyle.Observatory, "Observatory"));
        scenarios.Add(FullRound(HouseStyle.Victorian, "Manor"));
        scenarios.Add(FullRound(HouseStyle.RailDepot, "Rail Depot"));
        return scenarios.ToArray();
    }

    /// <summary>
    /// Each full round uses the first Case seed for its style and is named after the chapter, for
    /// example "Manor Case full round".
    /// </summary>
    static BenchmarkScenario FullRound(HouseStyle style, string chapter) =>
        new(chapter + " Case full round", HorrorTag.Core.CaseMapRules.FirstSeed(style),
            style, MatchMode.Case, FullRound: true);

    /// <summary>
    /// The map selection, companion toggle and HORROR_TAG_SEED are switched only for the duration
    /// of StartLocalMatch. The finally block restores all three even if starting throws, and
    /// removes the seed variable again if it was absent before.
    /// </summary>
    void BeginBenchmarkFullRound(BenchmarkScenario scenario)
    {
        var hadSeed = OS.HasEnvironment("HORROR_TAG_SEED");
        var seedBeforeLaunch = OS.GetEnvironment("HORROR_TAG_SEED");
        var selectedMap = _soloMap.Selected;
        var companionPreference = _soloCaseCompanion.ButtonPressed;
        try
        {
            _soloMap.Select(_soloMap.GetItemIndex((int)scenario.Style));
            _soloCaseCompanion.SetPressedNoSignal(false);
            // The seed is formatted with the invariant culture, so the digits do not depend on
            // locale.
            OS.SetEnvironment("HORROR_TAG_SEED", scenario.Seed.ToString(System.Globalization.CultureInfo.InvariantCulture));
            StartLocalMatch(MatchMode.Case, AiDifficulty.Normal);
            // This is created after StartLocalMatch because it reads TickRate from the new match's
            // config.
            _benchmarkRound = new BenchmarkRound(new CaseRouteDiagnostic(
                true, _simulation.Config.TickRate));
            _benchmarkStatus.Show();
        }
        finally
        {
            if (hadSeed) OS.SetEnvironment("HORROR_TAG_SEED", seedBeforeLaunch);
            else OS.UnsetEnvironment("HORROR_TAG_SEED");
            _soloMap.Select(selectedMap);
            _soloCaseCompanion.SetPressedNoSignal(companionPreference);
        }
    }

    /// <summary>
    /// When not reusing the window, it is sized to the largest 16:9 multiple that fits the usable
    /// rect minus a 24x54 margin, with the scale clamped to 1..120, and then centred. For example,
    /// a usable area of 1920x1040 leaves 1896x986, giving a scale of min(118,109)=109 and a window
    /// of 1744x981.
    /// </summary>
    async Task<Vector2I> PrepareBenchmarkBackingAsync(Window window, bool useExistingWindow)
    {
        if (!useExistingWindow)
        {
            var usable = DisplayServer.ScreenGetUsableRect(window.CurrentScreen);
            var available = usable.Size - new Vector2I(24, 54);
            var scale = Math.Max(1, Math.Min(120, Math.Min(available.X / 16, available.Y / 9)));
            window.Size = new Vector2I(16 * scale, 9 * scale);
            window.Position = usable.Position + (usable.Size - window.Size) / 2;
        }
        // Two post-draw frames are awaited so the viewport texture reflects the new size before it
        // is read.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        var texture = GetViewport().GetTexture();
        var backing = (Vector2I)texture.GetSize();
        if (backing == LaunchBenchmarkBacking || backing.X == 0 ||
            backing.Y == 0) return backing;

        // The content scale is rescaled by the ratio of the target width to the actual width. It
        // is then nudged by up to ±0.048%, with one frame per try, until the backing matches
        // exactly. The last measured backing is returned even if no try matched.
        var factor = window.ContentScaleFactor * LaunchBenchmarkBacking.X / backing.X;
        foreach (var adjustment in new float[] { 0, -0.00016f, 0.00016f, -0.00032f, 0.00032f,
            -0.00048f, 0.00048f })
        {
            window.ContentScaleFactor = factor * (1 + adjustment);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            backing = (Vector2I)texture.GetSize();
            if (backing == LaunchBenchmarkBacking) break;
        }
        return backing;
    }

    /// <summary>
    /// It requests foreground and focus, then polls once per process frame for up to two seconds of
    /// wall time. The result is the focus state at the end, so a timeout returns false.
    /// </summary>
    async Task<bool> FocusBenchmarkWindowAsync(Window window)
    {
        DisplayServer.WindowMoveToForeground(window.GetWindowId());
        window.GrabFocus();
        var startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        while (!window.HasFocus() && System.Diagnostics.Stopwatch.GetElapsedTime(startedAt).TotalSeconds < 2)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        return window.HasFocus();
    }

    /// <summary>
    /// One message is appended per failed rule, so a pass that meets every rule adds nothing.
    /// </summary>
    static void CheckBenchmarkGatePass(BenchmarkScenario scenario, BenchmarkPass pass,
        List<string> issues)
    {
        if (!pass.WorkloadVerified) issues.Add(pass.Scenario +
            ": required workload event or complete round was missing.");
        if (!pass.ExactBackingThroughout) issues.Add(pass.Scenario +
            ": the measured backing changed from 1920x1080.");
        // A pass with zero samples fails here too, as does any sample taken while unfocused.
        if (!pass.FocusedFromLoad || pass.Samples == 0 || pass.Samples != pass.FocusedSamples)
            issues.Add(pass.Scenario + ": continuous foreground coverage was lost.");
        // A missing p95 fails as well as one over budget, because the pattern only binds a
        // non-null value.
        if (pass.FocusedP95Ms is not { } framePercentile || framePercentile > LaunchBenchmarkFrameBudgetMs)
            issues.Add(pass.Scenario + ": foreground p95 missed the 60 FPS budget.");
        if (scenario.FirstAttack || scenario.PassageShift)
        {
            // When both flags are set, FirstAttack decides the event kind.
            var kind = scenario.FirstAttack ? "First attack" : "Passage shift";
            // The event needs a focused frame, a focused following frame, and a positive
            // following-frame time.
            if (!pass.Events.Any(item => item.Kind == kind && item.Focused &&
                item.NextFrameFocused && item.NextFrameMs > 0))
                issues.Add(pass.Scenario + ": " + kind +
                    " and its following frame require foreground samples.");
        }
        if (scenario.FullRound && (pass.LocalRematchMs is not { } || !pass.LocalRematchFocused))
            issues.Add(pass.Scenario + ": the next local match was not measured in the foreground.");
    }

    /// <summary>
    /// With no stains, the method returns before the shader is created. The shader is compiled once
    /// and shared. Each stain gets its own material so it can carry its pattern and pool flag.
    /// </summary>
    void BuildBloodStains(HouseState house)
    {
        var stains = BloodStainRules.ForHouse(house);
        if (stains.Count == 0) return;
        // The fragment maps UV to -1..1 and draws a body disc with a jagged edge whose radius and
        // jaggedness depend on the pool flag. It adds 14 hash-placed flecks and takes alpha as the
        // larger of body and flecks.
        _bloodStainShader ??= new Shader
        {
            Code = """
                shader_type spatial;
                render_mode cull_disabled, depth_draw_never;
                uniform float pattern = 0.0;
                uniform bool pool = false;

                float hash(float n) { return fract(sin(n * 19.97 + pattern * 3.57) * 4218.91); }

                void fragment() {
                    vec2 point = UV * 2.0 - 1.0;
                    float angle = atan(point.y, point.x);
                    float radius = length(point);
                    float jagged = sin(angle * 9.0 + pattern * 0.13) * 0.053 +
                        sin(angle * 17.0 - pattern * 0.49) * 0.03;
                    float boundary = pool ? 0.87 + jagged * 0.62 : 0.48 + jagged * 2.45;
                    float body = 1.0 - smoothstep(boundary - 0.047, boundary + 0.021, radius);
                    float flecks = 0.0;
                    for (int i = 0; i < 14; i++) {
                        float n = float(i);
                        float heading = hash(n + 0.37) * 6.283;
                        vec2 centre = vec2(cos(heading), sin(heading)) * (0.38 + hash(n + 20.7) * 0.55);
                        vec2 delta = (point - centre) * vec2(1.65, 1.0);
                        float size = 0.011 + hash(n + 40.5) * (pool ? 0.024 : 0.065);
                        flecks = max(flecks, 1.0 - smoothstep(size, size + 0.022, length(delta)));
                    }
                    float grain = sin(point.x * 51.7 + sin(point.y * 32.8)) * 0.046;
                    ALBEDO = mix(vec3(0.044, 0.004, 0.008), vec3(0.25, 0.022, 0.028),
                        clamp(radius * (pool ? 0.72 : 1.14) + grain, 0.0, 1.0));
                    ROUGHNESS = pool ? 0.18 + radius * 0.27 : 0.74;
                    SPECULAR = pool ? 0.51 : 0.25;
                    NORMAL_MAP = vec3(0.5 + sin(point.y * 22.0 + TIME * 0.91) * 0.017,
                        0.5 + sin(point.x * 26.0 - TIME * 0.78) * 0.017, 1.0);
                    NORMAL_MAP_DEPTH = pool ? 0.62 : 0.0;
                    ALPHA = max(body * (pool ? 0.95 : 0.81), flecks * 0.81);
                }
                """
        };

        for (var i = 0; i < stains.Count; i++)
        {
            var stain = stains[i];
            var material = new ShaderMaterial
            {
                Shader = _bloodStainShader
            };
            material.SetShaderParameter("pattern", stain.Pattern);
            material.SetShaderParameter("pool", stain.IsPuddle);
            // The plane size doubles the half extents, so half extents of (0.4,0.3) give a 0.8x0.6
            // plane. It sits 0.022 above Floor*FloorHeight, is rotated by the negated stain
            // rotation about Y, and casts no shadow.
            AddPrimitive(_houseRoot, new PlaneMesh
            {
                Size = new global::Godot.Vector2(stain.HalfExtents.X * 2, stain.HalfExtents.Y * 2)
            }, new Vector3(stain.Position.X, stain.Floor * FloorHeight + 0.022f, stain.Position.Y),
                material, rotation: new Vector3(0, -stain.Rotation, 0), name: $"BloodStain{i}")
                .CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
    }

    void BuildSoloCaseCompanion()
    {
        // The toggle starts hidden in the solo setup panel.
        _soloCaseCompanion = new CheckButton
        {
            Name = "CaseCompanion",
            Text = "AI companion",
            Position = new global::Godot.Vector2(91, 429),
            Size = new global::Godot.Vector2(177, 40),
            Visible = false,
            TooltipText = "Bring a companion you can ask to follow, hold, or operate a station."
        };
        _soloSetup.AddChild(_soloCaseCompanion);
    }

    /// <summary>
    /// Returns true only when an order is queued. Named actions are tested first for any event
    /// type. A controller D-pad press maps to an order only while show_reference is held.
    /// </summary>
    bool TryQueueBotOrder(InputEvent input)
    {
        // Orders are only taken from a local hider who can act in Case mode. In every other case
        // the input is left for other handlers.
        var canOrder = _simulation?.State is { MatchMode: MatchMode.Case } state &&
            state.Actors.GetValueOrDefault(_localActorId) is { Team: Team.Hider } actor && actor.CanAct;
        if (!canOrder) return false;
        TeamworkAction? order = input switch
        {
            _ when input.IsActionPressed("bot_follow") => TeamworkAction.BotFollow,
            _ when input.IsActionPressed("bot_hold") => TeamworkAction.BotHold,
            _ when input.IsActionPressed("bot_interact") => TeamworkAction.BotInteract,
            InputEventJoypadButton { Pressed: true, ButtonIndex: var button } when Input.IsActionPressed("show_reference") => button switch
            {
                JoyButton.DpadLeft => TeamworkAction.BotFollow,
                JoyButton.DpadDown => TeamworkAction.BotHold,
                JoyButton.DpadRight => TeamworkAction.BotInteract,
                _ => null
            },
            _ => null
        };
        if (order == null) return false;
        _queuedTeamwork = order;
        return true;
    }

    /// <summary>
    /// Controller players get fixed D-pad text, while keyboard text shows the current bindings
    /// through KeyCap.
    /// </summary>
    string BotOrderHelp() => _usingController
        ? GameText("Aim at companion · D-pad left follow · down hold · right operate")
        : GameFormat("Aim at companion · {0} follow · {1} hold · {2} operate",
            KeyCap("bot_follow"), KeyCap("bot_hold"), KeyCap("bot_interact"));

    /// <summary>
    /// Capture mode is on whenever the variable exists, whatever its value.
    /// </summary>
    static bool DiagnosticCapture => OS.HasEnvironment("HORROR_TAG_CAPTURE_PATH");

    /// <summary>
    /// This runs only when the variable is exactly "1". Every loaded value must match the fixture:
    /// credits, owned coat, worn coat, rewarded round, interact binding, and camera shake within
    /// approximate equality. On success it prints the ready marker; otherwise it pushes an error.
    /// </summary>
    void VerifyLegacySaveFixture()
    {
        if (OS.GetEnvironment("HORROR_TAG_VERIFY_SAVE_FIXTURE") != "1") return;
        var fixtureReady = _credits == 2468 &&
            _ownedCosmetics.Contains("coat/" + (int)HorrorTag.Core.SurvivorCoat.MourningBlue) &&
            _playerAppearance.Coat == HorrorTag.Core.SurvivorCoat.MourningBlue &&
            _rewardedRounds.Contains("legacy-release-fixture") &&
            _boundKeys.GetValueOrDefault("interact") == Key.Y &&
            Mathf.IsEqualApprox(_cameraShake, 0.35f);
        if (!fixtureReady)
        {
            GD.PushError("The exported game could not load the legacy wardrobe and settings fixture.");
            return;
        }
        GD.Print("HAUNTED_HUNTER_LEGACY_SAVE_READY");
    }

    void SampleCaptureFrame(double delta)
    {
        if (!DiagnosticCapture) return;
        // The first 120 calls are skipped as warm-up, and later deltas are stored in milliseconds.
        // For example, 0.016 s is stored as 16.
        if (++_captureWarmup > 120) _captureFrameTimes.Add(delta * 1000);
    }

    /// <summary>
    /// Unsealed doors are opened and sealed ones closed. The first open horizontal ground-floor
    /// door that gives a clear, non-GuestLanding spot eight units away is then used. If none fits,
    /// the method throws.
    /// </summary>
    void PoseWatcherDiagnostic(ActorState actor, bool corner)
    {
        var state = _simulation.State;
        foreach (var candidate in state.House.Doors.Values) candidate.IsOpen = !candidate.IsSealed;
        foreach (var door in state.House.Doors.Values.Where(door => door.Orientation == DoorOrientation.Horizontal && door.IsOpen && door.Floor == 0))
        {
            // The actor moves away from the centre along Y, on the same side as the door. For
            // example, a door at Y -4 puts the actor at Y -12.
            actor.Position = door.Position + Vector2.UnitY * MathF.CopySign(8, door.Position.Y);
            actor.Floor = door.Floor;
            if (HidingRules.IsPositionBlocked(state.House, actor.Floor, actor.Position)) continue;
            var room = HouseGeometry.FindRoom(state.House, actor.Floor, actor.Position);
            if (room is null || room.Kind == MansionRoomKind.GuestLanding) continue;
            // In corner mode, a door is skipped when the director finds no watcher position for
            // it.
            var position = corner ? HorrorDirectorRules.FindCornerWatcherPosition(state, actor, door.Position) : door.Position;
            if (position is null) continue;
            // The actor is eight units from the door, so the vector being normalised is never
            // zero.
            actor.Facing = Vector2.Normalize(door.Position - actor.Position);
            _yaw = MathF.Atan2(-actor.Facing.X, -actor.Facing.Y);
            _pitch = 0;
            state.Phase = RoundPhase.Hunting;
            state.PhaseTimeRemaining = 180;
            foreach (var other in state.Actors.Values.Where(other => other.Id != actor.Id))
            {
                // Every other actor is moved to floor 2 and stunned for five seconds.
                other.Floor = 2;
                other.Condition = ActorCondition.Stunned;
                other.ConditionTimer = 5;
            }
            // Keep the hand-posed capture to one clear break rather than a second overlapping
            // episode.
            state.HorrorDirector.GlobalCooldown = state.HorrorDirector.HauntingCooldown = 60;
            state.HorrorDirector.ActiveWatcher = new WatcherEventState
            {
                TargetActorId = actor.Id,
                Position = position.Value,
                Floor = actor.Floor
            };
            return;
        }
        throw new InvalidOperationException("The capture fixture has no suitable watcher doorway.");
    }

    void PoseSealDiagnostic(ActorState actor)
    {
        var state = _simulation.State;
        // First throws if the actor's floor has no door that is both unsealed and standing.
        var door = state.House.Doors.Values.First(door => door.Floor == actor.Floor && !door.IsSealed && !door.HasFallen);
        var towardHouse = door.Orientation == DoorOrientation.Horizontal
            ? Vector2.UnitY : Vector2.UnitX;
        actor.Position = door.Position + towardHouse * 1.75f;
        actor.Floor = door.Floor;
        // The ticks scale with TickRate, so at 30 ticks per second this is 300 ticks of immunity.
        // The seal below lasts 540 ticks and the puzzle read window 210.
        actor.TagImmunityUntilTick = state.Tick + _simulation.Config.TickRate * 10;
        foreach (var other in state.Actors.Values)
            if (other.Id != actor.Id) other.Condition = ActorCondition.RecoveringFromTag;

        // Unlike AimTowards, these components are not negated. A towardHouse of (0,1) gives yaw 0,
        // which looks toward -Y and so back at the door 1.75 units away.
        _yaw = MathF.Atan2(towardHouse.X, towardHouse.Y);
        _pitch = 0;
        state.Phase = RoundPhase.Hunting;
        state.PhaseTimeRemaining = 180;
        door.IsOpen = false;
        door.IsLocked = true;
        door.IsBarricaded = false;
        door.HauntSealUntilTick = state.Tick + _simulation.Config.TickRate * 18;
        // The revision is bumped because the door's open, locked and sealed state has just
        // changed.
        state.House.TopologyRevision++;
        actor.DoorPuzzleId = door.Id;
        actor.DoorPuzzleReadUntilTick = state.Tick + _simulation.Config.TickRate * 7;
    }
}
