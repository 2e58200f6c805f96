/*
 * Builds the game's procedural and recorded audio: a synthesized rail-arrival noise clip, recorded
 * attack and door foley (attack takes are re-timed and panned to a hit), an adaptive four-stem
 * music score, and positioned footsteps for other actors. Footsteps flow from
 * RefreshSpatialFootstepRoster, which picks the actors to track, through UpdateSpatialFootsteps,
 * which creates or advances one two-voice emitter per actor. UpdateSpatialFootstepEmitter decides
 * when a step fires, and PlaySpatialFootstep or PlayHunterStep route it through sound propagation.
 * The score shares _scoreGain, _scoreStream and _scorePlayer between the build, update, fade and
 * dispose methods, and SetScoreGain needs _scoreStream to exist.
 */
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    /// <summary>
    /// Renders 5.02 s of mono 16-bit audio at 16 kHz, about 80 thousand frames at two bytes each.
    /// The fixed seed makes every call produce identical bytes.
    /// </summary>
    private static AudioStreamWav CreateRailArrivalAudio()
    {
        const ushort rate = 16000;
        const float seconds = 5.02f;
        var frames = (int)(seconds * rate);
        var data = new byte[frames * 2];
        // Local deterministic white-noise source. It stays low while the chaser is only a hidden rail-signal
        // distance away, then swells into the blackout frame and promptly releases into silence.
        uint seed = 0x7BA4_119C;
        float darkNoise = 0, brightNoise = 0;
        for (var i = 0; i < frames; i++)
        {
            float t = i / (float)rate;
            // Standard 13/17/5 xorshift32 step; a nonzero seed never reaches zero, so the noise
            // never stalls.
            seed ^= seed << 13;
            seed ^= seed >> 17;
            seed ^= seed << 5;
            // Maps the low 16 bits linearly onto -1..1: 0 gives -1 and 65535 gives exactly +1.
            float noise = ((seed & 0xFFFF) / 32767.5f) - 1f;
            // Two one-pole low-pass filters over the same noise; the small 0.043 coefficient gives
            // a dark, muffled layer and 0.29 a brighter one.
            darkNoise += (noise - darkNoise) * 0.043f;
            brightNoise += (noise - brightNoise) * 0.29f;
            // Envelope that rises between 2.36 and 3.50 s and falls between 3.74 and 4.65 s, so it
            // is near full only around 3.5–3.74 s.
            float layerSwell = Mathf.SmoothStep(2.36f, 3.50f, t) * (1f - Mathf.SmoothStep(3.74f, 4.65f, t));
            // Rumble fades in over the first 0.54 s and out between 3.56 and 4.58 s.
            float rumble = Mathf.SmoothStep(0f, 0.54f, t) * (1f - Mathf.SmoothStep(3.56f, 4.58f, t));
            float energy = Mathf.Clamp(1f - t / 4.6f, 0f, 1f);
            // Raised cosine to the fifth power gives narrow throbs; phase 9t − 0.72t² means the
            // rate slows from 9 Hz at 0 s to about 2.4 Hz at 4.6 s.
            float pulse = MathF.Pow(0.5f + 0.5f * Mathf.Cos(MathF.Tau * (9f * t - 0.72f * t * t)), 5f);
            // Sine tone whose frequency falls as 57 − 5.6t Hz, about 31 Hz by 4.6 s, faded by the
            // linear energy ramp.
            float darkLayer = (0.055f + pulse * 0.14f) * darkNoise
                       + energy * 0.086f * Mathf.Sin(MathF.Tau * (57f * t - 2.8f * t * t));
            // Higher chirp falling as 273 − 26t Hz, about 143 Hz at the end.
            float brightLayer = brightNoise * 0.088f + 0.027f * Mathf.Sin(MathF.Tau * (273f * t - 13f * t * t));
            // Late noise bed that rises 3.95–4.16 s and releases 4.27–5.02 s, so the clip ends in
            // silence.
            float finalBed = Mathf.SmoothStep(3.95f, seconds - 0.86f, t) * (1f - Mathf.SmoothStep(seconds - 0.75f, seconds, t));
            // Overall 2.15× gain; the clamp below bounds any overshoot before conversion to
            // 16-bit.
            float signal = (darkLayer * rumble + brightLayer * layerSwell + brightNoise * 0.14f * finalBed) * 2.15f;
            var sample = (short)(Mathf.Clamp(signal, -1f, 1f) * 32767f);
            // Little-endian: low byte first, then high byte.
            data[i * 2] = (byte)sample;
            data[i * 2 + 1] = (byte)(sample >> 8);
        }

        return new AudioStreamWav {
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            MixRate = rate,
            Data = data
        };
    }

    /// <summary>
    /// Each file holds three takes per enum value, so a take sits at value × 3 + variant.
    /// </summary>
    private void LoadRecordedFoley()
    {
        _hunterAttackTakes = LoadPcmTakes("res://assets/audio/cc0/hunter_attacks.wav", System.Enum.GetValues<HunterArchetype>().Length * 3, 1000);
        _doorContactTakes = LoadPcmTakes("res://assets/audio/cc0/door_contacts.wav", System.Enum.GetValues<DoorFoley>().Length * 3, 800);
    }

    /// <summary>
    /// Empty array means nothing was loaded, giving null. For example, archetype 2 with variant 1
    /// reads take 7.
    /// </summary>
    private AudioStreamWav? RecordedAttack(HunterArchetype archetype, int variant) =>
        _hunterAttackTakes.Length == 0 ? null : _hunterAttackTakes[(byte)archetype * 3 + variant];

    /// <summary>
    /// The variation wraps into 0..2, so variation 5 selects take kind × 3 + 2.
    /// </summary>
    private AudioStreamWav? RecordedDoorContact(DoorFoley kind, int variation) =>
        _doorContactTakes.Length == 0 ? null : _doorContactTakes[(int)kind * 3 + variation % 3];

    /// <summary>
    /// Converts a mono 16-bit take into a stereo clip shifted so its recorded peak lands at
    /// `impact` seconds and leaning toward `side`. For example, impact 0.1 s later than
    /// RecordedAttackImpact on a 44100 Hz take gives offset 4410: that many silent frames are
    /// prepended. A negative offset drops the leading source samples instead.
    /// </summary>
    private static AudioStreamWav AlignRecordedAttack(AudioStreamWav take, float impact, float side)
    {
        var source = take.Data;
        // Each recorded take peaks RecordedAttackImpact after its content start. Aligning that peak to the
        // present attack impact makes the internally ticking simulation and actual dog/cat contact coincide.
        var offset = (int)MathF.Round((impact - RecordedAttackImpact) * take.MixRate);
        // Four bytes per stereo frame; output frames equal source samples plus offset.
        var aligned = new byte[(source.Length / 2 + offset) * 4];
        // Skipping the first -offset samples keeps every write index at zero or above when the
        // offset is negative.
        var start = Mathf.Max(0, -offset);
        for (var sample = start; sample < source.Length / 2; sample++)
        {
            var value = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(source.AsSpan(sample * 2, 2));
            var t = sample / (float)take.MixRate;
            // Lean of up to 30% of the clamped side, scaled by 1 − SmoothRange over 0.1–0.49 s of
            // the source timeline, so only the early part of the take carries it.
            var positionedLift = Mathf.Clamp(side, -1, 1) * 0.30f * (1 - SmoothRange(t, 0.1f, 0.49f));
            // 12 ms fade-in from the first copied sample keeps a cut-off start from clicking.
            var fade = Mathf.Clamp((sample - start) / (take.MixRate * 0.012f), 0, 1);
            // Positive lift quiets the left channel and negative lift the right. For example, side
            // 1 early gives lift 0.3: left ×0.7, right ×1.
            var left = (short)(value * fade * (1 - MathF.Max(0, positionedLift)));
            var right = (short)(value * fade * (1 + MathF.Min(0, positionedLift)));
            var target = (sample + offset) * 4;
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(aligned.AsSpan(target, 2), left);
            System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(aligned.AsSpan(target + 2, 2), right);
        }
        return new AudioStreamWav
        {
            Data = aligned,
            MixRate = take.MixRate,
            Format = AudioStreamWav.FormatEnum.Format16Bits,
            Stereo = true
        };
    }

    /// <summary>
    /// Plays one recorded attack per hunter per simulation tick, gated by a headless display,
    /// missing takes, or unknown actors. _audibleAttackTicks defaults to -1 so a hunter's first
    /// attack is never treated as a repeat.
    /// </summary>
    private void PresentNearbyAttack(WorldIncident incident)
    {
        // `DisplayServer` is unavailable outside the scene-tree/headless smoke, where this audible foley has
        // no listener to present it to.
        if (DisplayServer.GetName() == "headless" || _hunterAttackTakes.Length == 0 ||
            incident.SourceActorId is not { } actorId || _simulation is not { } simulation ||
            !simulation.State.Actors.TryGetValue(_localActorId, out var listener) ||
            !simulation.State.Actors.TryGetValue(actorId, out var hunter) ||
            _audibleAttackTicks.GetValueOrDefault(actorId, -1) == incident.Tick) return;
        var floor = incident.Floor ?? hunter.Floor;
        // Lifts the sound 0.85 m above the floor's base height.
        var attackPoint = ToWorldPoint(incident.Position, floor * FloorHeight + 0.85f);
        // The existing shared route covers a close door-gap transmission, open access and sealed room-wall fallback.
        var route = RouteHunterSound(listener, floor, new System.Numerics.Vector2(attackPoint.X, attackPoint.Z), attackPoint, 18f);
        if (!route.Audible) return;
        // The tick is recorded only once the attack is audible, so an unheard attempt does not
        // block a later one in the same tick.
        _audibleAttackTicks[actorId] = incident.Tick;
        var archetype = incident.SourceHunterArchetype ?? hunter.HunterArchetype;
        // The tick modulo 3 cycles through the three takes for this archetype.
        var attack = RecordedAttack(archetype, incident.Tick % 3);
        // Base level is -11 dB, lowered further by the route's loss.
        PlaySpatialContactSound(attack, route.Position, route.Bus, -11f - route.LossDb);
    }



    /// <summary>
    /// Derived from the pad stem's gain; for example, pad gain 0.28 at music volume 1 gives 4.2 dB.
    /// </summary>
    private float ScoreAmbienceReductionDb => _scoreGain[0] * _musicVolume * 15f;

    /// <summary>
    /// Stems start looping and silent. If any stem file is missing it returns before assigning
    /// _scoreStream and _scorePlayer, so the score stays absent while the motif player still
    /// exists.
    /// </summary>
    private void BuildAdaptiveScore()
    {
        BuildScoreMotifPlayer();

        var stream = new AudioStreamSynchronized { StreamCount = ScoreStems.Length };
        for (var i = 0; i < ScoreStems.Length; i++)
        {
            var path = $"res://assets/audio/score/{ScoreStems[i]}.ogg";
            if (!ResourceLoader.Exists(path) ||
                ResourceLoader.Load<AudioStreamOggVorbis>(path, cacheMode: ResourceLoader.CacheMode.Reuse) is not { } sample)
                return;
            sample.Loop = true;
            stream.SetSyncStream(i, sample);
            stream.SetSyncStreamVolume(i, SilentDb);
        }

        _scoreStream = stream;
        _scorePlayer = new AudioStreamPlayer { Name = "AdaptiveScore", Stream = stream, Bus = MusicBus };
        AddChild(_scorePlayer);
    }

    private void UpdateAdaptiveScore(GameState state, ActorState listener, bool finalAct, float postChaseQuiet, float delta)
    {
        var lobby = state.Phase is not (RoundPhase.Hiding or RoundPhase.Hunting);
        var silent = lobby || listener.Condition is ActorCondition.Captured or ActorCondition.Escaped;
        var hidingPhase = state.Phase == RoundPhase.Hiding;
        if (silent) { FadeOutAdaptiveScore(delta); return; }
        // Hiders follow the chase mix; other listeners get a fixed 0.28 only while sprinting and
        // able to act; the hiding phase forces 0.
        float signalStrength = hidingPhase ? 0f : listener.Team == Team.Hider ? _chaseMix :
            listener.IsSprinting && listener.CanAct ? 0.28f : 0f;
        // A short decaying hold makes the listener's just-accomplished action immediately dominate the
        // still-audible chase, while shelter searches apply an ordinary pressure floor of the same magnitude.
        float signalSafety = Mathf.Clamp(MathF.Max(postChaseQuiet, _shelterSearchPressure), 0f, 1f);
        UpdateScoreMotif(state, listener, signalStrength, signalSafety, finalAct, delta);

        if (_scorePlayer is null) return;
        if (!_scorePlayer.Playing) _scorePlayer.Play();
        // After the danger deadline, a player-level duck eases back toward 0 dB at rate 3.4/s and
        // snaps to 0 once above -0.08 dB.
        if (Time.GetTicksMsec() >= _dangerScoreUntil && _scorePlayer.VolumeDb < 0f)
        {
            // Fully retract a transient self-preservation lead to exactly the configured music level;
            // normal stem-weight changes below never contribute to this player-level action lead.
            var restored = Mathf.Lerp(_scorePlayer.VolumeDb, 0f, 1 - MathF.Exp(-delta * 3.4f));
            _scorePlayer.VolumeDb = restored < -0.08f ? restored : 0f;
        }
        _scoreRoomDelay -= delta;
        // Room colour is re-evaluated every 0.24 s instead of every frame.
        if (_scoreRoomDelay <= 0) { _scoreRoomDelay = 0.24f; _scoreRoomColor = ScoreRoomColor(state.House, listener); }
        bool concealed = listener.HiddenSpotId.HasValue || listener.IsHoldingBreath;
        // Safety scales every stem. For example, signalSafety 1 while concealed gives (1 − 0.94) ×
        // 0.18 ≈ 0.011, near silence.
        float safety = (1 - 0.94f * signalSafety) * (concealed ? 0.18f : 1);
        // A jumpscare or a frightened listener zeroes every stem.
        if (_jumpscareTimer > 0 || listener.Condition == ActorCondition.Frightened) safety = 0;
        float pad = Mathf.Lerp(0.28f, 0.12f, signalStrength) * (hidingPhase ? 0.7f : 1f);
        float drone = (0.06f + 0.20f * _scoreRoomColor) * (1 - 0.68f * signalStrength);
        float pressure = MathF.Pow(signalStrength, 1.2f) * 0.32f;
        float finalBed = finalAct
            ? Mathf.Lerp(0.34f, 0.23f, signalStrength)
            : RitualIntroActive ? 0.17f : 0f;
        // Stem indices: 0 pad, 1 drone, 2 pressure, 3 final bed; each eases toward its target
        // through SetScoreGain.
        SetScoreGain(0, pad * safety, delta);
        SetScoreGain(1, drone * safety, delta);
        SetScoreGain(2, pressure * safety, delta);
        SetScoreGain(3, finalBed * safety, delta);
    }

    /// <summary>
    /// Extends but never shortens the danger window, silences the motif, and ducks the whole score
    /// to -10 dB until UpdateAdaptiveScore restores it.
    /// </summary>
    private void PrioritizeDangerCue(ulong milliseconds)
    {
        _dangerScoreUntil = System.Math.Max(_dangerScoreUntil, Time.GetTicksMsec() + milliseconds);
        SilenceScoreMotif();
        if (_scorePlayer is not null) _scorePlayer.VolumeDb = -10;
    }

    private void ResetDangerScore()
    {
        _dangerScoreUntil = 0;
        if (_scorePlayer is not null) _scorePlayer.VolumeDb = 0;
    }

    /// <summary>
    /// Brightness of the room under the listener: large halls score high, service rooms low.
    /// Outside any room, Victorian houses get 0.95 and other styles 0.35.
    /// </summary>
    private static float ScoreRoomColor(HouseState house, ActorState listener)
    {
        var roomKind = HouseGeometry.FindRoom(house, listener.Floor, listener.Position)?.Kind;
        return roomKind switch
        {
            MansionRoomKind.GrandFoyer or MansionRoomKind.DiningHall or MansionRoomKind.DomeGallery or
            MansionRoomKind.Library or MansionRoomKind.GuestLanding => 0.95f,
            MansionRoomKind.Chapel or MansionRoomKind.BellTower or MansionRoomKind.RitualRoom => 0.7f,
            MansionRoomKind.FloodedCellar or MansionRoomKind.RelayOffice or MansionRoomKind.FurnaceRoom or
            MansionRoomKind.BoilerRoom =>
                0.08f,
            null when house.Style == HouseStyle.Victorian => 0.95f,
            _ => 0.35f
        };
    }

    /// <summary>
    /// Exponential approach toward the target. Falls use rate 5 for every stem; rises use 2.6 on
    /// stem 2 and 0.95 elsewhere. At 60 fps a fall covers 1 − e^(−5/60) ≈ 8% of the gap per frame.
    /// Callers only reach this after _scoreStream is built.
    /// </summary>
    private void SetScoreGain(int index, float target, float delta)
    {
        var current = _scoreGain[index];
        if (current == target) return;
        // Lift/Snap go to silence promptly when a player reaches cover; restoration and the combined outdoor
        // tail are deliberately slower so finding silence neither clicks off nor harshly resumes the chase.
        var rate = target < current ? 5f : index == 2 ? 2.6f : 0.95f;
        var next = Mathf.Lerp(current, target, 1 - MathF.Exp(-rate * delta));
        // Snapping within 0.00015 lets the gain equal the target exactly, so the early return
        // above and the quiet check in FadeOutAdaptiveScore can succeed.
        _scoreGain[index] = MathF.Abs(next - target) < 0.00015f ? target : next;
        // Zero gain maps to SilentDb, because a linear-to-dB conversion of zero has no finite
        // value.
        _scoreStream!.SetSyncStreamVolume(index, _scoreGain[index] <= 0 ? SilentDb : Mathf.LinearToDb(_scoreGain[index]));
    }

    /// <summary>
    /// Stops the player only after all four gains have reached exactly zero. Resetting
    /// _scoreRoomDelay makes room colour recompute on the first update after resuming.
    /// </summary>
    private void FadeOutAdaptiveScore(float delta)
    {
        SilenceScoreMotif();
        if (_scorePlayer is not { Playing: true }) return;
        bool quiet = true;
        for (var i = 0; i < _scoreGain.Length; i++) { SetScoreGain(i, 0, delta); quiet &= _scoreGain[i] == 0; }
        if (!quiet) return;
        _scorePlayer.Stop();
        _scoreRoomDelay = 0;
    }

    private void DisposeAdaptiveScore()
    {
        DisposeScoreMotif();
        if (_scorePlayer is null) return;
        _scorePlayer.Stop();
        // Clears the stream before freeing the node.
        _scorePlayer.Stream = null;
        _scorePlayer.Free();
        _scorePlayer = null;
        _scoreStream = null;
    }

    /// <summary>
    /// Tracks other actors only, sorted by Guid and capped at MaxSpatialFootstepEmitters, so the
    /// same set always yields the same roster. Emitters for actors that dropped out are released.
    /// </summary>
    private void RefreshSpatialFootstepRoster(IEnumerable<Guid> actorIds)
    {
        _spatialFootstepRoster = actorIds.Where(id => id != _localActorId).Order().Take(MaxSpatialFootstepEmitters).ToArray();
        foreach (var missing in _spatialFootstepEmitters.Keys.Where(id => !_spatialFootstepRoster.Contains(id)).ToArray())
            RemoveSpatialFootstepEmitter(missing);
    }

    private void UpdateSpatialFootsteps(ActorState listener, float delta)
    {
        if (_simulation is null) return;
        var actors = _simulation.State.Actors;
        foreach (var id in _spatialFootstepRoster)
        {
            if (!actors.TryGetValue(id, out var actor)) continue;
            // A new emitter is only created on this frame; its playback is reset to the actor's
            // current state and the first step comes on a later frame.
            if (!_spatialFootstepEmitters.TryGetValue(id, out var emitter))
            {
                emitter = CreateSpatialFootstepEmitter(actor);
                _spatialFootstepEmitters.Add(id, emitter);
                continue;
            }
            UpdateSpatialFootstepEmitter(listener, actor, emitter, delta);
        }
    }

    private SpatialFootstepEmitter CreateSpatialFootstepEmitter(ActorState actor)
    {
        var voices = new AudioStreamPlayer3D[2];
        for (var i = 0; i < voices.Length; i++)
        {
            var player = new AudioStreamPlayer3D {
                Bus = RoomAudioBus,
                UnitSize = 1.35f,
                MaxDistance = 26f,
            };
            AddChild(player);
            voices[i] = player;
        }
        var emitter = new SpatialFootstepEmitter(voices);
        emitter.Playback.Reset(actor);
        return emitter;
    }

    /// <summary>
    /// Two step sources: animation boot contacts when TryGetFootContact succeeds, otherwise stride
    /// accumulation over distance travelled.
    /// </summary>
    private void UpdateSpatialFootstepEmitter(ActorState listener, ActorState actor, SpatialFootstepEmitter emitter, float delta)
    {
        var motion = emitter.Playback.Observe(actor, _simulation!.State.House, _simulation.Config, delta);
        if (TryGetFootContact(actor.Id, out var nextBootContact, out var point))
        {
            // Every boot update consumes a remote body motion frame, including walking ticks that do not result
            // in a boot contact. Evaluate the shared audibility path only on an initial/new load contact: foley
            // must remain spatial without a propagation raycast for each camera-frame or animation sample.
            bool newBootContact = nextBootContact > 0 && nextBootContact != emitter.LastBootContact;
            emitter.LastBootContact = nextBootContact;
            if (motion.Kind is FootstepMotionKind.Suppressed) emitter.StopVoices();
            if (motion.Kind is FootstepMotionKind.Active)
            {
                if (motion.Landed)
                {
                    // A landing plays from the stride contact and returns, so a landing and a boot
                    // contact in the same frame sound only once.
                    PlaySpatialFootstep(listener, actor, emitter, SampleStrideContact(actor, emitter.Playback.Sequence, true), FootstepGait.Landing);
                    return;
                }
                if (newBootContact)
                {
                    PlaySpatialFootstep(listener, actor, emitter, SampleFootstepContact(actor, point), FootstepPlaybackState.ResolveGait(actor));
                }
            }
            return;
        }

        // Cleared so the first boot contact after returning to the contact path counts as new.
        emitter.LastBootContact = 0;
        if (motion.Kind is FootstepMotionKind.Suppressed)
        {
            emitter.StopVoices();
            return;
        }
        if (motion.Kind is FootstepMotionKind.Airborne or FootstepMotionKind.Discontinuous) return;
        // For example, an actor standing still and not landing plays nothing.
        if (!motion.Landed && motion.Travelled <= 0f) return;
        // Resolve only the ground under the actor's present body point on a boot contact, stride event or landing.
        var contact = SampleStrideContact(actor, emitter.Playback.Sequence, motion.Landed);
        // A landing and a stride step can both play in the same frame.
        if (motion.Landed) PlaySpatialFootstep(listener, actor, emitter, contact, FootstepGait.Landing);
        if (motion.Travelled <= 0f) return;
        var gait = FootstepPlaybackState.ResolveGait(actor);
        var mix = FootstepMix(actor, contact.Surface, emitter.Playback.Sequence, gait);
        // A step plays only when Accumulate reports true for the distance travelled against this
        // mix's stride length.
        if (emitter.Playback.Accumulate(motion.Travelled, mix.StrideLength))
            PlaySpatialFootstep(listener, actor, emitter, contact, gait, mix);
    }

    private void PlaySpatialFootstep(ActorState listener, ActorState actor, SpatialFootstepEmitter emitter,
        FootstepContact contact, FootstepGait gait, FootstepAcoustics? preparedMix = null)
    {
        // Haunted-team actors use hunter routing, range and captions instead.
        if (actor.Team == Team.Haunted)
        {
            PlayHunterStep(listener, actor, emitter, contact, gait, preparedMix);
            return;
        }

        var range = FootstepAudibleRange(gait);
        var route = AcousticRules.Propagation(_simulation!.State.House, listener.Floor, listener.Position,
            contact.Floor, new System.Numerics.Vector2(contact.Point.X, contact.Point.Z), range);
        // An inaudible footfall still advances its deterministic variation sequence for the next local cue.
        if (!route.IsAudible)
        {
            emitter.Playback.AdvanceSequence();
            return;
        }
        var mix = preparedMix ?? FootstepMix(actor, contact.Surface, emitter.Playback.Sequence, gait);
        // Voices rotate through the emitter's two players, so a new step can overlap the previous
        // tail.
        var player = emitter.Voices[emitter.Playback.TakeVoiceIndex(emitter.Voices.Length)];
        bool emergence = route.DoorEmergence is not null;
        player.Stop();
        player.Stream = SelectFootstepSound(actor, contact.Surface, emitter.Playback);
        player.Position = AcousticOrigin(route, contact.Point + Vector3.Up * 0.035f);
        player.Bus = AcousticBus(route);
        // Door emergence disables distance attenuation and removes the distance cutoff (0 means
        // unlimited in Godot), subtracting the route's total loss instead. A normal route lets
        // inverse-distance attenuation handle distance and subtracts only occlusion loss.
        player.AttenuationModel = emergence ? AudioStreamPlayer3D.AttenuationModelEnum.Disabled : AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance;
        player.MaxDistance = emergence ? 0 : range;
        player.PitchScale = mix.Pitch;
        player.VolumeDb = mix.ImpactVolumeDb - (emergence ? route.TotalLossDb : route.OcclusionLossDb);
        player.Play();
        PlayStairLandingCreak(listener, contact);
        emitter.Playback.AdvanceSequence();
    }

    private void PlayHunterStep(ActorState listener, ActorState hunter, SpatialFootstepEmitter emitter,
        FootstepContact contact, FootstepGait gait, FootstepAcoustics? preparedMix = null)
    {
        // Lobby cosmetics and a just-ended round stay silent.
        if (_simulation!.State.Phase != RoundPhase.Hunting) return;
        var position = contact.Point + Vector3.Up * 0.035f;
        // Wraith steps can be heard up to 20 m away; other hunters up to 29 m.
        var range = hunter.HunterArchetype == HunterArchetype.Wraith ? 20f : 29f;
        var route = RouteHunterSound(listener, contact.Floor,
            new System.Numerics.Vector2(position.X, position.Z), position, range);
        if (!route.Audible)
        {
            emitter.Playback.AdvanceSequence();
            return;
        }
        var mix = preparedMix ?? FootstepMix(hunter, contact.Surface, emitter.Playback.Sequence, gait);
        var player = emitter.Voices[emitter.Playback.TakeVoiceIndex(emitter.Voices.Length)];
        player.Stop();
        player.Stream = SelectFootstepSound(hunter, contact.Surface, emitter.Playback);
        player.Position = route.Position;
        player.Bus = route.Bus;
        // A close open-door transmission still retains the small directional proximity nudge.
        player.AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.Disabled;
        // A through-door route removes the distance cutoff; otherwise it is the archetype's range.
        player.MaxDistance = route.ThroughDoor ? 0 : range;
        player.PitchScale = mix.Pitch;
        var now = Time.GetTicksMsec();
        player.VolumeDb = mix.ImpactVolumeDb - route.LossDb + route.DirectProximity * 3.5f - HunterVoiceDucking(now) * 0.55f;
        player.Play();
        // Captions go only to able hiders, at most once per 1.6 s, and only when the final step
        // level is at least -33 dB.
        if (_dangerCaptions && listener.Team == Team.Hider && listener.CanAct && now >= _hunterFootstepCaptionAfter && player.VolumeDb >= -33f)
        {
            // DirectProximity of 0.54 or more marks the step as close.
            string hint = route.DirectProximity >= 0.54f ? "Hunter footsteps close" : "Hunter footsteps";
            ShowRoutedDangerCaption(hint, route, listener, contact.Floor);
            _hunterFootstepCaptionAfter = now + 1600;
        }
        PlayStairLandingCreak(listener, contact);
        emitter.Playback.AdvanceSequence();
    }

    /// <summary>
    /// Handles only incidents whose source and target are the same actor. The local actor plays
    /// through the local footstep path; a remote actor needs an existing emitter, so actors outside
    /// the roster stay silent.
    /// </summary>
    private void PlayFloorImpact(WorldIncident incident)
    {
        if (_simulation is null || incident.SourceActorId is not { } actorId ||
            incident.TargetActorId != actorId ||
            !_simulation.State.Actors.TryGetValue(actorId, out var actor) ||
            !_simulation.State.Actors.TryGetValue(_localActorId, out var listener)) return;
        var floor = incident.Floor ?? actor.Floor;
        var surface = AcousticRules.SurfaceAt(_simulation.State.House, floor, incident.Position);
        // Same surface/archetype/speed cue family, with a separate stop/fall impact transient and gain.
        if (actorId == _localActorId)
        {
            // Landing mix raised by 3 dB for the impact.
            var mix = FootstepMix(actor, surface, _localFootstepState.Sequence, FootstepGait.Landing) with { ImpactVolumeDb = FootstepMix(actor, surface, _localFootstepState.Sequence, FootstepGait.Landing).ImpactVolumeDb + 3f };
            PlayFootstep(actor, surface, FootstepGait.Landing, mix);
        }
        else if (_spatialFootstepEmitters.TryGetValue(actorId, out var emitter))
        {
            // Builds the contact from the incident position on the resolved floor, not from the
            // actor's current position.
            var contact = new FootstepContact(SpatialPosition(incident.Position, floor), floor, surface);
            var mix = FootstepMix(actor, surface, emitter.Playback.Sequence, FootstepGait.Landing);
            mix = mix with { ImpactVolumeDb = mix.ImpactVolumeDb + 3f };
            PlaySpatialFootstep(listener, actor, emitter, contact, FootstepGait.Landing, mix);
        }
    }

    /// <summary>
    /// Audible radius in metres for each gait. Crouch steps carry the shortest distance.
    /// </summary>
    private static float FootstepAudibleRange(FootstepGait gait) => gait switch
    {
        FootstepGait.Crouch => 11, FootstepGait.Walk => 20, FootstepGait.Sprint => 26,
        FootstepGait.Hunter => 28, FootstepGait.Landing => 24, _ => 20
    };

    private void RemoveSpatialFootstepEmitter(Guid actorId)
    {
        // Unknown ids are ignored; a removed emitter's voices are released.
        if (!_spatialFootstepEmitters.Remove(actorId, out var emitter)) return;
        emitter.Release();
    }

    private void DisposeSpatialFootstepEmitters()
    {
        // Releases every emitter before emptying the dictionary, so no voice outlives its entry.
        foreach (var emitter in _spatialFootstepEmitters.Values) emitter.Release();
        _spatialFootstepEmitters.Clear();
    }
}
