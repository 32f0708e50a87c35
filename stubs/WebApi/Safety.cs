// Stand-in for the platform's account safety and notification inbox API: the sanctions staff put on
// a member (POST /staff/sanctions stands in for the staff console), the member's appeals against
// them and the member's inbox, which tells of each sanction and each appeal received. It keeps
// them in memory. Each request has one path: /app-api/ and the request name with its dot as a slash.
using System.Text.Json;

/// <summary>
/// The members' sanctions, appeals and notifications.
/// </summary>
internal sealed class Safety(Platform platform)
{
    private readonly object _gate = new();
    private readonly Dictionary<long, Held> _held = [];
    private long _next;

    internal static void Map(WebApplication app, Platform platform)
    {
        var safety = new Safety(platform);
        app.MapPost("/staff/sanctions", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return body.TryGetProperty("memberId", out var id) && id.TryGetInt64(out var memberId) && platform.Member(memberId) is { } member
                && Platform.Text(body, "type") is { Length: > 0 } type && Platform.Text(body, "summary") is { Length: > 0 } summary
                && body.TryGetProperty("days", out var days) && days.TryGetInt32(out var length) && length > 0
                ? Results.Json(safety.Impose(member, type, summary, TimeSpan.FromDays(length)))
                : Results.BadRequest();
        });
        app.MapGet("/app-api/notificationInbox/read", (HttpContext http) => safety.With(http, held => Platform.Ok(Inbox(held))));
        app.MapPost("/app-api/notificationInbox/markRead", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            var ids = body.GetProperty("ids").EnumerateArray().Select(id => id.GetString()).ToHashSet();
            return safety.With(http, held =>
            {
                foreach (var item in held.Inbox.Where(item => ids.Contains(item.Id))) item.Read = true;
                return Platform.Ok(Inbox(held));
            });
        });
        app.MapGet("/app-api/accountSafety/read", (HttpContext http) => safety.With(http, held => Platform.Ok(View(held))));
        app.MapPost("/app-api/accountSafety/appeal", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return safety.With(http, held => safety.Submit(held, Platform.Text(body, "sanctionId"), Platform.Text(body, "statement")));
        });
    }

    private IResult With(HttpContext http, Func<Held, IResult> answer)
    {
        if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
        lock (_gate) return answer(Of(family.Member.Id));
    }

    private Held Of(long member) => _held.TryGetValue(member, out var held) ? held : _held[member] = new();

    /// <summary>
    /// Staff put a sanction on the member for <paramref name="length"/>; the member's inbox tells
    /// of it.
    /// </summary>
    private object Impose(Member member, string type, string summary, TimeSpan length)
    {
        lock (_gate)
        {
            var held = Of(member.Id);
            var now = DateTimeOffset.UtcNow;
            var sanction = new Sanction("s-" + ++_next, type, summary, now, now + length, null);
            held.Sanctions.Add(sanction);
            Notify(held, "sanction", "Account restriction: " + type, summary);
            return sanction;
        }
    }

    /// <summary>
    /// One open appeal per sanction; the inbox acknowledges it.
    /// </summary>
    private IResult Submit(Held held, string? sanctionId, string? statement)
    {
        if (held.Sanctions.All(sanction => sanction.SanctionId != sanctionId)) return Profiles.Refused("accountSafety.sanction_unknown");
        if (held.Appeals.Any(appeal => appeal.SanctionId == sanctionId && appeal.Status == "pending"))
            return Profiles.Refused("accountSafety.appeal_exists");
        held.Appeals.Add(new("a-" + ++_next, sanctionId!, "pending", statement ?? "", DateTimeOffset.UtcNow, null, null));
        Notify(held, "appealReceived", "Appeal received", "Staff will review your appeal of " + sanctionId + ".");
        return Platform.Ok(View(held));
    }

    private void Notify(Held held, string kind, string title, string body) =>
        held.Inbox.Insert(0, new Notification("n-" + ++_next, kind, title, body, DateTimeOffset.UtcNow));

    private static object Inbox(Held held) => new { items = held.Inbox.ToArray(), unreadCount = held.Inbox.Count(item => !item.Read) };

    /// <summary>
    /// The restrictions in force are the types of the sanctions that neither expired nor were
    /// revoked.
    /// </summary>
    private static object View(Held held) => new
    {
        sanctions = held.Sanctions,
        appeals = held.Appeals,
        restrictions = held.Sanctions.Where(sanction => sanction.RevokedAt is null && sanction.ExpiresAt > DateTimeOffset.UtcNow)
            .Select(sanction => sanction.Type).Distinct().ToArray(),
        updatedAt = DateTimeOffset.UtcNow,
    };

    private sealed class Held
    {
        internal List<Sanction> Sanctions { get; } = [];
        internal List<Appeal> Appeals { get; } = [];
        internal List<Notification> Inbox { get; } = [];
    }

    private sealed record Sanction(string SanctionId, string Type, string Summary, DateTimeOffset IssuedAt, DateTimeOffset? ExpiresAt,
        DateTimeOffset? RevokedAt);

    private sealed record Appeal(string AppealId, string SanctionId, string Status, string Statement, DateTimeOffset SubmittedAt,
        DateTimeOffset? ReviewedAt, string? OutcomeSummary);

    private sealed record Notification(string Id, string Kind, string Title, string Body, DateTimeOffset CreatedAt)
    {
        public bool Read { get; set; }
    }
}
