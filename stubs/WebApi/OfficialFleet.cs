// Stand-in for the platform's fleet service (the official fleets: RSI organizations and the members
// of each who use the app) and for the RSI organization pages it reads. An organization is kept as
// the RSI site lists it, sent to POST /rsi/orgs: its short code (sid), name, description and its
// members by game handle with their rank (1 the top rank). A signed-in member belongs to the
// organization that lists the handle the game identity check verified for it; the members the
// service knows are those that called it with that handle verified. It also stands in for the
// relay's privacy publication paths, whose official lane gives each member its live status.
// Everything is kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class OfficialFleetEndpoints
{
    internal static void Map(WebApplication app, Platform platform)
    {
        var fleets = new Fleets();
        // A refusal in the platform's envelope, with the reason the host is told.
        static IResult Refused(string reason) => Results.Json(new { code = 1400, data = (object?)null, msg = reason });

        app.MapPost("/rsi/orgs", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return fleets.Register(body) is { } id ? Results.Json(new { id }) : Results.BadRequest();
        });

        app.MapGet("/app-api/official-fleet/public/get", (string sid) =>
            fleets.Find(sid) is { } org ? Platform.Ok(org.PublicPage()) : Refused("official_fleet.not_found"));

        app.MapGet("/app-api/official-fleet/current", (HttpContext http) =>
            platform.Bearer(http) is not { } family ? Results.Unauthorized() : Platform.Ok(fleets.Current(family.Member)!));

        // The calls about one organization are answered for its members only.
        IResult ForMember(HttpContext http, string sid, Func<FleetOrg, object> answer) =>
            platform.Bearer(http) is not { } family ? Results.Unauthorized()
                : fleets.OrgOf(family.Member) is { } org && org.Sid == sid ? Platform.Ok(answer(org))
                : Refused("official_fleet.context_changed");

        app.MapGet("/app-api/official-fleet/members", (HttpContext http, string sid, int page, int pageSize, string? search) =>
            ForMember(http, sid, org => org.Registered(page, pageSize, search ?? "")));

        app.MapPost("/app-api/official-fleet/identities", async (HttpContext http) =>
        {
            if (platform.Bearer(http) is null) return Results.Unauthorized();
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return Platform.Ok(fleets.Identities(body.GetProperty("sourceRef").GetString()!,
                [.. body.GetProperty("memberIds").EnumerateArray().Select(id => id.GetInt64())]));
        });

        app.MapGet("/app-api/official-fleet/roster", (HttpContext http, string sid, string? query, int page, int pageSize, string? generation,
            string? revision) =>
            ForMember(http, sid, org => org.PublicRoster(query ?? "", page, pageSize, generation, revision)));

        app.MapGet("/app-api/official-fleet/runtime-members", (HttpContext http, string sid) =>
            ForMember(http, sid, org => org.Runtime()));

        // The relay's side of the app's privacy publication, one path per lane: each keeps the
        // member's last publication; the official lane's presence (none once withdrawn, or while
        // the player is hidden) is the member's live status in its organization.
        app.MapPost("/api/privacy/v1/publication/{lane:regex(^(ordinary|official)$)}", async (HttpContext http, string lane) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            if (!platform.OwnsSession(family, http)) return Platform.Refused(409, "session.replaced");
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            fleets.Publish(family.Member, lane, body);
            return Results.Json(new { lane, revision = body.GetProperty("revision").GetInt64() });
        });

        // Announcements and rally broadcasts. A change is applied once per clientRequestId, made
        // under the current policy revision; an edit or withdrawal names the item revision it saw.
        app.MapGet("/app-api/official-fleet/announcements", (HttpContext http, string sid) =>
            ForMember(http, sid, org => org.Timeline()));

        app.MapPost("/app-api/official-fleet/announcements/{action}", async (HttpContext http, string action, long policyRevision) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            var member = platform.Bearer(http)?.Member;
            if (member is null) return Results.Unauthorized();
            if (fleets.OrgOf(member) is not { } org || org.Sid != Platform.Text(body, "fleetCode"))
                return Refused("official_fleet.context_changed");
            var (done, refusal) = org.Announce(member, action, policyRevision, body);
            return done is not null ? Platform.Ok(done) : Refused(refusal);
        });

        app.MapGet("/app-api/official-fleet/communication", (HttpContext http, string sid) =>
            ForMember(http, sid, org => org.Communication()));

        app.MapPost("/app-api/official-fleet/broadcasts", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            var member = platform.Bearer(http)?.Member;
            return member is null ? Results.Unauthorized()
                : fleets.OrgOf(member) is not { } org || org.Sid != Platform.Text(body, "fleetCode")
                    ? Refused("official_fleet.context_changed")
                    : Platform.Ok(org.Broadcast(member, body));
        });

        // Waits (up to 15 seconds) until the organization's activity, or who of it is signed in,
        // moved past the sequence the caller saw.
        app.MapGet("/app-api/official-fleet/activity", async (HttpContext http, string sid, string kind, long after) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            if (fleets.OrgOf(family.Member) is not { } org || org.Sid != sid)
                return Refused("official_fleet.context_changed");
            var until = DateTime.UtcNow.AddSeconds(15);
            long Sequence() => kind == "runtime" ? org.RuntimeRevision() : org.Activity;
            while (Sequence() <= after && DateTime.UtcNow < until && !http.RequestAborted.IsCancellationRequested)
                await Task.Delay(100, http.RequestAborted).ContinueWith(_ => { });
            return Platform.Ok(new { sequence = Sequence() });
        });

        // Shared hangars: each member's choice to show its ships (with their images) to the
        // organization, and reports of a shared image.
        app.MapGet("/app-api/official-fleet/hangar-sharing", (HttpContext http, string sid) =>
            ForMember(http, sid, org => org.Sharing(platform.Bearer(http)!.Member)));

        app.MapPost("/app-api/official-fleet/hangar-sharing", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return ForMember(http, Platform.Text(body, "sid") ?? "", org => org.Share(platform.Bearer(http)!.Member, body));
        });

        app.MapGet("/app-api/official-fleet/hangar-sharing/page", (HttpContext http, string sid, int page, int pageSize) =>
            ForMember(http, sid, org => org.Sharers(page, pageSize)));

        app.MapGet("/app-api/official-fleet/ships", (HttpContext http, string sid, long? memberId) =>
            ForMember(http, sid, org => org.Ships(memberId)));

        app.MapGet("/app-api/official-fleet/ship-image", (HttpContext http, string sid, string mediaId) =>
            ForMember(http, sid, org => org.Image(mediaId)!));

        app.MapPost("/app-api/official-fleet/ship-image/report", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return ForMember(http, Platform.Text(body, "sid") ?? "", org => org.Report(platform.Bearer(http)!.Member, body)!);
        });

        app.MapGet("/app-api/official-fleet/ship-image/report", (HttpContext http, string sid, string reportId) =>
            ForMember(http, sid, org => org.ReportStatus(platform.Bearer(http)!.Member, reportId)!));

        // Governance: the organization's authorization state and the evidence of its known members.
        // A write names the policy revision it was made against; any other revision is refused.
        app.MapGet("/app-api/official-fleet/governance", (HttpContext http, string sid) =>
            ForMember(http, sid, org => org.Governance(platform.Bearer(http)!.Member)));

        app.MapGet("/app-api/official-fleet/governance/audit", (HttpContext http, string sid) =>
            ForMember(http, sid, org => org.AuditLog()));

        app.MapGet("/app-api/official-fleet/governance/outcome", (HttpContext http, string sid, string requestId) =>
            ForMember(http, sid, org => org.Outcome(requestId)));

        app.MapPost("/app-api/official-fleet/governance/{action}", async (HttpContext http, string action) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            var member = platform.Bearer(http)?.Member;
            return member is null ? Results.Unauthorized()
                : fleets.OrgOf(member) is not { } org || org.Sid != Platform.Text(body, "sid")
                    ? Refused("official_fleet.context_changed")
                : org.Govern(member, action, body) is { } done ? Platform.Ok(done)
                : Refused("official_fleet.policy_changed");
        });
    }
}

/// <summary>
/// The organizations by id, and the platform members the service knows by verified handle.
/// </summary>
internal sealed class Fleets
{
    private readonly object _gate = new();
    private readonly Dictionary<long, FleetOrg> _orgs = [];
    private readonly Dictionary<string, Member> _members = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(long Member, string Lane), JsonElement> _published = [];
    private long _next = 7000;

    internal long? Register(JsonElement body)
    {
        var sid = Platform.Text(body, "sid");
        if (sid is null || !System.Text.RegularExpressions.Regex.IsMatch(sid, "^[A-Z0-9]{1,10}$") || Platform.Text(body, "name") is not { } name
            || !body.TryGetProperty("members", out var list) || list.ValueKind != JsonValueKind.Array) return null;
        lock (_gate)
        {
            if (_orgs.Values.Any(org => org.Sid == sid)) return null;
            var org = new FleetOrg(this, ++_next, sid, name, Platform.Text(body, "description"), Platform.Text(body, "image"),
                [.. list.EnumerateArray().Select(row => new FleetRank(Platform.Text(row, "handle")!, row.GetProperty("rankValue").GetInt32(),
                    Platform.Text(row, "rankName") ?? "Rank " + row.GetProperty("rankValue").GetInt32()))]);
            _orgs.Add(org.Id, org);
            return org.Id;
        }
    }

    /// <summary>
    /// Keeps the member's last publication of <paramref name="lane"/>.
    /// </summary>
    internal void Publish(Member member, string lane, JsonElement body)
    {
        lock (_gate) _published[(member.Id, lane)] = body.Clone();
    }

    /// <summary>
    /// The presence the member's official lane last published, or null.
    /// </summary>
    internal string? LiveStatus(Member member)
    {
        lock (_gate) return _published.TryGetValue((member.Id, "official"), out var body) ? Platform.Text(body, "presence") : null;
    }

    internal FleetOrg? Find(string sid)
    {
        lock (_gate) return _orgs.Values.FirstOrDefault(org => string.Equals(org.Sid, sid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The member's organization: the one listing its verified handle. The member becomes known to
    /// the service by it.
    /// </summary>
    internal FleetOrg? OrgOf(Member member)
    {
        if (member.IdentityStatus != "verified" || member.Handle is null) return null;
        lock (_gate)
        {
            _members[member.Handle] = member;
            return _orgs.Values.FirstOrDefault(org => org.RankOf(member.Handle) is not null);
        }
    }

    internal object? Current(Member member)
    {
        if (OrgOf(member) is not { } org) return null;
        lock (_gate)
        {
            var rank = org.RankOf(member.Handle!)!;
            return new { id = org.Id, sid = org.Sid, name = org.Name, memberId = member.Id, rankName = rank.Name, rankValue = rank.Value,
                version = org.Version, observedAt = DateTimeOffset.UtcNow };
        }
    }

    /// <summary>
    /// Known members of the organization, in the roster's order.
    /// </summary>
    internal List<(Member Member, FleetRank Rank)> Known(FleetOrg org)
    {
        lock (_gate)
            return [.. org.Roster.Select(rank => (Member: _members.GetValueOrDefault(rank.Handle), Rank: rank))
                .Where(row => row.Member is { IdentityStatus: "verified" } member && string.Equals(member.Handle, row.Rank.Handle,
                    StringComparison.OrdinalIgnoreCase)).Select(row => (row.Member!, row.Rank))];
    }

    /// <summary>
    /// The app identity of each member asked for: its call sign (the verified handle) under an
    /// opaque subject, or unlinked for a member the service does not know.
    /// </summary>
    internal object Identities(string sourceRef, long[] ids)
    {
        lock (_gate)
            return new
            {
                schemaVersion = 1,
                sourceRef,
                members = ids.Select(id => _members.Values.FirstOrDefault(member => member.Id == id) is { } member
                    ? (object)new { memberId = id, state = "visible", businessSubjectId = Subject(member), callsign = member.Handle }
                    : new { memberId = id, state = "unlinked" }).ToArray(),
            };
    }

    internal static string Subject(Member member) =>
        "fenlaria-v1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("member:" + member.Id))).ToLowerInvariant();
}

internal sealed record FleetRank(string Handle, int Value, string Name);

/// <summary>
/// One organization: its RSI page and roster, and what its members keep at the fleet service.
/// </summary>
internal sealed class FleetOrg(Fleets fleets, long id, string sid, string name, string? description, string? image, List<FleetRank> roster)
{
    internal long Id { get; } = id;
    internal string Sid { get; } = sid;
    internal string Name { get; } = name;
    internal List<FleetRank> Roster { get; } = roster;
    internal long Version { get; } = 1;
    private long _runtimeRevision;
    private string _runtimeState = "";

    internal FleetRank? RankOf(string handle) => Roster.FirstOrDefault(rank => string.Equals(rank.Handle, handle, StringComparison.OrdinalIgnoreCase));

    internal object PublicPage() => new { id = Id, sid = Sid, name = Name, image, membersCount = Roster.Count, description };

    internal object Registered(int page, int pageSize, string search)
    {
        var rows = fleets.Known(this).Where(row => row.Member.Nickname.Contains(search, StringComparison.OrdinalIgnoreCase)
            || row.Member.Handle!.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        return new
        {
            total = rows.Count,
            list = rows.Skip((page - 1) * pageSize).Take(pageSize)
                .Select(row => new { userId = row.Member.Id, nickname = row.Member.Nickname, avatar = (string?)null, organizationRank = row.Rank.Name })
                .ToArray(),
        };
    }

    /// <summary>
    /// The public roster as one complete read of the RSI pages (32 rows a page, up to the first
    /// empty page) would give it, paged as asked; a search keeps the handles that contain it.
    /// </summary>
    internal object PublicRoster(string query, int page, int pageSize, string? generation, string? revision)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Sid + "|" + string.Join("|", Roster.Select(r => r.Handle + ":" + r.Name)))))
            .ToLowerInvariant();
        var pin = (Generation: hash[..32], Revision: hash);
        var now = DateTimeOffset.UtcNow;
        var search = query.Trim(' ');
        var rows = Roster.Select((rank, order) => (Rank: rank, Order: order))
            .Where(row => search.Length == 0 || row.Rank.Handle.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        return new
        {
            schemaVersion = 1,
            state = "available",
            coverage = "publicRsiRosterSnapshot",
            order = "source",
            query = new { sid = Sid, query, page, pageSize, generation, revision },
            snapshot = new
            {
                sid = Sid, generation = pin.Generation, revision = pin.Revision, freshness = "fresh",
                startedAtUtc = now.AddSeconds(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), completedAtUtc = now.AddSeconds(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                firstSourceObservedAtUtc = now.AddSeconds(-2).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), lastSourceObservedAtUtc = now.AddSeconds(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                pagesRead = (Roster.Count + 31) / 32 + 1,
                counts = new { total = Roster.Count, visible = Roster.Count, redacted = 0, hidden = 0 },
                reportedTotalStart = Roster.Count, reportedTotalEnd = Roster.Count, reportedTotalStable = true,
                countRelation = "equal", traversalComplete = true,
            },
            members = rows.Skip((page - 1) * pageSize).Take(pageSize).Select(row => new
            {
                sourceOrder = row.Order,
                sourceEntryRef = $"page:{row.Order / 32 + 1}:row:{row.Order % 32}",
                sourceOrdinalInPage = row.Order % 32,
                visibility = "visible",
                hasMainClass = true,
                handle = row.Rank.Handle,
                rankName = row.Rank.Name,
            }).ToArray(),
            totalCount = rows.Count,
            totalPages = (rows.Count + pageSize - 1) / pageSize,
        };
    }

    private const string Namespace = "fenlaria";
    private long _revision;
    private readonly List<FleetActivation> _activations = [];
    private readonly List<FleetRole> _roles = [];
    private readonly List<FleetGrant> _grants = [];
    private JsonElement? _rankPermissions;
    private readonly List<object> _audit = [];
    private readonly Dictionary<string, long> _outcomes = [];

    private object Scope => new { authorityNamespace = Namespace, organizationId = Id, sid = Sid };

    /// <summary>
    /// The membership row of a listed handle, numbered by its place in the roster.
    /// </summary>
    private string Epoch(string handle) => "fenlaria-observed-membership-row-v1:" + (Roster.FindIndex(rank =>
        string.Equals(rank.Handle, handle, StringComparison.OrdinalIgnoreCase)) + 1);

    /// <summary>
    /// What the service observed of a member just now: its current membership and the rank proof
    /// (rank 1 the chair, ranks 2 to 6 the council), each valid for five minutes.
    /// </summary>
    private (object Membership, object Root) Evidence(Member member, FleetRank rank)
    {
        var now = DateTimeOffset.UtcNow;
        var subject = Fleets.Subject(member);
        return (new { state = "Current", subject, scope = Scope, membershipEpoch = Epoch(rank.Handle), sourceDefinition = "fenlariaRsiRoster",
                observedAt = now.AddSeconds(-1), validUntil = now.AddMinutes(5) },
            new { state = rank.Value <= 6 ? "Eligible" : "Ineligible", basis = "fenlariaRankValue",
                subject, scope = Scope, membershipEpoch = Epoch(rank.Handle), proofDefinition = "FENLARIA_RSI_RANK_V2",
                observedAt = now.AddSeconds(-1), validUntil = now.AddMinutes(5), rankValue = rank.Value });
    }

    internal object Governance(Member actor)
    {
        var members = fleets.Known(this);
        lock (this)
        {
            var own = Evidence(actor, RankOf(actor.Handle!)!);
            return new
            {
                actor = own.Membership,
                root = own.Root,
                policy = new
                {
                    readState = "Available", revision = _revision, scope = Scope, activations = _activations,
                    roles = _roles.Select(role => new { role.Key, scope = Scope, role.PermissionVersion, role.MetadataRevision, role.Enabled,
                        role.Permissions }),
                    grants = _grants.Select(grant => new { grant.Id, grant.Version, scope = Scope, grant.Subject, grant.MembershipEpoch,
                        grant.RoleKey, grant.RolePermissionVersion, grant.Ceiling, grant.RootActivationId, grant.RootActivationVersion,
                        grant.Revoked }),
                    rankPermissions = _rankPermissions,
                },
                roleMetadata = _roles.ToDictionary(role => role.Key, role => role.Metadata),
                members = members.Select(row =>
                {
                    var evidence = Evidence(row.Member, row.Rank);
                    return new { memberId = row.Member.Id, callsign = row.Member.Handle, rankValue = row.Rank.Value,
                        membership = evidence.Membership, root = evidence.Root };
                }),
            };
        }
    }

    /// <summary>
    /// Applies one policy write made against the current revision and returns the new revision;
    /// null when the policy moved on since (or the write names nothing it can apply).
    /// </summary>
    internal object? Govern(Member actor, string action, JsonElement body)
    {
        lock (this)
        {
            var requestId = Platform.Text(body, "requestId");
            if (requestId is not null && _outcomes.TryGetValue(requestId, out var done)) return new { revision = done, auditSequence = done };
            if (!body.TryGetProperty("expectedRevision", out var expected) || expected.GetInt64() != _revision) return null;
            var subject = Fleets.Subject(actor);
            var epoch = Epoch(actor.Handle!);
            static T Read<T>(JsonElement body, string name) => body.GetProperty(name).Deserialize<T>(JsonSerializerOptions.Web)!;
            switch (action)
            {
                case "activate":
                    _activations.Add(new(Guid.NewGuid().ToString("N"), 1, subject, epoch, "fenlariaRankValue", "FENLARIA_RSI_RANK_V2", false));
                    break;
                case "revokeActivation":
                    var live = _activations.FindIndex(a => a.Subject == subject && !a.Revoked);
                    if (live < 0) return null;
                    _activations[live] = _activations[live] with { Version = _activations[live].Version + 1, Revoked = true };
                    break;
                case "rankPolicy":
                    _rankPermissions = body.GetProperty("rankPermissions").Clone();
                    break;
                case "role":
                    var role = Read<FleetRole>(body, "role");
                    // The grants the change names take the role binding sent, their ceilings as they
                    // were; a grant not held, or one of the role bound to another version, is refused.
                    var rebound = body.TryGetProperty("grants", out _) ? Read<FleetGrant[]>(body, "grants") : [];
                    if (rebound.Any(sent => !_grants.Any(g => g.Id == sent.Id && g.RoleKey == sent.RoleKey)
                        || sent.RoleKey == role.Key && sent.RolePermissionVersion != role.PermissionVersion)) return null;
                    _roles.RemoveAll(r => r.Key == role.Key);
                    _roles.Add(role);
                    for (var i = 0; i < _grants.Count; i++)
                        if (rebound.FirstOrDefault(g => g.Id == _grants[i].Id) is { } binding)
                            _grants[i] = _grants[i] with { RolePermissionVersion = binding.RolePermissionVersion };
                    break;
                case "grant":
                    var grant = Read<FleetGrant>(body, "grant");
                    if (_grants.Any(g => g.Id == grant.Id)) return null;
                    _grants.Add(grant);
                    break;
                case "revokeGrants":
                    var ids = Read<string[]>(body, "grantIds");
                    for (var i = 0; i < _grants.Count; i++)
                        if (ids.Contains(_grants[i].Id)) _grants[i] = _grants[i] with { Version = _grants[i].Version + 1, Revoked = true };
                    break;
                default:
                    return null;
            }
            _revision++;
            _activity++;
            _audit.Add(new { sequence = _revision, action, actor = actor.Handle, at = DateTimeOffset.UtcNow });
            if (requestId is not null) _outcomes[requestId] = _revision;
            return new { revision = _revision, auditSequence = _revision };
        }
    }

    private long _timelineRevision;
    private long _activity;
    private readonly List<FleetAnnouncement> _announcements = [];
    private readonly Dictionary<string, object> _announced = [];
    private readonly List<object> _broadcasts = [];

    internal long Activity { get { lock (this) return _activity; } }

    internal object Timeline()
    {
        lock (this) return new { revision = _timelineRevision, announcements = _announcements.ToArray() };
    }

    /// <summary>
    /// Publishes, edits or withdraws an announcement; returns the mutation answer, or the reason it
    /// was refused.
    /// </summary>
    internal (object? Done, string Refusal) Announce(Member author, string action, long policyRevision, JsonElement body)
    {
        lock (this)
        {
            var request = Platform.Text(body, "clientRequestId") ?? "";
            if (_announced.TryGetValue(request, out var done)) return (done, "");
            if (policyRevision != _revision) return (null, "official_fleet.policy_changed");
            var id = Platform.Text(body, "announcementId");
            var index = _announcements.FindIndex(a => a.Id == id);
            if (action != "publish" && (index < 0 || !body.TryGetProperty("expectedRevision", out var expected) || expected.GetInt32() != _announcements[index].Revision))
                return (null, "official_fleet.announcements_changed");
            var now = DateTimeOffset.UtcNow;
            switch (action)
            {
                case "publish":
                    _announcements.Insert(0, new(Guid.NewGuid().ToString("N"), 1, Platform.Text(body, "title")!, Platform.Text(body, "content")!,
                        author.Handle!, now, null));
                    break;
                case "edit":
                    _announcements[index] = _announcements[index] with { Revision = _announcements[index].Revision + 1,
                        Title = Platform.Text(body, "title")!, Content = Platform.Text(body, "content")!, EditedAt = now };
                    break;
                case "withdraw":
                    _announcements.RemoveAt(index);
                    break;
                default:
                    return (null, "official_fleet.invalid_request");
            }
            _timelineRevision++;
            _activity++;
            done = new { timeline = new { fleetCode = Sid, revision = _timelineRevision, policyRevision = _revision, auditSequence = _timelineRevision },
                status = "accepted" };
            _announced[request] = done;
            return (done, "");
        }
    }

    internal object Communication()
    {
        lock (this)
        {
            var now = DateTimeOffset.UtcNow;
            return new
            {
                timelineRevision = _timelineRevision,
                announcements = _announcements.ToArray(),
                broadcasts = new { fleetCode = Sid, broadcasts = _broadcasts.ToArray(), canPublish = false, serverTime = now },
            };
        }
    }

    /// <summary>
    /// Sends a rally broadcast to the organization for ten minutes, once per clientRequestId.
    /// </summary>
    internal object Broadcast(Member author, JsonElement body)
    {
        var rank = RankOf(author.Handle!)!;
        lock (this)
        {
            var now = DateTimeOffset.UtcNow;
            var broadcast = new
            {
                id = Platform.Text(body, "clientRequestId") ?? Guid.NewGuid().ToString("N"),
                fleetCode = Sid,
                message = Platform.Text(body, "message"),
                author = new { accountId = author.Id.ToString(), callsign = author.Handle, gameName = author.Handle, roleTitle = rank.Name },
                appearance = body.GetProperty("appearance").Clone(),
                sentAt = now,
                expiresAt = now.AddMinutes(10),
            };
            _broadcasts.RemoveAll(b => JsonSerializer.SerializeToElement(b).GetProperty("id").GetString() == broadcast.id);
            _broadcasts.Insert(0, broadcast);
            _activity++;
            return broadcast;
        }
    }

    private readonly Dictionary<long, (bool Enabled, long Revision, JsonElement[] Ships)> _sharing = [];
    private readonly Dictionary<string, string> _images = [];
    private readonly Dictionary<string, (long Reporter, string MediaId, string Reason)> _reports = [];

    internal object Sharing(Member member)
    {
        lock (this)
            return _sharing.TryGetValue(member.Id, out var sharing)
                ? new { enabled = sharing.Enabled, revision = sharing.Revision, ships = sharing.Ships }
                : new { enabled = false, revision = 0L, ships = Array.Empty<JsonElement>() };
    }

    /// <summary>
    /// Keeps the member's shared ships as sent; an image sent with a ship is kept under a media id
    /// of its content, which the ship then carries instead of the image.
    /// </summary>
    internal object Share(Member member, JsonElement body)
    {
        lock (this)
        {
            var ships = body.GetProperty("ships").EnumerateArray().Select(ship =>
            {
                var fields = ship.EnumerateObject().Where(p => p.Name != "imageData").ToDictionary(p => p.Name, p => p.Value.Clone());
                if (Platform.Text(ship, "imageData") is { } image)
                {
                    var mediaId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(image)))[..32].ToLowerInvariant();
                    _images[mediaId] = image;
                    fields["imageMediaId"] = JsonSerializer.SerializeToElement(mediaId);
                }
                return JsonSerializer.SerializeToElement(fields);
            }).ToArray();
            var revision = (_sharing.TryGetValue(member.Id, out var before) ? before.Revision : 0) + 1;
            _sharing[member.Id] = (body.GetProperty("enabled").GetBoolean(), revision, ships);
            _activity++;
            return new { revision };
        }
    }

    private List<(Member Member, JsonElement[] Ships)> Sharers()
    {
        var known = fleets.Known(this);
        lock (this)
            return [.. known.Where(row => _sharing.TryGetValue(row.Member.Id, out var sharing) && sharing.Enabled)
                .Select(row => (row.Member, _sharing[row.Member.Id].Ships))];
    }

    internal object Sharers(int page, int pageSize)
    {
        var sharers = Sharers();
        return new
        {
            total = sharers.Count,
            members = sharers.Skip((page - 1) * pageSize).Take(pageSize)
                .Select(row => new { memberId = row.Member.Id, callsign = row.Member.Handle, shipCount = row.Ships.Length }).ToArray(),
        };
    }

    internal object Ships(long? memberId) => new
    {
        ships = Sharers().Where(row => memberId is null || row.Member.Id == memberId)
            .SelectMany(row => row.Ships.Select(ship => new { memberId = row.Member.Id, callsign = row.Member.Handle, ship })).ToArray(),
    };

    internal object? Image(string mediaId)
    {
        lock (this) return _images.TryGetValue(mediaId, out var image) ? new { mediaId, imageData = image } : null;
    }

    /// <summary>
    /// A report of a shared image waits for review; a member reports another member's image once.
    /// </summary>
    internal object? Report(Member reporter, JsonElement body)
    {
        lock (this)
        {
            if (Platform.Text(body, "mediaId") is not { } mediaId || !_images.ContainsKey(mediaId)) return null;
            var existing = _reports.FirstOrDefault(r => r.Value.Reporter == reporter.Id && r.Value.MediaId == mediaId).Key;
            var reportId = existing ?? Guid.NewGuid().ToString("N");
            _reports[reportId] = (reporter.Id, mediaId, Platform.Text(body, "reason") ?? "");
            return new { reportId, state = "pendingReview" };
        }
    }

    internal object? ReportStatus(Member reporter, string reportId)
    {
        lock (this)
            return _reports.TryGetValue(reportId, out var report) && report.Reporter == reporter.Id
                ? new { reportId, mediaId = report.MediaId, state = "pendingReview" } : null;
    }

    internal object AuditLog()
    {
        lock (this) return new { entries = _audit.ToArray() };
    }

    internal object Outcome(string requestId)
    {
        lock (this) return _outcomes.TryGetValue(requestId, out var revision)
            ? new { state = "accepted", revision = (long?)revision } : new { state = "unknown", revision = (long?)null };
    }

    /// <summary>
    /// The known members with whether they are signed in on a device now (its claim held, not
    /// lapsed) and the live status their official publication lane gave, each identity observed
    /// just now and vouched for five seconds. The revision moves whenever who is signed in, or a
    /// live status, changes.
    /// </summary>
    internal long RuntimeRevision()
    {
        Runtime();
        lock (this) return _runtimeRevision;
    }

    internal object Runtime()
    {
        var now = DateTimeOffset.UtcNow;
        var members = fleets.Known(this).Select(row => new
        {
            memberId = row.Member.Id,
            businessSubjectId = Fleets.Subject(row.Member),
            callsign = row.Member.Handle,
            identityObservedAtUtc = now,
            identityValidUntilUtc = now.AddSeconds(5),
            online = row.Member.Holder is { Replaced: false },
            liveStatus = fleets.LiveStatus(row.Member),
        }).ToArray();
        lock (this)
        {
            var state = string.Join(",", members.Select(m => m.memberId + ":" + m.online + ":" + m.liveStatus));
            if (state != _runtimeState) { _runtimeState = state; _runtimeRevision++; }
            return new { revision = _runtimeRevision, members };
        }
    }
}

internal sealed record FleetPermission(string Capability, bool CanUse, bool CanDelegate);
internal sealed record FleetRoleMetadata(string DisplayName, string Description, string Color, int SortOrder);
internal sealed record FleetRole(string Key, int PermissionVersion, long MetadataRevision, bool Enabled, FleetPermission[] Permissions, FleetRoleMetadata? Metadata);
internal sealed record FleetActivation(string Id, long Version, string Subject, string MembershipEpoch, string Basis, string ProofDefinition, bool Revoked);
internal sealed record FleetGrant(string Id, long Version, string Subject, string MembershipEpoch, string RoleKey, int RolePermissionVersion,
    FleetPermission[] Ceiling, string? RootActivationId, long? RootActivationVersion, bool Revoked);
internal sealed record FleetAnnouncement(string Id, int Revision, string Title, string Content, string Author, DateTimeOffset PublishedAt,
    DateTimeOffset? EditedAt);
