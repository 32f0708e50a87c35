// Stand-in for the app relay's achievement service: each member's awards with the time they were
// earned, from the first entry, journey arrivals and contract runs it is told of; the fastest
// completed run of the TSG station strike per member, listed on the leaderboard only while the
// member consents; and the awards' rarity among the members. Also the platform's own achievements
// of a member (its app API's list and trigger), as its website records them for the member of the
// fenlaria_member cookie (POST /account/achievements). Kept in memory from what it is sent.
using System.Text.Json;

internal static class AchievementService
{
    private const string Tsg = "InterSec_Nyx_TSG_FullStrikeOnStation";
    private static readonly string[] StantonCities = ["lorville", "area18", "orison", "new-babbage"];
    private static readonly object Gate = new();
    private static readonly Dictionary<Member, Collection> Collections = [];
    private static readonly Dictionary<Member, Dictionary<long, PlatformAchievement>> Granted = [];

    private sealed record PlatformAchievement(long Id, string Name, string? Title, string Type, bool Unlocked,
        DateTimeOffset? UnlockedAt, int Sort);

    private sealed class Collection
    {
        internal Dictionary<string, DateTimeOffset> EarnedAt { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> Cities { get; } = new(StringComparer.Ordinal);
        internal (long Ms, DateOnly On)? Best { get; set; }
        internal string Consent { get; set; } = "undecided";
        internal DateTimeOffset? DecidedAt { get; set; }
    }

    internal static void MapAchievements(this WebApplication app, Platform platform)
    {
        app.MapGet("/api/achievements", (HttpContext http) =>
            With(platform, http, (member, collection) => Results.Json(Snapshot(collection))));

        app.MapPost("/api/achievements/first-entry", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return With(platform, http, (member, collection) =>
            {
                if (!HandleHash(body) || Platform.Text(body, "channel") is not { Length: > 0 }) return Results.BadRequest();
                var newly = Earn(collection, "first-entry");
                return Results.Json(new { schemaVersion = 1, earnedAt = collection.EarnedAt, newlyEarned = newly.Count != 0, progress = Progress(collection) });
            });
        });

        // A Stanton city counts towards journey-stanton (all four earn it); Levski and GrimHEX are
        // awards of their own; a station is a marker of where the player has been.
        app.MapPost("/api/achievements/cities", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return With(platform, http, (member, collection) =>
            {
                var city = Platform.Text(body, "city");
                if (!HandleHash(body) || city is null || Platform.Text(body, "evidence") is not ("RequestLocationInventory" or "PLAYER_LOCATION")
                    || !(StantonCities.Contains(city) || city is "levski" or "grimhex" || city.StartsWith("station-rr-p", StringComparison.Ordinal)))
                    return Results.BadRequest();
                var newly = Earn(collection, "journey-" + city);
                if (StantonCities.Contains(city) && collection.Cities.Add(city) && collection.Cities.Count == StantonCities.Length)
                    newly.AddRange(Earn(collection, "journey-stanton"));
                return Results.Json(new { schemaVersion = 1, earnedAt = collection.EarnedAt, newlyEarned = newly, progress = Progress(collection) });
            });
        });

        // Any completed contract earns contract-first; a complete run of the TSG strike earns its
        // completion, its lead when the player owned it and deathless with no death, and its time
        // from acceptance to completion (5 to 90 minutes) is the member's best when it is faster.
        app.MapPost("/api/achievements/contracts", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return With(platform, http, (member, collection) =>
            {
                if (!HandleHash(body) || Platform.Text(body, "outcome") != "completed") return Results.BadRequest();
                var newly = Earn(collection, "contract-first");
                if (Platform.Text(body, "contract") == Tsg && body.GetProperty("completeRun").GetBoolean())
                {
                    newly.AddRange(Earn(collection, "contract-tsg-complete"));
                    if (body.GetProperty("owner").GetBoolean()) newly.AddRange(Earn(collection, "contract-tsg-lead"));
                    if (body.GetProperty("deaths").GetInt32() == 0) newly.AddRange(Earn(collection, "contract-tsg-deathless"));
                    var completed = body.GetProperty("completedAt").GetDateTimeOffset();
                    var ms = (long)(completed - body.GetProperty("acceptedAt").GetDateTimeOffset()).TotalMilliseconds;
                    if (ms is >= 300_000 and <= 5_400_000 && (collection.Best is not { } best || ms < best.Ms))
                        collection.Best = (ms, DateOnly.FromDateTime(completed.UtcDateTime));
                }
                return Results.Json(new { schemaVersion = 1, earnedAt = collection.EarnedAt, newlyEarned = newly, progress = Progress(collection) });
            });
        });

        // The board lists the consenting members with a verified handle and a best time, fastest
        // first; a member sees their own rank only while consenting.
        app.MapGet("/api/achievements/leaderboard", (HttpContext http) =>
            With(platform, http, (member, collection) =>
            {
                var listed = Collections.Where(pair => pair.Value is { Consent: "opted-in", Best: not null }
                        && pair.Key is { IdentityStatus: "verified", Handle: not null })
                    .OrderBy(pair => pair.Value.Best!.Value.Ms).ThenBy(pair => pair.Value.Best!.Value.On).ToList();
                var rank = listed.FindIndex(pair => pair.Key == member);
                var optedIn = collection.Consent == "opted-in";
                return Results.Json(new
                {
                    schemaVersion = 1,
                    computedAt = DateTimeOffset.UtcNow,
                    entries = listed.Take(100).Select((pair, index) => new
                        { rank = index + 1, handle = pair.Key.Handle, bestMs = pair.Value.Best!.Value.Ms, achievedOn = pair.Value.Best!.Value.On }),
                    me = new { rank = optedIn && rank >= 0 ? rank + 1 : (int?)null, bestMs = collection.Best?.Ms, optedIn },
                });
            }));

        app.MapGet("/api/achievements/leaderboard/consent", (HttpContext http) =>
            With(platform, http, (member, collection) => Results.Json(Consent(collection))));

        app.MapPut("/api/achievements/leaderboard/consent", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            return With(platform, http, (member, collection) =>
            {
                if (!body.TryGetProperty("optIn", out var optIn) || optIn.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                    return Results.BadRequest();
                collection.Consent = optIn.GetBoolean() ? "opted-in" : "withdrawn";
                collection.DecidedAt = DateTimeOffset.UtcNow;
                return Results.Json(Consent(collection));
            });
        });

        // Over the last 30 days: the members who earned anything, and per award the share of them
        // (in basis points) who hold it, given only from 50 members on; under 5 % is very rare,
        // under 20 % rare.
        app.MapGet("/api/achievements/rarity", (HttpContext http) =>
            With(platform, http, (member, collection) =>
            {
                var since = DateTimeOffset.UtcNow.AddDays(-30);
                var active = Collections.Values.Where(c => c.EarnedAt.Values.Any(at => at >= since)).ToList();
                var percentages = active.Count < 50 ? [] : active.SelectMany(c => c.EarnedAt.Keys).GroupBy(id => id)
                    .ToDictionary(group => group.Key, group => group.Count() * 10_000 / active.Count);
                return Results.Json(new
                {
                    schemaVersion = 1, windowDays = 30, activeAccounts = active.Count, computedAt = DateTimeOffset.UtcNow, percentages,
                    tiers = percentages.Where(p => p.Value < 2_000).ToDictionary(p => p.Key, p => p.Value < 500 ? "veryRare" : "rare"),
                });
            }));
    }

    internal static void MapPlatformAchievements(this WebApplication app, Platform platform)
    {
        // The website records an achievement of the member, unlocked now when it says so.
        app.MapPost("/account/achievements", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonElement>();
            if (!http.Request.Cookies.TryGetValue(Platform.MemberCookie, out var cookie) || !long.TryParse(cookie, out var memberId)
                || platform.Member(memberId) is not { } member || !body.TryGetProperty("id", out var id) || !id.TryGetInt64(out var number)
                || Platform.Text(body, "name") is not { } name || Platform.Text(body, "type") is not { } type
                || !body.TryGetProperty("unlocked", out var unlocked))
                return Results.BadRequest();
            lock (Gate)
            {
                var items = Granted.TryGetValue(member, out var held) ? held : Granted[member] = [];
                items[number] = new(number, name, Platform.Text(body, "title"), type, unlocked.GetBoolean(),
                    unlocked.GetBoolean() ? DateTimeOffset.UtcNow : null, items.Count);
            }
            return Results.Ok();
        });

        app.MapGet("/app-api/member/achievement/list", (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            lock (Gate)
                return Platform.Ok(Granted.GetValueOrDefault(family.Member)?.Values.Select(item => new
                {
                    item.Id, item.Name, item.Title, item.Type, item.Unlocked, item.UnlockedAt, item.Sort,
                }).ToArray() ?? []);
        });

        // The platform evaluates the member's achievements again; nothing here changes them.
        app.MapPost("/app-api/member/achievement/trigger", (HttpContext http) =>
            platform.Bearer(http) is null ? Results.Unauthorized() : Platform.Ok(new { triggered = true }));
    }

    private static IResult With(Platform platform, HttpContext http, Func<Member, Collection, IResult> answer)
    {
        if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
        lock (Gate)
        {
            if (!Collections.TryGetValue(family.Member, out var collection)) Collections[family.Member] = collection = new();
            return answer(family.Member, collection);
        }
    }

    private static List<string> Earn(Collection collection, string id) =>
        collection.EarnedAt.TryAdd(id, DateTimeOffset.UtcNow) ? [id] : [];

    private static object Snapshot(Collection collection) =>
        new { schemaVersion = 1, earnedAt = collection.EarnedAt, progress = Progress(collection) };

    private static Dictionary<string, int>? Progress(Collection collection) =>
        collection.Cities.Count == 0 ? null : new() { ["journey-stanton"] = collection.Cities.Count };

    private static object Consent(Collection collection) =>
        new { schemaVersion = 1, state = collection.Consent, optedIn = collection.Consent == "opted-in", decidedAt = collection.DecidedAt };

    private static bool HandleHash(JsonElement body) =>
        Platform.Text(body, "handleHash") is { Length: 64 } hash && hash.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
