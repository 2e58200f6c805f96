/*
 * Runs the local player's sound for hunters, hiding-spot searches, mix presets, whisper ducking
 * and sparse score motifs. AttachHunterAudio gives each remote haunted actor an emitter. Each
 * frame, UpdateHunterAudio finds a path for the sound with RouteHunterSound, which checks
 * same-floor propagation first and then staircases when the floors are one apart, and smooths the
 * volume toward a target. PlayHunterCue picks the take, pitch and gain and schedules the next cue.
 * BuildAudioMixSettings creates the bus gains that ApplyAudioMixLevels and UpdateWhisperDucking
 * later adjust, so it must run before them. UpdateScoreMotif alternates house and hunter phrases
 * from samples generated on a background task.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using HorrorTag.Core;
using Vector2 = System.Numerics.Vector2;
using Vector3 = Godot.Vector3;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Only remote haunted actors get an emitter, and none is made on a headless display.
    /// Attenuation and doppler are turned off, so loudness comes only from the route loss that
    /// UpdateHunterAudio applies. The player starts at SilentDb, so the first audible frames fade
    /// in through the volume lerp.
    /// </summary>
    private void AttachHunterAudio(ActorState actor)
    {
        if (actor.Id == _localActorId || actor.Team != Team.Haunted ||
            DisplayServer.GetName() == "headless")
            return;
        AudioStreamPlayer3D player = new()
        {
            Name = "HunterTell",
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled,
            DopplerTracking = AudioStreamPlayer3D.DopplerTrackingEnum.Disabled,
            MaxDistance = 32f,
            PanningStrength = 0.9f,
            VolumeDb = SilentDb
        };
        AddChild(player);
        // Casting the hash to uint before the modulo keeps the seed non-negative, so it always
        // falls in 0..1020.
        int seed = (int)((uint)actor.Id.GetHashCode() % 1021u);
        _hunterCueEmitters.Add(actor.Id, new HunterCueEmitter(player, seed));
    }

    /// <summary>
    /// Does nothing when the actor has no emitter. The player is stopped and its stream cleared
    /// before QueueFree, so nothing sounds in the frame before the node is actually freed.
    /// </summary>
    private void RemoveHunterAudio(Guid actorId)
    {
        if (!_hunterCueEmitters.Remove(actorId, out HunterCueEmitter emitter))
            return;
        emitter.Player.Stop();
        emitter.Player.Stream = null;
        emitter.Player.QueueFree();
    }

    private void ClearHunterAudio()
    {
        // The keys are copied first because RemoveHunterAudio removes entries while the loop runs,
        // and a live key enumerator would be invalidated.
        foreach (Guid actorId in _hunterCueEmitters.Keys.ToArray())
            RemoveHunterAudio(actorId);
    }

    private void UpdateHunterAudio(ActorState listener, float delta)
    {
        // With no takes loaded nothing can play, so the emitters are left exactly as they are.
        if (_simulation == null || _hunterCueTakes.Length == 0)
            return;
        GameState state = _simulation.State;
        ulong now = Time.GetTicksMsec();
        // The speech duck is computed once and shared by every emitter this frame.
        float voiceDucking = HunterVoiceDucking(now);
        foreach ((Guid actorId, HunterCueEmitter emitter) in _hunterCueEmitters)
        {
            // Outside the hunting phase, once the listener is captured or escaped, or when the
            // hunter is gone or cannot act, the emitter is silenced and reset instead of routed.
            if (state.Phase != RoundPhase.Hunting ||
                listener.Condition is ActorCondition.Captured or ActorCondition.Escaped ||
                !state.Actors.TryGetValue(actorId, out ActorState? hunter) ||
                !hunter.CanAct)
            {
                if (emitter.Player.Playing)
                    emitter.Player.Stop();
                // The reset delays the first cue by 450 ms after play resumes. A NextRouteCheck of
                // 0 forces a fresh route on the next active frame, and zero urgency lets the
                // threshold crossings below fire again.
                emitter.NextCueAt = now + 450;
                emitter.NextRouteCheck = 0;
                emitter.Urgency = 0;
                continue;
            }
            HunterCueProfile profile = HunterCueProfile.For(hunter.HunterArchetype);
            Vector3 hunterOrigin = HunterCueOrigin(hunter, profile);
            // The route is recomputed at most every 100 ms. Between checks the stored route is
            // reused, while the player position still follows the hunter.
            if (now >= emitter.NextRouteCheck)
            {
                emitter.Route = RouteHunterSound(
                    listener,
                    hunter.Floor,
                    new Vector2(hunterOrigin.X, hunterOrigin.Z),
                    hunterOrigin,
                    profile.Range);
                emitter.NextRouteCheck = now + 100;
            }
            HunterSoundRoute route = emitter.Route;
            // When both are on the same floor and no door is involved, the sound sits on the
            // hunter itself. Otherwise it sits at the route's acoustic origin, such as the door
            // opening or the stair landing the sound arrives through.
            emitter.Player.Position = hunter.Floor == listener.Floor &&
                !route.ThroughDoor
                ? hunterOrigin
                : route.Position;
            Vector2 velocity = HunterPlanarVelocity(hunter);
            bool moving = HunterApproachRules.IsMoving(velocity);
            bool wraithCling = hunter.WraithCling != null;
            Vector2 toListener = listener.Position - hunter.Position;
            // Approach needs direct proximity, and stair routes and hidden listeners carry zero
            // proximity, so they never count as approaching.
            bool approaching = route.DirectProximity > 0 &&
                HunterApproachRules.IsApproaching(velocity, toListener);
            // With proximity 0.6, an approaching hunter gives 0.6 and a receding one gives 0.3. A
            // stationary or wraith-clinging hunter gives 0.
            float urgency = !wraithCling && moving
                ? route.DirectProximity * (approaching ? 1f : 0.5f)
                : 0;
            // Rising past 0.22 or 0.68 pulls the next cue to no later than 160 ms from now. For
            // example, going from 0.1 to 0.3 does this, while falling urgency never postpones a
            // cue.
            if ((urgency >= 0.22f && emitter.Urgency < 0.22f) ||
                (urgency >= 0.68f && emitter.Urgency < 0.68f))
                emitter.NextCueAt = Math.Min(emitter.NextCueAt, now + 160);
            emitter.Urgency = urgency;
            // Movement-only profiles go quiet while the hunter stands still, and a wraith cling
            // silences the cue entirely.
            bool movementOnly = wraithCling || (profile.MovementOnly && !moving);
            // Profile -10 dB, route loss 6 dB, speech duck 7 dB and urgency 0.5 give -10 - 6 - 7 +
            // 1 = -22 dB.
            float targetDb = profile.VolumeDb - route.LossDb -
                voiceDucking + urgency * 2f;
            // Adding the last cue's CueGainDb keeps that take's random gain through the smoothing,
            // instead of pulling it back to the bare target.
            float wantedDb = route.Audible && !movementOnly
                ? targetDb + emitter.CueGainDb
                : SilentDb;
            // The bus changes only on an audible route, so a fading tail stays on the bus it
            // started on.
            if (route.Audible)
                emitter.Player.Bus = route.Bus;
            // This is frame-rate independent exponential smoothing. At 60 fps the factor is 1 -
            // e^(-13/60), about 0.195 of the remaining gap per frame.
            emitter.Player.VolumeDb = Mathf.Lerp(
                emitter.Player.VolumeDb,
                wantedDb,
                1 - MathF.Exp(-delta * 13));
            // A new cue needs an audible route, a cue that is due and a finished previous take, so
            // takes never overlap on one emitter.
            if (route.Audible && !movementOnly && now >= emitter.NextCueAt &&
                !emitter.Player.Playing)
            {
                PlayHunterCue(
                    emitter,
                    hunter.HunterArchetype,
                    profile,
                    now,
                    targetDb,
                    urgency);
                // Only hiders get the caption, and only when the volume PlayHunterCue just set is
                // at least -33 dB. That is the same threshold it uses for PrioritizeDangerCue.
                if (listener.Team == Team.Hider &&
                    emitter.Player.VolumeDb >= -33f)
                    ShowRoutedDangerCaption(
                        approaching && urgency >= 0.22f
                            ? "Hunter approaching"
                            : "Hunter sound",
                        route,
                        listener,
                        hunter.Floor);
            }
        }
    }

    /// <summary>
    /// Plays an immediate telltale for the incident's hunter when the local
    /// listener can hear it, then leaves later pacing to the regular cue
    /// cadence. Hiding-spot searches are handled as their own sounds.
    /// </summary>
    private void PresentHunterTelltale(WorldIncident incident)
    {
        // Search and find incidents are handled as shelter sounds; a true result means they were
        // played or deliberately kept silent.
        if (PresentShelterInspection(incident))
            return;

        // Returns early while a take is still playing, so the telltale never cuts a cue off. It
        // also needs the hunter, the local listener and the emitter to exist during the hunting
        // phase.
        if (incident.SourceActorId is not { } hunterId ||
            _simulation?.State?.Phase != RoundPhase.Hunting ||
            _hunterCueTakes.Length == 0 ||
            !_hunterCueEmitters.TryGetValue(hunterId, out HunterCueEmitter? emitter) ||
            emitter.Player.Playing ||
            !_simulation.State.Actors.TryGetValue(hunterId, out ActorState? hunter) ||
            !_simulation.State.Actors.TryGetValue(
                _localActorId,
                out ActorState? listener))
            return;
        HunterCueProfile profile = HunterCueProfile.For(hunter.HunterArchetype);
        Vector3 origin = HunterCueOrigin(hunter, profile);
        // Three extra metres of range let the telltale carry slightly farther than the regular
        // cue.
        HunterSoundRoute route = RouteHunterSound(
            listener,
            hunter.Floor,
            new Vector2(origin.X, origin.Z),
            origin,
            profile.Range + 3);
        if (!route.Audible)
            return;

        ulong now = Time.GetTicksMsec();
        // Storing the route and pushing the next check 100 ms out keeps UpdateHunterAudio from
        // rerouting at once. Position and bus are set from the route even on the same floor.
        emitter.Route = route;
        emitter.NextRouteCheck = now + 100;
        emitter.Player.Position = route.Position;
        emitter.Player.Bus = route.Bus;
        // The telltale is 2 dB louder than a regular cue, and urgency 1 gives it chase pitch,
        // chase gain and the shortest follow-up interval.
        float targetDb = profile.VolumeDb + 2 - route.LossDb -
            HunterVoiceDucking(now);
        PlayHunterCue(emitter, hunter.HunterArchetype, profile, now, targetDb, 1);
    }

    /// <summary>
    /// Places the cue at the visible hunter's head; otherwise falls back to
    /// the rendered pose's feet raised by the profile height.
    /// </summary>
    private Vector3 HunterCueOrigin(ActorState actor, HunterCueProfile profile)
    {
        // Caretakers always use the pose fallback below; other hunters use their head only while the
        // rig is alive and visible.
        if (actor.HunterArchetype != HunterArchetype.Caretaker &&
            _hunterAnimationRigs.TryGetValue(actor.Id, out HunterAnimationRig? rig) &&
            GodotObject.IsInstanceValid(rig.Root) && rig.Root.IsVisibleInTree() &&
            rig.Head is { } head)
            return head.ToGlobal(new Vector3(0f, -0.025f, -0.078f));
        // Without a usable head, a wraith-clinging pose places the sound 0.32 below the feet
        // instead of at the profile height.
        ActorPose pose = GetActorRenderPose(actor);
        if (pose.WraithCling != null)
            return pose.Feet - Vector3.Up * 0.32f;
        return pose.Feet + Vector3.Up * profile.Height;
    }


    /// <summary>
    /// Returns false for incidents that are not searches and for searches with no matching spot, so
    /// the caller falls through to the hunter telltale. Every other path returns true, including
    /// headless, missing listener and inaudible cases.
    /// </summary>
    private bool PresentShelterInspection(WorldIncident incident)
    {
        if (!incident.Detail.StartsWith("Searched ", StringComparison.Ordinal) &&
            !incident.Detail.StartsWith("Found ", StringComparison.Ordinal))
            return false;
        if (DisplayServer.GetName() == "headless" || _simulation == null ||
            !_simulation.State.Actors.TryGetValue(_localActorId, out ActorState? listener))
            return true;
        int floor = ResolveIncidentFloor(incident, listener);
        // A spot matches when it is on the incident's floor and within 0.1 m of the incident
        // (squared distance below 0.01); the first match wins.
        HideSpotState? spot = _simulation.State.House.HideSpots.Values
            .FirstOrDefault(candidate => candidate.Floor == floor &&
                Vector2.DistanceSquared(
                    candidate.InteractionPosition,
                    incident.Position) < 0.01f);
        if (spot == null)
            return false;
        // Under spots sound near the floor; the other kinds sound at about chest height.
        float height = spot.Kind == HideSpotKind.Under
            ? 0.25f
            : 1.15f;
        Vector3 source = ToWorldPoint(
            spot.InteractionPosition,
            floor * FloorHeight + height);
        HunterSoundRoute route = RouteHunterSound(
            listener,
            floor,
            spot.InteractionPosition,
            source,
            11f);
        if (!route.Audible)
            return true;
        // Each stream is generated on first use and cached in its field for later searches.
        AudioStream stream = spot.Kind switch
        {
            HideSpotKind.Under => _shelterScratchStream ??= HorrorAudio.ShelterScratch(),
            HideSpotKind.Behind => _inspectionStrain ??= HorrorAudio.WoodStrain(),
            _ => _inspectionCatch ??= HorrorAudio.LatchRattle()
        };
        // Pitch steps through five values by tick, from 0.88 to 1.06. Tick 7 gives 7 % 5 = 2,
        // which is 0.88 + 0.09 = 0.97.
        float pitch = 0.88f +
            incident.Tick % 5 *
            0.045f;
        PlaySpatialContactSound(
            stream,
            route.Position,
            route.Bus,
            -8f - route.LossDb,
            pitch);
        return true;
    }

    private void PlayHunterCue(
        HunterCueEmitter emitter,
        HunterArchetype archetype,
        HunterCueProfile profile,
        ulong now,
        float volume,
        float urgency)
    {
        // The variation counter wraps at 1080 and drives take choice, pitch, gain and interval
        // together.
        int variation = emitter.Variation;
        emitter.Variation = (variation + 1) % 1080;
        // Mourners use their own take list. Other archetypes index a flat array one row per
        // archetype, for example archetype 2 with variation 9 uses index 2 * HunterCueVariants + 9
        // % HunterCueVariants.
        emitter.Player.Stream = archetype == HunterArchetype.Mourner
            ? _mournerCueTakes[variation % HunterCueVariants]
            : _hunterCueTakes[(int)archetype * HunterCueVariants + variation %
                HunterCueVariants];

        // The pitch offset (variation % 5 - 2) * 0.027 spans -0.054 to +0.054, and urgency adds
        // the profile's chase change on top.
        emitter.Player.PitchScale = profile.Pitch +
            (variation % 5 - 2) * 0.027f +
            urgency * profile.ChasePitchChange;
        // The gain offset (variation % 7 - 3) * 0.32 spans -0.96 to +0.96 dB. UpdateHunterAudio
        // keeps adding it to its smoothed target.
        emitter.CueGainDb = urgency * profile.ChaseGainDb +
            (variation % 7 - 3) * 0.32f;
        emitter.Player.VolumeDb = volume + emitter.CueGainDb;
        emitter.Player.Play();
        // Cues at or above -33 dB claim danger priority through PrioritizeDangerCue(820).
        if (emitter.Player.VolumeDb >= -33f)
            PrioritizeDangerCue(820);
        // The base interval blends from the rest interval to the chase interval by urgency, and
        // the spread shrinks from 2840 ms to 960 ms. At urgency 0 with variation 10, 4790 % 2840 =
        // 1950, so the next cue comes RestInterval + 1950 ms later.
        int restingInterval = (int)Mathf.Lerp(
            profile.RestInterval,
            profile.ChaseInterval,
            urgency);
        int intervalRange = (int)Mathf.Lerp(
            2840f,
            960f,
            urgency);
        emitter.NextCueAt = now + (ulong)(restingInterval +
            variation * 479 % intervalRange);
    }

    /// <summary>
    /// Hunter cues step down while ordinary remote speech is audible. A short
    /// hold keeps normal phrase pauses from producing an audible duck pulse.
    /// </summary>
    private float HunterVoiceDucking(ulong now)
    {
        // The duck is all-or-nothing, 7 dB or 0. It applies while any non-whisper remote voice had
        // an audible packet within 0.23 s and plays above -45 dB. LastAudiblePacket is in seconds,
        // which is why now is divided by 1000. The gradual change comes from UpdateHunterAudio's
        // volume smoothing.
        if (_voicePlaybackVolume <= 0 || !_remoteVoices.Values.Any(voice =>
            !voice.LastAudiblePacketWasWhisper &&
            now / 1000.0 - voice.LastAudiblePacket < 0.23 &&
            voice.Player.VolumeDb > -45f))
            return 0f;
        return 7f;
    }

    /// <summary>
    /// The null-forgiving access relies on callers having checked _simulation, as all three callers
    /// in this class do.
    /// </summary>
    private HunterSoundRoute RouteHunterSound(ActorState listener,
        int floor,
        Vector2 point,
        Vector3 source,
        float range)
    {
        return RouteHunterSound(
            _simulation!.State.House,
            listener,
            floor,
            point,
            source,
            range);
    }

    [SuppressMessage(
        "Blocker Code Smell",
        "S3776:Refactor this method to reduce its Cognitive Complexity from 29 to the 15 allowed.",
        Justification = "Sound propagation deliberately checks every same-floor opening before any alternate-floor contribution.")]
    private static HunterSoundRoute RouteHunterSound(
        HouseState house,
        ActorState listener,
        int floor,
        Vector2 point,
        Vector3 source,
        float range)
    {
        // The first pass is direct propagation through the house from the hunter's point to the
        // listener.
        SoundPropagation propagation = AcousticRules.Propagation(
            house,
            listener.Floor,
            listener.Position,
            floor,
            point,
            range);
        // A hidden listener adds 4.5 dB of loss. An unmuffled sound is then sent to the door bus,
        // and direct proximity is zeroed, so hidden listeners never raise hunter urgency.
        float hidingLoss = listener.HiddenSpotId != null ? 4.5f : 0;
        string bus = hidingLoss > 0 && !propagation.IsMuffled
            ? HunterDoorBus
            : AcousticBus(propagation);
        HunterSoundRoute route = new(
            propagation.IsAudible,
            AcousticOrigin(propagation, source),
            bus,
            propagation.TotalLossDb + hidingLoss,
            hidingLoss == 0 ? HunterApproachRules.DirectProximity(propagation) : 0);
        // Same-floor sounds and sounds two or more floors apart keep the direct result; staircases
        // are tried only when the floors are exactly one apart.
        if (propagation.FloorSeparation != 1)
            return route;
        // The stair path length is hunter to landing, plus landing to listener, plus FloorHeight.
        // A staircase is skipped when either leg exceeds 6.5, the total reaches the range, or
        // either leg is muffled.
        foreach (StaircaseState stairs in house.Staircases.Values)
        {
            if (!stairs.Connects(floor) || !stairs.Connects(listener.Floor))
                continue;
            Vector2 hunterLanding = StairSoundLanding(stairs, floor);
            Vector2 listenerLanding = StairSoundLanding(stairs, listener.Floor);
            float hunterLocalDistance = Vector2.Distance(point, hunterLanding);
            float listenerLocalDistance = Vector2.Distance(
                listener.Position,
                listenerLanding);
            float distance = hunterLocalDistance + listenerLocalDistance + FloorHeight;
            if (hunterLocalDistance > 6.5f ||
                listenerLocalDistance > 6.5f || distance >= range)
                continue;
            SoundPropagation hunterLocal = AcousticRules.Propagation(
                house,
                floor,
                point,
                floor,
                hunterLanding,
                range);
            SoundPropagation listenerLocal = AcousticRules.Propagation(
                house,
                listener.Floor,
                listenerLanding,
                listener.Floor,
                listener.Position,
                range);
            if (hunterLocal.IsMuffled || listenerLocal.IsMuffled)
                continue;
            // With range 20 and distance 10, the loss is 26 * 10 / 20 + 4 = 17 dB, plus 4.5 if
            // hidden. The stair path replaces the route when the direct path is inaudible or
            // lossier, so the lowest-loss staircase wins. It sounds 0.8 above the listener's
            // landing with zero proximity.
            float stairLoss = 26f * distance / range +
                4f + hidingLoss;
            if (!route.Audible || stairLoss < route.LossDb)
                route = new HunterSoundRoute(
                    true,
                    ToWorldPoint(listenerLanding, listener.Floor * FloorHeight + 0.8f),
                    StairEffectsBus,
                    stairLoss,
                    0);
        }
        return route;
    }

    private static Vector2 StairSoundLanding(StaircaseState stairs, int floor)
    {
        return stairs.Landing(floor, 2.7f);
    }

    /// <summary>
    /// The planar Y coordinate becomes world Z, and height becomes world Y.
    /// </summary>
    private static Vector3 ToWorldPoint(Vector2 point, float height)
    {
        return new Vector3(point.X, height, point.Y);
    }

    /// <summary>
    /// Makes sure an amplify effect exists on the ambience, music and scare buses, then builds the
    /// preset picker. Item ids are the enum values, so positions and ids can differ.
    /// </summary>
    private void BuildAudioMixSettings(ConfigFile settings)
    {
        _ambienceMixGain = EnsureBusEffect<AudioEffectAmplify>(
            AudioServer.GetBusIndex(AmbienceBus),
            () => new AudioEffectAmplify());
        _musicMixGain = EnsureBusEffect<AudioEffectAmplify>(
            AudioServer.GetBusIndex(MusicBus),
            () => new AudioEffectAmplify());
        _scareMixGain = EnsureBusEffect<AudioEffectAmplify>(
            AudioServer.GetBusIndex(ScareBus),
            () => new AudioEffectAmplify());
        OptionButton chooser = new()
        {
            Name = "AudioMixPreset",
            TooltipText = "Audio mix preset",
            Position = new global::Godot.Vector2(273, 114),
            Size = new global::Godot.Vector2(222, 34),
            FitToLongestItem = false
        };
        StyleMenuButton(chooser);
        _settingsPanel.AddChild(chooser);
        foreach ((AudioMixPreset preset, string noun, string tooltip) in
            AudioMixOptions)
        {
            chooser.AddItem(noun, (int)preset);
            chooser.SetItemTooltip(chooser.ItemCount - 1, tooltip);
        }
        Variant savedPreset = settings.GetValue(
            "audio", AudioMixPresetKey, AudioMixPreset.Headphones.ToString());
        // Enum.TryParse also accepts numeric strings, so IsDefined rejects out-of-range numbers. A
        // non-string, unparsable or undefined value falls back to Headphones.
        AudioMixPreset selectedPreset = savedPreset.VariantType == Variant.Type.String &&
            Enum.TryParse(savedPreset.AsString(), out AudioMixPreset parsed) &&
            Enum.IsDefined(parsed) ? parsed : AudioMixPreset.Headphones;
        // The saved id is converted to an index, because Select takes positions rather than ids.
        chooser.Select(chooser.GetItemIndex((int)selectedPreset));
        // The closure is registered so a language change retranslates every item, and it is run
        // once at once through [^1]. The selected item's text becomes the "setting · choice"
        // label.
        _refreshSettingsText.Add(() =>
        {
            chooser.TooltipText = GameText("Audio mix preset");
            // Clamping covers Selected being -1 when nothing is chosen.
            int selected = Math.Clamp(
                chooser.Selected,
                0,
                AudioMixOptions.Length - 1);
            for (int index = 0; index < AudioMixOptions.Length; index++)
            {
                chooser.SetItemText(
                    index,
                    GameText(AudioMixOptions[index].Noun));
                chooser.SetItemTooltip(index, GameText(AudioMixOptions[index].Detail));
            }
            chooser.SetItemText(chooser.Selected, MenuButtonLabel(
                GameText("Audio mix preset"),
                chooser.GetItemText(selected)));
        });
        _refreshSettingsText[^1]();
        // The preset is applied before the handler is attached, so the initial selection does not
        // go through OnAudioMixPresetSelected.
        ApplyAudioMixPreset(selectedPreset);
        chooser.ItemSelected += index =>
            OnAudioMixPresetSelected(chooser, index);
    }

    /// <summary>
    /// The closed picker shows its setting and the current choice, e.g. "Audio mix preset · Headphones".
    /// </summary>
    private static string MenuButtonLabel(string setting, string choice) => $"{setting} · {choice}";

    private void ApplyAudioMixPreset(AudioMixPreset preset)
    {
        _audioMixPreset = preset;
        // Speaker listening widens the already stereo buses; headphones do not
        // receive an artificial enhancement. The limiter supports intentionally
        // small volumes without letting a locator or threat become a jump.
        bool speakers = preset == AudioMixPreset.Speakers;
        // Speakers turn stereo widening on for the effects and voice buses, and reduced dynamic
        // range turns the compressor on for effects. Every other preset switches both off.
        // SetMixEffect toggles an existing effect rather than stacking copies.
        SetMixEffect(
            EffectsBus,
            speakers,
            CreateSpeakerWidth);
        SetMixEffect(
            VoiceBus,
            speakers,
            CreateSpeakerWidth);
        SetMixEffect(
            EffectsBus,
            preset == AudioMixPreset.ReducedDynamicRange,
            () => new AudioEffectCompressor
            {
                Threshold = -16,
                Ratio = 3.2f,
                AttackUs = 1250,
                ReleaseMs = 125,
                Mix = 0.88f
            });
        static AudioEffectStereoEnhance CreateSpeakerWidth() => new AudioEffectStereoEnhance
        {
            PanPullout = 0.74f,
            TimePulloutMs = 0,
            Surround = 0
        };

        ApplyAudioMixLevels();
    }

    /// <summary>
    /// Enables or disables the first effect of type T on the bus. A new effect is appended only
    /// when none exists and it is wanted, so disabling an absent effect adds nothing. Matching is
    /// by type alone, so an existing effect keeps its own settings.
    /// </summary>
    private static void SetMixEffect<T>(
        string name,
        bool enabled,
        Func<T> create)
        where T : AudioEffect
    {
        int bus = AudioServer.GetBusIndex(name);
        int count = AudioServer.GetBusEffectCount(bus);
        for (int index = 0; index < count; index++)
        {
            if (AudioServer.GetBusEffect(bus, index) is not T)
                continue;
            AudioServer.SetBusEffectEnabled(bus, index, enabled);
            return;
        }
        if (enabled)
            AudioServer.AddBusEffect(bus, create(), -1);
    }

    /// <summary>
    /// Background noncritical layers step back while survivor speech is
    /// present; the scare bus keeps only the preset's level.
    /// </summary>
    private void ApplyAudioMixLevels()
    {
        (float ambienceDb, float musicDb) = _audioMixPreset switch
        {
            AudioMixPreset.Speakers => (-2f, -2.5f),
            AudioMixPreset.ReducedDynamicRange => (-4f, -4.5f),
            _ => (0f, 0f)
        };
        float scareDb = _audioMixPreset switch
        {
            AudioMixPreset.Speakers => -1f,
            AudioMixPreset.ReducedDynamicRange => -4f,
            _ => 0f
        };
        // _whisperMix runs from 0 to 1 and adds up to 5 dB of cut to ambience and 8 dB to music.
        // Speakers at half mix give ambience -4.5 dB and music -6.5 dB; scare stays unaffected.
        _ambienceMixGain.VolumeDb = ambienceDb - 5f * _whisperMix;
        _musicMixGain.VolumeDb = musicDb - 8f * _whisperMix;
        _scareMixGain.VolumeDb = scareDb;
    }

    private void UpdateWhisperDucking(float delta)
    {
        // Does nothing until BuildAudioMixSettings has created the bus gains.
        if (_ambienceMixGain == null)
            return;
        double recent = Time.GetTicksMsec() / 1000.0 - WhisperHoldSeconds;
        bool present = IsSurvivorSpeechAudible() || (_voicePlaybackVolume > 0 &&
            !_muteAllVoices &&
            _remoteVoices.Values.Any(voice => voice.LastAudiblePacketWasWhisper &&
            voice.LastAudiblePacket >= recent &&
            voice.Player.VolumeDb > -45f));
        float target = present ? 1 : 0;
        // The duck attacks fast and recovers slowly. At 60 fps the attack moves about 0.41 of the
        // gap per frame and the release about 0.077.
        float rate = present ? 32f : 4.8f;
        float next = Mathf.Lerp(
            _whisperMix,
            target,
            1 - MathF.Exp(-rate * delta));
        // Snapping to the target lets the value settle exactly, so ApplyAudioMixLevels stops
        // running every frame once the mix is steady.
        if (MathF.Abs(next - target) < 0.001f)
            next = target;
        if (next == _whisperMix)
            return;
        _whisperMix = next;
        ApplyAudioMixLevels();
    }

    /// <summary>
    /// Creates the music-bus player silent and starts sample generation on the thread pool.
    /// UpdateScoreMotif reads Result only after IsCompletedSuccessfully, so it never blocks; a
    /// faulted task leaves the motifs unplayed.
    /// </summary>
    private void BuildScoreMotifPlayer()
    {
        _scoreMotifPlayer = new AudioStreamPlayer
        {
            Name = "ScoreMotifs",
            Bus = MusicBus,
            VolumeDb = SilentDb
        };
        AddChild(_scoreMotifPlayer);
        // Generating every motif is a noticeable stall, so the samples are
        // built on a background task; streams are created only when a
        // phrase first plays.
        _scoreMotifSamples = Task.Run(() => new ScoreMotifSamples(
            Enum.GetValues<HouseStyle>()
                .ToDictionary(style => style, ScoreMotifs.Location),
            Enum.GetValues<HunterArchetype>()
                .ToDictionary(hunter => hunter, ScoreMotifs.Hunter)));
    }

    /// <summary>
    /// The score motif is deliberately sparse: long quiet gaps, alternating
    /// the house style's phrase with the round's hunter phrase when one is
    /// chosen. Menus, danger, hiding and chases silence it.
    /// </summary>
    private void UpdateScoreMotif(
        GameState state,
        ActorState listener,
        float chase,
        float cuePressure,
        bool finalAct,
        float delta)
    {
        if (_scoreMotifPlayer == null)
            return;
        (Guid listenerId, int generation, HouseStyle style) round =
            (listener.Id, state.RoundGeneration, state.House.Style);
        // A new listener, round generation or house style silences the motif and picks the round's
        // hunter. It restarts the opening quiet and plays the location phrase first.
        if (_scoreMotifRound != round)
        {
            SilenceScoreMotif();
            _scoreMotifRound = round;
            _scoreMotifHunter = SelectScoreMotifHunter(state);
            _scoreMotifWait = MotifOpeningQuietSeconds;
            _nextScoreMotifIsHunter = false;
        }
        bool blocked =
            _musicVolume <= 0 ||
            _menu.Visible || _sessionPanel.Visible ||
            RitualIntroActive || finalAct || _jumpscareTimer > 0 ||
            Time.GetTicksMsec() < _dangerScoreUntil || _simulation?.Config.RitualTutorial == true ||
            !listener.CanAct || listener.HiddenSpotId != null || listener.IsHoldingBreath ||
            chase >= 0.12f || cuePressure >= 0.05f;
        // Any blocking condition silences the motif, which also holds the wait at no less than the
        // recovery time.
        if (blocked)
        {
            SilenceScoreMotif();
            return;
        }
        // The wait is not counted down during playback, so the gap between phrases is measured
        // from the end of a phrase.
        if (_scoreMotifPlayer.Playing)
            return;
        _scoreMotifWait -= delta;
        // The countdown runs before the samples check, so the opening quiet can elapse while the
        // samples are still being generated.
        if (_scoreMotifWait > 0 ||
            _scoreMotifSamples is not { IsCompletedSuccessfully: true, Result: var samples })
            return;
        if (_nextScoreMotifIsHunter && _scoreMotifHunter is { } hunter)
        {
            // The stream is built the first time the hunter's phrase plays and then cached, and
            // the raw samples are removed from the shared dictionary.
            if (!_hunterScoreMotifs.TryGetValue(hunter, out AudioStreamWav? stream))
            {
                _hunterScoreMotifs[hunter] = stream =
                    ScoreMotifs.CreateStream(samples.Hunters[hunter]);
                samples.Hunters.Remove(hunter);
            }
            _scoreMotifPlayer.Stream = stream;
            _scoreMotifPlayer.VolumeDb = -21.5f;
            _nextScoreMotifIsHunter = false;
        }
        else
        {
            HouseStyle locationStyle = state.House.Style;
            if (!_locationScoreMotifs.TryGetValue(locationStyle, out AudioStreamWav? stream))
            {
                _locationScoreMotifs[locationStyle] = stream =
                    ScoreMotifs.CreateStream(samples.Locations[locationStyle]);
                samples.Locations.Remove(locationStyle);
            }
            _scoreMotifPlayer.Stream = stream;
            _scoreMotifPlayer.VolumeDb = -19f;
            // After a location phrase, the hunter phrase comes next only when a hunter motif was
            // selected.
            _nextScoreMotifIsHunter = _scoreMotifHunter != null;
        }
        _scoreMotifWait = MotifSpaceBetweenPhrases;
        _scoreMotifPlayer.Play();
    }

    private static HunterArchetype? SelectScoreMotifHunter(GameState state)
    {
        // A case map always uses its own hunter's motif. Outside a case the
        // round's hunters decide.
        if (state.ObservatoryCase != null)
            return CaseMapRules.Hunter(state.House.Style);
        // Take(2) is enough to tell one distinct kind from several. With no haunted actors the
        // array is empty and no hunter motif is chosen.
        HunterArchetype[] archetypes = state.Actors.Values
            .Where(actor => actor.Team == Team.Haunted)
            .Select(actor => actor.HunterArchetype)
            .Distinct()
            .Take(2)
            .ToArray();
        // A single hunter kind gets its own motif; several different hunters
        // leave only the house's music.
        return archetypes.Length == 1 ? archetypes[0] : null;
    }

    /// <summary>
    /// A motif that is cut off early waits at least a few seconds before
    /// another phrase may start, so it does not drop out and return at once.
    /// </summary>
    private void SilenceScoreMotif()
    {
        // The longer of the remaining wait and the recovery time is kept, and the player stops
        // only if it is actually playing.
        _scoreMotifWait = MathF.Max(_scoreMotifWait, MotifQuietRecoverySeconds);
        if (_scoreMotifPlayer is not { Playing: true })
            return;
        _scoreMotifPlayer.VolumeDb = SilentDb;
        _scoreMotifPlayer.Stop();
    }

    /// <summary>
    /// Frees the player immediately rather than queueing it, drops the samples task reference, and
    /// disposes every cached motif stream before clearing the caches.
    /// </summary>
    private void DisposeScoreMotif()
    {
        if (_scoreMotifPlayer is not { } player)
            return;
        player.Stop();
        player.Stream = null;
        player.Free();
        _scoreMotifPlayer = null;
        _scoreMotifSamples = null;
        foreach (AudioStreamWav stream in _locationScoreMotifs.Values)
            stream.Dispose();
        foreach (AudioStreamWav stream in _hunterScoreMotifs.Values)
            stream.Dispose();
        _locationScoreMotifs.Clear();
        _hunterScoreMotifs.Clear();
    }
}
