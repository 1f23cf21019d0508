using System.Buffers.Binary;
using System.Text;
using TormeTec.Core;

namespace TormeTec.App.Pdf;

/// <summary>
/// Frames of a video, before any is taken: the turn a phone recorded at, read out of the file's track
/// header and set upright; the moments offered and how a time is written, typed and said; and a file
/// that only calls itself a video, turned away.
/// </summary>
internal static class VideoImportChecks
{
    public static void Run(Action<string, Func<bool>> check, string folder)
    {
        var dir = Path.Combine(folder, "video-import");
        Directory.CreateDirectory(dir);

        // A phone's portrait video: coded 1920×1080, its matrix a quarter turn clockwise.
        var portrait = Path.Combine(dir, "portrait.mp4");
        File.WriteAllBytes(portrait, Mp4(Track(0, 1, -1, 0, 1920, 1080, "vide")));
        var read = Mp4Rotation.Track(portrait);
        check($"video: a phone's quarter turn is read from its track ({read})", () =>
            read == (90, 1920, 1080) && Mp4Rotation.Read(portrait) == 90
            && VideoRules.Upright(1920, 1080, 90) == (1080, 1920) && VideoRules.PixelScale(1080, 1920) == 2);

        // The sound track comes first and has no turn; the video's half turn is the one taken.
        using (var both = new MemoryStream(Mp4(Track(1, 0, 0, 1, 0, 0, "soun"), Track(-1, 0, 0, -1, 1280, 720, "vide"))))
            check("video: the video track's turn wins over another track's", () => Mp4Rotation.Track(both) == (180, 1280, 720));
        using (var nothing = new MemoryStream(Encoding.ASCII.GetBytes("not a video at all, only named like one")))
            check("video: a file with no movie in it has no turn", () => Mp4Rotation.Track(nothing) is null);

        var times = VideoRules.Times(95);
        check($"video: a 1:35 video offers a frame every 5 s ({times.Count} of them), from the start, all before the end", () =>
            VideoRules.Interval(95) == 5 && times.Count == 19 && times[0] == 0 && times[^1] == 90
            && VideoRules.Subtitle(times.Count, 5, 95, 19) == "19 frames, one every 5 s, from a 1:35 video");
        check("video: a moment is written, typed and said the same way", () =>
            VideoRules.Label(65.5) == "1:05.5" && VideoRules.Label(3723) == "1:02:03"
            && VideoRules.Parse("1:20") == 80 && VideoRules.Parse("1:75") is null && VideoRules.Parse("80.5") == 80.5
            && VideoRules.AddProblem("2:00", 95) == "The video is 1:35 long" && VideoRules.AddProblem("soon", 95) == "Type a time like 1:20"
            && VideoRules.Spoken(5, 1, 19) == "Frame 2 of 19, at 0:05" && VideoRules.SourcePage(5, 95) == "0:05 of 1:35");

        var fake = Path.Combine(dir, "fake.mp4");
        File.WriteAllText(fake, "not a video at all, only named like one");
        var opened = Task.Run(() => VideoFrames.OpenAsync(fake, CancellationToken.None));
        var finished = opened.Wait(TimeSpan.FromSeconds(20));
        check("video: a file named like a video that is not one is not opened", () =>
            VideoRules.IsVideo(fake) && finished && opened.Result is null);
    }

    /// <summary>A movie box holding the tracks, after a file-type box.</summary>
    static byte[] Mp4(params byte[][] tracks) =>
        [.. Box("ftyp", Encoding.ASCII.GetBytes("isom\0\0\u0002\0isommp41")), .. Box("moov", [.. tracks.SelectMany(t => t)])];

    /// <summary>One track: its header with the matrix's first four numbers and its coded size, and its handler.</summary>
    static byte[] Track(int a, int b, int c, int d, int width, int height, string handler)
    {
        var header = new byte[84];   // version 0: flags, two clocks, id, reserved, duration, then 16 bytes, the matrix and the size
        void Fixed(int at, double value) => BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(at), (int)(value * 65536));
        Fixed(40, a);
        Fixed(44, b);
        Fixed(52, c);
        Fixed(56, d);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(72), 1 << 30);   // w, the matrix's last number
        Fixed(76, width);
        Fixed(80, height);
        var hdlr = new byte[25];
        Encoding.ASCII.GetBytes(handler).CopyTo(hdlr, 8);
        return Box("trak", [.. Box("tkhd", header), .. Box("mdia", Box("hdlr", hdlr))]);
    }

    static byte[] Box(string type, byte[] content)
    {
        var box = new byte[8 + content.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type).CopyTo(box, 4);
        content.CopyTo(box, 8);
        return box;
    }
}
