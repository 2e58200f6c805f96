/*
 * Fixed layout for voice packets: a 6-byte header, then an Opus frame. The whole packet is at most
 * 512 bytes. Playback frames are 480 samples, which is 20 ms at 24 kHz.
 */
namespace HorrorTag.Networking;

/// <summary>
/// Version byte, little-endian sequence (uint32), flags (bit 0 = whisper), opaque raw Opus frame.
/// </summary>
public static class VoicePacket
{
    public const byte Version = 1;
    public const int HeaderBytes = 6;
    public const int MaximumBytes = 512;
    public const int SampleRate = 24_000;
    public const int FrameSamples = 480;
    public const float SpeechRange = 24f;
    public const float WhisperRange = 7f;

    public static bool IsValid(ReadOnlySpan<byte> packet)
    {
        // A valid packet has at least one payload byte and version 1, and its flags byte may set
        // only bit 0.
        return packet.Length is > HeaderBytes and <= MaximumBytes && packet[0] == Version && (packet[5] & 0xfe) == 0;
    }
    public static uint Sequence(ReadOnlySpan<byte> packet)
        => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(packet[1..]);
    public static bool IsWhisper(ReadOnlySpan<byte> packet) => packet[5] == 1;
    public static byte[] Encode(uint sequence, bool whisper, ReadOnlySpan<byte> opus)
    {
        // The payload must be 1 to 506 bytes so the packet stays within the 512-byte maximum.
        if (opus.Length is < 1 or > MaximumBytes - HeaderBytes) throw new ArgumentOutOfRangeException(nameof(opus));
        var packet = new byte[opus.Length + HeaderBytes];
        packet[0] = Version;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(1), sequence);
        packet[5] = whisper ? (byte)1 : (byte)0;
        opus.CopyTo(packet.AsSpan(HeaderBytes));
        return packet;
    }
}
