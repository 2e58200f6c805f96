/*
 * Holds the shared state of GameRoot, a Godot Node3D. By type, this is references to scene nodes,
 * UI controls, audio players and effects, materials and shaders, plus plain flags, counters,
 * timers and timestamps. GameRoot is declared partial, so every partial declaration of it reads
 * and writes these same fields, and they are the channel through which its methods pass data and
 * state to one another. No code runs here. Apart from the few explicit initializers, each field
 * starts at its C# default (null, false or zero) until a method assigns it. The public properties
 * have private setters, so other types can read those values but only GameRoot can change them.
 */
using System.Text.Json;
using Godot;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private Label _dangerCaption;
    /// <summary>
    /// This is the only field in this group with an initializer, so any read before assignment sees
    /// 19. The bool options that follow start false.
    /// </summary>
    private int _hudTextSize = 19;
    private bool _dangerCaptions;
    private bool _reduceFlashes;
    private bool _highContrastHud;
    /// <summary>
    /// A ulong starts at zero, its lowest value, so a test of the form now &lt; this field is false
    /// until the field is given a later value.
    /// </summary>
    private ulong _dangerCaptionUntil;
    private bool _priorityDangerCaption;
    private PanelContainer _accessibilityPanel;
    private Button _accessibilityEntry;
    /// <summary>
    /// These six flags are independent fields that all start false. Nothing in their types ties a
    /// latched flag to its toggle flag, so any code that changes one must keep the other consistent
    /// itself.
    /// </summary>
    private bool _toggleCrouch;
    private bool _toggleSprint;
    private bool _toggleBreath;
    private bool _crouchLatched;
    private bool _sprintLatched;
    private bool _breathLatched;
    private PanelContainer _appearancePanel;
    private Panel _appearanceReturnMenu;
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
    private Label3D _flarePreview;
    /// <summary>
    /// A Godot AudioEffectReverb is a bus effect resource. Changing its properties on this
    /// reference affects every bus the same instance is added to, without re-adding it.
    /// </summary>
    private AudioEffectReverb _roomReverb;
    private AudioEffectReverb _muffledReverb;
    /// <summary>
    /// A long that starts at zero until the first assignment.
    /// </summary>
    private long _lastAcousticTick;
    private float _chaseSampleDelay;
    private float _chaseContactGrace;
    private float _chaseThreat;
    private float _chaseMix;
    private float _chaseSilence;
    private float _targetHunterProximity;
    private float _hunterProximity;
    private bool _hunterHadContact;
    /// <summary>
    /// These twelve AudioStream arrays start null rather than empty. Indexing one or reading its
    /// Length before assignment throws a NullReferenceException.
    /// </summary>
    private AudioStream[] _woodFootsteps;
    private AudioStream[] _stoneFootsteps;
    private AudioStream[] _carpetFootsteps;
    private AudioStream[] _hunterBootsteps;
    private AudioStream[] _wetFootsteps;
    private AudioStream[] _bloodFootsteps;
    private AudioStream[] _stairFootsteps;
    private AudioStream[] _heavyStairFootsteps;
    private AudioStream[] _debrisFootsteps;
    private AudioStream[] _grassFootsteps;
    private AudioStream[] _gravelFootsteps;
    private AudioStream[] _concreteFootsteps;
    private AudioStream[] _hunterCueTakes;
    private AudioStream[] _mournerCueTakes;
    private AudioStream _inspectionCatch;
    private AudioStream _inspectionStrain;
    private int _audioMixPreset;
    /// <summary>
    /// Plain AudioStreamPlayer nodes play without position, so their loudness does not depend on
    /// where the camera is.
    /// </summary>
    private AudioStreamPlayer _ambienceMixGain;
    private AudioStreamPlayer _musicMixGain;
    private AudioStreamPlayer _scareMixGain;
    private float _whisperMix;
    /// <summary>
    /// An AudioStreamPlayer3D is positional. Its volume and panning come from its distance and
    /// direction relative to the active listener or current camera.
    /// </summary>
    private AudioStreamPlayer3D _scoreMotifPlayer;
    private float _scoreMotifWait;
    private bool _nextScoreMotifIsHunter;
    private AudioStream[] _hunterAttackTakes;
    private AudioStream[] _doorContactTakes;
    /// <summary>
    /// This array starts null; no length is fixed by the declaration.
    /// </summary>
    private float[] _scoreGain;
    private AudioStreamPlayer _scoreStream;
    private AudioStreamPlayer _scorePlayer;
    private float _musicVolume;
    private float _scoreRoomDelay;
    private float _scoreRoomColor;
    private ulong _dangerScoreUntil;
    /// <summary>
    /// Readable from any class but settable only inside GameRoot, it starts at -2.4. Read as
    /// decibels, that is a linear amplitude of 10^(-2.4/20), about 0.76.
    /// </summary>
    public float ScoreAmbienceReductionDb { get; private set; } = -2.4f;
    private ulong _hunterFootstepCaptionAfter;
    private PanelContainer _listeningDrill;
    private Button _listeningEntry;
    private AudioStreamPlayer3D _listeningDevice;
    /// <summary>
    /// A Godot low-pass filter effect attenuates content above its cutoff frequency. It acts only
    /// on a bus it has been added to.
    /// </summary>
    private AudioEffectLowPassFilter _listeningMix;
    private Button _listeningAction;
    /// <summary>
    /// Initialized to an empty array rather than null, so enumerating it or reading Length before
    /// buttons are assigned yields nothing instead of throwing.
    /// </summary>
    private Button[] _listeningChoices = [];
    private Label _listeningInstructions;
    private Label _listeningEar;
    /// <summary>
    /// These listening counters and indices start at zero, which is also a valid first index.
    /// </summary>
    private int _listeningPhase;
    private int _listeningPreviousMix;
    private int _listeningTrial;
    private int _listeningPlays;
    private float _listeningElapsed;
    private bool _listeningFired;
    private int _listeningDoorOpening;
    private int _listeningPacketIndex;
    private Control _listeningRoomPulse;
    private bool _benchmarkRunning;
    private bool _benchmarkSampling;
    private bool _benchmarkMeasuring;
    /// <summary>
    /// Starts at zero, unlike the two fields below.
    /// </summary>
    private int _benchmarkNextFrameEventIndex;
    /// <summary>
    /// Starts at -1 rather than zero, so a reading of 0 ms and "not yet assigned" remain
    /// distinguishable.
    /// </summary>
    private int _benchmarkTitleReadyMs = -1;
    /// <summary>
    /// Also starts at -1, which no valid zero-based floor index can equal.
    /// </summary>
    private int _benchmarkTargetFloor = -1;
    private int _benchmarkFlights;
    private int _benchmarkIncidents;
    private bool _benchmarkInjectedAttack;
    private bool _benchmarkPassageStarted;
    private bool _benchmarkPassageRecorded;
    private Label _benchmarkStatus;
    private float _benchmarkDoorTargetSide;
    private bool _benchmarkDoorReachedOtherSide;
    private int _benchmarkDoorCrossings;
    /// <summary>
    /// A Shader is the compiled program only. Each ShaderMaterial built from it carries its own
    /// uniform values, so several materials can share this one shader.
    /// </summary>
    private Shader _bloodStainShader;
    private CaseClip.SoloCaseCompanion _soloCaseCompanion;
    private int _captureWarmup;
    private MeshInstance3D _floodedWinchDrum;
    private MeshInstance3D _floodedRescueHarness;
    private MeshInstance3D _floodedHoistCable;
    private bool _floodedHarnessWasLowering;
    private Node3D _infirmaryLiftCage;
    private MeshInstance3D _infirmaryLiftBell;
    private Control _caseJointWorkStatus;
    private Label _caseMasterySummary;
    private PanelContainer _casinoPanel;
    private Control _casinoView;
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
    /// <summary>
    /// Godot tweens are single-use. Once finished or killed, IsValid() returns false and a new
    /// tween must be created instead of restarting this one.
    /// </summary>
    private Tween _casinoTween;
    private bool _casinoIsRoulette;
    /// <summary>
    /// String fields start null, not empty, so string methods called on them before assignment
    /// throw.
    /// </summary>
    private string _casinoSlotsResult;
    private string _casinoRouletteResult;
    private PanelContainer _cloudCasePanel;
    private Button _openCloudCases;
    private Button _syncCloudCases;
    private Button _copyCloudCode;
    private Button _linkCloudCases;
    private LineEdit _cloudCode;
    private Label _cloudCaseStatus;
    private bool _usingController;
    private Button _leaveMatchButton;
    private Node3D _creditCacheHouse;
    private Node3D _creditCacheRoot;
    private Node3D _houseRoot;
    private bool _playAsHunter;
    /// <summary>
    /// A viewport renders through one current Camera3D at a time. Making another camera current in
    /// the same viewport replaces this one.
    /// </summary>
    private Camera3D _camera;
    /// <summary>
    /// SpotLight3D lights a cone, while the OmniLight3D fields elsewhere here light every direction
    /// within their range.
    /// </summary>
    private SpotLight3D _flashlight;
    private SpotLight3D _heldFlashlight;
    /// <summary>
    /// Godot allows one active WorldEnvironment per scene tree. A second one in the same world
    /// triggers an editor warning and only one takes effect.
    /// </summary>
    private WorldEnvironment _worldEnvironment;
    /// <summary>
    /// One declaration creates five float fields, all starting at 0.
    /// </summary>
    private float _yaw, _pitch, _lightningFlash, _tension, _jumpscareTimer;
    private AudioStreamPlayer _ambientSound, _heartbeatSound, _fastHeartbeatSound, _windSound, _interactionSound;
    private AudioStreamPlayer _floorboardSound, _creakSound, _thunderSound, _jumpscareSound, _microphonePlayer;
    /// <summary>
    /// An AudioStreamGeneratorPlayback receives audio as pushed stereo frames. GetFramesAvailable
    /// reports how many more frames fit before pushes are refused.
    /// </summary>
    private AudioStreamGeneratorPlayback _microphoneCapture;
    private AudioStream _doorOpenStream, _doorCloseStream, _switchOnStream, _switchOffStream, _matchStream, _lockStream;
    /// <summary>
    /// Setting a shader parameter on this ShaderMaterial changes it for every surface that uses
    /// this same material instance.
    /// </summary>
    private ShaderMaterial _vignetteMaterial;
    private MeshInstance3D _scareFigure;
    private float _accumulator;
    private Label _interactionLabel;
    private ProgressBar _staminaBar;
    private Panel _menu;
    private Label _roleLabel;
    private Button _hunterTypeButton, _hunterCountButton, _randomRosterButton;
    private Label _hunterDescription;
    /// <summary>
    /// Six independent bool fields from one declaration, all starting false.
    /// </summary>
    private bool _interactQueued, _doorSlamQueued, _rattleQueued, _nightVisionToggleQueued, _flashlightToggleQueued, _jumpQueued;
    /// <summary>
    /// Starts at -1 so it cannot match bus index 0, which Godot gives to the Master bus.
    /// </summary>
    private int _voiceCaptureBus = -1;
    /// <summary>
    /// Of the five floats declared here, only _voiceBaseline has an initializer (0.012). The other
    /// four start at 0.
    /// </summary>
    private float _voiceLevel, _voiceActivity, _voiceBaseline = 0.012f, _voiceCalibrationTime, _voiceCalibrationTotal;
    /// <summary>
    /// Starts at zero, so an average that divides a total by this count would use an int divisor of
    /// 0 before any sample is counted.
    /// </summary>
    private int _voiceCalibrationSamples;
    private bool _microphoneAvailable;
    /// <summary>
    /// Starts at 1, not 0.
    /// </summary>
    private int _hunterCount = 1;
    private bool _randomHunterRoster;
    private int _soloTagRound;
    private Control _displayPreviewViewport;
    private WorldEnvironment _displayPreviewEnvironment;
    private Node3D _displayPreviewLanding;
    private Control _doorJambImpact;
    private Control _doorSoftCatch;
    /// <summary>
    /// A long that starts at zero until the first assignment.
    /// </summary>
    private long _doorContactRound;
    private Label _escapeObjectiveLabel;
    private Node _escapeGate;
    private MeshInstance3D _openExitMark;
    private Node3D _escapeBackupMark;
    private Node3D _evidenceRoom;
    private Node _investigateCase;
    private PanelContainer _evidencePrologue;
    private Control _dossierMap;
    private Label _caseBriefing;
    private Label _mainEvidenceHeading;
    private Label _alternateEvidenceHeading;
    private Label _mainEvidence;
    private Label _alternateEvidence;
    private Label _evidenceBalance;
    private PanelContainer _caseArchive;
    private Label _archiveInfo;
    private Label _archiveStatus;
    private string _archiveLocale;
    private bool _exitRequested;
    private WindowMap _explorationMap;
    private bool _explorationMapRequested;
    /// <summary>
    /// Starts at -1, so it differs from a generation counter that begins at zero.
    /// </summary>
    private long _chartGeneration = -1;
    /// <summary>
    /// Starts explicitly at Ink instead of the enum's default value.
    /// </summary>
    private WindowMap.Style _chartStyle = WindowMap.Style.Ink;
    private DawnClock _dawnClock;
    private ExitGateDiagnostic _exitGateStrain;
    private Control _circleResonance;
    private float _peekLean;
    private Node3D _flashlightHand;
    private Node3D _actionHand;
    /// <summary>
    /// The explicit 0 matches the C# default for int.
    /// </summary>
    private int _handGesture = 0;
    /// <summary>
    /// Three float fields from one declaration, all starting at 0.
    /// </summary>
    private float _gestureDuration, _gestureRemaining, _gestureSide;
    private Control _flareAfterimage;
    private Label _flareBlindNotice;
    private ShaderMaterial _flareAfterimageMaterial;
    private bool _localWasFalling;
    private bool _localFallImpactHandled;
    /// <summary>
    /// A long that starts at zero until the first assignment.
    /// </summary>
    private long _fallImpactAtMs;
    private PanelContainer _friendsNightPanel;
    private LineEdit _friendsName;
    private Label _friendsStatus;
    private Button _playAgain;
    private Button _copyRoundRecap;
    private OptionButton _roundModifierPicker;
    private Button _dailyChallenge;
    private OptionButton _friendsDifficulty;
    private OptionButton _rematchMapVote;
    private Label _mapVoteSummary;
    /// <summary>
    /// A long that starts at zero until the first assignment.
    /// </summary>
    private long _mapVoteGeneration;
    private Button _saveRoundRecap;
    private OptionButton _startingHunterPicker;
    private string _startingHunterName;
    private ulong _recapCopiedUntil;
    private Label _wraithContactScrape;
    private Label _hunterRadar;
    private ulong _nextRadarScan;
    /// <summary>
    /// Starts as the zero vector. Godot's Normalized() returns (0, 0) for it, not NaN.
    /// </summary>
    private Vector2 _radarDirection;
    private float _radarStrength;
    private Control _veilWake;
    private MeshInstance3D _ceilingDropDust;
    private MeshInstance3D _fixtureWoodRattle;
    private MeshInstance3D _fixtureMetalRattle;
    private MeshInstance3D _fixtureChainRattle;
    private AudioStreamPlayer3D _signatureLatch;
    private MeshInstance3D _signatureVeil;
    private Label _signatureVeilWarning;
    private Control _fixtureAnswer;
    private AudioStreamPlayer3D _mournerInhale;
    private MeshInstance3D _signatureGaze;
    private AudioStreamPlayer3D _signatureListen;
    private AudioStreamPlayer3D _wraithGrip;
    private AudioStreamPlayer3D _wraithRelease;
    private AudioStreamPlayer3D _wraithLanding;
    private AudioStreamPlayer3D _soloHunterSpeed;
    private Control _controlReference;
    private Label _actionFeedback;
    private ulong _actionFeedbackUntil;
    private Node _revealCue;
    private ulong _revealCueUntil;
    private bool _listeningForTracks;
    private Panel _introSplash;
    private Tween _introTween;
    private int _scareArchetype;
    private int _scareMotion;
    private float _scareSide;
    private long _scareIncidentTick;
    /// <summary>
    /// A SubViewport renders its own child scene into a texture read through GetTexture(). That
    /// texture is separate from the main window image.
    /// </summary>
    private SubViewport _scareViewport;
    /// <summary>
    /// A CanvasLayer draws its Control children on their own layer, independent of the 3D camera's
    /// transform.
    /// </summary>
    private CanvasLayer _scareLayer;
    private TextureRect _scareImage;
    private ColorRect _scareDarkness;
    private Label _scareCaption;
    private Label _scareKey;
    private Node _scareRim;
    private Node _scareHead;
    private Node _scareBody;
    private Node _scareLeftArm;
    private Node _scareRightArm;
    /// <summary>
    /// Two Vector3 fields from one declaration, both starting at (0, 0, 0).
    /// </summary>
    private Vector3 _scareLeftRest, _scareRightRest;
    private float _scareDuration;
    private float _scareContactTime;
    private bool _scareReducedMotion;
    /// <summary>
    /// Readable from outside but settable only inside GameRoot, it starts at (0, 0) until assigned.
    /// </summary>
    public Vector2I ScareStageSize { get; private set; }
    /// <summary>
    /// Starts at -1.0 rather than zero, so a value of 0 and "not yet assigned" remain
    /// distinguishable.
    /// </summary>
    public float ScareBlackoutAt { get; private set; } = -1.0f;
    /// <summary>
    /// These two public flags start false and can be changed only from inside GameRoot.
    /// </summary>
    public bool WorldCaptureInProgress { get; private set; }
    public bool IsWraithBite { get; private set; }
    private AudioStreamPlayer3D _hauntingSound;
    private AudioEffectLowPassFilter _hauntingLowPass;
    private Node3D _passingFigure;
    private Node3D _shelterFigure;
    private AudioStreamPlayer3D _doorStrainingStream;
    private AudioStreamPlayer3D _doorLatchStream;
    private AudioStreamPlayer3D _shelterScratchStream;
    private int _passingFigureSerial;
    private AudioStreamPlayer3D _shutterLiftStream;
    private AudioStreamPlayer3D _shutterStrainStream;
    private int _lastHauntingSerial;
    private long _lastHauntingBeat;
    private int _rockingPropId;
    private float _shelterSearchPressure;
    private OptionButton _assignHunterPicker;
    private Button _readyButton;
    private Label _lobbyStartHint;
    private string _nominationRoster;
    /// <summary>
    /// An AudioEffectCapture keeps a ring buffer of frames from the bus it sits on. Frames are read
    /// with GetBuffer after checking CanGetBuffer, and audio that arrives while the buffer is full
    /// is lost.
    /// </summary>
    private AudioEffectCapture _caseClipAudio;
    /// <summary>
    /// An int that starts at 0 until the first assignment.
    /// </summary>
    private int _caseClipMixRate;
    /// <summary>
    /// A long counter that starts at zero.
    /// </summary>
    private long _caseClipDiscardedAudio;
    private bool _recordCaseClips;
    private bool _caseClipNameProtection;
    private bool _caseClipSavePending;
    /// <summary>
    /// A long that starts at zero until the first assignment.
    /// </summary>
    private long _caseClipNextFrame;
    /// <summary>
    /// A ulong that starts at zero, the lowest value it can hold.
    /// </summary>
    private ulong _caseClipRetryAt;
    private long _caseClipRenderedFrames;
    private Button _saveCaseClipButton;
    /// <summary>
    /// A Godot Translation resource only affects text once it is added to the TranslationServer.
    /// </summary>
    private Translation _dutchTranslation;
    private bool _caseSignsNeedLanguageRefresh;
    private Label _heldLoosePropHud;
    private bool _throwPropQueued;
    private bool _dropPropQueued;
    private AudioStreamPlayer3D _manorLibraryBell;
    private AudioStreamPlayer3D _manorAltarBell;
    private AudioStreamPlayer _manorScore;
    private PanelContainer _puzzlePanel;
    private Label _puzzleTitle;
    private Label _puzzlePattern;
    private Label _puzzleHelp;
    private Label _roundModifierNotice;
    private OptionButton _soloMap;
    private OptionButton _onlineMap;
    private OptionButton _friendsMap;
    private CanvasLayer _matchLoadingLayer;
    private bool _loadingLocalMatch;
    private Label _matchmakingExistingAccount;
    /// <summary>
    /// Public read, private write, starting false.
    /// </summary>
    public bool MatchmakingNeedsVerification { get; private set; }
    /// <summary>
    /// This field and the two public region properties all start at PublicLocation.Unspecified from
    /// HorrorTag.Networking, not at null.
    /// </summary>
    private string _preferredMatchmakingRegion = PublicLocation.Unspecified;
    private bool _matchmakingRegionsKnown;
    private PanelContainer _matchmakingPanel;
    private Button _matchmakingEntry;
    private Button _matchmakingBack;
    private OptionButton _matchmakingPlaylist;
    private OptionButton _matchmakingRole;
    private OptionButton _matchmakingRegion;
    private Label _matchmakingStatus;
    private Label _matchmakingDescription;
    private Button _matchmakingAction;
    private Button _matchmakingCancel;
    /// <summary>
    /// A Godot Timer counts down only while it is inside the scene tree and not paused. It emits
    /// Timeout when it reaches zero.
    /// </summary>
    private Timer _matchmakingPoll;
    private bool _matchmakingBusy;
    public string SelectedMatchmakingRegion { get; private set; } = PublicLocation.Unspecified;
    public string PreferredPartyRegion { get; private set; } = PublicLocation.Unspecified;
    private Font _menuHeadingFont;
    private Node3D _missionWorld;
    private Node3D _missionKey;
    private Control _missionReadyLamp;
    private Control _missionIdleLamp;
    private float _remoteRenderTick;
    private bool _remoteClockStarted;
    /// <summary>
    /// A Vector3 that starts at (0, 0, 0).
    /// </summary>
    private Vector3 _onlineCameraCorrection;
    private float _headBobPhase;
    private float _headBobBlend;
    private float _strideCameraRoll;
    private float _doorwayBobScale;
    private bool _cameraNearDoorway;
    private AudioStreamPlayer _sprintTrackInstance;
    private int _preferredNavigationAid;
    private PanelContainer _navigationPanel;
    private Button _navigationEntry;
    private Button _navigationBack;
    private OptionButton _navigationPicker;
    private Label _navigationStatus;
    /// <summary>
    /// An OmniLight3D lights all directions within its range radius.
    /// </summary>
    private OmniLight3D _nightVisionLight;
    private ColorRect _nightVisionView;
    private ProgressBar _nightVisionBattery;
    private int _lastNightVisionSeconds;
    private PanelContainer _objectiveGuide;
    private Label _guideHeader;
    private Label _guideTitle;
    private Label _guideDetail;
    private Label _guideLead;
    private Material _normalObjectiveGlow;
    private Node3D _observatoryCaseWorld;
    private PanelContainer _observatoryCaseDebrief;
    private Label _observatoryCaseDebriefText;
    private Material _caseIndicatorWaiting;
    private Material _caseIndicatorReady;
    private Material _caseIndicatorUsed;
    private bool _caseLiftWasMoving;
    private PanelContainer _demoLobbyPanel;
    private LineEdit _demoName;
    private LineEdit _demoInvite;
    private Label _demoStatus;
    /// <summary>
    /// A ulong that starts at zero until the first assignment.
    /// </summary>
    private ulong _onlineSnapshotAt;
    /// <summary>
    /// A long generation value that starts at zero.
    /// </summary>
    private long _onlineGeneration;
    private float _rosterPollTime;
    private bool _rosterPollPending;
    private string _onlineRosterText;
    private bool _isOnlineHost;
    private string _roundCommandFeedback;
    private float _voiceDiagnosticTime;
    private int _voiceDiagnosticSample;
    private int _voiceDiagnosticFrames;
    private bool _eightPlayerDiagnostic;
    private bool _eightPlayerVoiceSender;
    private int _diagnosticVoicePacketsSent;
    private int _diagnosticVoicePacketsReceived;
    private PanelContainer _onlinePanel;
    private PanelContainer _sessionPanel;
    private LineEdit _onlineName;
    private LineEdit _onlineRoomName;
    private LineEdit _onlineCode;
    private CheckBox _onlinePrivate;
    private OptionButton _onlineTeam;
    private OptionButton _onlineHunterPicker;
    private OptionButton _onlineDifficulty;
    private OptionButton _onlineMode;
    private OptionButton _onlineOpposition;
    private Label _onlineSetupHint;
    private SpinBox _onlineHiderBots;
    private SpinBox _onlineHunterBots;
    private OptionButton _onlineHunterSpeed;
    private ItemList _onlineRooms;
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
    /// <summary>
    /// Both setup flags are public to read, private to write, and start false.
    /// </summary>
    public bool IsVersusSetup { get; private set; }
    public bool IsCuratedVersusSetup { get; private set; }
    private PanelContainer _partyPanel;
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
    private OptionButton _partyReportReasons;
    private OptionButton _partyBlockedMembers;
    private bool _partyBusy;
    private bool _readPartyCredentials;
    private MeshInstance3D _pipeSteam;
    private ShaderMaterial _pipeSteamMaterial;
    private Vector3 _pipeSteamDirection;
    private int _pipeSteamSerial;
    private Material _fuseOffline;
    private Material _fuseOnline;
    private Material _fuseWarning;
    private Material _fuseTripped;
    private AudioStreamPlayer3D _fuseWarningStream;
    private Node3D _practicalPhoneReceiver;
    private Node3D _dumbwaiterGate;
    private Node3D _dumbwaiterCarriage;
    private bool _practicalMotionVisible;
    private AudioStreamPlayer3D _servicePhoneBell;
    private AudioStreamPlayer3D _dumbwaiterCrank;
    private AudioStreamPlayer3D _dumbwaiterChain;
    private AudioStreamPlayer3D _dumbwaiterImpact;
    private PanelContainer _practiceMenu;
    private Control _practiceOrigin;
    private Control _practiceReturnFocus;
    private Button _practiceSurvivor;
    private Button _retryPractice;
    private PanelContainer _hunterPracticeHud;
    private Label _hunterPracticeSteps;
    private Label _hunterPracticeLead;
    private bool _practicedReveal;
    private bool _practicedDash;
    private ulong _prologueNoteUntil;
    private PanelContainer _prologueNote;
    private Label _prologueNoteTitle;
    private Label _prologueNoteText;
    private Button _soloPrologueButton;
    private Button _publicModerationButton;
    private OptionButton _publicModerationPlayers;
    private OptionButton _publicModerationActions;
    private OptionButton _publicReportReasons;
    private bool _publicModerationBusy;
    private int _graphicsQuality;
    private int _antialiasingQuality;
    private int _fogQuality;
    private int _materialQuality;
    private int _shadowQuality;
    private bool _fullscreen;
    /// <summary>
    /// These four effective values are public to read, private to write, and start at 0 or false.
    /// They are separate fields from the private quality settings above, so the two sets can hold
    /// different values.
    /// </summary>
    public int EffectiveAntialiasingQuality { get; private set; }
    public int EffectiveFogQuality { get; private set; }
    public bool UseHighResolutionMaterials { get; private set; }
    public int EffectiveShadowQuality { get; private set; }
    private EffigyPassage _effigyPassageMarker;
    private long _effigyPassageFloor;
    /// <summary>
    /// Starts at -1, unlike _effigyPassageFloor just above, which starts at zero.
    /// </summary>
    private long _effigyPassageUntil = -1;
    private Node3D _ritualIntroCamera;
    private SpotLight3D _ritualIntroLight;
    private OmniLight3D _ritualIntroFill;
    private CanvasLayer _ritualIntroLayer;
    private Control _ritualIntroHud;
    private bool _ritualIntroHudWasVisible;
    private Label _ritualIntroTitle;
    private Label _ritualIntroRoom;
    private Label _ritualIntroAction;
    private Button _ritualIntroSkip;
    /// <summary>
    /// A long that starts at zero until the first assignment.
    /// </summary>
    private long _ritualIntroRound;
    private int _ritualIntroSeed;
    private int _ritualIntroShotIndex;
    private float _ritualIntroShotElapsed;
    /// <summary>
    /// Public read, private write, starting false.
    /// </summary>
    public bool RitualIntroActive { get; private set; }
    private StaticBody3D _ritualTutorialMarker;
    private Node3D _activeHauntedMirror;
    private Material _mirrorShader;
    private Node3D _flickerFigure;
    private int _fixtureScareSerial;
    private float _mouseSensitivity;
    private float _savedMouseSensitivity;
    private Label _bindingNotice;
    private string _bindingTarget;
    private PanelContainer _controlsPanel;
    private Button _controlsBack;
    private bool _controlsFromMatch;
    private bool _editingControllerBindings;
    private Button _bindingDeviceToggle;
    private Button _resetBindings;
    private Control _controlsReturnFocus;
    private PanelContainer _settingsPanel;
    private Button _settingsBack;
    private bool _settingsFromMatch;
    private bool _clearerShadows;
    private float _brightnessCalibration;
    private Control _shadowDetailRamp;
    private float _voicePlaybackVolume;
    private float _cameraShake;
    private bool _reduceScareMotion;
    private Node3D _blackoutFigure;
    private Node3D _aftermathChair;
    /// <summary>
    /// default(Transform3D) has an all-zero basis, not Transform3D.Identity. Applying this value
    /// before it is assigned collapses the node's scale to zero.
    /// </summary>
    private Transform3D _aftermathChairRest;
    private Node3D _returningLamp;
    private int _stagedScareSerial;
    private AudioStreamPlayer3D _failingFixtureStream;
    private bool _steamLaunchRefused;
    private Button _openSteamPartyInvite;
    private Button _sendSteamPartyInvite;
    private string _steamPartyInviteCode;
    private bool _storyEvidenceDirty;
    private ulong _storyEvidenceRetryAt;
    private PanelContainer _fieldNotesPanel;
    private Button _readFieldNotes;
    private Button _fieldNotesBack;
    private OptionButton _fieldNotesPicker;
    private Control _fieldNotesMap;
    private Label _fieldNotesSource;
    private Label _fieldNotesBody;
    private int _fieldNotesStyle;
    private bool _streamerSafeNames;
    /// <summary>
    /// Public read, private write, starting false. It is a distinct field from _streamerSafeNames,
    /// so the two can differ.
    /// </summary>
    public bool UseSafeDisplayNames { get; private set; }
    private PanelContainer _caseSurvivorPanel;
    private Control _survivorProfileOrigin;
    private Control _survivorProfileReturnFocus;
    private OptionButton _caseSurvivorPicker;
    private Button _selectCaseSurvivor;
    private Button _soloSurvivorProfile;
    private Button _lobbySurvivorProfile;
    private Label _caseSurvivorBio;
    private Label _caseSurvivorLead;
    private Label _caseSurvivorStatus;
    private PanelContainer _caseSurvivorSubtitlePanel;
    private Label _caseSurvivorSubtitle;
    private long _caseSurvivorGeneration;
    private int _caseSurvivorJournalIndex;
    private AudioStreamPlayer _caseSurvivorVoice;
    private bool _caseSurvivorSpeechGenerated;
    private ulong _caseSurvivorSubtitleUntil;
    /// <summary>
    /// Unlike _listeningChoices, this button array has no initializer and starts null.
    /// </summary>
    private Button[] _teamPingChoices;
    private Control _teamPingNotice;
    private bool _teamPingWheelOpen;
    /// <summary>
    /// A ulong that starts at zero until the first assignment.
    /// </summary>
    private ulong _teamPingReceivedAt;
    private Node3D _thresholdPursuer;
    private AudioStreamPlayer3D _thresholdChainDrag;
    private int _thresholdVisualSerial;
    private Control _titleHome;
    private Node3D _soloSetup;
    private Node3D _minigamesMenu;
    private Button _titleSoloButton;
    private Button _titleMinigamesButton;
    private Button _tagSetupButton;
    private Control _titleReturnFocus;
    private OptionButton _soloMode;
    private OptionButton _soloDifficulty;
    private Label _soloSetupHeading;
    private Label _soloBriefing;
    private Label _soloMissionField;
    private Button _soloStartButton;
    private Button _soloTutorialButton;
    private Button _soloOptionsButton;
    private Control _soloOptions;
    private bool _soloTagSetup;
    private bool _soloFromEvidence;
    private bool _soloCaseSetup;
    private int _soloMapBeforeCase;
    private int _lastCaseMap;
    private Label _desktopUpdateStatusLabel;
    private Button _desktopUpdateActionButton;
    private Button _titleUpdateButton;
    private string _verifiedDesktopUpdatePath;
    private bool _desktopUpdatesStopping;
    private CanvasLayer _visionCover;
    private Control _steamCover;
    private Label _visionNotice;
    private int _microphoneMode;
    private bool _voiceWasSending;
    private bool _voiceWasWhispering;
    private bool _voiceTransmitting;
    private Control _voiceQuickControls;
    private Label _voiceDetails;
    private OptionButton _voiceModeChoice;
    private OptionButton _voiceSpeakerChoice;
    private Button _voiceMuteButton;
    private string _voiceRosterKey;
    /// <summary>
    /// Both frame buffers start null, so they have no length until an array is assigned.
    /// </summary>
    private float[] _voiceMonoFrame;
    private Vector2[] _voiceStereoFrame;
    private bool _muteAllVoices;
    private long _voiceGeneration;
    private bool _wasVoodooSpectating;
    private Label _voodooNotice;
    private ColorRect _voodooScareCover;
    private AudioStreamPlayer _voodooScareSound;
    private ulong _voodooScareUntil;
    /// <summary>
    /// This array starts null, not empty, so a membership test on it before assignment throws
    /// instead of returning false.
    /// </summary>
    private string[] _rewardedRounds;
    private int _credits;
    private string _creditResultRound;
    private string _creditResultLocale;
    /// <summary>
    /// This array starts null, like the string fields around it.
    /// </summary>
    private string[] _creditResultMastery;
    private string _creditResultText;
    private int _creditWriteRetry;
    private Node3D _watcherFigure;
    private Node3D _watcherCornerEyes;
    private Node3D _watcherHead;
    /// <summary>
    /// This mesh array starts null until assigned.
    /// </summary>
    private MeshInstance3D[] _watcherMeshes;
    private bool _watcherIsVeiled;
    private OmniLight3D _watcherEyeGlow;
    private int _watcherVisualFloor;
    private bool _watcherWasSeen;
    private bool _watcherLookedAway;
    private Node3D _wetPressureVisual;
    private MeshInstance3D _wetPressureWheel;
    private Node3D _wetPressureDrops;
    private MeshInstance3D _wetPressureRipple;
    /// <summary>
    /// A Shader holds only the program; the per-surface uniform values live on whatever
    /// ShaderMaterial uses it.
    /// </summary>
    private Shader _wetPressureRippleShader;
    private AudioStreamPlayer3D _wetPressureKnock;
    private AudioStreamPlayer3D _wetPressureFlow;
    private AudioStreamPlayer3D _wetPressureDrip;
    private bool _usingSurvivorBeam;
    private Shader _estateDampShader;
    private MeshInstance3D _generatedStormPane;
    private ShaderMaterial _stormGlass;
    private float _lastWindowFlash;
    private long _lastThunderStrike;
    private AudioStreamPlayer3D _windowThunder;
    private Node3D _leftDomeShutter;
    private Node3D _rightDomeShutter;
    private SpotLight3D _domeBeam;
    private float _domeOpening;
    private float _domeAngle;
    private MeshInstance3D _gantrySignalLens;
    private Material _gantrySignalWaiting;
    private Material _gantrySignalSent;
    private bool _presentOutbuildings;
    private bool _presentCaseYards;
    private float _outbuildingMist;
    /// <summary>
    /// A Godot Sky resource shows only when it is assigned to an Environment whose background mode
    /// is Sky.
    /// </summary>
    private Sky _outbuildingSky;
    private Node3D _outbuildingHatchHinge;
    private bool _presentRailDepot;
    private float _railDepotFog;
    private AudioStreamPlayer3D _railArrivalAudio;
    private long _reactiveRoomTick;
    private float _windGust;
    private Shader _waterShader;
    private Shader _laundryShader;
    private ShaderMaterial _routeWaterMaterial;
    private ShaderMaterial _routeSteamMaterial;
    private Shader _serviceTileShader;
    private Material _shutterBendShader;
    private Mesh _turnedStairSpindle;
    /// <summary>
    /// A second Camera3D field, separate from _camera, with its own viewpoint vector below.
    /// </summary>
    private Camera3D _budgetCamera;
    private Vector3 _budgetViewpoint;
    /// <summary>
    /// A ulong that starts at zero, the lowest value it can hold.
    /// </summary>
    private ulong _nextLightBudgetAt;
    private int _visibleShadowCount;
    /// <summary>
    /// An int that starts at zero alongside a running flag that starts false.
    /// </summary>
    private int _materialSwapRevision;
    private bool _materialSwapRunning;
    /// <summary>
    /// BaseMaterial3D is the shared base of StandardMaterial3D and ORMMaterial3D, so either kind
    /// can be stored here.
    /// </summary>
    private BaseMaterial3D _wardTileFloor;
    private Node3D _localizedSignHouse;
    private Material _wallPigment;
    private Material _gantryReturnPigment;
}
