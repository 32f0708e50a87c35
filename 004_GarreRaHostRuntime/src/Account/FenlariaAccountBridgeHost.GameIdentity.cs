using System.Text.Json;
using GarreRa.Core.Identity;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The in-game identity: the platform issues a code for a handle, the player puts it into the
/// RSI profile of that handle (the profile settings page opens in the browser), and the platform
/// verifies the handle once it finds the code there. Each change of the identity re-reads the
/// account and raises <see cref="GameIdentityChanged"/>.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    internal const string IdentityCapability = "game_identity.verify";
    private const string RequestCodeRoute = "app-api/member/game-identity/request-code";
    private const string VerifyRoute = "app-api/member/game-identity/verify";

    /// <summary>
    /// The platform's reasons for refusing an identity step that the front end is told as they
    /// are; any other refusal is gameIdentity.unavailable.
    /// </summary>
    private static readonly HashSet<string> IdentityRefusals = new(StringComparer.Ordinal)
    {
        "gameIdentity.handle_invalid", "gameIdentity.handle_taken", "gameIdentity.no_pending_code",
        "gameIdentity.handle_mismatch", "gameIdentity.code_expired", "gameIdentity.code_not_found",
        "gameIdentity.not_verified", "gameIdentity.no_pending_change",
    };

    /// <summary>
    /// Raised with the generation whose account's game identity changed.
    /// </summary>
    internal event Action<long>? GameIdentityChanged;

    /// <summary>
    /// The proof fields each step takes besides schemaVersion: a handle to issue a code for or to
    /// verify; opening the profile page takes none. Anything else, a repeated field or a handle
    /// that is no game name is refused with gameIdentity.invalid_request.
    /// </summary>
    internal static void ValidateGameIdentityPayload(string operation, JsonElement payload)
    {
        var handle = operation switch
        {
            GameIdentityBridge.RequestCode or GameIdentityBridge.Verify => true,
            GameIdentityBridge.OpenProfile => false,
            _ => throw Invalid(),
        };
        if (payload.ValueKind != JsonValueKind.Object) throw Invalid();
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in payload.EnumerateObject())
        {
            if (!names.Add(property.Name)) throw Invalid();
            var valid = property.Name switch
            {
                "schemaVersion" => property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var version) && version == 1,
                "handle" => handle && property.Value.ValueKind == JsonValueKind.String && IdentityBindingPolicy.IsValidGameName(property.Value.GetString()),
                _ => false,
            };
            if (!valid) throw Invalid();
        }
        if (handle && !names.Contains("handle")) throw Invalid();

        static AccountBridgeHostException Invalid() => new("gameIdentity.invalid_request");
    }

    /// <summary>
    /// One identity step for the account of <paramref name="context"/> at
    /// <paramref name="generation"/>. The session must carry the identity capability; without it
    /// the account has to be authorized again.
    /// </summary>
    internal async Task<object> GameIdentityAsync(BridgeAccountContext context, long generation, string name, JsonElement payload,
        CancellationToken token)
    {
        ValidateGameIdentityPayload(name, payload);
        var session = RequireSession(context);
        if (generation != Generation) throw new AccountBridgeHostException("account.context_changed");
        if (!session.Capabilities.Contains(IdentityCapability, StringComparer.Ordinal))
            throw new AccountBridgeHostException("account.reauthorization_required");
        if (name == GameIdentityBridge.OpenProfile)
        {
            _openBrowser(_rsiProfile);
            return new { schemaVersion = 1, opened = true };
        }
        var handle = payload.GetProperty("handle").GetString()!;
        var data = await IdentityCallAsync(session, name == GameIdentityBridge.RequestCode ? RequestCodeRoute : VerifyRoute,
            new { handle }, token).ConfigureAwait(false);
        var account = await ReloadAsync(session, generation, token).ConfigureAwait(false);
        var identity = account.Session.AuthoritativeGameIdentity;
        return name == GameIdentityBridge.RequestCode
            ? new
            {
                schemaVersion = 1,
                state = "codeIssued",
                handle = identity.Handle,
                code = data.GetProperty("code").GetString(),
                expiresAt = data.GetProperty("expiresAt").GetDateTimeOffset(),
            }
            : new { schemaVersion = 1, state = StatusName(identity.Status), handle = identity.Handle };
    }

    /// <summary>
    /// The identity as the binding policy judges it for this account. No handle of this device is
    /// known here, so the account alone is judged; only a verified identity allows sensitive writes.
    /// </summary>
    public Task<AccountBridgeIdentityProjection> GetGameIdentityPolicyAsync(BridgeAccountContext context, CancellationToken token)
    {
        var identity = RequireSession(context).AuthoritativeGameIdentity;
        var decision = IdentityBindingPolicy.Evaluate(identity, null);
        return Task.FromResult(new AccountBridgeIdentityProjection(JsonNamingPolicy.CamelCase.ConvertName(decision.State.ToString()),
            identity.CanonicalHandle ?? "", decision.State == IdentityVerificationState.Verified, null, StatusName(identity.Status)));
    }

    private async Task<JsonElement> IdentityCallAsync(FenlariaOAuthSession session, string route, object body, CancellationToken token)
    {
        try
        {
            var (data, _) = await _client.SendResourceRequestAsync(session,
                (active, ct) => _client.SendAsync(active, HttpMethod.Post, route, body, ct), token, null).ConfigureAwait(false);
            return data;
        }
        catch (FenlariaApiResultException refused)
        {
            throw new AccountBridgeHostException(IdentityRefusals.Contains(refused.Reason) ? refused.Reason : "gameIdentity.unavailable");
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("account.reauthorization_required");
        }
        catch (HttpRequestException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("gameIdentity.unavailable", true);
        }
    }

    /// <summary>
    /// Reads the account again after its identity changed and adopts it while the same sign-in is
    /// current, then raises <see cref="GameIdentityChanged"/>.
    /// </summary>
    private async Task<FenlariaSignedInAccount> ReloadAsync(FenlariaOAuthSession session, long generation, CancellationToken token)
    {
        FenlariaSignedInAccount reloaded;
        try { reloaded = await _client.ReloadAsync(session, token).ConfigureAwait(false); }
        catch (HttpRequestException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("gameIdentity.unavailable", true);
        }
        lock (_gate)
        {
            if (_account is not { } account || account.Session.AuthorityId != reloaded.Session.AuthorityId
                || account.Session.Subject != reloaded.Session.Subject || generation != Generation)
                throw new AccountBridgeHostException("account.context_changed");
            _account = reloaded;
        }
        GameIdentityChanged?.Invoke(generation);
        return reloaded;
    }

    private static string StatusName(FenlariaGameIdentityStatus status) => JsonNamingPolicy.CamelCase.ConvertName(status.ToString());
}
