// The "Buy us butter" popup window.
//
// A borderless window centred over the editor, shrunk to the height the page
// measures itself at. Only our own page loads in it; a payment link opens in
// the browser. See ButterOffer for which places we load.
//
// Without a WebView2 runtime the page opens in the browser instead.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TormeTec.App.History;
using TormeTec.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouse = System.Windows.Input.Mouse;
using WpfPoint = System.Windows.Point;

namespace TormeTec.App;

/// <summary>The popup that shows the butter page over the editor.</summary>
internal sealed class ButterPopup : Window
{
    /// <summary>
    /// PopupHeight is both the height before the page measures itself and the most Shrink will
    /// allow.
    /// </summary>
    public const double PopupWidth = 420;
    public const double PopupHeight = 760;

    // One window only. Opening it again throws the open one away first: a second
    // copy would need its own WebView2 on the same folder of user data.
    private static ButterPopup? open;

    // Run in every document; it does nothing outside our own page.
    public const string Bridge = "(function () {\n" +
        "  if (window !== window.top || location.protocol !== 'https:' || location.hostname !== '" + ButterOffer.Site + "') return;\n" +
        // Something has to hand a message host to the page. The site expects an Apple bridge.
        "  var send = function (m) { try { window.chrome.webview.postMessage(m); } catch (e) {} };\n" +
        "  window.webkit = { messageHandlers: { butter: { postMessage: send } } };\n" +
        // A window that cannot be moved is one that cannot be found again.
        "  document.addEventListener('mousedown', function (e) {\n" +
        "    if (e.button !== 0 || (e.clientX < 60 && e.clientY < 60)) return;\n" +
        "    var photo = document.querySelector('.photo');\n" +
        "    if (!photo || e.clientY >= photo.getBoundingClientRect().bottom) return;\n" +
        // The close button, the options toggle and a coffee link left behind are not a drag.
        "    if (e.target.closest && e.target.closest('button, a, input, select, textarea, iframe')) return;\n" +
        "    e.preventDefault();\n" +
        "    send({ drag: true });\n" +
        "  }, true);\n" +
        "})();";

    private readonly Window parent;
    private readonly Uri page;
    private DimAdorner? dim;

    // The height the window was shrunk to once the static page measured itself.
    // Repositioning over the window must not grow it back out of shape.
    private double? fitted;

    /// <summary>
    /// Set by Done. It is checked after every await and in the handlers, so nothing acts on a
    /// window that has gone.
    /// </summary>
    private bool closing;
    private readonly Action<string>? toast;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, int msg, nint w, nint l);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static bool IsOpen => open is not null;

    /// <summary>Whether the WebView2 runtime is installed. Decides what the Coffee button does.</summary>
    public static bool RuntimeHere
    {
        get
        {
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // A null or empty version string counts as not installed.
                return version is { Length: > 0 };
            }
            catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or DllNotFoundException or BadImageFormatException)
            {
                return false; // not installed, or the loader is absent (Wine)
            }
        }
    }

    public static void Open(int amount, Window over, Action<string>? toast = null)
    {
        // Close runs Done, which clears open only while it still names that window. open is then
        // replaced below.
        open?.Close();
        // Built before the runtime check because the browser fallback needs the same address.
        var page = ButterOffer.Page(amount, App.Version);
        if (!RuntimeHere)
        {
            AppLog.Write("butter: no WebView2 runtime, the page opens in the browser");
            App.OpenLink(page.AbsoluteUri);
            return;
        }
        open = new ButterPopup(over, page, toast);
        open.Present();
    }

    private readonly WebView2 web = new();

    private ButterPopup(Window parent, Uri page, Action<string>? toast)
    {
        this.parent = parent;
        this.page = page;
        this.toast = toast;
        Title = "Buy us butter";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Owner = parent;
        Background = WpfBrushes.White; // behind the page, before it has painted
        Width = PopupWidth;
        Height = PopupHeight;
        Content = web;
        web.DefaultBackgroundColor = System.Drawing.Color.White;
        SourceInitialized += (_, _) => Round();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Close(); } };
        Closed += (_, _) => Done();
    }

    private async void Present()
    {
        // May be null when the editor has nothing to dim. A click on the veil closes the popup.
        dim = DimAdorner.Over(parent, Close);
        Place();
        // These handlers are removed in Done. Without that they would keep calling into a closed
        // popup.
        parent.SizeChanged += ParentMoved;
        parent.LocationChanged += ParentMoved;
        parent.Closing += ParentClosing;
        Show();
        Activate();
        AppLog.Write("butter: popup opened");

        try
        {
            var folder = Path.Combine(Recents.Root, "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, folder, null);

            // No cookies kept between visits, and nothing of it on disk.
            var controllerOptions = env.CreateCoreWebView2ControllerOptions();
            controllerOptions.IsInPrivateModeEnabled = true;
            await web.EnsureCoreWebView2Async(env, controllerOptions);
            // Closing while the runtime starts leaves the async method here. The catch below
            // checks the same thing.
            if (closing)
            {
                return; // the window closed while the runtime was starting
            }

            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Registered before Navigate, so the script is in place for the very first document.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(Bridge);

            // Our page loads here, a payment goes to the browser, and anything else is refused.
            core.NavigationStarting += (_, e) =>
            {
                var (allowed, openElsewhere) = Decide(e.Uri);
                // A browser place is both cancelled here and opened outside. A place that is
                // nowhere is refused, except about: addresses.
                if (!allowed) e.Cancel = true;
                if (openElsewhere) App.OpenLink(e.Uri);
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Marking it handled without supplying a window stops WebView2 from opening one of
                // its own.
                e.Handled = true;
                // A new window never opens here; it goes to the browser unless the place is blocked.
                if (ButterOffer.PlaceOf(e.Uri) != ButterOffer.Place.Nowhere) App.OpenLink(e.Uri);
            };
            core.NavigationCompleted += (_, e) =>
            {
                // Cancelled navigations, such as those refused above, do not count as failures and
                // do not close the popup.
                if (e.IsSuccess || closing || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                AppLog.Write($"butter: the page did not load ({e.WebErrorStatus})");
                Close();
                toast?.Invoke("Could not reach " + ButterOffer.Site + ". Please try again.");
            };
            core.WebMessageReceived += (_, e) => Message(e.Source, e.WebMessageAsJson);
            core.Navigate(page.AbsoluteUri);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or UnauthorizedAccessException or IOException)
        {
            if (closing)
            {
                return; // the window closed while the runtime was starting
            }
            // The runtime can still be absent (a stripped image, or Wine). Open the browser instead.
            AppLog.Write($"butter: WebView2 could not start ({ex.GetType().Name}), the page opens in the browser");
            // Closed first, then the same page opens in the browser, so the user still reaches it.
            Close();
            App.OpenLink(page.AbsoluteUri);
        }
    }

    /// <summary>Whether a navigation may go ahead here, and whether it opens in the browser instead.</summary>
    public static (bool Allowed, bool OpenInBrowser) Decide(string uri) => ButterOffer.PlaceOf(uri) switch
    {
        ButterOffer.Place.Inside => (true, false),
        ButterOffer.Place.Browser => (false, true),
        _ => (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase), false),
    };

    /// <summary>
    /// Messages must come from an inside place, parse as an absolute address and have exactly the
    /// site's host. Anything else is ignored.
    /// </summary>
    private void Message(string? source, string json)
    {
        // Nothing but our own page sends the window anything.
        if (ButterOffer.PlaceOf(source) != ButterOffer.Place.Inside
            || !Uri.TryCreate(source, UriKind.Absolute, out var origin)
            || origin.Host != ButterOffer.Site)
        {
            return;
        }
        // Kinds not listed here, including an empty kind, do nothing.
        var (kind, height) = Read(json);
        switch (kind)
        {
            case "close": Close(); break;
            case "fit": Shrink(height); break;
            case "drag": Drag(); break;
        }
    }

    /// <summary>
    /// Reads the messages the page sends and nothing else. Anything unexpected
    /// reads as an empty kind.
    /// </summary>
    public static (string Kind, double Height) Read(string json)
    {
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(json);
            // A bare JSON string such as "close" is taken as the kind itself.
            if (node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var text))
            {
                return (text, 0);
            }
            if (node is System.Text.Json.Nodes.JsonObject o)
            {
                // Keys are tried in this order, so an object that carries both fit and drag reads
                // as fit.
                if (o["fit"] is System.Text.Json.Nodes.JsonValue fit && fit.TryGetValue<double>(out var height)) return ("fit", height);
                if (o["drag"] is not null) return ("drag", 0);
                if (o["zone"] is System.Text.Json.Nodes.JsonValue zone && zone.TryGetValue<double>(out var which)) return ("zone", which);
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
        // Invalid JSON, other value types, and objects without these keys all end here.
        return ("", 0);
    }

    /// <summary>
    /// Centred over the window it belongs to, at the height the page asked for,
    /// but no taller than the window less 60 and never capped below 360.
    /// </summary>
    public static Rect PlaceOver(Rect parent, double? fitted)
    {
        // Worked example: for a parent 900 tall with nothing fitted, min(760, max(360, 840)) gives
        // 760. For a parent 300 tall the height is 360, and the popup sits 30 above the parent's
        // top.
        var height = Math.Min(fitted ?? PopupHeight, Math.Max(360, parent.Height - 60));
        return new Rect(
            parent.X + (parent.Width - PopupWidth) / 2,
            parent.Y + (parent.Height - height) / 2,
            PopupWidth,
            height);
    }

    private void Place()
    {
        // ActualWidth and ActualHeight are 0 before the parent's first layout, so the set sizes
        // stand in until then.
        var parentRect = new Rect(parent.Left, parent.Top,
            parent.ActualWidth > 0 ? parent.ActualWidth : parent.Width,
            parent.ActualHeight > 0 ? parent.ActualHeight : parent.Height);
        var rect = PlaceOver(parentRect, fitted);

        // A maximised window's Left and Top are not where it sits on another
        // monitor. Centre on the work area of the monitor it is on.
        if (parent.WindowState == WindowState.Maximized)
        {
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(parent).Handle);
            if (screen is not null)
            {
                // WorkingArea is in device pixels. Dividing by the horizontal scale turns it into
                // WPF units, and that same scale is used for both axes.
                var dpi = VisualTreeHelper.GetDpi(parent).DpiScaleX;
                var areaOf = screen.WorkingArea;
                rect = PlaceOver(new Rect(areaOf.Left / dpi, areaOf.Top / dpi,
                    areaOf.Width / dpi, areaOf.Height / dpi), fitted);
            }
        }
        Left = rect.X;
        Top = rect.Y;
        Width = rect.Width;
        Height = rect.Height;
    }

    /// <summary>The page has measured itself and told us how tall it is.</summary>
    private void Shrink(double height)
    {
        // Clamped to between 240 and 760 and rounded up: 512.3 becomes 513, and 100 becomes 240.
        var shrunk = Math.Min(PopupHeight, Math.Max(240, Math.Ceiling(height)));
        // Remembered so that a later Place keeps this height instead of going back to PopupHeight.
        fitted = shrunk;
        Height = shrunk;
    }

    /// <summary>Moves the window as if its caption had been grabbed.</summary>
    private void Drag()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == nint.Zero)
        {
            return;
        }
        // Releases the page's mouse capture, then sends a caption press so that Windows runs its
        // own move loop.
        ReleaseCapture();
        SendMessage(hwnd, 0xA1, 2, nint.Zero); // WM_NCLBUTTONDOWN on HTCAPTION
    }

    /// <summary>Asks Windows 11 for rounded corners.</summary>
    private void Round()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var round = 2; // DWMWCP_ROUND
        // The result is not checked. Where the attribute is not supported, the corners stay as
        // they are.
        DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int)); // DWMWA_WINDOW_CORNER_PREFERENCE
    }

    private void ParentMoved(object? sender, EventArgs e)
    {
        // After Done, a late move or resize of the parent must not reposition a closed window.
        if (!closing)
        {
            Place();
        }
    }

    private void ParentClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!closing)
        {
            Close();
        }
    }

    private void Done()
    {
        // Set first, so handlers raised while tearing down see the window as closing.
        closing = true;
        parent.SizeChanged -= ParentMoved;
        parent.LocationChanged -= ParentMoved;
        parent.Closing -= ParentClosing;
        dim?.Remove();
        dim = null;
        try
        {
            // A disposal that throws InvalidOperationException is ignored, so the rest of the
            // teardown still runs.
            web.Dispose();
        }
        catch (InvalidOperationException)
        {
        }
        // Only cleared when no newer popup has taken its place.
        if (open == this)
        {
            open = null;
        }
        // Hands focus back to the editor, unless the editor is itself closing or hidden.
        if (parent.IsVisible)
        {
            parent.Activate();
        }
    }
}

/// <summary>A dark veil over the editor while the popup is open, and a click on it sends the popup away.</summary>
internal sealed class DimAdorner : Adorner
{
    private readonly Action click;
    private readonly AdornerLayer layer;

    private DimAdorner(UIElement over, AdornerLayer layer, Action click) : base(over)
    {
        this.click = click;
        this.layer = layer;
        IsHitTestVisible = true;
        Cursor = WpfCursors.Arrow;
    }

    /// <summary>Null when the window has nothing on it to dim.</summary>
    public static DimAdorner? Over(Window w, Action click)
    {
        // Returns null when the content is not a UIElement or has no adorner layer. Callers must
        // allow for that.
        if (((ContentControl)w).Content is not UIElement over)
        {
            return null;
        }
        var layer = AdornerLayer.GetAdornerLayer(over);
        if (layer is null)
        {
            return null;
        }
        var a = new DimAdorner(over, layer, click);
        layer.Add(a);
        return a;
    }

    public void Remove()
    {
        layer.Remove(this);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Covers the whole adorned element at its current render size.
        dc.DrawRectangle(new SolidColorBrush(WpfColor.FromArgb(0x52, 0, 0, 0)), null, new Rect(AdornedElement.RenderSize));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Down, right and wheel input is swallowed so nothing reaches the editor. Only the left
        // button's release closes the popup.
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        e.Handled = true;
        click();
    }

    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        e.Handled = true;
    }
}
