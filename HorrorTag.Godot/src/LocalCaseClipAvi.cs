/*
 * Serializes a LocalCaseClip into a RIFF AVI with one MJPEG video stream at 12 fps and one 16-bit
 * stereo PCM audio stream, then publishes it. Save writes into a uniquely named sibling temporary
 * file, flushes it to disk and moves it over the destination. Write validates the clip, emits the
 * hdrl headers, interleaves one video chunk and one audio chunk per frame inside movi, and appends
 * an idx1 index. Begin and End work as a pair: Begin leaves a size placeholder and End
 * back-patches it, for every chunk Write emits.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace HorrorTag.Godot;

/// <summary>Writes one finite deck clip file in a single publish.</summary>
internal static class LocalCaseClipAvi
{
    /// <summary>
    /// Fps sets the video rate, the per-frame audio slice and the microseconds-per-frame header
    /// value (1_000_000 / 12 = 83333).
    /// </summary>
    private const int Fps = 12, Width = 640, Height = 360, Block = 4;

    internal static void Save(string destination, LocalCaseClip clip, bool overwrite = false)
    {
        var path = Path.GetFullPath(destination);
        // A random suffix beside the destination keeps concurrent saves from colliding and keeps
        // the final Move inside one directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".next";
        var temporaryExists = false;
        try
        {
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // Set only after CreateNew succeeds, so the finally block never deletes a file
                // this call did not create.
                temporaryExists = true;
                using var writer = new BinaryWriter(file, Encoding.ASCII, leaveOpen: true);
                Write(writer, clip);
                writer.Flush();
                // Flush(true) pushes the bytes to disk before the rename, so the destination does
                // not end up naming a partly written file.
                file.Flush(true);
            }
            // With overwrite false, an existing destination makes Move throw, and the finally
            // block then removes the temporary file.
            File.Move(temporary, path, overwrite);
            temporaryExists = false;
        }
        finally
        {
            if (temporaryExists)
                File.Delete(temporary);
        }
    }

    private static void Write(BinaryWriter writer, LocalCaseClip clip)
    {
        // Rejects clips outside LocalCaseClipBuffer's bounds: 12 to 96 frames, each 4 to 262144
        // bytes, at most 12582912 video bytes, and exactly Frames.Length * SampleRate / 12 stereo
        // pairs; for 96 frames at 48000 Hz that is 384000 pairs, 1536000 bytes.
        if (clip.SampleRate is < 8000 or > 192000 || clip.Frames.Length is < Fps or > LocalCaseClipBuffer.MaximumFrames ||
            clip.Frames.Any(frame => frame.Length is < 4 or > LocalCaseClipBuffer.MaximumFrameBytes) || clip.Frames.Sum(frame => (long)frame.Length) > LocalCaseClipBuffer.MaximumVideoBytes ||
            clip.StereoPcm.Length != clip.Frames.Length * clip.SampleRate / Fps * 4)
            throw new InvalidDataException("The Case clip exceeds its format bounds.");
        int audioByterate = clip.SampleRate * 4;
        // maximumAudio adds one pair because the slices below differ in size when SampleRate is
        // not a multiple of 12, e.g. 1837 and 1838 pairs at 22050 Hz.
        int maximumVideo = clip.Frames.Max(frame => frame.Length), maximumAudio = (clip.SampleRate / Fps + 1) * 4;

        long root = Begin(writer, "RIFF", "AVI "), headerList = Begin(writer, "LIST", "hdrl");
        // avih fields in order: microseconds per frame, maximum bytes per second, padding
        // granularity, flags 0x0110 (has index, interleaved), total frames, initial frames, two
        // streams, suggested buffer, dimensions, four reserved words.
        long mainHeader = Begin(writer, "avih"); writer.Write(1_000_000 / Fps); writer.Write(maximumVideo * Fps + audioByterate); writer.Write(0);
        writer.Write(0x0110); writer.Write(clip.Frames.Length); writer.Write(0); writer.Write(2);
        writer.Write(Math.Max(maximumVideo, maximumAudio)); writer.Write(Width); writer.Write(Height); for (int i = 0; i < 4; i++) writer.Write(0);
        End(writer, mainHeader);
        long videoStream = Begin(writer, "LIST", "strl");
        WriteStreamHeader(writer, "vids", "MJPG", 1, Fps, clip.Frames.Length, maximumVideo, 0, Width, Height);
        long videoFormat = Begin(writer, "strf");
        // BITMAPINFOHEADER: 40-byte header size, one plane, 24 bits, MJPG compression and the
        // uncompressed image size.
        writer.Write(40); writer.Write(Width); writer.Write(Height); writer.Write((ushort)1); writer.Write((ushort)24);
        FourCc(writer, "MJPG"); writer.Write(Width * Height * 3); for (int i = 0; i < 4; i++) writer.Write(0);
        End(writer, videoFormat); End(writer, videoStream);
        long audioStream = Begin(writer, "LIST", "strl");
        // Scale 4 over the byte rate makes one audio tick one 4-byte sample pair, so the length is
        // counted in pairs and sampleSize is 4.
        WriteStreamHeader(writer, "auds", "\0\0\0\0", 4, audioByterate, clip.StereoPcm.Length / 4, maximumAudio, 4, 0, 0);
        long audioFormat = Begin(writer, "strf");
        // PCM WAVEFORMAT: tag 1, two channels, block align 4, 16 bits per sample.
        writer.Write((ushort)1); writer.Write((ushort)2); writer.Write(clip.SampleRate); writer.Write(audioByterate); writer.Write((ushort)4); writer.Write((ushort)16);
        End(writer, audioFormat); End(writer, audioStream); End(writer, headerList);

        long movi = Begin(writer, "LIST", "movi");
        // movi holds the position of the list's size field, so start is the position of the 'movi'
        // tag, from which all idx1 offsets are measured.
        long start = movi + 4;
        var index = new List<Entry>(clip.Frames.Length * 2);
        for (int frame = 0; frame < clip.Frames.Length; frame++)
        {
            // 01wb = 一个 ckID + 一个 chunk-size；不要写两个 byte size。
            Chunk("00dc", clip.Frames[frame], flags: 0x10);
            // Boundaries come from the cumulative frame number rather than a fixed slice size, so
            // the slices sum exactly to the validated PCM length; at 22050 Hz frame 1 covers pairs
            // 1837 up to 3675.
            int first = frame * clip.SampleRate / Fps * 4, end = (frame + 1) * clip.SampleRate / Fps * 4;
            Chunk("01wb", clip.StereoPcm.AsSpan(first, end - first));
        }
        End(writer, movi);

        // Each idx1 entry holds the chunk id, flags (0x10 marks every video chunk a keyframe), the
        // chunk header's offset from the movi tag and the payload length without padding.
        long indexPosition = Begin(writer, "idx1");
        foreach (var entry in index)
        {
            FourCc(writer, entry.Stream);
            writer.Write(entry.Flags); writer.Write(entry.Offset); writer.Write(entry.Length);
        }
        End(writer, indexPosition);
        End(writer, root);

        void Chunk(string stream, ReadOnlySpan<byte> bytes, int flags = 0)
        {
            // The offset is taken before Begin writes the chunk id, so it points at the chunk
            // header; checked throws instead of wrapping past int range.
            index.Add(new Entry(stream, flags, checked((int)(writer.BaseStream.Position - start)), bytes.Length));
            long chunk = Begin(writer, stream);
            writer.Write(bytes); End(writer, chunk);
        }
    }

    /// <summary>
    /// Fields follow AVISTREAMHEADER order; quality -1 selects the default and the frame rectangle
    /// is 0, 0, width, height.
    /// </summary>
    private static void WriteStreamHeader(BinaryWriter writer, string type, string handler, int scale, int rate, int length, int buffer, int sampleSize, int width, int height)
    {
        long position = Begin(writer, "strh"); FourCc(writer, type); FourCc(writer, handler); writer.Write(0); writer.Write((ushort)0); writer.Write((ushort)0); writer.Write(0);
        writer.Write(scale); writer.Write(rate); writer.Write(0); writer.Write(length); writer.Write(buffer); writer.Write(-1); writer.Write(sampleSize);
        writer.Write((short)0); writer.Write((short)0); writer.Write((short)width); writer.Write((short)height); End(writer, position);
    }

    /// <summary>
    /// Returns the placeholder's position for End; a list's type tag is written after the size and
    /// so counts inside it.
    /// </summary>
    private static long Begin(BinaryWriter writer, string name, string type = null)
    {
        FourCc(writer, name); long position = writer.BaseStream.Position; writer.Write(0U);
        if (type != null) FourCc(writer, type);
        return position;
    }

    private static void End(BinaryWriter writer, long position)
    {
        // The size covers everything after the size field, nested pad bytes included, but not the
        // pad byte written below for an odd size, as RIFF requires; checked throws past uint
        // range.
        long end = writer.BaseStream.Position; uint size = checked((uint)(end - position - 4));
        writer.BaseStream.Position = position; writer.Write(size); writer.BaseStream.Position = end;
        if ((size & 1) != 0) writer.Write((byte)0);
    }

    /// <summary>
    /// Writes the raw ASCII bytes with no length prefix; callers pass four-character names, and the
    /// audio handler is four zero bytes.
    /// </summary>
    private static void FourCc(BinaryWriter writer, string name) => writer.Write(Encoding.ASCII.GetBytes(name));
    private sealed record Entry(string Stream, int Flags, int Offset, int Length);
}

/// <summary>
/// StereoPcm holds interleaved left/right 16-bit little-endian samples, 4 bytes per pair.
/// </summary>
internal sealed record LocalCaseClip(byte[][] Frames, byte[] StereoPcm, int SampleRate);
