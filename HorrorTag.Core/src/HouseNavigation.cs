/*
 * Builds a waypoint graph over a house's floors and answers route queries between two standing
 * points, which may be on different floors. TryCreate takes its floors from doors and staircases.
 * It places waypoints at doorways, room centres and stair landings, and around walls, props and
 * shelters. It then links every same-floor pair whose straight segment clears that floor's
 * obstacle boxes, and joins the two landings of each stair with a fixed-cost link. Door delays are
 * not baked into the graph: each link keeps its crossed doors and recomputes their delay whenever
 * it is costed. ForHouse rebuilds a cached graph only when the layout object or the door, stair or
 * hiding-spot counts change. FindPath uses plain A* between nearest waypoints when there is no
 * layout; otherwise it runs a multi-source search costed from the exact start point to the exact
 * goal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace HorrorTag.Core;

public sealed class HouseNavigation
{
    /// <summary>
    /// StaircaseId is nonzero only on stair landing waypoints. Links between floors are created
    /// only between two waypoints that share the same nonzero id.
    /// </summary>
    public readonly record struct NavWaypoint(
        int Floor,
        Vector2 Position,
        int StaircaseId);

    /// <summary>
    /// Target indexes _waypoints. Doors holds the doors whose padded boxes the segment crosses, and
    /// is null when it crosses none.
    /// </summary>
    private readonly record struct NavLink(
        int Target,
        float Length,
        DoorState[]? Doors)
    {
        /// <summary>
        /// Adds each crossed door's current DoorDelay to the length. For example, a 4-unit link
        /// through a latched door costs 4 + 3.1 = 7.1. A sealed door makes the cost positive
        /// infinity, which both searches reject because infinity is never below a stored distance.
        /// </summary>
        public float Cost
        {
            get
            {
                float cost = Length;
                if (Doors is not null)
                    foreach (DoorState door in Doors)
                        cost += DoorDelay(door);

                return cost;
            }
        }
    }

    /// <summary>
    /// Flat cost of one stair link, whatever the stair's size. Both heuristics also charge it once
    /// per floor of difference.
    /// </summary>
    private const float StairTraversalCost = 5f;
    /// <summary>
    /// Tolerance for float comparisons in both searches, so that near-equal costs neither replace a
    /// stored distance nor break ties unpredictably.
    /// </summary>
    private const float Epsilon = 0.0001f;
    private readonly NavWaypoint[] _waypoints;
    private readonly NavLink[][] _links;
    private readonly HouseState _house;
    private readonly Dictionary<int, FloorRoutingGeometry> _floors;
    private readonly Dictionary<int, int[]> _waypointsByFloor;
    /// <summary>
    /// Last sampled delay per door id, used only to detect that some delay changed.
    /// </summary>
    private readonly Dictionary<int, float> _lastDoorCosts = [];
    /// <summary>
    /// Starts at int.MinValue so that the first call with any real tick takes a sample.
    /// </summary>
    private int _lastDoorSample = int.MinValue;

    /// <summary>
    /// Incremented once per sample in which at least one door's delay is new or differs from the
    /// previous sample.
    /// </summary>
    internal int DoorRevision { get; private set; }

    /// <summary>
    /// Samples at most once per tick. The first sample treats every door as changed, so
    /// DoorRevision becomes 1 if the house has any doors.
    /// </summary>
    internal void RefreshDoorCosts(int tick)
    {
        if (_lastDoorSample == tick) return;
        _lastDoorSample = tick;
        bool changed = false;
        foreach (DoorState door in _house.Doors.Values)
        {
            float delay = DoorDelay(door);
            if (!_lastDoorCosts.TryGetValue(door.Id, out float previous) ||
                previous != delay)
            {
                _lastDoorCosts[door.Id] = delay;
                changed = true;
            }
        }

        if (changed) DoorRevision++;
    }

    /// <summary>
    /// False for a floor with no geometry. Otherwise the segment must miss every obstacle box, and
    /// every door it crosses must have zero delay, meaning open or fallen.
    /// </summary>
    internal bool IsClearDirectRoute(int floor, Vector2 start, Vector2 target) =>
        _floors.TryGetValue(floor, out FloorRoutingGeometry? geometry) &&
        geometry.IsClearDirectRoute(start, target);

    /// <summary>
    /// _waypointsByFloor groups waypoint indices by floor in ascending index order. It supplies the
    /// departure and arrival sets for FindConnectedPath.
    /// </summary>
    private HouseNavigation(
        HouseState house,
        NavWaypoint[] waypoints,
        NavLink[][] links,
        Dictionary<int, FloorRoutingGeometry> floors)
    {
        _house = house;
        _waypoints = waypoints;
        _links = links;
        _floors = floors;
        _waypointsByFloor = Enumerable.Range(0, waypoints.Length)
            .GroupBy(index => waypoints[index].Floor)
            .ToDictionary(
                group => group.Key,
                group => group.ToArray());
    }

    /// <summary>
    /// Snapshot of the inputs a cached graph was built from. ForHouse compares it against the live
    /// house on every call.
    /// </summary>
    private sealed class CachedNavigation
    {
        public HouseLayout? Layout { get; set; }
        public int Doors { get; set; }
        public int Stairs { get; set; }
        public int Shelters { get; set; }
        public HouseNavigation? Navigation { get; set; }
    }

    /// <summary>
    /// Keyed by the house instance, so a cache entry lives only as long as its house does.
    /// </summary>
    private static readonly ConditionalWeakTable<HouseState, CachedNavigation> HouseGraphs = [];

    /// <summary>
    /// A house without a layout gets a freshly built graph on every call and is never cached. With
    /// a layout, the per-house lock lets concurrent callers share one rebuild. A null result from
    /// TryCreate is cached like any other result.
    /// </summary>
    internal static HouseNavigation? ForHouse(HouseState house)
    {
        if (house.Layout is null) return TryCreate(house);
        CachedNavigation cached = HouseGraphs.GetValue(house, _ => new CachedNavigation());
        lock (cached)
        {
            // Only changes to layout, placed doors, stairs or shelters invalidate
            // the cached graph.
            if (!ReferenceEquals(cached.Layout, house.Layout) ||
                cached.Doors != house.Doors.Count ||
                cached.Stairs != house.Staircases.Count ||
                cached.Shelters != house.HideSpots.Count)
            {
                cached.Navigation = TryCreate(house);
                cached.Layout = house.Layout;
                cached.Doors = house.Doors.Count;
                cached.Stairs = house.Staircases.Count;
                cached.Shelters = house.HideSpots.Count;
            }
            return cached.Navigation;
        }
    }

    /// <summary>
    /// Returns null when the house has neither doors nor staircases. A floor that has rooms but no
    /// door or stair gets no geometry and no waypoints. Linking tests every pair of waypoints, so
    /// build time grows with the square of the waypoint count.
    /// </summary>
    public static HouseNavigation? TryCreate(HouseState house)
    {
        ArgumentNullException.ThrowIfNull(house);
        if (house.Doors.Count == 0 && house.Staircases.Count == 0)
            return null;

        // Floors are visited in ascending order, which fixes the order in which waypoint indices
        // are assigned, floor by floor.
        SortedSet<int> floors = [];
        foreach (DoorState door in house.Doors.Values)
            floors.Add(door.Floor);
        foreach (StaircaseState stair in house.Staircases.Values)
        {
            floors.Add(stair.LowerFloor);
            floors.Add(stair.UpperFloor);
        }

        List<NavWaypoint> waypoints = [];
        var floorGeometries = new Dictionary<int, FloorRoutingGeometry>();
        foreach (int floor in floors)
        {
            var floorGeometry = new FloorRoutingGeometry(house, floor);
            floorGeometries.Add(floor, floorGeometry);

            if (house.Layout is not null)
            {
                // Adds three points per door: the doorway itself and one unit to each side across
                // the door. A horizontal door at (4,2) gives (4,2), (4,3) and (4,1). These points
                // are added without the obstacle check.
                foreach (DoorState door in floorGeometry.Doors)
                {
                    Vector2 inward = door.Orientation == DoorOrientation.Horizontal
                        ? Vector2.UnitY : Vector2.UnitX;
                    waypoints.Add(new NavWaypoint(floor, door.Position, 0));
                    waypoints.Add(new NavWaypoint(floor, door.Position + inward, 0));
                    waypoints.Add(new NavWaypoint(floor, door.Position - inward, 0));
                }
            }
            else
                foreach (Vector2 doorway in HouseGeometry.DoorwaysFor(house, floor))
                    waypoints.Add(new NavWaypoint(floor, doorway, 0));

            // Matches guest landings on this floor whose depth is at most 5 units.
            static bool AddsLeakPreventionRoute(MansionRoom room, int floor) =>
                room.Floor == floor
                && room.Kind == MansionRoomKind.GuestLanding
                && room.Size.Y <= 5f;

            // Skips room centres within about 0.32 units of a stair on this floor. With a layout,
            // that point lies inside the stair's obstacle box.
            foreach (MansionRoom room in HouseGeometry.RoomsFor(house))
            {
                if (room.Floor != floor
                    || house.Staircases.Values.Any(
                           stair => stair.Connects(floor)
                               && Vector2.DistanceSquared(stair.Position,
                                   room.Center) < 0.1f))
                {
                    continue;
                }

                waypoints.Add(new NavWaypoint(floor, room.Center, 0));
            }

            // Proposes the four corners of the box grown by 0.6 on each axis. Since 0.6 exceeds
            // the 0.38 inflation of obstacle boxes, each corner falls outside that object's own
            // routing box. A wall at (0,0) with half extents (2,0.1) yields (±2.6, ±0.7). Each
            // corner is kept only if AddSafeArchitecturalWaypoint accepts it.
            void AddWallAroundWaypoint(
                Vector2 center,
                Vector2 half)
            {
                half += new Vector2(0.6f);
                for (int wx = -1; wx <= 1; wx += 2)
                for (int wy = -1; wy <= 1; wy += 2)
                    AddSafeArchitecturalWaypoint(
                        house, floor, waypoints,
                        floorGeometries[floor],
                        center + new Vector2(wx * half.X, wy * half.Y));
            }

            if (house.Layout is not null)
            {
                MansionRoom[] rooms = [.. house.Layout.Rooms.Where(room =>
                    AddsLeakPreventionRoute(room, floor))];
                MansionRoom? woods = HuntingLodgeCaseRules.Woods(house);
                // A wall gets corner waypoints if its centre lies inside a small guest landing, if
                // it is a blind wall of the woods room, or, in the Outbuildings style, if it
                // stands in a Yard room.
                foreach (HouseWall wall in house.Layout.Walls.Where(w => w.Floor == floor))
                    if (rooms.Any(room => room.Contains(wall.Center, -0.01f))
                        || (woods is not null
                            && HuntingLodgeCaseRules.IsBlindWall(wall, woods))
                        || (house.Style == HouseStyle.Outbuildings
                            && HouseGeometry.FindRoom(house, floor, wall.Center)
                              is { Kind: MansionRoomKind.Yard }))
                        AddWallAroundWaypoint(wall.Center, wall.HalfExtents);

                // Indoor rooms in Outbuildings houses are padded by 0.28 here on top of the
                // helper's 0.6, so corners sit 0.88 beyond the room edges.
                if (house.Style == HouseStyle.Outbuildings)
                    foreach (MansionRoom opening in house.Layout.Rooms.Where(
                        room => room.Floor == floor && !OutbuildingRules.IsOutdoors(room)))
                        AddWallAroundWaypoint(
                            opening.Center, opening.Size / 2f + new Vector2(0.28f));

                foreach (HideSpotState shelter in house.HideSpots.Values.Where(
                    shelter => shelter.Floor == floor))
                    AddSafeArchitecturalWaypoint(
                        house, floor, waypoints, floorGeometries[floor],
                        shelter.InteractionPosition);
                foreach (HouseProp prop in house.Layout.Props.Where(prop => prop.Floor == floor))
                    AddWallAroundWaypoint(prop.Position, prop.HalfExtents);
                foreach (HideSpotState shelter in house.HideSpots.Values.Where(
                    shelter => shelter.Floor == floor))
                    AddWallAroundWaypoint(
                        shelter.Position, shelter.FootprintHalfExtents);
            }

            // Each connected floor gets one landing waypoint carrying the stair id; this shared id
            // is what creates the stair link below. Without a layout, the landing is the stair's
            // own position.
            foreach (StaircaseState stair in house.Staircases.Values)
            {
                if (!stair.Connects(floor)) continue;

                Vector2 landing = house.Layout is null
                    ? stair.Position : stair.Landing(floor, 3.3f);
                waypoints.Add(new NavWaypoint(
                    floor, landing, stair.Id));
                // Four extra points at local offsets (±2.1, ±3.3) around the stair. They carry id
                // 0, so they link only within their floor.
                if (house.Layout is not null)
                    foreach (float landingX in new[] { -2.1f, 2.1f })
                    foreach (float landingY in new[] { -3.3f, 3.3f })
                        AddSafeArchitecturalWaypoint(
                            house, floor, waypoints,
                            floorGeometries[floor],
                            stair.ToWorld(new Vector2(landingX, landingY)));
            }
        }

        var links = new List<NavLink>[waypoints.Count];
        for (int index = 0; index < links.Length; index++)
            links[index] = [];

        // Waypoints on different floors link only through a matching landing pair, in both
        // directions and at StairTraversalCost. Same-floor pairs link whenever the segment is
        // walkable, whatever their stair ids.
        for (int first = 0; first < waypoints.Count; first++)
            for (int second = first + 1; second < waypoints.Count; second++)
            {
                NavWaypoint a = waypoints[first];
                NavWaypoint b = waypoints[second];
                float length;
                DoorState[]? crossedDoors = null;
                if (a.Floor != b.Floor)
                {
                    if (a.StaircaseId == 0 ||
                        a.StaircaseId != b.StaircaseId) continue;
                    links[first].Add(new NavLink(second, StairTraversalCost, null));
                    links[second].Add(new NavLink(first, StairTraversalCost, null));
                    continue;
                }

                FloorRoutingGeometry floorGeometry = floorGeometries[a.Floor];
                // Only obstacles remove a link. Doors merely add cost, so a door opening or
                // becoming sealed changes routes without a rebuild.
                if (!floorGeometry.IsArchitecturallyWalkable(a.Position, b.Position))
                    continue;
                length = Vector2.Distance(a.Position, b.Position);
                // The same crossed-door array is shared by both directions of the link.
                crossedDoors = floorGeometry.CrossedDoors(
                    a.Position, b.Position);
                links[first].Add(new NavLink(second, length, crossedDoors));
                links[second].Add(new NavLink(first, length, crossedDoors));
            }

        return new HouseNavigation(
            house,
            [.. waypoints], links.Select(node => node.ToArray()).ToArray(),
            floorGeometries);
    }

    /// <summary>
    /// Ids are the indices returned by FindPath. An id outside the waypoint range throws.
    /// </summary>
    public NavWaypoint GetWaypoint(int id) => _waypoints[id];

    /// <summary>
    /// Searches with no staircase avoided.
    /// </summary>
    public List<int>? FindPath(Vector2 from, int fromFloor, Vector2 to, int toFloor) =>
        FindPath(from, fromFloor, to, toFloor, avoidedStair: 0, avoidedFromFloor: -1);

    /// <summary>
    /// With a layout, both endpoints are first moved to standable points and routed by
    /// FindConnectedPath. Otherwise, A* runs between the waypoints nearest each endpoint. It
    /// returns waypoint indices from start to goal, a single index when both are the same waypoint,
    /// and null when either floor has no waypoints or the goal is unreachable.
    /// </summary>
    internal List<int>? FindPath(
        Vector2 from,
        int fromFloor,
        Vector2 to,
        int toFloor,
        int avoidedStair,
        int avoidedFromFloor)
    {
        if (_house.Layout is not null)
            return FindConnectedPath(
                ResolveStandingDestination(_house, fromFloor, from), fromFloor,
                ResolveStandingDestination(_house, toFloor, to), toFloor,
                avoidedStair, avoidedFromFloor);

        int start = NearestWaypoint(from, fromFloor);
        int goal = NearestWaypoint(to, toFloor);
        if (start < 0 || goal < 0)
            return null;
        if (start == goal)
            return [goal];

        // Unvisited scores are float.MaxValue. A cameFrom value of -1 marks the start, where
        // Reconstruct stops.
        float[] gScore = new float[_waypoints.Length];
        float[] fScore = new float[_waypoints.Length];
        int[] cameFrom = new int[_waypoints.Length];
        bool[] closed = new bool[_waypoints.Length];
        for (int index = 0; index < gScore.Length; index++)
        {
            gScore[index] = float.MaxValue;
            fScore[index] = float.MaxValue;
            cameFrom[index] = -1;
        }

        gScore[start] = 0f;
        fScore[start] = Heuristic(start, goal);
        var open = new List<int> { start };
        // The open list is scanned linearly on each pop. It takes the lowest fScore, and among
        // scores within Epsilon of each other, the lowest waypoint index, so equal-cost routes
        // resolve the same way every time.
        while (open.Count > 0)
        {
            int bestIndex = 0;
            for (int index = 1; index < open.Count; index++)
                if (fScore[open[index]] < fScore[open[bestIndex]] - Epsilon ||
                    (MathF.Abs(fScore[open[index]] - fScore[open[bestIndex]]) <= Epsilon &&
                        open[index] < open[bestIndex]))
                {
                    bestIndex = index;
                }

            int current = open[bestIndex];
            open.RemoveAt(bestIndex);
            // The goal is accepted when it is popped, not when it is first reached, so a cheaper
            // route found later can still replace its parent.
            if (current == goal)
                return Reconstruct(cameFrom, goal);
            if (closed[current]) continue;
            closed[current] = true;

            foreach (NavLink link in _links[current])
            {
                int neighbor = link.Target;
                if (closed[neighbor])
                    continue;

                // Infinite door costs fail this comparison and never enter the open list.
                float tentative = gScore[current] + link.Cost;
                if (tentative >= gScore[neighbor] - Epsilon)
                    continue;

                cameFrom[neighbor] = current;
                gScore[neighbor] = tentative;
                fScore[neighbor] = tentative + Heuristic(neighbor, goal);
                // An improved node keeps a single entry; selection reads its updated fScore
                // directly.
                if (!open.Contains(neighbor))
                    open.Add(neighbor);
            }
        }

        return null;
    }

    /// <summary>
    /// First, any point within a stair's landing area returns that stair's landing. An unblocked
    /// point is returned unchanged. Otherwise, 8 rings of 12 directions, 30° apart and 0.45 units
    /// per ring, are tried nearest ring first, starting from +X. For example, ring 2, step 3 is
    /// point + (0, 0.9). A candidate must stay 0.38 inside the same room and inside the layout
    /// bounds. If none of the 96 candidates is standable, the original point is returned.
    /// </summary>
    internal static Vector2 ResolveStandingDestination(
        HouseState house, int floor, Vector2 point)
    {
        // A point anywhere on a stair landing resolves to that stair's landing
        // rather than to the next obstacle-free floor cell.
        foreach (StaircaseState stair in house.Staircases.Values)
            if (stair.Connects(floor) && stair.Contains(point, 1.8f, 2.8f))
                return stair.Landing(floor, 3.3f);
        if (!HidingRules.IsPositionBlocked(house, floor, point))
            return point;

        // Target a standable cell, not an obstacle's own center. Search outward
        // in rings of twelve directions.
        MansionRoom? room = HouseGeometry.FindRoom(house, floor, point);
        const float cell = 0.45f;
        for (int ring = 1; ring <= 8; ring++)
        for (int step = 0; step < 12; step++)
        {
            float angle = step * (MathF.PI / 6f);
            Vector2 candidate = point +
                new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (ring * cell);
            if (room is not null && !room.Contains(candidate, -0.38f)) continue;
            if (house.Layout is { } layout &&
                (MathF.Abs(candidate.X) >= layout.Width * 0.5f - 0.38f ||
                 MathF.Abs(candidate.Y) >= layout.Depth * 0.5f - 0.38f))
                continue;
            if (HouseGeometry.HasWalkableSegment(house, floor, candidate, candidate))
                return candidate;
        }

        return point;
    }

    /// <summary>
    /// Returns null if either floor lacks geometry or waypoints. Each departure waypoint reachable
    /// directly from 'from' is seeded with its exact direct cost, door delays included. Each
    /// arrival waypoint reachable directly to 'to' gets its exact finishing cost; all others stay
    /// at infinity and can never be the best result. The returned path runs from a seeded departure
    /// to the arrival with the lowest total, and contains neither endpoint.
    /// </summary>
    private List<int>? FindConnectedPath(
        Vector2 from,
        int fromFloor,
        Vector2 to,
        int toFloor,
        int avoidedStair,
        int avoidedFromFloor)
    {
        if (!_floors.TryGetValue(fromFloor, out var origin) ||
            !_floors.TryGetValue(toFloor, out var destination) ||
            !_waypointsByFloor.TryGetValue(fromFloor, out int[]? departures) ||
            !_waypointsByFloor.TryGetValue(toFloor, out int[]? arrivals))
            return null;

        // ArrayPool buffers persist across calls, so every slot in use is
        // cleared here instead of depending on a fresh allocation being zero.
        int nodeCount = _waypoints.Length;
        float[] bestDistance = System.Buffers.ArrayPool<float>.Shared.Rent(nodeCount);
        int[] previous = System.Buffers.ArrayPool<int>.Shared.Rent(nodeCount);
        float[] remainingEstimate = System.Buffers.ArrayPool<float>.Shared.Rent(nodeCount);
        try
        {
            // Priorities are (estimate, index) tuples, so ties in the estimate go to the lower
            // waypoint index.
            var open = new PriorityQueue<int, (float Value, int Identity)>(departures.Length);
            // Rented arrays may be longer than nodeCount, so only the first nodeCount slots are
            // reset and used.
            Array.Fill(bestDistance, float.PositiveInfinity, 0, nodeCount);
            Array.Fill(previous, -1, 0, nodeCount);
            Array.Fill(remainingEstimate, float.PositiveInfinity, 0, nodeCount);

            foreach (int node in departures)
            {
                NavWaypoint waypoint = _waypoints[node];
                float? cost = origin.Cost(from, waypoint.Position);
                if (cost is null) continue;
                bestDistance[node] = cost.Value;
                open.Enqueue(node, (
                    cost.Value + EstimatedCost(waypoint, to, toFloor),
                    node));
            }
            foreach (int node in arrivals)
            {
                float? cost = destination.Cost(_waypoints[node].Position, to);
                if (cost is not null) remainingEstimate[node] = cost.Value;
            }
            int best = -1;
            float bestTotal = float.PositiveInfinity;
            while (open.TryDequeue(out int current, out var queuedEstimate))
            {
                // The waypoint's Euclidean estimate is admissible; no frontier node
                // can undercut the best destination already established.
                if (queuedEstimate.Value >= bestTotal)
                    break;

                float distance = bestDistance[current];
                // Entries are never removed when a node improves. An entry whose queued value
                // exceeds the node's current distance plus estimate is stale and skipped.
                if (queuedEstimate.Value > distance +
                    EstimatedCost(_waypoints[current], to, toFloor) + Epsilon) continue;
                // Stored parent distances are raw; heuristic estimates never enter.
                if (distance + remainingEstimate[current] < bestTotal)
                {
                    best = current;
                    bestTotal = distance + remainingEstimate[current];
                }
                foreach (NavLink link in _links[current])
                {
                    int neighbor = link.Target;
                    NavWaypoint currentWaypoint = _waypoints[current];
                    // Only the avoided staircase's stored departure floor is
                    // restricted, so its other approach remains available.
                    if (avoidedStair != 0 &&
                        currentWaypoint.StaircaseId == avoidedStair &&
                        currentWaypoint.Floor == avoidedFromFloor &&
                        _waypoints[neighbor].Floor != currentWaypoint.Floor)
                        continue;
                    float tentative = distance + link.Cost;
                    if (tentative >= bestDistance[neighbor] - Epsilon)
                        continue;

                    previous[neighbor] = current;
                    bestDistance[neighbor] = tentative;
                    open.Enqueue(neighbor, (
                        tentative + EstimatedCost(
                            _waypoints[neighbor], to, toFloor), neighbor));
                }
            }

            // Seeds keep previous at -1, so reconstruction stops at the departure waypoint.
            return best >= 0 ? Reconstruct(previous, best) : null;
        }
        finally
        {
            // The buffers go back to the pool uncleared, which is why every call refills them.
            System.Buffers.ArrayPool<float>.Shared.Return(bestDistance);
            System.Buffers.ArrayPool<int>.Shared.Return(previous);
            System.Buffers.ArrayPool<float>.Shared.Return(remainingEstimate);
        }
    }

    /// <summary>
    /// Straight-line distance plus StairTraversalCost per floor of difference. From (0,0) on floor
    /// 0 to (3,4) on floor 1 this gives 5 + 5 = 10.
    /// </summary>
    private float Heuristic(int a, int b)
    {
        Vector2 horizontal = _waypoints[a].Position - _waypoints[b].Position;
        float floorCost = MathF.Abs(_waypoints[a].Floor - _waypoints[b].Floor) *
            StairTraversalCost;
        return horizontal.Length() + floorCost;
    }

    /// <summary>
    /// For a node 10 units away and one floor off, the result is max(7.58, 5) = 7.58.
    /// </summary>
    private static float EstimatedCost(
        NavWaypoint node, Vector2 destination, int destinationFloor)
    {
        // Scaled below the straight-line distance so this remains a lower bound
        // once stair and opening costs are added.
        return MathF.Max(
            Vector2.Distance(node.Position, destination) * 0.75757575f,
            MathF.Abs(node.Floor - destinationFloor) * StairTraversalCost);
    }

    /// <summary>
    /// Prefers the closest waypoint on the floor that has a walkable segment to the position,
    /// testing walkability only for candidates closer than the current best. If none qualifies, it
    /// falls back to the closest waypoint on that floor regardless of walkability. Returns -1 when
    /// the floor has no waypoints.
    /// </summary>
    private int NearestWaypoint(Vector2 position, int floor)
    {
        int best = -1;
        float bestDistance = float.MaxValue;
        for (int index = 0; index < _waypoints.Length; index++)
        {
            NavWaypoint waypoint = _waypoints[index];
            if (waypoint.Floor != floor) continue;
            float distance = Vector2.DistanceSquared(position, waypoint.Position);
            if (distance < bestDistance &&
                HouseGeometry.HasWalkableSegment(
                    _house, floor, position, waypoint.Position))
            {
                best = index;
                bestDistance = distance;
            }
        }

        if (best >= 0) return best;

        // No exact connected lane exists: expose the nearest route rather than none.
        for (int index = 0; index < _waypoints.Length; index++)
        {
            NavWaypoint waypoint = _waypoints[index];
            if (waypoint.Floor != floor) continue;
            float distance = Vector2.DistanceSquared(position, waypoint.Position);
            if (distance < bestDistance)
            {
                best = index;
                bestDistance = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// Follows parent links back to the -1 root, then reverses them. With cameFrom[7]=4,
    /// cameFrom[4]=2 and cameFrom[2]=-1, it returns [2, 4, 7].
    /// </summary>
    private List<int> Reconstruct(int[] cameFrom, int goal)
    {
        var path = new List<int> { goal };
        int current = goal;
        while (cameFrom[current] >= 0)
        {
            current = cameFrom[current];
            path.Add(current);
        }

        path.Reverse();
        return path;
    }

    // Obstacle and door boxes for one floor, built once per navigation graph.
    private sealed class FloorRoutingGeometry
    {
        /// <summary>
        /// Null when the house has no layout; walkability then falls back to
        /// HouseGeometry.HasLineOfSight.
        /// </summary>
        private readonly RouteBox[]? _obstacles;
        /// <summary>
        /// Parallel by index to Doors, and inflated by the same 0.38 radius as the other obstacles.
        /// </summary>
        private readonly RouteBox[] _doorBoxes;

        /// <summary>
        /// Doors are ordered by Id, so door waypoints and door indices are stable. Walls, passages,
        /// shelters and props are grown by 0.38 on each side. Stair boxes use the standing extents
        /// without that radius, with the axes swapped for rotated stairs.
        /// </summary>
        public FloorRoutingGeometry(HouseState house, int floor)
        {
            Doors = [.. house.Doors.Values.Where(door => door.Floor == floor)
                .OrderBy(door => door.Id)];
            const float radius = 0.38f;
            var doorRadius = new Vector2(radius);
            _doorBoxes = [.. Doors.Select(
                door => new RouteBox(door.Position,
                    HouseGeometry.SealedDoorHalfExtents(door) + doorRadius))];
            if (house.Layout is not { } layout) return;

            var boxes = new List<RouteBox>();
            foreach (HouseWall wall in layout.Walls)
                if (wall.Floor == floor)
                    boxes.Add(new RouteBox(wall.Center, wall.HalfExtents + doorRadius));

            foreach (ServicePassage passage in layout.ServicePassages)
                if (passage.Floor == floor)
                    boxes.Add(new RouteBox(
                        passage.Position, passage.HalfExtents + doorRadius));

            foreach (StaircaseState stair in house.Staircases.Values)
            {
                if (!stair.Connects(floor)) continue;
                Vector2 extent = HouseGeometry.StandingStairHalfExtents;
                if (stair.IsRotated) extent = new Vector2(extent.Y, extent.X);
                boxes.Add(new RouteBox(stair.Position, extent));
            }

            // A placed hiding shelter is furniture, not merely a destination: a patrol
            // cannot walk through it, and its footprint can therefore split or
            // remove a direct lane.
            foreach (HideSpotState shelter in house.HideSpots.Values)
                if (shelter.Floor == floor)
                    boxes.Add(new RouteBox(
                        shelter.Position,
                        shelter.FootprintHalfExtents + doorRadius));

            foreach (HouseProp prop in layout.Props)
                if (prop.Floor == floor)
                    boxes.Add(new RouteBox(prop.Position, prop.HalfExtents + doorRadius));

            _obstacles = [.. boxes];
        }

        public DoorState[] Doors { get; }

        /// <summary>
        /// Doors are not obstacles here. With start equal to target, the test reduces to asking
        /// whether the point lies inside any obstacle box.
        /// </summary>
        public bool IsArchitecturallyWalkable(Vector2 start, Vector2 target)
        {
            if (_obstacles is null)
                return HouseGeometry.HasLineOfSight(start, target);

            Vector2 min = Vector2.Min(start, target);
            Vector2 max = Vector2.Max(start, target);
            foreach (RouteBox obstacle in _obstacles)
                if (obstacle.Intersects(start, target, min, max))
                    return false;

            return true;
        }

        /// <summary>
        /// Returns null rather than an empty array when no door is crossed, so links without doors
        /// carry no array.
        /// </summary>
        public DoorState[]? CrossedDoors(Vector2 start, Vector2 target)
        {
            Vector2 min = Vector2.Min(start, target);
            Vector2 max = Vector2.Max(start, target);
            List<DoorState>? crossed = null;
            for (int index = 0; index < Doors.Length; index++)
            {
                if (!_doorBoxes[index].Intersects(start, target, min, max))
                    continue;

                (crossed ??= []).Add(Doors[index]);
            }

            return crossed?.ToArray();
        }

        /// <summary>
        /// Sums the delays of crossed doors, skipping zero-delay doors before the geometric test.
        /// It stops early once a sealed door makes the total infinite.
        /// </summary>
        private float CrossingDelay(Vector2 start, Vector2 target)
        {
            Vector2 min = Vector2.Min(start, target);
            Vector2 max = Vector2.Max(start, target);
            float delay = 0f;
            for (int index = 0; index < Doors.Length; index++)
            {
                float p = DoorDelay(Doors[index]);
                if (p == 0f ||
                    !_doorBoxes[index].Intersects(start, target, min, max))
                    continue;

                delay += p;
                if (float.IsPositiveInfinity(delay)) break;
            }

            return delay;
        }

        public bool IsClearDirectRoute(Vector2 start, Vector2 target) =>
            IsArchitecturallyWalkable(start, target) && CrossingDelay(start, target) == 0f;

        /// <summary>
        /// Returns null when an obstacle blocks the segment or a crossed door is impassable.
        /// Otherwise it is length plus door delay; 3 units through a plain closed door gives 4.8.
        /// </summary>
        public float? Cost(Vector2 start, Vector2 target)
        {
            if (!IsArchitecturallyWalkable(start, target))
                return null;

            float delay = CrossingDelay(start, target);
            return float.IsPositiveInfinity(delay)
                ? null : delay + Vector2.Distance(start, target);
        }
    }

    /// <summary>
    /// Axis-aligned box. The corners are precomputed for the quick reject, and center and half are
    /// kept for the exact segment test.
    /// </summary>
    private readonly struct RouteBox(Vector2 center, Vector2 half)
    {
        private readonly Vector2 _min = center - half;
        private readonly Vector2 _max = center + half;

        public bool Intersects(
            Vector2 start, Vector2 target, Vector2 minimum, Vector2 maximum)
        {
            // Reject by bounding boxes before paying for the exact segment test.
            return minimum.X <= _max.X && maximum.X >= _min.X &&
                minimum.Y <= _max.Y && maximum.Y >= _min.Y &&
                HouseGeometry.CrossesBox(start, target, center, half);
        }
    }

    /// <summary>
    /// The order of checks matters. Sealed or haunt-sealed doors are impassable. Open or fallen
    /// doors cost nothing, even if they are also locked. Otherwise a latched door costs 3.1, a
    /// barricaded one 7.5, a locked one 5, and a plain closed one 1.8.
    /// </summary>
    private static float DoorDelay(DoorState door) =>
        door.IsSealed || HauntSealRules.IsActive(door) ? float.PositiveInfinity
        : door.HasFallen || door.IsOpen ? 0f
        : DeadboltRules.IsLatched(door) ? 3.1f
        : door.IsBarricaded ? 7.5f
        : door.IsLocked ? 5f : 1.8f;

    /// <summary>
    /// Drops the point when there is no layout, when it lies within 0.38 of the layout's outer
    /// edge, or when it sits inside any obstacle box. Accepted points carry stair id 0.
    /// </summary>
    private static void AddSafeArchitecturalWaypoint(
        HouseState house,
        int floor,
        List<NavWaypoint> waypoints,
        FloorRoutingGeometry geometry,
        Vector2 position)
    {
        // Waypoints are standing points, not wall samples. A coincident segment
        // nevertheless proves the centre is inside a wall and can invent or forbid paths.
        HouseLayout? layout = house.Layout;
        if (layout is null ||
            MathF.Abs(position.X) >= layout.Width * 0.5f - 0.38f ||
            MathF.Abs(position.Y) >= layout.Depth * 0.5f - 0.38f ||
            !geometry.IsArchitecturallyWalkable(position, position))
            return;

        waypoints.Add(new NavWaypoint(floor, position, 0));
    }
}
