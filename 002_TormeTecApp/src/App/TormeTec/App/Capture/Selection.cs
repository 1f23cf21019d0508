using SkiaSharp;

namespace TormeTec.App.Capture;

/// <summary>
/// A region of a FrozenScreen in integer pixels; Window is set only by an initializer.
/// </summary>
internal sealed record Selection(FrozenScreen Screen, SKRectI Pixels, string How)
{
    /// <summary>The window it came from, when it did.</summary>
    public WindowFrame? Window { get; init; }
}
