/*
 * Builds decorative fixtures from a small set of static unit meshes (sphere, cylinder, ring) and
 * from swept rounded-box shells. Each primitive is scaled, rotated and positioned by one
 * transform. When the _dressing dictionary exists, sphere, cylinder, ring and pipe placements are
 * only queued, grouped by mesh and material. AddDressing later turns each group into one
 * MultiMeshInstance3D, so it has to run after every placement. Without _dressing, and for every
 * Shell, nodes are added to _root at once.
 */
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private sealed partial class FixtureModel
    {
        public void Sphere(Material material, Vector3 position, Vector3 dimensions)
        {
            // Dimensions are a full size, not a radius: the unit sphere is 1 across, so dimensions
            // (2, 1, 2) give a squat sphere 2 wide and 1 tall.
            Place(UnitSphere, material, position, dimensions, Vector3.Zero);
        }

        /// <summary>
        /// Rotation is a set of Euler angles in radians, applied in YXZ order; the default is no
        /// rotation.
        /// </summary>
        public void Cylinder(Material material, Vector3 position, Vector3 dimensions, Vector3 rotation = default)
        {
            Place(UnitCylinder, material, position, dimensions, rotation);
        }

        public void Ring(Material material, Vector3 position, Vector3 dimensions, Vector3 rotation = default)
        {
            Place(UnitRing, material, position, dimensions, rotation);
        }

        /// <summary>
        /// Without a dressing batch each primitive becomes its own node under _root; otherwise it is
        /// queued so AddDressing can draw every mesh and material pair in one instanced call.
        /// </summary>
        private void Place(PrimitiveMesh mesh, Material material, Vector3 position, Vector3 size, Vector3 rotation)
        {
            if (_dressing is null)
            {
                AddPrimitive(_root, mesh, position, material, size, rotation);
                return;
            }
            // The basis is rotation times scale, so dimensions stretch the mesh along its own axes
            // before it is turned.
            PlaceDressing(
                mesh,
                material,
                new Transform3D(Basis.FromEuler(rotation, EulerOrder.Yxz) * Basis.Identity.Scaled(size), position));
        }

        private void PlaceDressing(PrimitiveMesh mesh, Material material, Transform3D transform)
        {
            // Each distinct mesh and material pair collects its own transform list, and
            // AddDressing emits one instance node per list.
            var key = (mesh, material);
            if (!_dressing.TryGetValue(key, out var transforms))
            {
                _dressing.Add(key, transforms = new List<Transform3D>());
            }
            transforms.Add(transform);
        }

        public void AddDressing()
        {
            // Transforms queued after this runs are not drawn by the nodes already created here.
            foreach (var ((mesh, material), transforms) in _dressing)
            {
                // Initializer order matters: Godot allows TransformFormat to change only while
                // InstanceCount is zero, so it is set before the count.
                var multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    Mesh = mesh,
                    InstanceCount = transforms.Count,
                };
                for (var index = 0; index < transforms.Count; index++)
                {
                    multimesh.SetInstanceTransform(index, transforms[index]);
                }
                // Batched dressing stops drawing beyond 12 units from the camera; fixtures added
                // as separate nodes get no such limit.
                _root.AddChild(new MultiMeshInstance3D
                {
                    Name = "FixtureDressing",
                    Multimesh = multimesh,
                    MaterialOverride = material,
                    VisibilityRangeEnd = 12f,
                });
            }
        }

        /// <summary>
        /// Stretches the unit cylinder between two points. For example, from (0,0,0) to (0,3,0)
        /// with radius 0.1 gives no rotation, scale (0.2, 3, 0.2) and a centre at (0, 1.5, 0).
        /// </summary>
        public void Pipe(Material material, Vector3 from, Vector3 to, float radius)
        {
            var delta = to - from;
            // Shortest-arc rotation that turns the cylinder's up axis onto the pipe direction.
            var basis = new Basis(new Quaternion(Vector3.Up, delta.Normalized()));
            var scale = new Vector3(radius * 2f, delta.Length(), radius * 2f);
            var transform = new Transform3D(basis * Basis.Identity.Scaled(scale), (from + to) * 0.5f);
            if (_dressing is not null)
            {
                PlaceDressing(UnitCylinder, material, transform);
                return;
            }
            // Unlike Place, the unbatched pipe is built directly as a MeshInstance3D rather than
            // through AddPrimitive.
            _root.AddChild(new MeshInstance3D
            {
                Mesh = UnitCylinder,
                MaterialOverride = material,
                Transform = transform,
            });
        }

        /// <summary>A rounded box shell (superellipsoid).</summary>
        public void Shell(Material material, Vector3 position, float rounding, params Vector3[] profile)
        {
            // Each profile entry is one ring: X is its height, and Y and Z are its half-extents
            // along x and z. Fewer than two entries produce no triangles.
            var surface = new SurfaceTool();
            surface.Begin(Mesh.PrimitiveType.Triangles);
            for (var ring = 0; ring < profile.Length; ring++)
            {
                // Sector runs to 40 inclusive, so the seam vertex is duplicated with U =
                // 1 and the texture does not wrap back to 0 across the last quad.
                for (var sector = 0; sector <= 40; sector++)
                {
                    var u = sector / 40f;
                    var angle = u * MathF.PI * 2f;
                    // Shaping sin and cos through RoundedAxis moves the ring from an ellipse
                    // (rounding 1) towards a rectangle as rounding drops below 1.
                    var x = RoundedAxis(MathF.Sin(angle), rounding) * profile[ring].Y;
                    var z = RoundedAxis(MathF.Cos(angle), rounding) * profile[ring].Z;
                    // V runs from 0 on the first profile ring to 1 on the last.
                    surface.SetUV(new Vector2(u, ring / (float)(profile.Length - 1)));
                    surface.AddVertex(new Vector3(x, profile[ring].X, z));
                }
            }
            // Triangles join each ring to the next, so only Length - 1 bands are built.
            for (var ring = 0; ring < profile.Length - 1; ring++)
            {
                for (var sector = 0; sector < 40; sector++)
                {
                    // Each ring stores 41 vertices, so b is the same sector on the
                    // next ring and every quad is split into two triangles.
                    var a = ring * 41 + sector;
                    var b = a + 41;
                    surface.AddIndex(a);
                    surface.AddIndex(b);
                    surface.AddIndex(a + 1);
                    surface.AddIndex(a + 1);
                    surface.AddIndex(b);
                    surface.AddIndex(b + 1);
                }
            }
            surface.GenerateNormals();
            // Shell ignores _dressing: every call produces its own mesh and node, with the profile
            // in local space around position.
            _root.AddChild(new MeshInstance3D
            {
                Position = position,
                Mesh = surface.Commit(),
                MaterialOverride = material,
            });
        }

        private static float RoundedAxis(float value, float rounding)
        {
            // Raises the magnitude to the power of rounding and keeps the sign. For example, 0.5
            // with rounding 0.5 gives 0.707, and with rounding 0.2 gives about 0.87.
            return MathF.CopySign(MathF.Pow(MathF.Abs(value), rounding), value);
        }

        /// <summary>
        /// The unit meshes are static, so every FixtureModel shares them; each is 1 unit across,
        /// which makes the scale equal to the wanted size.
        /// </summary>
        private static readonly BoxMesh UnitBox = new() { Size = Vector3.One };
        private static readonly SphereMesh UnitSphere = new()
        {
            Radius = 0.5f,
            Height = 1f,
            RadialSegments = 16,
            Rings = 8,
        };
        private static readonly CylinderMesh UnitCylinder = new()
        {
            TopRadius = 0.5f,
            BottomRadius = 0.5f,
            Height = 1f,
            RadialSegments = 24,
            Rings = 1,
        };
        /// <summary>
        /// The outer radius of 0.5 makes the ring 1 wide at unit scale, with a tube 0.085 thick.
        /// </summary>
        private static readonly TorusMesh UnitRing = new()
        {
            InnerRadius = 0.415f,
            OuterRadius = 0.5f,
            Rings = 24,
            RingSegments = 8,
        };
    }
}
