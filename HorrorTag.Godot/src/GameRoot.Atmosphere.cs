/*
 * Draws the game's atmospheric effects and the screens tied to them. A haunted-mirror shader is
 * shared by every mirror, and each mirror's own material has its "haunting" and "sway" uniforms
 * driven by the room-scare code. Cupboard and garage-shutter scares are animated and keyed by
 * haunting serial. Other parts frame ritual intro camera shots, write ritual tutorial prompts with
 * a floating marker, pulse the markers on haunt-sealed doors, and render an end-of-round recap to
 * PNG through a file dialog and an off-screen SubViewport. The present methods set fields that
 * HideRoomScares and RestoreFixtureScare later undo, and ResetRoomScarePresentation clears the
 * per-prop lookups that AddHauntedMirror and similar builders fill.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// The fragment shader draws tarnished silver that darkens within 0.13 UV of the border. It
    /// then draws a hooded figure from soft ellipses in a sheared, wavy reflection space that sway
    /// shifts sideways. shape gives 1 inside about 0.84 of the normalized radius and 0 beyond 1.11.
    /// haunting scales the figure into apparition, which is clamped to 1 and blends albedo,
    /// emission, roughness, metallic and specular from mirror to smudge.
    /// </summary>
    private const string MirrorShader =
        "shader_type spatial;\n" +
        "render_mode cull_disabled;\n" +
        "uniform float haunting = 0.0;\n" +
        "uniform float sway = 0.0;\n" +
        "float grain(vec2 p) { return fract(sin(dot(p, vec2(12.9898, 78.233))) * 43758.5453); }\n" +
        "float shape(vec2 p, vec2 center, vec2 radius) {\n" +
        "    return 1.0 - smoothstep(0.84, 1.11, length((p - center) / radius));\n" +
        "}\n" +
        "void fragment() {\n" +
        "    vec2 uv = UV;\n" +
        "    float edge = min(min(uv.x, 1.0-uv.x), min(uv.y, 1.0-uv.y));\n" +
        "    float pitting = grain(floor(uv * vec2(245.0, 321.0)));\n" +
        "    float tarnish = (0.27 + 0.6 * pitting) * (1.0 - smoothstep(0.0, 0.13, edge));\n" +
        "    float wash = pow(max(0.0, dot(normalize(NORMAL), normalize(VIEW))), 3.0);\n" +
        "    float streak = pow(max(0.0, sin(uv.x*4.0 + uv.y*2.1 + VIEW.x*1.5)), 5.0);\n" +
        "    vec3 silver = vec3(0.090, 0.107, 0.105) + vec3(0.045, 0.069, 0.071) * (wash + streak*0.55);\n" +
        "    vec2 reflection = uv + vec2(sway * 0.025, 0.0);\n" +
        "    reflection.x -= (reflection.y - 0.5) * 0.11 + sin(reflection.y*28.0) * 0.009;\n" +
        "    float hood = shape(reflection, vec2(0.56, 0.39), vec2(0.149, 0.218));\n" +
        "    float shoulders = shape(reflection, vec2(0.49, 0.82), vec2(0.36, 0.25));\n" +
        "    float drape = shape(reflection, vec2(0.70, 0.53), vec2(0.12, 0.31)) * 0.81;\n" +
        "    float haze = 0.8 + 0.18 * sin(reflection.x * 101.0 + reflection.y * 11.0) + 0.1 * pitting;\n" +
        "    float veil = max(max(hood, shoulders), drape) * haze;\n" +
        "    float rim = max(0.0, shape(reflection + vec2(0.016, 0.0), vec2(0.56, 0.39), vec2(0.151, 0.22)) - hood);\n" +
        "    float face = shape(reflection, vec2(0.531, 0.425), vec2(0.081, 0.142)) * 0.31;\n" +
        "    float sockets = shape(reflection, vec2(0.503, 0.408), vec2(0.019, 0.033)) +\n" +
        "        shape(reflection, vec2(0.561, 0.399), vec2(0.020, 0.033));\n" +
        "    vec3 smudge = mix(vec3(0.009, 0.006, 0.009), vec3(0.083, 0.068, 0.060), face * (1.0 - sockets*0.9));\n" +
        "    float apparition = min(veil * haunting, 1.0);\n" +
        "    ALBEDO = mix(silver * (1.0 - tarnish * 0.7), smudge, apparition);\n" +
        "    EMISSION = silver * (0.16 + 0.17 * haunting) * (1.0 - apparition) +\n" +
        "        vec3(0.090, 0.102, 0.088) * (rim * haunting * 0.25);\n" +
        "    ROUGHNESS = 0.36 + max(tarnish * 0.47, apparition * 0.53);\n" +
        "    METALLIC = mix(0.28, 0.02, apparition);\n" +
        "    SPECULAR = mix(0.47, 0.07, apparition);\n" +
        "}";

    /// <summary>
    /// Returns early unless the online snapshot shows a finished round. Map, mode, result and
    /// highlight are read before the dialog opens, so the saved image reflects the round as it
    /// stood when the dialog opened.
    /// </summary>
    private void SaveRoundRecap()
    {
        if (_onlineCurrentSnapshot is not { Phase: RoundPhase.HauntedWon or RoundPhase.HidersWon } state) return;
        var map = MapName(state.House.Style);
        var mode = state.MatchMode is MatchMode.Case ? "Case" : state.MatchMode.ToString();
        var result = state.Phase is RoundPhase.HidersWon ? "HIDERS WON" : "HUNTERS WON";
        var highlight = RoundRecapDescription(state);
        var dialog = new FileDialog { Title = "Save No Dawn at Blackwood recap", Access = FileDialog.AccessEnum.Filesystem, FileMode = FileDialog.FileModeEnum.SaveFile, UseNativeDialog = true, CurrentFile = "Blackwood-Round.png", Filters = ["*.png ; PNG image"] };
        AddChild(dialog);
        // Cancel frees the dialog, and every FileSelected branch frees it too, so whichever way
        // the user leaves, the dialog is freed once.
        dialog.Canceled += dialog.QueueFree;
        dialog.FileSelected += async chosen =>
        {
            // A rejected path reports its error text as the status and writes nothing.
            var resolved = AppFileSystem.ResolveDialogTargetPath(chosen);
            if (resolved.path == null)
            {
                SetOnlineStatus(resolved.error!);
                dialog.QueueFree();
                return;
            }

            // Because of the await, the dialog stays in the tree until the PNG write has finished.
            var error = await RenderRoundRecap(resolved.path, map, mode, result, highlight);
            SetOnlineStatus(error == Error.Ok ? $"Round recap saved to {Path.GetFileName(resolved.path)}" : "Unable to save the round recap.");
            dialog.QueueFree();
        };
        dialog.PopupCentered(new Vector2I(760, 510));
    }

    /// <summary>
    /// Lays out a 1200x630 card in a temporary SubViewport and waits one post-draw frame. It then
    /// reads the viewport texture and returns SavePng's Error, and the finally block frees the
    /// viewport even when a step throws.
    /// </summary>
    private async Task<Error> RenderRoundRecap(string path, string map, string mode, string result, string highlight)
    {
        var viewport = new SubViewport { Size = new Vector2I(1200, 630), RenderTargetUpdateMode = SubViewport.UpdateMode.Always, GuiDisableInput = true };
        AddChild(viewport);
        try
        {
            // Children draw in the order they are added, so the full-size background comes first.
            // The inset panel leaves a 13 px border on every side (13 + 1174 + 13 = 1200, 13 + 604
            // + 13 = 630).
            AddRecapRule(viewport, Vector2.Zero, new Vector2(1200, 630), new Color("#0e1416"));
            AddRecapRule(viewport, new Vector2(13, 13), new Vector2(1174, 604), new Color("#171f21"));
            var text = new Color("#f4e6c2"); var accent = new Color("#c4a46f");
            AddRecapRule(viewport, new Vector2(62, 140), new Vector2(1076, 2), new Color("#735d42"));
            AddRecapRule(viewport, new Vector2(62, 520), new Vector2(1076, 2), new Color("#735d42"));
            // The labels stack by top edge: title 62–127, map and mode 156–214, result 219–306,
            // highlight 322–463. The two dividers sit at 140 and 520.
            AddRecapText(viewport, "NO DAWN AT BLACKWOOD", 62, new Vector2(1076, 65), 26, accent, true);
            AddRecapText(viewport, map + "  /  " + mode, 156, new Vector2(1076, 58), 27, accent);
            AddRecapText(viewport, result, 219, new Vector2(1076, 87), 61, text, true);
            AddRecapText(viewport, highlight, 322, new Vector2(1076, 141), 32, text);
            AddRecapText(viewport, "https://nodawn-game.example/", 538, new Vector2(1076, 51), 22, accent);
            // The texture is only read after the rendering server signals that a frame has been
            // drawn, so the labels added above have had a frame to render in before GetImage.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            return viewport.GetTexture().GetImage().SavePng(path);
        }
        finally { viewport.QueueFree(); }
    }

    /// <summary>
    /// Every label starts at x = 62. WordSmart autowrap keeps long text, such as the highlight,
    /// within the given width of 1076.
    /// </summary>
    private void AddRecapText(Node parent, string text, float top, Vector2 size, int fontSize, Color color, bool heading = false)
    {
        var label = new Label { Text = text, Position = new Vector2(62, top), Size = size, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeColorOverride("font_color", color); label.AddThemeFontSizeOverride("font_size", fontSize);
        if (heading) StyleMenuHeading(label);
        parent.AddChild(label);
    }
    private static void AddRecapRule(Node parent, Vector2 position, Vector2 size, Color color) => parent.AddChild(new ColorRect { Position = position, Size = size, Color = color });

    private void AddHauntedMirror(MansionRoom room, Texture2D wood)
    {
        var anchor = HorrorTag.Core.RoomScareRules.MirrorPosition(room);
        // inward is +1 when the room centre has negative Y and -1 otherwise. The back board sits
        // 0.12 behind the centre and the glass 0.019 in front of it, along the inward direction.
        var inward = room.Center.Y < 0 ? 1f : -1f;
        var center = SpatialPosition(anchor, room.Floor, 2.02f);
        var n = $"Room{room.Id}Mirror";
        AddBox(n + "Back", center - Vector3.Back * (inward * 0.12f), new Vector3(1.29f, 1.79f, 0.12f), new Color("#392c22"), wood, 0.65f);
        // side takes only -1 and +1. That puts the posts at x ±0.605 and the rails at ±0.852 above
        // and below the 2.02 centre height.
        for (var side = -1; side <= 1; side += 2)
        {
            AddBox(n + "Side", center + Vector3.Right * (side * 0.605f), new Vector3(0.115f, 1.81f, 0.09f), new Color("#66543c"), wood, 0.63f);
            AddBox(n + "Rail", center + Vector3.Up * (side * 0.852f), new Vector3(1.32f, 0.106f, 0.095f), new Color("#726047"), wood, 0.63f);
        }
        // The shader is compiled once and shared. Each mirror gets its own ShaderMaterial, so
        // setting haunting on one mirror leaves the others plain.
        _mirrorShader ??= new Shader { Code = MirrorShader };
        var material = new ShaderMaterial { Shader = _mirrorShader };
        // The quad is turned by PI when inward is -1, so the glass faces into the room on both
        // sides of the house.
        AddPrimitive(_houseRoot, new QuadMesh { Size = new Vector2(1.1f, 1.61f) }, center + Vector3.Back * (inward * 0.019f), material, null, new Vector3(0, inward > 0 ? 0 : MathF.PI, 0), n + "Glass");
        _mirrorMaterials[room.Id] = material;
    }

    /// <summary>
    /// Runs the staged scare first, then the mirror-figure and light-wave effects.
    /// </summary>
    private void PresentRoomScare(GameState state, ActorState local, HauntingEventState haunting, float elapsed)
    {
        PresentStagedRoomScare(state, local, haunting, elapsed);
        // A mirror figure appears only within 13 units, when the room-scare visibility rule allows
        // it, and when that prop's mirror was registered by AddHauntedMirror.
        if (haunting.Kind == HauntingKind.MirrorFigure
            && HorrorTag.Core.RoomScareRules.CanSeeRoomScare(state, local, haunting.Floor, haunting.Position, 13f)
            && _mirrorMaterials.TryGetValue(haunting.PropId, out var material))
        {
            // Fades in over 0.52–0.76 s and out over 1.64–1.83 s. At elapsed 1.0 both factors give
            // full strength, and at 2.0 it is back to nothing. The material is kept so
            // HideRoomScares can clear it.
            var appear = SmoothRange(elapsed, 0.52f, 0.76f) * (1 - SmoothRange(elapsed, 1.64f, 1.83f));
            material.SetShaderParameter("haunting", appear);
            material.SetShaderParameter("sway", MathF.Sin((elapsed - 0.2f) * 2.5f));
            _activeHauntedMirror = material;
        }
        // The light-wave figure needs an existing light that still has fuse power, seen within 14
        // units.
        if (haunting.Kind == HauntingKind.LightWave
            && state.House.Lights.TryGetValue(haunting.PropId, out var light)
            && !HorrorTag.Core.FuseCircuitRules.IsUnpowered(state.House, light)
            && HorrorTag.Core.RoomScareRules.CanSeeRoomScare(state, local, haunting.Floor, haunting.Position, 14f))
        {
            var age = HorrorTag.Core.RoomScareRules.LightWavePulseAge(state.House.Layout, light.Position, haunting.Position, elapsed);
            // The figure is shown only while the pulse age is at least 0.18 and below 0.48.
            // Outside that window it stays hidden until the next call to HideRoomScares.
            if (age is >= 0.18f and < 0.48f)
            {
                // The wraith is built once and then reused for every later light-wave scare.
                if (_flickerFigure == null)
                {
                    _flickerFigure = BuildGroundedFigure(HunterArchetype.Wraith);
                    _flickerFigure.Name = "FlickerFigure";
                    AddChild(_flickerFigure);
                }
                var away = local.Position - haunting.Position;
                _flickerFigure.Position = SpatialPosition(haunting.Position, haunting.Floor, 0);
                // The yaw comes from the offset to the local player, with a small pitch and roll
                // so the figure sits slightly askew.
                _flickerFigure.Rotation = new Vector3(-0.04f, MathF.Atan2(-away.X, -away.Y), 0.045f);
                _flickerFigure.Show();
            }
        }
    }

    private void HideRoomScares()
    {
        // The uniform is set back to 0 rather than the reference just being dropped, since
        // otherwise the glass would keep showing the figure.
        _activeHauntedMirror?.SetShaderParameter("haunting", 0f);
        _activeHauntedMirror = null;
        _flickerFigure?.Hide();
        // Staged scares persist while a blackout-figure or footstep-aftermath haunting is still active
        // in a running round; otherwise they are reset. -1 means nothing is staged.
        if (_stagedScareSerial != -1 && !(_simulation?.State?.Phase == RoundPhase.Hunting
            && _simulation.State.HorrorDirector?.ActiveHaunting is { Kind: HauntingKind.BlackoutFigure or HauntingKind.FootstepAftermath }))
            ResetStagedRoomScare();
    }

    /// <summary>
    /// Undoes every scare, then empties the per-prop lookups. Hiding and restoring come first
    /// because they still use the active mirror and cupboard before the dictionaries are cleared.
    /// Mirrors and fixtures must be registered again before any scare can find them.
    /// </summary>
    private void ResetRoomScarePresentation()
    {
        HideRoomScares();
        ResetStagedRoomScare();
        ResetWetPressure();
        _wetPressureValves.Clear();
        RestoreFixtureScare();
        _cupboardLeaves.Clear();
        _shutterLeaves.Clear();
        _mirrorMaterials.Clear();
        _sprintTrackInstance?.Hide();
    }

    private void PresentFixtureScare(HauntingEventState haunting, float elapsed)
    {
        // A new serial first puts the previous fixture back to rest, then picks the cupboard or
        // shutter only if the kind matches and the prop was registered.
        if (_fixtureScareSerial != haunting.Serial)
        {
            RestoreFixtureScare();
            _fixtureScareSerial = haunting.Serial;
            if (haunting.Kind == HauntingKind.CupboardSlam && _cupboardLeaves.TryGetValue(haunting.PropId, out var cupboard)) _activeCupboard = cupboard;
            if (haunting.Kind == HauntingKind.GarageShutter && _shutterLeaves.TryGetValue(haunting.PropId, out var rollingShutter)) _activeShutter = rollingShutter;
        }
        if (_activeCupboard is var (leftLeaf, rightLeaf))
        {
            // A short jolt at the first beat, then a pull-open of up to 0.45 rad. openControl
            // fades the open pose out between 2.6 s and the slam time.
            var reach = FixtureRebound(elapsed - CupboardBeats[0], 0.16f, 0.043f, 19);
            var openControl = 1 - SmoothRange(elapsed, 2.6f, CupboardSlamTime);
            var opened = 0.45f * SmoothRange(elapsed, CupboardPullTime, 2.11f) * openControl;
            var rightSwing = 0.31f * SmoothRange(elapsed, 1.12f, 2.28f) * openControl;
            // The slam rebound lasts 0.24 s from CupboardSlamTime.
            var slam = FixtureRebound(elapsed - CupboardSlamTime, 0.24f, 0.12f, 13);
            // The left leaf turns by the opening, the first jolt and the slam combined; the slam
            // rebound takes over once openControl drops to zero at CupboardSlamTime.
            leftLeaf.Rotation = new Vector3(0, -(opened + reach + slam), 0);
            // The right leaf swings the opposite way and takes 30 % of the jolt and 64 % of the
            // slam.
            rightLeaf.Rotation = new Vector3(0, rightSwing + reach * 0.30f + slam * 0.64f, 0);
        }
        if (_activeShutter is { } shutter)
        {
            var tremor = FixtureRebound(elapsed - ShutterBeats[0], 0.38f, 0.035f, 9);
            // seize lifts the shutter by up to 0.14 between the lift time and the drop time.
            var seize = 0.14f * SmoothRange(elapsed, ShutterLiftTime, 2.02f)
                * (1 - SmoothRange(elapsed, 2.93f, ShutterDropTime));
            // sin² of 50·t rattles about 16 times a second, and only in the window from
            // ShutterLiftTime to about 2.09 s.
            var relock = 0.013f * MathF.Pow(MathF.Sin(elapsed * 50), 2) * SmoothRange(elapsed, ShutterLiftTime, 1.28f)
                * (1 - SmoothRange(elapsed, 1.92f, 2.09f));
            var release = FixtureRebound(elapsed - ShutterDropTime, 0.53f, 0.053f, 7.5f);
            var sag = 0.26f * SmoothRange(elapsed, ShutterBendTime, 2.47f) * (1 - SmoothRange(elapsed, 2.92f, ShutterDropTime));
            // The lift components add into the first Pose argument. Sag, plus 40 % of the release
            // rebound, goes into the second.
            shutter.Pose(tremor + seize + relock + release, sag + release * 0.4f);
        }
    }

    /// <summary>
    /// Returns 0 outside the open range (0, duration). Inside it gives a rectified sine that decays
    /// to e^-3 (about 5 %) and is faded over the second half so it ends at 0. For example, age 0.1,
    /// duration 0.24, amplitude 0.12 and frequency 13 give 0.12 · 0.951 · 0.287 ≈ 0.033, before the
    /// fade starts at 0.12.
    /// </summary>
    private static float FixtureRebound(float age, float duration, float amplitude, float frequency)
        => age <= 0 || age >= duration ? 0f
            : amplitude * MathF.Abs(MathF.Sin(MathF.Tau * age * frequency))
                * MathF.Exp(-age / duration * 3f)
                * (1f - SmoothRange(age, duration * 0.5f, duration));

    private void RestoreFixtureScare()
    {
        if (_activeCupboard is var (leftLeaf, rightLeaf))
            leftLeaf.Rotation = rightLeaf.Rotation = Vector3.Zero;
        _activeShutter?.Pose(0, 0);
        _activeCupboard = null;
        _activeShutter = null;
        // -1 makes the next PresentFixtureScare treat any serial as new.
        _fixtureScareSerial = -1;
    }

    /// <summary>
    /// Tries 16 directions at three distances around the target. A spot is rejected if it is
    /// outside the room by the 0.37 margin, is blocked, has the camera peek pulled more than about
    /// 0.03 from the target, or is within 1.35 of a viewer on the same floor. If every spot fails,
    /// the camera stays 1.64 above the subject.
    /// </summary>
    private static RitualIntroShot FrameRitualIntroShot(HouseState house, ActorState viewer, int floor,
        System.Numerics.Vector2 target, float subjectHeight, float cameraHeight, float distance, float duration,
        float fov, float light, string title, string location, string direction)
    {
        const float roomMargin = 0.37f, sideWeight = 0.38f;
        var room = HouseGeometry.FindRoom(house, floor, target);
        // A guest landing counts as no room, which drops the containment, corner and side terms.
        if (room?.Kind == MansionRoomKind.GuestLanding) room = null;
        var baseTarget = RitualWorldPosition(target, floor);
        var targetPoint = baseTarget + Vector3.Up * subjectHeight;
        var end = targetPoint + new Vector3(0.03f, 1.64f, 0.01f);
        var camera = end;
        var best = float.NegativeInfinity;
        // sideSign is 0 when there is no room or its centre is within 2.4 of Y = 0. Otherwise it
        // is minus the sign of the centre. With the centre at Y = 5 it is -1, so a direction with
        // outward.Y = -1 gains 0.38.
        var sideSign = room == null || MathF.Abs(room.Center.Y) <= 2.4f ? 0f : -MathF.Sign(room.Center.Y);
        for (var i = 0; i < 16; i++)
        {
            var theta = i * MathF.Tau / 16f;
            var outward = new System.Numerics.Vector2(MathF.Cos(theta), MathF.Sin(theta));
            foreach (var cameraDistance in new[] { distance, distance * 0.78f, distance * 0.57f })
            {
                var peek = target + outward * cameraDistance;
                if (room != null && !room.Contains(peek, roomMargin)) continue;
                if (HidingRules.IsPositionBlocked(house, floor, peek)) continue;
                if (System.Numerics.Vector2.DistanceSquared(HidingRules.ResolveCameraPeek(house, floor, peek, target, null), target) > 0.001f) continue;
                if (viewer.Floor == floor && System.Numerics.Vector2.DistanceSquared(peek, viewer.Position) < 1.35f * 1.35f) continue;

                var corner = room == null ? 0f : MathF.Min(room.Size.X * 0.5f - MathF.Abs(peek.X - room.Center.X), room.Size.Y * 0.5f - MathF.Abs(peek.Y - room.Center.Y));
                // Farther spots win, then corner clearance (capped at 2), then the side bias. For
                // example, distance 4, corner 1.5 and the favoured side give 4 + 0.405 + 0.38 =
                // 4.785.
                var score = cameraDistance + 0.27f * MathF.Min(2f, corner) + sideWeight * sideSign * outward.Y;
                if (score <= best) continue;
                best = score;
                camera = RitualWorldPosition(peek, floor) + Vector3.Up * cameraHeight;
                // The shot ends 7.5 % of the way from the camera toward the subject, a slight
                // push-in.
                end = camera.Lerp(targetPoint, 0.075f);
            }
        }

        return new RitualIntroShot(camera, end, targetPoint, duration, fov, light, title, location, direction);
    }

    /// <summary>
    /// The steps are tested from the last back to the first, so the furthest reached step wins.
    /// Each branch moves the single shared marker.
    /// </summary>
    private string RitualTutorialGuidance(GameState state, ActorState player, RitualState ritual)
    {
        var interact = KeyCap("interact");
        if (ritual.ExitUnlocked)
        {
            ShowRitualTutorialMarker("EXIT", ritual.ExitPosition, 0, 1.8f);
            return "RITUAL TUTORIAL · 4/4\nWalk through the open gate in the Entrance Gallery.";
        }

        if (ritual.AllRelicsDelivered && ritual.ActiveCircle is { } circle)
        {
            ShowRitualTutorialMarker("CIRCLE", circle.Position, circle.Floor, 1.35f);
            // Ticks left times the fixed delta, rounded up. For example, 100 ticks at 1/60 s gives
            // 1.67 s, shown as 2.
            var remaining = MathF.Ceiling((ritual.HoldoutRequiredTicks - ritual.HoldoutTicks) * _simulation.Config.FixedDelta);
            var stand = RitualRules.InsideHoldout(state, player) ? $"Stay inside the circle · {remaining:0}s remaining" : "Step inside the marked circle in the Ritual Hall.";
            return $"RITUAL TUTORIAL · 3/4\n{stand}";
        }

        if (RitualRules.HeldRelic(state, player.Id) != null)
        {
            ShowRitualTutorialMarker("ALTAR", ritual.AnchorPosition, ritual.AnchorFloor, 1.5f);
            return $"RITUAL TUTORIAL · 2/4\nFollow the marker to the altar in the Ritual Hall.\nPress {interact} at the altar to place the bell. Press {KeyCap("drop_prop")} to put it down.";
        }

        // Step 1 indexes Relics[0], so it needs at least one relic and always points at the first
        // one.
        var relic = ritual.Relics[0];
        ShowRitualTutorialMarker("IRON BELL", relic.Position, relic.Floor, 1.35f);
        var move = _usingController ? "Move with the left stick and look with the right stick." : $"Move with {KeyCap("move_up")}/{KeyCap("move_left")}/{KeyCap("move_down")}/{KeyCap("move_right")} and look with the mouse.";
        return $"RITUAL TUTORIAL · 1/4\n{move}\nApproach the marked Iron Bell and press {interact} to pick it up.\n{KeyCap("flashlight")} toggles your flashlight.";
    }

    private void ShowRitualTutorialMarker(string caption, System.Numerics.Vector2 position, int floor, float height)
    {
        // The marker is created once, under _houseRoot.
        if (_ritualTutorialMarker == null)
        {
            _ritualTutorialMarker = new Label3D
            {
                Name = "RitualTutorialMarker",
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                Modulate = new Color("#ffe3a3"),
                OutlineModulate = new Color("#1a1009"),
                FontSize = 38,
                OutlineSize = 10,
                PixelSize = 0.004f
            };
            _houseRoot.AddChild(_ritualTutorialMarker);
        }
        // Position is set only when the caption changes. Repeated calls with the same caption
        // leave the marker where it was first placed.
        if (_ritualTutorialMarker.Text != caption)
        {
            _ritualTutorialMarker.Text = caption;
            _ritualTutorialMarker.Position = RitualWorldPosition(position, floor) + Vector3.Up * height;
        }
        _ritualTutorialMarker.Show();
    }

    private void UpdateSealMarker(DoorState door)
    {
        // Shown only while a haunt-seal tick is set on a door that still stands and is not yet
        // sealed.
        var visible = door.HauntSealUntilTick > 0 && !door.HasFallen && !door.IsSealed;
        if (!_sealMarkers.TryGetValue(door.Id, out var marker))
        {
            // A marker is created only for a visible seal on a door whose leaf was registered.
            if (!visible || !_doorLeaves.TryGetValue(door.Id, out var leaf)) return;
            marker = CreateSealMarker(door, leaf);
            _sealMarkers.Add(door.Id, marker);
        }
        marker.Root.Visible = visible;
        if (!visible) return;
        // The millisecond clock wraps every minute, and each door id adds 0.63 to the phase so
        // neighbouring markers pulse out of step. The energy swings between 0.35 and 0.59.
        var phase = (Time.GetTicksMsec() % 60000ul) * 0.001f + door.Id * 0.63f;
        marker.Ember.EmissionEnergyMultiplier = 0.47f + 0.12f * MathF.Sin(phase * 2.1f);
    }

    /// <summary>
    /// Checks the file a save dialog returned before anything is written to it.
    /// </summary>
    private static class AppFileSystem
    {
        /// <summary>
        /// Returns the full OS path for the chosen file, with a Godot user:// or res:// path
        /// globalized; an empty choice, a folder, or a folder that does not exist gives the error
        /// text instead.
        /// </summary>
        public static (string? path, string? error) ResolveDialogTargetPath(string chosen)
        {
            if (string.IsNullOrWhiteSpace(chosen)) return (null, "No file was chosen.");
            // The prefix checks are ordinal. Any other string is used as given.
            var path = chosen.StartsWith("user://", StringComparison.Ordinal) || chosen.StartsWith("res://", StringComparison.Ordinal)
                ? ProjectSettings.GlobalizePath(chosen)
                : chosen;
            if (Directory.Exists(path)) return (null, "Choose a file name, not a folder.");
            // GetFullPath resolves a relative choice against the process's current directory
            // before its folder is checked.
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return (null, "That folder does not exist.");
            return (Path.GetFullPath(path), null);
        }
    }
}
