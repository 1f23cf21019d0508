namespace TormeTec.App.Talk;

/// <summary>
/// The microphone's sound as Whisper takes it: 16 kHz mono samples between -1 and 1, how loud a
/// piece of it is, whether there is a voice in it at all, and the silence it is padded with.
/// </summary>
internal static class TalkAudio
{
    /// <summary>Samples a second: the rate Whisper reads.</summary>
    public const int Rate = 16_000;

    /// <summary>The piece the voice is looked for in: 20 ms.</summary>
    private const int Frame = Rate / 50;

    /// <summary>The quietest a frame can be and still be speech, whatever the room's hum.</summary>
    private const float Quietest = 0.012f;

    /// <summary>How much speech, at least, makes a voice: 0.2 s.</summary>
    private const int VoicedFrames = 10;

    /// <summary>
    /// The microphone's 16-bit little-endian PCM as samples.
    /// </summary>
    /// <param name="pcm">The bytes the microphone recorded.</param>
    /// <returns>One sample per two bytes, between -1 and 1.</returns>
    public static float[] FromPcm16(ReadOnlySpan<byte> pcm)
    {
        // An odd last byte is dropped.
        var samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // The low byte comes first, and the cast to short carries the sign. The bytes 0x00,
            // 0x80 make -32768, which gives -1. The top value is 32767/32768, just under 1.
            samples[i] = (short)(pcm[2 * i] | pcm[2 * i + 1] << 8) / 32768f;
        }

        return samples;
    }

    /// <summary>
    /// How loud a piece is, for the badge: its level in decibels, from -50 dB (nothing) to -10 dB
    /// (a raised voice), as 0 to 1.
    /// </summary>
    /// <param name="piece">The samples.</param>
    /// <returns>0 for silence, 1 for loud speech.</returns>
    public static float Loudness(ReadOnlySpan<float> piece)
    {
        double rms = Rms(piece);
        if (rms <= 0)
        {
            return 0;
        }

        double db = 20 * Math.Log10(rms);
        // This maps -50 dB to 0 and -10 dB to 1. An RMS of 0.1 is -20 dB, which gives 0.75.
        return (float)Math.Clamp((db + 50) / 40, 0, 1);
    }

    /// <summary>
    /// Whether the sound holds a voice: enough 20 ms frames that stand well above the quietest
    /// ones, the room's own noise. Silence read by Whisper comes out as invented words.
    /// </summary>
    /// <param name="samples">All the sound so far.</param>
    /// <returns>True when there is speech to read.</returns>
    public static bool HasVoice(float[] samples)
    {
        // A frame is 320 samples, so under 3200 samples (0.2 s) there cannot be 10 voiced frames.
        int frames = samples.Length / Frame;
        if (frames < VoicedFrames)
        {
            return false;
        }

        var levels = new double[frames];
        for (int i = 0; i < frames; i++)
        {
            levels[i] = Rms(samples.AsSpan(i * Frame, Frame));
        }

        var sorted = (double[])levels.Clone();
        Array.Sort(sorted);
        // The noise floor is the frame at the tenth percentile: of 50 frames, the sixth quietest.
        double floor = sorted[frames / 10];
        // Speech must be three times the floor, and never under Quietest, even in a silent room.
        double threshold = Math.Max(Quietest, floor * 3);
        return levels.Count(level => level >= threshold) >= VoicedFrames;
    }

    /// <summary>
    /// The samples with silence after them: a quarter second, so the last word is not cut, and up
    /// to a little over a second in all, since whisper.cpp reads nothing from a shorter piece.
    /// </summary>
    /// <param name="samples">The sound.</param>
    /// <returns>A new array, the sound followed by silence.</returns>
    public static float[] Padded(float[] samples)
    {
        // 1 s (16000 samples) becomes 20000. 0.5 s becomes 17600, the 1.1 s minimum.
        int length = Math.Max(samples.Length + Rate / 4, Rate * 11 / 10);
        var padded = new float[length];
        samples.CopyTo(padded, 0);
        return padded;
    }

    /// <summary>The root mean square of the samples.</summary>
    private static double Rms(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0)
        {
            return 0;
        }

        double sum = 0;
        foreach (var s in samples)
        {
            sum += s * s;
        }

        return Math.Sqrt(sum / samples.Length);
    }
}
