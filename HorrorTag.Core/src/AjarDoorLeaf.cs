using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// The swung leaf of an ajar door. It is as long as the doorway is wide and stands
/// DoorInteractionRules.AjarAngleRadians out of the threshold. The hinge sign alternates with door
/// id plus floor, the sign the client poses its hinged doors with: the hinge hangs at the end of the
/// doorway opposite that sign, and the leaf swings by the angle times the sign, positive turning it
/// like a positive yaw with Core Y as world Z, so every door opens toward the same side of its wall.
/// </summary>
public readonly struct AjarDoorLeaf
{
    private const float Length = HouseGeometry.DoorHalfWidth * 2f;
    private const float HalfThickness = 0.06f;

    private readonly Vector2 _hinge;
    // Unit direction from the hinge across the shut doorway.
    private readonly Vector2 _closed;
    // Unit direction from the hinge along the ajar leaf.
    private readonly Vector2 _leaf;
    // Unit normal of the threshold on the side the leaf swings into.
    private readonly Vector2 _swing;

    public AjarDoorLeaf(DoorState door)
    {
        float side = (door.Id + door.Floor) % 2 != 0 ? 1f : -1f;
        _closed = (door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitX : Vector2.UnitY) * side;
        _hinge = door.Position - _closed * HouseGeometry.DoorHalfWidth;
        float angle = DoorInteractionRules.AjarAngleRadians * side;
        var (sin, cos) = MathF.SinCos(angle);
        _leaf = new Vector2(_closed.X * cos + _closed.Y * sin, _closed.Y * cos - _closed.X * sin);
        var normal = new Vector2(-_closed.Y, _closed.X);
        _swing = Vector2.Dot(_leaf, normal) >= 0f ? normal : -normal;
    }

    /// <summary>Whether the segment passes through the leaf, grown by the margin.</summary>
    public bool Crosses(Vector2 from, Vector2 to, float margin) =>
        HouseGeometry.CrossesBox(ToLocal(from), ToLocal(to), new Vector2(Length / 2f, 0f),
            new Vector2(Length / 2f + margin, HalfThickness + margin));

    /// <summary>Whether a circle of the given radius overlaps the leaf.</summary>
    public bool Contains(Vector2 position, float radius)
    {
        var local = ToLocal(position);
        return MathF.Abs(local.X - Length / 2f) <= Length / 2f + radius
               && MathF.Abs(local.Y) <= HalfThickness + radius;
    }

    /// <summary>
    /// Whether a circle of the given radius lies in the wedge the leaf sweeps between the shut
    /// threshold and its ajar position.
    /// </summary>
    public bool SweepsOver(Vector2 position, float radius)
    {
        var offset = position - _hinge;
        float turn = MathF.Atan2(Vector2.Dot(offset, _swing), Vector2.Dot(offset, _closed));
        return turn >= 0f && turn <= DoorInteractionRules.AjarAngleRadians && offset.Length() <= Length + radius
               || DistanceToEdge(offset, _closed) <= radius
               || DistanceToEdge(offset, _leaf) <= radius;
    }

    private Vector2 ToLocal(Vector2 point)
    {
        var offset = point - _hinge;
        return new Vector2(Vector2.Dot(offset, _leaf), Vector2.Dot(offset, new Vector2(-_leaf.Y, _leaf.X)));
    }

    private static float DistanceToEdge(Vector2 offset, Vector2 direction) =>
        Vector2.Distance(offset, direction * Math.Clamp(Vector2.Dot(offset, direction), 0f, Length));
}
