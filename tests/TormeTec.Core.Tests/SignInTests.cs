/*
 * Tests the sign-in pieces. LoopbackReceiver must answer real HTTP requests on the loopback
 * interface and hand back the code. GoogleAuth must sort callbacks and token answers, and both
 * providers' authorization URLs must carry the PKCE challenge. AppLinkRules must accept only the
 * app-link forms it knows.
 */
using System.Net.Http;

namespace TormeTec.Core.Tests;

/// <summary>Core job 10: the browser's sign-in redirect caught on 127.0.0.1, and the provider's answers read.</summary>
public class SignInTests
{
    [Fact]
    public async Task TheLoopbackCatchesTheRedirectAndShowsThePage()
    {
        using var receiver = new LoopbackReceiver();
        Assert.StartsWith("http://127.0.0.1:", receiver.Redirect);
        var state = GoogleAuth.NewState();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Wait starts before any request is sent, so the redirect can't arrive unseen; the token
        // source bounds the whole test to ten seconds.
        var waiting = receiver.Wait(state, cts.Token);

        // A connection opened ahead that never sends a request keeps no one waiting.
        using var idle = new System.Net.Sockets.TcpClient();
        await idle.ConnectAsync(System.Net.IPAddress.Loopback, receiver.Port, cts.Token);
        using var http = new HttpClient();
        // A request on another path gets 404 and doesn't end the wait, so the later request with
        // the right state still completes it.
        var stray = await http.GetAsync(receiver.Redirect + "favicon.ico", cts.Token);
        // %2F decodes to a slash, so the code read back is 4/check.
        var page = await http.GetStringAsync($"{receiver.Redirect}?state={Uri.EscapeDataString(state)}&code=4%2Fcheck", cts.Token);

        Assert.Equal(System.Net.HttpStatusCode.NotFound, stray.StatusCode);
        Assert.Contains("Signed in", page);
        Assert.Equal(new GoogleAuth.Callback.Code("4/check"), await waiting);
    }

    [Fact]
    public void CallbacksOfAnotherSignInOrPathAreStray()
    {
        // A callback is stray when its state differs or its path isn't the root. An error
        // parameter with the right state is a refusal.
        Assert.IsType<GoogleAuth.Callback.Stray>(GoogleAuth.ParseCallback("/?state=other&code=1", "mine"));
        Assert.IsType<GoogleAuth.Callback.Stray>(GoogleAuth.ParseCallback("/x?state=mine&code=1", "mine"));
        Assert.Equal(new GoogleAuth.Callback.Refused("access_denied"), GoogleAuth.ParseCallback("/?state=mine&error=access_denied", "mine"));
    }

    [Fact]
    public void TheAuthPagesCarryThePkceChallengeAndTheTokenAnswersAreRead()
    {
        var verifier = GoogleAuth.NewVerifier();
        var challenge = GoogleAuth.Challenge(verifier);
        Assert.Contains("code_challenge=" + challenge, GoogleAuth.AuthUrl("id", "http://127.0.0.1:5/", challenge, "s"));
        Assert.Contains("code_challenge=" + challenge, MicrosoftAuth.AuthUrl("id", "http://127.0.0.1:5/", challenge, "s", "n"));
        // A 200 body yields its id_token, and an error body yields its error_description. A body
        // that isn't JSON falls back to the status code.
        Assert.Equal(("tok", null), GoogleAuth.ParseToken(200, "{\"id_token\":\"tok\"}"));
        Assert.Equal((null, "bad code"), GoogleAuth.ParseToken(400, "{\"error\":\"invalid_grant\",\"error_description\":\"bad code\"}"));
        Assert.Equal((null, "HTTP 502"), GoogleAuth.ParseToken(502, "<html>"));
    }

    [Fact]
    public void OnlyTheAppLinksThisVersionKnowsAreRead()
    {
        // The scheme matches regardless of case, and the query is dropped from the link. Unknown
        // paths, unknown hosts and other schemes give null. Command quotes both the program path
        // and the %1 placeholder.
        Assert.Equal(new AppLinkRules.Link(AppLinkRules.Kind.Plan, "done"), AppLinkRules.Parse("tormetec://plan/done?s=cs_test"));
        Assert.Equal(new AppLinkRules.Link(AppLinkRules.Kind.SignInCard), AppLinkRules.Parse("TORMETEC://sign-in-card"));
        Assert.Null(AppLinkRules.Parse("tormetec://plan/elsewhere"));
        Assert.Null(AppLinkRules.Parse("tormetec://format-c"));
        Assert.Null(AppLinkRules.Parse("https://plan/done"));
        Assert.Equal("\"C:\\TormeTec.exe\" \"%1\"", AppLinkRules.Command(@"C:\TormeTec.exe"));
    }
}
