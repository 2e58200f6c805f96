/*
 * Scores a round, decides where actors may hide, stand and look, and holds the horror director's
 * copyable per-match state. RoundScoreRules turns an actor's hide time, noise bonus and objectives
 * into points, and checks whether a haunted hunter can hear a position. HidingRules does the
 * spatial checks: it finds the hide spot an actor can reach, moves actors in small sampled steps
 * against walls and furniture, limits camera peeks and ranks hide-spot exits. Hide spots and
 * layout props are both treated as axis-aligned boxes, and positions are tested against them
 * inflated by a radius. The director, watcher and player state classes each provide Clone, and the
 * director's Clone calls the others so a copy shares no mutable child objects.
 */
using System.Numerics;

namespace HorrorTag.Core;

public static class RoundScoreRules
{
    public const float RattleCooldownSeconds = 12f;
    public const int RattlePoints = 5;
    public const int MaximumNoiseBonusPoints = 30;
    public const int HideObjectiveSeconds = 15;
    public const int PointsPerObjective = 5;

    /// <summary>
    /// The hide term is in fractional seconds, but the objective check uses whole seconds. With
    /// tickRate 30 and 500 ticks it adds 16.67, plus noise points, plus the objective bonus; a zero
    /// or negative tickRate is treated as 1.
    /// </summary>
    public static float Score(ActorState actor, int tickRate, MatchMode mode) =>
        actor.LongestHideTicks / (float)Math.Max(1, tickRate) +
            actor.NoiseBonusPoints +
            ObjectiveBonus(actor, tickRate, mode);

    /// <summary>
    /// Case mode only; there are three objectives worth 5 points each, so the bonus is 0, 5, 10 or
    /// 15.
    /// </summary>
    public static int ObjectiveBonus(ActorState actor, int tickRate, MatchMode mode)
    {
        if (mode != MatchMode.Case) return 0;
        int objectives = 0;
        // Progress is capped at 15, so equality means at least 15 whole seconds of hiding: 500
        // ticks at 30 per second gives 16, capped to 15, which counts.
        if (HideObjectiveProgress(actor, tickRate) == HideObjectiveSeconds) objectives++;
        if (actor.NoiseBonusPoints > 0) objectives++;
        if (actor.RestoredFloorCircuit) objectives++;
        return objectives * PointsPerObjective;
    }

    public static int HideObjectiveProgress(ActorState actor, int tickRate) =>
        Math.Min(actor.LongestHideTicks / Math.Max(1, tickRate), HideObjectiveSeconds);

    /// <summary>
    /// Only a hunter on the Haunted team who can act and is on the same floor can hear. Its range
    /// is the difficulty hearing radius times the archetype multiplier times 1.4, and that range is
    /// then passed to acoustic propagation between the two positions.
    /// </summary>
    internal static bool CanHearRattle(HouseState house, ActorState hunter, System.Numerics.Vector2 position, int floor)
    {
        if (hunter.Team != Team.Haunted || !hunter.CanAct || hunter.Floor != floor)
            return false;

        float attenuatedRange = DifficultyProfile.For(hunter.Difficulty).HearingRadius *
            HunterProfile.For(hunter.HunterArchetype).HearingMultiplier * 1.4f;
        return AcousticRules.Propagation(
            house, hunter.Floor, hunter.Position, floor, position, attenuatedRange).IsAudible;
    }
}

public static class HidingRules
{
    public const float ActorRadius = 0.38f;
    public const float InteractionRange = 1.65f;
    public const float InspectionRange = 1.8f;
    private const float MovementSampleLength = 0.24f;
    private const float ApproachSampleLength = 0.16f;
    private const float ActorSeparation = 0.76f;
    private const float BedSideReach = 0.75f;

    /// <summary>
    /// Ordering by Id makes the result deterministic if several uncaptured hiders point at the same
    /// spot.
    /// </summary>
    public static ActorState? GetHiddenOccupant(GameState state, int hideSpotId) =>
        state.Actors.Values
            .Where(actor => actor.Team == Team.Hider &&
                actor.Condition != ActorCondition.Captured &&
                actor.HiddenSpotId == hideSpotId)
            .OrderBy(actor => actor.Id)
            .FirstOrDefault();

    public static bool IsOccupied(GameState state, int hideSpotId) =>
        GetHiddenOccupant(state, hideSpotId) is not null;

    /// <summary>
    /// A bed is recognised only by an Under kind together with "bed" in the label, ignoring case.
    /// </summary>
    public static bool IsBed(HideSpotState spot) =>
        spot.Kind == HideSpotKind.Under &&
        spot.Label.Contains("bed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entering also needs a free spot and room for this actor at the hidden position, so no two
    /// live actors end up overlapping inside it.
    /// </summary>
    public static HideSpotState? FindEnterableSpot(GameState state, ActorState actor) =>
        FindApproachableSpot(
            state, actor, InteractionRange,
            spot => !IsOccupied(state, spot.Id) && HasActorClearance(state, actor, spot.Floor, spot.HiddenPosition));

    public static HideSpotState? FindInspectableSpot(GameState state, ActorState hunter) =>
        FindApproachableSpot(state, hunter, InspectionRange);

    public static bool CanApproach(
        HouseState house, ActorState actor, HideSpotState spot, float range) =>
        ApproachDistanceSquared(house, actor, spot, range * range) < float.PositiveInfinity;

    /// <summary>
    /// Returns the squared distance to the nearest usable approach point, or positive infinity when
    /// the spot cannot be reached. Despite its name, maxDistance is already squared.
    /// </summary>
    private static float ApproachDistanceSquared(
        HouseState house, ActorState actor, HideSpotState spot, float maxDistance)
    {
        if (spot.Floor != actor.Floor || !IsFinite(actor.Position)) return float.PositiveInfinity;
        float interactionDistance = Vector2.DistanceSquared(actor.Position, spot.InteractionPosition);
        // Bed sides are only usable within 0.75 units, or less if the range is smaller. With range
        // 1.65 the squared range is 2.7225 and this becomes 0.5625.
        float directReach = MathF.Min(maxDistance, BedSideReach * BedSideReach);
        bool nearBedRail = false;
        if (IsBed(spot))
        {
            // Near-rail radius: side reach plus the footprint half-diagonal plus actor radius and
            // a 0.12 margin. For half extents (1, 0.5) that is 0.75 + 1.118 + 0.38 + 0.12 ≈ 2.37.
            float sideRadius = MathF.Sqrt(directReach) + spot.FootprintHalfExtents.Length() + ActorRadius + 0.12f;
            nearBedRail = Vector2.DistanceSquared(actor.Position, spot.Position) <= sideRadius * sideRadius;
        }
        // An actor standing inside furniture can approach nothing, even when it is within range.
        if ((interactionDistance > maxDistance && !nearBedRail) ||
            IsInsideFurniture(house, actor.Floor, actor.Position)) return float.PositiveInfinity;
        float best = interactionDistance <= maxDistance &&
            IsClearApproach(house, actor.Floor, actor.Position, spot.InteractionPosition)
                ? interactionDistance : float.PositiveInfinity;
        // Beds may still offer a closer side point. A zero distance cannot be beaten, so the side
        // search is skipped.
        if (!nearBedRail || best == 0f) return best;
        MansionRoom? room = HouseGeometry.FindRoom(house, spot.Floor, spot.HiddenPosition);
        foreach (Vector2 side in BedSideAccess(spot))
        {
            float distance = Vector2.DistanceSquared(actor.Position, side);
            // A side counts only if it beats the current best, lies in the room of the hidden
            // position, can be walked to, and can see the hidden position.
            if (distance <= directReach && distance < best &&
                room?.Contains(side) == true &&
                HouseGeometry.HasWalkableSegment(house, actor.Floor, actor.Position, side) &&
                HouseGeometry.HasLineOfSight(house, actor.Floor, side, spot.HiddenPosition))
                best = distance;
        }
        return best;
    }

    /// <summary>
    /// Yields four points 0.5 units beyond the footprint along each axis. Half extents (1, 0.5)
    /// give offsets of 1.5 in X and 1.0 in Y from the centre.
    /// </summary>
    private static IEnumerable<Vector2> BedSideAccess(HideSpotState spot)
    {
        Vector2 half = spot.FootprintHalfExtents + new Vector2(0.5f);
        yield return spot.Position - Vector2.UnitX * half.X;
        yield return spot.Position + Vector2.UnitX * half.X;
        yield return spot.Position - Vector2.UnitY * half.Y;
        yield return spot.Position + Vector2.UnitY * half.Y;
    }

    public static Vector2 ResolveMovement(
        HouseState house, int floor, Vector2 current, Vector2 desired,
        int? ignoredSpotId = null, bool allowServicePassage = false)
    {
        float distance = Vector2.Distance(current, desired);
        // Steps are at most 0.24 units so thin obstacles are not skipped. A 1.0-unit move takes
        // ceil(4.17) = 5 samples, and a zero move still takes one.
        int samples = Math.Max(1, (int)MathF.Ceiling(distance / MovementSampleLength));
        Vector2 safe = current;
        for (int index = 1; index <= samples; index++)
        {
            Vector2 sample = Vector2.Lerp(current, desired, index / (float)samples);
            // Each step is resolved from the last accepted position, first against walls and then
            // against furniture, so a blocked step slides or stops without losing earlier
            // progress.
            Vector2 wallSafe = HouseGeometry.ResolveMovement(house, floor, safe, sample, allowServicePassage);
            safe = ResolveFurnitureStep(
                house, floor, safe, wallSafe, ignoredSpotId, allowServicePassage);
        }
        return safe;
    }

    public static bool IsPositionBlocked(
        HouseState house, int floor, Vector2 position, int? ignoredSpotId = null,
        bool allowServicePassage = false)
    {
        // Non-finite positions count as blocked, so NaN input never passes as free space.
        if (!IsFinite(position) ||
            HouseGeometry.IsInsideWall(house, floor, position, ActorRadius, allowServicePassage))
            return true;
        return IsInsideFurniture(house, floor, position, ignoredSpotId);
    }

    /// <summary>
    /// Hide spots and props are tested as circle-versus-box without any ignored spot. A null layout
    /// means only hide spots are checked.
    /// </summary>
    public static bool OverlapsFurniture(
        HouseState house, int floor, Vector2 center, float radius) =>
        house.HideSpots.Values.Any(spot =>
            spot.Floor == floor && FootprintOverlapsCircle(spot, center, radius)) ||
        (house.Layout?.Props.Any(prop => prop.Floor == floor &&
            Vector2.DistanceSquared(center, Vector2.Clamp(
                center, prop.Position - prop.HalfExtents, prop.Position + prop.HalfExtents)) <= radius * radius) ?? false);

    public static Vector2 ResolveCameraPeek(
        HouseState house, int floor, Vector2 origin, Vector2 desired, int? hideSpotId)
    {
        // Only Under and Above spots are ignored, so a peek can start inside the bed or fixture
        // the hider occupies. Other spot kinds still block.
        int? ignoredSpotId = hideSpotId.HasValue && house.HideSpots.TryGetValue(hideSpotId.Value, out HideSpotState? concealment) &&
            concealment.Kind is HideSpotKind.Under or HideSpotKind.Above ? hideSpotId : null;
        Vector2 safe = origin;
        const int samples = 5;
        // Uses five fixed steps with a thin 0.085 radius. The walk stops at the first step that
        // hits a wall, loses sight, crosses a closed door or hits furniture, and returns the last
        // good point.
        for (int index = 1; index <= samples; index++)
        {
            Vector2 next = Vector2.Lerp(origin, desired, index / (float)samples);
            if (HouseGeometry.IsInsideWall(house, floor, next, 0.085f) ||
                !HouseGeometry.HasLineOfSight(house, floor, safe, next) ||
                HouseGeometry.CrossesClosedDoor(house, floor, safe, next) ||
                IsInsideFurniture(house, floor, next, ignoredSpotId, 0.085f)) break;
            safe = next;
        }
        return safe;
    }

    /// <summary>
    /// Clamps the centre onto the box to get its closest point. Touching counts as overlap because
    /// the test uses &lt;=.
    /// </summary>
    public static bool FootprintOverlapsCircle(HideSpotState spot, Vector2 center, float radius)
    {
        Vector2 min = spot.Position - spot.FootprintHalfExtents;
        Vector2 max = spot.Position + spot.FootprintHalfExtents;
        Vector2 closest = Vector2.Clamp(center, min, max);
        return Vector2.DistanceSquared(center, closest) <= radius * radius;
    }

    /// <summary>
    /// Separating-axis test for two axis-aligned boxes; edges that only touch count as overlapping.
    /// </summary>
    public static bool FootprintOverlapsBox(
        Vector2 fixtureCenter, Vector2 fixtureHalfExtents,
        Vector2 boxCenter, Vector2 boxHalfExtents) =>
        MathF.Abs(fixtureCenter.X - boxCenter.X) <= fixtureHalfExtents.X + boxHalfExtents.X &&
        MathF.Abs(fixtureCenter.Y - boxCenter.Y) <= fixtureHalfExtents.Y + boxHalfExtents.Y;

    /// <summary>
    /// Keeps at least 0.76 units from every other actor of any team on that floor. The actor itself
    /// and captured actors are skipped.
    /// </summary>
    public static bool HasActorClearance(
        GameState state, ActorState actor, int floor, Vector2 position)
    {
        float minimumSeparation = ActorRadius + ActorRadius;
        float separationSquared = minimumSeparation * minimumSeparation;
        return state.Actors.Values.All(other =>
            other.Id == actor.Id ||
            other.Floor != floor ||
            other.Condition == ActorCondition.Captured ||
            Vector2.DistanceSquared(other.Position, position) >= separationSquared);
    }

    /// <summary>
    /// The house is centred on the origin. A width of 20 allows |X| up to 10 - 0.38 = 9.62, so an
    /// actor's radius stays inside the bounds.
    /// </summary>
    public static bool IsSafeWorldPosition(
        HouseState house, int floor, Vector2 position, GameConfig config,
        int? ignoredSpotId = null) =>
        MathF.Abs(position.X) <= config.HouseWidth * 0.5f - ActorRadius &&
        MathF.Abs(position.Y) <= config.HouseHeight * 0.5f - ActorRadius &&
        !IsPositionBlocked(house, floor, position, ignoredSpotId);

    public static bool IsSafeExit(
        GameState state, ActorState actor, HideSpotState spot, Vector2 position, GameConfig config)
    {
        if (actor.Floor != spot.Floor ||
            !IsSafeWorldPosition(state.House, spot.Floor, position, config))
            return false;
        return HasActorClearance(state, actor, spot.Floor, position);
    }

    /// <summary>
    /// Lists the two configured exits, plus the four side points for beds. Distinct drops only
    /// exactly equal points.
    /// </summary>
    public static IEnumerable<Vector2> OrderedExitPositions(HideSpotState spot, Vector2 preferredDirection)
    {
        IEnumerable<Vector2> exits = [
            spot.ExitPosition,
            spot.AlternateExitPosition];
        if (IsBed(spot)) exits = exits.Concat(BedSideAccess(spot)).Distinct();
        // A near-zero direction keeps the listed order.
        if (preferredDirection.LengthSquared() <= 0.001f)
            return exits;
        Vector2 direction = Vector2.Normalize(preferredDirection);
        // Exits are ranked by how closely the direction from the hidden position matches the
        // preferred one. An exit at the hidden position normalises to zero and scores 0. Ties fall
        // back to X and then Y so the order stays deterministic.
        return exits
            .OrderByDescending(exit => Vector2.Dot(
                SafeNormalize(exit - spot.HiddenPosition), direction))
            .ThenBy(exit => exit.X)
            .ThenBy(exit => exit.Y);
    }

    /// <summary>
    /// Filters by the optional predicate, drops unreachable spots, and picks the smallest squared
    /// approach distance, breaking ties by spot Id.
    /// </summary>
    private static HideSpotState? FindApproachableSpot(
        GameState state, ActorState actor, float range,
        Func<HideSpotState, bool>? predicate = null) =>
        state.House.HideSpots.Values
            .Where(spot => predicate?.Invoke(spot) ?? true)
            .Select(spot => (Spot: spot, Distance: ApproachDistanceSquared(state.House, actor, spot, range * range)))
            .Where(candidate => float.IsFinite(candidate.Distance))
            .OrderBy(candidate => candidate.Distance)
            .ThenBy(candidate => candidate.Spot.Id)
            .Select(candidate => candidate.Spot)
            .FirstOrDefault();

    /// <summary>
    /// Slides along obstacles by trying the full step, then the X part only, then the Y part only,
    /// and otherwise staying put.
    /// </summary>
    private static Vector2 ResolveFurnitureStep(
        HouseState house, int floor, Vector2 current, Vector2 desired, int? ignoredSpotId,
        bool allowServicePassage = false)
    {
        if (!IsPositionBlocked(house, floor, desired, ignoredSpotId, allowServicePassage))
            return desired;

        Vector2 horizontal = new(desired.X, current.Y);
        if (!IsPositionBlocked(house, floor, horizontal, ignoredSpotId, allowServicePassage))
            return horizontal;

        Vector2 vertical = new(current.X, desired.Y);
        return IsPositionBlocked(house, floor, vertical, ignoredSpotId, allowServicePassage)
            ? current
            : vertical;
    }

    /// <summary>
    /// Line of sight and closed doors are checked first; then the segment is sampled every 0.16
    /// units, with both endpoints included.
    /// </summary>
    private static bool IsClearApproach(
        HouseState house, int floor, Vector2 origin, Vector2 target)
    {
        if (!HouseGeometry.HasLineOfSight(house, floor, origin, target) ||
            HouseGeometry.CrossesClosedDoor(house, floor, origin, target))
            return false;

        float distance = Vector2.Distance(origin, target);
        int samples = Math.Max(1, (int)MathF.Ceiling(distance / ApproachSampleLength));
        for (int index = 0; index <= samples; index++)
        {
            Vector2 sample = Vector2.Lerp(origin, target, index / (float)samples);
            // No spot is ignored here, so an interaction position that lies inside any furniture
            // footprint fails the approach.
            if (IsInsideFurniture(house, floor, sample))
                return false;
        }
        return true;
    }

    private static bool IsInsideFurniture(
        HouseState house, int floor, Vector2 position, int? ignoredSpotId = null,
        float radius = ActorRadius)
    {
        // The actor is tested as a square of half-size radius, not a circle, against each prop's
        // box; a null layout contributes no props.
        if (house.Layout?.Props.Any(prop =>
            prop.Floor == floor &&
            FootprintOverlapsBox(prop.Position, prop.HalfExtents, position, new Vector2(radius))) == true)
            return true;
        foreach (HideSpotState spot in house.HideSpots.Values)
        {
            if (spot.Floor != floor || spot.Id == ignoredSpotId)
                continue;

            // Hide spots use the same inflated-box test; the ignored spot is skipped so an actor
            // can stand within it.
            Vector2 offset = Vector2.Abs(position - spot.Position);
            if (offset.X <= spot.FootprintHalfExtents.X + radius &&
                offset.Y <= spot.FootprintHalfExtents.Y + radius)
                return true;
        }
        return false;
    }

    private static bool IsFinite(Vector2 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y);

    /// <summary>
    /// Vectors with squared length at most 0.001 become zero instead of being normalised, which
    /// avoids dividing by a near-zero length.
    /// </summary>
    private static Vector2 SafeNormalize(Vector2 value) =>
        value.LengthSquared() > 0.001f ? Vector2.Normalize(value) : Vector2.Zero;
}

public sealed class WatcherEventState
{
    public required Guid TargetActorId { get; init; }
    public required Vector2 Position { get; init; }
    public required int Floor { get; init; }
    public WatcherPose Pose { get; init; }
    public WatcherEventPhase Phase { get; set; }
    public float PhaseTime { get; set; }
    public float LookAwayTime { get; set; }

    /// <summary>
    /// Copies every property into a new instance.
    /// </summary>
    public WatcherEventState Clone() => new()
    {
        TargetActorId = TargetActorId,
        Position = Position,
        Floor = Floor,
        Pose = Pose,
        Phase = Phase,
        PhaseTime = PhaseTime,
        LookAwayTime = LookAwayTime
    };
}

public sealed class PlayerHorrorState
{
    public int WatcherAppearances { get; set; }
    public float WatcherCooldown { get; set; }
    public Vector2? LastWatcherPosition { get; set; }

    /// <summary>
    /// Copies every property into a new instance.
    /// </summary>
    public PlayerHorrorState Clone() => new()
    {
        WatcherAppearances = WatcherAppearances,
        WatcherCooldown = WatcherCooldown,
        LastWatcherPosition = LastWatcherPosition
    };
}

public sealed class HorrorDirectorState
{
    public HauntingStage Stage { get; set; }
    public HauntingEventState? ActiveHaunting { get; set; }
    public HauntingKind LastHauntingKind { get; set; } = HauntingKind.PassageShift;
    /// <summary>
    /// Both cooldowns start non-zero, so nothing fires at the very start of a match.
    /// </summary>
    public float HauntingCooldown { get; set; } = 12f;
    public int HauntingSerial { get; set; }
    public bool PipeBurstUsed { get; set; }
    internal PracticalScareProgress PracticalScare { get; set; }
    internal bool CasePassageWarningUsed { get; set; }
    internal bool VersusPassageWarningUsed { get; set; }
    public WatcherEventState? ActiveWatcher { get; set; }
    public float GlobalCooldown { get; set; } = HorrorDirectorRules.InitialCooldownSeconds;
    public Dictionary<Guid, PlayerHorrorState> Players { get; } = [];

    /// <summary>
    /// The haunting, the watcher and each player entry are cloned through their own Clone. Players
    /// is get-only, so entries are added one by one into the clone's dictionary.
    /// </summary>
    public HorrorDirectorState Clone()
    {
        HorrorDirectorState clone = new()
        {
            Stage = Stage,
            ActiveHaunting = ActiveHaunting?.Clone(),
            LastHauntingKind = LastHauntingKind,
            HauntingCooldown = HauntingCooldown,
            HauntingSerial = HauntingSerial,
            PipeBurstUsed = PipeBurstUsed,
            PracticalScare = PracticalScare,
            CasePassageWarningUsed = CasePassageWarningUsed,
            VersusPassageWarningUsed = VersusPassageWarningUsed,
            ActiveWatcher = ActiveWatcher?.Clone(),
            GlobalCooldown = GlobalCooldown
        };
        foreach (KeyValuePair<Guid, PlayerHorrorState> player in Players)
            clone.Players.Add(player.Key, player.Value.Clone());
        return clone;
    }
}
