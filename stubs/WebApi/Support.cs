// Stand-in for the platform's daily support grant: a member takes one grant a day (a UTC day), which
// lasts to the day's end; a second claim the same day is refused. It is no purchase and unlocks
// nothing paid. Kept in memory. Each request has one path: /app-api/ and the request name with its
// dot as a slash.
internal sealed class Support(Platform platform)
{
    private readonly object _gate = new();
    private readonly Dictionary<long, Grant> _grants = [];

    internal static void Map(WebApplication app, Platform platform)
    {
        var support = new Support(platform);
        app.MapGet("/app-api/account/supportRead", (HttpContext http) => support.Answer(http, claim: false));
        app.MapPost("/app-api/account/supportClaim", (HttpContext http) => support.Answer(http, claim: true));
    }

    private IResult Answer(HttpContext http, bool claim)
    {
        if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
        var today = DateTimeOffset.UtcNow.Date;
        lock (_gate)
        {
            var grant = _grants.TryGetValue(family.Member.Id, out var held) && held.ExpiresAt > DateTimeOffset.UtcNow ? held : null;
            if (claim && grant is not null) return Profiles.Refused("support.already_claimed");
            if (claim) grant = _grants[family.Member.Id] = new("support.daily", new DateTimeOffset(today.AddDays(1), TimeSpan.Zero));
            return Platform.Ok(new { grant });
        }
    }

    private sealed record Grant(string Entitlement, DateTimeOffset ExpiresAt);
}
