/*
 * Shows a checkout page in an owned, borderless WebView2 window over a parent window, and reports
 * how it ended through a task. Run ends any sheet already open, builds a new one, and Present dims
 * the parent, places the sheet, then starts WebView2 and loads either locally served HTML or a
 * hosted URL. Navigation, page messages, a load timer, Escape, the Close button, the dim layer and
 * the parent closing all go through Finish, which records an outcome and closes the window. The
 * Closed handler, Done, then unhooks everything, disposes the view and completes the task.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using TormeTec.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using static TormeTec.App.Canvas.Theme;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.IO.Path;
using Window = System.Windows.Window;

namespace TormeTec.App.Plans;

// One of the app's windows, not a browser: white title bar, black text, no address bar and no forward control, a Close
// beside the title so a pending sheet can always be put away. Centred over the window under it. Closing it is never a
// purchase.
internal sealed class PlanCheckoutWindow : Window
{
    /// <summary>
    /// SheetHeight is the tallest the sheet gets; Place shrinks it to fit the parent, but never
    /// below 420.
    /// </summary>
    public const double SheetWidth = 480;
    public const double SheetHeight = 760;
    public const double BarHeight = 48;

    /// <summary>
    /// One prefix serves three purposes: the address the embedded page is served at, the resource
    /// filter, and the source check in Message.
    /// </summary>
    private const string CheckoutUrl = CheckoutPage.Home;

    /// <summary>
    /// The sheet now shown, if any. Done clears it only while it still points to that instance, so
    /// a replaced sheet closing late doesn't clear the newer one.
    /// </summary>
    private static PlanCheckoutWindow open;

    private readonly Window parent;
    private readonly CheckoutPage page;
    private DimAdorner dim;
    private DispatcherTimer timeout;
    /// <summary>
    /// Set when Done starts. Finish, ParentMoved and the navigation handlers check it, so nothing
    /// acts once teardown has begun.
    /// </summary>
    private bool closing;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    public static bool IsOpen => open != null;

    /// <summary>
    /// The returned task completes only in Done, after the window has closed, with the outcome
    /// Finish last recorded.
    /// </summary>
    public static Task<CheckoutOutcome> Run(CheckoutPage page, string title, Window over)
    {
        open?.Finish(CheckoutOutcome.Closed);
        var sheet = new PlanCheckoutWindow(page, title, over);
        open = sheet;
        sheet.Present();
        return sheet.done.Task;
    }

    public static void CloseOpen() => open?.Finish(CheckoutOutcome.Closed);

    private readonly WebView2 web = new WebView2();
    /// <summary>
    /// Continuations run asynchronously, so awaiting code doesn't resume inside Done while the
    /// window is still tearing down.
    /// </summary>
    private readonly TaskCompletionSource<CheckoutOutcome> done = new TaskCompletionSource<CheckoutOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Any close that does not pass through Finish with another outcome counts as Closed, not paid.
    /// </summary>
    private CheckoutOutcome outcome = CheckoutOutcome.Closed;

    private PlanCheckoutWindow(CheckoutPage page, string title, Window parent)
    {
        this.parent = parent;
        this.page = page;
        Title = title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Owner = parent;
        Background = Brushes.White;
        Width = SheetWidth;
        Height = SheetHeight;
        FontFamily = Ui;

        var bar = new DockPanel { Height = BarHeight, LastChildFill = true, Background = Brushes.White };
        // IsCancel ties the button to Escape as well, but the PreviewKeyDown handler below catches
        // Escape first and marks it handled.
        var close = new Button
        {
            Content = "Close",
            IsCancel = true,
            MinWidth = 72,
            Padding = new Thickness(12, 3, 12, 4),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        AutomationProperties.SetHelpText(close, "Closes the payment form without paying");
        close.Click += (_, _) => Finish(CheckoutOutcome.Closed);
        DockPanel.SetDock(close, Dock.Right);
        bar.Children.Add(close);
        bar.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.Black,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(18, 0, 12, 0),
        });

        var sheet = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        sheet.Children.Add(bar);
        // A one-pixel black line at 31/255 alpha separates the bar from the page.
        var line = new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(31, 0, 0, 0)) };
        DockPanel.SetDock(line, Dock.Top);
        sheet.Children.Add(line);
        // The web view is added last, so LastChildFill gives it all the space left under the bar.
        sheet.Children.Add(web);
        Content = sheet;
        web.DefaultBackgroundColor = System.Drawing.Color.White;

        // Round needs the native window handle, which exists only from SourceInitialized on.
        SourceInitialized += (_, _) => Round();
        PreviewKeyDown += (object _, KeyEventArgs e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Finish(CheckoutOutcome.Closed);
            }
        };
        // Every way out ends here, both Close from Finish and closes that come from elsewhere.
        Closed += (_, _) => Done();
    }

    /// <summary>
    /// The window is shown before WebView2 is ready, so the sheet and the dim appear at once. The
    /// awaits resume on the UI thread, but the sheet may already be closed by then.
    /// </summary>
    private async void Present()
    {
        // Whatever DimAdorner does with this callback ends the sheet as Closed.
        dim = DimAdorner.Over(parent, () => Finish(CheckoutOutcome.Closed));
        Place();
        parent.SizeChanged += ParentMoved;
        parent.LocationChanged += ParentMoved;
        // The parent closing ends the sheet first, so the task is never left pending.
        parent.Closing += ParentClosing;
        Show();
        Activate();
        AppLog.Write("plan: checkout sheet opened");
        try
        {
            var folder = Path.Combine(History.Recents.Root, "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, folder, null);
            await web.EnsureCoreWebView2Async(env);
            // If the sheet closed during the awaits, stop before hooking handlers or navigating.
            if (closing) return;
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            // Each navigation is sorted by CheckoutPage.PlaceOf. Only Inside may proceed. Paid and
            // Closed end the sheet, Browser hands the link to App.OpenLink, and any other place is
            // cancelled.
            core.NavigationStarting += (_, e) =>
            {
                switch (CheckoutPage.PlaceOf(e.Uri, true))
                {
                    case CheckoutPage.Place.Paid:
                        e.Cancel = true;
                        Finish(CheckoutOutcome.Paid);
                        break;
                    case CheckoutPage.Place.Closed:
                        e.Cancel = true;
                        Finish(CheckoutOutcome.Closed);
                        break;
                    case CheckoutPage.Place.Browser:
                        e.Cancel = true;
                        App.OpenLink(e.Uri);
                        break;
                    case CheckoutPage.Place.Inside:
                        break;
                    default:
                        e.Cancel = true;
                        break;
                }
            };
            // Pop-ups never open in the sheet. Absolute https links go to App.OpenLink, and
            // anything else is dropped.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var link) && link.Scheme == Uri.UriSchemeHttps) App.OpenLink(e.Uri);
            };
            core.NavigationCompleted += (_, e) =>
            {
                // Cancelled loads, including those NavigationStarting cancels, and loads that
                // finish after closing are not failures.
                if (e.IsSuccess || closing || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                Finish(CheckoutOutcome.Failed, $"load {e.WebErrorStatus}");
            };
            core.WebMessageReceived += (_, e) => Message(e.Source, e.WebMessageAsJson);

            switch (page)
            {
                case CheckoutPage.Embedded embedded:
                    var html = CheckoutPage.Html(embedded.Secret, embedded.Key);
                    // For the embedded page, document requests under CheckoutUrl are answered with
                    // HTML built in memory from the secret and key. So nothing for that address
                    // comes from the network, and no-store keeps it out of the cache.
                    core.AddWebResourceRequestedFilter(CheckoutUrl + "*", CoreWebView2WebResourceContext.Document);
                    core.WebResourceRequested += (_, e) =>
                    {
                        // The filter's wildcard is wider than needed, so the handler checks the
                        // prefix again, ordinally.
                        if (!e.Request.Uri.StartsWith(CheckoutUrl, StringComparison.Ordinal)) return;
                        var body = new MemoryStream(Encoding.UTF8.GetBytes(html));
                        e.Response = env.CreateWebResourceResponse(body, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
                    };
                    // If the page doesn't post "shown" within 25 seconds, the sheet ends as Failed
                    // with "timeout". Hosted pages get no timer.
                    timeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
                    timeout.Tick += (_, _) => Finish(CheckoutOutcome.Failed, "timeout");
                    timeout.Start();
                    core.Navigate(CheckoutUrl);
                    break;
                case CheckoutPage.Hosted hosted:
                    core.Navigate(hosted.Url);
                    break;
            }
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or InvalidOperationException or UnauthorizedAccessException or IOException)
        {
            Finish(CheckoutOutcome.Failed, $"WebView2 could not start ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// Only messages whose source starts with CheckoutUrl count. The JSON string "paid" ends as
    /// Paid, "shown" stops the timer, and any object ends as Failed with its "failed" member, or
    /// "?". Other values and JSON that won't parse are ignored.
    /// </summary>
    private void Message(string source, string json)
    {
        if (!source.StartsWith(CheckoutUrl, StringComparison.Ordinal)) return;
        try
        {
            switch (JsonNode.Parse(json))
            {
                case JsonValue value when value.TryGetValue<string>(out var said) && said == "paid":
                    Finish(CheckoutOutcome.Paid);
                    break;
                case JsonValue value when value.TryGetValue<string>(out var said) && said == "shown":
                    timeout?.Stop();
                    break;
                case JsonObject failure:
                    Finish(CheckoutOutcome.Failed, failure["failed"]?.ToString() ?? "?");
                    break;
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Once Done has set closing, calls do nothing. A reason, when given, is logged, cut to 120
    /// characters.
    /// </summary>
    private void Finish(CheckoutOutcome how, string why = null)
    {
        if (closing) return;
        outcome = how;
        if (why != null) AppLog.Write("plan: checkout sheet failed " + why.Substring(0, Math.Min(120, why.Length)));
        Close();
    }

    private void Done()
    {
        // Set first, so events raised during teardown find the sheet already closing.
        closing = true;
        timeout?.Stop();
        // Unhooking keeps later parent moves from re-placing a closed sheet and keeps the parent
        // from holding on to it.
        parent.SizeChanged -= ParentMoved;
        parent.LocationChanged -= ParentMoved;
        parent.Closing -= ParentClosing;
        dim?.Remove();
        dim = null;
        // A failure to dispose the view is ignored, so the task below still completes.
        try
        {
            web.Dispose();
        }
        catch (InvalidOperationException)
        {
        }
        if (open == this) open = null;
        // Focus goes back to the parent only while it is still shown.
        if (parent.IsVisible) parent.Activate();
        done.TrySetResult(outcome);
    }

    /// <summary>
    /// Centres on the parent, using Width and Height before its first layout gives actual sizes.
    /// The height is the parent's height less 40, held between 420 and 760. Example: a 1000×600
    /// parent at (100, 50) gives height 560, Left 100 + 520/2 = 360, Top 50 + 40/2 = 70. A 400-high
    /// parent gives 420, so the sheet starts 10 above the parent.
    /// </summary>
    private void Place()
    {
        var parentWidth = parent.ActualWidth > 0 ? parent.ActualWidth : parent.Width;
        var parentHeight = parent.ActualHeight > 0 ? parent.ActualHeight : parent.Height;
        var height = Math.Min(SheetHeight, Math.Max(420, parentHeight - 40));
        Left = parent.Left + (parentWidth - SheetWidth) / 2;
        Top = parent.Top + (parentHeight - height) / 2;
        Width = SheetWidth;
        Height = height;
    }

    private void Round()
    {
        var round = 2;
        DwmSetWindowAttribute(new WindowInteropHelper(this).Handle, 33, ref round, sizeof(int));
    }

    /// <summary>
    /// Keeps the sheet centred while the parent moves or resizes.
    /// </summary>
    private void ParentMoved(object sender, EventArgs e)
    {
        if (!closing) Place();
    }

    private void ParentClosing(object sender, CancelEventArgs e) => Finish(CheckoutOutcome.Closed);
}
