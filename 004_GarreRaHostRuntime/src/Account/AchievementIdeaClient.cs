/*
 * Checks an achievement-idea JSON payload against an exact five-field shape, forwards it as a
 * bearer-authorized POST to a fixed path on a configured origin, and accepts only a small
 * confirming reply. The constructor fixes the endpoint and builds an HttpClient with redirects and
 * cookies turned off. Send turns every rejected input or reply into an AccountBridgeHostException
 * code. Dispose releases the client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.Account;

internal sealed class AchievementIdeaClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    internal AchievementIdeaClient(Uri origin, HttpMessageHandler? handler = null)
    {
        if (!origin.IsAbsoluteUri || origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0 || (origin.Scheme != "https" && !(origin.Scheme == "http" && origin.IsLoopback))) throw new ArgumentException("Trusted Relay origin required.");
        // The leading slash makes this path replace any path already on the origin.
        _endpoint = new Uri(origin, "/api/achievements/ideas");
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(45) };
        RelayClientVersion.Apply(_http);
    }
    internal async Task<object> Send(string bearer, JsonElement payload, CancellationToken token)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw new AccountBridgeHostException("ideas.invalid_request");
        var names = payload.EnumerateObject().Select(p => p.Name).ToArray();
        string[] allowed = ["schemaVersion", "submissionId", "name", "condition", "imageData"];
        // Exactly five distinct names from the allowed set are required, and schemaVersion must be
        // the number 1.
        if (names.Length != 5 || names.Distinct(StringComparer.Ordinal).Count() != 5 || names.Except(allowed, StringComparer.Ordinal).Any() || payload.GetProperty("schemaVersion").GetInt32() != 1) throw new AccountBridgeHostException("ideas.invalid_request");
        var submissionId = payload.GetProperty("submissionId").GetString();
        var name = payload.GetProperty("name").GetString()?.Trim();
        var condition = payload.GetProperty("condition").GetString()?.Trim();
        // imageData may be JSON null, meaning no image.
        var image = payload.GetProperty("imageData").ValueKind == JsonValueKind.Null ? null : payload.GetProperty("imageData").GetString();
        // The "N" format needs 32 hex digits without hyphens. After trimming, name must be 1 to
        // 120 characters with no control characters, and condition 1 to 2000. An image must be at
        // most 700000 characters and a PNG data URL.
        if (!Guid.TryParseExact(submissionId, "N", out _) || name is null || name.Length == 0 || name.Length > 120 || name.Any(char.IsControl) || condition is null || condition.Length == 0 || condition.Length > 2000 || (image is not null && (image.Length > 700000 || !image.StartsWith("data:image/png;base64,", StringComparison.Ordinal)))) throw new AccountBridgeHostException("ideas.invalid_request");
        using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
        request.Headers.Authorization = new("Bearer", bearer);
        // schemaVersion is checked but not forwarded.
        request.Content = JsonContent.Create(new { submissionId, name, condition, imageData = image });
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // Any non-success status not listed becomes ideas.unconfirmed.
        if (!response.IsSuccessStatusCode) throw new AccountBridgeHostException(response.StatusCode switch { HttpStatusCode.Unauthorized => "ideas.sign_in", HttpStatusCode.Forbidden => "ideas.restricted", HttpStatusCode.NotFound => "ideas.unavailable", HttpStatusCode.TooManyRequests => "ideas.rate_limited", HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.RequestEntityTooLarge => "ideas.invalid_request", _ => "ideas.unconfirmed" });
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // The buffer is one byte over the 1024-byte limit, so a longer body fills byte 1025 and
        // throws instead of being silently cut off.
        var bytes = new byte[1025]; var len = 0; int read;
        while ((read = await stream.ReadAsync(bytes.AsMemory(len), token)) > 0) { len += read; if (len > 1024) throw new AccountBridgeHostException("ideas.unconfirmed"); }
        using var doc = JsonDocument.Parse(bytes.AsMemory(0, len));
        // The reply must be an object holding exactly two properties, schemaVersion 1 and sent
        // true.
        if (doc.RootElement.ValueKind != JsonValueKind.Object || doc.RootElement.EnumerateObject().Count() != 2 || doc.RootElement.GetProperty("schemaVersion").GetInt32() != 1 || doc.RootElement.GetProperty("sent").ValueKind != JsonValueKind.True) throw new AccountBridgeHostException("ideas.unconfirmed");
        return new { schemaVersion = 1, sent = true };
    }
    public void Dispose() => _http.Dispose();
}
