using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreRa.Core.Identity;

namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// Signs in to the platform of one environment with the OAuth 2.0 authorization code flow and PKCE
/// (S256): the authorize page opens in the browser, the platform redirects to a one-shot listener
/// on 127.0.0.1, and the code is exchanged for tokens. The refresh token is kept in the
/// environment's token vault under the account key; it is rotated on every refresh and revoked on
/// sign-out. Resource calls go to the app API ({code, data, msg} envelopes) with the bearer, and
/// a refused bearer is refreshed once.
/// </summary>
internal sealed class OAuthPkceClient : IDisposable
{
    internal const string ClientId = "garrera-desktop";
    internal const string Scope = "account game_identity";
    internal const string AccountRoute = "app-api/member/user/get";
    internal const string PublicOrganizationRoute = "app-api/official-fleet/public/";
    private static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromMinutes(10);
    private const int MaximumResponseBytes = 1024 * 1024;
    private const int MaximumCallbackBytes = 16 * 1024;
    private readonly FenlariaEnvironmentSettings _settings;
    private readonly ITokenVault _vault;
    private readonly Action<Uri> _openBrowser;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly object _gate = new();
    private Credential? _current;

    internal OAuthPkceClient(FenlariaEnvironmentSettings settings, ITokenVault vault, Action<Uri> openBrowser,
        HttpMessageHandler? handler = null)
    {
        if (settings.ApiBase.Scheme != Uri.UriSchemeHttps && !settings.ApiBase.IsLoopback)
            throw new ArgumentException("An HTTPS platform API is required.", nameof(settings));
        _settings = settings;
        _vault = vault;
        _openBrowser = openBrowser;
        _http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, handler is null)
        {
            Timeout = TimeSpan.FromSeconds(20),
        };
    }

    internal FenlariaEnvironmentSettings Settings => _settings;

    /// <summary>
    /// The signed-in account of this client, or null while none is.
    /// </summary>
    internal FenlariaSignedInAccount? Current
    {
        get { lock (_gate) return _current?.Account; }
    }

    /// <summary>
    /// The vault key of an account: SHA-256 of "Authority:Subject", uppercase hex, as the
    /// retirement stamps name their owner.
    /// </summary>
    internal static string AccountKey(string authority, string subject) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(authority + ":" + subject)));

    // ---- sign-in ----

    /// <summary>
    /// Runs one authorization in the browser. Cancelling <paramref name="token"/> ends the wait
    /// for the redirect; a cancellation that arrives while the code is being exchanged lets the
    /// exchange finish, revokes what it issued and then throws, so a cancelled sign-in never
    /// leaves a credential behind. A declined authorization throws
    /// <see cref="OAuthAuthorizationDeniedException"/>.
    /// </summary>
    internal async Task<FenlariaSignedInAccount> AuthorizeAsync(CancellationToken token)
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/callback";
        var authorize = new Uri(_settings.ApiBase, "oauth/authorize?" + Form(
            ("response_type", "code"), ("client_id", ClientId), ("redirect_uri", redirect), ("scope", Scope),
            ("state", state), ("code_challenge", challenge), ("code_challenge_method", "S256")));
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
        wait.CancelAfter(AuthorizationTimeout);
        _openBrowser(authorize);
        var code = await ReceiveCodeAsync(listener, state, wait.Token).ConfigureAwait(false);
        // The exchange is not cancelled midway; the caller's cancellation is honoured after it.
        var tokens = await RequestTokensAsync(CancellationToken.None,
            ("grant_type", "authorization_code"), ("code", code), ("redirect_uri", redirect),
            ("client_id", ClientId), ("code_verifier", verifier)).ConfigureAwait(false);
        try
        {
            token.ThrowIfCancellationRequested();
            var account = await ReadAccountAsync(tokens, null, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            Adopt(account, tokens.RefreshToken);
            return account;
        }
        catch (Exception) when (Current?.Session.AccessToken != tokens.AccessToken)
        {
            await TryRevokeAsync(tokens.RefreshToken).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Restores the vault's active account after a restart: its refresh token is exchanged (and
    /// rotated) and the account read again. A refused token is deleted, so the account must be
    /// authorized again; a platform that cannot be reached keeps the token for a later try.
    /// </summary>
    internal async Task<(FenlariaSessionRestoreOutcome Outcome, FenlariaSignedInAccount? Account)> RestoreAsync(CancellationToken token)
    {
        if (_vault.LoadActiveAccountKey() is not { } key || _vault.LoadRefreshToken(key) is not { } refresh)
            return (FenlariaSessionRestoreOutcome.NoStoredCredential, null);
        try
        {
            var tokens = await RequestTokensAsync(token, ("grant_type", "refresh_token"), ("refresh_token", refresh),
                ("client_id", ClientId)).ConfigureAwait(false);
            // The rotated token replaces the stored one at once: the old one no longer works.
            _vault.SaveRefreshToken(key, tokens.RefreshToken);
            var account = await ReadAccountAsync(tokens, null, token).ConfigureAwait(false);
            if (AccountKey(account.Session.AuthorityId, account.Session.Subject) != key)
            {
                _vault.DeleteRefreshToken(key);
                await TryRevokeAsync(tokens.RefreshToken).ConfigureAwait(false);
                return (FenlariaSessionRestoreOutcome.ReauthorizationRequired, null);
            }
            Adopt(account, tokens.RefreshToken);
            return (FenlariaSessionRestoreOutcome.Restored, account);
        }
        catch (FenlariaApiAuthenticationException)
        {
            _vault.DeleteRefreshToken(key);
            return (FenlariaSessionRestoreOutcome.ReauthorizationRequired, null);
        }
        catch (HttpRequestException)
        {
            // Unreachable, failing or refreshing-later: the stored token stays for the next try.
            return (FenlariaSessionRestoreOutcome.CredentialTemporarilyUnavailable, null);
        }
    }

    /// <summary>
    /// Refreshes the credential of <paramref name="session"/>. When another call already replaced
    /// that credential, the newer session is returned without a second refresh.
    /// </summary>
    internal async Task<FenlariaOAuthSession> RefreshAsync(FenlariaOAuthSession session, CancellationToken token)
    {
        await _refreshGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Credential current;
            lock (_gate) current = _current ?? throw new FenlariaApiAuthenticationException("No signed-in account.");
            if (current.Account.Session.CredentialVersion != session.CredentialVersion) return current.Account.Session;
            var tokens = await RequestTokensAsync(token, ("grant_type", "refresh_token"),
                ("refresh_token", current.RefreshToken), ("client_id", ClientId)).ConfigureAwait(false);
            var refreshed = current.Account with
            {
                Session = current.Account.Session with
                {
                    AccessToken = tokens.AccessToken,
                    ExpiresAt = tokens.ExpiresAt,
                    CredentialVersion = Guid.NewGuid(),
                },
            };
            Adopt(refreshed, tokens.RefreshToken);
            return refreshed.Session;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Reads the signed-in account again with its current credential, for example after its game
    /// identity changed, and keeps it as the current account.
    /// </summary>
    internal async Task<FenlariaSignedInAccount> ReloadAsync(FenlariaOAuthSession session, CancellationToken token)
    {
        var ((data, tokens), _) = await SendResourceRequestAsync(session, async (active, ct) =>
        {
            Credential current;
            lock (_gate) current = _current is { } value && value.Account.Session.CredentialVersion == active.CredentialVersion
                ? value : throw new FenlariaApiAuthenticationException("The credential was replaced.");
            var read = await SendAsync(active, HttpMethod.Get, AccountRoute, null, ct).ConfigureAwait(false);
            return (read, current);
        }, token, null).ConfigureAwait(false);
        var account = ReadAccount(data, new(tokens.Account.Session.AccessToken, tokens.RefreshToken, tokens.Account.Session.ExpiresAt),
            tokens.Account.Session.CredentialVersion);
        lock (_gate)
        {
            if (_current?.Account.Session.CredentialVersion != account.Session.CredentialVersion)
                throw new FenlariaApiAuthenticationException("The credential was replaced.");
            _current = _current with { Account = account };
        }
        return account;
    }

    /// <summary>
    /// Runs one resource request with the session's bearer; an expired bearer is refreshed first
    /// and a refused one refreshed once and the request repeated. Returns the value and the
    /// session in force after the call.
    /// </summary>
    internal async Task<(T Value, FenlariaOAuthSession Session)> SendResourceRequestAsync<T>(FenlariaOAuthSession session,
        Func<FenlariaOAuthSession, CancellationToken, Task<T>> send, CancellationToken token, Action<string>? reportProgress)
    {
        if (session.ExpiresAt <= DateTimeOffset.UtcNow) session = await RefreshAsync(session, token).ConfigureAwait(false);
        try
        {
            return (await send(session, token).ConfigureAwait(false), session);
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            reportProgress?.Invoke("refreshing");
            var refreshed = await RefreshAsync(session, token).ConfigureAwait(false);
            return (await send(refreshed, token).ConfigureAwait(false), refreshed);
        }
    }

    /// <summary>
    /// One app API call with the session's bearer. Returns the envelope's data; a refused bearer
    /// throws <see cref="FenlariaApiAuthenticationException"/>, a refused request
    /// <see cref="FenlariaApiResultException"/> with the platform's code and reason.
    /// <paramref name="prepare"/> may add headers the call asks for.
    /// </summary>
    internal async Task<JsonElement> SendAsync(FenlariaOAuthSession session, HttpMethod method, string route, object? body,
        CancellationToken token, Action<HttpRequestMessage>? prepare = null)
    {
        using var request = new HttpRequestMessage(method, new Uri(_settings.ApiBase, route));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        if (body is not null) request.Content = JsonContent.Create(body);
        prepare?.Invoke(request);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new FenlariaApiAuthenticationException("The platform refused the bearer.");
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("The platform request failed.", null, response.StatusCode);
        using var document = await ReadJsonAsync(response, token).ConfigureAwait(false);
        return Data(document);
    }

    /// <summary>
    /// The data of an app API envelope; a refusal throws <see cref="FenlariaApiResultException"/>
    /// with the platform's code and reason.
    /// </summary>
    private static JsonElement Data(JsonDocument document)
    {
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("code", out var code) || !code.TryGetInt32(out var value))
            throw new FenlariaApiProtocolException("The platform answer has no result code.");
        if (value != 0)
            throw new FenlariaApiResultException(value,
                root.TryGetProperty("msg", out var message) && message.ValueKind == JsonValueKind.String ? message.GetString()! : "");
        return root.TryGetProperty("data", out var data) ? data.Clone() : default;
    }

    /// <summary>
    /// One public read of the platform's organization pages, without a bearer. Returns the
    /// envelope's data as a document of its own.
    /// </summary>
    internal async Task<JsonDocument> ReadPublicOrganizationAsync(string route, CancellationToken token)
    {
        using var response = await _http.GetAsync(new Uri(_settings.ApiBase, PublicOrganizationRoute + route), HttpCompletionOption.ResponseHeadersRead,
            token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The organization read failed.", null, response.StatusCode);
        using var document = await ReadJsonAsync(response, token).ConfigureAwait(false);
        return JsonDocument.Parse(Data(document).GetRawText());
    }

    // ---- sign-out ----

    /// <summary>
    /// Retires the credential of <paramref name="session"/>: first locally (the vault entry is
    /// deleted), then remotely (its refresh token is revoked, which ends its access tokens too).
    /// A local failure still revokes remotely and then throws
    /// <see cref="FenlariaLocalCredentialRetirementException"/>; a remote failure after the local
    /// retirement committed throws <see cref="FenlariaRemoteRevocationException"/>. A platform
    /// that does not implement revocation (501) counts as revoked.
    /// </summary>
    internal async Task LogoutAsync(FenlariaOAuthSession session, CancellationToken token)
    {
        string? refresh = null;
        lock (_gate)
        {
            if (_current?.Account.Session.CredentialVersion == session.CredentialVersion)
            {
                refresh = _current.RefreshToken;
                _current = null;
            }
        }
        Exception? local = null;
        try { _vault.DeleteRefreshToken(AccountKey(session.AuthorityId, session.Subject)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or CryptographicException
            or InvalidDataException or JsonException) { local = error; }
        if (refresh is not null)
        {
            try { await RevokeAsync(refresh, token).ConfigureAwait(false); }
            catch (HttpRequestException error) when (local is null) { throw new FenlariaRemoteRevocationException(error); }
            catch (HttpRequestException) { }
        }
        if (local is not null) throw new FenlariaLocalCredentialRetirementException(local);
    }

    /// <summary>
    /// Forgets the in-memory credential without touching the vault or the platform, so a later
    /// restore can take it up again.
    /// </summary>
    internal void Forget(FenlariaOAuthSession session)
    {
        lock (_gate) if (_current?.Account.Session.CredentialVersion == session.CredentialVersion) _current = null;
    }

    private async Task RevokeAsync(string refreshToken, CancellationToken token)
    {
        using var content = new FormUrlEncodedContent([new("token", refreshToken), new("token_type_hint", "refresh_token"),
            new("client_id", ClientId)]);
        using var response = await _http.PostAsync(new Uri(_settings.ApiBase, "oauth/revoke"), content, token).ConfigureAwait(false);
        if (response.StatusCode != HttpStatusCode.NotImplemented && !response.IsSuccessStatusCode)
            throw new HttpRequestException("The platform did not revoke the credential.", null, response.StatusCode);
    }

    private async Task TryRevokeAsync(string refreshToken)
    {
        try { await RevokeAsync(refreshToken, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
        {
            FenlariaAuthDiagnostics.Write("oauth", "revoke", "abandoned-credential-not-revoked", "");
        }
    }

    // ---- protocol ----

    private void Adopt(FenlariaSignedInAccount account, string refreshToken)
    {
        _vault.SaveRefreshToken(AccountKey(account.Session.AuthorityId, account.Session.Subject), refreshToken);
        lock (_gate) _current = new(account, refreshToken);
    }

    /// <summary>
    /// Serves the loopback redirect until the platform sends this authorization's state back. Any
    /// other request gets 404, a foreign state 400; neither ends the wait.
    /// </summary>
    private static async Task<string> ReceiveCodeAsync(TcpListener listener, string state, CancellationToken token)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            await using var stream = client.GetStream();
            var target = await ReadRequestTargetAsync(stream, token).ConfigureAwait(false);
            if (target is null || !target.StartsWith("/callback?", StringComparison.Ordinal))
            {
                await RespondAsync(stream, "404 Not Found", "Not found.", token).ConfigureAwait(false);
                continue;
            }
            var query = System.Web.HttpUtility.ParseQueryString(target["/callback?".Length..]);
            if (query["state"] != state)
            {
                await RespondAsync(stream, "400 Bad Request", "This sign-in is not the one GarreRa is waiting for.", token).ConfigureAwait(false);
                continue;
            }
            if (query["error"] is not null || query["code"] is not { Length: > 0 } code)
            {
                await RespondAsync(stream, "200 OK", "Sign-in was declined. You can close this window.", token).ConfigureAwait(false);
                throw new OAuthAuthorizationDeniedException();
            }
            await RespondAsync(stream, "200 OK", "Signed in to GarreRa. You can close this window.", token).ConfigureAwait(false);
            return code;
        }
    }

    private static async Task<string?> ReadRequestTargetAsync(NetworkStream stream, CancellationToken token)
    {
        var buffer = new byte[MaximumCallbackBytes];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), token).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
            if (buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8) >= 0) break;
        }
        var line = Encoding.ASCII.GetString(buffer, 0, length).Split("\r\n", 2)[0].Split(' ');
        return line is ["GET", var path, _] ? path : null;
    }

    private static async Task RespondAsync(NetworkStream stream, string status, string text, CancellationToken token)
    {
        var body = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>GarreRa</title></head><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>");
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, token).ConfigureAwait(false);
        await stream.WriteAsync(body, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// A token request. A refused grant (400/401 invalid_grant or invalid_client) throws
    /// <see cref="FenlariaApiAuthenticationException"/>; an unreachable or failing platform throws
    /// <see cref="FenlariaRefreshTemporarilyUnavailableException"/>.
    /// </summary>
    private async Task<Tokens> RequestTokensAsync(CancellationToken token, params (string Name, string Value)[] fields)
    {
        HttpResponseMessage response;
        try
        {
            using var content = new FormUrlEncodedContent(fields.Select(static field => new KeyValuePair<string, string>(field.Name, field.Value)));
            response = await _http.PostAsync(new Uri(_settings.ApiBase, "oauth/token"), content, token).ConfigureAwait(false);
        }
        catch (HttpRequestException error)
        {
            throw new FenlariaRefreshTemporarilyUnavailableException("The platform could not be reached: " + error.HttpRequestError);
        }
        catch (TaskCanceledException) when (!token.IsCancellationRequested)
        {
            throw new FenlariaRefreshTemporarilyUnavailableException("The platform did not answer in time.");
        }
        using (response)
        {
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
                throw new FenlariaApiAuthenticationException("The platform refused the grant.");
            if (!response.IsSuccessStatusCode)
                throw new FenlariaRefreshTemporarilyUnavailableException("The platform answered " + (int)response.StatusCode + ".");
            using var document = await ReadJsonAsync(response, token).ConfigureAwait(false);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || Text(root, "access_token") is not { } access || Text(root, "refresh_token") is not { } refresh
                || !string.Equals(Text(root, "token_type"), "Bearer", StringComparison.OrdinalIgnoreCase)
                || !root.TryGetProperty("expires_in", out var expires) || !expires.TryGetInt32(out var seconds) || seconds <= 0)
                throw new FenlariaApiProtocolException("The token answer is malformed.");
            return new(access, refresh, DateTimeOffset.UtcNow.AddSeconds(seconds));
        }
    }

    /// <summary>
    /// Reads the account that the tokens belong to and builds its session. The identity fields
    /// and the overlay entitlements are taken as the platform reports them; without entitlements
    /// the session has none.
    /// </summary>
    private async Task<FenlariaSignedInAccount> ReadAccountAsync(Tokens tokens, Guid? version, CancellationToken token)
    {
        var bearer = new FenlariaOAuthSession("", "", "", tokens.AccessToken, tokens.ExpiresAt, []);
        var data = await SendAsync(bearer, HttpMethod.Get, AccountRoute, null, token).ConfigureAwait(false);
        return ReadAccount(data, tokens, version);
    }

    internal static FenlariaSignedInAccount ReadAccount(JsonElement data, Tokens tokens, Guid? version)
    {
        if (data.ValueKind != JsonValueKind.Object || Text(data, "authorityId") is not { } authority
            || Id(data) is not { } subject || Text(data, "nickname") is not { } name)
            throw new FenlariaApiProtocolException("The account answer is malformed.");
        var capabilities = data.TryGetProperty("capabilities", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.String).Select(static item => item.GetString()!).ToArray()
            : [];
        var identity = ReadGameIdentity(data.TryGetProperty("gameIdentity", out var game) ? game : default);
        var session = new FenlariaOAuthSession(authority, subject, name, tokens.AccessToken, tokens.ExpiresAt, capabilities,
            identity.Status == FenlariaGameIdentityStatus.Verified, null, identity.Handle, identity.Status,
            identity.NormalizedHandle, identity.Method, identity.VerifiedAt, ReadEntitlements(data))
        {
            CredentialVersion = version ?? Guid.NewGuid(),
        };
        return new(session, Text(data, "avatar"), Text(data, "maskedAccount"));
    }

    /// <summary>
    /// The game identity as the platform reports it. No identity object is Missing; an unknown
    /// status is Malformed; a provider that could not be asked reports ProviderError itself.
    /// </summary>
    internal static (FenlariaGameIdentityStatus Status, string? Handle, string? NormalizedHandle, string? Method, DateTimeOffset? VerifiedAt)
        ReadGameIdentity(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return (FenlariaGameIdentityStatus.Missing, null, null, null, null);
        var status = Text(value, "status") switch
        {
            "unverified" => FenlariaGameIdentityStatus.Unverified,
            "pending" => FenlariaGameIdentityStatus.Pending,
            "verified" => FenlariaGameIdentityStatus.Verified,
            "reverifyRequired" => FenlariaGameIdentityStatus.ReverifyRequired,
            "revoked" => FenlariaGameIdentityStatus.Revoked,
            "providerError" => FenlariaGameIdentityStatus.ProviderError,
            _ => FenlariaGameIdentityStatus.Malformed,
        };
        var handle = Text(value, "handle");
        if (handle is not null && !IdentityBindingPolicy.IsValidGameName(handle)) status = FenlariaGameIdentityStatus.Malformed;
        DateTimeOffset? verifiedAt = value.TryGetProperty("verifiedAt", out var at) && at.ValueKind == JsonValueKind.String
            && at.TryGetDateTimeOffset(out var parsed) ? parsed : null;
        return (status, handle, Text(value, "normalizedHandle"), Text(value, "verificationMethod"), verifiedAt);
    }

    private static FenlariaOverlayEntitlementSnapshot? ReadEntitlements(JsonElement data)
    {
        if (!data.TryGetProperty("overlayEntitlements", out var list) || list.ValueKind != JsonValueKind.Array) return null;
        var entitlements = new List<FenlariaOverlayEntitlement>();
        foreach (var item in list.EnumerateArray())
        {
            if (Text(item, "id") is not { } id || !item.TryGetProperty("startsAt", out var start) || !start.TryGetDateTimeOffset(out var startsAt)
                || !item.TryGetProperty("expiresAt", out var end) || !end.TryGetDateTimeOffset(out var expiresAt))
                throw new FenlariaApiProtocolException("An overlay entitlement is malformed.");
            entitlements.Add(new(id, startsAt, expiresAt));
        }
        return new(entitlements);
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.Content.Headers.ContentLength > MaximumResponseBytes) throw new FenlariaApiProtocolException("The answer is too large.");
        var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
        if (bytes.Length > MaximumResponseBytes) throw new FenlariaApiProtocolException("The answer is too large.");
        try { return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException error) { throw new FenlariaApiProtocolException("The answer is not JSON: " + error.Message); }
    }

    private static string? Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var field) && field.ValueKind == JsonValueKind.String
            && field.GetString() is { Length: > 0 } text ? text : null;

    private static string? Id(JsonElement value) =>
        value.TryGetProperty("id", out var id) ? id.ValueKind switch
        {
            JsonValueKind.Number when id.TryGetInt64(out var number) && number > 0 => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            JsonValueKind.String when id.GetString() is { Length: > 0 and <= 128 } text => text,
            _ => null,
        } : null;

    /// <summary>
    /// The request body of a profile page edit. A contract with a missing part is refused with an
    /// ArgumentException before anything is sent.
    /// </summary>
    internal static byte[] EncodePageEdit(GarreRa.Core.Profiles.PersonalProfilePageEditContract edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        ArgumentNullException.ThrowIfNull(edit.SourceVersion);
        ArgumentNullException.ThrowIfNull(edit.EditedGroups);
        ArgumentNullException.ThrowIfNull(edit.WallpaperId);
        ArgumentNullException.ThrowIfNull(edit.Content);
        return JsonSerializer.SerializeToUtf8Bytes(edit, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    private static string Form(params (string Name, string Value)[] fields) =>
        string.Join('&', fields.Select(static field => Uri.EscapeDataString(field.Name) + "=" + Uri.EscapeDataString(field.Value)));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public void Dispose()
    {
        _http.Dispose();
        _refreshGate.Dispose();
    }

    internal sealed record Tokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);

    private sealed record Credential(FenlariaSignedInAccount Account, string RefreshToken);
}

/// <summary>
/// A signed-in account: its session and how the account presents itself.
/// </summary>
internal sealed record FenlariaSignedInAccount(FenlariaOAuthSession Session, string? AvatarUrl, string? MaskedAccount);

/// <summary>
/// The platform answered a request with a result code other than 0; Reason is its message.
/// </summary>
internal sealed class FenlariaApiResultException(int code, string reason) : Exception(reason)
{
    internal int Code { get; } = code;
    internal string Reason { get; } = reason;
}
