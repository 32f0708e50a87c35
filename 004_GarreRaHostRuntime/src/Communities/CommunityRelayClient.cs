using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.Communities;

/// <summary>
/// The relay's communities: one POST path per operation, api/communities/v1/&lt;operation&gt;, with
/// the platform bearer, through the relay device session. A refusal with a reason becomes an
/// <see cref="AccountBridgeHostException"/> of that code (communities.&lt;reason&gt;).
/// </summary>
internal sealed class CommunityRelayClient : IDisposable
{
    /// <summary>
    /// Room for a logo of <see cref="GarreRa.Communities.CommunityImageUpload.MaximumTextLength"/>
    /// characters besides the rest of an answer.
    /// </summary>
    private const int MaximumBytes = 8 * 1024 * 1024;
    private readonly HttpClient _http;

    internal CommunityRelayClient(Uri origin, HttpMessageHandler handler)
    {
        // Each call bounds its own time, so the activity wait may outlast an ordinary call.
        _http = new(handler) { BaseAddress = origin, Timeout = Timeout.InfiniteTimeSpan };
        RelayClientVersion.Apply(_http);
    }

    internal async Task<JsonElement> SendAsync(FenlariaOAuthSession session, string operation, object body, TimeSpan timeout,
        CancellationToken token)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
        bounded.CancelAfter(timeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/communities/v1/" + operation) { Content = JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        using var response = await _http.SendAsync(request, bounded.Token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new FenlariaApiAuthenticationException("The relay refused the bearer.");
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict)
        {
            using var refusal = await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content, bounded.Token, 64 * 1024,
                JsonValueKind.Object).ConfigureAwait(false);
            throw new AccountBridgeHostException(refusal.RootElement.TryGetProperty("code", out var code)
                && code.GetString() is { } reason && reason.StartsWith("communities.", StringComparison.Ordinal) ? reason : "communities.unavailable");
        }
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The relay request failed.", null, response.StatusCode);
        using var document = await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content, bounded.Token, MaximumBytes,
            JsonValueKind.Object).ConfigureAwait(false);
        return document.RootElement.Clone();
    }

    public void Dispose() => _http.Dispose();
}
