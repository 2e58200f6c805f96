/*
 * Covers the case-mastery summary, the restoring of earned mastery rewards, a case-route QA run
 * driven by environment variables, and a casino panel offering slots and roulette. The QA run
 * picks a map from the environment and starts an easy local case match. It then feeds each player
 * command through a route reader until the survivor extracts, and exits with code 1 on any
 * failure. In the casino, SpinCasino asks TrySpinCasinoSlots or TrySpinCasinoRoulette for an
 * outcome, then BeginCasinoSpin stores a completion action in _casinoComplete and shows the
 * balance minus the stake. A tween animates the table and finally calls FinishCasinoSpin, which
 * runs that action and redraws. While _casinoComplete is non-null, game switching, bet picking and
 * further spins are all refused.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using Environment = System.Environment;
using Updates = HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Picks the first mastery reward whose threshold is above the current mastered count and whose
    /// item is not already owned; a zero threshold on the chosen entry hides the unlock line.
    /// </summary>
    void RefreshCaseMasterySummary()
    {
        // Does nothing until the label exists and the evidence room is showing.
        if (_caseMasterySummary is null || !_evidenceRoom.Visible) return;
        var mastered = MasteredCases();
        var reward = MasteryRewards.FirstOrDefault(reward => reward.Mastered > mastered &&
            !_ownedCosmetics.Contains(MasteryItem(reward.Category, reward.Value).Key));
        _caseMasterySummary.Text = GameFormat("Cases mastered · {0}/{1}", mastered, CaseMapRules.SupportedStyles.Count) +
            (reward.Mastered > 0 ? "\n" + GameFormat("Unlock {0} at {1} mastered.", MasteryItem(reward.Category, reward.Value).Name, reward.Mastered) : "");
    }

    /// <summary>
    /// Keys join the in-memory owned set only after SaveWardrobe succeeds, so a failed save leaves
    /// memory matching what was stored; with no unawarded rewards nothing is saved.
    /// </summary>
    void RestoreMasteryRewards()
    {
        var keys = UnawardedMasteryRewards().Select(item => item.Key).ToArray();
        if (keys.Length > 0 && SaveWardrobe(_playerAppearance, _credits, _ownedCosmetics.Concat(keys), _rewardedRounds))
            _ownedCosmetics.UnionWith(keys);
    }

    void StartCaseRouteDiagnostic()
    {
        var route = OS.GetEnvironment("HORROR_TAG_CASE_ROUTE_QA");
        // Without HORROR_TAG_CAPTURE_STYLE the run always uses the Observatory map.
        var style = OS.HasEnvironment("HORROR_TAG_CAPTURE_STYLE") ? (HouseStyle)DiagnosticMap() : HouseStyle.Observatory;
        // Any route other than exactly "primary" or "alternate", an unsupported style, or a
        // non-Observatory style in the Observatory demo ends the process with exit code 1.
        if (route is not ("primary" or "alternate") || !CaseMapRules.IsSupported(style) ||
            (IsObservatoryDemo && style != HouseStyle.Observatory))
        {
            GD.PushError("CASE_ROUTE_QA_FAILED unsupported case or route");
            GetTree().Quit(1);
            return;
        }
        // Map items are looked up by index from their id, and the ids are HouseStyle values.
        _soloMap.Select(_soloMap.GetItemIndex((int)style));
        _soloCaseCompanion.SetPressedNoSignal(false);
        StartLocalMatch(MatchMode.Case, AiDifficulty.Easy);
        // The diagnostic gets a flag for the primary route plus the simulation tick rate.
        _caseRouteDiagnostic = new(
            route == "primary", _simulation.Config.TickRate);
    }

    /// <summary>
    /// Replaces the player's command with the route's scripted input until the route reports
    /// extraction, after which commands pass through unchanged.
    /// </summary>
    PlayerCommand DriveCaseRouteDiagnostic(CaseRouteDiagnostic route, ActorState actor, PlayerCommand command)
    {
        if (route.Extracted) return command;
        var state = _simulation.State;
        try
        {
            var routed = route.ReadInput(state, actor, command);
            // Turns the aim vector into camera yaw only when its length exceeds .1; for example,
            // aim (0, −1) gives Atan2(0, 1) = 0.
            if (routed.Aim.LengthSquared() > .01f) _yaw = MathF.Atan2(-routed.Aim.X, -routed.Aim.Y);
            if (route.Extracted && _onlineClient is null) VerifyCaseRouteDebrief(state, route.Exit);
            return routed;
        }
        catch (InvalidOperationException error)
        {
            // Stopping physics processing keeps further ticks from running while the quit takes
            // effect.
            SetPhysicsProcess(false);
            GD.PushError($"CASE_ROUTE_QA_FAILED {state.House.Style} {route.Exit} tick={state.Tick}: {error.Message}");
            GetTree().Quit(1);
            return command;
        }
    }

    /// <summary>
    /// Waits two process frames so the round-end UI can update, then requires a HidersWon phase
    /// plus a visible debrief with non-blank text.
    /// </summary>
    async void VerifyCaseRouteDebrief(GameState state, ObservatoryCaseSiteKind exit)
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (state.Phase != RoundPhase.HidersWon || !_observatoryCaseDebrief.IsVisibleInTree() ||
            string.IsNullOrWhiteSpace(_observatoryCaseDebriefText.Text))
        {
            GD.PushError("CASE_ROUTE_QA_FAILED the escaped survivor did not see the case debrief");
            GetTree().Quit(1);
            return;
        }
        GD.Print($"CASE_ROUTE_QA_OK {state.House.Style} {exit} tick={state.Tick}");
        await ExitGame();
    }

    /// <summary>
    /// Builds the hidden, full-screen casino panel at fixed pixel positions and wires the table
    /// view's lever and bet-pick events to the same handlers the buttons use.
    /// </summary>
    void BuildCasinoInterface(CanvasLayer layer)
    {
        // Stop keeps clicks from reaching the menu underneath while the casino is open.
        _casinoPanel = new ColorRect
        {
            Name = "CasinoMenu", Color = new Color("#100e0d"),
            MouseFilter = Control.MouseFilterEnum.Stop, Visible = false
        };
        layer.AddChild(_casinoPanel);
        _casinoPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var background = new TextureRect
        {
            Name = "CasinoBackground", MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Texture = new GradientTexture2D
            {
                Width = 64, Height = 64, Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new(.28f, .3f), FillTo = new(.98f, .98f),
                Gradient = new() { Colors = [new Color("#2c2019"), new Color("#0f1010")] }
            }
        };
        _casinoPanel.AddChild(background);
        background.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        CasinoLabel("CasinoTitle", "Casino", new(43, 23, 480, 64), 38, CasinoParchment);
        _casinoBalance = CasinoLabel("CasinoCredits", string.Empty, new(846, 26, 387, 37), 24, CasinoAccent);
        _casinoBalance.HorizontalAlignment = HorizontalAlignment.Right;
        CasinoLabel("CasinoCreditInfo", "Earn credits in matches. Credits have no cash value.", new(768, 61, 465, 32), 15, CasinoMuted).HorizontalAlignment = HorizontalAlignment.Right;
        var rule = new ColorRect { Color = new Color("#58412b"), Position = new(43, 103), Size = new(1190, 1), MouseFilter = Control.MouseFilterEnum.Ignore };
        _casinoPanel.AddChild(rule);
        _casinoView = new CasinoTableView
        {
            Name = "CasinoTable", Position = new(21, 147), Size = new(710, 515), MouseFilter = Control.MouseFilterEnum.Stop,
            WoodGrain = LoadMansionSurface("wood_floor_worn")
        };
        _casinoPanel.AddChild(_casinoView);
        _casinoView.LeverPulled += SpinCasino;
        _casinoView.BetPicked += SelectCasinoBet;
        var group = new ButtonGroup();
        _casinoSlotsTab = CasinoButton("CasinoSlots", "Slots", new(778, 126, 220, 41), () => SetCasinoGame(false));
        _casinoRouletteTab = CasinoButton("CasinoRoulette", "Roulette", new(1012, 126, 221, 41), () => SetCasinoGame(true));
        // Toggle mode plus a shared ButtonGroup make the two tabs mutually exclusive.
        foreach (var tab in new[] { _casinoSlotsTab, _casinoRouletteTab })
        {
            tab.ToggleMode = true;
            tab.ButtonGroup = group;
        }
        CasinoLabel("CasinoStakeLabel", "Wager", new(778, 192, 220, 30), 17, CasinoParchment);
        // Wagers run from 1 to 25 credits in whole steps.
        _casinoStake = CasinoNumberInput("CasinoStake", "Wager in credits", new(1097, 190, 136, 36), 1, 25);
        _casinoStake.TooltipText = "Wager 1 to 25 earned credits.";
        _casinoStake.ValueChanged += _ => RefreshCasinoUi();
        _casinoPaytable = CasinoLabel("CasinoPaytable", string.Empty, new(778, 243, 455, 132), 17, CasinoMuted);
        _casinoPaytable.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _casinoBet = new()
        {
            Name = "CasinoBet", Position = new(778, 392), Size = new(270, 42),
            TooltipText = "Choose a colour or a single number."
        };
        StyleMenuButton(_casinoBet);
        // Item ids are CasinoRouletteBetKind values, so SelectedCasinoBet can cast GetSelectedId
        // straight back.
        _casinoBet.AddItem("Bet on red", (int)CasinoRouletteBetKind.Red);
        _casinoBet.AddItem("Bet on black", (int)CasinoRouletteBetKind.Black);
        _casinoBet.AddItem("Bet on a number", (int)CasinoRouletteBetKind.Number);
        _casinoBet.ItemSelected += _ => RefreshCasinoUi();
        _casinoPanel.AddChild(_casinoBet);
        // Single-number bets cover 0 to 36, matching the 37 pockets in the paytable.
        _casinoNumber = CasinoNumberInput("CasinoNumber", "Roulette number", new(1097, 393, 136, 40), 0, 36);
        _casinoNumber.ValueChanged += _ => RefreshCasinoUi();
        _casinoSpin = CasinoButton("CasinoSpin", "Pull lever", new(778, 461, 455, 48), SpinCasino);
        _casinoResult = CasinoLabel("CasinoResult", string.Empty, new(778, 523, 455, 100), 18, CasinoParchment);
        _casinoResult.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The Escape tooltip matches the ui_cancel action handled in TryCloseCasino.
        CasinoButton("CasinoBack", "Back", new(1030, 647, 203, 36), CloseCasino).TooltipText = "Escape";

        Label CasinoLabel(string name, string label, Rect2 bounds, int fontSize, Color color)
        {
            var result = new Label { Name = name, Text = label, Position = bounds.Position, Size = bounds.Size, MouseFilter = Control.MouseFilterEnum.Ignore };
            result.AddThemeFontSizeOverride("font_size", fontSize);
            result.AddThemeColorOverride("font_color", color);
            _casinoPanel.AddChild(result);
            return result;
        }
        Button CasinoButton(string name, string label, Rect2 bounds, Action pressed)
        {
            var result = new Button { Name = name, Text = label, Position = bounds.Position, Size = bounds.Size };
            StyleMenuButton(result);
            result.AddThemeFontSizeOverride("font_size", 17);
            result.Pressed += pressed;
            _casinoPanel.AddChild(result);
            return result;
        }
        SpinBox CasinoNumberInput(string name, string label, Rect2 bounds, int minimum, int maximum)
        {
            var result = new SpinBox
            {
                Name = name, Position = bounds.Position, Size = bounds.Size, TooltipText = label,
                MinValue = minimum, MaxValue = maximum, Step = 1, Value = minimum, Alignment = HorizontalAlignment.Center,
                SelectAllOnFocus = true
            };
            result.GetLineEdit().AddThemeColorOverride("font_color", CasinoParchment);
            _casinoPanel.AddChild(result);
            return result;
        }
    }
    void OpenCasino()
    {
        if (_casinoPanel.Visible) return;
        // Remembers the focused control so CloseCasino can return focus to it.
        _casinoReturnFocus = GetViewport().GuiGetFocusOwner();
        _menu.Hide();
        _casinoPanel.Show();
        SetCasinoGame(_casinoIsRoulette);
        (_casinoIsRoulette ? _casinoRouletteTab : _casinoSlotsTab).GrabFocus();
    }
    /// <summary>
    /// Returns true only when it consumed a cancel press while the casino was open.
    /// </summary>
    bool TryCloseCasino(InputEvent input)
    {
        if (!_casinoPanel.Visible || !input.IsActionPressed("ui_cancel")) return false;
        CloseCasino();
        GetViewport().SetInputAsHandled();
        return true;
    }
    void CloseCasino()
    {
        // Killing the tween and then finishing the spin still applies the pending result and
        // clears the in-spin balance before the panel hides.
        _casinoTween?.Kill();
        FinishCasinoSpin();
        _casinoPanel.Hide();
        _menu.Show();
        // The remembered control may be null or freed by now, so it is checked before focus is
        // restored.
        if (GodotObject.IsInstanceValid(_casinoReturnFocus))
            _casinoReturnFocus.GrabFocus();
        _casinoReturnFocus = null;
    }
    void SetCasinoGame(bool roulette)
    {
        // Switching games mid-spin is refused so the running result applies to the game it was
        // placed on.
        if (_casinoComplete is not null) return;
        _casinoIsRoulette = _casinoView.Roulette = roulette;
        _casinoSlotsTab.SetPressedNoSignal(!roulette);
        _casinoRouletteTab.SetPressedNoSignal(roulette);
        _casinoSpin.Text = roulette ? "Spin wheel" : "Pull lever";
        _casinoPaytable.Text = roulette
            ? "Red or black · 2× return · 18 in 37\nSingle number · 36× return · 1 in 37\nZero is green. A return includes the wager."
            : "Pair · 2× return · 90 in 216\nOther triples · 4× return · 5 in 216\nThree skulls · 8× return · 1 in 216\nA return includes the wager.";
        RefreshCasinoUi();
    }
    /// <summary>
    /// Builds the bet from the picker id and the number field even when the bet is a colour.
    /// </summary>
    CasinoRouletteBet SelectedCasinoBet() => new((CasinoRouletteBetKind)_casinoBet.GetSelectedId(), (int)_casinoNumber.Value);
    void SelectCasinoBet(CasinoRouletteBet bet)
    {
        if (_casinoComplete is not null) return;
        _casinoBet.Select(_casinoBet.GetItemIndex((int)bet.Kind));
        _casinoNumber.SetValueNoSignal(bet.Number);
        RefreshCasinoUi();
    }
    void RefreshCasinoUi()
    {
        // Guards against value-changed events that fire before the spin button is built.
        if (_casinoSpin is null) return;
        var spinning = _casinoComplete is not null;
        // During a spin the shown balance is the pre-spin balance minus the stake.
        var balance = _casinoCreditsDuringSpin ?? _credits;
        _casinoBalance.Text = $"Credits   {balance:N0}";
        _casinoSlotsTab.Disabled = _casinoRouletteTab.Disabled = spinning;
        _casinoStake.Editable = !spinning;
        _casinoBet.Visible = _casinoIsRoulette;
        _casinoBet.Disabled = spinning;
        var bet = SelectedCasinoBet();
        _casinoNumber.Visible = _casinoIsRoulette && bet.Kind == CasinoRouletteBetKind.Number;
        _casinoNumber.Editable = !spinning;
        // The stake is checked against _credits, not the displayed in-spin balance.
        _casinoSpin.Disabled = spinning || (int)_casinoStake.Value > _credits;
        _casinoView.Bet = bet;
        _casinoView.QueueRedraw();
        var result = _casinoIsRoulette ? _casinoRouletteResult : _casinoSlotsResult;
        var limit = _credits < 1
            ? "Earn credits in matches to place a wager."
            : (int)_casinoStake.Value > _credits ? "Choose a wager within your credit balance." : string.Empty;
        // Shows the last result for the current game, then any credit warning; for example, a
        // result with 0 credits shows the result and then the earn-credits hint on a new line.
        _casinoResult.Text = spinning ? "Spinning…" : string.IsNullOrEmpty(result) ? limit : string.IsNullOrEmpty(limit) ? result : result + "\n" + limit;
    }
    void SpinCasino()
    {
        // The lever event can call this directly, so the visibility, spin and disabled-button
        // checks are repeated here.
        if (!_casinoPanel.Visible || _casinoComplete is not null || _casinoSpin.Disabled) return;
        int stake = (int)_casinoStake.Value, before = _credits;
        if (_casinoIsRoulette)
        {
            // A false return means no spin happened, and the panel reports that the wager was not
            // saved.
            if (!TrySpinCasinoRoulette(stake, SelectedCasinoBet(), out var result))
            {
                CasinoSpinUnavailable();
                return;
            }
            var from = _casinoView.WheelAngle;
            var end = _casinoView.RouletteTargetAngle(result.Number);
            // PosMod gives the forward offset in [0, τ), and two extra turns follow; from 5 to 1
            // rad that is 2.283 + 12.566 ≈ 14.85 rad.
            var rotateBy = Mathf.PosMod(end - from, MathF.Tau) + MathF.Tau * 2;
            _casinoView.WinningNumber = null;
            BeginCasinoSpin(stake, before, 1.78f, value =>
            {
                // Ease-out curve: at value .5 the ease is 1 − .5^2.6 ≈ .835, so most of the motion
                // happens early.
                var ease = 1 - MathF.Pow(1 - value, 2.6f);
                _casinoView.WheelAngle = from + rotateBy * ease;
                // The ball makes three turns against the wheel's direction and finishes at −π/2.
                _casinoView.BallAngle = -MathF.PI / 2 - MathF.Tau * 3 * ease;
            }, () =>
            {
                // Snaps to exact end values, which matters when the tween was skipped or cut
                // short.
                _casinoView.WheelAngle = end;
                _casinoView.BallAngle = -MathF.PI / 2;
                _casinoView.WinningNumber = result.Number;
                _casinoRouletteResult = $"{result.Number} · {CasinoRules.RouletteColor(result.Number)}\n{CasinoReturn(stake, result.Payout)}";
            });
            return;
        }
        if (!TrySpinCasinoSlots(stake, out var slots))
        {
            CasinoSpinUnavailable();
            return;
        }
        _casinoView.SetSlots(slots);
        // Slots pass no per-frame callback; the view animates from Progress alone.
        BeginCasinoSpin(stake, before, 1.24f, null, () => _casinoSlotsResult = $"{slots.First} · {slots.Second} · {slots.Third}\n{CasinoReturn(stake, slots.Payout)}");
    }
    /// <summary>
    /// The completion action is stored before the refresh so the controls lock immediately.
    /// </summary>
    void BeginCasinoSpin(int stake, int before, float duration, Action<float> animate, Action complete)
    {
        _casinoComplete = complete;
        _casinoCreditsDuringSpin = before - stake;
        _casinoView.Progress = 0;
        _casinoView.Rolling = true;
        RefreshCasinoUi();
        // When _cameraShake is at or below .02, no tween is created and the result applies at
        // once.
        if (_cameraShake <= .02f)
        {
            FinishCasinoSpin();
            return;
        }
        _casinoTween = CreateTween();
        _casinoTween.TweenMethod(Callable.From<float>(value =>
        {
            _casinoView.Progress = value;
            animate?.Invoke(value);
            _casinoView.QueueRedraw();
        }), 0f, 1f, duration);
        // Chained after the method tween, so the result applies only after the full duration.
        _casinoTween.TweenCallback(Callable.From(FinishCasinoSpin));
    }
    /// <summary>
    /// Runs at most once per spin, since the tween end and CloseCasino may both reach it; state is
    /// cleared before the action so the final refresh shows the settled balance.
    /// </summary>
    void FinishCasinoSpin()
    {
        var complete = _casinoComplete;
        if (complete is null) return;
        _casinoComplete = null;
        _casinoTween = null;
        _casinoCreditsDuringSpin = null;
        complete();
        _casinoView.Rolling = false;
        RefreshCasinoUi();
    }
    /// <summary>
    /// Refreshes first, because RefreshCasinoUi would otherwise overwrite the failure message.
    /// </summary>
    void CasinoSpinUnavailable()
    {
        RefreshCasinoUi();
        _casinoResult.Text = "The wager could not be saved. No credits were spent.";
    }
    /// <summary>
    /// Stake 5 with payout 0 gives "No return · −5 credits"; payout 10 gives "Returned 10 credits ·
    /// +5 net"; a net of zero shows "0 net" with no sign.
    /// </summary>
    static string CasinoReturn(int stake, int payout)
    {
        var net = payout - stake;
        return payout == 0 ? $"No return · −{stake} {(stake == 1 ? "credit" : "credits")}" :
            $"Returned {payout} credits · {(net > 0 ? "+" : string.Empty)}{net} net";
    }
}
