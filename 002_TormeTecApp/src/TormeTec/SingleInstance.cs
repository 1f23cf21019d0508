using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace TormeTec.App;

/// <summary>
/// One running copy per user. The first launch holds a named mutex and listens on a named pipe; a second
/// launch finds the mutex taken, hands its arguments (files to open, a tormetec:// link, or nothing: "show
/// yourself") over the pipe, and quits. File paths travel as full paths, since the running copy has its
/// own working folder.
/// </summary>
internal static class SingleInstance
{
    /// <summary>Held for the life of the first copy; the second finds it taken.</summary>
    static Mutex? held;

    /// <summary>The pipe's name for this user, with a suffix for a pipe of one's own (the checks').</summary>
    public static string PipeName(string suffix = "")
    {
        var user = new string(Environment.UserName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return $"TormeTec-{user}{suffix}";
    }

    /// <summary>True when this is the first running copy for this user in this session; it then owns the
    /// mutex until it exits.</summary>
    public static bool Claim()
    {
        if (held is not null) return true;
        var mutex = new Mutex(true, @"Local\" + PipeName(), out var first);
        if (!first)
        {
            mutex.Dispose();
            return false;
        }
        held = mutex;
        return true;
    }

    /// <summary>Lets the mutex go before this copy exits, for the copy a restart starts.</summary>
    public static void Release()
    {
        if (held is null) return;
        held.ReleaseMutex();
        held.Dispose();
        held = null;
    }

    /// <summary>Listens on <paramref name="pipe"/> until cancelled; every launch that connects hands over its
    /// arguments, and <paramref name="received"/> gets them on the listening thread, in the order sent.</summary>
    public static CancellationTokenSource Serve(Action<string[]> received, string? pipe = null)
    {
        var name = pipe ?? PipeName();
        var stop = new CancellationTokenSource();
        var token = stop.Token;
        var thread = new Thread(() =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    using var server = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    server.WaitForConnectionAsync(token).GetAwaiter().GetResult();
                    using var reader = new StreamReader(server, Encoding.UTF8);
                    var text = reader.ReadToEnd();
                    var args = text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Select(a => a.TrimEnd('\r')).Where(a => a.Length > 0).ToArray();
                    AppLog.Write($"single instance: a second launch handed over {args.Length} argument(s)");
                    received(args);
                }
                catch (OperationCanceledException) { return; }
                catch (IOException e)
                {
                    // A sender that broke off mid-way, or a pipe name another copy holds: log it and listen again.
                    AppLog.Write($"single instance: {e.Message}");
                    if (token.WaitHandle.WaitOne(500)) return;
                }
            }
        }) { IsBackground = true, Name = "TormeTec single instance" };
        thread.Start();
        return stop;
    }

    /// <summary>Hands <paramref name="args"/> to the running copy. False when none answered within
    /// <paramref name="timeoutMs"/>.</summary>
    public static bool Send(IEnumerable<string> args, string? pipe = null, int timeoutMs = 3000)
    {
        var lines = args.Where(a => !string.IsNullOrWhiteSpace(a)).Select(Outward).ToList();
        try
        {
            using var client = new NamedPipeClientStream(".", pipe ?? PipeName(), PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(timeoutMs);
            var bytes = Encoding.UTF8.GetBytes(string.Join("\n", lines));
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            AppLog.Write($"single instance: {lines.Count} argument(s) handed to the running copy");
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            AppLog.Write($"single instance: the running copy did not answer ({e.GetType().Name})");
            return false;
        }
    }

    /// <summary>An argument as the running copy must read it: a link or a switch as it is, a path made full.</summary>
    static string Outward(string arg)
    {
        if (arg.StartsWith("--", StringComparison.Ordinal) || Uri.TryCreate(arg, UriKind.Absolute, out var uri) && !uri.IsFile)
            return arg;
        try { return Path.GetFullPath(arg); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return arg; }
    }
}
