// Stand-in for the relay's social paths: the members who used the app find one another by name,
// send, accept, decline and cancel friend requests, remove and block, write each other direct
// messages and mark them read, and keep their social privacy (friend requests, direct messages
// from non-friends, recently played). A member chooses on the website (/account/friend-sharing,
// by the member cookie) which fields of its live activity friends see; the app publishes that
// activity live, and friends see it in their directory. What changes for another member is pushed
// to it through the realtime stand-in. Asked for the durable online clock (X-GarreRa-Last-Online:
// hour-v1), a friend's row carries the whole UTC hour the friend last published its presence, kept
// after it goes offline, while its settings share presence.
using System.Globalization;
using System.Text.Json;

/// <summary>
/// Friendships, requests, blocks, conversations and privacy settings, in memory.
/// </summary>
internal sealed class SocialRelay(Platform platform, RelayRealtime realtime)
{
    internal const int MessageLimit = 1000;
    private readonly object _gate = new();
    private readonly Dictionary<long, Member> _seen = [];
    private readonly Dictionary<(long, long), DateTimeOffset> _friends = [];
    private readonly Dictionary<(long From, long To), DateTimeOffset> _requests = [];
    private readonly Dictionary<(long By, long Whom), DateTimeOffset> _blocks = [];
    private readonly Dictionary<long, Privacy> _privacy = [];
    private readonly Dictionary<(long, long), Conversation> _conversations = [];
    private readonly Dictionary<long, Sharing> _sharing = [];

    internal static SocialRelay Map(WebApplication app, Platform platform, RelayRealtime realtime)
    {
        var social = new SocialRelay(platform, realtime);
        app.MapGet("/api/social/v1/friends", (HttpContext http, string? query) =>
            social.Member(http) is not { } member ? Results.Unauthorized()
            : Results.Json(social.Directory(member, query, http.Request.Headers["X-GarreRa-Last-Online"] == "hour-v1")));
        app.MapPost("/api/social/v1/friends/{action}", async (HttpContext http, string action) =>
        {
            if (social.Writer(http) is not { } member) return social.Refusal(http);
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return social.Execute(member, action, Platform.Text(body, "targetRef"));
        });
        app.MapGet("/api/social/v1/privacy/{area}", (HttpContext http, string area) =>
            social.Member(http) is not { } member ? Results.Unauthorized() : social.ReadPrivacy(member, area));
        app.MapPut("/api/social/v1/privacy/{area}", async (HttpContext http, string area) =>
        {
            if (social.Writer(http) is not { } member) return social.Refusal(http);
            return social.SavePrivacy(member, area, await http.Request.ReadFromJsonAsync<JsonElement>());
        });
        app.MapGet("/api/social/v1/messages/{target}", (HttpContext http, string target, long? before) =>
            social.Member(http) is not { } member ? Results.Unauthorized() : social.History(member, target, before));
        app.MapPost("/api/social/v1/messages/{target}", async (HttpContext http, string target) =>
        {
            if (social.Writer(http) is not { } member) return social.Refusal(http);
            return social.Send(member, target, Platform.Text(await http.Request.ReadFromJsonAsync<JsonElement>(), "text"));
        });
        app.MapPost("/api/social/v1/messages/{target}/read", async (HttpContext http, string target) =>
        {
            if (social.Writer(http) is not { } member) return social.Refusal(http);
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return social.MarkRead(member, target, body.TryGetProperty("throughSequence", out var through) ? through.GetInt64() : 0);
        });
        app.MapPost("/account/friend-sharing", async (HttpContext http) =>
        {
            if (!http.Request.Cookies.TryGetValue(Platform.MemberCookie, out var cookie) || !long.TryParse(cookie, out var id)
                || platform.Member(id) is not { } member) return Results.Unauthorized();
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return social.SaveSharing(member, null, null, body.GetProperty("fields").GetInt32());
        }).DisableAntiforgery();
        app.MapGet("/api/social/v1/sharing", (HttpContext http) =>
            social.Member(http) is not { } member ? Results.Unauthorized() : social.ReadSharing(member));
        app.MapPut("/api/social/v1/sharing", async (HttpContext http) =>
        {
            if (social.Writer(http) is not { } member) return social.Refusal(http);
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return social.SaveSharing(member, body.GetProperty("revision").GetInt64(), Platform.Text(body, "operationId"),
                body.GetProperty("fields").GetInt32());
        });
        app.MapPost("/api/social/v1/live/{action}", async (HttpContext http, string action) =>
        {
            if (social.Writer(http) is not { } member) return social.Refusal(http);
            return social.Live(member, action, await http.Request.ReadFromJsonAsync<JsonElement>());
        });
        return social;
    }

    /// <summary>
    /// The member of the request's bearer; the relay knows a member once it has called it.
    /// </summary>
    internal Member? Member(HttpContext http)
    {
        if (platform.Bearer(http) is not { } family) return null;
        lock (_gate) _seen[family.Member.Id] = family.Member;
        return family.Member;
    }

    /// <summary>
    /// The member of a write, which counts only from the device holding the member's session.
    /// </summary>
    internal Member? Writer(HttpContext http) =>
        Member(http) is { } member && platform.OwnsSession(platform.Bearer(http)!, http) ? member : null;

    internal IResult Refusal(HttpContext http) =>
        platform.Bearer(http) is null ? Results.Unauthorized() : Platform.Refused(409, "session.replaced");

    internal Member? Known(string? target)
    {
        lock (_gate) return long.TryParse(target, out var id) ? _seen.GetValueOrDefault(id) : null;
    }

    internal bool AreFriends(long a, long b)
    {
        lock (_gate) return _friends.ContainsKey(Pair(a, b));
    }

    /// <summary>
    /// How <paramref name="member"/> stands to <paramref name="other"/>: friend, incoming, outgoing,
    /// blocked (by the member) or none.
    /// </summary>
    internal string Relation(long member, long other)
    {
        lock (_gate) return Relationship(member, other);
    }

    internal bool Blocked(long by, long whom)
    {
        lock (_gate) return _blocks.ContainsKey((by, whom));
    }

    internal static (long, long) Pair(long a, long b) => a < b ? (a, b) : (b, a);

    private Privacy PrivacyOf(long member) => _privacy.TryGetValue(member, out var privacy) ? privacy : _privacy[member] = new();

    /// <summary>
    /// The member's friends, requests both ways and blocks, and with a query the members whose
    /// name or handle holds it; with <paramref name="hours"/> each friend's last-online hour.
    /// </summary>
    private object Directory(Member member, string? query, bool hours)
    {
        lock (_gate)
        {
            object Row(Member other, string relationship, DateTimeOffset updatedAt, string[] actions) => new
            {
                callsign = other.Nickname,
                gameId = other.Handle ?? "",
                relationship,
                avatarImageData = "",
                updatedAt,
                targetRef = other.Id.ToString(),
                conversationKey = relationship == "friend" ? ConversationKey(member.Id, other.Id) : null,
                chatTargetRef = relationship == "friend" ? other.Id.ToString() : null,
                actions,
                shared = relationship == "friend" ? Shared(other.Id, hours) : null,
            };
            var results = string.IsNullOrWhiteSpace(query) ? [] : _seen.Values
                .Where(other => other.Id != member.Id && (other.Nickname.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
                    || other.Handle?.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                .Select(other => Row(other, Relationship(member.Id, other.Id), DateTimeOffset.UtcNow,
                    Relationship(member.Id, other.Id) == "none" && PrivacyOf(other.Id).AllowFriendRequests ? ["add", "block"] : ["block"]))
                .ToArray();
            return new
            {
                query = string.IsNullOrWhiteSpace(query) ? null : query.Trim(),
                refreshedAt = DateTimeOffset.UtcNow,
                friends = _friends.Where(pair => pair.Key.Item1 == member.Id || pair.Key.Item2 == member.Id)
                    .Select(pair => Row(_seen[pair.Key.Item1 == member.Id ? pair.Key.Item2 : pair.Key.Item1], "friend", pair.Value,
                        ["message", "remove", "block"])).ToArray(),
                incoming = _requests.Where(pair => pair.Key.To == member.Id)
                    .Select(pair => Row(_seen[pair.Key.From], "incoming", pair.Value, ["accept", "decline", "block"])).ToArray(),
                outgoing = _requests.Where(pair => pair.Key.From == member.Id)
                    .Select(pair => Row(_seen[pair.Key.To], "outgoing", pair.Value, ["cancel", "block"])).ToArray(),
                blocked = _blocks.Where(pair => pair.Key.By == member.Id)
                    .Select(pair => Row(_seen[pair.Key.Whom], "blocked", pair.Value, ["unblock"])).ToArray(),
                results,
            };
        }
    }

    /// <summary>
    /// What a friend shares live and, with <paramref name="hours"/> while it shares presence, the
    /// whole UTC hour it last published its presence; null when neither is there.
    /// </summary>
    private Dictionary<string, JsonElement>? Shared(long friend, bool hours)
    {
        var sharing = _sharing.GetValueOrDefault(friend);
        var shared = sharing?.Shared?.Deserialize<Dictionary<string, JsonElement>>();
        if (hours && sharing is { LastOnline: { } at } && (sharing.Fields & 1) != 0)
            (shared ??= [])["lastOnlineHour"] = JsonSerializer.SerializeToElement(
                at.UtcDateTime.ToString("yyyy-MM-dd'T'HH':00:00Z'", CultureInfo.InvariantCulture));
        return shared;
    }

    private string Relationship(long member, long other) =>
        _blocks.ContainsKey((member, other)) ? "blocked" : _friends.ContainsKey(Pair(member, other)) ? "friend"
        : _requests.ContainsKey((other, member)) ? "incoming" : _requests.ContainsKey((member, other)) ? "outgoing" : "none";

    internal static string ConversationKey(long a, long b) => $"dm:{Pair(a, b).Item1}-{Pair(a, b).Item2}";

    /// <summary>
    /// One friend command. A request to oneself, to a member who blocked the sender or who takes no
    /// requests, and a command that does not fit the relationship are refused with their reason.
    /// </summary>
    private IResult Execute(Member member, string action, string? target)
    {
        if (Known(target) is not { } other) return Platform.Refused(404, "friends.target_unknown");
        if (other.Id == member.Id) return Platform.Refused(409, "friends.self_request");
        var now = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            var relationship = Relationship(member.Id, other.Id);
            switch (action)
            {
                case "add" when relationship == "none":
                    if (_blocks.ContainsKey((other.Id, member.Id))) return Platform.Refused(409, "friends.blocked");
                    if (!PrivacyOf(other.Id).AllowFriendRequests) return Platform.Refused(409, "friends.requests_closed");
                    _requests[(member.Id, other.Id)] = now;
                    break;
                case "cancel" when relationship == "outgoing":
                    _requests.Remove((member.Id, other.Id));
                    break;
                case "accept" when relationship == "incoming":
                    _requests.Remove((other.Id, member.Id));
                    _requests.Remove((member.Id, other.Id));
                    _friends[Pair(member.Id, other.Id)] = now;
                    break;
                case "decline" when relationship == "incoming":
                    _requests.Remove((other.Id, member.Id));
                    break;
                case "remove" when relationship == "friend":
                    _friends.Remove(Pair(member.Id, other.Id));
                    break;
                case "block" when relationship != "blocked":
                    _friends.Remove(Pair(member.Id, other.Id));
                    _requests.Remove((member.Id, other.Id));
                    _requests.Remove((other.Id, member.Id));
                    _blocks[(member.Id, other.Id)] = now;
                    break;
                case "unblock" when relationship == "blocked":
                    _blocks.Remove((member.Id, other.Id));
                    break;
                default:
                    return Platform.Refused(409, "friends.action_unavailable");
            }
        }
        realtime.Push(other.Id, "friends.changed", new { action, from = member.Id.ToString() });
        return Results.Json(new { status = "done" });
    }

    private IResult ReadPrivacy(Member member, string area)
    {
        lock (_gate)
        {
            var privacy = PrivacyOf(member.Id);
            return area switch
            {
                "friend-requests" => Results.Json(new { allowFriendRequests = privacy.AllowFriendRequests, updatedAt = privacy.RequestsUpdatedAt }),
                "direct-messages" => Results.Json(new { allowNonFriends = privacy.AllowNonFriendMessages, updatedAt = privacy.MessagesUpdatedAt }),
                "recently-played" => Results.Json(new { enabled = privacy.RecentlyPlayed, enabledAt = privacy.RecentlyPlayedEnabledAt,
                    disabledAt = privacy.RecentlyPlayedDisabledAt, revision = privacy.RecentlyPlayedRevision }),
                _ => Results.NotFound(),
            };
        }
    }

    /// <summary>
    /// Saves one privacy setting; recently played is saved only over the revision the member read.
    /// </summary>
    private IResult SavePrivacy(Member member, string area, JsonElement body)
    {
        bool? Flag(string name) => body.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;
        lock (_gate)
        {
            var privacy = PrivacyOf(member.Id);
            var now = DateTimeOffset.UtcNow;
            switch (area)
            {
                case "friend-requests" when Flag("allowFriendRequests") is { } allow:
                    (privacy.AllowFriendRequests, privacy.RequestsUpdatedAt) = (allow, now);
                    break;
                case "direct-messages" when Flag("allowNonFriends") is { } allow:
                    (privacy.AllowNonFriendMessages, privacy.MessagesUpdatedAt) = (allow, now);
                    break;
                case "recently-played" when Flag("enabled") is { } enabled && body.TryGetProperty("expectedRevision", out var expected):
                    if (expected.GetInt64() != privacy.RecentlyPlayedRevision) return Platform.Refused(409, "recentlyPlayed.revision_conflict");
                    if (enabled != privacy.RecentlyPlayed)
                    {
                        privacy.RecentlyPlayed = enabled;
                        if (enabled) privacy.RecentlyPlayedEnabledAt = now; else privacy.RecentlyPlayedDisabledAt = now;
                    }
                    privacy.RecentlyPlayedRevision++;
                    break;
                default:
                    return Results.BadRequest();
            }
        }
        return ReadPrivacy(member, area);
    }

    /// <summary>
    /// A member writes to a friend, or to a member who takes messages from non-friends, unless
    /// either blocked the other.
    /// </summary>
    private bool CanWrite(Member member, Member other) =>
        other.Id != member.Id && !_blocks.ContainsKey((member.Id, other.Id)) && !_blocks.ContainsKey((other.Id, member.Id))
        && (_friends.ContainsKey(Pair(member.Id, other.Id)) || PrivacyOf(other.Id).AllowNonFriendMessages);

    /// <summary>
    /// The newest 50 messages of the conversation with <paramref name="target"/> (those before the
    /// sequence <paramref name="before"/> when given).
    /// </summary>
    private IResult History(Member member, string target, long? before)
    {
        if (Known(target) is not { } other) return Platform.Refused(404, "directMessages.target_unknown");
        lock (_gate)
        {
            var conversation = _conversations.GetValueOrDefault(Pair(member.Id, other.Id)) ?? new();
            var older = conversation.Messages.Where(message => before is null || message.Sequence < before).ToArray();
            var page = older.TakeLast(50).ToArray();
            return Results.Json(new
            {
                conversation = ConversationKey(member.Id, other.Id),
                messages = page.Select(message => View(member, message)).ToArray(),
                latestSequence = conversation.Messages.LastOrDefault()?.Sequence ?? 0,
                oldestSequence = page.FirstOrDefault()?.Sequence ?? 0,
                hasOlder = older.Length > page.Length,
                state = _friends.ContainsKey(Pair(member.Id, other.Id)) ? "friend" : "stranger",
                canSend = CanWrite(member, other),
                readThroughSequence = conversation.ReadThrough.GetValueOrDefault(member.Id),
            });
        }
    }

    private static object View(Member member, Message message) => new
    {
        id = message.Id,
        sequence = message.Sequence,
        direction = message.From == member.Id ? "outgoing" : "incoming",
        text = message.Text,
        sentAt = message.SentAt,
        invitation = message.Invitation,
    };

    /// <summary>
    /// Posts a party room invitation into the conversation of the two members, as a message that
    /// carries it.
    /// </summary>
    internal void PostInvitation(long from, long to, string text, object invitation)
    {
        Message message;
        lock (_gate)
        {
            _seen.TryAdd(from, platform.Member(from)!);
            _seen.TryAdd(to, platform.Member(to)!);
            var conversation = _conversations.TryGetValue(Pair(from, to), out var kept) ? kept : _conversations[Pair(from, to)] = new();
            message = new(Guid.NewGuid().ToString("N"), conversation.Messages.Count + 1, from, text, DateTimeOffset.UtcNow)
            {
                Invitation = JsonSerializer.SerializeToElement(invitation, JsonSerializerOptions.Web),
            };
            conversation.Messages.Add(message);
            conversation.ReadThrough[from] = message.Sequence;
        }
        realtime.Push(to, "dm.message.created", new
        {
            conversation = ConversationKey(from, to),
            message = new { id = message.Id, sequence = message.Sequence },
        });
    }

    private IResult Send(Member member, string target, string? text)
    {
        if (Known(target) is not { } other) return Platform.Refused(404, "directMessages.target_unknown");
        if (string.IsNullOrWhiteSpace(text)) return Platform.Refused(400, "directMessages.message_empty");
        if (text.Length > MessageLimit) return Platform.Refused(400, "directMessages.message_too_long");
        Message message;
        lock (_gate)
        {
            if (!CanWrite(member, other)) return Platform.Refused(403, "directMessages.not_allowed");
            var conversation = _conversations.TryGetValue(Pair(member.Id, other.Id), out var kept) ? kept : _conversations[Pair(member.Id, other.Id)] = new();
            message = new(Guid.NewGuid().ToString("N"), conversation.Messages.Count + 1, member.Id, text, DateTimeOffset.UtcNow);
            conversation.Messages.Add(message);
            conversation.ReadThrough[member.Id] = message.Sequence;
        }
        realtime.Push(other.Id, "dm.message.created", new
        {
            conversation = ConversationKey(member.Id, other.Id),
            message = new { id = message.Id, sequence = message.Sequence },
        });
        return Results.Json(new { message = View(member, message) });
    }

    private IResult MarkRead(Member member, string target, long through)
    {
        if (Known(target) is not { } other) return Platform.Refused(404, "directMessages.target_unknown");
        lock (_gate)
        {
            var conversation = _conversations.GetValueOrDefault(Pair(member.Id, other.Id)) ?? new();
            var read = Math.Max(conversation.ReadThrough.GetValueOrDefault(member.Id),
                Math.Min(through, conversation.Messages.LastOrDefault()?.Sequence ?? 0));
            if (conversation.Messages.Count != 0) conversation.ReadThrough[member.Id] = read;
            return Results.Json(new
            {
                readThroughSequence = read,
                unreadCount = conversation.Messages.Count(message => message.From != member.Id && message.Sequence > read),
            });
        }
    }

    private IResult ReadSharing(Member member)
    {
        lock (_gate)
        {
            var sharing = SharingOf(member.Id);
            return Results.Json(new { schemaVersion = 1, revision = sharing.Revision, operationId = sharing.OperationId,
                appliedAt = sharing.AppliedAt, fields = sharing.Fields });
        }
    }

    private Sharing SharingOf(long member) => _sharing.TryGetValue(member, out var sharing) ? sharing : _sharing[member] = new();

    /// <summary>
    /// Saves which fields friends see (from the website, or from the app over the revision it
    /// read). The live activity published under the earlier settings is withdrawn.
    /// </summary>
    private IResult SaveSharing(Member member, long? revision, string? operation, int fields)
    {
        lock (_gate)
        {
            var sharing = SharingOf(member.Id);
            if (revision is not null && revision != sharing.Revision) return Platform.Refused(409, "events.conflict");
            (sharing.Fields, sharing.OperationId, sharing.AppliedAt, sharing.Session, sharing.Shared) =
                (fields, operation, DateTimeOffset.UtcNow, null, null);
            sharing.Revision++;
        }
        return ReadSharing(member);
    }

    /// <summary>
    /// The live publication: start opens a session over the current settings revision, publish
    /// replaces what friends see (only the fields the settings share) with a later sequence, stop
    /// and offline withdraw it. Friends are told through the realtime push.
    /// </summary>
    private IResult Live(Member member, string action, JsonElement body)
    {
        var friends = Array.Empty<long>();
        string? session;
        long sequence;
        lock (_gate)
        {
            var sharing = SharingOf(member.Id);
            session = Platform.Text(body, "session");
            sequence = body.GetProperty("sequence").GetInt64();
            switch (action)
            {
                case "start":
                    if (body.GetProperty("revision").GetInt64() != sharing.Revision) return Platform.Refused(409, "events.conflict");
                    (sharing.Session, sharing.Sequence, sharing.Shared) = (Guid.NewGuid().ToString("N"), 0, null);
                    return Results.Json(new { sessionId = sharing.Session, sequence = 0 });
                case "publish":
                    if (session is null || session != sharing.Session || sequence <= sharing.Sequence
                        || body.GetProperty("revision").GetInt64() != sharing.Revision) return Platform.Refused(409, "events.conflict");
                    var shared = new Dictionary<string, JsonElement>();
                    foreach (var (field, bit) in new[] { ("presence", 1), ("ship", 2), ("location", 4), ("serverId", 8), ("serverRegion", 8), ("sameServer", 8) })
                        if ((sharing.Fields & bit) != 0 && body.GetProperty("shared").TryGetProperty(field, out var value)) shared[field] = value.Clone();
                    (sharing.Sequence, sharing.Shared) = (sequence, JsonSerializer.SerializeToElement(shared));
                    if (shared.GetValueOrDefault("presence").ValueKind == JsonValueKind.String) sharing.LastOnline = DateTimeOffset.UtcNow;
                    break;
                case "stop" or "offline":
                    if (session is not null && session == sharing.Session) (sharing.Session, sharing.Shared) = (null, null);
                    break;
                default:
                    return Results.NotFound();
            }
            friends = [.. _friends.Keys.Where(pair => pair.Item1 == member.Id || pair.Item2 == member.Id)
                .Select(pair => pair.Item1 == member.Id ? pair.Item2 : pair.Item1)];
        }
        foreach (var friend in friends) realtime.Push(friend, "friends.presence", new { from = member.Id.ToString(), action });
        return Results.Json(new { sessionId = session, sequence });
    }

    private sealed class Sharing
    {
        internal long Revision { get; set; } = 1;
        internal string? OperationId { get; set; }
        internal DateTimeOffset? AppliedAt { get; set; }
        internal int Fields { get; set; }
        internal string? Session { get; set; }
        internal long Sequence { get; set; }
        internal JsonElement? Shared { get; set; }
        internal DateTimeOffset? LastOnline { get; set; }
    }

    private sealed class Privacy
    {
        internal bool AllowFriendRequests { get; set; } = true;
        internal DateTimeOffset? RequestsUpdatedAt { get; set; }
        internal bool AllowNonFriendMessages { get; set; }
        internal DateTimeOffset? MessagesUpdatedAt { get; set; }
        internal bool RecentlyPlayed { get; set; }
        internal DateTimeOffset? RecentlyPlayedEnabledAt { get; set; }
        internal DateTimeOffset? RecentlyPlayedDisabledAt { get; set; }
        internal long RecentlyPlayedRevision { get; set; }
    }

    private sealed class Conversation
    {
        internal List<Message> Messages { get; } = [];
        internal Dictionary<long, long> ReadThrough { get; } = [];
    }

    private sealed record Message(string Id, long Sequence, long From, string Text, DateTimeOffset SentAt)
    {
        internal JsonElement? Invitation { get; init; }
    }
}
