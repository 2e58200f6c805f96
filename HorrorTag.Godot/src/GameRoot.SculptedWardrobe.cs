/*
 * Builds procedural clothing and props for survivor models, and animates a survivor's walk.
 * AddSculpted spins a height profile around a vertical axis into a ring mesh. RingAngle,
 * RingDepthOffset, FoldOffset and FaceDepthOffset shape that mesh for each SculptShape,
 * RingIndices indexes it, and the result is cached by key so later calls reuse it. The per-coat
 * trim methods, reached through AddWardrobeCoatTrim, layer those sculpted meshes with plates, bars
 * and ellipsoids on a torso or head node. AnimateSurvivor advances a gait cycle from how far the
 * rendered feet moved, then poses the arms, body and legs from it.
 */
using System.Linq;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Builds or reuses a lathe-style mesh and attaches it under parent as a new MeshInstance3D.
    /// Each profile point holds a height parameter in X and the side and depth radii in Y and Z,
    /// and from and to select a slice of that parameter. The cache is keyed only by key, so height,
    /// profile, folds, shape and span take effect only on the first call for a key. Later calls
    /// just add another instance with their own material and position.
    /// </summary>
    static MeshInstance3D AddSculpted(Node3D parent, string name, string key, float height, Vector3[] profile,
        Material material, Vector3 position = default, float folds = 0f, SculptShape shape = SculptShape.Garment,
        float from = 0f, float to = 1f)
    {
        if (!SculptedMeshes.TryGetValue(key, out var mesh))
        {
            bool facial = IsFacialShape(shape);
            // Faces and hoods get finer rings than ordinary garments.
            int sides = facial || shape == SculptShape.Hood ? 48 : 32;
            // Row count follows physical height: the 0.048 belt gets 5 rows, the 0.149 cap crown
            // 12 and the 0.630 duster tails 32.
            int rows = height < 0.08f ? 5 : height < 0.23f ? 12 : 32;
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);
            // Rows and sides both run inclusive, giving rows+1 rings of sides+1 vertices each. The
            // last vertex of a ring repeats the first position with u = 1, so the texture seam has
            // its own UVs. RingIndices depends on this sides+1 stride.
            for (int row = 0; row <= rows; row++)
            {
                float t = Mathf.Lerp(from, to, (float)row / rows);
                // Finds the profile segment that brackets t. An index of 0 (t at the first point)
                // is moved to 1 so a previous point always exists, and the Max(0.001) guard stops
                // two points with the same X from dividing by zero.
                int upper = System.Array.FindIndex(profile, point => point.X >= t);
                if (upper <= 0) upper = 1;
                Vector3 point = profile[upper - 1].Lerp(profile[upper],
                    (t - profile[upper - 1].X) / System.MathF.Max(0.001f, profile[upper].X - profile[upper - 1].X));
                for (int side = 0; side <= sides; side++)
                {
                    float u = (float)side / sides;
                    float angle = RingAngle(shape, u, t);
                    // A folds of zero skips the wave entirely; otherwise the same radial bulge is
                    // added to both the side and depth radii.
                    float crease = folds == 0f ? 0f : folds * FoldOffset(shape, angle, t);
                    // Angle 0 points along +Z, and the code treats −Z as the front; for example,
                    // the Apron ring centred on π lands at negative z.
                    float x = System.MathF.Sin(angle) * (point.Y + crease);
                    float z = System.MathF.Cos(angle) * (point.Z + crease) +
                              RingDepthOffset(shape, u, t);
                    // Facial shapes get sculpted features on their front-facing side only.
                    if (facial && z < 0f) z += FaceDepthOffset(shape, u, t, x);
                    // Facial shapes flip and inset V, so t = 0 maps to v = 0.97 and t = 1 to v =
                    // 0.03; other shapes use t directly.
                    tool.SetUV(new Vector2(u, facial ? 0.03f + (1f - t) * 0.94f : t));
                    float hem = shape == SculptShape.Shroud ? ShroudHem(angle, t) : 0f;
                    // Vertex height is t times height, so a partial span starts at from × height
                    // above the node origin, not at zero; only Shroud adds a hem offset.
                    tool.AddVertex(new Vector3(x, t * height + hem, z));
                }
            }
            foreach (var index in RingIndices(rows, sides, 1)) tool.AddIndex(index);
            // Normals and tangents are derived from the indexed triangles, and tangents need the
            // normals, so this order matters.
            tool.GenerateNormals();
            tool.GenerateTangents();
            mesh = new ArrayMesh();
            var lods = new global::Godot.Collections.Dictionary();
            // Full-span meshes with enough rows get two coarser levels of detail for distant players.
            if (rows >= 12 && from == 0f && to == 1f)
            {
                // Each LOD entry maps a threshold to a coarser index list over the same vertices,
                // skipping every second or every fourth ring and side. With 12 rows and 32 sides
                // this gives 2304 indices at full detail, 576 at step 2 and 144 at step 4. Partial
                // spans and 5-row meshes get no LODs.
                lods[0.58f] = RingIndices(rows, sides, 2);
                lods[1.65f] = RingIndices(rows, sides, 4);
            }
            mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, tool.CommitToArrays(), null, lods);
            // Caching before the instance is created means every later call with this key skips
            // construction.
            SculptedMeshes[key] = mesh;
        }
        var node = new MeshInstance3D { Name = name, Mesh = mesh, Position = position, MaterialOverride = material };
        parent.AddChild(node);
        return node;
    }

    /// <summary>
    /// Emits two triangles per quad of the ring grid, moving step rings and step sides at a time.
    /// Vertex index is row × (sides+1) + side, and j is the same column step rings higher. Step
    /// must divide both rows and sides so the loops fill exactly the sized array; callers use 1, 2
    /// and 4 with rows of 12 or 32 and sides of 32 or 48. Example: 12 rows, 32 sides, step 1 gives
    /// 12 × 32 × 6 = 2304 entries.
    /// </summary>
    static int[] RingIndices(int rows, int sides, int step)
    {
        var indices = new int[(rows / step) * (sides / step) * 6];
        int n = 0;
        for (int r = 0; r < rows; r += step)
        for (int s = 0; s < sides; s += step)
        {
            int i = r * (sides + 1) + s;
            int j = i + step * (sides + 1);
            indices[n++] = i;
            indices[n++] = j;
            indices[n++] = i + step;
            indices[n++] = i + step;
            indices[n++] = j;
            indices[n++] = j + step;
        }
        return indices;
    }

    /// <summary>
    /// Maps ring position u to an angle. Full garments sweep u × 2π. Hood, coat and shroud spread u
    /// over a range symmetric about 0 (the +Z back), so the uncovered gap sits around ±π at the
    /// front. For Coat at t = 0 the half-width is π − 0.38, leaving a 0.76 rad gap; at t = 1 it is
    /// π − 0.11, leaving 0.22 rad.
    /// </summary>
    static float RingAngle(SculptShape shape, float u, float t)
    {
        float front = u * 2f - 1f;
        return shape switch
        {
            // Hoods leave a face opening that is widest around the middle rows.
            SculptShape.Hood => front * (System.MathF.PI - 0.04f -
                                         0.87f * RingEnvelope(t)),
            // Coats leave a front opening that narrows toward the top.
            SculptShape.Coat => front * (System.MathF.PI - 0.38f +
                                         0.27f * t),
            // Aprons cover the front and narrow toward the top.
            SculptShape.Apron => System.MathF.PI + front * (1.07f - 0.34f * t),
            // Shrouds wrap almost fully, closing further toward the top.
            SculptShape.Shroud => front * (System.MathF.PI - 0.75f + 0.46f * t),
            _ => u * System.MathF.PI * 2f
        };
    }

    /// <summary>
    /// Zero at both ends of the span and 1 at t = 0.5. The square root flattens the peak so middle
    /// rows stay near full strength, e.g. t = 0.25 gives about 0.84; Max keeps a slightly negative
    /// sine out of the root.
    /// </summary>
    static float RingEnvelope(float t) =>
        System.MathF.Sqrt(System.MathF.Max(0f, System.MathF.Sin(t * System.MathF.PI)));

    /// <summary>
    /// Shifts whole rings along Z by shape, where negative values move toward the front. Hood and
    /// Shroud use |2u−1|^5, which is 1 at the ring ends beside the opening and falls off fast (0.03
    /// at u = 0.75), so only the opening's edges are drawn forward. The hood's shift also fades to
    /// zero at its top and bottom rings.
    /// </summary>
    static float RingDepthOffset(SculptShape shape, float u, float t)
    {
        float back = System.MathF.Max(0f, -System.MathF.Sin(u * System.MathF.PI * 2f));
        return shape switch
        {
            SculptShape.Sleeve => -0.028f * (1f - t) * (1f - t) - 0.024f * System.MathF.Sin(t * System.MathF.PI),
            SculptShape.Trouser => -0.016f * System.MathF.Sin(t * System.MathF.PI),
            SculptShape.Hood => -0.062f * System.MathF.Pow(System.MathF.Abs(u * 2f - 1f), 5f) * RingEnvelope(t),
            SculptShape.Shroud => -0.056f * System.MathF.Pow(System.MathF.Abs(u * 2f - 1f), 5f),
            _ => 0f
        };
    }

    /// <summary>
    /// Returns a unitless wave that AddSculpted scales by folds. The three sine weights sum to 1,
    /// so plain garments stay within ±1 before the envelope. Frequencies of 5, 8 and 13 around the
    /// ring, each drifting differently with t, keep the ridges from lining up. Multiplying by
    /// RingEnvelope pins the top and bottom rings to the unfolded profile.
    /// </summary>
    static float FoldOffset(SculptShape shape, float angle, float t)
    {
        // Draped cloth should read broad and irregular, not like corrugated plastic.
        float craft = 0.52f * System.MathF.Sin(5f * angle + 1.2f * t) +
                      0.32f * System.MathF.Sin(8f * angle - 3.1f * t + 0.7f) +
                      0.16f * System.MathF.Sin(13f * angle + 6.4f * t);
        if (shape is SculptShape.Sleeve or SculptShape.Trouser)
        {
            // Sleeves and trousers get a strap band across their front.
            float strapCenter = shape == SculptShape.Sleeve ? 0.55f : 0.48f;
            // gap measures distance from the strap centre in units of 0.15, so the band weight
            // exp(−gap²) drops to about 0.37 at 0.15 away.
            float gap = (t - strapCenter) / 0.15f;
            // front is 0 at angle 0 (+Z, the back) and 1 at π (the −Z front), so the strap ridges
            // appear only on the front.
            float front = 0.5f - 0.5f * System.MathF.Cos(angle);
            float strap = System.MathF.Sin(52f * t + 2f * System.MathF.Sin(angle)) * System.MathF.Exp(-gap * gap) * front;
            // Crafted folds are damped and the strap added, so these shapes can reach about ±1.27
            // before the envelope.
            craft = 0.55f * craft + 0.72f * strap;
        }
        return craft * RingEnvelope(t);
    }

    /// <summary>
    /// Builds facial relief from Gaussian bumps. It runs only for facial shapes and only on
    /// vertices already at the front (z &lt; 0). Bump is 1 at its centre and about 0.37 one width
    /// or height away. Features are placed by t vertically and by x (or u for Mask) sideways;
    /// positive results push toward +Z and negative ones toward −Z.
    /// </summary>
    static float FaceDepthOffset(SculptShape shape, float u, float t, float x)
    {
        float Bump(float dx, float dy, float width, float height) =>
            System.MathF.Exp(-(dx * dx / (width * width) + dy * dy / (height * height)));
        float eyeSockets = -0.031f * Bump(x, t - 0.465f, 0.024f, 0.15f);
        if (shape == SculptShape.Mask)
        {
            // For Mask, side measures u from a centre on each half (0.402 and 0.584), so the
            // cheek, nose and mouth bumps repeat on both halves instead of sitting on x.
            float side = u - (u < 0.5f ? 0.402f : 0.584f);
            float cheek = 0.028f * Bump(side, t - 0.616f, 0.041f, 0.061f);
            float maskNose = -0.014f * Bump(side, t - 0.695f, 0.055f, 0.051f);
            float mouth = -0.011f * Bump(side * 0.9f, t - 0.494f, 0.072f, 0.09f);
            return eyeSockets + cheek + maskNose + mouth;
        }
        // |x| − 0.047 places cheek and jaw bumps 0.047 out on both sides of the centre line,
        // mirroring them.
        float cheekDistance = System.MathF.Abs(x) - 0.047f;
        float cheekbone = Bump(cheekDistance, t - 0.59f, 0.026f, 0.055f);
        float jaw = Bump(cheekDistance, t - 0.672f, 0.036f, 0.057f);
        float eyeHollow = Bump(System.MathF.Abs(x) - 0.071f, t - 0.460f, 0.025f, 0.085f);
        float nose = Bump(x, t - 0.279f, 0.038f, 0.042f);
        // Each face shape mixes the same bumps with its own weights; the default case builds
        // narrower cheek and nose bumps of its own.
        return shape switch
        {
            SculptShape.WraithFace => eyeSockets * 0.81f + 0.027f * cheekbone - 0.017f * eyeHollow - 0.012f * nose,
            SculptShape.PoltergeistFace => eyeSockets + 0.019f * cheekbone - 0.021f * jaw - 0.014f * eyeHollow +
                0.012f * Bump(x - 0.078f, t - 0.42f, 0.017f, 0.14f),
            SculptShape.DollFace => eyeSockets * 0.62f + 0.015f * cheekbone - 0.009f * eyeHollow - 0.004f * nose,
            SculptShape.MournerFace => eyeSockets * 1.12f + 0.021f * cheekbone - 0.008f * jaw - 0.014f * nose,
            _ => eyeSockets + 0.013f * Bump(cheekDistance, t - 0.59f, 0.026f, 0.045f) -
                0.008f * Bump(x, t - 0.279f, 0.035f, 0.034f)
        };
    }

    /// <summary>
    /// Animates one survivor from how far its rendered feet moved since the previous call on the
    /// same rig.
    /// </summary>
    void AnimateSurvivor(ActorState actor, Node3D root, float delta)
    {
        var rig = GetHunterAnimationRig(actor, root);
        UpdateHunterKinematics(actor, rig);
        var feet = root.Position;
        var frameMotion = feet - rig.LastRenderFeet;
        // A frame counts as a correction when there is no earlier sample, when the feet jumped
        // more than 1.2 units (compared squared to avoid a root), or when the actor is falling.
        // Corrections leave the gait phase unchanged, so a jump in position does not spin the
        // legs.
        bool correction = !rig.HasRenderSample || frameMotion.LengthSquared() > 1.2f * 1.2f ||
                          actor.IsInFallSequence;
        // The sample is taken before the bob and crouch offsets below change root.Position, so it
        // excludes them.
        rig.LastRenderFeet = feet;
        rig.HasRenderSample = true;
        rig.BodyYaw = root.Rotation.Y;
        var snap = FootstepFlight(actor, feet);
        float stride = FootstepPlaybackState.SurvivorStride(actor, snap is not null);
        if (!correction)
        {
            float distance = new Vector2(frameMotion.X, frameMotion.Z).Length();
            // Phase completes one cycle per two strides of horizontal travel. Example: stride 0.7
            // and 0.07 moved adds 0.05; the % 1 keeps the phase in [0, 1).
            rig.GaitCycle = (rig.GaitCycle + distance / (stride * 2f)) % 1f;
        }
        // Swing strength grows with smoothed speed, reaching full at 1.8 and zero when standing
        // still.
        float gait = Mathf.Clamp(rig.SmoothedSpeed / 1.8f, 0f, 1f);
        float swing = Mathf.Sin(rig.GaitCycle * Mathf.Tau) * gait;
        float tension = actor.IsCrouching ? 0.30f : 0f;
        // The arms take opposite signs so they swing out of phase with each other.
        Pose(rig.LeftArm, rig.LeftArmRest, -swing * 0.35f, 0f, 0f);
        Pose(rig.RightArm, rig.RightArmRest, swing * 0.35f, 0f, 0f);
        Pose(rig.Body, rig.BodyRest, tension + (actor.IsSprinting ? 0.08f : 0f), 0f, 0f);
        // The bob |swing| × 0.025 peaks twice per cycle, once per step. Crouching lowers the root
        // by the same 0.30 passed to the body pose.
        root.Position += Vector3.Up * (Mathf.Abs(swing) * 0.025f - tension);
        PoseActorLegs(rig, actor, snap, feet, frameMotion, stride, correction, delta);
    }

    static void AddWardrobeCoatTrim(Node3D torso, SurvivorCoat coat)
    {
        // Coats without a case here get no trim.
        switch (coat)
        {
            case SurvivorCoat.Stationmaster: AddStationmasterTrim(torso); break;
            case SurvivorCoat.ChapelKeeper: AddChapelKeeperTrim(torso); break;
            case SurvivorCoat.CanvasDuster: AddCanvasDuster(torso); break;
            case SurvivorCoat.Gamekeeper: AddGamekeeperTrim(torso); break;
            case SurvivorCoat.FoundryApron: AddFoundryApron(torso); break;
            case SurvivorCoat.Stormwatch: AddStormwatchTrim(torso); break;
        }
    }

    // Station wool: shoulder vents, brass front piping and a row of pearl buttons on each side.
    static void AddStationmasterTrim(Node3D torso)
    {
        var brass = ClothMaterial(new Color("#a0844d"), 0.92f);
        var vent = ClothMaterial(new Color("#43584c"), 0.92f);
        var pearl = MakeMaterial(new Color("#b39252"), 0f, null, 1f, 0.44f, 0.64f);
        // side mirrors every piece across x; the vent's roll also flips sign with it.
        foreach (float side in new[] { -1f, 1f })
        {
            AddPrimitive(torso, WardrobePlate, new Vector3(side * 0.184f, 0.648f, -0.007f), vent,
                new Vector3(0.072f, 0.024f, 0.191f), new Vector3(0.09f, 0f, -side * 0.28f));
            AddWardrobeBar(torso, new Vector3(side * 0.063f, 0.568f, -0.159f), new Vector3(side * 0.106f, 0.469f, -0.162f),
                0.024f, 0.014f, brass);
            // Three buttons per side, six in all, placed at fixed heights.
            foreach (float y in new[] { 0.29f, 0.389f, 0.483f })
                AddEllipsoid(torso, new Vector3(side * 0.069f, y, -0.157f), new Vector3(0.013f, 0.013f, 0.009f),
                    pearl);
        }
    }

    // The chapel keeper has a capelet at collar level with a small plate and medal at the front.
    static void AddChapelKeeperTrim(Node3D torso)
    {
        var border = ClothMaterial(new Color("#5c5262"), 0.92f);
        var silver = ClothMaterial(new Color("#b9ae91"), 0.92f);
        // At 0.235 height the capelet gets 32 rows and LODs; the Coat shape leaves its front open.
        AddSculpted(torso, "ChapelCapelet", "chapel-capelet", 0.235f, new[]
        {
            new Vector3(0.000f, 0.340f, 0.190f), new Vector3(0.260f, 0.332f, 0.179f),
            new Vector3(0.520f, 0.287f, 0.163f), new Vector3(0.850f, 0.157f, 0.129f),
            new Vector3(1.000f, 0.096f, 0.101f)
        }, border, new Vector3(0f, 0.518f, 0.012f), 0.019f, SculptShape.Coat);
        AddPrimitive(torso, WardrobePlate, new Vector3(0f, 0.749f, -0.100f), silver,
            new Vector3(0.076f, 0.036f, 0.019f), new Vector3(0.17f, 0f, 0f));
        AddEllipsoid(torso, new Vector3(0f, 0.637f, -0.142f), new Vector3(0.018f, 0.018f, 0.009f), silver);
    }

    // A long canvas duster with a waist belt; its buckle keeps the open front legible.
    static void AddCanvasDuster(Node3D torso)
    {
        var duster = ClothMaterial(CoatColor(SurvivorCoat.CanvasDuster), 0.92f);
        var buckle = ClothMaterial(new Color("#5b3d29"), 0.69f);
        // The tails hang below the torso origin, and the Coat shape keeps their front open down
        // the full length.
        AddSculpted(torso, "DusterTails", "canvas-duster-tails", 0.630f, new[]
        {
            new Vector3(0.000f, 0.293f, 0.211f), new Vector3(0.170f, 0.296f, 0.204f),
            new Vector3(0.620f, 0.260f, 0.189f), new Vector3(1.000f, 0.218f, 0.157f)
        }, duster, new Vector3(0f, -0.521f, 0.016f), 0.022f, SculptShape.Coat);
        // At 0.048 height the belt gets 5 rows and no LODs. It has no folds and the full-round
        // Garment shape.
        AddSculpted(torso, "DusterWaistBelt", "canvas-duster-belt", 0.048f, new[]
        {
            new Vector3(0f, 0.231f, 0.181f), new Vector3(1f, 0.228f, 0.180f)
        }, buckle, new Vector3(0f, 0.117f, 0.007f), 0f, SculptShape.Garment);
        AddPrimitive(torso, WardrobePlate, new Vector3(0.025f, 0.141f, -0.182f), MakeMaterial(new Color("#a89465"), 0f, null, 1f, 0.55f, 0.59f),
            new Vector3(0.062f, 0.045f, 0.021f));
        // The buckle sits at more negative z than its plate, so it shows in front of it.
        AddPrimitive(torso, WardrobePlate, new Vector3(0.026f, 0.141f, -0.195f), buckle, new Vector3(0.043f, 0.027f, 0.006f));
    }

    // The gamekeeper wears waxed twill with a diagonal strap, a patch pocket and a metal rivet.
    static void AddGamekeeperTrim(Node3D torso)
    {
        var twill = ClothMaterial(new Color("#7c5b3d"), 0.75f);
        var patch = ClothMaterial(new Color("#90825a"), 0.92f);
        var metal = MakeMaterial(new Color("#ba9b60"), 0f, null, 1f, 0.57f, 0.47f);
        // The two bars share the point (−0.109, 0.502, −0.163), forming one strap that bends
        // there.
        AddWardrobeBar(torso, new Vector3(-0.188f, 0.643f, -0.111f), new Vector3(-0.109f, 0.502f, -0.163f), 0.073f, 0.023f, twill);
        AddWardrobeBar(torso, new Vector3(-0.109f, 0.502f, -0.163f), new Vector3(0.154f, 0.173f, -0.157f), 0.059f, 0.026f, twill);
        AddPrimitive(torso, WardrobePlate, new Vector3(0.129f, 0.251f, -0.150f), patch,
            new Vector3(0.154f, 0.119f, 0.041f), new Vector3(0.05f, -0.26f, -0.08f));
        AddPrimitive(torso, WardrobePlate, new Vector3(0.135f, 0.306f, -0.170f), twill,
            new Vector3(0.155f, 0.036f, 0.025f), new Vector3(0f, -0.28f, -0.08f));
        AddEllipsoid(torso, new Vector3(0.137f, 0.273f, -0.183f), new Vector3(0.011f, 0.011f, 0.005f), metal);
    }

    // The foundry apron: a dark leather bib with taped shoulder straps and steel clasps.
    static void AddFoundryApron(Node3D torso)
    {
        var wBlue = ClothMaterial(new Color("#493829"), 0.72f);
        var tape = ClothMaterial(new Color("#64604f"), 0.73f);
        var steel = MakeMaterial(new Color("#9c9381"), 0f, null, 1f, 0.59f, 0.65f);
        // The Apron shape centres the ring on the front, covering it and narrowing toward the top.
        AddSculpted(torso, "FoundryLeather", "foundry-apron", 0.790f, new[]
        {
            new Vector3(0.000f, 0.228f, 0.228f), new Vector3(0.310f, 0.217f, 0.202f),
            new Vector3(0.510f, 0.191f, 0.192f), new Vector3(0.710f, 0.181f, 0.187f),
            new Vector3(1.000f, 0.142f, 0.184f)
        }, wBlue, new Vector3(0f, -0.296f, -0.014f), 0.009f, SculptShape.Apron);
        foreach (float side in new[] { -1f, 1f })
        {
            // Each strap bar ends at the clasp plate placed just below it.
            AddWardrobeBar(torso, new Vector3(side * 0.129f, 0.660f, -0.070f), new Vector3(side * 0.111f, 0.489f, -0.199f),
                0.035f, 0.024f, tape);
            AddPrimitive(torso, WardrobePlate, new Vector3(side * 0.111f, 0.490f, -0.207f), steel,
                new Vector3(0.043f, 0.039f, 0.014f));
            AddEllipsoid(torso, new Vector3(side * 0.113f, 0.451f, -0.200f), new Vector3(0.010f, 0.010f, 0.009f),
                steel);
        }
    }

    // Storm Watch laminate: a polished shoulder yoke, a standing collar and brass-topped front fastenings.
    static void AddStormwatchTrim(Node3D torso)
    {
        var polish = ClothMaterial(new Color("#ad8646"), 0.76f);
        var cloth = ClothMaterial(new Color("#4e4536"), 0.77f);
        AddSculpted(torso, "StormwatchShoulderYoke", "stormwatch-yoke", 0.240f, new[]
        {
            new Vector3(0f, 0.325f, 0.197f), new Vector3(0.480f, 0.291f, 0.165f),
            new Vector3(0.790f, 0.202f, 0.133f), new Vector3(1.000f, 0.086f, 0.089f)
        }, polish, new Vector3(0f, 0.510f, 0.010f), 0.011f, SculptShape.Coat);
        // At 0.089 height the collar gets 12 rows and, with a full span, LODs; folds is 0, so it
        // stays smooth.
        AddSculpted(torso, "StormwatchStandingCollar", "stormwatch-standing-collar", 0.089f, new[]
        {
            new Vector3(0f, 0.099f, 0.104f), new Vector3(0.830f, 0.099f, 0.102f),
            new Vector3(1.000f, 0.091f, 0.095f)
        }, cloth, new Vector3(0f, 0.737f, 0.005f), 0f, SculptShape.Garment);
        for (int i = 0; i < 3; i++)
        {
            // Fastenings are spaced 0.076 apart at y 0.326, 0.402 and 0.478, each with a polished
            // cap set right of and in front of its cloth tab.
            float y = 0.326f + i * 0.076f;
            AddEllipsoid(torso, new Vector3(0f, y, -0.159f), new Vector3(0.056f, 0.013f, 0.013f), cloth);
            AddEllipsoid(torso, new Vector3(0.026f, y, -0.170f), new Vector3(0.025f, 0.009f, 0.008f), polish);
        }
    }

    /// <summary>
    /// Stretches a WardrobePlate box between two points: centred at their midpoint, Y size equal to
    /// their distance, and rotated so local up runs from start to end. start and end must differ,
    /// because a zero span has no direction.
    /// </summary>
    static void AddWardrobeBar(Node3D parent, Vector3 start, Vector3 end, float width, float depth, Material material)
    {
        var span = end - start;
        AddPrimitive(parent, WardrobePlate, (start + end) * 0.5f, material,
                new Vector3(width, span.Length(), depth))
            .Quaternion = new Quaternion(Vector3.Up, span.Normalized());
    }

    static void AddStormCap(Node3D head)
    {
        // A sculpted crown over two stacked, tilted brim layers, with side flaps and buttons.
        var smoked = ClothMaterial(new Color("#355452"), 0.72f);
        var cloth = ClothMaterial(new Color("#5d6960"), 0.85f);
        AddSculpted(head, "StormCapCrown", "storm-cap-crown", 0.149f, new[]
        {
            new Vector3(0.000f, 0.124f, 0.128f), new Vector3(0.190f, 0.131f, 0.135f),
            new Vector3(0.560f, 0.127f, 0.128f), new Vector3(0.840f, 0.076f, 0.089f),
            new Vector3(1.000f, 0.019f, 0.025f)
        }, smoked, new Vector3(0f, 0.067f, 0.017f), 0.007f, SculptShape.Garment);
        // Both brim layers share a −0.13 rad tilt about X; the cloth layer is slightly larger and
        // lower, so it shows as a rim under the smoked one.
        AddEllipsoid(head, new Vector3(0f, 0.078f, 0.018f), new Vector3(0.158f, 0.018f, 0.175f), cloth,
            new Vector3(-0.130f, 0f, 0f));
        AddEllipsoid(head, new Vector3(0f, 0.083f, 0.017f), new Vector3(0.155f, 0.015f, 0.171f), smoked,
            new Vector3(-0.130f, 0f, 0f));
        var button = MakeMaterial(new Color("#8c7757"), 0f, null, 1f, 0.61f, 0.52f);
        foreach (float x in new[] { -1f, 1f })
        {
            // The side flaps roll outward with x, so each leans away from the crown.
            AddEllipsoid(head, new Vector3(x * 0.116f, 0.007f, 0.042f), new Vector3(0.033f, 0.097f, 0.076f), smoked,
                new Vector3(-0.130f, 0f, x * 0.18f));
            AddEllipsoid(head, new Vector3(x * 0.140f, 0.019f, 0.025f), new Vector3(0.007f, 0.008f, 0.008f), button);
        }
    }

    static void AddSaltwornCoat(Node3D torso)
    {
        var fog = ClothMaterial(new Color("#81877c"), 0.9f);
        var binding = ClothMaterial(new Color("#4b5a51"), 0.82f);
        var glow = MakeMaterial(new Color("#8a8062"), 0f, null, 1f, 0.72f, 0.42f);
        AddSculpted(torso, "SaltwornStormYoke", "saltworn-yoke", 0.222f, new Vector3[]
        {
            new Vector3(0f, 0.272f, 0.169f), new Vector3(0.160f, 0.286f, 0.174f),
            new Vector3(0.470f, 0.269f, 0.159f), new Vector3(0.760f, 0.201f, 0.131f),
            new Vector3(1f, 0.086f, 0.092f)
        }, fog, new Vector3(0f, 0.523f, 0.008f), 0.014f, SculptShape.Coat);
        // The binding sits almost exactly on the yoke's top radius; at 0.041 height it gets 5 rows
        // and no LODs.
        AddSculpted(torso, "SaltwornBinding", "saltworn-binding", 0.041f, new Vector3[]
        {
            new Vector3(0f, 0.273f, 0.171f), new Vector3(0.55f, 0.282f, 0.176f),
            new Vector3(1f, 0.278f, 0.174f)
        }, binding, new Vector3(0f, 0.522f, 0.008f), 0.010f, SculptShape.Coat);
        foreach (float side in new[] { -1f, 1f })
        {
            // The box rotations flip sign with side so the two pieces mirror each other.
            AddPrimitive(torso, new BoxMesh { Size = new Vector3(0.105f, 0.031f, 0.018f) },
                new Vector3(side * 0.118f, 0.274f, -0.149f), binding,
                rotation: new Vector3(0f, -side * 0.27f, side * 0.18f));
            AddEllipsoid(torso, new Vector3(side * 0.045f, 0.592f, -0.169f),
                new Vector3(0.011f, 0.011f, 0.006f), glow);
        }
    }

    static void AddBrassMourningMask(Node3D head)
    {
        // All mask pieces are parented to one child of head, so they share its transform.
        var visor = new Node3D { Name = "BrassMourningMask" };
        head.AddChild(visor);
        var brass = MakeMaterial(new Color("#827054"), 0f, null, 1f, 0.37f, 0.81f);
        var punch = MakeMaterial(new Color("#4f6051"), 0f, null, 1f, 0.63f, 0.68f);
        var lamp = ClothMaterial(new Color("#382f26"), 0.91f);
        AddEllipsoid(visor, new Vector3(0f, -0.061f, -0.112f), new Vector3(0.099f, 0.074f, 0.048f), brass,
            new Vector3(-0.120f, 0f, 0f));
        AddEllipsoid(visor, new Vector3(0f, -0.012f, -0.152f), new Vector3(0.021f, 0.065f, 0.030f), brass,
            new Vector3(-0.180f, 0f, 0f));
        foreach (float side in new[] { -1f, 1f })
        {
            AddEllipsoid(visor, new Vector3(side * 0.084f, -0.006f, -0.112f), new Vector3(0.039f, 0.043f, 0.038f),
                punch, new Vector3(0.1f, -side * 0.41f, -side * 0.27f));
            AddEllipsoid(visor, new Vector3(side * 0.110f, 0.011f, -0.041f), new Vector3(0.018f, 0.027f, 0.084f),
                lamp);
            AddEllipsoid(visor, new Vector3(side * 0.093f, -0.012f, -0.146f), new Vector3(0.009f, 0.009f, 0.005f),
                brass);
        }
        var breath = MakeMaterial(new Color("#252420"), 0f, null, 1f, 0.68f, 0f);
        // Five breath slits for i from −2 to 2: the centre one is 0.022 tall and the outer ones
        // 0.014, and each step outward moves up and back by 0.003.
        for (int i = -2; i <= 2; i++)
        {
            float a = System.MathF.Abs(i);
            AddEllipsoid(visor, new Vector3(i * 0.025f, -0.075f + a * 0.003f, -0.161f + a * 0.003f),
                new Vector3(0.005f, 0.022f - a * 0.004f, 0.003f), breath);
        }
    }
}
