/*
 * Builds scene geometry for GameRoot under _houseRoot. The rail depot section places a boarding
 * terminal at the layout's boarding point and a rail siding along the far edge, and parents a
 * hidden locomotive-and-carriage model to one engine node. It hands the movable pieces back as one
 * RailDepotTrain: the doors, the instruction labels, the barrier, the shared signal-lamp material
 * and the arrival audio. The other methods add service passage frames and flooded cellar props,
 * and one clears the per-room reaction collections. Train and cellar lights are passed to
 * RegisterDetailLight.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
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
    /// The terminal sits at the boarding point. The engine keeps the same X but sits at trainZ, so
    /// both line up on one X. All other positions below are local to one of these two nodes, so
    /// moving either node moves everything built under it.
    /// </summary>
    private RailDepotTrain BuildRailDepotTrain(HouseLayout layout)
    {
        Vector2 boarding = RailDepotCaseRules.BoardingPoint(layout);
        // Puts the track 1.48 beyond half the layout depth; for a Depth of 20 that gives trainZ =
        // 11.48.
        float trainZ = layout.Depth * 0.5f + 1.48f;
        var terminal = new Node3D { Name = "PassengerBoarding", Position = new Vector3(boarding.X, 0, boarding.Y) };
        _houseRoot.AddChild(terminal);
        // The engine starts with Visible false, so the whole train under it, including both doors
        // and the vestibule plaque, does not render until it is shown.
        var engine = new Node3D { Name = "LastStopPassengerTrain", Position = new Vector3(boarding.X, 0, trainZ), Visible = false };
        _houseRoot.AddChild(engine);
        var castIron = MakeMaterial(new Color("#364340"), 0, null, 1, 0.56f, 0.72f);
        var paint = MakeMaterial(new Color("#394a44"), 0, null, 1, 0.58f, 0.4f);
        var carriagePaint = MakeMaterial(new Color("#573830"), 0, null, 1, 0.63f, 0.19f);
        var brass = MakeMaterial(new Color("#ab8150"), 0, null, 1, 0.51f, 0.56f);
        var glass = MakeMaterial(new Color("#a4865e"), 0.32f, null, 1, 0.24f, 0.3f);
        // Godot cylinders run along local Y. A rotation of Back * PI/2 (about Z) lays them along X
        // for the boiler and discs, and Right * PI/2 (about X) lays them along Z for the wheels.
        void Cylinder(Node3D parent, float radius, float length, Vector3 position, StandardMaterial3D material, Vector3 rotation) =>
            AddPrimitive(parent, new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = length, RadialSegments = 16 }, position,
                material, null, rotation);
        // The door parts are children of a bare pivot at the engine origin, so moving or rotating
        // the returned pivot carries the panel, window and handle together.
        Node3D MakeDoor(string name)
        {
            var pivot = new Node3D { Name = name };
            engine.AddChild(pivot);
            AddNamedBox(pivot, new Vector3(0.89f, 1.36f, 0.075f), Vector3.Zero, paint, null);
            AddNamedBox(pivot, new Vector3(0.67f, 0.39f, 0.087f), new Vector3(0, 0.4f, 0), glass, null);
            AddNamedBox(pivot, new Vector3(0.07f, 0.23f, 0.079f), new Vector3(0.23f, -0.17f, -0.013f), brass, null);
            return pivot;
        }
        // Builds one long wall of the carriage: span is its length along X, center is its X
        // midpoint and face is its Z. Spans under 1.5 are filled solid. Longer spans get
        // round(span / 1.4) equal windows, which is always at least 1, each with a post at its
        // left edge. For example, 10.9 gives 8 windows, each 1.3625 wide, with the first centred
        // at X = -1.12875.
        void BuildCarriageSide(float center, float span, float face)
        {
            AddNamedBox(engine, new Vector3(span, 0.87f, 0.11f), new Vector3(center, 1.31f, face), carriagePaint, null);
            AddNamedBox(engine, new Vector3(span, 0.41f, 0.11f), new Vector3(center, 2.88f, face), carriagePaint, null);
            AddNamedBox(engine, new Vector3(span, 0.058f, 0.13f), new Vector3(center, 1.8f, face), brass, null);
            if (span < 1.5f)
            {
                AddNamedBox(engine, new Vector3(span, 1.1f, 0.11f), new Vector3(center, 2.33f, face), carriagePaint, null);
                return;
            }
            int windows = (int)MathF.Round(span / 1.4f);
            for (int i = 0; i < windows; i++)
            {
                float width = span / windows;
                float x = center - span / 2f + (i + 0.5f) * width;
                AddNamedBox(engine, new Vector3(width - 0.13f, 0.79f, 0.09f), new Vector3(x, 2.29f, face), glass, null);
                AddNamedBox(engine, new Vector3(0.13f, 1.05f, 0.13f), new Vector3(x - width * 0.5f, 2.28f, face), castIron, null);
            }
        }

        var warmBone = MakeMaterial(new Color("#e3bd78"), 0.82f, null, 1, 0.94f);
        var dryPine = MakeMaterial(new Color("#7a583e"), 0, null, 1, 0.77f);
        var ballast = MakeMaterial(new Color("#666158"), 0, null, 1, 0.93f);
        var caution = MakeMaterial(new Color("#be9e63"), 0.28f, null, 1, 0.94f);
        // The siding ballast, sleepers and rails are queued on this batch and placed in the scene
        // by the AddTo call after them.
        var sidingFloor = new StaticFloorBatches(0);
        sidingFloor.Add("PassengerSidingBallast", new Vector3(0, -0.04f, trainZ), new Vector3(layout.Width, 0.12f, 3.64f), new Color("#3e3834"));
        // Sleepers start 0.7 in from the left edge and repeat every 0.96 while X stays below the
        // right edge. A width of 10 gives 10 sleepers, from -4.3 to 4.34.
        for (float x = -layout.Width / 2f + 0.7f; x < layout.Width / 2f; x += 0.96f)
            sidingFloor.Add("PassengerSidingSleeper", new Vector3(x, 0.055f, trainZ), new Vector3(0.35f, 0.08f, 2.55f), new Color("#57423a"));
        // Two rails run the full layout width, 0.74 on either side of the track centre line.
        foreach (float z in new[] { -1f, 1f })
            sidingFloor.Add("PassengerSidingRail", new Vector3(0, 0.12f, trainZ + z * 0.74f), new Vector3(layout.Width, 0.12f, 0.1f), new Color("#62645b"));
        sidingFloor.AddTo(_houseRoot);
        AddNamedBox(terminal, new Vector3(4.76f, 0.11f, 2.8f), new Vector3(0, -0.02f, -0.2f), ballast, "BoardingApron");
        AddNamedBox(terminal, new Vector3(4.65f, 0.025f, 0.12f), new Vector3(0, 0.042f, -0.87f), caution, "BoardingSafetyLine");
        foreach (float side in new[] { -1f, 1f })
        {
            AddNamedBox(terminal, new Vector3(0.07f, 0.027f, 1.63f), new Vector3(side * 0.97f, 0.043f, 0.07f), caution, null);
            // The gate posts sit at plus and minus RailBoardingGateHalfWidth, so the gap between
            // them follows that constant.
            AddNamedBox(terminal, new Vector3(0.13f, 2.68f, 0.18f), new Vector3(side * RailBoardingGateHalfWidth, 1.34f, 1.22f), castIron, null);
        }
        // The barrier node is returned in the RailDepotTrain, and its instruction plaque is
        // parented to it below so the two move together.
        var barrier = AddPrimitive(terminal, new BoxMesh { Size = new Vector3(2.38f, 0.093f, 0.11f) }, new Vector3(0, 1.02f, 1.15f), carriagePaint);
        barrier.Name = "BoardingBarrier";
        var barrierPlate = MakeMaterial(new Color("#303633"), 0, null, 1, 0.77f);
        // Adds a plate and a label just off its -Z face: the label is offset by half the plate
        // depth plus 0.005 against Vector3.Back, then turned PI about Y to read from that side.
        // For a 0.046 deep plate, the offset is 0.028. No text is set; callers fill it through the
        // returned label.
        Label3D AddBoardingPlaque(Node3D parent, string name, Vector3 position, Vector3 size, StandardMaterial3D material)
        {
            AddNamedBox(parent, size, position, material, null);
            Label3D label = new Label3D
            {
                Name = name,
                Position = position - Vector3.Back * (size.Z * 0.5f + 0.005f),
                Rotation = Vector3.Up * MathF.PI,
                Modulate = new Color("#f6e0ad"),
                OutlineModulate = new Color("#201b15"),
                FontSize = 32, PixelSize = 0.0027f, OutlineSize = 5,
                DoubleSided = false
            };
            parent.AddChild(label);
            return label;
        }
        var barrierLabel = AddBoardingPlaque(barrier, "BarrierInstructions", new Vector3(0, 0.085f, -0.069f), new Vector3(1.42f, 0.22f, 0.046f), barrierPlate);
        AddNamedBox(terminal, new Vector3(3.65f, 0.58f, 0.12f), new Vector3(0, 2.44f, 1.17f), castIron, null);
        // A 1040 px wrap width at 0.0033 m per pixel is about 3.43 m, which fits the 3.65 m board.
        // The label sits 0.01 in front of that board's face at Z 1.11. Its text is left empty
        // here.
        var journeyInstructions = new Label3D
        {
            Name = "BoardingInstructions",
            Position = new Vector3(0, 2.44f, 1.1f),
            Rotation = Vector3.Up * MathF.PI,
            FontSize = 32, PixelSize = 0.0033f, Width = 1040,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            OutlineSize = 8,
            Modulate = new Color("#f4deb0"),
            OutlineModulate = new Color("#28221a")
        };
        terminal.AddChild(journeyInstructions);
        // The two lamp spheres share this single material, which starts in the RailBoardingClosed
        // colour and is returned. Changing its colour therefore recolours both lamps at once.
        var signalLamp = MakeMaterial(RailBoardingClosed, 0.85f, null, 1, 0.94f);
        foreach (float side in new[] { -1f, 1f })
        {
            AddPrimitive(terminal, LowPolySphere(0.076f), new Vector3(side * 1.52f, 2.47f, 1.09f), signalLamp);
            AddRailTrainLight(terminal, new Vector3(side * 1.55f, 1.96f, 0.82f), new Color("#e6c28e"), 0.65f, 6.7f);
        }
        // The locomotive occupies negative engine X: the boiler spans about -9.2 to -3.7, with the
        // cab at -3.6. The carriage runs from the end wall at -1.82 to the one at 9.1.
        AddNamedBox(engine, new Vector3(7.3f, 0.44f, 2.7f), new Vector3(-6.05f, 0.7f, 0), castIron, null);
        Cylinder(engine, 0.91f, 5.45f, new Vector3(-6.47f, 1.76f, 0), paint, Vector3.Back * (MathF.PI / 2f));
        Cylinder(engine, 0.97f, 0.26f, new Vector3(-9.21f, 1.76f, 0), castIron, Vector3.Back * (MathF.PI / 2f));
        foreach (float disc in new[] { -8.25f, -6.65f, -5.16f })
            Cylinder(engine, 0.934f, 0.086f, new Vector3(disc, 1.76f, 0), brass, Vector3.Back * (MathF.PI / 2f));
        Cylinder(engine, 0.19f, 0.82f, new Vector3(-8.41f, 3.04f, 0), castIron, Vector3.Zero);
        Cylinder(engine, 0.29f, 0.16f, new Vector3(-8.41f, 3.47f, 0), castIron, Vector3.Zero);
        AddNamedBox(engine, new Vector3(2.17f, 2.06f, 2.64f), new Vector3(-3.6f, 1.97f, 0), paint, null);
        AddNamedBox(engine, new Vector3(2.38f, 0.16f, 2.86f), new Vector3(-3.6f, 3.05f, 0), castIron, null);
        AddNamedBox(engine, new Vector3(0.15f, 0.25f, 2.67f), new Vector3(-9.77f, 0.57f, 0), carriagePaint, null);
        Cylinder(engine, 0.31f, 0.19f, new Vector3(-9.42f, 2.33f, 0), brass, Vector3.Back * (MathF.PI / 2f));
        Cylinder(engine, 0.238f, 0.055f, new Vector3(-9.54f, 2.33f, 0), warmBone, Vector3.Back * (MathF.PI / 2f));
        foreach (float side in new[] { -1f, 1f })
        {
            AddNamedBox(engine, new Vector3(0.94f, 0.7f, 0.052f), new Vector3(-3.76f, 2.37f, side * 1.33f), glass, null);
            AddNamedBox(engine, new Vector3(6.53f, 0.08f, 0.13f), new Vector3(-6.11f, 0.46f, side * 0.99f), brass, null);
        }
        // The headlamp drops to 0.53 energy when _reduceFlashes is set.
        AddRailTrainLight(engine, new Vector3(-9.84f, 2.17f, 0), new Color("#d4ba87"), _reduceFlashes ? 0.53f : 1f, 8.6f);
        AddNamedBox(engine, new Vector3(0.97f, 0.16f, 0.27f), new Vector3(-2.31f, 0.54f, 0), castIron, null);
        AddNamedBox(engine, new Vector3(10.9f, 0.18f, 2.7f), new Vector3(3.64f, 0.7f, 0), castIron, null);
        AddNamedBox(engine, new Vector3(10.9f, 0.083f, 2.58f), new Vector3(3.64f, 0.835f, 0), dryPine, null);
        AddNamedBox(engine, new Vector3(11.2f, 0.21f, 2.92f), new Vector3(3.64f, 3.15f, 0), castIron, null);
        AddNamedBox(engine, new Vector3(10.9f, 0.13f, 2.53f), new Vector3(3.64f, 3.29f, 0), paint, null);
        foreach (float wall in new[] { -1.82f, 9.1f })
            AddNamedBox(engine, new Vector3(0.13f, 2.2f, 2.6f), new Vector3(wall, 1.99f, 0), carriagePaint, null);
        // The +Z side is one windowed wall. The -Z side is split into a solid piece spanning -1.84
        // to -0.88 and a windowed piece spanning 0.88 to 9.1. That leaves a 1.76 m doorway at X 0,
        // which the two 0.89 m doors, the posts at ±0.94 and the 1.83 m steps are sized around.
        BuildCarriageSide(3.64f, 10.9f, 1.35f);
        BuildCarriageSide(-1.36f, 0.96f, -1.35f);
        BuildCarriageSide(4.99f, 8.22f, -1.35f);
        AddNamedBox(engine, new Vector3(2.65f, 0.25f, 0.045f), new Vector3(3.7f, 1.33f, -1.43f), castIron, null);
        engine.AddChild(new Label3D
        {
            Text = "LAST STOP  ·  03", Position = new Vector3(3.7f, 1.33f, -1.46f), Rotation = Vector3.Up * MathF.PI,
            FontSize = 30, PixelSize = 0.0042f, OutlineSize = 3, Modulate = new Color("#d5ae71")
        });
        // For each side of the train, this loop adds a doorway post, a grab rail and eight wheels
        // with hubs, 16 wheels in all, with their axles turned to lie along Z.
        foreach (float arm in new[] { -1f, 1f })
        {
            AddNamedBox(engine, new Vector3(0.1f, 2.13f, 0.1f), new Vector3(arm * 0.94f, 1.89f, -1.36f), brass, null);
            AddNamedBox(engine, new Vector3(0.045f, 0.72f, 0.052f), new Vector3(arm * 0.77f, 1.43f, -1.66f), brass, null);
            foreach (float wheelX in new[] { -8.66f, -7.52f, -6.38f, -4.95f, -0.8f, 0.36f, 7.15f, 8.31f })
            {
                Cylinder(engine, 0.39f, 0.205f, new Vector3(wheelX, 0.51f, arm * 0.76f), castIron, Vector3.Right * (MathF.PI / 2f));
                Cylinder(engine, 0.1f, 0.235f, new Vector3(wheelX, 0.51f, arm * 0.76f), brass, Vector3.Right * (MathF.PI / 2f));
            }
        }
        // The steps descend outward from the -Z doorway, from 0.5 to 0.27 high. The caution nosing
        // marks the outer edge of the lower step.
        AddNamedBox(engine, new Vector3(1.83f, 0.15f, 0.5f), new Vector3(0, 0.5f, -1.61f), castIron, "CarriageStep");
        AddNamedBox(engine, new Vector3(1.83f, 0.14f, 0.42f), new Vector3(0, 0.27f, -1.99f), castIron, "LowerCarriageStep");
        AddNamedBox(engine, new Vector3(1.83f, 0.032f, 0.09f), new Vector3(0, 0.354f, -2.18f), caution, "CarriageStepNosing");
        AddNamedBox(engine, new Vector3(2.05f, 0.19f, 0.25f), new Vector3(0, 2.83f, -1.35f), brass, null);
        AddNamedBox(engine, new Vector3(0.84f, 0.075f, 0.38f), new Vector3(0, 2.98f, -0.66f), warmBone, null);
        AddNamedBox(engine, new Vector3(1.58f, 0.26f, 0.54f), new Vector3(1.9f, 1.13f, 0.88f), dryPine, null);
        AddNamedBox(engine, new Vector3(1.58f, 0.59f, 0.11f), new Vector3(1.9f, 1.47f, 1.11f), dryPine, null);
        AddRailTrainLight(engine, new Vector3(0, 2.54f, -0.4f), new Color("#f0c17c"), 1, 5.5f);
        // The vestibule plaque is on the inside of the +Z wall, facing the doorway. It starts
        // hidden, and its label is returned so it can be shown later.
        var doorLabel = AddBoardingPlaque(engine, "VestibuleInstructions", new Vector3(0, 2.05f, 1.27f), new Vector3(1.12f, 0.24f, 0.046f), barrierPlate);
        doorLabel.Visible = false;
        var leftDoor = MakeDoor("LeftBoardingDoor");
        var rightDoor = MakeDoor("RightBoardingDoor");
        var arrivalAudio = new AudioStreamPlayer3D
        {
            Name = "PassengerTrainArrival", Position = new Vector3(-6, 0.85f, 0),
            Bus = RoomAudioBus, VolumeDb = -12, UnitSize = 5.5f,
            MaxDistance = 30, DopplerTracking = AudioStreamPlayer3D.DopplerTrackingEnum.Disabled
        };
        engine.AddChild(arrivalAudio);
        // boarding.X is passed along as well, because the terminal and the engine were both placed
        // on that X.
        return new RailDepotTrain(engine, leftDoor, rightDoor, journeyInstructions, barrierLabel, doorLabel, barrier, signalLamp, arrivalAudio, boarding.X);
    }

    /// <summary>
    /// These train lights cast no shadows and fade out between 20 and 30 m from the camera. They
    /// are also handed to RegisterDetailLight.
    /// </summary>
    private void AddRailTrainLight(Node3D parent, Vector3 position, Color color, float energy, float range)
    {
        var light = new OmniLight3D
        {
            Position = position, LightColor = color, LightEnergy = energy, OmniRange = range,
            ShadowEnabled = false, DistanceFadeEnabled = true,
            DistanceFadeBegin = 20, DistanceFadeLength = 10
        };
        parent.AddChild(light);
        RegisterDetailLight(light);
    }

    /// <summary>
    /// Empties the water, laundry, chain and last-position collections, sets _reactiveRoomTick to
    /// -1 and zeroes the wind gust.
    /// </summary>
    private void ResetMansionReactions()
    {
        _roomWater.Clear();
        _hangingLaundry.Clear();
        _atticChains.Clear();
        _lastRoomPositions.Clear();
        _reactiveRoomTick = -1;
        _windGust = 0f;
    }

    /// <summary>
    /// Builds a wall block, lintel beam, two jambs and a floor wear strip around the passage, sized
    /// along the normal and along a tangent made by swapping the normal's components. For a normal
    /// of (1,0), the tangent is (0,0,1) and the wall dimensions come out as (0.56, 2.35, 1.44).
    /// </summary>
    private void AddServicePassageVisual(
        ServicePassage passage, Texture2D? wallpaper, Texture2D? wood)
    {
        Vector3 anchor = SpatialPosition(passage.Position, passage.Floor, 0f);
        var normal = new Vector3(passage.Normal.X, 0, passage.Normal.Y);
        var tangent = new Vector3(passage.Normal.Y, 0, passage.Normal.X);
        const float depth = 1.44f;
        const float openingWidth = 1.36f;
        Vector3 dimensions = normal * 0.56f + tangent * depth + Vector3.Up * 2.35f;
        // The wall spans 1.2 to 3.55 m above the floor, from its 2.375 centre and 2.35 height.
        AddTiledBox($"ServiceWall{passage.Id}",
            anchor + Vector3.Up * 2.375f,
            dimensions, new Color("#aaa28d"), wallpaper, 2.4f);
        // The beam spans 1.2 to 1.42 m, so it rests on the 1.2 m tops of the jambs.
        AddTiledBox($"ServiceBeam{passage.Id}",
            anchor + Vector3.Up * 1.31f,
            normal * openingWidth + tangent * (depth + 0.12f) + Vector3.Up * 0.22f,
            new Color("#31251b"), wood, 1.3f);
        // The jambs sit at ±0.775 along the tangent: half the 1.44 depth plus half their 0.11
        // width. Their names end in -1 or 1.
        foreach (float side in new[] { -1f, 1f })
            AddTiledBox($"ServiceJamb{passage.Id}_{side}",
                anchor + tangent * (side * 0.775f) + Vector3.Up * 0.6f,
                normal * openingWidth + tangent * 0.11f + Vector3.Up * 1.2f,
                new Color("#463221"), wood, 1.05f);
        // A 0.028 thick strip centred at 0.014, so it lies directly on the floor.
        AddTiledBox($"ServiceWear{passage.Id}",
            anchor + Vector3.Up * 0.014f,
            normal * openingWidth + tangent * depth + Vector3.Up * 0.028f,
            new Color("#4d4436"), wood, 1.4f);
    }

    /// <summary>
    /// Adds a floor slab, a damp wall at wallZ, dry margin strips, three pipes, a slatted vent and
    /// a cold spotlight for one flooded room. The light is recorded in _windowLights with its 0.28
    /// energy and a further value of 1.2.
    /// </summary>
    private void AddFloodedCellar(MansionRoom room, float wallZ)
    {
        Vector3 center = SpatialPosition(room.Center, room.Floor, 0);
        var stone = LoadMansionSurface("damaged_plaster");
        // The pipes, vent and light are offset from wallZ against the sign of the room's plan Y. A
        // room centred at Y 0 gets side 0, so these offsets vanish and the light keeps a yaw of 0.
        int side = MathF.Sign(room.Center.Y);
        // The slab is inset 0.15 on every edge and is 0.028 thick, which the dry margin strips sit
        // just above.
        AddTiledBox($"CellarStone{room.Id}", center + Vector3.Up * 0.014f,
            new Vector3(room.Size.X - 0.30f, 0.028f, room.Size.Y - 0.30f),
            new Color("#4a5756"), stone, 2.1f);
        AddTiledBox($"CellarDampWall{room.Id}",
            new Vector3(center.X, center.Y + 1.73f, wallZ),
            new Vector3(room.Size.X - 0.47f, 3.42f, 0.08f),
            new Color("#53605e"), stone, 2.1f);
        AddCellarDryMargin(room, center, stone);
        var metal = MakeMaterial(new Color("#323434"), 0, null, 1, 0.63f, 0.7f);
        // The three pipes at 1.19, 1.61 and 2.36 m are laid along X by the PI/2 Z rotation and are
        // 1.55 shorter than the room width.
        float pipeLength = room.Size.X - 1.55f;
        foreach (float y in new[] { 1.19f, 1.61f, 2.36f })
        {
            AddPrimitive(_houseRoot, new CylinderMesh
            {
                TopRadius = 0.088f, BottomRadius = 0.088f, Height = pipeLength,
                RadialSegments = 12
            }, new Vector3(center.X, center.Y + y, wallZ - side * 0.2f),
                metal, rotation: new Vector3(0, 0, MathF.PI / 2));
        }
        Vector3 vent = new(center.X - room.Size.X * 0.22f, center.Y + 2.72f, wallZ - side * 0.07f);
        AddBox($"CellarVent{room.Id}", vent, new Vector3(1.74f, 0.55f, 0.055f),
            new Color("#181d20"));
        // Seven slats at 0.22 spacing cover -0.66 to 0.66 across the 1.74 m vent.
        for (int index = -3; index <= 3; index++)
            AddPrimitive(_houseRoot, new BoxMesh { Size = new Vector3(0.055f, 0.52f, 0.06f) },
                vent + new Vector3(index * 0.22f, 0, -side * 0.04f), metal);
        // The light hangs 0.19 off the vent, pitched down 0.46 rad. It turns PI about Y for rooms
        // on the negative side so it faces away from the wall.
        var bulb = new SpotLight3D
        {
            Position = vent - new Vector3(0, 0, side * 0.19f),
            Rotation = new Vector3(-0.46f, side < 0 ? MathF.PI : 0, 0),
            LightColor = new Color("#7593a1"), LightEnergy = 0.28f,
            SpotRange = 8.5f, SpotAngle = 38, DistanceFadeEnabled = true,
            DistanceFadeBegin = 17, DistanceFadeLength = 7
        };
        _houseRoot.AddChild(bulb);
        RegisterDetailLight(bulb);
        _windowLights.Add((bulb, 0.28f, 1.2f));
    }

    /// <summary>
    /// Frames the water patch from AcousticRules with floor strips out to 0.16 inside the room
    /// edge. The two X strips run the full inner depth, but the Z strips span only the patch width,
    /// so the corners are not covered twice. For a 6 × 4 room with a (2, 1.2) patch, the bands are
    /// 0.84 and 0.64: the X strips are 0.84 × 3.68 at X ±2.42, and the Z strips are 4 × 0.64 at Z
    /// ±1.52.
    /// </summary>
    private void AddCellarDryMargin(MansionRoom room, Vector3 center, Texture2D? stoneTexture)
    {
        Vector2 interior = AcousticRules.WaterPatchHalfExtents(HouseStyle.FloodedEstate, room);
        Vector2 halfSize = room.Size / 2f - new Vector2(0.16f, 0.16f);
        Vector2 band = halfSize - interior;
        var drainFloor = MakeMaterial(new Color("#776b55"), 0, stoneTexture, 1, 0.89f);
        drainFloor.EmissionEnabled = true;
        drainFloor.Emission = new Color("#4d4331");
        drainFloor.EmissionEnergyMultiplier = 0.35f;
        ConfigureWorldAlignedBoxTexture(drainFloor, 0.76f);
        var xStrip = new BoxMesh { Size = new Vector3(band.X, 0.005f, halfSize.Y * 2f) };
        var zStrip = new BoxMesh { Size = new Vector3(interior.X * 2f, 0.005f, band.Y) };
        foreach (float side in new[] { -1f, 1f })
        {
            // At a centre height of 0.031 and a thickness of 0.005, the strips start at 0.0285,
            // just above the 0.028 top of the cellar slab.
            AddPrimitive(_houseRoot, xStrip,
                center + new Vector3(side * (interior.X + band.X / 2f), 0.031f, 0), drainFloor,
                name: "CellarDryMargin");
            AddPrimitive(_houseRoot, zStrip,
                center + new Vector3(0, 0.031f, side * (interior.Y + band.Y / 2f)), drainFloor,
                name: "CellarDryMargin");
        }
    }
}
