namespace TormeTec.Core;

/// <summary>
/// One screenshot instance on the canvas.
/// <para>
/// Origin is where it sits in canvas space; its size is the source bitmap's size, set once
/// when it's placed.
/// </para>
/// </summary>
public sealed record Shot(Guid Id, Pt Origin, Sz ImageSize, Rct Rect)
{
    /// <summary>
    /// This is optional. Absent stays distinct from every number.
    /// </summary>
    public int? Z { get; init; }

    /// <summary>
    /// This draws a fresh Id, so two placements of the same bitmap are separate shots.
    /// </summary>
    public Shot(Pt origin, Sz imageSize, Rct rect)
        : this(Guid.NewGuid(), origin, imageSize, rect) { }

    /// <summary>
    /// Where this image's own pixels sit in canvas coordinates, starting at
    /// <see cref="Origin"/>.
    /// </summary>
    public Rct ImageFrame => new(Origin, ImageSize);

    /// <summary>The same shot moved by <paramref name="d"/> — both its place and its bounds move together.</summary>
    public Shot Translate(Pt d) => this with { Origin = Origin + d, Rect = Rect.Offset(d.X, d.Y) };
}
