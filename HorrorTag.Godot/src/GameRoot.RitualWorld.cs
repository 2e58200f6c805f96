/*
 * Configures the viewport and environment from the graphics settings, builds the quality,
 * presentation and advanced-graphics buttons on the settings panel, and builds the ritual scene
 * under _houseRoot. Each settings button stores its new value, saves it through SaveGraphicsOption
 * and calls ApplyGraphicsQuality again. Labels that must follow later changes register a refresh
 * callback in _refreshSettingsText. Ritual building clears the shared relic and circle
 * collections, then adds the exit, the anchor pedestal, one or two circles and one pedestal per
 * relic.
 */
using Godot;
using System.Linq;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private void ApplyGraphicsQuality(Viewport viewport, global::Godot.Environment environment)
    {
        // When neither flag is set, the Balanced path applies: full resolution, SSAO on, and no
        // SSIL, SSR or debanding.
        var cinematic = _graphicsQuality == GraphicsQuality.Cinematic;
        var performance = _graphicsQuality == GraphicsQuality.Performance;
        viewport.UseOcclusionCulling = true;
        // Performance renders at 0.75 scale and upscales with FSR, so a 1920×1080 window renders
        // internally at 1440×810; other presets render at full size.
        viewport.Scaling3DMode = performance ? Viewport.Scaling3DModeEnum.Fsr : Viewport.Scaling3DModeEnum.Bilinear;
        viewport.Scaling3DScale = performance ? 0.75f : 1f;
        viewport.FsrSharpness = 0.25f;
        // The effective value drives these settings, not the _antialiasingQuality field directly.
        var antialiasing = EffectiveAntialiasingQuality;
        viewport.UseTaa = antialiasing == AntialiasingQuality.Temporal;
        // MSAA is on only for the two MSAA choices; Temporal, Smaa and every other value leave it
        // disabled.
        viewport.Msaa3D = antialiasing switch
        {
            AntialiasingQuality.Msaa2 => Viewport.Msaa.Msaa2X,
            AntialiasingQuality.Msaa4 => Viewport.Msaa.Msaa4X,
            _ => Viewport.Msaa.Disabled
        };
        viewport.ScreenSpaceAA = antialiasing == AntialiasingQuality.Smaa ? Viewport.ScreenSpaceAAEnum.Fxaa : Viewport.ScreenSpaceAAEnum.Disabled;
        // High-resolution materials take precedence and get 16×; otherwise Performance gets 4× and
        // the other presets get 8×.
        viewport.AnisotropicFilteringLevel = UseHighResolutionMaterials ? Viewport.AnisotropicFiltering.Anisotropy16X : performance ? Viewport.AnisotropicFiltering.Anisotropy4X : Viewport.AnisotropicFiltering.Anisotropy8X;
        viewport.PositionalShadowAtlasSize = EffectiveShadowQuality == ShadowQuality.High ? 4096 : 2048;
        viewport.UseDebanding = cinematic;
        // The SSIL and SSR tuning values below are set every time, so they are already in place
        // when Cinematic turns those effects on.
        environment.SsaoEnabled = !performance;
        environment.SsaoRadius = 1.5f;
        environment.SsilEnabled = cinematic;
        environment.SsilIntensity = 0.72f;
        environment.SsrEnabled = cinematic;
        environment.SsrMaxSteps = 48;
        environment.SsrFadeIn = 0.12f;
        environment.SsrFadeOut = 1.85f;
        environment.SsrDepthTolerance = 0.16f;
        var fog = EffectiveFogQuality;
        // Off disables all fog; Volumetric enables both fog and volumetric fog; any other value
        // leaves plain fog enabled with volumetric fog off.
        environment.FogEnabled = fog != FogQuality.Off;
        environment.VolumetricFogEnabled = fog == FogQuality.Volumetric;
        environment.VolumetricFogDensity = 0.0055f;
        environment.VolumetricFogLength = 31f;
        environment.VolumetricFogAlbedo = new Color("#626b72");
        environment.GlowEnabled = true;
        environment.GlowIntensity = 0.3f;
        environment.GlowBloom = 0;
        environment.TonemapMode = global::Godot.Environment.ToneMapper.Aces;
        environment.TonemapWhite = 6f;
        // Runs last, so nothing later in this method overwrites what it sets on the environment.
        ApplyDisplayVisibility(environment);
    }

    private void AddQualityControl()
    {
        var button = new Button { Position = new Vector2(554, 157), Size = new Vector2(206, 40), TooltipText = "Performance lowers render resolution. Balanced uses screen-space smoothing and distance fog. Cinematic uses 4K materials and volumetric fog." };
        // Registered so that running the callback list re-labels this button after settings change
        // elsewhere.
        void RefreshQuality() => button.Text = $"QUALITY {GameText(_graphicsQuality.ToString()).ToUpperInvariant()}";
        _refreshSettingsText.Add(RefreshQuality);
        RefreshQuality();
        StyleMenuButton(button);
        button.Pressed += () =>
        {
            // Steps through the first three numeric values and wraps, so 2 becomes 0.
            _graphicsQuality = (GraphicsQuality)(((int)_graphicsQuality + 1) % 3);
            // Persist the new quality as its number, which ConfigureGraphics reads back clamped.
            SaveGraphicsOption("quality", (int)_graphicsQuality);
            // Quality-dependent rendering is reapplied without rebuilding the scene.
            ApplyGraphicsQuality();
            RefreshQuality();
        };
        _settingsPanel.AddChild(button);
        var presentation = new Button { Position = new Vector2(936, 157), Size = new Vector2(179, 40) };
        // Not added to _refreshSettingsText, so this label changes only here and in the press
        // handler.
        void RefreshPresentation() => presentation.Text = _displayPresentation == FriendDisplayPresentation.ProjectionLuma ? "PROJ LUMA" : "PROJ COLD";
        RefreshPresentation();
        StyleMenuButton(presentation);
        presentation.Pressed += () =>
        {
            // Luma becomes Cold, and any value other than Cold becomes Cold too.
            _displayPresentation = _displayPresentation == FriendDisplayPresentation.ProjectionCold
                ? FriendDisplayPresentation.ProjectionLuma
                : FriendDisplayPresentation.ProjectionCold;
            // Saved as the enum name under its own key, whereas quality is saved as a number.
            SaveGraphicsOption(DisplayPresentationKey, _displayPresentation.ToString());
            ApplyGraphicsQuality();
            RefreshPresentation();
        };
        _settingsPanel.AddChild(presentation);
        BuildAdvancedGraphics();
    }

    private void BuildAdvancedGraphics()
    {
        // Starts hidden above the other settings controls (ZIndex 3) and is shown only through the
        // ADVANCED toggle.
        var panel = new ColorRect { Name = "AdvancedGraphics", Position = new Vector2(554, 323), Size = new Vector2(561, 344), Color = new Color("#141b1d"), Visible = false, ZIndex = 3 };
        _settingsPanel.AddChild(panel);
        var toggle = OnlineButton(_settingsPanel, "ADVANCED", new Vector2(768, 157), new Vector2(160, 40),
            () => panel.Visible = !panel.Visible);
        void RefreshToggle() => toggle.Text = panel.Visible ? "ADVANCED ✓" : "ADVANCED";
        _refreshSettingsText.Add(RefreshToggle);
        RefreshToggle();
        OnlineText(panel, "ADVANCED GRAPHICS", new Vector2(24, 16), new Vector2(395, 38), 18);
        OnlineButton(panel, "BACK", new Vector2(419, 18), new Vector2(118, 34), () => panel.Visible = false);
        // Closing the settings panel also closes this sub-panel, so reopening settings starts
        // without it.
        _settingsPanel.VisibilityChanged += () => { if (!_settingsPanel.Visible) panel.Visible = false; };
        // Adds one cycling button per enum option, with _probe[key] holding the latest chosen name
        // as text.
        void Row<T>(string label, string key, int y, T current, string[] choiceNames, System.Action<T> apply) where T : struct, System.Enum
        {
            var values = System.Enum.GetValues<T>();
            // Shows the first label until a refresh callback runs.
            var button = OnlineButton(panel, label + ": " + choiceNames[0], new Vector2(270, y), new Vector2(266, 34), () =>
            {
                // Takes the stored value if it parses, or else the value captured when the row was
                // built, and advances one position with wraparound. With four values, index 3 goes
                // to 0. A parsed value that is not a declared member gives index -1, so the next
                // value is the first one.
                var value = values[(System.Array.IndexOf(values, _probe.TryGetValue(key, out var stored) && System.Enum.TryParse<T>(stored, out var parsed) ? parsed : current) + 1) % values.Length];
                apply(value);
                // Written before saving so the next press and the refresh both start from this
                // value; without it, each press would start again from the captured value.
                _probe[key] = value.ToString();
                SaveGraphicsOption(key, value.ToString());
                ApplyGraphicsQuality();
            });
            _refreshSettingsText.Add(() =>
            {
                var value = _probe.TryGetValue(key, out var stored) && System.Enum.TryParse<T>(stored, out var parsed) ? parsed : current;
                // The label array is indexed by the enum's numeric value, so each choiceNames array
                // must list one label per enum member in declaration order, starting at zero, or
                // this throws or shows the wrong name.
                button.Text = label + ": " + choiceNames[System.Convert.ToInt32(value)];
            });
        }
        // Each row captures the field's value at build time as its fallback until _probe holds a
        // choice.
        Row("Antialiasing", "antialiasing", 72, _antialiasingQuality, ["Preset", "Off", "SMAA", "MSAA 2×", "MSAA 4×", "Temporal"], value => _antialiasingQuality = value);
        Row("Fog", "fog", 130, _fogQuality, ["Preset", "Off", "Distance fog", "Volumetric"], value => _fogQuality = value);
        Row("Material detail", "materials", 188, _materialQuality, ["Preset", "Standard", "4K where available"], value => _materialQuality = value);
        Row("Shadows", "shadows", 246, _shadowQuality, ["Preset", "Low", "Medium", "High"], value => _shadowQuality = value);
    }

    private void ApplyFullscreen()
    {
        // In headless runs and diagnostic modes the window mode is left as it is.
        if (DisplayServer.GetName() == "headless" || DiagnosticCapture || OnlineDiagnostic) return;
        GetWindow().Mode = _fullscreen ? Window.ModeEnum.Fullscreen : Window.ModeEnum.Windowed;
    }

    private Texture2D LoadMansionSurface(string surface)
    {
        var root = $"res://assets/polyhaven/{surface}";
        var fourK = root + "/4k/albedo.jpg";
        // The 4K file is used only when high-resolution materials are on and the file exists;
        // otherwise the standard albedo is loaded. CacheMode.Reuse returns an already loaded
        // texture for the same path.
        return UseHighResolutionMaterials && ResourceLoader.Exists(fourK)
            ? ResourceLoader.Load<Texture2D>(fourK, cacheMode: ResourceLoader.CacheMode.Reuse)
            : ResourceLoader.Load<Texture2D>(root + "/albedo.jpg", cacheMode: ResourceLoader.CacheMode.Reuse);
    }

    private RitualCircleVisual BuildRitualCircleVisual(RitualCircle circle, RitualCircleChoice choice, StandardMaterial3D stone, StandardMaterial3D iron)
    {
        var root = new Node3D { Name = $"RitualCircle{choice}", Position = RitualWorldPosition(circle.Position, circle.Floor) };
        // Culling is disabled on the passed material, so markings show from both sides; shadows
        // are off for these thin strips.
        void AddMarkings(string name, ArrayMesh mesh, StandardMaterial3D material)
        {
            var markings = new MeshInstance3D { Name = name, Mesh = mesh, MaterialOverride = material, ExtraCullMargin = 0.02f, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            root.AddChild(markings);
            material.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        }

        _houseRoot.AddChild(root);
        // Ash and ember are new materials for each circle, so changing culling or emission here
        // does not touch the shared materials.
        var ash = MakeMaterial(new Color("#8c7862"), 0, null, 1, 1);
        var ember = MakeMaterial(new Color("#97552f"), 0, null, 1, 0.94f);
        ember.EmissionEnabled = true;
        ember.Emission = new Color("#e98d4b");
        // Both marking meshes are seeded with the room id, so a room always gets the same pattern.
        AddMarkings("AshRing", BuildRitualMarkings(circle.RoomId, false), ash);
        AddMarkings("EmberInlay", BuildRitualMarkings(circle.RoomId, true), ember);
        // Only the Inner circle gets the offering stone and brazier lip.
        if (choice == RitualCircleChoice.Inner)
        {
            AddPrimitive(root, new CylinderMesh { BottomRadius = 0.4f, TopRadius = 0.33f, Height = 0.15f, RadialSegments = 20 }, Vector3.Up * 0.075f, stone, null, null, "OfferingStone");
            AddPrimitive(root, new TorusMesh { InnerRadius = 0.25f, OuterRadius = 0.33f, Rings = 24, RingSegments = 8 }, Vector3.Up * 0.15f, iron, new Vector3(1, 0.55f, 1), null, "BrazierLip");
        }

        var ash_wick = MakeMaterial(new Color("#71624d"), 0, null, 1, 0.81f);
        var waxStick = new CylinderMesh { BottomRadius = 0.037f, TopRadius = 0.029f, Height = 0.085f, RadialSegments = 8 };
        var flame = LowPolySphere(0.023f);
        // The four flames share one hidden parent, so showing litWicks lights them all at once.
        var litWicks = new Node3D { Name = "LitWicks", Visible = false };
        root.AddChild(litWicks);
        for (var i = 0; i < 4; i++)
        {
            // Angles are π/4, 3π/4, 5π/4 and 7π/4, which places one candle on each diagonal at
            // radius 0.66.
            var angle = Mathf.Pi * (i * 0.5f + 0.25f);
            var point = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 0.66f;
            AddPrimitive(root, waxStick, point + Vector3.Up * 0.05f, ash_wick);
            // Uses the ember material, so the flames glow with the same emission as the inlay.
            AddPrimitive(litWicks, flame, point + Vector3.Up * 0.117f, ember, new Vector3(0.47f, 1.45f, 0.47f)).CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
        return new RitualCircleVisual(choice, ember, ash, litWicks, new RitualCircleSurge(root, RegisterDetailLight));
    }

    private static ArrayMesh BuildRitualMarkings(int seed, bool inlay)
    {
        // Every point comes from RingPoint, which lies on the unit circle in X/Z, so the rings
        // differ only in the Y value each call passes.
        var painter = new SurfaceTool();
        painter.Begin(Mesh.PrimitiveType.Triangles);
        // Both branches draw two random numbers per segment, so the ash and inlay meshes for one
        // seed get the same random sequence.
        var random = new System.Random(seed);
        const int segments = 104;
        var floorHeight = 3.1f;
        // Sets the starting width of the first ash segment; later segments start at the previous
        // segment's end width so their joins line up.
        var previousWidth = 0.065f;
        for (var i = 0; i < segments; i++)
        {
            var angle = Mathf.Pi * 2 * i / segments;
            var nextAngle = angle + Mathf.Pi * 2 / segments;
            // Inlay gaps range from 0.0035 to 0.0145 radians, ash gaps from 0.0035 to 0.0075;
            // outer widths range from 0.044 to 0.083.
            var innerWidth = (float)(0.0035 + random.NextDouble() * (inlay ? 0.011 : 0.004));
            var outerWidth = (float)(0.044 + random.NextDouble() * 0.039);
            // Lowered by half the wider end: with widths 0.065 and 0.05 this gives 3.1 - 0.0325 =
            // 3.0675.
            var lineHeight = floorHeight - Mathf.Max(previousWidth, outerWidth) * 0.5f;
            if (inlay)
            {
                var emberHeight = floorHeight - 0.164f;
                // Ends innerWidth short of the next segment, leaving a gap between inlay strokes.
                AddMarkingQuad(painter, RingPoint(angle, emberHeight), RingPoint(nextAngle - innerWidth, emberHeight), outerWidth * 0.45f);
            }
            else
            {
                // Segments with i % 13 == 4 (4, 17, …, 95: eight of the 104) end 2 × innerWidth
                // short; all others overlap the next by 0.002 radians.
                var endAngle = nextAngle + ((i % 13) == 4 ? -innerWidth * 2f : 0.002f);
                AddMarkingQuad(painter, RingPoint(angle, lineHeight), RingPoint(endAngle, lineHeight), previousWidth, outerWidth);
                // A second, thinner ring at 0.39 of the width follows the same angles.
                AddMarkingQuad(painter, RingPoint(angle, floorHeight - 0.42f), RingPoint(endAngle, floorHeight - 0.42f), previousWidth * 0.39f, outerWidth * 0.39f);
                // Only the ash branch carries the width forward; the inlay never reads it.
                previousWidth = outerWidth;
            }
        }

        // Candle marks use no randomness: thirteen evenly spaced phases offset by 0.19 radians.
        var candleCount = 13;
        for (var i = 0; i < candleCount; i++)
        {
            var phase = Mathf.Pi * 2 * i / candleCount + 0.19f;
            var center = RingPoint(phase, floorHeight - 0.52f);
            var termination = RingPoint(phase, floorHeight - 0.93f);
            var forward = RingPoint(phase - 0.046f, floorHeight - 0.72f);
            var lower = RingPoint(phase + 0.046f, floorHeight - 0.7f);
            // The inlay draws two strokes per mark and the ash layer draws three.
            if (inlay)
            {
                AddMarkingQuad(painter, termination, center, 0.029f);
                AddMarkingQuad(painter, forward, lower, 0.032f);
            }
            else
            {
                AddMarkingQuad(painter, termination, forward, 0.034f);
                AddMarkingQuad(painter, forward, center, 0.038f);
                AddMarkingQuad(painter, lower, termination, 0.031f);
            }
        }

        return painter.Commit();

        Vector3 RingPoint(float a, float height) => new(Mathf.Cos(a), height, Mathf.Sin(a));
    }
    private void BuildRitualWorld(RitualState ritual)
    {
        // Cleared before the null check, so a null ritual leaves no stale relic, circle or marker
        // references.
        _ritualRelics.Clear();
        _ritualCircles.Clear();
        _ritualTutorialMarker = null;
        _effigyPassageMarker = null;
        _effigyPassageUntil = 0;
        if (ritual is null) return;
        // The exit is built first, then shown in its current locked or unlocked state.
        BuildManorExit(ritual.ExitPosition);
        PresentManorExit(ritual.ExitUnlocked);
        var stoneMaterial = MakeMaterial(new Color("#58483a"), 0, null, 1, 0.67f, 0.72f);
        var wallMaterial = MakeMaterial(new Color("#746051"), 0, LoadMansionSurface("damaged_plaster"), 1.3f, 0.94f);
        var floorMaterial = MakeMaterial(new Color("#776150"), 0, LoadMansionSurface("wood_floor_worn"), 1, 0.94f);
        var boneMaterial = MakeMaterial(new Color("#ac9979"), 0, null, 1, 0.88f);
        var woodMaterial = MakeMaterial(new Color("#7a3c2d"), 0, null, 1, 0.61f);
        var wickMaterial = MakeMaterial(new Color("#d38c60"), 0.65f, null, 1, 0.94f);

        var anchorPosition = RitualWorldPosition(ritual.AnchorPosition, ritual.AnchorFloor);
        // Cylinder meshes are centred on their origin, so raising by half the height (0.15 for
        // 0.3) sets the base on the floor.
        AddPrimitive(_houseRoot, new CylinderMesh { BottomRadius = 0.58f, TopRadius = 0.49f, Height = 0.3f },
            anchorPosition + Vector3.Up * 0.15f, wallMaterial);
        AddPrimitive(_houseRoot, new CylinderMesh { BottomRadius = 0.59f, TopRadius = 0.59f, Height = 0.04f },
            anchorPosition + Vector3.Up * 0.34f, stoneMaterial);
        // The primary circle is always added first as Gallery; an alternate, if present, follows
        // as Inner.
        _ritualCircles.Add(BuildRitualCircleVisual(ritual.PrimaryCircle, RitualCircleChoice.Gallery, wallMaterial, stoneMaterial));
        if (ritual.AlternateCircle is { } alternate)
            _ritualCircles.Add(BuildRitualCircleVisual(alternate, RitualCircleChoice.Inner, wallMaterial, stoneMaterial));
        foreach (var relic in ritual.Relics)
        {
            var position = RitualWorldPosition(relic.SpawnPosition, relic.SpawnFloor);
            // The pedestal spans 0 to 0.62, and the cap at 0.63 spans 0.60 to 0.66, so relicRoot
            // at 0.66 sits on the cap's top.
            AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.31f, Height = 0.62f }, position + Vector3.Up * 0.31f, wallMaterial);
            AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = 0.26f, BottomRadius = 0.26f, Height = 0.06f }, position + Vector3.Up * 0.63f, stoneMaterial);
            var relicRoot = new Node3D { Name = $"Ritual{relic.Kind}", Position = position + Vector3.Up * 0.66f };
            _houseRoot.AddChild(relicRoot);
            // Keyed by relic kind so each relic's node can be found later.
            _ritualRelics.Add(relic.Kind, relicRoot);
            // A kind with no case here gets only the pedestal and an empty root.
            switch (relic.Kind)
            {
                case RitualRelicKind.IronBell:
                    AddPrimitive(relicRoot, new CylinderMesh { TopRadius = 0.085f, BottomRadius = 0.205f, Height = 0.3f }, Vector3.Up * 0.18f, stoneMaterial);
                    AddPrimitive(relicRoot, new TorusMesh { InnerRadius = 0.1f, OuterRadius = 0.221f }, Vector3.Up * 0.045f, stoneMaterial);
                    AddPrimitive(relicRoot, LowPolySphere(0.052f), Vector3.Up * 0.025f, wickMaterial);
                    AddPrimitive(relicRoot, new TorusMesh { InnerRadius = 0.028f, OuterRadius = 0.057f }, Vector3.Up * 0.36f, stoneMaterial, rotation: new Vector3(Mathf.Pi / 2, 0, 0));
                    break;
                case RitualRelicKind.BoneEffigy:
                    AddPrimitive(relicRoot, LowPolySphere(0.15f), Vector3.Up * 0.22f, boneMaterial, new Vector3(0.82f, 0.98f, 0.83f));
                    AddPrimitive(relicRoot, new BoxMesh { Size = new Vector3(0.125f, 0.09f, 0.13f) }, new Vector3(0, 0.082f, 0.038f), boneMaterial);
                    // Builds mirrored left and right parts, with side -1 and 1 flipping X and the
                    // Z tilt.
                    foreach (var side in new[] { -1f, 1f })
                    {
                        AddPrimitive(relicRoot, LowPolySphere(0.039f), new Vector3(side * 0.057f, 0.224f, 0.102f), wallMaterial, new Vector3(0.9f, 1.35f, 0.4f));
                        AddPrimitive(relicRoot, new CapsuleMesh { Radius = 0.027f, Height = 0.36f }, new Vector3(side * 0.048f, 0.135f, -0.047f), boneMaterial, rotation: new Vector3(0.11f, 0, side * 0.57f));
                    }
                    AddPrimitive(relicRoot, new TorusMesh { InnerRadius = 0.105f, OuterRadius = 0.126f }, Vector3.Up * 0.19f, woodMaterial, rotation: new Vector3(0.06f, 0, 0.23f));
                    break;
                case RitualRelicKind.AshReliquary:
                    AddPrimitive(relicRoot, new BoxMesh { Size = new Vector3(0.31f, 0.22f, 0.27f) }, Vector3.Up * 0.14f, floorMaterial);
                    AddPrimitive(relicRoot, new BoxMesh { Size = new Vector3(0.35f, 0.065f, 0.31f) }, Vector3.Up * 0.268f, woodMaterial);
                    AddPrimitive(relicRoot, new BoxMesh { Size = new Vector3(0.046f, 0.32f, 0.035f) }, new Vector3(0, 0.165f, 0.139f), stoneMaterial);
                    AddPrimitive(relicRoot, LowPolySphere(0.054f), new Vector3(0, 0.155f, 0.163f), wickMaterial, new Vector3(1, 1, 0.5f));
                    break;
            }
        }
    }
    /// <summary>
    /// Maps the 2D X/Y position onto world X/Z and lifts it by floor × FloorHeight, so floor 0 lies
    /// at Y = 0.
    /// </summary>
    private static Vector3 RitualWorldPosition(System.Numerics.Vector2 position, int floor) => new(position.X, floor * FloorHeight, position.Y);
}
