using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Moves every pending captured audio frame into the buffer. It returns false when there is no
    /// capture, when CaseClipAudioSafe fails, when the mix rate differs from the one the buffer was
    /// created with, or when the capture's discarded-frame count has moved away from the stored
    /// value, because any of these would leave the audio mismatched or gapped. Callers treat false
    /// as a reason to discard the clip, or at round end to skip freezing it.
    /// </summary>
    private bool DrainCaseClipAudio(long now, LocalCaseClipBuffer buffer)
    {
        var capture = _caseClipAudio;
        if (capture is null || !CaseClipAudioSafe() || _caseClipMixRate != (int)AudioServer.GetMixRate()
            || capture.GetDiscardedFrames() != _caseClipDiscardedAudio)
            return false;

        var available = capture.GetFramesAvailable();
        if (available <= 0)
            return true;

        var samples = capture.GetBuffer(available);
        // Bus 0 is the master bus. A muted master appends silence (volume 0), otherwise the
        // samples are scaled by its linear gain; for example -6 dB gives about 0.50.
        var volume = AudioServer.IsBusMute(0)
            ? 0f
            : Mathf.DbToLinear(AudioServer.GetBusVolumeDb(0));
        buffer.AppendAudio(now, samples, volume);
        return true;
    }

    /// <summary>
    /// The field is cleared before teardown so that a later drain sees no capture. The effect is
    /// located by reference on the clip bus and only that one instance is removed. If the bus no
    /// longer exists, the effect is still cleared and disposed.
    /// </summary>
    private void ReleaseCaseClipAudio()
    {
        var capture = _caseClipAudio;
        if (capture is null)
            return;
        _caseClipAudio = null;
        var bus = AudioServer.GetBusIndex(CaseClipMixId);
        if (bus >= 0)
        {
            for (var index = AudioServer.GetBusEffectCount(bus) - 1; index >= 0; --index)
            {
                if (AudioServer.GetBusEffect(bus, index) == capture)
                {
                    AudioServer.RemoveBusEffect(bus, index);
                    break;
                }
            }
        }
        capture.ClearBuffer();
        capture.Dispose();
    }

    /// <summary>
    /// The preference is stored in the "accessibility" section and defaults to off when missing.
    /// Turning it off discards both the rolling clip and any finished clip straight away.
    /// </summary>
    private void BuildCaseClipSettings(ConfigFile settings)
    {
        _recordCaseClips = (bool)settings.GetValue("accessibility", CaseClipPreference, false);
        var clipToggle = new CheckButton
        {
            Name = "RecordLocalCaseClips",
            Text = "Local Case clips",
            Position = new Vector2(554f, 684f),
            Size = new Vector2(201f, 33f),
            ButtonPressed = _recordCaseClips,
            TooltipText = "Keep up to eight seconds of Case gameplay with aliases and game sound. Save it from the debrief."
        };
        clipToggle.AddThemeColorOverride("font_color", new Color("#c4bba4"));
        clipToggle.AddThemeFontSizeOverride("font_size", 14);
        _settingsPanel.AddChild(clipToggle);
        clipToggle.Toggled += enabled =>
        {
            _recordCaseClips = enabled;
            if (!enabled)
                ClearCaseClip();
            using var config = new ConfigFile();
            // The file is reloaded first so that other saved keys survive the write. If saving
            // fails, only a warning is pushed and the in-memory toggle still applies.
            config.Load("user://settings.cfg");
            config.SetValue("accessibility", CaseClipPreference, enabled);
            if (config.Save("user://settings.cfg") != Error.Ok)
                GD.PushWarning("The local Case clip setting could not be saved.");
        };
    }

    private void BuildLocalCaseClipAction()
    {
        // The button stays hidden until ShowLocalCaseClipAction reveals it in the debrief.
        _saveCaseClipButton = OnlineButton(_sessionPanel, "SAVE CASE CLIP", new Vector2(540f, 451f),
            new Vector2(220f, 44f), SaveLocalCaseClip);
        _saveCaseClipButton.Name = "SaveLocalCaseClip";
        _saveCaseClipButton.Hide();
    }

    private void ShowLocalCaseClipAction(bool debrief)
    {
        // The button is shown only in the debrief when a frozen clip exists. It stays disabled
        // while a save dialog or write is still pending.
        _saveCaseClipButton.Visible = debrief && _caseClipFinished is not null;
        _saveCaseClipButton.Disabled = _caseClipSavePending;
    }

    private void UpdateLocalCaseClip(bool hasWindowFocus)
    {
        // Recording runs only with a real display, outside diagnostic modes, in Case matches,
        // and online only while connected. Any other state discards the clip at once.
        var wanted = _recordCaseClips && DisplayServer.GetName() != "headless"
            && !DiagnosticCapture && !OnlineDiagnostic && _simulation?.State is GameState state
            && state.MatchMode == MatchMode.Case
            && (_onlineClient is null || _onlineClient.Status == OnlineConnectionState.Connected);
        if (!wanted)
        {
            ClearCaseClip();
            return;
        }

        // The wanted check above already proved that the simulation and its state exist.
        var simulation = _simulation!;
        var currentState = simulation.State;
        // The clip is tied to this tuple of simulation instance, round generation, lobby id and
        // connection generation. Offline play yields a null lobby id and generation 0. A new
        // round, a reconnect or a new simulation changes the tuple and discards the clip.
        var roundIdentity = (simulation, currentState.RoundGeneration,
            _onlineClient?.Ticket.Lobby.Id, _onlineClient?.ConnectionGeneration ?? 0);
        var now = (long)Time.GetTicksUsec();
        if (_caseClipRound != roundIdentity)
            ClearCaseClip();

        // When the round ends (HidersWon or HauntedWon) the rolling buffer is frozen once into the finished clip, but
        // only if its last audio drain succeeded. Capture then stops either way.
        if (currentState.Phase is RoundPhase.HidersWon or RoundPhase.HauntedWon)
        {
            // Once frozen, the rolling buffer is null, so later updates in the same ended phase
            // leave the finished clip alone for the debrief.
            if (_caseClipRolling is { } rolling)
            {
                if (DrainCaseClipAudio(now, rolling))
                    _caseClipFinished = rolling.Freeze(now);
                StopCaseClipCapture();
            }
            return;
        }

        // Any moment outside Hiding or Hunting, any open panel or menu, a visible loading layer,
        // or lost focus discards the whole clip. This keeps the clip made only of uninterrupted
        // play.
        var recordable = currentState.Phase is RoundPhase.Hiding or RoundPhase.Hunting
            && _sessionPanel.Visible is false && _menu.Visible is false && _settingsPanel.Visible is false
            && (_matchLoadingLayer is null || _matchLoadingLayer.Visible is false)
            && hasWindowFocus;
        if (!recordable)
        {
            ClearCaseClip();
            return;
        }

        if (_caseClipRolling is null)
        {
            // The retry time is in microseconds. Failures push it one second (1,000,000 µs) ahead,
            // so the capture effect is not re-created every update.
            if (now < _caseClipRetryAt)
                return;
            if (!StartCaseClipAudio())
            {
                _caseClipRetryAt = now + 1000000L;
                return;
            }
            // The identity is stored only when capture starts, so the comparison above matches on
            // the following updates.
            _caseClipRound = roundIdentity;
            _saveCaseClipButton.Text = "SAVE CASE CLIP";
            _caseClipRolling = new LocalCaseClipBuffer(_caseClipMixRate);
            // The first frame is due at once, and resetting the render counter makes
            // CaptureCaseClipFrame skip the next two post-draw callbacks.
            _caseClipNextFrame = now;
            _caseClipRenderedFrames = 0;
            SetCaseClipNameProtection(true);
            // This subscription is paired with the unsubscription in StopCaseClipCapture, which
            // runs only while the rolling buffer is set. That keeps the handler attached at most
            // once.
            RenderingServer.Singleton.FramePostDraw += CaptureCaseClipFrame;
        }

        if (!DrainCaseClipAudio(now, _caseClipRolling))
        {
            ClearCaseClip();
            _caseClipRetryAt = now + 1000000L;
        }
    }

    /// <summary>
    /// Runs after each render. It records at most one JPEG frame per CaseClipFrameInterval, and
    /// only while a rolling buffer exists and the _caseClipNameProtection flag is set.
    /// </summary>
    private void CaptureCaseClipFrame()
    {
        var rolling = _caseClipRolling;
        if (rolling is null || !_caseClipNameProtection)
            return;
        var now = (long)Time.GetTicksUsec();
        // The post-increment skips the callbacks where the counter reads 0 and 1. A frame that is
        // up to 1,000 µs early still counts as due.
        if (_caseClipRenderedFrames++ < 2 || now + 1000L < _caseClipNextFrame)
            return;
        if (!CaseClipAudioSafe())
        {
            ClearCaseClip();
            _caseClipRetryAt = now + 1000000L;
            return;
        }
        // The schedule advances past every missed slot instead of catching up in a burst. For
        // example, with an interval of 100,000 µs, a due time of 1,000,000 and now at 1,250,000,
        // the lateness of 250,000 gives 2 whole intervals, so the next due time is 1,300,000. The
        // slot is consumed even if the image below turns out empty.
        _caseClipNextFrame += (1L + Math.Max(0L, now - _caseClipNextFrame) / CaseClipFrameInterval)
            * CaseClipFrameInterval;
        try
        {
            // The viewport image is shrunk to 640×360 with bilinear filtering and JPEG-encoded at
            // quality 0.72 before being appended. Only the three listed exception types are
            // caught, and they discard the clip and delay the retry.
            using var image = GetViewport().GetTexture().GetImage();
            if (image is null || image.IsEmpty())
                return;
            image.Resize(640, 360, Image.Interpolation.Bilinear);
            rolling.AppendFrame(now, image.SaveJpgToBuffer(0.72f));
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or IOException)
        {
            GD.PushWarning($"The local Case clip could not capture a frame ({error.GetType().Name}).");
            ClearCaseClip();
            _caseClipRetryAt = now + 1000000L;
        }
    }

    /// <summary>
    /// Unlike StopCaseClipCapture, this also forgets the round identity and the finished clip, so
    /// the save button has nothing to offer afterwards.
    /// </summary>
    private void ClearCaseClip(bool restoreAliases = true)
    {
        StopCaseClipCapture(restoreAliases);
        _caseClipRound = null;
        _caseClipFinished = null;
    }

    private void StopCaseClipCapture(bool restoreAliases = true)
    {
        // Unsubscribes only when a rolling buffer existed, matching the single subscription made
        // at start.
        if (_caseClipRolling is not null)
        {
            _caseClipRolling = null;
            RenderingServer.Singleton.FramePostDraw -= CaptureCaseClipFrame;
        }
        ReleaseCaseClipAudio();
        // With restoreAliases false, the flag is cleared without calling
        // SetCaseClipNameProtection.
        if (restoreAliases)
            SetCaseClipNameProtection(false);
        else
            _caseClipNameProtection = false;
    }

    private void SaveLocalCaseClip()
    {
        // The clip reference is captured here, so clearing or replacing _caseClipFinished later
        // does not change what gets written. The pending flag blocks a second dialog.
        var clip = _caseClipFinished;
        if (clip is null || _caseClipSavePending)
            return;
        _caseClipSavePending = true;
        _saveCaseClipButton.Disabled = true;
        var dialog = new FileDialog
        {
            Title = "Save No Dawn at Blackwood Case clip",
            Access = FileDialog.AccessEnum.Filesystem,
            FileMode = FileDialog.FileModeEnum.SaveFile,
            UseNativeDialog = true,
            CurrentFile = "Blackwood-Case.avi",
            Filters = new[] { "*.avi ; AVI video" }
        };
        AddChild(dialog);
        dialog.Canceled += () =>
        {
            _caseClipSavePending = false;
            dialog.QueueFree();
        };
        // A missing .avi extension is appended, and whether the chosen name already had it is
        // passed on to the writer. The file is written with Task.Run.
        dialog.FileSelected += async path =>
        {
            dialog.QueueFree();
            var confirmedPath = path.EndsWith(".avi", StringComparison.OrdinalIgnoreCase);
            if (!confirmedPath)
                path += ".avi";
            var feedback = "CASE CLIP SAVED";
            try
            {
                await Task.Run(() => LocalCaseClipAvi.Save(path, clip, confirmedPath));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
                feedback = "COULD NOT SAVE CLIP";
            }
            finally
            {
                _caseClipSavePending = false;
            }
            // Feedback is shown only if the button still exists and the saved clip is still the
            // current finished clip, so a newer round's button is not relabelled.
            if (GodotObject.IsInstanceValid(_saveCaseClipButton) && ReferenceEquals(_caseClipFinished, clip))
                _saveCaseClipButton.Text = feedback;
        };
        dialog.PopupCentered(new Vector2I(760, 510));
    }

    /// <summary>
    /// Registers a Dutch ("nl") translation filled by DutchCaseCatalog, then applies the saved
    /// locale. Any stored value other than "nl" falls back to "en". On leaving the tree, the
    /// translation is removed and disposed once, and the null check prevents a second removal.
    /// </summary>
    private void InitializeGameLanguage()
    {
        _dutchTranslation = new Translation { Locale = "nl" };
        DutchCaseCatalog.Register(_dutchTranslation);
        TranslationServer.AddTranslation(_dutchTranslation);
        using var config = new ConfigFile();
        config.Load("user://settings.cfg");
        var locale = (string)config.GetValue(LanguageSection, LanguageKey, "en");
        TranslationServer.SetLocale(locale == "nl" ? "nl" : "en");
        RefreshLocalizedWayfinding();
        TreeExiting += () =>
        {
            var translation = _dutchTranslation;
            if (translation is null)
                return;
            TranslationServer.RemoveTranslation(translation);
            translation.Dispose();
            _dutchTranslation = null;
        };
    }

    /// <summary>
    /// The option items are keyed by the language-choice ids rather than by position. Selecting one
    /// persists the locale to the settings file and applies it even if saving fails.
    /// </summary>
    private void BuildGameLanguageSettings()
    {
        OnlineText(_settingsPanel, "Language", new Vector2(765f, 678f),
            new Vector2(127f, 32f), 16);
        var language = new OptionButton
        {
            Name = "GameLanguage",
            Position = new Vector2(901f, 675f),
            Size = new Vector2(214f, 37f),
            FitToLongestItem = false,
            TooltipText = "Game language"
        };
        StyleMenuButton(language);
        language.AddItem("English", EnglishLanguageChoice);
        language.AddItem("Nederlands", DutchLanguageChoice);
        language.Select(TranslationServer.GetLocale() == "nl" ? DutchLanguageChoice : EnglishLanguageChoice);
        _settingsPanel.AddChild(language);
        language.TooltipText = GameText("Game language");
        // The tooltip is registered with _refreshSettingsText so that ApplyGameLanguage
        // re-translates it after a switch.
        _refreshSettingsText.Add(() => language.TooltipText = GameText("Game language"));
        language.ItemSelected += index =>
        {
            var locale = language.GetItemId((int)index) == DutchLanguageChoice ? "nl" : "en";
            using var config = new ConfigFile();
            config.Load("user://settings.cfg");
            config.SetValue(LanguageSection, LanguageKey, locale);
            if (config.Save("user://settings.cfg") != Error.Ok)
                GD.PushWarning("The game language could not be saved.");
            ApplyGameLanguage(locale);
        };
    }

    /// <summary>
    /// Survivor speech is stopped only when the locale actually changes. Clearing
    /// _observatoryCaseDebriefShown and setting the sign flag makes those parts rebuild their text,
    /// and the refresh calls re-translate the visible UI.
    /// </summary>
    private void ApplyGameLanguage(string locale)
    {
        if (TranslationServer.GetLocale() != locale)
            StopSurvivorSpeech();
        TranslationServer.SetLocale(locale);
        _observatoryCaseDebriefShown = null;
        _caseSignsNeedLanguageRefresh = true;
        foreach (var refresh in _refreshSettingsText)
            refresh();
        RefreshBindingRows();
        RefreshOnlineLocale();
        RefreshSurvivorSubtitle();
        RefreshPrologueNote();
        RefreshLocalizedWayfinding();
    }

    /// <summary>
    /// An empty key returns an empty string without a lookup.
    /// </summary>
    private static string GameText(string english) => english.Length == 0
        ? string.Empty
        : TranslationServer.Translate(english);

    /// <summary>
    /// The format uses the culture of the current locale, so under "nl" a "{0:0.0}" value of 1.5
    /// becomes "1,5".
    /// </summary>
    private static string GameFormat(string english, params object[] values) =>
        string.Format(global::System.Globalization.CultureInfo.GetCultureInfo(
            TranslationServer.GetLocale()), GameText(english), values);

    /// <summary>
    /// Produces two lines: the lobby name, then map · mode · players/max · JOIN or IN PROGRESS.
    /// </summary>
    private string OnlineRoomRow(OnlineLobby room, bool available) =>
        $"{DisplayLobbyName(room)}\n{GameText(MapName(room.Style))}  ·  " +
        $"{LobbyModeName(room)}  ·  {room.PlayerCount}/{room.MaxPlayers}  ·  " +
        GameText(available ? "JOIN" : "IN PROGRESS");

    private string OnlineRosterText(OnlineRoster roster,
        GameState? snapshot) => string.Join('\n', roster.Players.Select(player =>
        {
            // A player with no actor in the snapshot shows "—" and "Reconnecting". A Haunted actor
            // is a Hunter. Any other team is a Survivor unless captured or escaped, in which case
            // it is a Spectator. A connected actor that cannot act shows "Worn".
            var actor = snapshot?.Actors.GetValueOrDefault(player.Id);
            var role = actor is null ? "—" : GameText(actor.Team == Team.Haunted
                ? "Hunter" : actor.Condition is not (ActorCondition.Captured or ActorCondition.Escaped) ? "Survivor" : "Spectator");
            var state = actor is null || !player.IsConnected
                ? GameText("Reconnecting") : !actor.CanAct ? GameText("Worn")
                : GameText("Ready");
            return $"{player.DisplayName}  ·  {role}  ·  {state}  ·  {player.Ping} ms";
        }));

    /// <summary>
    /// The role line depends on the assigned role only once matched. The relay region line is
    /// appended only when a region is set.
    /// </summary>
    private static string MatchmakingStatusText(MatchmakingView view) =>
        (view.State == MatchmakingState.Matched
        ? GameText(view.AssignedRole switch
        {
            MatchmakingRole.Survivor => "Match found. Your role is survivor.",
            MatchmakingRole.Hunter => "Match found. Your role is hunter.",
            _ => "Match found. Your role will be assigned shortly."
        })
        : GameText("Searching for players…")) +
            (string.IsNullOrEmpty(view.RelayRegion) ? "" : "\n" +
             GameFormat("Match relay region · {0}",
                 GameText(MatchmakingRegionLabel(view.RelayRegion))));

    /// <summary>
    /// Rebuilds the online strings that were cached under the previous locale.
    /// </summary>
    private void RefreshOnlineLocale()
    {
        _onlineRosterText = _onlineRosterForDisplay is { } roster
            ? OnlineRosterText(roster, _onlineCurrentSnapshot)
            : GameText("Waiting for the other survivors…");
        if (_matchmakingView is { } matchmaking)
            _matchmakingStatus.Text = MatchmakingStatusText(matchmaking);
        RefreshMatchmakingControls();
        RefreshPublicModerationPlayerNames();
    }

    /// <summary>
    /// Any kind other than these three is named "prop".
    /// </summary>
    private static string LoosePropName(LoosePropKind kind) =>
        kind switch { LoosePropKind.Bottle => "bottle", LoosePropKind.Brick => "brick",
            LoosePropKind.HandTool => "hand tool", _ => "prop" };

    /// <summary>
    /// Empties the id-to-visual map, so PresentLooseProps builds fresh models for props it sees
    /// next.
    /// </summary>
    private void ResetLoosePropPresentation() => _loosePropVisuals.Clear();

    private void BuildLoosePropHud(CanvasLayer layer)
    {
        _heldLoosePropHud = CreateHudLabel(layer,
            new Vector2(846f, 650f), new Vector2(407f, 28f),
            14, new Color("#e3cca1"));
        _heldLoosePropHud.HorizontalAlignment = HorizontalAlignment.Right;
        _heldLoosePropHud.Hide();
    }

    private void UpdateLoosePropHud(GameState state, ActorState local, bool visible)
    {
        // The label is shown only when the HUD is visible and the local actor holds a prop. Key
        // captions come from the throw_prop and drop_prop actions.
        var held = visible ? LoosePropRules.HeldProp(state, local.Id) : null;
        _heldLoosePropHud.Visible = held is not null;
        if (held is null)
            return;
        var throwKey = KeyCap("throw_prop");
        var placeKey = KeyCap("drop_prop");
        _heldLoosePropHud.Text = $"{LoosePropName(held.Kind).ToUpperInvariant()}   " +
            $"[ {throwKey} ] THROW   [ {placeKey} ] PUT DOWN";
    }

    private void PresentLooseProps(GameState state, float delta)
    {
        // Skips all work when there are neither props nor visuals to hide.
        if (_loosePropVisuals.Count == 0 && state.LooseProps.Count == 0)
            return;
        foreach (var prop in state.LooseProps)
        {
            var created = !_loosePropVisuals.TryGetValue(prop.Id, out var entry);
            if (created)
                _loosePropVisuals[prop.Id] = entry = BuildLooseProp(prop);
            var model = entry.Model;
            model.Show();
            // The catchlight marker is shown only for a prop that is resting, meaning neither
            // carried nor in flight.
            entry.Marker.Visible = prop.CarrierId is null && prop.IsAirborne is false;
            // Simulation positions are 2D, so X maps to X, Y maps to Z, and height is floor times
            // FloorHeight plus the prop's own height.
            var target = new Vector3(prop.Position.X, prop.Floor * FloorHeight + prop.Height, prop.Position.Y);
            // A carrier id that is missing from the actors falls through to the airborne or
            // resting branches below.
            if (prop.CarrierId is { } carrierId && state.Actors.TryGetValue(carrierId, out var carrier))
            {
                if (carrierId == _localActorId)
                {
                    // A prop held by the local player is placed in camera space, to the right,
                    // below and in front, since -Z is forward.
                    target = _camera.ToGlobal(new Vector3(0.27f, -0.35f, -0.58f));
                    model.Rotation = _camera.Rotation + new Vector3(-0.12f, 0.08f, -0.22f);
                }
                else
                {
                    var carrierPose = GetActorRenderPose(carrier);
                    target = carrierPose.Feet + new Vector3(carrier.Facing.X * 0.4f,
                        carrier.IsCrouching ? 0.77f : 1.14f, carrier.Facing.Y * 0.4f);
                    model.Rotation = new Vector3(0f, carrierPose.Yaw, -0.15f);
                }
            }
            else if (prop.IsAirborne)
            {
                model.RotateX(delta * 8.5f);
                model.RotateZ(delta * 3.1f);
            }
            else
                model.Rotation = new Vector3(0f, prop.Id * 0.71f, prop.Kind == LoosePropKind.Bottle ? 1.48f : 0f);

            // Only an airborne prop that already existed, kept the same carrier and flight state,
            // and is within about 1.18 m (√1.4) of its target is smoothed; every other case snaps.
            // At 60 fps the blend factor 1 − e^(−32·0.0167) is about 0.41 per frame.
            var settle = !created && entry.Carrier == prop.CarrierId && entry.Airborne == prop.IsAirborne
                && model.Position.DistanceSquaredTo(target) < 1.4f;
            model.Position = settle && prop.IsAirborne
                ? model.Position.Lerp(target, 1f - MathF.Exp(-delta * 32f)) : target;
            entry.Carrier = prop.CarrierId;
            entry.Airborne = prop.IsAirborne;
        }
        // Visuals whose ids left the state are hidden rather than freed, and the Show call above
        // brings them back if the id returns.
        foreach (var pair in _loosePropVisuals)
            if (pair.Value.Model.Visible && state.LooseProps.All(prop => prop.Id != pair.Key))
                pair.Value.Model.Hide();
    }

    /// <summary>
    /// Builds the model under the house root with a small shadowless catchlight sphere as its
    /// marker child. Bottles are three stacked cylinders, bricks are a single box, and every other
    /// kind gets a handle with a tool head.
    /// </summary>
    private LoosePropVisual BuildLooseProp(LoosePropState prop)
    {
        var model = new Node3D { Name = $"ThrowProp{prop.Id}" };
        _houseRoot.AddChild(model);
        var marker = new Node3D { Name = "Catchlight" };
        model.AddChild(marker);
        var catchlight = MakeMaterial(new Color("#b59864"), 0.4f, null, 1f, 0.94f, 0f);
        AddPrimitive(marker, LowPolySphere(0.022f), new Vector3(0.025f, 0.1f, 0f), catchlight).CastShadow =
            GeometryInstance3D.ShadowCastingSetting.Off;
        switch (prop.Kind)
        {
            case LoosePropKind.Bottle:
                var glass = MakeMaterial(new Color("#476447"), 0f, null, 1f, 0.31f, 0.18f);
                AddPrimitive(model, new CylinderMesh
                {
                    TopRadius = 0.046f, BottomRadius = 0.058f, Height = 0.18f, RadialSegments = 10
                }, Vector3.Down * 0.045f, glass);
                AddPrimitive(model, new CylinderMesh
                {
                    TopRadius = 0.023f, BottomRadius = 0.046f, Height = 0.054f, RadialSegments = 10
                }, Vector3.Up * 0.072f, glass);
                AddPrimitive(model, new CylinderMesh
                {
                    TopRadius = 0.027f, BottomRadius = 0.021f, Height = 0.078f, RadialSegments = 10
                }, Vector3.Up * 0.129f, glass);
                break;
            case LoosePropKind.Brick:
                var clay = MakeMaterial(new Color("#855142"), 0f, LoadMansionSurface("damaged_plaster"), 1f, 0.96f, 0f);
                AddPrimitive(model, new BoxMesh { Size = new Vector3(0.27f, 0.095f, 0.132f) }, Vector3.Zero, clay);
                break;
            default:
                var toolHead = MakeMaterial(new Color("#70665b"), 0f, null, 1f, 0.58f, 0.68f);
                var handle = MakeMaterial(new Color("#604531"), 0f, null, 1f, 0.9f, 0f);
                AddPrimitive(model, new BoxMesh { Size = new Vector3(0.05f, 0.24f, 0.042f) },
                    Vector3.Down * 0.04f, handle);
                AddPrimitive(model, new BoxMesh { Size = new Vector3(0.18f, 0.07f, 0.055f) },
                    Vector3.Up * 0.105f, toolHead);
                break;
        }
        return new LoosePropVisual(model, marker);
    }

    private bool PresentLoosePropIncident(WorldIncident incident)
    {
        // Returns true to claim any prop incident, even when no sound plays.
        if (incident.Kind is not (IncidentKind.PropThrown or IncidentKind.PropImpact
            or IncidentKind.PropPickedUp or IncidentKind.PropDropped or IncidentKind.PropStaggered))
            return false;
        if (incident.Kind == IncidentKind.PropStaggered && incident.SourceActorId == _localActorId)
            ShowActionFeedback("Hunter staggered");
        else if (incident.Kind == IncidentKind.PropStaggered && incident.TargetActorId == _localActorId)
            ShowActionFeedback("A thrown object staggered you");
        // Only impacts make sound, and only when the local actor exists to hear them. An incident
        // without a floor is treated as being on the listener's floor.
        if (incident.Kind != IncidentKind.PropImpact || _simulation?.State is not { } state
            || !state.Actors.TryGetValue(_localActorId, out var local))
            return true;
        var targetFloor = incident.Floor ?? local.Floor;
        var path = AcousticRules.Propagation(state.House, local.Floor, local.Position,
            targetFloor, incident.Position, 24f);
        if (!path.IsAudible)
            return true;
        var bottleImpact = incident.Detail == "Bottle";
        // Bottle impacts use the latch sample at pitch 1.24, and others use the knock at 0.87. The
        // door-close stream is used when no recorded contact is returned.
        var impact = RecordedDoorContact(bottleImpact ? DoorFoley.Latch : DoorFoley.Knock, incident.Tick)
            ?? _doorCloseStream;
        var where = RitualWorldPosition(incident.Position, targetFloor) + Vector3.Up * 0.18f;
        // Volume is -9 dB minus the path loss, so a path loss of 6 dB plays at -15 dB.
        PlaySpatialContactSound(impact, AcousticOrigin(path, where), AcousticBus(path),
            -9f - path.TotalLossDb, bottleImpact ? 1.24f : 0.87f, 0f, false);
        return true;
    }
}
