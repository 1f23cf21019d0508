using TormeTec.Core;
using SkiaSharp;

namespace TormeTec.App.Canvas;

// The ONE drawer.
//
// The editor shows the Scene; Export writes the Scene. There are not two drawers
// arguing over the same pictures.

internal sealed class Scene(Markup markup, IReadOnlyDictionary<Guid, ShotImage> images)
{
    /// <summary>
    /// The markup whose shots and items are drawn.
    /// </summary>
    public Markup Markup { get; } = markup;
    /// <summary>
    /// Images are keyed by Shot.Id; a shot with no entry here is not drawn and its redactions are
    /// not mosaicked.
    /// </summary>
    public IReadOnlyDictionary<Guid, ShotImage> Images { get; } = images;

    /// <summary>
    /// ink that reads against that particular spot in the capture, chosen on the
    /// very same pixels the ink is composited over. Keyed by Item.Id.
    /// </summary>
    public Dictionary<Guid, SKColor> Outlines { get; } = [];

    /// <summary>
    /// a solid the words are set on, chosen on THAT comment's pixels. Keyed by
    /// Item.Id, as Outlines.
    /// </summary>
    public Dictionary<Guid, SKColor> Plates { get; } = [];

    /// <summary>
    /// The comment to leave unpainted while the screen shows the typing over
    /// it.
    /// </summary>
    public Guid? Hidden { get; set; }
}
