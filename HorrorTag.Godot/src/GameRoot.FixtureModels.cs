/*
 * Builds procedural 3D models of house fixtures from primitive parts on a FixtureModel, adds small
 * per-kind detail on top of room props, and drives the storm's window lightning and thunder. Each
 * Build method only creates materials and adds parts to the model it is given. DressRoomFixture
 * picks details by prop kind and finishes with AddDressing. UpdateStormLighting runs per frame: it
 * derives a flash level from the simulation tick and seed, pushes it to the storm glass shader and
 * the window lights, and on each cycle's strike beat calls PlayWindowThunder. That method places a
 * single lazily created 3D player at the nearest window on the local actor's floor. The lighting
 * and thunder code shares _lightningFlash, _lastWindowFlash, _lastThunderStrike and _windowThunder
 * across frames.
 */
using System;
using System.Linq;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Makes its three materials once and reuses each across several parts, so the bowl, tank and
    /// lid share one porcelain material and the pipes and handle share one chrome material.
    /// </summary>
    static void BuildToilet(FixtureModel f)
    {
        var porcelain = FixtureEnamel("#a6aa9e");
        var woodwork = FixtureEnamel("#51463c");
        var chrome = FixtureMetal("#706653", 0.58f);
        // The shell's point list rises in its first component from 0 to 0.457 and falls back to
        // 0.255; the last point has 0.001 rather than 0 in its other two components, so the list
        // closes on a near-point instead of an exact zero.
        f.Shell(porcelain, new Vector3(0, 0, 0.105f), 0.86f,
            new(0, 0.32f, 0.33f), new(0.047f, 0.317f, 0.355f), new(0.1f, 0.236f, 0.258f),
            new(0.2f, 0.283f, 0.30f), new(0.30f, 0.438f, 0.375f),
            new(0.433f, 0.472f, 0.39f), new(0.457f, 0.46f, 0.383f), new(0.457f, 0.362f, 0.295f),
            new(0.405f, 0.34f, 0.27f), new(0.30f, 0.18f, 0.152f),
            new(0.255f, 0.001f, 0.001f));
        f.Ring(woodwork, new Vector3(0, 0.463f, 0.105f), new Vector3(0.874f, 0.034f, 0.72f));
        f.Cylinder(FixtureEnamel("#545e55"), new Vector3(0, 0.296f, 0.102f), new Vector3(0.35f, 0.01f, 0.294f));
        f.Box(porcelain, new Vector3(0, 0.694f, -0.33f), new Vector3(0.94f, 0.348f, 0.30f));
        f.Box(porcelain, new Vector3(0f, 0.884f, -0.33f), new Vector3(1f, 0.052f, 0.33f));
        // The two pipes share the endpoint (0, 0.272, -0.385), so together they form one bent run:
        // first downward, then forward along z.
        f.Pipe(chrome, new(0, 0.515f, -0.385f), new Vector3(0, 0.272f, -0.385f), 0.029f);
        f.Pipe(chrome, new Vector3(0, 0.272f, -0.385f), new Vector3(0, 0.269f, -0.096f), 0.029f);
        f.Box(chrome, new Vector3(-0.29f, 0.778f, -0.166f), new Vector3(0.16f, 0.026f, 0.031f));
    }

    /// <summary>
    /// Builds a workbench with a top, an apron, a lower stretcher, four legs, a vice and a blade,
    /// using two oak tones and one steel material.
    /// </summary>
    static void BuildWorkbench(FixtureModel f)
    {
        var oakTop = FixtureOak(new Color("#8d6c51"));
        var legs = FixtureOak(new Color("#654b38"));
        var steel = FixtureMetal("#3d4541", 0.7f);
        f.Box(oakTop, new Vector3(0, 0.925f, 0), new Vector3(1f, 0.12f, 1f));
        f.Box(legs, new Vector3(0, 0.76f, -0.014f), new Vector3(0.91f, 0.24f, 0.83f));
        f.Box(legs, new Vector3(0, 0.208f, -0.01f), new Vector3(0.94f, 0.054f, 0.8f));
        // The nested loops take every pairing of x in {-0.43, 0.43} and z in {-0.38, 0.38}, which
        // places exactly four legs, one at each corner.
        foreach (var x in new[] { -0.43f, 0.43f })
        {
            foreach (var z in new[] { -0.38f, 0.38f })
            {
                f.Box(legs, new Vector3(x, 0.44f, z), new Vector3(0.09f, 0.88f, 0.108f));
            }
        }
        // A bench vice, fixed to the working end, with a stop and two jaw faces.
        f.Box(steel, new Vector3(0.33f, 1.025f, 0.30f), new Vector3(0.18f, 0.092f, 0.23f));
        // The two jaw faces differ only in z (0.237 and 0.371) and are each 0.08 deep, so they
        // stand apart with a gap between them above the vice body.
        f.Box(steel, new Vector3(0.33f, 1.121f, 0.237f), new Vector3(0.17f, 0.129f, 0.08f));
        f.Box(steel, new Vector3(0.33f, 1.121f, 0.371f), new Vector3(0.17f, 0.129f, 0.08f));
        f.Pipe(FixtureMetal("#74766b", 0.58f), new Vector3(0.225f, 1.032f, 0.424f), new Vector3(0.425f, 1.07f, 0.424f), 0.012f);
        // A carver or blade resting at the far end of the bench.
        f.Box(FixtureMetal("#595745", 0.58f), new Vector3(-0.23f, 1.011f, -0.15f), new Vector3(0.26f, 0.055f, 0.24f));
    }

    static void BuildMetalShelf(FixtureModel f)
    {
        // An industrial unit - zinc-enamel slats on a welded square frame. The
        // hatch hides under one of these, so its top shelf reads distinct.
        var steel = FixtureMetal("#4e514c", 0.76f);
        var slat = FixtureOak(new Color("#79614c"));
        // Every pairing of the two x values with the two z values gives four corner uprights, each
        // 1.94 tall.
        foreach (var x in new[] { -0.468f, 0.468f })
        {
            foreach (var z in new[] { -0.451f, 0.451f })
            {
                f.Box(steel, new Vector3(x, 0.97f, z), new Vector3(0.056f, 1.94f, 0.082f));
            }
        }
        // Each of the four levels gets a steel plate and a thinner slat top raised 0.037 above it.
        // The slat is narrower than the plate (0.89 by 0.86 against 0.99 by 1), so a steel border
        // shows around it.
        foreach (var y in new[] { 0.17f, 0.73f, 1.31f, 1.84f })
        {
            f.Box(steel, new Vector3(0, y, 0), new Vector3(0.99f, 0.046f, 1f));
            f.Box(slat, new Vector3(0, y + 0.037f, 0), new Vector3(0.89f, 0.028f, 0.86f));
        }
        // The two pipes both lie on the back plane z = -0.455 and run between opposite low and
        // high corners, so they cross as an X brace.
        f.Pipe(steel, new Vector3(-0.45f, 0.21f, -0.455f), new Vector3(0.45f, 1.83f, -0.455f), 0.018f);
        f.Pipe(steel, new Vector3(0.45f, 0.21f, -0.455f), new Vector3(-0.45f, 1.83f, -0.455f), 0.018f);
        // Ledger cards tied to the lower shelf uprights.
        f.Box(slat, new Vector3(-0.24f, 0.355f, -0.055f), new Vector3(0.4f, 0.27f, 0.66f));
        f.Box(slat, new Vector3(0.22f, 0.833f, -0.16f), new Vector3(0.32f, 0.11f, 0.54f));
        // A gas can and a campstove on the bottom shelf.
        var canCol = FixtureMetal("#69634e", 0.68f);
        f.Cylinder(canCol, new Vector3(-0.25f, 1.47f, -0.12f), new Vector3(0.16f, 0.219f, 0.31f));
        f.Cylinder(canCol, new Vector3(-0.057f, 1.435f, -0.11f), new Vector3(0.15f, 0.151f, 0.28f));
    }

    /// <summary>
    /// Builds a front-facing machine body with a door, a drum, controls and two rear pipes. The
    /// drum material is reused for the dark knob.
    /// </summary>
    static void BuildWashingMachine(FixtureModel f)
    {
        var enamel = FixtureEnamel("#8f9895");
        var chrome = FixtureMetal("#656a66", 0.54f);
        var drum = FixtureEnamel("#252d2d");
        f.Box(enamel, new Vector3(0, 0.49f, -0.04f), new Vector3(1f, 0.98f, 0.92f));
        // Top lid and the low fascia face the lit room.
        f.Box(chrome, new Vector3(0, 0.876f, 0.436f), new Vector3(0.96f, 0.116f, 0.066f));
        // The quarter turn about x (Vector3.Right times π/2) is shared by the drum, its chrome
        // ring and the knob cylinder, so all three face along z with the same orientation.
        f.Cylinder(drum, new Vector3(0, 0.484f, 0.432f), new Vector3(0.64f, 0.065f, 0.597f), Vector3.Right * Mathf.Pi / 2);
        f.Ring(chrome, new Vector3(0, 0.484f, 0.46f), new Vector3(0.72f, 0.065f, 0.664f), Vector3.Right * Mathf.Pi / 2);
        f.Box(chrome, new Vector3(0.351f, 0.494f, 0.477f), new Vector3(0.085f, 0.085f, 0.037f));
        f.Box(enamel, new Vector3(-0.27f, 0.879f, 0.476f), new Vector3(0.31f, 0.06f, 0.026f));
        f.Cylinder(drum, new Vector3(0.26f, 0.88f, 0.484f), new Vector3(0.13f, 0.028f, 0.086f), Vector3.Right * Mathf.Pi / 2);
        // Copper supply pipes at the back.
        f.Pipe(FixtureMetal("#6e5141", 0.58f), new Vector3(-0.25f, 0.95f, -0.43f), new Vector3(-0.25f, 1.22f, -0.43f), 0.023f);
        f.Pipe(FixtureMetal("#6e5141", 0.58f), new Vector3(0.21f, 0.95f, -0.44f), new Vector3(0.21f, 1.16f, -0.44f), 0.023f);
    }

    /// <summary>
    /// The paint and glazing materials come from MakeMaterial with an emission energy, while the
    /// trim uses the fixture helpers.
    /// </summary>
    static void BuildGarageCar(FixtureModel f)
    {
        var paint = MakeMaterial(new Color("#344446"), roughness: 0.64f, emissionEnergy: 0.32f);
        var chrome = FixtureMetal("#838378", 0.62f);
        var rubber = MakeMaterial(new Color("#292a27"), roughness: 0.98f);
        var glazing = MakeMaterial(new Color("#233238"), roughness: 0.29f, emissionEnergy: 0.37f);
        var lampGlass = FixtureEnamel("#9a9074");
        var lens = FixtureEnamel("#604038");
        // The three shells are built in sequence: body, glazing and roof. Their point ranges
        // overlap in the first component (glazing 0.905–1.516, roof 1.432–1.557), so the roof
        // shell covers the top of the glazing.
        f.Shell(paint, Vector3.Zero, 0.56f,
            new(0.26f, 0.369f, 0.441f), new(0.31f, 0.443f, 0.478f), new(0.52f, 0.497f, 0.484f),
            new(0.75f, 0.477f, 0.468f), new(0.91f, 0.423f, 0.425f), new(0.937f, 0.405f, 0.404f),
            new(0.99f, 0.001f, 0.001f));
        f.Shell(glazing, new Vector3(0, 0, -0.035f), 0.58f,
            new(0.905f, 0.372f, 0.221f), new(0.99f, 0.375f, 0.22f), new(1.37f, 0.303f, 0.145f),
            new(1.49f, 0.271f, 0.128f), new(1.516f, 0.001f, 0.001f));
        f.Shell(paint, new Vector3(0, 0, -0.038f), 0.72f,
            new(1.432f, 0.282f, 0.139f), new(1.461f, 0.287f, 0.143f), new(1.523f, 0.254f, 0.126f),
            new(1.55f, 0.12f, 0.064f), new(1.557f, 0.001f, 0.001f));
        f.Pipe(paint, new Vector3(0, 1.448f, 0.096f), new Vector3(0, 0.99f, 0.186f), 0.015f);
        // i takes only the values -1 and 1; multiplying each x by i mirrors the pillar, sill,
        // wheels and lamps onto both sides of the car.
        for (var i = -1f; i <= 1f; i += 2f)
        {
            // The A‑pillar runs along the slanted rake - it must meet the
            // roof's lower edge and the sill, so place it along the glazing
            // line rather than squeezed between the two at a fixed height.
            f.Pipe(paint, new Vector3(i * 0.302f, 1.45f, -0.044f), new Vector3(i * 0.372f, 0.99f, -0.031f), 0.026f);
            // Sills and treadles.
            f.Box(chrome, new Vector3(i * 0.408f, 0.854f, -0.094f), new Vector3(0.034f, 0.025f, 0.072f));
            // Wheels and arches.
            foreach (var x in new[] { -0.303f, 0.298f })
            {
                // A quarter turn about z (Vector3.Back) is used for tyres and hubs, whereas the
                // lamps turn about x. This makes the wheels face sideways and the lamps face
                // forward.
                f.Cylinder(rubber, new Vector3(i * 0.422f, 0.327f, x), new Vector3(0.305f, 0.146f, 0.154f), Vector3.Back * Mathf.Pi / 2);
                f.Cylinder(chrome, new Vector3(i * 0.493f, 0.327f, x), new Vector3(0.154f, 0.012f, 0.075f), Vector3.Back * Mathf.Pi / 2);
                f.Sphere(paint, new Vector3(i * 0.396f, 0.644f, x), new Vector3(0.202f, 0.343f, 0.234f));
            }
            // Headlamps and taillamps.
            f.Cylinder(chrome, new Vector3(i * 0.313f, 0.718f, 0.433f), new Vector3(0.155f, 0.04f, 0.161f), Vector3.Right * Mathf.Pi / 2);
            f.Cylinder(lampGlass, new Vector3(i * 0.313f, 0.718f, 0.456f), new Vector3(0.129f, 0.011f, 0.135f), Vector3.Right * Mathf.Pi / 2);
            f.Box(lens, new Vector3(i * 0.314f, 0.62f, -0.45f), new Vector3(0.067f, 0.105f, 0.032f));
        }
        // Grille and a plate lying on the bumper.
        f.Box(rubber, new Vector3(0, 0.63f, 0.472f), new Vector3(0.311f, 0.29f, 0.025f));
        // i runs from -3 to 3, so seven bars are placed 0.043 apart, from x = -0.129 to 0.129,
        // inside the 0.311-wide grille box.
        for (var i = -3; i <= 3; i++)
        {
            f.Box(chrome, new Vector3(i * 0.043f, 0.627f, 0.49f), new Vector3(0.01f, 0.243f, 0.015f));
        }
        f.Box(chrome, new Vector3(0, 0.356f, 0.484f), new Vector3(0.82f, 0.072f, 0.031f));
        f.Box(chrome, new Vector3(0, 0.356f, -0.481f), new Vector3(0.82f, 0.070f, 0.030f));
        f.Box(FixtureEnamel("#b6ab8f"), new Vector3(0, 0.465f, -0.48f), new Vector3(0.224f, 0.088f, 0.030f));
    }

    /// <summary>
    /// Adds per-kind small details to a room prop on root through a new FixtureModel. A kind
    /// without a case adds no parts, but AddDressing is still called for it.
    /// </summary>
    static void DressRoomFixture(HouseProp prop, Node3D root)
    {
        var f = new FixtureModel(root, true);
        switch (prop.Kind)
        {
            case HousePropKind.KitchenRange:
                // Tuned raws from the first daylight playthrough: the hinge
                // lip read past the jamb and the dark stops felt like a mask.
                var brass = FixtureMetal("#4b4840", 0.73f);
                var hingeKnob = FixtureMetal("#89744e", 0.48f);
                f.Cylinder(brass, new Vector3(0.25f, 1.068f, 0.18f), new Vector3(0.17f, 0.042f, 0.24f));
                f.Ring(brass, new Vector3(0.25f, 1.106f, 0.18f), new Vector3(0.184f, 0.036f, 0.26f));
                f.Pipe(brass, new Vector3(0.3f, 1.103f, 0.25f), new Vector3(0.43f, 1.125f, 0.37f), 0.013f);
                f.Ring(hingeKnob, new Vector3(-0.25f, 1.201f, -0.2f), new Vector3(0.063f, 0.018f, 0.075f));
                break;
            case HousePropKind.WashingMachine:
                var grilleIron = FixtureMetal("#89897c", 0.53f);
                var frame = FixtureOak(new Color("#66462e"));
                // The low bit of prop.Id picks the screw colour: an even Id gives the first colour
                // and an odd Id gives the second, so props of one kind alternate shades.
                var screw = FixtureEnamel((prop.Id & 1) == 0 ? "#69746a" : "#80786a");
                // The same unseated vector is passed as the extra argument to both boxes. Changing
                // it moves the frame and the grille strip together.
                var unseated = new Vector3(0, -0.34f, 0);
                f.Box(frame, new Vector3(-0.27f, 0.994f, 0.19f), new Vector3(0.037f, 0.02f, 0.115f), unseated);
                f.Box(grilleIron, new Vector3(-0.23f, 0.995f, 0.072f), new Vector3(0.044f, 0.011f, 0.148f), unseated);
                f.Cylinder(screw, new Vector3(0.24f, 1.014f, 0.15f), new Vector3(0.088f, 0.125f, 0.13f));
                f.Ring(screw, new Vector3(0.24f, 1.071f, 0.15f), new Vector3(0.094f, 0.016f, 0.138f));
                f.Ring(screw, new Vector3(0.292f, 1.019f, 0.15f), new Vector3(0.061f, 0.015f, 0.057f), Vector3.Back * (Mathf.Pi / 2));
                break;
            case HousePropKind.Bathtub:
                // This uses the default single layer, unlike the three-layer stack on the metal
                // shelf.
                DressFoldedLinen(f, new Vector3(0.447f, 0.666f, 0.067f),
                    new Vector2(0.098f, 0.25f), new Color("#989183"));
                break;
            case HousePropKind.Toilet:
                var bellPull = FixtureEnamel("#676b5e");
                f.Cylinder(bellPull, new Vector3(0.433f, 0.926f, 0.047f), new Vector3(0.1f, 0.025f, 0.19f));
                f.Ring(bellPull, new Vector3(0.433f, 0.941f, 0.047f), new Vector3(0.105f, 0.013f, 0.19f));
                f.Sphere(FixtureEnamel("#a99375"), new Vector3(0.433f, 0.954f, 0.051f), new Vector3(0.067f, 0.036f, 0.113f));
                break;
            case HousePropKind.Workbench:
                // The wall jack's colour also alternates on the parity of prop.Id.
                var wallJack = FixtureMetal((prop.Id & 1) == 0 ? "#70523e" : "#625342", 0.71f);
                var coveredScrew = FixtureMetal("#7d7d6b", 0.59f);
                var socket = MakeMaterial(new Color("#a59b7d"), roughness: 0.96f);
                var wallBack = FixtureOak(new Color("#5c4832"));
                f.Cylinder(wallJack, new Vector3(0.12f, 1.075f, -0.27f), new Vector3(0.16f, 0.18f, 0.26f));
                f.Cylinder(wallJack, new Vector3(0.12f, 1.181f, -0.27f), new Vector3(0.082f, 0.036f, 0.112f));
                f.Pipe(coveredScrew, new Vector3(0.12f, 1.191f, -0.25f), new Vector3(0.27f, 1.26f, -0.2f), 0.011f);
                // panelOffset goes to all three boxes, so the backing and its two socket strips
                // stay aligned when it changes.
                var panelOffset = new Vector3(0, -0.12f, 0);
                f.Box(wallBack, new Vector3(-0.21f, 0.996f, 0.225f), new Vector3(0.28f, 0.019f, 0.31f), panelOffset);
                f.Box(socket, new Vector3(-0.275f, 1.013f, 0.22f), new Vector3(0.124f, 0.018f, 0.277f), panelOffset);
                f.Box(socket, new Vector3(-0.145f, 1.013f, 0.238f), new Vector3(0.124f, 0.018f, 0.277f), panelOffset);
                f.Pipe(coveredScrew, new Vector3(-0.082f, 1.037f, 0.19f), new Vector3(0.025f, 1.037f, 0.3f), 0.007f);
                f.Ring(coveredScrew, new Vector3(0.028f, 1.037f, 0.304f), new Vector3(0.054f, 0.013f, 0.067f));
                break;
            case HousePropKind.Sink:
                var trimPanel = FixtureOak(new Color("#6f5940"));
                var rail = FixtureMetal("#686456", 0.7f);
                f.Box(trimPanel, new Vector3(0.24f, 1.452f, 0.029f), new Vector3(0.32f, 0.175f, 0.57f));
                f.Box(trimPanel, new Vector3(0.24f, 1.546f, 0.029f), new Vector3(0.34f, 0.018f, 0.59f));
                f.Box(rail, new Vector3(0.24f, 1.49f, 0.317f), new Vector3(0.073f, 0.036f, 0.011f));
                f.Cylinder(rail, new Vector3(-0.21f, 0.89f, 0.032f), new Vector3(0.186f, 0.235f, 0.34f));
                f.Cylinder(rail, new Vector3(-0.21f, 1.014f, 0.032f), new Vector3(0.192f, 0.024f, 0.344f));
                break;
            case HousePropKind.MetalShelf:
                var cupboardColor = new Color((prop.Id & 1) == 0 ? "#8a8e81" : "#8d7165");
                // With three layers and this size, the top layer works out to 0.3393 by 0.4316 and
                // sits 0.083 above the base before the slab's own offsets.
                DressFoldedLinen(f, new Vector3(-0.19f, 0.98f, 0.095f), new Vector2(0.39f, 0.52f), cupboardColor, 3);
                var lift = FixtureMetal("#6f755e", 0.79f);
                f.Box(lift, new Vector3(0.265f, 1.091f, -0.168f), new Vector3(0.2f, 0.22f, 0.34f));
                f.Box(lift, new Vector3(0.265f, 1.21f, -0.168f), new Vector3(0.22f, 0.024f, 0.36f));
                break;
            case HousePropKind.KitchenCounter:
                var plate = FixtureMetal("#363733", 0.8f);
                // i is -1 then 1, which mirrors both pipe pairs across x = 0.
                foreach (var i in new[] { -1f, 1f })
                {
                    f.Pipe(plate, new Vector3(i * 0.17f, 1.001f, 0.186f), new Vector3(i * 0.097f, 1.112f, 0.169f), 0.008f);
                    f.Pipe(plate, new Vector3(i * 0.033f, 1.125f, 0.17f), new Vector3(i * 0.156f, 1.095f, 0.17f), 0.009f);
                }
                break;
        }
        // This is called after the switch for every kind, so it sees all parts added above.
        f.AddDressing();
    }

    /// <summary>
    /// Stacks layers of a folded cloth, each a flat slab plus a rolled fold cylinder, with every
    /// layer smaller and higher than the one below. When layers is zero or negative the loop runs
    /// no times and nothing is added.
    /// </summary>
    static void DressFoldedLinen(FixtureModel detail, Vector3 basePosition, Vector2 size, Color tint,
        int layers = 1)
    {
        var cloth = ClothMaterial(tint, 0.92f);
        for (var i = 0; i < layers; i++)
        {
            // Per layer i, width shrinks by 6.5% and depth by 8.5% of the base size. For layers =
            // 3 and size (0.39, 0.52), i = 2 gives 0.39 × 0.87 = 0.3393 and 0.52 × 0.83 = 0.4316.
            // The depth factor stays positive only up to i = 11 and the width factor only up to i
            // = 15.
            var width = size.X * (1 - i * 0.065f);
            var depth = size.Y * (1 - i * 0.085f);
            // Each layer rises 0.033, starting 0.017 above the base, and steps 0.008 along +x and
            // -z, so the stack leans slightly.
            var position = basePosition + new Vector3(i * 0.008f, 0.017f + i * 0.033f, -i * 0.008f);
            // Lifted clear of the shelf - buried in the drawn slab it read as a
            // horizontal smear - and kept away from the near face, which the
            // 31.5 deg camera pitch turns toward the prompt it has to leave
            // readable.
            detail.Box(cloth, position - Vector3.Back * 0.012f, new Vector3(width, 0.035f, depth * 0.86f));
            // The fold cylinder sits at +z, 0.36 of the depth from the layer centre. The width is
            // passed as the second size component, which the quarter turn about z lays along x.
            detail.Cylinder(cloth, position + Vector3.Back * (depth * 0.36f),
                new Vector3(0.035f, width, 0.049f), Vector3.Back * (Mathf.Pi / 2));
        }
    }

    /// <summary>
    /// Storm lightning: one bolt flash every 57 seconds, phased by the seed.
    /// Recomputed from the tick, so every player sees the same storm.
    /// Skipped in the ritual tutorial, and held dark under reduce-flashes.
    /// </summary>
    void UpdateStormLighting(float delta)
    {
        // _lightningFlash decays by 2.8 per second, so a level of 1 fades to zero in about 0.36 s
        // unless something raises it again.
        _lightningFlash = MathF.Max(0, _lightningFlash - delta * 2.8f);
        var flash = _lightningFlash;
        var simulation = _simulation;
        // The property pattern requires a non-null simulation and config with RitualTutorial
        // false. When it fails, only the decaying _lightningFlash is used.
        if (simulation?.Config is { RitualTutorial: false } &&
            simulation.State.House.Layout is not null)
        {
            // Stormtime is simulated seconds plus a phase of 43 to 55. The seed is cast to uint
            // first, so a negative seed wraps to an unsigned value instead of giving a negative
            // remainder. For example, with seed 20, tick 600 and FixedDelta 1/60: 10 + 7 + 43 =
            // 60, so the cycle is 3.
            var stormTime = simulation.State.Tick * simulation.Config.FixedDelta
                + (float)(((uint)simulation.Config.Seed) % 13) + 43;
            var cycle = stormTime % 57;
            // The bolt shape multiplies a rise over cycle [0, 0.1] by one minus a fall over [0.1,
            // 0.72]. MathF.Max keeps whichever is brighter, this bolt or the decaying
            // _lightningFlash.
            flash = MathF.Max(flash,
                SmoothRange(cycle, 0, 0.1f) * (1 - SmoothRange(cycle, 0.1f, 0.72f)));
            // The thunder window is 0.3 s wide, so several frames can land in it. Storing the
            // integer cycle index in _lastThunderStrike lets only the first of them play. A frame
            // step longer than the window skips that cycle's thunder.
            if (cycle is >= 1.16f and < 1.46f && _lastThunderStrike != (int)(stormTime / 57))
            {
                _lastThunderStrike = (int)(stormTime / 57);
                PlayWindowThunder(simulation.State);
            }
        }
        // Flash is zeroed after the thunder check, so reduce-flashes darkens the windows but
        // thunder still plays.
        if (_reduceFlashes)
        {
            flash = 0;
        }

        // Updates are skipped when the level changed by under 0.002. The second clause forces one
        // last write when flash reaches 0 from a small positive value, so the windows settle fully
        // dark.
        if (MathF.Abs(flash - _lastWindowFlash) < 0.002f && (flash > 0 || _lastWindowFlash == 0))
        {
            return;
        }

        _lastWindowFlash = flash;
        _stormGlass?.SetShaderParameter("lightning", flash);
        // Each light's energy is its idle level plus flash scaled by its own response, so at flash
        // 0 every light returns exactly to idle.
        foreach (var (light, idle, response) in _windowLights)
        {
            light.LightEnergy = idle + flash * response;
        }
    }

    /// The nearest audible window lets out a real rolling-thunder recording
    /// on the storm's own strike beat. It is attenuated by the house
    /// acoustics, so a closed corridor door and intervening casing both make
    /// every player agree that it comes through muffled.
    void PlayWindowThunder(GameState state)
    {
        // No thunder plays on the headless display server, or when the local actor is not in the
        // state.
        if (DisplayServer.GetName() == "headless" ||
            !state.Actors.TryGetValue(_localActorId, out var local))
        {
            return;
        }

        // A light's floor is its height divided by FloorHeight, truncated to an int. If
        // FloorHeight were 3, a light at y 4.2 would count as floor 1. Distance is measured only
        // in the X–Z plane.
        var nearest = _windowLights
            .Select(entry => entry.Light)
            .Where(light => (int)(light.Position.Y / FloorHeight) == local.Floor)
            .MinBy(light => System.Numerics.Vector2.DistanceSquared(
                new System.Numerics.Vector2(light.Position.X, light.Position.Z), local.Position));
        // MinBy returns null on an empty sequence here, which happens when no window light is on
        // the local actor's floor.
        if (nearest is null)
        {
            return;
        }

        var source = new System.Numerics.Vector2(nearest.Position.X, nearest.Position.Z);
        // Both source and listener are given the local actor's floor, so propagation is only ever
        // checked within one floor.
        var propagation = AcousticRules.Propagation(
            state.House, local.Floor, local.Position, local.Floor, source, 35f);
        if (!propagation.IsAudible)
        {
            return;
        }

        // The player is created once, on the first audible strike, and reused after that.
        if (_windowThunder is null)
        {
            _windowThunder = new AudioStreamPlayer3D
            {
                Stream = HorrorAudio.Thunder(),
                PitchScale = 0.81f,
                MaxDistance = 38f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled
            };
            AddChild(_windowThunder);
        }
        _windowThunder.Position = nearest.Position;
        // Distance attenuation is disabled on the player, so this value alone sets loudness: a
        // total loss of 10 dB gives -24 dB.
        _windowThunder.VolumeDb = -14 - propagation.TotalLossDb;
        // A muffled path routes through the floorboard bus instead of the room bus.
        _windowThunder.Bus = propagation.IsMuffled ? FloorboardAudioBus : RoomAudioBus;
        _windowThunder.Play();
    }
}
