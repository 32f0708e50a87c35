// Stand-in for the hangar endpoints of the game platform's web API (the account's hangar copy,
// kept over an optimistic revision) and of the app's relay (the account's ship images). Part of
// the stubs/WebApi program: what it is sent is kept in memory per member.
using System.Collections.Concurrent;
using System.Text.Json;

internal static class HangarStub
{
    private sealed record Archive(long Revision, JsonElement? Document);

    private static readonly ConcurrentDictionary<long, Archive> Archives = new();

    private static IResult Refused(int code, string reason) => Results.Json(new { code, data = (object?)null, msg = reason });

    internal static void MapHangar(this WebApplication app, Platform platform)
    {
        // ---- the account's hangar copy ----

        app.MapGet("/app-api/member/hangar-archive/get", (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var archive = Archives.GetValueOrDefault(family.Member.Id) ?? new(0, null);
            return Platform.Ok(new { exists = archive.Document is not null, revision = archive.Revision, archive = archive.Document });
        });

        // A copy is written over the revision it was based on; any other revision is a conflict.
        app.MapPost("/app-api/member/hangar-archive/save", async (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            if (!body.TryGetProperty("expectedRevision", out var expected) || !body.TryGetProperty("archive", out var document)
                || document.ValueKind != JsonValueKind.Object || document.GetRawText().Length > 2 * 1024 * 1024)
                return Refused(400, "hangar.archive_invalid");
            lock (Archives)
            {
                var current = Archives.GetValueOrDefault(family.Member.Id) ?? new(0, null);
                if (current.Revision != expected.GetInt64()) return Refused(409, "hangar.revision_conflict");
                Archives[family.Member.Id] = new(current.Revision + 1, document.Clone());
                return Platform.Ok(new { revision = current.Revision + 1 });
            }
        });

        app.MapPost("/app-api/member/hangar-archive/delete", (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            lock (Archives)
            {
                var revision = (Archives.GetValueOrDefault(family.Member.Id)?.Revision ?? 0) + 1;
                Archives[family.Member.Id] = new(revision, null);
                return Platform.Ok(new { revision });
            }
        });
    }
}
