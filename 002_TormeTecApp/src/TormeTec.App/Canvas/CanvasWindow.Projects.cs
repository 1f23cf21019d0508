namespace TormeTec.App.Canvas;

internal sealed partial class CanvasWindow
{
    /// <summary>A file this window wrote out, by its path, for whoever tells the person where it went.</summary>
    public event Action<string>? Notice;
}
