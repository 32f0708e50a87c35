using System.Net;
using System.Text.Json;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The account's hangar copy at the platform: read, written over an expected revision and
/// deleted. A stale revision answers <see cref="HangarArchiveOutcome.Conflict"/>; a platform that
/// keeps no copies, <see cref="HangarArchiveOutcome.Unsupported"/>.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : IHangarArchiveRemote
{
    private const string ArchiveReadRoute = "app-api/member/hangar-archive/get";
    private const string ArchiveWriteRoute = "app-api/member/hangar-archive/save";
    private const string ArchiveDeleteRoute = "app-api/member/hangar-archive/delete";

    /// <summary>
    /// Whether <paramref name="owner"/> is signed in at <paramref name="generation"/>; the hangar
    /// copy and the visitor play time both ask it.
    /// </summary>
    public bool Supports(BridgeAccountContext owner, long generation) => IsSignedIn(owner, generation);

    public async Task<HangarArchiveReadResult> ReadArchiveAsync(BridgeAccountContext owner, long generation, CancellationToken token)
    {
        var (outcome, data) = await ArchiveCallAsync(owner, generation, HttpMethod.Get, ArchiveReadRoute, null, token).ConfigureAwait(false);
        return outcome != HangarArchiveOutcome.Ok ? new(outcome, false, 0, null)
            : new(outcome, data.GetProperty("exists").GetBoolean(), data.GetProperty("revision").GetInt64(),
                data.TryGetProperty("archive", out var archive) && archive.ValueKind == JsonValueKind.Object ? archive : null);
    }

    public async Task<HangarArchiveWriteResult> WriteArchiveAsync(BridgeAccountContext owner, long generation, long expectedRevision,
        byte[] archiveJson, CancellationToken token)
    {
        using var archive = JsonDocument.Parse(archiveJson);
        var (outcome, data) = await ArchiveCallAsync(owner, generation, HttpMethod.Post, ArchiveWriteRoute,
            new { expectedRevision, archive = archive.RootElement }, token).ConfigureAwait(false);
        return new(outcome, outcome == HangarArchiveOutcome.Ok ? data.GetProperty("revision").GetInt64() : 0);
    }

    public async Task<HangarArchiveWriteResult> DeleteArchiveAsync(BridgeAccountContext owner, long generation, CancellationToken token)
    {
        var (outcome, data) = await ArchiveCallAsync(owner, generation, HttpMethod.Post, ArchiveDeleteRoute, new { }, token).ConfigureAwait(false);
        return new(outcome, outcome == HangarArchiveOutcome.Ok ? data.GetProperty("revision").GetInt64() : 0);
    }

    /// <summary>
    /// One archive call for the signed-in <paramref name="owner"/> of <paramref name="generation"/>
    /// (else hangar.account_changed). The platform's refusals map to outcomes: 409 a conflict, 429
    /// rate limited, 400 and 413 invalid; a missing route (404, 501) is unsupported.
    /// </summary>
    private async Task<(HangarArchiveOutcome, JsonElement)> ArchiveCallAsync(BridgeAccountContext owner, long generation, HttpMethod method,
        string route, object? body, CancellationToken token)
    {
        if (!Supports(owner, generation)) throw new AccountBridgeHostException("hangar.account_changed");
        try
        {
            var (data, _) = await _client.SendResourceRequestAsync(RequireSession(owner),
                (active, ct) => _client.SendAsync(active, method, route, body, ct), token, null).ConfigureAwait(false);
            return (HangarArchiveOutcome.Ok, data);
        }
        catch (FenlariaApiResultException refused) when (refused.Code is 409 or 429 or 400 or 413)
        {
            return (refused.Code switch { 409 => HangarArchiveOutcome.Conflict, 429 => HangarArchiveOutcome.RateLimited, _ => HangarArchiveOutcome.Invalid }, default);
        }
        catch (HttpRequestException missing) when (missing.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.NotImplemented)
        {
            return (HangarArchiveOutcome.Unsupported, default);
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("hangar.identity_unavailable");
        }
    }
}
