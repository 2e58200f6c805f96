/*
 * Builds the procedural 3D meshes for room fixtures, service cupboards and the farmhouse's outdoor
 * field. It does this by stacking boxes, cylinders, spheres, pipes and lathe-style shells under
 * anchor nodes attached to _houseRoot. Each fixture anchor is scaled to the prop or hide-spot
 * footprint, so builders draw in a unit footprint: X and Z run roughly -0.5 to 0.5, and Y stays in
 * true height. The field and boundary builders instead work in world coordinates. They route most
 * repeated slabs through StaticFloorBatches and add only a few standalone primitives and
 * occluders.
 */
using System;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Returns false with a null fixture for prop kinds that have no builder, leaving the caller to
    /// handle them another way. Otherwise it creates the anchor, parents it before any geometry is
    /// built, fills it through the chosen builder, and then hands it to DressRoomFixture.
    /// </summary>
    private bool TryAddRoomFixture(HouseProp prop, out Node3D fixture)
    {
        // Each builder is static and receives only the FixtureModel wrapper, so all of its
        // placement comes from the anchor transform set below.
        Action<FixtureModel> build = prop.Kind switch
        {
            HousePropKind.KitchenRange => BuildKitchenRange,
            HousePropKind.KitchenCounter => BuildKitchenCounter,
            HousePropKind.Bathtub => BuildBathtub,
            HousePropKind.Sink => BuildSink,
            HousePropKind.Toilet => BuildToilet,
            HousePropKind.Workbench => BuildWorkbench,
            HousePropKind.MetalShelf => BuildMetalShelf,
            HousePropKind.WashingMachine => BuildWashingMachine,
            HousePropKind.Boiler => BuildEstateBoiler,
            HousePropKind.GarageCar => BuildGarageCar,
            _ => null
        };
        if (build == null)
        {
            fixture = null;
            return false;
        }

        // Scaling X and Z by twice the half extents turns the builders' unit footprint into the
        // real one. For example, half extents (0.6, 0.3) give a scale of (1.2, 1, 0.6), so a box
        // at local x 0.25 sits 0.3 from the centre. Props that do not face south are turned by π
        // about Y.
        fixture = new Node3D
        {
            Name = $"{prop.Kind}{prop.Id}",
            Position = SpatialPosition(prop.Position, prop.Floor),
            Rotation = new Vector3(0f, prop.FacesSouth ? 0f : Mathf.Pi, 0f),
            Scale = new Vector3(prop.HalfExtents.X * 2f, 1f, prop.HalfExtents.Y * 2f),
        };
        _houseRoot.AddChild(fixture);
        build(new FixtureModel(fixture));
        DressRoomFixture(prop, fixture);
        return true;
    }

    /// <summary>
    /// Loads the worn wood albedo on every call and tints it, so each call returns a separate
    /// material instance.
    /// </summary>
    private static StandardMaterial3D FixtureOak(Color tint)
    {
        Texture2D texture = ResourceLoader.Load<Texture2D>("res://assets/polyhaven/wood_floor_worn/albedo.jpg");
        return MakeMaterial(tint, 0f, texture, 0.8f, 0.94f);
    }

    /// <summary>
    /// The second argument is passed to MakeMaterial as roughness and defaults to 0.58.
    /// </summary>
    private static StandardMaterial3D FixtureMetal(string color, float roughness = 0.58f) =>
        MakeMaterial(new Color(color), 0f, null, 1f, roughness, 0.68f);

    /// <summary>
    /// Uses the same MakeMaterial slots as FixtureMetal, with a fixed 0.42 and a 0 in the final
    /// argument.
    /// </summary>
    private static StandardMaterial3D FixtureEnamel(string color) =>
        MakeMaterial(new Color(color), 0f, null, 1f, 0.42f, 0f);

    /// <summary>
    /// Only kitchens, laundries, garages, boiler rooms and furnace rooms get a cupboard, and a null
    /// room kind falls through to false. Boiler and furnace rooms get a boarded bay. Kitchens get
    /// an open carcass with two hinged leaf nodes recorded in _cupboardLeaves. Laundries and
    /// garages get a solid block with flat leaves.
    /// </summary>
    private bool TryAddServiceCupboard(HideSpotState spot, MansionRoomKind? roomKind)
    {
        if (roomKind is not (MansionRoomKind.Kitchen
            or MansionRoomKind.Laundry or MansionRoomKind.Garage
            or MansionRoomKind.BoilerRoom or MansionRoomKind.FurnaceRoom))
        {
            return false;
        }

        // The facing is chosen from the sign of the spot's Y position rather than from a facing
        // flag. A negative Y keeps rotation 0, and zero or positive Y turns the anchor by π.
        Node3D anchor = new()
        {
            Name = $"Shelter{spot.Id}",
            Position = SpatialPosition(spot.Position, spot.Floor),
            Rotation = new Vector3(0f, spot.Position.Y < 0f ? 0f : Mathf.Pi, 0f),
            Scale = new Vector3(spot.FootprintHalfExtents.X * 2f, 1f, spot.FootprintHalfExtents.Y * 2f),
        };
        _houseRoot.AddChild(anchor);
        FixtureModel f = new(anchor);
        StandardMaterial3D hardware = FixtureMetal("#777161", 0.58f);
        StandardMaterial3D grip = FixtureMetal("#a49b81", 0.37f);

        if (roomKind is MansionRoomKind.BoilerRoom or MansionRoomKind.FurnaceRoom)
        {
            // A standing, boarded bay: a dark hollow behind three slatted boards.
            StandardMaterial3D frameWood = FixtureMetal("#4a5451", 0.76f);
            StandardMaterial3D boardGap = FixtureMetal("#303934", 0.68f);

            // The dark back box stops 0.014 short of the front so the boards at z 0.47 to 0.497
            // read as standing in front of a hollow.
            f.Box(boardGap, new Vector3(0f, 1.006f, -0.014f), new Vector3(1f, 2.012f, 0.95f));
            f.Box(frameWood, new Vector3(0f, 2.017f, 0f), new Vector3(1f, 0.046f, 1f));
            // Three boards 0.302 wide, centred 0.322 apart, span about -0.473 to 0.473 of the unit
            // width.
            foreach (float x in new[] { -0.322f, 0f, 0.322f })
            {
                f.Box(frameWood, new Vector3(x, 1.034f, 0.47f), new Vector3(0.302f, 1.900f, 0.048f));
                for (int slat = 0; slat < 3; slat++)
                {
                    // The three slats step upward by 0.048, landing at heights 1.660, 1.708 and
                    // 1.756.
                    f.Box(boardGap, new Vector3(x, 1.660f + (slat * 0.048f), 0.497f), new Vector3(0.167f, 0.016f, 0.005f));
                }

                f.Box(hardware, new Vector3(x + 0.089f, 1.130f, 0.497f), new Vector3(0.038f, 0.112f, 0.006f));
                f.Box(grip, new Vector3(x + 0.089f, 1.130f, 0.503f), new Vector3(0.018f, 0.056f, 0.004f));
            }

            // The bay has no moving leaves, so nothing is added to _cupboardLeaves for it.
            return true;
        }

        bool openRun = roomKind == MansionRoomKind.Kitchen;
        StandardMaterial3D frame = FixtureOak(new Color(openRun ? "#6e4d32" : "#737d73"));
        StandardMaterial3D panels = FixtureOak(new Color(openRun ? "#967555" : "#a4aa9c"));
        // Creates a leaf node whose origin is the hinge line at hingeX, so rotating that node
        // swings the leaf about its hinge. The hinge cylinders are drawn on the anchor model, not
        // the leaf, so they stay put while the leaf turns.
        Node3D BuildDoor(float x, float hingeX)
        {
            Node3D leaf = new()
            {
                Name = x < 0f ? "LeftLeaf" : "RightLeaf",
                Position = new Vector3(hingeX, 0f, 0.46f),
            };
            anchor.AddChild(leaf);
            BuildLeaf(new FixtureModel(leaf), x, leaf.Position);
            foreach (float hinge in new[] { 0.49f, 1.74f })
            {
                f.Cylinder(hardware, new Vector3(hingeX, hinge, 0.486f), new Vector3(0.018f, 0.090f, 0.025f));
            }

            return leaf;
        }

        // Subtracting offset keeps the geometry in the same anchor-space spot whether it is drawn
        // on a hinge node or directly on the anchor. The knob sits at x times 0.37; for the left
        // leaf at -0.234 that is about -0.087, near the meeting edge.
        void BuildLeaf(FixtureModel leaf, float x, Vector3 offset)
        {
            leaf.Box(panels, new Vector3(x, 1.108f, 0.472f) - offset, new Vector3(0.445f, 1.750f, 0.04f));
            leaf.Box(frame, new Vector3(x, 1.422f, 0.494f) - offset, new Vector3(0.341f, 0.818f, 0.010f));
            leaf.Box(frame, new Vector3(x, 0.599f, 0.494f) - offset, new Vector3(0.341f, 0.555f, 0.010f));
            leaf.Sphere(hardware, new Vector3(x * 0.37f, 1.030f, 0.495f) - offset, new Vector3(0.037f, 0.065f, 0.044f));
            leaf.Sphere(grip, new Vector3(x * 0.37f, 1.043f, 0.518f) - offset, new Vector3(0.023f, 0.033f, 0.014f));
        }

        // Both the kitchen and the solid variant share this top slab at 2.073.
        f.Box(panels, new Vector3(0f, 2.073f, 0f), new Vector3(1f, 0.065f, 1f));
        if (openRun)
        {
            // Carcass, side uprights, plinth, cornice and shelves.
            f.Box(frame, new Vector3(0f, 1.023f, -0.440f), new Vector3(0.960f, 2.046f, 0.090f));
            foreach (float side in new[] { -1f, 1f })
            {
                f.Box(frame, new Vector3(side * 0.455f, 1.023f, -0.014f), new Vector3(0.05f, 2.046f, 0.940f));
            }

            f.Box(frame, new Vector3(0f, 0.115f, 0.447f), new Vector3(0.880f, 0.230f, 0.072f));
            f.Box(frame, new Vector3(0f, 2.015f, 0.447f), new Vector3(0.880f, 0.062f, 0.072f));
            foreach (float shelfHeight in new[] { 0.130f, 0.890f, 1.480f })
            {
                f.Box(frame, new Vector3(0f, shelfHeight, -0.028f), new Vector3(0.880f, 0.055f, 0.890f));
            }

            StandardMaterial3D latch = FixtureMetal("#6e6953", 0.79f);
            f.Cylinder(latch, new Vector3(0.190f, 1.586f, 0.130f), new Vector3(0.142f, 0.154f, 0.180f));
            f.Cylinder(latch, new Vector3(0.310f, 1.608f, -0.060f), new Vector3(0.125f, 0.198f, 0.150f));
            // The left leaf is centred at -0.234 with its hinge at -0.448, near the carcass side
            // at -0.455. The right leaf mirrors it.
            Node3D left = BuildDoor(-0.234f, -0.448f);
            Node3D right = BuildDoor(0.234f, 0.448f);
            // The entry is keyed by spot id, so a second cupboard with the same id replaces the
            // stored pair.
            _cupboardLeaves[spot.Id] = (left, right);
        }
        else
        {
            // The laundry and garage cupboard is a solid block. Its leaves are drawn straight onto
            // the anchor with zero offset, so they cannot swing and are not registered.
            f.Box(frame, new Vector3(0f, 1.023f, -0.014f), new Vector3(0.960f, 2.046f, 0.940f));
            foreach (float x in new[] { -0.234f, 0.234f })
            {
                BuildLeaf(f, x, Vector3.Zero);
            }
        }

        return true;
    }

    /// <summary>
    /// Builds a cooker body, a steel top and a back panel, then two oven doors, each with a dark
    /// window strip and a brass handle. It adds four burners with rings at x ±0.25 and z -0.20 or
    /// 0.18, a copper pan on the back-left burner, and an upright at the back centre.
    /// </summary>
    private static void BuildKitchenRange(FixtureModel f)
    {
        StandardMaterial3D enamel = FixtureMetal("#303230", 0.68f);
        StandardMaterial3D steel = FixtureMetal("#575954", 0.58f);
        StandardMaterial3D brass = FixtureMetal("#8d7850", 0.53f);
        StandardMaterial3D ring = MakeMaterial(new Color("#151515"), 0f, null, 1f, 0.94f, 0f);
        f.Box(enamel, new Vector3(0f, 0.490f, 0f), new Vector3(0.95f, 0.98f, 0.88f));
        f.Box(steel, new Vector3(0f, 0.987f, 0.005f), new Vector3(1f, 0.062f, 0.97f));
        f.Box(enamel, new Vector3(0f, 1.1f, -0.440f), new Vector3(0.96f, 0.23f, 0.10f));
        foreach (float x in new[] { -0.25f, 0.25f })
        {
            f.Box(steel, new Vector3(x, 0.520f, 0.448f), new Vector3(0.40f, 0.52f, 0.036f));
            f.Box(enamel, new Vector3(x, 0.520f, 0.471f), new Vector3(0.37f, 0.47f, 0.028f));
            f.Box(ring, new Vector3(x, 0.460f, 0.489f), new Vector3(0.28f, 0.075f, 0.014f));
            f.Box(brass, new Vector3(x, 0.690f, 0.489f), new Vector3(0.14f, 0.026f, 0.022f));
            foreach (float z in new[] { -0.20f, 0.18f })
            {
                f.Cylinder(ring, new Vector3(x, 1.026f, z), new Vector3(0.15f, 0.022f, 0.26f));
                f.Ring(steel, new Vector3(x, 1.041f, z), new Vector3(0.18f, 0.021f, 0.29f));
            }
        }

        StandardMaterial3D copper = FixtureMetal("#79533c", 0.69f);
        // The pan is centred on the back-left burner position (-0.25, -0.20), so moving that
        // burner needs this shell and the handle box below moved too.
        f.Shell(copper, new Vector3(-0.25f, 1.057f, -0.20f), 1f, new[] {
            new Vector3(0f, 0.061f, 0.094f), new Vector3(0.036f, 0.086f, 0.123f), new Vector3(0.210f, 0.086f, 0.123f),
            new Vector3(0.210f, 0.075f, 0.112f), new Vector3(0.022f, 0.065f, 0.102f), new Vector3(0.022f, 0.001f, 0.001f) });
        f.Box(copper, new Vector3(-0.15f, 1.222f, -0.20f), new Vector3(0.065f, 0.026f, 0.058f));
        f.Box(enamel, new Vector3(0f, 1.330f, -0.348f), new Vector3(0.115f, 0.44f, 0.18f));
    }

    /// <summary>
    /// Layers a dark recessed carcass under an oak top and back rail. Three door columns sit at x
    /// -0.32, 0 and 0.32, each with a drawer front, a lower door, a shadow inset and an iron pull.
    /// A board and two stacked enamel discs rest on the top.
    /// </summary>
    private static void BuildKitchenCounter(FixtureModel f)
    {
        StandardMaterial3D oak = FixtureOak(new Color("#8a6650"));
        StandardMaterial3D shadow = FixtureOak(new Color("#5e4938"));
        StandardMaterial3D iron = FixtureMetal("#665948", 0.58f);
        f.Box(shadow, new Vector3(0f, 0.435f, -0.018f), new Vector3(0.97f, 0.87f, 0.91f));
        f.Box(oak, new Vector3(0f, 0.901f, 0f), new Vector3(1f, 0.1f, 1f));
        f.Box(shadow, new Vector3(0f, 0.970f, -0.460f), new Vector3(0.98f, 0.08f, 0.08f));
        foreach (float x in new[] { -0.32f, 0f, 0.32f })
        {
            f.Box(oak, new Vector3(x, 0.715f, 0.447f), new Vector3(0.293f, 0.2f, 0.045f));
            f.Box(oak, new Vector3(x, 0.346f, 0.447f), new Vector3(0.293f, 0.5f, 0.045f));
            f.Box(shadow, new Vector3(x, 0.345f, 0.473f), new Vector3(0.215f, 0.377f, 0.016f));
            f.Box(iron, new Vector3(x, 0.715f, 0.486f), new Vector3(0.093f, 0.024f, 0.025f));
        }

        f.Box(FixtureOak(new Color("#a07b50")), new Vector3(-0.26f, 0.967f, 0.1f), new Vector3(0.24f, 0.032f, 0.45f));
        f.Cylinder(FixtureEnamel("#9a9277"), new Vector3(0.33f, 0.964f, -0.11f), new Vector3(0.18f, 0.026f, 0.26f));
        f.Cylinder(FixtureEnamel("#8a866f"), new Vector3(0.33f, 0.986f, -0.11f), new Vector3(0.17f, 0.025f, 0.25f));
    }

    /// <summary>
    /// Builds the tub from one lathe shell, four iron feet at x ±0.34 and z ±0.28, and a disc
    /// inside at 0.244 with a small iron plug. A brass riser and spout stand at x -0.28 near the
    /// back, and an iron collar sits at the burst nozzle.
    /// </summary>
    private static void BuildBathtub(FixtureModel f)
    {
        StandardMaterial3D enamel = FixtureEnamel("#a6a898");
        StandardMaterial3D iron = FixtureMetal("#555045", 0.7f);
        StandardMaterial3D brass = FixtureMetal("#827055", 0.58f);
        f.Shell(enamel, Vector3.Zero, 0.72f, new[] {
            new Vector3(0.105f, 0.280f, 0.310f), new Vector3(0.150f, 0.400f, 0.41f), new Vector3(0.290f, 0.460f, 0.456f), new Vector3(0.580f, 0.490f, 0.486f),
            new Vector3(0.633f, 0.500f, 0.497f), new Vector3(0.663f, 0.491f, 0.485f), new Vector3(0.663f, 0.445f, 0.435f), new Vector3(0.627f, 0.435f, 0.421f),
            new Vector3(0.320f, 0.350f, 0.340f), new Vector3(0.229f, 0.290f, 0.291f), new Vector3(0.226f, 0.001f, 0.001f) });
        foreach (float x in new[] { -0.34f, 0.34f })
        {
            foreach (float z in new[] { -0.28f, 0.28f })
            {
                f.Sphere(iron, new Vector3(x, 0.087f, z), new Vector3(0.078f, 0.172f, 0.14f));
            }
        }

        f.Cylinder(FixtureEnamel("#777761"), new Vector3(0f, 0.244f, 0f), new Vector3(0.579f, 0.014f, 0.58f));
        f.Cylinder(iron, new Vector3(-0.22f, 0.254f, 0f), new Vector3(0.039f, 0.012f, 0.062f));
        f.Pipe(brass, new Vector3(-0.28f, 0.025f, -0.416f), new Vector3(-0.28f, 0.813f, -0.416f), 0.022f);
        // The collar's X and Z come from the two-dimensional RoomScareRules constant, with its Y
        // mapped onto the fixture's Z. Changing that constant moves the visible fitting with it.
        // The collar spans 0.582 to 0.658 in height.
        System.Numerics.Vector2 nozzle = RoomScareRules.TubBurstNozzle;
        f.Pipe(iron, new Vector3(nozzle.X, 0.62f - 0.038f, nozzle.Y), new Vector3(nozzle.X, 0.62f + 0.038f, nozzle.Y), 0.039f);
        f.Pipe(brass, new Vector3(-0.28f, 0.813f, -0.416f), new Vector3(-0.28f, 0.811f, -0.29f), 0.017f);
        f.Pipe(iron, new Vector3(-0.34f, 0.756f, -0.420f), new Vector3(-0.23f, 0.756f, -0.420f), 0.011f);
    }

    /// <summary>
    /// Builds a basin from two shells: the lower one scaled 0.77 and the upper one 0.72, shifted
    /// 0.04 toward the front. A drain disc, a supply riser through the burst collar, and two taps
    /// at x ±0.21 complete it.
    /// </summary>
    private static void BuildSink(FixtureModel f)
    {
        StandardMaterial3D enamel = FixtureEnamel("#b0ae9f");
        StandardMaterial3D brass = FixtureMetal("#77684e", 0.49f);
        StandardMaterial3D iron = FixtureMetal("#4c4439", 0.65f);
        f.Shell(enamel, Vector3.Zero, 0.77f, new[] {
            new Vector3(0.005f, 0.300f, 0.400f), new Vector3(0.069f, 0.260f, 0.330f), new Vector3(0.160f, 0.160f, 0.230f), new Vector3(0.660f, 0.180f, 0.260f),
            new Vector3(0.760f, 0.27f, 0.360f), new Vector3(0.78f, 0.001f, 0.001f) });
        f.Shell(enamel, new Vector3(0f, 0f, 0.04f), 0.72f, new[] {
            new Vector3(0.72f, 0.275f, 0.220f), new Vector3(0.760f, 0.400f, 0.340f), new Vector3(0.875f, 0.490f, 0.446f), new Vector3(0.909f, 0.490f, 0.451f),
            new Vector3(0.916f, 0.423f, 0.379f), new Vector3(0.875f, 0.385f, 0.332f), new Vector3(0.808f, 0.227f, 0.206f), new Vector3(0.792f, 0.001f, 0.001f) });
        f.Cylinder(brass, new Vector3(0f, 0.796f, 0.04f), new Vector3(0.073f, 0.009f, 0.094f));
        System.Numerics.Vector2 nozzle = RoomScareRules.SinkBurstNozzle;
        // The riser runs from 0.03 to 0.706 at the nozzle point, and its collar centred at 0.62
        // sits along it. The spout then bends from the riser top back toward z -0.24.
        f.Pipe(brass, new Vector3(nozzle.X, 0.03f, nozzle.Y), new Vector3(nozzle.X, 0.706f, nozzle.Y), 0.023f);
        f.Pipe(iron, new Vector3(nozzle.X, 0.62f - 0.037f, nozzle.Y), new Vector3(nozzle.X, 0.62f + 0.037f, nozzle.Y), 0.036f);
        f.Pipe(brass, new Vector3(nozzle.X, 0.706f, nozzle.Y), new Vector3(nozzle.X, 0.742f, -0.24f), 0.020f);
        foreach (float x in new[] { -0.21f, 0.21f })
        {
            f.Pipe(brass, new Vector3(x, 0.894f, -0.30f), new Vector3(x, 1.03f, -0.30f), 0.020f);
            f.Pipe(brass, new Vector3(x, 1.03f, -0.30f), new Vector3(x, 1.023f, -0.13f), 0.020f);
            f.Pipe(brass, new Vector3(x - 0.065f, 1.014f, -0.360f), new Vector3(x + 0.065f, 1.014f, -0.360f), 0.013f);
        }
    }

    // The farmhouse's fallow field, its footpath to the root cellar, the
    // furrows either side and the masonry around the cellar door.
    private void BuildFarmhouseField(HouseState house, MansionRoom field, MansionRoom cellar,
        StaticFloorBatches batches)
    {
        // Both doors come from FarmhouseCaseFieldRules. Their two-dimensional positions are read
        // as world X and Z for the footpath and masonry below.
        DoorState entrance = FarmhouseCaseFieldRules.FieldEntrance(house);
        DoorState door = FarmhouseCaseFieldRules.CellarGate(house);
        Texture2D oak = LoadMansionSurface("wood_floor_worn");
        Texture2D plaster = LoadMansionSurface("damaged_plaster");

        // The grass and cellar floor are 0.24 thick and centred at -0.12, so their tops sit at
        // ground level 0. The grass is 0.55 larger than the field on each axis.
        BoxMesh grassMesh = new() { Size = new Vector3(field.Size.X + 0.55f, 0.24f, field.Size.Y + 0.55f) };
        Vector3 grassAt = new(field.Center.X, -0.12f, field.Center.Y);
        ShaderMaterial grass = BuildOutbuildingGroundMaterial();
        AddPrimitive(_houseRoot, grassMesh, grassAt, grass, null, null, "FallowField");
        batches.Add("CellarFloor", new Vector3(cellar.Center.X, -0.12f, cellar.Center.Y),
            new Vector3(cellar.Size.X, 0.24f, cellar.Size.Y), new Color("#453e32"), plaster, 0.85f);
        // The cellar roof is centred at 3.63 and overhangs the cellar by 0.28 on every side.
        batches.Add("CellarRoof", new Vector3(cellar.Center.X, 3.63f, cellar.Center.Y),
            new Vector3(cellar.Size.X + 0.56f, 0.38f, cellar.Size.Y + 0.56f), new Color("#454032"), plaster, 0.70f);

        // One slab bridges the gate and the cellar door.
        Vector2 gatePoint = new(entrance.Position.X, entrance.Position.Y);
        Vector2 cellarPoint = new(door.Position.X, door.Position.Y);
        Vector2 chord = cellarPoint - gatePoint;
        Vector2 midpoint = (gatePoint + cellarPoint) * 0.5f;
        StandardMaterial3D path = MakeMaterial(new Color("#7b6853"), 0.28f, plaster, 1f, 0.94f);
        ConfigureWorldAlignedBoxTexture(path, 0.88f);

        // The slab runs along the chord, 0.27 short of each door. Atan2(chord.X, chord.Y) turns
        // its local Z onto the chord. For example, a chord of (0, 10) gives angle 0 and a length
        // of 9.46.
        AddPrimitive(_houseRoot, new BoxMesh
        {
            Size = new Vector3(2.05f, 0.024f, chord.Length() - 0.54f),
        }, new Vector3(midpoint.X, 0.008f, midpoint.Y), path,
            null, new Vector3(0f, Mathf.Atan2(chord.X, chord.Y), 0f), "FootpathToRootCellar");

        StandardMaterial3D tilledSoil = MakeMaterial(new Color("#514334"), 0.15f, plaster, 1f, 0.94f);

        // Skips spans shorter than 0.7. It lays one soil strip and then a stubble stalk every 0.54
        // from start + 0.36 while x < end - 0.12. A span from 0 to 2 gives stalks at 0.36, 0.90
        // and 1.44. Stalk height ranges from 0.09 to 0.30 through a sine of x and row, and each
        // stalk drifts up to 0.10 in Z.
        void AddFurrow(float start, float end, float at, int row)
        {
            if (end - start < 0.7f)
            {
                return;
            }

            AddPrimitive(_houseRoot, new BoxMesh
            {
                Size = new Vector3(end - start, 0.068f, 0.43f),
            }, new Vector3((start + end) / 2f, 0.026f, at), tilledSoil, null, null, "FieldFurrow");
            for (float x = start + 0.36f; x < end - 0.12f; x += 0.54f)
            {
                float height = 0.09f + (Mathf.Abs(Mathf.Sin((x * 8.7f) + (row * 7.29f))) * 0.21f);
                batches.Add("CropStubble", new Vector3(x, height * 0.5f, at + (Mathf.Cos(x * 4.1f) * 0.10f)),
                    new Vector3(0.043f, height, 0.037f), new Color("#615139"), oak, 1.5f);
            }
        }

        // The soil material is configured here, before the loop below adds any furrow that uses
        // it.
        ConfigureWorldAlignedBoxTexture(tilledSoil, 1.35f);

        // Seven furrow rows, each broken where the footpath crosses it.
        for (int index = -3; index <= 3; index++)
        {
            // Rows sit 1.83 apart, from three below the field centre to three above it.
            float at = field.Center.Y + (index * 1.830f);
            // The crossing is found by interpolating along the chord by the row's Z. With the gate
            // at (0, 0) and the cellar door at (4, 8), a row at 2 gives a weight of 0.25 and a
            // crossing at x 1. Mathf.Lerp does not clamp, so rows beyond either door extrapolate
            // along the same line.
            float crossingX = Mathf.Lerp(gatePoint.X, cellarPoint.X, (at - gatePoint.Y) / chord.Y);
            float westLimit = field.Center.X - (field.Size.X / 2f) + 0.8f;
            float eastLimit = field.Center.X + (field.Size.X / 2f) - 0.8f;
            // The path gap is 2.8 wide, 1.4 either side of the crossing, which leaves about 0.4 of
            // soil beside the 2.05 wide slab.
            AddFurrow(westLimit, crossingX - 1.4f, at, index);
            AddFurrow(crossingX + 1.4f, eastLimit, at, index);
        }

        // The masonry jambs either side of the cellar door, each on a darker footing.
        Vector3 door3 = new(door.Position.X, 0f, door.Position.Y);
        foreach (float side in new[] { -1f, 1f })
        {
            // Each jamb is 2.92 tall and centred at 1.46, so it stands from the ground up. Its
            // centre lies 1.27 either side of the door.
            batches.Add("CellarMasonry", door3 + new Vector3(side * 1.27f, 1.46f, 0.06f),
                new Vector3(0.44f, 2.92f, 0.6f), new Color("#817769"), plaster, 0.85f);
            batches.Add("CellarMasonry", door3 + new Vector3(side * 1.27f, 0.13f, 0.12f),
                new Vector3(0.46f, 0.26f, 0.72f), new Color("#5c5140"), plaster, 0.85f);
        }

        // The lintel across the door.
        batches.Add("CellarMasonry", door3 + new Vector3(0f, 2.84f, 0.06f),
            new Vector3(2.94f, 0.3f, 0.65f), new Color("#817769"), plaster, 0.85f);
    }

    /// <summary>
    /// Raises one 3.55-tall wall slab, based at ground level, for the boundary wall's footprint. It
    /// adds a box occluder of the same size and position so that wall can hide geometry behind it.
    /// </summary>
    private void AddFarmhouseBoundary(StaticFloorBatches batches, HouseWall wall,
        MansionRoom cellar, Texture2D wood)
    {
        // A wall whose centre has a smaller Y than the cellar gets plaster in a lighter tone. Any
        // other wall uses the supplied wood texture in a darker tone.
        bool upper = wall.Center.Y < cellar.Center.Y;
        Texture2D texture = upper ? LoadMansionSurface("damaged_plaster") : wood;
        Color color = upper ? new Color("#696050") : new Color("#4b4132");
        Vector3 size = new(wall.HalfExtents.X * 2f, 3.55f, wall.HalfExtents.Y * 2f);
        Vector3 center = new(wall.Center.X, size.Y / 2f, wall.Center.Y);
        batches.Add("FarmhouseBoundary", center, size, color, texture, 0.78f);
        _houseRoot.AddChild(new OccluderInstance3D
        {
            Position = center,
            Occluder = new BoxOccluder3D { Size = size },
        });
    }
}
