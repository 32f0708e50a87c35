// Stand-in for the relay's achievement idea box: a member sends ideas (a name, the condition that
// earns it, an optional PNG) from the device that holds the account's session; each submission id
// is taken once, and sending the same idea again under it is answered as sent. Kept in memory.
using System.Text.Json;

internal sealed class Ideas(Platform platform)
{
    private readonly object _gate = new();
    private readonly Dictionary<(long Member, string Submission), string> _ideas = [];

    internal static void Map(WebApplication app, Platform platform)
    {
        var ideas = new Ideas(platform);
        app.MapPost("/api/achievements/ideas", async (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            if (!platform.OwnsSession(family, http)) return Results.StatusCode(403);
            return ideas.Keep(family.Member, await http.Request.ReadFromJsonAsync<JsonElement>());
        });
    }

    private IResult Keep(Member member, JsonElement body)
    {
        var image = body.TryGetProperty("imageData", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        if (Platform.Text(body, "submissionId") is not { Length: 32 } submission || Platform.Text(body, "name") is not { Length: > 0 and <= 120 }
            || Platform.Text(body, "condition") is not { Length: > 0 and <= 2000 }
            || image is not null && !image.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            return Results.BadRequest();
        var idea = body.GetRawText();
        lock (_gate)
        {
            if (_ideas.TryGetValue((member.Id, submission), out var kept) && kept != idea) return Results.Conflict();
            _ideas[(member.Id, submission)] = idea;
        }
        return Results.Json(new { schemaVersion = 1, sent = true });
    }
}
