/*
 * Plays positional audio for haunting events, drives the lobby ready and hunter-nomination
 * controls, and prepares an audio capture bus for case clips. PlayHauntingCue maps the elapsed
 * time onto a per-kind beat table and plays at most one new beat per call, tracking progress in
 * _lastHauntingBeat. For each beat it picks a position with HauntingCuePosition, gets propagation
 * from AcousticRules, then chooses stream, volume, height and pitch before handing off to
 * PlayHauntingSound. PlayHauntingSound drives a single lazily built AudioStreamPlayer3D. The lobby
 * part rebuilds the hunter picker only when the eligible roster changes, and the capture bus is
 * attached only after CaseClipAudioSafe accepts the bus routing.
 */
using Godot;
using System;
using System.Linq;
using System.Numerics;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Godot.Vector3;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Plays at most one cue per call: the last beat whose time has passed, only if it is newer
    /// than _lastHauntingBeat and was crossed recently enough.
    /// </summary>
    private void PlayHauntingCue(HouseState house, ActorState local, HauntingEventState haunting, DoorState door, HideSpotState? shelter, float elapsed)
    {
        // The blackout figure and the footstep aftermath have their own staged audio path and skip
        // the beat table below.
        if (haunting.Kind is HauntingKind.BlackoutFigure or HauntingKind.FootstepAftermath)
        {
            PresentStagedScareAudio(_simulation.State, local, haunting, elapsed);
            return;
        }
        // A warning changes the beat table, range, caption, stream and volume; a PassageShift that
        // is not a warning falls through to SingleBeat.
        bool passageWarning = LivingHouseRules.IsPassageWarning(haunting);
        float[] beats = haunting.Kind switch
        {
            HauntingKind.PassageShift when passageWarning => PassageWarningBeats,
            HauntingKind.Knocking => KnockBeats,
            HauntingKind.FalseFootsteps => FootstepBeats,
            HauntingKind.RockingChair => RockingBeats,
            HauntingKind.PassingFigure => FigureBeats,
            HauntingKind.DoorPressure => DoorPressureBeats,
            HauntingKind.ShelterSearch => ShelterSearchBeats,
            HauntingKind.DistantScream => DistantScreamBeat,
            HauntingKind.FalseBell => FalseBellBeats,
            HauntingKind.MirrorFigure => MirrorBeat,
            HauntingKind.CupboardSlam => CupboardBeats,
            HauntingKind.GarageShutter => ShutterBeats,
            HauntingKind.ThresholdPursuit => ThresholdPursuitBeats,
            HauntingKind.LightWave when haunting.PropId != 0 => BulbArcBeat,
            HauntingKind.LightWave => [],
            _ => SingleBeat
        };
        // Index of the last beat at or before elapsed, e.g. beats {0, 0.8, 1.6} at elapsed 1.0
        // give 1; an empty table (LightWave with no prop) gives -1, which the next check stops
        // whenever _lastHauntingBeat is -1 or more.
        int directedBeat = System.Array.FindLastIndex(beats, at => at <= elapsed);
        // Within this method the marker only rises, so each beat index plays once at most.
        if (directedBeat <= _lastHauntingBeat) return;
        _lastHauntingBeat = directedBeat;

        float cueAt = beats[directedBeat], cueTime = elapsed - cueAt;
        bool breathing = haunting.Kind == HauntingKind.Breathing;
        // The beat is marked used before this check, so a late call drops it for good, e.g. a beat
        // at 0.7 reached at elapsed 1.0 is 0.3 s late and is skipped. Breathing tolerates 4.2 s
        // because it starts partway into its clip.
        if (cueTime > (breathing ? 4.2f : 0.22f)) return;

        Vector2 origin = HauntingCuePosition(house, haunting, door, directedBeat, cueAt);
        // Beats 5 and 6 sit 62% of the way from the hide spot's interaction point to the spot
        // itself; earlier beats move from the haunting position toward the interaction point by
        // ShelterVisitorTravel of the beat time.
        if (shelter is not null)
            origin = directedBeat is 5 or 6
                ? Vector2.Lerp(shelter.InteractionPosition, shelter.Position, 0.62f)
                : Vector2.Lerp(haunting.Position, shelter.InteractionPosition, ShelterVisitorTravel(cueAt));
        bool distantSource = haunting.Kind == HauntingKind.DistantScream;
        // passageWarning is tested first, so a warning PassageShift gets 24 rather than the 29 of
        // ordinary shifts.
        float range = passageWarning ? 24f : distantSource ? 42f : haunting.Kind == HauntingKind.FalseBell ? 39f :
            haunting.Kind is HauntingKind.PassageShift or HauntingKind.GarageShutter or HauntingKind.ThresholdPursuit ? 29f : 25f;
        SoundPropagation propagation = AcousticRules.Propagation(
            house, local.Floor, local.Position, haunting.Floor, origin, range);
        if (!propagation.IsAudible) return;
        // Haunted players see every warning caption; others see only versus warnings.
        if (passageWarning && (local.Team == Team.Haunted || LivingHouseRules.IsVersusPassageWarning(haunting)))
            ShowDangerCaption("Doorway shifting. Keep clear", propagation, true, local, origin, haunting.Floor);

        // A passing figure borrows other kinds' sounds: beat 0 uses the RockingChair sound and
        // later beats use footsteps. Volume below is keyed on haunting.Kind, while height and
        // pitch use this borrowed kind.
        HauntingKind soundKind = haunting.Kind == HauntingKind.PassingFigure
            ? directedBeat == 0 ? HauntingKind.RockingChair : HauntingKind.FalseFootsteps
            : haunting.Kind;
        // Generated streams are built once into fields by ??=. Footstep clips rotate by beat, e.g.
        // beat 5 with 3 clips uses index 2.
        AudioStream stream = soundKind switch
        {
            HauntingKind.FalseFootsteps when haunting.Kind == HauntingKind.PassingFigure && (haunting.Serial & 1) == 1
                => _shelterScratchStream ??= HorrorAudio.ShelterScratch(),
            HauntingKind.FalseFootsteps when _woodFootsteps.Length > 0 => _woodFootsteps[directedBeat % _woodFootsteps.Length],
            HauntingKind.PassageShift when passageWarning => _doorStrainingStream ??= HorrorAudio.WoodStrain(),
            HauntingKind.DoorPressure when directedBeat is 0 or 1 or 5 => _doorLatchStream ??= HorrorAudio.LatchRattle(),
            HauntingKind.DoorPressure when directedBeat == 4 => _doorStrainingStream ??= HorrorAudio.WoodStrain(),
            HauntingKind.DoorPressure => HauntingStream(HauntingKind.Knocking),
            HauntingKind.CupboardSlam when directedBeat == 0 => _doorLatchStream ??= HorrorAudio.LatchRattle(),
            HauntingKind.CupboardSlam when directedBeat == 1 => _doorStrainingStream ??= HorrorAudio.WoodStrain(),
            HauntingKind.GarageShutter when directedBeat < 2 => _shutterLiftStream ??= HorrorAudio.ShutterLift(),
            HauntingKind.GarageShutter when directedBeat == 2 => _shutterStrainStream ??= HorrorAudio.ShutterStrain(),
            HauntingKind.ThresholdPursuit => ThresholdPursuitSound(house, haunting, origin, directedBeat),
            HauntingKind.ShelterSearch when directedBeat is 5 or 6 => _shelterScratchStream ??= HorrorAudio.ShelterScratch(),
            HauntingKind.ShelterSearch when _woodFootsteps.Length > 0 => _woodFootsteps[directedBeat % _woodFootsteps.Length],
            HauntingKind.DistantScream or HauntingKind.MirrorFigure or HauntingKind.FalseBell or HauntingKind.LightWave or HauntingKind.PipeBurst => HauntingStream(soundKind),
            _ => HauntingStream(soundKind)
        };
        // Base level in dB before propagation losses; footsteps fade 0.85 dB per beat, so beat 4
        // plays at -10.4.
        float volume = haunting.Kind switch
        {
            HauntingKind.Knocking => (directedBeat == 2 || directedBeat == 5) ? -3 : -7,
            HauntingKind.FalseFootsteps => -7 - (directedBeat * 0.85f),
            HauntingKind.Breathing => -2,
            HauntingKind.PassingFigure => directedBeat == 0 ? -6 : -9 - directedBeat,
            HauntingKind.DoorPressure => directedBeat is 2 or 3 ? 0 : -4,
            HauntingKind.ShelterSearch => directedBeat is 5 or 6 ? -5 : -11 + (ShelterVisitorTravel(cueAt) * 5),
            HauntingKind.DistantScream => 3,
            HauntingKind.FalseBell => directedBeat == 0 ? 1 : -3,
            HauntingKind.MirrorFigure => -13,
            HauntingKind.LightWave => -6,
            HauntingKind.PipeBurst => -1,
            HauntingKind.CupboardSlam => directedBeat == 2 ? 1 : -9,
            HauntingKind.GarageShutter => directedBeat == 3 ? 1 : directedBeat == 0 ? -13 : -5,
            HauntingKind.ThresholdPursuit => directedBeat == ThresholdPursuitChainBeat ? -11 : cueAt > 4.35f ? -2.5f : -4.4f,
            HauntingKind.PassageShift => passageWarning ? -7 - directedBeat : -14,
            _ => -11
        };
        // Height in metres above the floor, default 0.18 near the boards; knocks cycle 1.16, 1.28,
        // 1.40 across beats 0, 1, 2.
        float height = soundKind switch
        {
            HauntingKind.Knocking => 1.28f + (directedBeat % 3 - 1) * 0.12f,
            HauntingKind.DoorPressure => directedBeat is 0 or 1 or 5 ? 1.43f : 1.75f,
            HauntingKind.ShelterSearch when directedBeat is 5 or 6 => shelter?.Kind == HideSpotKind.Under ? 0.5f : 1.35f,
            HauntingKind.Breathing => 1.65f,
            HauntingKind.DistantScream => 1.49f,
            HauntingKind.FalseBell => 1.35f,
            HauntingKind.MirrorFigure => 2f,
            HauntingKind.LightWave => 2.65f,
            HauntingKind.PipeBurst => 0.62f,
            HauntingKind.CupboardSlam => 1.03f,
            HauntingKind.GarageShutter => directedBeat == 3 ? 0.4f : 1.43f,
            HauntingKind.ThresholdPursuit when directedBeat == ThresholdPursuitChainBeat => 0.55f,
            _ => 0.18f
        };
        // Serial and beat vary the pitch, e.g. footsteps with serial 4 at beat 1 give (4+2)%5 = 1,
        // so 0.84 + 0.028 = 0.868.
        float pitch = soundKind switch
        {
            HauntingKind.FalseFootsteps => 0.84f + ((haunting.Serial + directedBeat * 2) % 5 * 0.028f),
            HauntingKind.Knocking => 0.87f + (directedBeat % 3) * 0.055f,
            HauntingKind.Breathing => 0.9f,
            HauntingKind.DistantScream => 0.96f + ((haunting.Serial % 4) * 0.025f),
            HauntingKind.ShelterSearch => 0.86f + ((haunting.Serial + directedBeat * 2) % 5 * 0.05f),
            HauntingKind.CupboardSlam or HauntingKind.GarageShutter => 1f,
            HauntingKind.ThresholdPursuit => directedBeat == ThresholdPursuitChainBeat ? 0.73f : 0.87f + ((haunting.Serial + (directedBeat * 3)) % 5 * 0.039f),
            _ => 0.84f
        };
        // Only 62% of distance loss is applied, and a distant scream takes 72% of occlusion loss,
        // e.g. 10 dB distance and 6 dB occlusion subtract 6.2 + 6 = 12.2 dB.
        float spatialTransitionLoss = propagation.DistanceLossDb * 0.62f +
            propagation.OcclusionLossDb * (distantSource ? 0.72f : 1f);
        // Breathing starts cueTime*pitch into its clip, e.g. 2 s late at pitch 0.9 starts at 1.8
        // s. The last argument sends the scream, pipe burst, cupboard beat 2 and shutter beat 3 to
        // the scare buses.
        PlayHauntingSound(stream, propagation, SpatialPosition(origin, haunting.Floor, height),
            volume - spatialTransitionLoss, pitch, breathing ? cueTime * pitch : 0f,
            distantSource || haunting.Kind == HauntingKind.PipeBurst
                || (haunting.Kind == HauntingKind.CupboardSlam && directedBeat == 2)
                || (haunting.Kind == HauntingKind.GarageShutter && directedBeat == 3));
    }

    /// <summary>
    /// One stream per kind is built or loaded on first request and then reused; knocking prefers
    /// the recorded door knock and falls back to the generated one.
    /// </summary>
    private AudioStream HauntingStream(HauntingKind kind)
    {
        if (_hauntingStreams.TryGetValue(kind, out AudioStream? stream)) return stream;
        stream = kind switch
        {
            HauntingKind.Knocking => RecordedDoorContact(DoorFoley.Knock, 0) ?? HorrorAudio.Knock(),
            HauntingKind.FalseFootsteps => HorrorAudio.FootstepFallback(),
            HauntingKind.ShelterSearch => HorrorAudio.FootstepFallback(),
            HauntingKind.Breathing => HorrorAudio.Breath(),
            HauntingKind.PassageShift => HorrorAudio.Thunder(),
            HauntingKind.DistantScream => GD.Load<AudioStream>("res://assets/audio/cc0/distant_scream.wav"),
            HauntingKind.FalseBell => HorrorAudio.FalseBell(),
            HauntingKind.LightWave => HorrorAudio.BulbArc(),
            HauntingKind.PipeBurst => HorrorAudio.PipeBurst(),
            HauntingKind.CupboardSlam => HorrorAudio.CupboardImpact(),
            HauntingKind.GarageShutter => HorrorAudio.ShutterImpact(),
            _ => HorrorAudio.Creak()
        };
        _hauntingStreams[kind] = stream;
        return stream;
    }

    /// <summary>
    /// One-time setup guarded by _hauntingSound. Normal muffled cues pass a 1200 Hz low-pass into
    /// the room bus. Scare cues go muffled, then room with reverb, then the scare bus. The
    /// factories hand over the existing _roomReverb and _hauntingLowPass objects, so a cutoff
    /// change reaches both muffled paths.
    /// </summary>
    private void EnsureHauntingAudio()
    {
        if (_hauntingSound is not null) return;
        int muffledBus = EnsureAudioBus(HauntingMuffledBus);
        _hauntingLowPass = EnsureBusEffect<AudioEffectLowPassFilter>(muffledBus, () => new AudioEffectLowPassFilter { CutoffHz = 1_200 });
        AudioServer.SetBusSend(muffledBus, RoomAudioBus);
        int scareRoomBus = EnsureAudioBus(ScareRoomAudioBus);
        AudioServer.SetBusSend(scareRoomBus, ScareBus);
        EnsureBusEffect<AudioEffectReverb>(scareRoomBus, () => _roomReverb!);
        int scareMuffledBus = EnsureAudioBus(ScareMuffledAudioBus);
        AudioServer.SetBusSend(scareMuffledBus, ScareRoomAudioBus);
        EnsureBusEffect<AudioEffectLowPassFilter>(scareMuffledBus, () => _hauntingLowPass!);
        // Built-in attenuation is off because distance and occlusion loss are already in the
        // volume passed to PlayHauntingSound; polyphony 1 allows one cue at a time.
        _hauntingSound = new AudioStreamPlayer3D { MaxDistance = 46, MaxPolyphony = 1, PanningStrength = 1.5f, AttenuationFilterDb = 0,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled };
        AddChild(_hauntingSound);
    }

    private void PlayHauntingSound(AudioStream stream, SoundPropagation propagation, global::Godot.Vector3 position, float volume, float pitch, float offset = 0, bool scare = false)
    {
        EnsureHauntingAudio();
        // With one shared player, each new cue cuts off whatever haunting sound is still playing.
        _hauntingSound!.Stop();
        _hauntingSound.Stream = stream;
        _hauntingSound.Bus = scare
            ? propagation.IsMuffled ? ScareMuffledAudioBus : ScareRoomAudioBus
            : propagation.IsMuffled ? HauntingMuffledBus : RoomAudioBus;
        // The cutoff runs at 80% of the propagated value within 450 to 1650 Hz, e.g. 3000 becomes
        // 1650 and 400 becomes 450; the filter object is shared by both muffled buses.
        _hauntingLowPass!.CutoffHz = Mathf.Clamp(propagation.LowPassCutoffHz * 0.8f, 450, 1_650);
        _hauntingSound.VolumeDb = volume;
        _hauntingSound.PitchScale = pitch;
        _hauntingSound.Position = AcousticOrigin(propagation, position);
        _hauntingSound.Play(offset);
    }

    /// <summary>
    /// Picks the sound origin. A pursuit with a route follows the route, and a missing door falls
    /// back to the event position. Otherwise figures slide along the door, knocks sit 0.38 past it
    /// on the far side, and footsteps walk away from it.
    /// </summary>
    private Vector2 HauntingCuePosition(HouseState house, HauntingEventState haunting, DoorState? door, int beat, float cueTime)
    {
        if (haunting.Kind == HauntingKind.ThresholdPursuit
            && _thresholdPursuitRoute is ThresholdPursuitRoute route)
            return route.At(ThresholdPursuitRules.Progress(cueTime));
        if (door is null) return haunting.Position;
        if (haunting.Kind == HauntingKind.PassingFigure) return FigurePosition(haunting.Position, FigureDirection(door, haunting.Serial), cueTime / haunting.Duration);
        if (haunting.Kind == HauntingKind.Knocking) return door.Position + _hauntingFarSide * 0.38f;
        if (haunting.Kind == HauntingKind.DoorPressure)
            return door.Position + _hauntingFarSide * (beat is 2 or 3 ? 0.31f : 0.15f) + FigureDirection(door, door.Id + door.Floor) * 0.74f;
        if (haunting.Kind == HauntingKind.FalseFootsteps)
        {
            Vector2 direction = FigureDirection(door, haunting.Serial);
            // Footsteps step 0.24 further out and 0.14 sideways per beat, e.g. beat 3 lands 1.27
            // past the door and 0.42 along it.
            float distance = 0.55f + beat * 0.24f;
            Vector2 point = door.Position + _hauntingFarSide * distance + direction * (beat * 0.14f);
            // If a step lands inside a wall, it falls back to 0.55 past the door; if that also
            // lands in a wall, the event position is used.
            if (!HouseGeometry.IsInsideWall(house, haunting.Floor, point, 0.08f, false))
                return point;
            Vector2 fallback = door.Position + _hauntingFarSide * 0.55f;
            if (!HouseGeometry.IsInsideWall(house, haunting.Floor, fallback, 0.08f, false))
                return fallback;
        }
        return haunting.Position;
    }

    private static Vector2 DoorNormal(DoorState door) =>
        door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitY : Vector2.UnitX;

    /// <summary>
    /// Runs along the door's length, with the sign set by serial parity, e.g. serial 4 gives +along
    /// and serial 5 gives -along.
    /// </summary>
    private static Vector2 FigureDirection(DoorState door, int serial)
    {
        Vector2 along = door.Orientation == DoorOrientation.Horizontal ? Vector2.UnitX : Vector2.UnitY;
        return (serial & 1) == 0 ? along : -along;
    }

    /// <summary>
    /// SmoothRange over 0.15 to 0.9 is mapped to a signed offset; a 0 to 1 result spans 1.85 behind
    /// the anchor to 1.85 past it.
    /// </summary>
    private static Vector2 FigurePosition(Vector2 anchor, Vector2 direction, float progress) =>
        anchor + (direction * ((SmoothRange(progress, 0.15f, 0.9f) * 2 - 1) * 1.85f));

    /// <summary>
    /// Godot's Y is up, so plan X and Y become world X and Z, and the height is stacked on
    /// floor*FloorHeight.
    /// </summary>
    private static Vector3 SpatialPosition(Vector2 position, int floor, float height = 0f) =>
        new(position.X, floor * FloorHeight + height, position.Y);

    private void BuildLobbyReadyControls()
    {
        _readyButton = OnlineButton(_sessionPanel, "READY", new(40, 370), new(230, 41), ToggleLobbyReady);
        _readyButton.Hide();
        _assignHunterPicker = new OptionButton
        {
            Position = new(548, 370), Size = new(212, 41), FitToLongestItem = false
        };
        _assignHunterPicker.Hide();
        _assignHunterPicker.TooltipText = "Designate a hunter";
        StyleMenuButton(_assignHunterPicker);
        _assignHunterPicker.ItemSelected += selected =>
        {
            // Only the host acts, and only while the round is still waiting.
            if (!_isOnlineHost || _onlineCurrentSnapshot is not { Phase: RoundPhase.Waiting } state)
                return;
            // Item 0 is the placeholder, so selected - 1 indexes _eligibleHunters; picking the
            // placeholder gives -1 and sends a null player id.
            int index = (int)selected - 1;
            Guid? playerId = index >= 0 && index < _eligibleHunters.Count
                ? _eligibleHunters[index] : null;
            _onlineClient?.Send(new AssignStartingHunterMessage(state.RoundGeneration, playerId));
            _rosterPollTime = 0;
        };
        _sessionPanel.AddChild(_assignHunterPicker);
        _lobbyStartHint = OnlineText(_sessionPanel, string.Empty, new(40, 419), new(720, 26), 14);
        _lobbyStartHint.Hide();
    }

    private void PresentLobbyReadyControls(
        DedicatedGameClient session, GameState state, bool waiting)
    {
        // A roster from another round generation is ignored, so stale readiness never shows.
        OnlineRoster? roster = waiting && _waitingRoster?.RoundGeneration == state.RoundGeneration
            ? _waitingRoster
            : null;
        bool connected = session.Status == OnlineConnectionState.Connected;
        OnlinePlayer? self = roster?.Players.FirstOrDefault(player => player.Id == _localActorId);
        _readyButton.Visible = waiting && state.MatchMode != MatchMode.Tag;
        // Ready stays disabled unless connected and the local player appears in the roster with
        // CanReady.
        _readyButton.Disabled = !connected || self?.CanReady != true;
        _readyButton.Text = self?.Ready == true ? "READY ✓   ·   CANCEL" : "READY";
        bool showNomination = waiting && session.Ticket.Lobby.PlayerHunter && _isOnlineHost;
        _assignHunterPicker.Visible = showNomination;
        _assignHunterPicker.Disabled = !connected || roster is null;
        if (showNomination && roster is not null) RefreshHunterNomination(roster);
        _lobbyStartHint.Visible = waiting;
        // Command feedback takes priority over the roster's start blocker, which takes priority
        // over the generic hunter hint.
        _lobbyStartHint.Text = GameText(_roundCommandFeedback.Length == 0
            ? roster?.StartBlocker ?? StartingHunterHint()
            : _roundCommandFeedback);
    }

    private void RefreshHunterNomination(OnlineRoster roster)
    {
        OnlinePlayer[] eligible = roster.Players.Where(player => player.CanReady).ToArray();
        // Ids plus display names form a signature, so the picker is rebuilt only when eligibility
        // or names change, not on every refresh.
        string signature = string.Join('|', eligible.Select(player =>
            player.Id +
            DisplayPlayerName(player.Id, player.DisplayName)));
        if (signature != _nominationRoster)
        {
            _nominationRoster = signature;
            _eligibleHunters.Clear();
            _assignHunterPicker.Clear();
            _assignHunterPicker.AddItem("CHOOSE PLAYER HUNTER", -1);
            foreach (OnlinePlayer player in eligible)
            {
                _eligibleHunters.Add(player.Id);
                _assignHunterPicker.AddItem(DisplayPlayerName(player.Id, player.DisplayName), -1);
            }
        }
        if (_assignHunterPicker.ItemCount == 0) return;
        // Item index is the nominee's list position plus one; no nominee, or one no longer
        // eligible (IndexOf -1 + 1), selects the placeholder.
        int expected = roster.StartingHunterId is { } nominee
            ? _eligibleHunters.IndexOf(nominee) + 1 : 0;
        // The selection is not forced while the popup is open, so a choice in progress isn't
        // overwritten.
        if (_assignHunterPicker.Selected != expected && !_assignHunterPicker.GetPopup().Visible)
            _assignHunterPicker.Select(expected);
    }

    private static void BuildCaseClipAudioMix()
    {
        // If missing, the mix bus is inserted at index 1, right after Master, and named
        // CaseClipMixBus.
        int mix = AudioServer.GetBusIndex(CaseClipMixId);
        if (mix < 0)
        {
            AudioServer.AddBus(1);
            AudioServer.SetBusName(1, CaseClipMixBus);
            mix = 1;
        }
        AudioServer.SetBusSend(mix, "Master");
        foreach (StringName bus in CaseClipMixGroups)
        {
            int index = EnsureAudioBus(bus.ToString());
            // Group buses at or before the mix index are left unrouted.
            if (index > mix) AudioServer.SetBusSend(index, CaseClipMixId);
        }
    }

    /// <summary>
    /// Accepts only when the mix sits after Master and sends to it, and every group bus sits after
    /// the mix and sends straight to it. Any other bus past the mix must also not reach it through
    /// a chain of sends.
    /// </summary>
    private static bool CaseClipAudioSafe()
    {
        int mix = AudioServer.GetBusIndex(CaseClipMixId);
        if (mix <= 0 || CaseClipSendIndex(mix) != 0) return false;
        foreach (StringName group in CaseClipMixGroups)
        {
            int source = AudioServer.GetBusIndex(group);
            if (source <= mix || CaseClipSendIndex(source) != mix) return false;
        }
        for (int bus = mix + 1; bus < AudioServer.BusCount; bus++)
        {
            if (CaseClipGameSources.Contains(AudioServer.GetBusName(bus))) continue;
            // Follows sends toward lower indices, e.g. bus 6 to 4 to a mix at 2 fails; the walk
            // stops on a missing send or one that does not point lower.
            for (int index = bus; index > mix;)
            {
                int next = CaseClipSendIndex(index);
                if (next == mix) return false;
                if (next >= index || next < 0) break;
                index = next;
            }
        }
        return true;
    }

    /// <summary>
    /// Resolves the bus's send target name to an index, -1 when no bus has that name; the
    /// StringName is disposed after the lookup.
    /// </summary>
    private static int CaseClipSendIndex(int bus)
    {
        using StringName destination = AudioServer.GetBusSend(bus);
        return AudioServer.GetBusIndex(destination);
    }

    private bool StartCaseClipAudio()
    {
        if (!CaseClipAudioSafe()) return false;
        int sampleRate = (int)AudioServer.GetMixRate();
        // Mix rates outside 8 kHz to 192 kHz are refused before any effect is added.
        if (sampleRate is < 8_000 or > 192_000) return false;
        // Capture holds half a second of the mixed clip audio on the mix bus.
        _caseClipAudio = new AudioEffectCapture { BufferLength = 0.5f };
        AudioServer.AddBusEffect(AudioServer.GetBusIndex(CaseClipMixId), _caseClipAudio);
        _caseClipMixRate = sampleRate;
        // The discarded-frame count at start is stored with the mix rate.
        _caseClipDiscardedAudio = _caseClipAudio.GetDiscardedFrames();
        return true;
    }
}
