/*
 * Works out how a spot in a house sounds and how sound travels between two spots. SurfaceAt picks
 * a footstep surface through an ordered chain of checks, and FootstepFor turns that surface, a
 * seed and a gait into pitch, volume and stride length. RoomAt gives room acoustic values from
 * room kind and floor area, with fixed values for open air and for no room. Propagation gathers
 * the doors crossed on a shared floor, adds distance and loss penalties for floor gaps, blocked
 * sight and doors, and takes the lowest of several cutoff caps before applying the audible range.
 */
using System;
using System.Numerics;

namespace HorrorTag.Core;

public static class AcousticRules
{
    /// <summary>
    /// Cap for a single ajar door on the path; with more ajar doors it is divided by the square
    /// root of their count.
    /// </summary>
    public const float AjarDoorCutoffHz = 4400f;

    /// <summary>
    /// Starting cutoff, kept when no penalty below lowers it.
    /// </summary>
    private const float OpenAirCutoffHz = 18000f;

    public static AcousticSurface SurfaceAt(HouseState house, int floor, Vector2 position)
    {
        // The first check that matches wins, so stairs beat water, water beats blood, and so on
        // down to the wood default.
        if (StairContactRules.FindFlight(house, floor, position) is not null) return AcousticSurface.Stairs;
        var room = HouseGeometry.FindRoom(house, floor, position);
        // Water needs the house not drained and a known room, since the patch is centred on that
        // room.
        if (!house.WaterDrained && room is not null && IsInWater(house.Style, room, position)) return AcousticSurface.Water;
        if (BloodStainRules.IsPuddleAt(house, floor, position)) return AcousticSurface.Blood;
        if (IsDebris(house, floor, position, room)) return AcousticSurface.Debris;
        if (HouseGeometry.IsOpenAir(house, floor, room)) return house.Style switch
        {
            HouseStyle.RailDepot => AcousticSurface.Gravel,
            HouseStyle.Observatory => AcousticSurface.Concrete,
            _ => AcousticSurface.Grass,
        };
        // A RailDepot gives concrete in every indoor spot not matched above, so its rooms never
        // reach the tile or carpet checks.
        if (house.Style == HouseStyle.RailDepot || room?.Kind == MansionRoomKind.Garage) return AcousticSurface.Concrete;
        // Besides the listed kinds, tile covers the grand foyer and every Asylum room, but only
        // when house.Layout is set.
        if (room?.Kind is MansionRoomKind.Kitchen or MansionRoomKind.Bathroom or MansionRoomKind.PowderRoom
            or MansionRoomKind.Laundry or MansionRoomKind.Ossuary or MansionRoomKind.AnatomyTheatre
            or MansionRoomKind.BoilerRoom
            or MansionRoomKind.Darkroom or MansionRoomKind.DomeGallery
            || (house.Layout is not null && (room?.Kind == MansionRoomKind.GrandFoyer || house.Style == HouseStyle.Asylum)))
            return AcousticSurface.Tile;
        if (room is not null && IsCarpet(house, room, position)) return AcousticSurface.Carpet;
        return AcousticSurface.Wood;
    }

    /// <summary>
    /// A zero result means the room has no water. Flooded cellar example: a 10 by 8 room gives
    /// max((2, 1.6), (4.4, 3.4)) = (4.4, 3.4), then the (6, 4) cap leaves (4.4, 3.4).
    /// </summary>
    public static Vector2 WaterPatchHalfExtents(HouseStyle style, MansionRoom room)
    {
        if (style == HouseStyle.HuntingLodge && room.Kind == MansionRoomKind.Yard && room.Id == HuntingLodgeCaseRules.FordRoomId)
            return HuntingLodgeCaseRules.FordWaterHalfExtents(room);
        return room.Kind == MansionRoomKind.FloodedCellar
            ? Vector2.Min(new Vector2(6f, 4f), Vector2.Max(room.Size * 0.20f, room.Size / 2f - new Vector2(0.6f)))
            : style == HouseStyle.FloodedEstate && room.Kind is MansionRoomKind.Laundry or MansionRoomKind.BoilerRoom
                ? Vector2.Min(room.Size * 0.22f, new Vector2(3.2f, 2.25f))
                : Vector2.Zero;
    }

    public static bool IsInWater(HouseStyle style, MansionRoom room, Vector2 position)
    {
        var halfExtents = WaterPatchHalfExtents(style, room);
        // The patch is a box centred on the room centre, with edges counted as inside.
        return halfExtents != Vector2.Zero && IsInsidePatch(position, room.Center, halfExtents);
    }

    public static FootstepAcoustics FootstepFor(
        AcousticSurface surface,
        int variationSeed,
        FootstepGait gait)
    {
        // Each surface gives base pitch, volume in dB and stride length; any other value throws.
        var (pitch, volumeDb, strideLength) = surface switch
        {
            AcousticSurface.Wood => (0.94f, -11.5f, 1.60f),
            AcousticSurface.Carpet => (0.86f, -18f, 1.70f),
            AcousticSurface.Tile => (0.97f, -14f, 1.55f),
            AcousticSurface.Stairs => (0.90f, -9f, 1.25f),
            AcousticSurface.Debris => (0.95f, -14f, 1.40f),
            AcousticSurface.Water => (0.85f, -16f, 1.40f),
            AcousticSurface.Blood => (0.79f, -11.5f, 1.46f),
            AcousticSurface.Grass => (0.90f, -16.5f, 1.61f),
            AcousticSurface.Gravel => (0.96f, -13f, 1.47f),
            AcousticSurface.Concrete => (0.93f, -14.5f, 1.59f),
            _ => throw new ArgumentOutOfRangeException(nameof(surface)),
        };

        // Unchecked multiply and add wrap modulo 2^32, so any seed, negative ones included, gives
        // a valid value.
        var sequence = unchecked((uint)variationSeed * 747796405u + 2891336453u);
        // The top four bits pick a right shift of 4 to 19 bits, since + binds tighter than >>, and
        // XOR folds the high bits down before bytes are taken out.
        sequence = (sequence >> (int)(sequence >> 28) + 4) ^ sequence;
        // Bytes 0, 8 and 24 of the mixed value drive pitch, volume and stride length, so each
        // jitters on its own. Pitch moves by at most ±0.035 and volume by at most ±0.9.
        pitch += SignedVariation(sequence, 0, 0.035f);
        volumeDb += SignedVariation(sequence, 8, 0.9f);
        // Stride length is jittered by a factor of up to ±3.5%, not by an offset, so short and
        // long surfaces vary in proportion. For example, 1.60 becomes 1.544 to 1.656.
        strideLength *= 1f + SignedVariation(sequence, 24, 0.035f);

        // Gait adjustments are applied after the random variation, so a crouch on wood at seed
        // variation zero gives pitch 0.88, volume -17.5 and stride length 1.44.
        switch (gait)
        {
            case FootstepGait.Crouch:
                pitch -= 0.06f;
                volumeDb -= 6f;
                strideLength *= 0.90f;
                break;
            case FootstepGait.Walk:
                break;
            case FootstepGait.Sprint:
                pitch += 0.04f;
                volumeDb += 3.5f;
                strideLength *= 1.12f;
                break;
            // The hunter gait drops pitch more than a crouch but is louder and longer than a walk.
            case FootstepGait.Hunter:
                pitch -= 0.10f;
                volumeDb += 2.5f;
                strideLength *= 1.18f;
                break;
            // Landing changes pitch and volume only, so stride length stays at the surface value
            // plus jitter.
            case FootstepGait.Landing:
                pitch -= 0.12f;
                volumeDb += 5.5f;
                break;
            // Gait values outside the five cases throw instead of falling back to a walk.
            default:
                throw new ArgumentOutOfRangeException(nameof(gait));
        }

        return new FootstepAcoustics(pitch, volumeDb, strideLength);
    }

    /// <summary>
    /// This overload searches MansionLayout alone and skips the open-air check, so it never returns
    /// the open-air profile.
    /// </summary>
    public static RoomAcoustics RoomAt(int floor, Vector2 position) =>
        RoomProfile(MansionLayout.FindRoom(floor, position));

    public static RoomAcoustics RoomAt(HouseState house, int floor, Vector2 position)
    {
        var room = HouseGeometry.FindRoom(house, floor, position);
        // Open air uses one fixed profile, whatever the room size or kind.
        return HouseGeometry.IsOpenAir(house, floor, room) ? new RoomAcoustics(0.36f, 0f, 0.80f, 0f) : RoomProfile(room);
    }

    private static RoomAcoustics RoomProfile(MansionRoom? room)
    {
        // Spots outside every room get a fixed fallback profile.
        if (room is null) return new RoomAcoustics(0.62f, 0.23f, 0.58f, 31f);

        var area = room.Size.X * room.Size.Y;
        // Size grows with area and is clamped to 0.28–0.9: a 10 by 8 room (area 80) gives 0.22 +
        // 0.242 = 0.462. Areas of 19.8 or less give 0.28, and 224.4 or more give 0.9.
        var size = MathF.Min(0.9f, MathF.Max(0.28f, 0.22f + area / 330f));
        return room.Kind switch
        {
            MansionRoomKind.GrandFoyer or MansionRoomKind.Chapel or MansionRoomKind.GuestLanding
                or MansionRoomKind.AtticLanding or MansionRoomKind.RitualRoom =>
                    new RoomAcoustics(MathF.Max(size, 0.78f), 0.36f, 0.42f, 44f),
            MansionRoomKind.FloodedCellar => new RoomAcoustics(0.69f, 0.40f, 0.48f, 39f),
            MansionRoomKind.Nursery or MansionRoomKind.MasterBedroom or MansionRoomKind.ServantsQuarters
                or MansionRoomKind.GuestSuite =>
                    new RoomAcoustics(size, 0.13f, 0.78f, 24f),
            MansionRoomKind.Kitchen or MansionRoomKind.Bathroom or MansionRoomKind.PowderRoom or MansionRoomKind.Laundry =>
                new RoomAcoustics(size, 0.30f, 0.34f, 28f),
            MansionRoomKind.BoilerRoom => new RoomAcoustics(size, 0.34f, 0.28f, 33f),
            MansionRoomKind.Garage => new RoomAcoustics(size, 0.34f, 0.35f, 35f),
            MansionRoomKind.Conservatory or MansionRoomKind.RafterStorage => new RoomAcoustics(size, 0.33f, 0.46f, 38f),
            _ => new RoomAcoustics(size, 0.22f, 0.59f, 31f),
        };
    }

    public static SoundPropagation Propagation(
        HouseState house,
        int listenerFloor,
        Vector2 listener,
        int sourceFloor,
        Vector2 source,
        float maxRange)
    {
        // Zero or negative ranges throw before any geometry work.
        if (maxRange <= 0f) throw new ArgumentOutOfRangeException(nameof(maxRange), "Audible range must be positive.");
        // Distance is planar; floor gaps enter only through the penalties below.
        var distance = Vector2.Distance(listener, source);
        var floorSeparation = Math.Abs(listenerFloor - sourceFloor);
        // Line-of-sight and door checks run only on a shared floor; across floors the door outputs
        // stay false, zero and null.
        var visibilityBlocked = floorSeparation == 0
            && !HouseGeometry.HasClearSoundSpan(house, listenerFloor, listener, source);
        var sealedThreshold = false;
        var ajarDoors = 0;
        DoorState? nearestDoor = null;
        var crossedDoors = floorSeparation == 0
            ? CountCrossedDoors(house, listenerFloor, listener, source, out sealedThreshold,
                out ajarDoors, out nearestDoor)
            : 0;
        // A wall block needs blocked sight plus a solid reason: a sealed door, any closed door
        // crossed, or a wall with service passages not counted as openings.
        var wallBlocked = visibilityBlocked
            && (sealedThreshold || crossedDoors > 0 || !HouseGeometry.HasClearWallSpan(house, listenerFloor, listener,
                source, allowServicePassage: false));
        var listenerRoom = HouseGeometry.FindRoom(house, listenerFloor, listener);
        var sourceRoom = HouseGeometry.FindRoom(house, sourceFloor, source);
        // True only when both spots lie in rooms of the same kind on one floor, which may be two
        // separate rooms, because a null kind never equals a set one.
        var sameNamedRoom = floorSeparation == 0 && listenerRoom?.Kind == sourceRoom?.Kind
            && (listenerRoom is not null || sourceRoom is not null);
        // Example: 10 units apart on one floor, sight blocked, one closed door, different room
        // kinds: effective distance 10 + 7 + 4.5 = 21.5, occlusion loss 10 + 7 = 17.
        var effectiveDistance = distance + floorSeparation * 14f + (visibilityBlocked ? 7f : 0f)
            + crossedDoors * 4.5f + ajarDoors * 2.25f + (sameNamedRoom ? 1.25f : 0f);
        // The occlusion loss carries only the penalties, not the straight-line distance, and
        // weighs them more heavily than the effective distance does.
        var occlusionLoss = floorSeparation * 13.5f + (visibilityBlocked ? 10f : 0f)
            + crossedDoors * 7f + ajarDoors * 3.5f + (sameNamedRoom ? 1.5f : 0f);
        // Each condition can only lower the cutoff. In the example above the wall block sets 1030
        // and the door cap of 1680 leaves it there; two floors apart alone give 820 / √2 ≈ 580.
        var cutoff = OpenAirCutoffHz;
        if (sameNamedRoom) cutoff = MathF.Min(cutoff, 9200f);
        if (wallBlocked) cutoff = MathF.Min(cutoff, 1030f);
        if (crossedDoors > 0) cutoff = MathF.Min(cutoff, 1680f / MathF.Sqrt(crossedDoors));
        if (ajarDoors > 0) cutoff = MathF.Min(cutoff, AjarDoorCutoffHz / MathF.Sqrt(ajarDoors));
        if (floorSeparation > 0) cutoff = MathF.Min(cutoff, 820f / MathF.Sqrt(floorSeparation));
        var propagation = new SoundPropagation(distance, 0f, occlusionLoss, effectiveDistance, cutoff,
            crossedDoors, floorSeparation, wallBlocked, false) { AjarDoorCount = ajarDoors };
        // The nearest crossed door, closed or ajar, is reported as where sound comes through, but
        // not when a wall blocks the path.
        propagation = propagation with { DoorEmergence = wallBlocked || nearestDoor is null
            ? null
            : new ValueTuple<Vector2, int>(nearestDoor.Position, nearestDoor.Floor) };
        // Range is applied last, to the fully built result.
        return propagation.AtRange(maxRange);
    }

    public static Vector2 GeneratedCarpetHalfExtents(HouseStyle style, MansionRoom room)
    {
        // Asylum, RailDepot and outdoor rooms never get a generated carpet.
        if (style is HouseStyle.Asylum or HouseStyle.RailDepot || OutbuildingRules.IsOutdoors(room)) return Vector2.Zero;
        // Rooms under 5 deep get a runner one unit short of the room width: an 8 by 4 room gives
        // half-extents (3.5, 0.825).
        if (room.Size.Y < 5f) return new Vector2((room.Size.X - 1f) * 0.5f, 0.825f);
        if (room.Kind is MansionRoomKind.FloodedCellar or MansionRoomKind.Kitchen or MansionRoomKind.GuestLanding
            or MansionRoomKind.Bathroom or MansionRoomKind.PowderRoom or MansionRoomKind.Garage or MansionRoomKind.Laundry
            or MansionRoomKind.Ossuary or MansionRoomKind.AnatomyTheatre or MansionRoomKind.BellTower
            or MansionRoomKind.BoilerRoom or MansionRoomKind.InstrumentWorkshop
            or MansionRoomKind.Darkroom or MansionRoomKind.DomeGallery or MansionRoomKind.ChartArchive)
            return Vector2.Zero;
        // Otherwise the carpet leaves 2 by 3 units of margin, is capped at 5 per axis and never
        // goes negative: a 10 by 8 room gives (8, 5) → (5, 5) → half-extents (2.5, 2.5).
        return Vector2.Max(Vector2.Zero, Vector2.Min(room.Size - new Vector2(2f, 3f), new Vector2(5f))) * 0.5f;
    }

    private static bool IsCarpet(HouseState house, MansionRoom room, Vector2 position)
    {
        // A set Layout uses the generated sizes; otherwise each kind has fixed half-extents, and
        // other kinds have no carpet.
        var halfExtents = house.Layout is not null
            ? GeneratedCarpetHalfExtents(house.Style, room)
            : room.Kind switch
            {
                MansionRoomKind.Nursery => new Vector2(3.5f, 2f),
                MansionRoomKind.MasterBedroom => new Vector2(6.5f, 2.6f),
                MansionRoomKind.GuestSuite => Vector2.Min(room.Size * 0.2f, new Vector2(3.2f, 2.2f)),
                MansionRoomKind.DiningHall => new Vector2(6.8f, 2.4f),
                MansionRoomKind.GrandFoyer => new Vector2(6f, 2.2f),
                MansionRoomKind.ServantsQuarters => new Vector2(4.8f, 2.2f),
                _ => Vector2.Zero,
            };
        return halfExtents != Vector2.Zero && IsInsidePatch(position, room.Center, halfExtents);
    }

    private static bool IsDebris(HouseState house, int floor, Vector2 position, MansionRoom? room)
    {
        foreach (var collapse in house.FloorCollapses.Values)
        {
            // Debris lies within 1.8 units of any collapse on this floor, since 3.24 is 1.8
            // squared.
            if (collapse.Cell.Floor == floor && Vector2.DistanceSquared(collapse.Cell.Center, position) <= 3.24f)
                return true;
        }

        // The listed room kinds also have one debris box at fixed world coordinates.
        return room?.Kind switch
        {
            MansionRoomKind.FurnaceRoom => IsInsidePatch(position, new Vector2(23.5f, -8.3f), new Vector2(2.2f, 1.5f)),
            MansionRoomKind.Conservatory => IsInsidePatch(position, new Vector2(31f, -1f), new Vector2(4f, 3f)),
            MansionRoomKind.TrunkRoom => IsInsidePatch(position, new Vector2(15f, -8f), new Vector2(4.5f, 2.4f)),
            MansionRoomKind.RafterStorage => IsInsidePatch(position, new Vector2(28f, 20f), new Vector2(5.5f, 3.3f)),
            _ => false,
        };
    }

    private static int CountCrossedDoors(
        HouseState house,
        int floor,
        Vector2 origin,
        Vector2 target,
        out bool sealedThreshold,
        out int ajarDoors,
        out DoorState? nearestDoor)
    {
        var crossed = 0;
        sealedThreshold = false;
        ajarDoors = 0;
        nearestDoor = null;
        var nearestDistance = float.PositiveInfinity;
        foreach (var door in house.Doors.Values)
        {
            // Doors on other floors, open doors and fallen doors never block or count.
            if (door.Floor != floor || door.IsOpen || door.HasFallen) continue;
            // Ajar doors are tested against their leaf, counted apart from closed doors, and never
            // mark the path sealed.
            if (door.IsAjar)
            {
                if (!new AjarDoorLeaf(door).Crosses(origin, target, 0f)) continue;
                ajarDoors++;
            }
            else
            {
                if (!CrossesDoorThreshold(origin, target, door)) continue;
                crossed++;
                // One sealed closed door on the path is enough to set the flag.
                sealedThreshold |= door.IsSealed;
            }
            // Nearness is measured from origin, the listener in Propagation. Equal distances go to
            // the lower Id, so the pick does not depend on the order Doors yields.
            var distance = Vector2.DistanceSquared(origin, door.Position);
            if (nearestDoor is null || distance < nearestDistance
                || (distance == nearestDistance && door.Id < nearestDoor.Id))
            {
                nearestDistance = distance;
                nearestDoor = door;
            }
        }

        return crossed;
    }

    private static bool CrossesDoorThreshold(Vector2 origin, Vector2 target, DoorState door)
    {
        // A horizontal door is a gap 1.05 units either side of its centre along X, on the line Y =
        // door.Position.Y.
        if (door.Orientation == DoorOrientation.Horizontal)
        {
            var beamZ = target.Y - origin.Y;
            // Segments almost parallel to the door line never count as crossing it.
            if (MathF.Abs(beamZ) < 0.001f) return false;
            var progress = (door.Position.Y - origin.Y) / beamZ;
            // The crossing must lie strictly between the endpoints, so a spot exactly on the door
            // line does not cross it. Origin (0, 0) to (4, 4) past a door at (2, 2) gives progress
            // 0.5 and X = 2, which is a crossing.
            if (progress <= 0f || progress >= 1f) return false;
            var passX = origin.X + (target.X - origin.X) * progress;
            return MathF.Abs(passX - door.Position.X) <= 1.05f;
        }

        // Vertical doors use the same test with the axes swapped.
        var beamX = target.X - origin.X;
        if (MathF.Abs(beamX) < 0.001f) return false;
        var passProgress = (door.Position.X - origin.X) / beamX;
        if (passProgress <= 0f || passProgress >= 1f) return false;
        var passZ = origin.Y + (target.Y - origin.Y) * passProgress;
        return MathF.Abs(passZ - door.Position.Y) <= 1.05f;
    }

    private static bool IsInsidePatch(Vector2 position, Vector2 center, Vector2 halfExtents) =>
        MathF.Abs(position.X - center.X) <= halfExtents.X
        && MathF.Abs(position.Y - center.Y) <= halfExtents.Y;

    /// <summary>
    /// One byte of the sequence maps 0–255 onto −magnitude to +magnitude: byte 191 with magnitude
    /// 0.035 gives (0.749 − 0.5) × 2 × 0.035 ≈ +0.0174.
    /// </summary>
    private static float SignedVariation(uint sequence, int shift, float magnitude) =>
        (((sequence >> shift) & 0xff) / 255f - 0.5f) * 2f * magnitude;
}
