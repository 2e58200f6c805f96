/*
 * Turns a sound path into a 0 to 1 closeness weight, and tests whether a velocity counts as moving
 * or as moving toward a listener.
 */
using System;
using System.Numerics;

namespace HorrorTag.Core
{
public static class HunterApproachRules
{
    public const float DirectRange = 13.5f;

    public static float DirectProximity(SoundPropagation path)
    {
        if (!path.IsAudible || path.IsMuffled) return 0;
        // An effective distance of 2.5 or less gives 1 and 13.5 or more gives 0; at 8, value is
        // 0.5, and the smoothstep below keeps it at 0.5.
        var value = Math.Clamp((DirectRange - path.EffectiveDistance) / 11f, 0, 1);
        return value * value * (3 - 2 * value);
    }

    public static bool IsMoving(Vector2 velocity) => velocity.LengthSquared() >= 0.18f * 0.18f;

    public static bool IsApproaching(Vector2 velocity, Vector2 towardListener) => IsMoving(velocity) &&
        towardListener.LengthSquared() >= 0.04f &&
        Vector2.Dot(Vector2.Normalize(velocity), Vector2.Normalize(towardListener)) > 0.42f;
}
}
