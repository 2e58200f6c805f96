/*
 * Builds the Case-evidence sync panel and runs its cloud actions, keeps joypad bindings in Godot's
 * InputMap, tracks whether the player is on a controller, and shows the collectible credit caches
 * for a round. Each sync button goes through RunCloudCaseAction, which owns the one active
 * CancellationTokenSource in _cloudCaseAction and turns failures into status text.
 * MergeCloudEvidence and linking both end in ApplyCloudCaseEvidence, which saves the merged
 * evidence before copying it into memory. Controller bindings are loaded from and saved to the
 * settings ConfigFile and then applied to the InputMap. Credit cache placements are rebuilt only
 * when the round key or house node changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private void BuildCloudCaseProfile()
    {
        _openCloudCases = OnlineButton(_evidenceRoom, "SYNC EVIDENCE",
            new Vector2(976, 555), new Vector2(214, 49), OpenCloudCases);
        _openCloudCases.Name = "OpenCloudCaseProfile";
        // The panel is a full 1280x720 overlay inside the evidence room, hidden until
        // OpenCloudCases shows it.
        _cloudCasePanel = new ColorRect { Name = "CloudCaseProfile", Color = new Color("#101618"), Size = new Vector2(1280, 720), Visible = false };
        _evidenceRoom.AddChild(_cloudCasePanel);
        // Cancels any running sync when the panel leaves the scene tree, so the task does not keep
        // writing to freed controls.
        _cloudCasePanel.TreeExiting += () => _cloudCaseAction?.Cancel();
        _evidenceRoom.VisibilityChanged += () =>
        {
            // Leaving the evidence room while the panel is open cancels the action, drops any
            // pasted code and hides the panel, just as BACK does.
            if (!_evidenceRoom.Visible && _cloudCasePanel.Visible)
            {
                _cloudCaseAction?.Cancel(); _cloudCode.Clear(); _cloudCasePanel.Hide();
            }
        };

        StyleMenuHeading(OnlineText(_cloudCasePanel, "Sync Case evidence", new Vector2(90, 48), new Vector2(800, 62), 43));
        OnlineButton(_cloudCasePanel, "BACK", new Vector2(1030, 58), new Vector2(160, 40), CloseCloudCases);
        AddMenuRule(_cloudCasePanel, new Vector2(90, 125), new Vector2(1100, 1));
        OnlineText(_cloudCasePanel, "Keep your Case routes and mastery in sync between your devices.",
            new Vector2(90, 159), new Vector2(1050, 37), 22);
        OnlineText(_cloudCasePanel, "Your local evidence stays available offline. Wardrobe purchases and credits stay on this device.",
            new Vector2(90, 204), new Vector2(1050, 56), 18);

        _syncCloudCases = OnlineButton(_cloudCasePanel, "SYNC NOW", new Vector2(90, 281), new Vector2(250, 46),
            async () => await RunCloudCaseAction(async (api, identity, token) =>
            {
                await MergeCloudEvidence(api, identity, token);
                return GameText("Case evidence synced.");
            }));
        StylePrimaryButton(_syncCloudCases);
        _copyCloudCode = OnlineButton(_cloudCasePanel, "COPY LINK CODE", new Vector2(357, 281), new Vector2(270, 46),
            async () => await RunCloudCaseAction(async (api, identity, token) =>
            {
                // Local evidence is merged first, so the code is only issued once this device's
                // routes have been uploaded.
                await MergeCloudEvidence(api, identity, token);
                var deviceCode = await api.CreateDeviceCodeAsync(identity, token);
                // If the action was cancelled while the code was being created, the clipboard is
                // left untouched.
                token.ThrowIfCancellationRequested();
                DisplayServer.ClipboardSet(deviceCode.Code);
                return GameText("Link code copied. Paste it on your other device within 10 minutes.");
            }));
        AddMenuRule(_cloudCasePanel, new Vector2(90, 365), new Vector2(1100, 1));
        OnlineText(_cloudCasePanel, "Link this device", new Vector2(90, 389), new Vector2(840, 31), 25);
        OnlineText(_cloudCasePanel, "Linking combines the Case routes already saved by both devices.",
            new Vector2(90, 418), new Vector2(1050, 25), 16);
        _cloudCode = new LineEdit
        {
            Name = "CloudCaseDeviceCode",
            TooltipText = GameText("Evidence link code"),
            PlaceholderText = GameText("Paste the code from your other device"),
            Position = new Vector2(90, 446), Size = new Vector2(695, 46), MaxLength = 96,
        };
        _cloudCasePanel.AddChild(_cloudCode);
        _cloudCode.TextChanged += _ => RefreshCloudCaseControls();
        _linkCloudCases = OnlineButton(_cloudCasePanel, "LINK AND SYNC", new Vector2(803, 446), new Vector2(265, 46),
            async () => await RunCloudCaseAction(async (api, identity, token) =>
            {
                // The code is trimmed to match the length check in RefreshCloudCaseControls.
                var code = _cloudCode.Text.Trim();
                var profile = await api.LinkDeviceAsync(identity, code, token);
                // The linked profile is applied first and then local evidence is merged back, so
                // routes saved on both devices end up combined.
                token.ThrowIfCancellationRequested(); _cloudCode.Clear(); ApplyCloudCaseEvidence(profile);
                await MergeCloudEvidence(api, identity, token);
                return GameText("Device linked. Case evidence synced.");
            }));
        // The status line starts empty and is filled by RunCloudCaseAction.
        _cloudCaseStatus = OnlineText(_cloudCasePanel, "", new Vector2(90, 533), new Vector2(1100, 58), 18);
        _cloudCaseStatus.Name = "CloudCaseProfileStatus";
        RefreshCloudCaseControls();
    }

    private void OpenCloudCases()
    {
        // Clears the status text from any earlier visit.
        _cloudCaseStatus.Text = "";
        _cloudCasePanel.Show();
        _syncCloudCases.GrabFocus();
    }

    private void CloseCloudCases()
    {
        // Cancelling makes the running action end through the OperationCanceledException path,
        // which leaves the status unchanged.
        _cloudCaseAction?.Cancel();
        _cloudCode.Clear();
        _cloudCasePanel.Hide();
        _openCloudCases.GrabFocus();
    }

    private void RefreshCloudCaseControls()
    {
        // An action counts as busy while _cloudCaseAction holds a token source, which blocks all
        // three buttons and the code field.
        var busy = _cloudCaseAction != null;
        _syncCloudCases.Disabled = busy;
        _copyCloudCode.Disabled = busy;
        // Linking also needs a trimmed code of exactly 76 characters. MaxLength 96 leaves room for
        // surrounding spaces that are trimmed away.
        _linkCloudCases.Disabled = busy || _cloudCode.Text.Trim().Length != 76;
        _cloudCode.Editable = !busy;
    }

    private async Task RunCloudCaseAction(Func<CloudCaseProfileApi, PartyCredentials, CancellationToken, Task<string>> action)
    {
        // Only one action runs at a time: starting a new one cancels the previous one's token.
        _cloudCaseAction?.Cancel();
        // The sync identity is the saved party sign-in; a new one is created when none is saved.
        ReadPartyCredentials();
        // Tells whether a saved identity was found, which picks the status message.
        var restored = _partyCredentials is not null;
        // The token source is disposed when this method returns, after the finally block has
        // released it.
        using var cancellation = new CancellationTokenSource();
        _cloudCaseAction = cancellation;
        RefreshCloudCaseControls();
        _cloudCaseStatus.Text = GameText(restored
            ? "Your sync identity was restored. Checking your Case profile..."
            : "Checking your Case profile...");
        try
        {
            var api = new CloudCaseProfileApi(LobbyApi);
            // Identity is resolved with the trimmed online name, inside the try so that network
            // failures reach the handlers below.
            var identity = await GetPartyCredentials(_onlineName.Text.Trim(), cancellation.Token);
            // Whatever string the action returns becomes the final status.
            _cloudCaseStatus.Text = GameText(await action(api, identity, cancellation.Token));
        }
        catch (OperationCanceledException)
        {
        }
        catch (HttpRequestException)
        {
            _cloudCaseStatus.Text = GameText("Could not reach the sync service. Your local evidence is unchanged.");
        }
        catch (TimeoutException)
        {
            _cloudCaseStatus.Text = GameText("The sync service did not respond. Your local evidence is unchanged.");
        }
        catch (ArgumentException exception)
        {
            // An ArgumentException's own message is shown as the status.
            _cloudCaseStatus.Text = GameText(exception.Message);
        }
        catch (Exception)
        {
            // Any other failure, such as the InvalidDataException or IOException from
            // ApplyCloudCaseEvidence, ends here.
            _cloudCaseStatus.Text = GameText("Sync could not finish. Your local evidence is unchanged.");
        }
        finally
        {
            // Only clears the field if it still holds this run's source; a newer action that
            // replaced it keeps its own.
            if (ReferenceEquals(_cloudCaseAction, cancellation)) _cloudCaseAction = null;
            RefreshCloudCaseControls();
        }
    }

    private async Task MergeCloudEvidence(CloudCaseProfileApi api, PartyCredentials identity, CancellationToken token)
    {
        // Each local style and route set is sent as a CloudCaseEvidence, with the route flags
        // converted through their byte value.
        var evidence = _caseEvidence.Select(pair => new CloudCaseEvidence(
            pair.Key, (CloudCaseRoutes)(byte)pair.Value)).ToArray();
        var profile = await api.MergeAsync(identity, evidence, token);
        // A result that arrives after cancellation is thrown away, not applied.
        token.ThrowIfCancellationRequested(); ApplyCloudCaseEvidence(profile);
    }

    private void ApplyCloudCaseEvidence(CloudCaseProfile profile)
    {
        // Rejects a profile with an empty Id, a negative revision, missing evidence, or more
        // entries than there are supported styles.
        if (profile.Id == Guid.Empty || profile.Revision < 0 || profile.Evidence == null
            || profile.Evidence.Length > CaseMapRules.SupportedStyles.Count)
            throw new InvalidDataException("The relay returned an invalid evidence profile.");
        // Works on a copy, so a bad entry found partway through leaves _caseEvidence unchanged.
        var updated = new Dictionary<HouseStyle, CaseEvidence>(_caseEvidence);
        foreach (var evidence in profile.Evidence)
        {
            // Each entry needs a supported style and a non-empty route set that uses only the two
            // low bits.
            if (evidence == null || !CaseMapRules.IsSupported(evidence.Style)
                || evidence.Routes == CloudCaseRoutes.None || ((byte)evidence.Routes & ~0b11u) != 0)
                throw new InvalidDataException("The relay returned an invalid Case route.");
            // Routes are combined with OR. For example, local 0b01 and cloud 0b10 for the same
            // style become 0b11, so a merge never removes a route.
            updated[evidence.Style] = updated.GetValueOrDefault(evidence.Style) | (CaseEvidence)evidence.Routes;
        }
        // The keys of any mastery rewards that the merged evidence earns become new owned
        // cosmetics.
        var mergedRewards = UnawardedMasteryRewards(null, updated).Select(item => item.Key).ToArray();
        var ownedSetChanged = mergedRewards.Length > 0;
        // Returns without saving when there are no new rewards and every style keeps the same
        // routes.
        if (!ownedSetChanged && _caseEvidence.Count == updated.Count && updated.All(pair =>
            _caseEvidence.GetValueOrDefault(pair.Key) == pair.Value)) return;
        // Saves to disk before changing memory; if the save fails, the exception leaves both the
        // evidence and the cosmetics as they were.
        if (!SaveWardrobe(_playerAppearance, _credits, _ownedCosmetics.Concat(mergedRewards), _rewardedRounds, null, null, updated))
            throw new IOException("The merged Case evidence could not be saved locally.");
        // Copies the values into the existing dictionary instead of replacing it.
        foreach (var pair in updated) _caseEvidence[pair.Key] = pair.Value;
        _ownedCosmetics.UnionWith(mergedRewards); RefreshDossier(); RefreshCaseMasterySummary();
    }

    private static Dictionary<string, JoyButton> DefaultControllerBindings() =>
        ControllerButtons.ToDictionary(binding => binding.Action, binding => binding.Button);

    private void BindControllerActions()
    {
        // The configurable buttons go first, then fixed navigation buttons and stick axes. Device
        // -1 makes each event match any joypad.
        foreach (var (action, button) in _controllerBindings) ApplyControllerButton(action, button);
        foreach (var (action, button) in ControllerNavigation) AddControllerEvent(action,
            new InputEventJoypadButton { Device = -1, ButtonIndex = button });
        foreach (var (action, axis, value) in ControllerAxes) AddControllerEvent(action,
            new InputEventJoypadMotion { Device = -1, Axis = axis, AxisValue = value });
    }

    private static void ApplyControllerButton(string action, JoyButton button)
    {
        // Only joypad button events are removed, so keyboard and mouse events on the same action
        // stay.
        if (InputMap.HasAction(action))
            foreach (var joyButton in InputMap.ActionGetEvents(action).OfType<InputEventJoypadButton>())
                InputMap.ActionEraseEvent(action, joyButton);
        AddControllerEvent(action, new InputEventJoypadButton { Device = -1, ButtonIndex = button });
    }

    private static void AddControllerEvent(string action, InputEvent input)
    {
        // New actions are created with a 0.24 deadzone.
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.24f);
        if (!InputMap.ActionHasEvent(action, input)) InputMap.ActionAddEvent(action, input);
    }

    private void LoadControllerBindings(ConfigFile configuration)
    {
        // Starts from the defaults, so actions not saved in the file keep their default buttons.
        var loaded = DefaultControllerBindings();
        foreach (var (action, defaultButton, _) in ControllerButtons)
        {
            // Start always pauses. Other buttons may use open slots, but the path cannot be
            // disabled and it cannot be reused by an action whose assumed context is different.
            if (action == ControllerPauseAction) continue;
            var value = configuration.GetValue(ControllerBindingSection, action, (long)defaultButton);
            var saved = (JoyButton)value.AsInt64();
            // One bad saved value, whether a non-integer or a button that cannot be bound, stops
            // the load and keeps the current bindings for every action.
            if (value.VariantType != Variant.Type.Int || !CanBindControllerButton(saved)) return;
            loaded[action] = saved;
        }
        // If two actions would share a button, none of the loaded bindings are applied.
        if (loaded.Values.Distinct().Count() != loaded.Count) return;
        foreach (var (action, button) in loaded) _controllerBindings[action] = button;
    }

    private bool SaveControllerBindings(Dictionary<string, JoyButton> profile, bool reset = false)
    {
        using var configuration = new ConfigFile();
        // Loads the existing file first so that other sections survive the rewrite.
        configuration.Load("user://settings.cfg");
        // Erasing the section before writing drops stale entries; with reset the section stays
        // empty, so the next load falls back to defaults.
        if (configuration.HasSection(ControllerBindingSection)) configuration.EraseSection(ControllerBindingSection);
        if (!reset)
            foreach (var (action, button) in profile)
            {
                if (action != ControllerPauseAction)
                    configuration.SetValue(ControllerBindingSection, action, (long)button);
            }
        if (configuration.Save("user://settings.cfg") != Error.Ok)
        {
            _bindingNotice.Text = "Could not save your controller bindings.";
            return false;
        }
        // The bindings are applied to memory and the InputMap only after the file has been saved.
        foreach (var (action, button) in profile)
        {
            _controllerBindings[action] = button;
            ApplyControllerButton(action, button);
        }
        return true;
    }

    /// <summary>
    /// Guide, Start and Max are excluded, as are negative values and values the JoyButton enum does
    /// not define.
    /// </summary>
    private static bool CanBindControllerButton(JoyButton button) => (int)button >= 0
        && button is not (JoyButton.Guide or JoyButton.Start or JoyButton.Max) && Enum.IsDefined(button);

    private void NoteInputDevice(InputEvent input)
    {
        // Ignore passive hardware polling and mouse jitter.
        if (input is InputEventJoypadButton { Pressed: true } || input is InputEventJoypadMotion joypad && MathF.Abs(joypad.AxisValue) > 0.4f) _usingController = true;
        else if (input is InputEventKey key && key.Pressed && !key.Echo || input is InputEventMouseButton { Pressed: true }
            || input is InputEventMouseMotion mouse && mouse.ScreenRelative.LengthSquared() >= 16f) _usingController = false;
    }

    private string ControllerCaption(string action)
    {
        // The four movement actions always show the left stick, whatever bindings are stored.
        if (action is "move_left" or "move_right" or "move_up" or "move_down")
            return "Left stick";
        if (!_controllerBindings.TryGetValue(action, out var button)) return null;
        // Uses the display name from ControllerButtons for the first entry with this button,
        // otherwise the Back name or the enum name.
        foreach (var (_, boundButton, name) in ControllerButtons)
            if (button == boundButton) return name;
        return button == JoyButton.Back ? "Back button" : button.ToString();
    }

    /// <summary>
    /// A ui_cancel from a joypad button only counts as pause while the session panel is open; from
    /// keyboard or mouse it always does.
    /// </summary>
    private bool IsPauseInput(InputEvent input) => input.IsActionPressed(ControllerPauseAction)
        || (input.IsActionPressed("ui_cancel") && (!(input is InputEventJoypadButton) || _sessionPanel.Visible));

    private void TurnWithController(float delta)
    {
        // Camera turning by stick is skipped while any menu, overlay, benchmark, diagnostic or
        // ritual intro is active.
        if (!_usingController || _benchmarkRunning || _loadingLocalMatch || DiagnosticCapture || OnlineDiagnostic || _menu.Visible
            || _sessionPanel.Visible || _settingsPanel.Visible || _controlsPanel.Visible || RitualIntroActive) return;
        var state = _simulation?.State;
        if (state is not { Phase: RoundPhase.Hiding or RoundPhase.Hunting }) return;
        var local = state.Actors.GetValueOrDefault(_localActorId);
        if (local == null || local.Condition is ActorCondition.Captured or ActorCondition.Escaped) return;
        var look = Input.GetVector("look_left", "look_right", "look_up", "look_down");
        // The frame time is clamped to 0.05 seconds, so a full right push on a slow frame turns by
        // at most 2.5 × 0.05 = 0.125 on x.
        ApplyLook(look * new Vector2(2.5f, 1.9f) * Math.Clamp(delta, 0, 0.05f));
    }

    private void FocusMatchControllerMenu()
    {
        // Move focus onto the first visible post-match command for controller players. It is
        // a no-op while the player is still choosing from the in-round Session actions.
        if (!_usingController || !_sessionPanel.Visible || _settingsPanel.Visible || _controlsPanel.Visible
            || _navigationPanel.Visible || _accessibilityPanel.Visible
            || GetViewport().GuiGetFocusOwner() is { } focused && _sessionPanel.IsAncestorOf(focused))
            return;
        // Focus goes to the first usable of resume, play again and ready, and falls back to leave
        // match.
        if (_onlineResume.Visible && !_onlineResume.Disabled) _onlineResume.GrabFocus();
        else if (_playAgain.Visible && !_playAgain.Disabled) _playAgain.GrabFocus();
        else if (_readyButton.Visible && !_readyButton.Disabled) _readyButton.GrabFocus();
        else _leaveMatchButton.GrabFocus();
    }

    private void LoadCreditCacheClaims(string saved)
    {
        // Replaces the whole claim set, so calling this twice does not duplicate entries.
        _creditCacheClaims.Clear();
        foreach (var entry in saved.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('/');
            // An entry has the form kind/scope/generation/floor, where kind is o or s, scope is a
            // 32-digit hex Guid, and floor is 0 to 2. Malformed entries are skipped, not rejected.
            if (parts.Length == 4 && parts[0] is "o" or "s"
                && Guid.TryParseExact(parts[1], "N", out var scope)
                && int.TryParse(parts[2], out var generation) && generation >= 0
                && int.TryParse(parts[3], out var floor) && floor is >= 0 and < 3)
            {
                // The o kind marks an online round. Claim(floor) gives the set entry for that
                // floor.
                _creditCacheClaims.Add(new CreditCacheRound(
                    scope, generation, parts[0] == "o").Claim(floor));
            }
        }
    }

    /// <summary>
    /// Joins the claims with '|', the separator that LoadCreditCacheClaims splits on.
    /// </summary>
    private string SerializeCreditCacheClaims() => string.Join('|', _creditCacheClaims);

    private CreditCacheRound CreditCacheRoundFor(GameState state, ActorState local)
    {
        var client = _onlineClient;
        // Offline rounds are keyed by the local actor's Id and online rounds by the lobby Id, each
        // with the round generation.
        return client == null
            ? new CreditCacheRound(local.Id, state.RoundGeneration, false)
            : new CreditCacheRound(client.Ticket.Lobby.Id, state.RoundGeneration, true);
    }

    private void UpdateCreditCaches(GameState state, ActorState local)
    {
        // Caches only run outside hunter practice and during hiding or hunting. A null simulation
        // counts as inactive, since the null RitualTutorial is not equal to false.
        var active = !IsHunterPractice(state) && _simulation?.Config.RitualTutorial == false
            && state.Phase is RoundPhase.Hiding or RoundPhase.Hunting;
        if (!active)
        {
            if (_creditCacheRoot != null && GodotObject.IsInstanceValid(_creditCacheRoot)) _creditCacheRoot.Hide();
            return;
        }

        var round = CreditCacheRoundFor(state, local);
        // A new round key replaces the placements; the claim set itself is not cleared.
        var changed = _creditCacheRound != round;
        if (changed)
        {
            _creditCacheRound = round;
            _creditCaches = CreditCacheRules.Place(state);
        }
        // Visuals are rebuilt for a new round, or when the house node has been replaced while the
        // round stays the same.
        if (changed || _creditCacheHouse != _houseRoot) BuildCreditCacheVisuals(round);
        _creditCacheRoot?.Show();
        foreach (var visual in _creditCacheVisuals)
        {
            // A cache shows only when it is unclaimed and on a safe floor.
            var visible = !_creditCacheClaims.Contains(visual.Claim)
                && CreditCacheRules.IsOnSafeFloor(state.House, visual.Cache);
            // Visibility is only written when it changes.
            if (visual.Node.Visible != visible) visual.Node.Visible = visible;
        }
    }

    private void ClearCreditCachePresentation()
    {
        if (_creditCacheRoot != null && GodotObject.IsInstanceValid(_creditCacheRoot))
        {
            // The root is hidden now and freed at the end of the frame; clearing the references
            // below makes UpdateCreditCaches build new visuals.
            _creditCacheRoot.Hide(); _creditCacheRoot.QueueFree();
        }
        _creditCacheRoot = null; _creditCacheHouse = null; _creditCacheVisuals.Clear();
    }
}
