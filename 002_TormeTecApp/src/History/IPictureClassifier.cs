/*
 * A contract for classifying a SkiaSharp bitmap into string and float pairs, with an Available
 * flag.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace TormeTec.App.History;

internal interface IPictureClassifier
{
    bool Available { get; }

    IReadOnlyList<(string, float)> Classify(SKBitmap picture);
}
