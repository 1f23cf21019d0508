namespace TormeTec.App.Canvas;

using System.Windows.Automation.Peers;
using System.Windows;
using SkiaSharp.Views.WPF;

/// <summary>An SKElement with its own automation peer, so screen readers can find the picture.</summary>
internal sealed class CanvasView : SKElement
{
    /// <summary>
    /// Without this override the element may expose no automation peer.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
