// Stand-in for the game platform's missions and blueprints catalogue (app-api/product/blueprint/*).
// It keeps in memory the missions and blueprints that the platform's editors post to /catalog/missions
// and /catalog/blueprints (each a JSON object in the platform's own fields) and answers the catalogue
// reads from them: pages with keyword and field filters (and the blueprints that use a material,
// by the material guids a blueprint lists), filter options, details, and the missions that reward a
// blueprint. A mission is filtered by its missionType, systems, category, factionName, issuerName,
// blueprintPoolGuid (with its blueprintPoolName), illegal, canBeShared and rewardBlueprints; a
// blueprint by its categoryName, subcategory, grade, manufacturer, itemClass and whether a held
// mission rewards it. Each option list is built from the held missions and blueprints.
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class CatalogStandIn
{
    private readonly object _gate = new();
    private readonly List<JsonObject> _missions = [];
    private readonly List<JsonObject> _blueprints = [];

    internal void Map(WebApplication app)
    {
        app.MapPost("/catalog/missions", async (HttpContext http) => Add(_missions, await http.Request.ReadFromJsonAsync<JsonObject>()));
        app.MapPost("/catalog/blueprints", async (HttpContext http) => Add(_blueprints, await http.Request.ReadFromJsonAsync<JsonObject>()));
        app.MapGet("/app-api/product/blueprint/mission-page", (HttpContext http) =>
        {
            var q = http.Request.Query;
            lock (_gate)
            {
                var rows = _missions.Where(m => Matches(m, "title", q["keyword"]) && Equal(m, "missionType", q["missionType"])
                    && (string.IsNullOrEmpty(q["system"]) || Strings(m, "systems").Contains(q["system"].ToString()))
                    && Equal(m, "category", q["category"]) && Equal(m, "factionName", q["faction"]) && Equal(m, "issuerName", q["issuer"])
                    && Is((bool?)m["illegal"] ?? false, q["illegal"]) && Is((bool?)m["canBeShared"] ?? false, q["canBeShared"])
                    && (string.IsNullOrEmpty(q["blueprintPoolGuid"]) || string.Equals((string?)m["blueprintPoolGuid"], q["blueprintPoolGuid"], StringComparison.OrdinalIgnoreCase))
                    && Is(Rewards(m).Length > 0, q["hasBlueprintRewards"]));
                rows = q["sortField"] == "title" ? rows.OrderBy(m => (string?)m["title"], StringComparer.Ordinal)
                    : rows.OrderBy(m => (long?)m["rewardUec"] ?? 0);
                if (q["sortOrder"] != "asc") rows = rows.Reverse();
                return Page(rows.ToList(), q);
            }
        });
        app.MapGet("/app-api/product/blueprint/mission-filters", () =>
        {
            lock (_gate)
                return Platform.Ok(new
                {
                    missionTypes = _missions.Select(m => (string?)m["missionType"]).OfType<string>().Distinct().ToArray(),
                    systems = _missions.SelectMany(m => Strings(m, "systems")).Distinct().ToArray(),
                    missionTypeOptions = Options("missionType"),
                    categories = Options("category"), factions = Options("factionName"), issuers = Options("issuerName"),
                    blueprintPools = _missions.Where(m => m["blueprintPoolGuid"] is not null).GroupBy(m => m["blueprintPoolGuid"]!.ToString())
                        .Select(pool => new { poolGuid = pool.Key, poolName = (string?)pool.First()["blueprintPoolName"], missionCount = pool.Count() }).ToArray(),
                });
        });
        app.MapGet("/app-api/product/blueprint/mission-by-guid", (string guid) =>
        {
            lock (_gate) return One(_missions.FirstOrDefault(m => string.Equals((string?)m["missionGuid"], guid, StringComparison.OrdinalIgnoreCase)));
        });
        app.MapGet("/app-api/product/blueprint/page", (HttpContext http) =>
        {
            var q = http.Request.Query;
            lock (_gate)
                return Page(_blueprints.Where(b => Matches(b, "blueprintName", q["keyword"]) && Equal(b, "categoryName", q["categoryName"])
                    && Equal(b, "grade", q["grade"]) && Equal(b, "manufacturer", q["manufacturer"])
                    && Equal(b, "subcategory", q["subcategory"]) && Equal(b, "itemClass", q["itemClass"])
                    && Is(RewardedBy(b).Any(), q["isReward"])
                    && (string.IsNullOrEmpty(q["materialGuid"]) || Strings(b, "materialGuids").Contains(q["materialGuid"].ToString()))).ToList(), q);
        });
        app.MapGet("/app-api/product/blueprint/filter-options", (string? categoryName, string? subcategory) =>
        {
            lock (_gate)
            {
                var rows = _blueprints.Where(b => Equal(b, "categoryName", categoryName) && Equal(b, "subcategory", subcategory)).ToList();
                return Platform.Ok(new
                {
                    grades = Distinct(rows, "grade"), manufacturers = Distinct(rows, "manufacturer"), itemClasses = Distinct(rows, "itemClass"),
                    // The mission types that reward the blueprints, with how many of them each rewards.
                    missionTypes = rows.SelectMany(b => RewardedBy(b).Select(m => (Blueprint: b, Mission: m))).Where(p => p.Mission["missionType"] is not null)
                        .GroupBy(p => p.Mission["missionType"]!.ToString()).Select(type => new
                        {
                            name = type.Key, nameCn = (string?)type.First().Mission["missionTypeCn"], count = type.Select(p => p.Blueprint).Distinct().Count(),
                            missionTypeCn = (string?)type.First().Mission["missionTypeCn"],
                        }).ToArray(),
                });
            }
        });
        app.MapGet("/app-api/product/blueprint/get-detail", (long id) =>
        {
            lock (_gate) return One(_blueprints.FirstOrDefault(b => (long?)b["id"] == id));
        });
        app.MapGet("/app-api/product/blueprint/reward-mission-details", (long id) =>
        {
            lock (_gate)
                return Platform.Ok(_missions.Where(m => m["rewardBlueprints"] is JsonArray rewards
                    && rewards.Any(r => (long?)r?["id"] == id)).ToArray());
        });
    }

    private IResult Add(List<JsonObject> rows, JsonObject? row)
    {
        if (row is null) return Results.BadRequest();
        lock (_gate) rows.Add(row);
        return Results.Ok();
    }

    private static IResult Page(List<JsonObject> rows, IQueryCollection q)
    {
        var page = int.TryParse(q["pageNo"], out var number) && number > 0 ? number : 1;
        var size = int.TryParse(q["pageSize"], out var count) && count > 0 ? count : 20;
        return Platform.Ok(new { list = rows.Skip((page - 1) * size).Take(size).ToArray(), total = rows.Count });
    }

    /// <summary>
    /// An unknown id or guid is answered as the platform answers it: a result code, no data.
    /// </summary>
    private static IResult One(JsonObject? row) =>
        row is null ? Results.Json(new { code = 404, data = (object?)null, msg = "not found" }) : Platform.Ok(row);

    private static bool Matches(JsonObject row, string field, string? keyword) =>
        string.IsNullOrEmpty(keyword) || ((string?)row[field])?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true;

    private static bool Equal(JsonObject row, string field, string? value) =>
        string.IsNullOrEmpty(value) || row[field]?.ToString() == value;

    private static string[] Strings(JsonObject row, string field) =>
        row[field] is JsonArray values ? [.. values.Select(v => v?.ToString()).OfType<string>()] : [];

    /// <summary>
    /// The ids of the blueprints a mission rewards.
    /// </summary>
    private static long?[] Rewards(JsonObject mission) =>
        mission["rewardBlueprints"] is JsonArray rewards ? [.. rewards.Select(r => (long?)r?["id"])] : [];

    /// <summary>
    /// The held missions that reward a blueprint.
    /// </summary>
    private IEnumerable<JsonObject> RewardedBy(JsonObject blueprint) => _missions.Where(m => Rewards(m).Contains((long?)blueprint["id"]));

    /// <summary>
    /// The values of a mission field (its label, and its Chinese label from the field's Cn twin)
    /// with how many held missions carry each.
    /// </summary>
    private object[] Options(string field) =>
        [.. _missions.Where(m => m[field] is not null).GroupBy(m => m[field]!.ToString())
            .Select(g => new { value = g.Key, label = g.Key, labelCn = (string?)g.First()[field + "Cn"], missionCount = g.Count() })];

    /// <summary>
    /// Whether a row's flag is the one asked for ("true" or "false"), when one is asked for.
    /// </summary>
    private static bool Is(bool flag, string? wanted) => string.IsNullOrEmpty(wanted) || flag == (wanted == "true");

    private static string[] Distinct(List<JsonObject> rows, string field) =>
        [.. rows.Select(r => r[field]?.ToString()).OfType<string>().Distinct()];
}
