/*
 * Receive-side voice buffer. Enqueue accepts only valid, newer packets, keeping at most six.
 * TryRead decodes one 20 ms frame per scheduled tick, or asks Opus to conceal a missing frame.
 * Arrival time, the next play time and both sequence counters are shared by the two paths. A stale
 * stream or a decode failure clears everything.
 */
using Concentus;

namespace HorrorTag.Networking;

public sealed class VoiceJitterBuffer : IDisposable
{
    private readonly Queue<byte[]> _packets = new();
    private readonly IOpusDecoder _decoder;
    private uint? _receivedSequence;
    private uint? _playedSequence;
    private double _lastArrival;
    private double _nextPlay;
    public int Count => _packets.Count;
    public bool Whisper { get; private set; }

    public VoiceJitterBuffer()
    {
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
        _decoder = OpusCodecFactory.CreateDecoder(VoicePacket.SampleRate, 1);
    }

    public bool Enqueue(byte[] packet, double now)
    {
        if (!VoicePacket.IsValid(packet) || !double.IsFinite(now)) return false;
        // After more than a second without packets the old stream is dropped, so sequence checks
        // restart.
        if (now - _lastArrival > 1) Clear();
        var sequence = VoicePacket.Sequence(packet);
        // The signed difference handles uint wraparound: a duplicate or older packet gives zero or
        // less and is refused.
        if (_receivedSequence is { } received && unchecked((int)(sequence - received)) <= 0) return false;
        _receivedSequence = sequence;
        _lastArrival = now;
        // Playback of a new stream starts 40 ms after its first packet, giving a small cushion.
        if (_packets.Count == 0 && _nextPlay == 0) _nextPlay = now + .04;
        _packets.Enqueue(packet);
        // Past six queued packets the oldest is dropped and playback is made due at once to catch
        // up.
        if (_packets.Count <= 6) return true;
        _packets.Dequeue();
        _nextPlay = now;
        return true;
    }

    /// <summary>
    /// Decodes one 20 ms frame per clock tick, or conceals a missing frame when the next queued
    /// packet is two or three sequence numbers ahead of the last one played.
    /// </summary>
    public bool TryRead(double now, out float[] samples)
    {
        var buffer = new float[VoicePacket.FrameSamples];
        if (!TryRead(now, buffer)) { samples = Array.Empty<float>(); return false; }
        samples = buffer;
        return true;
    }

    /// <summary>
    /// Allocation-free counterpart of <see cref="TryRead(double, out float[])"/> with the same
    /// concealment, restart, stale-stream, and exact-frame schedule semantics.
    /// </summary>
    public bool TryRead(double now, Span<float> samples)
    {
        if (samples.Length != VoicePacket.FrameSamples)
            throw new ArgumentException("Voice playback needs exactly one PCM frame.", nameof(samples));
        // An empty queue resets the schedule, so the next first packet gets the 40 ms cushion
        // again.
        if (_packets.Count == 0) { _nextPlay = 0; return false; }
        if (now - _lastArrival > .3) { Clear(); return false; }
        if (now < _nextPlay) return false;
        // The schedule steps 20 ms per frame but never lags more than 40 ms behind now; after a
        // 100 ms stall it resumes at now minus 40 ms.
        _nextPlay = Math.Max(_nextPlay + .02, now - .04);

        var packet = _packets.Peek();
        var sequence = VoicePacket.Sequence(packet);
        var gap = _playedSequence is uint played ? unchecked((int)(sequence - played)) : 1;
        // With last played 10, packet 12 or 13 is held and one frame is concealed, advancing
        // played to 11. Packet 11 or 14 and beyond is decoded directly.
        var conceal = gap is <= 3 and > 1;
        if (!conceal) _packets.Dequeue();
        Span<short> pcm = stackalloc short[VoicePacket.FrameSamples];
        try
        {
            var length = _decoder.Decode(
                conceal ? ReadOnlySpan<byte>.Empty : packet.AsSpan(VoicePacket.HeaderBytes), pcm,
                samples.Length);
            if (length != samples.Length) { Clear(); return false; }
            for (var i = 0; i < length; i++) samples[i] = pcm[i] / 32768f;
            _playedSequence = conceal ? _playedSequence + 1 : sequence;
            // The whisper flag comes from the peeked packet, including when a frame was concealed.
            Whisper = VoicePacket.IsWhisper(packet);
            return true;
        }
        catch (Exception error) when (error is OpusException or ArgumentException) { Clear(); return false; }
    }

    public void Clear()
    {
        _packets.Clear();
        _receivedSequence = _playedSequence = null;
        _nextPlay = 0;
        _decoder.ResetState();
    }

    public void Dispose() => _decoder.Dispose();
}
