using System.Net;
using System.Net.Sockets;
using System.Text;
namespace TormeTec.Core;

/// <summary>One-shot HTTP listener on 127.0.0.1 that catches the browser's sign-in redirect and puts
/// a page in front of the user instead of leaving the tab at "connection refused".</summary>
public sealed class LoopbackReceiver : IDisposable
{
    public const string DonePage = "<!doctype html><meta charset=utf-8><title>TormeTec™</title>"
        + "<body style=\"font:16px system-ui,sans-serif;text-align:center;padding:60px\">"
        + "<h2>Signed in</h2><p>You can close this tab and go back to TormeTec™.</p></body>";

    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    /// <summary>How long a connection may stay silent before it is dropped for the next one.</summary>
    private static readonly TimeSpan IdleWait = TimeSpan.FromSeconds(2);

    public LoopbackReceiver() => listener.Start();

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public string Redirect => GoogleAuth.Redirect(Port);

    /// <summary>Waits for the redirect, answering every connection: a signed-in page for a code,
    /// a not-signed-in page for any other callback, and a 404 for anything that was not a GET.
    /// Returns the first callback that is not stray.</summary>
    public async Task<GoogleAuth.Callback> Wait(string state, CancellationToken ct)
    {
        while (true)
        {
            using var conn = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            await using var stream = conn.GetStream();
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
            idle.CancelAfter(IdleWait);
            string? target;
            try { target = await ReadTarget(stream, idle.Token).ConfigureAwait(false); }
            // A connection the browser opened ahead and sent nothing on is dropped, so the redirect behind it is answered.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }
            var got = target is null ? (GoogleAuth.Callback)new GoogleAuth.Callback.Stray()
                : GoogleAuth.ParseCallback(target, state);
            var page = got switch
            {
                GoogleAuth.Callback.Stray => "",
                GoogleAuth.Callback.Code => DonePage,
                _ => DonePage.Replace("Signed in", "Not signed in")
                    .Replace("You can close", "Sign-in was cancelled. You can close"),
            };
            var body = Encoding.UTF8.GetBytes(page);
            var headers = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {(page.Length == 0 ? "404 Not Found" : "200 OK")}\r\nContent-Type: text/html; charset=utf-8\r\n"
                + $"Content-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n");
            await stream.WriteAsync(headers, ct).ConfigureAwait(false);
            await stream.WriteAsync(body, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
            if (got is not GoogleAuth.Callback.Stray) return got;
        }
    }

    /// <summary>Reads the request head up to its blank line, the connection's end or a full buffer,
    /// and returns the target of a GET request, or null for anything else.</summary>
    private static async Task<string?> ReadTarget(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var read = 0;
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0) break;
            read += n;
            if (Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n\r\n")) break;
        }
        var first = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0].Split(' ');
        return first.Length >= 2 && first[0] == "GET" ? first[1] : null;
    }

    public void Dispose() => listener.Stop();
}
