using SkiaSharp;

namespace TormeTec.App.History;

/// <summary>
/// Names what a capture shows: labels with their confidences, best first.
/// </summary>
interface IPictureClassifier
{
    /// <summary>Whether the answers carry anything.</summary>
    bool Available => true;
    IReadOnlyList<(string Label, float Confidence)> Classify(SKBitmap picture);
}

/// <summary>No labels at all, for when there is no classifier.</summary>
sealed class NullPictureClassifier : IPictureClassifier
{
    /// <summary>
    /// It holds no state, so this one instance can serve every caller.
    /// </summary>
    public static readonly NullPictureClassifier Instance = new();
    public bool Available => false;
    public IReadOnlyList<(string Label, float Confidence)> Classify(SKBitmap picture) => [];
}

/// <summary>
/// A fixed answer for tests: a picture marked by <see cref="Flag"/> reads as a seashore, any other as a web site.
/// </summary>
/// <remarks>The picture's first pixel marks it.</remarks>
sealed class StandInPictureClassifier : IPictureClassifier
{
    public bool Available => true;
    private static readonly SKColor Mark = new(18, 52, 86);
    public static void Flag(SKBitmap picture) => picture.SetPixel(0, 0, Mark);
    /// <summary>
    /// The size check keeps GetPixel off an empty bitmap. Any picture whose first pixel happens to
    /// have Mark's colour also reads as a seashore.
    /// </summary>
    public IReadOnlyList<(string Label, float Confidence)> Classify(SKBitmap picture)
        => picture.Width > 0 && picture.Height > 0 && picture.GetPixel(0, 0) == Mark
            ? [("seashore, coast, seacoast, sea-coast", 0.6f), ("sandbar, sand bar", 0.05f)]
            : [("web site, website, internet site, site", 0.7f), ("menu", 0.1f)];
}
