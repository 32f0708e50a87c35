using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.LegacyRelay;

/// <summary>
/// The older GarreRa account at the relay: its password sign-in, its link to the platform account,
/// a compatibility identity for an account that never had one, and the entitlements it carries.
/// Calls for the platform account go with its bearer through the relay device session, so they
/// are written only while this device owns the session.
/// </summary>
internal sealed partial class LegacyRelayClient : IDisposable
{
    private const int MaximumBytes = 64 * 1024;
    private readonly HttpClient _http;

    internal LegacyRelayClient(Uri origin, HttpMessageHandler handler)
    {
        _http = new(handler) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(15) };
        RelayClientVersion.Apply(_http);
    }

    internal HttpClient Http => _http;

    /// <summary>
    /// Signs in to the older account with its password. A refused password and a throttled
    /// account are outcomes, not failures.
    /// </summary>
    internal async Task<LegacyPasswordLoginAttempt> LoginAsync(string accountName, string password, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync("api/legacy/v1/session", new { accountName, password }, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) return new(new(1, "invalidCredentials"));
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            return new(new(1, "rateLimited", (int)(response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 60)));
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The relay refused the sign-in.", null, response.StatusCode);
        using var document = await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content, token, MaximumBytes, JsonValueKind.Object).ConfigureAwait(false);
        var root = document.RootElement;
        var credential = new LegacyMigrationCredential(root.GetProperty("legacyAccountId").GetString()!,
            root.GetProperty("accessToken").GetString()!, root.GetProperty("expiresAt").GetDateTimeOffset());
        return new(new(1, "signedIn"), credential, root.GetProperty("displayName").GetString());
    }

    /// <summary>
    /// The older account linked to the platform account, or null.
    /// </summary>
    internal async Task<string?> ReadLinkAsync(FenlariaOAuthSession session, CancellationToken token)
    {
        using var document = await SendAsync(session, HttpMethod.Get, "api/legacy/v1/link", null, token).ConfigureAwait(false);
        return document.RootElement.TryGetProperty("legacyAccountId", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;
    }

    /// <summary>
    /// Links the older account that <paramref name="credential"/> proves to the platform account.
    /// </summary>
    internal async Task<(IdentityLinkOutcome Outcome, string? LegacyAccountId)> LinkAsync(FenlariaOAuthSession session,
        LegacyMigrationCredential credential, CancellationToken token)
    {
        try
        {
            using var document = await SendAsync(session, HttpMethod.Post, "api/legacy/v1/link",
                new { legacyAccessToken = credential.AccessToken }, token).ConfigureAwait(false);
            var root = document.RootElement;
            return (root.GetProperty("outcome").GetString() == "alreadyLinked" ? IdentityLinkOutcome.AlreadyLinked : IdentityLinkOutcome.Linked,
                root.GetProperty("legacyAccountId").GetString());
        }
        catch (RelayRefusal refusal) when (refusal.Reason is "legacy.link_conflict" or "legacy.link_mismatch" or "legacy.credential_invalid")
        {
            return (refusal.Reason switch
            {
                "legacy.link_conflict" => IdentityLinkOutcome.Conflict,
                "legacy.link_mismatch" => IdentityLinkOutcome.ExistingLinkMismatch,
                _ => IdentityLinkOutcome.NoLegacyCredential,
            }, null);
        }
    }

    /// <summary>
    /// Creates an older-kind identity for a platform account that has none and links it.
    /// </summary>
    internal async Task<(IdentityLinkOutcome Outcome, string? LegacyAccountId)> CreateIdentityAsync(FenlariaOAuthSession session, CancellationToken token)
    {
        try
        {
            using var document = await SendAsync(session, HttpMethod.Post, "api/legacy/v1/identity", new { }, token).ConfigureAwait(false);
            return (IdentityLinkOutcome.Linked, document.RootElement.GetProperty("legacyAccountId").GetString());
        }
        catch (RelayRefusal refusal) when (refusal.Reason == "legacy.link_mismatch")
        {
            return (IdentityLinkOutcome.ExistingLinkMismatch, null);
        }
    }

    /// <summary>
    /// The entitlements the linked older account carries, as the relay grants them. None granted
    /// is no snapshot.
    /// </summary>
    internal async Task<LegacyEntitlementResult> RedeemEntitlementsAsync(FenlariaOAuthSession session, CancellationToken token)
    {
        try
        {
            using var document = await SendAsync(session, HttpMethod.Post, "api/legacy/v1/entitlements/redeem", new { }, token).ConfigureAwait(false);
            var entitlements = new List<FenlariaOverlayEntitlement>();
            foreach (var item in document.RootElement.GetProperty("entitlements").EnumerateArray())
                entitlements.Add(new(item.GetProperty("id").GetString()!, item.GetProperty("startsAt").GetDateTimeOffset(),
                    item.GetProperty("expiresAt").GetDateTimeOffset()));
            return entitlements.Count == 0 ? new("none") : new("redeemed", new(entitlements));
        }
        catch (RelayRefusal refusal) when (refusal.Reason == "legacy.not_linked")
        {
            return new("notLinked");
        }
    }

    /// <summary>
    /// One relay call with the platform bearer. A refused bearer throws
    /// <see cref="FenlariaApiAuthenticationException"/>; a refusal with a reason throws
    /// <see cref="RelayRefusal"/>.
    /// </summary>
    private async Task<JsonDocument> SendAsync(FenlariaOAuthSession session, HttpMethod method, string route, object? body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(method, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new FenlariaApiAuthenticationException("The relay refused the bearer.");
        if (response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.NotFound or HttpStatusCode.Forbidden)
        {
            using var refusal = await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content, token, MaximumBytes, JsonValueKind.Object).ConfigureAwait(false);
            throw new RelayRefusal(refusal.RootElement.TryGetProperty("code", out var code) ? code.GetString() ?? "" : "");
        }
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The relay request failed.", null, response.StatusCode);
        return await LegacyPasswordRecoveryClient.ReadBoundedJsonAsync(response.Content, token, MaximumBytes, JsonValueKind.Object).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    private sealed class RelayRefusal(string reason) : Exception(reason)
    {
        internal string Reason { get; } = reason;
    }
}
