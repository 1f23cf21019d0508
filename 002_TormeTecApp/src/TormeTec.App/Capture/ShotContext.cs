using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using TormeTec.App.Canvas;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App.Capture;

/// <summary>Where a shot came from: the window under it, its program and, for a browser, its address.</summary>
internal sealed class ShotContext
{
    /// <summary>What the shot is ready to say about itself, now and after its address comes in.</summary>
    public ShotSource? Current => current;

    /// <summary>Each program's own file, by its exe name.</summary>
    public static readonly Dictionary<string, string> ExePaths = new(StringComparer.OrdinalIgnoreCase);

    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
    /// <summary>
    /// This is the least access that QueryFullProcessImageName needs.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    private readonly WindowFrame? window;
    private readonly string? exePath;
    private readonly double? share;
    private ShotSource? current;

    private ShotContext(WindowFrame? window, string? exePath, ShotSource? source, double? share = null)
    {
        this.window = window;
        this.exePath = exePath;
        this.share = share;
        current = source;
    }

    /// <summary>Pick the window under the capture and describe it.</summary>
    public static ShotContext Start(Rct capture, IReadOnlyList<WindowFrame> windows, DateTime? now = null)
    {
        using var span = Perf.Begin("shot context");
        // Candidate ids are indices into windows, which is how picked.Id maps back below.
        var picked = ShotWindow.Pick(windows.Select((w, i) =>
            new ShotWindow.Candidate(i, (int)w.ProcessId, new Rct(w.Frame.Left, w.Frame.Top, w.Frame.Width, w.Frame.Height), w.Title, null)).ToList(), capture);
        // A given time is converted to UTC first.
        double taken = CanvasFile.ToCreated((now ?? DateTime.UtcNow).ToUniversalTime());
        // When no window is under the shot, the source holds only the time.
        if (picked is null) return new ShotContext(null, null, new ShotSource { Taken = taken });

        var match = windows[picked.Id];
        var path = ProcessPath(match.ProcessId);
        // What the program calls itself, from its version info.
        string? description = null, product = null;
        if (path is not null)
        {
            // Unreadable version info leaves description and product null.
            try { var version = FileVersionInfo.GetVersionInfo(path); description = version.FileDescription; product = version.ProductName; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        return new ShotContext(match, path,
            Describe(match.Title, path is null ? null : Path.GetFileName(path), description, product, taken),
            ShotWindow.Share(picked.Rect, capture));
    }

    /// <summary>What a window knows about itself: the program, and its title minus the noise.</summary>
    public static ShotSource Describe(string? title, string? exe, string? description, string? product, double taken)
    {
        var clean = title is null ? null : ShotSource.Plain(title);
        // A title that cleans down to nothing counts as no title.
        if (string.IsNullOrEmpty(clean)) clean = null;
        var source = new ShotSource
        {
            App = WindowsSource.AppName(description, product, exe, clean),
            Bundle = exe?.ToLowerInvariant(),
            Window = clean,
            Taken = taken,
        };
        if (WindowsSource.BrowserFor(exe) is { } browser)
        {
            // A private window keeps no title, and its address is never read.
            if (WindowsSource.IsPrivateTitle(clean)) return source with { IsPrivate = true, Window = null };
            // A browser's shot says what the page is.
            return source with { Page = WindowsSource.PageTitle(clean, browser) };
        }
        return source;
    }

    /// <summary>Whether the window under the shot is a browser's.</summary>
    public bool IsBrowser => WindowsSource.BrowserFor(current?.Bundle) is not null;

    /// <summary>Say what is known now, and keep asking for what is not.</summary>
    /// <remarks>The address is read on a worker thread and added when it comes in.</remarks>
    public void Attach(Guid shotId)
    {
        if (window is null || current.IsEmpty) { SiteRouting.SourceKnown(shotId, null); return; }
        // This map is shared by all shots and keyed by the lower-case exe name, so the latest path
        // wins.
        if (exePath is not null && current.Bundle is { } bundle) ExePaths[bundle] = exePath;
        ShotSources.Set(shotId, current);
        AppLog.Write("shot context: " + (current.App ?? "no window") + (IsBrowser ? " (browser)" : ""));
        // Routing hears at once unless this is a browser window that is not private. In that case
        // it waits for the address attempt.
        if (!IsBrowser || current.IsPrivate == true) { SiteRouting.SourceKnown(shotId, current, share); return; }
        // The handle and dispatcher are taken here, on the calling thread, before the worker
        // starts.
        var hwnd = window.Handle;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            var url = ReadAddress(hwnd, current.Bundle);
            AppLog.Write($"shot context: address {(url is null ? "not found" : "read")} in {stopwatch.ElapsedMilliseconds} ms");
            // Results go back through the UI dispatcher. With no application running, nothing is
            // reported.
            dispatcher?.BeginInvoke(() =>
            {
                if (url is null) { SiteRouting.SourceKnown(shotId, current, share); return; }
                current = current with { Url = url };
                // The stored source may have changed meanwhile, so only Url is added to it.
                // current is used when nothing is stored.
                ShotSources.Set(shotId, (ShotSources.Source(shotId) ?? current) with { Url = url });
                SiteRouting.SourceKnown(shotId, current, share);
            });
        });
    }

    /// <summary>The address a browser is showing, read from its window through UI Automation.</summary>
    public static string? ReadAddress(nint hwnd, string? exe)
    {
        try
        {
            var window = AutomationElement.FromHandle(hwnd);
            if (window is null) return null;

            // This is a fast path for address bars found by class name or id. If the value found
            // is not an address, the scan below runs.
            var named = window.FindFirst(TreeScope.Descendants,
                new OrCondition(new PropertyCondition(AutomationElement.ClassNameProperty, "OmniboxViewViews"), new PropertyCondition(AutomationElement.AutomationIdProperty, "urlbar-input")));
            if (named?.TryGetCurrentPattern(ValuePattern.Pattern, out var direct) == true
                && direct is ValuePattern d && WindowsSource.Address(d.Current.Value) is { } address0) return address0;

            // The scan is breadth-first and bounded at 2 seconds and 600 elements.
            var deadline = DateTime.UtcNow.AddSeconds(2);
            var walker = TreeWalker.ControlViewWalker;
            var queue = new Queue<AutomationElement>();
            queue.Enqueue(window);
            var scanned = 0;
            string? electron = null;
            while (queue.Count > 0 && scanned < 600 && DateTime.UtcNow < deadline)
            {
                var item = queue.Dequeue();
                scanned++;
                var type = item.Current.ControlType;
                // The subtree of page content is never queued.
                if (type == ControlType.Document) continue;     // page content, below the chrome
                if (type == ControlType.Edit && item.TryGetCurrentPattern(ValuePattern.Pattern, out var p) && p is ValuePattern value)
                {
                    var text = WindowsSource.Address(value.Current.Value);
                    var id = item.Current.AutomationId ?? "";
                    var name = item.Current.Name ?? "";
                    // A field identified as the address bar wins at once. Otherwise the first
                    // address-like field is returned after the scan.
                    if (text is not null && (id == "urlbar-input" || name.Contains("address", StringComparison.OrdinalIgnoreCase)))
                        return text;
                    electron ??= text;                          // the first address-like field, kept as a fallback
                }
                var child = walker.GetFirstChild(item);
                while (child is not null) { queue.Enqueue(child); child = walker.GetNextSibling(child); }
            }
            return electron;
        }
        catch (Exception e) when (e is ElementNotAvailableException or InvalidOperationException or
                                      System.Runtime.InteropServices.COMException or ArgumentException)
        {
            // A UI Automation failure ends as no address, logged with the exception type.
            AppLog.Write($"shot context: {exe} address not read ({e.GetType().Name})");
            return null;
        }
    }

    /// <summary>The path of a window's own program — none where the process cannot be opened.</summary>
    public static string? ProcessPath(uint pid)
    {
        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            // length goes in as the buffer's 1024 characters and comes back as the number written.
            // A failure, such as a longer path, gives null.
            var size = new StringBuilder(1024);
            var length = size.Capacity;
            return QueryFullProcessImageName(process, 0, size, ref length) ? size.ToString(0, length) : null;
        }
        finally { CloseHandle(process); }
    }
}
