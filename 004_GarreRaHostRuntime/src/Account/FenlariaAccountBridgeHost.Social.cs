using System.Text.Json;
using GarreRa.Core.Identity;
using GarreRa.Core.PartyRooms;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Friends;
using GarreRa.HostRuntime.Privacy;
using GarreRa.HostRuntime.Support;
using GarreRa.NativeBridge;
using FriendSharedFields = GarreRa.Core.Presence.PlayerSharedStateFields;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Friends, direct messages and social privacy of the signed-in account at the relay. The friends
/// directory is handed out in pages from a snapshot; a plain listing is kept in the offline
/// account store, which shows it (friends.readDisplay) while the next listing is read. Social
/// activity is waited for through the relay's realtime connection, which the first wait of a
/// signed-in account opens and its sign-out closes. What the account is doing is published live to
/// its friends as the relay's friend sharing settings allow (<see cref="FriendSharingRuntime"/>).
/// Party rooms are opened, joined and left at the relay.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : IFriendSharingRemote
{
    private const string DirectoryPartition = "directory";
    private const string DisplayPartition = "display";
    private const string PollInstance = "poll";
    private static readonly string[] FriendActions = ["add", "cancel", "accept", "decline", "remove", "block", "unblock"];
    private readonly FriendsDirectoryPageStore _friendPages = new();
    private readonly SocialRelayClient _social;
    private readonly Realtime.RelayRealtimeClient _realtime;
    private readonly FriendSharingRuntime _sharing;

    /// <summary>
    /// Raised while a friends read that asked to see it waits for the relay, with the first page of
    /// the listing the offline account store kept.
    /// </summary>
    internal event Action<long, object>? FriendsDisplay;

    // ---- friends ----

    /// <summary>
    /// The first page of a new snapshot of the directory (the relay's listing, or its search for
    /// query), or with snapshotId the page at offset of an open snapshot; cached names the kept
    /// listing's snapshot that friends.readDisplay opened.
    /// </summary>
    public async Task<object> ReadFriendsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var session = RequireSession(context);
        var generation = Generation;
        bool Current() => IsSignedIn(context, generation);
        var query = Optional(payload, "query", JsonValueKind.String)?.GetString()?.Trim();
        if (Optional(payload, "snapshotId", JsonValueKind.String)?.GetString() is { } snapshot)
        {
            var offset = Optional(payload, "offset", JsonValueKind.Number)?.GetInt32() ?? 0;
            if (Optional(payload, "cached", JsonValueKind.True) is null)
                return _friendPages.Read(snapshot, offset, context, generation, DirectoryPartition);
            var (page, cachedAt) = _friendPages.ReadCached(snapshot, offset, context, generation, DisplayPartition);
            return new { schemaVersion = 1, cachedAt, directory = page };
        }
        var lease = string.IsNullOrEmpty(query) ? OfflineFriends(() => _offline.BeginFriendsRead(context, Current, FriendsDisplay is not null)) : null;
        try
        {
            if (lease?.Display is { } display && OfflineFriends(() => _offline.IsFriendsDisplayCurrent(lease, Current)))
            {
                var page = _friendPages.Open(JsonSerializer.SerializeToElement(display.Directory, BridgeProtocol.JsonOptions), context,
                    generation, DisplayPartition, Current, display.CachedAtUtc);
                FriendsDisplay?.Invoke(generation, new { schemaVersion = 1, state = "cached", cachedAt = display.CachedAtUtc, directory = page });
            }
            var view = await FriendsCallAsync(session, (active, ct) => ReadDirectoryAsync(active, query, ct), token).ConfigureAwait(false);
            CompleteFriends(lease, OfflineFriendsReadOutcome.Success, view, Current);
            if (string.IsNullOrEmpty(query))
                _realtime.SetDirectMessageTargets(session.AccessToken, view.Friends.Where(friend => friend is { ConversationKey: not null, TargetRef: not null })
                    .GroupBy(friend => friend.ConversationKey!).ToDictionary(group => group.Key, group => group.Select(friend => friend.TargetRef!).ToArray()),
                    token);
            return _friendPages.Open(JsonSerializer.SerializeToElement(view, BridgeProtocol.JsonOptions), context, generation,
                DirectoryPartition, Current);
        }
        catch (Exception error)
        {
            CompleteFriends(lease, error is AccountBridgeHostException { Code: "friends.forbidden" }
                ? OfflineFriendsReadOutcome.Rejected : OfflineFriendsReadOutcome.Transient, null, Current);
            throw;
        }
    }

    /// <summary>
    /// One friend command (add, cancel, accept, decline, remove, block, unblock) on targetRef. A
    /// command the relay refuses (a request to oneself, to a player who takes none) is answered
    /// rejected with the relay's reason; a done one with the directory as it now is.
    /// </summary>
    public async Task<object> ExecuteFriendAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var fields = Fields(payload, "action", "targetRef");
        if (!FriendActions.Contains(fields["action"], StringComparer.Ordinal))
            throw new AccountBridgeHostException("friends.invalid_request");
        var session = RequireSession(context);
        var generation = Generation;
        bool Current() => IsSignedIn(context, generation);
        try
        {
            await FriendsCallAsync(session, (active, ct) => _social.SendAsync(active, HttpMethod.Post,
                "api/social/v1/friends/" + fields["action"], new { targetRef = fields["targetRef"] }, ct), token).ConfigureAwait(false);
        }
        catch (SocialRelayRefusal refusal)
        {
            return new FriendCommandView("rejected", refusal.Reason);
        }
        var view = await FriendsCallAsync(session, (active, ct) => ReadDirectoryAsync(active, null, ct), token).ConfigureAwait(false);
        var lease = OfflineFriends(() => _offline.BeginFriendsRead(context, Current));
        CompleteFriends(lease, OfflineFriendsReadOutcome.ConfirmedWrite, view, Current);
        return new FriendCommandView("done", null, view);
    }

    private async Task<FriendsView> ReadDirectoryAsync(FenlariaOAuthSession session, string? query, CancellationToken token)
    {
        JsonElement data;
        try
        {
            data = await _social.SendAsync(session, HttpMethod.Get,
                "api/social/v1/friends" + (string.IsNullOrEmpty(query) ? "" : "?query=" + Uri.EscapeDataString(query)), null, token,
                lastOnline: true).ConfigureAwait(false);
        }
        catch (SocialRelayRefusal refusal)
        {
            throw FriendsReadFailures.FromStatus(refusal.Status);
        }
        var view = data.Deserialize<FriendsView>(BridgeProtocol.JsonOptions);
        if (view is not { Friends: not null, Incoming: not null, Outgoing: not null, Blocked: not null, Results: not null }
            || !FriendsDirectoryPages.Groups.All(group => data.TryGetProperty(group, out _)))
            throw new AccountBridgeHostException("friends.data_invalid");
        // Each shared row shows its last-online hour (else its legacy instant) as local calendar days.
        var now = DateTimeOffset.UtcNow;
        FriendView[] Days(FriendView[] rows, string group) => [.. rows.Select((row, index) => row.Shared is { } shared
            ? row with { Shared = shared with { LastOnlineDays = LastOnlineDays.Resolve(
                LastOnlineDays.ReadHour(data.GetProperty(group)[index].GetProperty("shared")), shared.LastOnlineAt, now) } }
            : row)];
        return view with
        {
            Friends = Days(view.Friends, "friends"), Incoming = Days(view.Incoming, "incoming"), Outgoing = Days(view.Outgoing, "outgoing"),
            Blocked = Days(view.Blocked, "blocked"), Results = Days(view.Results, "results"),
        };
    }

    /// <summary>
    /// A friends relay call with the session's bearer, refreshed once when refused; failures map
    /// to the friends codes. A refusal with a reason is left to the caller.
    /// </summary>
    private async Task<T> FriendsCallAsync<T>(FenlariaOAuthSession session, Func<FenlariaOAuthSession, CancellationToken, Task<T>> call,
        CancellationToken token)
    {
        try { return (await _client.SendResourceRequestAsync(session, call, token, null).ConfigureAwait(false)).Value; }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("account.reauthorization_required");
        }
        catch (JsonException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("friends.data_invalid");
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or FenlariaRefreshTemporarilyUnavailableException)
        {
            throw FriendsReadFailures.FromTransport(error, token);
        }
    }

    /// <summary>
    /// Runs one offline friends store step; a store that cannot be used (unreadable, or without
    /// the named read leases the store keeps, which only Windows has) shows no kept listing.
    /// </summary>
    private static T? OfflineFriends<T>(Func<T> step)
    {
        try { return step(); }
        catch (Exception error) when (OfflineStoreError(error) || error is PlatformNotSupportedException)
        {
            FenlariaAuthDiagnostics.Write("offline-account", "friends", "unavailable", "exception=" + error.GetType().Name);
            return default;
        }
    }

    private void CompleteFriends(OfflineFriendsReadLease? lease, OfflineFriendsReadOutcome outcome, FriendsView? view, Func<bool> current)
    {
        if (lease is not null) OfflineFriends(() => { _offline.CompleteFriendsRead(lease, outcome, view!, current); return 0; });
    }

    /// <summary>
    /// The payload's field <paramref name="name"/> when it is of <paramref name="kind"/>; null
    /// when absent.
    /// </summary>
    private static JsonElement? Optional(JsonElement payload, string name, JsonValueKind kind) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.ValueKind == kind ? value : kind == JsonValueKind.True && value.ValueKind == JsonValueKind.False ? null
                : throw new BridgeProtocolException("bridge.invalid_envelope", "Social payload field has another type.")
            : null;

    // ---- direct messages and social privacy ----

    /// <summary>
    /// Waits up to waitMs (at most 25 s) for social activity after the cursor (instance, version)
    /// of the last wait: through the relay's realtime connection once it is connected, else the
    /// relay's long poll. The answer is the new cursor, whether it moved, and with the realtime
    /// connection the friends whose conversations got messages since.
    /// </summary>
    public async Task<object> WaitSocialActivityAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var bearer = RequireSession(context).AccessToken;
        var instance = Optional(payload, "instance", JsonValueKind.String)?.GetString() ?? "";
        var version = Optional(payload, "version", JsonValueKind.Number)?.GetInt64() ?? -1;
        var wait = TimeSpan.FromMilliseconds(Math.Clamp(Optional(payload, "waitMs", JsonValueKind.Number)?.GetInt32() ?? 25000, 0, 25000));
        if (await _realtime.TryWaitAsync(bearer, false, instance, version, wait, token).ConfigureAwait(false) is { } cursor)
        {
            var (canCompare, targets) = _realtime.DirectMessageChanges(bearer, instance, version);
            return new
            {
                schemaVersion = 1, mode = "realtime", instance = cursor.Instance, version = cursor.Version,
                changed = cursor.Instance != instance || cursor.Version != version, directMessageTargets = canCompare ? targets : null,
            };
        }
        var data = await SocialAsync(context, HttpMethod.Get, "api/client/activity?after=" + (instance == PollInstance ? version : -1)
            + "&waitMs=" + (long)wait.TotalMilliseconds, null, token).ConfigureAwait(false);
        var polled = data.GetProperty("version").GetInt64();
        return new
        {
            schemaVersion = 1, mode = "poll", instance = PollInstance, version = polled,
            changed = instance != PollInstance || polled != version, directMessageTargets = (string[]?)null,
        };
    }

    /// <summary>
    /// The newest messages of the conversation with targetRef, or those before beforeSequence,
    /// with whether this account may write to it.
    /// </summary>
    public async Task<object> ReadDirectMessagesAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var target = Target(payload);
        var before = Optional(payload, "beforeSequence", JsonValueKind.Number)?.GetInt64();
        var data = await SocialAsync(context, HttpMethod.Get, "api/social/v1/messages/" + Uri.EscapeDataString(target)
            + (before is null ? "" : "?before=" + before), null, token).ConfigureAwait(false);
        return new DirectHistoryView(target, data.GetProperty("messages").Deserialize<DirectMessageView[]>(BridgeProtocol.JsonOptions)!,
            data.GetProperty("latestSequence").GetInt64(), data.GetProperty("oldestSequence").GetInt64(),
            data.GetProperty("hasOlder").GetBoolean(), data.GetProperty("state").GetString()!, data.GetProperty("canSend").GetBoolean());
    }

    /// <summary>
    /// Sends text to targetRef. A message the relay refuses (empty, over its length limit, to a
    /// player who takes none from this account) is answered rejected with the relay's reason.
    /// </summary>
    public async Task<object> SendDirectMessageAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var fields = Fields(payload, "targetRef", "text");
        try
        {
            var data = await SocialAsync(context, HttpMethod.Post, "api/social/v1/messages/" + Uri.EscapeDataString(fields["targetRef"]),
                new { text = fields["text"] }, token, refusals: true).ConfigureAwait(false);
            return new DirectSendView(fields["targetRef"], "sent", null,
                data.GetProperty("message").Deserialize<DirectMessageView>(BridgeProtocol.JsonOptions));
        }
        catch (SocialRelayRefusal refusal)
        {
            return new DirectSendView(fields["targetRef"], "rejected", refusal.Reason);
        }
    }

    public async Task<object> MarkDirectMessagesReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var target = Target(payload);
        var through = Optional(payload, "throughSequence", JsonValueKind.Number)?.GetInt64()
            ?? throw new BridgeProtocolException("bridge.invalid_envelope", "Read receipt needs throughSequence.");
        var data = await SocialAsync(context, HttpMethod.Post, "api/social/v1/messages/" + Uri.EscapeDataString(target) + "/read",
            new { throughSequence = through }, token).ConfigureAwait(false);
        return new DirectReadReceiptView(target, data.GetProperty("readThroughSequence").GetInt64(), data.GetProperty("unreadCount").GetInt32());
    }

    /// <summary>
    /// Whether players who are not friends may write to this account.
    /// </summary>
    public async Task<object> ReadDirectMessagePrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        DirectMessagePrivacy(await SocialAsync(context, HttpMethod.Get, "api/social/v1/privacy/direct-messages", null, token).ConfigureAwait(false));

    public async Task<object> SaveDirectMessagePrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        DirectMessagePrivacy(await SocialAsync(context, HttpMethod.Put, "api/social/v1/privacy/direct-messages",
            new { allowNonFriends = Flag(payload, "allowNonFriends") }, token).ConfigureAwait(false));

    private static object DirectMessagePrivacy(JsonElement data) => new
    {
        schemaVersion = 1,
        allowNonFriends = data.GetProperty("allowNonFriends").GetBoolean(),
        updatedAt = data.GetProperty("updatedAt").Deserialize<DateTimeOffset?>(),
    };

    public async Task<object> ReadFriendRequestPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        (await SocialAsync(context, HttpMethod.Get, "api/social/v1/privacy/friend-requests", null, token).ConfigureAwait(false))
            .Deserialize<FriendRequestPrivacyView>(BridgeProtocol.JsonOptions)!;

    public async Task<object> SaveFriendRequestPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        (await SocialAsync(context, HttpMethod.Put, "api/social/v1/privacy/friend-requests",
            new { allowFriendRequests = Flag(payload, "allowFriendRequests") }, token).ConfigureAwait(false))
            .Deserialize<FriendRequestPrivacyView>(BridgeProtocol.JsonOptions)!;

    public async Task<object> ReadRecentlyPlayedPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        (await SocialAsync(context, HttpMethod.Get, "api/social/v1/privacy/recently-played", null, token).ConfigureAwait(false))
            .Deserialize<RecentlyPlayedPrivacyView>(BridgeProtocol.JsonOptions)!;

    /// <summary>
    /// Saves recently played over the revision the player last read; a setting changed since is
    /// refused as recentlyPlayed.revision_conflict.
    /// </summary>
    public async Task<object> SaveRecentlyPlayedPrivacyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var write = new RecentlyPlayedPrivacyWrite(Flag(payload, "enabled"),
            Optional(payload, "expectedRevision", JsonValueKind.Number)?.GetInt64()
                ?? throw new BridgeProtocolException("bridge.invalid_envelope", "Recently played needs expectedRevision."));
        return (await SocialAsync(context, HttpMethod.Put, "api/social/v1/privacy/recently-played", write, token).ConfigureAwait(false))
            .Deserialize<RecentlyPlayedPrivacyView>(BridgeProtocol.JsonOptions)!;
    }

    /// <summary>
    /// One social relay call for <paramref name="context"/>. A refusal with a reason becomes that
    /// reason's error, or is left to the caller with <paramref name="refusals"/>.
    /// </summary>
    private async Task<JsonElement> SocialAsync(BridgeAccountContext context, HttpMethod method, string route, object? body,
        CancellationToken token, bool refusals = false)
    {
        var session = RequireSession(context);
        try
        {
            return await FriendsCallAsync(session, (active, ct) => _social.SendAsync(active, method, route, body, ct), token).ConfigureAwait(false);
        }
        catch (SocialRelayRefusal refusal) when (!refusals)
        {
            throw new AccountBridgeHostException(refusal.Reason, status: refusal.Status);
        }
    }

    private static string Target(JsonElement payload) =>
        Optional(payload, "targetRef", JsonValueKind.String)?.GetString() is { Length: > 0 and <= 256 } target
            ? target : throw new BridgeProtocolException("bridge.invalid_envelope", "The request needs a targetRef.");

    private static bool Flag(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : throw new BridgeProtocolException("bridge.invalid_envelope", $"The request needs {name}.");

    // ---- live sharing with friends ----

    /// <summary>
    /// The running game's session as the selected game log tells it; without one, Empty.
    /// </summary>
    internal Func<Presence.GameLogSessionSnapshot> GameSession { get; init; } = static () => Presence.GameLogSessionSnapshot.Empty;

    /// <summary>
    /// The signed-in account's activity for the live publication: its game identity is confirmed
    /// when verified, it is in game while the game runs on this device, and its session is what
    /// the selected game log said.
    /// </summary>
    private PrivacyPublicationInput? PublicationInput()
    {
        var session = GameSession();
        lock (_gate)
            return _account is { } account && _context is { } context && !_disposed
                ? new(context, Generation, account.Session.AuthoritativeGameIdentity.Status == FenlariaGameIdentityStatus.Verified,
                    Presence.SharedGameProcesses.IsRunning() ? PlayerPresenceKind.InGame : PlayerPresenceKind.AppOnline, session)
                : null;
    }

    /// <summary>
    /// Ends the live publication to friends and withdraws both privacy publication lanes; with
    /// <paramref name="shutdown"/> friends are told the account went offline. False when either
    /// could not be confirmed.
    /// </summary>
    internal async Task<bool> StopSharingAsync(CancellationToken token, bool shutdown = false) =>
        (await Task.WhenAll(_sharing.StopAsync(token, shutdown), _publication.StopAsync(token)).ConfigureAwait(false)).All(static v => v);

    public async Task<FriendSharingRemoteSnapshot> ReadFriendSharingAsync(BridgeAccountContext owner, long generation, CancellationToken token) =>
        (await SharingAsync(owner, generation, HttpMethod.Get, "api/social/v1/sharing", null, token).ConfigureAwait(false))
            .Deserialize<FriendSharingRemoteSnapshot>(BridgeProtocol.JsonOptions)!;

    public async Task<FriendSharingRemoteSnapshot> SaveFriendSharingAsync(BridgeAccountContext owner, long generation, long revision,
        string operation, FriendSharedFields fields, CancellationToken token) =>
        (await SharingAsync(owner, generation, HttpMethod.Put, "api/social/v1/sharing", new { revision, operationId = operation, fields },
            token).ConfigureAwait(false)).Deserialize<FriendSharingRemoteSnapshot>(BridgeProtocol.JsonOptions)!;

    public async Task<EventFeedReceipt> WriteFriendLiveAsync(PrivacyPublicationInput input, string action, long revision, string? session,
        long sequence, FriendSharedWire? source, CancellationToken token) =>
        (await SharingAsync(input.Owner, input.Generation, HttpMethod.Post, "api/social/v1/live/" + action,
            new { revision, session, sequence, shared = source }, token).ConfigureAwait(false))
            .Deserialize<EventFeedReceipt>(BridgeProtocol.JsonOptions)!;

    /// <summary>
    /// A sharing call for <paramref name="owner"/> while it is signed in at
    /// <paramref name="generation"/>; a refusal with a reason becomes that reason's error.
    /// </summary>
    private async Task<JsonElement> SharingAsync(BridgeAccountContext owner, long generation, HttpMethod method, string route, object? body,
        CancellationToken token)
    {
        if (!IsSignedIn(owner, generation)) throw new AccountBridgeHostException("friendsSharing.account_changed");
        try
        {
            return (await PrivacyPublicationAuthentication.SendAsync(_client, RequireSession(owner),
                (active, ct) => _social.SendAsync(active, method, route, body, ct), token).ConfigureAwait(false)).Value;
        }
        catch (SocialRelayRefusal refusal)
        {
            throw new AccountBridgeHostException(refusal.Reason, status: refusal.Status);
        }
    }

    // ---- party rooms ----

    private static readonly string[] PartyRoomActions = ["create", "invite", "join", "decline", "leave"];

    /// <summary>
    /// The open rooms at the relay, the room this account is in and the invitations it received
    /// and sent.
    /// </summary>
    public async Task<object> GetPartyRoomsAsync(BridgeAccountContext context, CancellationToken token) =>
        PartyRooms(await SocialAsync(context, HttpMethod.Get, "api/party-rooms/v1", null, token).ConfigureAwait(false));

    /// <summary>
    /// One room command (create with title, capacity and tags; invite targetRef; join, leave a
    /// roomId; decline an invitationId), answered with the directory as it now is. A command the
    /// relay refuses (an unknown room, a full one) fails with the relay's reason.
    /// </summary>
    public async Task<object> ExecutePartyRoomAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var action = Optional(payload, "action", JsonValueKind.String)?.GetString();
        if (action is null || !PartyRoomActions.Contains(action, StringComparer.Ordinal))
            throw new AccountBridgeHostException("partyRooms.invalid_request");
        var body = payload.EnumerateObject().Where(field => field.Name is not ("schemaVersion" or "action"))
            .ToDictionary(field => field.Name, field => field.Value);
        return PartyRooms(await SocialAsync(context, HttpMethod.Post, "api/party-rooms/v1/" + action, body, token).ConfigureAwait(false));
    }

    private static PartyRoomDirectoryResponse PartyRooms(JsonElement data) =>
        data.Deserialize<PartyRoomDirectoryResponse>(BridgeProtocol.JsonOptions) is { Rooms: not null } directory
            ? directory : throw new AccountBridgeHostException("partyRooms.data_invalid");
}
