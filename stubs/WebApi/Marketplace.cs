// Stand-in for the game platform's marketplace (app-api/sc/* and app-api/product/items/*, the
// timezone and item acquisition lists). It keeps in memory what the platform's editors post (items,
// categories, trade locations, timezones, acquisition notes: /market/{collection}, each a JSON object
// in the platform's own fields) and the orders traders place (/market/orders as from the website)
// and answers the public reads from them; order counts, best prices, trends and trending items are
// worked out from the orders held.
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class MarketplaceStandIn(Platform platform)
{
    private static readonly string[] Collections = ["items", "categories", "locations", "timezones", "acquisitions"];
    private readonly object _gate = new();
    private readonly Dictionary<string, List<JsonObject>> _held = Collections.ToDictionary(c => c, _ => new List<JsonObject>());
    private readonly List<JsonObject> _orders = [];
    private readonly CatalogStandIn _catalog = new();
    private long _nextOrder = 5000;

    private List<JsonObject> Items => _held["items"];

    internal void Map(WebApplication app)
    {
        _catalog.Map(app);
        app.MapPost("/market/{collection}", async (string collection, HttpContext http) =>
        {
            var row = await http.Request.ReadFromJsonAsync<JsonObject>();
            if (row is null) return Results.BadRequest();
            lock (_gate)
            {
                if (collection == "orders") Place(row, null);
                else if (_held.TryGetValue(collection, out var rows)) rows.Add(row);
                else return Results.NotFound();
            }
            return Results.Json(row);
        });
        app.MapGet("/app-api/product/items/category-list", () => { lock (_gate) return Platform.Ok(_held["categories"].ToArray()); });
        app.MapGet("/app-api/member/timezone/list", () => { lock (_gate) return Platform.Ok(_held["timezones"].ToArray()); });
        app.MapGet("/app-api/member/item/acquisition/list", (long itemId) =>
        {
            lock (_gate) return Platform.Ok(_held["acquisitions"].Where(a => (long?)a["itemId"] == itemId).ToArray());
        });
        app.MapGet("/app-api/sc/address/simple-page", (HttpContext http) =>
        {
            lock (_gate) return Page(_held["locations"].Where(l => Contains(l, http.Request.Query["keyword"], "name", "nameEn")).ToList(), http.Request.Query);
        });
        app.MapGet("/app-api/product/items/get", (long id) =>
        {
            lock (_gate) return Items.FirstOrDefault(i => (long?)i["id"] == id) is { } item ? Platform.Ok(Counted(item)) : Missing();
        });
        app.MapGet("/app-api/product/items/search-list", (HttpContext http) =>
        {
            var q = http.Request.Query;
            lock (_gate)
            {
                var rows = Items.Select(Counted).Where(i => Contains(i, q["keyword"], "itemName", "itemNameEn")
                    && (string.IsNullOrEmpty(q["categoryId"]) || i["categoryId"]?.ToString() == q["categoryId"]));
                var listed = (JsonObject i) => (long)i["sellOrderCount"]! + (long)i["buyOrderCount"]!;
                if (long.TryParse(q["minOrderCount"], out var least)) rows = rows.Where(i => listed(i) >= least);
                if (long.TryParse(q["maxOrderCount"], out var most)) rows = rows.Where(i => listed(i) <= most);
                return Page(rows.ToList(), q);
            }
        });
        app.MapGet("/app-api/product/items/hot-words", () =>
        {
            lock (_gate) return Platform.Ok(Items.OrderByDescending(i => Active(i).Count()).Take(10)
                .Select(i => new { itemId = (long?)i["id"], itemName = (string?)i["itemName"], itemNameEn = (string?)i["itemNameEn"] }).ToArray());
        });
        app.MapGet("/app-api/product/items/weapon-attachments", (string subType, int minSize, int maxSize) =>
        {
            lock (_gate) return Platform.Ok(Items.Where(i => (string?)i["subType"] == subType && (int?)i["size"] is { } size
                && size >= minSize && size <= maxSize).ToArray());
        });
        app.MapGet("/app-api/sc/orders/page", (HttpContext http) =>
        {
            var q = http.Request.Query;
            lock (_gate)
            {
                var rows = _orders.Where(o => (int?)o["status"] == 1 && Equal(o, "creatorType", q["creatorType"]) && Equal(o, "displayType", q["displayType"])
                    && (string.IsNullOrEmpty(q["productId"]) || ItemId(o)?.ToString() == q["productId"])
                    && (string.IsNullOrEmpty(q["categoryId"]) || Item(ItemId(o))?["categoryId"]?.ToString() == q["categoryId"])
                    && Contains(o, q["keyword"], "itemName") && Within(Quality(o), q["minQuality"], q["maxQuality"]));
                rows = q["sortType"] == "price" ? rows.OrderBy(o => (decimal?)o["unitPrice"] ?? 0) : rows.OrderBy(o => (long?)o["id"] ?? 0);
                if (q["sortOrder"] == "desc") rows = rows.Reverse();
                return Page(rows.ToList(), q);
            }
        });
        app.MapGet("/app-api/sc/orders/get", (string orderNumber) =>
        {
            lock (_gate) return _orders.FirstOrDefault(o => (string?)o["orderNumber"] == orderNumber) is { } order ? Platform.Ok(order) : Missing();
        });
        app.MapGet("/app-api/sc/orders/trending-items", (int? pageSize) =>
        {
            lock (_gate)
                return Platform.Ok(Items.Where(i => Active(i).Any()).OrderByDescending(i => Active(i).Count()).Take(pageSize ?? 15).Select(i => new
                {
                    id = (long?)i["id"], itemName = (string?)i["itemName"], itemNameEn = (string?)i["itemNameEn"], thumbnailUrl = (string?)i["thumbnailUrl"],
                    price = Best(i, 1) ?? Best(i, 0), sellPrice = Best(i, 1), buyPrice = Best(i, 0), orderCount = Active(i).Count(),
                }).ToArray());
        });
        app.MapGet("/app-api/sc/orders/price-trend-v2", (long productId) =>
        {
            lock (_gate)
            {
                var rows = _orders.Where(o => ItemId(o) == productId).ToList();
                decimal? Weighted(int side)
                {
                    var sided = rows.Where(o => (int?)o["creatorType"] == side).ToList();
                    var quantity = sided.Sum(o => (decimal?)o["remainingQuantity"] ?? 1);
                    return sided.Count == 0 ? null : sided.Sum(o => ((decimal?)o["unitPrice"] ?? 0) * ((decimal?)o["remainingQuantity"] ?? 1)) / quantity;
                }
                return Platform.Ok(new
                {
                    overallPrice = rows.Count == 0 ? (decimal?)null : rows.Average(o => (decimal?)o["unitPrice"] ?? 0),
                    sellVWAP = Weighted(1), buyVWAP = Weighted(0),
                    trendData = rows.GroupBy(o => ((string?)o["createTime"])?[..10]).Select(day => new
                    {
                        date = day.Key,
                        sellPrice = day.Where(o => (int?)o["creatorType"] == 1).Select(o => (decimal?)o["unitPrice"]).Min(),
                        buyPrice = day.Where(o => (int?)o["creatorType"] == 0).Select(o => (decimal?)o["unitPrice"]).Max(),
                        transactionVolume = day.Count(),
                    }).ToArray(),
                });
            }
        });
    }

    /// <summary>
    /// Holds an order: a number, active, its time, and its first item's name and image from the
    /// item it names.
    /// </summary>
    private JsonObject Place(JsonObject order, Member? creator)
    {
        var id = ++_nextOrder;
        order["id"] = id;
        order["orderNumber"] ??= "SC" + id;
        order["status"] ??= 1;
        order["displayType"] ??= 1;
        order["createTime"] ??= DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        if (creator is not null) { order["creatorId"] = creator.Id; order["nickname"] = creator.Nickname; }
        if (Item(ItemId(order)) is { } item)
        {
            order["itemName"] ??= (string?)item["itemName"];
            order["thumbnailUrl"] ??= (string?)item["thumbnailUrl"];
        }
        _orders.Add(order);
        return order;
    }

    private static long? ItemId(JsonObject order) => order["itemDetails"] is JsonArray { Count: > 0 } details ? (long?)details[0]?["itemId"] : null;

    private static long? Quality(JsonObject order)
    {
        var raw = order["itemDetails"] is JsonArray { Count: > 0 } details ? details[0]?["qualityData"] : null;
        try { return (long?)(raw is JsonValue text && text.TryGetValue<string>(out var json) ? JsonNode.Parse(json) : raw)?["quality"]; }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    private static bool Within(long? quality, string? minimum, string? maximum) =>
        (string.IsNullOrEmpty(minimum) || quality >= long.Parse(minimum)) && (string.IsNullOrEmpty(maximum) || quality <= long.Parse(maximum));

    private JsonObject? Item(long? id) => Items.FirstOrDefault(i => (long?)i["id"] == id);

    private IEnumerable<JsonObject> Active(JsonObject item) => _orders.Where(o => (int?)o["status"] == 1 && ItemId(o) == (long?)item["id"]);

    private decimal? Best(JsonObject item, int side)
    {
        var prices = Active(item).Where(o => (int?)o["creatorType"] == side).Select(o => (decimal?)o["unitPrice"]).ToList();
        return side == 1 ? prices.Min() : prices.Max();
    }

    /// <summary>
    /// The item with its sell and buy order counts as the orders held give them.
    /// </summary>
    private JsonObject Counted(JsonObject item)
    {
        var copy = item.DeepClone().AsObject();
        copy["sellOrderCount"] = Active(item).LongCount(o => (int?)o["creatorType"] == 1);
        copy["buyOrderCount"] = Active(item).LongCount(o => (int?)o["creatorType"] == 0);
        return copy;
    }

    private static IResult Page(List<JsonObject> rows, IQueryCollection q)
    {
        var page = int.TryParse(q["pageNo"], out var number) && number > 0 ? number : 1;
        var size = int.TryParse(q["pageSize"], out var count) && count > 0 ? count : 20;
        return Platform.Ok(new { list = rows.Skip((page - 1) * size).Take(size).ToArray(), total = rows.Count });
    }

    /// <summary>
    /// An unknown item or order is answered as the platform answers it: a result code, no data.
    /// </summary>
    private static IResult Missing() => Results.Json(new { code = 404, data = (object?)null, msg = "not found" });

    private static bool Contains(JsonObject row, string? keyword, params string[] fields) =>
        string.IsNullOrEmpty(keyword) || fields.Any(f => ((string?)row[f])?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true);

    private static bool Equal(JsonObject row, string field, string? value) => string.IsNullOrEmpty(value) || row[field]?.ToString() == value;
}
