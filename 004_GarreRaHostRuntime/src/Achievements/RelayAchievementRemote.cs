/*
 * Each public operation is one call to the generic SendAsync with a verb, a relative path, an
 * optional JSON body and the reply type. SendAsync first checks that the account is still the one
 * signed in. It then hands a request-building delegate to the account client's
 * SendResourceRequestAsync, which supplies the active session. The delegate maps the reply's
 * status and size to exceptions and deserializes the body into the reply type.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Support;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Achievements;

/// <summary>
/// The achievement service of the app's relay, one path per operation under /api/achievements,
/// called with the bearer of the signed-in account; a refused bearer is refreshed once. A call for
/// an account or generation that is no longer signed in fails with account.context_changed before
/// it is sent. HTTP 429 is a rate limit with the wait its Retry-After header gives, any other
/// failure status an HttpRequestException with that status, and a body over 1 MiB or not of the
/// reply's shape an InvalidDataException.
/// </summary>
internal sealed class RelayAchievementRemote : IAchievementRemote, IDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Created once and owned here; the 12-second timeout applies to each send, not to the whole
    /// call with its refresh.
    /// </summary>
    readonly HttpClient _http;
    readonly Uri _origin;
    readonly FenlariaAccountBridgeHost _account;

    internal RelayAchievementRemote(Uri origin, FenlariaAccountBridgeHost account, HttpMessageHandler? handler = null)
    {
        _origin = origin;
        _account = account;
        // With redirects off, a 3xx reply is not a success status and ends as the
        // HttpRequestException below.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { Timeout = TimeSpan.FromSeconds(12) };
        RelayClientVersion.Apply(_http);
    }

    public Task<AchievementSnapshot> ReadAchievementsAsync(BridgeAccountContext owner, long generation, CancellationToken token) =>
        SendAsync<AchievementSnapshot>(owner, generation, HttpMethod.Get, "api/achievements", null, token);

    public Task<AchievementReceipt> ObserveFirstEntryAsync(BridgeAccountContext owner, long generation,
        FirstEntryObservation observation, CancellationToken token) =>
        SendAsync<AchievementReceipt>(owner, generation, HttpMethod.Post, "api/achievements/first-entry", observation, token);

    public Task<CityAchievementReceipt> ObserveCityAsync(BridgeAccountContext owner, long generation, CityObservation observation,
        CancellationToken token) =>
        SendAsync<CityAchievementReceipt>(owner, generation, HttpMethod.Post, "api/achievements/cities", observation, token);

    public Task<ContractAchievementReceipt> ObserveContractAsync(BridgeAccountContext owner, long generation,
        ContractObservation observation, CancellationToken token) =>
        SendAsync<ContractAchievementReceipt>(owner, generation, HttpMethod.Post, "api/achievements/contracts", observation, token);

    public Task<TsgSwiftLeaderboard> ReadLeaderboardAsync(BridgeAccountContext owner, long generation, CancellationToken token) =>
        SendAsync<TsgSwiftLeaderboard>(owner, generation, HttpMethod.Get, "api/achievements/leaderboard", null, token);

    public Task<LeaderboardConsent> ReadLeaderboardConsentAsync(BridgeAccountContext owner, long generation, CancellationToken token) =>
        SendAsync<LeaderboardConsent>(owner, generation, HttpMethod.Get, "api/achievements/leaderboard/consent", null, token);

    public Task<LeaderboardConsent> WriteLeaderboardConsentAsync(BridgeAccountContext owner, long generation, bool optIn,
        CancellationToken token) =>
        SendAsync<LeaderboardConsent>(owner, generation, HttpMethod.Put, "api/achievements/leaderboard/consent", new { optIn }, token);

    public async Task<AchievementRarity?> ReadRarityAsync(BridgeAccountContext owner, long generation, CancellationToken token) =>
        await SendAsync<AchievementRarity>(owner, generation, HttpMethod.Get, "api/achievements/rarity", null, token).ConfigureAwait(false);

    async Task<T> SendAsync<T>(BridgeAccountContext owner, long generation, HttpMethod method, string path, object? body,
        CancellationToken token)
    {
        // Both the context and the generation must match, so a call made for generation 3 after a
        // sign-out and a new sign-in at generation 4 is refused here.
        var session = _account.CurrentContext == owner && _account.Generation == generation ? _account.CurrentSession : null;
        if (session is null) throw new AccountBridgeHostException("account.context_changed");
        // The delegate builds a fresh HttpRequestMessage on every run, because a message can be
        // sent only once and a rerun after a refresh needs the new session's access token.
        var (value, _) = await _account.Client.SendResourceRequestAsync(session, async (active, ct) =>
        {
            using var request = new HttpRequestMessage(method, new Uri(_origin, path));
            request.Headers.Authorization = new("Bearer", active.AccessToken);
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            // Reading headers first lets the status and declared length be checked before any body
            // is read.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new FenlariaApiAuthenticationException("The relay refused the bearer.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new FenlariaApiRateLimitException(response.Headers.RetryAfter?.Delta);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("The achievement request failed.", null, response.StatusCode);
            // The limit is 1,048,576 bytes. A missing Content-Length compares as false here, so
            // the check after the read also covers replies sent without a length.
            if (response.Content.Headers.ContentLength > 1 << 20) throw new InvalidDataException("Achievement reply limit.");
            var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (bytes.Length > 1 << 20) throw new InvalidDataException("Achievement reply limit.");
            // A body of the literal null deserializes to null and is rejected rather than
            // returned.
            return JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Empty achievement reply.");
        }, token, null).ConfigureAwait(false);
        return value;
    }

    /// <summary>
    /// Disposing the client also disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
