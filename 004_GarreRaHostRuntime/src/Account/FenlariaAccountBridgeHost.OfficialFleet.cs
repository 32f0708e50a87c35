using System.Globalization;
using System.Text.Json;
using GarreRa.Core.Identity;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.OfficialFleet;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The official fleet: the RSI organization that the account's verified game handle belongs to, as
/// the platform's fleet service keeps it (its roster, the members who use the app, their roles and
/// the fleet's announcements, rally and shared hangars). Each read asks the service for the
/// account's current organization first, so a request for another organization than the current
/// one is refused with official_fleet.context_changed.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : IAccountBridgeOfficialFleetProfileReader
{
    private const string FleetRoute = "app-api/official-fleet/";
    internal const string OfficialFleetCapability = "officialFleet.v1";
    private static readonly OfficialFleetProfile EmptyFleetProfile = new(null, null, null, null, null, null, [], null, null, null, null, []);
    private PublicOrganizationLogoReader? _logos;
    private readonly OfficialFleetServerClock _fleetClock = new(TimeProvider.System);

    /// <summary>
    /// The account's organization as the fleet service last observed it; MemberId is the account's
    /// own member id in its registered members.
    /// </summary>
    private sealed record FleetMembership(long Id, string Sid, string Name, long MemberId, string? RankName, int? RankValue,
        long Version, DateTimeOffset ObservedAt)
    {
        internal string SourceRef => "officialFleet:" + Id.ToString(CultureInfo.InvariantCulture);
    }

    public Task<AccountBridgeOfficialFleetProjection> GetOfficialFleetAsync(BridgeAccountContext context, CancellationToken token) =>
        ProjectFleetAsync(context, false, token);

    /// <summary>
    /// The organization with its public profile; a profile that cannot be read leaves the
    /// organization standing and says why in ProfileRead.
    /// </summary>
    public Task<AccountBridgeOfficialFleetProjection> GetOfficialFleetIdentityAsync(BridgeAccountContext context, CancellationToken token) =>
        ProjectFleetAsync(context, true, token);

    /// <summary>
    /// Without a verified game handle the account belongs to no organization the fleet service
    /// vouches for: the state is identityRequired. A handle in no organization is none.
    /// </summary>
    private async Task<AccountBridgeOfficialFleetProjection> ProjectFleetAsync(BridgeAccountContext context, bool profile, CancellationToken token)
    {
        var session = RequireSession(context);
        if (session.AuthoritativeGameIdentity.Status != FenlariaGameIdentityStatus.Verified)
            return new("identityRequired", null, "fresh", null, DateTimeOffset.UtcNow);
        if (await CurrentFleetAsync(session, token).ConfigureAwait(false) is not { } fleet)
            return new("none", null, "fresh", null, DateTimeOffset.UtcNow);
        var logo = await (_logos ??= new(_client)).ReadAsync(fleet.Sid).ConfigureAwait(false);
        var (details, read) = profile ? await ReadFleetProfileAsync(fleet.SourceRef, fleet.Sid, token).ConfigureAwait(false) : (null, null);
        return new("member", new(fleet.SourceRef, fleet.Sid, fleet.Name, logo?.Image ?? "", fleet.RankName, fleet.RankValue, details),
            "fresh", fleet.Version, fleet.ObservedAt, read);
    }

    public async Task<AccountBridgeOfficialFleetPublicProfile> GetOfficialFleetPublicProfileAsync(BridgeAccountContext context,
        JsonElement payload, CancellationToken token)
    {
        RequireSession(context);
        var sourceRef = FleetText(payload, "sourceRef");
        var sid = FleetText(payload, "sid");
        var (profile, read) = await ReadFleetProfileAsync(sourceRef, sid, token).ConfigureAwait(false);
        return new(sourceRef, sid, profile, read);
    }

    private async Task<(OfficialFleetProfile Profile, AccountBridgeOfficialFleetProfileRead Read)> ReadFleetProfileAsync(string sourceRef,
        string sid, CancellationToken token)
    {
        try
        {
            using var document = await _client.ReadPublicOrganizationAsync("get?sid=" + Uri.EscapeDataString(sid), token).ConfigureAwait(false);
            return (OfficialFleetReadModel.Profile(document.RootElement, sourceRef, sid), new("available", DateTimeOffset.UtcNow));
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            return (EmptyFleetProfile, OfficialFleetReadFailures.ForProfile(error, token));
        }
    }

    /// <summary>
    /// One page of the organization's members: the members registered with the platform, each
    /// shown by the identity the app knows for them (its call sign when the member uses the app),
    /// or with memberSource publicRsiRoster the public RSI roster as the service last read it.
    /// </summary>
    public Task<object> GetOfficialFleetMembersAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetReadAsync(context, payload, async (session, fleet, query) =>
        {
            if (payload.TryGetProperty("memberSource", out var source) && source.ValueKind == JsonValueKind.String
                && source.GetString() == "publicRsiRoster")
                return await ReadPublicRosterAsync(session, fleet, query, token).ConfigureAwait(false);
            var data = await FleetCallAsync(session, HttpMethod.Get, $"members?sid={Uri.EscapeDataString(fleet.Sid)}&page={query.PageNumber}"
                + $"&pageSize={query.PageSize}&search={Uri.EscapeDataString(query.Search!)}", null, token).ConfigureAwait(false);
            var ids = data.GetProperty("list").EnumerateArray().Select(row => OfficialFleetPublicId.Read(row.GetProperty("userId"))).ToArray();
            var identities = OfficialFleetMemberIdentity.Parse(await FleetCallAsync(session, HttpMethod.Post, "identities",
                new { sourceRef = fleet.SourceRef, memberIds = ids }, token).ConfigureAwait(false), fleet.SourceRef, ids);
            return OfficialFleetReadModel.Members(data, fleet.SourceRef, query.PageNumber, query.PageSize, query.Search!,
                id => MemberRef(fleet, id), identities, fleet.MemberId);
        }, token);

    private async Task<object> ReadPublicRosterAsync(FenlariaOAuthSession session, FleetMembership fleet,
        OfficialFleetPublicRosterDecoder.Query query, CancellationToken token)
    {
        var request = OfficialFleetPublicRosterDecoder.Bind(query, fleet.Sid);
        var pin = request.SnapshotPin is { } snapshot ? $"&generation={snapshot.Generation}&revision={snapshot.Revision}" : "";
        var data = await FleetCallAsync(session, HttpMethod.Get, $"roster?sid={Uri.EscapeDataString(fleet.Sid)}&query="
            + $"{Uri.EscapeDataString(request.Search!)}&page={request.PageNumber}&pageSize={request.PageSize}{pin}", null, token).ConfigureAwait(false);
        var read = OfficialFleetPublicRosterDecoder.Decode(data, request);
        if (read.StableErrorCode is { } code) throw new AccountBridgeHostException(code, false);
        var page = read.Page!;
        return new
        {
            version = 1,
            sourceRef = fleet.SourceRef,
            search = request.Search,
            page = request.PageNumber,
            pageSize = request.PageSize,
            memberSource = "publicRsiRoster",
            members = page.Members.Select(row => new
            {
                sourceEntryRef = row.SourceEntryRef,
                visibility = JsonNamingPolicy.CamelCase.ConvertName(row.Visibility.ToString()),
                handle = row.Handle,
                publicDisplayName = row.PublicDisplayName,
                rank = row.RankName,
                roleLabels = row.RoleLabels,
            }).ToArray(),
            total = page.TotalCount,
            pageCount = Math.Max(1, page.TotalPages),
            snapshot = new
            {
                generation = page.Snapshot.Pin.Generation,
                revision = page.Snapshot.Pin.Revision,
                freshness = JsonNamingPolicy.CamelCase.ConvertName(page.Snapshot.Freshness.ToString()),
            },
        };
    }

    /// <summary>
    /// The members who use the app now, with their presence as the organization's members see it.
    /// Each member's identity is vouched for only a few seconds: an observation outside that
    /// window by this device's clock fails the read with official_fleet.identity_clock_skew.
    /// </summary>
    public Task<object> GetOfficialFleetRuntimeMembersAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        FleetReadAsync(context, payload, async (session, fleet, _) =>
        {
            var data = await FleetCallAsync(session, HttpMethod.Get, "runtime-members?sid=" + Uri.EscapeDataString(fleet.Sid), null, token)
                .ConfigureAwait(false);
            var rows = data.GetProperty("members").EnumerateArray().Select(row => (Row: row, Observation: new OfficialFleetMemberIdentityObservation(
                new(OfficialFleetPublicId.Read(row.GetProperty("memberId")), "visible", row.GetProperty("businessSubjectId").GetString(),
                    row.GetProperty("callsign").GetString()),
                OfficialFleetMemberIdentityObservation.Utc(row.GetProperty("identityObservedAtUtc")),
                OfficialFleetMemberIdentityObservation.Utc(row.GetProperty("identityValidUntilUtc"))))).ToArray();
            OfficialFleetMemberIdentityObservation.EnsureCurrent(rows.Select(row => row.Observation), _fleetClock);
            return new
            {
                schemaVersion = 2,
                sourceRef = fleet.SourceRef,
                revision = data.GetProperty("revision").GetInt64(),
                members = rows.Select(entry =>
                {
                    var live = entry.Row.TryGetProperty("liveStatus", out var status) && status.ValueKind == JsonValueKind.String ? status.GetString() : null;
                    var online = entry.Row.GetProperty("online").GetBoolean();
                    return new
                    {
                        memberRef = MemberRef(fleet, entry.Observation.Identity.MemberId),
                        handle = entry.Observation.Identity.Callsign,
                        presence = JsonNamingPolicy.CamelCase.ConvertName(OrganizationMemberPresence.Resolve(live, online).ToString()),
                    };
                }).OrderBy(row => row.presence == "inGame" ? 0 : row.presence is "appOnline" or "away" ? 1 : 2).ToArray(),
            };
        }, token);

    // ---- the fleet service ----

    /// <summary>
    /// The account's organization now, or null when its verified handle is in none.
    /// </summary>
    private async Task<FleetMembership?> CurrentFleetAsync(FenlariaOAuthSession session, CancellationToken token)
    {
        var data = await FleetCallAsync(session, HttpMethod.Get, "current", null, token).ConfigureAwait(false);
        if (data.ValueKind != JsonValueKind.Object) return null;
        try
        {
            return new(OfficialFleetPublicId.Read(data.GetProperty("id")), data.GetProperty("sid").GetString()!,
                data.GetProperty("name").GetString()!, OfficialFleetPublicId.Read(data.GetProperty("memberId")),
                data.GetProperty("rankName").GetString(), data.GetProperty("rankValue").GetInt32(), data.GetProperty("version").GetInt64(),
                data.GetProperty("observedAt").GetDateTimeOffset());
        }
        catch (Exception error) when (error is InvalidOperationException or KeyNotFoundException or FormatException)
        {
            throw OfficialFleetReadModel.Invalid();
        }
    }

    /// <summary>
    /// Runs a read for the organization the payload names: its sourceRef must be the account's
    /// current organization. The page fields, when the payload has them, are the roster query's.
    /// </summary>
    private async Task<object> FleetReadAsync(BridgeAccountContext context, JsonElement payload,
        Func<FenlariaOAuthSession, FleetMembership, OfficialFleetPublicRosterDecoder.Query, Task<object>> read, CancellationToken token)
    {
        var session = RequireSession(context);
        var query = new OfficialFleetPublicRosterDecoder.Query(FleetText(payload, "sourceRef"),
            payload.TryGetProperty("search", out var search) && search.ValueKind == JsonValueKind.String ? search.GetString() : "",
            payload.TryGetProperty("page", out var page) && page.TryGetInt32(out var number) ? number : 1,
            payload.TryGetProperty("pageSize", out var size) && size.TryGetInt32(out var count) ? count : 25,
            payload.TryGetProperty("snapshotPin", out var pin) && pin.ValueKind == JsonValueKind.Object
                ? new(FleetText(pin, "generation"), FleetText(pin, "revision")) : null);
        query = OfficialFleetPublicRosterDecoder.ValidateQuery(query);
        var fleet = await CurrentFleetAsync(session, token).ConfigureAwait(false);
        if (fleet is null || fleet.SourceRef != query.SourceRef) throw new AccountBridgeHostException("official_fleet.context_changed");
        try
        {
            return await read(session, fleet, query).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not AccountBridgeHostException && !token.IsCancellationRequested)
        {
            throw OfficialFleetReadFailures.FromException(error, token);
        }
    }

    /// <summary>
    /// One call to the fleet service with the session's bearer. A refusal the service names in the
    /// official_fleet domain is told as it is; other failures are mapped by their kind.
    /// </summary>
    private async Task<JsonElement> FleetCallAsync(FenlariaOAuthSession session, HttpMethod method, string route, object? body,
        CancellationToken token)
    {
        try
        {
            var (data, _) = await _client.SendResourceRequestAsync(session,
                (active, ct) => _client.SendAsync(active, method, FleetRoute + route, body, ct), token, null).ConfigureAwait(false);
            return data;
        }
        catch (FenlariaApiResultException refused)
        {
            throw new AccountBridgeHostException(refused.Reason.StartsWith("official_fleet.", StringComparison.Ordinal)
                ? refused.Reason : "official_fleet.read_unavailable");
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("account.reauthorization_required");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or FenlariaApiProtocolException
            or FenlariaRefreshTemporarilyUnavailableException && !token.IsCancellationRequested)
        {
            throw OfficialFleetReadFailures.FromException(error, token);
        }
    }

    private static string MemberRef(FleetMembership fleet, long memberId) =>
        $"officialFleetMember:{fleet.Id.ToString(CultureInfo.InvariantCulture)}:{memberId.ToString(CultureInfo.InvariantCulture)}";

    private static string FleetText(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            && value.GetString() is { Length: > 0 and <= 256 } text ? text : throw new AccountBridgeHostException("official_fleet.invalid_request");
}
