using System.Numerics;
using System.Runtime.CompilerServices;

namespace HorrorTag.Core;

/// <summary>
/// A blood stain on a floor, an ellipse turned by Rotation radians. Puddles are wet enough to
/// change footsteps; smears are only seen.
/// </summary>
public readonly record struct BloodStain(int Floor, Vector2 Position, Vector2 HalfExtents, float Rotation, float Pattern, bool IsPuddle)
{
    public bool Contains(Vector2 point)
    {
        var offset = point - Position;
        var (sin, cos) = MathF.SinCos(Rotation);
        var local = new Vector2(offset.X * cos + offset.Y * sin, offset.Y * cos - offset.X * sin) / HalfExtents;
        return local.LengthSquared() <= 1f;
    }
}

public static class BloodStainRules
{
    /// <summary>
    /// Stains are placed once per layout from its seed and dropped with it, so every peer sees the
    /// same stains for the same manor. Houses without a generated layout have none.
    /// </summary>
    static readonly ConditionalWeakTable<HouseLayout, BloodStain[]> Cache = [];

    public static IReadOnlyList<BloodStain> ForHouse(HouseState house) =>
        house.Layout is { } layout ? Cache.GetValue(layout, Place) : [];

    public static bool IsPuddleAt(HouseState house, int floor, Vector2 position)
    {
        foreach (var stain in ForHouse(house))
            if (stain.IsPuddle && stain.Floor == floor && stain.Contains(position)) return true;
        return false;
    }

    static BloodStain[] Place(HouseLayout layout)
    {
        // The salt keeps this stream apart from the other uses of the layout seed.
        var random = new DeterministicRandom(layout.Seed ^ 0x1B5D_2E47);
        var stains = new List<BloodStain>();
        for (var floor = 0; floor < layout.Floors; floor++)
        {
            // Galleries, stairwells and outdoor areas stay clean. Grim rooms are stained first,
            // the rest in seeded order, two or three rooms a floor.
            var rooms = layout.Rooms
                .Where(room => room.Floor == floor && room.Kind != MansionRoomKind.GuestLanding
                               && !OutbuildingRules.IsOutdoors(room) && room.Size.X >= 4f && room.Size.Y >= 4f)
                .OrderBy(room => room.Id)
                .Select(room => (Room: room, Order: random.NextUInt()))
                .ToArray()
                .OrderByDescending(entry => IsGrim(entry.Room.Kind))
                .ThenBy(entry => entry.Order)
                .Take(2 + random.Next(2))
                .Select(entry => entry.Room)
                .ToArray();
            foreach (var room in rooms)
            {
                bool puddle = IsGrim(room.Kind) || random.Next(3) == 0;
                var halfExtents = puddle
                    ? new Vector2(.6f + random.NextFloat() * .35f, .45f + random.NextFloat() * .25f)
                    : new Vector2(.8f + random.NextFloat() * .5f, .3f + random.NextFloat() * .15f);
                // The stain keeps 1.2 plus its longer half extent clear of the room's edges.
                var reach = Vector2.Max(Vector2.Zero, room.Size * .5f - new Vector2(1.2f + halfExtents.X));
                var position = room.Center + new Vector2((random.NextFloat() * 2f - 1f) * reach.X,
                    (random.NextFloat() * 2f - 1f) * reach.Y);
                stains.Add(new BloodStain(floor, position, halfExtents, random.NextFloat() * MathF.Tau,
                    random.Next(1000), puddle));
            }
        }
        return [.. stains];
    }

    static bool IsGrim(MansionRoomKind kind) =>
        kind is MansionRoomKind.AnatomyTheatre or MansionRoomKind.Ossuary or MansionRoomKind.RitualRoom;
}
