/*
 * Holds a slide's size, its items and an optional background and fill.
 */
namespace TormeTec.Core;

public sealed record Slide(
    double Width,
    double Height,
    List<SlideItem> Items,
    string? Background = null,
    SlideFill? Fill = null
)
{
    /// <summary>
    /// Joins every item's paragraph text in order with newlines, giving an empty string when no
    /// items exist.
    /// </summary>
    public string Text => string.Join("\n", Items.SelectMany(i => i.AllText).Select(p => p.Text));
}
