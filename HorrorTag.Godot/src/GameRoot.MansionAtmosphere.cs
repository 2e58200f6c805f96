/*
 * Builds the mansion's decorative props (room water patches, attic rafters and a hanging chain,
 * servants' laundry, and route-hazard fixtures with their bypass signs) under _houseRoot, then
 * animates water, laundry and chains every frame. The Add methods register their pieces in
 * _roomWater, _hangingLaundry and _atticChains, which UpdateMansionReactions reads.
 * Actor-triggered reactions are checked only on the first frame after a simulation tick, by
 * comparing each actor with the _lastRoomPositions snapshot taken on the previous tick. Shaders
 * and the two route materials are created lazily once and shared. Each water patch and laundry
 * piece gets its own material because their uniforms differ per room.
 */
using System.Linq;
using HorrorTag.Core;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private void AddRoomWater(HouseStyle style, MansionRoom room)
    {
        var halfExtents = AcousticRules.WaterPatchHalfExtents(style, room);
        var size = halfExtents * 2f;
        // A zero size means the style and room produce no water, so nothing is compiled, created
        // or registered.
        if (size == System.Numerics.Vector2.Zero) return;
        var center = SpatialPosition(room.Center, room.Floor);
        // One shader serves every patch. A ripple ring moves outward at 1.7 units per second, and
        // its strength falls linearly to zero at age 1.85. The default age of 99 therefore draws
        // no ring until a ripple is set.
        _waterShader ??= new Shader { Code = """
shader_type spatial;
uniform vec2 ripple_origin;
uniform float ripple_age = 99.0;
uniform bool shallow_patch = false;
uniform bool marked_water = false;
uniform vec2 patch_size = vec2(1.0);
varying vec2 floor_position;
void vertex() {
    floor_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xz;
}
void fragment() {
    vec2 source = floor_position - ripple_origin;
    float distance_from_step = length(source);
    float front = distance_from_step - ripple_age * 1.7;
    float spread = max(0.0, 1.0 - ripple_age / 1.85);
    float ring = sin(front * 23.0) * exp(-abs(front) * 6.0) * spread;
    vec2 slope = source / max(distance_from_step, 0.02) * ring * 0.26;
    slope += vec2(sin(floor_position.x * 2.1 + TIME * 1.6), cos(floor_position.y * 1.9 - TIME)) * 0.016;
    NORMAL_MAP = vec3(vec2(0.5) + slope, 1.0);
    vec3 tint = shallow_patch ? vec3(0.064, 0.087, 0.077) : vec3(0.023, 0.047, 0.048);
    float edge = min(min(UV.x, UV.y), min(1.0 - UV.x, 1.0 - UV.y));
    edge += 0.012 * sin(floor_position.x * 6.3 + floor_position.y * 7.4) +
        0.009 * cos(floor_position.x * 13.2 - floor_position.y * 9.8);
    ALBEDO = tint + abs(ring) * vec3(0.013, 0.025, 0.029);
    if (marked_water) {
        vec2 margin = min(UV, 1.0 - UV) * patch_size;
        float bank = min(margin.x, margin.y);
        float chop = sin(floor_position.y * 6.1 + floor_position.x * 0.65 + TIME * 0.9);
        float cross_wave = sin(floor_position.y * 8.7 - floor_position.x * 0.48 - TIME * 0.61);
        float glint = smoothstep(0.35, 0.93, chop * cross_wave);
        float silt = 1.0 - smoothstep(0.08, 0.30, bank);
        ALBEDO = mix(vec3(0.042, 0.094, 0.106), vec3(0.100, 0.143, 0.141), silt)
            + abs(ring) * vec3(0.013, 0.025, 0.029);
        EMISSION = vec3(0.003, 0.010, 0.014) + glint * vec3(0.006, 0.016, 0.019)
            + silt * vec3(0.007, 0.010, 0.009);
    }
    ROUGHNESS = 0.19;
    METALLIC = 0.28;
    SPECULAR = 0.66;
    ALPHA = mix(0.13, shallow_patch ? 0.67 : 0.96, smoothstep(0.003, 0.07, edge));
}
""" };
        var material = new ShaderMaterial { Shader = _waterShader };
        // Every room except the chapel is treated as a shallow patch, with a lighter tint and 0.67
        // opacity. The chapel gets the darker tint and 0.96 opacity.
        material.SetShaderParameter("shallow_patch", room.Kind != MansionRoomKind.Chapel);
        // Marked water replaces the albedo with a silty bank near the edges and adds faint
        // animated glints. It applies to the chapel in any style, and to every room of a flooded
        // estate.
        material.SetShaderParameter("marked_water",
            room.Kind == MansionRoomKind.Chapel || style == HouseStyle.FloodedEstate);
        // The size lets the shader turn UV edge distance into world units. On a 4 by 2 patch, UV.x
        // 0.05 gives a 0.2 margin, which falls inside the 0.08 to 0.30 band where the silt fades
        // out.
        material.SetShaderParameter("patch_size", new Vector2(size.X, size.Y));
        // The quad is rotated minus 90 degrees about X to lie flat, and sits 0.036 above the
        // room's floor position.
        var water = AddPrimitive(_houseRoot, new QuadMesh { Size = new Vector2(size.X, size.Y) },
            center + Vector3.Up * 0.036f, material,
            null, new Vector3(-Mathf.Pi * 0.5f, 0f, 0f));
        water.Name = $"Water{room.Id}";
        water.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Registering the patch lets UpdateMansionReactions hide it when the house is drained and
        // drive its ripples.
        _roomWater.Add(new RoomWater(room, material, water));
    }

    private void AddAtticRafters(MansionRoom room, Texture2D wood)
    {
        var center = SpatialPosition(room.Center, room.Floor);
        var material = MakeMaterial(new Color("#42332b"), 0f, wood, 1.3f, 0.94f);
        var span = room.Size.X / 2f;
        var beamMesh = new BoxMesh { Size = new Vector3(room.Size.X - 0.28f, 0.2f, 0.17f) };
        var hangerMesh = new BoxMesh { Size = new Vector3(span, 0.15f, 0.14f) };
        // There are three beams across the room's depth. For a room 10 deep they sit at z -2.8, 0
        // and 2.8, each 2.78 up and 0.28 shorter than the room width.
        foreach (var z in new[] { -room.Size.Y * 0.28f, 0f, room.Size.Y * 0.28f })
        {
            AddPrimitive(_houseRoot, beamMesh, center + new Vector3(0f, 2.78f, z), material);
            // Each beam gets a pair of hangers, each half the room width long. They are centred at
            // plus and minus 0.49 of the half-width and tilted 0.15 rad in opposite directions.
            foreach (var side in new[] { -1f, 1f })
                AddPrimitive(_houseRoot, hangerMesh,
                    center + new Vector3(side * span * 0.49f, 3.14f, z), material,
                    null, new Vector3(0f, 0f, -side * 0.15f));
        }
        // The chain hangs just below the beams, offset 0.31 of the half-width along X.
        AddAtticChain(room.Floor, center + new Vector3(span * 0.31f, 2.72f, 0f));
    }

    private void AddAtticChain(int floor, Vector3 origin)
    {
        var mesh = new TorusMesh { InnerRadius = 0.028f, OuterRadius = 0.069f,
            Rings = 10, RingSegments = 6 };
        mesh.Material = MakeMaterial(new Color("#3c3831"), 0f, null, 1f, 0.52f,
            0.74f);
        // Nine torus links share one MultiMesh, and each alternate link is turned 90 degrees so
        // neighbours interlock. The links are spaced 0.091 apart, so the last sits 0.04 + 8 ×
        // 0.091 = 0.768 below the pivot.
        var links = new MultiMesh { Mesh = mesh, TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            InstanceCount = 9 };
        for (var i = 0; i < links.InstanceCount; i++)
        {
            var basis = Basis.FromEuler(new Vector3(Mathf.Pi * 0.5f, i % 2 * Mathf.Pi * 0.5f, 0f),
                EulerOrder.Yxz);
            links.SetInstanceTransform(i, new Transform3D(basis, Vector3.Down * (0.04f + i * 0.091f)));
        }
        // The links sit under a pivot at the origin, so rotating the pivot in
        // UpdateMansionReactions swings the whole chain from its top.
        var pivot = new Node3D { Name = "AtticChain", Position = origin };
        pivot.AddChild(new MultiMeshInstance3D { Multimesh = links });
        _houseRoot.AddChild(pivot);
        _atticChains.Add(new HangingChain(floor, origin, pivot));
    }

    private void AddServantsLaundry(MansionRoom room, float wallZ, Texture2D wood)
    {
        // The vertex shader scales displacement by UV.y squared, so the UV.y 0 row stays still and
        // the opposite edge moves most. Wave amplitude is 0.028 plus 0.17 times draft. At a draft
        // of 0.9 that gives 0.181.
        _laundryShader ??= new Shader { Code = """
shader_type spatial;
render_mode cull_disabled;
uniform sampler2D linen : source_color, filter_linear_mipmap_anisotropic;
uniform float draft;
void vertex() {
    float free_edge = UV.y * UV.y;
    float folds = sin(UV.x * 33.0) * 0.035;
    float wave = sin(TIME * 2.7 - UV.y * 3.1 + UV.x * 4.0) * (0.028 + draft * 0.17);
    VERTEX.z += folds + free_edge * wave;
    VERTEX.x += free_edge * draft * 0.07 * sin(TIME * 2.3 + UV.x);
}
void fragment() {
    ALBEDO = texture(linen, UV).rgb * vec3(0.49, 0.43, 0.33);
    ROUGHNESS = 0.98;
}
""" };
        var material = new ShaderMaterial { Shader = _laundryShader };
        material.SetShaderParameter("linen", LoadMansionSurface("rough_linen"));
        // The hang point moves 1.05 from wallZ, opposite the sign of the room centre's Y. A room
        // centred at Y 0 gets sign 0 and hangs right on wallZ.
        var direction = Mathf.Sign(room.Center.Y);
        var hang = new Vector3(room.Center.X + room.Size.X * 0.28f,
            room.Floor * FloorHeight + 1.83f, wallZ - direction * 1.05f);
        // The subdivisions give the vertex shader 16 by 8 cells to bend. An unsubdivided plane
        // would have only its four corners to move.
        var mesh = new PlaneMesh { Size = new Vector2(1.65f, 1.68f),
            Orientation = PlaneMesh.OrientationEnum.Z,
            SubdivideWidth = 16, SubdivideDepth = 8 };
        AddPrimitive(_houseRoot, mesh, hang, material);
        // The cloth is 1.68 tall, so its top edge is 0.84 above the hang point. The rail at 0.85
        // above sits just over it.
        AddBox($"LaundryRail{room.Id}", hang + Vector3.Up * 0.85f,
            new Vector3(2.2f, 0.07f, 0.085f), new Color("#3e2e22"), wood, 0.9f);
        _hangingLaundry.Add(new Laundry(room, hang, material));
    }

    private void UpdateMansionReactions(float delta)
    {
        // The && operators bind tighter than ||, so this returns when there is no simulation, or
        // when all three lists are empty.
        if (_simulation is null || _roomWater.Count == 0
            && _hangingLaundry.Count == 0 && _atticChains.Count == 0) return;
        var state = _simulation.State;
        // This is true on one frame per simulation tick. Triggers are tested only then, while
        // decay and shader updates run every frame.
        var acousticsTick = _reactiveRoomTick != state.Tick;
        // The gust decays by a factor of e^(-1.6) per second but never drops below the latest
        // window flash. From 1.0 with no flash, it is about 0.2 after one second.
        _windGust = Mathf.Max(_lastWindowFlash, _windGust * Mathf.Exp(-delta * 1.6f));

        foreach (var pool in _roomWater)
        {
            // Draining hides every pool, and hidden pools skip all ripple work.
            pool.Mesh.Visible = !state.House.WaterDrained;
            if (!pool.Mesh.Visible) continue;
            // A new ripple may start only once the current one is older than 0.4 s, that is, under
            // 1.45 of 1.85 remaining. An actor wading on consecutive ticks therefore doesn't
            // restart the ring every tick.
            if (acousticsTick && pool.RipplesRemaining < 1.45f)
            {
                // The first match is taken. It must be on this floor, not hidden, not above the
                // ground, standing in this room's water, and moving between ticks.
                var actor = state.Actors.Values.FirstOrDefault(actor => actor.Floor == pool.Room.Floor
                    && actor.HiddenSpotId is null && actor.VerticalPosition <= 0f
                    && AcousticRules.IsInWater(state.House.Style, pool.Room, actor.Position)
                    && ReactsToTravel(actor));
                if (actor is not null)
                {
                    pool.Material.SetShaderParameter("ripple_origin",
                        new Vector2(actor.Position.X, actor.Position.Y));
                    // Resetting to 1.85 makes the uniform age start at 0 and end at 1.85, which is
                    // exactly where the shader's ring fades to nothing.
                    pool.RipplesRemaining = 1.85f;
                }
            }
            // A finished ripple keeps its last written age of 1.85, which renders no ring, so no
            // further uniform writes are needed.
            if (pool.RipplesRemaining <= 0f) continue;
            pool.RipplesRemaining = Mathf.Max(0f, pool.RipplesRemaining - delta);
            pool.Material.SetShaderParameter("ripple_age", 1.85f - pool.RipplesRemaining);
        }

        foreach (var linen in _hangingLaundry)
        {
            // Any unhidden actor on the same floor within 1.8 units who moved since the last tick
            // sets the cloth swaying.
            if (acousticsTick && state.Actors.Values.Any(actor => actor.Floor == linen.Room.Floor
                && actor.HiddenSpotId is null
                && System.Numerics.Vector2.DistanceSquared(linen.Center, actor.Position) < 1.8f * 1.8f
                && ReactsToTravel(actor)))
                linen.Sway = 0.9f;
            linen.Sway *= Mathf.Exp(-delta * 2.1f);
            // The draft is the stronger of the actor sway and 64% of the wind gust. The uniform is
            // written only when it changes by at least 0.004, which skips near-identical writes as
            // the value decays.
            var draft = Mathf.Max(linen.Sway, _windGust * 0.64f);
            if (Mathf.Abs(draft - linen.DisplayedDraft) >= 0.004f)
            {
                linen.DisplayedDraft = draft;
                linen.Material.SetShaderParameter("draft", draft);
            }
        }

        // Every chain reads the same engine clock, so chains on different floors swing in phase.
        var seconds = (float)(Time.GetTicksMsec() * 0.001);
        foreach (var chain in _atticChains)
        {
            // Only Haunted-team actors within 2.8 units on the chain's floor start it swaying.
            if (acousticsTick && state.Actors.Values.Any(actor => actor.Team == Team.Haunted
                && actor.Floor == chain.Floor
                && System.Numerics.Vector2.DistanceSquared(chain.Position, actor.Position) < 2.8f * 2.8f
                && ReactsToTravel(actor)))
                chain.Sway = 0.93f;
            chain.Sway *= Mathf.Exp(-delta * 1.9f);
            var displayed = Mathf.Max(chain.Sway, _windGust * 0.62f);
            // The chain tilts about X and Z at different frequencies, so its path is not a
            // straight arc. The peak tilt is 0.29 rad times the displayed sway.
            chain.Pivot.Rotation = new Vector3(
                Mathf.Sin(seconds * 4.6f) * displayed * 0.29f, 0f,
                Mathf.Cos(seconds * 3.8f) * displayed * 0.17f);
        }
        // The snapshot is taken after the reactions and only on tick frames. ReactsToTravel
        // therefore compares positions one tick apart, and clearing first drops actors that no
        // longer exist.
        if (!acousticsTick) return;
        _reactiveRoomTick = state.Tick;
        _lastRoomPositions.Clear();
        foreach (var actor in state.Actors.Values)
            _lastRoomPositions[actor.Id] = (actor.Floor, actor.Position);
    }

    /// <summary>
    /// An actor counts as moving if the snapshot has them on the same floor and the squared
    /// distance lies in [0.0012, 1), about 0.035 to 1 unit. Changing floor, jumping a unit or more,
    /// or being absent from the snapshot does not count.
    /// </summary>
    private bool ReactsToTravel(ActorState actor) =>
        _lastRoomPositions.TryGetValue(actor.Id, out var before)
        && before.Floor == actor.Floor
        && System.Numerics.Vector2.DistanceSquared(before.Position, actor.Position) is >= 0.0012f and < 1f;

    private void BuildRoomRoutes(HouseState house)
    {
        // Each route room gets one fixture node, keyed by RoomId.
        _roomRouteFixtures.Clear();
        var material = MakeMaterial(new Color("#3d3e3b"), 0f, roughness: 0.74f, metallic: 0.26f);
        var bell = MakeMaterial(new Color("#a17c4e"), 0f, roughness: 0.6f, metallic: 0.34f);
        foreach (var route in RoomRouteRules.ForHouse(house))
        {
            var position = SpatialPosition(route.Position, route.Floor);
            var fixture = new Node3D { Name = $"{route.Hazard}{route.RoomId}", Position = position };
            _houseRoot.AddChild(fixture);
            _roomRouteFixtures.Add(route.RoomId, fixture);
            switch (route.Hazard)
            {
                case RoomRouteHazard.LoosePans:
                    // Three pans have radii 0.185, 0.208 and 0.231 and are spaced 0.47 apart in X.
                    // Pans 0 and 2 sit higher (0.072) and further back (z -0.15) than pan 1
                    // (0.051, z 0.16). Only the first pan's body uses the brass material.
                    for (var i = 0; i < 3; i++)
                    {
                        var radius = 0.185f + i * 0.023f;
                        var stand = new Node3D { Position = new Vector3((i - 1) * 0.47f,
                            0.051f + (1 - i % 2) * 0.021f, i % 2 * 0.31f - 0.15f),
                            Rotation = new Vector3(0f, (i - 1) * 1.2f, (i - 1) * 0.22f) };
                        fixture.AddChild(stand);
                        AddPrimitive(stand, new CylinderMesh { TopRadius = radius,
                            BottomRadius = radius - 0.034f, Height = 0.033f,
                            RadialSegments = 20 }, Vector3.Zero, i == 0 ? bell : material);
                        AddPrimitive(stand, new TorusMesh { InnerRadius = radius - 0.025f,
                            OuterRadius = radius + 0.009f, Rings = 20, RingSegments = 8 },
                            Vector3.Up * 0.031f, bell);
                        // Each pan has a handle reaching 0.09 beyond the rim and a small hanging
                        // ring 0.197 beyond it.
                        AddPrimitive(stand, new BoxMesh { Size = new Vector3(0.045f, 0.027f, 0.221f) },
                            Vector3.Back * (radius + 0.09f) + Vector3.Up * 0.029f, material);
                        AddPrimitive(stand, new TorusMesh { InnerRadius = 0.022f, OuterRadius = 0.035f },
                            Vector3.Back * (radius + 0.197f) + Vector3.Up * 0.029f, bell);
                    }
                    break;
                case RoomRouteHazard.GarageChain:
                    AddPrimitive(fixture, new CylinderMesh { TopRadius = 0.22f, BottomRadius = 0.14f,
                        Height = 0.08f }, new Vector3(0.24f, 3.45f, 0.05f), material,
                        null, null, "CeremonialBell");
                    // Seven links descend 0.119 apart from 3.41, the last at about 2.70, each
                    // turned 90 degrees from its neighbour and flattened by the scale.
                    for (var i = 0; i < 7; i++)
                        AddPrimitive(fixture, new TorusMesh { InnerRadius = 0.037f, OuterRadius = 0.079f,
                            RingSegments = 9, Rings = 10 },
                            new Vector3(0.24f, 3.41f - i * 0.119f, 0.05f), material,
                            new Vector3(0.74f, 1f, 1.4f),
                            new Vector3(Mathf.Pi * 0.5f, i % 2 * Mathf.Pi * 0.5f, 0f));
                    AddPrimitive(fixture, new TorusMesh { InnerRadius = 0.066f, OuterRadius = 0.113f },
                        new Vector3(0.24f, 1.59f, 0.05f), bell, null,
                        Vector3.Right * Mathf.Pi * 0.5f);
                    break;
                case RoomRouteHazard.SteamJet:
                    // Rolling the pipe a quarter turn about Z lays it horizontal along X. The
                    // brass collar and nozzle sit at x 0.26.
                    AddPrimitive(fixture, new CylinderMesh { TopRadius = 0.064f, BottomRadius = 0.064f,
                        Height = 1.38f, RadialSegments = 12 }, new Vector3(0f, 0.12f, -0.34f),
                        material, null, Vector3.Back * Mathf.Pi * 0.5f);
                    AddPrimitive(fixture, new TorusMesh { InnerRadius = 0.078f, OuterRadius = 0.105f },
                        new Vector3(0.26f, 0.12f, -0.34f), bell, null, Vector3.Back * Mathf.Pi * 0.5f);
                    AddPrimitive(fixture, new CylinderMesh { TopRadius = 0.023f, BottomRadius = 0.049f,
                        Height = 0.098f }, new Vector3(0.26f, 0.21f, -0.34f), bell);
                    AddRouteSteam(fixture);
                    break;
                case RoomRouteHazard.DeepWater:
                    AddRouteWater(fixture, route.Radius);
                    break;
            }
            // A route without a bypass gets no signs.
            if (route.Bypass is not { } bypass) continue;
            var outward = new Vector3(bypass.Normal.X, 0f, bypass.Normal.Y);
            var doorway = SpatialPosition(bypass.Position, bypass.Floor);
            // The two signs sit 0.318 to either side of the doorway along its normal, each facing
            // away from the doorway, 1.58 up.
            foreach (var side in new[] { -1f, 1f })
                AddPaintedWayfinding($"ServiceBypass{route.RoomId}_{side}", "SERVICE BYPASS",
                    doorway + outward * (side * 0.318f) + Vector3.Up * 1.58f,
                    outward * side, 0.88f, 549 + route.RoomId);
        }
    }

    private void AddRouteSteam(Node3D fixture)
    {
        // One material is shared by every steam fixture. Alpha fades as the plume rises and pulses
        // along it, and the core widens with height while twisting.
        _routeSteamMaterial ??= new ShaderMaterial { Shader = new Shader { Code = """
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;
void fragment() {
    float rise = 1.0 - UV.y;
    float twist = 0.16 * sin(rise * 9.0 - TIME * 2.4) * rise;
    float core = 1.0 - smoothstep(0.02, 0.064 + rise * 0.30, abs(UV.x - 0.5 - twist));
    float pulse = 0.64 + 0.22 * sin(rise * 31.0 - TIME * 7.0) +
        0.14 * sin(rise * 19.0 - TIME * 4.0);
    ALBEDO = vec3(0.50, 0.57, 0.55);
    ALPHA = core * pulse * (1.0 - smoothstep(0.26, 1.0, rise)) * 0.28;
}
""" } };
        var mesh = new QuadMesh { Size = new Vector2(0.49f, 0.78f) };
        // Two quads at 0 and 90 degrees cross each other, so the vapour has width from any viewing
        // angle. They are culled beyond 9 units.
        foreach (var angle in new[] { 0f, Mathf.Pi * 0.5f })
        {
            var crossed = AddPrimitive(fixture, mesh, new Vector3(0.26f, 0.63f, -0.34f),
                _routeSteamMaterial, null, Vector3.Up * angle, name: "PipeVapor");
            crossed.VisibilityRangeEnd = 9f;
            crossed.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        }
    }

    private void AddRouteWater(Node3D fixture, float radius)
    {
        // One material is shared by every deep-water hazard. Its edge is a wobbly circle in UV
        // space, and alpha falls to zero between 0.77 and 0.98 of the half-size, so the square
        // plane's corners are invisible.
        _routeWaterMaterial ??= new ShaderMaterial { Shader = new Shader { Code = """
shader_type spatial;
render_mode depth_draw_never, shadows_disabled;
void fragment() {
    vec2 local = UV * 2.0 - 1.0;
    float boundary = length(local) + 0.054 * sin(local.x * 12.0 + local.y * 8.0)
        + 0.041 * cos(local.x * 6.0 - local.y * 13.0);
    vec2 wave = vec2(sin(local.x * 8.0 + local.y * 3.0 + TIME * 1.1),
        cos(local.y * 12.0 - local.x * 6.0 - TIME * 0.9));
    NORMAL_MAP = vec3(vec2(0.5) + wave * 0.043, 1.0);
    ALBEDO = mix(vec3(0.028, 0.047, 0.048), vec3(0.061, 0.083, 0.073),
        smoothstep(0.58, 0.91, boundary));
    ROUGHNESS = 0.18;
    METALLIC = 0.23;
    ALPHA = 0.85 * (1.0 - smoothstep(0.77, 0.98, boundary));
}
""" } };
        // The plane's side is twice the route radius, so a radius of 1.5 gives a 3 by 3 plane. It
        // is raised 0.052 above the fixture.
        AddPrimitive(fixture, new PlaneMesh { Size = Vector2.One * (radius * 2f) },
            Vector3.Up * 0.052f, _routeWaterMaterial, name: "DeepWaterSurface").CastShadow
            = GeometryInstance3D.ShadowCastingSetting.Off;
    }
}
