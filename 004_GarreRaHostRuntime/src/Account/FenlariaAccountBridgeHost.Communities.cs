using System.Text.Json;
using System.Text.Json.Nodes;
using GarreRa.Communities;
using GarreRa.Core.Chat;
using GarreRa.Core.Organizations;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.Notifications;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Communities, the player-created groups, as the relay keeps them: the directory and creation,
/// profile and logo, membership, roles, admissions and invitations, chat, announcements, the audit
/// log and sharing the hangar this device keeps. Each request is the relay operation of the same
/// name with the request's payload; the host picks and checks logos, keeps the directory for
/// offline use, pages the chat history, checks role rights against the capability catalog and
/// sends the kept hangar's ships. It also reads the notification feed of the signed-in account's
/// communities.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : ICommunityNotificationReader
{
    private static readonly TimeSpan CommunityCallTime = TimeSpan.FromSeconds(15);
    private CommunityRelayClient? _communities;
    private readonly Hangar.LocalHangarStore _hangar;

    /// <summary>
    /// Raised after a directory read with the account, its generation and the codes of the
    /// communities it belongs to.
    /// </summary>
    internal event Action<BridgeAccountContext, long, IEnumerable<string>>? CommunityDirectoryRead;

    /// <summary>
    /// Raised when the account left or disbanded the community of the given code.
    /// </summary>
    internal event Action<BridgeAccountContext, long, string>? CommunityLeft;

    private CommunityRelayClient CommunityRelay
    {
        get
        {
            lock (_gate) return _communities ??= new(Settings.RelayOrigin, _device.CreateHandler());
        }
    }

    /// <summary>
    /// The joined communities and the directory of those open to join. The joined ones are kept in
    /// the offline store with their logos; the answer names only whether a logo exists, and
    /// communities.media serves it.
    /// </summary>
    public async Task<object> ReadCommunitiesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var generation = Generation;
        var data = JsonNode.Parse((await CommunityAsync(context, "read", payload, token).ConfigureAwait(false)).GetRawText())!;
        var joined = data["communities"]!.AsArray();
        KeepOrganizations(context, generation, joined.Select(row => new OfflineOrganizationObservation(
            row!["code"]!.GetValue<string>(), row["name"]!.GetValue<string>(), row["logoImageData"]?.GetValue<string>(), false)).ToArray());
        CommunityDirectoryRead?.Invoke(context, generation, joined.Select(row => row!["code"]!.GetValue<string>()).ToArray());
        foreach (var row in joined)
        {
            row!["hasLogo"] = row["logoImageData"] is not null;
            row.AsObject().Remove("logoImageData");
        }
        return data;
    }

    public Task<object> ExecuteCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        LeavingAsync(context, "execute", payload, token);
    public Task<object> GetCommunityCreationOptionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "creationOptions", payload, token);

    /// <summary>
    /// Creates a community; a logo (payload logo: path and crop) is picked, cropped and checked
    /// before anything is sent.
    /// </summary>
    public async Task<object> CreateCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        await CommunityAsync(context, "create", await WithLogoAsync(payload, token).ConfigureAwait(false), token).ConfigureAwait(false);

    public Task<object> ReadCommunityWorkspaceAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "workspace", payload, token);
    public Task<object> ReadCommunityLogsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "logs", payload, token);
    public Task<object> DeleteCommunityLogAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "deleteLog", payload, token);
    public Task<object> ReadCommunityDisbandAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "disbandPreview", payload, token);
    public Task<object> DisbandCommunityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        LeavingAsync(context, "disband", payload, token);
    public Task<object> ReadCommunityChatAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "chat", payload, token);

    /// <summary>
    /// One page of a community's chat history, by sequence: the newest page, or the page after
    /// afterSequence or before beforeSequence, at most limit messages.
    /// </summary>
    public async Task<object> ReadCommunityChatDetailAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var data = await CommunityAsync(context, "chatDetail", payload, token).ConfigureAwait(false);
        var page = SequenceHistoryPager.Page(data.GetProperty("messages").EnumerateArray().ToArray(),
            message => message.GetProperty("sequence").GetInt64(), Number(payload, "afterSequence"), Number(payload, "beforeSequence"),
            (int)Math.Min(int.MaxValue, Number(payload, "limit") is > 0 and var limit ? limit : SequenceHistoryPager.DefaultPageSize));
        return new
        {
            schemaVersion = 1,
            code = data.GetProperty("code").GetString(),
            readSequence = data.GetProperty("readSequence").GetInt64(),
            messages = page.Items,
            latestSequence = page.LatestSequence,
            oldestSequence = page.OldestSequence,
            hasOlder = page.HasOlder,
        };
    }

    public Task<object> SendCommunityChatAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "sendChat", payload, token);
    public Task<object> MarkCommunityChatReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "markChatRead", payload, token);
    public Task<object> ReadCommunityAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "announcements", payload, token);
    public Task<object> ReadCommunityAnnouncementDetailAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "announcementDetail", payload, token);
    public Task<object> ManageCommunityAnnouncementsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "manageAnnouncements", payload, token);
    public Task<object> ReadCommunityShipsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "ships", payload, token);
    public Task<object> ReadCommunityHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "hangarSharing", payload, token);

    /// <summary>
    /// Shares the hangar this device keeps for the account with a community, or stops sharing it:
    /// the ships it holds now (not the removed ones), each with its image when the image is one a
    /// community accepts.
    /// </summary>
    public async Task<object> SaveCommunityHangarSharingAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var body = payload.ValueKind == JsonValueKind.Object ? JsonObject.Create(payload)! : throw new AccountBridgeHostException("communities.invalidRequest");
        Hangar.LocalHangarSnapshot hangar;
        try { hangar = _hangar.Read(StorageOwner(context)); }
        catch (Hangar.LocalHangarStoreException error) { throw new AccountBridgeHostException(error.Code); }
        body["ships"] = new JsonArray(hangar.Ships.Where(ship => ship.RemovedAt is null).Select(ship => (JsonNode)new JsonObject
        {
            ["id"] = ship.Id,
            ["name"] = ship.Nickname ?? ship.Title,
            ["model"] = ship.Title,
            ["imageData"] = ship.Image is null ? null : CommunityImageUpload.Normalize(ship.Image),
        }).ToArray());
        return await CommunityAsync(context, "saveHangarSharing", body, token).ConfigureAwait(false);
    }
    public Task<object> ReadCommunityShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "shipImage", payload, token);
    public Task<object> ReportCommunityShipImageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "reportShipImage", payload, token);

    /// <summary>
    /// A joined community's logo, which is also kept for the offline directory.
    /// </summary>
    public async Task<object> ReadCommunityMediaAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var data = await CommunityAsync(context, "media", payload, token).ConfigureAwait(false);
        var code = data.GetProperty("code").GetString()!;
        var logo = data.GetProperty("logoImageData").GetString();
        try
        {
            _offline.ObserveOrganizationLogo(context, code, logo!, () => CurrentContext == context);
        }
        catch (Exception error) when (OfflineStoreError(error))
        {
            FenlariaAuthDiagnostics.Write("offline-account", "organization-logo", "failed", "exception=" + error.GetType().Name);
        }
        return data;
    }

    public Task<object> ReadCommunityProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "profile", payload, token);

    public async Task<object> SaveCommunityProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        await CommunityAsync(context, "saveProfile", await WithLogoAsync(payload, token).ConfigureAwait(false), token).ConfigureAwait(false);

    public Task<object> ReadCommunityAdmissionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "admissions", payload, token);
    public Task<object> ManageCommunityAdmissionsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "manageAdmissions", payload, token);
    public Task<object> ReadCommunityRolesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "roles", payload, token);

    /// <summary>
    /// Saves the community's roles; each right must be one the capability catalog implements.
    /// </summary>
    public Task<object> SaveCommunityRolesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Array
            || roles.EnumerateArray().Any(role => role.ValueKind != JsonValueKind.Object || !role.TryGetProperty("permissions", out var rights)
                || rights.ValueKind != JsonValueKind.Array || rights.EnumerateArray().Any(right =>
                    right.ValueKind != JsonValueKind.String || !OrganizationCapabilityCatalog.IsSupported(right.GetString()!))))
            throw new AccountBridgeHostException("communities.roleInvalid");
        return RelayCommunityAsync(context, "saveRoles", payload, token);
    }

    public Task<object> ReadCommunityMemberRoleAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "memberRole", payload, token);
    public Task<object> SaveCommunityMemberRoleAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "saveMemberRole", payload, token);
    public Task<object> ReadCommunityMemberRemovalAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "memberRemoval", payload, token);
    public Task<object> RemoveCommunityMemberAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "removeMember", payload, token);
    public Task<object> ReadCommunityOwnershipTransferAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "ownershipTransfer", payload, token);
    public Task<object> TransferCommunityOwnershipAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "transferOwnership", payload, token);
    public Task<object> ReadCommunityOwnershipExitAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "ownershipExit", payload, token);
    public Task<object> LeaveCommunityWithSuccessorAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        LeavingAsync(context, "leaveWithSuccessor", payload, token);
    public Task<object> PreviewCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "previewInvite", payload, token);
    public Task<object> AcceptCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "acceptInvite", payload, token);
    public Task<object> SendCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "sendInvite", payload, token);
    public Task<object> ResumeCommunityInviteAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "resumeInvite", payload, token);
    public Task<object> ReadCommunityInvitationOutboxAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        RelayCommunityAsync(context, "invitationOutbox", payload, token);

    /// <summary>
    /// Waits up to waitMs (at most 25 s) for activity in the player's communities after the cursor
    /// (instance, version) of the last wait: through the relay's realtime connection (its
    /// community.* events) once it is connected, else the relay's long-poll wait. The answer is the
    /// new cursor and whether it moved.
    /// </summary>
    public async Task<object> WaitCommunityActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var session = RequireSession(context);
        var instance = Optional(payload, "instance", JsonValueKind.String)?.GetString() ?? "";
        var version = Optional(payload, "version", JsonValueKind.Number)?.GetInt64() ?? -1;
        var wait = TimeSpan.FromMilliseconds(Math.Clamp(Optional(payload, "waitMs", JsonValueKind.Number)?.GetInt32() ?? 25000, 0, 25000));
        if (await _realtime.TryWaitAsync(session.AccessToken, true, instance, version, wait, token).ConfigureAwait(false) is { } cursor)
            return new { schemaVersion = 1, mode = "realtime", instance = cursor.Instance, version = cursor.Version,
                changed = cursor.Instance != instance || cursor.Version != version };
        var data = await CommunityCallAsync(() => _client.SendResourceRequestAsync(session,
            (active, ct) => CommunityRelay.SendAsync(active, "wait", new { schemaVersion = 1, cursor = instance == PollInstance ? version : -1,
                timeoutSeconds = (int)wait.TotalSeconds }, TimeSpan.FromSeconds(40), ct), token, null), token).ConfigureAwait(false);
        var polled = data.GetProperty("cursor").GetInt64();
        return new { schemaVersion = 1, mode = "poll", instance = PollInstance, version = polled, changed = instance != PollInstance || polled != version };
    }

    /// <summary>
    /// The notification feed of the communities <paramref name="owner"/> belongs to: each one's
    /// policy and announcement identity (community: and its code), its published announcements,
    /// its pending admissions when the account may decide them, and its latest chat message.
    /// </summary>
    public async Task<CommunityNotificationFeed> ReadNotificationsAsync(BridgeAccountContext owner, long generation, CancellationToken token)
    {
        if (generation != Generation) throw new AccountBridgeHostException("account.context_changed");
        var data = await CommunityAsync(owner, "notifications", new { schemaVersion = 1 }, token).ConfigureAwait(false);
        var serverTime = data.GetProperty("serverTime").GetDateTimeOffset();
        return new(DateTimeOffset.UtcNow, data.GetProperty("sources").EnumerateArray().Select(row =>
        {
            var key = "community:" + row.GetProperty("code").GetString()!.ToUpperInvariant();
            return new CommunityNotificationSource(key, OrganizationNotificationSourceKind.Community, row.GetProperty("name").GetString()!, key, key,
                row.GetProperty("joinedAt").GetDateTimeOffset(), row.GetProperty("managementAvailable").GetBoolean(), true,
                row.GetProperty("tasks").EnumerateArray().Select(task => new CommunityNotificationTask(task.GetString()!)).ToArray(),
                new CommunityNotificationAnnouncements(serverTime, row.GetProperty("announcements").EnumerateArray().Select(item =>
                    new CommunityNotificationAnnouncement(item.GetProperty("id").GetString()!, item.GetProperty("published").GetBoolean(),
                        item.GetProperty("publishedAt").GetDateTimeOffset())).ToArray()),
                "community", row.GetProperty("latestChat").ValueKind == JsonValueKind.Null ? null : row.GetProperty("latestChat").GetDateTimeOffset());
        }).ToArray());
    }

    /// <summary>
    /// An operation that may end the account's membership: when the answer says it left (or
    /// disbanded), <see cref="CommunityLeft"/> is raised for the community.
    /// </summary>
    private async Task<object> LeavingAsync(BridgeAccountContext context, string operation, JsonElement payload, CancellationToken token)
    {
        var generation = Generation;
        var data = await CommunityAsync(context, operation, payload, token).ConfigureAwait(false);
        if (data.TryGetProperty("state", out var state) && state.GetString() == "left"
            || data.TryGetProperty("left", out var left) && left.GetBoolean()
            || data.TryGetProperty("disbanded", out var disbanded) && disbanded.GetBoolean())
            CommunityLeft?.Invoke(context, generation, data.GetProperty("code").GetString()!);
        return data;
    }

    private async Task<object> RelayCommunityAsync(BridgeAccountContext context, string operation, JsonElement payload, CancellationToken token) =>
        await CommunityAsync(context, operation, payload, token).ConfigureAwait(false);

    /// <summary>
    /// The relay operation <paramref name="operation"/> for the session of <paramref name="context"/>.
    /// </summary>
    private Task<JsonElement> CommunityAsync(BridgeAccountContext context, string operation, object payload, CancellationToken token)
    {
        var session = RequireSession(context);
        return CommunityCallAsync(() => _client.SendResourceRequestAsync(session,
            (active, ct) => CommunityRelay.SendAsync(active, operation, payload, CommunityCallTime, ct), token, null), token);
    }

    /// <summary>
    /// Maps a relay that refuses the platform account to account.reauthorization_required and one
    /// that cannot be reached or answers malformed to the retryable communities.unavailable.
    /// </summary>
    private static async Task<JsonElement> CommunityCallAsync(Func<Task<(JsonElement Value, FenlariaOAuthSession Session)>> call,
        CancellationToken token)
    {
        try { return (await call().ConfigureAwait(false)).Value; }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("account.reauthorization_required");
        }
        catch (Exception error) when (!token.IsCancellationRequested && error is HttpRequestException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException or TaskCanceledException)
        {
            throw new AccountBridgeHostException("communities.unavailable", true);
        }
    }

    /// <summary>
    /// The desktop's file dialog for logos; without one the logo file is the one a request names.
    /// </summary>
    internal ICommunityLogoPicker? LogoPicker { get; init; }

    /// <summary>
    /// The payload with its logo (square crop x, y, size of the image the desktop dialog picks or,
    /// without one, of the file at path) replaced by the checked image as logoImageData. A logo that
    /// cannot be picked, cropped or accepted answers communities.logoInvalid.
    /// </summary>
    private async Task<object> WithLogoAsync(JsonElement payload, CancellationToken token)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty("logo", out var logo) || logo.ValueKind == JsonValueKind.Null)
            return payload;
        var body = JsonObject.Create(payload)!;
        body.Remove("logo");
        using var requested = LogoPicker is null ? new RequestPathLogoPicker(logo.GetProperty("path").GetString()!) : null;
        var picker = (ICommunityLogoPicker?)requested ?? LogoPicker!;
        try
        {
            var source = await picker.PickAsync(token).ConfigureAwait(false);
            body["logoImageData"] = CommunityImageUpload.Normalize(picker.Crop(source.SourceRef, logo.GetProperty("x").GetDouble(),
                logo.GetProperty("y").GetDouble(), logo.GetProperty("size").GetDouble())) ?? throw new InvalidDataException();
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new AccountBridgeHostException("communities.logoInvalid");
        }
        return body;
    }

    /// <summary>
    /// Keeps the joined communities of <paramref name="context"/> as the offline directory. A store
    /// that cannot be written does not fail the read. The read lease rests on a named semaphore,
    /// which only Windows has; elsewhere the directory is written without one.
    /// </summary>
    private void KeepOrganizations(BridgeAccountContext context, long generation, IReadOnlyList<OfflineOrganizationObservation> rows)
    {
        bool Current() => CurrentContext == context && Generation == generation;
        OfflineOrganizationReadLease? lease = null;
        try
        {
            if (OperatingSystem.IsWindows() && (lease = _offline.BeginOrganizationRead(context, Current)) is null) return;
            _offline.ObserveOrganizations(context, generation, null, null, rows, Current, lease);
            if (lease is not null) _offline.CompleteOrganizationRead(lease, false, Current);
        }
        catch (Exception error) when (OfflineStoreError(error))
        {
            if (lease is not null) _offline.CompleteOrganizationRead(lease, true, Current);
            FenlariaAuthDiagnostics.Write("offline-account", "organizations", "failed", "exception=" + error.GetType().Name);
        }
    }

    private static long Number(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;
}
