using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.Friends;

/// <summary>
/// The relay's social paths for the signed-in platform account: the friends directory and its
/// commands, direct messages, the social privacy settings and the long poll of social activity.
/// Calls go with the account's bearer through the relay device session, so writes are made only
/// while this device owns the session.
/// </summary>
internal sealed class SocialRelayClient : IDisposable
{
    private const int MaximumBytes = 4 * 1024 * 1024;
    private readonly HttpClient _http;

    internal SocialRelayClient(Uri origin, HttpMessageHandler handler)
    {
        _http = new(handler) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(40) };
        RelayClientVersion.Apply(_http);
    }

    /// <summary>
    /// One relay call with the platform bearer; returns the answer's JSON object. A refused bearer
    /// throws <see cref="FenlariaApiAuthenticationException"/>, a refusal with a reason
    /// <see cref="SocialRelayRefusal"/>, any other failure <see cref="HttpRequestException"/> with
    /// its status. With <paramref name="lastOnline"/> the relay is asked for the rows' last-online
    /// hour (<see cref="LastOnlineDays"/>).
    /// </summary>
    internal async Task<JsonElement> SendAsync(FenlariaOAuthSession session, HttpMethod method, string route, object? body,
        CancellationToken token, bool lastOnline = false)
    {
        using var request = new HttpRequestMessage(method, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        if (lastOnline) LastOnlineDays.Apply(request);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new FenlariaApiAuthenticationException("The relay refused the bearer.");
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.NotFound or HttpStatusCode.Forbidden or HttpStatusCode.BadRequest
            && response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            using var refusal = await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content, token, 64 * 1024, JsonValueKind.Object).ConfigureAwait(false);
            if (refusal.RootElement.TryGetProperty("code", out var code) && code.GetString() is { Length: > 0 } reason)
                throw new SocialRelayRefusal(reason, response.StatusCode);
        }
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The relay request failed.", null, response.StatusCode);
        using var document = await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content, token, MaximumBytes, JsonValueKind.Object).ConfigureAwait(false);
        return document.RootElement.Clone();
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// The relay refused a social call with a reason code of its own.
/// </summary>
internal sealed class SocialRelayRefusal(string reason, HttpStatusCode status) : Exception(reason)
{
    internal string Reason { get; } = reason;
    internal HttpStatusCode Status { get; } = status;
}
