/*
 * Reads public marketplace data from a JSON web API and reshapes it into whitelisted anonymous
 * objects and dictionaries for the host runtime. ReadAsync maps an operation name to one or more
 * routes. Every request goes through Get, which allows two requests at a time, caps bodies at 1
 * MiB, requires a zero envelope code and returns a cloned "data" element. Projection helpers
 * (Rows, Pick, Item, Quote) copy only named fields, strip tags and turn numbers into strings. A
 * second path backfills item categories and quality prices under shared budgets, caches and pauses
 * guarded by _categoryLock and _qualityLock, and Dispose cancels _lifetime, which every deadline
 * here links to.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Marketplace;

internal sealed partial class FenlariaMarketplaceReader : IDisposable
{
    /// <summary>
    /// Native locale mapping used by Traditional, which calls it only on Windows with the zh-TW
    /// locale and falls back to the input when it returns 0.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int LCMapStringEx(string locale, uint flags, string source, int sourceLength, StringBuilder destination, int destinationLength, IntPtr version, IntPtr reserved, IntPtr sortHandle);
    /// <summary>
    /// Validates the browse filter object into an ordinal dictionary, or throws ArgumentException.
    /// Each name must be a known filter with a value of the right form, or a prefixed category
    /// filter such as "enum:$.size" with a non-empty value or "min:$.mass" with a decimal value.
    /// For example {"minPrice":"10"} passes, while {"minPrice":"-1"} and {"color":"red"} throw.
    /// </summary>
    internal static Dictionary<string, string> BrowseOptions(JsonElement options)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // A default JsonElement has kind Undefined, so callers with no options get an empty
        // dictionary rather than an error; a JSON null has kind Null and is rejected below.
        if (options.ValueKind == JsonValueKind.Undefined)
        {
            return values;
        }
        if (options.ValueKind != JsonValueKind.Object || options.GetRawText().Length > 8192)
        {
            throw new ArgumentException("Invalid browse options.");
        }
        foreach (var property in options.EnumerateObject())
        {
            // The count check runs before TryAdd, so at most 40 properties pass; a non-string
            // value throws while the TryAdd argument is evaluated, and a repeated property name
            // makes TryAdd return false.
            if (values.Count >= 40 || property.Name.Length > 160 || !values.TryAdd(property.Name, property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : throw new ArgumentException("Invalid browse options.")))
            {
                throw new ArgumentException("Invalid browse options.");
            }
            var value = values[property.Name];
            // char.IsControl also rejects tabs and line breaks, not only NUL.
            if (value.Length > 500 || value.Any(char.IsControl))
            {
                throw new ArgumentException("Invalid browse value.");
            }
            // In the fallback arm && binds tighter than ||; "enum:" strips five characters and
            // "min:"/"max:" strip four before the remaining path is checked with JsonPath.
            var supported = property.Name switch
            {
                "minOrderCount" => value == "1",
                "creatorType" => value is "0" or "1",
                "displayType" => value is "1" or "2" or "3",
                "creatorStatus" => value is "1" or "2",
                "hasQuality" => value == "true",
                "sortOrder" => value is "asc" or "desc",
                "sortType" => value is "time" or "price",
                "sortKey" => value is "totalOrderCount" or "sellOrderCount" or "buyOrderCount" ||
                    JsonPath(value),
                "locationId" or "minPrice" or "maxPrice" => long.TryParse(value, out var number) && number >= 0,
                "minQuality" or "maxQuality" => int.TryParse(value, out var quality) && quality is >= 0 and <= 1000,
                _ => property.Name.StartsWith("enum:", StringComparison.Ordinal) && JsonPath(property.Name[5..]) && value.Length > 0 || (property.Name.StartsWith("min:", StringComparison.Ordinal) || property.Name.StartsWith("max:", StringComparison.Ordinal)) && JsonPath(property.Name[4..]) && decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
            };
            if (!supported)
            {
                throw new ArgumentException("Unsupported browse filter.");
            }
        }
        return values;
    }

    /// <summary>
    /// Accepts "$." followed by dot-separated segments of ASCII letters, digits and underscores:
    /// "$.a.b_1" matches, while "$.a..b", "$.a-b" and "$" do not.
    /// </summary>
    private static bool JsonPath(string path) => Regex.IsMatch(path, @"^\$\.[A-Za-z0-9_]+(?:\.[A-Za-z0-9_]+)*$");

    /// <summary>
    /// Serves both marketItems and marketOrders. It validates the options, rejects filters the view
    /// cannot use, checks category-specific filters against the category's filterConfig, then reads
    /// one result page plus, for items, a second count-only query.
    /// </summary>
    private async Task<object> Browse(string operation, string keyword, long category, int page, string language, JsonElement options, CancellationToken ct, Func<JsonElement, string?>? traderReference)
    {
        var values = BrowseOptions(options);
        var orders = operation == "marketOrders";
        // A "$"-prefixed sortKey is a category sort, so it also needs the category configuration
        // even when no prefixed filter key is present.
        var categoryFilters = values.Keys.Any(k => k.Contains(':')) || values.GetValueOrDefault("sortKey", "").StartsWith('$');
        // The orders view rejects sortKey, minOrderCount and every prefixed key. The items view
        // accepts only sortKey, sortOrder, minOrderCount and prefixed keys, so creatorType, for
        // example, works only for orders.
        if (orders && values.Keys.Any(k => k is "sortKey" or "minOrderCount" || k.Contains(':')) ||
            !orders && values.Keys.Any(k => k is not "sortKey" and not "sortOrder" and not "minOrderCount" && !k.Contains(':')))
        {
            throw new ArgumentException("Filter is not available in this view.");
        }
        if (categoryFilters)
        {
            var tree = await CategoryTree(ct);
            // Walks from the requested category up through parentId links; the seen set stops on a
            // cycle, and the walk ends at an id of 0 or less or at an id missing from the tree.
            long current = category; JsonElement config = default; var seen = new HashSet<long>();
            while (current > 0 && seen.Add(current))
            {
                var row = tree.EnumerateArray().FirstOrDefault(c => Long(c, "id") == current);
                if (row.ValueKind == JsonValueKind.Undefined) { break; }
                var raw = Text(row, "filterConfig");
                // The first non-blank filterConfig that parses wins; one that fails to parse is
                // skipped so the parent is tried. Clone is needed because the document is disposed
                // when the block ends.
                if (!string.IsNullOrWhiteSpace(raw)) { try { using var document = JsonDocument.Parse(raw); config = document.RootElement.Clone(); break; } catch (JsonException) { } }
                current = Long(row, "parentId") ?? 0;
            }
            foreach (var pair in values)
            {
                var key = pair.Key;
                var value = pair.Value;
                if (key == "sortKey" && value.StartsWith('$'))
                {
                    // If no configuration was found, config stays default, At yields Undefined,
                    // and every category sort or filter below throws.
                    var sorts = At(config, "sorts");
                    if (sorts.ValueKind != JsonValueKind.Array || !sorts.EnumerateArray().Any(s => Text(s, "jsonPath") == value)) { throw new ArgumentException("Unknown category sort."); }
                    continue;
                }
                // Plain keys such as sortOrder were already checked by BrowseOptions and need no
                // category lookup.
                if (!key.Contains(':')) { continue; }
                // Takes the path after the first colon, so "min:$.mass" becomes "$.mass".
                var path = key[(key.IndexOf(':') + 1)..];
                var filters = At(config, "filters");
                if (filters.ValueKind != JsonValueKind.Array) { throw new ArgumentException("Missing category filters."); }
                // An unmatched path leaves field as default; Text then returns null and the type
                // checks below throw.
                var field = filters.EnumerateArray().FirstOrDefault(f => Text(f, "jsonPath") == path);
                if (key.StartsWith("enum:", StringComparison.Ordinal))
                {
                    var choices = At(field, "options");
                    // Each comma-separated value must match an options[].value: "S,M" passes when
                    // the options are S, M and L, while "S,XL" throws.
                    if (Text(field, "type") != "enum" || choices.ValueKind != JsonValueKind.Array || value.Split(',').Any(v => !choices.EnumerateArray().Any(c => Text(c, "value") == v))) { throw new ArgumentException("Unknown category enum."); }
                }
                else if (Text(field, "type") != "range") { throw new ArgumentException("Unknown category range."); }
            }
        }
        // Query(true) keeps minOrderCount, so this page and its total follow the caller's filter
        // exactly.
        var data = await Get((orders ? "sc/orders/page?" : "product/items/search-list?") + Query(true), ct);
        var total = Long(data, "total") ?? throw new JsonException("Missing total.");
        // allListingsTotal starts as the page total; listedItemsTotal stays null for orders, where
        // the split does not apply.
        long? allTotal = total, listedTotal = orders ? null : total;
        if (!orders && values.ContainsKey("minOrderCount"))
        {
            // With minOrderCount=1 the main total counts only listed items, so items with no
            // orders are counted separately and added: 120 listed plus 30 unlisted gives 150. A
            // missing second total makes the sum null.
            allTotal = total + Long(await Get("product/items/search-list?" + Query(false, true) + "&maxOrderCount=0", ct), "total");
        }
        else if (!orders)
        {
            // Without the filter the main total already counts all items, and a count-only query
            // restricted to minOrderCount=1 gives the listed share.
            var listed = await Get("product/items/search-list?" + Query(false, true) + "&minOrderCount=1", ct);
            listedTotal = Long(listed, "total");
        }
        var rows = Rows(At(data, "list"), orders ? p => Quote(p, traderReference) : Item);
        if (orders)
        {
            // Only order rows get the category backfill here; markPending stays false, so no row
            // is flagged as waiting.
            rows = await WithImagelessCategories(rows, true, ct);
        }
        return new { items = rows, total, allListingsTotal = allTotal, listedItemsTotal = listedTotal };

        // Builds the escaped query string. listed=false drops minOrderCount and count=true asks
        // for one row of page 1, since only the total is read. Prefixed keys map to server names:
        // "enum:$.a" becomes "enumFilters[$.a]" and "max:$.a" becomes "rangeFilters[$.a].max".
        string Query(bool listed, bool count = false)
        {
            var query = new Dictionary<string, string>
            {
                ["pageNo"] = page.ToString(),
                ["pageSize"] = "20",
                ["keyword"] = keyword,
                ["language"] = language
            };
            if (category > 0) { query["categoryId"] = category.ToString(); }
            foreach (var option in values)
            {
                if (!listed && option.Key == "minOrderCount") { continue; }
                var key = option.Key.StartsWith("enum:", StringComparison.Ordinal)
                    ? "enumFilters[" + option.Key[5..] + "]"
                    : option.Key.StartsWith("min:", StringComparison.Ordinal)
                        ? "rangeFilters[" + option.Key[4..] + "].min"
                        : option.Key.StartsWith("max:", StringComparison.Ordinal)
                            ? "rangeFilters[" + option.Key[4..] + "].max"
                            : option.Key;
                query[key] = option.Value;
            }
            if (count)
            {
                query["pageNo"] = "1";
                query["pageSize"] = "1";
            }
            return string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        }
    }
    /// <summary>
    /// Fields that Pick passes through Number, so prices reach the host as invariant decimal
    /// strings instead of raw JSON numbers.
    /// </summary>
    private static readonly HashSet<string> Numbers = new(["price", "unitPrice", "changePercent", "sellPrice", "buyPrice", "point"], StringComparer.Ordinal);
    private readonly HttpClient _http;
    private readonly Uri _base;
    /// <summary>
    /// Limits this reader to two HTTP requests in flight at once, whatever path issued them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(2);
    /// <summary>
    /// Cancelled by Dispose; every internal deadline is linked to it, so shared background reads
    /// stop with the reader.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _treeLock = new();
    /// <summary>
    /// One shared category-list fetch; _treeStarted holds its start time on Clock for the
    /// ten-minute refresh.
    /// </summary>
    private Task<JsonElement>? _tree;
    private DateTimeOffset _treeStarted;
    private static readonly TimeSpan CategoryTreeLifetime = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Wall clock, replaceable through init, used for the tree age and the 24-hour metadata expiry;
    /// elapsed-time limits use MonotonicTime instead.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; init; } = () => DateTimeOffset.UtcNow;
    private readonly object _categoryLock = new();
    /// <summary>
    /// Item id to metadata, kept 24 hours and capped at CategoryCapacity entries; read and written
    /// only under _categoryLock.
    /// </summary>
    private readonly Dictionary<long, ItemMetadata> _itemCategories = new();
    /// <summary>
    /// Item id to the monotonic timestamp of its last failed lookup; an id here is not fetched
    /// again for five minutes.
    /// </summary>
    private readonly Dictionary<long, long> _categoryBackoff = new();
    /// <summary>
    /// In-flight metadata reads by item id, so concurrent callers share one request; at most 30 may
    /// exist.
    /// </summary>
    private readonly Dictionary<long, Task<ItemMetadata?>> _categoryReads = new();
    /// <summary>
    /// Monotonic admission timestamps for a sliding one-minute window: background lookups may take
    /// 30 slots and user-triggered quality reads 60.
    /// </summary>
    private readonly Queue<long> _categoryRequests = new();
    private readonly Queue<long> _userQualityRequests = new();
    private const int CategoryCapacity = 2000;
    /// <summary>
    /// Lets only one category or quality supplement request run at a time, on top of _gate.
    /// </summary>
    private readonly SemaphoreSlim _categoryGate = new(1);
    private readonly object _qualityLock = new();
    /// <summary>
    /// In-flight quality reads keyed by item id and whether the trending shape is wanted;
    /// _qualityCache keeps finished results for one minute.
    /// </summary>
    private readonly Dictionary<(long Id, bool Trending), Task<object>> _qualityReads = new();
    private readonly Dictionary<(long Id, bool Trending), QualityCacheEntry> _qualityCache = new();
    private long _qualitySequence;
    private const int QualityCapacity = 2000;
    /// <summary>
    /// Contiguous bands covering 0 to 1000, listed highest first; ReadTrendingQuality relies on
    /// this order to find the top band, and ReadQualityTiers indexes results by position.
    /// </summary>
    private static readonly (string Name, int Minimum, int Maximum)[] QualityBands =
    [
        ("legendary", 950, 1000), ("excellent", 800, 949), ("good", 600, 799),
        ("normal", 400, 599), ("poor", 200, 399), ("inferior", 0, 199)
    ];
    private static readonly QualityPage UnknownQuality = new(null, null, null, null, false);
    /// <summary>
    /// Source of monotonic timestamps for backoff, request windows, the 429 pause and quality cache
    /// age; replaceable through init.
    /// </summary>
    internal TimeProvider MonotonicTime { get; init; } = TimeProvider.System;
    /// <summary>
    /// Start timestamp and length of the current 429 pause; a null length means paused until a
    /// later 429 replaces it.
    /// </summary>
    private (long At, TimeSpan? Until)? _categoryPause;
    /// <summary>
    /// Plain HTTP is accepted only for loopback addresses. The default handler follows no redirects
    /// and keeps no cookies, and the client timeout is infinite because each call carries its own
    /// cancellation deadline.
    /// </summary>
    internal FenlariaMarketplaceReader(Uri baseUri, HttpMessageHandler? handler = null)
    {
        if (baseUri.Scheme != "https" && !baseUri.IsLoopback) { throw new ArgumentException("HTTPS required."); }
        _base = baseUri;
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Runs one public read under an 18-second deadline linked to the caller's token and to the
    /// reader's lifetime, and wraps the result with a version number and check time.
    /// </summary>
    internal async Task<object> ReadAsync(string operation, long id, string keyword, long category, int side, int page, CancellationToken token, string language = "CN", JsonElement options = default, Func<JsonElement, string?>? traderReference = null)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(18));
        var ct = deadline.Token;
        // "locations" pages 50 rows, "qualityTiers" needs a 1–9 digit item id, and "latest" maps
        // side 3 to no filter, side 2 to displayType=3 and any other side to that creatorType with
        // displayType=1, flagging pending categories only on page 1.
        object data = operation switch
        {
            "order" => await OrderDetail(keyword, language, ct, traderReference),
            "marketItems" or "marketOrders" => await Browse(operation, keyword, category, page, language, options, ct, traderReference),
            "locations" => Page(await Get("sc/address/simple-page?pageNo=" + page + "&pageSize=50&tradeEnabled=true&keyword=" + Uri.EscapeDataString(keyword), ct), p => Pick(p, "id", "name", "nameEn", "fullPath")),
            "categories" => await Categories(ct),
            "qualityTiers" => Regex.IsMatch(keyword, @"\A[0-9]{1,9}\z") ? await QualityTiers(long.Parse(keyword, CultureInfo.InvariantCulture), ct) : throw new ArgumentException("Invalid quality tier request."),
            "bestPrices" => Regex.IsMatch(keyword, @"^\d{1,9}:[01](,\d{1,9}:[01]){0,9}$") ? new
            {
                items = (await Task.WhenAll(keyword.Split(',').Select(p => p.Split(':')).Select(p => (Id: long.Parse(p[0]), Side: int.Parse(p[1]))).Distinct().ToArray().Select(async pair =>
                {
                    try
                    {
                        // One row sorted by price: descending for side 0 gives the highest price,
                        // ascending for side 1 the lowest.
                        var data = await Get("sc/orders/page?pageNo=1&pageSize=1&displayType=1&productId=" + pair.Id + "&creatorType=" + pair.Side + "&sortType=price&sortOrder=" + (pair.Side == 0 ? "desc" : "asc") + "&language=" + language, ct);
                        var first = At(data, "list").ValueKind == JsonValueKind.Array ? At(data, "list").EnumerateArray().FirstOrDefault() : default;
                        // An empty result list still counts as known, with a null price.
                        return (pair.Id, pair.Side, Price: first.ValueKind == JsonValueKind.Object ? Number(first, "unitPrice") : null, Known: true);
                    }
                    catch (Exception exception) when (exception is HttpRequestException or JsonException)
                    {
                        // A failed pair is marked unknown and dropped from the reply instead of
                        // failing the whole request.
                        return (pair.Id, pair.Side, Price: (string?)null, Known: false);
                    }
                }))).Where(r => r.Known).Select(r => new { id = r.Id, side = r.Side, price = r.Price }).ToArray()
            } : throw new ArgumentException("Invalid best price request."),
            "categoryListings" => new
            {
                items = (await Task.WhenAll((await CategoryTree(ct)).EnumerateArray().Where(c => (Long(c, "parentId") ?? 0) == 0)
                    .Select(c => Long(c, "id")).OfType<long>().Take(30).ToArray()
                    .Select(async root =>
                    {
                        try
                        {
                            var data = await Get("sc/orders/page?pageNo=1&pageSize=1&categoryId=" + root, ct);
                            return (Id: root, Total: Long(data, "total"));
                        }
                        catch (Exception exception) when (exception is HttpRequestException or JsonException)
                        {
                            // A failed count becomes null for that root only.
                            return (Id: root, Total: (long?)null);
                        }
                    }))).Select(c => new { id = c.Id, total = c.Total }).ToArray()
            },
            "trending" => new { items = await TrendingQuality(Rows(await Get("sc/orders/trending-items?pageSize=15&language=" + language, ct), Trending), ct) },
            "latest" => await QuotePage(await Get("sc/orders/page?pageNo=" + page + "&pageSize=20&sortType=time&sortOrder=desc&language=" + language + side switch
            {
                3 => "",
                2 => "&displayType=3",
                _ => "&creatorType=" + side + "&displayType=1"
            }, ct), ct, traderReference, page == 1),
            "timezones" => new { items = Rows(await Get("member/timezone/list", ct), TimeZone) },
            "hotWords" => new { items = Rows(await Get("product/items/hot-words", ct), p => Pick(p, "itemId", "itemName", "itemNameEn")).Take(10).ToArray() },
            "search" => Page(await Get("product/items/search-list?pageNo=" + page + "&pageSize=20&keyword=" + Uri.EscapeDataString(keyword) + (category > 0 ? "&categoryId=" + category : ""), ct), Item),
            "item" => Item(await Get("product/items/get?id=" + id, ct)),
            "offers" => await QuotePage(await Get("sc/orders/page?" + OfferQuery(id, side, page, language, options), ct), ct, traderReference),
            "trend" => Trend(await Get("sc/orders/price-trend-v2?productId=" + id, ct)),
            "acquisition" => new { items = Rows(await Get("member/item/acquisition/list?itemId=" + id, ct), p => Pick(p, "id", "title", "description", "source", "difficulty", "updateTime")) },
            "blueprints" => await Blueprints(id, page, ct),
            "attachments" => await Attachments(id, language, ct),
            _ => throw new ArgumentException("Unsupported public read.")
        };
        // Catches a cancellation that a step swallowed, such as the two-second category wait, so
        // an expired request throws instead of returning partial data.
        ct.ThrowIfCancellationRequested();
        return new { version = 1, checkedAt = DateTimeOffset.UtcNow, data };
    }

    /// <summary>
    /// Builds the offers query for one item and side. Only six filters are allowed, displayType may
    /// only be 1 or 2, and the quality bounds must be ordered; int.Parse is safe because
    /// BrowseOptions already limited both to 0–1000. Given filters overwrite the defaults, so
    /// displayType=2 replaces the default 1. With no options and side 1, sortOrder is asc.
    /// </summary>
    internal static string OfferQuery(long id, int side, int page, string language, JsonElement options)
    {
        var filters = BrowseOptions(options);
        if (filters.Keys.Any(k => k is not ("creatorStatus" or "locationId" or "minQuality" or "maxQuality" or "sortOrder" or "displayType"))) { throw new ArgumentException("Filter is not available for offers."); }
        if (filters.TryGetValue("displayType", out var displayType) && displayType is not "1" and not "2") { throw new ArgumentException("Offers are single-item or checklist orders."); }
        if (filters.TryGetValue("minQuality", out var minimum) && filters.TryGetValue("maxQuality", out var maximum) && int.Parse(minimum) > int.Parse(maximum)) { throw new ArgumentException("Invalid quality interval."); }
        var query = new Dictionary<string, string>
        {
            ["pageNo"] = page.ToString(),
            ["pageSize"] = "20",
            ["displayType"] = "1",
            ["productId"] = id.ToString(),
            ["creatorType"] = side.ToString(),
            ["language"] = language,
            ["sortType"] = "price",
            ["sortOrder"] = filters.GetValueOrDefault("sortOrder", side == 0 ? "desc" : "asc")
        };
        foreach (var pair in filters) { query[pair.Key] = pair.Value; }
        return string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
    }

    /// <summary>
    /// Starts the category tree and the catalogue total together; the total degrades to null on
    /// failure while a tree failure propagates.
    /// </summary>
    private async Task<object?> Categories(CancellationToken ct)
    {
        var tree = CategoryTree(ct);
        var total = CatalogTotal(ct);
        await Task.WhenAll(tree, total);
        return new { items = Rows(await tree, Category), total = await total };
    }

    private async Task<long?> CatalogTotal(CancellationToken ct)
    {
        try { return Long(await Get("product/items/search-list?pageNo=1&pageSize=1", ct), "total"); }
        catch (Exception exception) when (exception is HttpRequestException or JsonException) { return null; }
    }

    /// <summary>
    /// Shares one category-list fetch among all callers and refreshes it when none exists, when the
    /// last one failed or was cancelled, or when it finished ten or more minutes ago; a fetch still
    /// running is reused at any age.
    /// </summary>
    private Task<JsonElement> CategoryTree(CancellationToken ct)
    {
        lock (_treeLock)
        {
            var current = _tree;
            if (current is null || current.IsFaulted || current.IsCanceled || current.IsCompleted && Clock() - _treeStarted >= CategoryTreeLifetime)
            {
                // The fetch is linked only to _lifetime, not to the caller, so one caller
                // cancelling cannot fail the shared task; each caller waits with its own token
                // through WaitAsync.
                var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(18));
                current = Get("product/items/category-list", deadline.Token);
                // The deadline source must outlive this method, so it is disposed when the fetch
                // finishes.
                _ = current.ContinueWith(_ => deadline.Dispose(), TaskScheduler.Default);
                _tree = current;
                _treeStarted = Clock();
            }
            return current.WaitAsync(ct);
        }
    }
    /// <summary>
    /// Sends one GET under the two-request gate and returns the envelope's "data" element. With
    /// admitCategory present, the budget is charged only once a gate slot is held, and a 429 starts
    /// the category pause.
    /// </summary>
    private async Task<JsonElement> Get(string route, CancellationToken ct, Func<bool>? admitCategory = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();
            // A false answer means the per-minute budget or a pause blocked the request; the
            // exception reaches FetchItemCategory or GetQualitySupplement, which treat it as no
            // result rather than a failure.
            if (admitCategory is not null && !admitCategory())
            {
                throw new CategoryBudgetUnavailableException();
            }
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "app-api/" + route));
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (admitCategory is not null && response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // The pause is recorded before EnsureSuccessStatusCode throws, so later metadata
                // and quality reads stop even though this call fails.
                PauseCategories(response);
            }
            response.EnsureSuccessStatusCode();
            const int max = 1024 * 1024;
            // The declared length is checked first, and the streamed byte count is checked again
            // because the header may be absent.
            if (response.Content.Headers.ContentLength > max) { throw new JsonException("Public response too large."); }
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            using var bytes = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                if (bytes.Length + read > max) { throw new JsonException("Public response too large."); }
                bytes.Write(buffer, 0, read);
            }
            using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 32 });
            // A missing or non-numeric code is not 0, so such envelopes are rejected too.
            if (Long(document.RootElement, "code") != 0) { throw new HttpRequestException("Public read rejected."); }
            var data = At(document.RootElement, "data");
            // Clone keeps the element valid after the document is disposed at the end of this
            // method.
            return data.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? data.Clone() : throw new JsonException("Invalid public data.");
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Cancelling first fires every linked deadline, so shared fetches end before the client is
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _lifetime.Cancel();
        _http.Dispose();
    }
    private async Task<object?> OrderDetail(string number, string language, CancellationToken ct, Func<JsonElement, string?>? traderReference)
    {
        // Order numbers are 1–64 letters, digits or hyphens, and the reply must echo the same
        // number exactly.
        if (!Regex.IsMatch(number, @"\A[A-Za-z0-9-]{1,64}\z")) { throw new ArgumentException("Invalid order number."); }
        var data = await Get("sc/orders/get?orderNumber=" + Uri.EscapeDataString(number) + "&language=" + language, ct);
        if (data.ValueKind != JsonValueKind.Object || Text(data, "orderNumber") != number) { throw new JsonException("Invalid public order."); }
        var result = (Dictionary<string, object?>)Quote(data, traderReference)!;
        result["itemsComplete"] = true;
        return result;
    }

    /// <summary>
    /// Wraps a list with its total; a missing or negative total throws.
    /// </summary>
    private static object Page(JsonElement data, Func<JsonElement, object> project)
    {
        var total = Long(data, "total");
        if (total is null or < 0) { throw new JsonException("Missing page total."); }
        return new { items = Rows(At(data, "list"), project), total };
    }

    /// <summary>
    /// Like Page for order rows, and also backfills item categories; markPending adds a
    /// categoryPending flag to rows still waiting.
    /// </summary>
    private async Task<object> QuotePage(JsonElement data, CancellationToken ct, Func<JsonElement, string?>? traderReference, bool markPending = false)
    {
        var total = Long(data, "total");
        if (total is null or < 0) { throw new JsonException("Missing page total."); }
        return new { items = await WithImagelessCategories(Rows(At(data, "list"), p => Quote(p, traderReference)), true, ct, markPending), total };
    }

    /// <summary>
    /// Adds "categoryId" to rows whose item category can be found within two seconds. For quotes,
    /// only rows without a thumbnail count as needing it, and checklist rows (displayType 2) are
    /// skipped. Cached categories are applied first, then up to ten uncached ids not in backoff are
    /// read. Reads that outlast the wait keep filling the cache for later calls.
    /// </summary>
    private async Task<object[]> WithImagelessCategories(object[] rows, bool quotes, CancellationToken ct, bool markPending = false)
    {
        lock (_categoryLock) { PruneCategories(); }
        var candidates = new Dictionary<long, List<(Dictionary<string, object?> Row, Dictionary<string, object?>? Item)>>();
        foreach (var row in rows.Cast<Dictionary<string, object?>>())
        {
            var values = row.GetValueOrDefault("items") as object[];
            var item = values is { Length: > 0 } ? values[0] as Dictionary<string, object?> : null;
            // Pick stores numbers as cloned JsonElement values, which is why ProjectedId handles
            // elements as well as strings.
            if (quotes && ProjectedId(row.GetValueOrDefault("displayType")) == 2) { continue; }
            var id = ProjectedId(quotes ? item?.GetValueOrDefault("itemId") : row.GetValueOrDefault("id"));
            if (id is > 0)
            {
                if (!candidates.TryGetValue(id.Value, out var targets)) { candidates[id.Value] = targets = new(); }
                targets.Add((row, item));
            }
        }
        if (candidates.Count == 0) { return rows; }
        // This timestamp is passed to every metadata read, so the two-second limit counts from
        // here and not from each fetch.
        var started = Stopwatch.GetTimestamp();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        // For non-quote rows, such as trending items, every id counts as imageless.
        bool Imageless(long id) => !quotes || candidates[id].Any(t => !HasThumbnail(t));
        bool Eligible(long id) => Imageless(id) && !_itemCategories.ContainsKey(id) && !_categoryBackoff.ContainsKey(id);
        void Apply(long id, long category)
        {
            foreach (var entry in candidates[id])
            {
                entry.Row["categoryId"] = category;
                if (quotes && entry.Item is not null) { entry.Item["categoryId"] = category; }
            }
        }
        long[] due;
        lock (_categoryLock)
        {
            foreach (var id in candidates.Keys)
            {
                if (_itemCategories.TryGetValue(id, out var cached) && cached.Category is { } category) { Apply(id, category); }
            }
            // Sorting on a bool puts false first, so ids with at least one thumbnail-less row get
            // the ten slots before ids whose rows all have thumbnails.
            due = candidates.Keys.Where(Eligible).OrderBy(id => candidates[id].All(HasThumbnail)).Take(10).ToArray();
        }
        var tasks = due.Select(id => (Id: id, Task: ReadItemMetadata(id, started))).ToArray();
        // The wait ends on the two-second deadline or caller cancellation; either is swallowed so
        // finished results still apply, and the caller checks its token afterwards.
        try { await Task.WhenAll(tasks.Select(t => t.Task)).WaitAsync(deadline.Token); }
        catch (OperationCanceledException) { }
        foreach (var target in tasks)
        {
            var metadata = target.Task;
            // A null result means the read was refused or failed, so the row is left unchanged.
            if (metadata.IsCompletedSuccessfully && metadata.Result?.Category is { } category)
            {
                Apply(target.Id, category);
            }
        }
        if (!markPending) { return rows; }
        lock (_categoryLock)
        {
            // During a pause no lookup will start soon, so rows are not flagged as pending.
            if (CategoriesPaused(MonotonicTime.GetTimestamp())) { return rows; }
            foreach (var id in candidates.Keys.Where(Eligible))
            {
                foreach (var entry in candidates[id].Where(t => !quotes || !HasThumbnail(t))) { entry.Row["categoryPending"] = true; }
            }
        }
        return rows;
    }

    internal static bool HasThumbnail((Dictionary<string, object?> Row, Dictionary<string, object?>? Item) target)
        => !string.IsNullOrWhiteSpace(target.Row.GetValueOrDefault("thumbnailUrl") as string) || !string.IsNullOrWhiteSpace(target.Item?.GetValueOrDefault("thumbnailUrl") as string);

    /// <summary>
    /// Plain digit strings only: NumberStyles.None rejects signs and spaces, so "-5" and " 5" give
    /// null.
    /// </summary>
    private static long? ProjectedId(object? value) => value switch
    {
        JsonElement element => MarketplaceJson.TryGetInt64Safe(element),
        string text when long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => null
    };
    /// <summary>
    /// Category is null when the item had no positive category but did carry qualityInfo; Expires
    /// is on the wall clock.
    /// </summary>
    private sealed record ItemMetadata(long? Category, bool HasQuality, DateTimeOffset Expires);

    /// <summary>
    /// Callers must hold _categoryLock. Both queues hold timestamps in arrival order, so trimming
    /// stops at the first entry younger than one minute.
    /// </summary>
    private void PruneCategories()
    {
        var now = Clock();
        var stamp = MonotonicTime.GetTimestamp();
        foreach (var id in _itemCategories.Where(p => p.Value.Expires <= now).Select(p => p.Key).ToArray())
        {
            _itemCategories.Remove(id);
        }
        foreach (var id in _categoryBackoff.Where(p => MonotonicTime.GetElapsedTime(p.Value, stamp) >= TimeSpan.FromMinutes(5)).Select(p => p.Key).ToArray())
        {
            _categoryBackoff.Remove(id);
        }
        while (_userQualityRequests.TryPeek(out var at) && MonotonicTime.GetElapsedTime(at, stamp) >= TimeSpan.FromMinutes(1))
        {
            _userQualityRequests.Dequeue();
        }
        while (_categoryRequests.TryPeek(out var at) && MonotonicTime.GetElapsedTime(at, stamp) >= TimeSpan.FromMinutes(1))
        {
            _categoryRequests.Dequeue();
        }
    }

    /// <summary>
    /// Restarts the five-minute backoff for the id. When the map is full and the id is new, the
    /// entry with the longest elapsed time is evicted first.
    /// </summary>
    private void CategoryFailed(long id)
    {
        lock (_categoryLock)
        {
            PruneCategories();
            if (!_categoryBackoff.ContainsKey(id) && _categoryBackoff.Count >= CategoryCapacity)
            {
                _categoryBackoff.Remove(_categoryBackoff.MaxBy(p => MonotonicTime.GetElapsedTime(p.Value)).Key);
            }
            _categoryBackoff[id] = MonotonicTime.GetTimestamp();
        }
    }

    /// <summary>
    /// Takes one slot in the sliding one-minute window; with 30 background or 60 user-triggered
    /// slots already used in the last minute, or during a pause, it refuses.
    /// </summary>
    private bool AdmitCategoryRequest(bool userTriggered = false)
    {
        lock (_categoryLock)
        {
            PruneCategories();
            var now = MonotonicTime.GetTimestamp();
            var queue = userTriggered ? _userQualityRequests : _categoryRequests;
            if (CategoriesPaused(now) || queue.Count >= (userTriggered ? 60 : 30))
            {
                return false;
            }
            queue.Enqueue(now);
            return true;
        }
    }
    /// <summary>
    /// A null length means paused indefinitely; a zero length means not paused.
    /// </summary>
    private bool CategoriesPaused(long now)
        => _categoryPause is { } pause && (pause.Until is not { } until || MonotonicTime.GetElapsedTime(pause.At, now) < until);
    /// <summary>
    /// Keeps the longer pause: with 90 seconds left, a new 60-second delay is ignored, while 120
    /// seconds or a null (indefinite) delay replaces it. An active indefinite pause is never
    /// shortened.
    /// </summary>
    private void PauseCategories(HttpResponseMessage response)
    {
        lock (_categoryLock)
        {
            var now = MonotonicTime.GetTimestamp();
            var delay = RetryDelay(response, Clock());
            if (_categoryPause is { } current && CategoriesPaused(now))
            {
                if (current.Until is not { } currentDelay) { return; }
                var remaining = currentDelay - MonotonicTime.GetElapsedTime(current.At, now);
                if (delay is { } candidate && candidate <= remaining) { return; }
            }
            _categoryPause = (now, delay);
        }
    }
    private static TimeSpan? RetryDelay(HttpResponseMessage response, DateTimeOffset receivedAt)
    {
        // An absent or repeated Retry-After header falls back to a two-minute pause.
        if (!response.Headers.TryGetValues("Retry-After", out var values)) { return TimeSpan.FromMinutes(2); }
        var headers = values.ToArray();
        if (headers.Length != 1) { return TimeSpan.FromMinutes(2); }
        var text = headers[0].Trim();
        // BigInteger avoids overflow: "30" gives 30 seconds, "-5" or "0" gives zero, and a value
        // beyond TimeSpan's range gives null, an indefinite pause.
        if (BigInteger.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var seconds))
        {
            if (seconds <= 0) { return TimeSpan.Zero; }
            var ticks = seconds * TimeSpan.TicksPerSecond;
            return ticks > TimeSpan.MaxValue.Ticks ? null : TimeSpan.FromTicks((long)ticks);
        }
        if (RetryConditionHeaderValue.TryParse(text, out var condition) && condition.Date is { } date)
        {
            // An HTTP-date becomes the time left until that date, or zero if it has already
            // passed.
            return date > receivedAt ? date - receivedAt : TimeSpan.Zero;
        }
        return TimeSpan.FromMinutes(2);
    }
    /// <summary>
    /// Returns cached metadata, joins a read in flight, or returns null at once when the id is in
    /// backoff, categories are paused, the window is full or 30 reads are running. The window check
    /// here is only a pre-check; the slot is taken later inside Get.
    /// </summary>
    private Task<ItemMetadata?> ReadItemMetadata(long id, long started, bool userTriggered = false)
    {
        lock (_categoryLock)
        {
            PruneCategories();
            var now = MonotonicTime.GetTimestamp();
            if (_itemCategories.TryGetValue(id, out var cached)) { return Task.FromResult<ItemMetadata?>(cached); }
            if (_categoryReads.TryGetValue(id, out var read)) { return read; }
            if (_categoryBackoff.ContainsKey(id) || CategoriesPaused(now) || (userTriggered ? _userQualityRequests.Count >= 60 : _categoryRequests.Count >= 30) || _categoryReads.Count >= 30)
            {
                return Task.FromResult<ItemMetadata?>(null);
            }
            // Continuations run asynchronously because the task is completed while _categoryLock
            // is held.
            var completion = new TaskCompletionSource<ItemMetadata?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _categoryReads[id] = completion.Task;
            _ = FetchItemCategory(id, completion, started, userTriggered);
            return completion.Task;
        }
    }
    /// <summary>
    /// Fetches one item to learn its category and whether it has quality data, in whatever remains
    /// of the two seconds since started, and only one such fetch runs at a time. Only errors other
    /// than budget refusal, cancellation or timeout put the id into backoff; on any failure the
    /// shared task completes with null.
    /// </summary>
    private async Task FetchItemCategory(long id, TaskCompletionSource<ItemMetadata?> completion, long started, bool userTriggered)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var remaining = TimeSpan.FromSeconds(2) - Stopwatch.GetElapsedTime(started);
        deadline.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        var ct = deadline.Token;
        var entered = false;
        Task<JsonElement>? transport = null;
        ItemMetadata? result = null;
        try
        {
            await _categoryGate.WaitAsync(ct);
            entered = true;
            ct.ThrowIfCancellationRequested();
            // The admission callback also rejects requests that only got a gate slot after the two
            // seconds were used up; its TimeoutException leaves Get and is caught below without
            // backoff.
            transport = Get("product/items/get?id=" + id.ToString(CultureInfo.InvariantCulture), ct, () =>
            {
                if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
                {
                    throw new TimeoutException();
                }
                return AdmitCategoryRequest(userTriggered);
            });
            var item = await transport.WaitAsync(ct);
            var parsedCategory = Long(item, "categoryId");
            ct.ThrowIfCancellationRequested();
            if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
            {
                throw new TimeoutException();
            }
            // An item with neither a positive category nor quality info gives nothing to cache, so
            // it is treated as a failure.
            if ((parsedCategory is null or <= 0) && At(item, "qualityInfo").ValueKind == JsonValueKind.Undefined)
            {
                CategoryFailed(id);
                return;
            }
            long? category = parsedCategory is > 0 ? parsedCategory : null;
            var hasQuality = HasQuality(At(item, "qualityInfo"));
            var expires = Clock().AddHours(24);
            result = new ItemMetadata(category, hasQuality, expires);
            lock (_categoryLock)
            {
                PruneCategories();
                if (_itemCategories.Count >= CategoryCapacity)
                {
                    // At capacity the entry closest to expiry is evicted.
                    _itemCategories.Remove(_itemCategories.MinBy(p => p.Value.Expires).Key);
                }
                _itemCategories[id] = result;
            }
        }
        catch (CategoryBudgetUnavailableException)
        {
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (TimeoutException)
        {
        }
        catch (Exception)
        {
            CategoryFailed(id);
        }
        finally
        {
            lock (_categoryLock)
            {
                completion.TrySetResult(result);
                // If the wait ended but the request is still running, the gate and the in-flight
                // entry are held until it finishes, so no second request for the id starts
                // meanwhile; callers joining during that time get the completed null result.
                if (entered && transport is { IsCompleted: false })
                {
                    _ = transport.ContinueWith(t =>
                    {
                        // Reading Exception marks a faulted task as observed.
                        _ = t.Exception;
                        lock (_categoryLock)
                        {
                            _categoryReads.Remove(id);
                        }
                        _categoryGate.Release();
                    }, TaskScheduler.Default);
                }
                else
                {
                    _categoryReads.Remove(id);
                    if (entered)
                    {
                        _categoryGate.Release();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decides whether quality info is present: missing, null, an empty object, a blank string or a
    /// string holding "{}" or "null" mean no, while a non-empty object, any number, bool or array,
    /// or a string that is not JSON mean yes.
    /// </summary>
    private static bool HasQuality(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) { return false; }
        if (value.ValueKind == JsonValueKind.Object) { return value.EnumerateObject().Any(); }
        if (value.ValueKind != JsonValueKind.String) { return true; }
        var text = value.GetString()?.Trim();
        if (string.IsNullOrEmpty(text)) { return false; }
        try { using var data = JsonDocument.Parse(text); return HasQuality(data.RootElement); }
        catch (JsonException) { return true; }
    }

    /// <summary>
    /// Joins a read in flight for the key, or serves a result cached in the last minute, or starts
    /// a new shared read. The caller's token bounds only its own wait; the shared read runs under
    /// its own deadline.
    /// </summary>
    private Task<object> CachedQuality(long id, bool trending, CancellationToken ct)
    {
        lock (_qualityLock)
        {
            PruneQualityCache();
            var key = (id, trending);
            // In-flight entries are checked first and stay until the read's transports finish, so
            // during that time callers get the same finished task, failures included.
            if (_qualityReads.TryGetValue(key, out var read)) { return read.WaitAsync(ct); }
            if (_qualityCache.TryGetValue(key, out var cached)) { return Task.FromResult(cached.Data).WaitAsync(ct); }
            var completion = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _qualityReads[key] = completion.Task;
            _ = CompleteQuality(key, completion);
            return completion.Task.WaitAsync(ct);
        }
    }

    private void PruneQualityCache()
    {
        var now = MonotonicTime.GetTimestamp();
        foreach (var key in _qualityCache.Where(p => MonotonicTime.GetElapsedTime(p.Value.Completed, now) >= TimeSpan.FromMinutes(1)).Select(p => p.Key).ToArray())
        {
            _qualityCache.Remove(key);
        }
    }

    /// <summary>
    /// Runs one shared quality read and caches the result unless the metadata budget was denied, so
    /// a partial answer is not reused. At capacity the entry with the lowest sequence, the oldest
    /// insertion, is evicted. The in-flight entry is removed only after every recorded transport
    /// ends.
    /// </summary>
    private async Task CompleteQuality((long Id, bool Trending) key, TaskCompletionSource<object> completion)
    {
        var work = new QualityWork();
        try
        {
            var data = key.Trending ? await ReadTrendingQuality(key.Id, work) : await ReadQualityTiers(key.Id, work);
            lock (_qualityLock)
            {
                PruneQualityCache();
                if (!work.BudgetDenied)
                {
                    if (_qualityCache.Count >= QualityCapacity) { _qualityCache.Remove(_qualityCache.MinBy(p => p.Value.Sequence).Key); }
                    _qualityCache[key] = new(data, MonotonicTime.GetTimestamp(), ++_qualitySequence);
                }
                completion.TrySetResult(data);
            }
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
        try { await Task.WhenAll(work.Transports); }
        catch { }
        lock (_qualityLock) { _qualityReads.Remove(key); }
    }

    private Task<object> QualityTiers(long id, CancellationToken ct) => CachedQuality(id, false, ct);

    /// <summary>
    /// Builds the quality tier view for one item under its own six-second deadline. Metadata comes
    /// from the user-triggered budget of 60 per minute. A sell read (side 1) and a buy read (side
    /// 0) always run; the six band reads run only when the metadata says the item has quality.
    /// </summary>
    private async Task<object> ReadQualityTiers(long id, QualityWork work)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        var ct = deadline.Token;
        var metadata = await ReadItemMetadata(id, Stopwatch.GetTimestamp(), true);
        // Null metadata without a backoff entry means the budget or a pause refused the lookup, so
        // the result is marked not to be cached.
        if (metadata is null) { lock (_categoryLock) { work.BudgetDenied = !_categoryBackoff.ContainsKey(id); } }
        var sell = ReadQualityPage(id, 1, null, 1, ct, work);
        var buy = ReadQualityPage(id, 0, null, 1, ct, work);
        var tiers = metadata?.HasQuality == true
            ? QualityBands.Select(b => ReadQualityPage(id, 1, b, 20, ct, work)).ToArray()
            : [];
        // hasQuality is reported as null when metadata is unknown, and the tiers array lines up
        // with QualityBands by index.
        await Task.WhenAll(tiers.Concat(new[] { sell, buy }));
        return new
        {
            id,
            hasQuality = metadata?.HasQuality,
            sell = new { price = sell.Result.Price, quality = sell.Result.Quality, count = sell.Result.Count, known = sell.Result.Known },
            buy = new { price = buy.Result.Price, count = buy.Result.Count, known = buy.Result.Known },
            tiers = tiers.Select((t, i) => new
            {
                key = QualityBands[i].Name,
                minimum = QualityBands[i].Minimum,
                maximum = QualityBands[i].Maximum,
                price = t.Result.Price,
                quality = t.Result.Quality,
                best = t.Result.Best,
                bestComplete = t.Result.BestComplete,
                bestScanned = t.Result.BestScanned,
                bestRead = t.Result.BestRead,
                count = t.Result.Count,
                known = t.Result.Known
            }).ToArray()
        };
    }

    /// <summary>
    /// Reads quality from the first itemDetails entry; qualityData may be a JSON string, which is
    /// parsed first, or an inline value, and malformed JSON gives null.
    /// </summary>
    private static long? OrderQuality(JsonElement row)
    {
        var details = At(row, "itemDetails").ValueKind == JsonValueKind.Array ? At(row, "itemDetails").EnumerateArray().FirstOrDefault() : default;
        var raw = At(details, "qualityData");
        if (raw.ValueKind == JsonValueKind.String)
        {
            try { using var parsed = JsonDocument.Parse(raw.GetString()!); return QualityValue(parsed.RootElement); }
            catch (JsonException) { return null; }
        }
        return QualityValue(raw);
    }

    /// <summary>
    /// Prefers "quality" and falls back to "qualityMin"; only plain integers from 0 to 1000 count,
    /// whether stored as JSON numbers or digit strings. {"quality":1200,"qualityMin":300} gives
    /// 300.
    /// </summary>
    private static long? QualityValue(JsonElement data)
    {
        long? Read(string key)
        {
            return long.TryParse(At(data, key).ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value is >= 0 and <= 1000 ? value : null;
        }
        return Read("quality") ?? Read("qualityMin");
    }

    /// <summary>
    /// Backfills metadata for trending rows, then takes up to six item ids whose cached metadata
    /// has quality and copies their trending quality fields into every row with that id. An
    /// exception from any of these reads propagates out of WhenAll.
    /// </summary>
    private async Task<object[]> TrendingQuality(object[] rows, CancellationToken ct)
    {
        await WithImagelessCategories(rows, false, ct, true);
        var groups = rows.Cast<Dictionary<string, object?>>().Where(r => ProjectedId(r.GetValueOrDefault("id")) is > 0).GroupBy(r => ProjectedId(r["id"])!.Value).ToArray();
        Dictionary<long, ItemMetadata> metadata;
        lock (_categoryLock)
        {
            PruneCategories();
            // The snapshot is taken under the lock because background fetches may still be writing
            // the cache.
            metadata = groups.Where(g => _itemCategories.ContainsKey(g.Key)).ToDictionary(g => g.Key, g => _itemCategories[g.Key]);
        }
        var quality = groups.Where(g => metadata.GetValueOrDefault(g.Key)?.HasQuality == true).Take(6).Select(async g => (Rows: g, Data: (Dictionary<string, object?>)await CachedQuality(g.Key, true, ct))).ToArray();
        await Task.WhenAll(quality);
        foreach (var task in quality)
        {
            var data = task.Result.Data;
            foreach (var row in task.Result.Rows)
            {
                foreach (var pair in data)
                {
                    row[pair.Key] = pair.Value;
                }
            }
        }
        return rows;
    }


    /// <summary>
    /// Starts an any-quality read, then checks bands one at a time from the highest. It stops at
    /// the first unknown page or the first band whose count is not zero, where a null count also
    /// counts as non-zero, and records that band as qualityTop only when it has a price.
    /// </summary>
    private async Task<object> ReadTrendingQuality(long id, QualityWork work)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        var ct = deadline.Token;
        var any = ReadQualityPage(id, 1, null, 1, ct, work, false);
        var result = new Dictionary<string, object?>();
        foreach (var band in QualityBands)
        {
            var page = await ReadQualityPage(id, 1, band, 1, ct, work, false);
            if (!page.Known) { break; }
            if (page.Count != 0)
            {
                if (page.Price is null) { break; }
                result["qualityTop"] = new { key = band.Name, minimum = band.Minimum, maximum = band.Maximum, price = page.Price };
                break;
            }
        }
        var anyPage = await any;
        if (anyPage.Known) { result["qualityAny"] = new { price = anyPage.Price, quality = anyPage.Quality }; }
        return result;
    }

    /// <summary>
    /// Sends one quality supplement request under the same budgets and gate as metadata reads. A
    /// pre-check refuses early during a pause or with a full window; the slot itself is taken
    /// inside Get. The transport is recorded so CompleteQuality can wait for it.
    /// </summary>
    private async Task<JsonElement> GetQualitySupplement(string route, bool userTriggered, CancellationToken ct, QualityWork work)
    {
        lock (_categoryLock)
        {
            PruneCategories();
            if (CategoriesPaused(MonotonicTime.GetTimestamp()) || (userTriggered ? _userQualityRequests.Count >= 60 : _categoryRequests.Count >= 30))
            {
                throw new CategoryBudgetUnavailableException();
            }
        }
        await _categoryGate.WaitAsync(ct);
        Task<JsonElement>? transport = null;
        try
        {
            transport = Get(route, ct, () => AdmitCategoryRequest(userTriggered));
            work.Transports.Add(transport);
            return await transport.WaitAsync(ct);
        }
        finally
        {
            // If the caller stopped waiting while the request runs, the gate is released only when
            // the request ends, which keeps one supplement request in flight at most.
            if (transport is { IsCompleted: false })
            {
                _ = transport.ContinueWith(t =>
                {
                    _ = t.Exception;
                    _categoryGate.Release();
                }, TaskScheduler.Default);
            }
            else
            {
                _categoryGate.Release();
            }
        }
    }

    /// <summary>
    /// Completed is a monotonic stamp for the one-minute expiry; Sequence gives the insertion order
    /// used for eviction.
    /// </summary>
    private sealed record QualityCacheEntry(object Data, long Completed, long Sequence);
    /// <summary>
    /// State shared by one quality read: BudgetDenied blocks caching, and the concurrent bag
    /// collects transports added from parallel page reads.
    /// </summary>
    private sealed class QualityWork { internal bool BudgetDenied; internal readonly ConcurrentBag<Task> Transports = []; }
    private sealed record QualityPage(string? Price, long? Quality, long? Count, object? Best, bool Known, bool BestComplete = false, int BestScanned = 0, int BestRead = 0);
    private sealed class CategoryBudgetUnavailableException : Exception;
    /// <summary>
    /// Lists must be arrays of at most 1000 elements; anything else throws, and projection runs
    /// eagerly, so one bad element fails the whole list.
    /// </summary>
    private static object[] Rows(JsonElement value, Func<JsonElement, object> project)
    {
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 1000) { throw new JsonException("Invalid public list."); }
        return value.EnumerateArray().Select(project).ToArray();
    }
    /// <summary>
    /// Projects a catalogue item, with its variants when the server sends an array.
    /// </summary>
    private static object Item(JsonElement p)
    {
        var result = Pick(p, "id", "categoryId", "uuid", "itemName", "itemNameEn", "description", "descriptionEn", "thumbnailUrl", "thumbnailUrlHd", "sellOrderCount", "buyOrderCount", "checklistSellCount", "checklistBuyCount", "dataVersion", "itemType", "variantGroupId", "baseItemKey", "variantType", "qualityInfo");
        var variants = At(p, "variants");
        if (variants.ValueKind == JsonValueKind.Array)
        {
            result["variants"] = Rows(variants, x => Pick(x, "id", "itemName", "itemNameEn", "thumbnailUrl", "variantType"));
        }
        return result;
    }

    /// <summary>
    /// Prefers the offset of the named zone on this host, which follows daylight saving, over the
    /// server's offsetMinutes. Offsets outside ±840 minutes (±14 hours) become null.
    /// </summary>
    internal static object TimeZone(JsonElement p)
    {
        var result = Pick(p, "id", "value", "label", "offset", "offsetMinutes");
        var offset = Long(p, "offsetMinutes");
        var identity = Text(p, "value");
        if (identity is { Length: > 0 and <= 64 } && TimeZoneInfo.TryFindSystemTimeZoneById(identity, out var zone))
        {
            offset = (long)zone.GetUtcOffset(DateTimeOffset.UtcNow).TotalMinutes;
        }
        result["currentOffsetMinutes"] = offset is >= -840 and <= 840 ? offset : null;
        return result;
    }
    private static object Category(JsonElement p) => Pick(p, "id", "parentId", "name", "nameEn", "picUrl", "icon", "sort", "filterConfig");
    private static object Trending(JsonElement p) => Pick(p, "id", "itemName", "itemNameEn", "thumbnailUrl", "price", "changePercent", "sellPrice", "buyPrice", "orderCount");
    /// <summary>
    /// Prices become decimal strings through Number, and trend points keep only four fields.
    /// </summary>
    private static object Trend(JsonElement data) => new
    {
        overallPrice = Number(data, "overallPrice"),
        sellVWAP = Number(data, "sellVWAP"),
        buyVWAP = Number(data, "buyVWAP"),
        trendData = Rows(At(data, "trendData"), p => Pick(p, "date", "sellPrice", "buyPrice", "transactionVolume"))
    };
    /// <summary>
    /// Projects an order. The remark is cleaned by Pick, trimmed, cut to 500 characters and nulled
    /// when blank. tradeTime keeps a string as is and an array as raw JSON text. The seller name is
    /// masked, and traderRef is added only when the callback returns a value.
    /// </summary>
    private static object Quote(JsonElement p, Func<JsonElement, string?>? traderReference)
    {
        var result = Pick(p, "orderNumber", "creatorType", "remainingQuantity", "availableQuantity", "unitPrice", "createTime", "itemName", "thumbnailUrl", "locationId", "locationName", "tradeStartTime", "tradeEndTime", "displayType", "timezoneId", "hasOngoingTransactions");
        var remark = Pick(p, "remark")["remark"] as string;
        result["remark"] = string.IsNullOrWhiteSpace(remark) ? null : remark.Trim() is { Length: > 500 } text ? text[..500] : remark.Trim();
        var tradeTime = At(p, "tradeTime");
        result["tradeTime"] = tradeTime.ValueKind is JsonValueKind.Array or JsonValueKind.String ? tradeTime.ValueKind == JsonValueKind.String ? tradeTime.GetString() : tradeTime.GetRawText() : null;
        // The avatar is kept only when RsiAvatarImage.Validate returns a URI.
        result["avatar"] = RsiAvatarImage.Validate(Text(p, "avatar"))?.AbsoluteUri;
        result["seller"] = Mask(Text(p, "nickname"));
        var trader = traderReference?.Invoke(p);
        if (trader is not null) { result["traderRef"] = trader; }
        result["point"] = Number(p, "point");
        var presence = Long(p, "creatorStatus");
        // Status 1 is online and 2 is in game, a missing status is unknown, and any other value is
        // offline.
        result["presence"] = presence == 1 ? "online" : presence == 2 ? "game" : presence is null ? "unknown" : "offline";
        if (At(p, "itemDetails").ValueKind == JsonValueKind.Array)
        {
            result["items"] = Rows(At(p, "itemDetails"), x => Pick(x, "itemId", "itemName", "thumbnailUrl", "quantity", "unitPrice", "qualityData", "qualityInfo"));
        }
        if (At(p, "wantedItems").ValueKind == JsonValueKind.Array)
        {
            result["wantedItems"] = Rows(At(p, "wantedItems"), x => Pick(x, "itemId", "itemName", "thumbnailUrl", "quantity", "unitPrice", "qualityData"));
        }
        return result;
    }
    /// <summary>
    /// Masks a seller name: null or empty gives null, a name already containing '*' is kept, "abcd"
    /// becomes "a*****d" and a one-character name becomes "*".
    /// </summary>
    private static string? Mask(string? name) => string.IsNullOrEmpty(name) ? null : name.Contains('*') ? name : name.Length >= 2 ? name[..1] + "*****" + name[^1..] : "*";
    /// <summary>
    /// Copies only the named keys from an object, and each key appears in the result, null when
    /// absent. Strings over 16000 characters throw, and an object or array under any requested key
    /// throws, which fails the caller's read.
    /// </summary>
    private static Dictionary<string, object?> Pick(JsonElement p, params string[] keys)
    {
        if (p.ValueKind != JsonValueKind.Object) { throw new JsonException("Invalid public object."); }
        var result = new Dictionary<string, object?>();
        foreach (var key in keys)
        {
            var value = At(p, key);
            if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) { result[key] = null; }
            else if (Numbers.Contains(key)) { result[key] = Number(p, key); }
            else switch (value.ValueKind)
                {
                    case JsonValueKind.String:
                        {
                            var text = value.GetString()!;
                            if (text.Length > 16000) { throw new JsonException("Oversized public text."); }
                            // Tags are stripped before entities are decoded, so an encoded
                            // "&lt;b&gt;" survives as literal text. The regex has a 100 ms timeout
                            // against pathological input.
                            text = Regex.Replace(text, "<[^>]*>", "", RegexOptions.None, TimeSpan.FromMilliseconds(100));
                            // Decoding runs last, so entities such as "&amp;" reach the host as
                            // plain characters.
                            text = WebUtility.HtmlDecode(text);
                            result[key] = text;
                            // Display text fields get a Traditional Chinese copy under the same
                            // key plus "Hant".
                            if (key is "itemName" or "name" or "description" or "title" or "content" or "locationName" or "blueprintNameCn") { result[key + "Hant"] = Traditional(text); }
                            break;
                        }
                    case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False:
                        // Numbers and booleans are cloned because the source document may be
                        // disposed after projection.
                        result[key] = value.Clone();
                        break;
                    default:
                        throw new JsonException("Unexpected public field.");
                }
        }
        return result;
    }
    /// <summary>
    /// Returns a default (Undefined) element for non-objects and missing keys, so nested lookups
    /// such as At(At(x, "a"), "b") never throw.
    /// </summary>
    internal static JsonElement At(JsonElement p, string key) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(key, out var v) ? v : default;
    private static string? Text(JsonElement p, string key) => At(p, key).ValueKind == JsonValueKind.String ? At(p, key).GetString() : null;
    private static long? Long(JsonElement p, string key) => MarketplaceJson.TryGetInt64Safe(At(p, key));
    /// <summary>
    /// Accepts JSON numbers or numeric strings within ±9007199254740991 and returns an invariant
    /// decimal string, so "1e3" becomes "1000"; anything else throws.
    /// </summary>
    private static string? Number(JsonElement p, string key)
    {
        var v = At(p, key);
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) { return null; }
        if (decimal.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && Math.Abs(n) <= 9007199254740991m)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }
        throw new JsonException("Invalid public number.");
    }

    /// <summary>
    /// Converts text with the native mapping on Windows and returns it unchanged elsewhere or when
    /// empty. The buffer allows twice the input length plus room for the terminator, since length
    /// -1 makes the call include it.
    /// </summary>
    internal static string Traditional(string value)
    {
        if (!OperatingSystem.IsWindows() || value.Length == 0) { return value; }
        var destination = new StringBuilder(value.Length * 2 + 2);
        return LCMapStringEx("zh-TW", 0x04000000, value, -1, destination, destination.Capacity, IntPtr.Zero, IntPtr.Zero, 0) > 0 ? destination.ToString() : value;
    }

    /// <summary>
    /// Lists attachments that fit an item's barrel, optics and underbarrel ports. A port matches by
    /// name or by listed type, and one query runs per match. Sizes must lie in 0–100 with min ≤
    /// max, and required tags must be at most 20 strings of at most 100 characters without commas,
    /// since they are sent comma-joined. Any invalid port returns an empty "unsupported" result.
    /// </summary>
    private async Task<object> Attachments(long id, string language, CancellationToken ct)
    {
        var product = await Get("product/items/get?id=" + id, ct);
        var ports = At(At(product, "extendedAttrs"), "ports");
        if (ports.ValueKind != JsonValueKind.Array || ports.GetArrayLength() > 32) { return new { items = Array.Empty<object>(), unsupported = "attachmentPorts" }; }
        var rows = new Dictionary<long, object>();
        var filters = new List<object>();
        foreach (var port in ports.EnumerateArray())
        {
            var types = At(port, "types");
            foreach (var (type, module) in new[] { ("Barrel", "barrel"), ("IronSight", "optics"), ("BottomAttachment", "underbarrel") })
            {
                if (Text(port, "name") == module || types.ValueKind == JsonValueKind.Array && types.EnumerateArray().Any(t => t.ValueKind == JsonValueKind.String && t.GetString() == type))
                {
                    var min = Long(port, "minSize");
                    var max = Long(port, "maxSize");
                    // The pattern reads as (not >= 0) or (> 100), so a missing or negative minimum
                    // fails as well.
                    if (min is not >= 0 or > 100 || max is null or > 100 || max < min) { return new { items = Array.Empty<object>(), unsupported = "attachmentSizes" }; }
                    var required = At(port, "requiredTags");
                    if (required.ValueKind is not (JsonValueKind.Array or JsonValueKind.Null or JsonValueKind.Undefined) || required.ValueKind == JsonValueKind.Array && (required.GetArrayLength() > 20 || required.EnumerateArray().Any(t => t.ValueKind != JsonValueKind.String || t.GetString()!.Length > 100 || t.GetString()!.Contains(',')))) { return new { items = Array.Empty<object>(), unsupported = "attachmentTags" }; }
                    var tags = required.ValueKind == JsonValueKind.Array ? string.Join(",", required.EnumerateArray().Select(t => t.GetString()!)) : "";
                    var data = await Get("product/items/weapon-attachments?subType=" + type + "&minSize=" + min + "&maxSize=" + max + "&requiredTags=" + Uri.EscapeDataString(tags) + "&language=" + language, ct);
                    filters.Add(new { module = type, minSize = min, maxSize = max, requiredTags = tags });
                    if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 1000) { throw new JsonException("Invalid attachments."); }
                    foreach (var item in data.EnumerateArray())
                    {
                        var itemId = Long(item, "id");
                        // Keyed by id, so an attachment that fits several ports appears once.
                        if (itemId is > 0) { rows[itemId.Value] = Item(item); }
                    }
                }
            }
        }
        // When no port matched any module, the reply is marked unsupported even though no query
        // failed.
        return new { items = rows.Values.ToArray(), total = rows.Count, filters, unsupported = filters.Count == 0 ? "attachmentPorts" : null };
    }

    /// <summary>
    /// Blueprints are looked up by the item's uuid, which must parse as a GUID; otherwise an empty
    /// unsupported result is returned without a second request.
    /// </summary>
    private async Task<object> Blueprints(long id, int page, CancellationToken ct)
    {
        var material = Text(await Get("product/items/get?id=" + id, ct), "uuid");
        if (!Guid.TryParse(material, out _)) { return new { items = Array.Empty<object>(), unsupported = "materialIdentity" }; }
        return Page(await Get("product/blueprint/page?pageNo=" + page + "&pageSize=20&materialGuid=" + Uri.EscapeDataString(material), ct), p => Pick(p, "id", "blueprintName", "blueprintNameCn", "thumbnailUrl"));
    }
}
