using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Http;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private static readonly int[] HudTextSizes = [100, 115, 130];
    private readonly Dictionary<Label, (int BaseSize, Color Color)> _hudText = [];
    private Label _dangerCaption;
    private int _hudTextSize = 1;
    private bool _dangerCaptions;
    private bool _reduceFlashes;
    private bool _highContrastHud;
    private ulong _dangerCaptionUntil;
    private bool _priorityDangerCaption;
    private Control _accessibilityPanel;
    private Button _accessibilityEntry;
    private bool _toggleCrouch;
    private bool _toggleSprint;
    private bool _toggleBreath;
    private bool _crouchLatched;
    private bool _sprintLatched;
    private bool _breathLatched;
    private static readonly TorusMesh ForgedChainLink = new()
    {
        InnerRadius = 0.018f,
        OuterRadius = 0.029f,
        Rings = 14,
        RingSegments = 7
    };
    private static ArrayMesh _funeralMantle;
    private const float HunterCloseDetailRange = 9f;
    private const float WraithMouthLine = 0.31f;
    private static readonly Vector3 FaceOrigin = new(-0.155f, 0.225f, -0.22f);
    private static readonly Vector3[] HumanFaceProfile =
        [new(0.115f, -0.045f, 0.055f), new(0.205f, -0.018f, 0.031f), new(0.285f, 0.002f, 0.024f), new(0.352f, 0.056f, 0.020f), new(0.300f, 0.13f, 0.018f), new(0.239f, 0.164f, 0.020f)];
    private static readonly Vector3[] WraithFaceProfile =
        [new(0.174f, 0.096f, 0.066f), new(0.238f, 0.132f, 0.038f), new(0.296f, 0.165f, -0.006f), new(0.316f, 0.206f, -0.038f), new(0.327f, 0.314f, -0.056f), new(0.296f, 0.416f, -0.018f), new(0.258f, 0.356f, 0.010f), new(0.227f, 0.132f, 0.023f), new(0.100f, -0.023f, 0.082f), new(0.164f, 0.016f, 0.067f), new(0.220f, 0.022f, 0.054f), new(0.283f, 0.021f, 0.035f), new(0.325f, 0.066f, 0.028f), new(0.296f, 0.129f, 0.034f), new(0.240f, 0.145f, 0.035f), new(0.180f, 0.109f, 0.040f)];
    private static readonly Vector3[] PoltergeistFaceProfile =
        [new(0.078f, -0.034f, 0.115f), new(0.136f, -0.024f, 0.084f), new(0.185f, -0.016f, 0.056f), new(0.228f, 0.012f, 0.034f), new(0.315f, 0.083f, 0.022f), new(0.315f, 0.254f, 0.012f), new(0.280f, 0.355f, 0.020f), new(0.246f, 0.306f, 0.022f), new(0.232f, 0.126f, 0.027f), new(0.133f, 0.112f, 0.055f), new(0.185f, 0.108f, 0.045f), new(0.220f, 0.138f, 0.037f), new(0.278f, 0.145f, 0.029f), new(0.262f, 0.206f, 0.047f), new(0.183f, 0.203f, 0.056f), new(0.132f, 0.163f, 0.066f)];
    private static readonly Vector3[] DollFaceProfile =
        [new(0.158f, 0.032f, 0.095f), new(0.234f, 0.066f, 0.082f), new(0.295f, 0.098f, 0.064f), new(0.328f, 0.138f, 0.050f), new(0.318f, 0.188f, 0.030f), new(0.292f, 0.248f, 0.028f), new(0.280f, 0.348f, 0.040f), new(0.231f, 0.372f, 0.024f), new(0.242f, 0.302f, 0.032f), new(0.218f, 0.126f, 0.038f), new(0.168f, 0.114f, 0.066f), new(0.230f, 0.102f, 0.065f), new(0.276f, 0.110f, 0.057f), new(0.230f, 0.177f, 0.076f), new(0.165f, 0.190f, 0.078f), new(0.120f, 0.148f, 0.090f)];
    private static readonly Vector3[] MournerFaceProfile =
        [new(0.128f, 0.048f, 0.104f), new(0.172f, 0.022f, 0.098f), new(0.214f, 0.035f, 0.084f), new(0.246f, 0.055f, 0.072f), new(0.266f, 0.096f, 0.043f), new(0.270f, 0.180f, 0.025f), new(0.260f, 0.312f, 0.025f), new(0.237f, 0.380f, 0.020f), new(0.250f, 0.322f, 0.026f), new(0.216f, 0.192f, 0.038f), new(0.176f, 0.118f, 0.075f), new(0.224f, 0.098f, 0.068f), new(0.252f, 0.103f, 0.055f), new(0.225f, 0.150f, 0.060f), new(0.169f, 0.156f, 0.074f), new(0.138f, 0.118f, 0.088f)];
    private static readonly Dictionary<HunterArchetype, StandardMaterial3D> HunterFaceMaterials = [];
    private static readonly SphereMesh FineFaceDetail = new() { Radius = 0.005f, Height = 0.007f, RadialSegments = 10, Rings = 5 };
    private static readonly StandardMaterial3D FaceSocketFinish = MakeMaterial(new Color("#211c1b"), roughness: 0.91f);
    private static readonly StandardMaterial3D BlackPupilFinish = MakeMaterial(new Color("#171419"), roughness: 0.38f);
    private static readonly Dictionary<string, ArrayMesh> GarmentPanelMeshes = [];
    private static readonly Dictionary<(Color Color, float Luminance, float Pattern), ShaderMaterial> GarmentFinishes = [];
    private static Shader _hunterGarmentShader;
    private static readonly Dictionary<string, ArrayMesh> SculptedMeshes = [];
    private static readonly Dictionary<(Color Color, float Roughness), StandardMaterial3D> ClothMaterials = [];
    private static SphereMesh _figureSphere;
    private static readonly BoxMesh WardrobePlate = new();
    private static readonly CylinderMesh WardrobeTaper = new() { TopRadius = 1.6f, BottomRadius = 1f, RadialSegments = 8 };

    private const string AppearanceSettings = "user://settings.cfg";
    private const string AppearanceSection = "appearance";
    private PlayerAppearance _playerAppearance;
    private PlayerAppearance _appearancePreview;
    private Control _appearancePanel;
    private Control _appearanceReturnMenu;
    private Control _appearanceReturnFocus;
    private bool _restoreTitleAfterAppearance;
    private bool _previewHunter;
    private Node3D _appearanceStage;
    private Node3D _appearanceModel;
    private Camera3D _appearanceCamera;
    private Label _wardrobeBalance;
    private Label _wardrobeStatus;
    private Button _wardrobeEquip;
    private Button _hiderPreviewButton;
    private Button _hunterPreviewButton;
    private ColorRect _flarePreview;
    private readonly List<(OptionButton Picker, string Slot, (string Name, int Id)[] Items)> _wardrobeChoices = [];

    private const string RoomAudioBus = "HorrorTagRoom";
    private const string MuffledAudioBus = "HorrorTagMuffled";
    private const string DoorEffectsBus = "HorrorTagEffectsThroughDoor";
    private const string AjarDoorEffectsBus = "HorrorTagEffectsThroughAjarDoor";
    private const string FloorEffectsBus = "HorrorTagEffectsThroughFloor";
    private const string StairEffectsBus = "HorrorTagEffectsThroughStairs";
    private const string FloorboardAudioBus = "HorrorTagFloorboards";
    private const float SilentDb = -80f;
    private AudioEffectReverb _roomReverb;
    private AudioEffectReverb _muffledReverb;
    private GameState _lastAcousticState;
    // Starts at the open-air profile of AcousticRules.RoomAt until the first room lookup.
    private RoomAcoustics _targetRoomAcoustics = new(0.36f, 0f, 0.80f, 0f);
    private int _lastAcousticTick = -1;
    private float _chaseSampleDelay;
    private float _chaseContactGrace;
    private float _chaseThreat;
    private float _chaseMix;
    private float _chaseSilence;
    private float _targetHunterProximity;
    private float _hunterProximity;
    private bool _hunterHadContact;

    private const int FootstepVoiceCount = 4;
    private const int FootstepRecordingTakes = 6;
    private const int FootstepTakeMilliseconds = 440;
    private readonly List<AudioStreamPlayer> _footstepVoices = new(FootstepVoiceCount);
    private readonly FootstepPlaybackState _localFootstepState = new();
    private AudioStreamWav[] _woodFootsteps;
    private AudioStreamWav[] _stoneFootsteps;
    private AudioStreamWav[] _carpetFootsteps;
    private AudioStreamWav[] _hunterBootsteps;
    private AudioStreamWav[] _wetFootsteps;
    private AudioStreamWav[] _bloodFootsteps;
    private AudioStreamWav[] _stairFootsteps;
    private AudioStreamWav[] _heavyStairFootsteps;
    private AudioStreamWav[] _debrisFootsteps;
    private AudioStreamWav[] _grassFootsteps;
    private AudioStreamWav[] _gravelFootsteps;
    private AudioStreamWav[] _concreteFootsteps;
    private const string HunterDoorBus = "HunterThroughDoor";
    private const int HunterCueVariants = 3;
    private readonly Dictionary<Guid, HunterCueEmitter> _hunterCueEmitters = [];
    private AudioStreamWav[] _hunterCueTakes;
    private AudioStreamWav[] _mournerCueTakes;
    private AudioStreamWav _inspectionCatch;
    private AudioStreamWav _inspectionStrain;

    private const string AudioMixPresetKey = "mix_preset";
    private const double WhisperHoldSeconds = 0.26;
    private static readonly (AudioMixPreset Preset, string Noun, string Detail)[] AudioMixOptions =
    [
        (AudioMixPreset.Headphones, "Headphones", "Full stereo direction and dynamic range."),
        (AudioMixPreset.Speakers, "Speakers", "Narrower stereo and quieter background music and atmosphere."),
        (AudioMixPreset.ReducedDynamicRange, "Reduced dynamic range", "Softer loud effects and scares, with less background sound.")
    ];
    private AudioMixPreset _audioMixPreset;
    private AudioEffectAmplify _ambienceMixGain;
    private AudioEffectAmplify _musicMixGain;
    private AudioEffectAmplify _scareMixGain;
    private float _whisperMix;

    private readonly Dictionary<HouseStyle, AudioStreamWav> _locationScoreMotifs = [];
    private readonly Dictionary<HunterArchetype, AudioStreamWav> _hunterScoreMotifs = [];
    private AudioStreamPlayer _scoreMotifPlayer;
    private Task<ScoreMotifSamples> _scoreMotifSamples;
    private (Guid Round, int Attempt, HouseStyle Style)? _scoreMotifRound;
    private HunterArchetype? _scoreMotifHunter;
    private float _scoreMotifWait;
    private bool _nextScoreMotifIsHunter;
    private const float MotifOpeningQuietSeconds = 5.5f;
    private const float MotifQuietRecoverySeconds = 3f;
    private const float MotifSpaceBetweenPhrases = 30f;
    private const int FoleyVariants = 3;
    private const float RecordedAttackImpact = 0.193f;
    private AudioStreamWav[] _hunterAttackTakes;
    private AudioStreamWav[] _doorContactTakes;
    private readonly Dictionary<Guid, int> _audibleAttackTicks = [];

    private static readonly string[] ScoreStems =
    [
        "pulse_wash", "pulse_cooling_dread", "pulse_smoke_alley_tension",
        "dread_lobby_creep", "dread_cooling_forgiveness", "dread_locker_cipher", "dread_walk_in_fear",
        "presence_frozen_lobby", "presence_overworked_lights", "presence_camera_cage",
        "chase_switchboard_pressure",
        "codex_reward_loot_table", "victory_last_ticket", "defeat_last_ticket"
    ];
    private readonly float[] _scoreGain = new float[ScoreStems.Length];
    private AudioStreamSynchronized _scoreStream;
    private AudioStreamPlayer _scorePlayer;
    private float _musicVolume;
    private float _scoreRoomDelay;
    private float _scoreRoomColor;
    private ulong _dangerScoreUntil;

    private const int SpatialFootstepVoiceCount = 2;
    private const int MaxSpatialFootstepEmitters = 15;
    private ulong _hunterFootstepCaptionAfter;
    private readonly Dictionary<Guid, SpatialFootstepEmitter> _spatialFootstepEmitters = [];
    private Guid[] _spatialFootstepRoster;

    private const int ListeningSeed = 1907;
    private const float ListeningOnset = 1.1f;
    private const float ListeningTrialSeconds = 3.3f;
    private Control _listeningDrill;
    private Button _listeningEntry;
    private OptionButton _listeningDevice;
    private OptionButton _listeningMix;
    private Button _listeningAction;
    private readonly Button[] _listeningChoices = new Button[3];
    private Label _listeningInstructions;
    private AudioListener3D _listeningEar;
    private ListeningPhase _listeningPhase;
    private AudioMixPreset _listeningPreviousMix;
    private ListeningCue[] _listeningTrials = [];
    private readonly List<ListeningAnswer> _listeningAnswers = [];
    private readonly List<ListeningAnswer> _listeningDirectionAnswers = [];
    private int _listeningTrial;
    private int _listeningPlays;
    private float _listeningElapsed;
    private bool _listeningFired;
    private GameState _listeningObservatory;
    private GameState _listeningLodge;
    private ListeningPosition _listeningPosition;
    private ActorState _listeningActor;
    private DoorState _listeningChangedDoor;
    private DoorOpening _listeningDoorOpening;
    private ActorState _listeningSpeaker;
    private byte[][] _listeningWhisperPackets;
    private int _listeningPacketIndex;
    private RemoteVoice _listeningVoice;
    private AudioStreamWav _listeningRoomPulse;

    private static readonly BenchmarkScenario[] BenchmarkScenarios =
    [
        new("First attack", 17, HouseStyle.Victorian, MatchMode.Tag, true, false, false, false),
        new("Staircase chase", 42, HouseStyle.Victorian, MatchMode.Tag, false, false, false, false),
        new("Door traversal", 42, HouseStyle.Victorian, MatchMode.Tag, false, true, false, false),
        new("Crowded Ritual", 17, HouseStyle.Victorian, MatchMode.Ritual, false, false, false, false),
        new("Flooded Estate", 29, HouseStyle.FloodedEstate, MatchMode.Escape, false, false, false, false),
        new("Observatory stair chase", 104, HouseStyle.Observatory, MatchMode.Tag, false, false, false, false),
        new("Observatory Case stair chase", 1, HouseStyle.Observatory, MatchMode.Case, false, false, false, false)
    ];
    private static readonly BenchmarkScenario[] ShowcaseBenchmarkScenarios =
    [
        new("Observatory Case first attack", CaseMapRules.FirstSeed(HouseStyle.Observatory), HouseStyle.Observatory, MatchMode.Case, true, false, false, false),
        new("Observatory Case stair chase", CaseMapRules.FirstSeed(HouseStyle.Observatory), HouseStyle.Observatory, MatchMode.Case, false, false, false, false),
        new("Observatory Case passage shift", CaseMapRules.FirstSeed(HouseStyle.Observatory), HouseStyle.Observatory, MatchMode.Case, false, false, true, false),
        new("Manor Case first attack", CaseMapRules.FirstSeed(HouseStyle.Victorian), HouseStyle.Victorian, MatchMode.Case, true, false, false, false),
        new("Manor Case stair chase", CaseMapRules.FirstSeed(HouseStyle.Victorian), HouseStyle.Victorian, MatchMode.Case, false, false, false, false),
        new("Rail Depot Case first attack", CaseMapRules.FirstSeed(HouseStyle.RailDepot), HouseStyle.RailDepot, MatchMode.Case, true, false, false, false),
        new("Rail Depot Case stair chase", CaseMapRules.FirstSeed(HouseStyle.RailDepot), HouseStyle.RailDepot, MatchMode.Case, false, false, false, false)
    ];
    private bool _benchmarkRunning;
    private bool _benchmarkSampling;
    private bool _benchmarkMeasuring;
    private readonly List<(string Scenario, int FrameIndex)> _benchmarkPendingEvents = [];
    private readonly List<BenchmarkEvent> _benchmarkEvents = [];
    private int _benchmarkNextFrameEventIndex;
    private ulong _benchmarkTitleReadyMs;
    private BenchmarkScenario _benchmarkScenario;
    private StaircaseState _benchmarkStair;
    private int _benchmarkTargetFloor;
    private int _benchmarkFlights;
    private int _benchmarkIncidents;
    private bool _benchmarkInjectedAttack;
    private DoorState _benchmarkPassageDoor;
    private bool _benchmarkPassageStarted;
    private bool _benchmarkPassageRecorded;
    private Label _benchmarkStatus;
    private const float BenchmarkDoorApproach = 1.55f;
    private DoorState _benchmarkDoor;
    private float _benchmarkDoorTargetSide;
    private bool _benchmarkDoorReachedOtherSide;
    private int _benchmarkDoorCrossings;
    private static readonly Vector2I LaunchBenchmarkBacking = new(1920, 1080);
    private const double LaunchBenchmarkFrameBudgetMs = 1000.0 / 60.0;
    private const double LaunchBenchmarkRoundTimeoutSeconds = 100.0;
    private BenchmarkRound _benchmarkRound;
    private Shader _bloodStainShader;
    private CheckButton _soloCaseCompanion;
    private readonly List<double> _captureFrameTimes = [];
    private int _captureWarmup;

    private const float FloodedHoistBeamHeight = 2.28f;
    private Node3D _floodedWinchDrum;
    private Node3D _floodedRescueHarness;
    private MeshInstance3D _floodedHoistCable;
    private bool _floodedHarnessWasLowering;

    private const float ServiceLiftPlaqueHeight = 1.47f;
    private const float ServiceLiftPlaqueDepth = 0.27f;
    private Node3D _infirmaryLiftCage;
    private AudioStreamWav _infirmaryLiftBell;

    private Label _caseJointWorkStatus;

    private const CaseEvidence AllCaseRoutes = CaseEvidence.Main | CaseEvidence.Alternate;
    private static readonly (int Mastered, string Category, int Value)[] MasteryRewards =
    [
        (1, "hat", 9),
        (3, "coat", 12),
        (8, "hunter", 3)
    ];
    private Label _caseMasterySummary;
    private CaseRouteDiagnostic _caseRouteDiagnostic;

    private ColorRect _casinoPanel;
    private CasinoTableView _casinoView;
    private Label _casinoBalance;
    private Label _casinoPaytable;
    private Label _casinoResult;
    private Button _casinoSlotsTab;
    private Button _casinoRouletteTab;
    private Button _casinoSpin;
    private SpinBox _casinoStake;
    private OptionButton _casinoBet;
    private SpinBox _casinoNumber;
    private Control _casinoReturnFocus;
    private Tween _casinoTween;
    private Action _casinoComplete;
    private int? _casinoCreditsDuringSpin;
    private bool _casinoIsRoulette;
    private string _casinoSlotsResult;
    private string _casinoRouletteResult;
    private static readonly Color CasinoParchment = new("f0d889");
    private static readonly Color CasinoAccent = new("ffb441");
    private static readonly Color CasinoMuted = new("c5b08f");

    private Control _cloudCasePanel;
    private Button _openCloudCases;
    private Button _syncCloudCases;
    private Button _copyCloudCode;
    private Button _linkCloudCases;
    private LineEdit _cloudCode;
    private Label _cloudCaseStatus;
    private CancellationTokenSource _cloudCaseAction;

    private const string ControllerPauseAction = "pause_match";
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
    private static readonly (string Action, JoyButton Button)[] ControllerNavigation =
    [
        ("ui_accept", JoyButton.A),
        ("ui_cancel", JoyButton.B),
        ("ui_left", JoyButton.DpadLeft),
        ("ui_right", JoyButton.DpadRight),
        ("ui_up", JoyButton.DpadUp),
        ("ui_down", JoyButton.DpadDown)
    ];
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
    private const string ControllerBindingSection = "controller_bindings";
    private readonly Dictionary<string, JoyButton> _controllerBindings = [];
    private bool _usingController;
    private Button _leaveMatchButton;
    private readonly HashSet<string> _creditCacheClaims = [];
    private readonly List<CreditCacheVisual> _creditCacheVisuals = [];
    private IReadOnlyList<CreditCache> _creditCaches = [];
    private CreditCacheRound? _creditCacheRound;
    private Node3D _creditCacheHouse;
    private Node3D _creditCacheRoot;

    private const float FloorHeight = 4.2f;

    private readonly Dictionary<Guid, Node3D> _actorNodes = [];
    private readonly Dictionary<int, DoorVisual> _doorNodes = [];
    private readonly Dictionary<int, MeshInstance3D> _doorLeaves = [];
    private readonly Dictionary<int, OmniLight3D> _houseLightNodes = [];
    private GameSimulation _simulation;
    private Node3D _houseRoot;
    private Guid _localActorId;
    private bool _playAsHunter;
    private HunterArchetype? _soloHunterChoice;
    private Camera3D _camera;
    private SpotLight3D _flashlight;
    private Node3D _heldFlashlight;
    private WorldEnvironment _worldEnvironment;
    private float _yaw;
    private float _pitch;
    private float _lightningFlash;
    private float _tension;
    private float _jumpscareTimer;
    private AudioStreamPlayer _ambientSound;
    private AudioStreamPlayer _heartbeatSound;
    private AudioStreamPlayer _fastHeartbeatSound;
    private AudioStreamPlayer _windSound;
    private AudioStreamPlayer _interactionSound;
    private AudioStreamPlayer _floorboardSound;
    private AudioStreamPlayer _creakSound;
    private AudioStreamPlayer _thunderSound;
    private AudioStreamPlayer _jumpscareSound;
    private AudioStreamPlayer _microphonePlayer;
    private AudioEffectCapture _microphoneCapture;
    private AudioStream _doorOpenStream;
    private AudioStream _doorCloseStream;
    private AudioStream _switchOnStream;
    private AudioStream _switchOffStream;
    private AudioStream _matchStream;
    private AudioStream _lockStream;
    private ShaderMaterial _vignetteMaterial;
    private Node3D _scareFigure;
    private double _accumulator;
    private Label _interactionLabel;
    private TextureProgressBar _staminaBar;
    private Control _menu;
    private Button _roleLabel;
    private Button _hunterTypeButton;
    private Button _hunterCountButton;
    private Button _randomRosterButton;
    private Label _hunterDescription;
    private bool _interactQueued;
    private bool _doorSlamQueued;
    private TeamworkAction? _queuedTeamwork;
    private readonly Queue<SealRune> _queuedRunes = [];
    private bool _rattleQueued;
    private bool _nightVisionToggleQueued;
    private bool _flashlightToggleQueued;
    private bool _jumpQueued;
    private ToolKind? _queuedTool;
    private AbilityKind? _queuedAbility;
    private int _voiceCaptureBus = -1;
    private float _voiceLevel;
    private float _voiceActivity;
    private float _voiceBaseline = 0.012f;
    private float _voiceCalibrationTime;
    private float _voiceCalibrationTotal;
    private int _voiceCalibrationSamples;
    private bool _microphoneAvailable;
    private int _hunterCount = 1;
    private bool _randomHunterRoster;
    private readonly HashSet<HouseStyle> _startedCaseMaps = [];
    private int _soloTagRound;
    private SubViewport _displayPreviewViewport;
    private global::Godot.Environment _displayPreviewEnvironment;
    private Node3D _displayPreviewLanding;
    private const float DoorOpenAngle = 1.6336281f;

    private const float DoorContactSeconds = 0.46f;

    private const int SpatialContactVoiceLimit = 8;
    private readonly List<AudioStreamPlayer3D> _doorContactVoices = [];
    private readonly HashSet<AudioStreamPlayer3D> _priorityContactVoices = [];
    private readonly List<CpuParticles3D> _doorDustBursts = [];
    private AudioStream _doorJambImpact;
    private AudioStream _doorSoftCatch;
    private int _doorContactRound;

    private readonly Dictionary<int, DoorSecurity> _doorSecurity = [];
    private Label _escapeObjectiveLabel;
    private readonly Dictionary<int, MeshInstance3D> _escapeSealMarks = [];
    private MeshInstance3D _escapeGate;
    private MeshInstance3D _openExitMark;
    private Label3D _escapeBackupMark;
    private (int Escaped, RoundPhase Phase, Team Winner, int Escapable, bool Backup, bool EscapeOpen, EscapeShortcutSide? Side, int ShortcutTarget)? _escapeHudState;
    private ShortcutVisual _escapeShortcutVisual;
    private readonly Dictionary<HouseStyle, CaseEvidence> _caseEvidence = [];
    private Control _evidenceRoom;
    private Button _investigateCase;
    private Button _evidencePrologue;
    private OptionButton _dossierMap;
    private Label _caseBriefing;
    private Label _mainEvidenceHeading;
    private Label _alternateEvidenceHeading;
    private Label _mainEvidence;
    private Label _alternateEvidence;
    private Label _evidenceBalance;
    private OptionButton _caseArchive;
    private Label _archiveInfo;
    private Label _archiveStatus;
    private readonly List<CaseChallenge> _archiveChoices = [];
    private string _archiveLocale;
    private bool _exitRequested;

    private const float NearbyMapRadius = 12f;
    private static readonly string MapDifficultyHint = $"Default guidance shows all floors and objectives on Easy, {NearbyMapRadius:0} m around you on Normal, and explored rooms on Hard and Nightmare.";
    private ExplorationMap _explorationMap;
    private readonly List<ObjectiveHint> _mapObjectiveHints = [];
    private bool _explorationMapRequested;
    private Guid _chartOwner;
    private int _chartGeneration;
    private int? _chartSeed;
    private HouseStyle _chartStyle = HouseStyle.Victorian;
    private AudioStreamWav _dawnClock;
    private AudioStreamWav _exitGateStrain;
    private AudioStreamWav _circleResonance;

    private float _peekLean;
    private const float PeekDistance = 0.32f;
    private const string BraceConfirmation = "You brace the door. Stay close to hold it.";

    private Node3D _flashlightHand;
    private Node3D _actionHand;
    private PlayerAppearance _handAppearance;
    private HandGesture _handGesture;
    private Guid _gestureActorId;
    private float _gestureDuration;
    private float _gestureRemaining;
    private float _gestureSide = 1f;
    private readonly FlareVisual[] _flareNodes = new FlareVisual[5];
    private ColorRect _flareAfterimage;
    private Label _flareBlindNotice;
    private ShaderMaterial _flareAfterimageMaterial;
    private readonly Dictionary<FloorCell, FloorCollapseVisual> _floorCollapseVisuals = [];
    private readonly Dictionary<int, CsgBox3D> _floorSlabs = [];
    private readonly Dictionary<int, CsgBox3D> _ceilingSlabs = [];
    private bool _localWasFalling;
    private bool _localFallImpactHandled;
    private ulong _fallImpactAtMs;
    private Control _friendsNightPanel;
    private LineEdit _friendsName;
    private Label _friendsStatus;
    private Button _playAgain;
    private Button _copyRoundRecap;
    private OptionButton _roundModifierPicker;
    private CheckButton _dailyChallenge;
    private OptionButton _friendsDifficulty;
    private OptionButton _rematchMapVote;
    private Label _mapVoteSummary;
    private int _mapVoteGeneration;
    private Button _saveRoundRecap;
    private OptionButton _startingHunterPicker;
    private Guid? _startingHunterId;
    private HunterArchetype? _startingHunterChoice;
    private string _startingHunterName;
    private ulong _recapCopiedUntil;
    private readonly Dictionary<HangingChainSite, HangingChainVisual> _chainVisuals = [];
    private const float TagReactionSeconds = 0.62f;
    private const float InspectionReactionSeconds = 0.9f;
    private const float ListeningReactionSeconds = 0.78f;
    private const float FloorTransitionSeconds = 0.72f;
    private const float BrakeSeconds = 0.32f;
    private readonly Dictionary<Guid, HunterAnimationRig> _hunterAnimationRigs = [];
    private readonly Queue<WorldIncident> _hunterAnimationIncidents = [];

    private const float HunterThighLength = 0.46f;
    private const float HunterShinLength = 0.43f;
    private const float HunterAnkleHeight = 0.05f;
    private const float LimbStance = 0.6f;

    private const float WraithLandingPoseSeconds = 0.42f;
    private const float WraithSurfaceStride = 0.41f;
    private AudioStream _wraithContactScrape;

    private const float RadarRange = 20f;
    private HunterRadarDial _hunterRadar;
    private ulong _nextRadarScan;
    private Vector2 _radarDirection = new(0f, -1f);
    private float _radarStrength;
    private readonly Dictionary<int, (float Age, float Strength)> _signatureDoorMotion = [];
    private readonly Dictionary<int, FixtureRattleVisual> _signatureFurnitureMotion = [];
    private readonly Dictionary<Guid, VeilVisual> _veilVisuals = [];
    private readonly Dictionary<Guid, int> _wraithLandTicks = [];
    private CpuParticles3D _veilWake;
    private CpuParticles3D _ceilingDropDust;
    private AudioStream _fixtureWoodRattle;
    private AudioStream _fixtureMetalRattle;
    private AudioStream _fixtureChainRattle;
    private AudioStream _signatureLatch;
    private AudioStream _signatureVeil;
    private AudioStream _signatureVeilWarning;
    private AudioStream _fixtureAnswer;
    private AudioStream _mournerInhale;
    private AudioStream _signatureGaze;
    private AudioStream _signatureListen;
    private AudioStream _wraithGrip;
    private AudioStream _wraithRelease;
    private AudioStream _wraithLanding;
    private HSlider _soloHunterSpeed;
    private Label _controlReference;
    private Label _actionFeedback;
    private ulong _actionFeedbackUntil;
    private Label _revealCue;
    private System.Numerics.Vector2 _revealBearing;
    private ulong _revealCueUntil;
    private bool _listeningForTracks;

    private const string KeyArtworkPath = "res://assets/textures/no-dawn-key-art.png";
    private const double IntroSeconds = 2.5;
    private ColorRect _introSplash;
    private Tween _introTween;

    private readonly Dictionary<(HunterArchetype Archetype, ScareMotion Motion, int IncidentTick, int Seed, bool CaseClip), AudioStream> _scareStings = [];
    private HunterArchetype _scareArchetype;
    private ScareMotion _scareMotion;
    private float _scareSide;
    private int _scareIncidentTick = -1;
    private IncidentKind? _scareIncidentKind;
    private SubViewport _scareViewport;
    private CanvasLayer _scareLayer;
    private TextureRect _scareImage;
    private ColorRect _scareDarkness;
    private Label _scareCaption;
    private SpotLight3D _scareKey;
    private OmniLight3D _scareRim;
    private Node3D _scareHead;
    private Node3D _scareBody;
    private Node3D _scareLeftArm;
    private Node3D _scareRightArm;
    private Vector3 _scareLeftRest;
    private Vector3 _scareRightRest;
    private float _scareDuration;
    private float _scareContactTime;
    private bool _scareReducedMotion;
    private uint? _scareWorldCullMask;
    private const float ScareHoldAfterImpact = 0.30f;
    private const float ScareBlackoutBlend = 0.055f;

    private WarmedAttack _warmedAttack;
    private Task _attackRenderWarmup;
    private static readonly SphereMesh WraithClawMesh = new() { Radius = 0.038f, Height = 0.23f, RadialSegments = 12, Rings = 7 };
    private static readonly CylinderMesh WraithToothMesh = new() { TopRadius = 0, BottomRadius = 0.023f, Height = 0.18f, RadialSegments = 6 };
    private static ShaderMaterial _wraithHandFinish;
    private static readonly StandardMaterial3D WraithNailFinish = new() { AlbedoColor = new Color(0.025f, 0.012f, 0.026f), Roughness = 0.28f, Metallic = 0.18f, EmissionEnabled = true, Emission = new Color(0.25f, 0.025f, 0.018f), EmissionEnergyMultiplier = 0.52f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic };
    private static readonly StandardMaterial3D WraithMouthFinish = new() { AlbedoColor = new Color(0.003f, 0.002f, 0.003f), Roughness = 0.94f, EmissionEnabled = true, Emission = new Color(0.22f, 0.004f, 0.006f), EmissionEnergyMultiplier = 0.44f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic };
    private static readonly StandardMaterial3D WraithGumFinish = new() { AlbedoColor = new Color(0.12f, 0.012f, 0.025f), Roughness = 0.62f, EmissionEnabled = true, Emission = new Color(0.52f, 0.026f, 0.036f), EmissionEnergyMultiplier = 0.44f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic };
    private static readonly StandardMaterial3D WraithToothFinish = new() { AlbedoColor = new Color(0.72f, 0.67f, 0.56f), Roughness = 0.62f, EmissionEnabled = true, Emission = new Color(0.32f, 0.1f, 0.06f), EmissionEnergyMultiplier = 0.4f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic };
    private WraithScareRig _wraithScareRig;

    private const string HauntingMuffledBus = "HorrorTagHauntingMuffled";
    private static readonly float[] PassageWarningBeats = [2.85f];
    private static readonly float[] KnockBeats = [4.05f, 7.35f, 10.65f];
    private static readonly float[] FootstepBeats = [16.95f, 30.75f, 51.75f];
    private static readonly float[] RockingBeats = [41f, 41.85f, 42.7f];
    private static readonly float[] FigureBeats = [29.7f, 29.7f];
    private static readonly float[] DoorPressureBeats = [53.85f, 55.95f];
    private static readonly float[] ShelterSearchBeats = PassageWarningBeats.Concat(KnockBeats).Concat(FootstepBeats).Concat(FigureBeats).Concat(DoorPressureBeats).ToArray();
    private static readonly float[] DistantScreamBeat = [58.35f];
    private static readonly float[] FalseBellBeats = [55.35f];
    private static readonly float[] MirrorBeat = [52.35f];
    private static readonly float[] BulbArcBeat = [24.75f];
    private static readonly float[] SingleBeat = [1.65f];

    private readonly Dictionary<int, Node3D> _sealedPassages = [];
    private readonly Dictionary<int, Node3D[]> _doorFrames = [];
    private readonly Dictionary<int, Node3D> _propNodes = [];
    private AudioStreamPlayer3D _hauntingSound;
    private AudioEffectLowPassFilter _hauntingLowPass;
    private Node3D _passingFigure;
    private Node3D _shelterFigure;
    private HunterAnimationRig _shelterFigureRig;
    private AudioStream _doorStrainingStream;
    private AudioStream _doorLatchStream;
    private AudioStream _shelterScratchStream;
    private HunterAnimationRig _passingFigureRig;
    private int _passingFigureSerial;

    private readonly Dictionary<HauntingKind, AudioStream> _hauntingStreams = [];
    private AudioStream _shutterLiftStream;
    private AudioStream _shutterStrainStream;
    private int _lastHauntingSerial = int.MinValue;
    private int _lastHauntingBeat;
    private int? _hauntingDoorId;
    private System.Numerics.Vector2 _hauntingFarSide;
    private int _rockingPropId;
    private float _shelterSearchPressure;

    private OnlineRoster _waitingRoster;
    private OptionButton _assignHunterPicker;
    private Button _readyButton;
    private Label _lobbyStartHint;
    private readonly List<Guid> _eligibleHunters = [];
    private string _nominationRoster;

    private const string CaseClipMixBus = "HorrorTagCaseClipMix";
    private static readonly StringName CaseClipMixId = new(CaseClipMixBus);
    private static readonly StringName[] CaseClipMixGroups =
    [
        new(RoomAudioBus), new(MuffledAudioBus), new(DoorEffectsBus), new(AjarDoorEffectsBus),
        new(FloorEffectsBus), new(StairEffectsBus), new(ScareBus),
        new(ScareRoomAudioBus), new(ScareMuffledAudioBus), new(HauntingMuffledBus),
        new(FloorboardAudioBus), new(EffectsBus), new(AmbienceBus), new(MusicBus), new(VoiceBus),
        new(DoorVoiceBus), new(AjarDoorVoiceBus), new(WallVoiceBus), new(FloorVoiceBus), new(StairVoiceBus)
    ];
    private static readonly HashSet<string> CaseClipGameSources =
    [
        EffectsBus, AmbienceBus, MusicBus, ScareBus, VoiceBus,
        RoomAudioBus, MuffledAudioBus, DoorEffectsBus, AjarDoorEffectsBus, FloorEffectsBus,
        StairEffectsBus, HauntingMuffledBus, ScareRoomAudioBus, ScareMuffledAudioBus,
        FloorboardAudioBus, DoorVoiceBus, AjarDoorVoiceBus, WallVoiceBus,
        FloorVoiceBus, StairVoiceBus, HunterDoorBus
    ];
    private AudioEffectCapture _caseClipAudio;
    private int _caseClipMixRate;
    private long _caseClipDiscardedAudio;
    private const string CaseClipPreference = "record_case_clips";
    private const long CaseClipFrameInterval = 83333L;
    private bool _recordCaseClips;
    private bool _caseClipNameProtection;
    private bool _caseClipSavePending;
    private (GameSimulation Simulation, int Generation, Guid? ActorId, int VisibleSeat)? _caseClipRound;
    private LocalCaseClipBuffer _caseClipRolling;
    private LocalCaseClip _caseClipFinished;
    private long _caseClipNextFrame = -1;
    private long _caseClipRetryAt = -1;
    private int _caseClipRenderedFrames;
    private Button _saveCaseClipButton;

    private const string LanguageSection = "language";
    private const string LanguageKey = "locale";
    private const int EnglishLanguageChoice = 0;
    private const int DutchLanguageChoice = 1;
    private Translation _dutchTranslation;
    private bool _caseSignsNeedLanguageRefresh;

    private OnlineRoster _onlineRosterForDisplay;

    private readonly Dictionary<int, LoosePropVisual> _loosePropVisuals = [];
    private Label _heldLoosePropHud;
    private bool _throwPropQueued;
    private bool _dropPropQueued;

    private readonly Dictionary<int, AudioStreamPlayer3D> _manorSounds = [];
    private ManorDumbwaiterHatch _manorDumbwaiterUpper;
    private ManorDumbwaiterHatch _manorDumbwaiterLower;
    private Node3D _manorLibraryBell;
    private Node3D _manorAltarBell;
    private Label _manorScore;
    private Panel _puzzlePanel;
    private Label _puzzleTitle;
    private Label _puzzlePattern;
    private Label _puzzleHelp;
    private Label _roundModifierNotice;
    private OptionButton _soloMap;
    private OptionButton _onlineMap;
    private OptionButton _friendsMap;
    private const int RandomChoiceId = 255;
    private CanvasLayer _matchLoadingLayer;
    private bool _loadingLocalMatch;
    private const string AccountSaveError = "Your account was verified. The game could not save the sign-in on this device.";

    private VerifiedIdentityApi _verifiedIdentityApi;
    private VerifiedIdentityStatus? _matchmakingIdentity;
    private CancellationTokenSource _matchmakingVerification;
    private PartyCredentials _unsavedMatchmakingIdentity;
    private Button _matchmakingExistingAccount;
    private const string MatchmakingSettingsSection = "matchmaking";
    private const string PreferredRegionSetting = "preferred_region";
    private readonly List<string> _matchmakingRegionChoices = [
        "any"];
    private string _preferredMatchmakingRegion;
    private bool _matchmakingRegionsKnown;
    private PublicMatchmakingApi _matchmakingApi;
    private Control _matchmakingPanel;
    private Button _matchmakingEntry;
    private Button _matchmakingBack;
    private OptionButton _matchmakingPlaylist;
    private OptionButton _matchmakingRole;
    private OptionButton _matchmakingRegion;
    private Label _matchmakingStatus;
    private Label _matchmakingDescription;
    private Button _matchmakingAction;
    private Button _matchmakingCancel;
    private global::Godot.Timer _matchmakingPoll;
    private MatchmakingView? _matchmakingView;
    private bool _matchmakingBusy;
    private Guid? _matchmadeLobbyId;
    private Font _menuHeadingFont;

    private Node3D _missionWorld;
    private Node3D _missionKey;
    private readonly List<(Node3D Mechanism, MeshInstance3D Lamp, bool TrainLever)> _missionMechanisms = [];
    private readonly Dictionary<int, Node3D> _missionLocks = [];
    private SurvivalMissionState _builtMission;
    private IReadOnlyList<MissionSite> _builtMissionSites;
    private StandardMaterial3D _missionReadyLamp;
    private StandardMaterial3D _missionIdleLamp;

    private const double RemoteBufferTicks = 2.5;
    private readonly Dictionary<Guid, FixedMotion> _fixedMotion = [];
    private readonly List<GameState> _remoteMotion = [];
    private double _remoteRenderTick;
    private bool _remoteClockStarted;
    private Vector3 _onlineCameraCorrection;
    private float? _cameraEyeHeight;
    private int? _cameraHideSpot;
    private float _headBobPhase;
    private float _headBobBlend;
    private float _strideCameraRoll;
    private float? _trackedStepHeight;
    private float _doorwayBobScale = 1f;
    private bool _cameraNearDoorway;

    private const int MaxVisibleSprintTracks = 48;
    private static ArrayMesh _mourningVeilMesh;
    private MultiMeshInstance3D _sprintTrackInstance;

    private const string NavigationAidSetting = "navigation_aid";
    private NavigationAid _preferredNavigationAid;
    private Control _navigationPanel;
    private Button _navigationEntry;
    private Button _navigationBack;
    private OptionButton _navigationPicker;
    private Label _navigationStatus;
    private SpotLight3D _nightVisionLight;
    private ColorRect _nightVisionView;
    private Label _nightVisionBattery;
    private int _lastNightVisionSeconds;
    private Panel _objectiveGuide;
    private Label _guideHeader;
    private Label _guideTitle;
    private Label _guideDetail;
    private Label _guideLead;
    private readonly List<ObjectiveHint> _normalObjectiveHints = [];
    private HashSet<MeshInstance3D> _highlightedObjectives = new();
    private HashSet<MeshInstance3D> _visibleObjectiveMeshes = new();
    private ShaderMaterial _normalObjectiveGlow;

    private readonly Dictionary<ObservatoryCaseSiteKind, (Node3D Station, MeshInstance3D Indicator, Label3D[] Displays)> _observatoryCaseStations = [];
    private Node3D _observatoryCaseWorld;
    private ScrollContainer _observatoryCaseDebrief;
    private Label _observatoryCaseDebriefText;
    private (Guid Actor, int Tick, int ResultCode)? _observatoryCaseDebriefShown;
    private IReadOnlyList<ObservatoryCaseSite> _observatoryCaseSites;
    private StandardMaterial3D _caseIndicatorWaiting;
    private StandardMaterial3D _caseIndicatorReady;
    private StandardMaterial3D _caseIndicatorUsed;
    private bool _caseLiftWasMoving;

    private Control _demoLobbyPanel;
    private LineEdit _demoName;
    private LineEdit _demoInvite;
    private Label _demoStatus;
    private OnlineLobbyApi _lobbyApi;
    private DedicatedGameClient _onlineClient;
    private ClientPrediction _onlinePrediction = new();
    private GameState _onlineCurrentSnapshot;
    private ulong _onlineSnapshotAt;
    private int _onlineGeneration;
    private int? _onlineHouseSeed;
    private double _rosterPollTime;
    private bool _rosterPollPending;
    private string _onlineRosterText = "";
    private bool _isOnlineHost;
    private string _roundCommandFeedback = "";

    private double _voiceDiagnosticTime;
    private int _voiceDiagnosticSample;
    private int _voiceDiagnosticFrames;
    private const int DiagnosticRoomSeats = 8;
    private const int DiagnosticSnapshotSeconds = 4;
    private const ulong DiagnosticStartRetryMs = 2000;
    private bool _eightPlayerDiagnostic;
    private bool _eightPlayerVoiceSender;
    private int _diagnosticVoicePacketsSent;
    private int _diagnosticVoicePacketsReceived;
    private static readonly JsonSerializerOptions DiagnosticWitnessJson = new(JsonSerializerDefaults.Web);

    private Control _onlinePanel;
    private Control _sessionPanel;
    private LineEdit _onlineName;
    private LineEdit _onlineRoomName;
    private LineEdit _onlineCode;
    private CheckButton _onlinePrivate;
    private OptionButton _onlineTeam;
    private OptionButton _onlineHunterPicker;
    private OptionButton _onlineDifficulty;
    private OptionButton _onlineMode;
    private OptionButton _onlineOpposition;
    private Label _onlineSetupHint;
    private SpinBox _onlineHiderBots;
    private SpinBox _onlineHunterBots;
    private HSlider _onlineHunterSpeed;
    private VBoxContainer _onlineRooms;
    private Label _onlineStatus;
    private Label _sessionTitle;
    private Label _sessionInvite;
    private Label _sessionRoster;
    private Label _connectionNotice;
    private Button _copyInvite;
    private Button _onlineStart;
    private Button _onlineResume;
    private bool _onlineBusy;
    private ulong _inviteCopiedUntil;
    private readonly CancellationTokenSource _onlineUiStop = new();

    private Control _partyPanel;
    private LineEdit _partyDisplayName;
    private LineEdit _partyInviteEntry;
    private Label _partyInfo;
    private Label _partyFeedback;
    private OptionButton _partyMemberPicker;
    private Button _partyCreate;
    private Button _partyJoin;
    private Button _partyLeave;
    private Button _partyRotate;
    private Button _partyCopy;
    private Button _partyCopyLink;
    private Button _partyRevoke;
    private Button _partyTransfer;
    private Button _partyKick;
    private Button _partyBlock;
    private Button _partyReport;
    private Button _partyManageBlocks;
    private Button _partyHostCase;
    private Button _partyJoinMatch;
    private PopupMenu _partyReportReasons;
    private PopupMenu _partyBlockedMembers;
    private PartyMember[] _listedPartyBlocks = [];
    private PartyCredentials _partyCredentials;
    private PartyView _partyView;
    private PartyInvite _partyInvite;
    private PersistentPartyApi _partyApi;
    private Guid? _partyMatchLobbyId;
    private bool _partyBusy;
    private bool _readPartyCredentials;

    private MultiMeshInstance3D _pipeSteam;
    private ShaderMaterial _pipeSteamMaterial;
    private Vector3 _pipeSteamDirection = Vector3.Right;
    private int _pipeSteamSerial = int.MinValue;
    private const string PipeSteamShader = """
shader_type spatial;
render_mode blend_mix, depth_draw_never, cull_disabled, diffuse_burley, specular_disabled;
uniform sampler2D scene_depth : hint_depth_texture, repeat_disable, filter_nearest;
varying vec4 puff;

float grain_hash(vec2 p) {
    vec3 q = fract(vec3(p.xyx) * 0.1031);
    q += dot(q, q.yzx + 33.33);
    return fract((q.x + q.y) * q.z);
}

float noise(vec2 p) {
    vec2 i = floor(p);
    vec2 f = fract(p);
    f = f * f * (3.0 - 2.0 * f);
    return mix(mix(grain_hash(i), grain_hash(i + vec2(1.0, 0.0)), f.x),
        mix(grain_hash(i + vec2(0.0, 1.0)), grain_hash(i + vec2(1.0)), f.x), f.y);
}

void vertex() {
    puff = INSTANCE_CUSTOM;
    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(
        INV_VIEW_MATRIX[0] * length(MODEL_MATRIX[0].xyz),
        INV_VIEW_MATRIX[1] * length(MODEL_MATRIX[1].xyz),
        INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
    MODELVIEW_NORMAL_MATRIX = mat3(MODELVIEW_MATRIX);
}

void fragment() {
    vec2 p = UV - 0.5;
    vec2 offset = vec2(puff.x * 19.2 + puff.y * 3.4, puff.w * 22.9 + puff.y * 5.1);
    float turbulence = noise(p * 5.3 + offset);
    float detail = noise(p * 12.2 - offset * 0.67 + turbulence * 2.3);
    float folds = noise(p * 23.7 + offset * 1.13);
    float mass = turbulence * 0.58 + detail * 0.30 + folds * 0.12;
    float shape = 1.0 - smoothstep(0.10, 0.47, length(p) + (0.61 - mass) * 0.19);
    float opacity = shape * smoothstep(0.21, 0.68, mass) * puff.z;

    float depth = texture(scene_depth, SCREEN_UV).x;
#if CURRENT_RENDERER == RENDERER_COMPATIBILITY
    depth = depth * 2.0 - 1.0;
#endif
    vec4 surface = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, depth, 1.0);
    float obstacle = -(surface.z / surface.w);
    float distance = -VERTEX.z;
    float soft = smoothstep(0.06, 0.32, obstacle - distance) * smoothstep(0.22, 0.62, distance);
    vec3 vapor = mix(vec3(0.48, 0.52, 0.52), vec3(0.85, 0.85, 0.81), mass);
    ALBEDO = vapor;
    EMISSION = vapor * (0.025 + mass * 0.029);
    ROUGHNESS = 0.97;
    ALPHA = opacity * soft * (0.62 - 0.24 * puff.y);
}
""";

    private readonly Dictionary<int, FuseBoxVisual> _fuseBoxes = [];
    private StandardMaterial3D _fuseOffline;
    private StandardMaterial3D _fuseOnline;
    private StandardMaterial3D _fuseWarning;
    private StandardMaterial3D _fuseTripped;
    private AudioStream _fuseWarningStream;
    private (int Fuse, byte FailedPhase, byte ChoiceMask)? _lastFusePuzzle;

    private static readonly BoxMesh PracticalBox = new();
    private static readonly float[] PhoneRingBeats = [13.05f, 13.35f, 13.65f];
    private static readonly float[] PhoneReceiverBeats = [34.65f, 34.95f];
    private static readonly float[] DumbwaiterBeats = [11.65f, 12.05f];
    private static readonly Vector3 PhoneReceiverRest = new(0, -0.015f, 0);
    private Node3D _practicalPhoneReceiver;
    private Node3D _dumbwaiterGate;
    private Node3D _dumbwaiterCarriage;
    private bool _practicalMotionVisible = true;
    private AudioStream _servicePhoneBell;
    private AudioStream _dumbwaiterCrank;
    private AudioStream _dumbwaiterChain;
    private AudioStream _dumbwaiterImpact;
    private Control _practiceMenu;
    private Control _practiceOrigin;
    private Control _practiceReturnFocus;
    private Button _practiceSurvivor;
    private Button _retryPractice;
    private Panel _hunterPracticeHud;
    private Label _hunterPracticeSteps;
    private Label _hunterPracticeLead;
    private Guid _hunterPracticeActorId;
    private bool _practicedReveal;
    private bool _practicedDash;
    private readonly Dictionary<int, (bool IsSealed, bool locked, bool seal)> _doorPresentationState = [];
    private Guid? _prologueActorId;
    private readonly HashSet<ObservatoryCaseSiteKind> _shownStorySites = [];
    private (Guid Actor, int Attempt, HouseStyle Style, int? Seed, bool Fresh)? _storyNoteRound;
    private int _prologueNoteUntil;
    private StoryClue? _prologueCurrentNote;
    private Panel _prologueNote;
    private Label _prologueNoteTitle;
    private Label _prologueNoteText;
    private Button _soloPrologueButton;
    private Button _publicModerationButton;
    private PopupMenu _publicModerationPlayers;
    private PopupMenu _publicModerationActions;
    private PopupMenu _publicReportReasons;
    private Guid? _publicModerationLobby;
    private PublicMatchPeer[] _publicModerationPeers = [];
    private PublicMatchPeer _publicModerationTarget;
    private bool _publicModerationBusy;
    private GraphicsQuality _graphicsQuality = GraphicsQuality.Balanced;
    private AntialiasingQuality _antialiasingQuality = AntialiasingQuality.Preset;
    private FogQuality _fogQuality = FogQuality.Preset;
    private MaterialQuality _materialQuality = MaterialQuality.Preset;
    private ShadowQuality _shadowQuality = ShadowQuality.Preset;
    private bool? _loadedHighResolutionMaterials;
    private bool _fullscreen;
    // Advanced graphics values chosen in this session, by settings key, as they were saved.
    private readonly Dictionary<string, string> _probe = [];
    private const string DisplayPresentationKey = "presentation";
    private FriendDisplayPresentation _displayPresentation;

    private readonly Dictionary<RitualRelicKind, Node3D> _ritualRelics = [];
    private readonly List<RitualCircleVisual> _ritualCircles = [];
    private Label3D _effigyPassageMarker;
    private int _effigyPassageFloor;
    private ulong _effigyPassageUntil;
    private readonly List<RitualIntroShot> _ritualIntroShots = [];
    private Camera3D _ritualIntroCamera;
    private SpotLight3D _ritualIntroLight;
    private OmniLight3D _ritualIntroFill;
    private CanvasLayer _ritualIntroLayer;
    private CanvasLayer _ritualIntroHud;
    private bool _ritualIntroHudWasVisible;
    private Label _ritualIntroTitle;
    private Label _ritualIntroRoom;
    private Label _ritualIntroAction;
    private Label _ritualIntroSkip;
    private int _ritualIntroRound;
    private int _ritualIntroSeed;
    private int _ritualIntroShotIndex;
    private float _ritualIntroShotElapsed;
    private Label3D _ritualTutorialMarker;

    private readonly Dictionary<int, ShaderMaterial> _mirrorMaterials = [];
    private ShaderMaterial _activeHauntedMirror;
    private Shader _mirrorShader;
    private Node3D _flickerFigure;

    private const float CupboardPullTime = 0.91f;
    private const float CupboardSlamTime = 2.77f;
    private const float ShutterLiftTime = 1.14f;
    private const float ShutterBendTime = 2.05f;
    private const float ShutterDropTime = 3.12f;
    private static readonly float[] CupboardBeats = [40.35f, 43.15f];
    private static readonly float[] ShutterBeats = [24.75f, 25.8f];

    private readonly Dictionary<int, (Node3D Left, Node3D Right)> _cupboardLeaves = [];
    private readonly Dictionary<int, RollingShutter> _shutterLeaves = [];
    private (Node3D Left, Node3D Right)? _activeCupboard;
    private RollingShutter _activeShutter;
    private int _fixtureScareSerial;

    private readonly Dictionary<int, SealMarker> _sealMarkers = [];

    private const string MouseSettingsPath = "user://settings.cfg";
    private const string MouseSettingsSection = "controls";
    private const string SensitivitySetting = "mouse_sensitivity";
    private const float MinimumMouseSensitivity = 0.1f;
    private const float MaximumMouseSensitivity = 3f;
    private float _mouseSensitivity = 1f;
    private float _savedMouseSensitivity = 1f;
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
    private static readonly (string Action, string Label, Key Key)[] BindableControls =
    [
        .. SharedControls,
        .. EquipmentControls
    ];
    private readonly Dictionary<string, Key> _boundKeys = [];
    private readonly Dictionary<string, string> _keyCaptions = [];
    private readonly Dictionary<string, Button> _bindingButtons = [];
    private Label _bindingNotice;
    private string _bindingTarget;
    private Control _controlsPanel;
    private Button _controlsBack;
    private bool _controlsFromMatch;
    private bool _editingControllerBindings;
    private Button _bindingDeviceToggle;
    private Button _resetBindings;
    private Control _controlsReturnFocus;

    private const string GameSettingsPath = "user://settings.cfg";
    private const string EffectsBus = "HorrorTagEffects";
    private const string AmbienceBus = "HorrorTagAmbience";
    private const string MusicBus = "HorrorTagMusic";
    private const string ScareBus = "HorrorTagScares";
    private const string ScareRoomAudioBus = "HorrorTagScaresRoom";
    private const string ScareMuffledAudioBus = "HorrorTagScaresMuffled";
    private const string VoiceBus = "HorrorTagVoice";
    private const string DoorVoiceBus = "HorrorTagVoiceThroughDoor";
    private const string AjarDoorVoiceBus = "HorrorTagVoiceThroughAjarDoor";
    private const string WallVoiceBus = "HorrorTagVoiceThroughWall";
    private const string FloorVoiceBus = "HorrorTagVoiceThroughFloor";
    private const string StairVoiceBus = "HorrorTagVoiceThroughStairs";
    private readonly Dictionary<(string Path, string Key), float> _pendingSettings = [];
    private readonly List<Action> _refreshSettingsText = [];
    private Control _settingsPanel;
    private Button _settingsBack;
    private bool _settingsFromMatch;
    private bool _clearerShadows = true;
    private float _brightnessCalibration;
    private GradientTexture1D _shadowDetailRamp;
    private float _voicePlaybackVolume = 1f;
    private float _cameraShake = 1f;
    private bool _reduceScareMotion;

    private static readonly ActorState BlackoutAnimationActor = new() { Id = Guid.Empty, DisplayName = "", Team = Team.Haunted, Kind = ActorKind.Hunter };
    private Node3D _blackoutFigure;
    private HunterAnimationRig _blackoutRig;
    private Node3D _aftermathChair;
    private Transform3D _aftermathChairRest;
    private OmniLight3D _returningLamp;
    private BlackoutFigureRoute? _blackoutRoute;
    private int _stagedScareSerial = -1;
    private static readonly float[] BlackoutSounds = [0.02f, 1.95f, 2.48f];
    private static readonly float[] AftermathSounds = [0.19f, 0.67f, 1.14f, 1.57f, 2.06f, 2.51f, 3.0f, 4.04f, 5.45f];

    private AudioStream _failingFixtureStream;

    private static readonly string? SteamAppId = typeof(GameRoot).Assembly
        .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
        .OfType<System.Reflection.AssemblyMetadataAttribute>()
        .SingleOrDefault(attribute => attribute.Key == "HauntedHunterSteamAppId")
        ?.Value;
    private SteamStoreClient _steamStore;
    private bool _steamLaunchRefused;
    private Button _openSteamPartyInvite;
    private Button _sendSteamPartyInvite;
    private string _steamPartyInviteCode;

    private const string StoryEvidenceSettings = "user://blackwood-field-notes.cfg";
    private const string TemporaryStoryEvidenceSettings = "user://blackwood-field-notes-next.cfg";
    private const int StoryEvidenceVersion = 1;
    private static readonly ObservatoryCaseSiteKind[] StoryStations = [ObservatoryCaseSiteKind.Darkroom, ObservatoryCaseSiteKind.WorkshopCrank, ObservatoryCaseSiteKind.DomeExit];
    private readonly HashSet<string> _storyEvidence = [];
    private bool _storyEvidenceDirty;
    private ulong _storyEvidenceRetryAt;
    private Control _fieldNotesPanel;
    private Button _readFieldNotes;
    private Button _fieldNotesBack;
    private OptionButton _fieldNotesPicker;
    private Label _fieldNotesMap;
    private Label _fieldNotesSource;
    private Label _fieldNotesBody;
    private (ObservatoryCaseSiteKind Site, StoryClue Clue)[] _recordedFieldNotes = [];
    private HouseStyle _fieldNotesStyle;
    private readonly DisplayAliasSlots _streamerPlayers = new();
    private readonly DisplayAliasSlots _streamerRooms = new();
    private readonly DisplayAliasSlots _streamerPartyMembers = new();
    private bool _streamerSafeNames;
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
            HouseStyle.FloodedEstate,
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
            HouseStyle.Asylum,
            CaseEvidence.Alternate,
            "Take the laundry service route and check that the staff could have left that way.",
            "That's the staff handwriting. I never saw any of them come off shift.",
            "The exit is open. I'm going to check it for myself.",
            "You came back for me. Let's get out together.",
            "The night-shift exit",
            "The lift brought down the service release. The laundry exit works, and I made it out that way. The rota still lists the missing shift as present.")
    ];
    private const string SurvivorSettingsSection = "case_survivor";
    private SurvivorProfile _preferredCaseSurvivor = CaseSurvivorProfiles[0];
    private SurvivorProfile _activeCaseSurvivor = CaseSurvivorProfiles[0];
    private Control _caseSurvivorPanel;
    private Control _survivorProfileOrigin;
    private Control _survivorProfileReturnFocus;
    private OptionButton _caseSurvivorPicker;
    private Button _selectCaseSurvivor;
    private Button _soloSurvivorProfile;
    private Button _lobbySurvivorProfile;
    private Label _caseSurvivorBio;
    private Label _caseSurvivorLead;
    private Label _caseSurvivorStatus;
    private Panel _caseSurvivorSubtitlePanel;
    private Label _caseSurvivorSubtitle;
    private Guid? _caseSurvivorActor;
    private int _caseSurvivorGeneration;
    private int _caseSurvivorJournalIndex;
    private readonly HashSet<ObservatoryCaseSiteKind> _caseSurvivorPendingDepartures = [];
    private const string SurvivorSpeechBus = "HorrorTagSurvivorSpeech";
    private const int SilentSurvivorSubtitleMs = 6_500;
    private AudioStreamPlayer _caseSurvivorVoice;
    private SurvivorVoiceCue? _caseSurvivorSpeech;
    private bool _caseSurvivorSpeechGenerated;
    private ulong _caseSurvivorSubtitleUntil;
    private readonly Dictionary<Guid, PresentedActorRole> _presentedActorRoles = [];
    private Guid _presentedLocalActorId;
    private Team? _presentedLocalTeam;
    private const string TeamPingWheelAction = "team_ping_wheel";
    private static readonly (TeamworkAction Action, string Label, string Input)[] TeamPingOptions =
    [
        (TeamworkAction.PingDanger, "Danger", "Up"),
        (TeamworkAction.PingHelp, "Help", "Left"),
        (TeamworkAction.PingLocation, "Location", "Down"),
        (TeamworkAction.PingItem, "Item", "Right")
    ];
    private readonly Label[] _teamPingChoices = new Label[4];
    private Label _teamPingNotice;
    private bool _teamPingWheelOpen;
    private WorldIncident? _visibleTeamPing;
    private ulong _teamPingReceivedAt;

    private const int ThresholdPursuitChainBeat = 8;
    private static readonly float[] ThresholdPursuitBeats = [1.65f, 31.3f];
    private ThresholdPursuitRoute? _thresholdPursuitRoute;
    private HunterAnimationRig _thresholdPursuerRig;
    private Node3D _thresholdPursuer;
    private AudioStream _thresholdChainDrag;
    private int _thresholdVisualSerial = -1;
    private static readonly ActorState ThresholdAnimationActor = new() { Id = Guid.Empty, DisplayName = "", Team = Team.Haunted, Kind = ActorKind.Hunter };

    private Control _titleHome;
    private Control _soloSetup;
    private Control _minigamesMenu;
    private Button _titleSoloButton;
    private Button _titleMinigamesButton;
    private Button _tagSetupButton;
    private Control _titleReturnFocus;
    private OptionButton _soloMode;
    private OptionButton _soloDifficulty;
    private Label _soloSetupHeading;
    private Label _soloBriefing;
    private Control _soloMissionField;
    private Button _soloStartButton;
    private Button _soloTutorialButton;
    private Button _soloOptionsButton;
    private Control _soloOptions;
    private bool _soloTagSetup;
    private bool _soloFromEvidence;
    private bool _soloCaseSetup;
    private int _soloMapBeforeCase;
    private int _lastCaseMap = -1;

    private static readonly DesktopReleaseClient DesktopUpdateClient = DesktopReleaseClient.CreateDefault();
    private CancellationTokenSource _desktopUpdateCancellation;
    private Task _desktopUpdateTask = Task.CompletedTask;
    private SynchronizationContext _desktopUpdateSynchronizationContext;
    private Label _desktopUpdateStatusLabel;
    private Button _desktopUpdateActionButton;
    private Button _titleUpdateButton;
    private string _verifiedDesktopUpdatePath;
    private volatile bool _desktopUpdatesStopping;

    private ColorRect _visionCover;
    private ColorRect _steamCover;
    private Label _visionNotice;

    private MicrophoneMode _microphoneMode = MicrophoneMode.OpenMic;
    private VoiceEncoder _voiceEncoder;
    private bool _voiceWasSending;
    private bool _voiceWasWhispering;
    private bool _voiceTransmitting;
    private Control _voiceQuickControls;
    private Control _voiceDetails;
    private OptionButton _voiceModeChoice;
    private OptionButton _voiceSpeakerChoice;
    private Button _voiceMuteButton;
    private readonly List<Guid> _voiceSpeakerIds = [];
    private string _voiceRosterKey;
    private const int MaxRemoteVoices = 8;
    private readonly Dictionary<Guid, RemoteVoice> _remoteVoices = [];
    private readonly HashSet<Guid> _mutedSpeakers = [];
    private readonly float[] _voiceMonoFrame = new float[VoicePacket.FrameSamples];
    private readonly Vector2[] _voiceStereoFrame = new Vector2[VoicePacket.FrameSamples];
    private bool _muteAllVoices;
    private int _voiceGeneration;

    private readonly Dictionary<Guid, VoodooDollVisual> _voodooDolls = [];
    private Guid? _voodooFollow;
    private Guid? _queuedSpectatorScare;
    private bool _wasVoodooSpectating;
    private Label _voodooNotice;
    private ColorRect _voodooScareCover;
    private AudioStreamPlayer _voodooScareSound;
    private ulong _voodooScareUntil;

    private const string WardrobeSettings = "user://wardrobe.cfg";
    private const string TemporaryWardrobeSettings = "user://wardrobe-next.cfg";
    private const int SavedRoundCount = 256;
    private readonly HashSet<string> _ownedCosmetics = [];
    private string[] _rewardedRounds = [];
    private int _credits;
    private string _creditResultRound;
    private string _creditResultLocale;
    private string[] _creditResultMastery;
    private string _creditResultText;
    private ulong _creditWriteRetry;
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
        new("hunter", 2, "Funeral Shroud", MaxVisibleSprintTracks),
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

    private const uint WatcherLightLayer = 1 << 18;
    private Node3D _watcherFigure;
    private Node3D _watcherCornerEyes;
    private Node3D _watcherHead;
    private MeshInstance3D[] _watcherMeshes;
    private bool _watcherIsVeiled;
    private StandardMaterial3D _watcherEyeGlow;
    private System.Numerics.Vector2? _watcherVisualAnchor;
    private int _watcherVisualFloor;
    private bool _watcherWasSeen;
    private bool _watcherLookedAway;

    private static readonly float[] WetPressureBeats = [5.15f, 7.25f];
    private Node3D _wetPressureVisual;
    private Node3D _wetPressureWheel;
    private MultiMesh _wetPressureDrops;
    private ShaderMaterial _wetPressureRipple;
    private Shader _wetPressureRippleShader;
    private AudioStream _wetPressureKnock;
    private AudioStream _wetPressureFlow;
    private AudioStream _wetPressureDrip;

    private static readonly BoxMesh DoorBackplateMesh = new() { Size = new Vector3(0.98f, 2.44f, 0.025f) };
    private const float DoorLeafHeight = 2.86f;
    private static readonly SphereMesh DoorKnobMesh = new() { Radius = 0.056f, Height = 0.102f };
    private static readonly BoxMesh DoorLatchMesh = new() { Size = new Vector3(0.08f, 0.16f, 0.08f) };
    private static readonly BoxMesh DoorStrikeMesh = new() { Size = new Vector3(0.12f, 0.27f, 0.28f) };
    private static readonly BoxMesh DoorStrikeSocketMesh = new() { Size = new Vector3(0.115f, 0.24f, 0.22f) };
    private static readonly BoxMesh DoorStrikeWearMesh = new() { Size = new Vector3(0.0018f, 0.09f, 0.035f) };
    private static readonly StandardMaterial3D DoorBackplateFinish = new() { AlbedoColor = new Color(0.028f, 0.018f, 0.02f), Roughness = 0.9f, Metallic = 0.36f };
    private static readonly StandardMaterial3D DoorKnobFinish = new() { AlbedoColor = new Color(0.42f, 0.39f, 0.36f), Roughness = 0.45f, Metallic = 0.72f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic };
    private static readonly StandardMaterial3D DoorStrikeSocketFinish = new() { AlbedoColor = new Color(0.006f, 0.004f, 0.006f), Roughness = 0.95f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic };

    private const float ManorAmbientEnergy = 0.17f;
    private const float FixtureEnergy = 4.1f;
    private bool _usingSurvivorBeam = true;
    private static GradientTexture2D _flashlightLens;
    private static GradientTexture2D _hunterLens;
    private Shader _estateDampShader;
    private readonly Dictionary<int, Node3D> _wetPressureValves = [];

    private static readonly TrimProfile[] LowerTrim =
    [
        new(0.13f, 0.26f, 0.08f),
        new(0.7f, 1.05f, 0.035f)
    ];
    private static readonly TrimProfile[] UpperTrim = [new(3.4f, 0.18f, 0.12f)];

    private QuadMesh _generatedStormPane;
    private ShaderMaterial _stormGlass;
    private readonly List<(Light3D Light, float Base, float Phase)> _windowLights = [];
    private float _lastWindowFlash;
    private int _lastThunderStrike;
    private AudioStreamPlayer3D _windowThunder;

    private const float WallSwitchHeight = 1.38f;
    private readonly Dictionary<int, Node3D> _wallSwitchLevers = [];
    private static readonly BoxMesh SwitchGlazeWear = new() { Size = new Vector3(0.0018f, 0.03f, 0.16f) };
    private static readonly StandardMaterial3D SwitchGlazeUndercoat = new() { AlbedoColor = new Color(0.095f, 0.115f, 0.115f), Roughness = 0.72f, TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic };
    private const int DomeSectors = 40;
    private const int DomeRings = 9;
    private const int ShutterHalfSectors = 2;
    private const float DomeRimHeight = 3.42f;
    private const float DomeRimRise = 2.28f;
    private Node3D _leftDomeShutter;
    private Node3D _rightDomeShutter;
    private SpotLight3D _domeBeam;
    private float _domeOpening;
    private float _domeAngle;
    private MeshInstance3D _gantrySignalLens;
    private StandardMaterial3D _gantrySignalWaiting;
    private StandardMaterial3D _gantrySignalSent;
    private RollingShutter _observatoryServiceShutter;
    private static readonly Vector3 OutbuildingHatchPlaque = new(-12f, 1.34f, -3.58f);
    private bool _presentOutbuildings;
    private bool _presentCaseYards;
    private float _outbuildingMist;
    private Sky _outbuildingSky;
    private Node3D _outbuildingHatchHinge;
    private static readonly IReadOnlyDictionary<char, string> PaintedGlyphs = new Dictionary<char, string>
        {
            ['A'] = "A+0.500+0.000|+0.740+0.700|+0.260+0.700|+0.500+0.000|+0.320+0.360|+0.680+0.360",
            ['C'] = "A+0.061+0.433|+0.138+0.895|+0.149+0.910|+0.171+0.928|+0.198+0.949|+0.231+0.967|+0.269+0.981|"
                + "+0.312+0.990|+0.358+0.992|+0.411+0.987|+0.465+0.975|+0.513+0.957|+0.553+0.934|+0.587+0.906|"
                + "+0.615+0.874|+0.636+0.838|+0.650+0.800|+0.842+0.838|+0.834+0.894|+0.819+0.946|+0.797+0.992|"
                + "+0.770+1.032|+0.739+1.067|+0.703+1.096|+0.663+1.119|+0.622+1.137|+0.578+1.148|+0.532+1.154|"
                + "+0.486+1.155|+0.439+1.149|+0.394+1.138|+0.351+1.120|+0.310+1.096|+0.271+1.066|+0.234+1.030|"
                + "+0.201+0.988|+0.096+1.041|+0.043+1.065|+0.000+1.082|-0.031+1.091|-0.049+1.096|-0.065+1.100",
            ['D'] = "M0.140+0.065|0.140+1.035|A0.240+0.070|0.920+0.180|0.780+0.921|0.240+0.430",
            ['E'] = "+0.720+0.080|+0.170+0.080|+0.170+1.030|+0.720+1.030|A+0.170+0.548|+0.610+0.548",
            ['H'] = "+0.210+0.065|+0.210+1.035|A+0.700+0.065|+0.700+1.035|+0.210+0.548|+0.700+0.548",
            ['I'] = "+0.500+0.065|+0.500+1.035|A+0.240+0.065|+0.760+0.065|+0.240+1.035|+0.760+1.035",
            ['J'] = "A+0.153+0.318|+0.183+0.039|+0.212+0.011|+0.246+0.002|+0.282+0.011|+0.313+0.039|+0.343+0.089|"
                + "+0.369+0.161|+0.385+0.251|+0.390+0.357|+0.385+0.955|+0.370+1.072|+0.350+1.137|+0.324+1.180|"
                + "+0.293+1.199|+0.279+1.201|+0.270+1.200|+0.262+1.197|+0.247+1.188|+0.255+1.107|+0.259+1.009|"
                + "+0.260+0.354|+0.252+0.276|+0.237+0.216|+0.218+0.171|+0.195+0.139|+0.170+0.121|+0.148+0.115|"
                + "+0.132+0.129|+0.120+0.150|+0.110+0.181|+0.103+0.216|+0.099+0.254|+0.098+0.293|+0.002+0.318",
            ['K'] = "+0.290+0.065|+0.290+1.035|A+0.750+0.070|+0.290+0.585|+0.770+1.055",
            ['L'] = "+0.210+0.070|+0.210+1.035|A+0.210+1.030|+0.780+1.030",
            ['M'] = "+0.170+1.035|+0.170+0.070|+0.500+0.560|+0.830+0.070|+0.830+1.035",
            ['N'] = "+0.190+1.035|+0.190+0.070|+0.770+1.035|+0.770+0.070",
            ['O'] = "A+0.280+0.520|+0.280+0.892|+0.334+0.987|+0.422+1.040|+0.525+1.086|+0.599+0.987|+0.717+0.958|"
                + "+0.770+0.520|+0.717+0.080|+0.599+0.051|+0.525+0.002|+0.422+0.054|+0.334+0.106|+0.280+0.149|"
                + "+0.280+0.520",
            ['R'] = "+0.225+1.035|+0.225+0.070|A+0.225+0.070|+0.586+0.070|+0.784+0.080|+0.784+0.385|+0.586+0.552|"
                + "+0.225+0.552|+0.755+1.035",
            ['S'] = "A+0.768+0.136|+0.699+0.087|+0.646+0.060|+0.583+0.041|+0.510+0.034|+0.432+0.038|+0.364+0.055|"
                + "+0.310+0.085|+0.270+0.129|+0.245+0.188|+0.227+0.342|+0.240+0.439|+0.269+0.496|+0.314+0.546|"
                + "+0.666+0.724|+0.744+0.817|+0.781+0.898|+0.786+0.979|+0.760+1.042|+0.707+1.069|+0.641+1.090|"
                + "+0.565+1.101|+0.481+1.101|+0.416+1.094|+0.366+1.080|+0.329+1.062|+0.292+1.047|+0.270+1.028|"
                + "+0.224+0.963",
            ['T'] = "+0.500+0.065|+0.500+1.035|A+0.160+0.075|+0.840+0.075",
            ['U'] = "+0.222+0.070|+0.249+0.790|+0.292+0.949|+0.349+1.047|+0.419+1.099|+0.500+1.118|+0.581+1.099|"
                + "+0.651+1.047|+0.708+0.949|+0.751+0.790|+0.778+0.070"
        };
    private readonly Dictionary<int, RailGate> _railGates = [];
    private bool _presentRailDepot;
    private float _railDepotFog;
    private const float RailBoardingGateHalfWidth = 1.21f;
    private const float RailTrainApproachDistance = 35f;
    private const float RailTrainStopAt = 0.86f;
    private static readonly Color RailBoardingClosed = new("67462b");
    private static readonly Color RailBoardingOpen = new("1d735d");
    private RailDepotTrain _railDepotTrain;
    private AudioStreamWav _railArrivalAudio;
    private readonly List<RoomWater> _roomWater = [];
    private readonly List<Laundry> _hangingLaundry = [];
    private readonly List<HangingChain> _atticChains = [];
    private readonly Dictionary<Guid, (int Floor, System.Numerics.Vector2 Position)> _lastRoomPositions = [];
    private int _reactiveRoomTick = int.MinValue;
    private float _windGust;
    private Shader _waterShader;
    private Shader _laundryShader;
    private readonly Dictionary<int, Node3D> _roomRouteFixtures = [];
    private ShaderMaterial _routeWaterMaterial;
    private ShaderMaterial _routeSteamMaterial;

    private Shader _serviceTileShader;
    private Shader _shutterBendShader;
    private static readonly BoxMesh StairBox = new();
    private static readonly CylinderMesh StairRound = new() { RadialSegments = 10 };
    private static readonly SphereMesh StairFinial = new() { Radius = 0.043f, Height = 0.086f, RadialSegments = 10, Rings = 5 };
    private ArrayMesh _turnedStairSpindle;

    private const float ShadowRetention = 5f;
    private readonly List<BudgetLight> _detailLights = [];
    private readonly Dictionary<Light3D, BudgetLight> _dynamicShadowLights = [];
    private readonly List<Light3D> _retiredShadowLights = [];
    private List<(BudgetLight Source, float Score)> _activeShadows = [];
    private List<(BudgetLight Source, float Score)> _nextShadows = [];
    private Camera3D _budgetCamera;
    private Vector3 _budgetViewpoint;
    private ulong _nextLightBudgetAt;
    private int _visibleShadowCount;
    private int _materialSwapRevision;
    private bool _materialSwapRunning;

    private ShaderMaterial _wardTileFloor;
    private readonly Dictionary<int, (Node3D Front, Node3D Back)> _roomPlaques = [];
    private readonly Dictionary<MeshInstance3D, (Func<string> Text, float Width, int Seed)> _localizedSigns = [];
    private Node3D _localizedSignHouse;
    private StandardMaterial3D _wallPigment;
    private StandardMaterial3D _gantryReturnPigment;
    private const float PigmentOffset = 0.006f;

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentPackageFullName", ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, nint packageFullName);
}
