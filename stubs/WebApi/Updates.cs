// Stand-in for the server of the application's update manifest: it serves the manifest it was last
// given (POST /updates/manifest, as the publisher uploads one), as it was sent.
internal static class Updates
{
    private static string? _manifest;

    internal static void Map(WebApplication app)
    {
        app.MapPost("/updates/manifest", async (HttpContext http) =>
        {
            using var reader = new StreamReader(http.Request.Body);
            Volatile.Write(ref _manifest, await reader.ReadToEndAsync());
            return Results.NoContent();
        });
        app.MapGet("/updates/manifest", () => Volatile.Read(ref _manifest) is { } manifest
            ? Results.Content(manifest, "application/json") : Results.NotFound());
    }
}
