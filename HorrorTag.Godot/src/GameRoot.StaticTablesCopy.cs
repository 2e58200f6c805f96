/*
 * Holds the fixed tables and shared engine resources that the rest of GameRoot reads: meshes,
 * materials, face profiles, beat timings, control bindings, benchmark scenarios, wardrobe and Case
 * story data. Every field is static readonly, so each one is built once, in the order written, the
 * first time the GameRoot type is used. Several initializers run code (MakeMaterial,
 * CaseMapRules.FirstSeed, DesktopReleaseClient.CreateDefault, an assembly attribute lookup). A
 * throw in any of them fails type initialization for the whole class. Readonly only fixes the
 * reference, so array elements and dictionary contents can still change, and each mesh or material
 * is one shared resource seen by every node that uses it.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text.Json;
using System.Linq;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Three values in rising order, from 100 to 130 in steps of 15.
    /// </summary>
    private static readonly int[] HudTextSizes = [100, 115, 130];
    /// <summary>
    /// A ring whose tube is 0.011 thick (outer radius 0.029 minus inner 0.018) and 0.058 across
    /// overall, with 14 steps around the ring and 7 around the tube.
    /// </summary>
    private static readonly TorusMesh ForgedChainLink = new()
    {
        InnerRadius = 0.018f,
        OuterRadius = 0.029f,
        Rings = 14,
        RingSegments = 7
    };
    private static readonly Vector3 FaceOrigin = new(0, -0.157f, 0);
    /// <summary>
    /// X runs from 0 to 1 along each profile and rises strictly from point to point. Y and Z then
    /// give two radii at that position. The first X is exactly 0 and the last is exactly 1, where
    /// both radii close almost to a point.
    /// </summary>
    private static readonly Vector3[] HumanFaceProfile =
    [
        new(0, 0.043f, 0.055f),
        new(0.14f, 0.076f, 0.079f),
        new(0.35f, 0.097f, 0.102f),
        new(0.57f, 0.112f, 0.111f),
        new(0.77f, 0.104f, 0.111f),
        new(0.92f, 0.071f, 0.084f),
        new(1, 0.008f, 0.008f)
    ];
    /// <summary>
    /// Uses the same seven-point layout as the human profile, with X rising 0, 0.18, 0.36, 0.53,
    /// 0.73, 0.89, 1. Here the Z radius peaks at 0.112 at X 0.73 and then narrows to 0.009.
    /// </summary>
    private static readonly Vector3[] WraithFaceProfile =
    [
        new(0, 0.027f, 0.045f),
        new(0.18f, 0.057f, 0.088f),
        new(0.36f, 0.075f, 0.104f),
        new(0.53f, 0.103f, 0.106f),
        new(0.73f, 0.108f, 0.112f),
        new(0.89f, 0.084f, 0.096f),
        new(1, 0.009f, 0.009f)
    ];
    private static readonly Vector3[] PoltergeistFaceProfile =
    [
        new(0, 0.049f, 0.054f),
        new(0.17f, 0.087f, 0.085f),
        new(0.35f, 0.107f, 0.116f),
        new(0.59f, 0.112f, 0.112f),
        new(0.73f, 0.105f, 0.106f),
        new(0.91f, 0.073f, 0.081f),
        new(1, 0.009f, 0.009f)
    ];
    /// <summary>
    /// The widest of the five profiles: Y reaches 0.121 at X 0.64, against a peak of 0.112 for the
    /// human and poltergeist profiles.
    /// </summary>
    private static readonly Vector3[] DollFaceProfile =
    [
        new(0, 0.046f, 0.056f),
        new(0.2f, 0.078f, 0.091f),
        new(0.46f, 0.117f, 0.117f),
        new(0.64f, 0.121f, 0.113f),
        new(0.78f, 0.107f, 0.101f),
        new(0.94f, 0.07f, 0.071f),
        new(1, 0.009f, 0.009f)
    ];
    /// <summary>
    /// The narrowest profile in Y, which never exceeds 0.094, while Z stays between 0.047 and 0.106
    /// before both radii close at X 1.
    /// </summary>
    private static readonly Vector3[] MournerFaceProfile =
    [
        new(0, 0.03f, 0.047f),
        new(0.17f, 0.065f, 0.085f),
        new(0.37f, 0.076f, 0.091f),
        new(0.58f, 0.088f, 0.104f),
        new(0.76f, 0.094f, 0.106f),
        new(0.93f, 0.064f, 0.07f),
        new(1, 0.008f, 0.008f)
    ];
    /// <summary>
    /// Starts empty. Because the field is static, any entries stay for the life of the process and
    /// are shared by every GameRoot instance.
    /// </summary>
    private static readonly Dictionary<HunterArchetype, StandardMaterial3D> HunterFaceMaterials = new();
    /// <summary>
    /// A unit sphere: the height of 2 equals the diameter, so the mesh is whole, and node scale
    /// sets the real size of each detail.
    /// </summary>
    private static readonly SphereMesh FineFaceDetail = new()
    {
        Radius = 1,
        Height = 2,
        RadialSegments = 14,
        Rings = 7
    };
    /// <summary>
    /// Built by MakeMaterial during type initialization, so that method must not depend on instance
    /// state.
    /// </summary>
    private static readonly StandardMaterial3D FaceSocketFinish = MakeMaterial(new Color("#211c1b"), roughness: 0.91f);
    private static readonly StandardMaterial3D BlackPupilFinish = MakeMaterial(new Color("#171419"), roughness: 0.38f);
    /// <summary>
    /// Keyed by string with the default comparer, so keys match exactly and are case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, ArrayMesh> GarmentPanelMeshes = new();
    /// <summary>
    /// Tuple keys compare Color and both floats by exact equality. A phase of 0.5 and one of
    /// 0.5000001 therefore produce separate entries.
    /// </summary>
    private static readonly Dictionary<(Color Color, float Phase, float HardSeam), ShaderMaterial> GarmentFinishes = new();
    private static readonly Dictionary<string, ArrayMesh> SculptedMeshes = new();
    /// <summary>
    /// Same exact-equality keying as the garment finishes: each distinct colour and float pair gets
    /// its own material.
    /// </summary>
    private static readonly Dictionary<(Color, float), StandardMaterial3D> ClothMaterials = new();
    private static readonly BoxMesh WardrobePlate = new() { Size = Vector3.One };
    /// <summary>
    /// A unit-height taper whose top radius is 48 percent of the bottom, built with 9 sides.
    /// </summary>
    private static readonly CylinderMesh WardrobeTaper = new() { Height = 1, BottomRadius = 1, TopRadius = 0.48f, RadialSegments = 9 };
    /// <summary>
    /// Each of the three presets appears once, and each is paired with a short label and a one-line
    /// description.
    /// </summary>
    private static readonly (AudioMixPreset Preset, string Label, string Detail)[] AudioMixOptions =
    [
        (AudioMixPreset.Headphones, "Headphones", "Full stereo direction and dynamic range."),
        (AudioMixPreset.Speakers, "Speakers", "Narrower stereo and quieter background music and atmosphere."),
        (AudioMixPreset.ReducedDynamicRange, "Reduced dynamic range", "Softer loud effects and scares, with less background sound.")
    ];
    private static readonly string[] ScoreStems = ["undercurrent", "dust", "pursuit", "last-light"];
    /// <summary>
    /// Each row takes a name, an integer passed second, a house style, a match mode and four flags.
    /// In every row at most one flag is true, and the fourth flag is false throughout. "First
    /// attack" sets the first flag and "Door traversal" sets the second. Names repeat across the
    /// two scenario lists, so a name alone does not identify a row.
    /// </summary>
    private static readonly BenchmarkScenario[] BenchmarkScenarios =
    [
        new("First attack", 17, HouseStyle.Manor, MatchMode.Classic, true, false, false, false),
        new("Staircase chase", 42, HouseStyle.Manor, MatchMode.Classic, false, false, false, false),
        new("Door traversal", 42, HouseStyle.Manor, MatchMode.Classic, false, true, false, false),
        new("Crowded Ritual", 17, HouseStyle.Manor, MatchMode.Ritual, false, false, false, false),
        new("Flooded Estate", 29, HouseStyle.Flooded, MatchMode.Haunt, false, false, false, false),
        new("Observatory stair chase", 104, HouseStyle.Observatory, MatchMode.Classic, false, false, false, false),
        new("Observatory Case stair chase", 1, HouseStyle.Observatory, MatchMode.Case, false, false, false, false)
    ];
    /// <summary>
    /// The second argument comes from CaseMapRules.FirstSeed, called once per row during type
    /// initialization. Rows for the same house therefore share a value. The passage-shift row is
    /// the only one that sets the third flag.
    /// </summary>
    private static readonly BenchmarkScenario[] ShowcaseBenchmarkScenarios =
    [
        new("Observatory Case first attack", CaseMapRules.FirstSeed(HouseStyle.Observatory), HouseStyle.Observatory, MatchMode.Case, true, false, false, false),
        new("Observatory Case stair chase", CaseMapRules.FirstSeed(HouseStyle.Observatory), HouseStyle.Observatory, MatchMode.Case, false, false, false, false),
        new("Observatory Case passage shift", CaseMapRules.FirstSeed(HouseStyle.Observatory), HouseStyle.Observatory, MatchMode.Case, false, false, true, false),
        new("Manor Case first attack", CaseMapRules.FirstSeed(HouseStyle.Manor), HouseStyle.Manor, MatchMode.Case, true, false, false, false),
        new("Manor Case stair chase", CaseMapRules.FirstSeed(HouseStyle.Manor), HouseStyle.Manor, MatchMode.Case, false, false, false, false),
        new("Rail Depot Case first attack", CaseMapRules.FirstSeed(HouseStyle.RailDepot), HouseStyle.RailDepot, MatchMode.Case, true, false, false, false),
        new("Rail Depot Case stair chase", CaseMapRules.FirstSeed(HouseStyle.RailDepot), HouseStyle.RailDepot, MatchMode.Case, false, false, false, false)
    ];
    /// <summary>
    /// A 16:9 size of 1920 by 1080.
    /// </summary>
    private static readonly Vector2I LaunchBenchmarkBacking = new(1920, 1080);
    /// <summary>
    /// Levels rise 1, 3, 8, and each kind string matches a kind used in WardrobeItems.
    /// </summary>
    private static readonly (int Level, string Kind, int Shards)[] MasteryRewards =
    [
        (1, "hat", 9),
        (3, "coat", 12),
        (8, "hunter", 3)
    ];
    private static readonly Color CasinoParchment = new("#f2e5cb");
    private static readonly Color CasinoAccent = new("#dbb472");
    private static readonly Color CasinoMuted = new("#bfb4a1");
    /// <summary>
    /// All 14 rows use different buttons. Only slot_1 to slot_3 get a controller button, so slot_4
    /// to slot_7 have no entry here.
    /// </summary>
    private static readonly (string Action, JoyButton Button, string Label)[] ControllerButtons =
    [
        ("interact", JoyButton.A, "South button"),
        ("crouch", JoyButton.B, "East button"),
        ("flashlight", JoyButton.X, "West button"),
        ("jump", JoyButton.Y, "North button"),
        ("sprint", JoyButton.LeftStick, "Left stick click"),
        ("throw_flare", JoyButton.RightStick, "Right stick click"),
        ("hold_breath", JoyButton.LeftShoulder, "Left bumper"),
        ("show_reference", JoyButton.RightShoulder, "Right bumper"),
        ("exploration_map", JoyButton.DpadUp, "D-pad up"),
        ("slot_1", JoyButton.DpadLeft, "D-pad left"),
        ("slot_2", JoyButton.DpadRight, "D-pad right"),
        ("slot_3", JoyButton.DpadDown, "D-pad down"),
        (TeamPingWheelAction, JoyButton.Back, "Back button"),
        (ControllerPauseAction, JoyButton.Start, "Start")
    ];
    /// <summary>
    /// These buttons also appear in ControllerButtons. A, for example, maps to both interact and
    /// ui_accept, and D-pad up maps to both exploration_map and ui_up.
    /// </summary>
    private static readonly (string Action, JoyButton Button)[] ControllerNavigation =
    [
        ("ui_accept", JoyButton.A),
        ("ui_cancel", JoyButton.B),
        ("ui_left", JoyButton.DpadLeft),
        ("ui_right", JoyButton.DpadRight),
        ("ui_up", JoyButton.DpadUp),
        ("ui_down", JoyButton.DpadDown)
    ];
    /// <summary>
    /// Direction picks one half of an axis: -1 is the negative half and 1 the positive. For
    /// example, move_up reads LeftY at -1. The left stick feeds both the move actions and the ui
    /// actions, and the right stick feeds only look.
    /// </summary>
    private static readonly (string Action, JoyAxis Axis, float Direction)[] ControllerAxes =
    [
        ("move_left", JoyAxis.LeftX, -1),
        ("move_right", JoyAxis.LeftX, 1),
        ("move_up", JoyAxis.LeftY, -1),
        ("move_down", JoyAxis.LeftY, 1),
        ("look_left", JoyAxis.RightX, -1),
        ("look_right", JoyAxis.RightX, 1),
        ("look_up", JoyAxis.RightY, -1),
        ("look_down", JoyAxis.RightY, 1),
        ("ui_left", JoyAxis.LeftX, -1),
        ("ui_right", JoyAxis.LeftX, 1),
        ("ui_up", JoyAxis.LeftY, -1),
        ("ui_down", JoyAxis.LeftY, 1)
    ];
    /// <summary>
    /// Interpolated once at type initialization. The 0 format rounds the radius to a whole number,
    /// so 12.6 would read "13 m".
    /// </summary>
    private static readonly string MapDifficultyHint = $"Default guidance shows all floors and objectives on Easy, {NearbyMapRadius:0} m around you on Normal, and explored rooms on Hard and Nightmare.";
    /// <summary>
    /// Another unit sphere (height 2 equals the diameter), so each claw's size comes from its node
    /// scale.
    /// </summary>
    private static readonly SphereMesh WraithClawMesh = new()
    {
        Radius = 1,
        Height = 2,
        RadialSegments = 12,
        Rings = 6
    };
    /// <summary>
    /// Unit height, with a top radius of 0.49 that is wider than the bottom radius of 0.33, so the
    /// shape widens toward its top.
    /// </summary>
    private static readonly CylinderMesh WraithToothMesh = new()
    {
        BottomRadius = 0.33f,
        TopRadius = 0.49f,
        Height = 1,
        RadialSegments = 7
    };
    private static readonly StandardMaterial3D WraithNailFinish = MakeMaterial(new Color("#4b4639"), roughness: 0.59f);
    private static readonly StandardMaterial3D WraithMouthFinish = MakeMaterial(new Color("#1c1113"), roughness: 0.75f);
    private static readonly StandardMaterial3D WraithGumFinish = MakeMaterial(new Color("#443031"), roughness: 0.62f);
    private static readonly StandardMaterial3D WraithToothFinish = MakeMaterial(new Color("#b8a58c"), roughness: 0.61f);
    /// <summary>
    /// Three evenly spaced beats, 1.15 s apart: 0, 1.15, 2.3.
    /// </summary>
    private static readonly float[] PassageWarningBeats = [0, 1.15f, 2.3f];
    /// <summary>
    /// Beat lists are times in seconds, in ascending order.
    /// </summary>
    private static readonly float[] KnockBeats = [0.1f, 0.61f, 1.19f, 3.38f, 3.71f, 4.43f];
    private static readonly float[] FootstepBeats = [0.1f, 0.64f, 1.19f, 2.75f, 3.22f, 3.71f, 4.25f];
    /// <summary>
    /// The gaps between beats are 1.41, 1.52, 1.73 and 1.69 s, with the last beat at 6.35 s.
    /// </summary>
    private static readonly float[] RockingBeats = [0, 1.41f, 2.93f, 4.66f, 6.35f];
    private static readonly float[] FigureBeats = [0.09f, 0.68f, 1.12f, 1.59f];
    private static readonly float[] DoorPressureBeats = [0.1f, 0.85f, 2.0f, 2.4f, 3.98f, 5.72f];
    /// <summary>
    /// The longest list here: ten beats, ending at 7.51 s.
    /// </summary>
    private static readonly float[] ShelterSearchBeats = [0.26f, 0.93f, 1.58f, 2.29f, 2.96f, 3.82f, 5.12f, 6.28f, 6.9f, 7.51f];
    /// <summary>
    /// Single beats are still arrays, so they share the float[] type of the multi-beat lists.
    /// </summary>
    private static readonly float[] DistantScreamBeat = [0.19f];
    private static readonly float[] FalseBellBeats = [0.22f, 2.16f];
    private static readonly float[] MirrorBeat = [0.68f];
    private static readonly float[] BulbArcBeat = [0.16f];
    private static readonly float[] SingleBeat = [0];
    /// <summary>
    /// Built once from the bus name, so callers can reuse the same StringName.
    /// </summary>
    private static readonly StringName CaseClipMixId = new(CaseClipMixBus);
    /// <summary>
    /// Each of the three buses named here is also in CaseClipGameSources.
    /// </summary>
    private static readonly StringName[] CaseClipMixGroups = [new StringName(EffectsBus), new StringName(AmbienceBus), new StringName(MusicBus)];
    /// <summary>
    /// Holds 16 bus names, compared ordinally, so matches are exact and case-sensitive. The
    /// collection initializer calls Add, which ignores a duplicate instead of throwing, so two
    /// constants with the same value would leave fewer entries.
    /// </summary>
    private static readonly HashSet<string> CaseClipGameSources = new(StringComparer.Ordinal)
    {
        EffectsBus, AmbienceBus, MusicBus, ScareBus,
        ScareRoomAudioBus, ScareMuffledAudioBus, RoomAudioBus, MuffledAudioBus,
        DoorEffectsBus, AjarDoorEffectsBus, FloorEffectsBus, StairEffectsBus,
        FloorboardAudioBus, HunterDoorBus, HauntingMuffledBus, SurvivorSpeechBus
    };
    /// <summary>
    /// Web defaults give camelCase names, case-insensitive property matching and numbers read from
    /// strings. System.Text.Json caches metadata per options instance, and an instance can no
    /// longer be changed once it has been used.
    /// </summary>
    private static readonly JsonSerializerOptions DiagnosticWitnessJson = new(JsonSerializerDefaults.Web);
    private static readonly BoxMesh PracticalBox = new() { Size = Vector3.One };
    private static readonly float[] PhoneRingBeats = [0.15f, 1.45f];
    private static readonly float[] PhoneReceiverBeats = [0.42f, 2.38f];
    private static readonly float[] DumbwaiterBeats = [0.16f, 0.92f, 1.76f, 2.07f, 4.0f, 5.04f];
    private static readonly Vector3 PhoneReceiverRest = new(0, 0.23f, 0.155f);
    /// <summary>
    /// The pull and slam times are shared constants, so the beat list must stay ascending whenever
    /// either changes.
    /// </summary>
    private static readonly float[] CupboardBeats = [0.18f, CupboardPullTime, CupboardSlamTime];
    /// <summary>
    /// Stays ascending only while 0.19 &lt; ShutterLiftTime &lt; ShutterBendTime &lt;
    /// ShutterDropTime.
    /// </summary>
    private static readonly float[] ShutterBeats = [0.19f, ShutterLiftTime, ShutterBendTime, ShutterDropTime];
    /// <summary>
    /// 22 rows. None of their keys repeat a key in EquipmentControls.
    /// </summary>
    private static readonly (string Action, string Label, Key Key)[] SharedControls =
    [
        ("move_up", "Move forward", Key.W),
        ("move_down", "Move back", Key.S),
        ("move_left", "Move left", Key.A),
        ("move_right", "Move right", Key.D),
        ("sprint", "Sprint", Key.Shift),
        ("crouch", "Crouch", Key.Ctrl),
        ("jump", "Jump", Key.Space),
        ("peek_left", "Peek left", Key.Z),
        ("peek_right", "Peek right", Key.X),
        ("interact", "Open / break / hide / switch", Key.E),
        ("calibrate_voice", "Toggle microphone", Key.C),
        ("push_to_talk", "Push to talk", Key.T),
        ("whisper", "Whisper", Key.V),
        ("show_reference", "Current objective and quick controls", Key.Tab),
        ("exploration_map", "Current floor map", Key.M),
        ("brace_door", "Brace a closed door", Key.L),
        ("pass_item", "Pass held item", Key.K),
        ("bot_follow", "Case companion follow", Key.U),
        ("bot_hold", "Case companion hold", Key.I),
        ("bot_interact", "Case companion operate", Key.O),
        (TeamPingWheelAction, "Team ping wheel", Key.P),
        ("crack_door", "Open a Case door partway", Key.Comma)
    ];
    /// <summary>
    /// 15 rows: eight equipment actions, then slot_1 to slot_7 on the number keys 1 to 7.
    /// </summary>
    private static readonly (string Action, string Label, Key Key)[] EquipmentControls =
    [
        ("flashlight", "Flashlight", Key.F),
        ("night_vision", "Night-vision camcorder", Key.N),
        ("hunter_radar", "Hold hunter dial", Key.R),
        ("hold_breath", "Hold breath", Key.G),
        ("throw_flare", "Throw flare", Key.Q),
        ("slam_door", "Slam an open door", Key.B),
        ("throw_prop", "Throw held object", Key.H),
        ("drop_prop", "Drop held item", Key.J),
        ("slot_1", "Lock / Reveal / Eye rune", Key.Key1),
        ("slot_2", "Barricade / Dash / Bell rune", Key.Key2),
        ("slot_3", "Flash charm / Slam / Thorn rune", Key.Key3),
        ("slot_4", "Noise decoy / Jumpscare", Key.Key4),
        ("slot_5", "Rattle / Haunt seal", Key.Key5),
        ("slot_6", "Haunt echo", Key.Key6),
        ("slot_7", "Hunter signature ability", Key.Key7)
    ];
    /// <summary>
    /// Copies both lists into a new 37-row array, shared controls first. It has to stay below both
    /// source fields: static initializers run in order, and spreading a field that is still null
    /// would throw. The rows are value tuples, so later changes to a source element are not seen
    /// here.
    /// </summary>
    private static readonly (string Action, string Label, Key Key)[] BindableControls =
    [
        .. SharedControls,
        .. EquipmentControls
    ];
    /// <summary>
    /// A fixed actor state with the PlagueDoctor archetype. One instance is shared wherever it is
    /// passed.
    /// </summary>
    private static readonly ActorState BlackoutAnimationActor = new()
    {
        Id = Guid.Empty,
        DisplayName = "",
        Team = Team.Hunter,
        Kind = ActorKind.Hunter,
        HunterArchetype = HunterArchetype.PlagueDoctor
    };
    private static readonly float[] BlackoutSounds = [0.02f, 1.95f, 2.48f];
    /// <summary>
    /// Nine beats about half a second apart up to 3.0 s, then gaps of 1.04 and 1.41 s, ending at
    /// 5.45 s.
    /// </summary>
    private static readonly float[] AftermathSounds = [0.19f, 0.67f, 1.14f, 1.57f, 2.06f, 2.51f, 3.0f, 4.04f, 5.45f];
    /// <summary>
    /// Reads the assembly metadata attribute whose key matches exactly. The field is null if the
    /// attribute is missing. If two attributes share that key, SingleOrDefault throws and
    /// GameRoot's type initialization fails.
    /// </summary>
    private static readonly string? SteamAppId = typeof(GameRoot).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .OfType<System.Reflection.AssemblyMetadataAttribute>()
        .SingleOrDefault(attribute => attribute.Key == "HauntedHunterSteamAppId")
        ?.Value;
    /// <summary>
    /// Two Observatory Case site kinds, in this order.
    /// </summary>
    private static readonly HorrorTag.Core.ObservatoryCaseSiteKind[] StoryStations =
    [
        HorrorTag.Core.ObservatoryCaseSiteKind.StarView,
        HorrorTag.Core.ObservatoryCaseSiteKind.CatalogFiling
    ];
    /// <summary>
    /// Four profiles, each for a different house style, with twelve arguments each. The first
    /// argument is a lowercase hyphenated id. Three profiles use CaseEvidence.Main and the
    /// infirmary one uses Alternate.
    /// </summary>
    private static readonly SurvivorProfile[] CaseSurvivorProfiles =
    [
        new(
            "nora-vale",
            "Nora Vale",
            "Plate technician",
            "Nora prepared the Observatory plates for her brother. After he vanished, the darkroom kept producing exposures signed with his initials.",
            HouseStyle.Observatory,
            CaseEvidence.Main,
            "Follow the plates upstairs and see what her brother aimed the telescope at.",
            "That's his mark on the plate. He always put it beside the time.",
            "The way out is open. I have enough to come back with help.",
            "I'm up. Let’s go before the clocks turn again.",
            "The telescope’s last bearing",
            "From the gantry I could see where the telescope was aimed. It was looking straight at Last Stop’s signal lamp. My brother marked the plate before he vanished."),
        new(
            "lena-ward",
            "Lena Ward",
            "Railway telegraphist",
            "Lena received her father's last dispatch at Last Stop. The signal returned on an unplugged receiver the next night.",
            HouseStyle.RailDepot,
            CaseEvidence.Main,
            "Trace the last dispatch to the passenger platform.",
            "That dispatch is in my father's hand. He sent it after the line went dead.",
            "There's a route out. Let's take it before the next departure.",
            "I could still hear the signal. Come on.",
            "The undelivered departure",
            "Father’s dispatch clears the train at 11:59. I boarded while the platform clock still read 11:59. The crew can leave, but the dispatch never gets acknowledged."),
        new(
            "elias-wren",
            "Elias Wren",
            "Flood surveyor",
            "Elias marked the Flooded Estate waterline during the first evacuation. His marks returned above the dry floor after the pumps cleared it.",
            HouseStyle.Flooded,
            CaseEvidence.Main,
            "Verify the ground-floor height of the waterline by taking the drained culvert.",
            "That’s my survey wrench. I left it here when the cellar was dry.",
            "Keep the way clear. We can prove where the water was now.",
            "Thanks. I can still make it out.",
            "The dry waterline",
            "The culvert was dry when I crossed. My survey mark was wet at exactly the old level. I logged the height again before leaving the estate."),
        new(
            "ruth-mercer",
            "Ruth Mercer",
            "Infirmary night porter",
            "Ruth worked the Abandoned Infirmary laundry until the night roster listed the same missing shift three times.",
            HouseStyle.Infirmary,
            CaseEvidence.Alternate,
            "Take the laundry service route and check that the staff could have left that way.",
            "That's the staff handwriting. I never saw any of them come off shift.",
            "The exit is open. I'm going to check it for myself.",
            "You came back for me. Let's get out together.",
            "The night-shift exit",
            "The lift brought down the service release. The laundry exit works, and I made it out that way. The rota still lists the missing shift as present.")
    ];
    /// <summary>
    /// Created once through CreateDefault and shared by every GameRoot instance.
    /// </summary>
    private static readonly DesktopReleaseClient DesktopUpdateClient = DesktopReleaseClient.CreateDefault();
    /// <summary>
    /// The four directions Up, Left, Down and Right each appear once. Key is a label string, not a
    /// Key value.
    /// </summary>
    private static readonly (TeamworkAction Action, string Label, string Key)[] TeamPingOptions =
    [
        (TeamworkAction.MarkDanger, "Danger", "Up"),
        (TeamworkAction.MarkHelp, "Help", "Left"),
        (TeamworkAction.SetRally, "Location", "Down"),
        (TeamworkAction.MarkItem, "Item", "Right")
    ];
    /// <summary>
    /// Sixteen ascending beats. The gaps widen from 0.35 s to 0.55 s, then one gap of 0.81 s (3.65
    /// to 4.46), then about 0.27 to 0.29 s to the end.
    /// </summary>
    private static readonly float[] ThresholdPursuitBeats = [
        0.130f, 0.480f, 0.830f, 1.240f, 1.660f, 2.100f, 2.580f, 3.130f,
        3.650f, 4.460f, 4.720f, 4.990f, 5.280f, 5.570f, 5.860f, 6.140f
    ];
    /// <summary>
    /// Same shape as BlackoutAnimationActor but with the Gatekeeper archetype.
    /// </summary>
    private static readonly ActorState ThresholdAnimationActor = new()
    {
        Id = Guid.Empty,
        DisplayName = "",
        Team = Team.Hunter,
        Kind = ActorKind.Hunter,
        HunterArchetype = HunterArchetype.Gatekeeper
    };
    /// <summary>
    /// Entries are keyed by kind plus index, and each kind's index counts up from 0. Index 0 has no
    /// extra number and is the default.
    /// </summary>
    private static readonly WardrobeItem[] WardrobeItems =
    [
        new("hat", 0, "None"),
        new("hat", 1, "Flat Cap"),
        new("hat", 2, "Knit Cap"),
        new("hat", 3, "Fedora"),
        new("hat", 4, "Oilskin Hood", 24),
        new("hat", 5, "Storm Cap", 26),
        new("hat", 6, "Signalman's Cap", 28),
        new("hat", 7, "Cinder Bowler", 32),
        new("hat", 8, "Reed Trapper", 34),
        new("hat", 9, "Surveyor's Hat", 36),
        new("hat", 10, "Warden Hood", 40),
        new("coat", 0, "Charcoal"),
        new("coat", 1, "Field Olive"),
        new("coat", 2, "Tobacco"),
        new("coat", 3, "Burgundy"),
        new("coat", 4, "Gravedigger", 32),
        new("coat", 5, "Mourning Blue", 32),
        new("coat", 6, "Saltworn Coat", 36),
        new("coat", 7, "Stationmaster", 34),
        new("coat", 8, "Chapel Keeper", 40),
        new("coat", 9, "Canvas Duster", 44),
        new("coat", 10, "Gamekeeper", 42),
        new("coat", 11, "Foundry Apron", 50),
        new("coat", 12, "Stormwatch", 46),
        new("coat", 13, "Night Porter Coat", 38),
        new("hunter", 0, "Classic"),
        new("hunter", 1, "Rust Chains", 40),
        new("hunter", 2, "Funeral Shroud", 48),
        new("hunter", 3, "Brass Mourning Mask", 52),
        new("hunter", 4, "Iron Cage", 54),
        new("hunter", 5, "Cinder Cowl", 56),
        new("hunter", 6, "Antler Crown", 68),
        new("hunter", 7, "Briar Harness", 60),
        new("hunter", 8, "Bone Gorget", 64),
        new("hunter", 9, "Oxidized Chains", 56),
        new("flare", 0, "Ember"),
        new("flare", 1, "Violet", 20),
        new("flare", 2, "Ghost Green", 20),
        new("flare", 3, "Cold White", 20),
        new("flare", 4, "Cobalt", 22),
        new("flare", 5, "Sulfur", 22),
        new("flare", 6, "Signal Red", 24),
        new("flare", 7, "Rose", 24),
        new("flare", 8, "Magnesium Blue", 26)
    ];
    /// <summary>
    /// Five ascending beats. The longest gap is 2.57 s, between 2.55 and 5.12.
    /// </summary>
    private static readonly float[] WetPressureBeats = [0.22f, 0.93f, 1.61f, 2.55f, 5.12f];
    /// <summary>
    /// The door hardware sizes below are given directly in the mesh, so these meshes need no
    /// scaling.
    /// </summary>
    private static readonly BoxMesh DoorBackplateMesh = new()
    {
        Size = new Vector3(0.108f, 0.235f, 0.022f)
    };
    /// <summary>
    /// Height 0.136 is twice the 0.068 radius, so the knob is a full sphere.
    /// </summary>
    private static readonly SphereMesh DoorKnobMesh = new()
    {
        Radius = 0.068f,
        Height = 0.136f,
        RadialSegments = 16,
        Rings = 9
    };
    private static readonly BoxMesh DoorLatchMesh = new()
    {
        Size = new Vector3(0.076f, 0.05f, 0.061f)
    };
    private static readonly BoxMesh DoorStrikeMesh = new()
    {
        Size = new Vector3(0.021f, 0.168f, 0.19f)
    };
    /// <summary>
    /// The socket is 0.004 thick, against 0.021 for the strike plate.
    /// </summary>
    private static readonly BoxMesh DoorStrikeSocketMesh = new()
    {
        Size = new Vector3(0.004f, 0.059f, 0.074f)
    };
    private static readonly BoxMesh DoorStrikeWearMesh = new()
    {
        Size = new Vector3(0.003f, 0.007f, 0.066f)
    };
    /// <summary>
    /// Uses positional MakeMaterial arguments, while the other finishes pass only a named
    /// roughness.
    /// </summary>
    private static readonly StandardMaterial3D DoorBackplateFinish = MakeMaterial(new Color("#7a6041"), 0, null, 1, 0.63f, 0.5f);
    private static readonly StandardMaterial3D DoorKnobFinish = MakeMaterial(new Color("#b48e55"), 0, null, 1, 0.42f, 0.5f);
    private static readonly StandardMaterial3D DoorStrikeSocketFinish = MakeMaterial(new Color("#211814"), roughness: 0.94f);
    /// <summary>
    /// Two profiles for the lower trim, against a single one for the upper trim.
    /// </summary>
    private static readonly TrimProfile[] LowerTrim =
    [
        new(0.13f, 0.26f, 0.08f),
        new(0.7f, 1.05f, 0.035f)
    ];
    private static readonly TrimProfile[] UpperTrim = [new(3.4f, 0.18f, 0.12f)];
    private static readonly BoxMesh SwitchGlazeWear = new()
    {
        Size = new Vector3(0.017f, 0.0035f, 0.0015f)
    };
    private static readonly StandardMaterial3D SwitchGlazeUndercoat = MakeMaterial(new Color("#786d5c"), roughness: 0.94f);
    private static readonly Vector3 OutbuildingHatchPlaque = new(-0.89f, 1.12f, -0.92f);
    /// <summary>
    /// Keys cover A to Z plus five symbols. Lowercase letters, digits and other characters have no
    /// entry. Each value is space-separated two-digit tokens, with groups split by " / ".
    /// </summary>
    private static readonly Dictionary<char, string> PaintedGlyphs = new()
    {
        ['A'] = "06 20 30 56 / 14 44", ['B'] = "06 00 30 41 42 33 03 / 33 54 55 46 06", ['C'] = "50 20 01 05 26 56",
        ['D'] = "06 00 30 51 54 36 06", ['E'] = "50 00 06 56 / 03 43", ['F'] = "06 00 50 / 03 43", ['G'] = "50 20 01 05 26 46 54 53 33",
        ['H'] = "00 06 / 50 56 / 03 53", ['I'] = "10 40 / 30 36 / 16 46", ['J'] = "20 50 54 46 16 05", ['K'] = "00 06 / 50 03 56",
        ['L'] = "00 06 56", ['M'] = "06 00 23 50 56", ['N'] = "06 00 56 50", ['O'] = "20 40 51 55 36 16 05 01 20",
        ['P'] = "06 00 30 51 52 33 03", ['Q'] = "20 40 51 55 36 16 05 01 20 / 34 56", ['R'] = "06 00 30 51 52 33 03 / 23 56",
        ['S'] = "50 20 01 02 43 54 55 36 06", ['T'] = "00 50 / 30 36", ['U'] = "00 04 15 26 45 54 50", ['V'] = "00 26 50",
        ['W'] = "00 16 33 46 50", ['X'] = "00 56 / 06 50", ['Y'] = "00 23 50 / 23 26", ['Z'] = "00 50 06 56",
        ['↑'] = "30 36 / 02 30 52", ['↓'] = "30 36 / 04 36 54", ['-'] = "13 43", ['/'] = "06 50", ['\''] = "30 21"
    };
    /// <summary>
    /// A pair of colours: one for the closed boarding state and one for the open state.
    /// </summary>
    private static readonly Color RailBoardingClosed = new("#a27042");
    private static readonly Color RailBoardingOpen = new("#98c2a8");
    private static readonly BoxMesh StairBox = new() { Size = Vector3.One };
    /// <summary>
    /// Only the height and side count are set, so both radii stay at the engine defaults.
    /// </summary>
    private static readonly CylinderMesh StairRound = new() { Height = 1, RadialSegments = 12 };
    /// <summary>
    /// Height 1 is twice the 0.5 radius, so this is a full sphere one unit across.
    /// </summary>
    private static readonly SphereMesh StairFinial = new() { Radius = 0.5f, Height = 1, RadialSegments = 12, Rings = 6 };

}
