using System.Globalization;
using System.Text.Json;
using GarreRa.Core.Hangar;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Ships;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// The signed-in account's hangar for the bridge: its local inventory a page at a time, the scan
/// of the RSI hangar pages the front end observes (each page in turn, then the first page again to
/// confirm nothing moved), the account copy setting, and the account copy itself, which
/// <see cref="HangarAutoSync"/> publishes after each change while the setting is on and which a
/// device restores from, the hangar file the older app saved, read and then added to the local
/// hangar, and a ship's names and specifications. Requests carry schemaVersion 1, the current generation and no account
/// context; a local write carries the expectedRevision it was based on (else
/// hangar.revision_conflict).
/// </summary>
internal sealed class HangarReaderDispatcher : IBridgeRequestDispatcher
{
    /// <summary>Ships per inventory page.</summary>
    internal const int PageSize = 100;

    internal const string Capability = "hangar.v1";

    internal static readonly string[] Requests =
        [
            "hangar.read", "hangar.scan", "hangar.cloud.read", "hangar.cloud.update", "hangar.cloud.restore", "hangar.cloud.delete",
            "hangar.legacy.read", "hangar.legacy.import", "hangar.ship.read",
        ];

    private readonly LocalHangarStore _store;
    private readonly HangarCloudSettingsStore _cloud;
    private readonly Func<(BridgeAccountContext? Context, long Generation)> _owner;
    private readonly Func<IHangarArchiveRemote?> _remote;
    private readonly HangarAutoSync _sync;
    private readonly Func<string?, ILegacyHangarFilePicker> _picker;
    private readonly object _gate = new();
    private Scan? _scan;
    private (BridgeAccountContext Owner, long Revision)? _cloudRevision;
    private (BridgeAccountContext Owner, long Generation, LegacyHangarRead File)? _legacy;

    /// <summary>
    /// <paramref name="picker"/> gives the legacy hangar file picker for the path a request names
    /// (a host with a desktop file dialog ignores it).
    /// </summary>
    internal HangarReaderDispatcher(string root, Func<(BridgeAccountContext? Context, long Generation)> owner, Func<IHangarArchiveRemote?> remote,
        Func<string?, ILegacyHangarFilePicker> picker)
    {
        _picker = picker;
        _store = new LocalHangarStore(root);
        _cloud = new HangarCloudSettingsStore(root);
        _owner = owner;
        _remote = remote;
        _sync = new HangarAutoSync(PublishAsync, revision => { if (_owner().Context is { } current) Remember(current, revision); });
    }

    /// <summary>The ships the client knows by name, and their specifications at the platform.</summary>
    internal ShipNameIndex Names { get; init; } = ShipNameIndex.Parse(null, null);
    internal FenlariaShipSpecificationReader? Ships { get; init; }

    public event Action<BridgeEnvelope>? EventReady
    {
        add { }
        remove { }
    }

    /// <summary>
    /// One page of the snapshot's ships (or former ships) from offset, in the archive's projection,
    /// so image and crop fields stay local. An offset at or past the end gives an empty page.
    /// </summary>
    internal static BridgeDispatchBatch InventoryView(
        BridgeEnvelope request,
        LocalHangarSnapshot hangar,
        int offset,
        bool former)
    {
        var document = HangarArchive.FromSnapshot(hangar);
        var ships = former ? document.FormerShips ?? [] : document.Ships;
        return new(
            BridgeEnvelope.Response(request, new
            {
                schemaVersion = 1,
                inventoryRevision = hangar.Revision,
                offset,
                total = ships.Count,
                ships = ships.Skip(offset).Take(PageSize).ToArray(),
            }),
            []);
    }

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        var (owner, generation) = _owner();
        bool Current() => _owner() == (owner, generation);
        try
        {
            var payload = request.Payload;
            if (request.MessageType != "request" || request.AccountContext is not null || payload.ValueKind != JsonValueKind.Object
                || payload.GetProperty("schemaVersion").GetInt32() != 1)
                return Error(request, "hangar.invalid_request");
            if (owner is null || request.SessionGeneration != generation) return Error(request, "hangar.account_changed");
            object result;
            switch (request.Name)
            {
                case "hangar.read":
                    var offset = payload.TryGetProperty("offset", out var offsetValue) ? offsetValue.GetInt32() : 0;
                    if (offset is < 0 or > 20000) return Error(request, "hangar.invalid_request");
                    return InventoryView(request, _store.Read(owner), offset, payload.TryGetProperty("former", out var former) && former.GetBoolean());
                case "hangar.scan":
                    result = Observe(owner, generation, payload, Current);
                    break;
                case "hangar.cloud.update":
                    bool? Flag(string name) => payload.TryGetProperty(name, out var value) ? value.GetBoolean() : null;
                    var (enabled, noticeShown) = (Flag("enabled"), Flag("noticeShown"));
                    _cloud.Update(owner, settings => new(enabled ?? settings.Enabled, noticeShown ?? settings.NoticeShown));
                    var saved = _cloud.Read(owner);
                    if (saved.Enabled && _store.Read(owner).Revision is > 0 and var revision) _ = _sync.Queue(owner, generation, revision);
                    result = new { schemaVersion = 1, saved.Enabled, saved.NoticeShown };
                    break;
                case "hangar.legacy.read":
                    var path = payload.TryGetProperty("path", out var pathValue) ? pathValue.GetString() : null;
                    var picked = await _picker(path).PickAsync(CultureInfo.CurrentUICulture.Name, cancellationToken).ConfigureAwait(false);
                    var file = LegacyHangarFile.Read(picked, owner);
                    lock (_gate) _legacy = file.Snapshot is { } read ? (owner, generation, read) : null;
                    result = new
                    {
                        schemaVersion = 1,
                        file.State,
                        file.Snapshot?.Sha256,
                        rows = file.Snapshot?.Rows.Select(static row => new
                        {
                            row.Line, row.Ship?.InstanceId, row.Ship?.Fields.Code, row.Ship?.Fields.DisplayName, row.Issue,
                        }),
                    };
                    break;
                case "hangar.legacy.import":
                    result = ImportLegacy(owner, generation, payload.GetProperty("expectedRevision").GetInt64(),
                        payload.GetProperty("sha256").GetString(), Current);
                    break;
                case "hangar.ship.read":
                    result = await ShipAsync(payload.GetProperty("model").GetString(),
                        payload.TryGetProperty("refresh", out var refresh) && refresh.GetBoolean(), cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    result = await CloudAsync(request.Name, owner, generation, payload, Current, cancellationToken).ConfigureAwait(false);
                    break;
            }
            if (!Current()) return Error(request, "hangar.account_changed");
            return new(BridgeEnvelope.Response(request, result), []);
        }
        catch (LocalHangarStoreException exception) { return Error(request, exception.Code); }
        catch (AccountBridgeHostException exception) { return Error(request, exception.Code); }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Error(request, "hangar.invalid_request");
        }
    }

    /// <summary>
    /// The account copy: read (with the setting), restored over the local hangar of
    /// expectedRevision, or deleted. A copy the platform cannot give answers
    /// hangar.archive_unavailable; restoring when there is none, hangar.archive_missing.
    /// </summary>
    private async Task<object> CloudAsync(string name, BridgeAccountContext owner, long generation, JsonElement payload, Func<bool> current,
        CancellationToken token)
    {
        if (_remote() is not { } remote || !remote.Supports(owner, generation)) throw new LocalHangarStoreException("hangar.account_changed", "Account changed.");
        if (name == "hangar.cloud.delete")
        {
            var deleted = await remote.DeleteArchiveAsync(owner, generation, token).ConfigureAwait(false);
            if (deleted.Outcome != HangarArchiveOutcome.Ok) throw Unavailable(deleted.Outcome);
            Remember(owner, deleted.Revision);
            return new { schemaVersion = 1, cloudRevision = deleted.Revision };
        }
        var expected = name == "hangar.cloud.restore" ? payload.GetProperty("expectedRevision").GetInt64() : 0;
        var read = await remote.ReadArchiveAsync(owner, generation, token).ConfigureAwait(false);
        if (read.Outcome != HangarArchiveOutcome.Ok) throw Unavailable(read.Outcome);
        Remember(owner, read.Revision);
        if (name == "hangar.cloud.read")
        {
            var settings = _cloud.Read(owner);
            return new { schemaVersion = 1, settings.Enabled, settings.NoticeShown, exists = read.Exists, cloudRevision = read.Revision };
        }
        if (!read.Exists || read.Archive is not { } archive) throw new LocalHangarStoreException("hangar.archive_missing", "No account copy.");
        var document = HangarArchive.Parse(archive);
        var restored = _store.Save(owner, expected, document.Partial, [.. document.Ships.Select(HangarArchive.ToLocal)],
            document.FormerShips?.Select(HangarArchive.ToLocal).ToArray(), current);
        return new { schemaVersion = 1, inventoryRevision = restored.Revision, cloudRevision = read.Revision, total = restored.Ships.Count };
    }

    private static LocalHangarStoreException Unavailable(HangarArchiveOutcome outcome) => outcome == HangarArchiveOutcome.Conflict
        ? new("hangar.revision_conflict", "Account copy changed.")
        : new("hangar.archive_unavailable", "The account hangar copy is unavailable.");

    /// <summary>
    /// One observed page of the RSI hangar: page (1-based) of pageCount with its pledges
    /// ({pledgeKey, acquired, ships: [{title, liner}]}). Pages come in order; after the last one
    /// the first page is checked again, and only when it is unchanged is the scan saved as the next
    /// revision of the local hangar and published. A page out of order or unreadable ends the
    /// scan as invalid; a changed page count, a pledge seen twice or a changed first page ends it
    /// as needing review; either way the front end starts again.
    /// </summary>
    private object Observe(BridgeAccountContext owner, long generation, JsonElement payload, Func<bool> current)
    {
        var page = payload.GetProperty("page").GetInt32();
        var count = payload.GetProperty("pageCount").GetInt32();
        var expected = payload.GetProperty("expectedRevision").GetInt64();
        if (_store.Read(owner).Revision != expected) throw new LocalHangarStoreException("hangar.revision_conflict", "Inventory changed.");
        var raw = payload.GetProperty("pledges").GetRawText();
        Pledge[] pledges;
        try { pledges = Pledges(payload.GetProperty("pledges")); }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or InvalidDataException)
        {
            lock (_gate) _scan = null;
            return Step(HangarScanState.Invalid, HangarScanIssue.InvalidObservation, HangarNavigationAction.Start);
        }
        lock (_gate)
        {
            var scan = _scan is { } known && known.Owner == owner && known.Generation == generation && known.ExpectedRevision == expected ? known : null;
            _scan = null;
            if (scan is { State: HangarScanState.VerifyingFirstPage } && page == 1)
            {
                if (raw != scan.FirstPage) return Step(HangarScanState.NeedsReview, HangarScanIssue.PageChanged, HangarNavigationAction.Start);
                var (ships, formerShips) = Merge(_store.Read(owner), scan.Pledges);
                var saved = _store.Save(owner, expected, false, ships, formerShips, current);
                if (_cloud.Read(owner).Enabled) _ = _sync.Queue(owner, generation, saved.Revision);
                return new { schemaVersion = 1, state = "complete", issue = "none", next = (string?)null, inventoryRevision = saved.Revision, total = ships.Length };
            }
            if (page == 1 && count >= 1) scan = new(owner, generation, expected, count, raw);
            else if (scan is not { State: HangarScanState.Collecting } || page != scan.Pages + 1)
                return Step(HangarScanState.Invalid, HangarScanIssue.InvalidObservation, HangarNavigationAction.Start);
            else if (count != scan.PageCount) return Step(HangarScanState.NeedsReview, HangarScanIssue.PaginationChanged, HangarNavigationAction.Start);
            var keys = scan.Pledges.Concat(pledges).Select(static pledge => pledge.Key).ToArray();
            if (keys.Distinct(StringComparer.Ordinal).Count() != keys.Length)
                return Step(HangarScanState.NeedsReview, HangarScanIssue.DuplicatePledge, HangarNavigationAction.Start);
            scan.Pledges.AddRange(pledges);
            scan.Pages = page;
            if (page == count) scan.State = HangarScanState.VerifyingFirstPage;
            _scan = scan;
            return page < count
                ? Step(HangarScanState.Collecting, HangarScanIssue.None, HangarNavigationAction.NextPage)
                : Step(HangarScanState.VerifyingFirstPage, HangarScanIssue.None, HangarNavigationAction.RecheckFirstPage);
        }
    }

    /// <summary>
    /// Adds the ships of the legacy hangar file read last (by its sha256, else
    /// hangar.legacy_expired) that the local hangar does not hold yet, each as id
    /// legacy/&lt;instance id&gt; with its code as title and its display name as the player's name.
    /// </summary>
    private object ImportLegacy(BridgeAccountContext owner, long generation, long expected, string? sha256, Func<bool> current)
    {
        LegacyHangarRead file;
        lock (_gate)
        {
            if (_legacy is not { } legacy || legacy.Owner != owner || legacy.Generation != generation || legacy.File.Sha256 != sha256)
                throw new LocalHangarStoreException("hangar.legacy_expired", "Legacy hangar file expired.");
            file = legacy.File;
        }
        var old = _store.Read(owner);
        var known = old.Ships.Select(static ship => ship.Id).ToHashSet(StringComparer.Ordinal);
        LocalHangarShip[] added =
        [
            .. file.Source.Ships.Where(ship => !known.Contains("legacy/" + ship.InstanceId)).Select(static ship => new LocalHangarShip(
                "legacy/" + ship.InstanceId, "legacy", ship.Fields.Code, "", "", ship.Fields.ImportedAt.ToUniversalTime(), null, null, null, false,
                ship.Fields.DisplayName.Length == 0 || ship.Fields.DisplayName == ship.Fields.Code ? null : ship.Fields.DisplayName, null)),
        ];
        var saved = _store.Save(owner, expected, old.Partial, [.. old.Ships, .. added], old.FormerShips, current);
        if (_cloud.Read(owner).Enabled) _ = _sync.Queue(owner, generation, saved.Revision);
        return new { schemaVersion = 1, inventoryRevision = saved.Revision, added = added.Length };
    }

    /// <summary>
    /// A ship by its model (a hangar title, an English name or a runtime id): its names as the
    /// client shows them and its specifications at the platform (refreshed when asked).
    /// Specifications the platform cannot give answer hangar.specifications_unavailable.
    /// </summary>
    private async Task<object> ShipAsync(string? model, bool refresh, CancellationToken token)
    {
        if (model?.Trim() is not { Length: > 0 and <= 240 } name || Ships is null) throw new InvalidOperationException();
        var known = Names.Find(name);
        var names = HangarShipNames.Lookup(known?.RuntimeId ?? name);
        ShipSpecifications specifications;
        try { specifications = await Ships.ReadAsync(name, refresh, token).ConfigureAwait(false); }
        catch (HttpRequestException exception)
        {
            throw new LocalHangarStoreException("hangar.specifications_unavailable", "Ship specifications are unavailable.", exception);
        }
        return new
        {
            schemaVersion = 1,
            model = name,
            runtimeId = known?.RuntimeId,
            englishName = names.EnglishName ?? known?.EnglishName,
            chineseName = names.ChineseName,
            traditionalChineseName = names.TraditionalChineseName,
            specifications,
        };
    }

    private static object Step(HangarScanState state, HangarScanIssue issue, HangarNavigationAction next) => new
    {
        schemaVersion = 1,
        state = JsonNamingPolicy.CamelCase.ConvertName(state.ToString()),
        issue = JsonNamingPolicy.CamelCase.ConvertName(issue.ToString()),
        next = JsonNamingPolicy.CamelCase.ConvertName(next.ToString()),
    };

    /// <summary>
    /// A pledge key up to 128 characters and ship titles up to 240; anything else is unreadable.
    /// </summary>
    private static Pledge[] Pledges(JsonElement pledges) =>
    [
        .. pledges.EnumerateArray().Select(static pledge => new Pledge(
            Text(pledge.GetProperty("pledgeKey"), 128),
            pledge.TryGetProperty("acquired", out var acquired) ? acquired.GetString() ?? "" : "",
            [.. pledge.GetProperty("ships").EnumerateArray().Select(static ship => (Text(ship.GetProperty("title"), 240),
                ship.TryGetProperty("liner", out var liner) ? liner.GetString() ?? "" : ""))])),
    ];

    private static string Text(JsonElement value, int maximum) =>
        value.GetString()?.Trim() is { Length: > 0 } text && text.Length <= maximum ? text : throw new InvalidDataException();

    /// <summary>
    /// The scanned ships, each the pledge key and its place in the pledge: a ship already known by
    /// that id and title keeps what the player gave it (image, name, notes, favourite) and when it
    /// was added; the ships no longer there become former ships.
    /// </summary>
    private static (LocalHangarShip[] Ships, LocalHangarShip[] Former) Merge(LocalHangarSnapshot old, IEnumerable<Pledge> pledges)
    {
        var now = DateTimeOffset.UtcNow;
        var known = old.Ships.Concat(old.FormerShips ?? []).GroupBy(static ship => ship.Id).ToDictionary(static group => group.Key, static group => group.First());
        LocalHangarShip[] ships =
        [
            .. pledges.SelectMany(pledge => pledge.Ships.Select((ship, index) =>
                known.TryGetValue(pledge.Key + "/" + (index + 1), out var same) && same.Title == ship.Title
                    ? same with { Liner = ship.Liner, AcquiredText = pledge.Acquired, RemovedAt = null }
                    : new LocalHangarShip(pledge.Key + "/" + (index + 1), pledge.Key, ship.Title, ship.Liner, pledge.Acquired, now,
                        null, null, null, false, null, null))),
        ];
        var kept = ships.Select(static ship => ship.Id).ToHashSet(StringComparer.Ordinal);
        return (ships, [.. old.Ships.Where(ship => !kept.Contains(ship.Id)).Select(ship => ship with { RemovedAt = now })
            .Concat((old.FormerShips ?? []).Where(ship => !kept.Contains(ship.Id)))]);
    }

    /// <summary>
    /// Publishes revision of owner's local hangar as the account copy, over the copy's revision
    /// this host last saw (read first when it has seen none). Returns the outcome and the copy's
    /// revision, -1 when it is not known.
    /// </summary>
    private async Task<(HangarPublicationOutcome Outcome, long CloudRevision)> PublishAsync(BridgeAccountContext owner, long generation,
        long revision, CancellationToken token)
    {
        var known = Known(owner);
        if (_remote() is not { } remote || !remote.Supports(owner, generation) || !_cloud.Read(owner).Enabled)
            return (HangarPublicationOutcome.Retryable, known);
        var snapshot = _store.Read(owner);
        if (snapshot.Revision != revision) return (HangarPublicationOutcome.Retryable, known);
        if (known < 0)
        {
            var read = await remote.ReadArchiveAsync(owner, generation, token).ConfigureAwait(false);
            if (read.Outcome != HangarArchiveOutcome.Ok) return (HangarPublicationOutcome.Retryable, known);
            known = read.Revision;
        }
        var written = await remote.WriteArchiveAsync(owner, generation, known,
            HangarArchive.Serialize(HangarArchive.FromSnapshot(snapshot)), token).ConfigureAwait(false);
        return written.Outcome switch
        {
            HangarArchiveOutcome.Ok => (HangarPublicationOutcome.Complete, written.Revision),
            HangarArchiveOutcome.RateLimited => (HangarPublicationOutcome.Retryable, known),
            _ => (HangarPublicationOutcome.Rejected, known),
        };
    }

    private long Known(BridgeAccountContext owner)
    {
        lock (_gate) return _cloudRevision is { } known && known.Owner == owner ? known.Revision : -1;
    }

    private void Remember(BridgeAccountContext owner, long revision)
    {
        lock (_gate) _cloudRevision = (owner, revision);
    }

    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Hangar request failed.")), []);

    public void Dispose() => _sync.Dispose();

    private sealed record Pledge(string Key, string Acquired, (string Title, string Liner)[] Ships);

    private sealed class Scan(BridgeAccountContext owner, long generation, long expectedRevision, int pageCount, string firstPage)
    {
        internal BridgeAccountContext Owner { get; } = owner;
        internal long Generation { get; } = generation;
        internal long ExpectedRevision { get; } = expectedRevision;
        internal int PageCount { get; } = pageCount;
        internal string FirstPage { get; } = firstPage;
        internal List<Pledge> Pledges { get; } = [];
        internal int Pages { get; set; }
        internal HangarScanState State { get; set; } = HangarScanState.Collecting;
    }
}
