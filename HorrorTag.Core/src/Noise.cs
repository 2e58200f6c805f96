using System;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>Describes how a sound travels to a listener.</summary>
public readonly record struct SoundPropagation(
    float Distance,
    float DistanceLossDb,
    float OcclusionLossDb,
    float EffectiveDistance,
    float LowPassCutoffHz,
    int ClosedDoorCount,
    int FloorSeparation,
    bool CrossesWall,
    bool IsAudible)
{
    /// <summary>Doors standing ajar across the sound's path.</summary>
    public int AjarDoorCount { get; init; }

    /// <summary>Where the sound emerges through a door, with the door's floor.</summary>
    public (Vector2 Position, int Floor)? DoorEmergence { get; init; }

    public float TotalLossDb => DistanceLossDb + OcclusionLossDb;
    /// <summary>
    /// Any boundary other than Open, including an ajar door, counts as muffled.
    /// </summary>
    public bool IsMuffled => Boundary != AcousticBoundary.Open;

    /// <summary>
    /// Floor separation is checked first, so it outranks walls and doors; a cutoff of 2000 Hz or
    /// more marks the crossing as a stairwell rather than a solid floor.
    /// </summary>
    public AcousticBoundary Boundary => FloorSeparation switch
    {
        > 0 => LowPassCutoffHz >= 2_000f ? AcousticBoundary.Stairwell : AcousticBoundary.Floor,
        _ when CrossesWall => AcousticBoundary.Wall,
        _ when ClosedDoorCount > 0 => AcousticBoundary.Door,
        _ when AjarDoorCount > 0 => AcousticBoundary.AjarDoor,
        _ => AcousticBoundary.Open,
    };

    /// <summary>Recompute range attenuation while retaining the known structural boundaries.</summary>
    public SoundPropagation AtRange(float maxRange)
    {
        if (maxRange <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxRange), "Audible range must be positive.");

        // Only distance loss and audibility are recomputed; occlusion loss, effective distance and
        // boundaries carry over unchanged. Example: Distance 5 at maxRange 10 gives 13 dB, and
        // anything at or beyond range is capped at 26 dB.
        return this with
        {
            DistanceLossDb = 26f * Math.Clamp(Distance / maxRange, 0f, 1f),
            IsAudible = EffectiveDistance < maxRange,
        };

    }
}

/// <summary>Acoustic values for footsteps on a surface.</summary>
public readonly record struct FootstepAcoustics(float Pitch, float ImpactVolumeDb, float StrideLength)
{
    /// <summary>Seconds between successive steps while moving at the given speed.</summary>
    public float IntervalAt(float movementSpeed)
    {
        // NaN, infinity and zero are rejected so the interval never divides by zero or comes out
        // infinite or NaN.
        if (!float.IsFinite(movementSpeed) || movementSpeed <= 0)
            throw new ArgumentOutOfRangeException(nameof(movementSpeed), "Footstep speed must be finite and positive.");
        // Example: stride 0.75 at speed 3 gives 0.25 seconds per step.
        return StrideLength / movementSpeed;
    }
}

/// <summary>Reverb parameters for a room.</summary>
public readonly record struct RoomAcoustics(float RoomSize, float Wet, float Damping, float PredelayMilliseconds);
