/*
 * Microphone capture policy and the Opus voice encoder. The policy decides when noise is detected
 * and when audio is sent; NoiseOnly detects but never transmits. The encoder averages incoming
 * float samples down to the 24 kHz voice rate. It fills fixed 480-sample frames, encodes each full
 * frame and hands it out as a sequenced VoicePacket through a callback.
 */
using Concentus;

namespace HorrorTag.Networking;

public enum MicrophoneMode { Off, NoiseOnly, PushToTalk, OpenMic }

public static class VoiceCapturePolicy
{
    public static bool DetectNoise(MicrophoneMode mode, bool playing, bool pushHeld)
        => playing && (mode is MicrophoneMode.NoiseOnly or MicrophoneMode.OpenMic ||
           mode == MicrophoneMode.PushToTalk && pushHeld);

    public static bool Transmit(MicrophoneMode mode, bool playing, bool pushHeld, bool connected)
        => connected && mode != MicrophoneMode.NoiseOnly && DetectNoise(mode, playing, pushHeld);
}

public sealed class VoiceEncoder : IDisposable
{
    private readonly IOpusEncoder _encoder;
    private readonly short[] _frame = new short[VoicePacket.FrameSamples];
    /// <summary>
    /// Room for the Opus payload only, so the encoded frame plus the header never exceeds the
    /// packet maximum.
    /// </summary>
    private readonly byte[] _compressed = new byte[VoicePacket.MaximumBytes - VoicePacket.HeaderBytes];
    private int _count;
    private int _inputRate;
    /// <summary>
    /// Fraction of an input sample still needed to finish the current output sample.
    /// </summary>
    private double _remaining;
    private double _sum;
    private uint _sequence;

    public VoiceEncoder()
    {
        OpusCodecFactory.AttemptToUseNativeLibrary = false;
        _encoder = OpusCodecFactory.CreateEncoder(VoicePacket.SampleRate, 1, Concentus.Enums.OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = 24_000;
        _encoder.Complexity = 5;
        _encoder.UseVBR = true;
        _encoder.UseDTX = false;
        _encoder.UseInbandFEC = true;
        _encoder.PacketLossPercent = 5;
    }

    /// <summary>
    /// Resamples mono samples from the given input rate to the 24 kHz voice rate and emits one
    /// packet through <paramref name="send"/> for every full frame.
    /// </summary>
    public void Push(ReadOnlySpan<float> samples, int inputRate, bool whisper, Action<byte[]> send)
    {
        if (inputRate is < 8_000 or > 192_000) throw new ArgumentOutOfRangeException(nameof(inputRate));
        // A rate change restarts frame, accumulator and encoder state, so audio at different rates
        // is never mixed in one frame.
        if (_inputRate != inputRate) { Reset(); _inputRate = inputRate; }
        // Each output sample averages step input samples: at 48 kHz step is 2, so two inputs make
        // one output, and at 44.1 kHz step is 1.8375, so input samples get split across outputs.
        var step = inputRate / (double)VoicePacket.SampleRate;
        if (_remaining <= 0) _remaining = step;

        foreach (var raw in samples)
        {
            // Non-finite samples become silence and the rest are clamped to [-1, 1] before
            // averaging.
            var sample = float.IsFinite(raw) ? Math.Clamp(raw, -1f, 1f) : 0f;
            var left = 1.0;
            while (left > 1e-9)
            {
                var take = Math.Min(left, _remaining);
                _sum += sample * take;
                _remaining -= take;
                left -= take;
                if (_remaining > 1e-9) continue;

                // The average is scaled to 16-bit, reduced to 0.55 for whisper, and clamped to the
                // short range.
                _frame[_count++] = (short)Math.Clamp(Math.Round((_sum / step) * (whisper ? .55 : 1) * 32767), short.MinValue, short.MaxValue);
                _remaining = step;
                _sum = 0;
                if (_count < _frame.Length) continue;

                var length = _encoder.Encode(_frame.AsSpan(), _frame.Length, _compressed.AsSpan(), _compressed.Length);
                // Sequence numbers start at 1 and increase with each packet sent.
                send(VoicePacket.Encode(++_sequence, whisper, _compressed.AsSpan(0, length)));
                _count = 0;
            }
        }
    }

    public void Reset()
    {
        _count = 0;
        _remaining = 0;
        _sum = 0;
        _encoder.ResetState();
        Array.Clear(_frame);
    }

    public void Dispose() => _encoder.Dispose();
}
