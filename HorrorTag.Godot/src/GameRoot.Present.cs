/*
 * Builds and updates observatory and outbuilding set dressing for GameRoot: wall finishes with
 * tilted task spotlights in observatory rooms, gantry decks and railings, a signal lens, a night
 * sky and fog, a world-space ground shader, and cabin roofs, gables, porch lanterns and a yard
 * gate. PrepareOutbuildings runs first on a house. It sets the _presentOutbuildings and
 * _presentCaseYards flags and the starting _outbuildingMist value, and it clears
 * _outbuildingHatchHinge. PresentOutbuildings and PresentObservatoryExits then run each frame with
 * a delta. They read those fields and the cached signal materials that BuildObservatoryExterior
 * creates, and they swap fog values, the lens material and the hatch rotation.
 */
using System;
using System.Linq;
using HorrorTag.Core;
using Godot;
using Environment = Godot.Environment;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    bool AddObservatoryRoomFinish(MansionRoom room, float wallZ)
    {
        // Returns false only for room kinds this method does not handle, so the caller can fall
        // back to other finishes. The dome gallery is claimed but given no finish here.
        if (room.Kind != MansionRoomKind.InstrumentWorkshop && room.Kind != MansionRoomKind.ChartArchive &&
            room.Kind != MansionRoomKind.DomeGallery && room.Kind != MansionRoomKind.Darkroom)
            return false;
        if (room.Kind == MansionRoomKind.DomeGallery)
            return true;
        // face is +1 when the room centre lies at negative Y and -1 otherwise, and every offset
        // taken from wallZ below is multiplied by it. For example, a room centred at Y = -3 puts
        // its slats 0.108 toward +Z of the wall plane.
        float face = room.Center.Y < 0 ? 1f : -1f;
        // The window anchor sits 24% of the room width left of centre and 1.96 above the room's
        // floor. The shuttered window and the wall chart both hang from it.
        Vector3 window = new(room.Center.X - room.Size.X * 0.24f,
            room.Floor * FloorHeight + 1.96f, wallZ);
        if (room.Kind == MansionRoomKind.Darkroom)
        {
            var porcelain = LoadMansionSurface("damaged_plaster");
            AddTiledBox("DarkroomPorcelain", SpatialPosition(room.Center, room.Floor, 0.014f),
                new Vector3(room.Size.X - 0.45f, 0.024f, room.Size.Y - 0.45f),
                new Color("#6f7371"), porcelain, 1.4f);
            AddBox("LightSealedWindow", window,
                new Vector3(1.72f, 1.49f, 0.19f),
                new Color("#302c2b"), texture: null, roughness: 1f);
            // Seven slats at a 0.195 pitch, from slat = -3 to 3, span ±0.585 around the window
            // centre. Each slat is 0.16 tall, so a 0.035 gap is left between neighbours.
            for (int slat = -3; slat <= 3; slat++)
                AddBox("BlackoutSlat", window + new Vector3(0,
                    slat * 0.195f, face * 0.108f), new Vector3(1.58f, 0.16f, 0.06f),
                    new Color("#433b35"), texture: null, roughness: 1f);
            // The safelight sits on the opposite side of the room centre from the window, 22% of
            // the width to the right and 2.76 above the floor, pushed 0.2 off the wall.
            var safeLight = new Vector3(room.Center.X + room.Size.X * 0.22f,
                room.Floor * FloorHeight + 2.76f, wallZ + face * 0.2f);
            AddBox("DarkroomSafelightHousing", safeLight,
                new Vector3(0.44f, 0.21f, 0.29f), new Color("#33302e"),
                texture: null, roughness: 1f);
            // A thin lens panel sits 0.15 further out than the housing centre, so it shows on the
            // housing's front.
            AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(0.37f,
                0.13f, 0.04f) }, safeLight + new Vector3(0, 0, face * 0.15f),
                MakeMaterial(new Color("#b24f40"), 0.5f, null, 1f, 0.94f));
            // The light source is dropped 0.08 below the housing and 0.21 out from it, so the cone
            // starts just in front of the lens.
            AddObservatoryTaskPool(safeLight + new Vector3(0, -0.08f, face * 0.21f),
                face, new Color("#ec564d"), 1.28f, 6.8f);
            return true;
        }
        // Only the colour of the chart paper differs between the instrument workshop and the chart
        // archive; the geometry is shared.
        var chartColor = room.Kind == MansionRoomKind.InstrumentWorkshop
            ? new Color("#646357") : new Color("#545747");
        AddBox("ObservatoryWallChartBacking", window, new Vector3(1.46f, 1.11f, 0.18f),
            new Color("#3d342a"));
        AddBox("ObservatoryWallChart", window + Vector3.Back * (face * 0.101f),
            new Vector3(1.33f, 0.97f, 0.036f), chartColor,
            LoadMansionSurface("rough_linen"), 0.8f);
        // The chart lamp hangs 0.79 above the window centre, near the top of the 1.11-tall
        // backing, and 0.19 off the wall.
        var chartLight = window + new Vector3(0, 0.79f, face * 0.19f);
        AddBox("ObservatoryChartLight", chartLight, new Vector3(0.62f,
            0.11f, 0.27f), new Color("#64513c"), texture: null, roughness: 1f);
        AddObservatoryTaskPool(chartLight + new Vector3(0, -0.105f, face * 0.15f),
            face, new Color("#d9b286"), 1.52f, 7.5f);
        // Rods are placed in this node's local space, so the chart lines keep to the chart face's
        // offset from the wall.
        var chartFace = new Node3D { Name = "ObservatoryChartFace",
            Position = window + Vector3.Back * (face * 0.13f) };
        _houseRoot.AddChild(chartFace);
        var mark = MakeMaterial(new Color("#272c2a"), 0, null, 1f, 0.91f);
        // Six horizontal rules run from y = -0.35 to y = 0.35 in steps of 0.14, each 1.14 wide.
        for (int row = 0; row < 6; row++)
            AddObservatoryRod(chartFace, new Vector3(-0.57f, row * 0.14f - 0.35f, 0),
                new Vector3(0.57f, row * 0.14f - 0.35f, 0), 0.003f, mark, 4);
        // These five points form a four-segment profile line drawn over the ruled grid.
        var roof = new[] { new Vector3(-0.45f, -0.26f, 0), new Vector3(-0.27f, 0.09f, 0),
            new Vector3(0.06f, 0.16f, 0), new Vector3(0.35f, 0.34f, 0), new Vector3(0.48f, -0.05f, 0) };
        // Starting at 1 joins each point to the one before it, giving Length - 1 segments.
        for (int segment = 1; segment < roof.Length; segment++)
            AddObservatoryRod(chartFace, roof[segment - 1], roof[segment], 0.008f, mark, 6);
        return true;
    }

    void AddObservatoryTaskPool(Vector3 position, float face, Color color,
        float energy, float range)
    {
        // The cone tilts 0.56 rad about X and is turned half a revolution when face is positive.
        // With a fade that starts at 20 and lasts 5, the light is fully faded at 25 units away.
        var light = new SpotLight3D
        {
            Name = "ObservatoryTaskLight",
            Position = position,
            Rotation = new Vector3(-0.56f, face > 0 ? MathF.PI : 0f, 0),
            LightColor = color,
            LightEnergy = energy,
            LightVolumetricFogEnergy = 0.65f,
            SpotRange = range,
            SpotAngle = 43f,
            SpotAttenuation = 1.45f,
            ShadowEnabled = true,
            ShadowBlur = 1.65f,
            ShadowNormalBias = 0.53f,
            DistanceFadeEnabled = true,
            DistanceFadeBegin = 20f,
            DistanceFadeLength = 5f
        };
        _houseRoot.AddChild(light);
        RegisterDetailLight(light);
    }

    void BuildObservatoryExterior(MansionRoom platform, StaticFloorBatches batches)
    {
        // Floors above ground get the gantry deck, wood texture and signal mast. The ground floor
        // gets a plaster-textured service ramp and stops after the grip strips.
        bool upper = platform.Floor > 0;
        var center = SpatialPosition(platform.Center, platform.Floor);
        var iron = new Color("#323b40");
        // side is the sign of the platform's Y centre. A platform centred on Y = 0 yields 0, which
        // puts the mast at mid-depth with no lens offset.
        int side = MathF.Sign(platform.Center.Y);
        float depth = platform.Size.Y;
        float width = platform.Size.X;
        var deck = new Vector3(width + 0.44f, 0.29f, depth);
        var wood = MakeMaterial(new Color(upper ? "#66777d" : "#665f51"),
            upper ? 0.22f : 0.17f,
            LoadMansionSurface(upper ? "wood_floor_worn" : "damaged_plaster"));
        ConfigureWorldAlignedBoxTexture(wood, 1.45f);
        // The deck is 0.29 thick and centred 0.139 down, so its top sits 0.006 above the floor
        // plane. It is 0.44 wider than the platform.
        AddPrimitive(_houseRoot, new BoxMesh { Size = deck }, center + Vector3.Down *
            0.139f, wood, name: upper ? "ObservatoryGantryDeck" : "ObservatoryServiceRamp");
        var edge = new BoxMesh { Size = new Vector3(0.085f, 0.009f, depth - 0.44f) };
        var rivet = MakeMaterial(new Color(upper ? "#aaa18a" : "#aa9166"), upper ? 0.27f : 0.23f);
        foreach (float x in new[] { -1f, 1f })
            AddPrimitive(_houseRoot, edge, center + new Vector3(x * (width / 2f - 0.29f),
                0.013f, 0), rivet,
                name: upper ? "GantryTreadEdge" : "ServiceRampTreadEdge");
        // Nine grip strips are spaced 0.86 apart along the deck depth, centred on the
        // platform.
        for (int slot = -4; slot <= 4; slot++)
            batches.Add("WalkGrip", center + new Vector3(0, 0.026f, slot * 0.86f),
                new Vector3(width - 0.49f, 0.03f, 0.058f), iron);
        if (!upper) return;
        // The mast stands 0.09 in from the -X edge and 0.46 short of the deck end on the
        // platform's side.
        var signal = center + new Vector3(-width / 2f + 0.09f, 0, side * (depth * 0.5f - 0.46f));
        // The mast is 3.32 tall and centred at 1.66, so it rises from the deck surface. The
        // housing at 3.17 overlaps its top.
        batches.Add("GantrySignalMast", signal + Vector3.Up * 1.66f, new(0.15f, 3.32f, 0.15f), iron);
        batches.Add("GantrySignalHousing", signal + Vector3.Up * 3.17f,
            new Vector3(0.41f, 0.42f, 0.33f), iron);
        // Both lens materials are created once and kept across rebuilds. PresentObservatoryExits
        // swaps between these same instances.
        _gantrySignalWaiting ??= MakeMaterial(new Color("#90604a"), 0.24f);
        _gantrySignalSent ??= MakeMaterial(new Color("#ffd798"), 1.25f);
        // Subtracting Back * side moves the lens 0.17 back toward the platform's Z centre line
        // from the housing centre.
        _gantrySignalLens = AddPrimitive(_houseRoot, LowPolySphere(0.13f),
            signal + Vector3.Up * 3.17f - Vector3.Back * side * 0.17f, _gantrySignalWaiting,
            name: "GantrySignalLens");
    }

    static void AddObservatoryExteriorRail(StaticFloorBatches batches, HouseWall wall, float baseY)
    {
        // The longer half extent picks the rail direction. When the two extents are equal, the
        // rail runs along Z.
        bool alongX = wall.HalfExtents.X > wall.HalfExtents.Y;
        float length = 2f * (alongX ? wall.HalfExtents.X : wall.HalfExtents.Y);
        var axis = alongX ? Vector3.Right : Vector3.Back;
        var center = new Vector3(wall.Center.X, baseY, wall.Center.Y);
        var iron = new Color("#414c52");
        var curb = new Color("#323a40");
        // The curb covers the wall's full footprint and is 0.24 tall, centred at 0.112.
        batches.Add("ObservatoryRailCurb", center + Vector3.Up * 0.112f, new Vector3(
            wall.HalfExtents.X * 2, 0.24f, wall.HalfExtents.Y * 2), curb);
        foreach (float height in new[] { 0.68f, 1.29f })
            batches.Add("ObservatoryRail", center + Vector3.Up * height, alongX
                ? new Vector3(length, 0.082f, 0.091f) : new Vector3(0.091f, 0.082f, length), iron);
        // Posts are placed at most 1.35 apart, and the loop is inclusive, so there are posts + 1
        // of them. For a length of 4: ceil(2.96) = 3, giving posts at -2, -0.667, 0.667 and 2
        // along the axis.
        int posts = Math.Max(1, (int)MathF.Ceiling(length / 1.35f));
        for (int post = 0; post <= posts; post++)
            batches.Add("ObservatoryRailPost", center + axis * (length * (post / (float)posts - 0.5f))
                + Vector3.Up * 0.67f, new Vector3(0.094f, 1.34f, 0.094f), iron);
    }

    void PresentObservatoryExits(HouseState house)
    {
        // The leaf hides only when the rule reports an open shutter. A null shutter leaves it
        // visible.
        if (_observatoryServiceShutter != null)
            _observatoryServiceShutter.Leaf.Visible = ObservatoryCaseGantryRules.ServiceShutter(house)?.IsOpen != true;
        if (_gantrySignalLens != null)
            _gantrySignalLens.MaterialOverride = ObservatoryCaseGantryRules.Threshold(house)?.IsOpen == true
                ? _gantrySignalSent : _gantrySignalWaiting;
    }

    void PrepareOutbuildings(HouseState house)
    {
        _presentOutbuildings = house.Style == HouseStyle.Outbuildings;
        // Case yards are any case rule that returns a field, ford, gantry or garden. They get the
        // outdoor sky but only light mist until the player steps into open air.
        _presentCaseYards = FarmhouseCaseFieldRules.Field(house) != null || HuntingLodgeCaseRules.Ford(house) != null
            || ObservatoryCaseGantryRules.Gantry(house) != null || ManorGardenRules.Garden(house) != null;
        // Cleared here so PresentOutbuildings skips hatch animation unless a hinge is assigned for
        // the new house.
        _outbuildingHatchHinge = null;
        // The starting mist is 1 for the outbuilding style, 0.13 for case yards and 0 otherwise.
        // PresentOutbuildings later eases it between 0.13 and 1.
        _outbuildingMist = _presentOutbuildings ? 1f : _presentCaseYards ? 0.13f : 0f;
        var environment = _worldEnvironment.Environment;
        if (_presentOutbuildings || _presentCaseYards)
        {
            // The sky resource is built once and reused. The colour-background branch detaches it
            // without discarding it.
            _outbuildingSky ??= new Sky { SkyMaterial = BuildOutbuildingSky() };
            environment.Sky = _outbuildingSky;
            environment.BackgroundMode = Environment.BGMode.Sky;
        }
        else
        {
            environment.BackgroundMode = Environment.BGMode.Color;
            environment.Sky = null;
        }
        SetOutbuildingFog(environment, _outbuildingMist);
    }

    /// <summary>
    /// The sky blends a horizon colour into the zenith colour as the view direction rises. It adds
    /// a moon disc whose edge softens between angular distances of 0.023 and 0.029, with an
    /// exponential halo, and two crossed sine bands of haze that fade out above 0.78 elevation.
    /// </summary>
    static ShaderMaterial BuildOutbuildingSky() => new()
    {
        Shader = new Shader
        {
            Code = """
shader_type sky;
void sky() {
    vec3 eye = EYEDIR;
    float above = max(0.0, eye.y);
    vec3 horizon = vec3(0.048, 0.059, 0.062);
    vec3 zenith = vec3(0.011, 0.016, 0.026);
    float sky_grad = smoothstep(-0.04, 0.70, above);
    vec3 moon_dir = normalize(vec3(-0.46, 0.49, -0.73));
    float moon_angle = distance(eye, moon_dir);
    float moon = 1.0 - smoothstep(0.023, 0.029, moon_angle);
    float halo = exp(-moon_angle * 15.0) * 0.13;
    float cloud = sin(eye.x * 9.1 + eye.z * 12.7 + above * 5.1) * 0.6
        + sin(eye.x * 21.0 - eye.z * 7.2 + above * 19.0) * 0.4;
    float haze = (cloud * 0.5 + 0.5) * (1.0 - smoothstep(0.17, 0.78, above));
    COLOR = mix(horizon, zenith, sky_grad) + vec3(0.045, 0.050, 0.056) * haze
        + vec3(0.58, 0.65, 0.72) * (moon * 0.39 + halo);
}
"""
        }
    };

    static void SetOutbuildingFog(Environment environment, float outdoor)
    {
        // The outdoor value interpolates every fog term between its indoor value at 0 and outdoor
        // value at 1. At 0.13, for example, FogDensity becomes 0.009 + 0.13 × 0.030 ≈ 0.0129.
        environment.FogLightColor = new Color("#090d12").Lerp(new Color("#27363a"), outdoor);
        environment.FogDensity = Mathf.Lerp(0.009f, 0.039f, outdoor);
        environment.FogSkyAffect = Mathf.Lerp(1f, 0.28f, outdoor);
        environment.VolumetricFogDensity = Mathf.Lerp(0.012f, 0.027f, outdoor);
        environment.VolumetricFogAlbedo = new Color("#626b72")
            .Lerp(new Color("#6b7b79"), outdoor);
        environment.VolumetricFogSkyAffect = Mathf.Lerp(1f, 0.42f, outdoor);
    }

    void PresentOutbuildings(GameState state, float delta)
    {
        if (!_presentOutbuildings && !_presentCaseYards) return;
        // Player Y is eye level, so floor 0 remains the porch floor and the first
        // upper service-deck floor begins one storey later.
        var eye = _camera.Position;
        // Flooring the eye height by FloorHeight picks the storey. Negative heights clamp to floor
        // 0.
        int floor = Math.Max(0, Mathf.FloorToInt(eye.Y / FloorHeight));
        var current = HouseGeometry.FindRoom(state.House, floor, new System.Numerics.Vector2(eye.X, eye.Z));
        // Open air targets full mist, and any other position targets 0.13, the same value case
        // yards start with indoors.
        float outdoor = HouseGeometry.IsOpenAir(state.House, floor, current) ? 1f : 0.13f;
        // At 2.1 per second, going from 0.13 to 1 takes about 0.41 s. Once MoveToward lands
        // exactly on the target, the equality check stops further fog writes.
        if (_outbuildingMist != outdoor)
        {
            _outbuildingMist = Mathf.MoveToward(_outbuildingMist, outdoor, delta * 2.1f);
            SetOutbuildingFog(_worldEnvironment.Environment, _outbuildingMist);
        }
        if (_outbuildingHatchHinge == null) return;
        // An open dome exit both drives the manor exit presentation and counts as an unlock for
        // the hatch.
        bool gantryOpen = state.ObservatoryCase?.ExitReady(ObservatoryCaseSiteKind.DomeExit) == true;
        if (state.ObservatoryCase != null) PresentManorExit(gantryOpen);
        bool unlocked = (state.Escape?.ExitUnlocked == true || state.Ritual?.ExitUnlocked == true)
            || gantryOpen;
        // The open angle is 1.83 rad. At 2.35 rad per second, a full swing takes about 0.78 s
        // unless reduced scare motion snaps it straight to the target.
        float target = unlocked ? 1.83f : 0f;
        // The whole panel pivots about its back-wall lip; smoothing the scalar
        // elapsed angle avoids composing an accumulating yaw + roll rotation.
        _outbuildingHatchHinge.Rotation = Vector3.Back * (_reduceScareMotion
            ? target : Mathf.MoveToward(_outbuildingHatchHinge.Rotation.Z, target,
                delta * 2.35f));
    }

    void BuildOutbuildingGround(HouseState house, HouseLayout layout, CsgBox3D floorSlab)
    {
        floorSlab.Material = BuildOutbuildingGroundMaterial();
        // The meadow is 100 larger than the layout in each direction. It is 0.26 thick at -0.324,
        // so its top sits at -0.194, just under the floor slab. It reuses the slab's material.
        AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(layout.Width + 100f,
            0.26f, layout.Depth + 100f) }, new Vector3(0, -0.324f, 0), floorSlab.Material,
            name: "SurroundingMeadow");

        if (OutbuildingRules.HatchPosition(house) is { } hatch)
        {
            // The opening is cut into the slab only when a hinge already exists at build time.
            // Otherwise the hatch position is ignored.
            if (_outbuildingHatchHinge != null)
                floorSlab.AddChild(new CsgBox3D { Name = "HatchFloorOpening",
                    Position = new Vector3(hatch.X, 0, hatch.Y), Size = new Vector3(
                    1.74f, 0.45f, 1.36f), Operation = CsgShape3D.OperationEnum.Subtraction,
                    CalculateTangents = false, UseCollision = false });
        }
        var wood = LoadMansionSurface("wood_floor_worn");
        // Roofs and porches are added only to rooms the outbuilding rules treat as indoors.
        foreach (var room in layout.Rooms.Where(room => !OutbuildingRules.IsOutdoors(room)))
        {
            BuildOutbuildingRoof(room, wood);
            AddOutbuildingPorch(house, room);
        }
        BuildOutbuildingTreeline(layout);
        if (OutbuildingRules.CaseYardGate(house) is { } yardGate) BuildOutbuildingCaseGate(yardGate, wood);
    }

    void BuildOutbuildingCaseGate(DoorState gate, Texture2D wood)
    {
        // The posts stand 1.46 either side of the gate centre and are 2.88 tall, centred at 1.44,
        // so they rise from the gate's floor. The lintel at 2.93 caps them.
        var center = SpatialPosition(gate.Position, gate.Floor);
        var post = MakeMaterial(new Color("#545852"), 0f, null, 1f, 0.73f, 0.52f);
        foreach (float side in new[] { -1f, 1f })
            AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(0.27f, 2.88f, 0.4f) },
                center + new Vector3(side * 1.46f, 1.44f, 0), post, name: "YardGatePost");
        AddBox("YardGateLintel", center + Vector3.Up * 2.93f, new Vector3(3.24f, 0.29f, 0.43f),
            new Color("#5d5341"), wood, roughness: 1);
        AddPaintedWayfinding("YardGateSign", "Yard gate", center + new Vector3(0, 2.93f,
            0.24f), Vector3.Back, 1.32f, 689);
    }

    /// <summary>
    /// Noise is sampled from world XZ, so the pattern continues across the floor slab and the
    /// meadow. A hashed grain is smoothly interpolated into value noise, and two octaves of clumps
    /// choose mud or grass between 0.37 and 0.63. Finer noise shades the blades and grit, and the
    /// grit also varies roughness.
    /// </summary>
    static ShaderMaterial BuildOutbuildingGroundMaterial() => new()
    {
        Shader = new Shader
        {
            Code = """
shader_type spatial;
varying vec3 world;

float grain(vec2 point) {
    vec3 p = fract(vec3(point.xyx) * 0.1031);
    p += dot(p, p.yzx + 33.33);
    return fract((p.x + p.y) * p.z);
}
float soil(vec2 point) {
    vec2 cell = floor(point);
    vec2 f = fract(point);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(grain(cell), grain(cell + vec2(1.0, 0.0)), f.x),
        mix(grain(cell + vec2(0.0, 1.0)), grain(cell + vec2(1.0, 1.0)), f.x), f.y);
}
void vertex() {
    world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}
void fragment() {
    vec2 p = world.xz;
    float clumps = soil(p * 0.58) * 0.7 + soil(p * 2.8) * 0.3;
    float blades = soil(p * vec2(17.0, 27.0));
    float grit = soil(p * 41.0);
    vec3 mud = vec3(0.104, 0.092, 0.074) * (0.73 + grit * 0.48);
    vec3 grass = vec3(0.07, 0.102, 0.070) * (0.62 + blades * 0.58);
    ALBEDO = mix(mud, grass, smoothstep(0.37, 0.63, clumps));
    ROUGHNESS = 0.76 + grit * 0.17;
    SPECULAR = 0.22;
}
"""
        }
    };

    // Broad eaves and a tall gabled ridge give the cabin local weather.
    void BuildOutbuildingRoof(MansionRoom room, Texture2D wood)
    {
        // The roof pitch is 0.26 rad over half the depth plus a 0.57 overhang. For a depth of 4:
        // halfDepth = 2.57, rise ≈ 0.684 and the slope panel length ≈ 2.66.
        var center = SpatialPosition(room.Center, room.Floor);
        AddTiledBox("CabinFloor", center + Vector3.Up * 0.012f,
            new Vector3(room.Size.X, 0.022f, room.Size.Y),
            new Color("#827460"), wood, 2.9f);
        AddTiledBox("CabinCeiling", center + Vector3.Up * 3.48f,
            new Vector3(room.Size.X + 0.57f, 0.15f, room.Size.Y + 0.56f),
            new Color("#51453b"), wood, 3.1f);
        float halfDepth = room.Size.Y * 0.5f + 0.57f;
        float rise = Mathf.Tan(0.26f) * halfDepth;
        float panel = MathF.Sqrt(halfDepth * halfDepth + rise * rise);
        var metal = LoadMansionSurface("damaged_plaster");
        foreach (float side in new[] { -1f, 1f })
        {
            var edge = center + new Vector3(0, 3.48f, side * halfDepth);
            // Each panel is centred halfway between its eave edge and the ridge, then tilted by
            // ±0.26 to match its side.
            var slopeCentre = edge + new Vector3(0, rise * 0.5f, -side * halfDepth * 0.5f);
            AddTiledBox("WeatheredRoof", slopeCentre, new Vector3(room.Size.X + 1.1f,
                0.15f, panel), new Color("#3e4541"), metal, 1.9f)
                .Rotation = Vector3.Right * (side * 0.26f);
            AddTiledBox("Eave", edge, new Vector3(room.Size.X + 1.12f, 0.24f, 0.14f),
                new Color("#413c32"), wood, 7f);
        }
        // The ridge cap sits at the eave height plus the rise, where the two panels meet.
        AddTiledBox("RidgeCap", center + Vector3.Up * (3.49f + rise), new Vector3(
            room.Size.X + 1.14f, 0.13f, 0.24f), new Color("#404341"), metal, 7f);
        // The gables sit 0.29 past each end wall and are 0.05 shorter than the rise, so they stay
        // under the roof panels.
        foreach (float side in new[] { -1f, 1f })
            BuildOutbuildingGable(center + new Vector3(side * (room.Size.X / 2f + 0.29f),
                3.52f, 0), room.Size.Y / 2f + 0.28f, rise - 0.05f, wood);
    }

    void BuildOutbuildingGable(Vector3 position, float halfDepth, float height, Texture2D wood)
    {
        // One triangle spans the base from -halfDepth to +halfDepth in Z with its apex at height.
        // Culling is disabled so the single face shows from both sides.
        var tool = new SurfaceTool(); tool.Begin(Mesh.PrimitiveType.Triangles);
        tool.SetUV(Vector2.Zero); tool.AddVertex(new Vector3(0, 0, -halfDepth));
        tool.SetUV(new Vector2(0.5f, 1)); tool.AddVertex(Vector3.Up * height);
        tool.SetUV(Vector2.Right); tool.AddVertex(new Vector3(0, 0, halfDepth));
        tool.GenerateNormals();
        var triangle = MakeMaterial(new Color("#4a4136"), 0, wood);
        triangle.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        ConfigureWorldAlignedBoxTexture(triangle, 0.9f);

        var gable = new MeshInstance3D { Name = "CabinGable", Position = position,
            Mesh = tool.Commit(), MaterialOverride = triangle };
        _houseRoot.AddChild(gable);
    }

    void AddOutbuildingPorch(HouseState house, MansionRoom room)
    {
        // Only the authored front doorway receives porch fitments.
        var doorway = house.Doors.Values.FirstOrDefault(candidate => candidate.Floor == room.Floor
            && candidate.Orientation == DoorOrientation.Horizontal
            && room.Contains(candidate.Position, 0.1f));
        if (doorway is null) return;
        // Outward follows the side of the room centre that the door lies on. A door level with the
        // centre gives zero, so nothing is pushed out.
        var outward =Vector3.Back * MathF.Sign(doorway.Position.Y - room.Center.Y);
        // The lantern hangs 2.39 up, 0.52 out from the doorway and 1.44 to +X. The shade sits
        // above the glass and the base below it.
        var center = SpatialPosition(doorway.Position, room.Floor, 2.39f)
            + outward * 0.52f + Vector3.Right * 1.44f;
        var shade = MakeMaterial(new Color("#4a4236"), 0, null, 1f, 0.94f, 0.58f);
        var lamp = MakeMaterial(new Color("#c4824f"), 0.48f, null, 1f, 0.39f);
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = 0.115f, BottomRadius = 0.108f,
            Height = 0.27f, RadialSegments = 12 }, center, lamp, name: "PorchLanternGlass");
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = 0.042f, BottomRadius = 0.198f,
            Height = 0.12f, RadialSegments = 12 }, center + Vector3.Up * 0.183f,
            shade, name: "PorchLanternShade");
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = 0.14f, BottomRadius = 0.087f,
            Height = 0.056f, RadialSegments = 12 }, center - Vector3.Up * 0.144f,
            shade, name: "PorchLanternBase");
        // The light sits just under the glass and 0.2 further out. It fades fully between 24 and
        // 32 units away.
        var glow = new OmniLight3D { Name = "PorchLantern", Position = center - Vector3.Up * 0.16f
            + outward * 0.2f, LightColor = new Color("#d39a69"), LightEnergy = 1.09f,
            OmniRange = 4.8f, OmniAttenuation = 1.22f, DistanceFadeEnabled = true,
            DistanceFadeBegin = 24f, DistanceFadeLength = 8f };
        _houseRoot.AddChild(glow);
        RegisterDetailLight(glow);
    }
}
