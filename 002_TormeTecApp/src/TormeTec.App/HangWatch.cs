using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>Writes any UI-thread stall of a quarter second or more into app.log, with the span that
/// was open and the UI-thread operation under way when it happened.</summary>
internal sealed class HangWatch : IDisposable
{
    /// <summary>How often the watch asks the UI thread whether it is answering.</summary>
    const int PollMs = 100;

    /// <summary>
    /// The single app-wide watch; Start does nothing once it exists.
    /// </summary>
    static HangWatch? app;

    /// <summary>Set when the UI thread answers.</summary>
    readonly AutoResetEvent answered = new(false);

    readonly Dispatcher ui;
    readonly double thresholdMs;
    readonly Action<string> write;
    readonly Thread thread;
    readonly Perf.Crumbs crumbs;
    volatile bool stopped;
    volatile DispatcherOperation? running;
    /// <summary>When the UI thread last answered the watch's question, as a stopwatch reading.</summary>
    long answeredAt;

    /// <summary>How many stalls went to the log this run.</summary>
    public int Count { get; private set; }

    /// <summary>The one the app lives with; <see cref="Dispose"/> ends it.</summary>
    public static void Start(Dispatcher ui)
    {
        // Under a debugger, breaks and stepping would stop the UI thread, so no watch is started.
        if (app != null || Debugger.IsAttached) return;
        app = new HangWatch(ui, 250, Perf.Note);
    }

    /// <summary>Watches <paramref name="ui"/> on its own thread; logging starts at once.</summary>
    public HangWatch(Dispatcher ui, double thresholdMs, Action<string> write)
    {
        this.ui = ui;
        this.thresholdMs = thresholdMs;
        this.write = write;
        crumbs = Perf.Watch(ui.Thread);

        // The dispatcher tells us what it is running, so a stall names the real culprit rather than
        // the generic post this watch makes a moment later.
        ui.Hooks.OperationStarted += Started;
        ui.Hooks.OperationCompleted += Ended;
        ui.Hooks.OperationAborted += Ended;
        // As a background thread it never keeps the process alive on exit.
        thread = new Thread(Loop) { IsBackground = true, Name = "TormeTec hang watch", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    /// <summary>The private field that holds the delegate behind a dispatched operation.</summary>
    static readonly FieldInfo? method = typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);

    void Started(object? sender, DispatcherHookEventArgs e) => running = e.Operation;
    void Ended(object? sender, DispatcherHookEventArgs e)
    {
        // Clears only its own operation, so one that ends late does not erase a newer one.
        if (ReferenceEquals(running, e.Operation)) running = null;
    }

    void Loop()
    {
        while (!stopped && !ui.HasShutdownStarted)
        {
            // Taken before posting, so the measured time includes the wait for the UI thread to
            // get free.
            var asked = Stopwatch.GetTimestamp();
            try
            {
                // Send priority: the answer waits only for what the UI thread is busy with now,
                // not for work already queued behind it.
                ui.BeginInvoke(DispatcherPriority.Send, () =>
                {
                    // answeredAt is a long written here and read on the watch thread, hence the
                    // interlocked access.
                    Interlocked.Exchange(ref answeredAt, Stopwatch.GetTimestamp());
                    answered.Set();
                });
            }
            catch (Exception) { break; }     // the dispatcher is already gone

            if (!answered.WaitOne(TimeSpan.FromMilliseconds(thresholdMs)))
            {
                // Keep noting where the UI thread is until it answers, up to four distinct places.
                var heldUp = new List<string> { Where() };
                // Each later round waits at least 250 ms. A stall is logged only once the UI
                // thread answers, and nothing is logged if shutdown comes first.
                while (!answered.WaitOne(TimeSpan.FromMilliseconds(Math.Max(thresholdMs, 250))))
                {
                    if (stopped || ui.HasShutdownStarted) return;
                    var now = Where();
                    if (heldUp.Count < 4 && now != heldUp[^1]) heldUp.Add(now);
                }

                var ms = Stopwatch.GetElapsedTime(asked, Interlocked.Read(ref answeredAt)).TotalMilliseconds;
                // Checked again here because a debugger may attach after the watch started.
                if (ms >= thresholdMs && !Debugger.IsAttached)   // stepping through is not a hang
                {
                    Count++;
                    write(PerfLog.Format("hang", ms));
                    write("perf: hang at: " + string.Join(" then ", heldUp));
                }
            }
            Thread.Sleep(PollMs);
        }
    }

    string Where()
    {
        var span = crumbs.Now;
        var text = span.Length == 0 ? "no span" : string.Join(" > ", span);

        // Read once so the volatile field cannot turn null between the test and the use.
        var op = running;
        return op == null ? text : text + "; dispatcher: " + Describe(op);
    }

    static string Describe(DispatcherOperation op)
    {
        try
        {
            // A lambda's compiler class has a name starting with '<'; step out to the type that holds it.
            if (method?.GetValue(op) is Delegate d)
            {
                var owner = d.Method.DeclaringType;
                while (owner != null && owner.Name.StartsWith('<') && owner.DeclaringType != null) owner = owner.DeclaringType;
                return $"{owner?.Name ?? "?"}.{d.Method.Name} ({op.Priority})";
            }
        }
        catch (Exception) { }
        // When the private field is absent or unreadable, only the priority is named.
        return op.Priority.ToString();
    }

    public void Dispose()
    {
        stopped = true;
        ui.Hooks.OperationStarted -= Started;
        ui.Hooks.OperationCompleted -= Ended;
        ui.Hooks.OperationAborted -= Ended;
        Perf.Unwatch(ui.Thread);
        // Wakes the watch thread from its wait, so it sees stopped without waiting out a timeout.
        answered.Set();
    }
}
