/*
 * Builds and runs practice mode: a practice menu with survivor and hunter choices and a listening
 * drill, plus the per-frame world presentation. The menu opens over a screen, remembering that
 * screen and the focused control so closing can restore both. Starting a practice hides the menu
 * inside the local-match loading callback. A hunter practice is marked by a stored actor id, and
 * each frame PresentPractice reads the simulation state to drive its HUD and retry button. The
 * same file also builds the Observatory prologue entry, which starts a fixed Case challenge and
 * places clue cards at its stations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Creates both entry buttons and the hidden full-screen menu, then wires controller focus by
    /// hand. Back leads down to Hunter. Both choices lead up to Back, left and right to each other,
    /// and down to the listening drill button. That button leads back up to Survivor.
    /// </summary>
    private void BuildPracticeMenu(CanvasLayer layer)
    {
        OnlineButton(_evidenceRoom, "PRACTICE", new Vector2(846, 58), new Vector2(169, 40), () => OpenPractice(_evidenceRoom)).Name = "EvidencePracticeButton";
        var solo = AddTitleAction(_soloSetup, "Practice", new Vector2(212, 50), new Vector2(138, 40), () => OpenPractice(_soloSetup), true);
        solo.Name = "SoloPracticeButton";
        // The solo entry is hidden in the Observatory demo; the evidence-room entry is not.
        solo.Visible = !IsObservatoryDemo;

        // Stays hidden until OpenPractice; it is sized to the 1280x720 layout so it covers the
        // origin screen.
        _practiceMenu = new ColorRect { Name = "PracticeMenu", Color = new Color("#101618"), Size = new Vector2(1280, 720), Visible = false };
        layer.AddChild(_practiceMenu);
        StyleMenuHeading(OnlineText(_practiceMenu, "Practice", new Vector2(90, 48), new Vector2(760, 62), 43));
        var back = OnlineButton(_practiceMenu, "BACK", new Vector2(1030, 58), new Vector2(160, 40), ClosePractice);
        AddMenuRule(_practiceMenu, new Vector2(90, 125), new Vector2(1100, 1));
        // The two panels are 540 wide at x 90 and x 650, leaving a 20 px gap. The survivor button
        // is kept in a field because OpenPractice gives it focus.
        _practiceSurvivor = AddPracticeChoice("Survivor", "Follow the Ritual tutorial to recover a relic, hold the circle, and escape. Take as long as you need.", "PRACTICE SURVIVOR", 90, () => StartPractice(false));
        var hunter = AddPracticeChoice("Hunter", "Play as the Caretaker. Try Reveal and Shadow Dash while tracking down one AI survivor on a single floor.", "PRACTICE HUNTER", 650, () => StartPractice(true));
        back.FocusNeighborBottom = back.GetPathTo(hunter);
        _practiceSurvivor.FocusNeighborTop = _practiceSurvivor.GetPathTo(back);
        _practiceSurvivor.FocusNeighborRight = _practiceSurvivor.GetPathTo(hunter);
        hunter.FocusNeighborTop = hunter.GetPathTo(back);
        hunter.FocusNeighborLeft = hunter.GetPathTo(_practiceSurvivor);
        var listeningButton = OnlineButton(_practiceMenu, "LISTENING DRILL", new Vector2(90, 411), new Vector2(540, 48), OpenListeningDrill);
        _practiceSurvivor.FocusNeighborBottom = _practiceSurvivor.GetPathTo(listeningButton);
        hunter.FocusNeighborBottom = hunter.GetPathTo(listeningButton);
        listeningButton.FocusNeighborTop = listeningButton.GetPathTo(_practiceSurvivor);

        BuildListeningDrill(layer, listeningButton);
    }

    /// <summary>
    /// Adds a 540x227 panel to _practiceMenu with heading, description and start button, so
    /// _practiceMenu must already exist. Only the button is returned, for focus wiring.
    /// </summary>
    private Button AddPracticeChoice(string title, string description, string action, float x, Action start)
    {
        var panel = new Panel { Position = new Vector2(x, 155), Size = new Vector2(540, 227) };
        panel.AddThemeStyleboxOverride("panel", HudPanelStyle(new Color("#151c1d"), new Color("#655441"), 1));
        _practiceMenu.AddChild(panel);
        StyleMenuHeading(OnlineText(panel, title, new Vector2(24, 19), new Vector2(492, 49), 29));
        OnlineText(panel, description, new Vector2(24, 77), new Vector2(492, 66), 18);
        return OnlineButton(panel, action, new Vector2(24, 154), new Vector2(492, 48), start);
    }

    /// <summary>
    /// Ignored while online work or a local load is running, or when the menu is already open.
    /// Reopening would overwrite the saved origin and return focus with the menu's own controls.
    /// The focus owner is read before the origin is hidden.
    /// </summary>
    private void OpenPractice(Control origin)
    {
        if (_onlineBusy || _loadingLocalMatch || _practiceMenu.Visible) return;
        _practiceOrigin = origin;
        _practiceReturnFocus = GetViewport().GuiGetFocusOwner();
        origin.Hide();
        _practiceMenu.Show();
        _practiceSurvivor.GrabFocus();
    }

    /// <summary>
    /// Copies the saved origin and focus first because HidePracticeMenu clears both fields. Focus
    /// returns only to a control that still exists and is visible in the tree.
    /// </summary>
    private void ClosePractice()
    {
        var origin = _practiceOrigin;
        var focus = _practiceReturnFocus;
        HidePracticeMenu();
        origin?.Show();
        if (focus is not null && GodotObject.IsInstanceValid(focus) && focus.IsVisibleInTree()) focus.GrabFocus();
    }

    /// <summary>
    /// Hides the menu and forgets the origin without showing it again. StartPractice uses this so
    /// the match, not the previous screen, replaces the menu.
    /// </summary>
    private void HidePracticeMenu()
    {
        _practiceMenu.Hide();
        _practiceOrigin = null;
        _practiceReturnFocus = null;
    }

    /// <summary>
    /// Handles cancel or controller pause for the innermost open layer: the listening drill closes
    /// before the practice menu. The event is marked handled so nothing else acts on the same
    /// press. False means the caller should keep processing it.
    /// </summary>
    private bool TryClosePractice(InputEvent input)
    {
        if (!input.IsActionPressed("ui_cancel") && !input.IsActionPressed(ControllerPauseAction)) return false;
        if (_listeningDrill.Visible) CloseListeningDrill();
        else if (_practiceMenu.Visible) ClosePractice();
        else return false;
        GetViewport().SetInputAsHandled();
        return true;
    }

    /// <summary>
    /// Refuses to start while loading, busy online, or connected to an online client. The menu is
    /// hidden inside the loading callback, so it stays up until the load runs the match setup.
    /// </summary>
    private async void StartPractice(bool hunter)
    {
        if (_loadingLocalMatch || _onlineBusy || _onlineClient is not null) return;
        await RunLocalMatchLoadingAsync(() =>
        {
            HidePracticeMenu();
            if (hunter) StartHunterPractice();
            else StartRitualTutorial();
        });
    }

    /// <summary>
    /// Uses a fixed config so every run gets the same house: seed 1, one floor, 32x24 Farmhouse, a
    /// 2-second hiding phase and a 180-second round. The local actor is the only Haunted one,
    /// against one Hider. Its id is stored for IsHunterPractice, the ability flags are reset, and
    /// the camera faces yaw -π/2 before entering the match.
    /// </summary>
    private void StartHunterPractice()
    {
        _simulation = new GameSimulation(new GameConfig
        {
            MatchMode = MatchMode.Tag,
            SurvivalMissions = true,
            Style = HouseStyle.Farmhouse,
            MansionFloors = 1,
            ProceduralHouses = true,
            HouseWidth = 32,
            HouseHeight = 24,
            Seed = 1,
            HidingTimeSeconds = 2,
            RoundTimeSeconds = 180,
            HiderWalkSpeed = 2.6f,
            HiderSprintSpeed = 4.1f
        });
        var hunter = _simulation.AddActor("You", Team.Haunted, appearance: _playerAppearance);
        _simulation.AddActor("Mara", Team.Hider, true);
        _hunterPracticeActorId = hunter.Id;
        _practicedReveal = _practicedDash = false;
        _yaw = -Mathf.Pi / 2;
        _pitch = 0;
        EnterLocalMatch(hunter);
    }

    /// <summary>
    /// True only offline, when a practice id was recorded, when it is the current local actor and
    /// when that actor is still in the state. A leftover id from an earlier practice stops matching
    /// once another match changes the local actor.
    /// </summary>
    private bool IsHunterPractice(GameState state) => _onlineClient is null && _hunterPracticeActorId != Guid.Empty && _hunterPracticeActorId == _localActorId && state.Actors.ContainsKey(_hunterPracticeActorId);

    /// <summary>
    /// The HUD ignores the mouse so it never blocks clicks. The retry button sits on the session
    /// panel and works out the practice kind at click time from the current simulation. Showing the
    /// session panel or the main menu hides the HUD; hiding the session panel hides the retry
    /// button.
    /// </summary>
    private void BuildPracticeHud(Node layer)
    {
        _hunterPracticeHud = new Panel { Name = "HunterPracticeHud", Position = new Vector2(841, 76), Size = new Vector2(406, 180), Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _hunterPracticeHud.AddThemeStyleboxOverride("panel", HudPanelStyle(new Color("#131b1de6"), new Color("#655441"), 1));
        layer.AddChild(_hunterPracticeHud);
        CreateHudLabel(_hunterPracticeHud, new Vector2(15, 10), new Vector2(376, 33), 17, new Color("#f2e7d0")).Text = "Hunter practice";
        _hunterPracticeSteps = CreateHudLabel(_hunterPracticeHud, new Vector2(15, 47), new Vector2(376, 75), 14, new Color("#eee5d4"));
        _hunterPracticeSteps.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _hunterPracticeLead = CreateHudLabel(_hunterPracticeHud, new Vector2(15, 129), new Vector2(376, 44), 14, new Color("#dec38e"));
        _hunterPracticeLead.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        _retryPractice = OnlineButton(_sessionPanel, "RETRY PRACTICE", new Vector2(40, 510), new Vector2(720, 48), () => StartPractice(_simulation is not null && IsHunterPractice(_simulation.State)));
        _retryPractice.Visible = false;
        StylePrimaryButton(_retryPractice);
        _sessionPanel.VisibilityChanged += () =>
        {
            if (_sessionPanel.Visible) _hunterPracticeHud.Hide();
            else _retryPractice.Hide();
        };
        _menu.VisibilityChanged += () =>
        {
            if (_menu.Visible) _hunterPracticeHud.Hide();
        };
    }

    /// <summary>
    /// Runs each frame for hunter practice and the Ritual tutorial. It moves and relabels the retry
    /// button, keeps the HUD's visibility in step, records which abilities were tried and writes
    /// the end-of-round summary.
    /// </summary>
    private void PresentPractice(GameState state)
    {
        var hunter = IsHunterPractice(state);
        var tutorial = _onlineClient is null && _simulation?.Config.RitualTutorial == true;
        var practice = hunter || tutorial;
        var finished = state.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon;
        var showRestart = _sessionPanel.Visible && practice;
        var retryText = finished ? "RETRY PRACTICE" : "RESTART PRACTICE";
        // True only on the frame the button turns into RETRY: the round ends while the session
        // panel shows RESTART at y 432, the text changes and it moves to y 510. On later frames
        // the text already matches, so controller focus is grabbed once, not every frame.
        var retryShown = showRestart && finished && (!_retryPractice.Visible || _retryPractice.Text != retryText);
        _retryPractice.Text = retryText;
        _retryPractice.Position = new Vector2(40, finished ? 510 : 432);
        _retryPractice.Visible = showRestart;
        if (retryShown && _usingController && !_settingsPanel.Visible && !_controlsPanel.Visible && !_navigationPanel.Visible) _retryPractice.GrabFocus();
        // The HUD shows only during an unfinished hunter practice with neither the main menu nor
        // the session panel open.
        _hunterPracticeHud.Visible = hunter && !finished && !_menu.Visible && !_sessionPanel.Visible;
        if (!hunter) return;
        var hunterState = state.Actors[_hunterPracticeActorId];
        // The flags latch with |=. Any positive cooldown means the ability was used, and the flag
        // stays true after the cooldown runs out.
        _practicedReveal |= hunterState.Cooldowns.GetValueOrDefault(AbilityKind.RevealPulse) > 0;
        _practicedDash |= hunterState.Cooldowns.GetValueOrDefault(AbilityKind.ShadowDash) > 0;
        if (showRestart && finished)
        {
            // Any tag counts as success. Otherwise HidersWon reads as an escape, and any other
            // finish reads as time running out.
            _sessionTitle.Text = hunterState.HunterTags > 0 ? "HUNTER PRACTICE COMPLETE" : "HUNTER PRACTICE ENDED";
            _sessionRoster.Text = PracticeOutcome("Reveal", _practicedReveal) + "\n" + PracticeOutcome("Shadow Dash", _practicedDash) + "\n" + (hunterState.HunterTags > 0 ? "Caught the survivor." : state.Phase == RoundPhase.HidersWon ? "The survivor escaped." : "Time ran out before the capture.");
        }
        if (!_hunterPracticeHud.Visible) return;
        if (state.Phase == RoundPhase.Hiding)
        {
            _hunterPracticeSteps.Text = "The survivor has a head start. Abilities unlock when the hunt begins.";
            // The countdown rounds up, so 1.2 seconds left shows as 2s.
            _hunterPracticeLead.Text = $"Hunt begins in {MathF.Ceiling(state.PhaseTimeRemaining):0}s";
            return;
        }
        _hunterPracticeSteps.Text = PracticeAbility("Reveal", "slot_1", _practicedReveal) + "\n" + PracticeAbility("Shadow Dash", "slot_2", _practicedDash) + "\nGet close to capture. Aim your dash down a clear path.";
        // Takes the first Hider in the actor map, the single AI survivor this practice adds. The
        // room falls back to Gallery when no room contains the survivor's position.
        var survivor = state.Actors.Values.First(actor => actor.Team == Team.Hider);
        var room = HouseGeometry.FindRoom(state.House, survivor.Floor, survivor.Position)?.Name ?? "Gallery";
        _hunterPracticeLead.Text = "Practice hint · " + DisplayActorName(survivor) + " near " + room;
    }

    /// <summary>
    /// An unused ability shows its key cap and label, for example the slot_1 key then Reveal; a
    /// used one shows only that it was used.
    /// </summary>
    private string PracticeAbility(string label, string action, bool used) => used ? label + " used" : KeyCap(action) + "  " + label;

    private static string PracticeOutcome(string label, bool used) => used ? label + " used." : label + " available to try on your next run.";

    /// <summary>
    /// Per-frame rendering of the simulation; with no simulation it only clears objective
    /// highlights. The local actor may be missing, so local-only steps are guarded while world
    /// steps still run.
    /// </summary>
    private void UpdatePresentation(double delta)
    {
        if (_simulation is null) { ClearObjectiveHighlights(); return; }
        UpdateTagPresentation();
        UpdateWatcherPresentation();
        RestoreSignatureFixturePose();
        UpdateLivingHousePresentation();
        AdvanceSignatureFixtureMotion((float)delta);
        PresentSprintFootprints(_simulation.State);
        UpdateMansionReactions((float)delta);
        UpdateObservatoryDome(_simulation.State, _simulation.Config.FixedDelta, (float)delta);
        UpdateHangingChains((float)delta);
        PresentFuseBoxes(_simulation.State.House);
        var now = Time.GetTicksMsec();
        var state = _simulation.State;
        var local = state.Actors.GetValueOrDefault(_localActorId);
        // Spectating is never considered during a world capture or without a local actor.
        var voodooSpectating = local is not null && !WorldCaptureInProgress && IsVoodooSpectating(state, local);
        var followedHider = voodooSpectating ? FollowedVoodooHider(state) : null;
        if (local is not null) UpdateVoodooPresentation(state, local, followedHider, (float)delta);
        UpdateDoorContactCues(state, now);
        ObserveHunterAnimationIncidents();
        foreach (var actor in _simulation.State.Actors.Values)
        {
            if (!_actorNodes.TryGetValue(actor.Id, out var node)) continue;
            // A captured actor is shown lying down only in missions or Case rounds and only without
            // voodoo rules; otherwise captured or escaped actors are not drawn.
            var downed = actor.Condition == ActorCondition.Captured && (state.Mission is not null || state.MatchMode == MatchMode.Case) && !VoodooRules.IsEnabled(state);
            // The local actor and the followed hider are skipped because the camera shows their
            // view. A captured actor is drawn only when downed; escaped actors are never drawn.
            var observedByLocal = actor.Id != _localActorId && actor.Id != followedHider?.Id && (downed || actor.Condition is not (ActorCondition.Captured or ActorCondition.Escaped));
            // While spectating, teammates stay visible, but opponents appear only when the
            // followed hider can see them.
            var visible = observedByLocal && !actor.HiddenSpotId.HasValue && SpectatorVisibilityRules.HasPose(actor)
                && (!voodooSpectating || actor.Team == local!.Team || followedHider is not null && SpectatorVisibilityRules.CanSeeOpponent(state, followedHider, actor));
            // Visibility is written only when it changes.
            if (node.Visible != visible) node.Visible = visible;
            if (visible)
            {
                var pose = GetActorRenderPose(actor);
                node.Position = pose.Feet + (downed ? Vector3.Up * 0.24f : Vector3.Zero);
                // A downed actor is lifted 0.24 and tipped back by 0.94 of a right angle, about
                // -1.48 rad, with a 0.07 roll. Its animation is skipped.
                node.Rotation = new Vector3(downed ? -Mathf.Pi / 2 * .94f : 0f, pose.Yaw, downed ? .07f : 0f);
                if (!downed)
                {
                    if (actor.Team == Team.Haunted)
                    {
                        AnimateHunterPresentation(actor, node, pose.WraithCling);
                        PresentSignatureActor(_simulation.State, actor, node);
                    }
                    else AnimateSurvivor(actor, node, (float)delta);
                }
            }
        }
        foreach (var door in _simulation.State.House.Doors.Values)
            if (_doorNodes.TryGetValue(door.Id, out var visual))
            {
                // Locked counts an active lock, a barricade, or a deadbolt latch whose tick is
                // still in the future.
                var presentation = (door.IsSealed, locked: door.IsLocked || door.IsBarricaded || door.DeadboltLatchAtTick > _simulation.State.Tick, seal: HauntSealRules.IsActive(door));
                // The structural visuals are rebuilt only when a door is first seen or its sealed
                // state flips. The hinge is hidden for a sealed door unless it is a mission door.
                // The passage shows only for a sealed, non-mission door without an escape grate,
                // and the frames hide while the passage shows.
                var changed = !_doorPresentationState.TryGetValue(door.Id, out var last) || last.IsSealed != presentation.IsSealed;
                if (changed) { var permanent = IsMissionDoor(door.Id); visual.Hinge.Visible = !door.IsSealed || permanent; var passageVisible = door.IsSealed && !permanent && !ShowsEscapeGrate(door.Id); if (_sealedPassages.TryGetValue(door.Id, out var passage)) passage.Visible = passageVisible; PresentRoomPlaques(door); if (_doorFrames.TryGetValue(door.Id, out var frames)) foreach (var frame in frames) frame.Visible = !passageVisible; }
                // On first sight last holds default values, all false.
                if (changed || last != presentation) _doorPresentationState[door.Id] = presentation;
                // The seal marker and security visuals also update on the frame their state turns
                // off, because the last value is still true then.
                PresentDoorContactPose(door, visual, (float)delta); if (presentation.seal || last.seal) UpdateSealMarker(door); if (presentation.locked || last.locked) UpdateDoorSecurity(door);
            }
        foreach (var light in _simulation.State.House.Lights.Values)
        {
            UpdateWallSwitch(light, (float)delta);
            // Light energy follows the ritual scale for every lamp except _returningLamp, and it
            // is written only when it differs noticeably.
            if (_houseLightNodes.TryGetValue(light.Id, out var node)) { if (node.Visible != light.IsOn) node.Visible = light.IsOn; if (_returningLamp != node) { var ritualEnergy = FixtureEnergy * RitualRelicTacticsRules.FixtureIntensityScale(state, light); if (!Mathf.IsEqualApprox(node.LightEnergy, ritualEnergy)) node.LightEnergy = ritualEnergy; } }
        }
        UpdateFloorCollapsePresentation();
        if (local is not null)
        {
            // While spectating, the voodoo camera follows the watched hider. Flares and the case
            // view then use that hider instead of the local actor.
            if (voodooSpectating) PresentVoodooCamera(local, followedHider);
            else PresentLocalView(state, local, (float)delta);
            UpdateCreditCaches(state, local); UpdateGameplayHud(local, voodooSpectating);
            PresentFlares(state, followedHider ?? local);
        }
        PresentMissionWorld(state);
        PresentObservatoryCase(state, followedHider ?? local);
        PresentRitualWorld(state, (float)delta);
        PresentObjectiveHighlights(state, local);
        PresentLooseProps(state, (float)delta);
        PresentOutbuildings(state, (float)delta);
        PresentRailDepot(state, (float)delta);
    }

    /// <summary>
    /// The camera position adds the fall offset. The rotation combines pitch and yaw with the
    /// fall's pitch and roll, the peek roll and the stride roll. A captured local actor gets a
    /// visible mouse cursor.
    /// </summary>
    private void PresentLocalView(GameState state, ActorState local, float delta)
    {
        var cameraFall = UpdateLocalFallCamera(local);
        _camera.Position = GetLocalCameraPosition(local, delta) + cameraFall.Position;
        var peekRoll = ApplyFirstPersonPeek(local, delta);
        _camera.Rotation = new Vector3(_pitch + cameraFall.Pitch, _yaw, cameraFall.Roll + peekRoll + _strideCameraRoll);
        PresentCarriedLight(local, true);
        PresentNightVision(local);
        UpdateFirstPersonHands(local, delta);
        UpdateVisionCover(state, local);
        if (local.Condition == ActorCondition.Captured) Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    /// <summary>
    /// The button's visibility is rechecked when solo setup shows or hides, when the mode or map
    /// changes, and once now to set its start state.
    /// </summary>
    private void BuildSoloPrologueEntry()
    {
        _soloPrologueButton = AddTitleAction(_soloSetup, "Play prologue", new Vector2(270, 429), new Vector2(180, 40), async () => await StartObservatoryPrologue(), true);
        _soloPrologueButton.TooltipText = "Investigate the missing astronomer in a short solo case.";
        _soloSetup.VisibilityChanged += RefreshSoloPrologueEntry;
        _soloMode.ItemSelected += _ => RefreshSoloPrologueEntry();
        _soloMap.ItemSelected += _ => RefreshSoloPrologueEntry();
        RefreshSoloPrologueEntry();
    }

    private void RefreshSoloPrologueEntry()
    {
        // The prologue entry appears only in solo setup, in Case mode on the Observatory map,
        // and never in the Observatory demo.
        _soloPrologueButton.Visible = !IsObservatoryDemo && _soloSetup.Visible && SoloMenuMode() == MatchMode.Case && MapChoice(_soloMap) == HouseStyle.Observatory;
    }

    /// <summary>
    /// Refuses to start while busy, loading or with a match already running. The challenge is
    /// fixed: the first Observatory seed, Normal difficulty and a Wraith hunter.
    /// </summary>
    private async Task StartObservatoryPrologue()
    {
        if (_onlineBusy || _loadingLocalMatch || _simulation is not null) return;
        _evidenceRoom.Hide(); _soloSetup.Hide();
        var challenge = new CaseChallenge("observatory-prologue-v1", "The Last Minute", HouseStyle.Observatory, CaseMapRules.FirstSeed(HouseStyle.Observatory), AiDifficulty.Normal, 0, 0, HunterArchetype.Wraith);
        await RunLocalMatchLoadingAsync(() =>
        {
            StartLocalMatch(MatchMode.Case, challenge.Difficulty, challenge);
            // Copied after StartLocalMatch so the prologue id matches the new local actor, which
            // IsObservatoryPrologue checks.
            _prologueActorId = _localActorId;
            ResetStoryNoteRound(_simulation!.State, true);
            ShowPrologueNote(_simulation.State, new("prologue-opening", "The Last Minute", "The astronomer disappeared at 11:59. In the nights since, the same minute has played again. Check the plate in the darkroom or the watchman’s service log."));
        });
    }

    /// <summary>
    /// Requires the recorded prologue actor to still be the local actor, offline, in a Case match
    /// on the Observatory.
    /// </summary>
    private bool IsObservatoryPrologue(GameState state) => _prologueActorId == _localActorId && _onlineClient is null && state.MatchMode == MatchMode.Case && state.House.Style == HouseStyle.Observatory;

    /// <summary>
    /// Gives clues for five station kinds; any other site gets null and no prologue card.
    /// </summary>
    private static StoryClue? PrologueStationClue(ObservatoryCaseSiteKind site) => site switch
    {
        ObservatoryCaseSiteKind.Darkroom => new("prologue-exposure", "Exposure log", "Three plates are stamped 11:59. Each shows the same pale figure above the shutters. On the third, it has turned towards the camera."),
        ObservatoryCaseSiteKind.DomeShutter => new("prologue-clock", "Dome clock", "The dome clock slips back to 11:59 as the shutters turn. In the last plate, the figure is closer to the lens. It remembers what happened before."),
        ObservatoryCaseSiteKind.DomeSignal => new("prologue-reply", "Reply from Last Stop", "The lamp gets a reply from the rail depot. ‘11:59. Still no dawn.’ The gantry is clear while the Observatory waits for a second reply."),
        ObservatoryCaseSiteKind.WorkshopCrank => new("prologue-watchman", "Watchman’s service log", "Three return slips read 11:59. Each describes the same final bell. The last slip reads, ‘Use the garage while the bell is still ringing.’"),
        ObservatoryCaseSiteKind.GarageShutter => new("prologue-service-clock", "Garage time clock", "The service clock falls back to 11:59. The watchman wrote that the bell only repeats indoors. Step across the garage threshold while it stays open."),
        _ => null
    };

    /// <summary>
    /// Places a card only where a clue exists; the two shutter stations also get a clock built with
    /// the card's paper and ink.
    /// </summary>
    private static void AddPrologueClueProp(Node3D station, ObservatoryCaseSiteKind site)
    {
        var clue = PrologueStationClue(site);
        if (clue is null) return;
        var (paper, ink) = AddStoryEvidenceCard(station, "PrologueEvidenceCard");
        if (site is ObservatoryCaseSiteKind.DomeShutter or ObservatoryCaseSiteKind.GarageShutter) BuildPrologueClock(station, paper, ink);
    }

    /// <summary>
    /// Places a field evidence card only at sites that have a case story note.
    /// </summary>
    private static void AddCaseStoryProp(Node3D station, HouseStyle style, ObservatoryCaseSiteKind site)
    {
        if (CaseStoryNotes.At(style, site) is not null) AddStoryEvidenceCard(station, "FieldEvidenceCard");
    }
}
