using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TormeTec.App.Capture;
using TormeTec.App.Native;
using TormeTec.Core;

namespace TormeTec.App.Canvas;

/// <summary>
/// Which sites a browser's pastes went into, kept per browser in the prefs through <see cref="SendSites"/>.
/// Surfaces that show it re-read it off <see cref="Changed"/>.
/// </summary>
internal static class SiteHistory
{
    /// <summary>The log changed: every surface re-reads its own section.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Each browser has its own prefs key, so histories never mix between browsers.
    /// </summary>
    public static List<string> Of(string browserExe) => Prefs.Strings(SendSites.Key(browserExe));
    public static void Set(string browserExe, IEnumerable<string> history)
    {
        Prefs.SetStrings(SendSites.Key(browserExe), history);
        // Raised on every Set, even when the list did not change.
        Changed?.Invoke();
    }

    /// <summary>The site a browser sends most pages to; null when none or when it is not a browser.</summary>
    public static SendSites.Site? Usual(string? exe) => IsBrowser(exe) ? SendSites.Usual(Of(exe!)) : null;
    /// <summary>
    /// Matched on the file name alone, so the folder in the path does not matter.
    /// </summary>
    public static bool IsBrowser(string? exe) => exe is not null
        && WindowsSource.BrowserFor(Path.GetFileName(exe)) is not null;
    public static string BrowserName(string exe) =>
        WindowsSource.BrowserFor(Path.GetFileName(exe))?.Name ?? Paste.NameOfApp(exe);

    /// <summary>A paste just went into <paramref name="window"/>: if it is a browser, note which site's tab
    /// it went into, unless the window is private.</summary>
    public static void Pasted(IntPtr window, string? exe)
    {
        if (window == IntPtr.Zero || !IsBrowser(exe)) return;
        // Taken on the calling thread before Task.Run. With no Application there is no dispatcher,
        // and the address read later is dropped.
        var dispatcher = Application.Current?.Dispatcher;
        // Give the page a moment to take the paste, away from this thread, and then read the tab.
        string name = Path.GetFileName(exe!);
        _ = Task.Run(async () =>
        {
            // The page gets 400 ms to take the paste before its tab is read.
            await Task.Delay(400).ConfigureAwait(false);
            // Checked before the address is read, so a private window's address is never read.
            if (WindowsSource.IsPrivateTitle(Win32.WindowText(window)))
            {
                AppLog.Write("send sites: " + name + " is private, nothing kept");
                return;
            }
            string? address = ShotContext.ReadAddress(window, name);
            // Set runs on the dispatcher, so Changed handlers that touch the UI run on its thread.
            dispatcher?.BeginInvoke(() =>
            {
                if (address is null)
                {
                    AppLog.Write("send sites: could not read " + name + "'s tab");
                    return;
                }
                var site = SendSites.SiteOf(address);
                // The list is stored even when the address matches no known site; only the log
                // line changes.
                Set(exe!, SendSites.Noted(Of(exe!), address));
                AppLog.Write("send sites: pasted into " + (site?.Name ?? "another page") + " in " + name);
            });
        });
    }

    /// <summary>The site's favicon on a white rounded square, or null when there is none.</summary>
    public static FrameworkElement? Icon(SendSites.Site site, ImageSource? browser, double size)
    {
        var mark = Favicons.Icon(site.Address);
        // The corner is 26% of size and the padding 15% per side: size 40 gives a 10.4 radius and
        // a 28-wide icon.
        return mark is null ? null : new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size * 0.26),
            Background = System.Windows.Media.Brushes.White, Padding = new Thickness(size * 0.15),
            Child = new Image { Source = mark, Stretch = Stretch.Uniform }
        };
    }
}
