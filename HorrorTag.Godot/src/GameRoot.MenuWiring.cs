/*
 * Wires the game root's menu controls, among them the wardrobe, accessibility toggles, graphics
 * and render settings, recap image saving, mouse sensitivity and the solo menu. It does this by
 * attaching lambdas to Godot signals that change shared GameRoot fields, save the choice and
 * refresh button text. Many of these methods also add a delegate to _refreshSettingsText so
 * tooltips and labels can be recomputed later. Each Connect or Open method adds new handlers on
 * every call. The file also holds GameState predicates for a diagnostic run (seat joined, seat
 * steady, recap shown, next round opened or playing) and text for case-site locations.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot
{
/// <summary>
/// Builds an "Or {name} in {location}." line, where the name comes from CurrentCaseSite for this
/// site's kind.
/// </summary>
private string OtherCaseSite(GameState state, HouseStyle style, ObservatoryCaseSite site) =>
    GameFormat("Or {0} in {1}.", GameText(CurrentCaseSite(style, site.Kind).Name), CaseSiteLocation(state, style, site));

/// <summary>
/// Falls back to the floor name alone when the layout is null or no room has the site's RoomId.
/// </summary>
private static string CaseSiteLocation(GameState state, HouseStyle style, ObservatoryCaseSite site)
{
    MansionRoom room = state.House.Layout?.Rooms.FirstOrDefault(candidate => candidate.Id == site.RoomId);
    // Only observatory houses label floor 2 as the dome level. Every other case goes through
    // ManorFloorName.
    string floor = style == HouseStyle.Observatory && site.Floor == 2 ? GameText("Dome level") : ManorFloorName(site.Floor);
    if (room is not null) return GameText(room.Name) + " · " + floor;
    return floor;
}

/// <summary>
/// Both entry buttons open the same wardrobe. Before hiding anything, it records the menu to return
/// to, the focused control and whether the title menu was visible. The preview starts as a copy of
/// the current appearance.
/// </summary>
private void ConnectWardrobe(OptionButton skin, OptionButton hat, OptionButton coat, OptionButton hunter, OptionButton flare, Button back, Button evidenceEntry, Button onlineEntry)
{
    void OpenWardrobe(Control origin)
    {
        _appearanceReturnMenu = origin;
        _appearanceReturnFocus = GetViewport().GuiGetFocusOwner();
        _restoreTitleAfterAppearance = _menu.Visible;
        _menu.Hide();
        origin.Hide();
        _appearancePanel.Show();
        _appearancePreview = _playerAppearance;
        // Items are looked up by id through GetItemIndex, so the enum value is the item id and the
        // list order can differ from the enum order.
        skin.Select(skin.GetItemIndex((int)_playerAppearance.SkinTone));
        hat.Select(hat.GetItemIndex((int)_playerAppearance.Hat));
        coat.Select(coat.GetItemIndex((int)_playerAppearance.Coat));
        hunter.Select(hunter.GetItemIndex((int)_playerAppearance.HunterAdornment));
        flare.Select(flare.GetItemIndex((int)_playerAppearance.FlareHue));
        // The preview stage is built on the first open and reused after that.
        if (_appearanceStage is null) _appearanceStage = BuildAppearancePreview();
        ShowAppearanceModel(_playAsHunter);
        RefreshWardrobeControls(null);
        back.GrabFocus();
    }
    evidenceEntry.Pressed += () => OpenWardrobe(_evidenceRoom);
    // Presses on the online entry do nothing while _onlineBusy is set.
    onlineEntry.Pressed += () => { if (!_onlineBusy) OpenWardrobe(_onlinePanel); };
}

private static bool ReachedDiagnosticExit(CaseRouteDiagnostic driver, ObservatoryCaseEvent entry) =>
    entry.Kind == ObservatoryCaseEventKind.Escaped && entry.SiteKind == driver.Exit;

/// <summary>
/// Requires the hunting phase, exactly 8 human actors and an actor with this id whose last command
/// sequence is at least 10.
/// </summary>
private static bool DiagnosticSeatJoined(GameState state, Guid actorId) =>
    state.Phase == RoundPhase.Hunting && DiagnosticHumanCount(state) == 8 && state.Actors.TryGetValue(actorId, out var actor) && actor.LastCommandSequence >= 10;

/// <summary>
/// Also requires the same round generation, a tick at least four times TickRate past the active
/// state's tick and a non-bot actor. For example, with TickRate 30 and active.Tick 100, the tick
/// must reach 220. Seat 7 must also have a connection generation above the given one.
/// </summary>
private static bool DiagnosticSeatSteady(GameState state, Guid actorId, int round, GameState active, DedicatedGameClient client, int seat, int generation) =>
    state.Phase == RoundPhase.Hunting && state.RoundGeneration == round && state.Tick >= active.Tick + client.Welcome.TickRate * 4
    && DiagnosticHumanCount(state) == 8 && state.Actors.TryGetValue(actorId, out var actor) && !actor.IsBot && actor.LastCommandSequence >= 10
    && (seat != 7 || client.ConnectionGeneration > generation);

/// <summary>
/// SetEquals ignores order, so any missing or extra non-bot id makes this false.
/// </summary>
private static bool HasExpectedHumans(GameState state, HashSet<Guid> expectedActors) =>
    expectedActors.SetEquals(state.Actors.Values.Where(actor => !actor.IsBot).Select(actor => actor.Id));

/// <summary>
/// The ended round must show up in three places: the given state, the visible session panel and
/// recap button, and the client's current snapshot with the same round generation.
/// </summary>
private bool DiagnosticRecapShown(GameState state, HashSet<Guid> expectedActors, int round) =>
    state.RoundGeneration == round && state.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon && HasExpectedHumans(state, expectedActors)
    && _sessionPanel.Visible && _copyRoundRecap.Visible
    && _onlineCurrentSnapshot is { Phase: RoundPhase.HidersWon or RoundPhase.HauntedWon } snapshot && snapshot.RoundGeneration == round;

/// <summary>
/// The generation must be exactly one above the given round, and the phase must be Hiding.
/// </summary>
private static bool DiagnosticNextRoundOpened(GameState state, HashSet<Guid> expectedActors, int round) =>
    state.RoundGeneration == round + 1 && state.Phase == RoundPhase.Hiding && HasExpectedHumans(state, expectedActors);

/// <summary>
/// The local player must have sent at least 10 commands past openingCommand, and the session panel
/// must be hidden.
/// </summary>
private bool DiagnosticNextRoundPlaying(GameState state, HashSet<Guid> expectedActors, int round, OnlineTicket ticket, uint openingCommand) =>
    state.RoundGeneration == round + 1 && state.Phase == RoundPhase.Hunting && HasExpectedHumans(state, expectedActors)
    && state.Actors[ticket.PlayerId].LastCommandSequence >= openingCommand + 10 && !_sessionPanel.Visible
    && _onlineCurrentSnapshot is { Phase: RoundPhase.Hunting } snapshot && snapshot.RoundGeneration == state.RoundGeneration;

/// <summary>
/// Returns silently if there are no party credentials or no member is selected. The reason is
/// narrowed from long to int before the enum cast.
/// </summary>
private async Task ReportSelectedMemberAsync(long reason, System.Threading.CancellationToken token)
{
    if (_partyCredentials is not { } credentials || SelectedPartyMember() is not { } member) return;
    await PartyApi.ReportAsync(credentials, member.MemberId, (PartyReportReason)(int)reason, null, token);
    // Reached only when ReportAsync finishes without throwing.
    _partyFeedback.Text = "Report sent.";
}

private void ConnectAccessibilityToggle(CheckButton toggle, string label, string help, Action<bool> apply)
{
    // Each toggle applies its value and then saves all accessibility preferences at once.
    toggle.Toggled += enabled => { apply(enabled); SaveAccessibilityPreferences(); };
    _refreshSettingsText.Add(() => { toggle.TooltipText = GameText(help); });
}

private void ConnectDisplayButtons(Button button, Button display)
{
    void RefreshQuality() => button.Text = GameFormat("GRAPHICS: {0}", GameText(_graphicsQuality.ToString()).ToUpperInvariant());
    void RefreshDisplay() => display.Text = _fullscreen ? "DISPLAY: FULLSCREEN" : "DISPLAY: WINDOWED";
    button.Pressed += () =>
    {
        // Cycles through three values, so 2 wraps to 0. The new quality is applied and saved as an
        // int before the label is refreshed.
        _graphicsQuality = (GraphicsQuality)(((int)_graphicsQuality + 1) % 3);
        ApplyGraphicsQuality();
        SaveGraphicsOption("quality", (int)_graphicsQuality);
        RefreshQuality();
    };
    display.Pressed += () =>
    {
        _fullscreen = !_fullscreen;
        ApplyFullscreen();
        SaveGraphicsOption("fullscreen", _fullscreen);
        RefreshDisplay();
    };
    // Sets the initial text of both buttons when they are wired.
    RefreshQuality();
    RefreshDisplay();
}

/// <summary>
/// Creates a new render-settings panel, whose visibility the button toggles.
/// </summary>
private void OpenRenderSettings(Button toggle)
{
    var panel = new ColorRect { Position = new Vector2(576, 110), Size = new Vector2(560, 398), Color = new Color(0.02f, .026f, .028f, .96f) };
    AddChild(panel);
    toggle.Pressed += () => panel.Visible = !panel.Visible;
    _refreshSettingsText.Add(() => toggle.TooltipText = GameText("Adjust antialiasing, fog, materials and shadows independently."));
    // row is the y position. The initial index is the enum converted to int, and a chosen index
    // maps back through Enum.GetValues, so each choice array must follow the enum's order starting
    // at 0.
    void EnumSetting<T>(string label, string key, int row, T current, string[] choices, Action<T> apply) where T : struct, Enum
    {
        OnlineText(panel, label, new Vector2(24, row), new Vector2(218, 38), 16);
        var select = new OptionButton { Position = new Vector2(252, row), Size = new Vector2(285, 38), TooltipText = GameText(label) };
        _refreshSettingsText.Add(() => select.TooltipText = GameText(label));
        StyleMenuButton(select);
        foreach (string value in choices) select.AddItem(value);
        select.Select(Convert.ToInt32(current));
        var values = Enum.GetValues<T>();
        // The setting is stored under its key as the enum name, then the full graphics setup is
        // applied again.
        select.ItemSelected += index => { var value = values[(int)index]; apply(value); SaveGraphicsOption(key, value.ToString()); ApplyGraphicsQuality(); };
        panel.AddChild(select);
    }
    EnumSetting(GameText("Antialiasing"), "anti", 112, _antialiasingQuality, new[] { GameText("Off"), "2x", "4x", "8x" }, value => _antialiasingQuality = value);
    EnumSetting(GameText("Fog atmosphere"), "fog", 168, _fogQuality, new[] { GameText("Off"), GameText("Low"), GameText("High") }, value => _fogQuality = value);
    EnumSetting(GameText("Surface detail"), "materials", 224, _materialQuality, new[] { GameText("Standard"), GameText("Enhanced"), GameText("Cinematic") }, value => _materialQuality = value);
    EnumSetting(GameText("Light and shadow"), "shadows", 280, _shadowQuality, new[] { GameText("Off"), GameText("Hard (fastest)"), GameText("Soft"), GameText("High (sharpest)") }, value => _shadowQuality = value);
    OnlineButton(panel, GameText("DONE"), new Vector2(194, 346), new Vector2(170, 38), () => { panel.Hide(); toggle.GrabFocus(); });
    // Hiding the main settings panel also hides this sub-panel.
    _settingsPanel.VisibilityChanged += () => { if (!_settingsPanel.Visible) panel.Hide(); };
}

private void ConnectRecapDialog(FileDialog dialog, string map, string mode, string result, string highlight)
{
    // The dialog frees itself as soon as a path is chosen.
    dialog.FileSelected += async destination =>
    {
        dialog.QueueFree();
        // Adds ".png" if missing, ignoring case. For example, "recap" becomes "recap.png", while
        // "A.PNG" stays as it is.
        if (!destination.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) destination += ".png";
        Error saved = await RenderRoundRecap(destination, map, mode, result, highlight);
        _saveRoundRecap.Text = saved == Error.Ok ? "RECAP SAVED" : "COULD NOT SAVE IMAGE";
        // The result message stays for 2.4 seconds before the button text resets.
        await ToSignal(GetTree().CreateTimer(2.4f), SceneTreeTimer.SignalName.Timeout);
        _saveRoundRecap.Text = "SAVE RECAP IMAGE";
    };
}

/// <summary>
/// Both sliders share one setter. The labels always read settingsSlider's value, whichever slider
/// moved.
/// </summary>
private void ConnectMouseSensitivity(Timer saveDelay, Label settingsLabel, Label sessionLabel, HSlider settingsSlider, HSlider sessionSlider)
{
    void Refresh()
    {
        // Both labels show the same text, computed as the slider value multiplied by
        // 100 and rounded to a whole number.
        settingsLabel.Text = sessionLabel.Text = GameFormat("MOUSE SENSITIVITY  {0:0}%", Math.Round(settingsSlider.Value * 100.0));
        settingsSlider.TooltipText = sessionSlider.TooltipText = GameText("Adjusts how quickly you turn when moving the mouse.");
    }
    void SetSensitivity(double value, bool save)
    {
        _mouseSensitivity = (float)value;
        Refresh();
        // Starting the timer on every change restarts its countdown, so saving waits until the
        // changes stop.
        if (save) saveDelay.Start();
    }
    settingsSlider.ValueChanged += value => SetSensitivity(value, true);
    sessionSlider.ValueChanged += value => SetSensitivity(value, true);
    _refreshSettingsText.Add(Refresh);
}

private void ConnectSoloMenu(Button soloStart, OptionButton soloMission)
{
    // The difficulty item's id, not its index, is cast through byte to AiDifficulty.
    soloStart.Pressed += () => LoadSoloMatch(SoloMenuMode(), (AiDifficulty)(byte)_soloDifficulty.GetSelectedId(), null);
    // Changing either the mission or the difficulty refreshes the briefing.
    soloMission.ItemSelected += _ => RefreshSoloBriefing();
    _soloDifficulty.ItemSelected += _ => RefreshSoloBriefing();
}
}
