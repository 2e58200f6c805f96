/*
 * Builds and animates the house scene's presentation nodes: wall light switches with easing
 * levers, the manor garden's ground, paths, piers, hedges and walls, and the observatory's parted
 * roof, shutters, ribs, sky, moonlight beam and telescope. Build methods attach nodes under
 * _houseRoot or add boxes to StaticFloorBatches, and keep references in fields (_wallSwitchLevers
 * and the dome shutter and beam fields) that the per-frame update methods read. Those update
 * methods return early when a reference is missing, so a lever or dome must be built before it
 * animates. ResetObservatoryPresentation clears the dome fields. Roof surfaces and ribs share
 * DomePoint, DomeRimHeight and DomeSectors, so they stay aligned.
 */
using System;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    // Wall switches + lever animation.

    void AddWallSwitch(HouseLightState light)
    {
        // With no switch position the light gets no switch and no lever entry, so UpdateWallSwitch
        // also skips it.
        if (light.SwitchPosition is not { } pos) return;
        var normal = light.SwitchNormal;

        var root = new Node3D()
        {
            Name = $"WallSwitch{light.Id}",
            Position = SpatialPosition(pos, light.Floor, WallSwitchHeight),
            Rotation = new Vector3(0, MathF.Atan2(normal.X, normal.Y), 0),
        };
        _houseRoot.AddChild(root);

        var brass = MakeMaterial(new Color("#786449"), roughness: 0.64f, metallic: 0.69f);
        var ivory = MakeMaterial(new Color("#bab29c"), roughness: 0.57f);
        var ink = MakeMaterial(new Color("#47443c"), roughness: 0.56f, metallic: 0.5f);

        // The plates are layered along local Z. The brass back plate's front face is at 0.0115,
        // the ivory plate reaches 0.028, and the screws (0.031) and their slots (0.034) sit just
        // in front of it.
        AddPrimitive(root, new BoxMesh { Size = new Vector3(0.164f, 0.226f, 0.023f) },
            Vector3.Zero, brass);

        AddPrimitive(root, new BoxMesh { Size = new Vector3(0.138f, 0.193f, 0.018f) },
            new Vector3(0, 0, 0.019f), ivory);

        var screwMesh = new CylinderMesh { TopRadius = 0.007f, BottomRadius = 0.008f, Height = 0.005f, RadialSegments = 8 };
        var slotMesh = new BoxMesh { Size = new Vector3(0.009f, 0.0018f, 0.0018f) };
        // Rotating the cylinders a quarter turn about X points their axis out of the plate along
        // +Z.
        Vector3 screwFacing = Vector3.Right * (MathF.PI / 2f);
        foreach (float dy in new[] { -0.077f, 0.077f })
        {
            AddPrimitive(root, screwMesh, new Vector3(0, dy, 0.031f), brass, rotation: screwFacing);
            AddPrimitive(root, slotMesh, new Vector3(0, dy, 0.034f), ink);
        }

        AddPrimitive(root, new BoxMesh { Size = new Vector3(0.057f, 0.087f, 0.014f) },
            new Vector3(0, 0, 0.033f), ink);

        var wear = AddPrimitive(root, SwitchGlazeWear,
            new Vector3(0.043f, -0.058f, 0.0285f), SwitchGlazeUndercoat,
            rotation: Vector3.Back * -0.24f);
        // The wear patch is tiny detail, so it is culled beyond 8 units and casts no shadow.
        wear.VisibilityRangeEnd = 8f;
        wear.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;

        // The pivot sits just in front of the ink boss (front face 0.04). The lever starts at the
        // light's current angle, so a new switch does not swing on its first frame.
        var lever = new Node3D()
        {
            Name = "Lever",
            Position = new Vector3(0, 0, 0.043f),
            Rotation = Vector3.Right * SwitchAngle(light.DesiredOn),
        };
        root.AddChild(lever);

        // The shaft is centred at 0.014 with depth 0.047, reaching about 0.0375. The ivory knob at
        // 0.039 caps its tip.
        AddPrimitive(lever, new BoxMesh { Size = new Vector3(0.023f, 0.022f, 0.047f) },
            new Vector3(0, 0, 0.014f), brass);
        AddPrimitive(lever, new SphereMesh
        {
            Radius = 0.017f, Height = 0.028f, RadialSegments = 10, Rings = 6,
        }, new Vector3(0, 0, 0.039f), ivory);

        // Keyed by light id; UpdateWallSwitch finds the lever by the same id.
        _wallSwitchLevers.Add(light.Id, lever);
    }

    /// <summary>
    /// The lever eases toward its desired angle rather than snapping.
    /// Within about a third of a degree it lands exactly on the target and stops
    /// invalidating the transform every frame.
    /// </summary>
    void UpdateWallSwitch(HouseLightState light, float delta)
    {
        if (!_wallSwitchLevers.TryGetValue(light.Id, out var lever)) return;

        float current = lever.Rotation.X;
        float target = SwitchAngle(light.DesiredOn);
        // Exact equality holds once the snap below has written the target, so a settled lever
        // costs nothing per frame.
        if (current == target) return;

        const float tolerance = 0.006f;
        // The factor 1 - e^(-24·delta) is independent of frame rate. At 60 fps it is about 0.33,
        // so a full 0.98 rad swing falls under the 0.006 rad tolerance in roughly 13 frames (about
        // 0.2 s).
        float next = MathF.Abs(current - target) < tolerance
            ? target
            : Mathf.Lerp(current, target, 1f - MathF.Exp(-24f * delta));
        lever.Rotation = Vector3.Right * next;
    }

    /// <summary>
    /// ±0.49 rad about the lever's X axis; on and off tilt to opposite sides.
    /// </summary>
    static float SwitchAngle(bool on) => on ? -0.49f : 0.49f;

    void BuildManorGarden(HouseState house, MansionRoom garden, MansionRoom lane, StaticFloorBatches batches, Texture2D wood)
    {
        ShaderMaterial gardenMaterial = BuildOutbuildingGroundMaterial();
        Texture2D lichen = LoadMansionSurface("damaged_plaster");
        DoorState gate = ManorGardenRules.Gate(house);
        DoorState entrance = ManorGardenRules.Entrance(house);
        Vector3 gardenCenter = SpatialPosition(garden.Center, garden.Floor, 0f);
        Vector3 laneCenter = SpatialPosition(lane.Center, lane.Floor, 0f);
        // The ground spans both rooms. Its Z centre is a depth-weighted average: a garden 6 deep
        // at z=0 and a lane 2 deep at z=4 give (0·6 + 4·2)/8 = 1. X comes from the garden alone.
        float totalDepth = garden.Size.Y + lane.Size.Y;
        Vector3 groundCenter = (gardenCenter * garden.Size.Y + laneCenter * lane.Size.Y) / totalDepth;
        // The box is 0.24 tall and centred at -0.12, so its top is at y=0, level with the floor.
        AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(garden.Size.X + 0.36f, 0.24f, totalDepth) },
            new Vector3(gardenCenter.X, -0.12f, groundCenter.Z), gardenMaterial,
            name: "ManorGardenGround");
        // The gravel walk runs from entrance to gate. Its length is their distance, it is centred
        // at their midpoint, and it is yawed with the same atan2 convention as the switch, so its
        // local Z follows the line. Its top sits just above the ground.
        var gravelDelta = new Vector2(gate.Position.X - entrance.Position.X, gate.Position.Y - entrance.Position.Y);
        Vector3 gravelCenter = SpatialPosition((gate.Position + entrance.Position) / 2f, 0, 0.018f);
        AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(1.88f, 0.033f, gravelDelta.Length()) },
            gravelCenter, MakeMaterial(new Color("#5f5a4a"), 0f, lichen, 1.4f, 0.94f),
            rotation: new Vector3(0, Mathf.Atan2(gravelDelta.X, gravelDelta.Y), 0),
            name: "ConservatoryGravelWalk");
        batches.Add("GardenLaneFlags", laneCenter + Vector3.Up * 0.018f,
            new Vector3(2.02f, 0.032f, lane.Size.Y), new Color("#564f3e"), lichen, 1.4f);

        foreach (float side in new[] { -1f, 1f })
        {
            // The piers are offset along world X on both sides of the gate position, whatever way
            // the gate faces.
            Vector3 pierCenter = SpatialPosition(gate.Position, 0) + Vector3.Right * (side * 1.31f);
            // A pier is 2.88 tall and centred at 1.44, so it stands on the ground. The cap at 2.86
            // overlaps its top.
            batches.Add("GatePier", pierCenter + Vector3.Up * 1.44f, new Vector3(0.44f, 2.88f, 0.63f),
                new Color("#5f584b"), lichen, 0.88f);
            batches.Add("GatePierCap", pierCenter + Vector3.Up * 2.86f,
                new Vector3(0.62f, 0.21f, 0.78f), new Color("#686458"), lichen, 1f);
            // Trellises are inset 0.38 from each side edge of the garden and run its depth less
            // 0.82. Height 1.9 centred at 1.04 leaves a 0.09 gap below.
            float sideX = garden.Center.X + side * (garden.Size.X * 0.5f - 0.38f);
            float hedgeZ = garden.Center.Y;
            batches.Add("HedgeTrellis", new Vector3(sideX, 1.04f, hedgeZ),
                new Vector3(0.141f, 1.9f, garden.Size.Y - 0.82f),
                new Color("#424334"), wood);
        }
    }

    void AddManorGardenWall(StaticFloorBatches batches, HouseWall wall, Texture2D wood)
    {
        var size = new Vector3(wall.HalfExtents.X * 2f, 3.25f, wall.HalfExtents.Y * 2f);
        // The centre at half height puts the wall base at y=0; the wall's 2D Y extent becomes
        // depth along Z.
        var center = new Vector3(wall.Center.X, size.Y / 2f, wall.Center.Y);
        Texture2D lichen = LoadMansionSurface("damaged_plaster");
        batches.Add("GardenBoundary", center, size, new Color("#45473c"), lichen, 0.87f);
        // The cap runs along the wall's longer axis and is 0.7 across. Half extents (4, 0.2) give
        // a cap of (8, 0.17, 0.7).
        var cap = wall.HalfExtents.X > wall.HalfExtents.Y ? new Vector3(size.X, 0.17f, 0.7f) : new Vector3(0.7f, 0.17f, size.Z);
        // 1.625 + 1.56 puts the cap centre at 3.185, so its top (3.27) is just above the 3.25
        // wall.
        batches.Add("GardenBoundaryCap", center + Vector3.Up * 1.56f, cap, new Color("#535444"), wood);
        // An occluder matching the wall box lets occlusion culling hide what is behind it.
        _houseRoot.AddChild(new OccluderInstance3D { Position = center, Occluder = new BoxOccluder3D { Size = size } });
    }

    void ResetObservatoryPresentation()
    {
        // With these null, UpdateObservatoryDome skips shutter and beam work until
        // AddObservatoryDome runs again.
        _leftDomeShutter = null;
        _rightDomeShutter = null;
        _domeBeam = null;
        _gantrySignalLens = null;
        _observatoryServiceShutter = null;
        // The eased values are zeroed too, so a rebuilt dome starts closed and unturned.
        _domeOpening = 0f;
        _domeAngle = 0f;
    }

    /// <summary>
    /// The observatory needs a genuine parted roof, not a larger room roof
    /// behind a few shutter segments. The difference operation removes that
    /// sector from every mutually CSG-connected ceiling layer. Two edge-hinged
    /// shutter arcs then roll back together.
    /// </summary>
    void AddObservatoryDome(MansionRoom room, CsgBox3D ceiling)
    {
        // For an 8 × 10 room the radius is 4 - 0.52 = 3.48. The hole is 0.06 smaller and uses
        // DomeSectors sides, so its polygon lines up with the roof sectors.
        float radius = MathF.Min(room.Size.X, room.Size.Y) * 0.5f - 0.52f;
        var opening = new CsgCylinder3D
        {
            Name = "ObservatoryRoofOpening",
            Position = new Vector3(room.Center.X, 0, room.Center.Y),
            Radius = radius - 0.06f,
            Height = 0.72f,
            Sides = DomeSectors,
            Operation = CsgShape3D.OperationEnum.Subtraction,
            CalculateTangents = false,
            UseCollision = false,
        };
        ceiling.AddChild(opening);

        var root = new Node3D { Name = "ObservatoryDome", Position = SpatialPosition(room.Center, room.Floor) };
        MeshInstance3D AddRoof(string name, float sectorRadius, int first, int after, Material mat)
        {
            var roof = new MeshInstance3D
            {
                Name = name,
                Mesh = ObservatoryRoofSurface(sectorRadius, first, after),
                MaterialOverride = mat,
            };
            root.AddChild(roof);
            return roof;
        }
        _houseRoot.AddChild(root);

        var roofCopper = MakeMaterial(new Color("#454b4d"), roughness: 0.8f,
            metallic: 0.41f);
        // Vertex colour drives albedo, so the patch tint baked by ObservatoryRoofSurface shows.
        // Culling is off because the roof is a single surface seen from inside.
        roofCopper.VertexColorUseAsAlbedo = true;
        roofCopper.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        var weatheredCopper = MakeMaterial(new Color("#384b4f"), roughness: 0.7f,
            metallic: 0.62f);
        weatheredCopper.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        var darkIron = MakeMaterial(new Color("#374248"), roughness: 0.7f, metallic: 0.55f);
        var brass = MakeMaterial(new Color("#756248"), roughness: 0.57f, metallic: 0.52f);
        // The fixed roof covers sectors 2 to DomeSectors-2. The shutters cover -2 to 0 and 0 to 2,
        // filling the four-sector gap around angle 0, where sector -2 coincides with
        // DomeSectors-2. The shutters' radius is 0.065 smaller than the roof's.
        AddRoof("CopperRoof", radius, 2, DomeSectors - 2, roofCopper);
        _leftDomeShutter = AddRoof("LeftShutter", radius - 0.065f, -2, 0, weatheredCopper);
        _rightDomeShutter = AddRoof("RightShutter", radius - 0.065f, 0, 2, weatheredCopper);

        AddPrimitive(root, new TorusMesh { InnerRadius = radius - 0.15f, OuterRadius = radius + 0.11f, Rings = DomeSectors, RingSegments = 8 },
            Vector3.Up * (DomeRimHeight + 0.065f), darkIron);
        AddPrimitive(root, new TorusMesh { InnerRadius = radius * 0.66f, OuterRadius = radius * 0.66f + 0.025f, Rings = DomeSectors, RingSegments = 6 },
            Vector3.Up * 0.009f, brass);
        AddObservatoryRibs(root, radius - 0.09f, darkIron);

        // The quad is turned flat. It sits 2.98 above the rim, above the dome top at 2.28, so the
        // sky shows through the opening.
        AddPrimitive(root, new QuadMesh { Size = new Vector2(radius * 2.25f, radius * 2.25f) },
            Vector3.Up * (DomeRimHeight + 2.98f), BuildObservatorySky(),
            rotation: Vector3.Right * (MathF.PI / 2f));

        // The beam starts hidden; UpdateObservatoryDome shows it, aims it and sets its energy.
        _domeBeam = new SpotLight3D
        {
            Name = "DomeMoonlight",
            Position = new Vector3(0.65f, DomeRimHeight + 1.93f, 0),
            LightColor = new Color("#a9c5ff"),
            SpotRange = 6.7f,
            SpotAngle = 12f,
            SpotAttenuation = 0.65f,
            SpotAngleAttenuation = 0.45f,
            LightEnergy = 5.2f,
            LightVolumetricFogEnergy = 0.5f,
            ShadowEnabled = false,
            Visible = false,
            DistanceFadeEnabled = true,
            DistanceFadeBegin = 23f,
            DistanceFadeLength = 6f,
        };
        root.AddChild(_domeBeam);
    }

    static void AddObservatoryRibs(Node3D root, float radius, Material material)
    {
        // The transform format is set before InstanceCount, and the count before any instance
        // transform, as MultiMesh needs.
        var multi = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D };
        multi.Mesh = new CylinderMesh
        {
            TopRadius = 0.057f,
            BottomRadius = 0.057f,
            Height = 1f,
            RadialSegments = 9,
            Material = material,
        };
        multi.InstanceCount = 45;
        for (int sector = 0; sector < 9; sector++)
        {
            for (int ring = 0; ring < 5; ring++)
            {
                // The nine meridians sit at (k+1)·Tau/10 for k = 0..8, so no rib stands at angle
                // 0, across the shutter opening. Each meridian has five segments, giving indices
                // 0..44 for the 45 instances.
                float angle = (sector + 1) * Mathf.Tau / 10f;
                Vector3 from = DomePoint(radius, ring / 5f, angle);
                Vector3 to = DomePoint(radius, (ring + 1f) / 5f, angle);
                Vector3 delta = to - from;
                var axis = new Basis(new Quaternion(Vector3.Up, delta.Normalized()));
                // The unit-height cylinder is stretched along Y to the segment length, then
                // rotated from Up onto the segment and centred on its midpoint.
                var scale = new Basis(Vector3.Right, Vector3.Up * delta.Length(), Vector3.Back);
                int instance = sector * 5 + ring;
                multi.SetInstanceTransform(instance, new Transform3D(axis * scale, (from + to) * 0.5f));
            }
        }
        root.AddChild(new MultiMeshInstance3D { Name = "CopperRoofRibs", Multimesh = multi });
    }

    static ArrayMesh ObservatoryRoofSurface(float radius, int startSector, int endSector)
    {
        var surface = new SurfaceTool();
        surface.Begin(Mesh.PrimitiveType.Triangles);
        // Each sector/ring cell gets two triangles over nine rings. Negative sectors are valid
        // because the angle just wraps.
        for (int sector = startSector; sector < endSector; sector++)
        {
            for (int ring = 0; ring < 9; ring++)
            {
                Add(sector, ring);
                Add(sector + 1, ring + 1);
                Add(sector + 1, ring);
                Add(sector, ring);
                Add(sector, ring + 1);
                Add(sector + 1, ring + 1);
            }
        }

        void Add(int sector, int ring)
        {
            float angle = sector * Mathf.Tau / DomeSectors;
            float fraction = ring / 9f;
            // The tint changes per pair of sectors and with height, within about 0.71 to 0.95.
            // Floor gives -1 for sectors -2 and -1, so the left shutter is tinted as one pair.
            float patch = 0.83f + 0.12f * MathF.Sin(MathF.Floor(sector / 2f) * 7.1f + fraction * 3.65f);
            surface.SetColor(new Color(patch, patch * 1.02f, patch * 1.04f));
            surface.AddVertex(DomePoint(radius, fraction, angle));
        }
        // Normals are computed from the triangles before commit so the surface is lit.
        surface.GenerateNormals();
        return surface.Commit();
    }

    static Vector3 DomePoint(float radius, float fraction, float angle)
    {
        // Fraction 0..1 maps to elevation up to about a right angle. At 0.5 the horizontal radius
        // is about 0.71·radius and the height is DomeRimHeight + 1.61; at 1 the point reaches
        // DomeRimHeight + 2.28 near the axis.
        float elevation = fraction * 1.57f;
        float horizontal = radius * MathF.Cos(elevation);
        return new Vector3(horizontal * MathF.Cos(angle), DomeRimHeight + 2.28f * MathF.Sin(elevation), horizontal * MathF.Sin(angle));
    }

    static ShaderMaterial BuildObservatorySky()
    {
        return new ShaderMaterial
        {
            Shader = new Shader { Code = """
shader_type spatial;
render_mode unshaded, cull_disabled, shadows_disabled;
void fragment() {
    vec2 point = UV * vec2(74.0, 73.0);
    vec2 cell = floor(point);
    float seed = fract(sin(dot(cell, vec2(127.1, 311.7))) * 43758.5453);
    vec2 offset = vec2(0.24 + seed * 0.52, 0.25 + fract(seed * 16.37) * 0.48);
    float star = (1.0 - smoothstep(0.03, 0.12, length(fract(point) - offset))) * step(0.979, seed);
    vec2 moon_offset = UV - vec2(0.71, 0.50);
    float moon = 1.0 - smoothstep(0.028, 0.030, length(moon_offset));
    ALBEDO = vec3(0.012, 0.019, 0.031) + vec3(0.48, 0.58, 0.76) * star +
        vec3(0.65, 0.72, 0.85) * moon * (0.87 + 0.13 * sin(moon_offset.y * 760.0));
}
"""},
        };
    }

    void UpdateObservatoryDome(GameState state, float tickSeconds, float delta)
    {
        // Exits are presented for every observatory house, even before the dome references exist.
        if (state.House.Style == HouseStyle.Observatory)
            PresentObservatoryExits(state.House);
        if (_leftDomeShutter == null || _rightDomeShutter == null || _domeBeam == null) return;
        float target = ObservatoryRules.ShutterOpening(state, tickSeconds);
        // The target sweep swings ±0.61 rad with a period of about 13 s of game time. Reduced
        // motion holds it at 0.
        float targetAngle = _reduceScareMotion ? 0f : MathF.Sin(state.Tick * tickSeconds * 0.48f) * 0.61f;
        // Reduced motion snaps the shutters fully open or shut. Otherwise they move at 1.8 per
        // second, so a full opening takes about 0.56 s.
        _domeOpening = _reduceScareMotion ? (target > 0f ? 1f : 0f) : Mathf.MoveToward(_domeOpening, target, delta * 1.8f);
        // The angle follows at 0.56 rad/s, faster than the target's peak rate of about 0.29 rad/s,
        // so it keeps up.
        _domeAngle = _reduceScareMotion ? 0f : Mathf.MoveToward(_domeAngle, targetAngle, delta * 0.56f);
        float opening = Mathf.SmoothStep(0f, 1f, _domeOpening);
        // The shutters yaw oppositely by up to 0.29 rad about the dome's vertical axis, parting
        // over angle 0.
        _leftDomeShutter.Rotation = Vector3.Up * (opening * 0.29f);
        _rightDomeShutter.Rotation = Vector3.Down * (opening * 0.29f);
        _domeBeam.Visible = opening > 0.05f;
        if (!_domeBeam.Visible) return;
        var root = _domeBeam.GetParent<Node3D>();
        // The aim point is 3.05 out from the dome root at _domeAngle and only 0.05 above it. Since
        // the light sits above the rim, the beam slants down onto the floor.
        Vector3 aimed = root.GlobalPosition + new Vector3(3.05f * Mathf.Cos(_domeAngle), 0.05f, 3.05f * Mathf.Sin(_domeAngle));
        _domeBeam.LookAt(aimed);
        // Brightness scales with the eased opening. The Performance quality level uses
        // FixtureEnergy instead of 5.2.
        _domeBeam.LightEnergy = opening * (_graphicsQuality == GraphicsQuality.Performance ? FixtureEnergy : 5.2f);
    }

    Node3D AddObservatoryTelescope(HouseProp prop)
    {
        var root = new Node3D { Name = "EquatorialTelescope", Position = SpatialPosition(prop.Position, prop.Floor) };
        _houseRoot.AddChild(root);
        var ebonyMatt = MakeMaterial(new Color("#28343b"), roughness: 0.56f, metallic: 0.7f);
        var copperMatt = MakeMaterial(new Color("#a77c47"), roughness: 0.44f, metallic: 0.75f);
        var glassAndSpeculum = MakeMaterial(new Color("#557b85"), metallic: 0.15f, roughness: 0.19f,
            emissionEnergy: 0.30f);
        AddPrimitive(root, new CylinderMesh { TopRadius = 0.83f, BottomRadius = 0.95f, Height = 0.14f, RadialSegments = 28 },
            Vector3.Up * 0.07f, ebonyMatt);
        AddPrimitive(root, new CylinderMesh { TopRadius = 0.33f, BottomRadius = 0.48f, Height = 1.2f, RadialSegments = 24 },
            Vector3.Up * 0.69f, ebonyMatt);
        Vector3 hinge = new Vector3(0, 1.52f, 0);
        // The polar axis is normalised, so the offsets along it are true lengths. The tube runs
        // from 0.67 behind the hinge to 1.59 ahead of it.
        Vector3 axis = new Vector3(0.57f, 0.79f, -0.23f).Normalized();
        Vector3 polarButton = hinge - axis * 0.67f;
        Vector3 opticalEnd = hinge + axis * 1.59f;
        AddObservatoryRod(root, polarButton, opticalEnd, 0.23f, ebonyMatt, 24);
        AddObservatoryRod(root, polarButton - axis * 0.18f, polarButton, 0.11f, copperMatt);
        AddObservatoryRod(root, opticalEnd - axis * 0.23f, opticalEnd, 0.28f, copperMatt, 24);
        // A thin lens disc protrudes 0.008 past the tube's end.
        AddObservatoryRod(root, opticalEnd - axis * 0.03f, opticalEnd + axis * 0.008f, 0.21f, glassAndSpeculum, 24);
        AddObservatoryRod(root, hinge - axis * 0.11f, hinge + axis * 0.11f, 0.29f, copperMatt, 24);
        // A cross rod along Z sits below the hinge; the torus at its +Z end is turned to face
        // along Z.
        AddObservatoryRod(root, hinge + new Vector3(0, -0.22f, -0.58f), hinge + new Vector3(0, -0.22f, 0.58f), 0.1f, copperMatt);
        AddPrimitive(root, new TorusMesh { InnerRadius = 0.23f, OuterRadius = 0.29f, Rings = 20, RingSegments = 8 },
            hinge + new Vector3(0, -0.22f, 0.56f), copperMatt,
            rotation: Vector3.Right * (MathF.PI / 2f));
        return root;
    }

    static void AddObservatoryRod(Node3D root, Vector3 from, Vector3 to, float radius, Material material, int segments = 9)
    {
        Vector3 delta = to - from;
        // The cylinder's height equals the span and it is centred on the midpoint, so its ends
        // land on from and to.
        var rod = AddPrimitive(root, new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = delta.Length(), RadialSegments = segments },
            (from + to) * 0.5f, material, rotation: default);
        // The quaternion is set after AddPrimitive and replaces its rotation, turning the
        // cylinder's Up axis onto the rod direction.
        rod.Quaternion = new Quaternion(Vector3.Up, delta.Normalized());
    }
}
