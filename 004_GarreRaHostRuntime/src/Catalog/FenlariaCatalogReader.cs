/*
 * Fetches catalogue data over HTTPS for a fixed set of named operations and returns it as a
 * projected JSON envelope. Request validates the caller's JSON and turns it into a canonical
 * route, a cache lifetime and a refresh flag. ReadAsync serves a fresh cached value or joins a
 * fetch already running for the same route. Otherwise it takes a network lease, passes a request
 * budget and a process-wide slot, and starts FetchAsync in the background. FetchAsync downloads
 * and checks the response, caches it, releases the slot and completes the shared task. Dispose
 * stops further caching and cancels fetches still running.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace GarreRa.HostRuntime.Catalog;

internal sealed class FenlariaCatalogReader : IDisposable
{
    /// <summary>
    /// Request rejects any operation not in this set; each name maps to one relative path and one
    /// set of allowed parameters.
    /// </summary>
    internal static readonly IReadOnlySet<string> Operations = new HashSet<string>(StringComparer.Ordinal) { "missions.page", "missions.filters", "missions.detail", "blueprints.page", "blueprints.filters", "blueprints.detail", "blueprints.missions" };
    /// <summary>
    /// Process-wide limit of two concurrent fetches across all readers. Admit takes a slot without
    /// waiting, and FetchAsync's finally block returns it.
    /// </summary>
    private static readonly SemaphoreSlim GlobalSlots = new(2, 2);
    /// <summary>
    /// Used only when no TimeProvider is injected, so readers on the system clock share one
    /// per-second and hourly allowance.
    /// </summary>
    private static readonly CatalogRequestBudget SharedBudget = new(TimeProvider.System);
    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly TimeProvider _time;
    private readonly Func<Lifecycle.DeviceNetworkAdmission?>? _network;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by route. At is a TimeProvider timestamp, and expired entries are removed only when
    /// ReadAsync runs.
    /// </summary>
    private readonly Dictionary<string, (JsonElement Value, long At, TimeSpan Ttl)> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight fetches keyed by route, so concurrent callers for the same route share one HTTP
    /// request.
    /// </summary>
    private readonly Dictionary<string, Task<JsonElement>> _pending = new(StringComparer.Ordinal);
    private readonly CatalogRequestBudget _budget;
    /// <summary>
    /// Applied per fetch through CancelAfter. The HttpClient timeout is infinite, so this is the
    /// only time limit.
    /// </summary>
    internal TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(18);
    private bool _disposed;

    internal FenlariaCatalogReader(Uri baseUri, HttpMessageHandler? handler = null, TimeProvider? time = null, Func<Lifecycle.DeviceNetworkAdmission?>? network = null, CatalogRequestBudget? budget = null)
    {
        // Accepts only an https base with no credentials, query or fragment, because routes and
        // their queries are appended to it.
        if (baseUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(baseUri.UserInfo) || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment)) throw new ArgumentException("HTTPS origin required.");
        _base = baseUri;
        _time = time ?? TimeProvider.System;
        _network = network;
        _budget = budget ?? (time is null ? SharedBudget : new CatalogRequestBudget(_time));
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    internal static (string Route, TimeSpan Ttl, bool Refresh) Request(string operation, JsonElement input)
    {
        // The 4096 limit counts characters of the raw JSON text, including whitespace.
        if (!Operations.Contains(operation) || input.ValueKind != JsonValueKind.Object || input.GetRawText().Length > 4096) throw new ArgumentException("Invalid catalogue request.");
        var names = input.EnumerateObject().Select(p => p.Name).ToArray();
        // Duplicate property names are rejected so that each name contributes one value.
        if (names.Distinct(StringComparer.Ordinal).Count() != names.Length) throw new ArgumentException();
        var allowed = operation switch
        {
            "missions.page" => new[] { "keyword", "missionType", "system", "category", "faction", "issuer", "blueprintPoolGuid", "hasBlueprintRewards", "canBeShared", "illegal", "sortField", "sortOrder", "pageNo", "pageSize" },
            "blueprints.page" => new[] { "keyword", "categoryName", "subcategory", "manufacturer", "itemClass", "grade", "isReward", "pageNo", "pageSize" },
            "blueprints.filters" => new[] { "categoryName", "subcategory" },
            "missions.detail" => new[] { "guid" },
            "blueprints.detail" or "blueprints.missions" => new[] { "id" }, _ => Array.Empty<string>() };
        // schemaVersion and refresh are accepted for every operation. missions.filters accepts
        // nothing else, because its allowed list is empty.
        if (names.Any(n => n is not ("schemaVersion" or "refresh") && !allowed.Contains(n))) throw new ArgumentException();
        // Ordinal sorting makes the query canonical, so inputs with the same values give the same
        // cache key. For example, {"pageSize":20,"keyword":"x"} becomes
        // keyword=x&pageNo=1&pageSize=20.
        SortedDictionary<string, string> values = new(StringComparer.Ordinal);
        foreach (var p in input.EnumerateObject())
        {
            switch (p.Name)
            {
                // schemaVersion must be the number 1. It is checked but never sent.
                case "schemaVersion": if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out int v) || v != 1) throw new ArgumentException(); break;
                case "refresh": if (p.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new ArgumentException(); break;
                case "hasBlueprintRewards" or "canBeShared" or "illegal" or "isReward": if (p.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new ArgumentException(); values[p.Name] = p.Value.GetBoolean() ? "true" : "false"; break;
                // pageNo must be from 1 to 10000, pageSize may only be 20, and id must be at least
                // 1.
                case "id" or "pageNo" or "pageSize": if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt64(out long number) || number < 1 || p.Name == "pageNo" && number > 10000 || p.Name == "pageSize" && number != 20) throw new ArgumentException(); values[p.Name] = number.ToString(CultureInfo.InvariantCulture); break;
                // Strings are trimmed before their limits are checked. Only an empty subcategory
                // is dropped; other empty strings are sent as empty values.
                default: if (p.Value.ValueKind != JsonValueKind.String) throw new ArgumentException(); var text = p.Value.GetString()!.Trim(); if (text.Length > 200 || text.Any(char.IsControl) || p.Name == "category" && text.Length > 64 || p.Name == "blueprintPoolGuid" && !Guid.TryParseExact(text, "D", out _)) throw new ArgumentException(); if (p.Name != "subcategory" || text.Length > 0) values[p.Name] = text; break;
            }
        }
        // The detail guid may be in any format Guid.TryParse accepts, unlike blueprintPoolGuid,
        // which requires the hyphenated D form.
        if (operation == "missions.detail" && (!values.TryGetValue("guid", out var guid) || !Guid.TryParse(guid, out _))) throw new ArgumentException();
        if ((operation == "blueprints.detail" || operation == "blueprints.missions") && !values.ContainsKey("id")) throw new ArgumentException();
        // Paged operations always send pageSize=20 and default to page 1.
        if (operation.EndsWith(".page", StringComparison.Ordinal)) { values.TryAdd("pageNo", "1"); values["pageSize"] = "20"; }
        // Sorting defaults to rewardUec descending. Supplied values outside the two fields and two
        // orders are rejected.
        if (operation == "missions.page") { values.TryAdd("sortField", "rewardUec"); values.TryAdd("sortOrder", "desc"); if (values["sortField"] is not ("rewardUec" or "title") || values["sortOrder"] is not ("asc" or "desc")) throw new ArgumentException(); }
        // The filter request always carries categoryName, as an empty value if the caller omitted
        // it.
        if (operation == "blueprints.filters") values.TryAdd("categoryName", "");
        // blueprints.missions is the only operation that reaches the default path.
        var path = operation switch { "missions.page" => "mission-page", "missions.filters" => "mission-filters", "missions.detail" => "mission-by-guid", "blueprints.page" => "page", "blueprints.filters" => "filter-options", "blueprints.detail" => "get-detail", _ => "reward-mission-details" };
        var query = string.Join("&", values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        // Filters are cached for an hour, pages for ten minutes, and details and reward missions
        // for thirty minutes.
        var ttl = operation.EndsWith(".filters", StringComparison.Ordinal) ? TimeSpan.FromHours(1) : operation.EndsWith(".page", StringComparison.Ordinal) ? TimeSpan.FromMinutes(10) : TimeSpan.FromMinutes(30);
        return (path + (query.Length == 0 ? "" : "?" + query), ttl, CatalogProjection.At(input, "refresh").ValueKind == JsonValueKind.True);
    }

    internal Task<JsonElement> ReadAsync(string operation, JsonElement input, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var (route, ttl, refresh) = Request(operation, input);
        Task<JsonElement> task; TaskCompletionSource<JsonElement>? source = null; Lifecycle.DeviceNetworkAdmission.Lease? lease = null;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Refresh drops only the cached value; a fetch already running for the route is still
            // joined.
            if (refresh) _cache.Remove(route);
            // WaitAsync lets the caller's token cancel only that caller's wait, not the shared
            // fetch.
            if (_pending.TryGetValue(route, out task!)) return task.WaitAsync(token);
            var now = _time.GetTimestamp();
            foreach (var key in _cache.Where(p => _time.GetElapsedTime(p.Value.At, now) >= p.Value.Ttl).Select(p => p.Key).ToArray()) _cache.Remove(key);
            if (_cache.TryGetValue(route, out var cached)) return Task.FromResult(cached.Value);
            // A null admission or lease fails the read before a budget slot is taken.
            if (_network is not null) { lease = _network()?.Enter(_lifetime.Token); if (lease is null) throw new CatalogReadException("catalog.unavailable"); }
            // A refused budget releases the lease here. Once admitted, the slot stays held until
            // FetchAsync finishes.
            try { _budget.Admit(GlobalSlots); }
            catch { lease?.Dispose(); throw; }
            // Asynchronous continuations keep waiters from running inside FetchAsync when it
            // completes the task.
            source = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously); task = source.Task; _pending.Add(route, task);
        }
        // Started outside the lock and not awaited. FetchAsync catches its own failures and
        // reports them through source.
        _ = FetchAsync(operation, route, ttl, source, lease);
        return task.WaitAsync(token);
    }

    private async Task FetchAsync(string operation, string route, TimeSpan ttl, TaskCompletionSource<JsonElement> source, Lifecycle.DeviceNetworkAdmission.Lease? lease)
    {
        JsonElement value = default;
        Exception? failure = null;
        try
        {
            using var admitted = lease;
            // The fetch ends on reader disposal, lease cancellation, or after Timeout, whichever
            // comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, admitted?.Token ?? CancellationToken.None);
            cts.CancelAfter(Timeout);
            admitted?.RequireCurrent();
            // The route is resolved relative to the base. A base path without a trailing slash
            // loses its last segment.
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_base, "app-api/product/blueprint/" + route));
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
            // HTTP 429 keeps the rate_limited code; every other failure is reported as
            // catalog.unavailable.
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new CatalogReadException("catalog.rate_limited");
            response.EnsureSuccessStatusCode();
            var declared = response.Content.Headers.ContentLength;
            // Rejects an oversized declared length early. Bodies with no declared length are
            // capped by the read loop.
            if (declared > 1048576) throw new JsonException();
            await using var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            using var memory = new MemoryStream();
            var buffer = new byte[16384]; int count;
            while ((count = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false)) > 0)
            {
                // Stops reading once the body would exceed 1 MiB, whatever length was declared.
                if (memory.Length + count > 1048576) throw new JsonException();
                memory.Write(buffer, 0, count);
            }
            using JsonDocument document = JsonDocument.Parse(memory.ToArray(), new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            var rawCode = CatalogProjection.At(root, "code");
            // The payload counts as valid only when code is the number 0.
            if (rawCode.ValueKind != JsonValueKind.Number || !rawCode.TryGetInt32(out int code) || code != 0) throw new JsonException();
            // Serializing produces a new element that does not depend on document, which is
            // disposed when the method ends.
            value = JsonSerializer.SerializeToElement(new { schemaVersion = 1, data = CatalogProjection.Project(operation, CatalogProjection.At(root, "data")) });
            // After Dispose, results are still returned to waiters but are not cached.
            lock (_sync) if (!_disposed) _cache[route] = (value, _time.GetTimestamp(), ttl);
        }
        catch (Exception exception) { failure = exception is CatalogReadException typed ? typed : new CatalogReadException("catalog.unavailable"); }
        finally { GlobalSlots.Release(); }
        // The cache entry is written before the pending entry is removed, so a later caller finds
        // one or the other.
        lock (_sync) _pending.Remove(route);
        if (failure is null) source.TrySetResult(value); else source.TrySetException(failure);
    }

    /// <summary>
    /// Cancelling _lifetime aborts running fetches; their waiters receive catalog.unavailable.
    /// </summary>
    public void Dispose() { lock (_sync) { if (_disposed) return; _disposed = true; _cache.Clear(); } _lifetime.Cancel(); _http.Dispose(); }
}

/// <summary>
/// Code carries the reason string that callers can inspect; the message is the same for every
/// reason.
/// </summary>
internal sealed class CatalogReadException(string code) : Exception("Catalogue read unavailable.") { internal string Code { get; } = code; }

/// <summary>
/// Limits sends to one per second and 120 per rolling hour, and also requires a free concurrency
/// slot.
/// </summary>
internal sealed class CatalogRequestBudget(TimeProvider time)
{
    private TimeProvider _time = time;
    private readonly object _sync = new();
    private readonly Queue<long> _sent = new();
    private long? _last;
    internal void Admit(SemaphoreSlim slots)
    {
        lock (_sync)
        {
            var now = _time.GetTimestamp();
            while (_sent.TryPeek(out long oldest) && _time.GetElapsedTime(oldest, now) >= TimeSpan.FromHours(1)) _sent.Dequeue();
            // For example, a request 0.5 s after the last admitted one, or with 120 sends recorded
            // in the past hour, is refused.
            if (_last.HasValue && _time.GetElapsedTime(_last.Value, now) < TimeSpan.FromSeconds(1) || _sent.Count >= 120) throw new CatalogReadException("catalog.rate_limited");
            // The slot is tried only after the rate checks pass, and a send is recorded only once
            // the slot is held.
            if (!slots.Wait(0)) throw new CatalogReadException("catalog.rate_limited");
            _sent.Enqueue(now); _last = now;
        }
    }
}
