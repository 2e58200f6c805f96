/*
 * Declares small immutable value types nested in GameRoot: a box given by center and size, a light
 * paired with a mask and fog energy, and a mansion palette.
 */
using System;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private sealed partial class StaticFloorBatches
    {
        private readonly record struct Box(Vector3 Center, Vector3 Size);
    }

    private readonly record struct BudgetLight(Light3D Light, uint Mask, float FogEnergy)
        : IEquatable<BudgetLight>;

    /// <summary>
    /// Record equality compares all ten values, so themes with matching surfaces and colors are
    /// equal.
    /// </summary>
    private sealed record MansionTheme(
        string WallSurface,
        string FloorSurface,
        Color Wall,
        Color Floor,
        Color Ceiling,
        Color LowerTrim,
        Color UpperTrim,
        Color Lamp,
        Color Moon,
        Color Runner);
}
