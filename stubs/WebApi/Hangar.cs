// Stand-in for the hangar endpoints of the game platform's web API (the account's hangar copy,
// kept over an optimistic revision; its item catalogue is the marketplace stand-in's, which
// /market/items fills as its editors would) and of the app's relay (the account's ship images, one a ship, within the ship
// media limits). Part of the stubs/WebApi program: what it is sent is kept in memory.
using System.Collections.Concurrent;
using System.Text.Json;

internal static class HangarStub
{
    private sealed record Archive(long Revision, JsonElement? Document);

    private static readonly ConcurrentDictionary<long, Archive> Archives = new();

    private sealed record Media(long Member, string MediaId, string ShipInstanceId, string ShipCode, string ShipDisplayName, string ContentHash,
        int SizeBytes, int Width, int Height, double CropFocusX, double CropFocusY, double CropZoom)
    {
        internal object Wire => new
        {
            mediaId = MediaId, ownerAccountId = Member.ToString(), ownerDisplayName = "", shipInstanceId = ShipInstanceId, shipCode = ShipCode,
            shipDisplayName = ShipDisplayName, contentType = "image/png", sizeBytes = SizeBytes, width = Width, height = Height,
            cropFocusX = CropFocusX, cropFocusY = CropFocusY, cropZoom = CropZoom,
        };
    }

    private static readonly List<Media> Images = [];
    private static readonly List<(long Member, DateTimeOffset At)> Uploads = [];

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

        // ---- the relay: ship images ----

        app.MapGet("/api/ship-media/mine", (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            lock (Images) return Results.Json(new { items = Images.Where(image => image.Member == family.Member.Id).Select(image => image.Wire).ToArray() });
        });

        // One image a ship: the same PNG and crop again is unchanged, another one replaces it. A PNG
        // over 2 MiB, 4096 pixels a side or 16 million pixels is refused, and so is a 21st new upload
        // within an hour.
        app.MapPost("/api/ship-media", async (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            byte[] png;
            try { png = Convert.FromBase64String(Platform.Text(body, "imageBase64") ?? ""); }
            catch (FormatException) { return Results.BadRequest(); }
            var (ship, code) = (Platform.Text(body, "shipInstanceId"), Platform.Text(body, "shipCode"));
            if (png.Length is < 24 or > 2 * 1024 * 1024 || !png.AsSpan(1, 3).SequenceEqual("PNG"u8) || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8)
                || string.IsNullOrWhiteSpace(ship) || string.IsNullOrWhiteSpace(code))
                return Results.BadRequest();
            var (width, height) = ((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16)),
                (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20)));
            if (width is < 1 or > 4096 || height is < 1 or > 4096 || (long)width * height > 16_000_000) return Results.BadRequest();
            var image = new Media(family.Member.Id, Guid.NewGuid().ToString("N"), ship, code, Platform.Text(body, "shipDisplayName") ?? "",
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(png)), png.Length, width, height,
                body.GetProperty("cropFocusX").GetDouble(), body.GetProperty("cropFocusY").GetDouble(), body.GetProperty("cropZoom").GetDouble());
            lock (Images)
            {
                var kept = Images.FirstOrDefault(old => old.Member == image.Member && old.ShipInstanceId == ship);
                if (kept is not null && kept == image with { MediaId = kept.MediaId })
                    return Results.Json(new { status = "unchanged", media = kept.Wire });
                Uploads.RemoveAll(upload => upload.At < DateTimeOffset.UtcNow.AddHours(-1));
                if (Uploads.Count(upload => upload.Member == image.Member) >= 20) return Results.StatusCode(429);
                Uploads.Add((image.Member, DateTimeOffset.UtcNow));
                if (kept is not null) Images.Remove(kept);
                Images.Add(image);
                return Results.Json(new { status = "uploaded", media = image.Wire });
            }
        });

        app.MapDelete("/api/ship-media/{id}", (HttpContext http, string id) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            lock (Images)
                return Images.RemoveAll(image => image.Member == family.Member.Id && image.MediaId == id) > 0 ? Results.NoContent() : Results.NotFound();
        });
    }
}
