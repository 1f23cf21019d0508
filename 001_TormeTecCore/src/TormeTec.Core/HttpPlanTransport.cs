#nullable enable
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// <summary>The real one, against the Worker: POST JSON, receive the answer and its status.
/// The status is returned, never thrown, so the caller decides what each one means.</summary>
public sealed class HttpPlanTransport : IPlanTransport
{
    /// <summary>Where plan requests go unless another address is given.</summary>
    public const string Endpoint = "https://tormetec.example/v1/plan";
    /// <summary>Sent with every request while <see cref="CardTrialOn"/> is set.</summary>
    public const string CardTrialHeader = "X-BS-Card-Trial";

    /// <summary>One client for all requests, with a 20 second timeout.</summary>
    static readonly HttpClient http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(20) };

    string address;

    public HttpPlanTransport(string endpoint = Endpoint) => this.address = endpoint;

    /// <summary>Whether requests carry <see cref="CardTrialHeader"/>.</summary>
    public static bool CardTrialOn = true;

    /// <summary>The POST of the body as JSON, with the card-trial header when it is on.</summary>
    public System.Net.Http.HttpRequestMessage Request(JsonObject body)
    {
        var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, this.address) { Content = content };
        // The flag is static and read as each request is built, so changing it affects every
        // instance from the next request on.
        if (CardTrialOn) req.Headers.TryAddWithoutValidation(CardTrialHeader, "1");
        return req;
    }

    public async Task<(int Status, JsonObject Body)> Call(JsonObject body)
    {
        // Each call builds its own message, because a request message cannot be sent twice.
        using var request = Request(body);
        // A timeout or a network failure still throws here; only answers that arrive come back as
        // a status.
        using var r = await http.SendAsync(request).ConfigureAwait(false);
        var text = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
        JsonObject o;
        try
        {
            // An empty body, a JSON array or scalar, a literal null and unparseable text all
            // become an empty object, so every status comes with an object.
            o = text.Length == 0 ? new JsonObject() : (JsonNode.Parse(text) as JsonObject ?? new JsonObject());
        }
        catch (JsonException) { o = new JsonObject(); }
        return ((int)r.StatusCode, o);
    }

}
