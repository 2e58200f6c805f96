/*
 * Builds and runs the accessibility side of the settings menu, and applies its preferences during
 * play. Preferences are read from a ConfigFile into fields when the panel is built, and every
 * toggle writes the whole accessibility section back at once. World incidents become danger
 * captions through a chain of calls: RecordDangerCaption picks the text and range, the routing
 * helpers work out whether the local actor hears it and from where, and ShowAudibleDangerCaption
 * writes the label that UpdateDangerCaption shows or hides each frame. Toggle-input latches are
 * flipped by TryToggleMatchInput and read back by ReadMatchPosture. The file also holds the
 * survivor skin, coat and hat builders.
 */
using System;
using System.Collections.Generic;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private void BuildDangerCaption(CanvasLayer layer)
    {
        _dangerCaption = CreateHudLabel(layer, new Vector2(300, 533), new Vector2(680, 40), 17, new Color("#f1d8a4"));
        _dangerCaption.Name = "DangerCaption";
        _dangerCaption.HorizontalAlignment = HorizontalAlignment.Center;
        _dangerCaption.Hide();
    }

    private void BuildAccessibilitySettings(CanvasLayer layer, ConfigFile settings)
    {
        // Restore and clamp preferences before creating the control panel.
        int requestedTextSize = (int)settings.GetValue("accessibility", "hud_text_size", 0);
        // The stored value is an index into HudTextSizes, not a size. Clamping keeps a stale or
        // edited config from indexing past either end of the array.
        _hudTextSize = Math.Clamp(requestedTextSize, 0, HudTextSizes.Length - 1);
        _dangerCaptions = (bool)settings.GetValue("accessibility", "danger_captions", false);
        _reduceFlashes = (bool)settings.GetValue("accessibility", "reduced_flashes", false);
        _highContrastHud = (bool)settings.GetValue("accessibility", "high_contrast_hud", false);
        // These fields must be loaded before the toggles are created below, because each toggle
        // takes its initial checked state from them.
        LoadTogglePreferences(settings);
        // Accessibility owns a dedicated panel.
        _accessibilityPanel = new ColorRect
        {
            Name = "AccessibilitySettings",
            Color = new Color("#0c1113"),
            Size = new Vector2(1280, 720),
            Visible = false
        };
        layer.AddChild(_accessibilityPanel);
        StyleMenuHeading(OnlineText(_accessibilityPanel, "Accessibility", new Vector2(165, 40), new Vector2(720, 57), 35));
        AddMenuRule(_accessibilityPanel, new Vector2(165, 103), new Vector2(950, 1));
        Button back = OnlineButton(_accessibilityPanel, "BACK", new Vector2(961, 48), new Vector2(154, 42), CloseAccessibilitySettings);
        // The entry button lives on the settings panel. Opening the panel takes the entry button
        // out of the focus chain and gives focus to BACK, so keyboard and gamepad navigation stays
        // inside the visible panel. CloseAccessibilitySettings reverses both steps.
        _accessibilityEntry = OnlineButton(_settingsPanel, "ACCESSIBILITY", new Vector2(165, 675), new Vector2(330, 33), () =>
        {
            _settingsPanel.Hide();
            _accessibilityPanel.Show();
            _accessibilityEntry.FocusMode = Control.FocusModeEnum.None;
            back.FocusMode = Control.FocusModeEnum.All;
            back.GrabFocus();
        });
        AddAccessibilityToggle("Danger captions", "Show the direction of audible threats and objective cues.", new Vector2(165, 148), _dangerCaptions, value => _dangerCaptions = value);
        AddAccessibilityToggle("Reduce flashes", "Soften lightning, flare glare and sudden lighting during scares.", new Vector2(165, 206), _reduceFlashes, value => _reduceFlashes = value);
        AddAccessibilityToggle("High-contrast HUD", "Use white text and a thicker black outline on gameplay prompts.", new Vector2(165, 264), _highContrastHud, value => _highContrastHud = value);
        BuildInputToggleSettings();
        BuildStreamerNameSettings(settings);
        var textSize = new Button
        {
            Position = new Vector2(165, 332), Size = new Vector2(335, 44),
            TooltipText = "Adjust the text size of in-match prompts and objectives."
        };
        StyleMenuButton(textSize);
        _accessibilityPanel.AddChild(textSize);
        // The local function is registered so the label can be rebuilt later, for example after a
        // language change re-runs GameFormat.
        _refreshSettingsText.Add(UpdateHudTextSizeButton);
        textSize.Pressed += () =>
        {
            // Cycles through the sizes and wraps back to index 0 after the last one. The new size
            // is applied, saved and shown on the button in that order.
            _hudTextSize = (_hudTextSize + 1) % HudTextSizes.Length;
            ApplyHudTextPreferences();
            SaveAccessibilityPreferences();
            UpdateHudTextSizeButton();
        };
        UpdateHudTextSizeButton();
        // Applies the restored size and contrast to every HUD label that is already registered, so
        // a match starts with the saved look.
        ApplyHudTextPreferences();

        // Shows the current size as its percentage of the base size, e.g. "HUD TEXT · 115%".
        void UpdateHudTextSizeButton() => textSize.Text = GameFormat("HUD TEXT · {0}%", HudTextSizes[_hudTextSize]);
    }

    private void ApplyHudTextPreferences()
    {
        // _hudText keeps each label's base size and normal colour. That lets the preferences be
        // reapplied any number of times without scaling an already scaled size.
        foreach (var (label, (baseSize, color)) in _hudText)
            ApplyHudTextPreferences(label, baseSize, color);
    }

    private void ApplyHudTextPreferences(Label label, int baseSize, Color color)
    {
        // The percentage scales the base size. For example, with a 16 base and a 125 entry, 16 ×
        // 125 / 100 = 20.
        label.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(baseSize * HudTextSizes[_hudTextSize] / 100f));
        // High contrast replaces the label's own colour with white, makes the outline fully opaque
        // instead of 0.82 alpha, and doubles its width from 3 to 6.
        label.AddThemeColorOverride("font_color", _highContrastHud ? Colors.White : color);
        label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, _highContrastHud ? 1f : 0.82f));
        label.AddThemeConstantOverride("outline_size", _highContrastHud ? 6 : 3);
    }

    private void AddAccessibilityToggle(string label, string help, Vector2 position, bool initial, Action<bool> apply)
    {
        var toggle = new CheckButton { Text = label, TooltipText = help };
        toggle.ButtonPressed = initial;
        toggle.Position = position;
        toggle.Size = new Vector2(335, 45);
        toggle.AddThemeColorOverride("font_color", new Color("#c4bba4"));
        toggle.AddThemeFontSizeOverride("font_size", 16);
        _accessibilityPanel.AddChild(toggle);
        // The raw label is kept as the key for GameText, so a refresh can translate it again.
        // Storing the translated text would lose that.
        _refreshSettingsText.Add(() => toggle.Text = GameText(label));
        toggle.Text = GameText(label);
        toggle.Toggled += value =>
        {
            // The field is updated through the callback before saving, so the saved value matches
            // the new state of the toggle.
            apply(value);
            SaveAccessibilityPreferences();
        };
    }

    // ui_cancel closes the accessibility panel itself instead of the underlying
    // panel and returns the user to the settings entry.
    private bool TryCloseAccessibilitySettings(InputEvent input)
    {
        // The pattern also returns false when the panel has not been built yet, because a null
        // field does not match { Visible: true }.
        if (_accessibilityPanel is not { Visible: true } || !input.IsActionPressed("ui_cancel")) return false;
        CloseAccessibilitySettings();
        // Marking the event handled stops the same ui_cancel from also closing the settings panel
        // that has just been shown again.
        GetViewport().SetInputAsHandled();
        return true;
    }

    private void CloseAccessibilitySettings()
    {
        _accessibilityPanel.Hide();
        _settingsPanel.Show();
        _accessibilityEntry.FocusMode = Control.FocusModeEnum.All;
        _accessibilityEntry.GrabFocus();
    }

    // Save only this panel's accessibility fields. isolated settings
    // sections prevent unrelated preferences from being overwritten.
    private void SaveAccessibilityPreferences()
    {
        using var settings = new ConfigFile();
        // Loading the existing file first means a save keeps every other section and key already
        // in it, instead of writing a file that holds only these values.
        settings.Load("user://settings.cfg");
        settings.SetValue("accessibility", "hud_text_size", _hudTextSize);
        settings.SetValue("accessibility", "danger_captions", _dangerCaptions);
        settings.SetValue("accessibility", "reduced_flashes", _reduceFlashes);
        settings.SetValue("accessibility", "high_contrast_hud", _highContrastHud);
        settings.SetValue("accessibility", "streamer_safe_names", _streamerSafeNames);
        SaveTogglePreferences(settings);
        settings.Save("user://settings.cfg");
    }

    private void RecordDangerCaption(WorldIncident incident)
    {
        // Captions off is not enough to stop here. While a score player exists and music volume is
        // above zero, the incident still runs through to PrioritizeDangerCue.
        // ShowAudibleDangerCaption then drops the text because captions are off.
        if (!_dangerCaptions &&
            (_scorePlayer == null || _musicVolume <= 0f)) return;
        if (_simulation?.State is not { } state || !state.Actors.TryGetValue(_localActorId, out var local)) return;
        bool slamCaption = incident.Kind == IncidentKind.SpellCast && incident.Detail == "WraithDrop";
        // Each case gives a caption and a hearing range passed to RouteHunterSound. A
        // RoomRouteCrossed whose Detail does not parse as a hazard, or a door toggle that is not
        // the slam message, falls to the default. A null caption then ends the method.
        var danger = incident.Kind switch
        {
            IncidentKind.JumpscareHit or IncidentKind.ActorCaptured or IncidentKind.ActorTagged => ("Hunter attack", 18.0f),
            IncidentKind.SpellCast when slamCaption => ("Claws scrape overhead", 13.0f),
            IncidentKind.HunterTelltale => ("Hunter nearby", 16.0f),
            IncidentKind.PropImpact => ("Thrown object hits", 24.0f),
            IncidentKind.RoomRouteCrossed when Enum.TryParse(incident.Detail, out RoomRouteHazard hazard) =>
                (RoomRouteRules.CrossingCue(hazard), 18.0f),
            IncidentKind.DoorToggled when incident.Detail == "The door slams shut." =>
                ("Door slams", DoorInteractionRules.SoundRange(incident.Detail)),
            IncidentKind.DoorFell => (incident.Detail, 38.0f),
            IncidentKind.RitualExitOpened or IncidentKind.EscapeExitOpened => ("Exit bell", 42.0f),
            IncidentKind.RitualHoldoutStarted => ("Ritual circle awakens", 40.0f),
            IncidentKind.FuseCircuitTripped => ("Circuit trips", 25.0f),
            _ => (null, 0f)
        };
        if (danger.Item1 == null) return;
        // The floor is resolved once and used both for routing and for the slam check below, so
        // the two agree.
        int effectiveSoundFloor = ResolveIncidentFloor(incident, local);
        HunterSoundRoute sound = RouteHunterSound(local, effectiveSoundFloor, incident.Position,
            SpatialPosition(incident.Position, effectiveSoundFloor), danger.Item2);
        // Incidents aimed at the local actor are captioned even when not audible.
        bool targetsLocal = incident.TargetActorId == _localActorId;
        if (!sound.Audible && !targetsLocal) return;
        // Across floors the overhead wording would be wrong, so the caption becomes plain "Claws
        // scrape".
        if (slamCaption && effectiveSoundFloor != local.Floor) danger.Item1 = "Claws scrape";
        if (!slamCaption)
            PrioritizeDangerCue(incident.Kind is IncidentKind.RitualExitOpened or IncidentKind.EscapeExitOpened ? 1250u : 750u);
        // Caption the routed anchor.
        if (sound.Audible)
            ShowRoutedDangerCaption(danger.Item1, sound, local, effectiveSoundFloor, true);
        else
            ShowAudibleDangerCaption(danger.Item1, false, true);
    }

    private void ShowDangerCaption(string caption, SoundPropagation sound, bool priority, ActorState listener = null, System.Numerics.Vector2? source = null, int? sourceFloor = null)
    {
        // A direction is only worked out when the listener, source and floor are all given. When
        // the sound comes out through a door, the door's position and floor are used, so the
        // caption points where the sound is heard from.
        string direction = listener != null && source != null && sourceFloor != null
            ? DangerCaptionDirection(listener, sound.DoorEmergence?.Position ?? source.Value,
                sound.DoorEmergence?.Floor ?? sourceFloor.Value)
            : null;
        ShowAudibleDangerCaption(caption, sound.IsMuffled, priority, direction);
    }

    private void ShowRoutedDangerCaption(string caption, HunterSoundRoute sound, ActorState listener, int floor, bool priority = false)
    {
        if (!sound.Audible) return;
        // Sound routed on the stair bus is treated as being on the listener's floor. That gives a
        // horizontal direction instead of "above" or "below".
        string direction = DangerCaptionDirection(listener, new System.Numerics.Vector2(sound.Position.X, sound.Position.Z),
            sound.Bus == StairEffectsBus ? listener.Floor : floor);
        ShowAudibleDangerCaption(caption, sound.IsMuffled, priority, direction);
    }

    private string DangerCaptionDirection(ActorState listener, System.Numerics.Vector2 position, int floor)
    {
        // A different floor always wins over the horizontal angle.
        if (floor != listener.Floor) return floor < listener.Floor ? "below" : "above";
        var offset = position - listener.Position;
        // Sources within 0.8 units give no direction, because the angle is unstable that close.
        if (offset.LengthSquared() < 0.8f * 0.8f) return null;
        var forward = new System.Numerics.Vector2(-MathF.Sin(_yaw), -MathF.Cos(_yaw));
        var right = new System.Numerics.Vector2(MathF.Cos(_yaw), -MathF.Sin(_yaw));
        // The angle is measured from the camera's forward direction and grows positive toward the
        // right. For example, with _yaw 0, forward is (0,-1) and right is (1,0). An offset of
        // (2,-2) gives atan2(2, 2) = π/4, which is sector 1, "ahead right".
        float angle = MathF.Atan2(System.Numerics.Vector2.Dot(offset, right), System.Numerics.Vector2.Dot(offset, forward));
        // Rounding to 45° steps gives sectors -4 to 4. Both ±4, meaning directly behind such as
        // offset (0,3), fall to the default "behind".
        int sector = (int)MathF.Round(angle / (MathF.PI / 4f));
        return sector switch
        {
            0 => "ahead",
            1 => "ahead right",
            2 => "right",
            3 => "behind right",
            -1 => "ahead left",
            -2 => "left",
            -3 => "behind left",
            _ => "behind"
        };
    }

    private void ShowAudibleDangerCaption(string caption, bool muffled, bool priority, string direction = null)
    {
        ulong now = Time.GetTicksMsec();
        // A normal caption cannot replace a priority caption that is still on screen. A priority
        // caption can replace anything.
        if (!_dangerCaptions || (!priority && _priorityDangerCaption && now < _dangerCaptionUntil)) return;
        string cueDirection = direction == null ? "" : $", {GameText(direction)}";
        // Builds text such as "[ Hunter nearby, left, muffled ]", with each part passed through
        // GameText.
        _dangerCaption.Text = $"[ {GameText(caption)}{cueDirection}{(muffled ? ", " + GameText("muffled") : "")} ]";
        _priorityDangerCaption = priority;
        // Each caption stays on screen for 1800 ms from the tick count when it was written.
        _dangerCaptionUntil = now + 1800;
    }

    /// <summary>
    /// Called with the match state. The label only shows in a match, with captions on, before the
    /// deadline runs out.
    /// </summary>
    private void UpdateDangerCaption(bool inMatch) => _dangerCaption.Visible = inMatch && _dangerCaptions && Time.GetTicksMsec() < _dangerCaptionUntil;

    // Optional convenience toggles. Without a toggle preference, every method
    // preserves raw held input.
    private void LoadTogglePreferences(ConfigFile settings)
    {
        _toggleCrouch = (bool)settings.GetValue("accessibility", "toggle_crouch", false);
        _toggleSprint = (bool)settings.GetValue("accessibility", "toggle_sprint", false);
        _toggleBreath = (bool)settings.GetValue("accessibility", "toggle_breath", false);
    }

    private void SaveTogglePreferences(ConfigFile settings)
    {
        settings.SetValue("accessibility", "toggle_crouch", _toggleCrouch);
        settings.SetValue("accessibility", "toggle_sprint", _toggleSprint);
        settings.SetValue("accessibility", "toggle_breath", _toggleBreath);
    }

    private void BuildInputToggleSettings()
    {
        AddAccessibilityToggle("Toggle crouch", "Press once to crouch and again to stand.", new Vector2(625, 148), _toggleCrouch,
            enabled => { _toggleCrouch = enabled; _crouchLatched = false; });
        AddAccessibilityToggle("Toggle sprint", "Press once to sprint while moving. Press again or run out of stamina to stop.", new Vector2(625, 206), _toggleSprint,
            enabled => { _toggleSprint = enabled; _sprintLatched = false; });
        AddAccessibilityToggle("Toggle hold breath", "While still in cover, press to hold your breath. Moving or running out of stamina releases it.", new Vector2(625, 264), _toggleBreath,
            enabled => { _toggleBreath = enabled; _breathLatched = false; });
    }

    private bool TryToggleMatchInput(InputEvent input)
    {
        // Returns true only when the event was used as a toggle, so the caller can skip its normal
        // handling.
        var actor = _simulation?.State.Actors.GetValueOrDefault(_localActorId);
        if (actor is not { CanAct: true }) return false;
        if (_toggleCrouch && input.IsActionPressed("crouch")) { _crouchLatched = !_crouchLatched; return true; }
        // Sprint and hold-breath latches only apply to hiders. Crouch toggling works for any team.
        if (_toggleSprint && actor.Team == Team.Hider && input.IsActionPressed("sprint")) { _sprintLatched = !_sprintLatched; return true; }
        if (_toggleBreath && actor.Team == Team.Hider && input.IsActionPressed("hold_breath")) { _breathLatched = !_breathLatched; return true; }
        return false;
    }

    private void ResetMatchInputToggles() => _crouchLatched = _sprintLatched = _breathLatched = false;

    private (bool Sprinting, bool Crouching, bool Breathing) ReadMatchPosture(ActorState actor, bool canControl, bool moving)
    {
        // Losing control clears every latch, so a player is not still crouched or sprinting when
        // control returns.
        if (!canControl || !actor.CanAct) { ResetMatchInputToggles(); return default; }
        bool crouching = _toggleCrouch ? _crouchLatched : Input.IsActionPressed("crouch");
        if (actor.Team != Team.Hider) return (false, crouching, false);
        // An empty stamina bar ends both latched sprint and latched breath-holding.
        if (actor.Stamina <= 0) _sprintLatched = _breathLatched = false;
        // A latched breath is also released by moving, or by standing while not in a hidden spot.
        // These rules only clear the latch and do not affect held input.
        if (moving || (!crouching && actor.HiddenSpotId == null)) _breathLatched = false;
        bool sprinting = _toggleSprint ? _sprintLatched : Input.IsActionPressed("sprint");
        bool breathing = _toggleBreath ? _breathLatched : Input.IsActionPressed("hold_breath");
        return (sprinting, crouching, breathing);
    }

    // ---- Survivor appearance ----------------------------------------------

    private static (Color Primary, Color Highlight) SkinColors(SkinTone tone) => tone switch
    {
        SkinTone.Fair => (new Color("#d5a995"), new Color(1.16f, 1.19f, 1.17f)),
        SkinTone.Light => (new Color("#c29a81"), new Color("#e6ddd2")),
        SkinTone.Olive => (new Color("#9e7b54"), new Color("#baab86")),
        SkinTone.Brown => (new Color("#78503b"), new Color("#977d69")),
        SkinTone.Deep => (new Color("#4e332a"), new Color("#69564f")),
        _ => (new Color("#b08b73"), new Color("#c0bbb0"))
    };

    /// <summary>
    /// Coats not listed fall back to a dark neutral colour.
    /// </summary>
    private static Color CoatColor(SurvivorCoat coat) => coat switch
    {
        SurvivorCoat.FieldOlive => new Color("#454c32"),
        SurvivorCoat.Tobacco => new Color("#664938"),
        SurvivorCoat.Burgundy => new Color("#573238"),
        SurvivorCoat.Gravedigger => new Color("#554f38"),
        SurvivorCoat.MourningBlue => new Color("#2b3f51"),
        SurvivorCoat.Saltworn => new Color("#666f64"),
        SurvivorCoat.Stationmaster => new Color("#284c42"),
        SurvivorCoat.ChapelKeeper => new Color("#423849"),
        SurvivorCoat.CanvasDuster => new Color("#8c7152"),
        SurvivorCoat.Gamekeeper => new Color("#5c603c"),
        SurvivorCoat.FoundryApron => new Color("#4e4541"),
        SurvivorCoat.Stormwatch => new Color("#94713a"),
        SurvivorCoat.NightPorter => new Color("#354759"),
        _ => new Color("#35352f")
    };

    private static void AddSurvivorJacket(Node3D torso, StandardMaterial3D cloth)
    {
        AddSculpted(torso, "Torso", "survivor-jacket", 0.81f,
            [new(0, 0.249f, 0.188f), new(0.145f, 0.241f, 0.171f), new(0.24f, 0.228f, 0.156f), new(0.35f, 0.197f, 0.138f), new(0.58f, 0.231f, 0.155f), new(0.76f, 0.259f, 0.143f), new(0.87f, 0.238f, 0.123f), new(0.95f, 0.127f, 0.105f), new(1, 0.076f, 0.073f)],
            cloth, new Vector3(0, -0.05f, 0), 0.009f, SculptShape.Garment);
        var lapel = ClothMaterial(new Color("#60513f"), 0.64f);
        // Four small buttons in a single column down the front of the jacket. Their depths differ
        // slightly to follow the torso surface.
        foreach (var stud in new[] { (y: 0.49f, z: -0.150f), (y: 0.39f, z: -0.154f),
                 (y: 0.28f, z: -0.147f), (y: 0.170f, z: -0.151f) })
        {
            AddEllipsoid(torso, new Vector3(0.031f, stud.y, stud.z),
                new Vector3(0.012f, 0.012f, 0.006f), lapel, default);
        }
    }

    private static void AddSurvivorHat(Node3D head, SurvivorHat style)
    {
        // A style with no case adds nothing to the head.
        switch (style)
        {
            case SurvivorHat.FlatCap:
                {
                    var cap = ClothMaterial(new Color("#665849"), 0.92f);
                    AddEllipsoid(head, new Vector3(0, 0.148f, 0.014f), new Vector3(0.123f, 0.044f, 0.134f), cap, default);
                    AddEllipsoid(head, new Vector3(0, 0.112f, -0.101f), new Vector3(0.104f, 0.010f, 0.064f), cap, new Vector3(0.16f, 0, 0));
                    break;
                }
            case SurvivorHat.KnitCap:
                {
                    var knit = ClothMaterial(new Color("#373d36"), 0.92f);
                    AddSculpted(head, "KnitCap", "knit-cap", 0.155f,
                        [new(0, 0.109f, 0.115f), new(0.22f, 0.117f, 0.122f), new(0.58f, 0.111f, 0.115f), new(0.82f, 0.077f, 0.084f), new(1, 0.009f, 0.010f)],
                        knit, new Vector3(0, 0.065f, 0.009f), 0.003f, SculptShape.Garment);
                    AddSculpted(head, "KnitCuff", "knit-cuff", 0.042f,
                        [new(0, 0.114f, 0.121f), new(0.2f, 0.120f, 0.128f), new(0.87f, 0.121f, 0.127f), new(1, 0.117f, 0.123f)],
                        ClothMaterial(new Color("#2e342d"), 0.92f), new Vector3(0, 0.063f, 0.009f), 0.002f, SculptShape.Garment);
                    break;
                }
            case SurvivorHat.Fedora:
                {
                    var fedora = ClothMaterial(new Color("#4e4236"), 0.92f);
                    AddEllipsoid(head, new Vector3(0, 0.118f, -0.001f), new Vector3(0.179f, 0.013f, 0.188f), fedora, new Vector3(0.11f, 0, -0.065f));
                    AddSculpted(head, "FedoraCrown", "fedora-crown", 0.115f,
                        [new(0, 0.114f, 0.125f), new(0.32f, 0.100f, 0.112f), new(0.82f, 0.090f, 0.098f), new(0.91f, 0.079f, 0.079f), new(1, 0.008f, 0.010f)],
                        fedora, new Vector3(0, 0.122f, 0.008f), 0.002f, SculptShape.Garment);
                    AddSculpted(head, "FedoraBand", "fedora-band", 0.029f,
                        [new(0, 0.114f, 0.126f), new(1, 0.106f, 0.117f)],
                        ClothMaterial(new Color("#28241c"), 0.92f), new Vector3(0, 0.126f, 0.008f), 0, SculptShape.Garment);
                    break;
                }
            case SurvivorHat.OilskinHood: AddOilskinHood(head); break;
            case SurvivorHat.StormCap: AddStormCap(head); break;
            case SurvivorHat.SignalmanCap: AddSignalmanCap(head); break;
            case SurvivorHat.CinderBowler: AddCinderBowler(head); break;
            case SurvivorHat.ReedTrapper: AddReedTrapper(head); break;
            case SurvivorHat.SurveyorHat: AddSurveyorHat(head); break;
            case SurvivorHat.WardenHood: AddWardenHood(head); break;
        }
    }

    private static void AddOilskinHood(Node3D head)
    {
        var yellow = ClothMaterial(new Color("#937652"), 0.73f);
        var inner = ClothMaterial(new Color("#3d3429"), 0.76f);
        AddSculpted(head, "OilskinHood", "oilskin-hood", 0.358f,
            [new(0, 0.097f, 0.088f), new(0.19f, 0.124f, 0.112f), new(0.44f, 0.138f, 0.132f), new(0.72f, 0.134f, 0.141f), new(0.88f, 0.114f, 0.112f), new(1, 0.009f, 0.015f)],
            yellow, new Vector3(0, -0.157f, 0.017f), 0.008f, SculptShape.Hood);
        AddEllipsoid(head, new Vector3(0, 0.153f, -0.065f), new Vector3(0.113f, 0.015f, 0.085f), inner, new Vector3(0.29f, 0, -0.025f));
        // The two side strips are mirrored by x. Their z rotation uses -x, so each strip tilts
        // toward the centre.
        foreach (float x in new[] { -1f, 1f })
            AddEllipsoid(head, new Vector3(x * 0.105f, -0.064f, -0.087f), new Vector3(0.008f, 0.038f, 0.008f), inner, new Vector3(-0.15f, 0, -x * 0.17f));
    }
}
