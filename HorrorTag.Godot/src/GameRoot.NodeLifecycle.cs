/*
 * Runs the Godot node lifecycle for GameRoot and the manor credit-cache tokens. _Ready builds the
 * world, a preview house, interface and audio, then picks at most one of the benchmark, diagnostic
 * or autostart routes. _PhysicsProcess advances the simulation in fixed ticks from an accumulator,
 * while _Process updates per-frame services and either presents the match or tears match visuals
 * down when no simulation exists. _UnhandledInput passes each event through an ordered chain of
 * handlers, and _ExitTree releases services and audio. StartLocalMatch builds the match config and
 * roster, then EnterLocalMatch starts the round before rebuilding the house and actors.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using System;
using System.Linq;
using System.Text.Json;

namespace HorrorTag.Godot;

/// <summary>GameManager with perspective, physical level geometry, and desktop input.</summary>
public partial class GameRoot : Node3D
{
    /// <summary>
    /// Rebuilds the token mounts for the current house, skipping any cache whose claim string is
    /// already stored, so a collected token does not come back after a rebuild.
    /// </summary>
    private void BuildCreditCacheVisuals(CreditCacheRound round)
    {
        ClearCreditCachePresentation();
        // Recorded before the empty check, so FindCollectibleCreditCache treats this house as
        // built even when it has no caches.
        _creditCacheHouse = _houseRoot;
        if (_creditCaches.Count == 0)
            return;

        _creditCacheRoot = new Node3D { Name = "ManorCreditCaches" };
        _houseRoot.AddChild(_creditCacheRoot);
        // All mounts built in this call share these three materials.
        StandardMaterial3D metal = MakeMaterial(new Color("#493321"), roughness: 0.64f);
        StandardMaterial3D accent = MakeMaterial(new Color("#ab824c"), metallic: 0.28f, roughness: 0.45f);
        StandardMaterial3D glyph = MakeMaterial(
            new Color("#d39854"),
            metallic: 0.92f,
            roughness: 0.8f,
            emissive: new Color("#d39854"),
            emissionEnergy: 0.55f);
        foreach (CreditCache cache in _creditCaches)
        {
            // The claim string comes from the round and the cache floor, and it is the key that is
            // saved and checked to mark the token as taken.
            string claim = round.Claim(cache.Floor);
            if (_creditCacheClaims.Contains(claim))
                continue;
            // The cache position is two-dimensional: its X maps to world X, its Y maps to world Z,
            // and the height is the floor index times FloorHeight, so floor 2 sits at 2 *
            // FloorHeight.
            Node3D mount = new()
            {
                Name = $"ManorCreditCache{cache.Floor}",
                Position = new Vector3(
                    cache.Position.X,
                    cache.Floor * FloorHeight,
                    cache.Position.Y)
            };
            _creditCacheRoot.AddChild(mount);
            // The base cylinder is 0.2 tall and centred at 0.1, so it spans 0 to 0.2, and the
            // torus at 0.205 rests on its top.
            AddPrimitive(
                mount,
                new CylinderMesh { BottomRadius = 0.19f, TopRadius = 0.16f, Height = 0.2f, RadialSegments = 12 },
                Vector3.Up * 0.1f,
                metal);
            AddPrimitive(
                mount,
                new TorusMesh { InnerRadius = 0.1f, OuterRadius = 0.155f, Rings = 12, RingSegments = 8 },
                Vector3.Up * 0.205f,
                accent);
            AddPrimitive(
                mount,
                new CylinderMesh { BottomRadius = 0.028f, TopRadius = 0.028f, Height = 0.038f, RadialSegments = 16 },
                Vector3.Up * 0.216f,
                accent);
            // The two thin glyph bars get the same Y rotation, so together they form one mark on
            // the cap.
            AddPrimitive(
                mount,
                new BoxMesh { Size = new Vector3(0.028f, 0.007f, 0.126f) },
                Vector3.Up * 0.239f,
                glyph,
                new Vector3(0f, 0.25f, 0f));
            AddPrimitive(
                mount,
                new BoxMesh { Size = new Vector3(0.076f, 0.007f, 0.021f) },
                new Vector3(0f, 0.24f, 0.022f),
                glyph,
                new Vector3(0f, 0.25f, 0f));
            // The point light is left out on Performance quality, so those mounts show only their
            // emissive glyph.
            if (_graphicsQuality != GraphicsQuality.Performance)
            {
                mount.AddChild(new OmniLight3D
                {
                    Position = Vector3.Up * 0.45f,
                    LightColor = new Color("#e7a053"),
                    LightEnergy = 0.7f,
                    OmniRange = 1.65f,
                    OmniAttenuation = 1.4f
                });
            }
            // The visual keeps its claim and node so collection can test the claim and hide the
            // node without rebuilding.
            _creditCacheVisuals.Add(new CreditCacheVisual(cache, claim, mount));
        }
    }

    /// <summary>
    /// Returns the first unclaimed cache the rules let the local actor collect, or null when
    /// collection is not allowed in this context at all.
    /// </summary>
    private CreditCacheVisual? FindCollectibleCreditCache(GameState state, ActorState local)
    {
        // When _simulation is null, RitualTutorial reads as null, which is not equal to false, so
        // a missing simulation also blocks collection, just as the tutorial does.
        if (IsHunterPractice(state) || _simulation?.Config.RitualTutorial != false)
            return null;
        // Visuals built for a different house root or a different round are stale. Any online
        // client that is not Closed also blocks collection, while a null client does not.
        if (_creditCacheHouse != _houseRoot ||
            _creditCacheRound != CreditCacheRoundFor(state, local) ||
            _onlineClient is { Status: not OnlineConnectionState.Closed })
        {
            return null;
        }
        foreach (CreditCacheVisual visual in _creditCacheVisuals)
        {
            if (_creditCacheClaims.Contains(visual.Claim))
                continue;
            if (CreditCacheRules.CanCollect(state, local, visual.Cache))
                return visual;
        }
        return null;
    }

    /// <summary>
    /// Uses the same lookup as TryCollectCreditCache, so the prompt appears exactly when the action
    /// would find a cache.
    /// </summary>
    private string? CreditCacheInteractionPrompt(
        GameState state,
        ActorState actor,
        string interact)
    {
        return FindCollectibleCreditCache(state, actor) is null
            ? null
            : $"{interact}  TAKE MANOR TOKEN · +2 CREDITS";
    }

    /// <summary>
    /// Returns true whenever a candidate existed, even if saving failed, so the caller treats the
    /// interaction as used. The claim is added and the node hidden only after the save succeeds, so
    /// a failed save leaves the token in place for a retry.
    /// </summary>
    private bool TryCollectCreditCache(GameState state, ActorState actor)
    {
        CreditCacheVisual? candidate = FindCollectibleCreditCache(state, actor);
        if (candidate is null)
            return false;

        // The sum is done in long and clamped, so a balance of 2147483646 becomes 2147483648 and
        // is clamped to int.MaxValue instead of wrapping negative.
        int balance = (int)Math.Min(int.MaxValue, _credits + 2L);
        // Builds the saved claim list with the new claim appended, without changing
        // _creditCacheClaims until the save succeeds; existing claims a and b plus c give "a|b|c".
        string claims = string.Join('|', _creditCacheClaims.Append(candidate.Claim));
        if (!TrySaveWalletBalance(balance, claims))
        {
            ShowActionFeedback("The token could not be saved. Try again.");
            return true;
        }
        _creditCacheClaims.Add(candidate.Claim);
        candidate.Node.Hide();
        ShowActionFeedback("Manor token collected · +2 credits");
        return true;
    }

    public override void _Ready()
    {
        GetWindow().Title = IsObservatoryDemo ? "No Dawn at Blackwood Demo" : "No Dawn at Blackwood";
        // If Steam launch setup refuses, nothing else is built; _ExitTree checks
        // _steamLaunchRefused for the same reason.
        if (!InitializeSteamLaunch()) return;
        // Turns off the engine's physics jitter fix; the fixed-tick loop in _PhysicsProcess
        // samples motion itself through SampleFixedMotion.
        Engine.PhysicsJitterFix = 0;
        ConfigureFrameRate();
        BuildWorld();
        BuildNightVisionLight();
        ConfigureGraphics();
        // A title-screen house is built from a procedural 40 by 28 config before the interface
        // exists, so the scene has geometry behind the menus.
        HouseState preview = HouseFactory.Create(new GameConfig
        {
            // Keep the startup preview and benchmark on the same self-interlocking
            // footprint used by ordinary solo and online matches.
            ProceduralHouses = true,
            HouseWidth = 40,
            HouseHeight = 28
        });
        BuildHouse(preview);
        BuildInterface();
        BuildSteamTitleInvite();
        BindControllerActions();
        BuildAudio();
        VerifyLegacySaveFixture();
        // Marks when the title became ready, for the benchmark timing.
        _benchmarkTitleReadyMs = Time.GetTicksMsec();
        StartDesktopUpdateCheck();
        // Keep this after first-frame setup so the benchmark includes real presentation cost.
        if (OS.GetCmdlineUserArgs().Contains("--benchmark"))
        {
            RunBenchmark(true);
            return;
        }
        // Each startup route returns, so benchmark, online diagnostic, case-route QA and autostart
        // never run together.
        if (OnlineDiagnostic) { RunOnlineQaDiagnostic(); return; }
        // The case-route QA only runs on the headless display server, and only when its
        // environment flag is set.
        if (DisplayServer.GetName() == "headless"
            && OS.HasEnvironment("HORROR_TAG_CASE_ROUTE_QA"))
        {
            StartCaseRouteDiagnostic();
            return;
        }
        if (OS.HasEnvironment("HORROR_TAG_AUTOSTART"))
        {
            // An unknown or undefined mode name falls back to Tag.
            MatchMode mode = Enum.TryParse(OS.GetEnvironment("HORROR_TAG_RELEASE_SMOKE_MODE"), out MatchMode parsed)
                && Enum.IsDefined(parsed) ? parsed : MatchMode.Tag;
            // Case autostarts use the Observatory unless HORROR_TAG_CAPTURE_STYLE is set; every
            // other mode takes DiagnosticMap().
            HouseStyle diagnosticStyle = mode == MatchMode.Case
                && !OS.HasEnvironment("HORROR_TAG_CAPTURE_STYLE") ? HouseStyle.Observatory : DiagnosticMap();
            // The choice is written into the solo map selector because StartLocalMatch reads the
            // map from that control through MapChoice.
            _soloMap.Select(_soloMap.GetItemIndex((int)diagnosticStyle));
            StartLocalMatch(mode, AiDifficulty.Hard);
            CaptureStartupFrame();
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // Offline, ticking pauses while a local match loads or the ritual intro plays; with an
        // online client, ticks continue regardless.
        if (_simulation == null || (_onlineClient == null && (_loadingLocalMatch || RitualIntroActive))) return;
        // The backlog is capped at 0.25 s so a long frame cannot queue unbounded catch-up ticks;
        // at a tick rate of 30 that allows at most 7 ticks in one call.
        _accumulator = Math.Min(_accumulator + delta, 0.25);
        double fixedDelta = 1.0 / _simulation.Config.TickRate;
        // The tiny tolerance stops floating-point rounding from dropping a tick when the backlog
        // equals one step almost exactly.
        while (_accumulator >= fixedDelta - 0.000000001)
        {
            // Clamped at zero because the tolerance above can make the subtraction slightly
            // negative.
            _accumulator = Math.Max(0, _accumulator - fixedDelta);
            SimulateTick();
            SampleFixedMotion();
            // Tick 5 passes only once per match, so each smoke-test marker prints once.
            if (_simulation.State.Tick == 5 && OS.HasEnvironment("HORROR_TAG_RELEASE_SMOKE"))
            {
                GD.Print("HAUNTED_HUNTER_LOCAL_MATCH_READY");
                if (IsObservatoryDemo && _simulation.State is { MatchMode: MatchMode.Case, House: { Style: HouseStyle.Observatory } })
                    GD.Print("HAUNTED_HUNTER_OBSERVATORY_DEMO_READY");
            }
        }
    }

    /// <summary>
    /// The Steam, capture, online, voice and settings updates run every frame whether or not a
    /// match exists.
    /// </summary>
    public override void _Process(double delta)
    {
        UpdateSteamInvites();
        SampleCaptureFrame(delta);
        UpdateOnlineSession(delta);
        UpdateRitualIntro(_simulation?.State, (float)delta);
        UpdateSettingsVisibility();
        UpdateMicrophone((float)delta);
        UpdateVoiceDiagnostic(delta);
        UpdateProximityVoice();
        UpdateWhisperDucking((float)delta);
        // With no match running, all match-only presentation is hidden or reset, so nothing from
        // the last match stays on the title screen.
        if (_simulation == null)
        {
            UpdateLocalCaseClip(false);
            if (!UpdateListeningDrill((float)delta)) FadeOutAdaptiveScore((float)delta);
            _explorationMap.Hide();
            // The diorama and Traitor Ledger both belong to an observatory match.
            // Clear them when returning to the title or entering another house.
            HideObservatoryCaseDebrief();
            if (_flashlight.Visible) _flashlight.Hide();
            if (_heldFlashlight.Visible) _heldFlashlight.Hide();
            PresentNightVision(null);
            ResetFlarePresentation();
            ResetPipeSteam();
            _visionCover.Hide();
            _visionNotice.Hide();
            UpdateLightingBudget();
            return;
        }
        // Controller turning is held while the team ping wheel is open, so the stick can be used
        // to pick a ping.
        if (!_teamPingWheelOpen) TurnWithController((float)delta);
        UpdatePresentation((float)delta);
        FocusMatchControllerMenu();
        UpdateAtmosphere((float)delta);
        UpdateLightingBudget();
        // Exact-open narrative media is paused by focus, audibility, the map,
        // pause menu, death observation, completion, or a non-playing result.
        UpdateLocalCaseClip(GetWindow().HasFocus());
    }

    /// <summary>
    /// Handlers run in a fixed priority order. The first one that acts marks the event handled and
    /// stops the chain, so page-closing actions win over match input.
    /// </summary>
    public override void _UnhandledInput(InputEvent inputEvent)
    {
        // Match input is blocked while a benchmark runs or a local match loads.
        // Always consume key/mouse/gamepad events here; otherwise leftover lobby
        // input can advance the match before its first explicit player prompt.
        if (_benchmarkRunning || _loadingLocalMatch)
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (HandleRitualIntroInput(inputEvent))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Quit/Cancel belongs to the foreground sub-page before the shared LAN
        // back navigation and before any table or room-code handling below.
        if (TryCloseObservatoryDemoLobby(inputEvent) || TryCloseMatchmaking(inputEvent)
            || TryClosePartyPanel(inputEvent) || TryCloseEvidenceRoom(inputEvent)
            || TryCloseAppearance(inputEvent) || TryCloseCasino(inputEvent) || TryCloseTitleSubpage(inputEvent))
            return;
        // Cancel follows the foreground page: each panel above owns its own action.
        if (_friendsNightPanel.Visible && !_onlineBusy
            && inputEvent.IsActionPressed("ui_cancel"))
        {
            CloseFriendsNight();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_onlinePanel.Visible && !_onlineBusy
            && inputEvent.IsActionPressed("ui_cancel"))
        {
            CloseOnlineRooms();
            GetViewport().SetInputAsHandled();
            return;
        }
        // Without a simulation, or during capture and online diagnostics, nothing below runs.
        if (_simulation == null || DiagnosticCapture || OnlineDiagnostic) return;
        // Dead local Hunters may mark replay evidence even before ordinary
        // spectator orbit. This check follows ordinary menu/modal navigation,
        // so it never consumes typing, result buttons, or host table controls.
        if (TryHandleVoodooInput(_simulation.State, inputEvent))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        if (HandleTeamPingInput(_simulation.State, inputEvent))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Captured mouse motion is always consumed. It turns the view only when the local player
        // is not in voodoo spectating.
        if (inputEvent is InputEventMouseMotion motion && Input.MouseMode == Input.MouseModeEnum.Captured)
        {
            if (!IsLocalVoodooSpectating()) MoveLook(motion);
            GetViewport().SetInputAsHandled();
            return;
        }
        if (IsPauseInput(inputEvent))
        {
            // Pause is an in-match overlay, not a round-reset route. Pressing it again
            // while the resume button is available closes the overlay.
            if (_sessionPanel.Visible && _onlineResume.Visible && !_onlineResume.Disabled)
            {
                _sessionPanel.Hide();
                Input.MouseMode = Input.MouseModeEnum.Captured;
                GetViewport().SetInputAsHandled();
                return;
            }
            Input.MouseMode = Input.MouseModeEnum.Visible;
            _sessionPanel.Visible = true;
            // Offline, the overlay gets its tutorial or hunt text and an enabled resume button;
            // with an online client these fields are left as they are.
            if (_onlineClient == null)
            {
                bool tutorial = _simulation.Config.RitualTutorial;
                _sessionTitle.Text = tutorial ? "RITUAL TUTORIAL" : "THE HUNT CONTINUES";
                _sessionRoster.Text = tutorial
                    ? "Hold " + KeyCap("show_reference") + " during play to see your next objective and controls."
                    : "Hold " + KeyCap("show_reference") + " during play to see your next objective and controls.\nThe house keeps moving while this menu is open.";
                _onlineStart.Visible = false;
                _onlineResume.Visible = true;
                _onlineResume.Disabled = false;
            }
            // Queued inputs and toggles are cleared so actions held when pausing do not carry into
            // play after resuming.
            ClearQueuedInputs(false);
            ResetMatchInputToggles();
            GetViewport().SetInputAsHandled();
            return;
        }
        // With no panel or menu open, a click on the uncaptured window only recaptures the mouse
        // and does not act in the match.
        if (inputEvent is InputEventMouseButton click && click.Pressed
            && Input.MouseMode != Input.MouseModeEnum.Captured
            && !_sessionPanel.Visible && !_onlinePanel.Visible
            && !_menu.Visible)
        {
            Input.MouseMode = Input.MouseModeEnum.Captured;
            GetViewport().SetInputAsHandled();
        }
        else if ((Input.MouseMode == Input.MouseModeEnum.Captured || inputEvent is InputEventJoypadButton)
            && !_menu.Visible && !_sessionPanel.Visible
            && (TryToggleMatchInput(inputEvent) || TryQueueBotOrder(inputEvent) || TryQueueGameplayInput(inputEvent)))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Stops online work, voice, audio and APIs when the node leaves the tree. The Steam store is
    /// disposed first, before the refused-launch check.
    /// </summary>
    public override void _ExitTree()
    {
        _steamStore?.Dispose();
        // After a refused launch, _Ready returned before building the rest, so nothing else here
        // needs releasing.
        if (_steamLaunchRefused)
            return;
        ClearCaseClip(false);
        StopDesktopUpdateCheck();
        _onlineUiStop.Cancel();
        _onlineClient?.Stop();
        _partyApi?.Dispose();
        _matchmakingApi?.Dispose();
        _verifiedIdentityApi?.Dispose();
        _lobbyApi?.Dispose();
        SetMicrophoneMode(MicrophoneMode.Off);
        ClearRemoteVoices();
        _voiceEncoder?.Dispose();
        StopManorActionAudio();
        StopSpatialContactVoices();
        // Each player is stopped, has its stream detached and is freed; players that are null are
        // skipped.
        foreach (AudioStreamPlayer player in new[] {
            _ambientSound, _heartbeatSound, _fastHeartbeatSound, _windSound,
            _interactionSound, _floorboardSound, _creakSound, _thunderSound, _jumpscareSound
        })
        {
            player?.Stop();
            if (player != null)
            {
                player.Stream = null;
                player.Free();
            }
        }
        DisposeFootstepAudio();
        DisposeAdaptiveScore();
        ClearHunterAudio();
        _hunterAttackTakes = Array.Empty<AudioStreamWav>();
        _doorContactTakes = Array.Empty<AudioStreamWav>();
        _scareStings.Clear();
        if (_microphonePlayer != null)
        {
            _microphonePlayer.Stop();
            _microphonePlayer.Stream = null;
            _microphonePlayer.Free();
            _microphonePlayer = null;
        }
        _microphoneCapture = null;
        // The bus is removed only if its index is still in range; -1 then marks it as gone so a
        // second removal is skipped.
        if (_voiceCaptureBus >= 0 && _voiceCaptureBus < AudioServer.BusCount)
        {
            AudioServer.RemoveBus(_voiceCaptureBus);
            _voiceCaptureBus = -1;
        }
        _doorOpenStream = _doorCloseStream = _switchOnStream = _switchOffStream = _matchStream = _lockStream = null;
    }

    private void StartRitualTutorial()
    {
        // The tutorial is a fresh simulation with one human Hider and no other actors.
        _simulation = new GameSimulation(new GameConfig { RitualTutorial = true });
        EnterLocalMatch(_simulation.AddActor("You", Team.Hider, false, appearance: _playerAppearance));
    }

    private void StartLocalMatch(MatchMode mode, AiDifficulty difficulty, CaseChallenge? challenge = null)
    {
        // The observatory demo always forces a Case match with no challenge, whatever was asked
        // for.
        if (IsObservatoryDemo)
        {
            mode = MatchMode.Case;
            challenge = null;
        }
        bool caseMode = mode == MatchMode.Case;
        // A challenge's full data is looked up by its id only for Case matches; other modes use
        // only the fields on the passed challenge.
        CaseChallenge? caseChallenge = caseMode && challenge != null ? CaseSchedule.Find(challenge.Id) : null;
        // Setting HORROR_TAG_SEED to an integer fixes the base seed; otherwise a random one is
        // used.
        bool fixedSeed = int.TryParse(OS.GetEnvironment("HORROR_TAG_SEED"), out int forcedSeed);
        int baseSeed = fixedSeed ? forcedSeed : Random.Shared.Next();
        // The map comes from the demo, then the challenge, then the selector. The selector's
        // random pick uses a Random derived from the base seed, so a forced seed also repeats the
        // map choice.
        HouseStyle style = IsObservatoryDemo ? HouseStyle.Observatory
            : challenge?.Style
            ?? MatchSelection.ResolveMap(MapChoice(_soloMap), new Random(baseSeed ^ 0x4D5A3D0));
        // A challenge seed wins. Otherwise the first Case match on a map in this session uses that
        // map's fixed first seed, unless a seed was forced, and later matches use the base seed.
        int seed = challenge?.Seed
            ?? (caseMode && !fixedSeed && !_startedCaseMaps.Contains(style)
                ? CaseMapRules.FirstSeed(style)
                : baseSeed);
        difficulty = challenge?.Difficulty ?? difficulty;
        // Seeded from the final seed, so a given seed picks the same non-case Hunters each time.
        Random hunterRandom = new(seed);
        HunterArchetype firstHunter = caseMode
            ? caseChallenge?.Hunter ?? CaseMapRules.Hunter(style)
            : MatchSelection.ResolveHunter(_soloHunterChoice, hunterRandom);
        // Haunted games always use one Hunter for everyone. The observatory
        // tutorial remains a short one-Hunter case for readable first-run routing.
        int configuredHunterCount = caseMode ? 1 : _hunterCount;
        bool soloCaseCompanion = caseMode && challenge == null
            && _soloCaseCompanion.ButtonPressed;
        // Round lengths are 720 s for Escape and Case, 1080 s for Ritual and 360 s otherwise; a 10
        // s hiding phase is set for every mode.
        _simulation = new GameSimulation(new GameConfig
        {
            Seed = seed, ProceduralHouses = true, HouseWidth = 40, HouseHeight = 28,
            Style = style, MatchMode = mode,
            HidingTimeSeconds = 10,
            RoundTimeSeconds = mode == MatchMode.Escape ? 720
                : mode == MatchMode.Case ? 720
                : mode == MatchMode.Ritual ? 1080 : 360,
            SurvivalMissions = mode is MatchMode.Escape or MatchMode.Ritual,
            Modifier = mode == MatchMode.Tag
                ? RoundModifiers.TagRotation(_soloTagRound) : RoundModifier.Standard,
            // Ordinary observatory matches begin with one same-device player.
            // The optional AI case companion restores a second Survivor only when
            // its setting is enabled before the case route starts.
            CaseSoloSelfRelease = caseMode && !soloCaseCompanion,
            // A federated challenge supplies the whole case context so both players
            // solve the same physical layout, opening, modifier and Hunter route.
            CaseChallengeId = caseChallenge?.Id,
            // Standard hunts keep the ordinary solo speed trim; haunted case beds
            // use their own route pacing and are not intentionally slowed as drills.
            HunterSpeedMultiplier = caseMode ? 1f : GetSoloHunterSpeed()
        });
        // Advances the tag rotation for the next Tag match only; it cycles through 0, 1, 2.
        if (mode == MatchMode.Tag) _soloTagRound = (_soloTagRound + 1) % 3;
        ActorState local;
        // As Hunter, the player fills slot 0, so extra Hunters start at slot 1 after three AI
        // Hiders. As a Hider, Hunters fill slots 0 up to the count, so a count of 2 adds two
        // Hunters.
        if (_playAsHunter && !caseMode)
        {
            local = _simulation.AddActor("You", Team.Haunted, false, difficulty, firstHunter, appearance: _playerAppearance);
            _simulation.AddActor("Mara", Team.Hider, true, difficulty);
            _simulation.AddActor("Noah", Team.Hider, true, difficulty);
            _simulation.AddActor("Iris", Team.Hider, true, difficulty);
            for (int slot = 1; slot < configuredHunterCount; slot++)
            {
                HunterArchetype hunter = HunterForSlot(firstHunter, slot, hunterRandom);
                _simulation.AddActor(HunterProfile.For(hunter).Title,
                    Team.Haunted, true, difficulty, hunter);
            }
        }
        else
        {
            local = _simulation.AddActor("You", Team.Hider, false, difficulty, appearance: _playerAppearance);
            // Mara joins every non-case match, but joins a solo case only when the companion
            // option is on.
            if (!caseMode || soloCaseCompanion)
                _simulation.AddActor("Mara", Team.Hider, true, difficulty);
            for (int slot = 0; slot < configuredHunterCount; slot++)
            {
                // Case matches repeat the first Hunter, although the Case count is 1, so the loop
                // runs only once.
                HunterArchetype hunter = caseMode ? firstHunter : HunterForSlot(firstHunter, slot, hunterRandom);
                _simulation.AddActor(HunterProfile.For(hunter).Title,
                    Team.Haunted, true, difficulty, hunter);
            }
        }
        EnterLocalMatch(local);
        // Marks this map as started, so the next non-challenge case on it uses the base seed
        // rather than the fixed first seed.
        if (caseMode && challenge == null) _startedCaseMaps.Add(style);
        // The ritual intro is skipped under diagnostic capture and release smoke runs.
        if (!DiagnosticCapture && !OS.HasEnvironment("HORROR_TAG_CAPTURE")
            && !OS.HasEnvironment("HORROR_TAG_RELEASE_SMOKE"))
            TryStartRitualIntro(_simulation.State);
    }

    /// <summary>
    /// Resets timing, input and motion state before starting the round. The house and actor nodes
    /// are then built from the started state, which is why StartRound comes first.
    /// </summary>
    private void EnterLocalMatch(ActorState localActor)
    {
        if (!_benchmarkRunning) _benchmarkStatus.Hide();
        _sessionPanel.Hide();
        _accumulator = 0;
        ClearQueuedInputs(false);
        ResetMatchInputToggles();
        ResetMotionPresentation();
        _localActorId = localActor.Id;
        _simulation!.StartRound();
        if (_simulation.Config.RitualTutorial)
        {
            // The tutorial yaw is taken from the actor's facing; a facing of (0, 1) gives atan2(0,
            // -1), which is π.
            _yaw = Mathf.Atan2(-localActor.Facing.X, -localActor.Facing.Y);
            _pitch = 0;
        }
        ResetFootstepAudio(localActor);
        _menu.Visible = false;
        if (!OS.HasEnvironment("HORROR_TAG_CAPTURE"))
            Input.MouseMode = Input.MouseModeEnum.Captured;
        ResetJumpscare();
        BuildHouse(_simulation.State.House);
        SpawnActorNodes();
        PrewarmFirstMatchAttack(_simulation.State, localActor);
        SampleFixedMotion();
    }

    // The random branch asks the seeded selection rules which Hunter belongs in this slot.
    private HunterArchetype HunterForSlot(HunterArchetype first, int slot, System.Random random)
    {
        // Slot 0 is always the first Hunter. Otherwise the slot either gets a random pick or steps
        // through the enum values from the first Hunter; with five values, first at index 3 and
        // slot 2, the index is (3 + 2) % 5 = 0.
        if (slot == 0) return first;
        HunterArchetype[] roster = Enum.GetValues<HunterArchetype>();
        return _randomHunterRoster
            ? MatchSelection.ResolveHunter(null, random)
            : roster[(Array.IndexOf(roster, first) + slot) % roster.Length];
    }
}
