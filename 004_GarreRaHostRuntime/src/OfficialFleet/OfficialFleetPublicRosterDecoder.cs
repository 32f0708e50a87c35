/*
 * Turns one JSON roster reply into a typed Response after checking it strictly against the request
 * the caller made. Decode first normalizes that request through ValidateQuery, then DecodeCore
 * checks the envelope, the echoed query, the snapshot and each member row. The per-row checks rest
 * on the snapshot's counts and pagesRead. Every failed check goes through Require, which throws;
 * Decode catches that exception and a set of parser exceptions and returns an Invalid response
 * with no reason. No state is kept between calls, so the helpers can run on any thread.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.OfficialFleet;

/// <summary>
/// Decodes public enabled RSI roster data.
/// SourceEntryRef = page RSI reported; opaque and page-specific.
/// Includes only positions that RSI reported.
/// Other organization members are not included.
/// </summary>
internal static class OfficialFleetPublicRosterDecoder {
    internal enum ReadState { Available, Unavailable, Invalid }
    internal enum Freshness { Fresh, Stale }
    internal enum Visibility { Visible, Redacted, Hidden }

    /// <summary>
    /// Only these reason strings are accepted when the reply's state is "unavailable"; any other
    /// reason, or no reason, makes the whole reply invalid.
    /// </summary>
    private static readonly string[] UnavailableReasons = [
        "disabled",
        "queryBusy",
        "configurationUnavailable",
        "cacheUnavailable",
        "queryBudgetExceeded",
        "expired",
        "conflict",
        "corrupt",
    ];
    /// <summary>
    /// This is 2^53 − 1, the upper bound for the reportedTotalStart and reportedTotalEnd counters.
    /// </summary>
    private const long MaximumSafeInteger = 9_007_199_254_740_991;
    /// <summary>
    /// These two bounds limit the Unix seconds an Instant may yield. The lower bound is inclusive
    /// and the upper bound is exclusive; for the millisecond form they are scaled by 1000.
    /// </summary>
    private const long MinimumEpochSecond = -62_167_219_200;
    private const long MaximumEpochSecondExclusive = 253_402_300_800;

    /// <summary>
    /// Caller-side query before it is bound to an organization sid. ValidateQuery checks it and
    /// returns a copy whose Search has its leading and trailing spaces trimmed.
    /// </summary>
    internal sealed record Query(
        string SourceRef,
        string? Search,
        int PageNumber,
        int PageSize,
        Pin? SnapshotPin = null);

    internal sealed record Response(
        ReadState State,
        Page? Page,
        string? Reason)
    {
        /// <summary>
        /// Maps the read state to a fixed error code: null for Available, otherwise one code per
        /// failure kind.
        /// </summary>
        internal string? StableErrorCode => State switch
        {
            ReadState.Unavailable => "official_fleet.read_unavailable",
            ReadState.Invalid => "official_fleet.data_invalid",
            _ => null,
        };
    }

    internal sealed record Pin(string Generation, string Revision);

    /// <summary>
    /// Nanosecond holds 0..999,999,999 within UnixSeconds. QuantumNanoseconds records the source
    /// precision: 1 for ISO text and 1,000,000 for numeric milliseconds.
    /// </summary>
    internal readonly record struct SourceInstant(
        long UnixSeconds,
        int Nanosecond,
        int QuantumNanoseconds = 1) : IComparable<SourceInstant>
    {
        /// <summary>
        /// Orders by seconds and then by nanosecond. QuantumNanoseconds is ignored, so two instants
        /// from different precisions can compare equal.
        /// </summary>
        public int CompareTo(SourceInstant other)
            => UnixSeconds == other.UnixSeconds
                ? Nanosecond.CompareTo(other.Nanosecond)
                : UnixSeconds.CompareTo(other.UnixSeconds);
    }

    internal sealed record Counts(int Total, int Visible, int Redacted, int Hidden);

    /// <summary>
    /// Only snapshots with a stable reported total are ever built: start equals end equals
    /// Counts.Total, countRelation is "equal" and the traversal is complete. So in practice those
    /// five fields always carry the same values.
    /// </summary>
    internal sealed record Snapshot(
        string Sid,
        Pin Pin,
        Freshness Freshness,
        SourceInstant StartedAtUtc,
        SourceInstant CompletedAtUtc,
        SourceInstant FirstSourceObservedAtUtc,
        SourceInstant LastSourceObservedAtUtc,
        int PagesRead,
        Counts Counts,
        long ReportedTotalStart,
        long ReportedTotalEnd,
        bool ReportedTotalStable,
        string CountRelation,
        bool TraversalComplete);

    internal sealed record Row(
        int SourceOrder,
        string SourceEntryRef,
        int SourceOrdinalInPage,
        Visibility Visibility,
        bool HasMainClass,
        string? Handle,
        string? PublicDisplayName,
        string? RankName,
        IReadOnlyList<string>? RoleLabels)
    {
        /// <summary>
        /// Always null. ReadRow also rejects any non-null rankValue in the reply.
        /// </summary>
        internal int? RankValue => null;
    }

    internal sealed record Page(
        Request Query,
        Snapshot Snapshot,
        IReadOnlyList<Row> Members,
        int TotalCount,
        int TotalPages);

    /// <summary>
    /// A query bound to a sid. After Normalize, Search is non-null and trimmed, and that trimmed
    /// text is what the echo must match.
    /// </summary>
    internal sealed record Request(
        string SourceRef,
        string Sid,
        string? Search,
        int PageNumber,
        int PageSize,
        Pin? SnapshotPin = null);

    /// <summary>
    /// Turns both a bad expected request and a bad reply into Invalid. Exceptions outside the
    /// listed types still propagate to the caller.
    /// </summary>
    internal static Response Decode(JsonElement data, Request expected) {
        try {
            return DecodeCore(data, Normalize(expected));
        } catch (AccountBridgeHostException error)
            when (error.Code == "official_fleet.data_invalid") {
            return Invalid();
        } catch (Exception error) when (
            error is JsonException or
                InvalidOperationException or
                KeyNotFoundException or
                FormatException or
                OverflowException or
                ArgumentException) {
            return Invalid();
        }
    }

    /// <summary>
    /// The order of checks matters. The "invalid" state is handled before the echo is read, because
    /// that state needs query to be null. The echo is checked before "unavailable", so even failure
    /// replies must match the request.
    /// </summary>
    private static Response DecodeCore(
        JsonElement data,
        Request expected) {
        // Shape also makes sure data is an object. The optional page fields may be absent or null,
        // depending on the state.
        Shape(
            data,
            ["schemaVersion", "state", "coverage", "order"],
            ["query", "reason", "snapshot", "members", "totalCount",
             "totalPages"]);
        Require(Integer(data.GetProperty("schemaVersion"), 1, 1) == 1 &&
            Text(data.GetProperty("coverage"), 64) == "publicRsiRosterSnapshot" &&
            Text(data.GetProperty("order"), 16) == "source");
        var state = Text(data.GetProperty("state"), 32);
        if (state == "invalid") {
            Require(NullableText(
                        data, "reason", 64) == "invalidQuery" &&
                Null(data, "query"));
            RequireNoPage(data);
            return new Response(
                ReadState.Invalid, null, "invalidQuery");
        }
        ReadEcho(data.GetProperty("query"), expected);
        if (state == "unavailable") {
            var reason = NullableText(data, "reason", 64);
            Require(
                reason is not null &&
                Array.IndexOf(UnavailableReasons, reason) >= 0);
            RequireNoPage(data);
            return new Response(
                ReadState.Unavailable, null, reason);
        }
        Require(state == "available" && Null(data, "reason"));
        var snapshot = ReadSnapshot(
            data.GetProperty("snapshot"), expected);
        var totalCount = Integer(
            data.GetProperty("totalCount"), 0, 100000);
        var totalPages = Integer(
            data.GetProperty("totalPages"), 0, 4000);
        // An empty trimmed search means a plain page of the whole roster; any other text switches
        // to the rules for search results.
        var search = expected.Search!.Length != 0;
        // totalPages must equal the ceiling of totalCount / PageSize. For example, 101 rows at a
        // PageSize of 50 gives (101 + 49) / 50 = 3, and 0 rows gives 0 pages. Search results only
        // need to fit within the visible count; a plain page must report the snapshot's full
        // total.
        Require(
            totalPages == (totalCount + expected.PageSize - 1) /
                expected.PageSize &&
            (search
                ? totalCount <= snapshot.Counts.Visible
                : totalCount == snapshot.Counts.Total));
        var members = data.GetProperty("members");
        Require(members.ValueKind == JsonValueKind.Array);
        var start = (
            expected.PageNumber - 1) * expected.PageSize;
        // Only the last page may be short, and pages past the end are empty. With totalCount 101
        // and PageSize 50: page 3 has start 100 and expects min(50, 1) = 1 member, while page 4
        // has start 150 and expects 0.
        var expectedCount = Math.Min(
            expected.PageSize,
            Math.Max(0, totalCount - start));
        Require(members.GetArrayLength() == expectedCount);
        var rows = new List<Row>(expectedCount);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var handles = new HashSet<string>(StringComparer.Ordinal);
        // These start below any real value. previousPage is 0 and every source page is at least 1,
        // so the first row never takes part in the same-page gap check.
        var previousOrder = -1;
        var previousPage = 0;
        var previousOrdinal = -1;
        var visible = 0;
        var hidden = 0;
        var redacted = 0;
        foreach (var value in members.EnumerateArray()) {
            var row = ReadRow(
                value, snapshot, out var sourcePage);
            // SourceEntryRefs must be unique, SourceOrder must rise strictly, and source pages
            // must never go backwards. In search mode only visible rows may appear.
            Require(
                ids.Add(row.SourceEntryRef) &&
                row.SourceOrder > previousOrder &&
                sourcePage >= previousPage &&
                (!search || row.Visibility == Visibility.Visible));
            // Without a search the rows must be exactly start, start + 1, and so on. With a
            // search, gaps are allowed because non-matching members are skipped.
            if (!search)
                Require(row.SourceOrder == start + rows.Count);
            // Within one source page, the jump in SourceOrder must equal the jump in ordinal. For
            // example, rows with ordinals 3 then 7 need SourceOrder to rise by exactly 4.
            if (sourcePage == previousPage)
                Require(
                    row.SourceOrder - previousOrder ==
                    row.SourceOrdinalInPage - previousOrdinal);
            // Handles must be unique within the page under ordinal comparison. A visible row
            // always has a handle, because ReadRow enforces it.
            if (row.Visibility == Visibility.Visible) {
                Require(handles.Add(row.Handle!));
                visible++;
            }
            else if (row.Visibility == Visibility.Hidden) {
                hidden++;
            }
            else {
                redacted++;
            }
            previousOrder = row.SourceOrder;
            previousPage = sourcePage;
            previousOrdinal = row.SourceOrdinalInPage;
            rows.Add(row);
        }
        // The rows of a single page can never exceed the snapshot's count for their visibility
        // class.
        Require(
            visible <= snapshot.Counts.Visible &&
            hidden <= snapshot.Counts.Hidden &&
            redacted <= snapshot.Counts.Redacted);
        return new Response(
            ReadState.Available,
            new Page(
                expected,
                snapshot,
                rows.AsReadOnly(),
                totalCount,
                totalPages),
            null);
    }

    /// <summary>
    /// A null request or a sid that is not 2..32 characters of uppercase A–Z, digits or hyphens
    /// throws here, so Decode returns Invalid.
    /// </summary>
    private static Request Normalize(Request expected) {
        if (expected is null)
            throw OfficialFleetReadModel.Invalid();
        Require(Match(expected.Sid, @"\A[A-Z0-9-]{2,32}\z"));
        var query = ValidateQuery(new Query(
            expected.SourceRef,
            expected.Search,
            expected.PageNumber,
            expected.PageSize,
            expected.SnapshotPin));
        return expected with { Search = query.Search };
    }

    internal static Query ValidateQuery(Query query) {
        if (query is null)
            throw OfficialFleetReadModel.Invalid();
        // Index 14 skips the "officialFleet:" prefix. The regex allows up to 19 digits, and
        // TryParse then rejects values above long.MaxValue. PageSize must be exactly 25, 50 or
        // 100.
        Require(Match(query.SourceRef, @"\AofficialFleet:[1-9][0-9]{0,18}\z") &&
            long.TryParse(
                query.SourceRef[14..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out _) &&
            query.Search is not null &&
            query.Search.Length <= 128 &&
            !SourceControl(query.Search) &&
            query.PageNumber is >= 1 and <= 4000 &&
            query.PageSize is 25 or 50 or 100);
        // A pin must be lowercase hex: 32 characters for the generation and 64 for the revision.
        if (query.SnapshotPin is not null)
            Require(
                Hex(query.SnapshotPin.Generation, 32) &&
                Hex(query.SnapshotPin.Revision, 64));
        // Only spaces are trimmed. Other control characters were already rejected above.
        return query with { Search = query.Search!.Trim(' ') };
    }

    /// <summary>
    /// Binds a caller query to a sid and runs the same normalization that Decode applies, so the
    /// Request it returns has a trimmed Search.
    /// </summary>
    internal static Request Bind(Query query, string sid)
        => Normalize(new Request(
            query.SourceRef,
            sid,
            query.Search,
            query.PageNumber,
            query.PageSize,
            query.SnapshotPin));

    /// <summary>
    /// The echo must repeat the bound request exactly. Generation and revision must both be present
    /// or both absent. They must equal the pin when one was requested, and must be absent
    /// otherwise.
    /// </summary>
    private static void ReadEcho(JsonElement echo, Request expected) {
        Shape(echo,
            ["sid", "query", "page", "pageSize"],
            ["generation", "revision"]);
        var generation = NullableText(echo, "generation", 32);
        var revision = NullableText(echo, "revision", 64);
        // The echoed query goes through SearchText, not Text, so an empty search string is
        // accepted here.
        Require(
            Text(echo.GetProperty("sid"), 32) == expected.Sid &&
            SearchText(echo.GetProperty("query")) == expected.Search &&
            Integer(echo.GetProperty("page"), 1, 4000) ==
                expected.PageNumber &&
            Integer(echo.GetProperty("pageSize"), 25, 100) ==
                expected.PageSize &&
            (generation is null) == (revision is null));
        if (expected.SnapshotPin is not null) {
            Require(
                generation == expected.SnapshotPin.Generation &&
                revision == expected.SnapshotPin.Revision);
        }
        else {
            Require(generation is null && revision is null);
        }
    }

    private static Snapshot ReadSnapshot(
        JsonElement value,
        Request expected) {
        Shape(value, [
            "sid", "generation", "revision", "freshness",
            "startedAtUtc", "completedAtUtc",
            "firstSourceObservedAtUtc", "lastSourceObservedAtUtc",
            "pagesRead", "counts", "reportedTotalStart",
            "reportedTotalEnd", "reportedTotalStable",
            "countRelation", "traversalComplete"]);
        var sid = Text(value.GetProperty("sid"), 32);
        var generation = Text(value.GetProperty("generation"), 32);
        var revision = Text(value.GetProperty("revision"), 64);
        var freshness = Text(value.GetProperty("freshness"), 16);
        // The snapshot always carries a well-formed pin, even when the request had none. When a
        // pin was requested, the record comparison below checks both parts.
        Require(sid == expected.Sid &&
            Hex(generation, 32) && Hex(revision, 64));
        var pin = new Pin(generation, revision);
        if (expected.SnapshotPin is not null)
            Require(pin == expected.SnapshotPin);
        Require(freshness is "fresh" or "stale");
        var started = Instant(value.GetProperty("startedAtUtc"));
        var completed = Instant(value.GetProperty("completedAtUtc"));
        var first = Instant(value.GetProperty("firstSourceObservedAtUtc"));
        var last = Instant(value.GetProperty("lastSourceObservedAtUtc"));
        // The duration is computed in decimal so that second differences near the epoch bounds,
        // multiplied by 10^9, cannot overflow a long.
        var durationNanoseconds = ((decimal)completed.UnixSeconds -
                (decimal)started.UnixSeconds) *
                1_000_000_000m +
            completed.Nanosecond -
            (decimal)started.Nanosecond;
        // Each end is widened by its quantum minus 1 ns. Completed may precede started only within
        // completed's precision, and the span must stay under 4 hours (14,400,000,000,000 ns). For
        // example, started at t + 500 ns from ISO text and completed at t in milliseconds gives
        // −500 + 999,999 ≥ 0, so the check passes.
        Require(
            durationNanoseconds + completed.QuantumNanoseconds - 1m >=
            0m &&
            durationNanoseconds -
                (decimal)(started.QuantumNanoseconds - 1) <
            4m * 3_600_000_000_000m);
        var page = Integer(
            value.GetProperty("pagesRead"), 1, 100000);
        var counts = value.GetProperty("counts");
        Shape(
            counts,
            ["total", "visible", "redacted", "hidden"]);
        var countValues = new Counts(
            Integer(counts.GetProperty("total"), 0, 100000),
            Integer(counts.GetProperty("visible"), 0, 100000),
            Integer(counts.GetProperty("redacted"), 0, 100000),
            Integer(counts.GetProperty("hidden"), 0, 100000));
        var start = Long(
            value.GetProperty("reportedTotalStart"),
            0,
            MaximumSafeInteger);
        var end = Long(
            value.GetProperty("reportedTotalEnd"),
            0,
            MaximumSafeInteger);
        var stable = Boolean(value.GetProperty("reportedTotalStable"));
        var traversalComplete = Boolean(
            value.GetProperty("traversalComplete"));
        var relation = Text(
            value.GetProperty("countRelation"), 32);
        // The three visibility counts must add up to the total. The bounds treat pagesRead − 1
        // pages as holding rows, each with between 1 and 32 rows. For example, pagesRead 4 allows
        // a total of 3..96, and pagesRead 1 forces a total of 0.
        Require(
            countValues.Visible + countValues.Redacted +
                countValues.Hidden == countValues.Total &&
            countValues.Total >= page - 1 &&
            countValues.Total <= 32L * (page - 1) &&
            stable &&
            start == end &&
            end == countValues.Total &&
            relation == "equal" &&
            traversalComplete);
        return new Snapshot(
            sid,
            pin,
            freshness == "fresh"
                ? Freshness.Fresh
                : Freshness.Stale,
            started,
            completed,
            first,
            last,
            page,
            countValues,
            start,
            end,
            stable,
            relation,
            traversalComplete);
    }

    /// <summary>
    /// Reads one member and returns its source page through the out parameter. DecodeCore uses that
    /// page for ordering checks that the Row itself does not record.
    /// </summary>
    private static Row ReadRow(
        JsonElement value,
        Snapshot snapshot,
        out int sourcePage) {
        Shape(value, [
            "sourceOrder", "sourceEntryRef", "sourceOrdinalInPage",
            "visibility", "hasMainClass"],
            ["handle", "publicDisplayName", "rankName", "rankValue",
             "roleLabels"]);
        var order = Integer(value.GetProperty("sourceOrder"), 0, 99999);
        var ordinal = Integer(
            value.GetProperty("sourceOrdinalInPage"), 0, 31);
        var sourceRef = Text(value.GetProperty("sourceEntryRef"), 64);
        var visibility = Text(
            value.GetProperty("visibility"), 16);
        // The ref must look like page:N:row:M, with N from 1 to 6 digits without a leading zero
        // and M from 0 to 31. M must equal sourceOrdinalInPage.
        var reference = Regex.Match(
            sourceRef,
            @"\Apage:([1-9][0-9]{0,5}):row:([0-9]|[12][0-9]|3[01])\z",
            RegexOptions.CultureInvariant);
        Require(reference.Success &&
            int.Parse(
                reference.Groups[2].Value,
                CultureInfo.InvariantCulture) == ordinal);
        sourcePage = int.Parse(
            reference.Groups[1].Value,
            CultureInfo.InvariantCulture);
        // Each earlier source page held between 1 and 32 rows, which bounds the order. For
        // example, page 3, ordinal 5 allows orders 7..69. The page must also be below pagesRead,
        // and the order below the total.
        Require(
            order < snapshot.Counts.Total &&
            sourcePage < snapshot.PagesRead &&
            order >= sourcePage - 1 + ordinal &&
            order <= (long)32 * (sourcePage - 1) + ordinal &&
            visibility is "visible" or "redacted" or "hidden" &&
            Null(value, "rankValue"));
        var hasMainClass = Boolean(
            value.GetProperty("hasMainClass"));
        var handle = NullableText(value, "handle", 256);
        var display = NullableText(
            value, "publicDisplayName", 256);
        var rank = NullableText(value, "rankName", 256);
        IReadOnlyList<string>? roles = null;
        // An absent or null roleLabels leaves roles null. A present value must be an array of
        // 1..16 strings, each at most 256 characters.
        if (!Null(value, "roleLabels")) {
            var labels = value.GetProperty("roleLabels");
            Require(labels.ValueKind == JsonValueKind.Array &&
                labels.GetArrayLength() is >= 1 and <= 16);
            var values = new List<string>();
            foreach (var label in labels.EnumerateArray()) {
                Require(label.ValueKind == JsonValueKind.String &&
                    label.GetString()!.Length <= 256);
                values.Add(label.GetString()!);
            }
            roles = values.AsReadOnly();
        }
        // A visible row needs a handle. Redacted and hidden rows must carry no handle, display
        // name, rank name or role labels.
        Require(
            visibility == "visible"
                ? handle is not null
                : handle is null &&
                    display is null &&
                    rank is null &&
                    roles is null);
        return new Row(
            order,
            sourceRef,
            ordinal,
            visibility == "visible"
                ? Visibility.Visible
                : visibility == "hidden"
                    ? Visibility.Hidden
                    : Visibility.Redacted,
            hasMainClass,
            handle,
            display,
            rank,
            roles);
    }

    /// <summary>
    /// Accepts two forms. A JSON number is read as Unix milliseconds with millisecond quantum. A
    /// string is read as a UTC ISO-8601 date-time with up to 9 fraction digits and nanosecond
    /// quantum.
    /// </summary>
    private static SourceInstant Instant(JsonElement value) {
        if (value.ValueKind == JsonValueKind.Number) {
            var seconds = Math.DivRem(
                Long(
                    value,
                    MinimumEpochSecond * 1000,
                    MaximumEpochSecondExclusive * 1000 - 1),
                1000,
                out var milliseconds);
            // DivRem truncates toward zero, so negative input is floored here. For example, −1500
            // ms first gives −1 s remainder −500, then becomes −2 s plus 500 ms.
            if (milliseconds < 0) {
                seconds--;
                milliseconds += 1000;
            }
            return new SourceInstant(
                seconds,
                (int)milliseconds * 1_000_000,
                1_000_000);
        }
        // Only "Z" or "+00:00" is accepted as the offset; other offsets fail the match.
        var text = Text(value, 40);
        var iso = Regex.Match(
            text,
            @"\A([0-9]{4})-([0-9]{2})-([0-9]{2})T([0-9]{2}):([0-9]{2}):([0-9]{2})(?:\.([0-9]{1,9}))?(?:Z|\+00:00)\z",
            RegexOptions.CultureInvariant);
        Require(iso.Success);
        int Part(int index)
            => int.Parse(
                iso.Groups[index].Value,
                CultureInfo.InvariantCulture);
        var year = Part(1);
        var month = Part(2);
        var day = Part(3);
        var hour = Part(4);
        var minute = Part(5);
        var second = Part(6);
        // Applies the Gregorian leap rule. For example, 2000 is a leap year and 1900 is not, so
        // February gets 29 or 28 days.
        var leap = year % 4 == 0 && (year % 100 != 0 || year % 400 == 0);
        int[] monthDays = [31, leap ? 29 : 28, 31, 30, 31, 30, 31,
            31, 30, 31, 30, 31];
        // Invalid calendar dates such as Feb 30 are rejected. Second 60 is also rejected, so leap
        // seconds are never accepted.
        Require(month is >= 1 and <= 12 &&
            day is >= 1 && day <= monthDays[month - 1] &&
            hour is < 24 && minute is < 60 && second is < 60);
        // Counts the days from 1970-01-01 to January 1 of the year, adding one for each leap year
        // before it. For 1970 this gives 719050 + 493 − 20 + 5 − 719528 = 0.
        var days =
            365L * year + (year + 3) / 4 - (year + 99) / 100 +
            (year + 399) / 400 - 719528;
        for (var index = 0; index < month - 1; index++)
            days += monthDays[index];
        days += day - 1;
        // For example, 1970-03-01T00:00:00Z gives days = 0 + 31 + 28 + 0 = 59, so epoch =
        // 5,097,600.
        var epoch = days * 86400L + hour * 3600L + minute * 60L +
            second;
        Require(epoch >=
            MinimumEpochSecond &&
            epoch < MaximumEpochSecondExclusive);
        // The fraction is padded on the right to nanoseconds. For example, ".5" becomes
        // 500,000,000.
        var nanoseconds = iso.Groups[7].Success
            ? int.Parse(
                iso.Groups[7].Value.PadRight(9, '0'),
                CultureInfo.InvariantCulture)
            : 0;
        return new SourceInstant(epoch, nanoseconds, 1);
    }
    /// <summary>
    /// Rejects anything that is not an object, any repeated property name, any name outside the
    /// required and optional lists, and any missing required name. Optional names may be left out.
    /// </summary>
    private static void Shape(
        JsonElement value,
        string[] required,
        string[]? optional = null) {
        Require(value.ValueKind == JsonValueKind.Object);
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            Require(names.Add(property.Name) &&
                (Array.IndexOf(required, property.Name) >= 0 ||
                    optional is not null &&
                    Array.IndexOf(optional, property.Name) >= 0));
        Require(required.All(names.Contains));
    }

    /// <summary>
    /// Treats a missing property and an explicit JSON null the same way.
    /// </summary>
    private static bool Null(JsonElement value, string name)
        => !value.TryGetProperty(name, out var property) ||
            property.ValueKind == JsonValueKind.Null;

    /// <summary>
    /// Used for the invalid and unavailable states, where all four page fields must be absent or
    /// null.
    /// </summary>
    private static void RequireNoPage(JsonElement value)
        => Require(
            Null(value, "snapshot") &&
            Null(value, "members") &&
            Null(value, "totalCount") &&
            Null(value, "totalPages"));

    private static string? NullableText(
        JsonElement value, string name, int max)
        => Null(value, name)
            ? null
            : Text(value.GetProperty(name), max);

    /// <summary>
    /// Requires a non-empty string of at most max characters, with no C0 control characters or DEL.
    /// </summary>
    private static string Text(JsonElement value, int max) {
        Require(value.ValueKind == JsonValueKind.String);
        var text = value.GetString()!;
        Require(text.Length > 0 && text.Length <= max &&
            !SourceControl(text));
        return text;
    }

    /// <summary>
    /// Same as Text, except an empty string is allowed. This is so an empty search can be echoed.
    /// </summary>
    private static string SearchText(JsonElement value) {
        Require(value.ValueKind == JsonValueKind.String);
        var text = value.GetString()!;
        Require(text.Length <= 128 && !SourceControl(text));
        return text;
    }

    private static bool SourceControl(string value)
        => value.Any(c => c < ' ' || c == '\u007f');

    private static bool Boolean(JsonElement value) {
        Require(value.ValueKind is JsonValueKind.True or
            JsonValueKind.False);
        return value.GetBoolean();
    }

    /// <summary>
    /// Long has already checked the range against int bounds, so the checked cast cannot throw for
    /// the callers here.
    /// </summary>
    private static int Integer(JsonElement value, int min, int max)
        => checked((int)Long(value, min, max));

    /// <summary>
    /// TryGetInt64 rejects fractions, exponents that yield non-integers, and values outside the
    /// range of long before GetInt64 runs.
    /// </summary>
    private static long Long(
        JsonElement value, long min, long max) {
        Require(value.ValueKind == JsonValueKind.Number &&
            value.TryGetInt64(out _));
        var number = value.GetInt64();
        Require(number >= min && number <= max);
        return number;
    }

    /// <summary>
    /// Requires exactly count characters of lowercase hex; uppercase letters fail.
    /// </summary>
    private static bool Hex(string? value, int count)
        => value is not null && value.Length == count &&
            value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool Match(string? value, string expression)
        => value is not null && Regex.IsMatch(
            value,
            expression,
            RegexOptions.CultureInvariant);

    /// <summary>
    /// Carries no reason, unlike the invalidQuery reply, which keeps the reason "invalidQuery".
    /// </summary>
    private static Response Invalid()
        => new(ReadState.Invalid, null, null);

    /// <summary>
    /// The DoesNotReturnIf attribute lets the compiler treat the checked condition as true on the
    /// lines that follow. This is why values such as Handle and Search are used with ! after a
    /// Require.
    /// </summary>
    private static void Require([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool value) {
        if (!value)
            throw OfficialFleetReadModel.Invalid();
    }
}
