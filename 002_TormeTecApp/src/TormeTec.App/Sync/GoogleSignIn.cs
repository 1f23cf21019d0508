using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App.Sync;

/// <summary>
/// Sign in with Google from the Projects list: OAuth 2.0 for desktop apps (RFC 8252), with a PKCE code challenge and a random state,
/// so the code that comes back really is this app's answer. The browser gets a page saying to go back to this app.
/// </summary>
internal static class GoogleSignIn
{
    /// <remarks>
    /// Also the timeout of <see cref="MicrosoftSignIn"/>: sign-in that matters is slow, and a second press starts over.
    /// </remarks>
    public static readonly TimeSpan Wait = TimeSpan.FromMinutes(30);

    public static GoogleClient? Client => ClientOverride ?? (Environment.GetCommandLineArgs().Contains("--autopilot")
        ? null                                                        // a check never picks up a real account
        : GoogleClient.Find(Environment.GetEnvironmentVariable, Read("google-client.json"), Read("settings.json")));

    /// <summary>
    /// Set only by the self-check, so the part that needs a client id — which is never in a checked build, and rightly so — can run
    /// against a stand-in that hands the browser back a code. Never set in a real session.
    /// </summary>
    public static GoogleClient? ClientOverride { get; set; }

    private static string? Read(string name)
    {
        var path = Path.Combine(Recents.Root, name);
        try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch (IOException) { return null; }
    }

    /// <summary>
    /// The newest sign-in in flight. Pressing the button again does not queue a second one to wait behind the first: the first was
    /// probably abandoned (closed the browser, said no), and a second press has to be able to start again rather than wait 30 minutes.
    /// </summary>
    private static CancellationTokenSource? waiting;
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Google's id token for TormeTec™: what tormetec.app checks to know who “you” are.</summary>
    public static async Task<string> IdToken(CancellationToken ct)
    {
        var client = Client ?? throw new Failure("Google sign-in is not set up in this build.");
        var verifier = GoogleAuth.NewVerifier();
        var state = GoogleAuth.NewState();
        using var receiver = new LoopbackReceiver();
        var url = GoogleAuth.AuthUrl(client.Id, receiver.Redirect, GoogleAuth.Challenge(verifier), state);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A sign-in still waiting is given up for this one.
        Interlocked.Exchange(ref waiting, limit)?.Cancel();
        limit.CancelAfter(Wait);
        AppLog.Write($"sign-in: waiting on {receiver.Redirect} for up to {Wait.TotalMinutes:0} min: {url}");

        GoogleAuth.Callback answer;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            answer = await receiver.Wait(state, limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            var why = ct.IsCancellationRequested ? "cancelled" : waiting != limit ? "a newer sign-in started" : "no answer in time";
            AppLog.Write($"sign-in: stopped waiting on {receiver.Redirect} ({why})");
            throw new Failure("Sign-in was cancelled.", cancelled: true);
        }
        finally
        {
            Interlocked.CompareExchange(ref waiting, null, limit);
        }
        AppLog.Write($"sign-in: Google answered ({answer.GetType().Name})");
        if (answer is GoogleAuth.Callback.Refused) throw new Failure("Sign-in was cancelled.", cancelled: true);
        if (answer is not GoogleAuth.Callback.Code code) throw new Failure("Google did not finish signing in.");

        using var request = GoogleAuth.TokenRequest(client, code.Value, verifier, receiver.Redirect);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var (idToken, error) = GoogleAuth.ParseToken((int)response.StatusCode, body);
        return idToken ?? throw new Failure($"Google sign-in failed: {error}");
    }

    public sealed class Failure(string message, bool cancelled = false) : Exception(message)
    {
        public bool Cancelled { get; } = cancelled;
    }
}
