using System.Buffers.Binary;
using System.Text;

namespace TormeTec.Core;

/// <summary>Reads the rotation a video was recorded at, out of the matrix each track carries in its <c>tkhd</c> box: 0 for footage with an identity matrix, 90, 180 or 270 for the quarter-turns.</summary>
public static class Mp4Rotation
{
    /// <summary>The rotation in degrees, one of 0, 90, 180, or 270, or null when the file is not a readable video, or no track has a matrix.</summary>
    public static int? Read(Stream file) => Track(file)?.Degrees;

    public static int? Read(string path) => Track(path)?.Degrees;

    /// <summary>The rotation and coded size of the video track, or of the first track with a matrix when no video track has one; null when there is none or the file cannot be read.</summary>
    public static (int Degrees, int Width, int Height)? Track(Stream file)
    {
        // The stream must be seekable, since Length and Position are used throughout. A box
        // claiming bytes past the end fails ReadExactly with EndOfStreamException, an IOException,
        // so a truncated file reads as null.
        try { return Find(file, 0, file.Length, 0); }
        catch (Exception ex) when (ex is IOException or ArgumentException) { return null; }
    }

    public static (int Degrees, int Width, int Height)? Track(string path)
    {
        // The opened file is disposed before this method returns.
        try { using var f = File.OpenRead(path); return Track(f); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The clockwise degrees, rounded onto the quarter-turn Quicktime and mp4 actually store. The matrix holds sin and cos of the angle, so that sin 90 lands on +1 and sin 270 on -1, which is what tells the two quarter-turns apart.</summary>
    public static int Degrees(double a, double b) => ((int)Math.Round(Math.Atan2(b, a) * 180 / Math.PI / 90) * 90 % 360 + 360) % 360;

    /// <summary>The boxes in one region, as their four-letter type, where their contents start, and where they end. The 32-bit size may be 1, meaning a 64-bit size follows the type, or 0, meaning the box runs to the end of the region.</summary>
    private static IEnumerable<(string Type, long Start, long End)> Boxes(Stream f, long from, long to)
    {
        var at = from;
        // Sixteen bytes, so a 64-bit size can land in bytes 8 to 15 behind the 8-byte header.
        var head = new byte[16];
        // A tail shorter than one header ends the list quietly.
        while (at + 8 <= to)
        {
            f.Position = at;
            f.ReadExactly(head, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(head);
            var type = Encoding.ASCII.GetString(head, 4, 4);
            var start = at + 8;
            // A box at offset 100 with size 1 has its contents start at 116.
            if (size == 1) { f.ReadExactly(head, 8, 8); size = (long)BinaryPrimitives.ReadUInt64BigEndian(head.AsSpan(8)); start = at + 16; }
            else if (size == 0) size = to - at;
            // A size smaller than its own header, or running past the region, stops the walk; the
            // boxes before it are still yielded. A 64-bit size too large for a long casts negative
            // and stops here too.
            if (size < 8 || at + size > to) yield break;
            yield return (type, start, at + size);
            // Each step moves at least 8 bytes, so the loop always ends.
            at += size;
        }
    }

    private static (int Degrees, int Width, int Height)? Find(Stream f, long from, long to, int depth)
    {
        // All headers at this level are read before any nested read moves the stream.
        foreach (var b in Boxes(f, from, to).ToList())
        {
            // Only the first top-level moov is looked at, because this branch always returns.
            if (b.Type == "moov" && depth == 0)
            {
                (int, int, int)? fallback = null;
                foreach (var t in Boxes(f, b.Start, b.End).ToList())
                {
                    if (t.Type != "trak") continue;
                    var (r, video) = Track(f, t.Start, t.End);
                    // The first video track with a tkhd wins; otherwise the first track of any
                    // kind that has one.
                    if (video && r != null) return r;
                    fallback ??= r;
                }
                return fallback;
            }
        }
        return null;
    }

    /// <summary>The matrix's rotation and the coded size of one track, and whether this track is video at all.</summary>
    private static ((int, int, int)? Track, bool Video) Track(Stream f, long from, long to)
    {
        (int, int, int)? track = null;
        var video = false;
        foreach (var b in Boxes(f, from, to).ToList())
        {
            if (b.Type == "tkhd")
            {
                // Version 1 widens the two clocks to 64 bits, which moves every field after them by twelve bytes.
                f.Position = b.Start;
                var version = f.ReadByte();
                // Version 0: 4 for version and flags, plus 20, plus 8, plus 8, puts the matrix at
                // Start + 40. Version 1 puts it at Start + 52.
                f.Position = b.Start + 4 + (version == 1 ? 32 : 20) + 8 + 8;
                var m = new byte[44];
                f.ReadExactly(m, 0, 44);
                // Matrix entries are 16.16 fixed point; the first two are passed to Degrees as cos
                // and sin.
                var a = BinaryPrimitives.ReadInt32BigEndian(m) / 65536.0;
                var c = BinaryPrimitives.ReadInt32BigEndian(m.AsSpan(4)) / 65536.0;
                // Width follows the nine 4-byte matrix entries and is also 16.16, so 0x07800000
                // gives 1920.
                var w = (int)Math.Round(BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(36)) / 65536.0);
                var h = (int)Math.Round(BinaryPrimitives.ReadUInt32BigEndian(m.AsSpan(40)) / 65536.0);
                track = (Degrees(a, c), w, h);
            }
            else if (b.Type == "mdia")
                // handler_type follows a version and three flag bytes and four pre-defined bytes.
                foreach (var c in Boxes(f, b.Start, b.End).ToList())
                    if (c.Type == "hdlr")
                    {
                        f.Position = c.Start + 8;
                        var h = new byte[4];
                        f.ReadExactly(h, 0, 4);
                        video = Encoding.ASCII.GetString(h) == "vide";
                    }
        }
        // A video track without a tkhd gives (null, true), which Find passes over.
        return (track, video);
    }
}
