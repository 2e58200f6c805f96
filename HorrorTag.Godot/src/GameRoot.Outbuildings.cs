/*
 * Builds the outdoor dressing for outbuilding and rail-depot houses. It adds fences along boundary
 * walls, a seeded ring of trees drawn with MultiMesh, a hinged escape hatch with its marker, and
 * painted inscription meshes built from glyph stroke paths. The AddBox, AddTiledBox and
 * MakeMaterial helpers create one material per call, and the nodes they add go under _houseRoot.
 * PrepareRailDepot must run before the depot-specific pieces, because it resets the rail state and
 * swaps in the outbuilding sky and fog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// A wall counts as a boundary when its centre lies within 0.18 of the layout's half-width or
    /// half-depth, or when no indoor room contains the centre (0.1 tolerance). For example, a
    /// layout 20 wide gives an X threshold of 9.82.
    /// </summary>
    private static bool IsOutbuildingBoundary(HouseLayout layout, HouseWall wall) =>
        Mathf.Abs(wall.Center.X) >= layout.Width * 0.5f - 0.18f ||
        Mathf.Abs(wall.Center.Y) >= layout.Depth * 0.5f - 0.18f ||
        !layout.Rooms.Any(room => !OutbuildingRules.IsOutdoors(room) && room.Contains(wall.Center, 0.1f));

    private static void AddOutbuildingFence(StaticFloorBatches batches, HouseWall wall, Texture2D wood)
    {
        // The orientation comes from the larger half extent, so a wall is treated as running along
        // X or along Z and never diagonally.
        var horizontal = wall.HalfExtents.X > wall.HalfExtents.Y;
        var length = 2.0f * (horizontal ? wall.HalfExtents.X : wall.HalfExtents.Y);
        var along = horizontal ? Vector3.Right : Vector3.Back;
        var center = new Vector3(wall.Center.X, 1.09f, wall.Center.Y);
        // Posts are spaced at most 3.2 apart, with at least one segment so the division below
        // never uses zero. For example, length 8 gives ceil(2.5) = 3 segments, and the loop places
        // 4 posts at -4, -1.33, 1.33 and 4.
        var posts = Math.Max(1, (int)Mathf.Ceil(length / 3.2f));
        for (var i = 0; i <= posts; i++)
        {
            // The value i/posts - 0.5 runs from -0.5 to 0.5, so the first and last posts sit
            // exactly at the wall's ends.
            var origin = center + along * (length * (i / (float)posts - 0.5f));
            batches.Add("FencePillar", origin + Vector3.Up * 0.064f, new Vector3(0.30f, 2.30f, 0.30f), new Color("#554737"), wood, 1.0f);
            batches.Add("FenceCap", origin + Vector3.Up * 1.24f, new Vector3(0.38f, 0.11f, 0.38f), new Color("#71624d"), wood, 1.0f);
        }
        // One board covers the full wall length and is only 0.26 thick across the wall.
        var boardSize = horizontal ? new Vector3(length, 2.1f, 0.26f) : new Vector3(0.26f, 2.1f, length);
        batches.Add("FenceBoard", center, boardSize, new Color("#4f4940"), wood, 0.85f);
        // The two rails sit 0.62 below and 0.68 above the 1.09 centre height.
        foreach (var offset in new[] { -0.62f, 0.68f })
        {
            batches.Add("FenceRail", center + Vector3.Up * offset, horizontal ? new Vector3(length, 0.13f, 0.36f) : new(0.36f, 0.13f, length), new Color("#56473b"), wood, 0.72f);
        }
    }

    /// <summary>
    /// Builds 4 sides of 24 stands from a generator seeded by the layout seed, so the same layout
    /// always yields the same forest. Every stand gets a trunk. Stands where stand % 4 != 0 (18 per
    /// side) get a pine crown, and the other 6 per side get four bare branches. That gives 96
    /// trunks, 72 crowns and 96 branches in total.
    /// </summary>
    private void BuildOutbuildingTreeline(HouseLayout layout)
    {
        // Each list becomes a single MultiMeshInstance3D with shadows off, so each kind of tree
        // part costs one node.
        void AddTrees(string name, List<Transform3D> transforms, Mesh mesh)
        {
            var multiMesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = mesh,
                InstanceCount = transforms.Count
            };
            for (var i = 0; i < transforms.Count; i++)
            {
                multiMesh.SetInstanceTransform(i, transforms[i]);
            }
            _houseRoot.AddChild(new MultiMeshInstance3D
            {
                Name = name,
                Multimesh = multiMesh,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
        }

        // Scales the basis axes by size, so a unit mesh centred on its origin ends up spanning
        // size around position.
        static Transform3D ScaledBox(Vector3 position, Vector3 size) => new(
            new Basis(Vector3.Right * size.X, Vector3.Up * size.Y, Vector3.Back * size.Z), position);
        var random = new Random(layout.Seed ^ 0x2F33895);
        var trunks = new List<Transform3D>();
        var branches = new List<Transform3D>();
        var pineTransforms = new List<Transform3D>();
        for (var side = 0; side < 4; side++)
        {
            for (var stand = 0; stand < 24; stand++)
            {
                // Sides 0 and 1 sit beyond the depth edges along Z, and sides 2 and 3 sit beyond
                // the width edges along X.
                var verticalSide = side < 2;
                // The tree stands 4 to 21 units beyond the half extent.
                var outward = (verticalSide ? layout.Depth : layout.Width) * 0.5f + 4f + random.NextSingle() * 17f;
                // A stand index plus jitter, divided by 24, spreads the trees evenly. The span is
                // widened by 26 so the rows reach 13 units past each corner.
                var across = ((stand + random.NextSingle()) / 24f - 0.5f) *
                    ((verticalSide ? layout.Width : layout.Depth) + 26f);
                outward *= side % 2 == 0 ? -1f : 1f;
                var position = verticalSide ? new Vector3(across, 0f, outward) : new Vector3(outward, 0f, across);
                var height = 5.6f + random.NextSingle() * 6.6f;
                var radius = 0.16f + random.NextSingle() * 0.28f;
                // The trunk centre is at 0.48 of the height on a unit-height cylinder, so the
                // trunk sinks slightly below ground and its top reaches 0.98 of the height.
                trunks.Add(ScaledBox(position + Vector3.Up * height * 0.48f, new(radius, height, radius)));
                if (stand % 4 != 0)
                {
                    var canopyRadius = height * (0.18f + random.NextSingle() * 0.11f);
                    var center = position + Vector3.Up * height * 0.66f;
                    var crownScale = ScaledBox(center, new(canopyRadius, height * 0.75f, canopyRadius * (0.89f + random.NextSingle() * 0.24f)));
                    // A random yaw about Up is applied after the scale, so the slightly oval
                    // crowns face different directions.
                    pineTransforms.Add(new(new Basis(Vector3.Up, random.NextSingle() * Mathf.Tau) * crownScale.Basis, center));
                    continue;
                }
                for (var branch = 0; branch < 4; branch++)
                {
                    // The four branches start at 0.45, 0.56, 0.67 and 0.78 of the tree height.
                    var start = position + Vector3.Up * height * (0.45f + branch * 0.11f);
                    var yaw = random.NextSingle() * Mathf.Tau;
                    var end = start + new Vector3(Mathf.Cos(yaw), 0.68f, Mathf.Sin(yaw)) * height * 0.19f;
                    var delta = end - start;
                    // Rotates the cylinder's Up axis onto the branch direction and stretches Y to
                    // the branch length. The instance is placed at the midpoint because the
                    // cylinder is centred.
                    var basis = new Basis(new Quaternion(Vector3.Up, delta.Normalized())) *
                        new Basis(Vector3.Right * (radius * 0.57f), Vector3.Up * delta.Length(), Vector3.Back * (radius * 0.57f));
                    branches.Add(new(basis, (start + end) * 0.5f));
                }
            }
        }
        var trunkMaterial = MakeMaterial(new Color("#34372c"), roughness: 0.94f);
        var crownMaterial = MakeMaterial(new Color("#21322b"), roughness: 0.94f);
        // This tapered five-sided cylinder is shared by trunks and branches. Its radii are
        // multiplied by each instance's scale.
        var unitCylinder = new CylinderMesh
        {
            TopRadius = 0.36f,
            BottomRadius = 0.68f,
            Height = 1f,
            RadialSegments = 5,
            Material = trunkMaterial
        };
        AddTrees("TreeTrunks", trunks, unitCylinder);
        AddTrees("BareBranches", branches, unitCylinder);
        AddTrees("PineCrowns", pineTransforms, OutbuildingPineCrown(crownMaterial));
    }

    /// <summary>
    /// Builds a unit-height crown from 10 rings at Y -0.5 to 0.5. The rings alternate between wide
    /// and narrow radii to make tiers. There are 9 bands of 12 sectors, each with two triangles,
    /// for 216 triangles.
    /// </summary>
    private static ArrayMesh OutbuildingPineCrown(Material material)
    {
        float[] levels = { -0.50f, -0.44f, -0.33f, -0.26f, -0.15f, -0.08f, 0.04f, 0.1f, 0.31f, 0.50f };
        float[] radii = { 0.12f, 0.73f, 0.37f, 0.59f, 0.31f, 0.44f, 0.24f, 0.32f, 0.14f, 0.006f };

        Vector3 Edge(int ring, int sector)
        {
            // Sector 12 lands on the same angle and Y wobble as sector 0, so the last quad closes
            // the ring without a seam. The ring * 0.19 term twists each ring.
            var angle = sector * Mathf.Tau / 12f + ring * 0.19f;
            // Y wobbles by up to 12% of the ring radius, and the radius varies between 0.66 and
            // 0.98 of its base value.
            var y = levels[ring] + Mathf.Sin(sector * Mathf.Tau / 12f * 5f + ring * 1.75f) * (radii[ring] * 0.12f);
            var radius = radii[ring] * (0.82f + 0.16f * Mathf.Sin(angle * 3f + ring * 1.5f));
            return new(Mathf.Cos(angle) * radius, y, Mathf.Sin(angle) * radius);
        }

        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        tool.SetMaterial(material);
        for (var ring = 0; ring < levels.Length - 1; ring++)
        {
            for (var sector = 0; sector < 12; sector++)
            {
                var a = Edge(ring, sector);
                var b = Edge(ring, sector + 1);
                var c = Edge(ring + 1, sector);
                var d = Edge(ring + 1, sector + 1);
                tool.AddVertex(a);
                tool.AddVertex(b);
                tool.AddVertex(d);
                tool.AddVertex(a);
                tool.AddVertex(d);
                tool.AddVertex(c);
            }
        }
        // Normals are computed only after every triangle has been added.
        tool.GenerateNormals(false);
        return tool.Commit();
    }

    private void BuildOutbuildingHatch(System.Numerics.Vector2 position)
    {
        const float opening = 1.25f;
        // The 2D position is converted with level 0, and every hatch part below is offset from
        // this point.
        var o = SpatialPosition(position, 0);
        var wood = LoadMansionSurface("wood_floor_worn");
        var iron = MakeMaterial(new Color("#4c4d43"), roughness: 0.68f, metallic: 0.54f);
        var nosing = MakeMaterial(new Color("#ae9570"), 0.2f, roughness: 0.8f);
        var pip = MakeMaterial(new Color("#b6d69b"), 1.2f);
        var shaft = MakeMaterial(new Color("#030605"), 0.018f);
        // A near-black emissive slab just under the frame stands in for the open shaft.
        AddPrimitive(_houseRoot, new BoxMesh { Size = new(1.65f, 0.05f, opening) }, o - Vector3.Up * 0.122f, shaft, name: "HatchShaft");
        // Each side value places one frame rail on X and one on Z, which closes a rectangle around
        // the opening.
        foreach (var side in new[] { -1f, 1f })
        {
            AddBox("HatchFrame", o + new Vector3(side * 0.93f, 0.045f, 0f), new(0.18f, 0.18f, 1.64f), new("#4b4335"), wood);
            AddBox("HatchFrame", o + new Vector3(0f, 0.045f, side * 0.75f), new(1.92f, 0.18f, 0.16f), new("#4b4335"), wood);
            AddPrimitive(_houseRoot, new BoxMesh { Size = new(1.72f, 0.012f, 0.045f) }, o + new Vector3(0f, 0.141f, side * 0.72f), nosing, name: "HatchSafetyNosing");
        }

        // The hinge sits on the -X edge of the frame, and the planks are laid from X 0.84 outward.
        // Rotating the stored hinge node therefore swings the whole lid about that edge.
        _outbuildingHatchHinge = new() { Name = "EscapeHatchHinge", Position = o + new Vector3(-0.84f, 0.039f, 0f) };
        _houseRoot.AddChild(_outbuildingHatchHinge);
        var plank = MakeMaterial(new Color("#74604a"), 0f, wood, 1.25f, 0.94f);
        for (var i = 0; i < 5; i++)
        {
            // Five planks are spaced 0.266 apart at Z -0.532 to 0.532.
            AddPrimitive(_outbuildingHatchHinge, new BoxMesh { Size = new(1.68f, 0.083f, 0.261f) }, new(0.84f, 0f, (i - 2) * 0.266f), plank, name: "HatchPlank");
        }
        foreach (var strapX in new[] { 0.24f, 1.32f })
        {
            AddPrimitive(_outbuildingHatchHinge, new BoxMesh { Size = new(0.095f, 0.018f, 1.32f) }, new(strapX, 0.057f, 0f), iron, name: "HatchStrap");
        }
        AddPrimitive(_outbuildingHatchHinge, new TorusMesh { InnerRadius = 0.086f, OuterRadius = 0.117f, Rings = 16, RingSegments = 8 }, new(1.37f, 0.074f, 0f), iron, name: "EscapeHandle");

        var marker = o + new Vector3(-0.89f, 0.53f, -0.92f);
        AddBox("HatchMarkerPost", marker - Vector3.Up * 0.21f, new(0.18f, 0.75f, 0.18f), new("#554a39"), wood);
        AddBox("HatchMarkerSign", marker + Vector3.Up * 0.14f, new(0.11f, 0.28f, 0.74f), new("#6c5b45"), wood);
        AddPaintedWayfinding("HatchExitSign", "Hatch", marker + new Vector3(0.06f, 0.14f, 0f), Vector3.Right, 0.61f, 681);
        // The emissive pip is kept in _openExitMark so other code can reach it after the hatch is
        // built.
        _openExitMark = AddPrimitive(
            _houseRoot,
            new SphereMesh { Radius = 0.044f, Height = 0.088f, RadialSegments = 10, Rings = 5 },
            marker + new Vector3(0.09f, 0.32f, 0f),
            pip,
            name: "HatchExitLight");
        _openExitMark.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
    }

    /// <summary>
    /// Adds a bracket 0.28 below the fixed plaque point under the given station node, and returns
    /// that point for the caller to place the plaque.
    /// </summary>
    private static Vector3 BuildOutbuildingCaseHatchPlaque(Node3D station, Material frame)
    {
        AddPrimitive(
            station,
            new BoxMesh { Size = new(0.08f, 0.36f, 0.08f) },
            OutbuildingHatchPlaque - Vector3.Up * 0.28f,
            frame,
            name: "HatchPlaqueBracket");
        return OutbuildingHatchPlaque;
    }

    private static ArrayMesh BuildPaintedInscription(string inscription, float width, int seed)
    {
        // Advance widths are in cell units: 3.5 for a space, 4.9 for an apostrophe or I, and 7.15
        // for everything else.
        static float Advance(char letter) => letter is ' ' ? 3.5f : letter is '\'' or 'I' ? 4.9f : 7.15f;

        var normalized = inscription.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
        // The cell size is capped at 0.038 and shrunk to fit the width. For example, "HATCH" sums
        // to 35.75, so width 0.61 gives a cell of 0.0171 and a starting cursor of -0.305, which
        // centres the text.
        var cell = System.MathF.Min(0.038f, width / normalized.Sum(Advance));
        var cursor = -cell * normalized.Sum(Advance) * 0.5f;
        var random = new Random(seed);
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);

        // Emits a tapered quad as two triangles. Each vertex faces +Z and is pushed forward by
        // PigmentOffset so the paint sits in front of its surface.
        void Ribbon(Vector2 start, Vector2 end, float startWidth, float endWidth, Color color)
        {
            var along = (end - start).Normalized();
            var normal = new Vector2(-along.Y, along.X);
            var a = start + normal * startWidth;
            var b = start - normal * startWidth;
            var c = end + normal * endWidth;
            var d = end - normal * endWidth;
            void Vertex(Vector2 point)
            {
                tool.SetColor(color);
                tool.SetNormal(Vector3.Back);
                tool.AddVertex(new Vector3(point.X, point.Y, 0f) + Vector3.Back * PigmentOffset);
            }
            Vertex(a); Vertex(b); Vertex(d);
            Vertex(a); Vertex(d); Vertex(c);
        }

        foreach (var letter in normalized)
        {
            // The cursor advances before the glyph lookup, so characters without a glyph still
            // leave a gap. Each letter's baseline is jittered by up to 0.35 cell.
            var origin = new Vector2(cursor, cell * (float)(random.NextDouble() * 0.7 - 0.35));
            cursor += cell * Advance(letter);
            if (!PaintedGlyphs.TryGetValue(letter, out var path)) continue;
            var lean = (float)(random.NextDouble() * 0.22 - 0.11);
            var scale = (float)(0.91 + random.NextDouble() * 0.16);
            var color = new Color("#922f36").Lerp(new("#631b25"), (float)random.NextDouble() * 0.45f);
            var bottom = new Vector2(float.MaxValue, float.MaxValue);
            // Strokes are separated by " / ", points within a stroke by spaces, and each point is
            // written as x/y. Only the first character of each coordinate is read, as a digit.
            foreach (var strokePath in path.Split(" / "))
            {
                Vector2? previous = null;
                foreach (var part in strokePath.Split(' '))
                {
                    var digits = part.Split('/');
                    var cellX = digits[0][0] - '0';
                    var cellY = digits[1][0] - '0';
                    var advanceCells = letter is '\'' or 'I' ? 1f : 0f;
                    // The y value is flipped with 3 - cellY, so row 0 of a glyph is its top;
                    // narrow glyphs (' and I) are shifted one cell left to match their smaller
                    // advance.
                    var local = new Vector2((cellX - advanceCells) * scale, 3f - cellY) + new Vector2(lean, 0f);
                    // The lean is used both as a small horizontal shift and as a rotation angle.
                    var point = origin + local.Rotated(lean) * cell;
                    // The first point of a stroke only sets the anchor, so a stroke with n points
                    // draws n - 1 ribbons.
                    if (previous is { } prior)
                    {
                        Ribbon(prior, point, cell * (float)(0.9 + random.NextDouble() * 0.36), cell * (float)(0.86 + random.NextDouble() * 0.34), color);
                    }
                    // Tracks the lowest point across all of the glyph's strokes, which is where a
                    // drip starts.
                    if (point.Y < bottom.Y) bottom = point;
                    previous = point;
                }
            }

            // random.Next(4) is called for every letter, so the random sequence advances the same
            // way whatever the character. Only the apostrophe, dash, slash and colon can drip,
            // with a 1 in 4 chance.
            if (random.Next(4) == 0 && letter is '\'' or '-' or '/' or ':')
            {
                // The drip runs 1.4 to 3.5 cells down from the glyph's lowest point, in a darker
                // shade.
                var drop = bottom + new Vector2(cell * 0.2f, -cell * (float)(1.4 + random.NextDouble() * 2.1));
                var tail = color.Darkened(0.26f);
                Ribbon(bottom, drop, cell * 0.39f, cell * 0.31f, tail);
                if (random.Next(2) == 0)
                {
                    // Half of the drips get a thin tapering ribbon 0.35 to 0.7 cells past the drop
                    // end, measured along Vector2.Up (negative Y).
                    Ribbon(drop + Vector2.Up * cell * 0.35f, drop + Vector2.Up * cell * 0.7f, cell * 0.16f, cell * 0.05f, tail);
                }
            }
        }
        return tool.Commit();
    }

    /// <summary>
    /// Creates a fresh material for each box. A textured box also gets world-aligned triplanar
    /// mapping, so its texture is placed by world position rather than stretched to the box's size.
    /// </summary>
    private MeshInstance3D AddBox(string name, Vector3 position, Vector3 size,
        Color color, Texture2D texture = null, float textureDensity = 1f, float roughness = 0.94f)
    {
        var material = MakeMaterial(color, texture: texture, textureScale: textureDensity, roughness: roughness);
        if (texture != null) ConfigureWorldAlignedBoxTexture(material, textureDensity);
        var node = new MeshInstance3D
        {
            Name = name,
            Position = position,
            Mesh = new BoxMesh { Size = size },
            MaterialOverride = material
        };
        _houseRoot.AddChild(node);
        return node;
    }

    private MeshInstance3D AddTiledBox(string name, Vector3 position, Vector3 size,
        Color color, Texture2D texture, float tileSize = 7.0f)
    {
        // tileSize is the world distance per texture repeat. For example, 7 gives a density of
        // about 0.143, and the 0.01 floor keeps the division away from zero.
        var textureDensity = 1.0f / MathF.Max(tileSize, 0.01f);
        var material = MakeMaterial(color, texture: texture, textureScale: textureDensity);
        ConfigureWorldAlignedBoxTexture(material, textureDensity);
        var node = new MeshInstance3D
        {
            Name = name,
            Position = position,
            Mesh = new BoxMesh { Size = size },
            MaterialOverride = material
        };
        _houseRoot.AddChild(node);
        return node;
    }

    /// <summary>
    /// World triplanar mapping makes neighbouring boxes share one continuous texture. The sharpness
    /// of 12 keeps blending at the edges narrow.
    /// </summary>
    private static void ConfigureWorldAlignedBoxTexture(
        StandardMaterial3D material,
        float textureDensity)
    {
        var textureScale = MathF.Max(textureDensity, 0.01f);
        material.Uv1Scale = Vector3.One * textureScale;
        material.Uv1Triplanar = true;
        material.Uv1WorldTriplanar = true;
        material.Uv1TriplanarSharpness = 12f;
        material.TextureRepeat = true;
    }

    /// <summary>
    /// When no emissive colour is given, the material glows in its own albedo colour.
    /// </summary>
    private static StandardMaterial3D MakeMaterial(
        Color color,
        float emissionEnergy = 0.0f,
        Texture2D texture = null,
        float textureScale = 1.0f,
        float roughness = 0.94f,
        float metallic = 0.0f,
        Color? emissive = null)
    {
        var material = new StandardMaterial3D
        {
            AlbedoColor = color,
            AlbedoTexture = texture,
            Roughness = roughness,
            Metallic = metallic,
            MetallicSpecular = 0.20f,
            Uv1Scale = Vector3.One * textureScale,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel
        };
        if (texture?.ResourcePath.StartsWith("res://assets/polyhaven/", StringComparison.Ordinal) == true &&
            texture.ResourcePath.EndsWith("/albedo.jpg", StringComparison.Ordinal))
        {
            // For example, ".../wood/albedo.jpg" becomes ".../wood/".
            var root = texture.ResourcePath[..^"albedo.jpg".Length];
            material.NormalEnabled = true;
            material.NormalTexture = ResourceLoader.Load<Texture2D>(
                root + "normal.jpg", cacheMode: ResourceLoader.CacheMode.Reuse);
            material.NormalScale = 0.85f;
            var armTexture = ResourceLoader.Load<Texture2D>(
                root + "arm.jpg", cacheMode: ResourceLoader.CacheMode.Reuse);
            material.AOEnabled = true;
            material.AOTexture = armTexture;
            material.AOTextureChannel = BaseMaterial3D.TextureChannel.Red;
            material.RoughnessTexture = armTexture;
            material.RoughnessTextureChannel = BaseMaterial3D.TextureChannel.Green;
            // Roughness is set to 1 so the green-channel texture values are used unscaled.
            material.Roughness = 1.0f;
            material.MetallicSpecular = 0.50f;
        }
        // Without an emissive colour the material glows in its own albedo colour.
        if (emissionEnergy > 0)
        {
            material.EmissionEnabled = true;
            material.Emission = emissive ?? color;
            material.EmissionEnergyMultiplier = emissionEnergy;
        }
        return material;
    }

    /// <summary>
    /// Any archetype not listed falls back to the Caretaker colour.
    /// </summary>
    private static Color HunterColor(HunterArchetype archetype) => archetype switch
    {
        HunterArchetype.Caretaker => new Color("#b30d3b"),
        HunterArchetype.Poltergeist => new Color("#7655c7"),
        HunterArchetype.Mourner => new Color("#3aa89b"),
        HunterArchetype.Wraith => new Color("#e3d8ce"),
        _ => new Color("#b30d3b")
    };

    private void PrepareRailDepot(HouseState house)
    {
        // The gates and train are cleared before the style check, so a house that is not a depot
        // inherits no rail state from an earlier house.
        _railGates.Clear();
        _railDepotTrain = null;
        _presentRailDepot = house.Style == HouseStyle.RailDepot;
        _railDepotFog = 0.22f;
        if (!_presentRailDepot) return;
        var environment = _worldEnvironment.Environment;
        // The sky resource is built once and reused on later depot loads.
        _outbuildingSky ??= new() { SkyMaterial = BuildOutbuildingSky() };
        environment.Sky = _outbuildingSky;
        environment.BackgroundMode = global::Godot.Environment.BGMode.Sky;
        SetOutbuildingFog(environment, _railDepotFog);
    }

    /// <summary>
    /// Matches ground-floor walls on or beyond the +Y depth edge, and side walls on or past the
    /// half-width whose Y is above 4.
    /// </summary>
    private static bool IsRailYardFence(HouseLayout layout, HouseWall wall) =>
        wall.Floor == 0 && (wall.Center.Y >= layout.Depth / 2f ||
            (Mathf.Abs(wall.Center.X) >= layout.Width / 2f && wall.Center.Y > 4f));

    /// <summary>
    /// Cuts a collision-free subtraction box out of the slab from edge to 1.2 past the depth edge,
    /// overhanging 1.25 on each side. For example, depth 20 and edge 6 give side 11.2, a centre Z
    /// of 8.6 and a cut 5.2 deep.
    /// </summary>
    private static void OpenRailYardSky(CsgBox3D slab, HouseLayout layout, float edge)
    {
        var side = layout.Depth / 2f + 1.2f;
        var skylight = new CsgBox3D
        {
            Name = "OpenDepotSky",
            Position = new(0f, 0f, (side + edge) * 0.5f),
            Size = new(layout.Width + 2.5f, 0.72f, side - edge),
            Operation = CsgShape3D.OperationEnum.Subtraction,
            CalculateTangents = false,
            UseCollision = false
        };
        slab.AddChild(skylight);
    }
}
