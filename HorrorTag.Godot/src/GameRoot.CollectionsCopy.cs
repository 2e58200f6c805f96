/*
 * Declares the state a GameRoot scene node keeps across frames. It holds lookup tables from actor
 * Guids and from integer door, room or prop indices to the Godot nodes, lights, materials and
 * audio players that present them. It also holds arrays of audio takes grouped by surface or cue,
 * player settings, and int counters that begin at -1. Most collections are readonly fields created
 * with the instance, so their contents change while each field keeps pointing at one object. A few
 * lists and sets are left writable so a whole object can be replaced.
 */
using System.Security.Cryptography;
using System.Text.Json;
using HorrorTag.Core;
using HorrorTag.Networking;
using Godot;
using Colors = Godot.Colors;
using Environment = Godot.Environment;
using Font = Godot.Font;
using Timer = Godot.Timer;
using Vector3 = Godot.Vector3;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Keying by the Label object gives one priority and color pair per label, and writing the same
    /// label again replaces its pair rather than adding a second.
    /// </summary>
    private readonly Dictionary<Label, (int Priority, Color Color)> _hudText = new();
    /// <summary>
    /// Each entry keeps a wardrobe dropdown in one tuple with its rule string and its choices, each
    /// choice a display label paired with an integer grade.
    /// </summary>
    private readonly List<(OptionButton Popup, string Rule, (string Label, int Grade)[] Choices)> _wardrobeChoices = new();
    /// <summary>
    /// Starts at -1, so any tick of zero or above compares unequal to it.
    /// </summary>
    private int _lastAcousticTick = -1;
    private readonly List<AudioStreamPlayer> _footstepVoices = new();
    private readonly FootstepPlaybackState _localFootstepState = new();
    /// <summary>
    /// The surface take arrays start as empty arrays instead of null, so Length reads zero and
    /// iterating does nothing until real takes are assigned.
    /// </summary>
    private AudioStreamWav[] _woodFootsteps = [];
    private AudioStreamWav[] _stoneFootsteps = [];
    private AudioStreamWav[] _carpetFootsteps = [];
    private AudioStreamWav[] _hunterBootsteps = [];
    private AudioStreamWav[] _wetFootsteps = [];
    private AudioStreamWav[] _bloodFootsteps = [];
    private AudioStreamWav[] _stairFootsteps = [];
    private AudioStreamWav[] _heavyStairFootsteps = [];
    private AudioStreamWav[] _debrisFootsteps = [];
    private AudioStreamWav[] _grassFootsteps = [];
    private AudioStreamWav[] _gravelFootsteps = [];
    private AudioStreamWav[] _concreteFootsteps = [];
    /// <summary>
    /// Keyed by actor Guid, so each hunter has at most one cue emitter.
    /// </summary>
    private readonly Dictionary<Guid, HunterCueEmitter> _hunterCueEmitters = new();
    private AudioStreamWav[] _hunterCueTakes = [];
    private AudioStreamWav[] _mournerCueTakes = [];
    private readonly Dictionary<HouseStyle, AudioStreamWav> _locationScoreMotifs = new();
    private readonly Dictionary<HunterArchetype, AudioStreamWav> _hunterScoreMotifs = new();
    private AudioStreamWav[] _hunterAttackTakes = [];
    private AudioStreamWav[] _doorContactTakes = [];
    private readonly Dictionary<Guid, int> _audibleAttackTicks = new();
    /// <summary>
    /// Static, so it is initialized before the instance field below. _scoreGain takes its length
    /// from it, giving four gain slots, one per stem index, and adding a stem here grows the gain
    /// array with it.
    /// </summary>
    private static readonly string[] ScoreStems = ["quiet.ogg", "search.ogg", "chase.ogg", "finale.ogg"];
    private readonly float[] _scoreGain = new float[ScoreStems.Length];
    private float _musicVolume = 1f;
    private float _scoreRoomColor = 0.35f;
    private readonly Dictionary<Guid, SpatialFootstepEmitter> _spatialFootstepEmitters = new();
    private Guid[] _spatialFootstepRoster = [];
    /// <summary>
    /// Fixed size: three listening buttons here, with five flare slots and four ping labels further
    /// down. Each element is null until filled.
    /// </summary>
    private readonly Button[] _listeningChoices = new Button[3];
    private ListeningCue[] _listeningTrials = [];
    private readonly List<ListeningAnswer> _listeningAnswers = new();
    private readonly List<ListeningAnswer> _listeningDirectionAnswers = new();
    private readonly List<(string Action, int Milliseconds)> _benchmarkPendingEvents = new();
    private readonly List<BenchmarkEvent> _benchmarkEvents = new();
    private readonly List<double> _captureFrameTimes = new();
    private string _casinoSlotsResult = string.Empty;
    private string _casinoRouletteResult = string.Empty;
    /// <summary>
    /// Filled by DefaultControllerBindings() as part of instance construction, so the bindings
    /// exist before the constructor body runs.
    /// </summary>
    private readonly Dictionary<string, JoyButton> _controllerBindings = DefaultControllerBindings();
    /// <summary>
    /// Ordinal comparison makes claim keys match by exact characters, case-sensitive and
    /// independent of the current culture. Adding the same key twice leaves one entry.
    /// </summary>
    private readonly HashSet<string> _creditCacheClaims = new(StringComparer.Ordinal);
    private readonly List<CreditCacheVisual> _creditCacheVisuals = new();
    private IReadOnlyList<CreditCache> _creditCaches = [];
    private readonly Dictionary<Guid, Node3D> _actorNodes = new();
    private readonly Dictionary<int, DoorVisual> _doorNodes = new();
    private readonly Dictionary<int, MeshInstance3D> _doorLeaves = new();
    private readonly Dictionary<int, OmniLight3D> _houseLightNodes = new();
    private readonly Queue<SealRune> _queuedRunes = new();
    private int _voiceCaptureBus = -1;
    private float _voiceBaseline = 0.01f;
    private int _hunterCount = 1;
    private readonly HashSet<HouseStyle> _startedCaseMaps = new();
    private readonly List<AudioStreamPlayer3D> _doorContactVoices = new();
    private readonly HashSet<AudioStreamPlayer3D> _priorityContactVoices = new();
    private readonly List<CpuParticles3D> _doorDustBursts = new();
    private int _doorContactRound = -1;
    private readonly Dictionary<int, DoorSecurity> _doorSecurity = new();
    private readonly Dictionary<int, MeshInstance3D> _escapeSealMarks = new();
    private readonly Dictionary<HouseStyle, CaseEvidence> _caseEvidence = new();
    private readonly List<CaseChallenge> _archiveChoices = new();
    private readonly List<ObjectiveHint> _mapObjectiveHints = new();
    /// <summary>
    /// Like the other serial, tick and round fields that start at -1, this generation counter holds
    /// a value that no zero-or-positive count can equal.
    /// </summary>
    private int _chartGeneration = -1;
    private readonly FlareVisual[] _flareNodes = new FlareVisual[5];
    private readonly Dictionary<FloorCell, FloorCollapseVisual> _floorCollapseVisuals = new();
    private readonly Dictionary<int, CsgBox3D> _floorSlabs = new();
    private readonly Dictionary<int, CsgBox3D> _ceilingSlabs = new();
    private int _mapVoteGeneration = -1;
    private readonly Dictionary<HangingChainSite, HangingChainVisual> _chainVisuals = new();
    private readonly Dictionary<Guid, HunterAnimationRig> _hunterAnimationRigs = new();
    private readonly Queue<WorldIncident> _hunterAnimationIncidents = new();
    private readonly Dictionary<int, (float Phase, float Angle)> _signatureDoorMotion = new();
    private readonly Dictionary<int, FixtureRattleVisual> _signatureFurnitureMotion = new();
    private readonly Dictionary<Guid, VeilVisual> _veilVisuals = new();
    private readonly Dictionary<Guid, int> _wraithLandTicks = new();
    /// <summary>
    /// The five-part tuple key finds a sting only when hunter archetype, motion, floor, group and
    /// parlor flag all match. Tuples compare by value, so a freshly built key finds the stored
    /// entry.
    /// </summary>
    private readonly Dictionary<(HunterArchetype Hunter, ScareMotion Motion, int Floor, int Group, bool Parlor), AudioStream> _scareStings = new();
    private int _scareIncidentTick = -1;
    private readonly Dictionary<int, Node3D> _sealedPassages = new();
    private readonly Dictionary<int, Node3D[]> _doorFrames = new();
    private readonly Dictionary<int, Node3D> _propNodes = new();
    private int _passingFigureSerial = -1;
    private readonly Dictionary<HauntingKind, AudioStream> _hauntingStreams = new();
    private int _lastHauntingSerial = -1;
    private int _lastHauntingBeat = -1;
    private readonly List<Guid> _eligibleHunters = new();
    private string _nominationRoster = string.Empty;
    private readonly Dictionary<int, LoosePropVisual> _loosePropVisuals = new();
    private readonly Dictionary<int, AudioStreamPlayer3D> _manorSounds = new();
    /// <summary>
    /// Starts with one null entry, so the list has an item at index 0 before any region name is
    /// added.
    /// </summary>
    private readonly List<string?> _matchmakingRegionChoices = [null];
    private readonly List<(Node3D Node, MeshInstance3D Mesh, bool Rewire)> _missionMechanisms = new();
    private readonly Dictionary<int, Node3D> _missionLocks = new();
    private IReadOnlyList<MissionSite> _builtMissionSites = [];
    private readonly Dictionary<Guid, FixedMotion> _fixedMotion = new();
    /// <summary>
    /// Capacity 8 only preallocates space; the list can still grow past eight states.
    /// </summary>
    private readonly List<GameState> _remoteMotion = new(8);
    private float _doorwayBobScale = 1f;
    private int _lastNightVisionSeconds = -1;
    private readonly List<ObjectiveHint> _normalObjectiveHints = new();
    /// <summary>
    /// Not readonly, unlike most sets here, so these two sets can be replaced as whole objects
    /// rather than only cleared.
    /// </summary>
    private HashSet<MeshInstance3D> _highlightedObjectives = new();
    private HashSet<MeshInstance3D> _visibleObjectiveMeshes = new();
    private readonly Dictionary<ObservatoryCaseSiteKind, (Node3D Root, MeshInstance3D Body, Label3D[] Labels)> _observatoryCaseStations = new();
    private IReadOnlyList<ObservatoryCaseSite> _observatoryCaseSites = [];
    private ClientPrediction _onlinePrediction = new();
    private string _onlineRosterText = string.Empty;
    private string _roundCommandFeedback = string.Empty;
    /// <summary>
    /// Created once per GameRoot instance, so canceling it affects each token drawn from it.
    /// </summary>
    private readonly CancellationTokenSource _onlineUiStop = new();
    private PartyMember[] _listedPartyBlocks = [];
    private int _pipeSteamSerial = -1;
    private readonly Dictionary<int, FuseBoxVisual> _fuseBoxes = new();
    /// <summary>
    /// Three flags are kept together per door index, so one lookup returns the open, sealed and
    /// tension state at once.
    /// </summary>
    private readonly Dictionary<int, (bool Open, bool Sealed, bool Tension)> _doorPresentationState = new();
    private readonly HashSet<ObservatoryCaseSiteKind> _shownStorySites = new();
    private PublicMatchPeer[] _publicModerationPeers = [];
    private GraphicsQuality _graphicsQuality = GraphicsQuality.Balanced;
    private readonly Dictionary<RitualRelicKind, Node3D> _ritualRelics = new();
    private readonly List<RitualCircleVisual> _ritualCircles = new();
    private readonly List<RitualIntroShot> _ritualIntroShots = new();
    private readonly Dictionary<int, ShaderMaterial> _mirrorMaterials = new();
    private readonly Dictionary<int, (Node3D Left, Node3D Right)> _cupboardLeaves = new();
    private readonly Dictionary<int, RollingShutter> _shutterLeaves = new();
    private int _fixtureScareSerial = -1;
    private readonly Dictionary<int, SealMarker> _sealMarkers = new();
    private float _mouseSensitivity = 1f;
    private float _savedMouseSensitivity = 1f;
    private readonly Dictionary<string, Key> _boundKeys = new();
    private readonly Dictionary<string, string> _keyCaptions = new();
    private readonly Dictionary<string, Button> _bindingButtons = new();
    private readonly Dictionary<(string Action, string Grade), float> _pendingSettings = new();
    private readonly List<Action> _refreshSettingsText = new();
    private float _brightnessCalibration = 1f;
    private float _voicePlaybackVolume = 1f;
    private float _cameraShake = 1f;
    private int _stagedScareSerial = -1;
    /// <summary>
    /// Also ordinal, so story evidence keys match case-sensitively and ignore culture.
    /// </summary>
    private readonly HashSet<string> _storyEvidence = new(StringComparer.Ordinal);
    private (ObservatoryCaseSiteKind Site, StoryClue Clue)[] _recordedFieldNotes = [];
    private readonly DisplayAliasSlots _streamerPlayers = new();
    private readonly DisplayAliasSlots _streamerRooms = new();
    private readonly DisplayAliasSlots _streamerPartyMembers = new();
    private readonly HashSet<ObservatoryCaseSiteKind> _caseSurvivorPendingDepartures = new();
    private readonly Dictionary<Guid, PresentedActorRole> _presentedActorRoles = new();
    private readonly Label[] _teamPingChoices = new Label[4];
    private int _thresholdVisualSerial = -1;
    private int _lastCaseMap = -1;
    private readonly List<Guid> _voiceSpeakerIds = new();
    private string _voiceRosterKey = string.Empty;
    private readonly Dictionary<Guid, RemoteVoice> _remoteVoices = new();
    private readonly HashSet<Guid> _mutedSpeakers = new();
    /// <summary>
    /// Both voice frame buffers hold 480 entries, mono samples in one and stereo pairs as Vector2
    /// in the other, so an index into one lines up with the same index in the other.
    /// </summary>
    private readonly float[] _voiceMonoFrame = new float[480];
    private readonly Vector2[] _voiceStereoFrame = new Vector2[480];
    private readonly Dictionary<Guid, VoodooDollVisual> _voodooDolls = new();
    private readonly HashSet<string> _ownedCosmetics = new();
    private string[] _rewardedRounds = [];
    private string[] _creditResultMastery = [];
    private string _creditResultText = string.Empty;
    private MeshInstance3D[] _watcherMeshes = [];
    private bool _usingSurvivorBeam = true;
    private readonly Dictionary<int, Node3D> _wetPressureValves = new();
    private readonly List<(Light3D Light, float Base, float Phase)> _windowLights = new();
    private float _lastWindowFlash = -1f;
    private int _lastThunderStrike = -1;
    private readonly Dictionary<int, Node3D> _wallSwitchLevers = new();
    private readonly Dictionary<int, RailGate> _railGates = new();
    private readonly List<RoomWater> _roomWater = new();
    private readonly List<Laundry> _hangingLaundry = new();
    private readonly List<HangingChain> _atticChains = new();
    /// <summary>
    /// System.Numerics.Vector2 is written out because an unqualified Vector2, as in the stereo
    /// buffer above, resolves to Godot's type in this file.
    /// </summary>
    private readonly Dictionary<Guid, (int Room, System.Numerics.Vector2 Position)> _lastRoomPositions = new();
    private int _reactiveRoomTick = -1;
    private readonly Dictionary<int, Node3D> _roomRouteFixtures = new();
    private readonly List<BudgetLight> _detailLights = new();
    private readonly Dictionary<Light3D, BudgetLight> _dynamicShadowLights = new();
    private readonly List<Light3D> _retiredShadowLights = new();
    /// <summary>
    /// Both shadow lists are writable with capacity 8, so the active and next lists can be
    /// exchanged as whole objects. The capacity does not cap how many entries they hold.
    /// </summary>
    private List<(BudgetLight, float Preference)> _activeShadows = new(8);
    private List<(BudgetLight, float Preference)> _nextShadows = new(8);
    private readonly Dictionary<int, (Node3D Frame, Node3D Glass)> _roomPlaques = new();
    /// <summary>
    /// The sign text is stored as a Func&lt;string&gt;, so the string is produced each time the
    /// delegate is called rather than fixed when the entry is added. The scale and font size are
    /// stored alongside it.
    /// </summary>
    private readonly Dictionary<MeshInstance3D, (Func<string> Text, float Scale, int FontSize)> _localizedSigns = new();
}
