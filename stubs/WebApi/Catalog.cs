// Stand-in for the game platform's missions and blueprints catalogue (app-api/product/blueprint/*).
// It keeps in memory the missions and blueprints that the platform's editors post to /catalog/missions
// and /catalog/blueprints (each a JSON object in the platform's own fields) and answers the catalogue
// reads from them: pages with keyword and field filters (and the blueprints that use a material,
// by the material guids a blueprint lists), filter options, details, and the missions that reward a
// blueprint.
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
                    && (string.IsNullOrEmpty(q["system"]) || Strings(m, "systems").Contains(q["system"].ToString())));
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
                    && (string.IsNullOrEmpty(q["materialGuid"]) || Strings(b, "materialGuids").Contains(q["materialGuid"].ToString()))).ToList(), q);
        });
        app.MapGet("/app-api/product/blueprint/filter-options", (string? categoryName) =>
        {
            lock (_gate)
            {
                var rows = _blueprints.Where(b => Equal(b, "categoryName", categoryName)).ToList();
                return Platform.Ok(new
                {
                    grades = Distinct(rows, "grade"), manufacturers = Distinct(rows, "manufacturer"), itemClasses = Distinct(rows, "itemClass"),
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

    private static string[] Distinct(List<JsonObject> rows, string field) =>
        [.. rows.Select(r => r[field]?.ToString()).OfType<string>().Distinct()];
}
