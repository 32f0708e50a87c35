/*
 * Handles sign-in and password recovery for the older GarreRa account, and for a signed-in
 * platform account its compatibility link and legacy entitlements. Account-facing calls validate
 * the payload with Fields, then run the legacy or relay call through LegacyCallAsync, which turns
 * transport, parse and authentication failures into AccountBridgeHostException codes. RelayAsync
 * also passes the call through the client's resource request with the session. The credential
 * store is shared: a legacy sign-in saves a migration credential, linking reads it, and every
 * compatibility projection reports whether one is stored. Redeemed entitlements are written into
 * _account under _gate.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.LegacyRelay;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The older GarreRa account: its password sign-in (before any platform account, keeping a
/// migration credential), its password recovery, and, for the signed-in platform account, the
/// compatibility state, linking the older account, a new compatibility identity, and the
/// entitlements the older account carries.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    /// <summary>
    /// Actions offered while the relay is ready and no older account is linked.
    /// </summary>
    private static readonly string[] UnlinkedActions = ["linkLegacyAccount", "createCompatibilityIdentity"];
    /// <summary>
    /// Actions offered while the relay is ready and an older account is linked.
    /// </summary>
    private static readonly string[] LinkedActions = ["redeemLegacyEntitlements"];

    public async Task<object> LoginLegacyAsync(JsonElement payload, long generation, CancellationToken token)
    {
        var fields = Fields(payload, "accountName", "password");
        // Fields runs first, so a malformed payload is refused before a changed generation is.
        if (generation != Generation) throw new AccountBridgeHostException("account.context_changed");
        var attempt = await LegacyCallAsync(() => _legacy.LoginAsync(fields["accountName"], fields["password"], token), token).ConfigureAwait(false);
        // A migration credential is stored only when the attempt returns one; a refused sign-in
        // still returns its outcome and retry delay.
        if (attempt.Credential is { } credential) _legacyCredentials.Save(credential);
        return new
        {
            schemaVersion = attempt.Result.SchemaVersion,
            outcome = attempt.Result.Outcome,
            retryAfterSeconds = attempt.Result.RetryAfterSeconds,
            displayName = attempt.DisplayName,
        };
    }

    public async Task<object> RecoverPasswordAsync(string name, JsonElement payload, CancellationToken token)
    {
        // Any name other than account.sendPasswordResetCode takes the confirm path below.
        if (name == "account.sendPasswordResetCode")
        {
            var account = Fields(payload, "accountName")["accountName"];
            // The lambda returns 0 only because LegacyCallAsync needs a Task with a result.
            await LegacyCallAsync(async () => { await _recovery.SendCodeAsync(account, token).ConfigureAwait(false); return 0; }, token).ConfigureAwait(false);
            return new { schemaVersion = 1, state = "codeSent" };
        }
        var fields = Fields(payload, "accountName", "code", "newPassword");
        await LegacyCallAsync(async () =>
        {
            await _recovery.ConfirmAsync(fields["accountName"], fields["code"], fields["newPassword"], token).ConfigureAwait(false);
            return 0;
        }, token).ConfigureAwait(false);
        return new { schemaVersion = 1, state = "passwordChanged" };
    }

    public async Task<AccountBridgeCompatibilityProjection> GetCompatibilityStateAsync(BridgeAccountContext context, CancellationToken token)
    {
        var session = RequireSession(context);
        try
        {
            // A readable link gives a projection with the relay marked ready.
            return Compatibility(await RelayAsync(session, _legacy.ReadLinkAsync, token).ConfigureAwait(false), true);
        }
        catch (AccountBridgeHostException error) when (error.Retryable)
        {
            // Only retryable failures become an unavailable projection;
            // account.reauthorization_required still propagates to the caller.
            return Compatibility(null, false);
        }
    }

    /// <summary>
    /// Links the older account: the one <paramref name="credential"/> signs in to, or the one whose
    /// migration credential a legacy sign-in left.
    /// </summary>
    public async Task<AccountBridgeCompatibilityProjection> LinkLegacyAccountAsync(BridgeAccountContext context,
        AccountBridgeLegacyCredential? credential, CancellationToken token)
    {
        var session = RequireSession(context);
        // A fresh sign-in happens only when both name and password are present; otherwise the
        // credential already stored is used.
        if (credential is { AccountName: { } name, Password: { } password })
        {
            var attempt = await LegacyCallAsync(() => _legacy.LoginAsync(name, password, token), token).ConfigureAwait(false);
            // A sign-in that yields no migration credential is refused as
            // account.legacy_credential_invalid, and nothing is saved.
            _legacyCredentials.Save(attempt.Credential ?? throw new AccountBridgeHostException("account.legacy_credential_invalid"));
        }
        var stored = _legacyCredentials.Load() ?? throw new AccountBridgeHostException("account.legacy_credential_required");
        var (outcome, legacyId) = await RelayAsync(session, (active, ct) => _legacy.LinkAsync(active, stored, ct), token).ConfigureAwait(false);
        // The relay reports the stored credential as unusable, so it is deleted; Linked then
        // throws account.legacy_credential_required.
        if (outcome == IdentityLinkOutcome.NoLegacyCredential) _legacyCredentials.Delete();
        return Linked(outcome, legacyId);
    }

    public async Task<AccountBridgeCompatibilityProjection> CreateCompatibilityIdentityAsync(BridgeAccountContext context, CancellationToken token)
    {
        var session = RequireSession(context);
        var (outcome, legacyId) = await RelayAsync(session, _legacy.CreateIdentityAsync, token).ConfigureAwait(false);
        return Linked(outcome, legacyId);
    }

    /// <summary>
    /// Takes the entitlements the linked older account carries into the session. They count only as
    /// the relay grants them; with none the session keeps none.
    /// </summary>
    public async Task<object> RedeemLegacyEntitlementsAsync(BridgeAccountContext? context, JsonElement payload, CancellationToken token)
    {
        // With no names, the payload may hold only schemaVersion.
        Fields(payload);
        var session = RequireSession(context ?? throw new AccountBridgeHostException("account.context_changed"));
        var result = await RelayAsync(session, _legacy.RedeemEntitlementsAsync, token).ConfigureAwait(false);
        // The account may have changed during the await, so the overlay is replaced only when the
        // current session has the same subject. Without a snapshot the session keeps what it had.
        if (result.Snapshot is { } snapshot)
            lock (_gate)
                if (_account is { } account && account.Session.Subject == session.Subject)
                    _account = account with { Session = account.Session with { OverlayEntitlements = snapshot } };
        // Entitlements are resolved against the current UTC time; with no snapshot the list is
        // empty.
        return new
        {
            schemaVersion = 1,
            outcome = result.Outcome,
            entitlements = result.Snapshot?.ResolveActive(DateTimeOffset.UtcNow) ?? [],
        };
    }

    /// <summary>
    /// Linked and AlreadyLinked both count as success; every other outcome, NoLegacyCredential
    /// included, throws.
    /// </summary>
    private AccountBridgeCompatibilityProjection Linked(IdentityLinkOutcome outcome, string? legacyId) => outcome switch
    {
        IdentityLinkOutcome.Linked or IdentityLinkOutcome.AlreadyLinked => Compatibility(legacyId, true),
        IdentityLinkOutcome.Conflict => throw new AccountBridgeHostException("account.legacy_link_conflict"),
        IdentityLinkOutcome.ExistingLinkMismatch => throw new AccountBridgeHostException("account.legacy_link_mismatch"),
        _ => throw new AccountBridgeHostException("account.legacy_credential_required"),
    };

    /// <summary>
    /// For example, a null legacyId with relayReady true gives "unlinked", "ready", UnlinkedActions
    /// and a false fourth flag. An id with relayReady false gives "linked", "unavailable" and no
    /// actions; the fourth flag is true only when both are set.
    /// </summary>
    private AccountBridgeCompatibilityProjection Compatibility(string? legacyId, bool relayReady) => new(
        legacyId is null ? "unlinked" : "linked",
        relayReady ? "ready" : "unavailable",
        _legacyCredentials.Load() is not null,
        legacyId is not null && relayReady,
        relayReady ? legacyId is null ? UnlinkedActions : LinkedActions : [],
        legacyId);

    /// <summary>
    /// A relay call with the session's bearer, refreshed once when refused.
    /// </summary>
    private Task<T> RelayAsync<T>(FenlariaOAuthSession session, Func<FenlariaOAuthSession, CancellationToken, Task<T>> call, CancellationToken token) =>
        LegacyCallAsync(async () => (await _client.SendResourceRequestAsync(session, call, token, null).ConfigureAwait(false)).Value, token);

    /// <summary>
    /// Maps a relay that refuses the platform account to account.reauthorization_required and one
    /// that cannot be reached or answers malformed to the retryable account.legacy_unavailable.
    /// </summary>
    private static async Task<T> LegacyCallAsync<T>(Func<Task<T>> call, CancellationToken token)
    {
        // Once the token is cancelled, the filters below do not match and the original exception
        // propagates.
        try { return await call().ConfigureAwait(false); }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("account.reauthorization_required");
        }
        catch (Exception error) when (!token.IsCancellationRequested && error is HttpRequestException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException or TaskCanceledException)
        {
            // A TaskCanceledException without cancellation, such as an HTTP timeout, is treated
            // like an unreachable relay.
            throw new AccountBridgeHostException("account.legacy_unavailable", true);
        }
    }

    /// <summary>
    /// The payload's string fields: exactly <paramref name="names"/> besides schemaVersion, each a
    /// non-blank string of at most 1024 characters.
    /// </summary>
    private static Dictionary<string, string> Fields(JsonElement payload, params string[] names)
    {
        // Ordinal keys, so field names are matched case-sensitively.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in payload.EnumerateObject())
        {
            // schemaVersion is skipped with any value kind and any number of times.
            if (property.Name == "schemaVersion") continue;
            // A repeated name fails TryAdd and is refused like an unknown field. A string that is
            // empty, longer than 1024 characters or all whitespace is refused too.
            if (!names.Contains(property.Name, StringComparer.Ordinal) || property.Value.ValueKind != JsonValueKind.String
                || property.Value.GetString() is not { Length: > 0 and <= 1024 } value || string.IsNullOrWhiteSpace(value)
                || !fields.TryAdd(property.Name, value))
                throw new BridgeProtocolException("bridge.invalid_envelope", "Account payload contains an unsupported field.");
        }
        // The count catches a missing field: with names accountName and password, a payload
        // holding only accountName gives 1 against 2 and is refused.
        if (fields.Count != names.Length) throw new BridgeProtocolException("bridge.invalid_envelope", "Account payload misses a field.");
        return fields;
    }
}
