using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TormeTec.Core;

namespace TormeTec.App;

/// <summary>
/// Performance logging: <c>Perf.Begin</c> times a span. Hot names the
/// spans that happen on every keystroke and on every mouse move: those
/// are logged only when <c>Detailed</c> is on. Note puts a line in the
/// log as it is.
///
/// Disposal queues the finished line and arms a <c>Threading.Timer</c>:
/// a second after the first queued line, off the caller's thread,
/// everything queued is written, and whatever is still queued when the
/// process exits is written then.
///
/// A watched thread keeps <c>Crumbs</c> - what's open on that thread at
/// that moment, each span's own enter and exit - so that whoever watches
/// can say what a line is about at the time it's asked; nothing that asks
/// here has to be the UI thread.
/// </summary>
internal static class Perf
{
    /// <summary>
    /// Whether the hot spans are logged as well: on when TORMETEC_PERF
    /// is 1, and settable at run time.
    /// </summary>
    public static bool Detailed { get; set; } =
        System.Environment.GetEnvironmentVariable("TORMETEC_PERF") == "1";

    static Perf()
    {
        watched = [];
        queue = new ConcurrentQueue<string>();
        // Created disarmed; the first queued line sets it going.
        flusher = new Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);

        // Writes the lines queued in the last second before exit, which the timer would otherwise
        // never reach.
        System.AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
    }

    public static Span Begin(string name)
    {
        // the crumbs are kept whether or not the span is logged
        var mark = CrumbsHere();
        // Pushed before the span exists and popped in its Dispose. Hot spans leave crumbs too,
        // even when they aren't logged.
        mark?.Push(name);
        var logged = Detailed || !PerfLog.Hot.Contains(name);
        // With nothing to log and no crumbs, the default Span's Dispose does nothing and no
        // timestamp is taken.
        return !logged && mark == null
            ? default
            : new Span(logged ? name : null, mark, name);
    }

    /// <summary>
    /// What was open on this thread - <c>null</c> when nobody was
    /// watching that one; an array scan, never a lock.
    /// </summary>
    static Crumbs CrumbsHere()
    {
        // The volatile field is read once, so the scan sees one whole array even if Watch replaces
        // it meanwhile.
        var all = watched;
        if (all.Length == 0) return null;
        var here = System.Threading.Thread.CurrentThread;
        foreach (var mark in all)
            if (mark.Thread == here) return mark;
        return null;
    }

    /// <summary>
    /// The watcher's handle on where its own thread is, and the caller's
    /// on reading it back out. One per thread, reused afterwards.
    /// </summary>
    public static Crumbs Watch(System.Threading.Thread thread)
    {
        // The lock only serialises writers of watched. Readers never lock, because each change
        // publishes a new array with one reference write.
        lock (queue)
        {
            // Watching a thread twice returns the crumbs it already has.
            foreach (var c in watched) if (c.Thread == thread) return c;
            var added = new Crumbs(thread);
            var before = watched;
            var all = new Crumbs[before.Length + 1];
            before.AsSpan().CopyTo(all);
            all[before.Length] = added;
            watched = all;
            return added;
        }
    }

    /// <summary>Stops keeping crumbs for this thread.</summary>
    public static void Unwatch(System.Threading.Thread thread)
    {
        lock (queue)
            watched = watched.Where(c => c.Thread != thread).ToArray();
    }

    /// <summary>The open spans on one thread, innermost last.</summary>
    public sealed class Crumbs
    {
        public Crumbs(System.Threading.Thread thread)
        {
            now = [];
            Thread = thread;
        }

        /// <summary>The thread these crumbs follow.</summary>
        public System.Threading.Thread Thread { get; }

        /// <summary>What's open now, innermost last.</summary>
        public string[] Now => now;

        /// <summary>
        /// Only the followed thread pushes and pops. Each change builds a fresh array, so Now never
        /// returns one that is half written.
        /// </summary>
        internal void Push(string name)
        {
            var before = now;
            var all = new string[before.Length + 1];
            before.AsSpan().CopyTo(all);
            all[before.Length] = name;
            now = all;
        }

        internal void Pop(string name)
        {
            var was = now;
            // The innermost occurrence goes first, so nested spans with the same name unwind in
            // order. A name that isn't present leaves the crumbs unchanged.
            var i = System.Array.LastIndexOf(was, name);
            if (i >= 0) now = [.. was[..i], .. was[(i + 1)..]];
        }

        /// <summary>
        /// Volatile rather than a lock: a push or pop with its array
        /// allocation happens on every span on the watched thread, while
        /// a reader only needs a coherent array, which the reference swap
        /// gives.
        /// </summary>
        volatile string[] now;
    }

    /// <summary>Queues a line with no elapsed time.</summary>
    public static void Note(string line)
    {
        queue.Enqueue(line);
        // Only the caller that flips armed from 0 to 1 sets the timer, so a burst of lines gets
        // one flush, a second after its first line.
        if (Interlocked.Exchange(ref armed, 1) == 0) flusher.Change(1000, Timeout.Infinite);
    }

    /// <summary>
    /// Queues a finished timing; the first queued line arms a flush a
    /// second later.
    /// </summary>
    public static void Record(string name, double ms)
    {
        queue.Enqueue(PerfLog.Format(name, ms));
        if (Interlocked.Exchange(ref armed, 1) == 0) flusher.Change(1000, Timeout.Infinite);
    }

    /// <summary>Writes every queued line to the log now.</summary>
    public static void Flush()
    {
        // Disarming before the drain means a line queued during the drain arms a new flush instead
        // of waiting for the next burst.
        Interlocked.Exchange(ref armed, 0);
        while (queue.TryDequeue(out var line)) AppLog.Write(line);
    }

    static readonly ConcurrentQueue<string> queue;

    static readonly Timer flusher;

    static int armed;

    static volatile Crumbs[] watched;

    /// <summary>
    /// A timed span, ended by its dispose.
    /// </summary>
    public readonly struct Span : System.IDisposable
    {
        internal Span(string name, Crumbs crumbs, string crumb)
        {
            this.name = name;
            this.crumb = crumb;
            this.crumbs = crumbs;
            // When the span isn't logged, no timestamp is taken.
            start = name == null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            crumbs?.Pop(crumb);
            if (name == null) return;
            Record(name, System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }

        /// <summary><c>null</c> when the span logs nothing: no stopwatch, no formatting.</summary>
        readonly string name;

        readonly long start;

        /// <summary>The watched thread's crumbs, or null when nobody watches it.</summary>
        readonly Crumbs crumbs;

        readonly string crumb;
    }
}
