/*
 * Builds the procedural 3D figures for survivors and hunters from generated cloth panels, sculpted
 * parts, ellipsoids and primitives, with materials created on first use and cached.
 * BuildGroundedFigure is the entry point: a null archetype yields a survivor, and each hunter
 * archetype picks its own torso, coat, legs, arms, hands, head gear and overall scale. Garment
 * panel meshes are cached by panel name, and garment and cloth materials are cached by their
 * parameters, so repeated figures share GPU resources. The caretaker's lantern is attached by
 * looking up the arm nodes by name, so it must run after the arm loop.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Environment = System.Environment;
using SysPath = System.IO.Path;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Adds one swaying cloth panel under parent, building its mesh only the first time a panel
    /// name is seen. Later calls with the same name reuse that first mesh whatever their other
    /// panel fields are, and only the tint and sway reach the material.
    /// </summary>
    private static void AddGarmentPanel(
        Node3D parent,
        GarmentPanel panel,
        string tint,
        float sway,
        bool silhouette = false)
    {
        if (!GarmentPanelMeshes.TryGetValue(panel.Name, out var mesh))
        {
            var tool = new SurfaceTool();
            tool.Begin(Mesh.PrimitiveType.Triangles);
            // The grid has 21 rows by 13 columns of vertices, because both loops run inclusive of
            // their last index.
            const int panelRows = 20, panelColumns = 12;
            for (var row = 0; row <= panelRows; row++)
            {
                var vertical = row / 20f;
                // The panel's centre line runs from shoulder to hem and its half-width narrows or
                // flares with height. At row 10 (vertical 0.5), width is halfway between TopWidth
                // and HemWidth.
                var centreLine = panel.Shoulder.Lerp(panel.Hem, vertical);
                var width = Mathf.Lerp(panel.TopWidth, panel.HemWidth, vertical);
                for (var column = 0; column <= panelColumns; column++)
                {
                    var horizontal = column / 12f;
                    var wave = MathF.Sin(((horizontal * MathF.PI * 2.0f * 2.7f) + (vertical * 1.7f)));
                    var grain = MathF.Sin(horizontal * MathF.PI * 2.0f * 9.6f) * 0.17f;
                    // vertical to the eighth power keeps fraying near the hem: at vertical 0.5 the
                    // factor is about 0.0039, and at the hem it is 1. The two sines make the
                    // ragged edge uneven across the width.
                    var frayed = panel.Fray * MathF.Pow(vertical, 8.0f) * (0.43f + (0.34f * MathF.Sin((horizontal * 37.0f) + 1.0f)) +
                        (0.18f * MathF.Sin(horizontal * 79.0f)));
                    tool.SetUV(new Vector2(horizontal, vertical));
                    // Column 6 (horizontal 0.5) sits on the centre line, and the outer columns
                    // reach plus or minus width. Fold depth grows from 0.35 of Fold at the
                    // shoulder to the full Fold at the hem.
                    tool.AddVertex(centreLine + new Vector3((horizontal - 0.5f) * width * 2.0f,
                        frayed - (0.009f * vertical * wave),
                        -panel.Fold * (wave + grain) * (0.35f + (vertical * 0.65f))));
                }
            }
            // The indices must reference the 21×13 vertex grid laid out row by row above. Normals
            // and tangents are generated afterwards, so they follow the folded surface and the
            // shader's normal map lines up.
            foreach (var index in RingIndices(panelRows, panelColumns, 1))
            {
                tool.AddIndex(index);
            }
            tool.GenerateNormals();
            tool.GenerateTangents();
            mesh = tool.Commit();
            GarmentPanelMeshes.Add(panel.Name, mesh);
        }

        var instance = new MeshInstance3D { Name = panel.Name, Mesh = mesh, MaterialOverride = HunterGarmentFinish(new Color(tint), sway) };
        // A visibility range end of 0 turns off distance culling, so silhouette panels draw at any
        // range. Other panels fade out past HunterCloseDetailRange with a 1.15 margin.
        instance.VisibilityRangeEnd = silhouette ? 0.0f : HunterCloseDetailRange;
        instance.VisibilityRangeEndMargin = silhouette ? 0.0f : 1.15f;
        instance.ExtraCullMargin = 0.045f;
        parent.AddChild(instance);
    }

    /// <summary>
    /// Returns one ShaderMaterial per (tint, sway) pair, all sharing a single lazily compiled
    /// shader. Roughness is fixed at 0.87 but is still part of the cache key.
    /// </summary>
    private static Material HunterGarmentFinish(Color tint, float sway)
    {
        const float roughness = 0.87f;
        if (GarmentFinishes.TryGetValue((tint, sway, roughness), out var cached))
        {
            return cached;
        }
        // In the vertex stage, free_hem (UV.y squared) pins the shoulder row and lets the hem
        // swing fully. Adding the model's world X to the phase keeps neighbouring figures out of
        // step. In the fragment stage, the side edges are brightened up to 1.24× within a narrow
        // band, and the bottom quarter gets a wear boost.
        _hunterGarmentShader ??= new Shader
        {
            Code = """
shader_type spatial;
render_mode cull_disabled;
uniform sampler2D weave : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
uniform sampler2D cloth_normal : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
uniform vec4 dye : source_color;
uniform float sway;
uniform float cloth_roughness;
void vertex() {
    float free_hem = UV.y * UV.y;
    float phase = TIME * 2.35 + UV.x * 3.1 + MODEL_MATRIX[3].x * 0.43;
    VERTEX.z += (sin(phase) * 0.72 + sin(phase * 1.61) * 0.28) * free_hem * sway;
    VERTEX.x += sin(phase * 0.84) * free_hem * sway * 0.46;
}
void fragment() {
    vec2 thread_uv = vec2(UV.x * 1.18, UV.y * 2.75);
    vec3 fabric = texture(weave, thread_uv).rgb;
    float selvedge = smoothstep(0.012, 0.040, min(UV.x, 1.0 - UV.x));
    float abrasion = smoothstep(0.72, 0.99, UV.y) * (0.16 + fabric.r * 0.21);
    ALBEDO = dye.rgb * (0.36 + fabric * 0.85) * mix(1.24, 1.0, selvedge) * (1.0 + abrasion);
    NORMAL_MAP = texture(cloth_normal, thread_uv).rgb;
    NORMAL_MAP_DEPTH = 0.60;
    ROUGHNESS = cloth_roughness;
    SPECULAR = 0.29;
}
""",
        };
        // The texture loads and parameters are set only when the material is first built. Cache
        // hits skip them.
        var material = new ShaderMaterial { Shader = _hunterGarmentShader };
        material.SetShaderParameter("weave", ResourceLoader.Load<Texture2D>("res://assets/polyhaven/rough_linen/albedo.jpg"));
        material.SetShaderParameter("cloth_normal", ResourceLoader.Load<Texture2D>("res://assets/polyhaven/rough_linen/normal.jpg"));
        material.SetShaderParameter("dye", tint);
        material.SetShaderParameter("sway", sway);
        material.SetShaderParameter("cloth_roughness", roughness);
        GarmentFinishes.Add((tint, sway, roughness), material);
        return material;
    }

    /// <summary>
    /// Cloth materials are cached per (color, roughness). A roughness below 0.8 switches to the
    /// leather texture and raises MetallicSpecular from 0.1 to 0.19. For example, the ChapelKeeper
    /// coat at 0.76 and the work gloves at 0.65 both take the leather path.
    /// </summary>
    private static StandardMaterial3D ClothMaterial(Color color, float roughness = 0.92f)
    {
        if (ClothMaterials.TryGetValue((color, roughness), out var cached))
        {
            return cached;
        }
        var weave = roughness < 0.8f ? "brown_leather" : "rough_linen";
        var cloth = ResourceLoader.Load<Texture2D>($"res://assets/polyhaven/{weave}/albedo.jpg");
        var material = MakeMaterial(color, 0.0f, cloth, roughness: roughness);
        material.MetallicSpecular = roughness < 0.8f ? 0.19f : 0.1f;
        ClothMaterials[(color, roughness)] = material;
        return material;
    }

    /// <summary>
    /// A null archetype builds a survivor whose skin, coat and hat come from appearance. Any hunter
    /// ignores those and uses fixed colours, while still taking appearance.HunterAdornment. Part
    /// positions assume an unscaled figure, and the whole root is scaled at the end.
    /// </summary>
    private static Node3D BuildGroundedFigure(HunterArchetype? archetype,
        PlayerAppearance appearance = default)
    {
        var root = new Node3D { Name = archetype?.ToString() ?? "Survivor" };
        var doll = archetype is HunterArchetype.PorcelainDoll;
        var wraith = archetype is HunterArchetype.Wraith;
        var poltergeist = archetype is HunterArchetype.Poltergeist;
        var caretaker = archetype is HunterArchetype.Caretaker;
        var mourner = archetype is HunterArchetype.Mourner;
        // faceTint is used for the face of both survivors and hunters, but skinTone only colours
        // survivor skin.
        var (skinTone, faceTint) = SkinColors(appearance.SkinTone);
        var skin = MakeMaterial(
            doll ? new Color("#b7ad94") : archetype.HasValue ? new Color("#797362") : skinTone,
            textureScale: 1.0f,
            roughness: doll ? 0.38f : 0.73f);
        // Hunter cloth colours are fixed per archetype. Only the survivor coat colour comes from
        // appearance, and only the ChapelKeeper survivor coat gets the leather-style 0.76
        // roughness.
        var cloth = ClothMaterial(
            wraith
                ? new Color("#1e2127")
                : archetype is HunterArchetype.Poltergeist
                    ? new Color("#43423b")
                    : archetype is HunterArchetype.PorcelainDoll
                        ? new Color("#3b2927")
                        : caretaker
                            ? new Color("#353029")
                            : mourner
                                ? new Color("#2d292c")
                                : CoatColor(appearance.Coat),
            !archetype.HasValue && appearance.Coat == SurvivorCoat.ChapelKeeper ? 0.76f : 0.92f);
        var workGloves = ClothMaterial(new Color("#24201b"), 0.65f);
        var siteDirt = ClothMaterial(new Color("#272722"));
        var body = new Node3D { Name = "Body", Position = new Vector3(0.0f, 0.87f, 0.01f) };
        root.AddChild(body);
        if (archetype.HasValue)
        {
            // Hunters get a sculpted torso whose scale is then widened or narrowed on X and Z per
            // archetype, leaving height unchanged. Survivors get a jacket plus trim for their coat
            // instead.
            var torso = AddSculpted(body, "Torso", "torso", 0.76f,
            [
                new Vector3(0.00f, 0.205f, 0.139f), new Vector3(0.24f, 0.181f, 0.128f),
                new Vector3(0.55f, 0.231f, 0.155f), new Vector3(0.74f, 0.259f, 0.143f),
                new Vector3(0.85f, 0.238f, 0.123f), new Vector3(0.95f, 0.127f, 0.105f),
                new Vector3(1.00f, 0.076f, 0.073f)
            ], cloth, folds: 0.013f, shape: SculptShape.Garment, from: 0.0f);
            if (archetype.HasValue) switch (archetype)
            {
                case HunterArchetype.Caretaker:
                    torso.Scale = new Vector3(1.19f, 1.0f, 1.18f);
                    break;
                case HunterArchetype.Wraith:
                    torso.Scale = new Vector3(0.79f, 1.0f, 0.71f);
                    break;
                case HunterArchetype.Poltergeist:
                    torso.Scale = new Vector3(1.08f, 1.0f, 1.04f);
                    break;
            }
        }
        else
        {
            AddSurvivorJacket(body, cloth);
            AddEarnedJacketTrim(body, appearance.Coat);
        }
        // The caretaker's and the wraith's collar use the dark glove material, and everyone else
        // shows skin at the neck.
        AddSculpted(body, "Collar", "collar", 0.14f,
        [
            new Vector3(0.0f, 0.113f, 0.098f), new Vector3(0.38f, 0.092f, 0.082f),
            new Vector3(1.0f, 0.074f, 0.07f)
        ], caretaker || wraith ? workGloves : skin, new Vector3(0.0f, 0.68f, -0.009f), 0.005f,
            SculptShape.Garment);
        if (mourner)
        {
            AddSculpted(body, "MourningGown", "mourning-gown", 1.38f,
            [
                new Vector3(0.0f, 0.4f, 0.29f), new Vector3(0.19f, 0.35f, 0.25f),
                new Vector3(0.48f, 0.27f, 0.18f), new Vector3(0.67f, 0.184f, 0.15f),
                new Vector3(1.0f, 0.223f, 0.15f)
            ], cloth, new Vector3(0.0f, -0.85f, 0.032f), folds: 0.037f, shape: SculptShape.Coat);
        }
        else if (caretaker)
        {
            AddSculpted(body, "WorkCoat", "work-coat", 1.06f,
            [
                new Vector3(0.0f, 0.264f, 0.203f), new Vector3(0.20f, 0.251f, 0.173f),
                new Vector3(0.52f, 0.204f, 0.147f), new Vector3(0.72f, 0.200f, 0.139f),
                new Vector3(1.0f, 0.237f, 0.147f)
            ], cloth, new Vector3(0.0f, -0.63f, 0.013f), folds: 0.022f, shape: SculptShape.Coat);
        }
        else if (archetype.HasValue)
        {
            // This generic coat covers hunters other than the mourner and caretaker. It hangs from
            // root rather than body, so its offset is measured from the feet, and the doll variant
            // uses its own "skirt" mesh key with a wider top.
            AddSculpted(root, "Coat", doll ? "skirt" : "coat", 0.95f,
            [
                new Vector3(0.0f, doll ? 0.36f : 0.30f, 0.23f), new Vector3(0.35f, 0.26f, 0.20f),
                new Vector3(0.75f, 0.21f, 0.16f), new Vector3(1.0f, 0.19f, 0.15f)
            ], cloth, new Vector3(0.0f, 0.25f, 0.025f), folds: 0.03f,
                shape: SculptShape.Garment);
        }
        // The side value −1 or 1 mirrors each limb across X, and the prefix gives the node names
        // "LeftArm" and "RightArm" that the caretaker block looks up later.
        foreach (var side in new[] { -1.0f, 1.0f })
        {
            var prefix = side < 0.0f ? "Left" : "Right";
            var leg = new Node3D { Name = prefix + "Leg", Position = new Vector3(side * 0.115f, 0.94f, 0.0f) };
            root.AddChild(leg);
            // Survivors, caretakers, wraiths and dolls get articulated legs. The remaining
            // hunters, such as mourner and poltergeist, get a single sculpted trouser plus a boot.
            if (caretaker || wraith || doll || !archetype.HasValue)
            {
                BuildArticulatedLeg(leg, siteDirt, workGloves);
            }
            else
            {
                AddSculpted(leg, "Trouser", "leg", 0.91f,
                [
                    new Vector3(0.0f, 0.057f, 0.064f), new Vector3(0.25f, 0.075f, 0.075f),
                    new Vector3(0.47f, 0.069f, 0.079f), new Vector3(0.66f, 0.080f, 0.091f),
                    new Vector3(0.90f, 0.104f, 0.112f), new Vector3(1.0f, 0.098f, 0.106f)
                ], siteDirt, new Vector3(0.0f, -0.86f, 0.0f), folds: 0.012f, shape: SculptShape.Trouser);
                AddFigureBoot(leg, workGloves, -0.94f);
            }
            var limb = new Node3D { Name = prefix + "Arm", Position = new Vector3(side * 0.24f, 1.48f, 0.0f),
                Rotation = new Vector3(-0.055f, 0.0f, side * 0.11f) };
            root.AddChild(limb);
            // Wraith and poltergeist arms are 0.82 long, and the others are 0.63. Anything longer
            // than 0.7 uses the "long-sleeve" mesh key.
            var length = wraith || poltergeist ? 0.82f : 0.63f;
            Node3D? crawlingArm = wraith || doll ? BuildCrawlingArm(limb, length, cloth) : null;
            // When no crawling arm was built, a sleeve is added and a plain "Hand" node is placed
            // just past the sleeve end. Every later hand part attaches to whichever node ended up
            // in crawlingArm.
            if (crawlingArm is null)
            {
                AddSculpted(limb, "Sleeve", length > 0.7f ? "long-sleeve" : "sleeve", length + 0.095f,
                [
                    new Vector3(0.0f, 0.046f, 0.047f), new Vector3(0.20f, 0.054f, 0.055f),
                    new Vector3(0.40f, 0.071f, 0.064f), new Vector3(0.56f, 0.074f, 0.081f),
                    new Vector3(0.73f, 0.093f, 0.094f), new Vector3(0.87f, 0.110f, 0.104f),
                    new Vector3(0.95f, 0.078f, 0.074f), new Vector3(1.0f, 0.014f, 0.014f)
                ], cloth, new Vector3(0.0f, -length, 0.0f), folds: 0.014f, shape: SculptShape.Sleeve);
                crawlingArm = new Node3D { Name = "Hand", Position = new Vector3(0.0f, -length - 0.053f, -0.027f) };
                limb.AddChild(crawlingArm);
            }
            if (archetype == HunterArchetype.Caretaker)
            {
                AddSculpted(limb, "Cuff", "cuff", 0.061f,
                [
                    new Vector3(0.0f, 0.048f, 0.049f), new Vector3(0.18f, 0.052f, 0.055f),
                    new Vector3(1.0f, 0.054f, 0.057f)
                ], workGloves, new Vector3(0.0f, -length - 0.013f, -0.025f));
            }
            var hand = archetype == HunterArchetype.Caretaker ? workGloves : skin;
            AddEllipsoid(crawlingArm, Vector3.Zero, new Vector3(0.042f, 0.064f, 0.024f), hand);
            for (var finger = 0; finger < 4; finger++)
            {
                // The width value is really the finger length. Fingers 0 and 3 are treated as
                // short at 0.77 of it, so a wraith's short digit is 0.164 × 0.77 ≈ 0.126.
                var width = wraith ? 0.164f : poltergeist ? 0.128f : 0.092f;
                var thumb = finger is 0 or 3;
                var fingerLength = width * (thumb ? 0.77f : 1.0f);
                var fingerOrigin = new Vector3(-0.032f + (finger * 0.021f), -0.045f, -0.012f);
                // The fan spreads the four fingers symmetrically about the middle. For a wraith it
                // gives 0.21, 0.07, −0.07 and −0.21 radians for fingers 0 to 3.
                var fanAngle = (1.5f - finger) * (wraith ? 0.14f : 0.065f);
                if (wraith)
                {
                    // The wraith digit is offset by its bent downward length and then given the
                    // same bend as its rotation, so its joint stays at fingerOrigin.
                    var bend = new Vector3(0.27f + (finger * 0.030f), 0.0f, fanAngle);
                    var digit = AddSculpted(crawlingArm, "TaperedFinger", thumb ? "wraith-digit-short" : "wraith-digit",
                        fingerLength,
                    [
                        new Vector3(0.00f, 0.0015f, 0.002f), new Vector3(0.24f, 0.0065f, 0.008f),
                        new Vector3(0.57f, 0.008f, 0.010f), new Vector3(0.78f, 0.009f, 0.009f),
                        new Vector3(1.00f, 0.011f, 0.011f)
                    ], hand, fingerOrigin + (Basis.FromEuler(bend, EulerOrder.Yxz) *
                        (Vector3.Down * fingerLength)), shape: SculptShape.Sleeve);
                    digit.Rotation = bend;
                }
                else
                {
                    // Non-wraith fingers are ellipsoids centred half a finger length below their
                    // origin, with the length as the Y radius.
                    AddEllipsoid(crawlingArm, fingerOrigin - (Vector3.Up * fingerLength * 0.5f),
                        new Vector3(0.0095f, fingerLength * 0.5f, 0.011f), hand,
                        new Vector3(0.22f + (finger * 0.045f), 0.0f, fanAngle));
                }
            }
            // The X offset and Z rotation flip with side, so this extra piece mirrors between the
            // left and right hands.
            AddEllipsoid(crawlingArm, new Vector3(-side * 0.039f, -0.017f, -0.018f),
                new Vector3(0.014f, 0.041f, 0.014f), hand, new Vector3(0.32f, 0.0f, side * 0.40f));
        }
        var head = new Node3D { Name = "Head", Position = new Vector3(0.0f, 1.72f, -0.02f) };
        root.AddChild(head);
        AddFigureFace(head, archetype, faceTint);
        if (!archetype.HasValue)
        {
            AddSurvivorHat(head, appearance.Hat);
        }
        if (mourner) AddMournerVeil(head);
        // Caretakers and wraiths share the hood mesh key and take it in their own cloth colour.
        if (caretaker || wraith)
        {
            AddSculpted(head, "Hood", "hood", 0.404f,
            [
                new Vector3(0.0f, 0.101f, 0.083f), new Vector3(0.20f, 0.132f, 0.119f),
                new Vector3(0.48f, 0.151f, 0.148f), new Vector3(0.72f, 0.146f, 0.154f),
                new Vector3(0.91f, 0.103f, 0.114f), new Vector3(1.0f, 0.009f, 0.015f)
            ], cloth, new Vector3(0.0f, -0.20f, 0.014f), folds: 0.017f, shape: SculptShape.Hood);
        }
        if (caretaker)
        {
            var metal = MakeMaterial(new Color("#6d6551"), textureScale: 1.0f, roughness: 0.45f,
                metallic: 0.8f);
            var lantern = new Node3D { Name = "Lantern", Position = new Vector3(0.0f, -0.89f, 0.0f) };
            // This lookup depends on the arm nodes already created in the limb loop above. The
            // lantern hangs 0.89 below the left shoulder, near the hand end of the arm.
            root.GetNode<Node3D>("LeftArm").AddChild(lantern);
            AddCaretakerLantern(lantern, metal);
            var rightArm = root.GetNode<Node3D>("RightArm");
            // The right arm carries a thin 0.35-tall rod with a metal plate below it, in arm-local
            // coordinates.
            AddPrimitive(rightArm, new CylinderMesh { TopRadius = 0.018f, BottomRadius = 0.018f,
                Height = 0.35f, RadialSegments = 16 }, new Vector3(0.0f, -0.83f, 0.0f), workGloves);
            AddPrimitive(rightArm, new BoxMesh { Size = new Vector3(0.19f, 0.24f, 0.016f) },
                new Vector3(-0.07f, -1.08f, 0.0f), metal);
            AddSculpted(body, "Apron", "apron", 0.94f,
            [
                new Vector3(0.0f, 0.235f, 0.211f), new Vector3(0.40f, 0.210f, 0.176f),
                new Vector3(0.61f, 0.185f, 0.171f), new Vector3(0.8f, 0.148f, 0.183f),
                new Vector3(1.0f, 0.137f, 0.158f)
            ], ClothMaterial(new Color("#635441")), new Vector3(0.0f, -0.515f, -0.008f),
                folds: 0.010f, shape: SculptShape.Apron);
            AddSculpted(body, "ApronBelt", "apron-belt", 0.052f,
            [
                new Vector3(0.0f, 0.213f, 0.185f), new Vector3(0.50f, 0.215f, 0.190f),
                new Vector3(1.0f, 0.214f, 0.184f)
            ], workGloves, new Vector3(0.0f, -0.125f, -0.008f), shape: SculptShape.Garment);
        }
        // The garment layers and adornment are hunter-only and are added after the
        // archetype-specific parts.
        if (archetype.HasValue)
        {
            AddHunterGarmentLayers(body, head, archetype.Value);
            AddHunterAdornment(body, head, appearance.HunterAdornment);
        }
        // Scaling the root last scales every part uniformly, including the lantern and its light
        // position. A doll ends up 0.72 of survivor height.
        root.Scale = Vector3.One * FigureScale(archetype);
        return root;
    }

    /// <summary>
    /// Assembles the lantern around its own origin. A glowing core sits between two caps at ±0.098,
    /// with four cage bars, a carry ring and a shadow-casting point light.
    /// </summary>
    private static void AddCaretakerLantern(Node3D lantern, Material metal)
    {
        // Shadow casting is off on the flame core, so the light inside it is not blocked by its
        // own mesh.
        var flame = MakeMaterial(new Color("#bd6a36"), 0.9f, textureScale: 1.0f, roughness: 0.36f);
        lantern.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.052f, BottomRadius = 0.058f,
                Height = 0.17f, RadialSegments = 10 },
            MaterialOverride = flame,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
        foreach (var side in new[] { -1.0f, 1.0f })
        {
            lantern.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.076f, BottomRadius = 0.076f,
                    Height = 0.033f, RadialSegments = 10 },
                Position = Vector3.Up * side * 0.098f,
                MaterialOverride = metal
            });
        }
        var cageBar = new BoxMesh { Size = new Vector3(0.013f, 0.176f, 0.013f) };
        for (var index = 0; index < 4; index++)
        {
            // The angles (index + 0.5)·π/2 put the bars at 45°, 135°, 225° and 315° on a radius of
            // 0.063, which is between the caps' edges and the core.
            var angle = (index + 0.5f) * MathF.PI * 0.5f;
            lantern.AddChild(new MeshInstance3D
            {
                Mesh = cageBar,
                Position = new Vector3(MathF.Cos(angle) * 0.063f, 0.0f, MathF.Sin(angle) * 0.063f),
                MaterialOverride = metal
            });
        }
        // The torus is rotated a quarter turn about X so the ring stands upright above the top
        // cap.
        lantern.AddChild(new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.036f, OuterRadius = 0.05f,
                Rings = 10, RingSegments = 5 },
            Position = Vector3.Up * 0.147f,
            Rotation = Vector3.Right * MathF.PI * 0.5f,
            MaterialOverride = metal
        });
        // The light sits 0.085 toward local −Z, just off the core's surface. The figure's final
        // root scale also moves this position.
        lantern.AddChild(new OmniLight3D { Name = "Glow", Position = Vector3.Forward * 0.085f,
            LightColor = new Color("#e8a35c"), LightEnergy = 0.52f, OmniRange = 3.7f,
            OmniAttenuation = 1.36f, ShadowEnabled = true });
    }

    /// <summary>
    /// Survivors, poltergeists and any other archetype stay at 1.0. The values are applied
    /// uniformly to the whole root after all parts are built.
    /// </summary>
    private static float FigureScale(HunterArchetype? archetype) => archetype switch
    {
        HunterArchetype.PorcelainDoll => 0.72f,
        HunterArchetype.Caretaker => 1.25f,
        HunterArchetype.Wraith => 1.30f,
        HunterArchetype.Mourner => 1.19f,
        _ => 1.0f
    };

    /// <summary>
    /// One sphere mesh of radius 1 is built lazily and shared by every ellipsoid. Each ellipsoid's
    /// shape comes only from the radii and rotation passed on to AddPrimitive.
    /// </summary>
    private static MeshInstance3D AddEllipsoid(Node3D parent, Vector3 position,
        Vector3 radii, Material material, Vector3 rotation = default)
    {
        _figureSphere ??= new SphereMesh { Radius = 1.0f, Height = 2.0f,
            RadialSegments = 24, Rings = 16 };
        return AddPrimitive(parent, _figureSphere, position, material,
            radii, rotation);
    }
}
