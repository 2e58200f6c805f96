/*
 * Builds the Godot scene geometry for hide spots and for two themed areas, a hunting-lodge yard
 * and an infirmary security office, within GameRoot. ResolveHideSpotVisualStyle picks a style from
 * a hide spot's label or kind, and AddBehindHideSpotVisual or AddAboveHideSpotVisual then stacks
 * boxes at the spot. Throughout, a map Vector2's Y becomes the 3D Z axis and baseY is the floor
 * height. The lodge methods add pieces to a StaticFloorBatches or directly under _houseRoot. The
 * infirmary methods parent panels and labels under a new Node3D turned by 0 or π, so those child
 * offsets are local to that node.
 */
using Godot;
using System;
using System.Linq;
using Vector2 = System.Numerics.Vector2;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Handles five named styles and draws a cabinet for any other style. Each box is centred on
    /// position.X/position.Y, with its Y centre set to baseY plus half its height so it rests on
    /// the base; for example, the 2.3-high furnace is centred at baseY + 1.15.
    /// </summary>
    private void AddBehindHideSpotVisual(
        int id, HideSpotVisualStyle style, Vector2 position, float baseY,
        float width, float depth, Texture2D? wood)
    {
        var dark = new Color("#261b15");
        switch (style)
        {
            case HideSpotVisualStyle.Furnace:
                AddBox($"Hide{id}Furnace", new(position.X, baseY + 1.15f, position.Y),
                    new(width, 2.3f, depth), new Color("#1b1a18"));
                // An X offset of −0.51 × width lies just past the −X face (half-width is 0.5 ×
                // width), so the 0.1-thick door stands out from that face.
                AddBox($"Hide{id}FurnaceDoor", new(position.X - width * 0.51f, baseY + 0.92f, position.Y),
                    new(0.1f, 0.9f, depth * 0.58f), new Color("#3a2b24"));
                break;
            case HideSpotVisualStyle.ButcherBlock:
                AddBox($"Hide{id}BlockBase", new(position.X, baseY + 0.45f, position.Y),
                    new(width, 0.9f, depth), new Color("#30251d"), wood, 0.72f);
                // The top is 0.14 wider and deeper than the base, so it overhangs 0.07 on each
                // side. It spans 0.89 to 1.07 above baseY, just over the base's 0.9 top.
                AddBox($"Hide{id}BlockTop", new(position.X, baseY + 0.98f, position.Y),
                    new(width + 0.14f, 0.18f, depth + 0.14f), new Color("#65452d"), wood, 0.86f);
                break;
            case HideSpotVisualStyle.FoldingScreen:
                AddBox($"Hide{id}ScreenPlinth", new(position.X, baseY + 0.11f, position.Y),
                    new(width, 0.22f, depth), dark, wood, 0.72f);
                // Draws three panels for panel = −1, 0 and 1, spaced ±0.28 × depth along Z, each
                // 0.22 × depth thick; only the middle one gets the other colour.
                for (var panel = -1; panel <= 1; panel++)
                    AddBox($"Hide{id}Screen{panel}", new(position.X, baseY + 1.55f, position.Y + panel * depth * 0.28f),
                        new(width, 3.1f, depth * 0.22f),
                        panel == 0 ? new Color("#3c1821") : new Color("#2d1219"));
                break;
            case HideSpotVisualStyle.DeadTree:
                // The trunk is centred at 1.75 with a height of 2.8, so it spans 0.35 to 3.15 and
                // starts inside the 0.72-high planter.
                AddBox($"Hide{id}Planter", new(position.X, baseY + 0.36f, position.Y), new(width, 0.72f, depth), new("#34403a"));
                AddBox($"Hide{id}Trunk", new(position.X, baseY + 1.75f, position.Y),
                    new(width * 0.38f, 2.8f, depth * 0.36f), new Color("#272018"), wood, 0.62f);
                break;
            case HideSpotVisualStyle.Trunks:
                AddBox($"Hide{id}TrunkBase", new(position.X, baseY + 0.42f, position.Y),
                    new(width, 0.84f, depth), new Color("#332319"), wood, 0.75f);
                // The band is 0.05 deeper and slightly taller than the base, so it shows through
                // both Z faces and the top.
                AddBox($"Hide{id}TrunkBand", new(position.X, baseY + 0.44f, position.Y),
                    new(width * 0.12f, 0.9f, depth + 0.05f), new Color("#17110e"));
                break;
            default:
                AddBox($"Hide{id}Cabinet", new(position.X, baseY + 1.35f, position.Y),
                    new(width, 2.7f, depth), dark, wood, 0.72f);
                // The crown is centred at 2.78 with a height of 0.15, just over the body's 2.7
                // top, and overhangs by 0.1 on each side.
                AddBox($"Hide{id}CabinetCrown", new(position.X, baseY + 2.78f, position.Y),
                    new(width + 0.2f, 0.15f, depth + 0.2f), new("#17110e"));
                break;
        }
    }

    private void AddAboveHideSpotVisual(
        int id, HideSpotVisualStyle style, Vector2 position, float baseY,
        float width, float depth, Texture2D? wood)
    {
        // PipeRack and Rafters get a raised shelter instead of the default body, platform, strips
        // and rungs.
        if (style is HideSpotVisualStyle.PipeRack or HideSpotVisualStyle.Rafters)
        {
            AddRaisedServiceShelter(id, style, position, baseY, width, depth, wood);
            return;
        }
        AddBox($"Hide{id}Body", new(position.X, baseY + 0.66f, position.Y), new(width, 1.32f, depth),
            new Color("#302118"), wood, 0.7f);
        AddBox($"Hide{id}Platform", new(position.X, baseY + 1.34f, position.Y),
            new(width, 0.24f, depth), new Color("#261b15"), wood, 0.78f);
        // The strips sit at 0.3, 0.6 and 0.9 above baseY, and the Z offset of −0.505 × depth puts
        // them just outside the −Z face.
        for (var detail = 1; detail <= 3; detail++)
            AddBox($"Hide{id}Detail{detail}", new(position.X, baseY + detail * 0.3f, position.Y - depth * 0.505f),
                new(width * 0.82f, 0.08f, 0.08f), new Color("#17110e"));
        // Draws five rungs from 0.25 to 1.29 above baseY in steps of 0.26, offset toward −X by
        // 0.39 × width.
        for (var rung = 0; rung < 5; rung++)
            AddBox($"Hide{id}Rung{rung}", new(position.X - width * 0.39f, baseY + 0.25f + rung * 0.26f, position.Y),
                new(0.72f, 0.08f, 0.13f), new Color("#4a3525"));
    }

    private void AddRaisedServiceShelter(
        int id, HideSpotVisualStyle style, Vector2 position, float baseY,
        float width, float depth, Texture2D? wood)
    {
        var dark = MakeMaterial(new Color("#515652"), 0, null, 1f, 0.57f, 0.62f);
        var midpoint = new Vector3(position.X, baseY, position.Y);
        // This value is half the depth, with its sign opposite to position.Y, so it points toward
        // the Z = 0 line. For example, with depth 1, position.Y = 3 gives −0.5 and position.Y = −3
        // gives +0.5. A position.Y of +0 also gives −0.5.
        var outward = -MathF.CopySign(depth * 0.5f, position.Y);

        if (style == HideSpotVisualStyle.PipeRack)
        {
            AddBox($"PipeHousing{id}", midpoint + Vector3.Up * 0.67f,
                new(width - 0.06f, 1.3f, depth - 0.05f), new Color("#242a29"),
                LoadMansionSurface("damaged_plaster"), 1.2f);
            // Using Height = width and a π/2 turn about Z lays each cylinder along X, so the three
            // pipes span the width on the outward face.
            var exposedPipe = new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.08f, Height = width, RadialSegments = 12 };
            foreach (var height in new[] { 0.37f, 0.73f, 1.09f })
                AddPrimitive(_houseRoot, exposedPipe, midpoint + new Vector3(0, height, outward),
                    dark, null, new Vector3(0, 0, MathF.PI / 2f));
        }
        else
        {
            // The three beams have Y centres at 0.21, 0.63 and 1.05. Each is 0.402 tall, which
            // leaves 0.018 gaps. They shift by −0.054, 0 and +0.054 in X and narrow by 4.5 % per
            // step.
            const float beamSpacing = 0.42f;
            for (var beam = 0; beam < 3; beam++)
            {
                var beamCenter = midpoint + new Vector3((beam - 1) * 0.054f, (beam + 0.5f) * beamSpacing, 0);
                AddBox($"RafterTrunk{id}_{beam}", beamCenter,
                    new(width * (1f - beam * 0.045f), beamSpacing - 0.018f, depth),
                    new Color("#483427"), wood, 1.15f);
                // Two straps per beam sit at ±0.3 × width, just beyond the outward face (factor
                // 1.033).
                foreach (var edge in new[] { -0.30f, 0.30f })
                    AddPrimitive(_houseRoot, new BoxMesh { Size = new(0.073f, beamSpacing + 0.012f, 0.03f) },
                        beamCenter + new Vector3(width * edge, 0, outward * 1.033f), dark);
            }
        }

        // Both shelter styles share this walkway at 1.35 above baseY.
        AddTiledBox($"RaisedWalkway{id}", midpoint + Vector3.Up * 1.35f,
            new(width + 0.12f, 0.16f, depth + 0.05f), new Color("#382b22"), wood, 1.28f);
        var shutter = MakeMaterial(new Color("#574336"), 0, wood, 1.25f, 0.94f);
        // Both shutter posts and rails sit at the same X shift of -0.22 × width and just beyond
        // the outward face.
        float shutterZ = outward * 1.14f, shutterX = -width * 0.22f;
        // The two posts are 1.4 tall and centred at 0.7, so they stand on the base 0.56 apart. The
        // four rails that follow sit at 0.259, 0.518, 0.777 and 1.036.
        foreach (var edge in new[] { -0.28f, 0.28f })
            AddPrimitive(_houseRoot, new BoxMesh { Size = new(0.065f, 1.4f, 0.08f) },
                midpoint + new Vector3(shutterX + edge, 0.7f, shutterZ), shutter);
        for (var rail = 1; rail <= 4; rail++)
            AddPrimitive(_houseRoot, new BoxMesh { Size = new(0.6f, 0.052f, 0.11f) },
                midpoint + new Vector3(shutterX, rail * 0.259f, shutterZ), shutter);
    }

    /// <summary>
    /// Returns on the first match, so the order of the checks decides overlaps. The bed rule comes
    /// before any label test, and "Pipe shelf" yields PipeRack because "pipe" is tested before
    /// "shel". The substring "shel" matches both "shelf" and "shelves". A label with no match falls
    /// back on Kind, and any kind other than Under or Above gives Cabinet.
    /// </summary>
    private static HideSpotVisualStyle ResolveHideSpotVisualStyle(HideSpotState hideSpot)
    {
        var label = hideSpot.Label;
        if (HidingRules.IsBed(hideSpot)) return HideSpotVisualStyle.Bed;
        if (label.Contains("pew", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.Pew;
        if (label.Contains("crib", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.Crib;
        if (label.Contains("furnace", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.Furnace;
        if (label.Contains("butcher", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.ButcherBlock;
        if (label.Contains("screen", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.FoldingScreen;
        if (label.Contains("tree", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.DeadTree;
        if (label.Contains("trunk", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.Trunks;
        if (label.Contains("pipe", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.PipeRack;
        if (label.Contains("shel", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.Shelves;
        if (label.Contains("rafter", StringComparison.OrdinalIgnoreCase)) return HideSpotVisualStyle.Rafters;
        if (label.Contains("cabinet", StringComparison.OrdinalIgnoreCase) || label.Contains("trophy", StringComparison.OrdinalIgnoreCase))
            return HideSpotVisualStyle.Cabinet;
        return hideSpot.Kind switch
        {
            HideSpotKind.Under => HideSpotVisualStyle.Table,
            HideSpotKind.Above => HideSpotVisualStyle.Shelves,
            _ => HideSpotVisualStyle.Cabinet
        };
    }

    private void BuildHuntingLodgeYards(
        HouseState house,
        MansionRoom ford,
        MansionRoom woods,
        MansionRoom lane,
        StaticFloorBatches batches,
        Texture2D? wood)
    {
        var ground = BuildOutbuildingGroundMaterial();
        // Adds one ground slab per yard, 0.24 thick and placed with an offset of −0.12, half its
        // thickness. A yard of kind EscapeHatch gets a different node name.
        foreach (var yard in new[] { ford, woods, lane })
            AddPrimitive(_houseRoot, new BoxMesh { Size = new(yard.Size.X, 0.24f, yard.Size.Y) },
                SpatialPosition(yard.Center, yard.Floor, -0.12f), ground,
                name: yard.Kind == MansionRoomKind.EscapeHatch ? "ServiceLaneGround" : "LodgeYardGround");

        AddRoomWater(house.Style, ford);
        AddHuntingLodgeShingleBanks(ford);

        var decoy = SpatialPosition(HuntingLodgeCaseRules.DecoyPosition(woods), woods.Floor);
        // The 1.02-high post is centred at 0.51, and the horn that follows sits on its top at
        // 1.02.
        batches.Add("BlindWhistlePost", decoy + Vector3.Up * 0.51f, new(0.13f, 1.02f, 0.13f),
            new Color("#554539"), wood);
        batches.Add("BlindWhistleHorn", decoy + new Vector3(0, 1.02f, -0.05f), new(0.26f, 0.15f, 0.31f),
            new Color("#82693f"));

        // Seeding from the layout seed means the same layout reproduces the same tree row on every
        // build.
        var random = new Random(house.Layout.Seed ^ 20235656);
        var trunk = MakeMaterial(new Color("#3a2f26"), 0, wood, 1f, 0.94f);
        var canopy = MakeMaterial(new Color("#252c24"), 0, null, 1f, 0.94f);
        var trunkMesh = new CylinderMesh { TopRadius = 0.13f, BottomRadius = 0.22f, Height = 5.8f, RadialSegments = 6 };
        var canopyMesh = new CylinderMesh { TopRadius = 0.04f, BottomRadius = 1.45f, Height = 3.8f, RadialSegments = 7 };
        var outerX = woods.Center.X + woods.Size.X * 0.5f;
        // Places 12 trees 1.55 to 5.95 beyond the woods' +X edge. Each tree lies inside its own
        // 1.37-long Z band starting at the woods' −Z edge, so the row spans 16.44 whatever the
        // room's depth. The origin Y is 0, not the room's floor height.
        for (var row = 0; row < 12; row++)
        {
            var origin = new Vector3(
                outerX + 1.55f + random.NextSingle() * 4.4f, 0,
                woods.Center.Y - woods.Size.Y * 0.5f + (row + random.NextSingle()) * 1.37f);
            // A uniform scale from 0.8 to 1.32 also scales the trunk and crown heights. It scales
            // the Y placements below, so larger trees stand proportionally taller.
            var scale = Vector3.One * (0.8f + random.NextSingle() * 0.52f);
            AddPrimitive(_houseRoot, trunkMesh, origin + Vector3.Up * 2.35f * scale.Y, trunk, scale, name: "LodgePineTrunk");
            AddPrimitive(_houseRoot, canopyMesh, origin + Vector3.Up * 4.85f * scale.Y, canopy, scale, name: "LodgePineCrown");
        }
    }

    private void AddHuntingLodgeShingleBanks(MansionRoom ford)
    {
        var water = HuntingLodgeCaseRules.FordWaterHalfExtents(ford);
        // Each bank fills the space between the water's Z edge and the room's Z edge, less a 0.34
        // margin. For example, a room depth of 10 with a water half-depth of 3 gives 5 − 3 − 0.34
        // = 1.66, centred at ±3.83.
        var pebbleDepth = ford.Size.Y / 2f - water.Y - 0.34f;
        var shingle = MakeMaterial(new Color("#725f49"), 0, LoadMansionSurface("damaged_plaster"), 1f, 0.94f);
        // Emission brightens the shingle independently of scene light.
        shingle.EmissionEnabled = true;
        shingle.Emission = new Color("#4d3927");
        shingle.EmissionEnergyMultiplier = 0.37f;
        ConfigureWorldAlignedBoxTexture(shingle, 0.82f);
        var bank = new BoxMesh { Size = new(water.X * 2f, 0.012f, pebbleDepth) };
        foreach (var side in new[] { -1f, 1f })
        {
            var center = SpatialPosition(ford.Center, ford.Floor, 0.013f) +
                         new Vector3(0, 0, side * (water.Y + pebbleDepth / 2f));
            AddPrimitive(_houseRoot, bank, center, shingle, name: "FordDryShingleBank");
        }
    }

    private void AddHuntingLodgeBoundary(StaticFloorBatches batches, HouseWall wall, MansionRoom woods, Texture2D? wood)
    {
        // Blind walls are lower, at 2.5 against 3.55, and are the only ones that get the cap and
        // supports below.
        var blind = HuntingLodgeCaseRules.IsBlindWall(wall, woods);
        var height = blind ? 2.5f : 3.55f;
        var size = new Vector3(wall.HalfExtents.X * 2f, height, wall.HalfExtents.Y * 2f);
        var center = new Vector3(wall.Center.X, height * 0.5f, wall.Center.Y);
        batches.Add(blind ? "HuntingBlind" : "LodgeYardBoundary", center, size,
            blind ? new("#5f5140") : new("#454133"), wood, 0.92f);

        // The occluder matches the wall's box, so the wall hides what lies behind it for Godot's
        // occlusion culling.
        _houseRoot.AddChild(new OccluderInstance3D
        {
            Position = center,
            Occluder = new BoxOccluder3D { Size = size }
        });
        if (!blind) return;
        // The cap's 0.7 depth and the supports' +0.3 Z offset are fixed and do not depend on the
        // wall's thickness.
        batches.Add("BlindCap", center + Vector3.Up * (height * 0.5f - 0.075f),
            new(size.X, 0.15f, 0.7f), new Color("#413525"), wood);
        // Supports start 0.32 in from the −X end and repeat every 2.8 while they stay under the +X
        // half-extent. For example, a half-extent of 4 gives −3.68, −0.88 and 1.92.
        for (var support = -wall.HalfExtents.X + 0.32f; support < wall.HalfExtents.X; support += 2.8f)
            batches.Add("BlindSupport", center + new Vector3(support, 0, 0.3f),
                new(0.17f, height, 0.12f), new Color("#4c3e30"), wood);
    }

    private void AddInfirmarySecurityOffice(MansionRoom room)
    {
        // This value is +1 for a room centred at negative Z and −1 otherwise. It moves the board
        // to the Z edge farther from Z = 0, 0.032 inside it. For example, a centre Y of −5 and a
        // depth of 6 give −5 − 2.968 = −7.968. It also turns the board by 0 or π.
        var wallOrientation = room.Center.Y < 0f ? 1f : -1f;
        var steel = MakeMaterial(new Color("#43554f"), 0f, null, 1f, 0.76f);
        var dark = MakeMaterial(new Color("#283a35"), 0f, null, 1f, 0.9f);
        var boardCenter = new Vector3(
            room.Center.X - 2.15f,
            room.Floor * FloorHeight + 1.82f,
            room.Center.Y - wallOrientation * (room.Size.Y * 0.5f - 0.032f));
        var wardBoard = new Node3D
        {
            Name = "SecurityWardBoard",
            Position = boardCenter,
            Rotation = Vector3.Up * (wallOrientation > 0 ? 0f : MathF.PI)
        };
        _houseRoot.AddChild(wardBoard);

        AddInfirmaryPanel(wardBoard, new(1.94f, 1.21f, 0.055f), Vector3.Zero, steel);
        AddInfirmaryPanel(wardBoard, new(1.8f, 1.06f, 0.025f), Vector3.Back * 0.033f, dark);
        // The labels sit at local Z 0.052, just in front of the inner panel's face at about
        // 0.0455.
        AddInfirmaryLabel(wardBoard, "Security Office", new(0f, 0.37f, 0.052f), 0.0031f, new("#e2e8d9"));
        AddInfirmaryLabel(wardBoard, "Ward circuit", new(0f, 0.16f, 0.052f), 0.0024f, new("#b8d4b9"));
        // Draws a 3 × 5 grid of 15 small indicator panels below the labels.
        for (var row = -1; row <= 1; row++)
            for (var column = -2; column <= 2; column++)
                AddInfirmaryPanel(wardBoard, new(0.19f, 0.077f, 0.004f),
                    new(column * 0.25f, row * 0.12f - 0.19f, 0.051f), steel);
    }

    /// <summary>
    /// Returns a point in the station's local space: the console's offset from the site, raised to
    /// 1.43 and moved 0.4 along Z in the wallOrientation direction. The terminal's own rotation
    /// does not affect this returned point.
    /// </summary>
    private Vector3 BuildInfirmaryWardTerminal(Node3D station, MansionRoom room, ObservatoryCaseSite site)
    {
        var consolePosition = InfirmarySecurityRules.ConsolePosition(room);
        var local = consolePosition - site.Position;
        var wallOrientation = room.Center.Y < 0f ? 1f : -1f;
        var steel = MakeMaterial(new Color("#373e39"), 0f, null, 1f, 0.67f, 0.48f);
        var gauge = MakeMaterial(new Color("#66766d"), 0f, null, 1f, 0.61f, 0.23f);
        var dark = MakeMaterial(new Color("#1f2623"), 0f, null, 1f, 0.53f);
        var screen = MakeMaterial(new Color("#12322e"), 0.32f, null, 1f, 0.36f, 0f);
        var healthyCurve = MakeMaterial(new Color("#659f82"), 0.55f, null, 1f, 0.32f, 0f);
        var brass = MakeMaterial(new Color("#a89a66"), 0f, null, 1f, 0.48f, 0.24f);
        // The terminal is placed by the console's 2D offset from the site, so the station is
        // expected to sit at the site's position.
        var terminal = new Node3D
        {
            Name = "WardIsolationTerminal",
            Position = new(local.X, 0f, local.Y),
            Rotation = Vector3.Up * (wallOrientation > 0 ? 0f : MathF.PI)
        };
        station.AddChild(terminal);

        // The 0.88-high body is centred at 0.44, so it starts at the station's local Y of 0. The
        // gauge strip that follows caps it at 0.92.
        AddInfirmaryPanel(terminal, new(1.96f, 0.88f, 0.9f), Vector3.Up * 0.44f, steel);
        AddInfirmaryPanel(terminal, new(1.96f, 0.066f, 0.9f), Vector3.Up * 0.89f, gauge);

        // The monitor parts all share X −0.37, and each layer sits further forward in Z: housing,
        // bezel, screen, then trace.
        AddInfirmaryPanel(terminal, new(0.69f, 0.39f, 0.41f), new(-0.37f, 1.11f, -0.16f), steel);
        AddInfirmaryPanel(terminal, new(0.59f, 0.31f, 0.041f), new(-0.37f, 1.11f, 0.052f), dark);
        AddInfirmaryPanel(terminal, new(0.49f, 0.242f, 0.012f), new(-0.37f, 1.11f, 0.079f), screen);
        AddInfirmaryPanel(terminal, new(0.32f, 0.009f, 0.004f), new(-0.37f, 1.095f, 0.086f), healthyCurve);
        for (var sample = -1; sample <= 1; sample++)
        {
            // The three sample marks sit at X −0.472, −0.37 and −0.268.
            var x = -0.37f + sample * 0.102f;
            AddInfirmaryPanel(terminal, new(0.045f, 0.029f, 0.004f), new(x, 1.16f, 0.086f), healthyCurve);
            AddInfirmaryPanel(terminal, new(0.006f, 0.04f, 0.004f), new(x, 1.125f, 0.086f), healthyCurve);
        }
        AddInfirmaryPanel(terminal, new(0.6f, 0.035f, 0.3f), new(0.38f, 0.94f, 0.22f), dark);
        // Lays out a 3 × 2 key grid at X 0.22, 0.36 and 0.50, and at Z 0.16 and 0.262.
        for (var key = -1; key <= 1; key++)
            for (var row = 0; row < 2; row++)
                AddInfirmaryPanel(terminal, new(0.095f, 0.035f, 0.074f),
                    new(0.36f + key * 0.14f, 0.97f, 0.16f + row * 0.102f), gauge);
        AddPrimitive(terminal, new CylinderMesh { TopRadius = 0.071f, BottomRadius = 0.082f, Height = 0.065f },
            new(0.74f, 0.97f, 0.22f), brass);
        // The five legend strips are 0.048 apart, from 0.44 to 0.632, on the body's front face at
        // Z 0.451.
        for (var legend = 0; legend < 5; legend++)
            AddInfirmaryPanel(terminal, new(0.37f, 0.019f, 0.006f),
                new(-0.58f, 0.44f + legend * 0.048f, 0.451f), dark);
        foreach (var side in new[] { -1f, 1f })
            AddInfirmaryPanel(terminal, new(0.042f, 0.4f, 0.055f),
                new(side * 0.42f, 1.13f, 0.39f), steel);

        return new Vector3(local.X, 1.43f, local.Y + 0.4f * wallOrientation);
    }

    private static void AddInfirmaryPanel(Node3D root, Vector3 size, Vector3 position, Material material)
    {
        AddPrimitive(root, new BoxMesh { Size = size }, position, material);
    }

    private static void AddInfirmaryLabel(Node3D root, string text, Vector3 position, float pixelSize, Color color)
    {
        // A single-sided Label3D is visible only from its front. AutoTranslateMode Always runs the
        // text through Godot's translation lookup.
        root.AddChild(new Label3D
        {
            Text = text,
            Position = position,
            Modulate = color,
            PixelSize = pixelSize,
            FontSize = 34,
            OutlineSize = 4,
            OutlineModulate = new Color("#18221d"),
            DoubleSided = false,
            AutoTranslateMode = Node.AutoTranslateModeEnum.Always
        });
    }
}
