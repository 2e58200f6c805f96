/*
 * Builds and drives the title menu pages and also renders the threshold pursuit figure, its sounds
 * and the direction text for team pings. BuildTitleMenu creates the home page, then BuildSoloSetup
 * (which builds the options overlay and case companion) and the minigames page. Those controls
 * must exist before the Open, Close and Refresh methods run, because those methods use them
 * without null checks. Page flow depends on shared flags: _soloTagSetup, _soloCaseSetup and
 * _soloFromEvidence decide what the solo page shows and where Back leads.
 * BuildDesktopUpdateInterface adds a button to _titleHome, so it must run after BuildTitleMenu.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;


namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// A floor difference is checked first and wins over distance. Otherwise the offset is
    /// projected onto the camera's forward vector (-sin yaw, -cos yaw) and right vector (cos yaw,
    /// -sin yaw), and the larger magnitude picks the label. Example: yaw 0 and delta (3, -4) give
    /// ahead 4 and side 3, so the result is "Ahead 5 m".
    /// </summary>
    private string DescribeTeamPingLocation(ActorState local, WorldIncident ping)
    {
        // A ping without a floor skips this check and is described by distance and direction only.
        if (ping.Floor is { } floor && local.Floor != floor) return GameText(floor > local.Floor ? "Above" : "Below");
        var delta = ping.Position - local.Position;
        // 2.25 is 1.5 squared, so anything within 1.5 m reads as nearby regardless of direction.
        if (delta.LengthSquared() < 2.25f) return GameText("Nearby");
        var ahead = System.Numerics.Vector2.Dot(delta, new(-MathF.Sin(_yaw), -MathF.Cos(_yaw)));
        var side = System.Numerics.Vector2.Dot(delta, new(MathF.Cos(_yaw), -MathF.Sin(_yaw)));
        var label = MathF.Abs(side) > MathF.Abs(ahead) ? side > 0 ? "Right" : "Left" : ahead > 0 ? "Ahead" : "Behind";
        return $"{GameText(label)} {delta.Length():0} m";
    }

    /// <summary>
    /// Called each frame with the event's elapsed time. The figure is built lazily once and reused.
    /// Its position comes from the route at the rules' progress. Its yaw, stride and limb poses are
    /// all shaped by fixed time windows, so the timing constants here must stay in step with
    /// ThresholdPursuitBeats and the sound beats.
    /// </summary>
    private void PresentThresholdPursuit(GameState state, ActorState local, HauntingEventState haunting, ThresholdPursuitRoute route, float elapsed)
    {
        // The figure is hidden when the player is on another floor, when running headless, or
        // after 6.28 s. _thresholdPursuer can still be null here before the first build.
        if (local.Floor != haunting.Floor || DisplayServer.GetName() == "headless" || elapsed >= 6.28f) { _thresholdPursuer?.Hide(); return; }
        var progress = ThresholdPursuitRules.Progress(elapsed);
        var position = route.At(progress);
        // Culls beyond 18 m, compared squared (324) to avoid a square root.
        if (System.Numerics.Vector2.DistanceSquared(local.Position, position) > 18f * 18f) { _thresholdPursuer?.Hide(); return; }
        if (_thresholdPursuer is null)
        {
            // The lantern glow is hidden and a dedicated rig is created together with the figure,
            // so both are non-null from here on.
            _thresholdPursuer = BuildGroundedFigure(HunterArchetype.Caretaker, default);
            _thresholdPursuer.Name = "ThresholdPursuer";
            _thresholdPursuer.GetNodeOrNull<Node3D>("LeftArm/Lantern/Glow")?.Hide();
            AddChild(_thresholdPursuer);
            _thresholdPursuerRig = new HunterAnimationRig(_thresholdPursuer, ThresholdAnimationActor, 0f, 0, false);
        }
        // Heading is taken from a central difference of the route, 0.045 progress either side of
        // the current point.
        var bodyYaw = FacingAngle(route.At(progress + 0.045f) - route.At(progress - 0.045f));
        var targetYaw = bodyYaw;
        // If the target actor is gone, the figure keeps facing along the route.
        if (state.Actors.TryGetValue(haunting.TargetActorId, out var target)) targetYaw = FacingAngle(target.Position - position);
        // engage is a rising ramp over 3.05–3.45 s multiplied by the inverse of a ramp over
        // 4.05–4.28 s, so the head and body turn toward the target only between those times.
        var engage = SmoothRange(elapsed, 3.05f, 3.45f) * (1f - SmoothRange(elapsed, 4.05f, 4.28f));
        var settle = SmoothRange(elapsed, 4.06f, 4.47f);
        // The turn toward the target is capped at 82% of the way. settle then blends the figure
        // around to face opposite its route heading.
        var yaw = Mathf.LerpAngle(Mathf.LerpAngle(bodyYaw, targetYaw, engage * 0.82f), bodyYaw + Mathf.Pi, settle);
        var impact = SmoothRange(elapsed, 4.28f, 4.57f);
        // Stride amplitude fades out around 2.98–3.29 s and returns as impact ramps in.
        var anticipation = 1f - SmoothRange(elapsed, 2.98f, 3.29f) + impact;
        var contact = ThresholdContactCycle(elapsed);
        // contact advances 0.5 per beat, so each beat interval is half a sine period, one foot
        // contact.
        var stride = MathF.Sin(contact * MathF.PI * 2f) * anticipation;
        // Absolute stride lifts the body on both left and right steps.
        var stepLift = MathF.Abs(stride) * (0.027f + impact * 0.024f);
        var feet = SpatialPosition(position, haunting.Floor, 0.01f);
        _thresholdPursuer.Position = feet;
        _thresholdPursuer.Rotation = new(0, yaw, stride * 0.027f);
        _thresholdPursuer.Show();
        // The rig is never null here because it is created in the same block as the figure.
        var rig = _thresholdPursuerRig!;
        if (rig.Body is not null) rig.Body.Position = rig.BodyPositionRest + Vector3.Up * stepLift;
        if (rig.Head is not null) rig.Head.Position = rig.HeadPositionRest + Vector3.Up * (stepLift * 0.66f);
        var sway = engage * MathF.Sin((elapsed - 3f) * 3.1f) * 0.095f;
        Pose(rig.Head, rig.HeadRest, -0.03f + engage * 0.14f, Mathf.AngleDifference(yaw, targetYaw) * engage * 0.52f, sway);
        Pose(rig.Body, rig.BodyRest, -0.035f - impact * 0.23f - engage * 0.066f, -stride * 0.11f, sway * -0.63f);
        Pose(rig.LeftArm, rig.LeftArmRest, stride * (0.34f + impact * 0.21f) - engage * 0.14f, 0.04f, -0.064f);
        Pose(rig.RightArm, rig.RightArmRest, -stride * (0.34f + impact * 0.21f) - engage * 0.16f, -0.035f, 0.062f);
        // A new event serial, or a jump over about 1.09 m (√1.19) since the last frame, counts as
        // a teleport. Velocity is then zeroed so the legs do not treat the jump as a step.
        var discontinuity = _thresholdVisualSerial != haunting.Serial || feet.DistanceSquaredTo(rig.LastRenderFeet) > 1.19f;
        var velocity = discontinuity ? Vector3.Zero : feet - rig.LastRenderFeet;
        // These are written only after the comparison above, which needs the previous frame's
        // values.
        _thresholdVisualSerial = haunting.Serial;
        rig.LastRenderFeet = feet;
        rig.BodyYaw = yaw;
        rig.GaitCycle = contact;
        PoseHunterLegs(rig, ThresholdAnimationActor, feet, velocity, 0.6f + impact * 0.30f, discontinuity, (float)GetProcessDeltaTime());
    }

  /// <summary>
  /// Uses the same convention as the ping code: direction (0, -1) gives atan2(0, 1) = 0, the yaw
  /// whose forward vector is (0, -1).
  /// </summary>
  private static float FacingAngle(System.Numerics.Vector2 direction) => MathF.Atan2(-direction.X, -direction.Y);

  /// <summary>
  /// Converts elapsed time into a gait phase from the beat timestamps. Before 4.35 s it walks beats
  /// 0–7 starting at phase 0; after that it walks beats 9 to the last, starting at 0.5. Each
  /// interval adds 0.5 with linear interpolation. Example: halfway between beats 2 and 3 gives 0 +
  /// (2 + 0.5) × 0.5 = 1.25. Past beat 7 and before 4.35 s it holds at 3.5, where the stride sine
  /// is zero.
  /// </summary>
  private static float ThresholdContactCycle(float elapsed)
  {
        const int Approach = 0, Loiter = 7, Hold = 9;
        var start = elapsed >= 4.35f ? Hold : Approach;
        var end = start == Approach ? Loiter : ThresholdPursuitBeats.Length - 1;
        var baseCycle = start == Approach ? 0f : 0.5f;
        for (var index = start; index < end; index++)
            if (elapsed <= ThresholdPursuitBeats[index + 1])
                return baseCycle + (index - start + Math.Clamp((elapsed - ThresholdPursuitBeats[index]) / (ThresholdPursuitBeats[index + 1] - ThresholdPursuitBeats[index]), 0f, 1f)) * 0.5f;
        return baseCycle + (end - start) * 0.5f;
  }

  /// <summary>
  /// Beat 8 plays the chain sound, created on first use and cached in _thresholdChainDrag. Every
  /// other beat is a surface footstep.
  /// </summary>
  private AudioStream ThresholdPursuitSound(HouseState house, HauntingEventState eventState, System.Numerics.Vector2 position, int beat) => beat == 8
      ? _thresholdChainDrag ??= HorrorAudio.HangingChain()
      : HauntedFootstepSound(house, eventState, position, beat);

    /// <summary>
    /// The take index (serial + beat × 3) mod count varies per beat and per event. Example: serial
    /// 5, beat 2 and 4 takes give index 3. With no takes for the surface it falls back to the
    /// false-footsteps haunting stream.
    /// </summary>
    private AudioStream HauntedFootstepSound(HouseState house, HauntingEventState eventState, System.Numerics.Vector2 position, int beat)
    {
        var surface = AcousticRules.SurfaceAt(house, eventState.Floor, position);
        var takes = FootstepTakes(surface, true);
        return takes.Length == 0 ? HauntingStream(HauntingKind.FalseFootsteps) : takes[(eventState.Serial + beat * 3) % takes.Length];
    }

    /// <summary>
    /// In the Observatory demo, the multiplayer, minigames and evidence entries are replaced by one
    /// co-op entry. Settings and Quit are added in both layouts. The Solo and Minigames buttons are
    /// kept in fields as focus targets when returning from subpages.
    /// </summary>
    private void BuildTitleMenu()
    {
        _titleHome = AddTitlePage();
        var logo = OnlineText(_titleHome, "NO DAWN", new(94f, 89f), new(650f, 103f), 77);
        StyleMenuHeading(logo);
        var subtitle = OnlineText(_titleHome, "AT BLACKWOOD", new(98f, 173f), new(570f, 60f), 43);
        StyleMenuHeading(subtitle);
        subtitle.AddThemeColorOverride("font_color", new("#cebc97"));
        // quiet: false selects the larger, brighter primary style.
        _titleSoloButton = AddTitleAction(_titleHome, "Solo", new(92f, 276f), new(352f, 47f), () => OpenSoloSetup(false), quiet: false);
        if (IsObservatoryDemo)
        {
            OnlineText(_titleHome, "Observatory Demo", new(99f, 231f), new(350f, 34f), 18);
            AddTitleAction(_titleHome, "Private co-op", new(92f, 330f), new(352f, 47f), OpenObservatoryDemoLobby, quiet: false);
        }
        else
        {
        AddTitleAction(_titleHome, "Friends Night", new(92f, 330f), new(352f, 47f), OpenFriendsNight, quiet: false);
        AddTitleAction(_titleHome, "Versus", new(92f, 384f), new(352f, 47f), async () => await OpenOnlineRooms(versus: true), quiet: false);
        AddMenuRule(_titleHome, new(109f, 447f), new(246f, 1f));
        _titleMinigamesButton = AddTitleAction(_titleHome, "Minigames", new(92f, 462f), new(352f, 39f), OpenMinigames, true);
        AddTitleAction(_titleHome, "Join a room", new(92f, 504f), new(352f, 39f), async () => await OpenOnlineRooms(versus: false), true);
        AddTitleAction(_titleHome, "Evidence Room", new(92f, 549f), new(352f, 39f), OpenEvidenceRoom, true);
        }
        AddTitleAction(_titleHome, "Settings", new(92f, 628f), new(104f, 37f), () => OpenSettings(), true);
        AddTitleAction(_titleHome, "Quit", new(205f, 628f), new(79f, 37f), async () => await ExitGame(), true);
        // Subpages are built after the home page and start hidden.
        BuildSoloSetup(); BuildMinigamesMenu();
    }

    /// <summary>
    /// One page serves both solo missions and Tag; OpenSoloSetup chooses which. Controls created
    /// here are stored in fields that RefreshSoloBriefing and the start button read.
    /// </summary>
    private void BuildSoloSetup()
    {
        _soloSetup = AddTitlePage(); _soloSetup.Hide();
        AddTitleAction(_soloSetup, "Back", new(79f, 50f), new(122f, 40f), CloseTitleSubpage, true);
        _soloSetupHeading = OnlineText(_soloSetup, "Solo mission", new(94f, 111f), new(540f, 66f), 49); StyleMenuHeading(_soloSetupHeading);
        _soloBriefing = OnlineText(_soloSetup, "", new(97f, 187f), new(465f, 54f), 17);
        _soloBriefing.VerticalAlignment = VerticalAlignment.Top;
        var missionFields = new HBoxContainer { Position = new(96f, 256f) };
        missionFields.AddThemeConstantOverride("separation", 13);
        _soloSetup.AddChild(missionFields);
        _soloMissionField = AddMissionColumn(missionFields, "Mission", 177);
        _soloMode = new() { TooltipText = "Game mode", FitToLongestItem = false };
        // The item ids, not the labels, decide the mode; each label carries its own mode. This
        // matches the briefing switch below.
        _soloMode.AddItem("Ritual", (int)MatchMode.Ritual); _soloMode.AddItem("Escape", (int)MatchMode.Escape);
        _soloMode.AddItem("Case", (int)MatchMode.Case);
        _soloMode.Select(0); StyleMenuButton(_soloMode);
        _soloMissionField.AddChild(_soloMode); _soloMode.CustomMinimumSize = new(0, 47);
        // The same 47 px height as the mode dropdown keeps the three columns aligned.
        _soloMap = CreateMapSelector(AddMissionColumn(missionFields, "Location", 224), Vector2.Zero, Vector2.Zero);
        _soloMap.CustomMinimumSize = new(0, 47);
        _soloDifficulty = new() { CustomMinimumSize = new(0, 47), FitToLongestItem = false, TooltipText = MapDifficultyHint };
        // Every AiDifficulty value is listed with its numeric value as item id, so the default is
        // looked up by id rather than by index.
        foreach (var difficulty in Enum.GetValues<AiDifficulty>()) _soloDifficulty.AddItem(difficulty.ToString(), (int)difficulty);
        _soloDifficulty.Select(_soloDifficulty.GetItemIndex((int)AiDifficulty.Normal)); StyleMenuButton(_soloDifficulty);
        AddMissionColumn(missionFields, "Difficulty", 145).AddChild(_soloDifficulty);
        // The demo locks the page to Case on the Observatory. Focus later goes to difficulty
        // because these two controls are disabled.
        if (IsObservatoryDemo)
        {
            _soloMode.Select(_soloMode.GetItemIndex((int)MatchMode.Case));
            _soloMode.Disabled = true;
            _soloMap.Select(_soloMap.GetItemIndex((int)HouseStyle.Observatory));
            _soloMap.Disabled = true;
        }
        // Mode and difficulty are read when the button is pressed, not when the page is built.
        _soloStartButton = OnlineButton(_soloSetup, "", new(96f, 362f), new(254f, 51f), () => LoadSoloMatch(SoloMenuMode(), (AiDifficulty)(byte)_soloDifficulty.GetSelectedId())); StylePrimaryButton(_soloStartButton);
        _soloOptionsButton = AddTitleAction(_soloSetup, "Match options", new(79f, 429f), new(181f, 40f), ToggleSoloOptions, true);
    _soloTutorialButton = AddTitleAction(_soloSetup, "Ritual tutorial", new(270f, 429f), new(180f, 40f), () => StartPractice(false), true);
    _soloTutorialButton.Name = "RitualTutorialButton";
    _soloTutorialButton.TooltipText = "Practice finding a relic, completing the ritual, and reaching the exit.";
        // Difficulty is not hooked up because the briefing and the Case map swap depend only on
        // mode and map.
        _soloMode.ItemSelected += _ => RefreshSoloBriefing();
        _soloMap.ItemSelected += _ => RefreshSoloBriefing();
        BuildSoloOptions(); BuildSoloCaseCompanion();
    }
    /// <summary>
    /// The overlay covers the solo page but ignores the mouse itself, so only its own buttons take
    /// clicks. It stays hidden until ToggleSoloOptions shows it.
    /// </summary>
    private void BuildSoloOptions()
  {
    _soloOptions = new() { Size = _soloSetup.Size, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
    _soloSetup.AddChild(_soloOptions);
    AddMenuRule(_soloOptions, new(96f, 481f), new(531f, 1f));
        _roleLabel = OnlineButton(_soloOptions, "", new(96f, 498f), new(259f, 38f), () => { _playAsHunter = !_playAsHunter; UpdateRoleText(); });
        // Cycles through each archetype in enum order, then back to null and round again. With
        // three archetypes: null → 0 → 1 → 2 → null.
        _hunterTypeButton = OnlineButton(_soloOptions, "", new(96f, 547f), new(259f, 38f), () => { var choices = Enum.GetValues<HunterArchetype>(); var next = _soloHunterChoice is { } current ? Array.IndexOf(choices, current) + 1 : 0; _soloHunterChoice = next >= choices.Length ? null : choices[next]; UpdateHunterTypeText(); });
        _hunterDescription = OnlineText(_soloOptions, "", new(97f, 593f), new(253f, 81f), 13); _hunterDescription.VerticalAlignment = VerticalAlignment.Top;
        // Cycles the hunter count 1 → 2 → 3 → 4 → 1; for 4, 4 % 4 + 1 gives 1.
        _hunterCountButton = OnlineButton(_soloOptions, "", new(368f, 498f), new(259f, 38f), () => { _hunterCount = _hunterCount % 4 + 1; UpdateHunterOptionsText(); });
        _randomRosterButton = OnlineButton(_soloOptions, "", new(368f, 547f), new(259f, 38f), () => { _randomHunterRoster = !_randomHunterRoster; UpdateHunterOptionsText(); });
        BuildSoloHunterSpeedSlider(_soloOptions, new(368f, 600f), 259f);
    UpdateRoleText(); UpdateHunterOptionsText();
    }
    private void BuildMinigamesMenu()
    {
        _minigamesMenu = AddTitlePage(); _minigamesMenu.Hide();
        AddTitleAction(_minigamesMenu, "Back", new(79f, 50f), new(122f, 40f), CloseTitleSubpage, true);
        StyleMenuHeading(OnlineText(_minigamesMenu, "Minigames", new(94f, 111f), new(540f, 66f), 49));
        _tagSetupButton = AddTitleAction(_minigamesMenu, "Tag", new(79f, 210f), new(430f, 47f), () => OpenSoloSetup(true));
        OnlineText(_minigamesMenu, "Catch another player to pass the curse. House rules rotate each round.", new(97f, 264f), new(445f, 49f), 17);
        AddTitleAction(_minigamesMenu, "Casino", new(79f, 323f), new(430f, 47f), OpenCasino);
    }
    /// <summary>
    /// Pages match the menu's size and ignore the mouse so overlapping pages don't swallow clicks
    /// meant for their buttons.
    /// </summary>
    private Control AddTitlePage() { var page = new Control { Size = _menu.Size, MouseFilter = Control.MouseFilterEnum.Ignore }; _menu.AddChild(page); return page; }
    /// <summary>
    /// Quiet entries use 17 pt muted text and primary ones 24 pt. Hover, focus and pressed share
    /// one highlight colour. The focus stylebox is the only one built with the true flag.
    /// </summary>
    private static Button AddTitleAction(Control parent, string text, Vector2 position, Vector2 size, Action? pressed = null, bool quiet = false)
    {
        var button = new Button { Text = text, Position = position, Size = size, Alignment = HorizontalAlignment.Left };
        button.AddThemeFontSizeOverride("font_size", quiet ? 17 : 24);
        button.AddThemeColorOverride("font_color", new(quiet ? "#baa991" : "#ebdfc8"));
        button.AddThemeColorOverride("font_hover_color", new("#fff0d4"));
        button.AddThemeColorOverride("font_focus_color", new("#fff0d4"));
        button.AddThemeColorOverride("font_pressed_color", new("#fff0d4"));
        button.AddThemeStyleboxOverride("normal", MenuRowStyle(Colors.Transparent, false));
        button.AddThemeStyleboxOverride("hover", MenuRowStyle(new("#c19a5c24"), false));
        button.AddThemeStyleboxOverride("pressed", MenuRowStyle(new("#c19a5c3a"), false));
        button.AddThemeStyleboxOverride("focus", MenuRowStyle(new("#c19a5c26"), true));
        if (pressed is not null) button.Pressed += pressed; parent.AddChild(button); return button;
    }
    /// <summary>
    /// Clears _soloFromEvidence so Back goes to home or minigames. Tag hides the mode column
    /// because SoloMenuMode ignores it. Focus lands on the first enabled, visible control.
    /// </summary>
    private void OpenSoloSetup(bool tag)
    {
        _soloTagSetup = tag;
        _soloFromEvidence = false;
        _titleHome.Hide(); _minigamesMenu.Hide(); _soloOptions.Hide(); _soloOptionsButton.Text = "Match options  +";
        _soloMissionField.Visible = !tag;
        RefreshSoloBriefing(); _soloSetup.Show();
        (IsObservatoryDemo ? _soloDifficulty : tag ? _soloMap : _soloMode).GrabFocus();
    }
    /// <summary>
    /// In Tag setup, Tag overrides whatever the mode dropdown shows.
    /// </summary>
    private MatchMode SoloMenuMode() => _soloTagSetup ? MatchMode.Tag : (MatchMode)_soloMode.GetSelectedId();
    /// <summary>
    /// _soloCaseSetup records whether the last refresh was Case, so the map swap runs only on a
    /// change into or out of Case. Example: on map 2, choosing Case saves 2 and selects the
    /// Observatory. Picking map 4 and switching to Escape stores 4 as the last Case map and
    /// restores 2.
    /// </summary>
    private void RefreshSoloBriefing()
    {
        var mode = SoloMenuMode();
        var isCase = mode == MatchMode.Case;
        _soloSetupHeading.Text = _soloTagSetup ? "Tag" : "Solo mission";
    // On entering Case, the current map is remembered and the last Case map is restored. A
    // negative _lastCaseMap means none has been chosen yet, so the Observatory is used.
    if (isCase && !_soloCaseSetup)
    {
      _soloMapBeforeCase = _soloMap.Selected;
      _soloMap.Select(_lastCaseMap < 0 ? _soloMap.GetItemIndex((int)HouseStyle.Observatory) : _lastCaseMap);
      _soloOptions.Hide();
      _soloOptionsButton.Text = "Match options  +";
    }
    else if (!isCase && _soloCaseSetup)
    {
      _lastCaseMap = _soloMap.Selected;
      _soloMap.Select(_soloMapBeforeCase);
    }
    _soloCaseSetup = isCase;
    _soloOptionsButton.Visible = !isCase;
        _soloCaseCompanion.Visible = isCase;
        // The tutorial is offered only for non-Tag, non-Case missions.
        _soloTutorialButton.Visible = !_soloTagSetup && !isCase;
    (_soloBriefing.Text, _soloStartButton.Text) = mode switch
    {
      MatchMode.Escape => ("Find the key, break the seal, and get the exit working.", "Start Escape"),
      MatchMode.Tag => ("Pass the curse with a catch. Stay free until dawn.", "Play Tag"),
      MatchMode.Case => (MapChoice(_soloMap) is { } location ? CaseBriefing(location) : "Investigate a random location and find a way out.", "Start Case"),
      _ => ("Recover the relics, hold the circle, and get out.", "Start Ritual")
    };
    }
    private void ToggleSoloOptions()
    {
        _soloOptions.Visible = !_soloOptions.Visible;
        _soloOptionsButton.Text = _soloOptions.Visible ? "Match options  −" : "Match options  +";
    }
    private void OpenMinigames()
    {
        _titleHome.Hide(); _minigamesMenu.Show(); _tagSetupButton.GrabFocus();
    }
    /// <summary>
    /// Back from the solo page returns to the evidence room if it came from there, then to
    /// minigames for Tag, otherwise to home. Any other visible subpage is treated as the minigames
    /// page.
    /// </summary>
    private void CloseTitleSubpage()
    {
        if (_soloSetup.Visible)
        {
            _soloSetup.Hide();
            if (_soloFromEvidence) { _soloFromEvidence = false; ShowEvidenceRoom(); return; }
            if (_soloTagSetup) { OpenMinigames(); return; }
            _titleHome.Show();
            _titleSoloButton.GrabFocus();
            return;
        }
        _minigamesMenu.Hide(); _titleHome.Show(); _titleMinigamesButton.GrabFocus();
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this returns false unless a subpage is visible and the
    /// input is cancel. Handled input is consumed so no other handler also reacts.
    /// </summary>
    private bool TryCloseTitleSubpage(InputEvent input)
    {
        if (!_soloSetup.IsVisibleInTree() && !_minigamesMenu.IsVisibleInTree() || !input.IsActionPressed("ui_cancel")) return false;
        CloseTitleSubpage();
        GetViewport().SetInputAsHandled();
        return true;
    }
    /// <summary>
    /// Remembers the focused control so RestoreTitleAfterOverlay can return focus to it.
    /// </summary>
    private void HideTitleForOverlay()
    {
        _titleReturnFocus = GetViewport().GuiGetFocusOwner();
        _titleHome.Hide();
    }
    /// <summary>
    /// Does nothing while the whole menu is hidden. A remembered control that was freed or hidden
    /// falls back to the Solo button.
    /// </summary>
    private void RestoreTitleAfterOverlay()
    {
        if (!_menu.IsVisibleInTree()) return;
        _titleHome.Show();
        if (GodotObject.IsInstanceValid(_titleReturnFocus) && _titleReturnFocus!.IsVisibleInTree()) _titleReturnFocus.GrabFocus();
        else _titleSoloButton.GrabFocus();
        _titleReturnFocus = null;
    }
    /// <summary>
    /// Clearing _titleReturnFocus before restoring forces focus to the Solo button.
    /// </summary>
    private void ShowTitleHome()
    {
        _soloSetup.Hide(); _minigamesMenu.Hide(); _evidenceRoom.Hide(); _soloFromEvidence = false;
        _titleReturnFocus = null;
        _menu.Show();
        RestoreTitleAfterOverlay();
    }
    /// <summary>
    /// The status label and the action button start in their pending and hidden states, as does the
    /// title's update button. That button only opens settings.
    /// </summary>
    private void BuildDesktopUpdateInterface()
    {
        _desktopUpdateStatusLabel = new()
        {
            Position = new(779f, 115f), Size = new(336f, 31f),
            HorizontalAlignment = HorizontalAlignment.Right,
            Text = "BUILD UNKNOWN  //  UPDATE CHECK PENDING"
        };
        _desktopUpdateStatusLabel.AddThemeFontSizeOverride("font_size", 10);
        _desktopUpdateStatusLabel.AddThemeColorOverride("font_color", new("#9b9e93"));
        _settingsPanel.AddChild(_desktopUpdateStatusLabel);
        _desktopUpdateActionButton = new()
        {
            Position = new(736f, 682f), Size = new(218f, 30f),
            Text = "REVEAL VERIFIED UPDATE", Visible = false
        };
        StyleMenuButton(_desktopUpdateActionButton);
        _desktopUpdateActionButton.Pressed += RevealVerifiedDesktopUpdate;
        _settingsPanel.AddChild(_desktopUpdateActionButton);
        _titleUpdateButton = AddTitleAction(_titleHome, "Update ready", new(414f, 628f), new(142f, 37f),
            () => OpenSettings(), true);
        _titleUpdateButton.Hide();
    }
}
