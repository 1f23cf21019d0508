namespace TormeTec.App.Canvas;

/// <summary>The right sidebar's width: how narrow and wide it may be, how far past its narrowest a
/// drag folds it away, and how much of a window it can have beside the rail and the canvas.</summary>
internal static class SidebarWidth
{
    public const double Narrowest = 196, Widest = 440, Default = Theme.SidebarWidth;

    /// <summary>How far short of its narrowest a drag may go before the sidebar folds away.</summary>
    public const double Snap = 50;

    /// <summary>How much further a folded sidebar must be pulled before it comes back out, so it
    /// does not flicker at the line.</summary>
    public const double Hold = 8;

    public static double Clamp(double width) => Math.Clamp(width, Narrowest, Widest);

    /// <summary>Whether a drag that reached <paramref name="upTo"/> from the window's right edge
    /// leaves the sidebar folded.</summary>
    public static bool Folds(double upTo, bool folded) =>
        upTo < Narrowest - Snap + (folded ? Hold : 0);

    /// <summary>The width the sidebar gets when asked for <paramref name="asked"/> in a window
    /// <paramref name="window"/> wide that gives <paramref name="beside"/> to the strip and the
    /// rail; 0 when the window has no room for even its narrowest beside the canvas.</summary>
    public static double Room(double window, double asked, double beside)
    {
        var room = window - beside - Core.RailGrid.LeastCanvas;
        return room < Narrowest ? 0 : Math.Min(Clamp(asked), Math.Min(Widest, room));
    }
}
