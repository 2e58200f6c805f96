/*
 * Turns layout data from the core model (houses, rooms, props, outlets) into dressing for the
 * mansion scene: floor debris, a boiler fixture, wall finishes, a pressure valve, landmark sets
 * and an exam table. Most pieces are Godot nodes added under _houseRoot, while floor debris goes
 * into a StaticFloorBatches instance. A room's side comes from the sign of room.Center.Y, so
 * placement code works from wallZ with an inward or outward sign. Two fields carry state:
 * _estateDampShader is compiled once and reused, and _wetPressureValves keeps each room's valve
 * wheel node by room id.
 */
using Godot;
using HorrorTag.Core;
using System;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Scatters small debris boxes in a strip along the room's outer wall, and skips rooms under 5
    /// units in either dimension.
    /// </summary>
    private void AddRoomGroundDetails(HouseState house, MansionRoom room, MansionTheme theme, StaticFloorBatches batches)
    {
        if (room.Size.X < 5f || room.Size.Y < 5f) return;
        // Mixes the layout seed (0 without a layout) with the room id, so the same layout gives
        // the same debris in each room while different rooms draw different values.
        var rng = new DeterministicRandom((house.Layout?.Seed ?? 0) ^ room.Id * 73856093);
        // outward is -1 for rooms centred at negative Y, so offsets head toward that room's outer
        // wall; library, guest suite and trunk room get fallen paper instead of plaster.
        var outward = room.Center.Y < 0f ? -1f : 1f; var dust = new Color("#6f6555").Lerp(theme.Wall, 0.22f); var paper = room.Kind is MansionRoomKind.Library or MansionRoomKind.GuestSuite or MansionRoomKind.TrunkRoom;
        // One mark per 1.5 units of width, clamped: width 9 gives 6, width 6 gives 4 and clamps to
        // 5, width 24 gives 16 and clamps to 14.
        var marks = Math.Clamp((int)(room.Size.X / 1.5f), 5, 14);
        for (var i = 0; i < marks; i++)
        {
            // A draw of 0 puts the mark (width - 1.8) / 2 left of centre and 100 puts it the same
            // distance right, which keeps 0.9 clear at each end.
            var x = room.Center.X + (rng.Next(101) / 100f - 0.5f) * (room.Size.X - 1.8f);
            // Depth 6 gives 3 - 0.52 = 2.48 from centre with a draw of 0, and 1.99 with a draw of
            // 49.
            var zOffset = room.Size.Y * 0.5f - 0.52f - rng.Next(50) / 100f;
            var point = new System.Numerics.Vector2(x, room.Center.Y + outward * zOffset);
            // A rejected point is not retried, so a room can end up with fewer than marks pieces.
            if (StairContactRules.FindFlight(house, room.Floor, point) is not null || HidingRules.IsPositionBlocked(house, room.Floor, point) || HidingRules.OverlapsFurniture(house, room.Floor, point, 0.25f)) continue;
            // A draw of 15 gives length 0.25, and a draw of 13 gives thickness 0.20.
            var length = 0.1f + rng.Next(16) * 0.01f; var thickness = 0.07f + rng.Next(14) * 0.01f;
            var height = paper ? 0.008f : 0.013f + rng.Next(3) * 0.007f;
            // Centre height is half the box height plus 0.007, so the bottom sits 0.007 above the
            // floor; paper at 0.008 is centred at 0.011.
            batches.Add(paper ? "FallenPaper" : "PlasterSlivers", SpatialPosition(point, room.Floor, height * 0.5f + 0.007f), new Vector3(length, height, thickness), paper ? new Color("#766e58") : dust);
        }
    }

    private static void BuildEstateBoiler(FixtureModel f)
    {
        // handle turns a cylinder a quarter turn about X so its axis, which runs along Y by
        // default, points along Z for front-facing discs.
        var cast = FixtureMetal("#343a35", 0.69f); var dark = FixtureMetal("#272c2a", 0.79f); var copper = FixtureMetal("#826045", 0.52f); var brass = FixtureMetal("#9d8661", 0.52f); var enamel = FixtureEnamel("#b5a68b"); var glass = MakeMaterial(new Color("#151b18"), roughness: .95f); var handle = Vector3.Right * (Mathf.Pi * .5f);
        // Heavy cast furnace casing on a dark plinth and feet.
        f.Box(dark, new(0, .065f, 0), new(.91f, .13f, .87f)); foreach (var x in new[] { -.28f, .28f }) f.Box(dark, new(x, .21f, -.035f), new(.16f, .24f, .61f));
        // The casing is centred at 1.11 with height 1.51, so its top is at 1.865, where the
        // flattened sphere sits to dome it.
        f.Cylinder(cast, new(-.07f, 1.11f, -.035f), new(.69f, 1.51f, .82f)); f.Sphere(cast, new(-.07f, 1.865f, -.035f), new(.687f, .32f, .814f));
        // The bands are slightly wider than the casing (0.74 against 0.69), so they stand proud at
        // their fixed heights.
        f.Cylinder(dark, new(-.07f, .36f, -.035f), new(.72f, .15f, .85f)); foreach (var y in new[] { .49f, .85f, 1.48f, 1.78f }) f.Ring(dark, new(-.07f, y, -.035f), new(.74f, .067f, .86f));
        // Feed door with its glass window, a copper plate and the pipework.
        f.Cylinder(cast, new(-.055f, .68f, .375f), new(.38f, .075f, .43f), handle); f.Cylinder(glass, new(-.055f, .68f, .418f), new(.27f, .018f, .29f), handle);
        f.Box(copper, new(.089f, .74f, .439f), new(.093f, .034f, .045f));
        // A dark flue rises from the dome. A copper riser goes up to 2.55 and turns back toward
        // -Z, and a short copper pipe runs forward at 0.53.
        f.Pipe(dark, new(-.17f, 2.02f, -.21f), new(-.17f, 2.71f, -.21f), .084f); f.Pipe(copper, new(.26f, .45f, -.09f), new(.26f, 2.55f, -.09f), .044f); f.Pipe(copper, new(.26f, 2.55f, -.09f), new(.26f, 2.55f, -.4f), .044f); f.Pipe(copper, new(.31f, .53f, -.03f), new(.31f, .53f, .454f), .039f);
        // Brass collars sit at the riser's x and z, spaced along its length.
        foreach (var y in new[] { .77f, 1.46f, 2.05f, 2.5f }) f.Cylinder(brass, new(.26f, y, -.09f), new(.126f, .074f, .135f));
        // Gauge stack from back to front: stem, brass bezel, enamel face and a thin dark needle
        // box.
        f.Pipe(brass, new(.18f, 1.66f, .28f), new(.18f, 1.86f, .38f), .026f); f.Cylinder(brass, new(.18f, 1.88f, .397f), new(.154f, .057f, .204f), handle); f.Cylinder(enamel, new(.18f, 1.88f, .426f), new(.129f, .013f, .174f), handle); f.Box(glass, new(.195f, 1.897f, .437f), new(.012f, .058f, .007f));
    }

    /// <summary>
    /// Adds a wall finish that depends on room kind. Guest suites get rails and return early,
    /// conservatories and guest landings get a damp stain, and every other kind gets nothing.
    /// </summary>
    private void AddEstateRoomFinish(MansionRoom room, float wallZ, Texture2D wood)
    {
        // inward is the opposite of outward in AddRoomGroundDetails: it points from wallZ into the
        // room.
        var inward = room.Center.Y < 0f ? 1f : -1f; var baseY = room.Floor * FloorHeight;
        if (room.Kind == MansionRoomKind.GuestSuite)
        {
            var shaftX = room.Center.X - room.Size.X * .27f; var paper = MakeMaterial(new Color("#635047"), texture: LoadMansionSurface("rough_linen"), roughness: .96f);
            var rail = new BoxMesh { Size = new Vector3(.068f, 2.39f, .073f) };
            // Two groups of four rails, one on each side of shaftX, start 0.89 out and step 0.061.
            // Odd columns sit 0.028 further off the wall, so the rails are staggered. All of them
            // share one BoxMesh.
            foreach (var side in new[] { -1f, 1f })
                for (var column = 0; column < 4; column++) AddPrimitive(_houseRoot, rail, new Vector3(shaftX + side * (.89f + column * .061f), baseY + 1.46f, wallZ + inward * (.165f + column % 2 * .028f)), paper);
            // The top rail is 2.43 wide, so it reaches past the outermost rails at 0.89 + 3 ×
            // 0.061 = 1.073 from shaftX.
            AddBox($"GuestCurtainRail{room.Id}", new Vector3(shaftX, baseY + 2.69f, wallZ + inward * .14f), new Vector3(2.43f, .048f, .071f), new Color("#685041"), wood, .83f);
            return;
        }
        if (room.Kind is not (MansionRoomKind.Conservatory or MansionRoomKind.GuestLanding)) return;
        // Compiled once and shared by every damp decal. The stain texture is sampled at two
        // scales, opacity rises with UV.y plus noise, and it fades out within 0.045 of the left
        // and right edges.
        _estateDampShader ??= new Shader
        {
            Code = """
shader_type spatial;
render_mode blend_mix, depth_draw_never;
uniform sampler2D stain_texture : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
uniform vec2 span;
void fragment() {
    vec2 u = vec2(UV.x * span.x * 0.42, UV.y * span.y);
    float damp = texture(stain_texture, u * vec2(1.5, 0.56) + vec2(0.1, 0.7)).r;
    float runs = texture(stain_texture, u * vec2(4.8, 0.32) + vec2(0.2, 0.41)).r;
    float edge = smoothstep(0.12, 0.91, UV.y + damp * 0.39 + runs * 0.21);
    ALBEDO = mix(vec3(0.052, 0.059, 0.046), vec3(0.093, 0.124, 0.080), damp);
    ROUGHNESS = 0.77;
    ALPHA = edge * (0.24 + 0.36 * runs) * smoothstep(0.0, 0.045, min(UV.x, 1.0 - UV.x));
}
"""
        };
        // Each room gets its own material so its span value can differ while the shader stays
        // shared.
        var material = new ShaderMaterial { Shader = _estateDampShader };
        // The same span sizes the quad and feeds the shader, so the stain's texture scale follows
        // the wall's real width.
        var span = new Vector2(room.Size.X - .16f, 1.54f);
        material.SetShaderParameter("stain_texture", LoadMansionSurface("damaged_plaster")); material.SetShaderParameter("span", span);
        // A quad faces +Z, so it is turned half a turn when inward is negative so that it faces
        // into the room.
        var rotation = Vector3.Up * (inward > 0f ? 0f : Mathf.Pi);
        // Centred 0.81 up with height 1.54, its bottom is at 0.04 and it sits 0.06 in front of the
        // wall plane; it casts no shadow.
        AddPrimitive(_houseRoot, new QuadMesh { Size = span }, new Vector3(room.Center.X, baseY + .81f, wallZ + inward * .06f), material, null, rotation, $"DampStone{room.Id}").CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
    }

    /// <summary>Adds a valve mount with a hand wheel at the room's wet-pressure outlet, if it has one.</summary>
    private void AddWetPressureMount(HouseState house, MansionRoom room)
    {
        if (WetPressureRules.FindOutlet(house, room.Id) is not { } outlet) return;
        var position = SpatialPosition(outlet.Position, outlet.Floor, outlet.Height); var direction = new Vector3(outlet.Direction.X, 0f, outlet.Direction.Y);
        // Yaw from atan2(x, z) turns the mount's +Z toward the outlet direction; a direction of
        // (1, 0) gives π/2.
        var mount = new Node3D { Name = $"PressureValve{room.Id}", Position = position, Rotation = Vector3.Up * Mathf.Atan2(direction.X, direction.Z) }; _houseRoot.AddChild(mount);
        var iron = FixtureMetal("#76523d", .65f); var brass = FixtureMetal("#877756", .55f); var dark = FixtureMetal("#343b36", .74f); var handle = Vector3.Right * (Mathf.Pi * .5f);
        // Back-plate and short spindle behind the hand wheel.
        AddPrimitive(mount, new CylinderMesh { Height = .094f, TopRadius = .045f, BottomRadius = .045f, RadialSegments = 12 }, Vector3.Back * -.032f, iron, null, handle);
        // The parts stack along local Z at -0.032, 0.004 and 0.02, from back-plate to cap.
        AddPrimitive(mount, new CylinderMesh { Height = .026f, TopRadius = .053f, BottomRadius = .053f, RadialSegments = 8 }, Vector3.Back * .004f, brass, null, handle);
        AddPrimitive(mount, new CylinderMesh { Height = .009f, TopRadius = .024f, BottomRadius = .024f, RadialSegments = 10 }, Vector3.Back * .02f, dark, null, handle);
        // The wheel is its own node so it can be moved apart from the mount.
        var wheel = new Node3D { Position = new Vector3(0f, .123f, -.036f) }; mount.AddChild(wheel);
        AddPrimitive(wheel, new TorusMesh { InnerRadius = .063f, OuterRadius = .077f, Rings = 12, RingSegments = 7 }, Vector3.Zero, brass, null, handle);
        for (var spoke = 0; spoke < 3; spoke++)
        {
            // Three spokes 120° apart, each centred 0.029 from the hub and rolled about Z so it
            // points outward.
            var angle = spoke * Mathf.Tau / 3f;
            AddPrimitive(wheel, new BoxMesh { Size = new Vector3(.068f, .013f, .018f) }, new Vector3(MathF.Cos(angle), MathF.Sin(angle), 0f) * .029f, iron, null, Vector3.Back * angle);
        }
        // A second call for the same room replaces the earlier entry.
        _wetPressureValves[room.Id] = wheel;
    }

    /// <summary>Returns true when the room got its own landmark set.</summary>
    private bool AddExpeditionLandmark(MansionRoom room, float wallZ, Texture2D timber)
    {
        // Only these three kinds get a landmark; other kinds return false and nothing is added.
        if (room.Kind is not (MansionRoomKind.Ossuary or MansionRoomKind.AnatomyTheatre or MansionRoomKind.BellTower)) return false;
        // The landmark origin is 22% of the room width right of centre, at floor level on the wall
        // plane.
        var inward = room.Center.Y < 0f ? 1f : -1f; var origin = new Vector3(room.Center.X + room.Size.X * .22f, room.Floor * FloorHeight, wallZ); var prefix = $"ExpeditionRoom{room.Id}";
        var stone = LoadMansionSurface("damaged_plaster");
        if (room.Kind is MansionRoomKind.Ossuary or MansionRoomKind.AnatomyTheatre)
        {
            var size = new Vector2(room.Size.X - .11f, room.Size.Y - .11f);
            // Repeat count is size divided by tile size: a 6 × 4 ossuary gives 5.89 × 3.89 / 0.64,
            // about 9.2 × 6.1 tiles.
            var floorTile = room.Kind == MansionRoomKind.Ossuary ? MakeServiceTile("#5e574e", "#7a7060", size / .64f) : MakeServiceTile("#68786e", "#a39d88", size / .35f, true);
            AddPrimitive(_houseRoot, new PlaneMesh { Size = size }, SpatialPosition(room.Center, room.Floor, .019f), floorTile);
        }
        switch (room.Kind)
        {
            case MansionRoomKind.Ossuary: AddOssuaryCrypts(prefix, origin, inward, stone); break;
            case MansionRoomKind.AnatomyTheatre:
                // The board is centred 1.96 up and 0.1 off the wall, and later layers step further
                // in by inward.
                var board = origin + new Vector3(0f, 1.96f, inward * .1f);
                AddBox(prefix + "ObservationBoardFrame", board, new Vector3(3.65f, 1.72f, .1f), new Color("#543c29"), timber, .6f);
                AddBox(prefix + "ObservationBoard", board + new Vector3(0f, 0f, inward * .058f), new Vector3(3.45f, 1.54f, .03f), new Color("#263830"), stone, .8f);
                AddLandmarkLabel(prefix, "ANATOMY THEATRE", board + new Vector3(0f, .42f, inward * .083f), inward, new Color("#aaa89a"));
                for (var rule = 0; rule < 4; rule++)
                {
                    // Each rule is 0.29 shorter and 0.19 lower: lengths are 2.6, 2.31, 2.02 and
                    // 1.73.
                    var length = 2.6f - rule * .29f; AddBox(prefix + "ChalkRule", board + new Vector3(-.12f, .17f - rule * .19f, inward * .078f), new Vector3(length, .012f, .008f), new Color("#7e8576"));
                    // Each chalk mark shifts 0.37 right per row and leans by -0.25 rad.
                    AddBox(prefix + "ChalkMark", board + new Vector3(-.87f + rule * .37f, .095f - rule * .19f, inward * .077f), new Vector3(.013f, .13f, .011f), new Color("#a08b78")).Rotation = Vector3.Back * -.25f;
                }
                break;
            case MansionRoomKind.BellTower: AddTowerBell(prefix, origin, inward, timber); break;
        }
        return true;
    }

    /// <summary>
    /// Builds a wall of three niches at x offsets of -1.12, 0 and 1.12. Each niche has a sill, two
    /// jambs and three skulls, layered off the wall by inward.
    /// </summary>
    private void AddOssuaryCrypts(string prefix, Vector3 center, float inward, Texture2D stone)
    {
        var sandstone = new Color("#756b5c"); var lintelColor = new Color("#968674"); var skullMaterial = MakeMaterial(new Color("#a89773"), roughness: .92f); var darkHole = MakeMaterial(new Color("#393127"), roughness: .94f);
        // One unit sphere and one capsule are shared by every instance, and each skull or socket
        // is sized through its node Scale.
        var skullMesh = new SphereMesh { Radius = .5f, Height = 1f, RadialSegments = 12, Rings = 6 };
        var boneMesh = new CapsuleMesh { Radius = .018f, Height = .25f, RadialSegments = 8, Rings = 3 };
        // Three dressed sandstone recesses under a projecting lintel.
        AddBox(prefix + "CryptWall", center + new Vector3(0f, 1.51f, inward * .07f), new Vector3(3.66f, 2.46f, .13f), sandstone, stone, .4f);
        AddBox(prefix + "CryptLintel", center + new Vector3(0f, 2.78f, inward * .16f), new Vector3(3.82f, .19f, .32f), lintelColor, stone, .45f);
        AddLandmarkLabel(prefix, "OSSUARY", center + new Vector3(0f, 2.77f, inward * .331f), inward, new Color("#322c21"));
        for (var column = -1; column <= 1; column++)
        {
            var archCenter = center + new Vector3(column * 1.12f, 1.57f, inward * .142f);
            AddBox(prefix + "CryptNiche", archCenter, new Vector3(.83f, 1.15f, .019f), new Color("#27241f"), stone, .7f);
            AddBox(prefix + "CryptSill", archCenter + new Vector3(0f, -.6f, inward * .048f), new Vector3(.96f, .13f, .29f), lintelColor, stone, .65f);
            foreach (var side in new[] { -1f, 1f }) AddBox(prefix + "CryptJamb", archCenter + new Vector3(side * .47f, 0f, inward * .012f), new Vector3(.14f, 1.29f, .26f), sandstone, stone, .65f);
            for (var skull = 0; skull < 3; skull++)
            {
                // Skulls are 0.2 apart starting at -0.23, each 0.013 higher than the last.
                var skullCenter = archCenter + new Vector3(-.23f + skull * .2f, -.43f + skull * .013f, inward * .076f);
                AddPrimitive(_houseRoot, skullMesh, skullCenter + Vector3.Up * .051f, skullMaterial).Scale = new Vector3(.113f, .135f, .112f);
                AddPrimitive(_houseRoot, boneMesh, skullCenter + new Vector3(.025f, -.021f, inward * .039f), skullMaterial, null, Vector3.Back * (1.06f + skull * .24f));
                // Two small dark flattened spheres on each skull's front form its eye sockets.
                foreach (var side in new[] { -.021f, .021f }) AddPrimitive(_houseRoot, skullMesh, skullCenter + new Vector3(side, .042f, inward * .05f), darkHole).Scale = new Vector3(.029f, .027f, .013f);
            }
        }
    }

    /// <summary>
    /// Hangs the bell from a yoke 3.23 above the floor and 0.75 out from the wall.
    /// </summary>
    private void AddTowerBell(string prefix, Vector3 center, float inward, Texture2D timber)
    {
        var yoke = center + new Vector3(0f, 3.23f, inward * .75f); var wood = new Color("#514333"); var iron = FixtureMetal("#79634a", .68f); var brass = FixtureMetal("#988164", .56f);
        AddBox(prefix + "BellYoke", yoke, new Vector3(1.62f, .25f, .29f), wood, timber, .4f);
        foreach (var side in new[] { -.71f, .71f })
            AddBox(prefix + "BellCeilingBrace", yoke + new Vector3(side, .16f, 0f), new Vector3(.24f, .36f, .37f), wood, timber, .5f);
        // mouth is the reference point 0.61 below the yoke, and the body, skirt, lip, dark disc
        // and clapper are placed down from it.
        var mouth = yoke - Vector3.Up * .61f;
        // Bell body plus flared skirt, lip ring and dark mouth.
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .27f, BottomRadius = .46f, Height = .59f, RadialSegments = 28 }, mouth + Vector3.Up * .16f, iron).Name = prefix + "BronzeBell";
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .46f, BottomRadius = .66f, Height = .27f, RadialSegments = 28 }, mouth - Vector3.Up * .255f, iron);
        AddPrimitive(_houseRoot, new TorusMesh { InnerRadius = .61f, OuterRadius = .685f, Rings = 24, RingSegments = 8 }, mouth - Vector3.Up * .385f, brass);
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .603f, BottomRadius = .603f, Height = .01f, RadialSegments = 28 }, mouth - Vector3.Up * .393f, MakeMaterial(new Color("#25211c"), roughness: .94f));
        // Clapper inside the mouth.
        AddPrimitive(_houseRoot, new SphereMesh { Radius = .09f, Height = .18f, RadialSegments = 12, Rings = 6 }, mouth - Vector3.Up * .455f, brass);
    }

    /// <summary>
    /// Builds the table under one root at the prop's floor position. X width comes from
    /// HalfExtents.X and Z depth from HalfExtents.Y.
    /// </summary>
    private Node3D AddExpeditionExamTable(HouseProp prop)
    {
        var root = new Node3D { Name = $"ExamTable{prop.Id}", Position = SpatialPosition(prop.Position, prop.Floor, 0f) }; _houseRoot.AddChild(root);
        var frame = FixtureMetal("#42494a", .73f); var porcelain = MakeMaterial(new Color("#a09c8a"), roughness: .83f); var instruments = MakeMaterial(new Color("#726a5b"), roughness: .8f);
        var sx = prop.HalfExtents.X * 2f; var sz = prop.HalfExtents.Y * 2f;
        // Adds each box under root, so the whole table moves with that node.
        void Part(Vector3 p, Vector3 s, Material m) => AddPrimitive(root, new BoxMesh { Size = s }, p, m);
        Part(new(0f, .88f, 0f), new(sx, .1f, sz), frame); Part(new(0f, .94f, 0f), new(sx - .082f, .04f, sz - .08f), porcelain);
        Part(new(-.38f, .962f, .14f), new(.57f, .003f, .39f), instruments);
        // Low tie-rod frame and four legs.
        Part(new(0f, .37f, 0f), new(sx - .13f, .055f, sz - .16f), frame);
        // Legs are inset 0.09 in X and 0.1 in Z. They are centred at 0.44 with height 0.88, so
        // their tops reach 0.88 inside the top frame, whose bottom is at 0.83.
        foreach (var x in new[] { -prop.HalfExtents.X + .09f, prop.HalfExtents.X - .09f })
            foreach (var z in new[] { -prop.HalfExtents.Y + .1f, prop.HalfExtents.Y - .1f }) Part(new(x, .44f, z), new(.08f, .88f, .08f), frame);
        return root;
    }
}
