using System.Media;
using TormeTec.Core;

namespace TormeTec.App.Capture;

/// <summary>
/// The shutter sound played when a fresh capture appears on the Canvas: off, a soft
/// pop, or a camera shutter. The pop is an embedded resource; the shutter is
/// synthesized. Only fresh captures play it.
/// </summary>
internal static class CaptureSound
{
    public enum Kind
    {
        Pop,
        Camera,
        Off,
    }

    /// <summary>The display name of a kind.</summary>
    public static string Name(Kind k) => k switch
    {
        Kind.Pop => "Pop",
        Kind.Camera => "Camera",
        _ => "Off",
    };

    public static readonly Kind[] All = [Kind.Pop, Kind.Camera, Kind.Off];

    /// <summary>
    /// Set by the tests, which turn on the Canvas shortcuts through the same paths a
    /// user does: a capture there would make a sound for no listener.
    /// </summary>
    public static bool Silent { get; set; }

    /// <summary>
    /// Counts every request to make the sound, silenced or not: the tests' view of
    /// "the shutter fired".
    /// </summary>
    public static int PlaysForTest { get; private set; }

    /// <summary>The .wav bytes for a kind, or null when it has none to play.</summary>
    public static byte[]? Wave(Kind k)
    {
        switch (k)
        {
            case Kind.Pop:
                using (var s = typeof(CaptureSound).Assembly.GetManifestResourceStream("capture-pop.wav"))
                {
                    // A missing resource leaves Pop silent rather than failing.
                    if (s is null) return null;
                    using var ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            case Kind.Camera:
                return Shutter();
            default:
                return null;
        }
    }

    private static readonly Dictionary<Kind, SoundPlayer> players = [];

    /// <summary>
    /// The loaded player for a kind, made once on first use and after that just played.
    /// </summary>
    /// <returns>The player, or null when the kind has no sound or one would not load.</returns>
    private static SoundPlayer? Player(Kind k)
    {
        // Only players that loaded are kept. A kind that yields no wave or fails to load is
        // rebuilt and retried on every call.
        if (players.TryGetValue(k, out var p)) return p;
        var wave = Wave(k);
        if (wave is null) return null;
        // The stream stays with the player for as long as the player is cached.
        p = new SoundPlayer(new MemoryStream(wave));
        try { p.Load(); }
        catch (Exception e) when (e is InvalidOperationException or IOException) { return null; }
        players[k] = p;
        return p;
    }

    /// <summary>
    /// Loads the chosen sound's player ahead of a capture, so the shutter then answers
    /// with the player already in memory.
    /// </summary>
    public static void Prepare() => Player(Prefs.CaptureSoundKind);

    /// <summary>Plays a capture kind from memory; silent, and a no-op for Off.</summary>
    public static void Play(Kind k)
    {
        // Counted before the Silent check, so the tests still see a shutter that made no sound.
        PlaysForTest++;
        if (Silent || k == Kind.Off) return;
        try { Player(k)?.Play(); }
        catch (Exception e) when (e is InvalidOperationException or IOException) { AppLog.Write("capture sound: " + e.Message); }
    }

    /// <summary>Plays the chosen fresh-capture sound.</summary>
    public static void Shot() => Play(Prefs.CaptureSoundKind);

    /// <summary>
    /// Two close clicks of filtered noise with a low decaying tone, in 160 ms of
    /// samples. Built from scratch with a deterministic seed, so the sound is the same
    /// every time.
    /// </summary>
    private static byte[] Shutter()
    {
        const int sampleRate = 48000;
        // 48000 * 4 / 25 = 7680 samples, which is 160 ms at 48 kHz and 15360 bytes of 16-bit data.
        var samples = new short[sampleRate * 4 / 25];
        // Both clicks draw from this one generator in call order, so reordering or adding Click
        // calls changes the noise of every later click.
        var rnd = new Random(3);
        // The filter state is shared, so the second click starts from where the first left the
        // filter.
        double lowpass = 0;

        void Click(double at, double gain, double decayMs)
        {
            int start = (int)(at * sampleRate);
            // The bound keeps start + i inside the buffer. The second click starts at sample 3600.
            for (int i = 0; i < samples.Length - start; i++)
            {
                double t = i / (double)sampleRate;
                double env = Math.Exp(-t * 1000 / decayMs);
                // The envelope drops below 0.001 after decayMs * ln(1000), about 62 ms at 9 ms and
                // 83 ms at 12 ms. So the 12 ms click starting at 75 ms ends near 158 ms, just
                // inside the buffer.
                if (env < 0.001) break;
                double noise = rnd.NextDouble() * 2 - 1;
                // A one-pole lowpass over the noise.
                lowpass += (noise - lowpass) * 0.45;
                double tone = Math.Sin(2 * Math.PI * 180.0 * t) * Math.Exp(-t * 1000 / 6);
                var v = (lowpass * 0.8 + tone * 0.35) * env * gain * 32767;
                // A few overlapping clicks can sum past the clip, so clamp before the cast.
                samples[start + i] = (short)Math.Clamp(samples[start + i] + v, short.MinValue, short.MaxValue);
            }
        }
        // A lighter, longer second click after the first.
        Click(0.000, 0.55, 9);
        Click(0.075, 0.38, 12);

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        int dataBytes = samples.Length * 2;
        // The header is 44 bytes, and the RIFF size counts everything after its own 8, hence 36 +
        // dataBytes.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + dataBytes);
        w.Write("WAVE"u8.ToArray()); w.Write("fmt "u8.ToArray()); w.Write(16);
        // PCM format 1, one channel. The byte rate and block align below assume mono 16-bit, so
        // they must change with the channel count or sample width.
        w.Write((short)1); w.Write((short)1); w.Write(sampleRate);
        w.Write(sampleRate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(dataBytes);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
