namespace TormeTec.Core;

/// Decides when an annotation has to mark itself, and how.
///
/// A mark whose colour clashes with what lies under it gets an outline in white or ink, whichever stays
/// further from both. When the ground behind the mark is busy, or much of it fades against the mark, a
/// pad in white or ink is drawn behind it instead.
public static class Contrast
{
    /// Two colours drawn over one another cannot be told apart when they are closer than 0.22 outright,
    /// or closer than 0.3 with a contrast ratio under 1.7:1.
    public static bool Clashes(Rgb a, Rgb b)
    {
        var hueDelta = a.Distance(b);
        // && binds tighter than ||, so this reads as d < 0.22, or d < 0.3 together with a ratio
        // under 1.7.
        return hueDelta < 0.22 || hueDelta < 0.3 && a.ContrastRatio(b) < 1.7;
    }

    public static Rgb? Outline(Rgb color, IReadOnlyList<Rgb> samples)
    {
        var clashing = samples.Where(s => Clashes(color, s)).ToList();

        // One clashing sample is a matter of chance; an outline is drawn only from two on.
        if (clashing.Count < 2) return null;

        // A candidate is only as good as its weakest gap: to the mark itself or to the nearest
        // clashing sample.
        double KeepsAway(Rgb candidate) => Math.Min(candidate.Distance(color), clashing.Min(candidate.Distance));
        // White needs only 60% of ink's margin to win, so near-ties go to white. With ink at 0.5
        // and white at 0.3, white is chosen.
        return KeepsAway(Rgb.White) >= 0.6 * KeepsAway(Rgb.Ink) ? Rgb.White : Rgb.Ink;
    }

    /// How spread out the colours along the mark are: the mean distance in Oklab of each sample from their
    /// average. Above 0.09 the ground counts as busy.
    public static double Detail(IReadOnlyList<Rgb> samples)
    {
        // Zero or one sample has no spread. This return also keeps the divisions below away from n
        // = 0.
        if (samples.Count <= 1) return 0;
        var lab = samples.Select(s => s.Oklab).ToList();
        double n = lab.Count;
        double meanL = lab.Sum(x => x.L) / n, meanA = lab.Sum(x => x.A) / n, meanB = lab.Sum(x => x.B) / n;
        return lab.Sum(x => Math.Sqrt(Math.Pow(x.L - meanL, 2) + Math.Pow(x.A - meanA, 2) + Math.Pow(x.B - meanB, 2))) / n;
    }

    /// The pad to draw behind a mark, and the ink for it, or null for none.
    ///
    /// Two signals, either of which is enough:
    ///   - the ground under the mark is busy (<see cref="Detail"/> above 0.09);
    ///   - 15% or more of the samples clash with the mark, or read against it at under 3:1.
    ///
    /// Under three samples there is nothing to measure, and no pad.
    public static Rgb? Plate(Rgb color, IReadOnlyList<Rgb> samples)
    {
        if (samples.Count < 3) return null;
        int clashing = samples.Count(s => Clashes(color, s));
        bool busy = Detail(samples) > 0.09;
        int fading = samples.Count(s => color.ContrastRatio(s) < 3);
        // This is the larger of the two counts, not their sum, so a sample that both clashes and
        // fades counts once. For 20 samples with 3 fading, the share is exactly 0.15 and a pad is
        // drawn.
        double fadingShare = (double)Math.Max(clashing, fading) / samples.Count;

        // Either a busy ground or a fading share of 0.15 or more is enough for a pad.
        if (!busy && fadingShare < 0.15) return null;

        // White when the mark reads against it at 3:1 or better, ink otherwise.
        return color.ContrastRatio(Rgb.White) >= 3 ? Rgb.White : Rgb.Ink;
    }
}
