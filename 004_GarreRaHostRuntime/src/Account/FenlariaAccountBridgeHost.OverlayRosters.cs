using System.Text.Json;
using GarreRa.HostRuntime.Overlay;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The rosters the information overlay shows for the signed-in account: its official fleet (the
/// members who use the app now, as <c>officialFleet.getRuntimeMembers</c> reads them) and its
/// communities (their members, as <c>communities.workspace</c> reads them), and the waits on
/// their changes.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : IOverlayFleetReader, IOverlayCommunityReader, IOverlayCommunityChangeReader
{
    /// <summary>
    /// The account's organization (its sid as the code, its sourceRef as the reference), or null
    /// when the account's handle is in none.
    /// </summary>
    public async Task<OverlayCommunityTarget> ReadFleetTargetAsync(BridgeAccountContext owner, CancellationToken token) =>
        await CurrentFleetAsync(RequireSession(owner), token).ConfigureAwait(false) is { } fleet
            ? new(fleet.Sid, fleet.Name, fleet.SourceRef) : null!;

    /// <summary>
    /// The fleet's members who use the app now, the account's own member marked; the content holds
    /// the roster only, so <paramref name="communication"/> reads nothing more, and the roster is
    /// ready when the content is.
    /// </summary>
    public async Task<InformationOverlayCommunityContent> ReadFleetContentAsync(BridgeAccountContext owner, OverlayCommunityTarget target,
        Action<InformationOverlayCommunityContent> rosterReady, bool communication, CancellationToken token)
    {
        var fleet = await CurrentFleetAsync(RequireSession(owner), token).ConfigureAwait(false);
        if (fleet is null || fleet.SourceRef != target.Reference) throw new AccountBridgeHostException("official_fleet.context_changed");
        var read = JsonSerializer.SerializeToElement(await GetOfficialFleetRuntimeMembersAsync(owner,
            JsonSerializer.SerializeToElement(new { sourceRef = target.Reference }), token).ConfigureAwait(false));
        var self = MemberRef(fleet, fleet.MemberId);
        var content = new InformationOverlayCommunityContent(target.Code, target.Name, read.GetProperty("members").EnumerateArray()
            .Select(row => new InformationOverlayCommunityMember(row.GetProperty("handle").GetString()!, row.GetProperty("handle").GetString()!,
                "", row.GetProperty("presence").GetString()!, "", "", "", row.GetProperty("memberRef").GetString() == self)
            {
                PreferenceKey = row.GetProperty("memberRef").GetString()!,
            }).ToArray());
        rosterReady(content);
        return content;
    }

    /// <summary>
    /// Waits until the fleet's runtime members moved past the cursor's version; a cursor of another
    /// organization (or the default one) starts from the beginning.
    /// </summary>
    public async Task<OverlayActivityCursor> WaitFleetChangesAsync(BridgeAccountContext owner, long generation, OverlayActivityCursor after,
        CancellationToken token)
    {
        var target = await ReadFleetTargetAsync(owner, token).ConfigureAwait(false)
            ?? throw new AccountBridgeHostException("official_fleet.context_changed");
        var since = after.Instance == target.Reference ? Math.Max(after.Version, 0) : 0;
        var waited = JsonSerializer.SerializeToElement(await WaitOfficialFleetRuntimeActivityAsync(owner,
            JsonSerializer.SerializeToElement(new { sourceRef = target.Reference, after = since }), token).ConfigureAwait(false));
        return after with { Instance = target.Reference, Version = waited.GetProperty("sequence").GetInt64() };
    }

    /// <summary>The communities the account has joined.</summary>
    public async Task<IReadOnlyList<OverlayCommunityTarget>> ReadTargetsAsync(BridgeAccountContext owner, CancellationToken token)
    {
        var data = await CommunityAsync(owner, "read", new { schemaVersion = 1 }, token).ConfigureAwait(false);
        return [.. data.GetProperty("communities").EnumerateArray().Select(row =>
            new OverlayCommunityTarget(row.GetProperty("code").GetString()!, row.GetProperty("name").GetString()!, row.GetProperty("code").GetString()!))];
    }

    /// <summary>
    /// The community's members with their roles; the relay's workspace tells neither their presence
    /// nor which of them is the account.
    /// </summary>
    public async Task<InformationOverlayCommunityContent> ReadContentAsync(BridgeAccountContext owner, OverlayCommunityTarget target,
        CancellationToken token)
    {
        var data = await CommunityAsync(owner, "workspace", new { schemaVersion = 1, code = target.Code }, token).ConfigureAwait(false);
        return new(target.Code, data.GetProperty("name").GetString()!, [.. data.GetProperty("members").EnumerateArray().Select(row =>
            new InformationOverlayCommunityMember(row.GetProperty("memberId").GetString()!, row.GetProperty("callsign").GetString()!,
                row.GetProperty("role").GetString()!, "", "", "", "", false))]);
    }

    /// <summary>
    /// Waits until the account's communities moved past the cursor, as <c>communities.wait</c>
    /// does (the relay's realtime connection, else its long poll), within the generation.
    /// </summary>
    public async Task<OverlayActivityCursor> WaitForChangesAsync(BridgeAccountContext owner, long generation, OverlayActivityCursor after,
        CancellationToken token)
    {
        if (generation != Generation) throw new AccountBridgeHostException("account.context_changed");
        var waited = JsonSerializer.SerializeToElement(await WaitCommunityActivityAsync(owner,
            JsonSerializer.SerializeToElement(new { instance = after.Instance, version = after.Version }), token).ConfigureAwait(false));
        return after with { Instance = waited.GetProperty("instance").GetString()!, Version = waited.GetProperty("version").GetInt64() };
    }
}
