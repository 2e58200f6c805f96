/*
 * Holds the AI director's per-actor planning state as nested types of the partial class. Small
 * immutable records carry single facts: a bot order, a noise cue, a lure contact, a hunter
 * observation or clue, and a search point. Mutable classes keep running state for hiders, hunters
 * and hunter routing. Most tick fields start at -1 or int.MinValue / 2 so that "not set yet" can
 * be told apart from a real tick. The only behavior here is CaseBotOrder's equality, hashing and
 * deconstruction.
 */
using System.Numerics;

namespace HorrorTag.Core;

public sealed partial class AiDirector
{
    private readonly partial record struct CaseBotOrder
    {
        /// <summary>
        /// Two orders are equal only when all six members match. Action and the nullable Station go
        /// through default equality comparers, so two orders that both have a null Station compare
        /// equal on that member.
        /// </summary>
        public bool Equals(CaseBotOrder other) =>
            EqualityComparer<TeamworkAction>.Default.Equals(Action, other.Action)
            && OwnerId == other.OwnerId
            && UntilTick == other.UntilTick
            && Anchor.Equals(other.Anchor)
            && Floor == other.Floor
            && EqualityComparer<ObservatoryCaseSite?>.Default.Equals(Station, other.Station);

        /// <summary>
        /// Hashes the same six members that Equals compares. Equal orders must hash alike for
        /// dictionary and set lookups to work, so a member added to Equals has to be added here
        /// too.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Action, OwnerId, UntilTick, Anchor, Floor, Station);

        /// <summary>
        /// Output order is action, owner, deadline tick, anchor, floor, station. A positional
        /// pattern such as var (a, o, t, p, f, s) = order relies on this order, so reordering the
        /// parameters silently swaps values that share a type, such as untilTick and floor.
        /// </summary>
        public void Deconstruct(out TeamworkAction action, out Guid ownerId, out int untilTick, out Vector2 anchor, out int floor, out ObservatoryCaseSite? station)
        {
            // Each out parameter is copied straight from its property, with no conversion or
            // defaulting.
            action = Action;
            ownerId = OwnerId;
            untilTick = UntilTick;
            anchor = Anchor;
            floor = Floor;
            station = Station;
        }
    }
    /// <summary>
    /// A heard noise with the place, floor and tick it happened at.
    /// </summary>
    private readonly record struct HiderNoiseCue(Vector2 Position, int Floor, int Tick);
    private sealed class HiderPathState
    {
        /// <summary>
        /// A null value means the hider is not trying to enter any hide spot.
        /// </summary>
        public int? WantsToEnterHideSpot { get; set; }
    }
    private sealed class HiderPlan
    {
        public int? OccupiedShelterId { get; set; }
        public int? CurrentShelter { get; set; }
        public RitualRelicKind? RitualRelic { get; set; }
        public Vector2? WanderGoal { get; set; }
        /// <summary>
        /// The deadlines here and below use -1 to mean no deadline is set.
        /// </summary>
        public int WanderGoalDeadlineTick { get; set; } = -1;
        public int DwellDeadlineTick { get; set; } = -1;
        public int PanicUntilTick { get; set; } = -1;
        /// <summary>
        /// int.MinValue / 2 reads as "long ago" without risking overflow. At tick 1000, 1000 -
        /// (-1073741824) gives 1073742824, which still fits in an int, while subtracting
        /// int.MinValue would overflow.
        /// </summary>
        public int LastNoiseTick { get; set; } = int.MinValue / 2;
        /// <summary>
        /// Created empty and never replaced; callers change this list in place.
        /// </summary>
        public List<int> RecentShelters { get; } = [];
        public Vector2? PendingInvestigation { get; set; }
        public ToolKind? PendingTool { get; set; }
    }

    /// <summary>
    /// The stored values follow declaration order, starting at Sight = 0 and ending at Debug = 7,
    /// so inserting a member renumbers every later one.
    /// </summary>
    private enum HunterStimulus : byte { Sight, ShelterEntry, Reveal, Decoy, ShelterNoise, Sound, Incident, Debug }
    /// <summary>Value 0 is the plain approach; FlankLeft onward are the maneuvers.</summary>
    private enum HunterTechnique : byte { Direct, FlankLeft, FlankRight, Feint, Lurk }
    private readonly record struct TagLureContact(Guid HiderId, IncidentKind Kind, int Tick, Vector2 Source, int Floor);

    /// <summary>
    /// SampleTick and TagLure default to null when left out.
    /// </summary>
    private readonly record struct HunterObservation(
        Guid? ActorId, Vector2 Position, int Floor, HunterStimulus Stimulus,
        float Distance, float Confidence, int? SampleTick = null,
        TagLureContact? TagLure = null);
    /// <summary>
    /// HeardAcrossFloors defaults to false, and TagLure defaults to null.
    /// </summary>
    private readonly record struct HunterClue(
        Vector2 Position, int Floor, int Tick, float Confidence, Guid? SourceActorId,
        HunterStimulus Stimulus, TagLureContact? TagLure = null, bool HeardAcrossFloors = false);
    /// <summary>
    /// Mutable per-hunter state for technique, peeking, maneuvers, contact memory, investigation
    /// and room search.
    /// </summary>
    private sealed class HunterPlan
    {
        public HunterTechnique Technique { get; set; }
        public int ExpiresAtTick { get; set; }
        public int PeekUntilTick { get; set; } = -1;
        public int NextPeekTick { get; set; } = -1;
        public Vector2? LastPeekPosition { get; set; }
        public int AcquiredTick { get; set; }
        public Vector2? ManeuverTarget { get; set; }
        public int ManeuverUntilTick { get; set; }
        public int NextManeuverTick { get; set; }
        public bool WatchedByHider { get; set; }
        public int DollRushUntilTick { get; set; }
        public Guid? FocusActorId { get; set; }
        public Vector2? LastKnownTarget { get; set; }
        /// <summary>
        /// Like LastClueTick, LastSeenTick and LastHeardTick, this starts at int.MinValue / 2. That
        /// reads as no contact yet, and tick differences stay clear of overflow.
        /// </summary>
        public int LastContactTick { get; set; } = int.MinValue / 2;
        public int LastClueTick { get; set; } = int.MinValue / 2;
        public int LastProcessedIncidentTick { get; set; } = -1;
        public int LastSeenTick { get; set; } = int.MinValue / 2;
        public int LastHeardTick { get; set; } = int.MinValue / 2;
        /// <summary>
        /// -1 means the target's floor is not known.
        /// </summary>
        public int LastKnownFloor { get; set; } = -1;
        // A wall stair remembered with the target lets the search run a confirmed staircase before settling
        // on its cold floor's hide spots. Only a stair the trail committed to belongs here; mere visibility
        // through glass must never pull the hunter onto a stair.
        public (Vector2 Position, int Floor)? StairLead { get; set; }
        public HunterStimulus LastStimulus { get; set; }
        public float ContactConfidence { get; set; }
        public float Pressure { get; set; }
        public HunterClue? PendingClue { get; set; }
        public int InvestigationFloor { get; set; } = -1;
        public Vector2? InvestigationTarget { get; set; }
        public int InvestigationStartedTick { get; set; } = -1;
        public int InvestigationLastProgressTick { get; set; } = -1;
        public Vector2 InvestigationProgressPosition { get; set; }
        public int InvestigationProgressFloor { get; set; }
        /// <summary>
        /// Created empty and never reassigned. Each point can carry an optional hide spot id.
        /// </summary>
        public List<HunterSearchPoint> SearchPoints { get; } = [];
        public int SearchDwellUntilTick { get; set; } = -1;
        public int SearchDwellStartedTick { get; set; } = -1;
        public int SearchInspectionIssuedIndex { get; set; } = -1;
        public int PendingInspectionTick { get; set; } = -1;
        public TagLureContact? TagLureContact { get; set; }
        public Vector2 SearchOrigin { get; set; }
        public int SearchIndex { get; set; }
        public int RoomSearchSinceReset { get; set; }
        public int SearchUntilTick { get; set; } = -1;
        /// <summary>
        /// Maps a hide spot id to the clue tick it was checked for and the tick until which that check holds.
        /// </summary>
        public Dictionary<int, (int ObservedTick, int UntilTick)> ShelterRecheck { get; } = new();
    }
    /// <summary>
    /// HideSpotId stays null for a point that is not tied to a hide spot.
    /// </summary>
    private readonly record struct HunterSearchPoint(Vector2 Position, int? HideSpotId = null);
    private sealed partial class HunterPathState
    {
        /// <summary>
        /// Nullable, so a hunter can hold no path at all, which is different from holding an empty
        /// one.
        /// </summary>
        public List<int>? Path { get; set; }
        public int PathIndex { get; set; }
        public int ActiveStairId { get; set; }
        public Vector2 Destination { get; set; }
        public Vector2 RouteTarget { get; set; }
        public bool RouteUnavailable { get; set; }
        public int RetryRouteAtTick { get; set; }
        public int AvoidedStairId { get; set; }
        public int AvoidedStairUntilTick { get; set; }
        public Vector2 PlannedFrom { get; set; }
        public int PlannedFromFloor { get; set; }
        public Vector2 LastProgressPosition { get; set; }
        public int LastProgressFloor { get; set; }
        public float StuckTime { get; set; }
        public int RecoveryCount { get; set; }
        public Vector2 RecoveryOrigin { get; set; }
        public Vector2 RecoveryDirection { get; set; }
        /// <summary>
        /// The last tick RouteToward ran for this actor; -1 means no route was requested yet.
        /// </summary>
        public int RequestedRouteTick { get; set; } = -1;
        public int RecoveryUntilTick { get; set; } = -1;
        public int RecoverySuppressedUntilTick { get; set; } = -1;
        public int DestinationFloor { get; set; }
        public int StairDestinationFloor { get; set; }
        public int AvoidedStairFromFloor { get; set; }
        public int DoorRevision { get; set; }
        public Vector2? SearchTarget { get; set; }
        public int SearchTargetFloor { get; set; }
        public int? SearchTargetHideSpotId { get; set; }
        /// <summary>
        /// -1 marks that no search target expiry is set; the dwell ticks below use the same
        /// sentinel.
        /// </summary>
        public int SearchTargetExpiresAt { get; set; } = -1;
        public Vector2 SearchLookPoint { get; set; }
        public int SearchDwellStartedTick { get; set; } = -1;
        public int SearchDwellUntilTick { get; set; } = -1;
        /// <summary>
        /// Floor and position of the last searches, oldest first; SearchRooms keeps at most nine.
        /// </summary>
        public List<(int Floor, Vector2 Position)> RecentSearches { get; } = [];
        /// <summary>
        /// A plain counter with no upper bound in this code.
        /// </summary>
        public int RoomsSearchedOnFloor { get; set; }
        /// <summary>
        /// +1 patrols upward and -1 downward; SearchRooms only flips the sign at the top and bottom floors.
        /// </summary>
        public int PatrolFloorDirection { get; set; } = 1;
    }
}
