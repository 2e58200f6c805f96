using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Timer = Godot.Timer;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Two mirrored faces are built, one on each side of the leaf, each with a hoop, ring, boss,
    /// two dots and a three-segment crack; the returned marker holds the root node and the ember
    /// material used by the cracks.
    /// </summary>
    private static SealMarker CreateSealMarker(DoorState door, Node3D leaf)
    {
        var root = new Node3D { Name = "HauntSeal" };
        leaf.AddChild(root);
        var stone = MakeMaterial(new Color("#34302b"), 0, null, 1, 0.69f, 0.66f);
        var rune = MakeMaterial(new Color("#574c3d"), 0, null, 1, 0.61f, 0.72f);
        var rust = MakeMaterial(new Color("#5c5447"), 0.16f, null, 1, 0.51f, 0);
        var ember = MakeMaterial(new Color("#c9b39b"), 0.47f, null, 1, 0.6f, 0);
        var hoop = new CylinderMesh { TopRadius = 0.165f, BottomRadius = 0.178f, Height = 0.022f, RadialSegments = 8, Rings = 1 };
        var ring = new TorusMesh { InnerRadius = 0.083f, OuterRadius = 0.1f, Rings = 16, RingSegments = 6 };
        var boss = new SphereMesh { Radius = 0.09f, Height = 0.18f, RadialSegments = 16, Rings = 8 };
        var dot = new SphereMesh { Radius = 0.014f, Height = 0.028f, RadialSegments = 8, Rings = 4 };
        var faceRotation = new Vector3(Mathf.Pi / 2, 0, 0);
        // cross is the axis through the door's thickness, Back for horizontal doors and Right
        // otherwise, and yaw turns each face to match that orientation.
        var cross = door.Orientation == DoorOrientation.Horizontal ? Vector3.Back : Vector3.Right;
        var yaw = door.Orientation == DoorOrientation.Horizontal ? 0f : Mathf.Pi / 2;
        // side takes -1 then 1, placing a face 0.124 either way along cross and 0.17 up; the -1
        // face gets an extra half turn so it points away from the other.
        for (var side = -1; side <= 1; side += 2)
        {
            var face = new Node3D { Position = cross * (0.124f * side) + Vector3.Up * 0.17f, Rotation = new Vector3(0, yaw + (side < 0 ? Mathf.Pi : 0), 0) };
            root.AddChild(face);
            AddPrimitive(face, hoop, Vector3.Back * 0.010f, stone, new Vector3(0.79f, 1, 1.18f), faceRotation);
            AddPrimitive(face, ring, Vector3.Back * 0.027f, rune, null, faceRotation);
            AddPrimitive(face, boss, Vector3.Back * 0.026f, rust, new Vector3(1, 1, 0.21f));
            AddPrimitive(face, dot, new Vector3(0, 0.154f, 0.020f), rune, new Vector3(1, 1, 0.42f));
            AddPrimitive(face, dot, new Vector3(0, -0.154f, 0.020f), rune, new Vector3(1, 1, 0.42f));
            // Each segment starts where the previous one ended, so the three boxes form one
            // connected zigzag crack.
            AddSealFissure(face, new Vector2(-0.037f, 0.055f), new Vector2(0.0060f, 0.012f), 0.005500f, ember);
            AddSealFissure(face, new Vector2(0.0060f, 0.012f), new Vector2(-0.013f, -0.030f), 0.0075f, ember);
            AddSealFissure(face, new Vector2(-0.013f, -0.030f), new Vector2(0.041f, -0.061f), 0.0050f, ember);
        }
        return new SealMarker(root, ember);
    }
    private static void AddSealFissure(Node3D face, Vector2 from, Vector2 to, float width, Material ember)
    {
        // The box is centred on the segment midpoint and turned about Z by the segment's angle;
        // e.g. from (0,0) to (0.03,0.04) gives length 0.05 plus half the width and an angle of
        // about 0.93 rad. The extra half width makes neighbouring segments overlap at joints, and
        // z 0.047 sits further along Back than the hoop, ring and boss.
        var segment = to - from;
        var center = (to + from) * .5f;
        AddPrimitive(face, new BoxMesh { Size = new Vector3(segment.Length() + width * .5f, width, 0.0020f) },
            new Vector3(center.X, center.Y, 0.047f), ember, null, new Vector3(0, 0, segment.Angle()));
    }
    private void BuildSensitivityInterface()
    {
        // If the file is missing or lacks the entry, GetValue returns the default of 1.
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        var stored = (float)settings.GetValue(MouseSettingsSection, SensitivitySetting, 1f);
        // A non-finite stored value falls back to 1; any other value is clamped to the allowed
        // sensitivity range.
        var initial = float.IsFinite(stored) ? Math.Clamp(stored, MinimumMouseSensitivity, MaximumMouseSensitivity) : 1;
        var settingsLabel = OnlineText(_settingsPanel, "", new Vector2(165, 491), new Vector2(330, 22), 14);
        var settingsSlider = AddSensitivitySlider(_settingsPanel, new Vector2(165, 518), 330, initial);
        var sessionLabel = OnlineText(_sessionPanel, "", new Vector2(40, 486), new Vector2(220, 22), 14);
        var sessionSlider = AddSensitivitySlider(_sessionPanel, new Vector2(268, 486), 492, initial);
        settingsLabel.VerticalAlignment = sessionLabel.VerticalAlignment = VerticalAlignment.Center;
        // Range.Share links the two sliders' values, so moving either slider moves the other and
        // raises the settings slider's ValueChanged handler below.
        settingsSlider.Share(sessionSlider);
        // One-shot 0.3 s debounce; the TreeExiting hook also writes a change still pending when
        // the node leaves the tree.
        var saveDelay = new Timer { WaitTime = .30, OneShot = true };
        AddChild(saveDelay);
        saveDelay.Timeout += SaveMouseSensitivity;
        TreeExiting += SaveMouseSensitivity;
        // Starting from the loaded slider value means nothing is written until the user actually
        // changes it.
        _savedMouseSensitivity = (float)settingsSlider.Value;
        void UpdateText()
        {
            settingsLabel.Text = GameFormat("Mouse sensitivity ×{0:0.00}", new object[] { _mouseSensitivity });
            sessionLabel.Text = GameFormat("Sensitivity ×{0:0.00}", new object[] { _mouseSensitivity });
        }
        // Registered so anything that runs the _refreshSettingsText callbacks can rebuild both
        // labels.
        _refreshSettingsText.Add(UpdateText);
        void ApplyMouseSensitivity(double value, bool save = true)
        {
            _mouseSensitivity = (float)value;
            UpdateText();
            // Each change restarts the timer, so only the last value of a drag is saved.
            if (save) saveDelay.Start();
        }
        // Applied with save false so setting up the interface does not schedule a write.
        ApplyMouseSensitivity(settingsSlider.Value, false);
        settingsSlider.ValueChanged += value => ApplyMouseSensitivity(value);
    }
    private static HSlider AddSensitivitySlider(Node parent, Vector2 position, float width, float initial)
    {
        var slider = new HSlider { Position = position, Size = new Vector2(width, 22), MinValue = MinimumMouseSensitivity, MaxValue = MaximumMouseSensitivity, Step = .05, Value = initial };
        parent.AddChild(slider);
        return slider;
    }
    private void SaveMouseSensitivity()
    {
        // An unchanged value skips the file write. The saved copy is updated only when Save
        // reports Error.Ok, so a failed write is tried again on the next call.
        if (_mouseSensitivity == _savedMouseSensitivity) return;
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        settings.SetValue(MouseSettingsSection, SensitivitySetting, _mouseSensitivity);
        if (settings.Save("user://settings.cfg") == Error.Ok) _savedMouseSensitivity = _mouseSensitivity;
    }
    /// <summary>
    /// Motion is scaled by 0.0022 rad per pixel times sensitivity; e.g. 100 px at ×1.00 turns 0.22
    /// rad.
    /// </summary>
    private void MoveLook(InputEventMouseMotion motion) => ApplyLook(motion.ScreenRelative * (.0022f * _mouseSensitivity));
    private void ApplyLook(Vector2 look)
    {
        _yaw -= look.X;
        // Pitch is held within ±1.25 rad, short of straight up or down.
        _pitch = Math.Clamp(_pitch - look.Y, -1.25f, 1.25f);
    }
    private void BuildControlsInterface(CanvasLayer layer)
    {
        _controlsPanel = new ColorRect { Color = new Color("#0c1113"), Size = new Vector2(1280, 720), Visible = false };
        layer.AddChild(_controlsPanel);
        StyleMenuHeading(OnlineText(_controlsPanel, "Controls", new Vector2(156, 40), new Vector2(450, 57), 35));
        AddMenuRule(_controlsPanel, new Vector2(156, 103), new Vector2(968, 1));
        _controlsBack = OnlineButton(_controlsPanel, "BACK", new Vector2(970, 48), new Vector2(154, 42), CloseControls);
        // Any pending capture is cancelled before switching devices, so it cannot finish in the
        // other mode.
        _bindingDeviceToggle = OnlineButton(_controlsPanel, "CONTROLLER", new Vector2(760, 48), new Vector2(194, 42), () => { CancelBindingCapture(); _editingControllerBindings = !_editingControllerBindings; RefreshBindingRows(); });
        OnlineButton(_sessionPanel, "CONTROLS", new Vector2(404, 576), new Vector2(168, 44), () => OpenControls(_sessionPanel));
        OnlineText(_controlsPanel, "MOVEMENT AND VOICE", new Vector2(156, 112), new Vector2(460, 30), 17);
        OnlineText(_controlsPanel, "EQUIPMENT AND HUNTER ABILITIES", new Vector2(664, 112), new Vector2(460, 30), 17);
        var scroll = new ScrollContainer { Name = "BindingList", Position = new Vector2(156, 152), Size = new Vector2(988, 474), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        _controlsPanel.AddChild(scroll);
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 48);
        scroll.AddChild(columns);
        VBoxContainer Column() { var rows = new VBoxContainer(); columns.AddChild(rows); return rows; }
        var left = Column();
        var right = Column();
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        // Controller bindings come from the same settings file as the keys.
        LoadControllerBindings(settings);
        var savedKeys = new Dictionary<string, Key>();
        var usedKeys = new HashSet<Key>();
        // Every action is made to exist in the InputMap with a 0.2 deadzone. A saved key is kept
        // only if it is bindable and no earlier action has already claimed it. So if two entries
        // both hold W, the first action gets W and the later one has a saved entry but no kept
        // key, which leaves it unbound.
        foreach (var (action, _, standardKey) in BindableControls)
        {
            if (!InputMap.HasAction(action)) InputMap.AddAction(action, .2f);
            var savedKey = (Key)(long)settings.GetValue("bindings", action, (long)Key.None);
            if (CanBindKey(savedKey) && usedKeys.Add(savedKey)) savedKeys.Add(action, savedKey);
        }
        void AddRows(VBoxContainer rows, (string Action, string Label, Key Standard)[] controls)
        {
            foreach (var (action, label, _) in controls)
            {
                var button = new Button { CustomMinimumSize = new Vector2(0, 38), TooltipText = "Choose a key to rebind", ClipText = true };
                button.AddThemeFontSizeOverride("font_size", 15);
                StyleBindingColumn(button);
                var row = AddSettingsRow(rows, label);
                row.AddChild(button);
                _bindingButtons.Add(action, button);
                // Initial captions come from saved keys only; the ApplyBinding pass below
                // overwrites them with the final choice.
                _keyCaptions.Add(action, savedKeys.TryGetValue(action, out var key) ? OS.GetKeycodeString(key) : "Unbound");
                button.Pressed += () => BeginBindingCapture(action);
            }
        }
        AddRows(left, SharedControls);
        AddRows(right, EquipmentControls);
        // Each action takes its saved key. One with no saved entry takes its standard key unless a
        // saved or earlier key already claims it; a rejected saved key leaves the action unbound.
        foreach (var (action, _, standardKey) in BindableControls)
            ApplyBinding(action, savedKeys.TryGetValue(action, out var saved) ? saved
                : !settings.HasSectionKey("bindings", action) && usedKeys.Add(standardKey) ? standardKey : Key.None);
        void AddFixedRow(VBoxContainer rows, string title, string binding)
        {
            var row = AddSettingsRow(rows, title);
            var value = new Label { Text = binding, CustomMinimumSize = new Vector2(115, 27), HorizontalAlignment = HorizontalAlignment.Center };
            value.AddThemeFontSizeOverride("font_size", 14);
            row.AddChild(value);
        }
        AddFixedRow(left, "Look", "Mouse / Right stick");
        AddFixedRow(left, "Pause menu", "Esc / Start");
        // The note sits inside a container, so its zero position and size are replaced by layout
        // and the minimum size sets its height.
        var note = OnlineText(right, "The first three tool keys also enter runes and change fuse switches.", Vector2.Zero, Vector2.Zero, 13);
        note.CustomMinimumSize = new Vector2(0, 36);
        _bindingNotice = OnlineText(_controlsPanel, "", new Vector2(349, 646), new Vector2(728, 40), 15);
        _resetBindings = OnlineButton(_controlsPanel, "RESET KEYS", new Vector2(156, 641), new Vector2(170, 38), ResetActiveBindings);
        RefreshBindingRows();
    }
    private void OpenControls(Control origin)
    {
        _controlsReturnFocus = GetViewport().GuiGetFocusOwner();
        // Remembers whether the screen was reached from a match, either directly from the session
        // panel or through settings opened during a match.
        _controlsFromMatch = origin == _sessionPanel || (origin == _settingsPanel && _settingsFromMatch);
        // The editing mode starts on whichever device is currently in use.
        _editingControllerBindings = _usingController;
        RefreshBindingRows();
        _controlsPanel.Show();
        _controlsBack.GrabFocus();
    }
    private void CloseControls()
    {
        CancelBindingCapture();
        _controlsPanel.Hide();
        // Focus returns only if the remembered control still exists and is visible.
        if (GodotObject.IsInstanceValid(_controlsReturnFocus) && _controlsReturnFocus.IsVisibleInTree()) _controlsReturnFocus.GrabFocus();
        _controlsReturnFocus = null;
    }
    private void ApplyBinding(string action, Key key)
    {
        // Only key events are erased, so joypad events on the same action survive a keyboard
        // rebind.
        foreach (var oldEvent in InputMap.ActionGetEvents(action).OfType<InputEventKey>())
            InputMap.ActionEraseEvent(action, oldEvent);
        if (key != Key.None) InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
        _boundKeys[action] = key;
        // The stored binding stays physical, but the caption shows the key of the active keyboard
        // layout. The headless display server uses the physical key directly, and a layout lookup
        // that returns None falls back to it.
        var caption = DisplayServer.GetName() == "headless"
            ? key
            : DisplayServer.KeyboardGetKeycodeFromPhysical(key);
        _keyCaptions[action] = key == Key.None ? "Unbound" : OS.GetKeycodeString(caption == Key.None ? key : caption);
        if (_bindingButtons.TryGetValue(action, out var button)) button.Text = KeyboardCap(action);
    }
    /// <summary>
    /// The controller caption is used only while a controller is active and the action has one;
    /// otherwise the keyboard caption is used.
    /// </summary>
    private string KeyCap(string action) => _usingController && ControllerCaption(action) is { } caption ? GameText(caption) : GameText(KeyboardCap(action));
    private string KeyboardCap(string action) => _keyCaptions.GetValueOrDefault(action, "");
    /// <summary>
    /// Escape is never bindable because it cancels captures. Enum.IsDefined rejects numbers read
    /// from the file that are not real keys.
    /// </summary>
    private static bool CanBindKey(Key key) => key != Key.None && key != Key.Escape && Enum.IsDefined(key);
    /// <summary>
    /// The pressed row waits for the next key, or for a controller button while controller
    /// bindings are edited; any capture already running is cancelled first.
    /// </summary>
    private void BeginBindingCapture(string action)
    {
        CancelBindingCapture();
        _bindingTarget = action;
        // action must have a row in _bindingButtons, which only BuildControlsInterface fills.
        _bindingButtons[action].Text = "…";
        _bindingNotice.Text = _editingControllerBindings ? "Press a controller button. Start cancels." : "Press a key. Esc cancels.";
    }
    /// <summary>
    /// A binding button fills the rest of its row beside the action label, in the row style.
    /// </summary>
    private static void StyleBindingColumn(Button button)
    {
        button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        button.AddThemeColorOverride("font_color", new Color("d6d2bf"));
        button.AddThemeStyleboxOverride("normal", MenuRowStyle(new Color("192022")));
        button.AddThemeStyleboxOverride("hover", MenuRowStyle(new Color("252c2a"), true));
        button.AddThemeStyleboxOverride("pressed", MenuRowStyle(new Color("372e21"), true));
        button.AddThemeStyleboxOverride("focus", MenuRowStyle(new Color("252c2a"), true));
    }
    private void CancelBindingCapture()
    {
        if (_bindingTarget is not { } active) return;
        // The row returns to the caption for the current mode, showing "—" when the action has no
        // controller caption.
        _bindingButtons[active].Text = _editingControllerBindings ? ControllerCaption(active) ?? "—" : KeyboardCap(active);
        _bindingTarget = null;
        _bindingNotice.Text = "";
    }
    private void RefreshBindingRows()
    {
        _bindingDeviceToggle.Text = _editingControllerBindings ? "KEYBOARD" : "CONTROLLER";
        _resetBindings.Text = _editingControllerBindings ? "RESET BUTTONS" : "RESET KEYS";
        _bindingNotice.Text = _editingControllerBindings ? "Choose a button to rebind. Sticks, Pause, and menu controls stay fixed." : "Choose a key to rebind.";
        foreach (var (action, label, _) in BindableControls)
        {
            var button = _bindingButtons[action];
            var caption = ControllerCaption(action);
            button.Text = _editingControllerBindings ? caption ?? "—" : KeyboardCap(action);
            // In controller mode, rows for actions without a controller binding entry are disabled
            // and cannot start a capture.
            button.Disabled = _editingControllerBindings && !_controllerBindings.ContainsKey(action);
            // The tooltip shows the controller button in both modes, and is empty when the action
            // has none.
            button.TooltipText = caption is null ? "" : GameFormat("Controller · {0}", new object[] { GameText(caption) });
        }
    }
    private void ResetActiveBindings()
    {
        CancelBindingCapture();
        if (_editingControllerBindings)
        {
            // If saving the defaults fails, the rows and notice are left as they were.
            if (!SaveControllerBindings(DefaultControllerBindings(), true)) return;
            RefreshBindingRows();
            _bindingNotice.Text = "Default controller buttons restored.";
            return;
        }
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        // Erasing the whole section means the next build sees no saved entries and gives every
        // action its standard key, matching what is applied here.
        if (settings.HasSection("bindings")) settings.EraseSection("bindings");
        settings.Save("user://settings.cfg");
        foreach (var (action, _, standardKey) in BindableControls) ApplyBinding(action, standardKey);
        _bindingNotice.Text = "Default keys restored.";
    }
    private bool CaptureControllerBinding(InputEvent input)
    {
        // Returns false, leaving the event to other handlers, unless the panel is visible,
        // controller bindings are being edited and a capture is active.
        if (_controlsPanel is not { Visible: true } || !_editingControllerBindings || _bindingTarget is not { } action) return false;
        // The Escape key or the Start button cancels the capture without changing anything.
        if (input is InputEventKey { Pressed: true, PhysicalKeycode: Key.Escape } or InputEventJoypadButton { Pressed: true, ButtonIndex: JoyButton.Start })
        {
            CancelBindingCapture();
        }
        else if (input is InputEventJoypadButton { Pressed: true } pressed)
        {
            if (!CanBindControllerButton(pressed.ButtonIndex))
            {
                _bindingNotice.Text = "Choose another controller button. Start cancels.";
            }
            else
            {
                // A copy is edited so _controllerBindings stays untouched if saving fails.
                // Whichever action already holds the pressed button takes the target's old button.
                // E.g. with Jump on A and Use on B, binding Use to A moves Jump to B and reports a
                // swap. Pressing the target's own button reassigns nothing and reports a save.
                var updated = new Dictionary<string, JoyButton>(_controllerBindings);
                var current = updated.FirstOrDefault(entry => entry.Value == pressed.ButtonIndex).Key;
                if (current is not null) updated[current] = updated[action];
                updated[action] = pressed.ButtonIndex;
                if (SaveControllerBindings(updated, false))
                {
                    CancelBindingCapture();
                    RefreshBindingRows();
                    _bindingNotice.Text = current is not null && current != action ? "Controller buttons swapped." : "Controller button saved.";
                }
            }
        }
        else if (input is not (InputEventJoypadButton or InputEventJoypadMotion or InputEventKey))
        {
            return false;
        }
        GetViewport().SetInputAsHandled();
        return true;
    }
    private void AcceptBinding(Key key)
    {
        // An unbindable key is ignored and the capture stays active, waiting for another key.
        if (_bindingTarget is not { } action || !CanBindKey(key)) return;
        foreach (var (otherAction, label, _) in BindableControls)
        {
            // A key held by another action is refused rather than swapped, and the capture stays
            // open.
            if (otherAction == action || _boundKeys[otherAction] != key) continue;
            _bindingNotice.Text = GameFormat("That key already controls {0}. Try another.", new object[] { GameText(label).ToLowerInvariant() });
            return;
        }
        // Only this action's entry is written; the other saved entries in the section are left as
        // they are.
        ApplyBinding(action, key);
        using var settings = new ConfigFile();
        settings.Load("user://settings.cfg");
        settings.SetValue("bindings", action, (long)key);
        settings.Save("user://settings.cfg");
        CancelBindingCapture();
    }
}
