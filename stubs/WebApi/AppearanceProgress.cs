// Stand-in for the relay's pet decoration progress (/api/appearance-progress/galdalia/v1/): per
// member, the total pet time and the decorations it unlocks, and one lease at a time. A start
// grants this device the lease (ending any other), a report under the current lease with a sequence
// not yet used adds its time (at most 30 s) and may close the lease, a report under any other lease
// is refused as a conflict, and a read answers the totals. A request id answers the same receipt
// when it comes again. GET /appearance-progress/{member} shows what it holds;
// POST /appearance-progress/{member}/start grants the lease to another device, as when the player
// starts the overlay there.
using System.Text.Json;

internal sealed class AppearanceProgress(Platform platform)
{
    private sealed class Progress
    {
        internal long Revision, TotalMs, NextSequence, Reports, Conflicts;
        internal Guid? Lease, Device;
        internal readonly Dictionary<Guid, object> Receipts = [];
    }

    // The decorations and the pet time each needs.
    private static readonly (string Id, long RequiredMs)[] Milestones =
        [("yarn", 0), ("bell", 900_000), ("feather", 2_700_000), ("mouse", 5_400_000), ("box", 10_800_000), ("sisal", 18_000_000), ("hammock", 28_800_000)];

    private readonly object _gate = new();
    private readonly Dictionary<long, Progress> _progress = [];

    internal static void Map(WebApplication app, Platform platform)
    {
        var progress = new AppearanceProgress(platform);
        app.MapPost("/api/appearance-progress/galdalia/v1/{action?}", async (HttpContext http, string? action) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            if (!platform.OwnsSession(family, http)) return Platform.Refused(409, "session.replaced");
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return progress.Handle(family.Member.Id, action ?? "", body);
        });
        app.MapGet("/appearance-progress/{member:long}", (long member) => progress.Show(member));
        app.MapPost("/appearance-progress/{member:long}/start", (long member) =>
            progress.Handle(member, "start", JsonSerializer.SerializeToElement(new { version = 1, requestId = Guid.NewGuid(), deviceId = Guid.NewGuid() })));
    }

    private IResult Handle(long member, string action, JsonElement body)
    {
        lock (_gate)
        {
            var progress = _progress.TryGetValue(member, out var held) ? held : _progress[member] = new Progress();
            if (action == "") return Results.Json(Receipt(progress, null));
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("version", out var version) || version.GetInt32() != 1
                || !body.TryGetProperty("requestId", out var request) || !request.TryGetGuid(out var requestId)
                || !body.TryGetProperty("deviceId", out var device) || !device.TryGetGuid(out var deviceId))
                return Error(400, "invalid");
            if (progress.Receipts.TryGetValue(requestId, out var repeated)) return Results.Json(repeated);
            if (action == "start")
            {
                (progress.Lease, progress.Device) = (Guid.NewGuid(), deviceId);
                return Results.Json(progress.Receipts[requestId] = Receipt(progress, progress.Lease), statusCode: 201);
            }
            if (action != "report") return Results.NotFound();
            if (!body.TryGetProperty("leaseId", out var lease) || !lease.TryGetGuid(out var leaseId) || leaseId != progress.Lease || deviceId != progress.Device
                || !body.TryGetProperty("sequence", out var sequence) || sequence.GetInt64() < progress.NextSequence)
            {
                progress.Conflicts++;
                return Error(409, "conflict");
            }
            var observed = body.GetProperty("observedMs").GetInt64();
            if (observed is < 0 or > 30_000) return Error(400, "invalid");
            progress.TotalMs += observed;
            progress.Revision++;
            progress.Reports++;
            progress.NextSequence = sequence.GetInt64() + 1;
            if (body.GetProperty("close").GetBoolean()) (progress.Lease, progress.Device) = (null, null);
            return Results.Json(progress.Receipts[requestId] = Receipt(progress, progress.Lease));
        }
    }

    private IResult Show(long member)
    {
        lock (_gate)
            return _progress.TryGetValue(member, out var progress)
                ? Results.Json(new { progress.TotalMs, progress.Reports, progress.Conflicts, leased = progress.Lease is not null })
                : Results.NotFound();
    }

    private static object Receipt(Progress progress, Guid? lease) => new
    {
        revision = progress.Revision, totalMs = progress.TotalMs,
        owned = Milestones.Where(m => progress.TotalMs >= m.RequiredMs).Select(m => m.Id).ToArray(),
        leaseId = lease, nextSequence = progress.NextSequence,
    };

    private static IResult Error(int status, string error) => Results.Json(new { version = 1, error }, statusCode: status);
}
