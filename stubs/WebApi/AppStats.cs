// Stand-in for the relay's usage statistics: it counts the heartbeats each client id sends (v2, and
// the older v1 that carries no usage) and keeps the overlay seconds it accepts. GET /app-stats shows
// what it counted; POST /app-stats/v2 {"enabled":false} takes v2 away, as an older relay without it
// answers 404.
using System.Collections.Concurrent;
using System.Text.Json;

internal static class AppStats
{
    private sealed record Client(int Heartbeats, int LastProtocol, long OverlaySeconds, bool CountedOnline);

    private static readonly ConcurrentDictionary<string, Client> Clients = new(StringComparer.Ordinal);
    private static volatile bool _v2 = true;

    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/app-stats/v2/heartbeat", async (HttpContext http) => _v2 ? await RecordAsync(http, 2) : Results.NotFound());
        app.MapPost("/api/app-stats/heartbeat", (HttpContext http) => RecordAsync(http, 1));
        app.MapGet("/app-stats", () => Results.Json(Clients));
        app.MapPost("/app-stats/v2", async (HttpContext http) =>
        {
            _v2 = (await http.Request.ReadFromJsonAsync<JsonElement>()).GetProperty("enabled").GetBoolean();
            return Results.NoContent();
        });
    }

    private static async Task<IResult> RecordAsync(HttpContext http, int protocol)
    {
        var body = await http.Request.ReadFromJsonAsync<JsonElement>();
        if (body.ValueKind != JsonValueKind.Object
            || !body.TryGetProperty("clientId", out var id) || !Guid.TryParseExact(id.GetString(), "N", out _)
            || !body.TryGetProperty("overlayUsageSeconds", out var seconds) || !seconds.TryGetInt64(out var used) || used is < 0 or > 300
            || !body.TryGetProperty("countOnline", out var online) || online.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return Results.BadRequest();
        var accepted = protocol == 2 ? used : 0;
        Clients.AddOrUpdate(id.GetString()!, _ => new(1, protocol, accepted, online.GetBoolean()),
            (_, old) => new(old.Heartbeats + 1, protocol, old.OverlaySeconds + accepted, online.GetBoolean()));
        return Results.Json(new { heartbeatProtocol = protocol, overlayUsageSecondsAccepted = accepted });
    }
}
