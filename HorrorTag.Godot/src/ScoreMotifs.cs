/*
 * Builds short musical cues as 16-bit stereo PCM at 16 kHz, one per house style and one per hunter
 * archetype. Location and Hunter each pick a Voice timbre and a fixed note list and pass them to
 * Render. Render adds enveloped sine tones into a mono buffer, normalizes it, adds a delayed echo
 * per channel and packs interleaved frames. CreateStream wraps those bytes in a Godot stream
 * declared with the same rate and layout.
 */
using System.Linq;
using Godot;
using HorrorTag.Core;

namespace HorrorTag.Godot;

internal static class ScoreMotifs
{
    const int SampleRate = 16_000;
    /// <summary>
    /// Voice fields in order: attack and release times in seconds, decay rate per second, overtone
    /// frequency multiple and level, and vibrato depth in radians.
    /// </summary>
    static readonly Voice Felt = new(0.17f, 0.95f, 1.6f, 2f, 0.26f, 0.015f);
    static readonly Voice Strings = new(0.62f, 0.92f, 0.16f, 2.01f, 0.20f, 0.085f);
    static readonly Voice Reed = new(0.38f, 0.76f, 0.30f, 3f, 0.19f, 0.035f);
    static readonly Voice Glass = new(0.28f, 1.08f, 0.36f, 2.71f, 0.19f, 0.03f);
    static readonly Voice Air = new(0.69f, 1.1f, 0.22f, 2.04f, 0.08f, 0.145f);

    /// <summary>
    /// Each Note gives a semitone pitch, start and sustain in seconds, and an optional strength; an
    /// enum value with no case throws.
    /// </summary>
    public static byte[] Location(HouseStyle style) => style switch
    {
        HouseStyle.Victorian => Render(Felt, new(62, 0, .85f), new(65, 1.45f, .8f), new(69, 2.5f, 1.35f), new(67, 4.55f, .7f, .75f), new(62, 5.85f, 1.25f, .8f)),
        HouseStyle.Farmhouse => Render(Reed, new(50, 0, 1.95f, .8f), new(57, .48f, 1.4f), new(55, 3.25f, .9f), new(53, 4.65f, 1.1f), new(50, 6.2f, 1.1f, .8f)),
        HouseStyle.Asylum => Render(Glass, new(61, 0, 1.75f), new(62, 1.25f, 2.7f, .62f), new(65, 3.75f, .8f), new(61, 5, 1, .7f), new(62, 6.25f, .85f)),
        HouseStyle.HuntingLodge => Render(Strings, new(50, 0, 2.8f, .75f), new(57, 1.1f, 2.15f), new(60, 3.35f, 1.4f), new(62, 4.65f, 1.35f), new(57, 6.55f, 1.15f, .72f)),
        HouseStyle.FloodedEstate => Render(Strings, new(58, 0, 2.1f), new(57, 1.7f, 2.15f, .76f), new(53, 3.6f, 1.8f), new(52, 5.15f, 1.85f, .65f), new(50, 6.55f, 1.8f, .85f)),
        HouseStyle.Outbuildings => Render(Air, new(57, 0, 1.25f), new(62, .85f, 2.1f), new(69, 3.35f, 1.15f, .8f), new(64, 4.95f, .95f, .65f), new(62, 6.35f, 1.3f)),
        HouseStyle.Observatory => Render(Glass, new(62, 0, 1.2f), new(65, 1.25f, .9f), new(69, 2.5f, 1.2f), new(72, 3.75f, 1.25f, .8f), new(69, 5, 1), new(64, 6.25f, 1.1f, .75f)),
        HouseStyle.RailDepot => Render(Felt, new(50, 0, 1.45f), new(53, 1.15f, 1.3f, .72f), new(57, 2.75f, 1.25f), new(55, 4.05f, 1.1f, .72f), new(50, 5.75f, 1.5f)),
        _ => throw new System.ArgumentOutOfRangeException(nameof(style))
    };

    public static byte[] Hunter(HunterArchetype hunter) => hunter switch
    {
        HunterArchetype.Caretaker => Render(Strings, new(50, 0, 2.6f), new(49, 2.45f, 1.5f, .86f), new(50, 4.3f, 2.2f), new(57, 5, 1.35f, .45f)),
        HunterArchetype.Wraith => Render(Air, new(65, 0, 1.2f, .75f), new(69, .9f, 2.2f), new(63, 3.7f, 1.4f), new(62, 5.05f, 2, .8f)),
        HunterArchetype.Poltergeist => Render(Glass, new(55, 0, .9f), new(62, 1.6f, .85f), new(58, 2.32f, .75f, .85f), new(65, 4.55f, .75f), new(55, 5.2f, 1.65f, .85f)),
        HunterArchetype.PorcelainDoll => Render(Felt, new(72, 0, .8f), new(69, .9f, .65f, .7f), new(74, 1.75f, 1.25f), new(72, 3.75f, .75f), new(69, 4.65f, .8f, .7f), new(61, 5.55f, 1.3f)),
        HunterArchetype.Mourner => Render(Reed, new(65, 0, 2.85f), new(64, 2.45f, 2.4f, .8f), new(62, 4.4f, 2.6f)),
        _ => throw new System.ArgumentOutOfRangeException(nameof(hunter))
    };

    public static AudioStreamWav CreateStream(byte[] samples) => new()
    {
        Format = AudioStreamWav.FormatEnum.Format16Bits,
        MixRate = SampleRate,
        Stereo = true,
        Data = samples
    };

    readonly record struct Voice(float Attack, float Release, float Decay, float OvertoneRatio, float OvertoneLevel, float Vibrato);
    readonly record struct Note(int Pitch, float Start, float Sustain, float Strength = 1);

    static byte[] Render(Voice voice, params Note[] notes)
    {
        // The buffer must reach the latest note end plus the release tail; for Victorian with
        // Felt, 5.85 + 1.25 + 0.95 gives 8.05 s, about 128,800 samples.
        var duration = notes.Max(note => note.Start + note.Sustain + voice.Release);
        var dry = new float[(int)System.MathF.Ceiling(duration * SampleRate)];
        foreach (var note in notes)
        {
            var first = (int)(note.Start * SampleRate);
            // Converts pitch to radians per sample, where pitch 69 is 440 Hz and 57 is 220 Hz,
            // each semitone being a factor of 2^(1/12).
            var frequency = 440.0f * System.MathF.Tau * System.MathF.Pow(2f, (note.Pitch - 69f) / 12f) / SampleRate;
            // The Min keeps the last write inside dry when float rounding pushes a note's end past
            // the computed length.
            var count = System.Math.Min(dry.Length - first, (int)((note.Sustain + voice.Release) * SampleRate));
            for (var sample = 0; sample < count; sample++)
            {
                var time = sample / (float)SampleRate;
                // Attack rises over voice.Attack seconds and release falls to zero over the final
                // voice.Release seconds, both shaped by SmoothEnvelope; vibrato below wobbles the
                // phase at 4.4 Hz.
                var attack = SmoothEnvelope(time / voice.Attack);
                var release = SmoothEnvelope((note.Sustain + voice.Release - time) / voice.Release);
                var phase = frequency * sample + voice.Vibrato * System.MathF.Sin(time * System.MathF.Tau * 4.4f);
                var fundamental = System.MathF.Sin(phase);
                var overtone = System.MathF.Sin(phase * voice.OvertoneRatio) * voice.OvertoneLevel;
                dry[first + sample] += (fundamental + overtone) * attack * release * System.MathF.Exp(-voice.Decay * time) * note.Strength;
            }
        }
        // Scales the loudest dry sample to 0.53, so a peak plus a full echo tap reaches about 0.53
        // × 1.13 ≈ 0.6 before clamping.
        var gain = 0.53f / dry.Max(System.MathF.Abs);
        // Four bytes per frame (two 16-bit channels), plus 4,500 extra frames so the 4,499-sample
        // echo tail fits after the dry signal.
        var data = new byte[(dry.Length + 4499 + 1) * 4];
        for (var index = 0; index < data.Length / 4; index++)
        {
            var sample = Sample(index);
            float Sample(int position) => position < 0 || position >= dry.Length ? 0 : dry[position];
            // Left echoes after 3,031 samples (about 0.19 s), right after 4,499 (about 0.28 s),
            // each at 13%, spreading the mono source; out-of-range reads are silence.
            var left = (sample + Sample(index - 3031) * .13f) * gain;
            var right = (sample + Sample(index - 4499) * .13f) * gain;
            void Write(int offset, float value)
            {
                // Clamped to [-1, 1], scaled to the short range and stored low byte first.
                var pcm = (short)(System.Math.Clamp(value, -1, 1) * short.MaxValue);
                data[offset] = (byte)pcm;
                data[offset + 1] = (byte)(pcm >> 8);
            }
            Write(index * 4, left);
            Write(index * 4 + 2, right);
        }
        return data;
    }

    /// <summary>
    /// Smoothstep 3t² − 2t³ on t clamped to 0..1: 0.5 gives 0.5, with a flat slope at both ends.
    /// </summary>
    static float SmoothEnvelope(float time)
    {
        var clamped = System.Math.Clamp(time, 0, 1);
        return clamped * clamped * (3 - 2 * clamped);
    }
}
