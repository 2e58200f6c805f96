/*
 * Presents the ritual match mode on the client and runs an opening camera tour for hiders. Each
 * frame it places relic models in a hand, on a carrier, on a shelf or on the altar, drives the
 * circle surge visuals and the effigy passage marker, and rebuilds the HUD objective from the
 * current GameState. For the tour, TryStartRitualIntro builds the shot list and lazily creates its
 * camera, lights and captions. UpdateRitualIntro then advances shots by elapsed time,
 * HandleRitualIntroInput swallows input while it plays, and StopRitualIntro restores the HUD and
 * main camera. The tour counts as running exactly while _ritualIntroShots is non-empty, so
 * clearing that list is what ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HorrorTag.Core;
using NumericsVector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Does nothing outside ritual matches. Relic nodes are looked up by kind in _ritualRelics, so
    /// every relic kind in the state needs a node there or the indexer throws.
    /// </summary>
    void PresentRitualWorld(GameState state, float delta)
    {
        RitualState? ritual = state.Ritual;
        if (ritual is null)
            return;
        PresentManorExit(ritual.ExitUnlocked);

        PresentRitualCircles(state, ritual, delta);
        // The marker shows until the deadline set in MarkEffigyPassage, and only while the local
        // actor stands on the marked floor.
        if (_effigyPassageMarker is not null)
        {
            ActorState? observer = state.Actors.GetValueOrDefault(_localActorId);
            bool holdingEffigy = observer?.CanAct == true &&
                RitualRules.HeldRelic(state, observer.Id)?.Kind == RitualRelicKind.BoneEffigy;
            // Losing the effigy, the ability to act, or the hunting phase zeroes the deadline, so
            // the marker does not come back when those conditions return.
            if (!holdingEffigy || state.Phase != RoundPhase.Hunting)
                _effigyPassageUntil = 0;
            _effigyPassageMarker.Visible = Time.GetTicksMsec() < _effigyPassageUntil &&
                observer?.Floor == _effigyPassageFloor;
        }
        foreach (RitualRelic relic in ritual.Relics)
        {
            Node3D node = _ritualRelics[relic.Kind];
            // Scale and rotation are reset every frame because the in-hand branch below shrinks
            // the node and overrides its rotation; without the reset a put-down relic would keep
            // the held pose. Yaw comes from the kind, so kind value 2 sits at 3.4 radians and each
            // kind gets its own angle.
            node.Scale = Vector3.One;
            node.Rotation = new Vector3(0, (int)relic.Kind * 1.7f, 0);
            if (relic.CarrierId is { } carrierId &&
                state.Actors.TryGetValue(carrierId, out ActorState? carrier))
            {
                // A carrier inside a hiding spot hides the relic with them.
                node.Visible = carrier.HiddenSpotId is null;
                if (carrierId == _localActorId)
                {
                    // For the local carrier the relic is pinned to a camera-space offset (right,
                    // down, forward) so it sits in the viewer's hand.
                    node.GlobalPosition = _camera.ToGlobal(
                        new Vector3(0.3f, -0.37f, -0.64f));
                    node.GlobalRotation = _camera.GlobalRotation +
                        new Vector3(-0.1f, -0.21f, 0.06f);
                    node.Scale = Vector3.One * 0.78f;
                    continue;
                }
                ActorPose carrierPose = GetActorRenderPose(carrier);
                // Other carriers hold it 0.39 ahead along their 2D facing, whose X and Y map to
                // world X and Z, at chest height 1.18, or 0.83 while crouching.
                node.Position = carrierPose.Feet + new Vector3(
                    carrier.Facing.X * 0.39f,
                    carrier.IsCrouching ? 0.83f : 1.18f,
                    carrier.Facing.Y * 0.39f);
                node.Rotation = new Vector3(0, carrierPose.Yaw, 0);
                continue;
            }
            // A relic whose carrier id is missing from the actors dictionary falls through to here
            // and is drawn at its own position.
            node.Visible = true;
            // A relic still at its spawn point and floor is lifted 0.66 onto its shelf. Once
            // moved, it rests 0.025 above the floor.
            bool onSpawnShelf = relic.Position == relic.SpawnPosition &&
                relic.Floor == relic.SpawnFloor;
            // Delivered relics line up across the altar: kind value 1 sits at the anchor, value 0
            // at -0.32 on X and value 2 at +0.32.
            node.Position = relic.Delivered
                ? RitualWorldPosition(ritual.AnchorPosition, ritual.AnchorFloor) +
                    new Vector3(((int)relic.Kind - 1) * 0.32f, 0.39f, 0)
                : RitualWorldPosition(relic.Position, relic.Floor) +
                    Vector3.Up * (onSpawnShelf ? 0.66f : 0.025f);
        }
    }

    /// <summary>
    /// The circle the holdout runs in lights its wicks once every relic is placed; its surge
    /// charges while the count runs and sends its shockwave when the exit unlocks.
    /// </summary>
    void PresentRitualCircles(GameState state, RitualState ritual, float delta)
    {
        // With no alternate circle the Gallery circle is the only one and always counts as active.
        // Otherwise the committed circle is used, which is null until the team chooses, so no
        // circle lights before then.
        RitualCircleChoice? activeChoice = ritual.AlternateCircle is null ? RitualCircleChoice.Gallery : ritual.CommittedCircle;
        // Holdout fraction clamped to 1, e.g. 240 of 480 ticks gives 0.5. Zero required ticks
        // yields 0 instead of dividing by zero.
        float progress = ritual.HoldoutRequiredTicks > 0 ? Math.Min(1f, (float)ritual.HoldoutTicks / ritual.HoldoutRequiredTicks) : 0f;
        float time = Time.GetTicksMsec() / 1000f;
        foreach (RitualCircleVisual circle in _ritualCircles)
        {
            bool lit = ritual.AllRelicsDelivered && circle.Choice == activeChoice;
            circle.Wicks.Visible = lit;
            // The surge charges only on the lit circle while the holdout has started, is
            // uncontested and the exit is still sealed. The last argument is true only once the
            // exit unlocks.
            bool holding = lit && ritual.HoldoutTicks > 0 && !ritual.HoldoutContested && !ritual.ExitUnlocked;
            circle.Surge.Present(delta, time, lit ? progress : 0f, holding, lit && ritual.ExitUnlocked);
        }
    }

    /// <summary>
    /// Creates the label on first use under _houseRoot and reuses it afterwards. Each call moves it
    /// 0.9 above the clue and restarts a 7.5 second deadline; PresentRitualWorld decides whether it
    /// is actually shown.
    /// </summary>
    void MarkEffigyPassage(WorldIncident clue, int floor)
    {
        if (_effigyPassageMarker is null)
        {
            _effigyPassageMarker = new Label3D
            {
                Name = "EffigyPassageMarker",
                Text = "Service passage",
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                Modulate = Color.FromHtml("#ffe3a3"),
                OutlineModulate = Color.FromHtml("#24160c"),
                FontSize = 42,
                OutlineSize = 10,
                PixelSize = 0.0038f,
                Visible = false
            };
            _houseRoot.AddChild(_effigyPassageMarker);
        }
        _effigyPassageFloor = floor;
        _effigyPassageUntil = Time.GetTicksMsec() + 7500;
        _effigyPassageMarker.Position =
            RitualWorldPosition(clue.Position, floor) +
            Vector3.Up * 0.9f;
    }

    /// <summary>
    /// Past the tutorial branch, actor is dereferenced without a null check, so callers must pass a
    /// non-null actor whenever inMatch is true during a ritual match.
    /// </summary>
    void UpdateRitualHud(GameState state, ActorState? actor, bool inMatch)
    {
        RitualState? ritual = state.Ritual;
        if (ritual is null)
            return;
        _escapeObjectiveLabel.Visible = inMatch;
        if (!inMatch)
        {
            _ritualTutorialMarker?.Hide();
            return;
        }
        // With the tutorial config on, the guidance text replaces the whole title and objective.
        if (_simulation.Config.RitualTutorial)
        {
            string tutorial = RitualTutorialGuidance(state, actor, ritual);
            if (_escapeObjectiveLabel.Text != tutorial)
                _escapeObjectiveLabel.Text = tutorial;
            return;
        }
        // The phase timer is rounded up to whole seconds and clamped at zero, e.g. 61.2 becomes 62
        // and prints as 01:02.
        TimeSpan time = TimeSpan.FromSeconds(MathF.Max(
            0,
            MathF.Ceiling(state.PhaseTimeRemaining)));
        string title = state.Phase == RoundPhase.Hiding
            ? $"RITUAL · HUNT BEGINS IN {time:mm\\:ss}"
            : $"RITUAL  {time:mm\\:ss}";
        int totalRelics = ritual.Relics.Count;
        string interact = KeyCap("interact");
        string objective;
        if (ritual.ExitUnlocked)
        {
            objective = _presentOutbuildings
                ? actor!.Team == Team.Hider
                    ? "Hatch open · Step into the escape hatch outside"
                    : "Stop the hiders at the escape hatch."
                : actor!.Team == Team.Hider
                    ? "Gate open · Run through the Entrance Gallery exit on the ground floor"
                    : "Stop the hiders at the Entrance Gallery exit.";
        }
        else if (ritual.DeliveredCount == totalRelics)
        {
            // Remaining holdout time is the remaining ticks times the fixed step, falling back to
            // 0.05 s, e.g. 100 ticks left gives 5 s.
            float seconds = (ritual.HoldoutRequiredTicks - ritual.HoldoutTicks) *
                (_simulation?.Config.FixedDelta ?? 0.05f);
            if (actor!.Team == Team.Haunted)
                objective = ritual.ActiveCircle is null
                    ? "Listen for a circle to awaken."
                    : "Interrupt the circle before the gate opens.";
            else if (ritual.ActiveCircle is { } active)
            {
                // Checked in order: a contested circle first, then whether this actor can bind,
                // then whether any actor can, otherwise nobody is binding.
                string condition = ritual.HoldoutContested
                    ? "Hunter in the circle's reach · Binding paused"
                    : RitualRules.CanBindCircle(state, actor!)
                        ? "Stay in the circle to bind"
                        : state.Actors.Values.Any(candidate =>
                            RitualRules.CanBindCircle(state, candidate))
                            ? "A teammate is binding the circle"
                            : "A player must stand in the circle to bind it";
                objective = $"{condition} · {MathF.Ceiling(seconds):0}s\n{RitualRoom(state, active.Floor, active.Position)}";
            }
            else
                objective = "Choose a circle for the team · " + interact + " at its centre\n" +
                    RitualCircleLocations(state, ritual);
        }
        else if (actor!.Team == Team.Haunted)
            objective = $"Track the hiders by the sound of their relics.\nStop them from holding the circle · {ritual.DeliveredCount}/{totalRelics} relics delivered";
        else
        {
            // A hider carrying a relic gets directions to the altar. Otherwise they get a
            // per-relic status list, with the altar location at the end.
            RitualRelic? carried = RitualRules.HeldRelic(state, actor!.Id);
            objective = carried is not null
                ? $"Carry the {RitualRules.RelicName(carried.Kind)} to the altar\n" +
                    RitualRoom(state, ritual.AnchorFloor, ritual.AnchorPosition) +
                    $"\n{interact} to place it · {KeyCap("drop_prop")} to put it down · {KeyCap("crouch")} to muffle it\n" +
                    (carried.Kind == RitualRelicKind.AshReliquary
                        ? "Nearby lamps dim while you carry it."
                        : $"Use {KeyCap("crouch")} + {KeyCap("hold_breath")} + {interact} for the relic’s clue.")
                : $"Bring the relics to the altar · {ritual.DeliveredCount}/{totalRelics} placed\n" +
                    (state.Phase == RoundPhase.Hiding
                        ? "Pick up relics when the hunt begins."
                        : interact + " to pick up a relic or place it on the altar.") +
                    "\n" + string.Join('\n', ritual.Relics.Select(relic =>
                        RitualRules.RelicName(relic.Kind) + " · " +
                        (relic.Delivered ? "At the altar" :
                            relic.CarrierId is not null ? "Carried by a hider" :
                            RitualRoom(state, relic.Floor, relic.Position)))) +
                    "\nAltar · " + RitualRoom(state, ritual.AnchorFloor, ritual.AnchorPosition);
        }
        // Text is assigned only when it changed, so an unchanged objective is not rewritten every
        // frame.
        string text = title + "\n" + objective;
        if (_escapeObjectiveLabel.Text != text)
            _escapeObjectiveLabel.Text = text;
    }

    /// <summary>
    /// Falls back to the name Gallery when the position lies in no room of that floor.
    /// </summary>
    static string RitualRoom(GameState state, int floor, NumericsVector2 position)
    {
        var room = HouseGeometry.FindRoom(state.House, floor, position);
        return (room?.Name ?? "Gallery") + " · " + ManorFloorName(floor);
    }

    /// <summary>
    /// Requires ritual.AlternateCircle to be set, since .Value throws on a null nullable struct.
    /// </summary>
    static string RitualCircleLocations(GameState state, RitualState ritual)
    {
        RitualCircle primary = ritual.PrimaryCircle;
        RitualCircle alternate = ritual.AlternateCircle!.Value;
        return $"Gallery circle · {RitualRoom(state, primary.Floor, primary.Position)} · Near the exit\n" +
            $"Inner circle · {RitualRoom(state, alternate.Floor, alternate.Position)} · More ways in";
    }

    /// <summary>
    /// Returns null for non-hiders, outside the hunting phase, or when nothing applies. Otherwise
    /// prompts are tried in priority order: placing a relic, choosing a circle, taking a relic,
    /// then the exit notice.
    /// </summary>
    static string? RitualInteractionPrompt(
        GameState state,
        ActorState actor,
        string interactKey)
    {
        RitualState? ritual = state.Ritual;
        if (ritual is null || state.Phase != RoundPhase.Hunting ||
            actor.Team != Team.Hider)
        {
            return null;
        }
        if (RitualRules.CanDeliver(state, actor))
            return interactKey + "  " + GameText("PLACE RELIC ON THE ALTAR");
        if (RitualRules.FindReachableCircle(state, actor) is { } circle)
            return interactKey + "  " + GameText(circle == RitualCircleChoice.Gallery
                ? "CHOOSE THE GALLERY CIRCLE"
                : "CHOOSE THE INNER CIRCLE");
        if (RitualRules.FindReachableRelic(state, actor) is { } relic)
            return GameFormat("{0}  TAKE {1}", interactKey,
                GameText(RitualRules.RelicName(relic.Kind)).ToUpperInvariant());
        // The exit notice appears only on the ground floor within 2.5 units of the exit, since
        // 6.25 is that distance squared.
        if (actor.Floor == 0 && NumericsVector2.DistanceSquared(
            actor.Position, ritual.ExitPosition) <= 6.25f)
        {
            return GameText(ritual.ExitUnlocked
                ? "GALLERY EXIT OPEN"
                : "GATE SEALED BY THE RITUAL");
        }
        return null;
    }

    /// <summary>
    /// The tour runs exactly while shots are queued; StopRitualIntro clears the list to end it.
    /// </summary>
    bool RitualIntroActive => _ritualIntroShots.Count > 0;

    void TryStartRitualIntro(GameState? state)
    {
        // The tour runs only for a local hider who can act, in a Ritual match, during hiding, with
        // a display and a generated layout, and never during diagnostic runs.
        if (RitualIntroActive || DiagnosticCapture || OnlineDiagnostic ||
            DisplayServer.GetName() == "headless" ||
            state is not { MatchMode: MatchMode.Ritual, Phase: RoundPhase.Hiding } ||
            state.Ritual is not { } ritual || state.House.Layout is not { } layout ||
            !state.Actors.TryGetValue(_localActorId, out ActorState? viewer) ||
            viewer.Team != Team.Hider || !viewer.CanAct)
        {
            return;
        }
        // The tour starts only if the hiding time left covers every shot plus 0.8 s. For example,
        // three relic shots of 3.7 s, the altar at 4.4 s and the manor exit at 4.7 s total 20.2 s,
        // so at least 21.0 s must remain.
        List<RitualIntroShot> shots = BuildRitualIntroShots(state, ritual, viewer);
        if (state.PhaseTimeRemaining < shots.Sum(shot => shot.Duration) + 0.8f)
            return;
        EnsureRitualIntroStage();
        // Round generation and layout seed are recorded so UpdateRitualIntro can stop the tour if
        // the round or the house changes underneath it.
        _ritualIntroRound = state.RoundGeneration;
        _ritualIntroSeed = layout.Seed;
        _ritualIntroShotIndex = 0;
        _ritualIntroShotElapsed = 0;
        _ritualIntroShots.AddRange(shots);
        ClearQueuedInputs(false);
        // The HUD layer and its prior visibility are saved so StopRitualIntro can restore exactly
        // that state.
        _ritualIntroHud = _escapeObjectiveLabel.GetParent() as CanvasLayer;
        _ritualIntroHudWasVisible = _ritualIntroHud?.Visible ?? false;
        _ritualIntroHud?.Hide();
        _ritualIntroLayer.Show();
        _ritualIntroLight.Show();
        _ritualIntroFill.Show();
        // The first shot is posed before the intro camera becomes current, so it is already placed
        // when it starts rendering.
        ShowRitualIntroShot();
        _ritualIntroCamera.MakeCurrent();
    }

    void UpdateRitualIntro(GameState? state, float delta)
    {
        if (!RitualIntroActive)
            return;
        // Ends the tour on any phase or round change, a new layout, the local hider losing the
        // ability to act, or under 0.4 s of hiding left.
        if (state is not { Phase: RoundPhase.Hiding } ||
            state.RoundGeneration != _ritualIntroRound ||
            state.House.Layout?.Seed != _ritualIntroSeed ||
            state.PhaseTimeRemaining <= 0.4f ||
            !state.Actors.TryGetValue(_localActorId, out ActorState? viewer) ||
            viewer.Team != Team.Hider || !viewer.CanAct)
        {
            StopRitualIntro();
            return;
        }
        // Negative delta is ignored. The loop lets a long frame skip several shots and carries
        // leftover time forward, e.g. 4.0 s elapsed on a 3.7 s shot moves to the next shot with
        // 0.3 s already elapsed.
        _ritualIntroShotElapsed += MathF.Max(0, delta);
        while (_ritualIntroShotElapsed >= _ritualIntroShots[_ritualIntroShotIndex].Duration)
        {
            _ritualIntroShotElapsed -= _ritualIntroShots[_ritualIntroShotIndex].Duration;
            _ritualIntroShotIndex++;
            if (_ritualIntroShotIndex == _ritualIntroShots.Count)
            {
                StopRitualIntro();
                return;
            }
            ShowRitualIntroShot();
        }
        PoseRitualIntroCamera();
    }

    /// <summary>
    /// Returns true for every event while the tour runs, so all input is consumed. Only fresh
    /// presses of the listed keys or buttons skip; Echo repeats are ignored.
    /// </summary>
    bool HandleRitualIntroInput(InputEvent input)
    {
        if (!RitualIntroActive)
            return false;
        // Both logical and physical keycodes are checked so the skip keys work under any keyboard
        // layout; the Enter range covers both Enter and keypad Enter.
        bool skip = input is InputEventJoypadButton &&
                (input.IsActionPressed("ui_accept") || input.IsActionPressed("ui_cancel") ||
                input.IsActionPressed(ControllerPauseAction)) ||
            input is InputEventKey { Pressed: true, Echo: false } key &&
                (key.Keycode == Key.Space || key.Keycode == Key.Escape ||
                (key.Keycode >= Key.Enter && key.Keycode <= Key.KpEnter) ||
                key.PhysicalKeycode == Key.Space || key.PhysicalKeycode == Key.Escape ||
                (key.PhysicalKeycode >= Key.Enter &&
                    key.PhysicalKeycode <= Key.KpEnter));
        if (skip)
            StopRitualIntro();
        return true;
    }

    /// <summary>
    /// Safe to call repeatedly. The main camera is restored only if the intro camera is still
    /// current, so a camera made current elsewhere in the meantime is left alone.
    /// </summary>
    void StopRitualIntro()
    {
        if (!RitualIntroActive)
            return;
        _ritualIntroShots.Clear();
        _ritualIntroLayer.Hide();
        _ritualIntroLight.Hide();
        _ritualIntroFill.Hide();
        if (_ritualIntroHud is not null)
            _ritualIntroHud.Visible = _ritualIntroHudWasVisible;
        _ritualIntroHud = null;
        if (_ritualIntroCamera.Current)
            _camera.MakeCurrent();
        ClearQueuedInputs(false);
    }

    /// <summary>
    /// Copies the shot's captions, lens and lighting. The skip hint shows the 1-based shot number
    /// out of the total.
    /// </summary>
    void ShowRitualIntroShot()
    {
        RitualIntroShot shot = _ritualIntroShots[_ritualIntroShotIndex];
        _ritualIntroTitle.Text = shot.Title;
        _ritualIntroRoom.Text = shot.Location;
        _ritualIntroAction.Text = shot.Direction;
        _ritualIntroSkip.Text = GameFormat(
            _usingController ? "South button · Skip {0}/{1}" : "Esc / Space / Enter · Skip {0}/{1}",
            _ritualIntroShotIndex + 1, _ritualIntroShots.Count);
        _ritualIntroCamera.Fov = shot.FieldOfView;
        _ritualIntroLight.LightEnergy = shot.LightEnergy;
        _ritualIntroFill.Position = shot.Focus + Vector3.Up * 1.48f;
        PoseRitualIntroCamera();
    }

    void PoseRitualIntroCamera()
    {
        RitualIntroShot shot = _ritualIntroShots[_ritualIntroShotIndex];
        // Progress through the shot comes from SmoothRange and is scaled by _cameraShake; when
        // that is 0 the camera holds at Start.
        float amount = SmoothRange(_ritualIntroShotElapsed, 0, shot.Duration) * _cameraShake;
        _ritualIntroCamera.Position = shot.Start.Lerp(shot.End, amount);
        _ritualIntroCamera.LookAt(shot.Focus);
    }

    /// <summary>
    /// Builds the whole stage once, keyed on the camera being null, since every other intro node is
    /// created in the same pass.
    /// </summary>
    void EnsureRitualIntroStage()
    {
        if (_ritualIntroCamera is not null)
            return;
        _ritualIntroCamera = new Camera3D
        {
            Name = "RitualOpeningCamera",
            Near = 0.06f,
            Far = 28
        };
        AddChild(_ritualIntroCamera);
        _ritualIntroLight = new SpotLight3D
        {
            Name = "RelicKey",
            Visible = false,
            Position = new Vector3(-0.23f, 0.16f, 0.04f),
            LightColor = Color.FromHtml("#eecbab"),
            SpotRange = 8f,
            SpotAngle = 39f,
            SpotAttenuation = 0.8f,
            LightSize = 0.06f,
            ShadowEnabled = _graphicsQuality != GraphicsQuality.Performance
        };
        // The key light is a child of the camera, so it follows every camera move.
        _ritualIntroCamera.AddChild(_ritualIntroLight);
        _ritualIntroFill = new OmniLight3D
        {
            Name = "RitualOpeningFill",
            Visible = false,
            LightColor = Color.FromHtml("#b1b6b8"),
            LightEnergy = 0.72f,
            OmniRange = 6.5f,
            OmniAttenuation = 1.25f,
            ShadowEnabled = false
        };
        AddChild(_ritualIntroFill);

        // Layer 14 draws the captions in their own canvas layer, and the ignore mouse filters stop
        // this overlay from taking pointer events.
        _ritualIntroLayer = new CanvasLayer { Name = "RitualOpening", Layer = 14, Visible = false };
        AddChild(_ritualIntroLayer);
        Control root = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        _ritualIntroLayer.AddChild(root);
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // A vertical gradient over the bottom third darkens the view behind the captions, fading
        // from clear to near-black.
        TextureRect shade = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            AnchorTop = 0.66f,
            AnchorRight = 1,
            AnchorBottom = 1,
            Texture = new GradientTexture2D
            {
                Width = 2,
                Height = 128,
                FillFrom = new Vector2(0.5f, 0),
                FillTo = new Vector2(0.5f, 1),
                Gradient = new Gradient
                {
                    Offsets = [0, 0.43f, 1],
                    Colors =
                    [
                        new Color(0.024f, 0.015f, 0.014f, 0),
                        new Color(0.024f, 0.015f, 0.014f, 0.76f),
                        Color.FromHtml("#080706")
                    ]
                }
            }
        };
        root.AddChild(shade);
        // Bottom-anchored label helper: the negative bottomOffset sets how far above the screen
        // edge its top sits, with 42 px side margins.
        Label Caption(int fontSize, string color, float bottomOffset)
        {
            Label label = new()
            {
                AnchorTop = 1,
                AnchorRight = 1,
                AnchorBottom = 1,
                OffsetLeft = 42,
                OffsetRight = -42,
                OffsetTop = bottomOffset,
                OffsetBottom = 0,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            label.AddThemeFontSizeOverride("font_size", fontSize);
            label.AddThemeColorOverride("font_color", new Color(color));
            label.AddThemeColorOverride("font_outline_color", Color.FromHtml("#080706"));
            label.AddThemeConstantOverride("outline_size", 3);
            root.AddChild(label);
            return label;
        }
        _ritualIntroTitle = Caption(32, "#f2e7ce", -130);
        _ritualIntroRoom = Caption(16, "#d8b984", -81);
        _ritualIntroAction = Caption(17, "#e5dfd2", -53);
        _ritualIntroSkip = Caption(14, "#e5dfd2", -47);
        // The skip hint shares the bottom band with the direction line but is right-aligned so the
        // two do not collide.
        _ritualIntroSkip.HorizontalAlignment = HorizontalAlignment.Right;
    }

    /// <summary>
    /// Shot order is each relic sorted by kind, then the altar, the inner circle when one exists,
    /// and finally the exit.
    /// </summary>
    static List<RitualIntroShot> BuildRitualIntroShots(
        GameState state,
        RitualState ritual,
        ActorState viewer)
    {
        List<RitualIntroShot> shots = new(6);
        foreach (RitualRelic relic in ritual.Relics.OrderBy(relic => relic.Kind))
        {
            shots.Add(FrameRitualIntroShot(state.House, viewer, relic.SpawnFloor,
                relic.SpawnPosition, 0.83f, 1.5f,
                2.28f, 1.04f, 47, 3.7f,
                RitualRules.RelicName(relic.Kind),
                RitualRoom(state, relic.SpawnFloor, relic.SpawnPosition),
                "Recover the three relics."));
        }

        bool twinCircles = ritual.AlternateCircle is not null;
        // The 24 seconds shown here is fixed text and is not read from HoldoutRequiredTicks.
        int holdoutSeconds = 24;
        string holdoutActor = ritual.RequiresPlayer ? "player" : "hider";
        shots.Add(FrameRitualIntroShot(state.House, viewer, ritual.AnchorFloor,
            ritual.AnchorPosition, 0.35f, 2.22f, 4.4f,
            twinCircles ? 1.3f : 1.58f, 63, 4.4f,
            twinCircles ? "Altar and Gallery Circle" : "Altar and Ritual Circle",
            RitualRoom(state, ritual.AnchorFloor, ritual.AnchorPosition),
            twinCircles
                ? "Bring all three relics to the altar."
                : $"Bring the relics here. A {holdoutActor} holds the circle for {holdoutSeconds} seconds."));
        if (ritual.AlternateCircle is { } alternate)
        {
            shots.Add(FrameRitualIntroShot(state.House, viewer, alternate.Floor,
                alternate.Position, 0.29f, 2.3f, 4.45f, 1.36f, 62, 4.4f,
                "Inner Circle",
                RitualRoom(state, alternate.Floor, alternate.Position),
                $"Choose a circle. Keep a {holdoutActor} inside for {holdoutSeconds} seconds."));
        }
        // Outbuildings houses frame the outdoor hatch like the other shots. Otherwise a hand-built
        // shot starts 4.5 units along -X and 1.56 up from the manor exit, drifts 0.28 right, and
        // looks at a point 1.6 above it.
        if (state.House.Style == HouseStyle.Outbuildings)
        {
            shots.Add(FrameRitualIntroShot(state.House, viewer, 0,
                ritual.ExitPosition, 0.13f, 1.85f, 3.0f, 1.25f, 61, 4.7f,
                "Escape Hatch", "Outside",
                "The hatch opens when the circle timer ends."));
        }
        else
        {
            Vector3 exit = RitualWorldPosition(ritual.ExitPosition, 0);
            Vector3 pullback = exit + new Vector3(-4.5f, 1.56f, 0);
            shots.Add(new RitualIntroShot(pullback, pullback + Vector3.Right * 0.28f,
                exit + Vector3.Up * 1.6f, 1.25f, 61, 4.7f, "Manor Exit",
                "Entrance Gallery · " + ManorFloorName(0),
                "The gate opens when the circle timer ends."));
        }
        return shots;
    }
}
