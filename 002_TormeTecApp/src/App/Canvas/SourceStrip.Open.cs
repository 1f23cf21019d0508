using TormeTec.Core;

namespace TormeTec.App.Canvas;

internal sealed partial class SourceStrip
{
    /// <summary>
    /// Opens the page a shot was taken from in the browser. Only a web address is opened: a private
    /// window's, or anything that is not http or https, stays where it is.
    /// </summary>
    static void Open(ShotSource s)
    {
        if (s.IsPrivate == true || s.Url is not { } url) return;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var address)
            || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
        {
            AppLog.Write("source strip: the source's address is not a web page, not opened");
            return;
        }
        App.OpenLink(address.AbsoluteUri);
    }
}
