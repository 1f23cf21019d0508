using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasController
{
    /// <summary>What a mark's ink covers, without an outline: a comment by the layout of its
    /// words from <paramref name="layouts"/>, anything else by its own shape.</summary>
    public Rct Bounds(Item item, IReadOnlyDictionary<Guid, CommentLayout> layouts) =>
        Renderer.DrawnBounds(item, Scale(item), false, layouts.GetValueOrDefault(item.Id));
}
