/*
 * Declares the nested audio types that GameRoot uses. Each HunterCueEmitter wraps one 3D player
 * and carries its own cue timing, urgency, gain and the HunterSoundRoute last chosen for it.
 * HunterCueProfile.For supplies the fixed range, volume, pitch and interval values for each
 * archetype. SpatialFootstepEmitter owns a set of 3D voices plus their FootstepPlaybackState and
 * frees those voices when released, while FootstepContact describes where and on what surface a
 * step landed.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using FileAccess = Godot.FileAccess;
using HorrorTag.Core;
using HorrorTag.Networking;
using HorrorTag.Updates;
using Godot;

namespace HorrorTag.Godot;

public partial class GameRoot : Node3D
{
    private sealed partial record GarmentPanel(
        string Name,
        Vector3 Shoulder,
        Vector3 Hem,
        float TopWidth,
        float HemWidth,
        float Fold,
        float Fray);

    /// <summary>
    /// Only Player is fixed at construction; the schedule, urgency and gain fields start at zero,
    /// and Route starts as the default struct with Audible false until code assigns one.
    /// </summary>
    private sealed class HunterCueEmitter
    {
        public HunterCueEmitter(AudioStreamPlayer3D player, int variation)
        {
            Player = player;
            Variation = variation;
        }

        public AudioStreamPlayer3D Player { get; }
        public int Variation { get; set; }
        public ulong NextCueAt { get; set; }
        public ulong NextRouteCheck { get; set; }
        public float Urgency { get; set; }
        public float CueGainDb { get; set; }
        public HunterSoundRoute Route { get; set; }
    }

    private readonly record struct HunterSoundRoute(
        bool Audible,
        Vector3 Position,
        string Bus,
        float LossDb,
        float DirectProximity = 0f)
    {
        /// <summary>
        /// Any bus other than RoomAudioBus counts as muffled, so both door buses are muffled as
        /// well as through-door, while other non-room buses are muffled but not through-door.
        /// </summary>
        public bool IsMuffled => Bus != RoomAudioBus;
        public bool ThroughDoor => Bus is DoorEffectsBus or AjarDoorEffectsBus;
    }

    private readonly record struct HunterCueProfile(
        float Range,
        float VolumeDb,
        float Pitch,
        float Height,
        int RestInterval,
        int ChaseInterval,
        float ChasePitchChange,
        float ChaseGainDb,
        bool MovementOnly)
    {
        /// <summary>
        /// Archetypes without a row here throw, so a new HunterArchetype value needs a profile
        /// added before any cue is built for it; only Caretaker and PorcelainDoll have MovementOnly
        /// set.
        /// </summary>
        public static HunterCueProfile For(HunterArchetype archetype)
        {
            // Chase intervals are shorter than rest intervals for every archetype, so cues repeat
            // faster during a chase; for example, a Wraith goes from 5700 to 2200.
            return archetype switch
            {
                HunterArchetype.Wraith => new HunterCueProfile(21f, -13f, 0.82f, 1.85f, 5700, 2200, 0.06f, 3f, false),
                HunterArchetype.Poltergeist => new HunterCueProfile(15f, -16f, 0.87f, 1.55f, 7600, 2900, -0.03f, 3.5f, false),
                HunterArchetype.Caretaker => new HunterCueProfile(24f, -15f, 0.84f, 0.12f, 6200, 2000, 0.03f, 4f, true),
                HunterArchetype.PorcelainDoll => new HunterCueProfile(16f, -17f, 1.04f, 1.12f, 6100, 2030, 0.06f, 3f, true),
                HunterArchetype.Mourner => new HunterCueProfile(21f, -15f, 0.87f, 1.82f, 8400, 3400, -0.05f, 4f, false),
                _ => throw new ArgumentOutOfRangeException(nameof(archetype))
            };
        }
    }

    private sealed record ScoreMotifSamples(
        Dictionary<HouseStyle, byte[]> Locations,
        Dictionary<HunterArchetype, byte[]> Hunters);

    private sealed class SpatialFootstepEmitter
    {
        public SpatialFootstepEmitter(AudioStreamPlayer3D[] voices)
        {
            Voices = voices;
            Playback = new FootstepPlaybackState();
        }

        public AudioStreamPlayer3D[] Voices { get; }
        public FootstepPlaybackState Playback { get; }
        public int LastBootContact { get; set; }

        public void StopVoices()
        {
            foreach (var voice in Voices) voice.Stop();
        }

        /// <summary>
        /// Playback is stopped and each stream cleared before Free, and afterwards Voices still
        /// references the freed nodes, so the emitter must not be used again.
        /// </summary>
        public void Release()
        {
            StopVoices();
            foreach (var voice in Voices)
            {
                voice.Stream = null;
                voice.Free();
            }
        }
    }

    /// <summary>
    /// UpperLanding is optional and stays null unless a caller passes a value.
    /// </summary>
    private readonly record struct FootstepContact(
        Vector3 Point,
        int Floor,
        AcousticSurface Surface,
        bool? UpperLanding = null);

    private sealed partial record ListeningAnswer(
        string Cue,
        string Answer,
        bool Correct,
        int Plays);
}
