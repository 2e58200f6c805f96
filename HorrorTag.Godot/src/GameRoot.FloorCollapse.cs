/*
 * Builds and drives the 3D presentation for flares, floor collapses and the local player's fall.
 * Flare nodes are assembled once per flare from its hue, position and id. Each update,
 * UpdateFloorCollapsePresentation compares the simulation's collapse map with
 * _floorCollapseVisuals: it frees visuals whose cell is gone, creates missing ones, poses them for
 * the current stage and progress, plays a sound when the stage changes, cuts slab holes once and
 * frees the temporary pieces at Open. The fall-camera fields (_localWasFalling,
 * _localFallImpactHandled, _fallImpactAtMs) carry state between frames so the landing thump and
 * shake fire once per fall, and both reset methods clear this shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Needs _houseRoot to be set. The flare's 2D position maps to world X and Z, and its height is
    /// floor times FloorHeight plus 0.11. Rotating each flare by id times 1.81 radians about Y
    /// keeps neighbouring flares from lying parallel.
    /// </summary>
    private FlareVisual BuildFlareVisual(FlareState flare)
    {
        var tint = FlareTint(flare.Hue);
        var root = new Node3D
        {
            Name = $"Flare{flare.Id}",
            Position = new Vector3(flare.Position.X, (float)flare.Floor * FloorHeight + 0.11f, flare.Position.Y),
            Rotation = new Vector3(0.0f, flare.Id * 1.81f, 0.0f),
        };
        _houseRoot!.AddChild(root);
        // Rotating a quarter turn about Z lays the 0.27-long stick along X, so its end is at 0.135
        // and the flame at x 0.137 sits just past it.
        AddPrimitive(
            root,
            new CylinderMesh
            {
                Height = 0.27f,
                TopRadius = 0.023f,
                BottomRadius = 0.023f,
                RadialSegments = 10,
            },
            Vector3.Zero,
            MakeMaterial(tint.Darkened(0.57f), 0.0f, null, 1.0f, 0.77f, 0.0f),
            null,
            new Vector3(0.0f, 0.0f, Mathf.Pi / 2.0f));
        var flamePosition = new Vector3(0.137f, 0.022f, 0.0f);
        AddPrimitive(
            root,
            LowPolySphere(0.032f),
            flamePosition,
            MakeMaterial(tint.Lightened(0.26f), 5.0f, null, 1.0f, 0.94f, 0.0f));
        // The glow is a billboarded quad, so it always faces the camera. Shadows are off so the
        // flat quad casts no square shadow.
        var glow = new MeshInstance3D
        {
            Position = flamePosition,
            Mesh = new QuadMesh { Size = new Vector2(0.8f, 0.8f) },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        var glowMaterial = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
        };
        // The radial fill runs from the centre (0.5, 0.5) to the edge midpoint (1.0, 0.5), so
        // gradient offset 1.0 lands on the texture edge.
        var gradient = new GradientTexture2D
        {
            Width = 48,
            Height = 48,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1.0f, 0.5f),
        };
        // Alpha falls from 0.91 at the centre to 0.44, then 0.14, then 0 at the edge, giving a
        // soft disc with no hard border on the quad.
        var stepStops = new Gradient { Offsets = [0.0f, 0.2f, 0.55f, 1.0f] };
        stepStops.Colors =
        [
            tint.Lightened(0.62f) with { A = 0.91f },
            tint with { A = 0.44f },
            tint.Darkened(0.15f) with { A = 0.14f },
            tint with { A = 0.0f },
        ];
        gradient.Gradient = stepStops;
        glowMaterial.AlbedoTexture = gradient;
        glow.MaterialOverride = glowMaterial;
        root.AddChild(glow);
        // The light sits 0.08 along X and 0.25 above the flame and fades out between 15 and 20
        // units from the camera.
        var light = new OmniLight3D
        {
            Position = flamePosition + new Vector3(0.08f, 0.25f, 0.0f),
            LightColor = tint,
            OmniRange = 7.7f,
            OmniAttenuation = 1.35f,
            LightEnergy = 4.5f,
            ShadowEnabled = true,
            DistanceFadeEnabled = true,
            DistanceFadeBegin = 15.0f,
            DistanceFadeLength = 5.0f,
        };
        root.AddChild(light);
        return new FlareVisual(flare, root, light, glow);
    }

    /// <summary>
    /// Each listed hue has a fixed colour, and any other value gets the final default colour.
    /// </summary>
    private static Color FlareTint(FlareHue hue) => hue switch
    {
        FlareHue.Violet => new Color("#ba7bfa"),
        FlareHue.GhostGreen => new Color("#79e9ac"),
        FlareHue.ColdWhite => new Color("#cedfe9"),
        FlareHue.Cobalt => new Color("#589bff"),
        FlareHue.Sulfur => new Color("#f2d948"),
        FlareHue.SignalRed => new Color("#ff474c"),
        FlareHue.Rose => new Color("#f96cb1"),
        FlareHue.Magnesium => new Color("#8cf3f3"),
        _ => new Color("#ff744b"),
    };

    /// <summary>
    /// Frees each occupied flare slot from index 1 upward and nulls it. QueueFree defers the actual
    /// deletion to the end of the frame.
    /// </summary>
    private void ResetFlarePresentation()
    {
        for (var i = 1; i < _flareNodes.Length; i++)
        {
            if (_flareNodes[i] is not null)
            {
                _flareNodes[i]!.Root.QueueFree();
                _flareNodes[i] = null;
            }
        }
        _flareAfterimage?.Hide();
        _flareBlindNotice?.Hide();
    }

    /// <summary>
    /// IsInstanceValid skips roots that are already freed. The fall-camera fields are reset too, so
    /// a new session starts with no pending impact shake.
    /// </summary>
    private void ResetFloorCollapsePresentation()
    {
        foreach (var visual in _floorCollapseVisuals.Values)
        {
            if (GodotObject.IsInstanceValid(visual.Root))
                visual.Root.QueueFree();
        }
        _floorCollapseVisuals.Clear();
        _localWasFalling = false;
        _localFallImpactHandled = false;
        _fallImpactAtMs = 0;
    }

    private void UpdateFloorCollapsePresentation()
    {
        if (_simulation is null)
            return;
        // ToArray takes a copy of the keys, because removing entries from the dictionary while
        // enumerating its Keys would throw.
        foreach (var removed in _floorCollapseVisuals.Keys.Where(
            cell => !_simulation.State.House.FloorCollapses.ContainsKey(cell)).ToArray())
        {
            _floorCollapseVisuals[removed].Root.QueueFree();
            _floorCollapseVisuals.Remove(removed);
        }

        foreach (var state in _simulation.State.House.FloorCollapses.Values)
        {
            if (!_floorCollapseVisuals.TryGetValue(state.Cell, out var visual))
            {
                visual = CreateFloorCollapseVisual(state.Cell);
                _floorCollapseVisuals[state.Cell] = visual;
            }
            UpdateFloorCollapseVisual(visual, state);
            // Comparing with LastStage means each stage's sound starts once, on the frame the
            // stage changes, not every update.
            if (visual.LastStage != state.Stage)
            {
                PlayFloorCollapseStage(visual, state.Stage);
                visual.LastStage = state.Stage;
            }
            // At Open the boards, cracks and debris are freed. The call is idempotent, so
            // repeating it on every update while Open is harmless.
            if (state.Stage == FloorCollapseStage.Open)
                FreeFloorCollapseTransients(visual);
            // SlabsOpened makes sure the cutouts are added only once. Without it, every update
            // would add another subtraction cylinder to the slabs.
            if (!visual.SlabsOpened && state.Stage is FloorCollapseStage.Breaking or FloorCollapseStage.Open)
            {
                OpenFloorSlabs(state.Cell);
                visual.SlabsOpened = true;
            }
        }
    }

    /// <summary>
    /// Cuts the hole into the slab for cell.Floor and into the ceiling slab stored under cell.Floor
    /// - 1. Either one is skipped when its dictionary has no entry.
    /// </summary>
    private void OpenFloorSlabs(FloorCell cell)
    {
        if (_floorSlabs.TryGetValue(cell.Floor, out var floorSlab))
            AddSlabCutout(floorSlab, cell, "FloorOpening");
        if (_ceilingSlabs.TryGetValue(cell.Floor - 1, out var ceiling))
            AddSlabCutout(ceiling, cell, "CeilingOpening");
    }

    /// <summary>
    /// Adds a CSG subtraction cylinder as a child of the slab, placed at the cell's X and Y in the
    /// slab's local space. Its radius of 1.02 gives a 2.04-wide hole. The name includes floor, X
    /// and Y, so each cell's cutout is distinct.
    /// </summary>
    private static void AddSlabCutout(CsgBox3D slab, FloorCell cell, string name)
    {
        slab.AddChild(new CsgCylinder3D
        {
            Name = $"{name}_{cell.Floor}_{cell.X}_{cell.Y}",
            Position = new Vector3(cell.X, 0.0f, cell.Y),
            Radius = 1.02f,
            Height = 1.0f,
            Sides = 18,
            SmoothFaces = false,
            Operation = CsgShape3D.OperationEnum.Subtraction,
            CalculateTangents = false,
            UseCollision = false,
        });
    }

    /// <summary>Sizes of the simulation's map that the visuals follow.</summary>
    private static class LogicalGameMap
    {
        /// <summary>Core drops actors within 0.9 of a breaking or open cell's centre, a 1.8 wide hole.</summary>
        public const float FloorCollapseOpeningDiameterCells = 0.9f * 2f;
    }

    private FloorCollapseVisual CreateFloorCollapseVisual(FloorCell cell)
    {
        var root = new Node3D
        {
            Name = $"FloorCollapse{cell.Floor}_{cell.X}_{cell.Y}",
            Position = new Vector3(cell.X, (float)cell.Floor * FloorHeight + 0.015f, cell.Y),
        };
        _houseRoot!.AddChild(root);
        // 1.8 minus 0.08 gives 1.72, so the black opening has radius 0.86, just inside the hole in
        // which the core drops actors.
        var diameter = LogicalGameMap.FloorCollapseOpeningDiameterCells - 0.08f;
        // The 0.72-tall cylinder is centred 0.32 below the root, so it spans from -0.68 up to
        // +0.04. It stays hidden until UpdateFloorCollapseVisual shows it from Breaking onward.
        var opening = AddPrimitive(
            root,
            new CylinderMesh
            {
                TopRadius = diameter / 2.0f,
                BottomRadius = diameter / 2.0f,
                Height = 0.72f,
                RadialSegments = 14,
            },
            new Vector3(0.0f, -0.32f, 0.0f),
            MakeMaterial(new Color("#020202"), 0.0f, null, 1.0f, 0.94f, 0.0f),
            name: "Opening");
        opening.Visible = false;

        var boardMaterial = MakeMaterial(new Color("#39261d"), 0.0f, null, 1.0f, 0.9f, 0.0f);
        var boards = new MeshInstance3D[4];
        for (var index = 0; index < boards.Length; index++)
        {
            // Boards are 0.43 wide with centres 0.48 apart, at -0.72, -0.24, 0.24 and 0.72, so
            // together they cover about -0.935 to 0.935. UpdateFloorCollapseVisual rebuilds this
            // same rest position each update.
            boards[index] = AddPrimitive(
                root,
                new BoxMesh { Size = new Vector3(0.43f, 0.1f, 1.92f) },
                new Vector3(-0.72f + index * 0.48f, 0.045f, 0.0f),
                boardMaterial,
                name: $"Board{index}");
        }

        var crackMaterial = MakeMaterial(new Color("#080706"), 0.0f, null, 1.0f, 0.94f, 0.0f);
        var cracks = new MeshInstance3D[5];
        for (var index = 0; index < cracks.Length; index++)
        {
            // The angles are -0.82, -0.41, 0, 0.41 and 0.82 radians. Each crack sits 0.38 from the
            // centre, turned by the negative angle about Y.
            var angle = -0.82f + index * 0.41f;
            cracks[index] = AddPrimitive(
                root,
                new BoxMesh { Size = new Vector3(0.82f, 0.018f, 0.035f) },
                new Vector3(Mathf.Cos(angle) * 0.38f, 0.105f, Mathf.Sin(angle) * 0.38f),
                crackMaterial,
                null,
                new Vector3(0.0f, -angle, 0.0f),
                name: $"Crack{index}");
            cracks[index].Visible = false;
        }

        var dustMaterial = MakeMaterial(new Color(0.45f, 0.43f, 0.39f, 0.55f), 0.0f, null, 1.0f, 0.94f, 0.0f);
        // Transparency is switched on after MakeMaterial so that the 0.55 alpha in the dust colour
        // actually takes effect.
        dustMaterial.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        var splinterMaterial = MakeMaterial(new Color("#5c3b29"), 0.0f, null, 1.0f, 0.94f, 0.0f);
        var debris = new MeshInstance3D[10];
        for (var index = 0; index < debris.Length; index++)
        {
            // Odd indices are dust spheres and even indices are splinter boxes. All of them start
            // at the origin, hidden, and are placed during Cracking and Breaking.
            var dust = index % 2 == 1;
            PrimitiveMesh mesh = dust
                ? LowPolySphere(0.045f)
                : new BoxMesh { Size = new Vector3(0.055f, 0.06f, 0.28f) };
            debris[index] = AddPrimitive(
                root,
                mesh,
                Vector3.Zero,
                dust ? dustMaterial : splinterMaterial,
                name: dust ? $"Dust{index}" : $"Splinter{index}");
            debris[index].Visible = false;
        }

        var sound = new AudioStreamPlayer3D
        {
            Bus = EffectsBus,
            MaxDistance = 26.0f,
            VolumeDb = -5.0f,
        };
        // Clears the stream once playback ends, so the player holds no stream between stage
        // sounds.
        sound.Finished += () => sound.Stream = null;
        root.AddChild(sound);

        return new FloorCollapseVisual
        {
            Root = root,
            Opening = opening,
            Boards = boards,
            Cracks = cracks,
            Debris = debris,
            Sound = sound,
        };
    }

    private static void UpdateFloorCollapseVisual(FloorCollapseVisual visual, FloorCollapseState collapse)
    {
        // Progress is clamped to the 0 to 1 range so that out-of-range values cannot overshoot the
        // poses below.
        var progress = Math.Clamp(collapse.StageProgress, 0.0f, 1.0f);
        var stillClosed = collapse.Stage is FloorCollapseStage.Bending or FloorCollapseStage.Cracking;
        // The black opening stays hidden while the floor only sags or cracks, and shows from
        // Breaking onward.
        visual.Opening.Visible = !stillClosed;
        // After Open the board, crack and debris nodes are queued for freeing. Returning here
        // keeps the loops from touching them, while the opening's visibility above is still
        // updated.
        if (visual.TransientsFreed)
            return;
        for (var index = 0; index < visual.Boards.Length; index++)
        {
            var board = visual.Boards[index];
            // Even boards use side -1 and odd boards use +1, so neighbouring boards tilt and slide
            // in opposite directions.
            var side = index % 2 == 0 ? -1.0f : 1.0f;
            board.Visible = collapse.Stage != FloorCollapseStage.Open;
            // The scale, position and rotation are reset to the rest pose on every call, so the
            // offsets below are measured from rest and never build up across frames.
            board.Scale = Vector3.One;
            board.Position = new Vector3(-0.72f + index * 0.48f, 0.045f, 0.0f);
            board.Rotation = Vector3.Zero;
            if (collapse.Stage == FloorCollapseStage.Bending)
            {
                // Bending sinks the board from 0.035 to 0.11 below rest, and Cracking carries on
                // from 0.11 to 0.15, so the motion stays continuous across the stage change.
                board.Position += Vector3.Down * (0.035f + progress * 0.075f);
                board.Rotation = new Vector3(0.0f, 0.0f, side * progress * 0.055f);
            }
            else if (collapse.Stage == FloorCollapseStage.Cracking)
            {
                board.Position += Vector3.Down * (0.11f + progress * 0.04f);
                board.Rotation = new Vector3(side * progress * 0.035f, 0.0f, side * (0.055f + progress * 0.07f));
            }
            else if (collapse.Stage == FloorCollapseStage.Breaking)
            {
                // Squaring progress makes the drop speed up. At progress 1 a board ends 1.65 below
                // rest, and board 3 has moved 0.345 sideways.
                var eased = progress * progress;
                board.Position += new Vector3(
                    side * eased * (0.24f + index * 0.035f),
                    -0.15f - eased * 1.5f,
                    (index - 1.5f) * eased * 0.14f);
                board.Rotation = new Vector3(side * eased * 0.75f, eased * (index - 1.5f) * 0.18f, side * (0.12f + eased * 0.85f));
            }
        }
        for (var index = 0; index < visual.Cracks.Length; index++)
        {
            var crack = visual.Cracks[index];
            crack.Visible = collapse.Stage == FloorCollapseStage.Cracking;
            // Cracks grow along X from 0.15 at the start. At progress 1, crack 0 reaches 1.0 and
            // crack 4 reaches 0.15 + 1.17 = 1.32.
            crack.Scale = new Vector3(
                collapse.Stage == FloorCollapseStage.Cracking ? 0.15f + progress * (0.85f + index * 0.08f) : 1.0f,
                1.0f,
                1.0f);
        }
        for (var index = 0; index < visual.Debris.Length; index++)
        {
            var debris = visual.Debris[index];
            var visible = collapse.Stage is FloorCollapseStage.Cracking or FloorCollapseStage.Breaking;
            debris.Visible = visible;
            if (!visible)
                continue;
            // Turning each piece by a fixed step per index spreads the ten pieces around the
            // circle. The radius goes from 0.12 to 0.40 while Cracking, and from 0.35 to 1.17
            // while Breaking.
            var angle = index * 2.39996f;
            var breaking = collapse.Stage == FloorCollapseStage.Breaking;
            var radius = (breaking ? 0.35f : 0.12f) + progress * (breaking ? 0.82f : 0.28f);
            // During Breaking the height rises and then falls with progress squared, giving a short
            // arc downward into the hole.
            debris.Position = new Vector3(
                Mathf.Cos(angle) * radius,
                0.12f + (breaking ? progress * 0.42f - progress * progress * 1.45f : progress * 0.2f),
                Mathf.Sin(angle) * radius);
            // Dust grows from 0.7 to 1.85 times its size. During Breaking the height peaks at
            // about 0.15 near progress 0.145 and reaches -0.91 at progress 1.
            debris.Rotation = new Vector3(angle * progress, angle, -angle * progress * 0.7f);
            debris.Scale = Vector3.One * (index % 2 == 1 ? 0.7f + progress * 1.15f : 1.0f);
        }
    }

    private void PlayFloorCollapseStage(FloorCollapseVisual visual, FloorCollapseStage stage)
    {
        // Open has no sound of its own.
        if (stage == FloorCollapseStage.Open)
            return;
        // Stopping first lets a new stage's sound cut off the previous stage's sound, which uses
        // the same player.
        visual.Sound.Stop();
        // Breaking uses the thunder stream and earlier stages use the creak stream. Both sound
        // nodes must exist before any collapse plays.
        visual.Sound.Stream = stage == FloorCollapseStage.Breaking ? _thunderSound!.Stream : _creakSound!.Stream;
        visual.Sound.PitchScale = stage switch
        {
            FloorCollapseStage.Bending => 0.62f,
            FloorCollapseStage.Cracking => 1.18f,
            _ => 0.74f,
        };
        // -5 dB matches the default set when the player was created. Breaking plays 4 dB louder.
        visual.Sound.VolumeDb = stage == FloorCollapseStage.Breaking ? -1.0f : -5.0f;
        visual.Sound.Play();
    }

    /// <summary>
    /// The arrays still hold references to the freed nodes, so TransientsFreed is the only guard
    /// against touching them again.
    /// </summary>
    private static void FreeFloorCollapseTransients(FloorCollapseVisual visual)
    {
        if (visual.TransientsFreed)
            return;
        foreach (var child in visual.Boards.Concat(visual.Cracks).Concat(visual.Debris))
            child.QueueFree();
        visual.TransientsFreed = true;
    }

    /// <summary>
    /// Returns a camera offset, pitch and roll for the local actor. While Falling, the wobble scale
    /// rises from 0.018 to 0.073 times _cameraShake, and the vertical dip peaks at 0.14 when
    /// progress is 0.5.
    /// </summary>
    private (Vector3 Position, float Pitch, float Roll) UpdateLocalFallCamera(ActorState local)
    {
        var now = Time.GetTicksMsec();
        if (local.Condition == ActorCondition.Falling)
        {
            _localWasFalling = true;
            _localFallImpactHandled = false;
            _fallImpactAtMs = 0;
            var progress = Math.Clamp(local.FallProgress, 0.0f, 1.0f);
            var phase = now * 0.045f;
            var scale = (0.018f + progress * 0.055f) * _cameraShake;
            return (new Vector3(
                Mathf.Sin(phase) * scale,
                -Mathf.Sin(progress * Mathf.Pi) * 0.14f,
                Mathf.Cos(phase * 0.87f) * scale), -progress * 0.045f, Mathf.Sin(phase * 0.73f) * scale * 0.35f);
        }
        // A Stunned actor with full fall progress still triggers the impact when this method never
        // observed the Falling state.
        var landed = local.Condition == ActorCondition.Stunned && local.FallProgress >= 1.0f;
        // The impact fires once: it records the time and plays the thunder stream at pitch 0.68
        // and -2 dB. Both _thunderSound and a matching impact flag are needed.
        if (!_localFallImpactHandled && (_localWasFalling || landed))
        {
            _localWasFalling = false;
            _localFallImpactHandled = true;
            _fallImpactAtMs = now;
            PlayInteraction(_thunderSound!.Stream, 0.68f, -2.0f);
        }
        else if (local.FallProgress < 1.0f && local.Condition != ActorCondition.Falling)
        {
            // Clearing the flag once progress drops below 1 outside Falling lets the next fall
            // trigger its own impact.
            _localFallImpactHandled = false;
        }
        // A zero timestamp means no impact shake is pending.
        if (_fallImpactAtMs == 0)
            return (Vector3.Zero, 0.0f, 0.0f);
        var elapsed = (now - _fallImpactAtMs) / 1000.0f;
        if (elapsed >= 0.65f)
        {
            _fallImpactAtMs = 0;
            return (Vector3.Zero, 0.0f, 0.0f);
        }
        // The shake falls off linearly over 0.65 seconds. At 0.325 seconds the scale is 0.5 times
        // _cameraShake, giving a downward offset of 0.11 and a pitch of 0.0425.
        var scaleValue = (1.0f - elapsed / 0.65f) * _cameraShake;
        var ticks = now * 0.075f;
        return (new Vector3(
            Mathf.Sin(ticks) * 0.12f * scaleValue,
            -0.22f * scaleValue,
            Mathf.Cos(ticks * 0.81f) * 0.09f * scaleValue), 0.085f * scaleValue, Mathf.Sin(ticks) * 0.035f * scaleValue);
    }

    /// <summary>
    /// Starts one storey above actor.Floor and reaches actor.Floor at full progress. Squaring
    /// progress makes the drop speed up: at progress 0.5 the base is 0.75 storeys above the floor.
    /// </summary>
    private static float FallingBaseHeight(ActorState actor)
    {
        var progress = Math.Clamp(actor.FallProgress, 0.0f, 1.0f);
        var eased = progress * progress;
        return (actor.Floor + 1 - eased) * FloorHeight;
    }
}
