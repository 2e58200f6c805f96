/*
 * Turns simulation incidents into on-screen feedback and sounds, drives the per-frame tension
 * vignette, and builds and plays footstep audio for the local actor. ShowIncident is a first-match
 * dispatcher: any handler that returns true, or any branch that returns, consumes the incident, so
 * the order of the checks decides which presentation wins. BuildFootstepAudio loads each footstep
 * set once from a 16-bit mono recording cut into equal takes. Sets with no recording are derived
 * from the stone or wood takes by WetFootstep and GroundedFootstep. Each frame UpdateAtmosphere
 * calls UpdateFootsteps, which gets motion from _localFootstepState, adds up distance until a
 * stride is due, then picks a surface, a take and a pooled voice. DisposeFootstepAudio frees the
 * voices and empties every set, so BuildFootstepAudio must run again before footsteps can play.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using Godot;
using HorrorTag.Core;
using HorrorTag.Networking;

namespace HorrorTag.Godot;

public partial class GameRoot
{
    /// <summary>
    /// Team pings and voodoo cues are tried first. RecordDangerCaption is reached only after the
    /// action-unavailable and ritual-hint branches have had their chance, so those two kinds never
    /// reach the caption record.
    /// </summary>
    private void ShowIncident(WorldIncident incident)
    {
        if (ReceiveTeamPing(incident) || PresentVoodooIncident(incident)) return;
        if (incident.Kind == IncidentKind.ActionUnavailable)
        {
            // Unavailable-action notices are private: a notice for another actor is dropped
            // without text or sound.
            if (incident.TargetActorId == _localActorId) ShowActionFeedback(incident.Detail);
            return;
        }
        if (incident.Kind == IncidentKind.RitualTacticHint)
        {
            if (incident.TargetActorId != _localActorId) return;
            var detail = incident.Detail;
            // Only this exact hint text is rewritten. It also needs a floor on the incident and a
            // running simulation; otherwise the detail is shown as given.
            if (detail == "The effigy points to a nearby service passage."
                && incident.Floor is int effigyFloor
                && _simulation?.State is { } effigyState)
            {
                MarkEffigyPassage(incident, effigyFloor);
                detail = $"The Effigy reveals a service passage in {RitualRoom(effigyState, effigyFloor, incident.Position)}.";
            }
            ShowActionFeedback(detail);
            // Runs after ShowActionFeedback, so _actionFeedbackUntil ends up 4500 ms after the
            // current engine tick count.
            _actionFeedbackUntil = Time.GetTicksMsec() + 4500;
            return;
        }
        RecordDangerCaption(incident);
        // Reveal cues, door contacts and final-act cues are offered in that order, and the first
        // handler to accept one stops the dispatch.
        if (ReceiveRevealCue(incident) || QueueDoorContact(incident) || PresentFinalActCue(incident)) return;
        if (TagJobsRules.IsPrivateCue(incident))
        {
            // The private cue shows text with the credit suffix only to its target. Everyone else
            // gets nothing, not even the gesture or sounds below.
            if (incident.TargetActorId == _localActorId) ShowActionFeedback($"{incident.Detail} +6 credits at dawn");
            return;
        }
        // The gesture is tried for every incident that gets this far, before any kind-specific
        // branch.
        PlayFirstPersonGesture(incident);
        if (incident.Kind == IncidentKind.ObservatoryCaseProgress)
        {
            PresentObservatoryCaseProgress(incident);
            return;
        }
        if (incident.Kind == IncidentKind.CaseRescueSignal)
        {
            PresentObservatoryCaseRescueSignal(incident);
            return;
        }
        // Queuing the hunter animation does not end the dispatch. The loose-prop and manor
        // handlers can still claim the incident afterwards.
        QueueHunterAnimationIncident(incident);
        if (PresentLoosePropIncident(incident)) return;
        if (PresentManorAction(incident)) return;
        // Watcher cues meant for another actor stop here, so the watcher branches further down play
        // only for the local target.
        if (incident.Kind is IncidentKind.WatcherVanished or IncidentKind.WatcherNoticed or IncidentKind.WatcherAppeared
            && incident.TargetActorId != _localActorId) return;
        if (incident.Kind == IncidentKind.Lightning)
        {
            // Thunder plays at the player's current volume, with no IncidentDb distance falloff.
            _lightningFlash = 1f;
            _thunderSound.Play();
            return;
        }
        // Must stay ahead of the general FloorCreak branch, which would also match a sourced,
        // untargeted creak.
        if (IsRoutineFloorboardCreak(incident))
        {
            PlayFloorboardCreak(incident);
            return;
        }
        // Matches creaks that have a source or have no target. A targeted creak with no source
        // matches no later branch either, so it produces nothing.
        if (incident.Kind == IncidentKind.FloorCreak && (incident.SourceActorId is not null || incident.TargetActorId is null))
        {
            // The pitch steps with tick modulo 7 across 0.86 to 1.07. For example, tick 10 gives
            // 10 % 7 = 3, so 0.86 + 3 × 0.035 = 0.965.
            _creakSound.PitchScale = 0.86f + incident.Tick % 7 * 0.035f;
            _creakSound.VolumeDb = IncidentDb(incident, _creakSound, -6f);
            _creakSound.Play();
            return;
        }
        if (incident.Kind == IncidentKind.LightToggled)
        {
            // The on-sound is chosen when the detail contains " on" in any case; any other text,
            // such as one containing " off", plays the off-sound.
            PlayInteraction(incident.Detail.Contains(" on", StringComparison.OrdinalIgnoreCase)
                ? _switchOnStream
                : _switchOffStream, 1, IncidentDb(incident, _interactionSound, -9f));
            return;
        }
        if (incident.Kind == IncidentKind.LanternToggled)
        {
            // A lantern also counts as lit when its detail mentions it catching.
            PlayInteraction(incident.Detail.Contains(" on", StringComparison.OrdinalIgnoreCase)
                    || incident.Detail.Contains("catches", StringComparison.OrdinalIgnoreCase)
                ? _switchOnStream
                : _switchOffStream, 1, IncidentDb(incident, _interactionSound, -7f));
            return;
        }
        // Only the FlashCharm tool has a sound here. Other tools fall through and match nothing
        // further.
        if (incident.Kind == IncidentKind.ToolUsed && incident.Detail == "FlashCharm")
        {
            PlayInteraction(_matchStream, 1.14f, IncidentDb(incident, _interactionSound, -4f));
            return;
        }
        if (incident.Kind == IncidentKind.FloorChanged)
        {
            PlayFloorImpact(incident);
            return;
        }
        if (incident.Kind == IncidentKind.HunterTelltale)
        {
            PresentHunterTelltale(incident);
            return;
        }
        if (incident.Kind == IncidentKind.LocationRevealed)
        {
            // A reveal reuses the creak player at a high pitch, so it cuts off any creak that is
            // still playing.
            _creakSound.PitchScale = 1.65f;
            _creakSound.VolumeDb = IncidentDb(incident, _creakSound, -4f, 30f);
            _creakSound.Play();
            return;
        }
        // Each of the three watcher branches reuses the creak player with its own pitch and level.
        // Thanks to the earlier filter, they sound only when the local actor is the target.
        if (incident.Kind == IncidentKind.WatcherVanished)
        {
            _creakSound.PitchScale = 0.42f;
            _creakSound.VolumeDb = IncidentDb(incident, _creakSound, -16f, 22f);
            _creakSound.Play();
            return;
        }
        if (incident.Kind == IncidentKind.WatcherNoticed)
        {
            _creakSound.PitchScale = 0.58f;
            _creakSound.VolumeDb = IncidentDb(incident, _creakSound, -9f, 24f);
            _creakSound.Play();
            return;
        }
        if (incident.Kind == IncidentKind.WatcherAppeared)
        {
            _creakSound.PitchScale = 1.7f;
            _creakSound.VolumeDb = IncidentDb(incident, _creakSound, -15f, 22f);
            _creakSound.Play();
            return;
        }
        // The local target gets the full jumpscare, and everyone else gets the nearby-attack
        // treatment. Kinds that match no branch end here silently.
        if (incident.Kind is IncidentKind.JumpscareHit or IncidentKind.ActorCaptured or IncidentKind.ActorTagged)
        {
            if (incident.TargetActorId == _localActorId) PresentJumpscareIncident(incident);
            else PresentNearbyAttack(incident);
        }
    }

    /// <summary>
    /// Matches only the exact creak text with ordinal comparison, so any rewording falls through to
    /// the generic FloorCreak branch.
    /// </summary>
    private static bool IsRoutineFloorboardCreak(WorldIncident incident) =>
        incident.Kind == IncidentKind.FloorCreak && incident.SourceActorId is not null && incident.TargetActorId is null
        && incident.Detail.Equals("The floorboards creaked.", StringComparison.Ordinal);

    /// <summary>
    /// On the Wood, Carpet and Stairs surfaces, and whenever no state or local actor exists, the flat
    /// floorboard clip plays. Other surfaces borrow a spatial footstep take.
    /// </summary>
    private void PlayFloorboardCreak(WorldIncident incident, float pitchBase = 0.68f, float baseDb = -4f)
    {
        if (_simulation?.State is { } state
            && state.Actors.TryGetValue(_localActorId, out var listener))
        {
            var floor = ResolveIncidentFloor(incident, listener);
            var surface = AcousticRules.SurfaceAt(state.House, floor, incident.Position);
            if (surface is not (AcousticSurface.Wood or AcousticSurface.Carpet or AcousticSurface.Stairs))
            {
                // Takes are chosen as for a walker without heavy boots. The tick then indexes into
                // them, so tick 13 with 6 takes picks take 1.
                var recordings = FootstepTakes(surface, false);
                var propagation = AcousticRules.Propagation(
                    state.House, listener.Floor, listener.Position, floor, incident.Position, maxRange: 19f);
                // An inaudible creak, or an empty take set, plays nothing at all. The return below
                // still runs, so the flat clip is never used as a fallback here.
                if (propagation.IsAudible && recordings.Length > 0)
                {
                    var worldPosition = SpatialPosition(incident.Position, floor, 0.035f);
                    PlaySpatialContactSound(
                        recordings[incident.Tick % recordings.Length],
                        AcousticOrigin(propagation, worldPosition),
                        AcousticBus(propagation),
                        -8f - propagation.TotalLossDb,
                        0.9f + incident.Tick % 5 * 0.032f,
                        priority: false);
                }
                return;
            }
        }

        // With the default pitchBase of 0.68, the pitch cycles over 0.68 to 0.76 as tick modulo 5
        // runs from 0 to 4.
        _floorboardSound.PitchScale = pitchBase + incident.Tick % 5 * 0.02f;
        _floorboardSound.VolumeDb = FloorboardIncidentDb(incident, baseDb, 20f);
        _floorboardSound.Play();
    }

    private void UpdateAtmosphere(float delta)
    {
        // Storm lighting and jumpscare presentation keep running even when there is no simulation
        // or no local actor. Everything after the next line needs both.
        UpdateStormLighting(delta);
        UpdateJumpscarePresentation(delta);
        if (_simulation is null || !_simulation.State.Actors.TryGetValue(_localActorId, out var local)) return;
        var state = _simulation.State;
        UpdateChaseMix(state, local, delta);
        // Tension only builds for a hider who is still in play during the hunt. Everyone else gets
        // a target of zero, so their vignette fades out.
        var playingSurvivor = state.Phase == RoundPhase.Hunting && local.Team == Team.Hider
            && local.Condition is not (ActorCondition.Captured or ActorCondition.Escaped);
        // The target is the larger of the fear term and the larger of the two threat terms. For
        // example, fear 95 gives 0.5, and hunter proximity 0.9 gives 0.702, which beats a chase
        // mix of 0.3, so the target is 0.702.
        var target = playingSurvivor
            ? Mathf.Max(Mathf.Clamp(local.Fear / 190f, 0f, 1f), MathF.Max(_hunterProximity * 0.78f, _chaseMix))
            : 0f;
        // Tension rises faster than it falls: the rate is 4.6 going up and 2.4 going down.
        var rate = target > _tension ? 4.6f : 2.4f;
        // This exponential smoothing does not depend on frame rate. At delta 0.016 and rate 4.6,
        // each frame closes about 7.1% of the gap.
        _tension = Mathf.Lerp(_tension, target, 1f - MathF.Exp(-delta * rate));
        // The curve is shaped by the 1.18 exponent. Tension 0.702 gives about 0.659, which scales
        // to about 0.389 intensity, or 0.25 under reduced scare motion.
        _vignetteMaterial.SetShaderParameter("intensity", MathF.Pow(_tension, 1.18f) * (_reduceScareMotion ? 0.38f : 0.59f));
        // Reduced scare motion turns the pulse off completely, rather than scaling it down.
        _vignetteMaterial.SetShaderParameter("pulse_amount", _reduceScareMotion ? 0f : _chaseMix * 0.026f * _cameraShake);
        UpdateAcousticPresentation(local, delta);
        // A headless display server skips hunter audio and local footsteps, but the vignette and
        // acoustic updates above still run.
        if (DisplayServer.GetName() != "headless")
        {
            UpdateHunterAudio(local, delta);
            UpdateFootsteps(local, delta);
        }
    }

    private void BuildFootstepAudio()
    {
        _woodFootsteps = LoadFootstepRecording("wood");
        // The wood set is never empty after this line. Every set derived below falls back to wood,
        // so the fallbacks in FootstepTakes always end in playable takes.
        if (_woodFootsteps.Length == 0) _woodFootsteps = [HorrorAudio.FootstepFallback()];
        _stoneFootsteps = LoadFootstepRecording("stone");
        _carpetFootsteps = LoadFootstepRecording("carpet");
        _hunterBootsteps = LoadFootstepRecording("hunter_boot");
        _grassFootsteps = LoadFootstepRecording("grass");
        _gravelFootsteps = LoadFootstepRecording("gravel");
        _concreteFootsteps = LoadFootstepRecording("concrete");
        _wetFootsteps = LoadFootstepRecording("water");
        // Stone takes are preferred as the hard source for wet, blood and debris steps, with wood
        // used when no stone recording exists.
        var hardSource = _stoneFootsteps.Length == 0 ? _woodFootsteps : _stoneFootsteps;
        // Wet steps are synthesised only when no water recording loaded. Blood steps, by contrast,
        // are always synthesised.
        _wetFootsteps = _wetFootsteps.Length == 0
            ? hardSource.Select((take, index) => WetFootstep(take, index)).ToArray()
            : _wetFootsteps;
        _bloodFootsteps = hardSource.Select((take, index) => WetFootstep(take, index, viscous: true)).ToArray();
        _stairFootsteps = _woodFootsteps.Select((take, index) => GroundedFootstep(take, index, stair: true)).ToArray();
        // Heavy stair takes come from the boot recording and are empty when it is missing, which
        // is why FootstepTakes checks their length.
        _heavyStairFootsteps = _hunterBootsteps.Select((take, index) => GroundedFootstep(take, index, stair: true)).ToArray();
        _debrisFootsteps = hardSource.Select((take, index) => GroundedFootstep(take, index, stair: false)).ToArray();
        // Builds a fixed pool of players on the effects bus. PlayFootstep reuses them rather than
        // creating a player per step.
        for (var index = 0; index < FootstepVoiceCount; index++)
        {
            var voice = new AudioStreamPlayer { Bus = EffectsBus };
            AddChild(voice); _footstepVoices.Add(voice);
        }
    }

    /// <summary>
    /// Returns a copy of the take, with its samples turned down and layered with noise-based impact
    /// and damping tails. The noise generator is seeded from the variation, so the same take and
    /// variation always give the same output.
    /// </summary>
    private static AudioStreamWav WetFootstep(AudioStreamWav recording, int variation, bool viscous = false)
    {
        var data = recording.Data.ToArray();
        var state = unchecked((uint)(0x9e3779b9 * (variation + 1)));
        var body = 0f;
        var dryAttack = 0f;
        var impactRamp = viscous ? 120f : 165f;
        var dryDecay = viscous ? 10f : 16f;
        var roughness = viscous ? 0.15f : 0.25f;
        var dampingDelay = viscous ? 0.07f : 0.042f;
        var dampingDecay = viscous ? 10f : 18f;
        // Works on 16-bit little-endian samples two bytes at a time. A trailing odd byte would be
        // left unchanged.
        for (var offset = 0; offset + 1 < data.Length; offset += 2)
        {
            // Time in seconds from the sample index. At 44100 Hz, byte offset 8820 is sample 4410,
            // which is 0.1 s.
            var t = offset / (2f * recording.MixRate);
            state = state * 1_664_525u + 1_013_904_223u;
            // The top 24 bits of the generator state, divided by 2^23, give 0 to 2; subtracting 1
            // maps that to -1 up to 1.
            var noise = (state >> 8) / 8_388_608f - 1f;
            body += (noise - body) * roughness;
            // Two chained one-pole smoothers. Their difference in impactTail keeps the part of the
            // noise that the slower stage removes.
            dryAttack += (body - dryAttack) * (viscous ? 0.032f : 0.068f);
            // The impact rises to full in 1/165 s (about 6 ms), or 1/120 s (about 8.3 ms) when
            // viscous.
            var impact = MathF.Min(1f, t * impactRamp);
            var impactTail = (body - dryAttack) * impact * MathF.Exp(-t * dryDecay) * 0.72f;
            // The damping layer starts after dampingDelay seconds, plus 2 ms per variation, which
            // staggers it from take to take.
            var deadening = MathF.Max(0f, t - dampingDelay - variation * 0.002f);
            var dampingAttack = MathF.Min(1f, deadening * 115f);
            var dampingTail = dryAttack * dampingAttack * MathF.Exp(-deadening * dampingDecay) * (viscous ? 0.85f : 0.5f);
            var original = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(offset, 2)) / 32768f;
            var blended = original * (viscous ? 0.48f : 0.36f) + impactTail + dampingTail;
            // Clamping before the cast keeps loud sums from wrapping around the 16-bit range.
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(offset, 2), (short)(Math.Clamp(blended, -1f, 1f) * short.MaxValue));
        }
        return new AudioStreamWav { Format = recording.Format, MixRate = recording.MixRate, Data = data };
    }
    /// <summary>
    /// Mixes each sample with a smoothed copy of the signal and two delayed copies of itself. Stair
    /// takes add the smoothed signal and use shorter delays, while other takes subtract it.
    /// </summary>
    private static AudioStreamWav GroundedFootstep(AudioStreamWav recording, int variation, bool stair)
    {
        var source = recording.Data;
        float Sample(int index) => BinaryPrimitives.ReadInt16LittleEndian(source.AsSpan(index * 2, 2)) / 32768f;
        var data = new byte[source.Length];
        // Delays are in samples, using integer division. At 44100 Hz with variation 2, a stair
        // take uses 20 ms (882 samples) and a non-stair take uses 34 ms (1499 samples).
        var firstLag = recording.MixRate * (stair ? 16 + variation * 2 : 28 + variation * 3) / 1000;
        var secondLag = recording.MixRate * (stair ? 48 + variation : 73 + variation * 4) / 1000;
        var support = 0f;
        for (var sample = 0; sample < data.Length / 2; sample++)
        {
            var current = Sample(sample);
            support += (current - support) * 0.085f;
            // Before a delay has elapsed, its echo contributes silence. Echoes read from the
            // unmodified source, never from the output.
            var first = sample >= firstLag ? Sample(sample - firstLag) : 0f;
            var second = sample >= secondLag ? Sample(sample - secondLag) : 0f;
            var grounded = stair
                ? current * 0.87f + support * 0.30f + first * 0.13f + second * 0.07f
                : current * 0.82f - support * 0.32f + first * 0.19f + second * 0.12f;
            BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(sample * 2, 2),
                (short)(Math.Clamp(grounded, -1f, 1f) * short.MaxValue));
        }
        return new AudioStreamWav { Format = recording.Format, MixRate = recording.MixRate, Data = data };
    }

    private static AudioStreamWav[] LoadFootstepRecording(string material) =>
        LoadPcmTakes(
            $"res://assets/audio/cc0/{material}_steps.wav",
            FootstepRecordingTakes,
            FootstepTakeMilliseconds);

    private static AudioStreamWav[] LoadPcmTakes(
        string path,
        int takeCount,
        int takeMilliseconds)
    {
        // A missing file, a format that is not 16-bit, stereo audio, or a length that does not
        // exactly fit takeCount takes all give an empty array rather than an error.
        if (!ResourceLoader.Exists(path))
            return [];
        var source = ResourceLoader.Load<AudioStreamWav>(
            path,
            cacheMode: ResourceLoader.CacheMode.Reuse);
        if (source?.Format != AudioStreamWav.FormatEnum.Format16Bits || source.Stereo)
            return [];

        // Truncates to whole samples before doubling to bytes. For example, 44100 Hz and 2050 ms
        // give 90405 samples, or 180810 bytes, so 12 hunter tells need exactly 2,169,720 bytes.
        var takeBytes = source.MixRate * takeMilliseconds / 1000 * 2;
        var data = source.Data;
        if (takeBytes <= 0 || data.Length != takeBytes * takeCount)
            return [];
        var takes = new AudioStreamWav[takeCount];
        for (var index = 0; index < takes.Length; index++)
            takes[index] = new AudioStreamWav
            {
                Format = source.Format,
                MixRate = source.MixRate,
                Data = data.AsSpan(index * takeBytes, takeBytes).ToArray()
            };
        return takes;
    }

    private AudioStreamWav SelectFootstepSound(
        ActorState actor,
        AcousticSurface surface,
        FootstepPlaybackState playback)
    {
        // Heavy-boot takes apply only to Haunted actors with the Mourner or Caretaker archetype.
        var heavyBoots = actor.Team == Team.Haunted
            && actor.HunterArchetype is HunterArchetype.Mourner or HunterArchetype.Caretaker;
        var takes = FootstepTakes(surface, heavyBoots);
        // After BuildFootstepAudio, every arm of FootstepTakes yields a non-empty set, so the
        // index is always valid.
        return takes[playback.NextVariant(takes.Length)];
    }

    /// <summary>
    /// Tile without a stone recording, carpet without a carpet recording, and heavy boots on wood
    /// without boot takes all end on the default wood set.
    /// </summary>
    private AudioStreamWav[] FootstepTakes(AcousticSurface surface, bool heavyBoots)
    {
        // Arms are tried in order. Concrete must come before the combined Tile-or-Concrete arm,
        // and Grass falls back to carpet, then to wood.
        return surface switch
        {
            AcousticSurface.Grass when _grassFootsteps.Length != 0 => _grassFootsteps,
            AcousticSurface.Grass when _carpetFootsteps.Length != 0 => _carpetFootsteps,
            AcousticSurface.Gravel when _gravelFootsteps.Length != 0 => _gravelFootsteps,
            AcousticSurface.Gravel => _debrisFootsteps,
            AcousticSurface.Debris => _debrisFootsteps,
            // CC0 cast concrete and uncarpeted landing stone are distinct receivers.
            AcousticSurface.Concrete when _concreteFootsteps.Length != 0 => _concreteFootsteps,
            AcousticSurface.Tile or AcousticSurface.Concrete when _stoneFootsteps.Length != 0 => _stoneFootsteps,
            AcousticSurface.Carpet when _carpetFootsteps.Length != 0 => _carpetFootsteps,
            AcousticSurface.Water => _wetFootsteps,
            AcousticSurface.Blood => _bloodFootsteps,
            AcousticSurface.Stairs when heavyBoots && _heavyStairFootsteps.Length != 0 => _heavyStairFootsteps,
            AcousticSurface.Stairs => _stairFootsteps,
            AcousticSurface.Wood when heavyBoots && _hunterBootsteps.Length != 0 => _hunterBootsteps,
            _ => _woodFootsteps
        };
    }

    private void ResetFootstepAudio(ActorState local)
    {
        DisposeSpatialFootstepEmitters();
        StopFootstepVoices();
        // Emitters and voices are cleared before the state reset, so nothing from before the reset
        // keeps sounding afterwards.
        _localFootstepState.Reset(local);
    }

    private void UpdateFootsteps(ActorState local, float delta)
    {
        // Spatial footsteps are updated every frame, even when the local motion below turns out to
        // be suppressed.
        UpdateSpatialFootsteps(local, delta);
        var motion = _localFootstepState.Observe(
            local,
            _simulation!.State.House,
            _simulation.Config,
            delta);
        // Suppressed motion silences any voices still playing. Discontinuous motion, by contrast,
        // is skipped without stopping them.
        if (motion.Kind == FootstepMotionKind.Suppressed)
        {
            StopFootstepVoices();
            return;
        }
        if (motion.Kind is FootstepMotionKind.Discontinuous
            || (!motion.Landed && motion.Travelled <= 0f))
            return;
        // One contact sample serves both the landing and the stride on this frame.
        var contact = SampleStrideContact(local, _localFootstepState.Sequence, motion.Landed);
        var surface = contact.Surface;
        if (motion.Landed)
        {
            PlayFootstep(local, surface, FootstepGait.Landing);
            PlayStairLandingCreak(local, contact);
        }
        if (motion.Travelled <= 0f)
            return;

        var gait = FootstepPlaybackState.ResolveGait(local);
        var pendingMix = FootstepMix(local, surface, _localFootstepState.Sequence, gait);
        // Returns true once the accumulated distance covers a stride; until then no step sounds.
        if (!_localFootstepState.Accumulate(
                motion.Travelled, pendingMix.StrideLength))
            return;
        PlayFootstep(local, surface, gait, pendingMix);
        // When a landing already played the creak this frame, it is not repeated for the stride.
        if (!motion.Landed)
            PlayStairLandingCreak(local, contact);
    }

    private FootstepContact SampleStrideContact(ActorState actor, int sequence, bool landing)
    {
        var pose = GetActorRenderPose(actor);
        // Alternates the sample point ±0.14 along (cos yaw, −sin yaw) with the parity of the
        // sequence. Landings sample directly under the pose's feet.
        var stride = landing ? 0f : (sequence & 1) == 0 ? 0.14f : -0.14f;
        var point = pose.Feet + new Vector3(MathF.Cos(pose.Yaw) * stride, 0f, -MathF.Sin(pose.Yaw) * stride);
        return SampleFootstepContact(actor, point);
    }

    private FootstepContact SampleFootstepContact(ActorState actor, Vector3 point)
    {
        var house = _simulation!.State.House;
        var horizontal = new System.Numerics.Vector2(point.X, point.Z);
        // The flight is found from the actor's own position, but it is sampled at the offset foot
        // point.
        var flight = StairContactRules.FindFlight(house, actor.Floor, actor.Position);
        var stair = default(StairContact);
        if (flight is not null && StairContactRules.TrySample(flight, horizontal, out stair))
        {
            var stairPoint = new Vector3(point.X, stair.Height, point.Z);
            // A negative tread index marks a landing, where UpperLanding records whether it
            // belongs to the upper floor. On a tread it is null, and PlayStairLandingCreak ignores
            // the contact.
            return new FootstepContact(stairPoint, stair.AcousticFloor, AcousticSurface.Stairs,
                stair.TreadIndex < 0 ? stair.AcousticFloor == flight.UpperFloor : null);
        }
        return new FootstepContact(
            new Vector3(point.X, actor.Floor * FloorHeight, point.Z),
            actor.Floor,
            AcousticRules.SurfaceAt(house, actor.Floor, horizontal));
    }

    private void PlayStairLandingCreak(ActorState listener, FootstepContact contact)
    {
        if (contact.UpperLanding is not { } upperLanding || DisplayServer.GetName() == "headless")
            return;
        var propagation = AcousticRules.Propagation(
            _simulation!.State.House,
            listener.Floor,
            listener.Position,
            contact.Floor,
            new System.Numerics.Vector2(contact.Point.X, contact.Point.Z),
            maxRange: 14f);
        if (!propagation.IsAudible)
            return;
        // Upper landings are 3 dB louder and higher in pitch than lower ones.
        PlaySpatialContactSound(
            _floorboardSound.Stream!,
            AcousticOrigin(propagation, contact.Point),
            AcousticBus(propagation),
            (upperLanding ? -20f : -23f) - propagation.TotalLossDb,
            upperLanding ? 1.1f : 0.87f,
            upperLanding ? 1.16f : 0.46f);
    }

    private void PlayFootstep(
        ActorState actor,
        AcousticSurface surface,
        FootstepGait gait,
        FootstepAcoustics? preparedMix = null)
    {
        // With no voice pool, nothing plays and the sequence does not advance.
        if (_footstepVoices.Count == 0) return;
        var mix = preparedMix ?? FootstepMix(
            actor, surface, _localFootstepState.Sequence, gait);
        // The voice is stopped before its stream is swapped, so a reused voice cuts off its
        // previous step.
        var voice = _footstepVoices[_localFootstepState.TakeVoiceIndex(_footstepVoices.Count)];
        voice.Stop();
        voice.Stream = SelectFootstepSound(actor, surface, _localFootstepState);
        voice.PitchScale = mix.Pitch;
        voice.VolumeDb = mix.ImpactVolumeDb;
        voice.Play();
        // The sequence advances only after the step plays, so the next mix and the next stride
        // foot both see the new value.
        _localFootstepState.AdvanceSequence();
    }

    private void StopFootstepVoices()
    {
        foreach (var voice in _footstepVoices) voice.Stop();
    }

    private void DisposeFootstepAudio()
    {
        DisposeSpatialFootstepEmitters();
        StopFootstepVoices();
        foreach (var voice in _footstepVoices)
        {
            // The stream is detached before each voice is freed.
            voice.Stream = null;
            voice.Free();
        }
        _footstepVoices.Clear();
        _woodFootsteps = _stoneFootsteps = _carpetFootsteps = _hunterBootsteps = _wetFootsteps = _bloodFootsteps = [];
        _stairFootsteps = _heavyStairFootsteps = _debrisFootsteps = [];
        _grassFootsteps = _gravelFootsteps = _concreteFootsteps = [];
    }

    private static FootstepAcoustics FootstepMix(
        ActorState actor,
        AcousticSurface surface,
        int sequence,
        FootstepGait gait)
    {
        var surfaceMix = AcousticRules.FootstepFor(surface, sequence, gait);
        // Survivors keep the surface volume, but their pitch is clamped to 0.7–1.02 and their
        // stride comes from SurvivorStride.
        if (actor.Team != Team.Haunted)
            return surfaceMix with
            {
                Pitch = Math.Clamp(surfaceMix.Pitch, 0.7f, 1.02f),
                StrideLength = FootstepPlaybackState.SurvivorStride(
                    actor, surface == AcousticSurface.Stairs)
            };
        // Archetypes not listed keep the surface values. A Wraith on a surface pitch of 1.0, for
        // example, gets 1.04, 9 dB quieter, with a stride 1.14 times as long.
        var (pitch, gain, stride) = actor.HunterArchetype switch
        {
            HunterArchetype.Mourner => (-0.06f, 2f, 1.03f),
            HunterArchetype.Wraith => (0.04f, -9f, 1.14f),
            HunterArchetype.Caretaker => (-0.11f, 3.5f, 1.1f),
            HunterArchetype.PorcelainDoll => (0.13f, -4f, 0.76f),
            _ => (0f, 0f, 1f)
        };
        // A Mourner on a surface pitch of 1.0 gets 0.94 at +2 dB, with a stride 1.03 times as long.
        // Pitch stays within 0.68 to 1.08.
        return new FootstepAcoustics(
            Math.Clamp(surfaceMix.Pitch + pitch, 0.68f, 1.08f),
            surfaceMix.ImpactVolumeDb + gain,
            surfaceMix.StrideLength * stride);
    }

    private void BuildHunterAudio()
    {
        // Loads twelve 2050 ms hunter tells. This is empty when the file does not fit that exact
        // length, while the Mourner cues are always synthesised.
        _hunterCueTakes = LoadPcmTakes("res://assets/audio/cc0/hunter_tells.wav", 12, 2050);
        _mournerCueTakes = Enumerable.Range(0, HunterCueVariants).Select(HorrorAudio.MournerTell).ToArray();
        ConfigureHunterTransmission(HunterDoorBus, 1480f);
    }

    private static void ConfigureHunterTransmission(string name, float cutoff)
    {
        // Makes sure the bus exists, routes it into the room bus, and fits a low-pass filter at
        // the given cutoff with resonance 0.1.
        var bus = EnsureAudioBus(name);
        AudioServer.SetBusSend(bus, RoomAudioBus);
        EnsureBusEffect<AudioEffectLowPassFilter>(bus, () => new AudioEffectLowPassFilter
        {
            CutoffHz = cutoff,
            Resonance = 0.1f
        });
    }
}
