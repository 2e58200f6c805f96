namespace HorrorTag.Core;

using System.Numerics;

/// <summary>
/// Immutable, seeded architectural layout for the procedurally generated manor. Geometry
/// is authored in integer cells and then resolved to stable floating-point collision boxes.
/// </summary>
public sealed class HouseLayout
{
    public const int CurrentGeneratorVersion = 9;
    public const int MaximumRooms = 64;
    public const int MaximumWalls = 512;
    public const int MaximumServicePassages = 12;

    public int Seed { get; }
    public int Floors { get; }
    public float Width { get; }
    public float Depth { get; }
    public IReadOnlyList<MansionRoom> Rooms { get; }
    public IReadOnlyList<HouseWall> Walls { get; }
    public IReadOnlyList<HouseProp> Props { get; }
    public IReadOnlyList<ServicePassage> ServicePassages { get; }

    /// <summary>Deterministic, connectivity-checked concealment fixtures for this exact manor.</summary>
    public PracticalScareFixtures PracticalFixtures { get; }

    private readonly FloorGeometry[] _geometryByFloor;

    /// <summary>
    /// Any floor outside 0..Floors-1, including negatives via the unsigned cast, yields the shared
    /// empty geometry instead of throwing, so callers may probe neighbouring floors freely.
    /// </summary>
    internal FloorGeometry GeometryOn(int floor) =>
        (uint)floor < (uint)_geometryByFloor.Length ? _geometryByFloor[floor] : FloorGeometry.Empty;

    internal sealed record FloorGeometry(
        MansionRoom[] Rooms,
        HouseWall[] Walls,
        HouseProp[] Props,
        ServicePassage[] Passages)
    {
        /// <summary>
        /// One shared instance with empty arrays; callers must not write into these arrays.
        /// </summary>
        public static FloorGeometry Empty { get; } = new([], [], [], []);
    }

    public HouseLayout(
        int seed,
        int floors,
        float width,
        float depth,
        IEnumerable<MansionRoom> rooms,
        IEnumerable<HouseWall> walls,
        IEnumerable<HouseProp>? props = null,
        IEnumerable<ServicePassage>? servicePassages = null)
    {
        // Bounds checks precede any copying so malformed dimensions fail before enumerating caller
        // sequences. Non-finite values are rejected explicitly because NaN fails every range
        // comparison and would otherwise slip through the pattern tests.
        if (floors is < 1 or > 3 || !float.IsFinite(width) || !float.IsFinite(depth) ||
            width is < 32f or > 128f || depth is < 24f or > 128f)
        {
            throw new ArgumentException("Invalid mansion dimensions.");
        }
        Seed = seed;
        Floors = floors;
        Width = width;
        Depth = depth;
        // Inputs are copied once here; all later validation and per-floor grouping read these
        // snapshots, so a lazy or changing source is enumerated only once.
        Rooms = Array.AsReadOnly(rooms.ToArray());
        Walls = Array.AsReadOnly(walls.ToArray());
        Props = Array.AsReadOnly(props is null ? [] : props.ToArray());
        ServicePassages = Array.AsReadOnly(servicePassages is null ? [] : servicePassages.ToArray());
        // Save files are untrusted local JSON. These caps preserve normal generator
        // headroom and keep collision/render/snapshot work bounded on every machine.
        if (Rooms.Count is 0 or > MaximumRooms || Walls.Count > MaximumWalls ||
            Rooms.Any(room => room.Floor < 0 || room.Floor >= floors ||
                !Finite(room.Center) || !Finite(room.Size) || room.Size.X <= 0 || room.Size.Y <= 0 ||
                MathF.Abs(room.Center.X) + room.Size.X / 2 > width / 2 + 0.01f ||
                MathF.Abs(room.Center.Y) + room.Size.Y / 2 > depth / 2 + 0.01f) ||
            Walls.Any(wall => wall.Floor < 0 || wall.Floor >= floors ||
                !Finite(wall.Center) || !Finite(wall.HalfExtents) || wall.HalfExtents.X <= 0 || wall.HalfExtents.Y <= 0 ||
                MathF.Abs(wall.Center.X) + wall.HalfExtents.X > width / 2 + 0.6f ||
                MathF.Abs(wall.Center.Y) + wall.HalfExtents.Y > depth / 2 + 0.6f) ||
            Props.Count > 192 ||
            Props.Any(prop => prop.Floor < 0 || prop.Floor >= floors || !Enum.IsDefined(prop.Kind) ||
                !Finite(prop.Position) || !Finite(prop.HalfExtents) || prop.HalfExtents.X <= 0 || prop.HalfExtents.Y <= 0 ||
                MathF.Abs(prop.Position.X) + prop.HalfExtents.X > width / 2 ||
                MathF.Abs(prop.Position.Y) + prop.HalfExtents.Y > depth / 2) ||
            Rooms.Select(room => room.Id).Distinct().Count() != Rooms.Count ||
            ServicePassages.Count > MaximumServicePassages ||
            ServicePassages.Select(passage => passage.Id).Distinct().Count() != ServicePassages.Count ||
            ServicePassages.Any(passage => passage.Id <= 0 || passage.Floor < 0 || passage.Floor >= floors ||
                !Finite(passage.Position) || !Enum.IsDefined(passage.Orientation) ||
                MathF.Abs(passage.Position.X) + passage.HalfExtents.X > width / 2 ||
                MathF.Abs(passage.Position.Y) + passage.HalfExtents.Y > depth / 2))
        {
            throw new ArgumentException("Invalid mansion architecture.");
        }
        // Each floor owns an array, so lookups cost no filtering at runtime. With floors = 3,
        // floor 2 holds only records whose Floor equals 2.
        _geometryByFloor = new FloorGeometry[floors];
        for (var floor = 0; floor < floors; floor++)
        {
            // A per-iteration copy keeps each lambda bound to its own floor value while ToArray
            // runs.
            var index = floor;
            _geometryByFloor[floor] = new FloorGeometry(
                Rooms.Where(room => room.Floor == index).ToArray(),
                Walls.Where(wall => wall.Floor == index).ToArray(),
                Props.Where(prop => prop.Floor == index).ToArray(),
                ServicePassages.Where(passage => passage.Floor == index).ToArray());
        }
        // Must stay last: fixture placement receives this partially constructed object and relies
        // on the validated lists and per-floor geometry already being assigned.
        PracticalFixtures = PracticalScareRules.PlaceFixtures(this);
    }

    private static bool Finite(Vector2 value) => float.IsFinite(value.X) && float.IsFinite(value.Y);
}

/// <summary>
/// HalfExtents are half sizes, so a wall centred at X = 10 with HalfExtents.X = 2 spans X = 8 to
/// 12.
/// </summary>
public readonly record struct HouseWall(int Floor, Vector2 Center, Vector2 HalfExtents);

/// <summary>
/// Small point prop already proven clear of room thresholds. Colliding props are a bounded
/// primitive family (gameplay/render/AI contract), not arbitrary designer geometry.
/// </summary>
public readonly record struct HouseProp(
    int Id, HousePropKind Kind, int Floor, Vector2 Position, Vector2 HalfExtents, bool FacesSouth = false);

/// <summary>
/// Four-foot connecting doorway adjacent to a dead-end room. It is a higher-resolution
/// authored subsystem, rather than a placeholder in coarse room geometry, and supplies
/// blocked portal edges from the same descriptor seen by collision, render and evidence.
/// </summary>
public readonly record struct ServicePassage(
    int Id, int Floor, Vector2 Position, DoorOrientation Orientation)
{
    /// <summary>
    /// Along X the footprint is 1.44 wide by 1.36 deep; along Z the two axes swap.
    /// </summary>
    public const float HalfWidth = 0.72f;
    public const float HalfDepth = 0.68f;
    public const float LintelHeight = 1.20f;

    /// <summary>
    /// The normal is perpendicular to the opening axis, so a doorway running along X faces along Y.
    /// </summary>
    public Vector2 Normal => Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;
    public Vector2 HalfExtents => Orientation == DoorOrientation.Horizontal
        ? new Vector2(HalfWidth, HalfDepth)
        : new Vector2(HalfDepth, HalfWidth);
}
