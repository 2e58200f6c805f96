/*
 * Pairs a required, init-only waypoint list with a settable integer NextIndex.
 */
namespace HorrorTag.Core;

public sealed partial class GameSimulation
{
    private sealed class DollRoute
    {
        public required IReadOnlyList<HouseNavigation.NavWaypoint> Waypoints { get; init; }
        public int NextIndex { get; set; }
    }
}
