/*
 * Sends five frames of a 440 Hz tone through VoiceEncoder and VoiceJitterBuffer. It checks
 * sequence numbers, the whisper flag per frame and refusal of repeated and late packets. It also
 * checks the initial playout delay and the concealment of the one packet that never arrives.
 */
using HorrorTag.Networking;
using Xunit;

namespace HorrorTag.Tests.Networking;

public class VoiceTests
{
    [Fact]
    public void Opus_voice_plays_in_order_refuses_late_and_duplicate_packets_and_conceals_a_lost_one()
    {
        // 48 kHz input, so 960 samples make one 20 ms frame at the 24 kHz voice rate.
        var tone = Enumerable.Range(0, 960 * 5).Select(i => 0.5f * MathF.Sin(2f * MathF.PI * 440f * i / 48_000f)).ToArray();
        var packets = new List<byte[]>();
        using var encoder = new VoiceEncoder();
        // The 4800 samples are pushed as 1920, 960 and 1920, giving packets 1–2, whispered packet
        // 3 and packets 4–5.
        encoder.Push(tone.AsSpan(0, 1920), 48_000, whisper: false, packets.Add);
        encoder.Push(tone.AsSpan(1920, 960), 48_000, whisper: true, packets.Add);
        encoder.Push(tone.AsSpan(2880), 48_000, whisper: false, packets.Add);
        Assert.Equal([1u, 2u, 3u, 4u, 5u], packets.Select(packet => VoicePacket.Sequence(packet)));

        using var buffer = new VoiceJitterBuffer();
        Assert.True(buffer.Enqueue(packets[0], 10.00));
        Assert.False(buffer.Enqueue(packets[0], 10.00));   // duplicate
        Assert.True(buffer.Enqueue(packets[1], 10.02));
        Assert.True(buffer.Enqueue(packets[2], 10.04));
        Assert.False(buffer.Enqueue(packets[1], 10.05));   // late
        Assert.True(buffer.Enqueue(packets[4], 10.08));    // packet 4 is lost
        Assert.False(buffer.TryRead(10.03, out _));        // the first frame waits 40 ms

        var played = new List<(bool Whisper, float Peak, int Queued)>();
        // Reading every 20 ms from 10.04 yields packets 1, 2 and 3, then a concealed frame for
        // missing packet 4, then packet 5. After that TryRead returns false and the loop ends.
        for (var now = 10.04; buffer.TryRead(now, out var samples); now += 0.02)
        {
            Assert.Equal(VoicePacket.FrameSamples, samples.Length);
            played.Add((buffer.Whisper, samples.Max(MathF.Abs), buffer.Count));
        }
        Assert.Equal([false, false, true, false, false], played.Select(frame => frame.Whisper));
        // The concealed frame keeps packet 5 queued; it plays next.
        Assert.Equal([3, 2, 1, 1, 0], played.Select(frame => frame.Queued));
        // A peak above 0.2 from a 0.5-amplitude tone shows that decoded frames carry the signal
        // rather than silence.
        Assert.True(played.Max(frame => frame.Peak) > 0.2f);
    }
}
