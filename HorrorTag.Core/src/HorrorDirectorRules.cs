/*
 * Decides which hider gets a haunting sighting and where the watcher appears. RankTargets filters
 * actors through IsEligibleTarget, scores them with ScoreTarget, and SelectTarget takes the best.
 * Three placement routes exist: FindWatcherPosition picks an open doorway about 12 units away and
 * out of view, FindRoomWatcher picks a room corner with a pose set by room kind, and
 * FindCornerWatcherPosition tucks eyes beside a given open doorway. Visibility checks reuse the
 * same open-door line-of-sight test, and TryGetCornerCoverDirection detects crouched corner
 * watchers. The class keeps no state of its own and reads per-player cooldowns and counts from
 * state.HorrorDirector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace HorrorTag.Core;

/// <summary>
/// Selects which person should see an obviously non-human presence.
///
/// This director deliberately avoids ordinary teammate sightings. The haunt
/// remains rare and personal: an isolated player in darkness who has not
/// recently had a sighting. Positions are chosen from map geometry that lies
/// outside the target's view.
/// </summary>
public static class HorrorDirectorRules
{
    /// <summary>Absolute maximum number of sightings per player.</summary>
    public const int MaxWatcherAppearancesPerPlayer = 2;
    public const float InitialCooldownSeconds = 8f;
    public const float GlobalCooldownSeconds = 23f;
    public const float PlayerCooldownSeconds = 38f;
    public const float UnnoticedLifetimeSeconds = 11.5f;
    public const float NoticedReactionSeconds = 5.2f;
    public const float CornerReactionSeconds = 3.15f;
    public const float LookAwayGraceSeconds = 0.10f;
    /// <summary>
    /// Distance band for doorway watchers. MaximumWatcherDistance also acts as the fallback light
    /// distance in DarknessAt and as the divisor for hunter threat in ScoreTarget.
    /// </summary>
    public const float MinimumWatcherDistance = 7f;
    public const float MaximumWatcherDistance = 18f;
    public const float MinimumHunterDistance = 9f;
    public const float IsolationDistance = 8f;
    /// <summary>
    /// Checked against the dot of the unit facing with the direction to a candidate. A value of
    /// 0.20 or less puts the candidate about 78 degrees or more off the view direction.
    /// </summary>
    public const float SpawnFacingDotLimit = 0.20f;
    /// <summary>
    /// Noticing needs the watcher within about 46 degrees of facing. Once the watcher has left the
    /// Watching phase, it stays visible out to about 57 degrees, so the sighting does not flicker
    /// at the edge of view.
    /// </summary>
    public const float NoticeFacingDot = 0.7f;
    public const float RetainFacingDot = 0.55f;

    /// <summary>
    /// Corner offsets measured from a doorway centre: eyes sit CornerDepth along the through axis
    /// and CornerEyeInset across it. TryGetCornerCoverDirection recognises corners by these same
    /// two values, so changing them affects placement and detection together.
    /// </summary>
    private const float CornerDepth = 0.64f;
    private const float CornerEyeInset = 0.72f;
    private const float CornerBodyOffset = 0.97f;
    private const float EyeLineMargin = 0.08f;

    internal static float QuietAfterHaunting(HauntingStage stage)
    {
        // Before the haunting manifests the quiet time is 18 seconds. After that it shrinks to 14.
        return stage < HauntingStage.Manifestation ? 18f : 14f;
    }

    /// <summary>
    /// Returns null outside a room or when the room kind maps to Standing. Otherwise it tries each
    /// of the four corners, inset 0.95 from the walls, and returns the first that passes every
    /// filter.
    /// </summary>
    internal static (Vector2 Position, WatcherPose Pose)? FindRoomWatcher(
        GameState state,
        ActorState target,
        Vector2? lastPosition)
    {
        var room = HouseGeometry.FindRoom(state.House, target.Floor, target.Position);
        var pose = room?.Kind switch
        {
            MansionRoomKind.Kitchen => WatcherPose.Crouched,
            MansionRoomKind.Nursery => WatcherPose.Crouched,
            MansionRoomKind.Bathroom => WatcherPose.Crouched,
            MansionRoomKind.Garage => WatcherPose.Crouched,
            MansionRoomKind.Laundry => WatcherPose.Crouched,
            MansionRoomKind.Chapel => WatcherPose.Veiled,
            MansionRoomKind.MasterBedroom => WatcherPose.Veiled,
            MansionRoomKind.Library => WatcherPose.Veiled,
            MansionRoomKind.AnatomyTheatre => WatcherPose.Veiled,
            MansionRoomKind.Darkroom => WatcherPose.Veiled,
            MansionRoomKind.ChartArchive => WatcherPose.Veiled,
            _ => WatcherPose.Standing,
        };
        if (room == null || pose == WatcherPose.Standing)
        {
            return null;
        }

        Span<Vector2> directions =
        [
            new(-1, -1), new(1, -1), new(-1, 1), new(1, 1),
        ];
        var facing = SafeNormalize(target.Facing, Vector2.UnitY);
        // Rotates the starting corner by layout seed and room id, so different rooms prefer
        // different corners while each room stays deterministic.
        var offset = (int)(((state.House.Layout?.Seed ?? 0) + room.Id) % 4);
        for (var index = 0; index < directions.Length; index++)
        {
            // Example: a room centred at (10,10) with size (8,6) has a half-size minus 0.95 of
            // (3.05,2.05), so direction (-1,-1) yields (6.95,7.95).
            var candidate = room.Center
                + directions[(offset + index) % directions.Length]
                    * (room.Size * 0.5f - new Vector2(0.95f));
            var relative = candidate - target.Position;
            // The squared bounds 21.16 and 210.25 keep the corner 4.6 to 14.5 units from the
            // target. The candidate must be out of view, at least 2.5 units from the last watcher,
            // unblocked, visible through open doors and not near a hunter.
            if (!room.Contains(candidate, -0.45f)
                || relative.LengthSquared() is < 21.16f or > 210.25f
                || Vector2.Dot(facing, Vector2.Normalize(relative)) > SpawnFacingDotLimit
                || (lastPosition is { } last && Vector2.DistanceSquared(last, candidate) < 6.25f)
                || HidingRules.IsPositionBlocked(state.House, room.Floor, candidate)
                || !HasOpenDoorLineOfSight(state, room.Floor, target.Position, candidate)
                || StagedScareRules.HunterCloseTo(state, room.Floor, candidate))
            {
                continue;
            }
            return (candidate, pose);
        }
        return null;
    }

    public static ActorState? SelectTarget(GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Yields null when no actor is eligible.
        return RankTargets(state).FirstOrDefault();
    }

    public static IReadOnlyList<ActorState> RankTargets(GameState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Sorts by descending score, and equal scores fall back to ascending actor id, so the
        // ranking is deterministic.
        return state.Actors.Values
            .Where(actor => IsEligibleTarget(state, actor))
            .Select(actor => (Actor: actor, Score: ScoreTarget(state, actor)))
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Actor.Id)
            .Select(candidate => candidate.Actor)
            .ToArray();
    }

    /// <summary>
    /// Candidates are the floor's doorway positions, each tagged with its enumeration index. The
    /// survivors are ordered by closeness to 12 units, with the index breaking ties. The method
    /// returns null when no doorway survives.
    /// </summary>
    public static Vector2? FindWatcherPosition(GameState state, ActorState target)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(target);
        // A player with no record leaves lastWatcherPosition null, which disables the repeat-spot
        // filter.
        state.HorrorDirector.Players.TryGetValue(target.Id, out var record);

        var facing = SafeNormalize(target.Facing, Vector2.UnitY);
        var lastWatcherPosition = record?.LastWatcherPosition;
        return HouseGeometry.DoorwaysFor(state.House, target.Floor)
            .Select((position, index) => (Position: position, Index: index, Distance: Vector2.Distance(target.Position, position)))
            .Where(candidate => candidate.Distance is >= MinimumWatcherDistance and <= MaximumWatcherDistance)
            .Where(candidate => Vector2.Dot(facing, SafeNormalize(candidate.Position - target.Position, facing)) <= SpawnFacingDotLimit)
            .Where(candidate => HasOpenDoorLineOfSight(state, target.Floor, target.Position, candidate.Position))
            .Where(candidate => IsOpenThreshold(state, target.Floor, candidate.Position))
            .Where(candidate => !HidingRules.IsPositionBlocked(state.House, target.Floor, candidate.Position))
            .Where(candidate => state.Actors.Values.All(actor => actor.Team != Team.Haunted
                || actor.Floor != target.Floor
                || Vector2.DistanceSquared(actor.Position, candidate.Position) >= 16f))
            .Where(candidate => lastWatcherPosition == null
                || Vector2.DistanceSquared(lastWatcherPosition.Value, candidate.Position) >= 6.25f)
            .OrderBy(candidate => MathF.Abs(candidate.Distance - 12f))
            .ThenBy(candidate => candidate.Index)
            .Select(candidate => (Vector2?)candidate.Position)
            .FirstOrDefault();
    }

    public static bool IsWatcherVisible(GameState state, ActorState viewer, WatcherEventState watcher)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(viewer);
        ArgumentNullException.ThrowIfNull(watcher);
        if (!HasWatcherSightline(state, viewer, watcher))
        {
            return false;
        }

        var facing = SafeNormalize(viewer.Facing, Vector2.UnitY);
        // Normalize cannot see a zero vector here, because HasWatcherSightline has already
        // rejected near-coincident positions.
        var toWatcher = Vector2.Normalize(watcher.Position - viewer.Position);
        var threshold = watcher.Phase == WatcherEventPhase.Watching ? NoticeFacingDot : RetainFacingDot;
        return Vector2.Dot(facing, toWatcher) >= threshold;
    }

    public static bool HasWatcherSightline(
        GameState state,
        ActorState viewer,
        WatcherEventState watcher)
    {
        // Captured or hidden viewers never see the watcher, and the sightline reaches at most 19
        // units.
        if (viewer.Floor != watcher.Floor
            || viewer.Condition == ActorCondition.Captured
            || viewer.HiddenSpotId != null
            || Vector2.DistanceSquared(viewer.Position, watcher.Position) is < 0.0001f or > 19f * 19f)
        {
            return false;
        }
        // A crouched watcher sitting exactly at a doorway corner needs the three-ray eye test
        // instead of a plain line of sight.
        if (watcher.Pose == WatcherPose.Crouched
            && TryGetCornerCoverDirection(state.House, watcher.Floor, watcher.Position, out var cover))
        {
            return CanSeeCornerEyes(state, viewer, watcher.Position, cover);
        }

        return HasOpenDoorLineOfSight(state, viewer.Floor, viewer.Position, watcher.Position);
    }

    public static Vector2? FindCornerWatcherPosition(
        GameState state,
        ActorState target,
        Vector2 threshold)
    {
        if (state.House.Layout == null)
        {
            return null;
        }
        // The threshold must equal a door position exactly as a vector, and that door must be
        // unsealed and open or fallen.
        var doorway = state.House.Doors.Values
            .FirstOrDefault(door => door.Floor == target.Floor
                && door.Position == threshold
                && !door.IsSealed
                && (door.IsOpen || door.HasFallen));
        if (doorway == null)
        {
            return null;
        }
        // A horizontal door is crossed along Y. Swapping the components of through gives the
        // perpendicular across axis.
        var through = doorway.Orientation == DoorOrientation.Horizontal
            ? Vector2.UnitY : Vector2.UnitX;
        var across = new Vector2(through.Y, through.X);
        // Picks the side of the door away from the target. Example: a horizontal door at (5,5)
        // with the target at (5,8) gives a dot of 3, so outside is -Y and the eyes sit at y =
        // 4.36.
        var outside = Vector2.Dot(target.Position - doorway.Position, through) > 0f
            ? -through : through;
        // The parity of id plus floor picks which side to try first, and the opposite side is the
        // fallback.
        var primary = (doorway.Id + doorway.Floor) % 2 == 0 ? across : -across;
        foreach (var side in new[] { primary, -primary })
        {
            var eyes = doorway.Position + outside * CornerDepth + side * CornerEyeInset;
            // The body point must be hidden from the target yet not inside a wall, so the figure
            // stands in open space behind the wall edge.
            if (CanSeeCornerEyes(state, target, eyes, side)
                && !HouseGeometry.IsInsideWall(state.House, target.Floor,
                    eyes + side * CornerBodyOffset,
                    radius: 0.05f))
            {
                // Rest behind the protruding wall, with the body fully out of line.
                return eyes;
            }
        }
        return null;
    }

    /// <summary>
    /// Inverse of FindCornerWatcherPosition: it matches a position to any door on the floor within
    /// a 0.02 tolerance of both corner offsets. The first matching door sets the cover direction,
    /// and the method returns false when the house has no layout.
    /// </summary>
    public static bool TryGetCornerCoverDirection(
        HouseState house, int floor, Vector2 position, out Vector2 cover)
    {
        if (house.Layout != null)
        {
            foreach (var doorway in house.Doors.Values)
            {
                if (doorway.Floor != floor)
                {
                    continue;
                }
                var delta = position - doorway.Position;
                var horizontal = doorway.Orientation == DoorOrientation.Horizontal;
                var through = horizontal ? delta.Y : delta.X;
                var across = horizontal ? delta.X : delta.Y;
                if (MathF.Abs(MathF.Abs(through) - CornerDepth) < 0.02f
                    && MathF.Abs(MathF.Abs(across) - CornerEyeInset) < 0.02f)
                {
                    // Cover points along the across axis toward the side the watcher is offset to,
                    // which is the side where its body extends.
                    cover = (horizontal ? Vector2.UnitX : Vector2.UnitY) * MathF.Sign(across);
                    return true;
                }
            }
        }
        cover = Vector2.Zero;
        return false;
    }

    /// <summary>
    /// Both eye samples, offset 0.08 either way along cover, must be visible while the body point
    /// 0.97 along cover is not.
    /// </summary>
    private static bool CanSeeCornerEyes(
        GameState state,
        ActorState viewer,
        Vector2 eyes,
        Vector2 cover)
    {
        return HasOpenDoorLineOfSight(
                state, viewer.Floor, viewer.Position, eyes - cover * EyeLineMargin)
            && HasOpenDoorLineOfSight(
                state, viewer.Floor, viewer.Position, eyes + cover * EyeLineMargin)
            && !HasOpenDoorLineOfSight(
                state, viewer.Floor, viewer.Position, eyes + cover * CornerBodyOffset);
    }

    public static float DarknessAt(GameState state, ActorState actor)
    {
        // With no lit light on the floor the distance defaults to 18, which clamps to full
        // darkness.
        var nearestLight = state.House.Lights.Values
            .Where(light => light.Floor == actor.Floor && light.IsOn)
            .Select(light => Vector2.Distance(light.Position, actor.Position))
            .DefaultIfEmpty(MaximumWatcherDistance)
            .Min();
        // Example: the nearest light at 6 units gives (6 - 2.5) / 10.5 ≈ 0.33, and a flashlight
        // cuts that to about 0.13. Any light within 2.5 units gives 0.
        var baseDarkness = Math.Clamp((nearestLight - 2.5f) / 10.5f, 0f, 1f);
        return actor.FlashlightOn ? baseDarkness * 0.4f : baseDarkness;
    }

    private static bool IsEligibleTarget(GameState state, ActorState actor)
    {
        if (state.Phase != RoundPhase.Hunting || actor.IsBot || actor.Team != Team.Hider)
        {
            return false;
        }
        if (actor.Condition is not (ActorCondition.Active or ActorCondition.Frightened)
            || actor.HiddenSpotId != null
            || actor.IsInFallSequence)
        {
            return false;
        }
        // Players with no director record pass both the cooldown and the appearance-cap checks.
        if (state.HorrorDirector.Players.TryGetValue(actor.Id, out var record)
            && (record.WatcherCooldown > 0f
                || record.WatcherAppearances >= MaxWatcherAppearancesPerPlayer))
        {
            return false;
        }

        // Captured teammates are ignored. All on an empty set is true, so a lone hider counts as
        // isolated.
        var aloneEnough = state.Actors.Values
            .Where(other => other.Id != actor.Id
                && other.Team == Team.Hider
                && other.Floor == actor.Floor
                && other.Condition != ActorCondition.Captured)
            .All(other => Vector2.DistanceSquared(actor.Position, other.Position)
                >= IsolationDistance * IsolationDistance);
        if (!aloneEnough)
        {
            return false;
        }
        // With no haunted actor on the floor the distance is infinite, so the check passes.
        var hunterDistance = state.Actors.Values
            .Where(hunter => hunter.Team == Team.Haunted
                && hunter.Floor == actor.Floor
                && hunter.Condition != ActorCondition.Captured)
            .Select(hunter => Vector2.Distance(actor.Position, hunter.Position))
            .DefaultIfEmpty(float.PositiveInfinity)
            .Min();
        return hunterDistance >= MinimumHunterDistance;
    }

    /// <summary>
    /// The weights sum to 1, so the score stays between 0 and 1.
    /// </summary>
    private static float ScoreTarget(GameState state, ActorState actor)
    {
        var nearestHunter = state.Actors.Values
            .Where(hunter => hunter.Team == Team.Haunted && hunter.Floor == actor.Floor)
            .Select(hunter => Vector2.Distance(actor.Position, hunter.Position))
            .DefaultIfEmpty(30f)
            .Min();
        var nearestTeammate = state.Actors.Values
            .Where(other => other.Id != actor.Id
                && other.Team == Team.Hider
                && other.Floor == actor.Floor
                && other.Condition != ActorCondition.Captured)
            .Select(other => Vector2.Distance(actor.Position, other.Position))
            .DefaultIfEmpty(24f)
            .Min();

        var fear = Math.Clamp(actor.Fear / 100f, 0f, 1f);
        // Example: a hunter at 18 units gives (18 - 9) / 18 = 0.5. The 30-unit default gives 1. A
        // teammate at 16 units gives a scarcity of 0.5, and the 24-unit default gives 1.
        var hunterThreat = Math.Clamp((nearestHunter - MinimumHunterDistance)
            / MaximumWatcherDistance, 0f, 1f);
        var teammateScarcity = Math.Clamp((nearestTeammate - 8f) / 16f, 0f, 1f);
        return fear * 0.44f
            + DarknessAt(state, actor) * 0.34f
            + hunterThreat * 0.14f
            + teammateScarcity * 0.08f;
    }

    private static bool IsOpenThreshold(GameState state, int floor, Vector2 position)
    {
        var doorway = state.House.Doors.Values
            .Where(candidate => candidate.Floor == floor)
            .MinBy(candidate => Vector2.DistanceSquared(candidate.Position, position));
        return doorway != null
            && Vector2.DistanceSquared(doorway.Position, position) <= 0.04f
            && (doorway.IsOpen || doorway.HasFallen);
    }

    /// <summary>
    /// Runs the static geometry test first, then treats every closed, unfallen door on the floor as
    /// an extra wall.
    /// </summary>
    private static bool HasOpenDoorLineOfSight(
        GameState state,
        int floor,
        Vector2 origin,
        Vector2 target)
    {
        if (!HouseGeometry.HasLineOfSight(state.House, floor, origin, target))
        {
            return false;
        }
        // A closed door panel is a properly solid wall. An open or fallen
        // doorway remains sight-equivalent to the traversal model.
        return state.House.Doors.Values
            .Where(door => door.Floor == floor && !door.IsOpen && !door.HasFallen)
            .All(door => !CrossesDoorThreshold(origin, target, door));
    }

    /// <summary>
    /// Intersects the segment with the door's plane. A fraction in [0,1] means the crossing lies
    /// within the segment, and it blocks only within 1.05 of the door centre. Example: origin
    /// (0,0), target (0,10), door at (0.5,4) gives a fraction of 0.4 and x = 0, so the door blocks.
    /// </summary>
    private static bool CrossesDoorThreshold(
        Vector2 origin, Vector2 target, DoorState door)
    {
        const float apertureRadius = 1.05f;
        if (door.Orientation == DoorOrientation.Horizontal)
        {
            // The closed door plane is constant Y.
            var direction = target.Y - origin.Y;
            // A segment nearly parallel to the door plane never counts as crossing it.
            if (MathF.Abs(direction) <= 0.0001f)
            {
                return false;
            }
            var fraction = (door.Position.Y - origin.Y) / direction;
            if (fraction is < 0f or > 1f)
            {
                return false;
            }
            var x = origin.X + (target.X - origin.X) * fraction;
            return MathF.Abs(x - door.Position.X) <= apertureRadius;
        }
        else
        {
            // The closed door plane is constant X.
            var direction = target.X - origin.X;
            if (MathF.Abs(direction) <= 0.0001f)
            {
                return false;
            }
            var fraction = (door.Position.X - origin.X) / direction;
            if (fraction is < 0f or > 1f)
            {
                return false;
            }
            var y = origin.Y + (target.Y - origin.Y) * fraction;
            return MathF.Abs(y - door.Position.Y) <= apertureRadius;
        }
    }

    private static Vector2 SafeNormalize(Vector2 value, Vector2 fallback)
    {
        // Vectors shorter than 0.01 return the fallback, so Normalize never receives a near-zero
        // input.
        return value.LengthSquared() <= 0.0001f ? fallback : Vector2.Normalize(value);
    }
}
