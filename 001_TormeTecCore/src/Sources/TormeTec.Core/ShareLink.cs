using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TormeTec.Core;

/// <summary>
/// A share link: an id, its secret key and whether it is on. The link
/// opens on the site under /s/&lt;id&gt;.
/// </summary>
public sealed record ShareLink(string Id, string Key, bool On)
{

    public const string Site = "tormetec.app";

    /// <summary>
    /// The length of an id: fourteen letters and digits, drawn from the
    /// system's random bytes.
    /// </summary>
    public const int IdLength = 14;
    /// <summary>
    /// Keys draw from these 62 characters plus "-" and "_". That makes 64, so 43 characters carry
    /// 258 bits.
    /// </summary>
    const string IdLetters =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// The biggest picture sent, in bytes.
    /// </summary>
    public const int MaxBytes = 4_000_000;

    /// <summary>
    /// A new link: a fresh id, a fresh 43-character key and the chosen state.
    /// </summary>
    public static ShareLink Make(bool on = true) => new(
        Random(IdLength, IdLetters),
        Random(43, IdLetters + "-_"), on);

    public string Url => $"https://{Site}/s/{Id}";
    /// <summary>
    /// This is the link as displayed, without the scheme.
    /// </summary>
    public string Shown => $"{Site}/s/{Id}";

    /// <summary>
    /// Whether a string has the shape of an id: fourteen letters and digits.
    /// </summary>
    public static bool IsId(string s) =>
        s.Length == IdLength && s.All(c => IdLetters.Contains(c));

    /// <summary>
    /// GetInt32 picks each character uniformly, without modulo bias.
    /// </summary>
    static string Random(int count, string letters) => new(
        Enumerable.Range(0, count)
            .Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)])
            .ToArray());

    /// <summary>
    /// The link as a JSON object: id, key, on.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["key"] = Key,
        ["on"] = On,
    };

    /// <summary>
    /// Returns null when the node isn't an object or lacks a string id or key; a missing "on"
    /// counts as on. A value of the wrong JSON type makes GetValue throw InvalidOperationException,
    /// which Parse catches.
    /// </summary>
    public static ShareLink FromJson(JsonNode? n) => n is JsonObject o
        && o["id"]?.GetValue<string>() is { } id
        && o["key"]?.GetValue<string>() is { } key
        ? new(id, key, o["on"]?.GetValue<bool>() ?? true)
        : null;
}

/// <summary>
/// The JSON file that maps keys to their share links.
/// </summary>
public static class ShareLinkFile
{
    /// <summary>
    /// The keys mapped to their links, empty when the text isn't a JSON
    /// object; entries that aren't a link are skipped.
    /// </summary>
    public static Dictionary<string, ShareLink> Parse(string json)
    {
        var links = new Dictionary<string, ShareLink>(StringComparer.Ordinal);
        try
        {
            // Valid JSON that isn't an object, such as an array, gives an empty map.
            if (JsonNode.Parse(json) is not JsonObject o) return links;
            foreach (var (k, v) in o)
            {
                // The catch sits inside the loop so one malformed entry is skipped while the other
                // links still load.
                try { if (ShareLink.FromJson(v) is { } l) links[k] = l; }
                catch (InvalidOperationException) { }
            }
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
        return links;
    }

    /// <summary>
    /// What's written back: the links under their keys, key-ordered so the
    /// file is the same however the dictionary sits.
    /// </summary>
    public static string Write(IReadOnlyDictionary<string, ShareLink> links)
    {
        var o = new JsonObject();
        // Ordinal ordering matches the dictionary's ordinal keys, so the output doesn't depend on
        // culture.
        foreach (var (k, l) in links.OrderBy(p => p.Key, StringComparer.Ordinal))
            o[k] = l.ToJson();
        return FoundationJson.Write(o, FoundationJson.NumberStyle.Encoder);
    }
}

/// <summary>
/// The format a picture is encoded in. The ladder's first is PNG, then
/// JPEG at 0.85 at full size, then JPEG at 0.8, each step scaled down by
/// how far the last try was over the limit, given up below a twentieth of
/// the original size.
/// </summary>
public abstract record ShareEncoding
{

    public sealed record Png : ShareEncoding;
    /// <summary>
    /// Scale is measured against the original size, so each step multiplies it. For example,
    /// 16,000,000 bytes against a 4,000,000 limit gives sqrt(0.25) × 0.95 = 0.475, which is then
    /// held within 0.3 to 0.9.
    /// </summary>
    public sealed record Jpeg(double Quality, double Scale) : ShareEncoding;

    public static readonly ShareEncoding First = new Png();

    /// <summary>
    /// The next encoding to try, or null once the picture fits or the
    /// ladder has run out.
    /// </summary>
    public static ShareEncoding? Next(ShareEncoding tried, long bytes,
        long limit = ShareLink.MaxBytes) => bytes <= limit ? null : tried switch
    {
        Png _ => new Jpeg(0.85, 1),
        Jpeg j => Math.Max(0.3, Math.Min(0.9, Math.Sqrt((double)limit
            / bytes) * 0.95)) is var r && j.Scale * r >= 0.05
            ? new Jpeg(0.8, j.Scale * r) : null,
        _ => null,
    };
}

/// <summary>
/// An encoded picture: its bytes, their type, its size and its scale.
/// </summary>
public sealed record SharePicture(byte[] Data, string Type,
    int Width, int Height, double Scale);

public sealed class HttpShareClient : IShareClient
{
    public const string Endpoint = "https://tormetec.app/v1/share";

    /// <summary>
    /// One client is shared by all instances so that connections are reused.
    /// </summary>
    static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromSeconds(120),
    };
    string endpoint;

    public HttpShareClient(string endpoint = Endpoint) => this.endpoint = endpoint;

    public async Task<(int Status, JsonObject? Body)> Post(JsonObject body)
    {
        try
        {
            using var content = new StringContent(body.ToJsonString(),
                System.Text.Encoding.UTF8, "application/json");
            // This 20-second limit cuts posts short well before the shared client's 120-second
            // timeout, which is the only limit on Put.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var r = await http.PostAsync(endpoint, content, cts.Token).ConfigureAwait(false);
            var data = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
            JsonObject? o = null;
            try { o = string.IsNullOrEmpty(data) ? null : JsonNode.Parse(data) as JsonObject; }
            catch (JsonException) { }
            // The status is returned even for error codes. The body is null when it is empty,
            // isn't JSON or isn't an object.
            return ((int)r.StatusCode, o);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // A status of 0 means no HTTP answer came back, because of a network failure or the
            // timeout.
            return (0, null);
        }
    }

    public async Task<int> Put(string url, string contentType, byte[] data)
    {
        try
        {
            using var content = new ByteArrayContent(data);
            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            using var r = await http.PutAsync(url, content).ConfigureAwait(false);
            return (int)r.StatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return 0;
        }
    }
}
