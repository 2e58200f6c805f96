/*
 * Builds the visual dressing for the house. Scanned props go either to procedural builders or to
 * glTF models fitted to the prop's footprint. Bathroom-type service rooms get shader-tiled floors
 * and a tiled wall, the garage gets a bendable rolling shutter, and hide spots get small wear
 * marks. Built nodes are recorded in _propNodes by prop id and _shutterLeaves by room id, and most
 * geometry is parented under _houseRoot. The shutter and tile shaders are compiled once on first
 * use and shared, with each material holding its own uniforms.
 */
using HorrorTag.Core;
using Godot;
using System;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private void AddShelterContactWear(Node3D anchor, HideSpotState spot, Texture2D wood)
    {
        // CopySign turns the offset between the interaction point and the spot into ±1; equal
        // values give +0 and so +1.
        float side = MathF.CopySign(1f, spot.InteractionPosition.Y - spot.Position.Y);
        float lift = spot.Kind == HideSpotKind.Under ? 0.6f : 1.14f;
        // 0.96 keeps the mark just inside the footprint edge, e.g. a half extent of 0.5 puts it at
        // 0.48.
        float inboardFace = spot.FootprintHalfExtents.Y * 0.96f;
        var wear = MakeMaterial(new Color("#856c50"), 0f, wood, 1f, 0.47f);
        // Positions are in the anchor's local space, and the footprint's Y axis maps onto local Z
        // (Vector3.Back is +Z).
        Vector3 position = Vector3.Up * lift + Vector3.Back * (side * inboardFace);
        Vector3 size = new(spot.Kind == HideSpotKind.Under ? 0.28f : 0.12f, 0.018f, 0.021f);
        var mark = AddPrimitive(anchor, PracticalBox, position, wear, size, null, "ShelterHandWear");
        // The mark is tiny, so it stops drawing beyond 8 units, with a 1-unit margin around that
        // cutoff.
        mark.VisibilityRangeEnd = 8f;
        mark.VisibilityRangeEndMargin = 1f;
    }

    /// <summary>
    /// Checks run in order: dedicated builders first, then room fixtures, then the armchair swap,
    /// then the asset table. Every path stores its node under prop.Id, replacing any node already
    /// stored for that id.
    /// </summary>
    private void AddScannedProp(HouseProp prop)
    {
        if (prop.Kind == HousePropKind.DepotWagon)
        {
            _propNodes[prop.Id] = BuildDepotWagon(prop);
            return;
        }
        if (prop.Kind is HousePropKind.DepotTicketBooth or HousePropKind.DepotBench or HousePropKind.DepotCargo)
        {
            _propNodes[prop.Id] = BuildDepotInteriorProp(prop);
            return;
        }
        if (prop.Kind == HousePropKind.ExamTable)
        {
            _propNodes[prop.Id] = AddExpeditionExamTable(prop);
            return;
        }
        if (prop.Kind == HousePropKind.ObservatoryTelescope)
        {
            _propNodes[prop.Id] = AddObservatoryTelescope(prop);
            return;
        }
        if (TryAddRoomFixture(prop, out Node3D fixture))
        {
            _propNodes[prop.Id] = fixture;
            return;
        }
        // Without a simulation, the room lookup is skipped and armchairs fall through to the
        // generic model.
        var currentHouse = _simulation?.State.House;
        if (prop.Kind == HousePropKind.Armchair && currentHouse != null)
        {
            // FindRoom can yield null, which leaves roomKind null and keeps the armchair model.
            var roomKind = HouseGeometry.FindRoom(currentHouse, prop.Floor, prop.Position)?.Kind;
            if (roomKind is MansionRoomKind.MasterBedroom or MansionRoomKind.RafterStorage)
            {
                _propNodes[prop.Id] = AddBedroomDresser(prop);
                return;
            }
        }
        // Any kind not listed, including armchairs outside the two swapped rooms, falls back to
        // ArmChair_01.
        string asset = prop.Kind switch
        {
            HousePropKind.Bookshelf => "wooden_bookshelf_worn",
            HousePropKind.RockingChair => "Rockingchair_01",
            HousePropKind.Statue => "gothic_statue",
            _ => "ArmChair_01"
        };
        // The 2D prop position's Y becomes world Z, and the floor index times FloorHeight gives
        // the height. The fit box is twice the half extents across and a fixed 2.6 tall. Only the
        // inner model is yawed, so the anchor itself stays unrotated.
        var node = AddScannedModel(asset, new Vector3(prop.Position.X, prop.Floor * FloorHeight, prop.Position.Y),
            new Vector3(prop.HalfExtents.X * 2f, 2.6f, prop.HalfExtents.Y * 2f), prop.FacesSouth ? 0f : Mathf.Pi, $"Prop{prop.Id}");
        // The returned anchor is unrotated, so the volumes choose their own front side from
        // FacesSouth.
        if (prop.Kind == HousePropKind.Bookshelf)
            AddLibraryVolumes(node, prop);
        _propNodes[prop.Id] = node;
    }

    /// <summary>Procedural three-drawer dresser deliberately kept away from the unchanged living-room assets.</summary>
    private Node3D AddBedroomDresser(HouseProp prop)
    {
        // Unlike the scanned models, the dresser rotates its whole anchor, so every part below is
        // placed in local space.
        var anchor = new Node3D { Name = $"BedroomDresser{prop.Id}" };
        anchor.Position = new Vector3(prop.Position.X, prop.Floor * FloorHeight, prop.Position.Y);
        anchor.Rotation = Vector3.Up * (prop.FacesSouth ? 0f : Mathf.Pi);
        _houseRoot.AddChild(anchor);
        float width = prop.HalfExtents.X * 2f;
        float depth = prop.HalfExtents.Y * 2f;
        var walnut = MakeMaterial(new Color("#4a3124"), 0f, null, 1f, 0.82f);
        var grain = MakeMaterial(new Color("#614534"), 0f, null, 1f, 0.74f);
        var brass = MakeMaterial(new Color("#967747"), 0f, null, 1f, 0.47f, 0.62f);
        // The carcass is 0.98 tall and centred at 0.49, so it rests on the floor.
        AddPrimitive(anchor, PracticalBox, new Vector3(0f, 0.49f, 0f), walnut, new Vector3(width, 0.98f, depth));
        // Each drawer front sits on the front face at depth/2, with a handle 0.03 further out so
        // it doesn't z-fight the front.
        foreach (float height in new[] { 0.28f, 0.54f, 0.8f })
        {
            AddPrimitive(anchor, PracticalBox, new Vector3(0f, height, depth * 0.5f), grain,
                new Vector3(width - 0.08f, 0.2f, 0.032f));
            AddPrimitive(anchor, PracticalBox, new Vector3(0f, height, depth * 0.5f + 0.03f), brass,
                new Vector3(0.14f, 0.026f, 0.045f));
        }
        return anchor;
    }

    /// <summary>Worn spines give the high central bookcase continuous vertical silhouette breakup.</summary>
    private static void AddLibraryVolumes(Node3D anchor, HouseProp prop)
    {
        var material = MakeMaterial(new Color("#6e5a42"), 0f, null, 1f, 0.95f);
        // Vertex colour drives albedo so each instance's colour below replaces the base colour.
        material.VertexColorUseAsAlbedo = true;
        // Four shelf rows, each 15 spines wide; index % picks the column
        // and index / picks the row.
        const int count = 4 * 15;
        // One MultiMesh draws all 60 spines in a single instance instead of 60 nodes.
        var spines = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            Mesh = new BoxMesh { Size = Vector3.One, Material = material },
            InstanceCount = count
        };
        // Seeding with the prop id gives the same shelf the same heights and colours every time it
        // is built.
        var rng = new Random(prop.Id);
        for (int index = 0; index < count; index++)
        {
            // Spine heights range from 0.18 to 0.27.
            float height = 0.18f + rng.NextSingle() * 0.09f;
            float x = -0.53f + index % 15 * 0.075f;
            // Integer division gives the row. For example, index 17 is column 2, row 1, so x =
            // -0.53 + 0.15 = -0.38 and y = 0.61 + height/2, which puts the spine's base on the
            // shelf line.
            float y = 0.18f + index / 15 * 0.43f + height * 0.5f;
            float z = prop.FacesSouth ? 0.07f : -0.07f;
            spines.SetInstanceTransform(index, new Transform3D(
                Basis.Identity.Scaled(new Vector3(0.055f, height, 0.22f)), new Vector3(x, y, z)));
            spines.SetInstanceColor(index, new Color(0.30f + rng.NextSingle() * 0.4f, 0.25f + rng.NextSingle() * 0.32f,
                0.2f + rng.NextSingle() * 0.24f));
        }
        anchor.AddChild(new MultiMeshInstance3D { Name = "WornVolumes", Multimesh = spines,
                VisibilityRangeEnd = 22f, VisibilityRangeEndMargin = 4f });
    }

    private Node3D AddScannedModel(string asset, Vector3 position, Vector3 bounds, float yaw, string name) =>
        AddScannedModel(_houseRoot, asset, position, bounds, yaw, name);

    private static Node3D AddScannedModel(Node3D parent, string asset, Vector3 position, Vector3 bounds, float yaw, string name)
    {
        // CacheMode.Reuse lets repeated props share one loaded scene; every call still
        // instantiates its own copy.
        var scene = ResourceLoader.Load<PackedScene>($"res://assets/polyhaven/{asset}/{asset}_2k.gltf",
            cacheMode: ResourceLoader.CacheMode.Reuse);
        var anchor = new Node3D { Name = name, Position = position };
        parent.AddChild(anchor);
        var model = scene.Instantiate<Node3D>();
        anchor.AddChild(model);
        // Yaw is applied before measuring, so the bounds below are taken in the rotated
        // orientation.
        model.RotateY(yaw);
        Aabb? combined = null;
        // Walks the instanced tree, composing transforms down from the model root, and merges
        // every mesh's AABB into anchor-local space.
        void Visit(Node node, Transform3D transform)
        {
            if (node is Node3D transformed) transform *= transformed.Transform;
            if (node is MeshInstance3D mesh)
            {
                var meshBounds = transform * mesh.GetAabb();
                // The first mesh seeds combined; later meshes widen it.
                combined = combined?.Merge(meshBounds) ?? meshBounds;
                mesh.VisibilityRangeEnd = 42f;
                mesh.VisibilityRangeEndMargin = 5f;
            }
            foreach (Node child in node.GetChildren()) Visit(child, transform);
        }
        Visit(model, Transform3D.Identity);
        // If the scene has no meshes, combined stays null and the model is left unscaled.
        if (combined is Aabb extent)
        {
            // A uniform scale uses the smallest axis ratio so the model fits inside every bound.
            // For example, extent (1, 2, 0.5) into bounds (2, 2.6, 1) gives ratios 2, 1.3 and 2,
            // so the factor is 1.3. The 0.001 floor avoids dividing by zero on a flat axis.
            float factor = Mathf.Min(bounds.X / Mathf.Max(extent.Size.X, .001f),
                Mathf.Min(bounds.Y / Mathf.Max(extent.Size.Y, .001f), bounds.Z / Mathf.Max(extent.Size.Z, .001f)));
            model.Scale *= factor;
            // The shift centres the model in X and Z and drops its lowest point onto the anchor
            // origin.
            model.Position -= new Vector3(extent.GetCenter().X, extent.Position.Y, extent.GetCenter().Z) * factor;
        }
        return anchor;
    }

    /// <summary>
    /// Returns false, having added nothing, for room kinds without a tile palette. The garage is
    /// handled separately and returns true.
    /// </summary>
    private bool AddServiceRoomDressing(MansionRoom room, HouseStyle style, DoorState? caseShutter)
    {
        var localCenter = SpatialPosition(room.Center, room.Floor);
        // inward is +1 for rooms whose centre lies at negative Y and -1 otherwise. The wall goes
        // on the side away from that direction and faces back toward it.
        float inward = room.Center.Y < 0f ? 1f : -1f;
        if (room.Kind == MansionRoomKind.Garage)
        {
            AddTiledBox($"GarageConcrete{room.Id}", localCenter + Vector3.Up * 0.012f,
                new Vector3(room.Size.X - .1f, .008f, room.Size.Y - .1f), new Color("#5a5b53"),
                LoadMansionSurface("damaged_plaster"), 2.6f);
            AddGarageShutter(room, inward, caseShutter);
            return true;
        }
        var palette = room.Kind switch
        {
            MansionRoomKind.Kitchen => new TilePalette("#a69b7f", "#5b6558", "#a0977c", "#96896c", .38f, .65f),
            MansionRoomKind.Bathroom => new TilePalette("#a6a599", "#6a7775", "#a1aaa5", "#82918b", 0.31f, 1.50f),
            MansionRoomKind.Laundry => new TilePalette("#887c65", "#4d5a50", "#768d7e", "#61796c", .27f, 1.46f),
            MansionRoomKind.PowderRoom => style == HouseStyle.Asylum
                ? new TilePalette("#858a7b", "#63776f", "#959f8b", "#748b78", .42f, 1.42f)
                : new TilePalette("#978c6f", "#82785e", "#a49a83", "#948871", .45f, 1.22f),
            MansionRoomKind.BoilerRoom => new TilePalette("#62635a", "#4d514b", "#616758", "#4c544a", .48f, .82f),
            _ => null
        };
        if (palette == null) return false;
        // The 0.11 inset keeps the floor plane clear of the walls.
        var floorSize = new Vector2(room.Size.X - .11f, room.Size.Y - .11f);
        AddPrimitive(_houseRoot, new PlaneMesh { Size = floorSize }, localCenter + Vector3.Up * .017f,
            MakeServiceTile(palette.FloorA, palette.FloorB, floorSize / palette.TileSize, true));
        var wallSize = new Vector2(room.Size.X - .11f, palette.WallHeight);
        var wall = new QuadMesh { Size = wallSize };
        // The quad is centred halfway up its height plus 0.07, and set 0.066 in from the room's
        // edge.
        Vector3 wallPosition = localCenter + new Vector3(0f, palette.WallHeight * .5f + .07f,
            -inward * (room.Size.Y / 2f - .066f));
        Vector3 rotation = Vector3.Up * (inward > 0f ? 0f : Mathf.Pi);
        AddPrimitive(_houseRoot, wall, wallPosition,
            MakeServiceTile(palette.WallA, palette.WallB, new Vector2(wallSize.X / .42f, wallSize.Y / .21f), false),
            null, rotation);
        // A thin border strip caps the top edge of the tiled wall.
        AddBox($"TileBorder{room.Id}", wallPosition + Vector3.Up * (wallSize.Y / 2f),
            new Vector3(wallSize.X, .044f, .039f), new Color(palette.WallB));
        return true;
    }

    private void AddGarageShutter(MansionRoom room, float inward, DoorState? caseShutter)
    {
        // A case door's position takes precedence over the rule-derived one. The 1.43 lift centres
        // the 2.82-tall leaf at the shutter's mid-height.
        Vector3 position = SpatialPosition(caseShutter?.Position ?? RoomScareRules.GarageShutterPosition(room), room.Floor, 1.43f);
        float width = 3.1f;
        var rail = FixtureMetal("#322d28", 0.74f);
        var brass = FixtureMetal("#775c43", 0.68f);
        // The anchor height lets the shader measure each vertex's height relative to the shutter
        // centre.
        var leafMaterial = MakeShutterMaterial(new Color("#504e45"), 0.79f, position.Y);
        var slatMaterial = MakeShutterMaterial(new Color("#322d28"), 0.74f, position.Y);
        var anchor = new Node3D { Name = $"GarageShutter{room.Id}", Position = position };
        _houseRoot.AddChild(anchor);
        // Leaf, slats and plaque go under RollingLeaf so they can be hidden or moved together.
        var leaf = new Node3D { Name = "RollingLeaf" };
        anchor.AddChild(leaf);
        AddPrimitive(anchor, new BoxMesh { Size = new Vector3(width, .255f, .035f) }, new Vector3(0f, -1.29f,
            -inward * .023f), rail);
        AddPrimitive(leaf, new BoxMesh { Size = new Vector3(width, 2.82f, .043f),
            SubdivideWidth = 15, SubdivideHeight = 14 }, Vector3.Zero, leafMaterial).ExtraCullMargin = .29f;
        var slatMesh = new BoxMesh { Size = new Vector3(width - .13f, .041f, .045f), SubdivideWidth = 15 };
        // Fifteen slats spaced 0.183 apart and centred on i = 7 span y = -1.281 to 1.281.
        for (int i = 0; i < 15; i++)
            AddPrimitive(leaf, slatMesh, new Vector3(0f, (i - 7f) * .183f, inward * .032f), slatMaterial).ExtraCullMargin = .29f;
        // Posts and header hang from _houseRoot, not the leaf, so they stay visible when the leaf
        // is hidden.
        foreach (float side in new[] { -1f, 1f })
            AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(.148f, 2.9f, .12f) },
                position + new Vector3(side * width * .5f, 0f, inward * .029f), rail);
        AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(width + .17f, .215f, .165f) },
            position + new Vector3(0f, 1.454f, inward * .028f), rail);
        var plaque = AddPrimitive(leaf, new BoxMesh { Size = new Vector3(.27f, .07f, .104f) },
            new Vector3(0f, -.91f, inward * .071f), brass);
        _shutterLeaves[room.Id] = new RollingShutter(leaf, plaque, leafMaterial, slatMaterial, inward);
        // A case shutter also becomes _observatoryServiceShutter, with its leaf hidden while the
        // door is open.
        if (caseShutter != null)
        {
            _observatoryServiceShutter = _shutterLeaves[room.Id];
            _observatoryServiceShutter.Leaf.Visible = !caseShutter.IsOpen;
        }
    }

    private ShaderMaterial MakeShutterMaterial(Color tint, float roughness, float anchorHeight)
    {
        // The vertex stage pushes vertices along Z by bow · (1−x²)² · (1−y²)². That equals bow at
        // the centre and 0 at the normalised edges, and vertices beyond ±1.45 across or ±1.43
        // vertically are clamped to the edge. The normal is tilted by the matching slope, so
        // lighting follows the bend. With bow left at 0, the panel stays flat.
        _shutterBendShader ??= new Shader
        {
            Code = """
                shader_type spatial;
                uniform vec4 tint : source_color;
                uniform float roughness;
                uniform float anchor_height;
                uniform float bow = 0.0;

                void vertex() {
                    float x = clamp(VERTEX.x / 1.45, -1.0, 1.0);
                    float y = clamp((VERTEX.y + MODEL_MATRIX[3].y - anchor_height) / 1.43, -1.0, 1.0);
                    float across = 1.0 - x * x;
                    float height = 1.0 - y * y;
                    VERTEX.z += bow * across * across * height * height;
                    vec2 slope = -4.0 * bow * vec2(x * across * height * height / 1.45,
                        y * height * across * across / 1.43);
                    NORMAL = normalize(vec3(NORMAL.xy - slope * NORMAL.z, NORMAL.z));
                }

                void fragment() {
                    ALBEDO = tint.rgb;
                    METALLIC = 0.68;
                    ROUGHNESS = roughness;
                }
                """
        };
        // Each call gets its own material, so tint, roughness and anchor height differ per panel
        // while the compiled shader is shared.
        var material = new ShaderMaterial { Shader = _shutterBendShader };
        material.SetShaderParameter("tint", tint);
        material.SetShaderParameter("roughness", roughness);
        material.SetShaderParameter("anchor_height", anchorHeight);
        return material;
    }

    /// <summary>Large masses use a shader, keeping the grouted tiles from becoming a triangle forest.</summary>
    private Material MakeServiceTile(string first, string second, Vector2 count, bool checker = false)
    {
        // Per fragment, UV × tile_count gives a grid cell. A smoothstep across the last
        // 0.018–0.052 of each cell forms dark, rough grout. Tile colour either alternates for
        // checker or blends by a per-cell hash. The weathering texture darkens or lightens it,
        // repeating at tile_count/7 but at least once. Only cells whose hash is 0.937 or more get
        // a drawn crack.
        _serviceTileShader ??= new Shader
        {
            Code = """
                shader_type spatial;
                uniform vec4 tint_a : source_color;
                uniform vec4 tint_b : source_color;
                uniform sampler2D weathering : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
                uniform vec2 tile_count;
                uniform bool checker;

                float hash_tile(vec2 cell) {
                    return fract(sin(dot(cell, vec2(127.1, 311.7))) * 43758.5453);
                }

                void fragment() {
                    vec2 grid = UV * tile_count;
                    if (!checker) grid.x += mod(floor(grid.y), 2.0) * 0.5;
                    vec2 id = floor(grid);
                    vec2 within = fract(grid);
                    vec2 seam = min(within, 1.0 - within);
                    float inset = min(seam.x, seam.y);
                    float tile = smoothstep(0.018, 0.052, inset);
                    float chance = hash_tile(id);
                    float choice = checker ? mod(id.x + id.y, 2.0) : smoothstep(0.27, 0.79, chance);
                    float damp = texture(weathering, UV * max(tile_count / 7.0, vec2(1.0))).r;
                    vec3 color = mix(tint_a.rgb, tint_b.rgb, choice) * (0.70 + damp * 0.36 - chance * 0.05);
                    float crack_shape = abs(within.x - within.y * 0.32 - sin(within.y * 17.0) * 0.019 - 0.32);
                    float crack = (1.0 - smoothstep(0.007, 0.020, crack_shape)) * step(0.937, chance);
                    ALBEDO = mix(vec3(0.075, 0.068, 0.058), color * (1.0 - 0.38 * crack), tile);
                    ROUGHNESS = mix(0.95, 0.43 + damp * 0.37, tile);
                    SPECULAR = 0.33;
                }
                """
        };
        var material = new ShaderMaterial { Shader = _serviceTileShader };
        material.SetShaderParameter("tint_a", new Color(first));
        material.SetShaderParameter("tint_b", new Color(second));
        // Every tile material binds the same plaster texture as its weathering map.
        material.SetShaderParameter("weathering", LoadMansionSurface("damaged_plaster"));
        material.SetShaderParameter("tile_count", count);
        material.SetShaderParameter("checker", checker);
        return material;
    }

    /// <summary>
    /// Forwards to the overload with the house root as parent.
    /// </summary>
    private void AddStaircaseVisual(StaircaseState stair, Texture2D wood) =>
        AddStaircaseVisual(_houseRoot, stair, wood);
}
