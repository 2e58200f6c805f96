/*
 * Builds the static 3D scene for one generated mansion floor: slabs with stair openings, walls
 * with occluders and trim, door lintels, optional outdoor case areas, and the dressing of each
 * interior room. Repeated box geometry is queued in a StaticFloorBatches and committed to
 * _houseRoot once at the end, while lights, window panes and individual boxes are added directly.
 * Outdoor rooms found through the case rules get dedicated builders and are then left out of the
 * ordinary room pass. It also works out actor foot and eye heights from stairs, hide spots and
 * wraith cling, and draws furniture for hide spots.
 */
using System;
using System.Linq;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    private void BuildGeneratedFloor(HouseState house, HouseLayout layout, int floor, MansionTheme theme,
        Texture2D wallpaper, Texture2D wood, Texture2D portrait)
    {
        // Base height of this floor. Every piece below is placed relative to it.
        var y = floor * FloorHeight;
        // Stairs arriving from below cut holes in this floor's slab. Stairs leaving upward cut
        // holes in the ceiling, so a stairwell is open through both slabs.
        var stairs = house.Staircases.Values.Where(stair => stair.UpperFloor == floor);
        var lowerStairs = house.Staircases.Values.Where(stair => stair.LowerFloor == floor);
        var floorSurface = LoadMansionSurface(theme.FloorSurface);
        // Each lookup is compared with null below, so a missing case area simply skips its
        // builder, its wall handling and its exclusion from the room pass.
        var field = FarmhouseCaseFieldRules.Field(house);
        var cellar = FarmhouseCaseFieldRules.Cellar(house);
        var ford = HuntingLodgeCaseRules.Ford(house);
        var woods = HuntingLodgeCaseRules.Woods(house);
        var serviceLane = HuntingLodgeCaseRules.ServiceLane(house);
        var gantry = ObservatoryCaseGantryRules.Gantry(house);
        var serviceRamp = ObservatoryCaseGantryRules.ServiceRamp(house);
        var manorGarden = ManorGardenRules.Garden(house);
        var manorGate = ManorGardenRules.Exit(house);
        // Slab depth: 36 for a farmhouse field or ford, 40 for an observatory gantry, 36 for a
        // manor garden, otherwise the layout depth. One unit is added on each axis, so a gantry
        // slab is 41 deep.
        var generatedWidth = field != null || ford != null ? 36f
            : gantry != null ? 40f
            : manorGarden != null ? 36f : layout.Depth;
        // The slab is kept in _floorSlabs so the asylum material swap, the rail-yard sky opening
        // and the outbuilding ground below can change it.
        _floorSlabs[floor] = AddSlabWithStairHoles($"Floor{floor}", y - 0.12f, 0.24f, stairs, theme.Floor,
            floorSurface, layout.Width + 1f, generatedWidth + 1f);
        if (house.Style == HouseStyle.Asylum)
            _floorSlabs[floor].Material = WardTileFloor(floorSurface, theme.Floor);
        var ceilingSurface = LoadMansionSurface("damaged_plaster");
        // With outbuildings present, this branch builds ground instead of a ceiling, so
        // _ceilingSlabs[floor] is not written for this floor.
        if (_presentOutbuildings)
        {
            BuildOutbuildingGround(house, layout, _floorSlabs[floor]);
        }
        else
        {
            // The ceiling sits 3.55 above the floor, the same height given to walls below.
            _ceilingSlabs[floor] = AddSlabWithStairHoles($"Ceiling{floor}", y + 3.55f, 0.18f, lowerStairs, theme.Ceiling,
                ceilingSurface, layout.Width + 1f, generatedWidth + 1f);
            if (_presentRailDepot)
            {
                // The ground floor and upper floors use different offsets, and upper floors also
                // open their floor slab with the same -4.8 offset.
                OpenRailYardSky(_ceilingSlabs[floor], layout,
                    floor == 0 ? 0.055f : -4.8f);
                if (floor > 0) OpenRailYardSky(_floorSlabs[floor], layout, -4.8f);
            }

            // Single throws unless the layout has exactly one DomeGallery room. It is only reached
            // on floor 2 of an observatory.
            if (house.Style == HouseStyle.Observatory && floor == 2)
                AddObservatoryDome(layout.Rooms.Single(room =>
                    room.Kind == MansionRoomKind.DomeGallery), _ceilingSlabs[floor]);
        }

        var walls = layout.Walls.Where(wall => wall.Floor == floor).ToArray();
        var batches = new StaticFloorBatches(floor);
        // Outdoor builders run only on floor 0, except the observatory gantry, which belongs to
        // floor 2.
        if (floor == 0 && field != null && cellar != null)
            BuildFarmhouseField(house, field, cellar, batches);
        if (floor == 0 && ford != null && woods != null && serviceLane != null)
            BuildHuntingLodgeYards(house, ford, woods, serviceLane, batches, wood);
        // The gantry is used on floor 2 and the service ramp on floor 0, otherwise null. The same
        // value drives the railing test and the room exclusion below.
        var observatoryPlatform = floor == 2 ? gantry : floor == 0 ? serviceRamp : null;
        if (observatoryPlatform != null) BuildObservatoryExterior(observatoryPlatform, batches);
        if (floor == 0 && manorGarden != null && manorGate != null)
            BuildManorGarden(house, manorGarden, manorGate, batches, wood);
        // The first matching special case replaces the ordinary wall and continue skips it, so the
        // order of these tests decides which treatment a wall gets.
        foreach (var wall in walls)
        {
            if (floor == 0 && cellar != null && wall.Center.Y < -18.3f)
            {
                AddFarmhouseBoundary(batches, wall, cellar, wood);
                continue;
            }

            if (floor == 0 && woods != null && wall.Center.Y < -18.3f)
            {
                AddHuntingLodgeBoundary(batches, wall, woods, wood);
                continue;
            }

            // Around an observatory platform, walls whose centre lies more than 20.3 from zero on
            // the Y axis become railings rather than solid walls.
            if (observatoryPlatform != null &&
                MathF.Abs(wall.Center.Y) > 20.3f)
            {
                AddObservatoryExteriorRail(batches, wall, y);
                continue;
            }

            if (floor == 0 && manorGarden != null &&
                MathF.Abs(wall.Center.Y) > 18.3f)
            {
                AddManorGardenWall(batches, wall, wood);
                continue;
            }

            if (_presentOutbuildings && IsOutbuildingBoundary(layout, wall))
            {
                AddOutbuildingFence(batches, wall, wood);
                continue;
            }

            if (_presentRailDepot && IsRailYardFence(layout, wall))
            {
                AddRailYardFence(batches, wall);
                continue;
            }

            // Half extents are doubled to a full size, and the centre is raised by half the 3.55
            // height so the wall's bottom is at y. For example, half extents (4, 0.1) give size
            // (8, 3.55, 0.2) and centre height y + 1.775.
            var size = new Vector3(wall.HalfExtents.X * 2f, 3.55f, wall.HalfExtents.Y * 2f);
            var center = new Vector3(wall.Center.X, y + size.Y / 2f, wall.Center.Y);
            // The occluder matches the wall box and goes straight onto _houseRoot, not into the
            // batches.
            _houseRoot.AddChild(new OccluderInstance3D { Position = center, Occluder = new BoxOccluder3D { Size = size } });
                // Floor 2 walls reuse the damaged plaster instead of the wallpaper.
                batches.Add("Wall", center, size, theme.Wall, floor == 2 ? ceilingSurface : wallpaper, 0.41666666f);
            AddGeneratedTrim(batches, wall, y, wood, theme);
        }

        foreach (var door in house.Doors.Values.Where(door => door.Floor == floor))
        {
            var horizontal = door.Orientation == DoorOrientation.Horizontal;
                // The lintel is centred at 3.15 and is 0.8 tall, so it spans 2.75 to 3.55 and
                // meets the ceiling. Horizontal doors stretch it along X, and others stretch it
                // along Z.
                batches.Add("Lintel", new Vector3(door.Position.X, y + 3.15f, door.Position.Y),
                    horizontal ? new Vector3(2.1f, 0.8f, 0.56f) : new Vector3(0.56f, 0.8f, 2.1f),
                    theme.Wall.Darkened(0.1f), wallpaper, 0.41666666f);
            AddRoomPlaques(house, door);
        }

        foreach (var passage in layout.ServicePassages.Where(passage => passage.Floor == floor))
            AddServicePassageVisual(passage, wallpaper, wood);

        // Rooms already built by an outdoor builder are skipped by reference. Null lookups never
        // equal a room, and with outbuildings present, outdoor rooms are skipped too.
        foreach (var room in layout.Rooms.Where(room => room.Floor == floor && room != field && room != cellar &&
                                                          room != ford && room != woods && room != serviceLane &&
                                                          room != observatoryPlatform && room != manorGarden &&
                                                          room != manorGate &&
                                                          (!_presentOutbuildings || !OutbuildingRules.IsOutdoors(room))))
            AddGeneratedRoom(house, room, wood, portrait, theme, batches);
        // All queued batch geometry is committed here in one step, so everything added to batches
        // earlier appears together.
        batches.AddTo(_houseRoot);
    }

    /// <summary>
    /// Each trim profile becomes a box running the wall's length, with WidthOverhang added on both
    /// axes. It sits at baseY plus the profile's CenterY. Lower profiles are batched as Trim and
    /// upper ones as Cornice.
    /// </summary>
    private static void AddGeneratedTrim(StaticFloorBatches batches, HouseWall wall, float baseY,
        Texture2D wood, MansionTheme theme)
    {
        void AddProfile(string family, TrimProfile profile, Color color)
        {
            var center = new Vector3(wall.Center.X, baseY + profile.CenterY, wall.Center.Y);
            var size = new Vector3(wall.HalfExtents.X * 2f + profile.WidthOverhang, profile.Height,
                wall.HalfExtents.Y * 2f + profile.WidthOverhang);
            batches.Add(family, center, size, color, wood, 0.1f / 0.15f);
        }

        foreach (var profile in LowerTrim) AddProfile("Trim", profile, theme.LowerTrim);
        foreach (var profile in UpperTrim) AddProfile("Cornice", profile, theme.UpperTrim);
    }

    /// <summary>
    /// The material and mesh are built on the first call and cached. Every window pane shares one
    /// QuadMesh and one _stormGlass, so setting its lightning parameter affects all panes at once.
    /// </summary>
    private QuadMesh GeneratedStormPane()
    {
        if (_generatedStormPane != null) return _generatedStormPane;
        // The shader splits UV into 76 columns and 3 vertical runs. Each column scrolls at a speed
        // between 0.9 and 1.7 with its own phase, giving a thin streak near the column middle that
        // brightens near the end of each run. The streak nudges the exterior texture sideways, and
        // lightning raises the base brightness from 0.20 and adds to the streak tint.
        _stormGlass = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = """
                       shader_type spatial;
                       render_mode unshaded;
                       uniform sampler2D exterior : source_color, filter_linear_mipmap;
                       uniform float lightning = 0.0;
                       void fragment() {
                           vec2 run = UV * vec2(76.0, 3.0);
                           float column = floor(run.x);
                           float runout = fract(run.y - TIME * (0.9 + fract(column * 0.139) * 0.8) + fract(column * 0.683));
                           float streak = (1.0 - smoothstep(0.0, 0.06, abs(fract(run.x) - 0.5))) * smoothstep(0.85, 1.0, runout);
                           vec3 exterior_view = texture(exterior, UV + vec2(streak * 0.009, 0.0)).rgb;
                           ALBEDO = exterior_view * (0.20 + lightning * 0.68) + vec3(0.11, 0.16, 0.21) * streak * (0.13 + lightning);
                       }
                       """
            }
        };
        _stormGlass.SetShaderParameter("exterior", ResourceLoader.Load<Texture2D>(
            "res://assets/textures/storm-window.png", null, ResourceLoader.CacheMode.Reuse));
        _generatedStormPane = new QuadMesh
        {
            Size = new Vector2(1.64f, 2.23f),
            Material = _stormGlass
        };
        return _generatedStormPane;
    }

    /// <summary>
    /// Early returns split rooms by kind: the security office skips all dressing, rail-depot rooms
    /// and galleries stop after their finish, and observatory finishes or flooded cellars stop
    /// before rugs, windows and portraits. AddRoomAtmosphere runs for every room.
    /// </summary>
    private void AddGeneratedRoom(HouseState house, MansionRoom room, Texture2D wood,
        Texture2D portrait, MansionTheme theme, StaticFloorBatches batches)
    {
        var style = house.Style;
        var baseY = room.Floor * FloorHeight;
        var center = new Vector3(room.Center.X, baseY, room.Center.Y);
        var name = $"Room{room.Id}";
        // Any room less than 5 deep is treated as a gallery.
        var isGallery = room.Size.Y < 5f;
        // Rooms centred at negative Y face positive, and outwardSign becomes -1. If no wall mount
        // is found, shutterZ falls back to near the outer wall. For example, centre -6 and depth 8
        // give -6 - 3.72 = -9.72.
        var facesPositive = room.Center.Y < 0f;
        var outwardSign = facesPositive ? -1f : 1f;
        var shutterZ = FindRoomWallMount(house, room, room.Center.X,
            0.5f)?.Z ?? room.Center.Y + outwardSign * (room.Size.Y * 0.5f - 0.28f);
        AddRoomAtmosphere(room, theme);
        if (InfirmarySecurityRules.IsSecurityOffice(style, room))
        {
            AddInfirmarySecurityOffice(room);
            return;
        }

        AddRoomDressing(house, room, theme, batches);
        if (style == HouseStyle.RailDepot)
        {
            if (room.Kind != MansionRoomKind.WaitingRoom)
                AddRailDepotRoomFinish(room, center);
            return;
        }
        if (isGallery)
        {
            AddThemedGallery(room, theme, style, center, name);
            // Candles start 3 in from the left edge and repeat every 9. A 20-wide gallery gets
            // candles at x -7 and 2.
            if (style != HouseStyle.Asylum)
                for (var x = -room.Size.X / 2f + 3f; x < room.Size.X / 2f; x += 9f)
                    AddCandle(center + new Vector3(x, 2.65f, -2.05f));
            return;
        }
        if (style == HouseStyle.Observatory && AddObservatoryRoomFinish(room, shutterZ))
            return;

        if (room.Kind == MansionRoomKind.FloodedCellar)
        {
            AddFloodedCellar(room, shutterZ);
            AddRoomWater(style, room);
            AddWetPressureMount(house, room);
            return;
        }
        if (room.Kind == MansionRoomKind.RafterStorage) AddAtticRafters(room, wood);
        if (room.Kind == MansionRoomKind.Laundry) AddServantsLaundry(room, shutterZ, wood);
        var machineryRoom = AddServiceRoomDressing(room, style,
            ObservatoryCaseGantryRules.ServiceShutter(house));
        AddRoomWater(style, room);
        AddWetPressureMount(house, room);
        if (style == HouseStyle.FloodedEstate) AddEstateRoomFinish(room, shutterZ, wood);
        var expeditionLandmark = AddExpeditionLandmark(room, shutterZ, wood);
        // Anatomy theatres stop here, after water and landmarks but before the rug, window and
        // wall decor.
        if (room.Kind == MansionRoomKind.AnatomyTheatre) return;
        // The rug is skipped when either doubled carpet extent is zero.
        var runner = AcousticRules.GeneratedCarpetHalfExtents(style, room) * 2f;
        if (runner.X > 0f && runner.Y > 0f)
            AddBox($"{name}Rug", center + new Vector3(0, 0.019f, 0),
                new Vector3(runner.X, 0.025f, runner.Y),
                room.Kind switch
                {
                    MansionRoomKind.GrandFoyer => new Color("#383f38"),
                    MansionRoomKind.Conservatory => new Color("#40392a"),
                    MansionRoomKind.Library => new Color("#2d1717"),
                    MansionRoomKind.GuestLanding => new Color("#584040"),
                    _ => new Color("#322725")
                }, ResourceLoader.Load<Texture2D>(
                    "res://assets/polyhaven/dirty_carpet/albedo.jpg", null,
                    ResourceLoader.CacheMode.Reuse), 0.6f);

        // The window mount is searched 27% of the room width left of centre.
        var electricRoom = FindRoomWallMount(house, room, room.Center.X - room.Size.X * 0.27f,
            1.95f);
        if (electricRoom != null)
        {
            var x = electricRoom.Value.X;
            var windowZ = electricRoom.Value.Z;
            // These room kinds get a window raised to 2.45 and scaled down by sizeScale, which
            // also scales the frame, pane and bars.
            var workbench = room.Kind is MansionRoomKind.Library or
                MansionRoomKind.InstrumentWorkshop or
                MansionRoomKind.FurnaceRoom;
            var windowHeight = workbench ? 2.45f : 2f;
            var sizeScale = workbench ? new Vector3(0.76f, 0.53f, 1f) : Vector3.One;
            batches.Add("WindowFrame", new Vector3(x, baseY + windowHeight, windowZ),
                new Vector3(1.9f, 2.5f, 0.14f) * sizeScale, new Color("#342f29"), wood, 0.7f);
            // The pane sits 0.09 inward from the mount and the bars 0.13, on the side chosen by
            // facesPositive. The pane is turned by pi when the room faces negative.
            var pane = new MeshInstance3D
            {
                Name = $"{name}Window", Mesh = GeneratedStormPane(),
                Position = new Vector3(x, baseY + windowHeight, windowZ + (facesPositive ? 0.09f : -0.09f)),
                Rotation = new Vector3(0, facesPositive ? 0 : Mathf.Pi, 0), Scale = sizeScale
            };
            _houseRoot.AddChild(pane);
            batches.Add("WindowBars",
                new Vector3(x, baseY + windowHeight, windowZ + (facesPositive ? 0.13f : -0.13f)),
                new Vector3(0.055f, 2.3f, 0.05f) * sizeScale, new Color("#34302b"));
            batches.Add("WindowBars",
                new Vector3(x, baseY + windowHeight + 0.2f * sizeScale.Y, windowZ + (facesPositive ? 0.13f : -0.13f)),
                new Vector3(1.7f, 0.065f, 0.05f) * sizeScale, new Color("#34302b"));
            // The moonlight sits 0.3 inward from the window and is aimed back into the room.
            var moon = new SpotLight3D
            {
                Name = $"{name}Moonlight", Position = new Vector3(x, baseY + 2.8f, windowZ + (facesPositive ? 0.3f : -0.3f)),
                Rotation = new Vector3(-0.38f, facesPositive ? Mathf.Pi : 0, 0), LightColor = theme.Moon,
                LightEnergy = 0.65f, LightVolumetricFogEnergy = 0.7f, SpotRange = 11.5f, SpotAngle = 34f,
                ShadowEnabled = true, SpotAttenuation = 1.31f, ShadowBlur = 1.9f, ShadowNormalBias = 0.58f,
                DistanceFadeEnabled = true, DistanceFadeBegin = 22, DistanceFadeLength = 6
            };
            _houseRoot.AddChild(moon);
            RegisterDetailLight(moon);
            // The light is stored with 0.65, its starting LightEnergy, and 1.58.
            _windowLights.Add((moon, 0.65f, 1.58f));
        }

        // A mirror takes priority. Short-circuiting means AddThemedWallLandmark only runs when
        // there is no machinery or expedition landmark, and a portrait only appears when all three
        // are absent.
        if (HorrorTag.Core.RoomScareRules.HasMirror(room))
            AddHauntedMirror(room, wood);
        else if (!machineryRoom && !expeditionLandmark &&
                 !AddThemedWallLandmark(room, style, shutterZ, wood))
        {
            electricRoom = FindRoomWallMount(house, room, room.Center.X + room.Size.X * 0.28f,
                1.38f);
            if (electricRoom != null)
            {
                var x = electricRoom.Value.X;
                var portraitZ = electricRoom.Value.Z;
                // The portrait is skipped within 1.8 of the x that was requested for the window,
                // not the mounted window x.
                if (MathF.Abs(x - (room.Center.X - room.Size.X * 0.27f)) > 1.8f)
                {
                    AddBox($"{name}PortraitFrame", new Vector3(x, baseY + 2.05f, portraitZ - outwardSign * 0.065f),
                        new Vector3(1.35f, 1.85f, 0.14f), new Color("#413728"), wood, 0.8f);
                    AddBox($"{name}Portrait", new Vector3(x, baseY + 2.05f, portraitZ - outwardSign * 0.14f),
                        new Vector3(1.15f, 1.63f, 0.026f), new Color("#b3a88e"), portrait);
                }
            }
        }
        if (room.Kind is MansionRoomKind.DiningHall or MansionRoomKind.Library)
        {
            // The two candles stand 1.2 and 1.3 inward from shutterZ, 0.4 apart in x.
            var candleX = room.Center.X + room.Size.X * 0.32f;
            AddCandle(new Vector3(candleX, baseY + 0.2f, shutterZ - outwardSign * 1.2f));
            AddCandle(new Vector3(candleX + 0.4f, baseY + 0.2f, shutterZ - outwardSign * 1.3f));
        }
    }

    /// <summary>
    /// A falling actor is handled first. Without a simulation, the plain floor height is used, and
    /// an actor hidden in an Above spot is raised by 1.42.
    /// </summary>
    private float GetActorBaseHeight(ActorState actor)
    {
        if (actor.Condition == ActorCondition.Falling)
            return FallingBaseHeight(actor);
        if (_simulation == null) return actor.Floor * FloorHeight;
        if (actor.HiddenSpotId is { } spotId &&
            _simulation.State.House.HideSpots.TryGetValue(spotId, out var spot))
            return actor.Floor * FloorHeight + (spot.Kind == HideSpotKind.Above ? 1.42f : 0f);
        // The first staircase that connects the actor's floor and whose local box contains the
        // actor sets the height.
        foreach (var stair in _simulation.State.House.Staircases.Values)
        {
            var local = stair.ToLocal(actor.Position);
            if (!stair.Connects(actor.Floor) || MathF.Abs(local.X) > 1.55f || MathF.Abs(local.Y) > 2.6f) continue;
            // Local Y of 2.2 gives t = 0, the lower floor. Local Y of -2.2 gives t = 1, a full
            // floor up, and 0 gives halfway. Positions beyond 2.2 either way are clamped.
            var t = Math.Clamp((2.2f - local.Y) / 4.4f, 0f, 1f);
            return stair.LowerFloor * FloorHeight + t * FloorHeight;
        }
        return actor.Floor * FloorHeight;
    }

    /// <summary>
    /// Wraith cling is checked before hiding. Ceiling cling gives -0.47, wall cling blends from
    /// 1.62 down to -0.47 as VerticalPosition rises through 0.45 to 2.6, and other surfaces cap the
    /// height at 0.63 and 3.14 minus VerticalPosition.
    /// </summary>
    private float GetLocalEyeHeight(ActorState actor)
    {
        if (actor.WraithCling is { } cling)
            return cling.Surface switch
            {
                WraithClingSurface.Ceiling => -0.47f,
                WraithClingSurface.Wall => Mathf.Lerp(1.62f, -0.47f, SmoothRange(actor.VerticalPosition, 0.45f, 2.6f)),
                _ => MathF.Min(0.63f, 3.14f - actor.VerticalPosition)
            };
        HideSpotState spot = null;
        // An actor who is not hidden, or whose spot id no longer resolves, gets a standing height
        // of 1.62 or a crouching height of 0.98.
        if (_simulation == null || actor.HiddenSpotId is not { } spotId ||
            !_simulation.State.House.HideSpots.TryGetValue(spotId, out spot))
            return actor.IsCrouching ? 0.98f : 1.62f;
        return ResolveHideSpotVisualStyle(spot) switch
        {
            HideSpotVisualStyle.Bed => _simulation.State.House.Layout == null ? 0.38f : 0.17f,
            HideSpotVisualStyle.Table or HideSpotVisualStyle.Pew or HideSpotVisualStyle.Crib => 0.5f,
            HideSpotVisualStyle.PipeRack or HideSpotVisualStyle.Shelves or HideSpotVisualStyle.Rafters => 1.52f,
            _ => 1.54f
        };
    }

    /// <summary>
    /// Dispatch is on the spot's Kind, while the resolved style picks the furniture variant. A kind
    /// other than Under, Behind or Above draws nothing.
    /// </summary>
    private void AddHideSpotVisual(HideSpotState hideSpot, Texture2D wood)
    {
        var style = ResolveHideSpotVisualStyle(hideSpot);
        var baseY = hideSpot.Floor * FloorHeight;
        var position = hideSpot.Position;
        var width = hideSpot.FootprintHalfExtents.X * 2f;
        var depth = hideSpot.FootprintHalfExtents.Y * 2f;
        switch (hideSpot.Kind)
        {
            case HideSpotKind.Under:
                AddUnderHideSpotVisual(hideSpot.Id, style, position, baseY, width, depth, wood);
                break;
            case HideSpotKind.Behind:
                AddBehindHideSpotVisual(hideSpot.Id, style, position, baseY, width, depth, wood);
                break;
            case HideSpotKind.Above:
                AddAboveHideSpotVisual(hideSpot.Id, style, position, baseY, width, depth, wood);
                break;
        }
    }

    private void AddUnderHideSpotVisual(int id, HideSpotVisualStyle style, System.Numerics.Vector2 position,
        float baseY, float width, float depth, Texture2D wood)
    {
        var isBed = style == HideSpotVisualStyle.Bed;
        // Top height is 0.68 for a bed, 0.62 for a crib and 0.94 for other styles. Bed tops are
        // thicker and lighter than other tops.
        var height = isBed ? 0.68f : style == HideSpotVisualStyle.Crib ? 0.62f : 0.94f;
        var frame = new Color("#261b15");
        AddBox($"Hide{id}Top", new Vector3(position.X, baseY + height, position.Y),
            new Vector3(width, isBed ? 0.32f : 0.2f, depth),
            isBed ? new Color("#5b564c") : frame, wood, 0.82f);
        // Legs are inset 0.35 from each edge but at least 0.2 from the centre. A width of 1.2
        // gives max(0.2, 0.25) = 0.25, and a width of 0.8 gives 0.2.
        var inset = MathF.Max(0.2f, width * 0.5f - 0.35f);
        var depthInset = MathF.Max(0.2f, depth * 0.5f - 0.35f);
        // The nested loops place four legs, each named after its offsets. Every leg spans 0 to 0.8
        // whatever the top height.
        foreach (var x in new[] {-inset, inset})
        foreach (var z in new[] {-depthInset, depthInset})
            AddBox($"Hide{id}Leg{x}_{z}", new Vector3(position.X + x, baseY + 0.4f, position.Y + z),
                new Vector3(0.18f, 0.8f, 0.18f), frame, wood, 0.76f);
        // Pews get a back rest set 0.42 of the depth behind centre. Beds and cribs get two
        // 1.8-tall end boards at plus and minus 0.43 of the width.
        if (style == HideSpotVisualStyle.Pew)
            AddBox($"Hide{id}PewBack", new Vector3(position.X, baseY + 1.05f, position.Y - depth * 0.42f),
                new Vector3(width, 1.15f, 0.16f), new Color("#1b1210"), wood, 0.72f);
        else if (style is HideSpotVisualStyle.Bed or HideSpotVisualStyle.Crib)
            foreach (var x in new[] {-width * 0.43f, width * 0.43f})
                AddBox($"Hide{id}End{x}", new Vector3(position.X + x, baseY + 1.15f, position.Y),
                    new Vector3(0.15f, 1.8f, depth), frame, wood, 0.74f);
    }
}
