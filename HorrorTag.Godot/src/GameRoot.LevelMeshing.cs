/*
 * Batches the static box geometry of one floor into MultiMeshInstance3D nodes. Add reuses one
 * material per tint, texture and density. It then files each box under its family, material and
 * the 12-unit XZ sector that holds its position. Boxes wider than a sector each get a unique edge
 * number instead, so they sit in a batch of their own. AddTo runs after all Add calls. It shares
 * one unit BoxMesh per material and builds each batch relative to its sector corner, with a
 * bounding box computed from its boxes.
 */
using HorrorTag.Core;
using Godot;
using System.Runtime.CompilerServices;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private sealed record TilePalette(
        string FloorA,
        string FloorB,
        string WallA,
        string WallB,
        float TileSize,
        float WallHeight);
    private readonly record struct TrimProfile(float CenterY, float Height, float WidthOverhang);
    private sealed partial class StaticFloorBatches(int floor)
    {
        private const float SectorSize = 12f;
        /// <summary>
        /// Boxes with identical material parameters get the same material object, and so can land
        /// in the same batch.
        /// </summary>
        private readonly Dictionary<(Color Tint, Texture2D Texture, float Density), Material> _materials = [];
        private readonly Dictionary<DrawKey, List<Box>> _groups = [];
        /// <summary>
        /// Counter that gives each oversized box its own batch key.
        /// </summary>
        private int _nextEdge;

        internal void Add(
            string family,
            Vector3 position,
            Vector3 size,
            Color tint,
            Texture2D? texture = null,
            float density = 1f)
        {
            var materialKey = (tint, texture, density);
            if (!_materials.TryGetValue(materialKey, out var material))
            {
                var standard = MakeMaterial(tint, 0f, texture, density, 0.94f, 0f);
                if (texture is not null)
                {
                    // Only textured materials get the world-aligned texture setup.
                    ConfigureWorldAlignedBoxTexture(standard, density);
                }
                _materials.Add(materialKey, material = standard);
            }
            // Floor rather than truncation keeps negative positions in their own sector: x = 25
            // gives sector 2, while x = -1 gives sector -1, not 0.
            var sectorX = (int)MathF.Floor(position.X / SectorSize);
            var sectorZ = (int)MathF.Floor(position.Z / SectorSize);
            // A box longer than 12 in X or Z takes the next edge number (1, 2, ...). Boxes up to
            // exactly 12 share edge 0 and are grouped by sector.
            var edge = MathF.Max(size.X, size.Z) > SectorSize ? ++_nextEdge : 0;
            var key = new DrawKey(family, material, sectorX, sectorZ, edge);
            if (!_groups.TryGetValue(key, out var boxes))
            {
                _groups.Add(key, boxes = new List<Box>());
            }
            boxes.Add(new Box(position, size));
        }

        internal void AddTo(Node3D root)
        {
            // One unit box per material is shared by every batch using it, with the material set
            // on the mesh rather than as an override.
            var meshes = new Dictionary<Material, BoxMesh>();
            foreach (var (key, boxes) in _groups)
            {
                if (!meshes.TryGetValue(key.Material, out var mesh))
                {
                    meshes.Add(key.Material, mesh = new BoxMesh
                    {
                        Size = Vector3.One,
                        Material = key.Material,
                    });
                }
                // Each batch node sits at its sector corner at this floor's height, and instance
                // transforms are stored relative to it.
                var anchor = new Vector3(key.X * SectorSize, floor * FloorHeight, key.Z * SectorSize);
                var multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    Mesh = mesh,
                    InstanceCount = boxes.Count,
                };
                Aabb? bounds = null;
                for (var index = 0; index < boxes.Count; index++)
                {
                    var (position, size) = boxes[index];
                    var local = position - anchor;
                    multimesh.SetInstanceTransform(
                        index,
                        new Transform3D(Basis.Identity.Scaled(size), local));
                    var boxBounds = new Aabb(local - size * 0.5f, size);
                    // Bounds grow to cover every box in local space and become the multimesh's
                    // custom AABB. Every group gets a box when it is created in Add, so the throw
                    // below is only a guard.
                    bounds = bounds is { } value ? value.Merge(boxBounds) : boxBounds;
                }
                multimesh.CustomAabb = bounds
                    ?? throw new InvalidOperationException("static level batch has no geometry");
                // For example, floor 1, family "Wall" and sector (2, -1) give
                // "StaticF1WallSector2_-1", while edge 3 gives "StaticF1WallEdge3".
                var suffix = key.Edge > 0 ? $"Edge{key.Edge}" : $"Sector{key.X}_{key.Z}";
                root.AddChild(new MultiMeshInstance3D
                {
                    Name = $"StaticF{floor}{key.Family}{suffix}",
                    Position = anchor,
                    Multimesh = multimesh,
                });
            }
        }

        private readonly record struct DrawKey(string Family, Material Material, int X, int Z, int Edge);
    }
}
