using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Polyline from a threshold, around its corner, to the authored approach.</summary>
public readonly record struct ThresholdPursuitRoute(Vector2 Origin, Vector2 Corner, Vector2 Approach)
{
    /// <summary>Position at normalized progress along the two-segment route.</summary>
    public Vector2 At(float progress)
    {
        var first = Vector2.Distance(Origin, Corner);
        var second = Vector2.Distance(Corner, Approach);
        // Progress is clamped, so values beyond 0 and 1 stay at the ends.
        var travel = Math.Clamp(progress, 0f, 1f) * (first + second);
        // If Origin equals Corner then first is zero and the branch goes to the second segment;
        // both zero gives NaN.
        return travel < first
            ? Vector2.Lerp(Origin, Corner, travel / first)
            : Vector2.Lerp(Corner, Approach, (travel - first) / second);
    }
}
