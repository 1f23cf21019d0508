using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TormeTec.Core;

/// Sync over HTTP: JSON posted to the service, plain GETs, and PUTs of bytes with
/// the headers they were signed with.
public sealed class HttpSyncTransport : ISyncTransport
{
    /// <summary>
    /// One client is shared by every call. Its 120-second timeout is the only bound on Get and Put,
    /// and Call cuts itself off sooner with its own token.
    /// </summary>
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(120) };
    private string endpoint;
    public const string Endpoint = "https://service.example/v1/sync";

    public HttpSyncTransport(string endpoint = Endpoint) => this.endpoint = endpoint;

    public async Task<(int Status, JsonObject Body)> Call(JsonObject body)
    {
        using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // The token reaches PostAsync only. By default that reads the whole response body before
        // returning, so the 30 seconds covers the body too.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var r = await http.PostAsync(endpoint, content, cts.Token).ConfigureAwait(false);
        string s = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
        var j = new JsonObject();
        // An empty body, malformed JSON, or JSON that isn't an object all leave j as an empty
        // object.
        try { if (s.Length > 0 && JsonNode.Parse(s) is JsonObject o) j = o; }
        catch (JsonException) { /* keep empty */ }
        // Non-2xx still carry a parsed body where the service sent one.
        if (ServerPause.Holds((int)r.StatusCode))
        {
            RetryConditionHeaderValue? ra = r.Headers.RetryAfter;
            // Retry-After as seconds from now: delta-seconds, or an HTTP-date turned back
            // into seconds from what the clock says now.
            double until = ra?.Delta?.TotalSeconds ?? (ra?.Date is { } d ? (d - DateTimeOffset.UtcNow).TotalSeconds : 0);
            if (until > 0) j["_retryAfter"] = until;
        }
        return ((int)r.StatusCode, j);
    }

    /// A plain GET; anything but a success status throws.
    public async Task<byte[]> Get(string url)
    {
        using var r = await http.GetAsync(url).ConfigureAwait(false);
        if (!r.IsSuccessStatusCode) throw new HttpRequestException($"get {(int)r.StatusCode}");
        return await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    /// A PUT of the bytes with the given headers. Content-Type goes on the content,
    /// Content-Length is left to the client, and the status code is returned.
    public async Task<int> Put(string url, IReadOnlyDictionary<string, string> headers, byte[] data)
    {
        using var content = new ByteArrayContent(data);
        using var req = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };
        foreach (var (name, value) in headers)
        {
            // Content-Type belongs to the content's headers, not the request's, so it is set
            // there. Content-Length is computed from data by ByteArrayContent.
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                content.Headers.ContentType = MediaTypeHeaderValue.Parse(value);
            else if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                req.Headers.TryAddWithoutValidation(name, value);
        }
        using var r = await http.SendAsync(req).ConfigureAwait(false);
        return (int)r.StatusCode;
    }
}
