// Stand-in for the platform's fleet service (the official fleets: RSI organizations and the members
// of each who use the app) and for the RSI organization pages it reads. An organization is kept as
// the RSI site lists it, sent to POST /rsi/orgs: its short code (sid), name, description and its
// members by game handle with their rank (1 the top rank). A signed-in member belongs to the
// organization that lists the handle the game identity check verified for it; the members the
// service knows are those that called it with that handle verified. Everything is kept in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal static class OfficialFleetEndpoints
{
    internal static void Map(WebApplication app, Platform platform)
    {
        var fleets = new Fleets();

        app.MapPost("/rsi/orgs", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return fleets.Register(body) is { } id ? Results.Json(new { id }) : Results.BadRequest();
        });

        app.MapGet("/app-api/official-fleet/public/get", (string sid) =>
            fleets.Find(sid) is { } org ? Platform.Ok(org.PublicPage()) : Results.Json(new { code = 1404, data = (object?)null, msg = "official_fleet.not_found" }));

        app.MapGet("/app-api/official-fleet/current", (HttpContext http) =>
            platform.Bearer(http) is not { } family ? Results.Unauthorized() : Platform.Ok(fleets.Current(family.Member)!));

        // The calls about one organization are answered for its members only.
        IResult ForMember(HttpContext http, string sid, Func<Org, object> answer) =>
            platform.Bearer(http) is not { } family ? Results.Unauthorized()
                : fleets.OrgOf(family.Member) is { } org && org.Sid == sid ? Platform.Ok(answer(org))
                : Results.Json(new { code = 1409, data = (object?)null, msg = "official_fleet.context_changed" });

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
    }
}

/// <summary>
/// The organizations by id, and the platform members the service knows by verified handle.
/// </summary>
internal sealed class Fleets
{
    private readonly object _gate = new();
    private readonly Dictionary<long, Org> _orgs = [];
    private readonly Dictionary<string, Member> _members = new(StringComparer.OrdinalIgnoreCase);
    private long _next = 7000;

    internal long? Register(JsonElement body)
    {
        var sid = Platform.Text(body, "sid");
        if (sid is null || !System.Text.RegularExpressions.Regex.IsMatch(sid, "^[A-Z0-9]{1,10}$") || Platform.Text(body, "name") is not { } name
            || !body.TryGetProperty("members", out var list) || list.ValueKind != JsonValueKind.Array) return null;
        lock (_gate)
        {
            if (_orgs.Values.Any(org => org.Sid == sid)) return null;
            var org = new Org(this, ++_next, sid, name, Platform.Text(body, "description"), Platform.Text(body, "image"),
                [.. list.EnumerateArray().Select(row => new Rank(Platform.Text(row, "handle")!, row.GetProperty("rankValue").GetInt32(),
                    Platform.Text(row, "rankName") ?? "Rank " + row.GetProperty("rankValue").GetInt32()))]);
            _orgs.Add(org.Id, org);
            return org.Id;
        }
    }

    internal Org? Find(string sid)
    {
        lock (_gate) return _orgs.Values.FirstOrDefault(org => string.Equals(org.Sid, sid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The member's organization: the one listing its verified handle. The member becomes known to
    /// the service by it.
    /// </summary>
    internal Org? OrgOf(Member member)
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
    internal List<(Member Member, Rank Rank)> Known(Org org)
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

internal sealed record Rank(string Handle, int Value, string Name);

/// <summary>
/// One organization: its RSI page and roster, and what its members keep at the fleet service.
/// </summary>
internal sealed class Org(Fleets fleets, long id, string sid, string name, string? description, string? image, List<Rank> roster)
{
    internal long Id { get; } = id;
    internal string Sid { get; } = sid;
    internal string Name { get; } = name;
    internal List<Rank> Roster { get; } = roster;
    internal long Version { get; set; } = 1;
    private long _runtimeRevision;
    private string _runtimeState = "";

    internal Rank? RankOf(string handle) => Roster.FirstOrDefault(rank => string.Equals(rank.Handle, handle, StringComparison.OrdinalIgnoreCase));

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

    /// <summary>
    /// The known members with whether they are signed in on a device now. The revision moves
    /// whenever that changes.
    /// </summary>
    internal object Runtime()
    {
        var members = fleets.Known(this).Select(row => new
        {
            memberId = row.Member.Id,
            callsign = row.Member.Handle,
            online = row.Member.ActiveFamily is { Replaced: false },
            liveStatus = "appOnline",
        }).ToArray();
        lock (this)
        {
            var state = string.Join(",", members.Select(m => m.memberId + ":" + m.online));
            if (state != _runtimeState) { _runtimeState = state; _runtimeRevision++; }
            return new { revision = _runtimeRevision, members };
        }
    }
}
