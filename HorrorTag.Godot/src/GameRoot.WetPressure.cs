/*
 * Stages two haunting effects and builds static Victorian trim for each floor. A distant watcher
 * figure (standing, veiled or crouched) and a pair of glowing eyes are built once and then moved
 * and faded from lookTime on every call. The wet-pressure event is driven by elapsed time:
 * PresentWetPressure plays a one-shot audio beat, twists a loaded valve wheel and, from 2.55 s on,
 * animates a MultiMesh of stream and splash drops plus a ripple shader. That visual is built on
 * first need, and ResetWetPressure frees it so the next event builds a fresh one. The architecture
 * methods add skirting, crown trim, beams, columns and smoking plaster damage under _houseRoot.
 */
using System.Linq;
using Godot;
using HorrorTag.Core;
namespace HorrorTag.Godot
{
    public partial class GameRoot : Node3D
    {
        private void ShowStandingWatcher(WatcherEventState watcher, float yaw, float lookTime) {
            bool veiled = watcher.Pose == WatcherPose.Veiled;
            // The figure is rebuilt only when none exists or the veiled state has changed, because
            // the two states use different archetype meshes. Every other call reuses the cached
            // figure, head and mesh array.
            if (_watcherFigure is null || veiled != _watcherIsVeiled) {
                _watcherFigure?.Hide();
                _watcherFigure?.QueueFree();
                _watcherIsVeiled = veiled;
                _watcherFigure = BuildGroundedFigure(veiled ? HunterArchetype.Mourner : HunterArchetype.Caretaker);
                _watcherFigure.Name = "DistantWatcher";
                _watcherFigure.Scale = new Vector3(.96f, 1.19f, .92f);
                _watcherHead = _watcherFigure.GetNode<Node3D>("Head");
                // The mesh array is cached so the per-call fade in the next block does not search
                // the tree again.
                _watcherMeshes = _watcherFigure.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>().ToArray();
                foreach (var mesh in _watcherMeshes) {
                    mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                    mesh.Layers = WatcherLightLayer;
                    // The emission tweak is made on a duplicate, so it reaches only this figure's
                    // override and not the material it was copied from.
                    if (mesh.MaterialOverride is StandardMaterial3D mat) { var copy = (StandardMaterial3D)mat.Duplicate(); copy.EmissionEnabled = true; copy.Emission = new Color("#20251f"); copy.EmissionEnergyMultiplier = .085f; mesh.MaterialOverride = copy; }
                }
                // The light's cull mask matches the layer the loop just put the meshes on, so this
                // small light falls only on meshes in WatcherLightLayer.
                _watcherFigure.AddChild(new OmniLight3D { Position = new Vector3(-.27f, 1.8f, -.21f), LightColor = new Color("#8199a7"), LightEnergy = .48f, LightVolumetricFogEnergy = 0, LightCullMask = WatcherLightLayer, OmniRange = 1.35f });
                AddChild(_watcherFigure);
            }
            // emerge is written to mesh Transparency, so as it rises between 4.66 s and 5.20 s the
            // figure fades out. With reduced scare motion, motion stays 0 and every motion-scaled
            // lean, squash and tilt below holds its base value.
            float emerge = SmoothRange(lookTime, 4.66f, 5.20f), motion = _reduceScareMotion ? 0 : SmoothRange(lookTime, .25f, 2.5f);
            foreach (var mesh in _watcherMeshes) mesh.Transparency = emerge;
            bool cupboardPull = watcher.Pose == WatcherPose.Crouched;
            // This overrides the scale set at build time on every call. When crouched, height
            // grows from 0.66 at motion 0 to 0.74 at motion 1. Otherwise it is fixed at 1.05
            // veiled or 1.19 unveiled.
            _watcherFigure.Scale = cupboardPull ? new Vector3(.91f, .66f + .08f * motion, .81f)
                : new Vector3(.96f, veiled ? 1.05f : 1.19f, .92f);
            // The head tilts further as motion rises. At motion 1, X goes from -0.045 to -0.115
            // rad and Z from -0.065 to -0.225 rad.
            _watcherHead.Rotation = new Vector3(-.045f - .070f * motion, .03f, -.065f - .16f * motion);
            _watcherFigure.Position = SpatialPosition(watcher.Position, watcher.Floor);
            _watcherFigure.Rotation = new Vector3(cupboardPull ? -.15f - .06f * motion : -.03f, yaw, veiled ? .034f * motion : .018f);
            _watcherFigure.Show();
        }

        private void ShowCornerEyes(WatcherEventState watcher, System.Numerics.Vector2 cover, float yaw, float lookTime) {
            // The eyes are built once. Both spheres share _watcherEyeGlow, so one write to that
            // material dims both eyes.
            if (_watcherCornerEyes is null) {
                _watcherCornerEyes = new Node3D { Name = "EyesBehindJamb" }; // Two warm, separated iris
                // emissives and no body.
                _watcherEyeGlow = MakeMaterial(new Color("#fac170"), 3.6f, null, 1, .36f, 0);
                var eye = LowPolySphere(1);
                foreach (float side in new[] { -1f, 1f }) {
                    // The spheres sit 0.049 either side of centre and differ by ±0.005 in height.
                    // They are flattened into ovals by the scale.
                    var node = AddPrimitive(_watcherCornerEyes, eye, new Vector3(side * .049f, side * .005f, 0), _watcherEyeGlow, new Vector3(.038f, .019f, .018f));
                    node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                }
                AddChild(_watcherCornerEyes);
            }
            // Between 2.45 s and 3.15 s of lookTime the eyes slide along the cover vector, drop
            // and fade together.
            float withdraw = SmoothRange(lookTime, 2.45f, 3.15f);
            // At full withdraw the eyes have moved 57 % of the way along cover from the watcher's
            // position.
            System.Numerics.Vector2 glimpse = watcher.Position + cover * (withdraw * .57f);
            // The fade is quadratic, so the glow drops fast early. At withdraw 0.5 the energy is
            // 3.6 × 0.25 = 0.9.
            _watcherEyeGlow.EmissionEnergyMultiplier = 3.6f * (1 - withdraw) * (1 - withdraw);
            // Eye height falls from 1.51 to 1.35 as withdraw reaches 1.
            _watcherCornerEyes.Position = SpatialPosition(glimpse, watcher.Floor, 1.51f - withdraw * .16f);
            _watcherCornerEyes.Rotation = new Vector3(0, yaw, .035f);
            _watcherCornerEyes.Show();
        }

        private void PresentWetPressure(GameState state, ActorState viewer, HauntingEventState haunting, float elapsed) {
            // A headless display server returns before the cue as well, so no sound or visual is
            // produced there. The event also does nothing when the prop id matches no outlet.
            if (DisplayServer.GetName() == "headless" || WetPressureRules.FindOutlet(state.House, haunting.PropId) is not { } outlet) return;
            // The cue runs before the visibility test, so a viewer who cannot see the pulse can
            // still hear it.
            PlayWetPressureCue(state, viewer, outlet, elapsed);
            // When the pulse cannot be seen, the visual is hidden and the last wheel is reset to
            // rest rather than left mid-twist.
            if (!WetPressureRules.CanSeePulse(state, viewer, outlet)) {
                _wetPressureVisual?.Hide();
                if (_wetPressureWheel is not null) _wetPressureWheel.Rotation = Vector3.Zero;
                return;
            }
            // Only rooms with a loaded valve have a wheel to animate. The wheel found here also
            // becomes the one that reset code zeroes later.
            if (_wetPressureValves.TryGetValue(outlet.RoomId, out var loadedWheel)) {
                _wetPressureWheel = loadedWheel;
                const float pawlRebound = .13f, wheelRebound = .18f, handHit = .25f; // The stop, metal strike and committed close are small, separate beats on the loaded shut wheel.
                // Three timed rebound pulses start at 0.22 s, 0.93 s and 1.61 s. The middle one is
                // subtracted, so it turns the wheel the opposite way.
                float shut = FixtureRebound(elapsed - .22f, .45f, pawlRebound, 10f) - FixtureRebound(elapsed - .93f, .48f, wheelRebound, 12f) + FixtureRebound(elapsed - 1.61f, .59f, handHit, 9f);
                // The load twist rises to 0.28 rad between 2.55 s and 2.69 s, as the water
                // appears, and eases back between 4.2 s and 4.59 s.
                float load = .28f * SmoothRange(elapsed, 2.55f, 2.69f) * (1 - SmoothRange(elapsed, 4.2f, 4.59f));
                _wetPressureWheel.Rotation = new Vector3(0, 0, shut + load);
            }
            // Water visuals start 2.55 s into the event. Every drop and ripple time below counts
            // from that moment.
            float seenElapsed = elapsed - 2.55f;
            if (seenElapsed < 0) { _wetPressureVisual?.Hide(); return; }
            const float streamDuration = 1.65f;
            if (_wetPressureVisual is null) BuildWetPressureVisual(outlet);
            _wetPressureVisual!.Show();
            var jet = _wetPressureDrops!;
            // This orients the unit sphere's Y axis along the travel direction, then stretches it
            // to length on Y and radius on X and Z, giving an elongated drop. Callers pass
            // normalized directions, as the rotation constructor needs.
            void SetDrop(int index, Vector3 position, Vector3 directionOfTravel, float radius, float length) {
                var basis = new Basis(new Quaternion(Vector3.Up, directionOfTravel));
                jet.SetInstanceTransform(index, new Transform3D(basis * Basis.Identity.Scaled(new Vector3(radius, length, radius)), position));
            }
            // flat is the outlet direction laid on the ground plane. across is the horizontal
            // perpendicular used for wobble and side spread.
            Vector3 flat = new(outlet.Direction.X, 0, outlet.Direction.Y), across = Vector3.Up.Cross(flat);
            var source = SpatialPosition(outlet.Position, outlet.Floor, outlet.Height) + flat * .032f;
            // The target sits at 0.042, just under the ripple plane at 0.043.
            var target = SpatialPosition(outlet.SpillPosition, outlet.Floor, .042f);
            var air = target - source;
            // The drop height is at least 0.085, so even a spill level with the outlet still
            // curves down.
            float duration = streamDuration, arc = Mathf.Max(.085f, source.Y - target.Y);
            Vector3 horizontalAir = new(air.X, 0, air.Z);
            for (int id = 0; id < jet.InstanceCount; id++) {
                // Multiplying by the golden ratio fraction spreads size variation evenly over [0,
                // 1). For example, id 11 gives 6.798 % 1 ≈ 0.80.
                float sizeVariation = (id * .618034f) % 1f;
                // The first ten instances form the continuous stream. The rest are individual
                // drops and splashes.
                if (id < 10) {
                    // launch is both the instance's fraction of the way along the parabola and its
                    // spawn delay (launch × 0.38 s). Id 0 has launch 0.035 and appears after about
                    // 0.013 s; id 9 has launch 0.935 and appears after about 0.355 s.
                    float launch = (id + .35f) / 10f, age = seenElapsed - launch * .38f;
                    // Scaling to zero hides an instance without changing InstanceCount.
                    if (age < 0 || age > duration) { jet.SetInstanceTransform(id, new Transform3D(Basis.Identity.Scaled(Vector3.Zero), Vector3.Zero)); continue; }
                    // keep shrinks stream segments to half size over the last 0.35 s of the
                    // stream.
                    float keep = .5f + .5f * (1 - SmoothRange(age, duration - .35f, duration));
                    // The point follows source + horizontal·t − up·arc·t². The sideways sine
                    // wobble grows with t, so the spill end shakes most.
                    var streamPosition = source + horizontalAir * launch - Vector3.Up * (arc * launch * launch) + across * (Mathf.Sin(seenElapsed * 16 - launch * 6) * .012f * launch);
                    // This is the derivative of the parabola, so each segment points along the
                    // curve.
                    var airTravel = (horizontalAir - Vector3.Up * (arc * 2 * launch)).Normalized();
                    SetDrop(id, streamPosition, airTravel, .018f * keep, (.047f - launch * .014f) * keep);
                } else {
                    // Drop launches are spaced evenly across the stream duration. With 48
                    // instances there are 38 drops, and id 47 launches at 37/38 × 1.65 ≈ 1.61 s.
                    // Flight time ranges from about 0.334 s to about 0.43 s, depending on size.
                    float launch = (id - 10f) / (jet.InstanceCount - 10f) * duration, age = seenElapsed - launch, impact = .38f * (.88f + sizeVariation * .25f);
                    if (age < 0 || age > impact + 0.31f) { jet.SetInstanceTransform(id, new Transform3D(Basis.Identity.Scaled(Vector3.Zero), Vector3.Zero)); continue; }
                    if (age < impact) {
                        // Side drift grows to ±0.17 by the time a drop lands.
                        float travel = age / impact, side = (sizeVariation * 2 - 1) * 0.17f * travel;
                        var airPosition = source + horizontalAir * travel - Vector3.Up * (arc * travel * travel) + across * side;
                        var airTravel = (horizontalAir + across * side - Vector3.Up * (arc * 2 * travel)).Normalized();
                        SetDrop(id, airPosition, airTravel, .008f + sizeVariation * .007f, .023f + sizeVariation * .025f);
                    } else {
                        // After impact, each drop splashes outward for 0.31 seconds.
                        // Stepping by the golden angle (≈137.5°) per id fans the splashes evenly
                        // around the impact point.
                        float flow = (age - impact) / 0.31f, angle = id * 2.399963f;
                        var splashDirection = across * Mathf.Sin(angle) + flat * Mathf.Cos(angle);
                        // lift is a sine arc that peaks halfway through the splash.
                        float lift = Mathf.Sin(flow * Mathf.Pi) * (.1f + sizeVariation * .22f);
                        // At the end of the splash a drop has moved between 0.24 and 0.70 out from
                        // the target.
                        var position = target + splashDirection * flow * (.24f + sizeVariation * .46f) + Vector3.Up * lift;
                        // Splash drops shrink as they go, to 10 % of their radius and 15 % of
                        // their length at the end.
                        SetDrop(id, position, (splashDirection + Vector3.Up).Normalized(), (.009f + sizeVariation * .006f) * (1 - flow * .9f), .024f * (1 - flow * .85f));
                    }
                }
            }
            // Ripple age lags by 0.38 s, about one flight time, so rings start roughly as water
            // lands.
            _wetPressureRipple!.SetShaderParameter("age", seenElapsed - .38f);
            _wetPressureRipple.SetShaderParameter("tail", duration);
            _wetPressureRipple.SetShaderParameter("last_drip", 2.19f);
        }

        private void BuildWetPressureVisual(WetPressureOutlet outlet) {
            _wetPressureVisual = new Node3D { Name = "WetPressurePulse" }; _houseRoot.AddChild(_wetPressureVisual);
            // Alpha is lowered to 0.56 and alpha transparency is enabled, so the drops read as
            // translucent water.
            var material = MakeMaterial(new Color("#94aaa7"), 0, null, 1, .2f, .26f);
            material.MetallicSpecular = .78f;
            material.AlbedoColor = material.AlbedoColor with { A = .56f }; material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
            var basePosition = SpatialPosition(outlet.Position, outlet.Floor);
            // Cinematic quality adds detail only to splash drops, since the stream always uses ten
            // instances (82 gives 72 drops, 48 gives 38).
            _wetPressureDrops = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = new SphereMesh { Radius = 1, Height = 2, RadialSegments = 8, Rings = 4, Material = material }, InstanceCount = _graphicsQuality == GraphicsQuality.Cinematic ? 82 : 48,
                CustomAabb = new Aabb(basePosition - new Vector3(5, .4f, 5), new Vector3(10, 3.6f, 10)) };
            _wetPressureVisual.AddChild(new MultiMeshInstance3D { Name = "WaterAndSplash", Multimesh = _wetPressureDrops, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            // The shader is compiled once and reused across rebuilds. It grows a wet patch that
            // fades between tail + 0.8 and tail + 2.4. It adds a ring every quarter second until
            // tail, with a weaker trailing ring, plus one more ring at last_drip.
            _wetPressureRippleShader ??= new Shader { Code = "shader_type spatial;\nrender_mode blend_mix, depth_draw_never;\nuniform float age = -1.0;\nuniform float tail = 1.65;\nuniform float last_drip = 2.2;\nfloat ring(float phase, float radius) {\n    float front = radius - phase * 0.72;\n    return exp(-abs(front) * 45.0) * smoothstep(0.0, 0.04, phase) *\n        (1.0 - smoothstep(0.45, 1.12, phase));\n}\nvoid fragment() {\n    vec2 p = UV - 0.5;\n    float distance_from_impact = length(p * 2.1);\n    float rough_edge = sin(p.x * 48.0 + p.y * 18.0) * sin(p.y * 45.0 - p.x * 16.0);\n    float size = 0.20 + smoothstep(0.02, 1.28, age) * 0.62;\n    float wet = (1.0 - smoothstep(size - 0.12, size, distance_from_impact + rough_edge * 0.04)) *\n        smoothstep(0.0, 0.12, age) * (1.0 - smoothstep(tail + 0.8, tail + 2.4, age));\n    float waves = (ring(age - min(floor(age * 4.0) * 0.25, tail), distance_from_impact) +\n        0.7 * ring(age - min(floor(age * 4.0) * 0.25, tail) + 0.25, distance_from_impact) +\n        0.65 * ring(age - last_drip, distance_from_impact)) * step(0.0, age);\n    float boundary = 1.0 - smoothstep(0.73, 1.0, distance_from_impact);\n    ALBEDO = mix(vec3(0.037, 0.058, 0.054), vec3(0.36, 0.5, 0.48), clamp(waves, 0.0, 1.0));\n    ROUGHNESS = 0.23;\n    METALLIC = 0.28;\n    SPECULAR = 0.8;\n    ALPHA = max(wet * 0.58, waves * boundary * max(wet, 0.09) * 0.67);\n}" };
            // Render priority 1 draws the ripple after priority-0 transparent surfaces.
            _wetPressureRipple = new ShaderMaterial { Shader = _wetPressureRippleShader, RenderPriority = 1 };
            var pool = new PlaneMesh { Size = new Vector2(2.1f, 2.1f) };
            var lake = AddPrimitive(_wetPressureVisual, pool, SpatialPosition(outlet.SpillPosition, outlet.Floor, .043f), _wetPressureRipple, null, null, "SpillRipples"); lake.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }

        private void PlayWetPressureCue(GameState state, ActorState viewer, WetPressureOutlet outlet, float elapsed) {
            // This walks back to the last beat whose time is at or before elapsed, and gives -1
            // before the first beat.
            int beat = WetPressureBeats.Length - 1;
            while (beat >= 0 && elapsed < WetPressureBeats[beat]) beat--;
            // Each beat plays at most once. If a frame skips past several beats, only the latest
            // is considered.
            if (beat <= _lastHauntingBeat) return;
            _lastHauntingBeat = beat;
            // offset starts the sound partway in, keeping it in sync after frame lag.
            float offset = elapsed - WetPressureBeats[beat];
            if (offset > .22f) return; // A lag gap cannot replay the toll.
            // Beat 4, the drip, sounds from the spill point. Every other beat sounds from the
            // outlet.
            var position = beat == 4 ? outlet.SpillPosition : outlet.Position;
            // _lastHauntingBeat has already advanced, so an inaudible beat is not retried later.
            if (WetPressureRules.Hear(state, viewer, outlet, position) is not { } propagation) return;
            // Streams are created on first use and cached.
            var stream = beat switch {
                3 => _wetPressureFlow ??= HorrorAudio.WetPressureFlow(),
                4 => _wetPressureDrip ??= HorrorAudio.WetPressureDrip(),
                _ => _wetPressureKnock ??= HorrorAudio.WetPressureKnock()
            };
            // Knocks get louder with each beat. Beat 0 is -10.5 dB and beat 2 is -7.8 dB.
            float volumeDb = beat switch { 4 => -12, 3 => -5, _ => -10.5f + beat * 1.35f };
            // Knocks on a pipe fixture start at a lower pitch, 0.81 instead of 0.95, and each
            // later knock adds 0.045.
            float pitch = beat is 3 or 4 ? 1 : (outlet.Fixture == WetPressureFixture.Pipe ? .81f : .95f) + beat * .045f;
            // Propagation loss is subtracted from the base volume. The drip plays at floor height
            // 0.04 and knocks play at the outlet height.
            PlayHauntingSound(stream, propagation, SpatialPosition(position, outlet.Floor, beat == 4 ? .04f : outlet.Height), volumeDb - propagation.TotalLossDb, pitch, offset);
        }

        private void ResetWetPressure() {
            // The wheel is a loaded scene node that may already be freed, so its validity is
            // checked before it is touched.
            if (_wetPressureWheel is not null && GodotObject.IsInstanceValid(_wetPressureWheel)) _wetPressureWheel.Rotation = Vector3.Zero;
            _wetPressureWheel = null;
            if (_wetPressureVisual is not null) { _wetPressureVisual.Hide(); _wetPressureVisual.QueueFree(); }
            // Clearing these references makes the next visible pulse call BuildWetPressureVisual
            // again. The cached shader is kept.
            _wetPressureVisual = null; _wetPressureDrops = null; _wetPressureRipple = null;
        }

        private void AddVictorianArchitecture(Texture2D wood, int floor)
        {
            // Each floor's trim is offset by floor × FloorHeight.
            float y = floor * FloorHeight;
            var painted = new Color("#241914");
            var plaster = new Color("#625f55");
            var rotted = new Color("#181210");
            // The Z-facing trim runs 72 long and the X-facing trim 52, matching a 72 × 52
            // footprint inside edges at ±36.16 and ±26.16.
            foreach (float edge in new[] { -26.16f, 26.16f }) {
                AddBox($"F{floor}OuterSkirtingZ{edge}", new Vector3(0, y + 0.22f, edge), new Vector3(72f, 0.42f, 0.18f), painted, wood, 0.7f);
                AddBox($"F{floor}OuterCrownZ{edge}", new Vector3(0, y + 3.27f, edge), new Vector3(72f, 0.24f, 0.2f), painted, wood, 0.72f);
            }
            foreach (float edge in new[] { -36.16f, 36.16f }) {
                AddBox($"F{floor}OuterSkirtingX{edge}", new Vector3(edge, y + 0.22f, 0), new Vector3(0.18f, 0.42f, 52f), painted, wood, 0.7f);
                AddBox($"F{floor}OuterCrownX{edge}", new Vector3(edge, y + 3.27f, 0), new Vector3(0.2f, 0.24f, 52f), painted, wood, 0.72f);
            }
            // Skirting along each interior wall row is split around door openings, each 2.1 wide
            // (centre ± 1.05). Gaps of 0.2 or less get no box. For one door at 0, the segments are
            // -36 to -1.05 (width 34.95, centre -18.525) and 1.05 to 36.
            foreach (float row in HouseGeometry.WallRows) {
                float left = -36f;
                IReadOnlyList<float> openingCentres = HouseGeometry.GetDoorColumns(row);
                // The segment math assumes the door centres come in ascending order, because left
                // only moves forward.
                foreach (float centre in openingCentres) {
                    float openingLeft = centre - 1.05f;
                    if (openingLeft - left > 0.2f)
                        AddBox($"F{floor}InteriorSkirting{row}_{left}", new Vector3((left + openingLeft) / 2f, y + 0.18f, row - 0.31f), new Vector3(openingLeft - left, 0.32f, 0.12f), painted, wood, 0.74f);
                    left = centre + 1.05f;
                }
                AddBox($"F{floor}InteriorSkirting{row}_{left}", new Vector3((left + 36f) / 2f, y + 0.18f, row - 0.31f), new Vector3(36f - left, 0.32f, 0.12f), painted, wood, 0.74f);
            }
            foreach (float x in new[] { -30f, -18f, -6f, 6f, 18f, 30f }) {
                AddBox($"F{floor}CeilingBeam{x}", new Vector3(x, y + 3.38f, 0), new Vector3(0.28f, 0.32f, 52f), rotted, wood, 0.58f);
            }
            foreach (var column in new[] { new Vector2(-11.4f, -0.9f), new Vector2(-11.4f, 0.9f), new Vector2(11.4f, -0.9f), new Vector2(11.4f, 0.9f) }) AddVictorianColumn(column, y, wood, floor);
            // Floors 0 and 1 have fixed damage spots, and every higher floor reuses the default
            // pair. Z = ±26.14 sits just inside the outer trim.
            Vector3[] damage = floor switch {
                0 => new[] { new Vector3(-4f, 2.05f, -26.14f), new Vector3(27f, 1.2f, 26.14f) },
                1 => new[] { new Vector3(-31f, 1.6f, -26.14f), new Vector3(5f, 2.35f, 26.14f) },
                _ => new[] { new Vector3(18f, 1.3f, -26.14f), new Vector3(-16f, 2.1f, 26.14f) }
            };
            for (int i = 0; i < damage.Length; i++) {
                var damagePoint = damage[i];
                AddBox($"F{floor}DamagedPlaster{i}", new Vector3(damagePoint.X, y + damagePoint.Y, damagePoint.Z), new Vector3(2.8f, 1.25f, 0.035f), plaster);
                // -Sign(Z) points toward the house interior, so the lath sits 0.03 in front of the
                // plaster. The smoke origin is 0.18 further in and 0.18 lower.
                AddBox($"F{floor}ExposedLath{i}", new Vector3(damagePoint.X, y + damagePoint.Y, damagePoint.Z - Mathf.Sign(damagePoint.Z) * 0.03f), new Vector3(2.15f, 0.1f, 0.045f), rotted, wood, 0.65f);
                AddWallCrackSmoke(new Vector3(damagePoint.X, y + damagePoint.Y - 0.18f, damagePoint.Z - Mathf.Sign(damagePoint.Z) * 0.18f), -Mathf.Sign(damagePoint.Z), floor, i);
            }
        }

        /// <summary>
        /// Each call adds one particle emitter for one damaged-wall spot.
        /// </summary>
        private void AddWallCrackSmoke(Vector3 position, float inwardDirection, int floor, int index)
        {
            // Smoke is attached to the damaged-wall anchors.
            var rasterSmoke = new StandardMaterial3D {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
                VertexColorUseAsAlbedo = true,
                AlbedoColor = new Color(1, 1, 1, 1),
            };
            // Billboarded unshaded quads take their tint from vertex colour, so the colour ramp
            // below sets each puff's colour and alpha.
            var wallSmokeMesh = new QuadMesh { Size = new Vector2(0.48f, 0.48f), Material = rasterSmoke };
            // Alpha rises from 0 to 0.13 by 18 % of a particle's life and fades to 0 by the end,
            // so puffs never pop in or out.
            var wallSmokeColour = new Gradient {
                Offsets = new[] { 0f, 0.18f, 0.72f, 1f },
                Colors = new[] {
                    new Color(0.48f, 0.52f, 0.50f, 0.00f),
                    new Color(0.48f, 0.52f, 0.50f, 0.13f),
                    new Color(0.30f, 0.34f, 0.33f, 0.07f),
                    new Color(0.22f, 0.25f, 0.24f, 0.00f),
                },
            };
            // The emission box is 1.72 wide, 0.32 tall and 0.08 deep along the wall. Direction Z
            // carries puffs into the room, and the slight upward gravity makes them drift up
            // slowly.
            var wallSmoke = new CpuParticles3D {
                Name = $"F{floor}WallCrackSmoke{index}", Position = position, Amount = 16, Lifetime = 5.8f,
                LifetimeRandomness = 0.42f, Randomness = 0.72f,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box, EmissionBoxExtents = new Vector3(0.86f, 0.16f, 0.04f),
                Direction = new Vector3(0.08f, 0.24f, inwardDirection), Spread = 34, Gravity = new Vector3(0, 0.025f, 0),
                InitialVelocityMin = 0.08f, InitialVelocityMax = 0.34f, AngularVelocityMin = -12, AngularVelocityMax = 12,
                ScaleAmountMin = 0.35f, ScaleAmountMax = 1.15f, ColorRamp = wallSmokeColour, Mesh = wallSmokeMesh,
                VisibilityAabb = new Aabb(new Vector3(-2.2f, -1.2f, -2.2f), new Vector3(4.4f, 3.5f, 4.4f)),
            };
            _houseRoot.AddChild(wallSmoke);
        }

        /// <summary>
        /// The Vector2's Y becomes the world Z coordinate.
        /// </summary>
        private void AddVictorianColumn(Vector2 position, float baseY, Texture2D wood, int floor)
        {
            var material = MakeMaterial(new Color("#201612"), 0, wood, 0.72f, 0.94f);
            // The shaft spans 0.13 to 3.03 above the base, so it overlaps the 0.2-tall foot and
            // the capital rather than leaving gaps.
            AddPrimitive(_houseRoot,
                new CylinderMesh { TopRadius = 0.27f, BottomRadius = 0.34f, Height = 2.9f, RadialSegments = 8 },
                new Vector3(position.X, baseY + 1.58f, position.Y), material);
            // The capital is wider at the top (0.48) than the bottom (0.38) and spans 2.97 to
            // 3.19.
            AddPrimitive(_houseRoot,
                new CylinderMesh { TopRadius = 0.48f, BottomRadius = 0.38f, Height = 0.22f, RadialSegments = 8 },
                new Vector3(position.X, baseY + 3.08f, position.Y), material);
            AddBox($"F{floor}ColumnFoot{position.X}_{position.Y}", new Vector3(position.X, baseY + 0.1f, position.Y),
                new Vector3(0.72f, 0.2f, 0.72f), new Color("#17100e"), wood, 0.7f);
        }
    }
}
