using System.Text.Json;
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.PartyRooms;
using GarreRa.HostRuntime.Profiles;
using GarreRa.HostRuntime.Services;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The own account presentation and personal profile, other players' profiles, the notification
/// inbox and account safety, the daily support grant and achievement ideas. The platform app API
/// serves each request at one path: app-api/ and the request name with its dot as a slash; an
/// achievement idea goes to the relay through <see cref="AchievementIdeaClient"/>. A
/// layout, a call sign or an avatar that the profile policies refuse is answered
/// personalProfile.write_invalid before anything is sent. The last own profile read is kept in
/// memory as the display cache until profile.clearLocalCache or the end of the run.
/// </summary>
internal sealed partial class FenlariaAccountBridgeHost : IAccountBridgeStagedProfileReader
{
    internal const string ProfileCapability = "account.profile.v1";
    internal const string VisitorCapability = "account.visitorProfile.v1";
    internal const string SafetyCapability = "account.safety.v1";
    internal const string SupportCapability = "account.dailySupport.v1";
    internal const string IdeasCapability = "account.achievementIdeas.v1";
    private const string WriteInvalid = "personalProfile.write_invalid";
    private static readonly JsonSerializerOptions ProfileJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The platform's reasons for refusing a request of these areas that the front end is told as
    /// they are.
    /// </summary>
    private static readonly HashSet<string> AreaRefusals = new(StringComparer.Ordinal)
    {
        WriteInvalid, "personalProfile.revision_conflict", "profile.preference_invalid", "users.invalid_request",
        "profile.visitor_not_visible", "profile.visitor_unavailable", "profile.visitor_identity_unavailable",
        "accountSafety.sanction_unknown", "accountSafety.appeal_exists", "support.already_claimed",
    };

    private readonly Dictionary<BridgeAccountContext, AccountBridgeProfileProjection> _profileCache = [];

    // ---- own account presentation and profile ----

    public async Task<object> ReadAvatarAsync(BridgeAccountContext context, CancellationToken token) =>
        await CallAsync(context, HttpMethod.Get, "account.readAvatar", null, static (data, _) => AvatarPayload(data),
            AccountProfileReadFailures.Classify, token).ConfigureAwait(false);

    /// <summary>
    /// The avatar is given as avatarImageData: base64 of a PNG or JPEG within the size of an RSI
    /// avatar, bare or as a data URL; the platform keeps it as a data URL.
    /// </summary>
    public async Task<object> UpdateAvatarAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var value = AreaFields(payload, WriteInvalid, "avatarImageData")["avatarImageData"];
        var image = value.ValueKind == JsonValueKind.String
            ? RoomAvatarProjection.Normalize(value.GetString(), RsiAvatarImage.MaximumBytes)
            : null;
        if (image is null) throw new AccountBridgeHostException(WriteInvalid);
        if (!image.StartsWith("data:", StringComparison.Ordinal))
            image = (image.StartsWith("iVBOR", StringComparison.Ordinal) ? "data:image/png;base64," : "data:image/jpeg;base64,") + image;
        return await CallAsync(context, HttpMethod.Post, "account.updateAvatar", new { avatar = image },
            static (data, _) => AvatarPayload(data), WriteFailure, token).ConfigureAwait(false);
    }

    /// <summary>
    /// The call sign follows the rule of the local profile: 1 to 32 characters without control
    /// characters.
    /// </summary>
    public async Task<object> UpdateCallSignAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var value = AreaFields(payload, WriteInvalid, "callSign")["callSign"];
        var callSign = value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
        if (callSign.Length == 0) throw new AccountBridgeHostException(WriteInvalid);
        ValidateLayout(new(callSign, null, 0, null, [], []));
        return await CallAsync(context, HttpMethod.Post, "account.updateCallSign", new { callSign },
            static (data, _) => new { schemaVersion = 1, callSign = data.GetProperty("callSign").GetString() },
            WriteFailure, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an achievement idea to the relay through <see cref="AchievementIdeaClient"/>, with
    /// the account's bearer, refreshed first when it expired.
    /// </summary>
    public async Task<object> SubmitAchievementIdeaAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        (await _client.SendResourceRequestAsync(RequireSession(context),
            (session, ct) => _ideas.Send(session.AccessToken, payload, ct), token, null).ConfigureAwait(false)).Value;

    /// <summary>
    /// The daily support grant: reading tells whether today's grant is held, claiming takes it. The
    /// platform grants it once a day and refuses a second claim with support.already_claimed. It
    /// is no purchase and unlocks nothing paid.
    /// </summary>
    public async Task<object> DailySupportAsync(BridgeAccountContext context, JsonElement payload, bool claim, CancellationToken token)
    {
        AreaFields(payload, "support.invalid_request");
        return await CallAsync(context, claim ? HttpMethod.Post : HttpMethod.Get, claim ? "account.supportClaim" : "account.supportRead",
            claim ? new { } : null, static (data, _) =>
            {
                var grant = data.GetProperty("grant").Deserialize<DailySupportGrant>(ProfileJson);
                return new { schemaVersion = 1, state = grant?.ExpiresAt > DateTimeOffset.UtcNow ? "claimed" : "available", grant };
            }, error => Unreachable(error, "support.unavailable"), token).ConfigureAwait(false);
    }

    /// <summary>
    /// The account profile with the platform's time zone directory.
    /// </summary>
    public async Task<AccountBridgeProfileProjection> GetProfileAsync(BridgeAccountContext context, CancellationToken token) =>
        (await GetProfileDisplayDataAsync(context, token).ConfigureAwait(false)) with
        {
            TimeZones = await GetProfileTimeZoneDirectoryAsync(context, token).ConfigureAwait(false),
        };

    /// <summary>
    /// A null field of the patch clears that preference; the platform refuses a locale or a time
    /// zone it does not offer with profile.preference_invalid.
    /// </summary>
    public async Task<AccountBridgeProfileProjection> PatchPreferencesAsync(BridgeAccountContext context,
        AccountBridgePreferencePatch patch, CancellationToken token)
    {
        var body = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (patch.Locale.IsSpecified) body["locale"] = patch.Locale.Value;
        if (patch.TimeZone.IsSpecified) body["timeZone"] = patch.TimeZone.Value;
        return await CallAsync(context, HttpMethod.Post, "profile.patchPreferences", body,
            (data, session) => CacheProfile(context, data, session), WriteFailure, token).ConfigureAwait(false);
    }

    public Task<bool> ClearProfileCacheAsync(BridgeAccountContext context, CancellationToken token)
    {
        RequireSession(context);
        lock (_gate) return Task.FromResult(_profileCache.Remove(context));
    }

    public AccountBridgeProfileProjection ReadProfileDisplayCache(BridgeAccountContext context, CancellationToken token)
    {
        RequireSession(context);
        lock (_gate)
            return _profileCache.GetValueOrDefault(context) is { } cached
                ? cached with { Source = "cache", CachedAtUtc = cached.ObservedAtUtc }
                : null!;
    }

    /// <summary>
    /// The account profile without the time zone directory; it becomes the display cache.
    /// </summary>
    public Task<AccountBridgeProfileProjection> GetProfileDisplayDataAsync(BridgeAccountContext context, CancellationToken token) =>
        CallAsync(context, HttpMethod.Get, "profile.getSelf", null, (data, session) => CacheProfile(context, data, session),
            AccountProfileReadFailures.Classify, token);

    public async Task<IReadOnlyList<AccountBridgeTimeZone>> GetProfileTimeZoneDirectoryAsync(BridgeAccountContext context, CancellationToken token) =>
        [.. (await TimeZoneEntriesAsync(context, AccountProfileReadFailures.Directory, token).ConfigureAwait(false))
            .Select(static entry => new AccountBridgeTimeZone(entry.Value, entry.Label, entry.Offset, entry.OffsetMinutes))];

    private Task<FenlariaTimeZoneDirectoryEntry[]> TimeZoneEntriesAsync(BridgeAccountContext context,
        Func<Exception, AccountBridgeHostException?> failure, CancellationToken token) =>
        CallAsync(context, HttpMethod.Get, "profile.getTimeZoneDirectory", null,
            static (data, _) => data.Deserialize<FenlariaTimeZoneDirectoryEntry[]>(ProfileJson) ?? throw new JsonException(), failure, token);

    /// <summary>
    /// The facts with the UTC offset of the directory entry whose id is their time zone id; an id
    /// the directory lacks leaves it null.
    /// </summary>
    private async Task<PersonalProfilePublicFacts?> WithOffsetAsync(BridgeAccountContext context, PersonalProfilePublicFacts? facts,
        Func<Exception, AccountBridgeHostException?> failure, CancellationToken token) =>
        facts?.TimezoneId is not { } id ? facts : facts with
        {
            UtcOffsetMinutes = (await TimeZoneEntriesAsync(context, failure, token).ConfigureAwait(false))
                .FirstOrDefault(entry => entry.Id == id)?.OffsetMinutes,
        };

    public Task<PersonalProfileDocumentContract> GetPersonalProfileAsync(BridgeAccountContext context, CancellationToken token) =>
        CallAsync(context, HttpMethod.Get, "personalProfile.getSelf", null, Document,
            error => PersonalProfileReadFailures.FromException(error, token), token);

    /// <summary>
    /// The modules must be known showcase modules, each once, with a span of 1 to 3.
    /// </summary>
    public Task<PersonalProfileDocumentContract> UpdatePersonalProfileAsync(BridgeAccountContext context,
        PersonalProfilePresentationUpdateContract update, CancellationToken token)
    {
        ValidateLayout(new(update.CallSign, update.Introduction, update.AvatarStyle, update.WallpaperId, Layout(update.Modules), []));
        return CallAsync(context, HttpMethod.Post, "personalProfile.updateSelf", update, Document, WriteFailure, token);
    }

    /// <summary>
    /// Besides the module layout, the showcases, the achievement showcase and the favorite ship
    /// extras must keep to <see cref="PersonalProfileShowcasePolicy"/>.
    /// </summary>
    public Task<PersonalProfileDocumentContract> UpdatePagePresentationAsync(BridgeAccountContext context,
        PersonalProfilePageEditContract edit, CancellationToken token)
    {
        var content = edit.Content;
        ValidateLayout(new(null, content.Introduction, edit.AvatarStyle, edit.WallpaperId, Layout(content.Modules), [],
            Showcases: content.Showcases, AchievementShowcase: content.AchievementShowcase));
        if (!PersonalProfileShowcasePolicy.ValidFavoriteExtra(content.FavoriteShowcaseExtra, content.Modules)
            || !PersonalProfileShowcasePolicy.ValidFavoriteExtras(content.FavoriteShowcaseExtras!, content.Modules, content.Showcases))
            throw new AccountBridgeHostException(WriteInvalid);
        var body = JsonSerializer.Deserialize<JsonElement>(OAuthPkceClient.EncodePageEdit(edit));
        return CallAsync(context, HttpMethod.Post, "personalProfile.updatePresentation", body, Document, WriteFailure, token);
    }

    /// <summary>
    /// The facts the platform shows visitors of this account; the last online day only when the
    /// account lets it be seen.
    /// </summary>
    public async Task<object> ReadAccountFactsAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        AreaFields(payload, "personalProfile.invalid_request");
        Func<Exception, AccountBridgeHostException?> failure = error => PersonalProfileReadFailures.FromException(error, token);
        var facts = await CallAsync(context, HttpMethod.Get, "personalProfile.readAccountFacts", null,
            static (data, _) => PersonalProfileAccountFacts.Parse(data), failure, token).ConfigureAwait(false);
        return new { schemaVersion = 1, facts = (await WithOffsetAsync(context, facts, failure, token).ConfigureAwait(false))?.ToPayload() };
    }

    /// <summary>
    /// Who may see the personal profile: public, friendsOnly, friendsAndMainFleet or private.
    /// </summary>
    public async Task<object> ProfileVisibilityAsync(BridgeAccountContext context, JsonElement payload, bool save, CancellationToken token)
    {
        object? body = null;
        if (save)
        {
            var value = AreaFields(payload, WriteInvalid, "visibility")["visibility"];
            if (value.ValueKind != JsonValueKind.String
                || value.GetString() is not ("public" or "friendsOnly" or "friendsAndMainFleet" or "private"))
                throw new AccountBridgeHostException(WriteInvalid);
            body = new { visibility = value.GetString() };
        }
        else AreaFields(payload, "personalProfile.invalid_request");
        return await CallAsync(context, save ? HttpMethod.Post : HttpMethod.Get,
            save ? "personalProfile.saveVisibility" : "personalProfile.readVisibility", body,
            static (data, _) => new { schemaVersion = 1, visibility = data.GetProperty("visibility").GetString(),
                revision = data.GetProperty("revision").GetInt64() },
            save ? WriteFailure : error => PersonalProfileReadFailures.FromException(error, token), token).ConfigureAwait(false);
    }

    /// <summary>
    /// The profile page's wallpaper: an id of 1 to 80 characters without control characters, or
    /// null for none.
    /// </summary>
    public async Task<object> ProfileBackgroundAsync(BridgeAccountContext context, JsonElement payload, bool save, CancellationToken token)
    {
        object? body = null;
        if (save)
        {
            var value = AreaFields(payload, WriteInvalid, "wallpaperId")["wallpaperId"];
            var wallpaperId = value.ValueKind == JsonValueKind.Null ? null
                : value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 80 } text && !text.Any(char.IsControl)
                    ? text : throw new AccountBridgeHostException(WriteInvalid);
            body = new { wallpaperId };
        }
        else AreaFields(payload, "personalProfile.invalid_request");
        return await CallAsync(context, save ? HttpMethod.Post : HttpMethod.Get,
            save ? "personalProfile.saveBackground" : "personalProfile.readBackground", body,
            static (data, _) => new { schemaVersion = 1, wallpaperId = data.GetProperty("wallpaperId").GetString(),
                revision = data.GetProperty("revision").GetInt64() },
            save ? WriteFailure : error => PersonalProfileReadFailures.FromException(error, token), token).ConfigureAwait(false);
    }

    // ---- other players ----

    /// <summary>
    /// The personal profile of a member of a community, as its visibility lets this account see
    /// it.
    /// </summary>
    public Task<VisitorPersonalProfileResult> ReadMemberPersonalProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var fields = AreaFields(payload, "users.invalid_request", "communityId", "userId");
        return VisitAsync(context, "communities.memberPersonalProfile",
            $"?communityId={Uri.EscapeDataString(UserId(fields["communityId"]))}&userId={Uri.EscapeDataString(UserId(fields["userId"]))}", token);
    }

    /// <summary>
    /// Another player's personal profile as its visibility lets this account see it; a profile it
    /// may not see answers its public header (<see cref="PersonalProfileRestrictedException"/>).
    /// </summary>
    public Task<VisitorPersonalProfileResult> ReadUserProfileAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token) =>
        VisitAsync(context, "users.profile",
            "?userId=" + Uri.EscapeDataString(UserId(AreaFields(payload, "users.invalid_request", "userId")["userId"])), token);

    /// <summary>
    /// How this account stands to another player: its call sign and their relation (self, friend, incoming,
    /// outgoing, blocked or none).
    /// </summary>
    public async Task<object> ReadUserSocialAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var userId = UserId(AreaFields(payload, "users.invalid_request", "userId")["userId"]);
        return await CallAsync(context, HttpMethod.Get, "users.social", null,
            static (data, _) => new { schemaVersion = 1, userId = data.GetProperty("userId").GetString(),
                callsign = data.GetProperty("callsign").GetString(), relation = data.GetProperty("relation").GetString() },
            VisitorFailure, token, "?userId=" + Uri.EscapeDataString(userId)).ConfigureAwait(false);
    }

    /// <summary>
    /// One visitor read, marked in the visitor read diagnostics when they are enabled.
    /// </summary>
    private async Task<VisitorPersonalProfileResult> VisitAsync(BridgeAccountContext context, string request, string query, CancellationToken token)
    {
        using var diagnostics = VisitorReadDiagnostics.Begin();
        VisitorReadDiagnostics.Select(VisitorReadDiagnostics.Route.FenlariaMember);
        VisitorReadDiagnostics.Write(VisitorReadDiagnostics.Phase.Sending);
        try
        {
            var result = await CallAsync(context, HttpMethod.Get, request, null, static (data, _) => Visitor(data), VisitorFailure, token, query,
                static message =>
                {
                    message.Headers.Add(PersonalProfilePublicHeader.AcceptHeader, PersonalProfilePublicHeader.AcceptValues);
                    message.Options.Set(VisitorReadDiagnostics.VisitorRequest, true);
                }).ConfigureAwait(false);
            result = result with { AccountFacts = await WithOffsetAsync(context, result.AccountFacts, VisitorFailure, token).ConfigureAwait(false) };
            VisitorReadDiagnostics.Write(VisitorReadDiagnostics.Phase.Completed);
            return result;
        }
        catch (AccountBridgeHostException error)
        {
            VisitorReadDiagnostics.Write(VisitorReadDiagnostics.Phase.Failed, 0, error.Code);
            throw;
        }
    }

    private static VisitorPersonalProfileResult Visitor(JsonElement data) => PersonalProfilePublicHeader.IsRestricted(data)
        ? throw new PersonalProfileRestrictedException(PersonalProfilePublicHeader.Parse(data, null))
        : new(data.GetProperty("profile").Deserialize<PersonalProfileDocumentContract>(ProfileJson) ?? throw new JsonException(),
            PersonalProfileAccountFacts.Parse(data.GetProperty("accountFacts")));

    /// <summary>
    /// A platform that is busy asks to wait; one that cannot be reached, or answers what cannot be
    /// read, leaves the profile unavailable.
    /// </summary>
    private static AccountBridgeHostException? VisitorFailure(Exception error) => error switch
    {
        PersonalProfileRestrictedException => null,
        HttpRequestException { StatusCode: System.Net.HttpStatusCode.TooManyRequests } => new("profile.visitor_rate_limited", true),
        _ => Unreachable(error, "profile.visitor_unavailable"),
    };

    /// <summary>
    /// A player or community id: 1 to 128 characters without control characters.
    /// </summary>
    private static string UserId(JsonElement value) =>
        value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and <= 128 } id && !id.Any(char.IsControl)
            ? id : throw new AccountBridgeHostException("users.invalid_request");

    // ---- inbox and account safety ----

    /// <summary>
    /// The account's notifications, newest first, with how many are unread.
    /// </summary>
    public async Task<object> ReadNotificationInboxAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        AreaFields(payload, "notificationInbox.invalid_request");
        return await CallAsync(context, HttpMethod.Get, "notificationInbox.read", null, static (data, _) => Inbox(data),
            error => Unreachable(error, "notificationInbox.unavailable"), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the notifications ids (1 to 100 of them) read and answers the inbox.
    /// </summary>
    public async Task<object> MarkNotificationInboxReadAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var ids = AreaFields(payload, "notificationInbox.invalid_request", "ids")["ids"];
        if (ids.ValueKind != JsonValueKind.Array || ids.GetArrayLength() is < 1 or > 100
            || ids.EnumerateArray().Any(static id => id.ValueKind != JsonValueKind.String || id.GetString() is not { Length: > 0 and <= 64 }))
            throw new AccountBridgeHostException("notificationInbox.invalid_request");
        return await CallAsync(context, HttpMethod.Post, "notificationInbox.markRead", new { ids }, static (data, _) => Inbox(data),
            error => Unreachable(error, "notificationInbox.unavailable"), token).ConfigureAwait(false);
    }

    /// <summary>
    /// The sanctions on the account, its appeals and the restrictions in force.
    /// </summary>
    public async Task<object> ReadAccountSafetyAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        AreaFields(payload, "accountSafety.invalid_request");
        return await CallAsync(context, HttpMethod.Get, "accountSafety.read", null, static (data, _) => Safety(data),
            error => Unreachable(error, "accountSafety.unavailable"), token).ConfigureAwait(false);
    }

    /// <summary>
    /// Appeals one sanction with a statement of 1 to 2000 characters; the platform takes one open
    /// appeal per sanction. Answers the account's safety view.
    /// </summary>
    public async Task<object> SubmitAccountAppealAsync(BridgeAccountContext context, JsonElement payload, CancellationToken token)
    {
        var fields = AreaFields(payload, "accountSafety.invalid_request", "sanctionId", "statement");
        var statement = fields["statement"].ValueKind == JsonValueKind.String ? fields["statement"].GetString()!.Trim() : "";
        if (fields["sanctionId"].ValueKind != JsonValueKind.String || fields["sanctionId"].GetString() is not { Length: > 0 and <= 64 } sanctionId
            || statement.Length is < 1 or > 2000)
            throw new AccountBridgeHostException("accountSafety.invalid_request");
        return await CallAsync(context, HttpMethod.Post, "accountSafety.appeal", new { sanctionId, statement }, static (data, _) => Safety(data),
            error => Unreachable(error, "accountSafety.unavailable"), token).ConfigureAwait(false);
    }

    private static object Inbox(JsonElement data) => new
    {
        schemaVersion = 1,
        items = data.GetProperty("items").ValueKind == JsonValueKind.Array ? data.GetProperty("items").Clone() : throw new JsonException(),
        unreadCount = data.GetProperty("unreadCount").GetInt32(),
    };

    private static AccountSafetyView Safety(JsonElement data) =>
        data.Deserialize<AccountSafetyView>(ProfileJson) ?? throw new JsonException();

    // ---- the calls ----

    /// <summary>
    /// One app API call of these areas for the account of <paramref name="context"/>, read by
    /// <paramref name="read"/> with the session in force after it. A refusal the front end is told
    /// keeps its reason; a refused bearer asks for authorization again; the request's own
    /// cancellation stays a cancellation; any other failure is what <paramref name="failure"/>
    /// makes of it.
    /// </summary>
    private async Task<T> CallAsync<T>(BridgeAccountContext context, HttpMethod method, string request, object? body,
        Func<JsonElement, FenlariaOAuthSession, T> read, Func<Exception, AccountBridgeHostException?> failure, CancellationToken token,
        string query = "", Action<HttpRequestMessage>? prepare = null)
    {
        var session = RequireSession(context);
        var route = "app-api/" + request.Replace('.', '/') + query;
        try
        {
            var (data, active) = await _client.SendResourceRequestAsync(session,
                (current, ct) => _client.SendAsync(current, method, route, body, ct, prepare), token, null).ConfigureAwait(false);
            return read(data, active);
        }
        catch (FenlariaApiResultException refused) when (AreaRefusals.Contains(refused.Reason))
        {
            throw new AccountBridgeHostException(refused.Reason);
        }
        catch (FenlariaApiAuthenticationException) when (!token.IsCancellationRequested)
        {
            throw new AccountBridgeHostException("account.reauthorization_required");
        }
        catch (Exception error) when (error is not AccountBridgeHostException && !token.IsCancellationRequested
            && failure(error) is { } classified)
        {
            throw classified;
        }
    }

    /// <summary>
    /// A platform that cannot be reached leaves the area unavailable for now; an answer that
    /// cannot be read is invalid data.
    /// </summary>
    private static AccountBridgeHostException? Unreachable(Exception error, string code) => error switch
    {
        HttpRequestException or IOException or TimeoutException or FenlariaRefreshTemporarilyUnavailableException
            or OperationCanceledException => new(code, true),
        JsonException or InvalidOperationException or KeyNotFoundException or FenlariaApiProtocolException => new(code.Split('.')[0] + ".data_invalid"),
        _ => null,
    };

    /// <summary>
    /// A write that did not reach the platform may be tried again.
    /// </summary>
    private static AccountBridgeHostException? WriteFailure(Exception error) => Unreachable(error, "profile.write_unavailable");

    private AccountBridgeProfileProjection CacheProfile(BridgeAccountContext context, JsonElement data, FenlariaOAuthSession session)
    {
        var result = new FenlariaProfileResult(
            data.GetProperty("profile").Deserialize<FenlariaSelfProfileContract>(ProfileJson) ?? throw new JsonException(), session);
        var projection = new AccountBridgeProfileProjection(result.Profile, "remote", null, DateTimeOffset.UtcNow,
            data.GetProperty("locales").Deserialize<string[]>(ProfileJson) ?? throw new JsonException(), []);
        lock (_gate) if (_context == context) _profileCache[context] = projection;
        return projection;
    }

    private static PersonalProfileDocumentContract Document(JsonElement data, FenlariaOAuthSession session) =>
        new FenlariaPersonalProfileResult(
            data.Deserialize<PersonalProfileDocumentContract>(ProfileJson) ?? throw new JsonException(), session).Profile;

    /// <summary>
    /// The avatar as avatarImageData carries it: bare base64.
    /// </summary>
    private static object AvatarPayload(JsonElement data) => new
    {
        schemaVersion = 1,
        avatarImageData = data.GetProperty("avatar").GetString() is { } avatar ? avatar[(avatar.IndexOf(',') + 1)..] : null,
    };

    private static LocalProfileLayout[] Layout(IEnumerable<PersonalProfileModuleContract> modules) =>
        [.. modules.Select(static module => new LocalProfileLayout(module.Id, module.Span, module.IsVisible, module.Position,
            module.FavoriteShipIds))];

    /// <summary>
    /// Judges a presentation by the rules of the local profile (call sign, module ids and spans,
    /// showcases).
    /// </summary>
    private static void ValidateLayout(LocalProfileContent content)
    {
        try { LocalPersonalProfileStore.Validate(content); }
        catch (LocalProfileException) { throw new AccountBridgeHostException(WriteInvalid); }
    }

    /// <summary>
    /// The fields <paramref name="names"/> of a payload besides schemaVersion, each once; a
    /// missing, repeated or other field is refused with <paramref name="code"/>.
    /// </summary>
    private static Dictionary<string, JsonElement> AreaFields(JsonElement payload, string code, params string[] names)
    {
        if (payload.ValueKind != JsonValueKind.Object) throw new AccountBridgeHostException(code);
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in payload.EnumerateObject())
            if (property.Name != "schemaVersion"
                && (!names.Contains(property.Name, StringComparer.Ordinal) || !fields.TryAdd(property.Name, property.Value)))
                throw new AccountBridgeHostException(code);
        return fields.Count == names.Length ? fields : throw new AccountBridgeHostException(code);
    }
}
