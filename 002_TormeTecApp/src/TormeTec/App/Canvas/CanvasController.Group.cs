using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class CanvasController
{
    /// <summary>The tab a group is carried by: <see cref="GroupTabSize"/> in screen points, centred
    /// on the top edge of the group's box. Null when the shot is not on the canvas.</summary>
    public Rct? GroupTab(Guid id)
    {
        if (GroupBox(id) is not { } box) return null;
        double w = GroupTabSize.Width * ChromeUnit, h = GroupTabSize.Height * ChromeUnit;
        return new Rct(box.MidX - w / 2, box.MinY - h / 2, w, h);
    }
}
