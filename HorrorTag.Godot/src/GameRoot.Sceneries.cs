/*
 * Holds state for animated room scenery: water surfaces, laundry and hanging chains. Each keeps
 * its scene node or shader material together with a mutable sway or ripple value.
 */
using HorrorTag.Core;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private sealed class RoomWater(MansionRoom room, ShaderMaterial material, MeshInstance3D mesh)
    {
        public MansionRoom Room { get; } = room;
        public ShaderMaterial Material { get; } = material;
        public MeshInstance3D Mesh { get; } = mesh;
        public float RipplesRemaining { get; set; }
    }
    private sealed class Laundry(MansionRoom room, Vector3 center, ShaderMaterial material)
    {
        public MansionRoom Room { get; } = room;
        /// <summary>
        /// Keeps only X and Z as a System.Numerics vector, so (3, 1, 5) becomes (3, 5) and height
        /// is dropped.
        /// </summary>
        public System.Numerics.Vector2 Center { get; } = new(center.X, center.Z);
        public ShaderMaterial Material { get; } = material;
        public float Sway { get; set; }
        public float DisplayedDraft { get; set; }
    }
    private sealed class HangingChain(int floor, Vector3 origin, Node3D pivot)
    {
        public int Floor { get; } = floor;
        /// <summary>
        /// Same flattening as Laundry.Center; the floor index is kept separately.
        /// </summary>
        public System.Numerics.Vector2 Position { get; } = new(origin.X, origin.Z);
        public Node3D Pivot { get; } = pivot;
        public float Sway { get; set; }
    }
}
