/*
 * Furnishes each floor of the house with boxes, primitives, candle lights and scanned shelter
 * models, and wobbles a room's fixture when a route-crossing incident lands in that room. Floor
 * index drives everything: a floor's base height is floor * FloorHeight, and generated names carry
 * an "F{floor}" prefix. Floors 0 and 1 get their own layouts, and any other index falls through to
 * the library and attic set. Most pieces are parented to _houseRoot. The cellar water is the
 * exception: it is added directly to this node.
 */
using System;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Plays only for RoomRouteCrossed incidents whose floor and position resolve to a route zone
    /// with a registered fixture. The cue and the wobble run on the same path.
    /// </summary>
    void PresentRoomRouteCrossing(WorldIncident incident)
    {
        // Any failed check returns before the cue. A local player crossing a zone whose room has
        // no entry in _roomRouteFixtures therefore gets no feedback either.
        if (_simulation is null || incident.Kind != IncidentKind.RoomRouteCrossed
            || incident.Floor is not { } floor
            || RoomRouteRules.At(_simulation.State.House, floor, incident.Position)
                is not { } zone || !_roomRouteFixtures.TryGetValue(zone.RoomId, out var fixture))
            return;
        // The text cue is shown only for the local actor's own crossings, while the wobble below
        // plays for every actor.
        if (incident.SourceActorId == _localActorId)
            ShowActionFeedback(RoomRouteRules.CrossingCue(zone.Hazard));
        // Deep water and steam jet zones give the cue but never a fixture wobble.
        if (zone.Hazard is RoomRouteHazard.DeepWater or RoomRouteHazard.SteamJet) return;
        // BindNode ties the tween to the fixture, so it halts while the fixture is outside the
        // tree and is killed if the fixture is freed. The three steps run in sequence over 0.57 s
        // in total. The y rotation swings to 0.19 rad, back past centre to -0.08 rad, then settles
        // at 0.
        var tween = GetTree().CreateTween().BindNode(fixture);
        tween.TweenProperty(fixture, "rotation:y", .19f, .11);
        tween.TweenProperty(fixture, "rotation:y", -.08f, .18);
        tween.TweenProperty(fixture, "rotation:y", 0f, .28);
    }
    /// <summary>
    /// Every floor gets the hall and gallery runners. The props then depend on the floor: floor 0
    /// gets the portrait and two candles, floor 1 the bedroom set and one candle, and any other
    /// floor the library shelves, trunk and ritual table with two candles. For floor 2, every part
    /// sits at y = 2 * FloorHeight and is named like "F2HallRunner".
    /// </summary>
    void AddHauntedProps(Texture2D portrait, Texture2D wood, int floor)
    {
        float y = floor * FloorHeight; string n = $"F{floor}";
        var dark = new Color("#211a16");
        AddBox(n + "HallRunner", new Vector3(0, y + .025f, .5f), new Vector3(18f, .035f, 2.4f), new Color("#341016"), null);
        AddBox(n + "GalleryRunner", new Vector3(0, y + .026f, -20f), new Vector3(54f, .036f, 2.1f), new Color("#281014"), null);
        // The portrait is 0.08 deep at z -15.04, so its front face at -15.0 sits 0.06 proud of the
        // 0.12-deep frame at z -15.12.
        if (floor == 0) { AddBox(n + "PortraitFrame", new Vector3(-13, y + 1.85f, -15.12f), new Vector3(2.8f, 3.3f, .12f), new Color("#3e2d18"), null); AddBox(n + "Portrait", new Vector3(-13, y + 1.85f, -15.04f), new Vector3(2.35f, 2.95f, .08f), Colors.White, portrait); AddCandle(new Vector3(-15, y + 1.04f, -9)); AddCandle(new Vector3(24.9f, y + 2.42f, -8.6f)); }
        else if (floor == 1) { AddBox(n + "BedFrame", new Vector3(14.5f, y + .4f, 11.2f), new Vector3(4.6f, .42f, 2.5f), dark, wood, .9f); AddBox(n + "Mattress", new Vector3(14.5f, y + .7f, 11.2f), new Vector3(4.1f, .35f, 2.2f), new Color("#5c584e"), null); AddBox(n + "Headboard", new Vector3(16.6f, y + 1.25f, 11.2f), new Vector3(.24f, 2.2f, 2.7f), dark, wood, .8f); AddBox(n + "Wardrobe", new Vector3(-19.5f, y + 1, 10.5f), new Vector3(1.1f, 2, 3.8f), dark, wood, .75f); AddBox(n + "Crib", new Vector3(-10, y + .52f, 18), new Vector3(2.4f, .18f, 1.4f), new Color("#30251e"), wood, .8f); AddCandle(new Vector3(-19.1f, y + 2.15f, 10.5f)); }
        else { AddBox(n + "LibraryShelfA", new Vector3(-33.8f, y + 1.55f, -20), new Vector3(1f, 3.1f, 8f), dark, wood, .65f); AddBox(n + "LibraryShelfB", new Vector3(-28, y + 1.55f, -24.8f), new Vector3(8f, 3.1f, .8f), dark, wood, .65f); AddBox(n + "Trunk", new Vector3(15, y + .48f, -8), new Vector3(2.6f, .96f, 1.3f), new Color("#332319"), wood, .75f); AddBox(n + "RitualTable", new Vector3(3, y + .72f, 18), new Vector3(3.2f, .18f, 2.2f), dark, wood, .8f); AddCandle(new Vector3(2.4f, y + 1.02f, 18)); AddCandle(new Vector3(3.6f, y + 1.02f, 18)); }
    }
    /// <summary>
    /// Clutter uses three crate stacks at floor-specific spots, six chairs at the same spots on
    /// every floor, one sofa and two cabinets. All names carry the "F{floor}Clutter" prefix.
    /// </summary>
    void AddRoomClutter(Texture2D wood, int floor)
    {
        float y = floor * FloorHeight; string prefix = $"F{floor}Clutter"; var dark = new Color("#281d17");
        // Floors 0 and 1 have their own accent colour, and every higher floor shares the third.
        var crate = new Color("#493425"); var accent = floor switch { 0 => new Color("#3e1820"), 1 => new Color("#25313a"), _ => new Color("#342d25") };
        var crates = floor switch { 0 => new[] { new Vector2(-31, 20), new Vector2(5, -20), new Vector2(30, 10) }, 1 => new[] { new Vector2(-30, 0), new Vector2(5, 20), new Vector2(29, -20) }, _ => new[] { new Vector2(-28, 10), new Vector2(-2, -9), new Vector2(25, 20) } };
        // Each stack is a 0.84-tall base crate plus a smaller crate shifted 0.9 in x and 0.55 in
        // z, raised to y + 0.95 so it overhangs the base.
        for (int i = 0; i < crates.Length; i++) { var spot = crates[i]; AddBox($"{prefix}Crate{i}A", new Vector3(spot.X, y + .42f, spot.Y), new Vector3(1.25f, .84f, 1.15f), crate, wood, .58f); AddBox($"{prefix}Crate{i}B", new Vector3(spot.X + .9f, y + .95f, spot.Y + .55f), new Vector3(.85f, .8f, .8f), dark, wood, .52f); }
        var chairs = new[] { new Vector2(-30, -1), new Vector2(-15, -20), new Vector2(-4, 10), new Vector2(8, -10), new Vector2(24, 18), new Vector2(30, -9) };
        // Each chair back is centred 0.38 behind its seat and rises from about seat height to
        // 1.52.
        for (int i = 0; i < chairs.Length; i++) { var spot = chairs[i]; AddBox($"{prefix}ChairSeat{i}", new Vector3(spot.X, y + .56f, spot.Y), new Vector3(.9f, .16f, .85f), dark, wood); AddBox($"{prefix}ChairBack{i}", new Vector3(spot.X, y + 1.12f, spot.Y + .38f), new Vector3(.9f, .8f, .13f), dark, wood, 1.05f); }
        // The sofa slides 3 units in x per floor: x = 18 on floor 0, 15 on floor 1 and 12 on floor
        // 2. Its back is the accent colour darkened to 72% per channel.
        AddBox(prefix + "SofaBase", new Vector3(18 - floor * 3, y + .48f, -1.8f), new Vector3(4.5f, .82f, 1.65f), accent, null); AddBox(prefix + "SofaBack", new Vector3(18 - floor * 3, y + 1.18f, -2.5f), new Vector3(4.5f, 1.45f, .32f), new Color(accent.R * .72f, accent.G * .72f, accent.B * .72f, 1), null);
        // The two cabinets face each other at z -22 and 22, at x = 8 + 5 * floor. The z value
        // becomes part of the name, for example "F1ClutterCabinet-22".
        foreach (float z in new[] { -22f, 22f }) AddBox($"{prefix}Cabinet{z}", new Vector3(8 + floor * 5, y + 1.05f, z), new Vector3(3.8f, 2.1f, .72f), dark, wood, .48f);
    }
    /// <summary>
    /// Adds the fixed landmarks that identify the rooms on each floor. Floor 0 also calls the
    /// cellar, chapel, kitchen and chandelier builders, and floor 1 the nursery, trophy room and
    /// conservatory builders. Any other floor gets the library, servants' hall and rafters.
    /// </summary>
    void AddRoomIdentityLandmarks(Texture2D wood, int floor)
    {
        float y = floor * FloorHeight;
        if (floor == 0)
        {
            AddFloodedCellar(y); AddChapel(y, wood); AddKitchenRange(y, wood);
            AddBrokenChandelier(new Vector3(-13, y + 3.15f, -10));
            AddBox($"F{floor}DiningTable", new Vector3(-15, y + .78f, -9), new Vector3(6.2f, .18f, 1.6f), new Color("#2b1d15"), wood, .85f);
            // Chairs step 0.9 in x from -17.2 to -12.7 and alternate sides of the table. Even i
            // sits at z -10.35 and odd i at z -7.65.
            for (int i = 0; i < 6; i++) { var side = i % 2 == 0 ? -1 : 1; AddBox($"F{floor}DiningChair{i}", new Vector3(-17.2f + i * .9f, y + .48f, -9 + side * 1.35f), new Vector3(.45f, .96f, .45f), new Color("#241912"), wood, .78f); }
            AddBox($"F{floor}FurnaceBody", new Vector3(24, y + 1.15f, -9.4f), new Vector3(2.1f, 2.3f, 1.5f), new Color("#1b1a18"), wood, .6f); AddBox($"F{floor}FurnaceDoor", new Vector3(24, y + .95f, -8.55f), new Vector3(.9f, .9f, .12f), new Color("#2d2420"), null); AddBox($"F{floor}FurnaceFlue", new Vector3(24, y + 2.9f, -9.4f), new Vector3(.7f, 1.5f, .7f), new Color("#161513"), null);
            // The five small dark spheres zigzag in front of the furnace door, with z alternating
            // between -8.3 and -8.0.
            for (int i = 0; i < 5; i++) AddPrimitive(_houseRoot, LowPolySphere(.14f), new Vector3(22.9f + i * .32f, y + .12f, -8.3f + (i % 2) * .3f), MakeMaterial(new Color("#0c0c0c"), 0, null, 1, .94f));
            AddBox($"F{floor}ParlorHearth", new Vector3(0, y + .9f, -3.6f), new Vector3(3.2f, 1.8f, .5f), new Color("#2c2320"), null); AddBox($"F{floor}ParlorClock", new Vector3(-8.6f, y + 1.5f, 3.2f), new Vector3(.8f, 3, .5f), new Color("#241a12"), wood, .7f); AddPrimitive(_houseRoot, LowPolySphere(.28f), new Vector3(-8.6f, y + 2.35f, 3.45f), MakeMaterial(new Color("#8d7c4f"), .35f, null, 1, .94f));
            foreach (float z in new[] { -3.2f, 3.2f }) AddBox($"F{floor}ParlorSofa{z}", new Vector3(z, y + .55f, 2.6f), new Vector3(2.4f, .85f, 1), new Color("#33302c"), null);
        }
        else if (floor == 1)
        {
            AddNurseryDetails(y, wood); AddTrophyRoom(y, wood); AddDeadConservatory(y, wood);
            AddBox($"F{floor}Wardrobe", new Vector3(16.2f, y + 1.35f, 13.8f), new Vector3(1.4f, 2.7f, 1.2f), new Color("#241a12"), wood, .75f);
            AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .85f, BottomRadius = .65f, Height = .62f, RadialSegments = 9 }, new Vector3(-23, y + .42f, 8.5f), MakeMaterial(new Color("#6f7268"), 0, null, 1, .94f));
            AddBox($"F{floor}WaterCloset", new Vector3(-16, y + .55f, 11.5f), new Vector3(.7f, 1.1f, .7f), new Color("#5d6157"), null); AddBox($"F{floor}FoldingScreen", new Vector3(-19.2f, y + 1.35f, 10.9f), new Vector3(1.8f, 2.2f, .12f), new Color("#3c2f28"), wood, .66f);
        }
        else
        {
            // The four shelves stand side by side, 1.8 apart, from x -31.5 to -26.1.
            for (int i = 0; i < 4; i++) AddBox($"F{floor}LibraryShelf{i}", new Vector3(-31.5f + i * 1.8f, y + 1.6f, -22), new Vector3(1.2f, 3.2f, .5f), new Color("#20150f"), wood, .7f);
            var dark = new Color("#281d17"); AddBox("F2ServantsTable", new Vector3(-13, y + .65f, 10), new Vector3(3.1f, .18f, 1.4f), dark, wood, .8f);
            // The five bell spheres are spaced 0.7 apart across the 3.6-wide board, from x -14.4
            // to -11.6, just in front of its face.
            AddBox("F2ServantsBellBoard", new Vector3(-13, y + 2, 14.65f), new Vector3(3.6f, 1.25f, .1f), new Color("#3c2b20"), wood, .76f); for (int i = 0; i < 5; i++) AddPrimitive(_houseRoot, LowPolySphere(.12f), new Vector3(-14.4f + i * .7f, y + 2.18f, 14.52f), MakeMaterial(new Color("#72552d"), .1f, null, 1, .38f));
            AddBox("F2LibraryLadder", new Vector3(-31.5f, y + 1.3f, -20), new Vector3(.16f, 2.6f, .16f), new Color("#5a3b25"), wood, .68f);
            // Five rafters run 2 units apart from x 22.5 to 30.5, each 8.5 long in z at y + 3.1.
            for (int i = 0; i < 5; i++) AddBox($"F{floor}Rafter{i}", new Vector3(22.5f + i * 2, y + 3.1f, 20), new Vector3(.28f, .5f, 8.5f), new Color("#1a120d"), wood, .62f);
        }
    }
    void AddFloodedCellar(float baseY)
    {
        // Alpha transparency is switched on so the 0.62 alpha in the water colour actually renders
        // as see-through rather than opaque.
        var water = MakeMaterial(new Color(.08f, .16f, .17f, .62f), .06f, null, 1, .2f); water.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
        AddChild(new MeshInstance3D { Name = "FloodedCellarWater", Position = new Vector3(-29, baseY + .035f, -20), Mesh = new BoxMesh { Size = new Vector3(14, .025f, 8) }, MaterialOverride = water });
        // The 7.5-long pipes are rotated a quarter turn about x so they lie along z, spaced 3
        // apart at z -23, -20 and -17 along the cellar wall.
        for (int i = 0; i < 3; i++) AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .12f, BottomRadius = .12f, Height = 7.5f, RadialSegments = 6 }, new Vector3(-35.7f, baseY + 2.65f, -23 + i * 3), MakeMaterial(new Color("#303636"), 0, null, 1, .55f, .72f), new Vector3(Mathf.Pi / 2, 0, 0));
    }
    void AddChapel(float baseY, Texture2D wood)
    {
        // Pews step 2.2 in z, at 17, 19.2 and 21.4, and each back sits 0.34 behind its seat.
        for (int i = 0; i < 3; i++) { AddBox($"ChapelPew{i}", new Vector3(-29, baseY + .52f, 17 + i * 2.2f), new Vector3(7, .38f, .8f), new Color("#2b1b14"), wood, .68f); AddBox($"ChapelPewBack{i}", new Vector3(-29, baseY + .98f, 17.34f + i * 2.2f), new Vector3(7, .85f, .14f), new Color("#1b1210"), wood, .68f); }
        AddBox("ChapelAltar", new Vector3(-29, baseY + .82f, 24), new Vector3(4.2f, 1.65f, 1.15f), new Color("#241713"), wood, .72f);
        AddBox("ChapelStainedGlass", new Vector3(-29, baseY + 2.05f, 26.12f), new Vector3(4.4f, 2.7f, .06f), new Color("#5d2848"), null);
        // The cross pieces sit just in front of the stained glass pane, at z 26.04 and 26.03
        // against the pane's 26.12, so they read as set into the glass.
        AddBox("ChapelGlassCross", new Vector3(-29, baseY + 2.05f, 26.04f), new Vector3(.28f, 2.15f, .08f), new Color("#c1874f"), null); AddBox("ChapelGlassCrossbar", new Vector3(-29, baseY + 2.25f, 26.03f), new Vector3(1.55f, .24f, .08f), new Color("#c1874f"), null);
    }
    void AddBrokenChandelier(Vector3 position)
    {
        var material = MakeMaterial(new Color("#2a251f"), 0, null, 1, .48f, .7f); AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .04f, BottomRadius = .04f, Height = 1.25f, RadialSegments = 6 }, position + Vector3.Up * .38f, material);
        AddPrimitive(_houseRoot, new TorusMesh { InnerRadius = .66f, OuterRadius = .78f, Rings = 8, RingSegments = 8 }, position - Vector3.Up * .35f, material, null, new Vector3(.18f, 0, .12f));
        // Five slots lie 72 degrees apart on a 0.7 radius, and slot 2 is skipped, leaving four
        // candles and a visible gap. Slot 0, for example, lands at offset (0.7, -0.18, 0).
        for (int i = 0; i < 5; i++) { float angle = i / 5f * Mathf.Tau; var candle = position + new Vector3(MathF.Cos(angle) * .7f, -.18f, MathF.Sin(angle) * .7f); if (i != 2) AddCandle(candle); }
    }
    void AddKitchenRange(float baseY, Texture2D wood)
    {
        AddBox("KitchenRange", new Vector3(29, baseY + .92f, -22), new Vector3(5.2f, 1.82f, 1.35f), new Color("#282b2a"), null);
        // The three pots sit 1.45 apart on the range top. Each pot's bottom, at about y + 1.8,
        // meets the range's top at y + 1.83.
        for (int i = 0; i < 3; i++) AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .38f, BottomRadius = .32f, Height = .45f, RadialSegments = 7 }, new Vector3(27.5f + i * 1.45f, baseY + 2.02f, -22), MakeMaterial(new Color("#323b3b"), 0, null, 1, .5f, .65f));
        AddBox("KitchenButcherBlock", new Vector3(29, baseY + .75f, -18), new Vector3(4.2f, .2f, 2), new Color("#49301f"), wood, .68f);
    }
    void AddNurseryDetails(float baseY, Texture2D wood)
    {
        AddBox("NurseryRug", new Vector3(-10, baseY + .025f, 20), new Vector3(7, .035f, 4), new Color("#38242c"), null);
        // Blocks form a 3 by 2 grid: block % 3 picks the column at 1.4 spacing, block / 3 picks
        // the line at 1.1 spacing, and the two colors alternate.
        for (int block = 0; block < 6; block++) AddBox($"NurseryBlock{block}", new Vector3(-12 + block % 3 * 1.4f, baseY + .24f, 19 + block / 3 * 1.1f), new Vector3(.48f, .48f, .48f), block % 2 == 0 ? new Color("#65424a") : new Color("#4a5960"), wood, .9f);
        // The sphere stands on the rug beside the block grid, with its centre raised 0.34 so it
        // rests just above the rug surface.
        AddPrimitive(_houseRoot, LowPolySphere(.32f), new Vector3(-7.2f, baseY + .34f, 20.5f), MakeMaterial(new Color("#584b39"), 0, null, 1, .94f));
    }
    void AddTrophyRoom(float baseY, Texture2D wood)
    {
        // Plaques hang at x 17, 20 and 23. Each cone is turned a quarter turn about x so it points
        // out of the wall from just in front of its plaque.
        for (int i = 0; i < 3; i++) { float x = 17 + i * 3; AddBox($"TrophyPlaque{i}", new Vector3(x, baseY + 2.05f, -14.66f), new Vector3(1.6f, 1.55f, .12f), new Color("#2a1a13"), wood, .68f); AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .08f, BottomRadius = .32f, Height = .72f, RadialSegments = 5 }, new Vector3(x, baseY + 2.08f, -14.48f), MakeMaterial(new Color("#81705a"), 0, null, 1, .94f), new Vector3(Mathf.Pi / 2, 0, 0)); }
    }
    void AddDeadConservatory(float baseY, Texture2D wood)
    {
        // One wood-textured material is shared by the trunk and all branches.
        var wilted = MakeMaterial(new Color("#272018"), 0, wood, .62f, .94f);
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .18f, BottomRadius = .62f, Height = 3.2f, RadialSegments = 7 }, new Vector3(31, baseY + 1.6f, -1), wilted, new Vector3(0, 0, -.08f));
        // Branch angles run from -1.2 to 1.2 rad in 0.6 steps around the trunk top at radius 0.65,
        // and each branch is tilted by (cos a, 0, -sin a). For i = 2, a = 0, so the branch sits at
        // z offset +0.65 with rotation (1, 0, 0).
        for (int i = 0; i < 5; i++) { var angle = -1.2f + i * .6f; AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .04f, BottomRadius = .13f, Height = 1.8f, RadialSegments = 5 }, new Vector3(31 + MathF.Sin(angle) * .65f, baseY + 2.65f, -1 + MathF.Cos(angle) * .65f), wilted, new Vector3(MathF.Cos(angle), 0, -MathF.Sin(angle))); }
        AddBox("ConservatoryPlanter", new Vector3(31, baseY + .35f, -1), new Vector3(2.1f, .7f, 2.1f), new Color("#34403a"), null);
    }
    void AddCandle(Vector3 position)
    {
        // Each candle is a wax cylinder with an emissive flame sphere 0.22 above its base.
        AddPrimitive(_houseRoot, new CylinderMesh { TopRadius = .045f, BottomRadius = .055f, Height = .34f }, position, MakeMaterial(new Color("#b6a887"), 0, null, 1, .94f));
        AddPrimitive(_houseRoot, LowPolySphere(.055f), position + new Vector3(0, .22f, 0), MakeMaterial(new Color("#ff9b3d"), 1.8f, null, 1, .94f));
        // Every candle adds its own short-range OmniLight3D with shadows off, so adding candles
        // adds lights.
        var light = new OmniLight3D { Position = position + new Vector3(0, .24f, 0), LightColor = new Color("#f39a45"), LightEnergy = .28f, OmniRange = 2.4f, ShadowEnabled = false }; _houseRoot.AddChild(light);
    }
    /// <summary>
    /// Picks how a hide spot is drawn: the plain visual, a service cupboard, or a scanned bed or
    /// cabinet model with contact wear. Beds also get four legs.
    /// </summary>
    void AddScannedShelter(HideSpotState spot, Texture2D floorboards, MansionRoomKind? roomKind)
    {
        bool bed = HidingRules.IsBed(spot);
        // Above spots and non-bed Under spots use the plain hide-spot visual and get no scanned model,
        // contact wear or legs.
        if (spot.Kind == HideSpotKind.Above || (spot.Kind == HideSpotKind.Under && !bed)) { AddHideSpotVisual(spot, floorboards); return; }
        // A cabinet that TryAddServiceCupboard handles stops here, so no scanned model or wear is
        // added for it.
        if (!bed && TryAddServiceCupboard(spot, roomKind)) return;
        // The model fills the spot's footprint, whose half extents are doubled; for example, (1,
        // 0.5) gives a 2 by 1 base. Beds are 1.6 tall and turned a quarter turn. Cabinets are 2.5
        // tall and face 0 when the spot's y is below 0, otherwise pi.
        var model = AddScannedModel(bed ? "GothicBed_01" : "GothicCabinet_01", new Vector3(spot.Position.X, spot.Floor * FloorHeight, spot.Position.Y), new Vector3(spot.FootprintHalfExtents.X * 2, bed ? 1.6f : 2.5f, spot.FootprintHalfExtents.Y * 2), bed ? Mathf.Pi / 2 : spot.Position.Y < 0 ? 0 : Mathf.Pi, $"Shelter{spot.Id}");
        AddShelterContactWear(model, spot, floorboards);
        if (!bed) return;
        // The scanned model's first child is lifted by 0.27 so the bed mesh sits
        // on top of the legs added below instead of resting on the floor.
        model.GetChild<Node3D>(0, false).Position += Vector3.Up * 0.27f;
        // The shared material and mesh are reused for all four legs.
        var bedLegMaterial = MakeMaterial(new Color("#342318"), 0, null, 1, .91f);
        var bedLegMesh = new CylinderMesh { TopRadius = .084f, BottomRadius = .061f, Height = .286f, RadialSegments = 10 };
        // Legs go at 87% of the half extents, just inside each footprint corner, in the model's
        // own space so they turn with it. Centred at 0.135 with height 0.286, they reach about
        // 0.28, just under the 0.27 lift given to the bed mesh.
        var bedLegOffset = spot.FootprintHalfExtents * .87f;
        foreach (var xSign in new[] { -1, 1 }) foreach (var zSign in new[] { -1, 1 })
            AddPrimitive(model, bedLegMesh, new Vector3(xSign * bedLegOffset.X, .135f, zSign * bedLegOffset.Y), bedLegMaterial);
    }
}
