/*
 * Derives circular movement hazards from a house layout's rooms and answers which hazard covers a
 * point on a floor. ForHouse and At share a cache keyed by layout, so the first call for a layout
 * builds one Routes object that holds both a flat list and a per-floor index, and later calls
 * reuse it. MovementScale uses At to slow an actor standing in deep water. Name and CrossingCue
 * turn a hazard into display text.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace HorrorTag.Core;

public readonly record struct RoomRouteRisk(int RoomId, int Floor, RoomRouteHazard Hazard, Vector2 Position, float Radius, ServicePassage? Bypass)
{
    /// <summary>
    /// Compares squared distances to avoid a square root, and a point exactly on the rim counts as
    /// inside.
    /// </summary>
    public bool Contains(Vector2 point) => Vector2.DistanceSquared(Position, point) <= Radius * Radius;
}

public static class RoomRouteRules
{
    /// <summary>
    /// The table holds its key weakly, so each layout instance gets its own routes, and an entry
    /// lasts only as long as its layout does.
    /// </summary>
    static readonly ConditionalWeakTable<HouseLayout, Routes> Cache = [];

    public static IReadOnlyList<RoomRouteRisk> ForHouse(HouseState house) =>
        house.Layout is { } layout ? Cache.GetValue(layout, key => new(key)).All : [];

    public static RoomRouteRisk? At(HouseState house, int floor, Vector2 point)
    {
        if (house.Layout is not { } layout || floor < 0 || floor >= layout.Floors) return null;
        // Returns the first containing risk in build order, so where circles overlap, the earlier
        // room wins. The bounds check above keeps the floor within the Floors index.
        foreach (var risk in Cache.GetValue(layout, key => new(key)).Floors[floor])
            if (risk.Contains(point)) return risk;
        return null;
    }

    /// <summary>
    /// Any hazard without its own arm, DeepWater included, falls through to "Deep water".
    /// </summary>
    public static string Name(RoomRouteHazard hazard) => hazard switch
    {
        RoomRouteHazard.LoosePans => "Loose pans",
        RoomRouteHazard.GarageChain => "Loose chain",
        RoomRouteHazard.SteamJet => "Leaking steam",
        _ => "Deep water",
    };

    public static string CrossingCue(RoomRouteHazard hazard) => hazard switch
    {
        RoomRouteHazard.LoosePans => "Loose pans crash across the kitchen.",
        RoomRouteHazard.GarageChain => "A loose garage chain rattles.",
        RoomRouteHazard.SteamJet => "Steam spits across the washroom.",
        _ => "Water splashes across the flooded passage.",
    };

    static RoomRouteRisk[] BuildRoutes(HouseLayout layout)
    {
        var risks = new List<RoomRouteRisk>();
        foreach (var room in layout.Rooms)
        {
            // Rooms with no mapped hazard get no risk, and neither do rooms under 4.25 on either
            // axis.
            if (HazardIn(room.Kind) is not { } hazard || room.Size.X < 4.25f || room.Size.Y < 4.25f) continue;
            // unchecked lets the products wrap on overflow, and only the low three bits are used
            // below.
            var salt = unchecked(layout.Seed * 48271 ^ room.Id * 69621);
            var radius = hazard == RoomRouteHazard.DeepWater ? 1.38f : 0.94f;
            // salt & 7 ranges from 0 to 7, so x shifts from -0.56 to 0.56 (for example, 7 gives
            // 3.5 * 0.16 = 0.56). y shifts by 0.62: up when Center.Y is negative, and down
            // otherwise, including at zero.
            var position = room.Center + new Vector2(((salt & 7) - 3.5f) * .16f, (room.Center.Y < 0 ? 1 : -1) * .62f);
            // The bypass is the lowest-Id passage on the room's floor that has either side
            // (position plus or minus normal) inside the room, or null if there is none.
            var bypass = layout.GeometryOn(room.Floor).Passages.OrderBy(passage => passage.Id)
                .Where(passage => room.Contains(passage.Position + passage.Normal, 0f) || room.Contains(passage.Position - passage.Normal, 0f))
                .Select(passage => (ServicePassage?)passage).FirstOrDefault();
            risks.Add(new(room.Id, room.Floor, hazard, position, radius, bypass));
        }

        return [.. risks];
    }

    internal static RoomRouteHazard? HazardIn(MansionRoomKind kind) => kind switch
    {
        MansionRoomKind.Kitchen => RoomRouteHazard.LoosePans,
        MansionRoomKind.Garage => RoomRouteHazard.GarageChain,
        MansionRoomKind.Bathroom or MansionRoomKind.PowderRoom => RoomRouteHazard.SteamJet,
        MansionRoomKind.FloodedCellar => RoomRouteHazard.DeepWater,
        _ => null,
    };

    internal static float MovementScale(HouseState house, ActorState actor, bool crouching) =>
        !crouching && actor.VerticalPosition <= .18f && !actor.IsInFallSequence && At(house, actor.Floor, actor.Position) is { Hazard: RoomRouteHazard.DeepWater } ? .72f : 1;

    sealed class Routes
    {
        public Routes(HouseLayout layout)
        {
            All = BuildRoutes(layout);
            // Holds one array per floor index from 0 to Floors - 1. A risk on a floor outside that
            // range appears only in All.
            Floors = Enumerable.Range(0, layout.Floors).Select(floor => All.Where(risk => risk.Floor == floor).ToArray()).ToArray();
        }
        public RoomRouteRisk[] All { get; }
        public RoomRouteRisk[][] Floors { get; }
    }
}
