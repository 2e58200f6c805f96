/*
 * Builds the static set dressing for the house under _houseRoot: horizontal slabs with stairwell
 * holes cut out, interior walls split around door gaps, fog volumes for some room kinds, and
 * fixtures hung on room walls. AddRoomDressing picks a style from the room kind, then asks
 * FindSideWallMount for a spot on a wall running along Z at one side of the room, and tries the
 * other side if none fits. TryAddUtilityWalls runs the same search for pipe banks. Each chosen
 * WallMount and side become a Node3D anchor that is turned to face into the room. A FixtureModel
 * built on that anchor receives boxes, cylinders, pipes and rings, and AddDressing is called last.
 * FindRoomWallMount runs a similar search along walls that run along X.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Godot.Vector3;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Adds one slab centred at X 0 and Z 0 at height y, with collision off, and cuts a hole for
    /// every staircase given. Each hole is a child CsgBox3D with Subtraction. Its position is local
    /// to the slab, so Y 0 is the slab's mid-height. Each hole is 0.4 taller than the slab, which
    /// leaves 0.2 past each face so both faces are cut through.
    /// </summary>
    private CsgBox3D AddSlabWithStairHoles(
        string name,
        float y,
        float thickness,
        IEnumerable<StaircaseState> stairwells,
        Color tint,
        Texture2D? texture,
        float width = 73f,
        float depth = 53f)
    {
        var material = MakeMaterial(tint, 0f, texture, 0.5f, 0.94f, 0f);
        // World-aligned texturing is set up only when a texture is given. An untextured slab keeps
        // the plain tint.
        if (texture is not null)
            ConfigureWorldAlignedBoxTexture(material, 0.5f);
        var slab = new CsgBox3D
        {
            Name = name,
            Position = new Vector3(0f, y, 0f),
            Size = new Vector3(width, thickness, depth),
            Material = material,
            CalculateTangents = false,
            UseCollision = false,
        };
        _houseRoot.AddChild(slab);
        foreach (var stair in stairwells)
        {
            var halfExtents = stair.CutoutHalfExtents;
            // Stair positions are 2D, with Y standing for world Z, and the half extents are
            // doubled to get the full size. Example: half extents (1.5, 3) on a 0.3 slab give a 3
            // by 0.7 by 6 cutout.
            var cutout = new CsgBox3D
            {
                Name = $"StairwellCutout{stair.Id}",
                Position = new Vector3(stair.Position.X, 0f, stair.Position.Y),
                Size = new Vector3(halfExtents.X * 2f, thickness + 0.4f, halfExtents.Y * 2f),
                Operation = CsgShape3D.OperationEnum.Subtraction,
                CalculateTangents = false,
                UseCollision = false,
            };
            slab.AddChild(cutout);
        }
        return slab;
    }

    /// <summary>
    /// Builds a wall along X at depth z that spans X -36 to 36, with a doorway gap at each column
    /// from GetDoorColumns. The columns must come in increasing X for the pieces to line up. A
    /// piece with zero or negative width is skipped.
    /// </summary>
    private void AddInteriorWall(float z, Texture2D? wallpaper, int floor)
    {
        // Walls are 3.5 tall and 0.56 thick. Centring them at baseY + 1.75 puts their bottom on
        // the floor's level.
        float baseY = floor * FloorHeight;
        // previousMax holds the right edge of the last gap. It starts at the wall's left end.
        float previousMax = -36f;
        foreach (float openingCenter in HouseGeometry.GetDoorColumns(z))
        {
            // The door half-width comes from HouseGeometry.DoorHalfWidth, so changing that constant also
            // changes the width of every doorway in interior walls.
            float min = openingCenter - HouseGeometry.DoorHalfWidth;
            // Example, taking a half-width of 1: a column at 0 gives a piece from -36 to -1 that
            // is 35 wide and centred at -18.5. previousMax then becomes 1.
            float segmentWidth = min - previousMax;
            if (segmentWidth > 0f)
                AddTiledBox(
                    $"InteriorWall{floor}_{z}_{previousMax}",
                    new Vector3((previousMax + min) / 2f, baseY + 1.75f, z),
                    new Vector3(segmentWidth, 3.5f, 0.56f),
                    new Color("#a1a39b"),
                    wallpaper,
                    7f);
            previousMax = openingCenter + HouseGeometry.DoorHalfWidth;
        }
        // The closing piece runs from the last gap edge to X 36 and has no width check. With no
        // door columns it is the whole 72-wide wall, centred at X 0.
        AddTiledBox(
            $"InteriorWall{floor}_{z}_{previousMax}",
            new Vector3((previousMax + 36f) / 2f, baseY + 1.75f, z),
            new Vector3(36f - previousMax, 3.5f, 0.56f),
            new Color("#a1a39b"),
            wallpaper,
            7f);
    }

    /// <summary>
    /// Builds a wall along Z at wall.X. Here the segment's Y values are world Z. The lower piece is
    /// named by MinY and the upper piece by the gap's far edge, so the two names differ.
    /// </summary>
    private void AddInteriorVerticalWall(HouseGeometry.VerticalWallSegment wall, Texture2D? wallpaper, int floor)
    {
        float baseY = floor * FloorHeight;
        // HouseGeometry.DoorHalfWidth is also the door half-width here, so a single gap is cut around
        // DoorY. Either side is dropped when the gap reaches past MinY or MaxY.
        float minZ = wall.DoorY - HouseGeometry.DoorHalfWidth;
        float lowerLength = minZ - wall.MinY;
        if (lowerLength > 0f)
            AddTiledBox(
                $"VerticalWall{floor}_{wall.X}_{wall.MinY}",
                new Vector3(wall.X, baseY + 1.75f, (wall.MinY + minZ) / 2f),
                new Vector3(0.56f, 3.5f, lowerLength),
                new Color("#a1a39b"),
                wallpaper,
                7f);
        float maxZ = wall.DoorY + HouseGeometry.DoorHalfWidth;
        float upperLength = wall.MaxY - maxZ;
        if (upperLength > 0f)
            AddTiledBox(
                $"VerticalWall{floor}_{wall.X}_{maxZ}",
                new Vector3(wall.X, baseY + 1.75f, (maxZ + wall.MaxY) / 2f),
                new Vector3(0.56f, 3.5f, upperLength),
                new Color("#a1a39b"),
                wallpaper,
                7f);
    }

    /// <summary>
    /// Finds a spot for an item of the given width on an X-running wall, on the room edge that lies
    /// farther from Z 0, as close to desiredX as possible. It returns null when there is no layout,
    /// when the room is narrower than width + 0.5, or when no wall qualifies.
    /// </summary>
    private static WallMount? FindRoomWallMount(
        HouseState house,
        MansionRoom room,
        float desiredX,
        float width)
    {
        var layout = house.Layout;
        if (layout is null || room.Size.X < width + 0.5f)
            return null;
        float wallSide = room.Center.Y < 0 ? -1f : 1f;
        // Example: a room centred at Z -10 with depth 6 gives wallSide -1 and wallPlane -13. A
        // room centred exactly at 0 counts as the positive side.
        float wallPlane = room.Center.Y + wallSide * room.Size.Y * 0.5f;
        float halfWidth = width * 0.5f;
        WallMount? best = null;
        float bestDistance = float.PositiveInfinity;
        foreach (var wall in layout.Walls)
        {
            // A wall qualifies if it is on the room's floor, is longer in X than in Z, and has its
            // centre line within its half thickness plus 0.25 of the plane.
            if (wall.Floor != room.Floor || wall.HalfExtents.X <= wall.HalfExtents.Y ||
                MathF.Abs(wall.Center.Y - wallPlane) > wall.HalfExtents.Y + 0.25f)
                continue;
            // The usable span is the overlap of the wall and the room in X, shrunk by half the
            // item width plus 0.08 at each end. If the overlap is too short, min passes max and
            // the wall is skipped.
            float min = MathF.Max(wall.Center.X - wall.HalfExtents.X, room.Center.X - room.Size.X * 0.5f) + halfWidth + 0.08f;
            float max = MathF.Min(wall.Center.X + wall.HalfExtents.X, room.Center.X + room.Size.X * 0.5f) - halfWidth - 0.08f;
            if (min > max)
                continue;
            float candidate = Mathf.Clamp(desiredX, min, max);
            float distance = MathF.Abs(candidate - desiredX);
            // Because the test is >=, a tie keeps the wall found first.
            if (distance >= bestDistance)
                continue;
            bestDistance = distance;
            // Z is the wall's face on the room side. With wallSide -1 that is Center.Y +
            // HalfExtents.Y.
            best = new WallMount(candidate, wall.Center.Y - wallSide * wall.HalfExtents.Y);
        }
        return best;
    }

    /// <summary>
    /// Adds one box fog volume for each of eight listed room kinds and nothing for any other kind.
    /// </summary>
    private void AddRoomAtmosphere(MansionRoom room, MansionTheme theme)
    {
        if (room.Kind is not (
                MansionRoomKind.Conservatory or MansionRoomKind.GrandFoyer or
                MansionRoomKind.ChartArchive or MansionRoomKind.DiningHall or
                MansionRoomKind.FloodedCellar or MansionRoomKind.AtticLanding or
                MansionRoomKind.TrophyRoom or MansionRoomKind.DispatchWalk))
        {
            return;
        }
        // TrophyRoom and DiningHall get a taller, thinner layer of haze. Other rooms get a low,
        // denser band.
        bool tall = room.Kind is MansionRoomKind.TrophyRoom or MansionRoomKind.DiningHall;
        // The box is inset 0.24 from each wall in X and Z. The 1.12 or 0.68 value is passed as
        // SpatialPosition's third argument. The albedo is a grey blended 17% toward the theme's
        // moon colour.
        var volume = new FogVolume
        {
            Name = $"RoomHaze{room.Id}",
            Position = SpatialPosition(room.Center, room.Floor, tall ? 1.12f : 0.68f),
            Size = new Vector3(
                room.Size.X - 0.48f,
                tall ? 2.08f : 1.2f,
                room.Size.Y - 0.48f),
            Shape = RenderingServer.FogVolumeShape.Box,
            Material = new FogMaterial
            {
                Density = tall ? 0.023f : 0.038f,
                Albedo = new Color("#667078").Lerp(theme.Moon, 0.17f),
                EdgeFade = 0.34f,
                HeightFalloff = 0.46f,
            },
        };
        _houseRoot.AddChild(volume);
    }

    /// <summary>
    /// Dresses one room. Ground details go in first. Then either a utility pipe bank or a styled
    /// fixture goes on a side wall. Large rooms also get a storage unit on the opposite wall.
    /// GuestLanding rooms, and rooms less than 5 deep in Z, get nothing, not even ground details.
    /// </summary>
    private void AddRoomDressing(
        HouseState house,
        MansionRoom room,
        MansionTheme theme,
        StaticFloorBatches batches)
    {
        if (room.Kind == MansionRoomKind.GuestLanding || room.Size.Y < 5f)
            return;
        AddRoomGroundDetails(house, room, theme, batches);
        var dressing = room.Kind switch
        {
            MansionRoomKind.Conservatory or MansionRoomKind.Kitchen or
            MansionRoomKind.Garage or MansionRoomKind.Laundry or
            MansionRoomKind.FloodedCellar or MansionRoomKind.BoilerRoom or
            MansionRoomKind.InstrumentWorkshop => RoomDressing.Workshop,
            MansionRoomKind.Library or MansionRoomKind.ChartArchive or
            MansionRoomKind.AtticLanding or MansionRoomKind.WaitingRoom or
            MansionRoomKind.DispatchWalk or MansionRoomKind.TicketHall or
            MansionRoomKind.RafterStorage or MansionRoomKind.ServantsQuarters => RoomDressing.Records,
            MansionRoomKind.GrandFoyer or MansionRoomKind.Chapel or
            MansionRoomKind.RitualRoom or MansionRoomKind.DiningHall => RoomDressing.Sacristy,
            _ => RoomDressing.Household,
        };
        const float dressingWidth = 1.56f;
        // Room parity picks the first side to try. Even Ids try the wall at negative X, and odd
        // Ids try positive X.
        float sign = (room.Id & 1) == 0 ? -1f : 1f;
        // targetZ moves 22% of the room depth from the centre toward Z 0. Example: centre Z 8 with
        // depth 10 gives 8 - 2.2 = 5.8, and centre Z -8 gives -5.8.
        float targetZ = room.Center.Y -
            MathF.CopySign(room.Size.Y * 0.22f, room.Center.Y);
        // The && binds tighter than the or-pattern, so only FloodedCellar rooms call TryAddUtilityWalls;
        // Kitchen, Laundry and BoilerRoom return at once without any dressing.
        if (room.Kind is MansionRoomKind.Kitchen or MansionRoomKind.Laundry or
                MansionRoomKind.BoilerRoom or MansionRoomKind.FloodedCellar &&
            TryAddUtilityWalls(house, room, sign, targetZ))
        {
            // This return is reached by Kitchen, Laundry, BoilerRoom or FloodedCellar rooms once
            // TryAddUtilityWalls has placed a pipe bank. The kind test is evaluated before the
            // call, so other kinds never make it. A utility room whose pipe bank fits nowhere
            // falls through to the ordinary dressing below.
            return;
        }
        // The main fixture uses FindSideWallMount's default Z target, not targetZ. If neither side
        // has room, the method ends with no fixture and no storage.
        var mount = FindSideWallMount(house, room, sign, dressingWidth);
        if (mount is null)
        {
            sign = -sign;
            mount = FindSideWallMount(house, room, sign, dressingWidth);
            if (mount is null)
                return;
        }
        AddWallDressing(room, dressing, mount.Value, sign);
        const float storageWidth = dressingWidth + 0.66f;
        // Storage is 2.22 wide and needs a room at least 9 by 7 with an area of at least 98.
        // Example: 9 by 7 fails on area (63), 14 by 7 passes exactly, and 10 by 10 passes.
        if (room.Size.X >= 9f && room.Size.Y >= 7f &&
            room.Size.X * room.Size.Y >= 98f)
        {
            // Storage goes on the side opposite the dressing, aimed at targetZ. If no spot fits
            // there, it is left out.
            var storageMount = FindSideWallMount(house, room, -sign, storageWidth,
                targetZ);
            if (storageMount.HasValue)
                AddWallStorage(room, storageMount.Value, -sign, false);
        }
    }

    /// <summary>
    /// Hangs a 2.94-wide pipe bank on the given side, or on the other side if that fails, then
    /// tries a metal storage unit across the room. It returns false only when the pipe bank fits on
    /// neither wall. Whether storage fits does not change the result.
    /// </summary>
    private bool TryAddUtilityWalls(
        HouseState house,
        MansionRoom room,
        float side,
        float targetZ)
    {
        const float pipeWidth = 2.94f;
        var mount = FindSideWallMount(house, room, side, pipeWidth, targetZ);
        if (mount is null)
        {
            side = -side;
            mount = FindSideWallMount(house, room, side, pipeWidth, targetZ);
            if (mount is null)
                return false;
        }
        AddPipeBank(room, mount.Value, side);

        // Because side may have been flipped above, -side is always the wall opposite the pipe
        // bank.
        const float storageWidth = 2.22f;
        var storageMount = FindSideWallMount(house, room, -side, storageWidth,
            targetZ);
        if (storageMount.HasValue)
            AddWallStorage(room, storageMount.Value, -side, true);
        return true;
    }

    /// <summary>
    /// Searches walls running along Z at the room's side plane, X = centre + side × half width. It
    /// looks for a spot where an item of the given width fits, nearest to the target Z. The default
    /// target is 14% of the depth from the centre, away from Z 0, which is the opposite direction
    /// from AddRoomDressing's targetZ.
    /// </summary>
    private static WallMount? FindSideWallMount(
        HouseState house,
        MansionRoom room,
        float side,
        float width,
        float? targetZ = null)
    {
        var layout = house.Layout;
        if (layout is null)
            return null;
        var roomHalf = room.Size * 0.5f;
        float wallPlane = room.Center.X + side * roomHalf.X;
        // Example: centre Z -8 with depth 10 gives a default desiredZ of -8 - 1.4 = -9.4.
        float desiredZ = targetZ ?? room.Center.Y + MathF.CopySign(room.Size.Y * 0.14f, room.Center.Y);
        float halfWidth = width * 0.5f;
        WallMount? best = null;
        float bestDistance = float.PositiveInfinity;
        foreach (var wall in layout.Walls)
        {
            if (wall.Floor != room.Floor || wall.HalfExtents.Y <= wall.HalfExtents.X ||
                MathF.Abs(wall.Center.X - wallPlane) > wall.HalfExtents.X + 0.09f)
                continue;
            // The span is the overlap of the wall and the room, with 1.25 kept clear at each room
            // end, then shrunk by half the width plus 0.12. Example: wall and room from Z 0 to 10
            // with width 1.56 give min 1.25 + 0.9 = 2.15 and max 8.75 - 0.9 = 7.85.
            float min = MathF.Max(wall.Center.Y - wall.HalfExtents.Y, room.Center.Y - roomHalf.Y + 1.25f) + halfWidth + 0.12f;
            float max = MathF.Min(wall.Center.Y + wall.HalfExtents.Y, room.Center.Y + roomHalf.Y - 1.25f) - halfWidth - 0.12f;
            if (min > max)
                continue;
            // faceX is the wall face toward the room. For side +1 that is the wall centre minus
            // its half thickness.
            float faceX = wall.Center.X - side * wall.HalfExtents.X;
            // The two span ends are tried as well as the clamped target, so an end can still win
            // when the clamped point is blocked. Candidates that are no closer than the current
            // best are dropped before the costlier checks run.
            var candidates = new[]
            {
                Mathf.Clamp(desiredZ, min, max), min, max
            };
            foreach (float candidateZ in candidates)
            {
                float candidateDistance = MathF.Abs(desiredZ - candidateZ);
                if (candidateDistance >= bestDistance)
                    continue;
                // The clearance tests use a point 0.18 inward from the face, while the returned
                // mount sits on the face. Doors block within 1.9 and service passages within 1.65.
                // Furniture is tested with half the width plus 0.14.
                var point = new Vector2(faceX - side * 0.18f, candidateZ);
                if (StairContactRules.FindFlight(house, room.Floor, point) is not null ||
                    HidingRules.OverlapsFurniture(house, room.Floor, point, halfWidth + 0.14f) ||
                    house.Doors.Values.Any(door => door.Floor == room.Floor &&
                        Vector2.DistanceSquared(door.Position, point) < 1.9f * 1.9f) ||
                    layout.ServicePassages.Any(passage => passage.Floor == room.Floor &&
                        Vector2.DistanceSquared(passage.Position, point) < 1.65f * 1.65f))
                    continue;
                bestDistance = candidateDistance;
                best = new WallMount(faceX, candidateZ);
            }
        }
        return best;
    }

    /// <summary>
    /// Models a pipe bank made of a backing plate, two rails, three risers with elbows and clamps,
    /// a gauge ring with spokes, and a valve box with two hand wheels. All positions are
    /// anchor-local, and the anchor's turn makes local +Z point from the wall into the room.
    /// </summary>
    private void AddPipeBank(MansionRoom room, WallMount mount, float side)
    {
        var fixture = AddSideMountedModel($"ServicePipeBank{room.Id}", room, mount, side);
        var metal = FixtureMetal("#5e6561", 0.73f);
        var darkSteel = FixtureMetal("#3d4b44", 0.78f);
        var brass = FixtureMetal("#99805d", 0.62f);
        var enamel = FixtureEnamel("#b2aa90");
        var wood = FixtureEnamel("#4e352a");
        fixture.Box(darkSteel, new Vector3(0f, 1.58f, 0.031f), new Vector3(2.86f, 1.67f, .06f));
        fixture.Box(metal, new Vector3(0f, .72f, .055f), new Vector3(2.93f, .095f, .107f));
        fixture.Box(metal, new Vector3(0f, 2.45f, .055f), new Vector3(2.93f, .095f, .107f));
        for (int column = 0; column < 3; column++)
        {
            // Risers sit at x -1.01, -0.56 and -0.11. Their outlets step down from y 2.78 to 2.26,
            // their bases step up from 0.22 to 0.84, and only the middle one is brass.
            float x = -1.01f + column * .45f;
            float y = 2.78f - column * .26f;
            var paint = column == 1 ? brass : metal;
            Vector3 outlet = new(x, y, .164f);
            Vector3 elbow = outlet + Vector3.Right * .27f;
            fixture.Pipe(paint, new(x, .22f + column * .31f, .164f),
                outlet, .058f);
            fixture.Sphere(paint, outlet, Vector3.One * .116f);
            fixture.Pipe(paint, outlet, elbow, .058f);
            // Vector3.Back is +Z, so this last leg runs back toward the wall to Z 0.016. That ends
            // inside the backing plate, which spans Z 0.001 to 0.061.
            fixture.Pipe(paint, elbow, elbow - Vector3.Back * .148f, .058f);
            foreach (float clampY in new[] { .83f + column * .04f, 1.93f - column * .14f })
                fixture.Cylinder(metal, new(x, clampY, .164f), new(.16f, .056f, .16f));
        }
        Vector3 gaugeCenter = new(-.54f, 1.28f, .275f);
        fixture.Ring(brass, gaugeCenter, new(.35f, .033f, .35f), Vector3.Right * MathF.PI / 2f);
        for (int spoke = 0; spoke < 3; spoke++)
            fixture.Box(brass, gaugeCenter, new(.29f, .022f, .025f), Vector3.Back * (spoke * MathF.PI / 3f));
        fixture.Box(metal, new(.76f, 1.64f, 0.119f), new(.95f, .94f, .175f));
        fixture.Box(darkSteel, new(.76f, 1.64f, .214f), new(.87f, .86f, .034f));
        foreach (float valveX in new[] { .55f, .97f })
        {
            Vector3 valveCenter = new(valveX, 1.83f, .241f);
            fixture.Cylinder(brass, valveCenter, new(.304f, .044f, .304f), Vector3.Right * MathF.PI / 2f);
            fixture.Cylinder(enamel, valveCenter + Vector3.Back * .025f,
                new(.245f, .016f, .245f), Vector3.Right * MathF.PI / 2f);
            Vector3 spindle = valveCenter + Vector3.Back * .036f;
            // Each handle leans toward the other valve: the one at 0.55 leans right and the one at
            // 0.97 leans left.
            fixture.Pipe(wood, spindle, spindle + new Vector3(valveX < .75f ? .059f : -.076f,
                .061f, 0f), .009f);
            fixture.Box(brass, new(valveX, 1.34f, 0.256f), new(.072f, .122f, .057f), Vector3.Back * (valveX < .75f ? -.28f : .34f));
        }
        fixture.AddDressing();
    }

    /// <summary>
    /// Models shelving: a back panel, three uprights, four shelves, two low cupboards with handles,
    /// a row of labels at the left, a box at the right and four cylinders on top. When service is
    /// true, the two wood materials become metals and the label colour changes.
    /// </summary>
    private void AddWallStorage(MansionRoom room, WallMount mount, float side, bool service)
    {
        var fixture = AddSideMountedModel($"RoomStorage{room.Id}", room, mount, side);
        var wood = service ? FixtureMetal("#595e55", 0.78f) :
            FixtureOak(new Color("#60513e"));
        var darkWood = service ? FixtureMetal("#323f3b", 0.84f) :
            FixtureOak(new Color("#483829"));
        var trim = FixtureMetal("#969078", 0.7f);
        var label = FixtureEnamel(service ? "#afa58b" : "#7b6752");
        fixture.Box(darkWood, new Vector3(0f, 1.48f, 0.041f), new Vector3(2.19f, 1.7f, .081f));
        foreach (float column in new[] { -1.055f, 0f, 1.055f })
            fixture.Box(wood, new Vector3(column, 1.48f, 0.151f), new Vector3(.083f, 1.72f, .30f));

        foreach (float shelfY in new[] { 0.62f, 1.23f, 1.72f, 2.35f })
            fixture.Box(wood, new Vector3(0f, shelfY, .15f), new Vector3(2.21f, .067f, .30f));
        foreach (float cupboardX in new[] { -.54f, .54f })
        {
            // Each cupboard is 0.94 wide and 0.536 tall. CopySign sets both handles 0.31 toward
            // the middle, at x ±0.23.
            fixture.Box(wood, new(cupboardX, .932f, .251f), new(.47f*2, .134f*4, .077f));
            fixture.Box(trim, new(cupboardX - MathF.CopySign(.31f, cupboardX), 1.07f, .305f),
                new Vector3(.13f, .039f, .025f));
        }
        for (int i = 0; i < 4; i++)
        {
            // Labels sit at x -0.86, -0.655, -0.45 and -0.245, with heights 0.22, 0.284, 0.348 and
            // 0.22. Their bottoms are at 1.262, about the top of the 1.23 shelf.
            float labelX = -.86f + i * .205f;
            float labelHeight = .22f + (i % 3) * .064f;
            fixture.Box(label, new(labelX, 1.262f + labelHeight * .5f, .164f),
                new(.17f, labelHeight, .22f));
            fixture.Box(trim, new(labelX, 1.34f, .279f), new(.083f, .043f, .013f));
        }
        fixture.Box(darkWood, new(.54f, 1.373f, .174f), new(16f/25f, .225f, .22f));
        fixture.Box(trim, new(.54f, 1.387f, 0.288f), new(.19f, .043f, .014f));
        foreach (float signX in new[] { -.7f, -.37f, .28f, .78f })
        {
            fixture.Cylinder(label, new(signX, 1.897f, .155f),
                new(.195f, .27f, .195f));
            fixture.Cylinder(trim, new(signX, 2.038f, .155f), new(.208f, .027f, .208f));
        }
        fixture.AddDressing();
    }

    /// <summary>
    /// Creates a floor-level anchor at the mount and turns it -side × 90° about Y. For side +1 that
    /// turns local +Z to world -X, away from the wall at +X and into the room.
    /// </summary>
    private FixtureModel AddSideMountedModel(string name, MansionRoom room, WallMount mount, float side)
    {
        var anchor = new Node3D
        {
            Name = name,
            Position = SpatialPosition(new Vector2(mount.X, mount.Z), room.Floor, 0f),
            Rotation = Vector3.Up * (-side * MathF.PI / 2f),
        };
        _houseRoot.AddChild(anchor);
        return new FixtureModel(anchor, true);
    }

    private void AddWallDressing(
        MansionRoom room,
        RoomDressing dressing,
        WallMount mount,
        float side)
    {
        // This is the same turn as AddSideMountedModel, but the anchor is raised to 1.47, so local
        // Y below is measured from that height. The backboard and the shelf on two brackets are
        // shared by all styles, and the shelf top is at about -0.278.
        var anchor = new Node3D
        {
            Name = $"RoomDressing{room.Id}",
            Position = SpatialPosition(new Vector2(mount.X, mount.Z), room.Floor, 1.47f),
            Rotation = Vector3.Up * (-side * MathF.PI / 2f),
        };
        _houseRoot.AddChild(anchor);
        var fixture = new FixtureModel(anchor, true);
        Material dark = FixtureOak(new Color("#534639"));
        Material brass = FixtureMetal("#716b5b", 0.69f);
        Material enamel = FixtureEnamel("#93856c");
        Material accentEnamel = FixtureEnamel("#433d30");
        fixture.Box(dark, new(0f, 0.15f, 0.025f), new(1.46f, 0.86f, 0.05f));
        fixture.Box(dark, new Vector3(0f, -0.31f, 0.139f), new(1.56f, 0.065f, 0.278f));
        foreach (float leg in new[] { -0.53f, 0.53f })
            fixture.Box(
                brass,
                new Vector3(leg, -0.43f, 0.066f),
                new(0.05f, 0.2f, 0.13f));

        switch (dressing)
        {
            case RoomDressing.Workshop:
                Vector3 basin = new(-0.37f, 0.19f, 0.06f);
                fixture.Cylinder(brass, basin + new Vector3(0f, 0f, 0.041f),
                    new(0.34f, 0.075f, 0.34f), Vector3.Right * MathF.PI / 2f);
                fixture.Cylinder(enamel, basin + new Vector3(0f, 0f, 0.083f),
                    new(0.278f, 0.012f, 0.278f), Vector3.Right * MathF.PI / 2f);
                fixture.Pipe(accentEnamel, basin + new Vector3(0f, 0f, 0.092f),
                    basin + new Vector3(0.083f, 0.073f, 0.092f), 0.012f);
                // Tubes stand at x -0.08, 0.05, 0.18, 0.31 and 0.44. Their bottoms alternate
                // between -0.18 and -0.09, and each is topped with a ring at 0.3.
                for (int i = 0; i < 5; i++)
                {
                    float x = i * 0.13f - 0.08f;
                    fixture.Pipe(
                        brass,
                        new(x, -0.18f + i % 2 * 0.09f, 0.11f),
                        new(x, 0.29f, 0.11f),
                        0.014f);
                    fixture.Ring(brass, new(x, 0.3f, 0.11f),
                        new(0.076f, 0.018f, 0.076f), Vector3.Right * MathF.PI / 2f);
                }
                break;
            case RoomDressing.Records:
                for (int row = 0; row < 3; row++)
                {
                    // The three rows sit at x -0.39, 0 and 0.39, and the middle row is set 0.064
                    // lower.
                    float x = (row - 1) * 0.39f;
                    Vector3 offset = new(0f, 0f, (row - 1) * 0.15f);
                    fixture.Box(brass, new(x, 0.37f - row % 2 * .064f, 0.076f),
                        new(0.11f, 0.065f, 0.042f));
                    fixture.Box(enamel, new(x, 0.18f - row % 2 * .064f, 0.067f),
                        new(0.28f, 0.38f, 0.025f), offset);
                    for (int page = 0; page < 3; page++)
                        fixture.Box(accentEnamel,
                            new(x + (page - 1) * (row - 1) * 0.009f,
                                0.23f - page * 0.053f - row % 2 * .064f, 0.083f),
                            new(0.16f - page * 0.018f, 0.009f, 0.008f), offset);
                }
                fixture.Box(accentEnamel, new(-0.23f, -0.249f, .14f),
                    new(0.48f, .055f, .23f));
                break;
            case RoomDressing.Sacristy:
                for (int i = 0; i < 4; i++)
                {
                    // The four candles are centred at -0.405, -0.135, 0.135 and 0.405.
                    float x = (i - 1.5f) * 0.27f;
                    // Candle heights are 0.13, 0.209, 0.288 and 0.13, each standing on a holder
                    // disc just above the shelf.
                    float height = 0.13f + (i % 3) * .079f;
                    fixture.Cylinder(brass, new(x, -0.261f, .139f), new(.14f, .021f, .14f));
                    fixture.Cylinder(enamel, new(x, -0.25f + height * .5f, .139f),
                        new(.078f, height, .078f));
                    fixture.Cylinder(accentEnamel, new(x, -0.247f + height, .139f),
                        new(.023f, .019f, .023f));
                }
                break;
            case RoomDressing.Household:
                var cloth = ClothMaterial(new Color("#898476"), 0.92f);
                // The three cloth layers each step 0.049 up and 0.015 right, and each one shrinks
                // as it rises.
                for (int layer = 0; layer < 3; layer++)
                    fixture.Box(cloth, new(0.25f + layer * .015f,
                        -0.251f + layer * .049f, .139f),
                        new(.47f - layer * .04f, .055f, .239f - layer * .028f));
                foreach (float jarX in new[] { -0.44f, -0.23f })
                {
                    fixture.Cylinder(enamel, new(jarX, -0.19f, .138f),
                        new(.15f, .163f, .15f));
                    fixture.Cylinder(brass, new(jarX, -0.10f, .138f),
                        new(.162f, .033f, .162f));
                }
                fixture.Box(accentEnamel, new(-0.05f, 0.30f, .068f),
                    new(1.18f, .12f, .056f));
                // Five dividers run from x -0.48 to 0.48 in steps of 0.24. Each slants from the
                // rail outward to Z 0.167.
                for (int division = -2; division <= 2; division++)
                    fixture.Pipe(brass,
                        new(division * .24f, .31f, .080f),
                        new(division * .24f, .225f, .167f), .013f);
                break;
        }
        fixture.AddDressing();
    }
}
