/*
 * Keeps the last few seconds of encoded frames and stereo audio so a fixed-rate clip can be cut on
 * demand. AppendFrame queues timestamped JPEGs and evicts them by count, total bytes and age;
 * AppendAudio writes gain-scaled samples into a ring of 16-bit pairs. Freeze resamples the queued
 * frames onto a 12 fps grid ending at the newest frame and copies the matching audio window into a
 * LocalCaseClip for LocalCaseClipAvi.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace HorrorTag.Godot;

/// <summary>A bounded circular finished-frame buffer. The fixed 640&times;360 logical card keeps JPEG keyframes inside an 8-second/12 MB clip.</summary>
internal sealed class LocalCaseClipBuffer
{
    internal const int Width = 640, Height = 360, FramesPerSecond = 12, Seconds = 8;
    internal const int MaximumFrames = 96, MaximumFrameBytes = 262144, MaximumVideoBytes = 12582912, AudioFrameBytes = 4;
    private const long Microseconds = 1_000_000;
    private readonly Queue<Frame> _video = new();
    private readonly short[] _audio;
    private readonly int _sampleRate;
    private int _videoBytes;
    private long _samplePairs, _lastAudioTime;

    internal LocalCaseClipBuffer(int sampleRate)
    {
        if (sampleRate is < 8000 or > 192000) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _sampleRate = sampleRate;
        // Nine seconds of interleaved stereo, one more than the video window; the even length
        // keeps index + 1 in range.
        _audio = new short[sampleRate * (Seconds + 1) * 2];
    }

    internal void AppendFrame(long time, byte[] jpeg)
    {
        // Out-of-range JPEGs are dropped silently, matching the per-frame bounds Write checks.
        if (jpeg.Length is < 4 or > MaximumFrameBytes) return;
        _video.Enqueue(new Frame(time, jpeg));
        _videoBytes += jpeg.Length;
        // The frame just added meets none of these conditions, so Peek never runs on an empty
        // queue.
        while (_video.Count > MaximumFrames || _videoBytes > MaximumVideoBytes || _video.Peek().At < time - Seconds * Microseconds)
            _videoBytes -= _video.Dequeue().Jpeg.Length;
    }

    internal void AppendAudio(long time, ReadOnlySpan<Vector2> samples, float gain)
    {
        foreach (var sample in samples)
        {
            int index = (int)((_samplePairs * 2) % _audio.Length);
            _audio[index] = ToPcm(sample.X * gain);
            _audio[index + 1] = ToPcm(sample.Y * gain);
            _samplePairs++;
        }
        // _lastAudioTime is the time of the newest non-empty batch, and Freeze treats _samplePairs
        // as the counter value at that time.
        if (samples.Length > 0) _lastAudioTime = time;
    }

    internal LocalCaseClip Freeze(long time)
    {
        // Null when fewer than two frames exist or the newest is more than a third of a second
        // old.
        if (_video.Count < 2 || time - _video.Last().At > Microseconds / 3) return null;
        var frames = _video.ToArray();
        long end = frames[^1].At;
        // Frames spanning 5.5 s give 1 + 66 = 67 slots; reaching the 12-slot minimum needs a span
        // of at least 11/12 s.
        int count = Math.Min(MaximumFrames, 1 + (int)((end - frames[0].At) * FramesPerSecond / Microseconds));
        if (count < FramesPerSecond) return null;
        long firstTime = end - ((count - 1) * Microseconds / FramesPerSecond);
        var output = new byte[count][];
        long jpegBytes = 0;
        int source = 0;
        for (int frame = 0; frame < output.Length; frame++)
        {
            long target = firstTime + (frame * Microseconds / FramesPerSecond);
            while (source + 1 < frames.Length && frames[source + 1].At <= target) source++;
            output[frame] = frames[source].Jpeg;
            jpegBytes += output[frame].Length;
        }
        // Repeated frames count again here, so the total can exceed what the queue itself held.
        if (jpegBytes > MaximumVideoBytes) return null;
        int samples = count * _sampleRate / FramesPerSecond;
        // Estimated pair counter at one frame past the last video frame, extrapolated from the
        // last audio batch; it can fall below or above _samplePairs.
        long newest = _samplePairs + (end + Microseconds / FramesPerSecond - _lastAudioTime) * _sampleRate / Microseconds;

        long earliest = Math.Max(0, _samplePairs - _audio.Length / 2);
        var audio = new byte[samples * 4];
        for (int sample = 0; sample < samples; sample++)
        {
            long pair = newest - samples + sample;
            // Pairs not yet written or already overwritten in the ring stay silent.
            if (pair < earliest || pair >= _samplePairs) continue;
            int index = (int)((pair * 2) % _audio.Length);
            BinaryPrimitives.WriteInt16LittleEndian(audio.AsSpan(sample * 4, 2), _audio[index]);
            BinaryPrimitives.WriteInt16LittleEndian(audio.AsSpan(sample * 4 + 2, 2), _audio[index + 1]);
        }
        return new LocalCaseClip(output, audio, _sampleRate);
    }

    /// <summary>
    /// Clamps to [-1, 1], scales by 32767 and rounds; NaN and infinities become 0.
    /// </summary>
    private static short ToPcm(float sample) => float.IsFinite(sample) ? (short)MathF.Round(Math.Clamp(sample, -1, 1) * short.MaxValue) : (short)0;
    private sealed record Frame(long At, byte[] Jpeg);
}
