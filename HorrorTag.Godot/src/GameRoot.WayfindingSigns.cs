/*
 * Builds the in-house wayfinding decor: style-specific wall landmarks, ward light fixtures,
 * painted room-name plaques on both faces of connecting doors, and painted stair signs on
 * landings, all parented under _houseRoot. Every painted inscription goes through
 * AddPaintedWayfinding, which stores the mesh together with its text callback, width and seed in
 * _localizedSigns. RefreshLocalizedWayfinding later uses those records to rebuild the text meshes,
 * and the records are cleared whenever _houseRoot changes. Door plaques are also kept in
 * _roomPlaques by door id so that PresentRoomPlaques can show or hide both faces as the door's
 * state changes.
 */
using System;
using System.Linq;
using Godot;
using HorrorTag.Core;
using Vector2 = System.Numerics.Vector2;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Returns true only when it placed a landmark. Outbuildings never get one, every Asylum room
    /// does, and HuntingLodge and Observatory get one only for four room kinds each; all other
    /// styles return false.
    /// </summary>
    bool AddThemedWallLandmark(
        MansionRoom room,
        HouseStyle style,
        float wallZ,
        Texture2D wood
    )
    {
        if (style == HouseStyle.Outbuildings)
            return false;

        // Rooms whose centre lies at negative Y get +1, others -1; every Z offset below is scaled
        // by this so the pieces stand off the wall plane on that side.
        float inward = room.Center.Y < 0f ? 1f : -1f;
        // The sign sits 28% of the room's width right of its centre and 2 units above the floor
        // base, e.g. centre X 4 and size X 10 give X 6.8.
        Vector3 sign = new(
            room.Center.X + room.Size.X * 0.28f,
            room.Floor * FloorHeight + 2f,
            wallZ + inward * 0.07f
        );
        string name = $"Room{room.Id}";
        // AddBranch captures this variable rather than its value, so it must be assigned (as the
        // lodge branch does) before any branch is built.
        StandardMaterial3D antler = null;

        // Centres the cylinder at the midpoint, sets its height to the segment length, and turns
        // its local up axis onto the segment, so it spans exactly from one point to the other with
        // the thicker end at the bottom.
        void AddBranch(Vector3 from, Vector3 to, float width)
        {
            var direction = to - from;
            var branch = new MeshInstance3D
            {
                Name = name + "Antler",
                Position = (from + to) * 0.5f,
                Quaternion = new Quaternion(
                    Vector3.Up,
                    direction.Normalized()
                ),
                Mesh = new CylinderMesh
                {
                    TopRadius = width * 0.28f,
                    BottomRadius = width * 0.54f,
                    Height = direction.Length(),
                    RadialSegments = 8
                },
                MaterialOverride = antler
            };
            _houseRoot.AddChild(branch);
        }

        if (style == HouseStyle.Asylum)
        {
            // Nurseries and servants' quarters read as wards, the foyer as admissions, ritual and
            // trunk rooms as isolation; any other kind falls back to RESTRICTED.
            string classification = room.Kind switch
            {
                MansionRoomKind.Nursery or MansionRoomKind.ServantsQuarters => "PATIENT WARD",
                MansionRoomKind.GrandFoyer => "ADMISSIONS",
                MansionRoomKind.RitualRoom or MansionRoomKind.TrunkRoom => "ISOLATION",
                _ => "RESTRICTED"
            };
            AddBox(
                name + "WardNotice",
                sign,
                new Vector3(1.58f, 0.37f, 0.07f),
                new Color("#b0ba9e")
            );
            AddBox(
                name + "WardNoticeRule",
                sign + new Vector3(0f, -0.17f, inward * 0.043f),
                new Vector3(1.45f, 0.025f, 0.018f),
                new Color("#813f33")
            );
            // The label sits 0.044 off the notice centre, just past the box's 0.035 half-depth, so
            // the text is drawn in front of the notice face rather than inside it.
            AddLandmarkLabel(
                name,
                classification,
                sign + new Vector3(0f, 0f, inward * 0.044f),
                inward,
                new Color("#223c35")
            );
            return true;
        }

        if (style == HouseStyle.HuntingLodge)
        {
            if (
                room.Kind
                    is not (MansionRoomKind.RitualRoom
                        or MansionRoomKind.GrandFoyer
                        or MansionRoomKind.DiningHall
                        or MansionRoomKind.TrunkRoom)
            )
                return false;
            AddBox(
                name + "TrophyMount",
                sign,
                new Vector3(0.58f, 0.53f, 0.14f),
                new Color("#543823"),
                wood,
                0.7f
            );
            antler = MakeMaterial(new Color("#bcb291"), 0f, null, 1f, 0.83f, 0f);
            // Mirrors one antler per side: a main beam from root to tip, then two thinner tines
            // from that tip, giving six cylinders in all.
            foreach (float side in new[] {-1f, 1f})
            {
                var root = sign + new Vector3(side * 0.1f, 0.07f, inward * 0.14f);
                var tip = root + new Vector3(
                    side * 0.34f,
                    0.34f,
                    inward * 0.05f
                );
                AddBranch(root, tip, 0.077f);
                AddBranch(tip, root + new Vector3(side * 0.52f, 0.72f, inward * 0.04f), 0.055f);
                AddBranch(tip, root + new Vector3(side * 0.13f, 0.65f, inward * 0.09f), 0.042f);
            }
            return true;
        }

        if (
            style == HouseStyle.Observatory
            && room.Kind
                is MansionRoomKind.Library
                    or MansionRoomKind.GrandFoyer
                    or MansionRoomKind.Nursery
                    or MansionRoomKind.AnatomyTheatre
        )
        {
            AddBox(
                name + "GreenShutters",
                sign,
                new Vector3(1.14f, 1.05f, 0.09f),
                new Color("#627360"),
                wood,
                0.75f
            );
            // Five slats centred at -0.42 to 0.42 in steps of 0.21; each is 0.196 wide, which
            // leaves thin gaps between them.
            for (int slat = -2; slat <= 2; slat++)
                AddBox(
                    name + "ShutterSlat",
                    sign + new Vector3(slat * 0.21f, 0f, inward * 0.052f),
                    new Vector3(0.196f, 1.03f, 0.036f),
                    new Color("#6f7b61"),
                    wood,
                    0.6f
                );
            var brace = AddBox(
                name + "ShutterBrace",
                sign + new Vector3(0f, -0.18f, inward * 0.075f),
                new Vector3(1.14f, 0.07f, 0.07f),
                new Color("#626753"),
                wood,
                0.6f
            );
            // Tilts the brace about the Z axis by 0.46 rad (roughly 26°) so it crosses the
            // shutters diagonally.
            brace.Rotation = Vector3.Back * 0.46f;
            return true;
        }

        return false;
    }

    void AddLandmarkLabel(
        string name,
        string text,
        Vector3 position,
        float inward,
        Color tint
    )
    {
        _houseRoot.AddChild(
            new Label3D
            {
                Name = name + "NoticeText",
                Text = text,
                Position = position,
                Rotation = Vector3.Up * (inward > 0f ? 0f : Mathf.Pi),
                FontSize = 82,
                PixelSize = 0.00175f,
                OutlineSize = 0,
                Modulate = tint,
                Shaded = true,
                DoubleSided = false
            }
        );
    }

    /// <summary>
    /// Builds only box geometry: a dark housing, a pale lens just below it, and three cage bars at
    /// x = -0.21, 0 and 0.21.
    /// </summary>
    void AddWardLightFixture(Vector3 center)
    {
        AddBox(
            "WardFixtureHousing",
            center + Vector3.Up * 0.29f,
            new Vector3(0.87f, 0.19f, 0.25f),
            new Color("#3e4942")
        );
        AddBox(
            "WardFixtureLens",
            center + Vector3.Up * 0.19f,
            new Vector3(0.7f, 0.033f, 0.15f),
            new Color("#a1aea2")
        );
        for (int lamp = -1; lamp <= 1; lamp++)
            AddBox(
                "WardFixtureCage",
                center + new Vector3(lamp * 0.21f, 0.144f, 0f),
                new Vector3(0.03f, 0.061f, 0.23f),
                new Color("#4c514b")
            );
    }

    void AddRoomPlaques(HouseState house, DoorState door)
    {
        // Steps one unit across the door: a vertical door separates rooms along X, any other along
        // Y. No plaques are made if either side has no room or both samples fall in the same room.
        var step = door.Orientation == DoorOrientation.Vertical
            ? Vector2.UnitX
            : Vector2.UnitY;
        var front = HouseGeometry.FindRoom(house, door.Floor, door.Position + step);
        var back = HouseGeometry.FindRoom(house, door.Floor, door.Position - step);
        if (front == null || back == null || front.Id == back.Id)
            return;

        var normal = new Vector3(step.X, 0f, step.Y);
        const float offset = 0.286f;

        Node3D Paint(
            MansionRoom origin,
            MansionRoom destination,
            Vector3 direction,
            bool frontFace
        )
        {
            // The gantry case lowers the anchor from 3.02 to 2.78 and uses a cream emissive
            // material that is created once and then reused from _gantryReturnPigment.
            bool observatoryGantry =
                HorrorTag.Core.ObservatoryCaseGantryRules.IsGantry(house.Style, origin)
                && destination.Kind == MansionRoomKind.DomeGallery;
            var anchor = SpatialPosition(
                door.Position,
                door.Floor,
                observatoryGantry ? 2.78f : 3.02f
            );
            StandardMaterial3D gantryMaterial = null;
            if (observatoryGantry)
            {
                gantryMaterial = _gantryReturnPigment ??= new StandardMaterial3D
                {
                    AlbedoColor = new Color("#d7c7a8"),
                    Roughness = 0.94f,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                    EmissionEnabled = true,
                    Emission = new Color("#cbb58c"),
                    EmissionEnergyMultiplier = 0.28f
                };
            }
            // Each face stands on the origin room's side and names the destination room. The seed
            // is door.Id * 2 plus 0 or 1, so door 5 gets seeds 10 and 11 and each face's painted
            // mesh is built from a different seed.
            return AddPaintedWayfinding(
                $"RoomPlaque{door.Id}{(frontFace ? "Front" : "Back")}",
                destination.Name,
                anchor + direction * offset,
                direction,
                1.9f,
                door.Id * 2 + (frontFace ? 0 : 1),
                pigment: gantryMaterial
            );
        }

        // Dictionary.Add throws on a repeated key, so this runs at most once per door id until
        // _roomPlaques is cleared.
        _roomPlaques.Add(
            door.Id,
            (
                Paint(front, back, normal, true),
                Paint(back, front, -normal, false)
            )
        );
        PresentRoomPlaques(door);
    }

    void PresentRoomPlaques(DoorState door)
    {
        // Both faces share one flag: plaques show on open doors, and sealed doors keep them only
        // when they are mission doors or show an escape grate. Doors without plaques are ignored.
        if (_roomPlaques.TryGetValue(door.Id, out var pair))
            pair.Front.Visible = pair.Back.Visible =
                !door.IsSealed
                || IsMissionDoor(door.Id)
                || ShowsEscapeGrate(door.Id);
    }

    void AddStairSigns(HouseState house, StaircaseState stair)
    {
        // A stair counts as service only when a layout exists and its id is 3 or more, or it is
        // stair 2 in the Asylum style.
        bool service = house.Layout != null
            && (stair.Id >= 3
                || (house.Style == HouseStyle.Asylum && stair.Id == 2));
        string section = service ? "SERVICE / " : string.Empty;

        void MarkLanding(int emerge, int arrive, string side, string arrow)
        {
            // A landing with no suitable wall gets no sign.
            var anchor = FindStairPaintAnchor(house, stair, emerge, 1f);
            if (anchor == null)
                return;
            var (point, outward) = anchor.Value;
            // The sign is painted 2.1 up and 0.48 out from the chosen wall point. Its seed is 65 +
            // id * 3 + floor, e.g. stair 2 on floor 1 gives 72.
            AddPaintedWayfinding(
                $"{section}Stair{stair.Id}{side}SignFloor{emerge}",
                $"{section}STAIRS {arrow} {ManorFloorName(arrive)}",
                SpatialPosition(point, emerge, 2.1f) + new Vector3(outward.X, 0f, outward.Y) * 0.48f,
                new Vector3(outward.X, 0f, outward.Y),
                1f,
                65 + stair.Id * 3 + emerge
            );
        }

        // The up sign is painted on the lower floor naming the upper one, and the down sign the
        // other way round.
        MarkLanding(stair.LowerFloor, stair.UpperFloor, "Up", "↑");
        MarkLanding(stair.UpperFloor, stair.LowerFloor, "Down", "↓");
    }

    /// <summary>
    /// Tests each wall on the floor as an axis-aligned box and returns the best-scoring face point
    /// and its outward direction, or null if no wall passes every filter.
    /// </summary>
    static (Vector2 Position, Vector2 Outward)? FindStairPaintAnchor(
        HouseState house,
        StaircaseState stair,
        int floor,
        float width
    )
    {
        var origin = stair.Landing(floor, 2.85f);
        var exit = stair.Landing(floor, 4f);
        // forward runs from the 2.85 landing point toward the stair and side is perpendicular to
        // it; both are used for viewing and scoring.
        var forward = Vector2.Normalize(stair.Position - origin);
        var side = new Vector2(-forward.Y, forward.X);
        var room = HouseGeometry.FindRoom(house, floor, stair.Position);
        float bestScore = float.MaxValue;
        (Vector2 Position, Vector2 Outward)? best = null;
        foreach (
            var wall in house.Layout.Walls.Where(wall => wall.Floor == floor)
        )
        {
            // The longer half extent marks the wall's running axis; the other is its thickness.
            bool runsAlongX = wall.HalfExtents.X > wall.HalfExtents.Y;
            var along = runsAlongX ? Vector2.UnitX : Vector2.UnitY;
            var inward = runsAlongX ? Vector2.UnitY : Vector2.UnitX;
            float halfSpan = runsAlongX
                ? wall.HalfExtents.X
                : wall.HalfExtents.Y;
            float halfThickness = runsAlongX
                ? wall.HalfExtents.Y
                : wall.HalfExtents.X;
            // Leaves room for half the sign plus a 0.09 margin, e.g. half-span 1.0 and width 1
            // leave 0.41; walls too short for the sign are skipped.
            float editableSpan = halfSpan - width * 0.5f - 0.09f;
            if (editableSpan < 0f)
                continue;
            // Flips the normal so the paint lands on the face toward the landing.
            if (Vector2.Dot(origin - wall.Center, inward) < 0f)
                inward = -inward;
            var approach = origin + forward * 0.65f;
            // Projects a point 0.65 ahead of the landing onto the wall and clamps it, e.g. a
            // projection of 2 with span 0.41 becomes 0.41.
            float projected = Mathf.Clamp(
                Vector2.Dot(approach - wall.Center, along),
                -editableSpan,
                editableSpan
            );
            var paintPoint = wall.Center + along * projected
                + inward * (halfThickness + PigmentOffset);
            // The point must lie inside the stair's room within 0.06, when that room is found, and
            // within 11 units of the landing (121 is 11 squared).
            if (room != null && !room.Contains(paintPoint, 0.06f))
                continue;
            if (Vector2.DistanceSquared(paintPoint, origin) > 121f)
                continue;
            // Views from 0.7 to the side of the exit point, on the paint's side. The face must
            // point at least 0.3 toward that viewer and be in line of sight.
            var exitView = exit + side * (0.7f * MathF.Sign(Vector2.Dot(paintPoint - exit, side)));
            if (Vector2.Dot(exitView - paintPoint, inward) < 0.3f)
                continue;
            if (!HouseGeometry.HasLineOfSight(house, floor, exitView, paintPoint))
                continue;
            // Score is the squared distance to the approach point plus 9 per unit behind the
            // landing, so a point 1 unit behind costs 9 more. The strict comparison keeps the
            // first wall on ties.
            float backDistance = MathF.Max(0f, -Vector2.Dot(paintPoint - origin, forward));
            float score = Vector2.DistanceSquared(paintPoint, approach) + backDistance * 9f;
            if (score < bestScore)
            {
                bestScore = score;
                best = (paintPoint, inward);
            }
        }
        return best;
    }

    /// <summary>
    /// Floors 0 and 1 are named; every other value, negative ones included, becomes Attic. The
    /// result goes through GameText.
    /// </summary>
    static string ManorFloorName(int floor) =>
        GameText(floor switch
        {
            0 => "Ground Floor",
            1 => "Upper Floor",
            _ => "Attic"
        });

    MeshInstance3D AddPaintedWayfinding(
        string name,
        string inscription,
        Vector3 position,
        Vector3 normal,
        float width,
        int seed,
        Func<string> localize = null,
        StandardMaterial3D pigment = null
    )
    {
        // Paint records from a previous house must not follow a new layout.
        if (_localizedSignHouse != _houseRoot)
        {
            _localizedSigns.Clear();
            _localizedSignHouse = _houseRoot;
        }
        // The default callback translates the inscription again on each call, which lets a refresh
        // pick up a new language.
        localize ??= () => GameText(inscription);
        // One shared material, created once: albedo comes from the mesh's vertex colours and
        // culling is off, so the paint renders from both sides.
        _wallPigment ??= new StandardMaterial3D
        {
            AlbedoColor = Colors.White,
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            Roughness = 0.93f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            EmissionEnabled = true,
            Emission = new Color("#54181e"),
            EmissionEnergyMultiplier = 0.22f
        };
        // The yaw atan2(normal.X, normal.Z) turns local +Z onto the normal, e.g. normal (1, 0, 0)
        // gives π/2.
        var paint = new MeshInstance3D
        {
            Name = name,
            Position = position,
            Rotation = new Vector3(
                0f,
                Mathf.Atan2(normal.X, normal.Z),
                0f
            ),
            Mesh = BuildPaintedInscription(localize(), width, seed),
            MaterialOverride = pigment ?? _wallPigment,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        _houseRoot.AddChild(paint);
        // Keyed by the mesh, so RefreshLocalizedWayfinding can rebuild it with the same width and
        // seed.
        _localizedSigns.Add(paint, (localize, width, seed));
        return paint;
    }

    /// <summary>
    /// Rebuilds each recorded inscription with its stored width and seed so that only the text
    /// changes. Freed meshes are skipped but stay recorded until the house root changes.
    /// </summary>
    void RefreshLocalizedWayfinding()
    {
        foreach (var sign in _localizedSigns)
        {
            var paint = sign.Key;
            var data = sign.Value;
            if (GodotObject.IsInstanceValid(paint))
                paint.Mesh = BuildPaintedInscription(
                    data.Text(),
                    data.Width,
                    data.Seed
                );
        }
    }
}
