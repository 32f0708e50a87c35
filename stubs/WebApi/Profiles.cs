// Stand-in for the platform's profile API: each member's account profile (call sign, avatar,
// locale and time zone preferences), its personal profile page (visibility, wallpaper, layout,
// content) with a revision that every change advances, the play time the member publishes, and the
// facts it shows, to the member and to other members as the page's visibility allows (a community
// member's page only to a fellow member of that community), and how a member stands to another
// (the friendships, requests and blocks of the social relay). It keeps what the members send in
// memory; the time zone directory is this machine's list of time zones. Each request has one path:
// /app-api/ and the request name with its dot as a slash.
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// The members' profiles.
/// </summary>
internal sealed class Profiles(Platform platform, SocialRelay social, Communities communities)
{
    /// <summary>The locales members may choose, the languages their public facts name.</summary>
    private static readonly string[] Locales = ["zh", "en"];
    private static readonly string[] Visibilities = ["public", "friendsOnly", "friendsAndMainFleet", "private"];
    private static readonly TimeZoneInfo[] Zones = [.. TimeZoneInfo.GetSystemTimeZones()];
    private readonly object _gate = new();
    private readonly Dictionary<long, Held> _held = [];

    internal static void Map(WebApplication app, Platform platform, SocialRelay social, Communities communities)
    {
        var profiles = new Profiles(platform, social, communities);
        void Get(string request, Func<Held, IResult> answer) =>
            app.MapGet("/app-api/" + request, (HttpContext http) => profiles.With(http, answer));
        void Post(string request, Func<Held, JsonElement, IResult> answer) =>
            app.MapPost("/app-api/" + request, async (HttpContext http) =>
            {
                var body = await http.Request.ReadFromJsonAsync<JsonElement>();
                return profiles.With(http, held => answer(held, body));
            });

        app.MapGet("/app-api/users/profile", (HttpContext http) => profiles.Visit(http, false));
        app.MapGet("/app-api/users/social", (HttpContext http) => profiles.Visit(http, true));
        app.MapGet("/app-api/communities/memberPersonalProfile", (HttpContext http) => profiles.Visit(http, false, http.Request.Query["communityId"].ToString()));
        Get("profile/getSelf", profiles.Self);
        Get("profile/getTimeZoneDirectory", _ => Platform.Ok(Zones.Select((zone, index) => new
        {
            id = index + 1, value = zone.Id, label = zone.DisplayName,
            offset = (zone.BaseUtcOffset < TimeSpan.Zero ? "-" : "+") + zone.BaseUtcOffset.ToString(@"hh\:mm"),
            offsetMinutes = (int)zone.BaseUtcOffset.TotalMinutes,
        })));
        Post("profile/patchPreferences", profiles.PatchPreferences);
        Get("personalProfile/getSelf", held => Platform.Ok(held.Document));
        Post("personalProfile/updateSelf", profiles.UpdateSelf);
        Post("personalProfile/updatePresentation", profiles.UpdatePresentation);
        Get("personalProfile/readAccountFacts", held => Results.Json(new { code = 0, data = new { schemaVersion = 1, facts = Facts(held) }, msg = "" }));
        Get("personalProfile/readVisibility", held => Platform.Ok(new { visibility = held.Document["visibility"], revision = held.Document["revision"] }));
        Post("personalProfile/saveVisibility", (held, body) => Platform.Text(body, "visibility") is { } visibility && Visibilities.Contains(visibility)
            ? profiles.Change(held, document => { document["visibility"] = visibility; document["isPublic"] = visibility == "public"; },
                document => new { visibility = document["visibility"], revision = document["revision"] })
            : Refused("personalProfile.write_invalid"));
        Get("personalProfile/readBackground", held => Platform.Ok(new { wallpaperId = held.Document["wallpaperId"], revision = held.Document["revision"] }));
        Post("personalProfile/saveBackground", (held, body) => profiles.Change(held,
            document => document["wallpaperId"] = Platform.Text(body, "wallpaperId"),
            document => new { wallpaperId = document["wallpaperId"], revision = document["revision"] }));
        Post("personalProfile/gameplayTime", Profiles.GameplayTime);
        Get("account/readAvatar", held => Platform.Ok(new { avatar = held.Document["identity"]!["avatarAssetId"] }));
        Post("account/updateAvatar", (held, body) => Platform.Text(body, "avatar") is { } avatar
            && (avatar.StartsWith("data:image/png;base64,", StringComparison.Ordinal) || avatar.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal))
            ? profiles.Change(held, document => document["identity"]!["avatarAssetId"] = avatar,
                document => new { avatar = document["identity"]!["avatarAssetId"] })
            : Refused("personalProfile.write_invalid"));
        Post("account/updateCallSign", (held, body) => Platform.Text(body, "callSign") is { Length: > 0 and <= 32 } callSign
            ? profiles.Change(held, document => document["identity"]!["callsign"] = callSign,
                document => new { callSign = document["identity"]!["callsign"] })
            : Refused("personalProfile.write_invalid"));
    }

    /// <summary>
    /// Another member's page (or, for social, how the visitor stands to it: self, or the relation the
    /// social relay holds) as the visitor of the request's bearer may see it: the whole page when it
    /// is the visitor's own, public, or for friends and the visitor is a friend, else only its public
    /// header, and that only to a visitor that accepts one. Named through a community, the page is
    /// there only when both are its members. The main fleet is not known here, so a page for friends
    /// and the main fleet shows its whole page to friends alone.
    /// </summary>
    private IResult Visit(HttpContext http, bool relation, string? community = null)
    {
        if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
        if (!long.TryParse(http.Request.Query["userId"], out var id)) return Refused("users.invalid_request");
        if (platform.Member(id) is not { } member
            || community is not null && !communities.AreMembers(community, family.Member.Id, id)) return Refused("profile.visitor_unavailable");
        lock (_gate)
        {
            var held = Of(member);
            var document = held.Document;
            document["identity"]!["gameId"] = member.Handle ?? "";
            var callsign = document["identity"]!["callsign"]!.GetValue<string>();
            if (relation) return Platform.Ok(new { userId = id.ToString(), callsign,
                relation = member == family.Member ? "self" : social.Relation(family.Member.Id, id) });
            var visibility = document["visibility"]!.GetValue<string>();
            if (member == family.Member || visibility == "public"
                || visibility is "friendsOnly" or "friendsAndMainFleet" && social.Relation(family.Member.Id, id) == "friend")
                return Platform.Ok(new { profile = document.DeepClone(), accountFacts = new { schemaVersion = 1, facts = Facts(held) } });
            if (!http.Request.Headers["X-GarreRa-Profile-Accept"].ToString().Contains("public-header-v1", StringComparison.Ordinal))
                return Refused("profile.visitor_not_visible");
            return Platform.Ok(new
            {
                schemaVersion = 1, restricted = true, visibility,
                publicHeader = new { callsign, avatarAssetId = document["identity"]!["avatarAssetId"]?.DeepClone() },
            });
        }
    }

    /// <summary>
    /// Answers for the member of the request's bearer, under the lock; the game id of the page is
    /// the member's handle as it stands.
    /// </summary>
    private IResult With(HttpContext http, Func<Held, IResult> answer)
    {
        if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
        lock (_gate)
        {
            var held = Of(family.Member);
            held.Document["identity"]!["gameId"] = family.Member.Handle ?? "";
            return answer(held);
        }
    }

    /// <summary>
    /// A member's profiles, made on first use: a public page showing the nickname as call sign.
    /// </summary>
    internal Held Of(Member member)
    {
        if (_held.TryGetValue(member.Id, out var held)) return held;
        var content = new JsonObject
        {
            ["showOnlineTime"] = false, ["onlineTimeStart"] = "", ["onlineTimeEnd"] = "", ["activityRhythm"] = "",
            ["introduction"] = "", ["skilledRoles"] = new JsonArray(), ["supportCapabilities"] = new JsonArray(),
            ["participationInterests"] = new JsonArray(), ["shipWishlist"] = new JsonArray(), ["favoriteShipCodes"] = new JsonArray(),
            ["modules"] = new JsonArray(), ["availabilityTimeZoneId"] = null, ["availabilityWindows"] = null,
        };
        var document = new JsonObject
        {
            ["isPublic"] = true, ["visibility"] = "public", ["revision"] = 0L, ["avatarStyle"] = 0, ["wallpaperId"] = null,
            ["presentation"] = null,
            ["identity"] = new JsonObject { ["callsign"] = member.Nickname, ["gameId"] = member.Handle ?? "", ["avatarAssetId"] = null },
            ["content"] = content, ["fleetAffiliation"] = null, ["fleetAffiliationStatus"] = "none", ["hangar"] = null,
            ["gameplayStatistics"] = null, ["isGameplayStatisticsPublic"] = false,
        };
        return _held[member.Id] = new Held(member, document, DateTimeOffset.UtcNow);
    }

    private IResult Self(Held held) => Platform.Ok(new
    {
        profile = new
        {
            subject = held.Member.Id.ToString(), displayName = held.Member.Nickname,
            callSign = held.Document["identity"]!["callsign"]!.GetValue<string>(), locale = held.Locale, timeZone = held.TimeZone,
        },
        locales = Locales,
    });

    /// <summary>
    /// Sets each preference the patch names; null clears it. A locale or time zone this platform
    /// does not offer is refused.
    /// </summary>
    private IResult PatchPreferences(Held held, JsonElement body)
    {
        string? Value(string name) => body.GetProperty(name).ValueKind == JsonValueKind.Null ? null : body.GetProperty(name).GetString();
        var locale = body.TryGetProperty("locale", out _) ? Value("locale") : held.Locale;
        var zone = body.TryGetProperty("timeZone", out _) ? Value("timeZone") : held.TimeZone;
        if (locale is not null && !Locales.Contains(locale) || zone is not null && Zones.All(item => item.Id != zone))
            return Refused("profile.preference_invalid");
        held.Locale = locale;
        held.TimeZone = zone;
        return Self(held);
    }

    /// <summary>
    /// The presentation update: visibility, call sign, avatar style, wallpaper, introduction and
    /// module layout, against the revision the member last read.
    /// </summary>
    private IResult UpdateSelf(Held held, JsonElement body)
    {
        if (body.GetProperty("expectedRevision").GetInt64() != held.Revision) return Refused("personalProfile.revision_conflict");
        if (!Visibilities.Contains(Platform.Text(body, "visibility"))) return Refused("personalProfile.write_invalid");
        return Change(held, document =>
        {
            document["visibility"] = Platform.Text(body, "visibility");
            document["isPublic"] = Platform.Text(body, "visibility") == "public";
            document["identity"]!["callsign"] = Platform.Text(body, "callSign");
            document["avatarStyle"] = body.GetProperty("avatarStyle").GetInt32();
            document["wallpaperId"] = Platform.Text(body, "wallpaperId");
            document["content"]!["introduction"] = Platform.Text(body, "introduction") ?? "";
            document["content"]!["modules"] = JsonNode.Parse(body.GetProperty("modules").GetRawText());
        }, document => document);
    }

    /// <summary>
    /// The page edit: avatar style, wallpaper and the whole content, against the revision the
    /// member last read; the edited groups take the edit's source version.
    /// </summary>
    private IResult UpdatePresentation(Held held, JsonElement body)
    {
        if (body.GetProperty("expectedRevision").GetInt64() != held.Revision) return Refused("personalProfile.revision_conflict");
        var source = Platform.Text(body, "sourceVersion");
        return Change(held, document =>
        {
            document["avatarStyle"] = body.GetProperty("avatarStyle").GetInt32();
            document["wallpaperId"] = Platform.Text(body, "wallpaperId");
            document["content"] = JsonNode.Parse(body.GetProperty("content").GetRawText());
            document["presentation"] = new JsonObject
            {
                ["schemaVersion"] = 1,
                ["origins"] = new JsonObject(body.GetProperty("editedGroups").EnumerateArray()
                    .Select(group => KeyValuePair.Create(group.GetString()!, (JsonNode?)JsonValue.Create(source)))),
                ["sourceVersion"] = source,
            };
        }, document => document);
    }

    /// <summary>
    /// The member's own play time, published to visitors: whole seconds and the revision of the
    /// device's record it was read from. A negative value is refused, and so is a revision older
    /// than the one held; the page shows the play time as public gameplay statistics without
    /// advancing its revision.
    /// </summary>
    private static IResult GameplayTime(Held held, JsonElement body)
    {
        if (!body.TryGetProperty("schemaVersion", out var version) || version.ValueKind != JsonValueKind.Number || version.GetInt32() != 1
            || !body.TryGetProperty("playTimeSeconds", out var seconds) || !seconds.TryGetInt64(out var playTime) || playTime < 0
            || !body.TryGetProperty("sourceRevision", out var source)
            || source.ValueKind != JsonValueKind.Null && (!source.TryGetInt64(out var value) || value < 0))
            return Refused("gameplay_time.invalid");
        long? revision = source.ValueKind == JsonValueKind.Null ? null : source.GetInt64();
        if (revision < held.GameplayRevision) return Refused("gameplay_time.stale_revision");
        held.GameplayRevision = revision ?? held.GameplayRevision;
        held.Document["gameplayStatistics"] = new JsonObject
        {
            ["isPublic"] = true, ["playTimeSeconds"] = playTime, ["downedCount"] = 0, ["deathCount"] = 0,
        };
        held.Document["isGameplayStatisticsPublic"] = true;
        return Platform.Ok(new { playTimeSeconds = playTime, sourceRevision = held.GameplayRevision });
    }

    /// <summary>
    /// Applies a change to the page, advances its revision and answers what the member sees.
    /// </summary>
    private IResult Change(Held held, Action<JsonObject> change, Func<JsonObject, object> answer)
    {
        change(held.Document);
        held.Document["revision"] = held.Revision + 1;
        return Platform.Ok(answer(held.Document));
    }

    /// <summary>
    /// What a visitor may know of the member: when it joined, its language and time zone, and its
    /// last online day, which only a public page shows.
    /// </summary>
    internal static object Facts(Held held) => new
    {
        siteRegisteredDay = held.Registered.ToString("yyyy-MM-dd"),
        lastOnlineDay = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd"),
        lastOnlineVisible = held.Document["visibility"]!.GetValue<string>() == "public",
        language = held.Locale,
        timezoneId = held.TimeZone is null ? (int?)null : Array.FindIndex(Zones, zone => zone.Id == held.TimeZone) + 1,
    };

    internal static IResult Refused(string reason) => Results.Json(new { code = 1100, data = (object?)null, msg = reason });

    internal sealed class Held(Member member, JsonObject document, DateTimeOffset registered)
    {
        internal Member Member { get; } = member;
        internal JsonObject Document { get; } = document;
        internal DateTimeOffset Registered { get; } = registered;
        internal long Revision => Document["revision"]!.GetValue<long>();
        internal string? Locale { get; set; }
        internal string? TimeZone { get; set; }
        internal long? GameplayRevision { get; set; }
    }
}
