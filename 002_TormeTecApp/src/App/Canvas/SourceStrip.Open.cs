using System.ComponentModel;
using System.Diagnostics;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class SourceStrip
{
    /// <summary>Opens the page a shot was taken from in the browser. Only a web address is
    /// opened; anything else a source may hold is left alone.</summary>
    private static void Open(ShotSource s)
    {
        if (s.Url is not { Length: > 0 } url || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            AppLog.Write("source strip: a source's page opened");
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            AppLog.Write($"source strip: the page would not open ({ex.Message})");
        }
    }
}
