using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using TormeTec.App.History;
using TormeTec.Core;

namespace TormeTec.App.Sync;

/// <summary>
/// Sign in with Microsoft from the Settings and Projects lists (when its client id is on file), next to <see cref="GoogleSignIn"/>:
/// the same OAuth 2.0 (RFC 8252) with PKCE and a random state, against Microsoft's own token endpoint.
/// </summary>
internal static class MicrosoftSignIn
{
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <remarks>
    /// The newest sign-in in flight: pressing the button again does not queue a second one behind the first (which was probably
    /// abandoned — closed the browser, said no), it cancels it and waits for its own.
    /// </remarks>
    private static CancellationTokenSource? waiting;

    /// <summary>
    /// The app's client id (the Entra app registration's), or null. Off in an autopilot run: a check never picks one up.
    /// </summary>
    public static string? ClientId => ClientOverride ?? (Environment.GetCommandLineArgs().Contains("--autopilot")
        ? null
        : MicrosoftClient.Find(Environment.GetEnvironmentVariable, Read("settings.json")));

    /// <summary>
    /// Set only by the self-check, so the part that needs a client id - which is never in a checked build, and rightly so - can run
    /// against a stand-in that hands the browser back a code. Never set in a real session.
    /// </summary>
    public static string? ClientOverride { get; set; }

    /// <summary>True when there is a client id to show Sign in with Microsoft with, and somewhere for its id token to go afterwards.</summary>
    public static bool Available => ClientId is not null && GoogleSignIn.Client is not null;

    private static string? Read(string name)
    {
        var path = Path.Combine(Recents.Root, name);
        try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch (IOException) { return null; }
    }

    /// <summary>Microsoft's id token for this app (what tormetec.app checks as an OIDC provider, see MicrosoftAuth).</summary>
    public static async Task<string> IdToken(CancellationToken ct)
    {
        var client = ClientId ?? throw new GoogleSignIn.Failure("Microsoft sign-in isn’t set up yet.");
        var verifier = GoogleAuth.NewVerifier();
        var state = GoogleAuth.NewState();
        var nonce = GoogleAuth.NewState();
        using var receiver = new LoopbackReceiver();
        var url = MicrosoftAuth.AuthUrl(client, receiver.Redirect, GoogleAuth.Challenge(verifier), state, nonce);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Pressing the button again while one is waiting cancels the old one, so the browser already open does not hang the screen.
        Interlocked.Exchange(ref waiting, limit)?.Cancel();
        limit.CancelAfter(GoogleSignIn.Wait);
        AppLog.Write($"sign-in (Microsoft): waiting on {receiver.Redirect} for up to {GoogleSignIn.Wait.TotalMinutes:0} min");

        GoogleAuth.Callback got;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            got = await receiver.Wait(state, limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            AppLog.Write($"sign-in (Microsoft): stopped waiting ({(ct.IsCancellationRequested ? "cancelled" : waiting != limit ? "a newer sign-in started" : "no answer in time")})");
            throw new GoogleSignIn.Failure("Sign-in was cancelled.", cancelled: true);
        }
        finally
        {
            Interlocked.CompareExchange(ref waiting, null, limit); // someone else's sign-in is not to be cleared by this one ending
        }
        AppLog.Write($"sign-in (Microsoft): answered ({got.GetType().Name})");
        if (got is GoogleAuth.Callback.Refused refused)
            throw refused.Error == "access_denied"
                ? new GoogleSignIn.Failure("Sign-in was cancelled.", cancelled: true)
                : new GoogleSignIn.Failure($"Microsoft sign-in failed: {refused.Error}");
        if (got is not GoogleAuth.Callback.Code code) throw new GoogleSignIn.Failure("Microsoft did not finish signing in.");

        using var request = MicrosoftAuth.TokenRequest(client, code.Value, verifier, receiver.Redirect);
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        var (idToken, error) = GoogleAuth.ParseToken((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return idToken ?? throw new GoogleSignIn.Failure($"Microsoft sign-in failed: {error}");
    }
}
