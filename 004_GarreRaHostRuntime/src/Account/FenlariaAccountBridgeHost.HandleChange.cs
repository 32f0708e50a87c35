using System.Text.Json;
using GarreRa.Core.Identity;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// A verified identity moves to a new handle: the platform prepares a change with a code, the
/// player puts the code into the RSI profile of the new handle, and confirming moves the identity
/// there once the platform finds it; cancelling keeps the old handle. Refreshing the RSI data asks
/// the platform to read the verified handle's RSI record again and downloads its avatar from the
/// RSI site the RSI profile setting names.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost
{
    private const string PrepareChangeRoute = "app-api/member/game-identity/handle-change/prepare";
    private const string ConfirmChangeRoute = "app-api/member/game-identity/handle-change/confirm";
    private const string CancelChangeRoute = "app-api/member/game-identity/handle-change/cancel";
    private const string RefreshRsiRoute = "app-api/member/game-identity/refresh-rsi";

    public async Task<object> PrepareHandleChangeAsync(BridgeAccountContext context, CancellationToken token)
    {
        var (session, _) = RequireIdentitySession(context);
        var data = await IdentityCallAsync(session, PrepareChangeRoute, new { }, token).ConfigureAwait(false);
        return new
        {
            schemaVersion = 1,
            state = "changePrepared",
            changeId = data.GetProperty("changeId").GetString(),
            code = data.GetProperty("code").GetString(),
            currentHandle = session.AuthoritativeGameIdentity.Handle,
            expiresAt = data.GetProperty("expiresAt").GetDateTimeOffset(),
        };
    }

    public async Task<object> ConfirmHandleChangeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var fields = IdentityFields(payload, "changeId", "handle");
        var (session, generation) = RequireIdentitySession(context);
        await IdentityCallAsync(session, ConfirmChangeRoute, new { changeId = fields["changeId"], handle = fields["handle"] }, token)
            .ConfigureAwait(false);
        var identity = (await ReloadAsync(session, generation, token).ConfigureAwait(false)).Session.AuthoritativeGameIdentity;
        return new { schemaVersion = 1, state = StatusName(identity.Status), handle = identity.Handle };
    }

    public async Task<object> CancelHandleChangeAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var fields = IdentityFields(payload, "changeId");
        var (session, _) = RequireIdentitySession(context);
        await IdentityCallAsync(session, CancelChangeRoute, new { changeId = fields["changeId"] }, token).ConfigureAwait(false);
        return new { schemaVersion = 1, state = "changeCancelled", handle = session.AuthoritativeGameIdentity.Handle };
    }

    /// <summary>
    /// The verified handle's RSI data as the platform reads it again. An avatar address off the
    /// RSI site, or an avatar that is no PNG or JPEG within the size limit, gives no avatar.
    /// </summary>
    public async Task<object> RefreshRsiDataAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        IdentityFields(payload);
        var (session, _) = RequireIdentitySession(context);
        var data = await IdentityCallAsync(session, RefreshRsiRoute, new { }, token).ConfigureAwait(false);
        string? avatar = null;
        if (data.TryGetProperty("avatarUrl", out var url) && url.ValueKind == JsonValueKind.String
            && RsiAvatarImage.Validate(url.GetString(), _rsiProfile) is { } address)
        {
            try { avatar = RsiAvatarImage.ToImageData(await RsiAvatarImage.DownloadAsync(address, token, _rsiProfile).ConfigureAwait(false)); }
            catch (HttpRequestException) when (!token.IsCancellationRequested)
            {
                throw new AccountBridgeHostException("gameIdentity.unavailable", true);
            }
        }
        return new
        {
            schemaVersion = 1,
            handle = data.GetProperty("handle").GetString(),
            avatarImageData = avatar,
            refreshedAt = data.GetProperty("refreshedAt").GetDateTimeOffset(),
        };
    }

    /// <summary>
    /// The session of <paramref name="context"/> and the generation it is current at; without the
    /// identity capability the account has to be authorized again.
    /// </summary>
    private (FenlariaOAuthSession Session, long Generation) RequireIdentitySession(BridgeAccountContext context)
    {
        var generation = Generation;
        var session = RequireSession(context);
        if (!session.Capabilities.Contains(IdentityCapability, StringComparer.Ordinal))
            throw new AccountBridgeHostException("account.reauthorization_required");
        return (session, generation);
    }

    /// <summary>
    /// The string fields <paramref name="names"/> of an identity payload besides schemaVersion: a
    /// change id of 1 to 64 printable characters, a handle that is a game name. Anything else, a
    /// repeated or a missing field is refused with gameIdentity.invalid_request.
    /// </summary>
    private static Dictionary<string, string> IdentityFields(JsonElement payload, params string[] names)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw Invalid();
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var version = false;
        foreach (var property in payload.EnumerateObject())
        {
            if (property.Name == "schemaVersion" && !version)
            {
                version = true;
                continue;
            }
            if (!names.Contains(property.Name, StringComparer.Ordinal) || property.Value.ValueKind != JsonValueKind.String
                || property.Value.GetString() is not { } value || !fields.TryAdd(property.Name, value)
                || (property.Name == "handle" ? !IdentityBindingPolicy.IsValidGameName(value)
                    : value.Length is < 1 or > 64 || value.Any(char.IsControl)))
                throw Invalid();
        }
        if (fields.Count != names.Length) throw Invalid();
        return fields;

        static AccountBridgeHostException Invalid() => new("gameIdentity.invalid_request");
    }
}
