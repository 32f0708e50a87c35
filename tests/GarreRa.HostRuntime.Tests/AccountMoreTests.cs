/*
 * Runs the host runtime end to end against the web API stub process. Each test starts the stub, a
 * cookie-keeping browser client and a HostConnection, signs in, and then checks reply payloads and
 * error codes. Three helpers build common starting states: a verified game handle, an older
 * account linked to the signed-in one, and an avatar written into the image cache. Most requests
 * after sign-in carry two things: the account context from the login reply, and the generation
 * from the account.changed event that EventAsync (imported from AccountTests) reads. Each step
 * therefore needs the event before it to have been read.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class AccountMoreTests
{
    /// <summary>A 1×1 PNG, as a player would give the RSI profile for an avatar.</summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Signs in and verifies <paramref name="handle"/> by the code in its RSI profile; returns the
    /// account context and the generation.
    /// </summary>
    private static async Task<(JsonNode Context, long Generation)> SignInVerifiedAsync(WebApiStub stub, HttpClient browser,
        HostConnection host, string handle)
    {
        // The login reply gives the account context, and the account.changed event read next gives
        // the generation. Both go with every later request in the helper and are returned to the
        // caller.
        var login = await host.RequestAsync("account.login");
        var context = login["accountContext"]!;
        var generation = await EventAsync(host, "account.changed");
        // The host issues a code for the handle, and saving that code in the handle's bio on the
        // stub is what the verify request then looks for.
        var issued = await host.RequestAsync("account.gameIdentity.requestCode", new { schemaVersion = 1, handle }, generation, context);
        await stub.SaveRsiBioAsync(browser, handle, Text(issued["payload"]!["code"])!);
        var verified = await host.RequestAsync("account.gameIdentity.verify", new { schemaVersion = 1, handle }, generation, context);
        Assert.Equal("verified", Text(verified["payload"]!["state"]));
        // Reading gameIdentity.changed here keeps it from being returned by a caller's later
        // EventAsync for the same name, which would otherwise match this earlier event.
        await EventAsync(host, "gameIdentity.changed");
        return (context, generation);
    }

    [Fact]
    public async Task AVerifiedIdentityMovesToANewHandleAndItsRsiAvatarIsRead()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInVerifiedAsync(stub, browser, host, "Nova_Pilot");

        // The prepare step gives a change id and a new code. The code is saved in the new handle's
        // bio after other text, so confirm finds it within the bio rather than needing the bio to
        // be the code alone.
        var prepared = await host.RequestAsync("gameIdentity.prepareHandleChange", generation: generation, accountContext: context);
        Assert.Equal("Nova_Pilot", Text(prepared["payload"]!["currentHandle"]));
        var changeId = Text(prepared["payload"]!["changeId"])!;
        await stub.SaveRsiBioAsync(browser, "Nova_Wing", "New name. " + Text(prepared["payload"]!["code"]));
        var confirmed = await host.RequestAsync("gameIdentity.confirmHandleChange",
            new { schemaVersion = 1, changeId, handle = "Nova_Wing" }, generation, context);

        Assert.Equal("verified", Text(confirmed["payload"]!["state"]));
        Assert.Equal("Nova_Wing", Text(confirmed["payload"]!["handle"]));
        // The handle change keeps the session: the event carries the same generation the sign-in
        // gave.
        Assert.Equal(generation, await EventAsync(host, "gameIdentity.changed"));
        var policy = await host.RequestAsync("gameIdentity.getPolicy", generation: generation, accountContext: context);
        // The policy reports the handle lower-cased, so Nova_Wing reads back as nova_wing.
        Assert.Equal("nova_wing", Text(policy["payload"]!["authoritativeHandle"]));

        // A multipart post with the handle and a PNG file part, sent to the profile page, sets
        // that handle's avatar on the stub as a player upload would. refreshRsiData then reads the
        // avatar back from there.
        using (var form = new MultipartFormDataContent())
        {
            form.Add(new StringContent("Nova_Wing"), "handle");
            var image = new ByteArrayContent(Convert.FromBase64String(Png));
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(image, "avatar", "avatar.png");
            (await browser.PostAsync(new Uri(stub.Address, "rsi/account/settings/profile"), form)).EnsureSuccessStatusCode();
        }
        var refreshed = await host.RequestAsync("account.refreshRsiData", generation: generation, accountContext: context);
        Assert.Equal("Nova_Wing", Text(refreshed["payload"]!["handle"]));
        // The avatar comes back as base64 of the same bytes, so it equals the Png constant it was
        // decoded from.
        Assert.Equal(Png, Text(refreshed["payload"]!["avatarImageData"]));
    }

    [Fact]
    public async Task ACancelledHandleChangeCannotBeConfirmed()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInVerifiedAsync(stub, browser, host, "Nova_Pilot");
        var prepared = await host.RequestAsync("gameIdentity.prepareHandleChange", generation: generation, accountContext: context);
        var changeId = Text(prepared["payload"]!["changeId"])!;
        await stub.SaveRsiBioAsync(browser, "Nova_Wing", Text(prepared["payload"]!["code"])!);

        // Cancel runs before confirm even though the bio already holds the code. Confirm then
        // finds no pending change, and the handle stays Nova_Pilot.
        var cancelled = await host.RequestAsync("gameIdentity.cancelHandleChange", new { schemaVersion = 1, changeId }, generation, context);
        var confirmed = await host.RequestAsync("gameIdentity.confirmHandleChange",
            new { schemaVersion = 1, changeId, handle = "Nova_Wing" }, generation, context);

        Assert.Equal("Nova_Pilot", Text(cancelled["payload"]!["handle"]));
        Assert.Equal("gameIdentity.no_pending_change", Code(confirmed));
        var policy = await host.RequestAsync("gameIdentity.getPolicy", generation: generation, accountContext: context);
        Assert.Equal("nova_pilot", Text(policy["payload"]!["authoritativeHandle"]));
    }

    /// <summary>
    /// Signs in the older account "old-pilot" (with its friends, communities and profile as the
    /// older app kept them) and then the platform account, and links the two.
    /// </summary>
    private static async Task<(JsonNode Context, long Generation)> SignInLinkedAsync(WebApiStub stub, HttpClient browser, HostConnection host)
    {
        // Registers the older account on the stub and stores its lists and profile. The migration
        // test later reads back the friend and community counts, the call sign and the module span
        // from this data.
        await stub.PostAsync(browser, "legacy/register", new { accountName = "old-pilot", password = "secret" });
        await stub.PostAsync(browser, "legacy/data", new
        {
            accountName = "old-pilot", password = "secret", friends = new[] { "Wingman", "Scout" }, communities = new[] { "Night Haulers" },
            profile = new
            {
                callSign = "OldHand", introduction = "Hauling since the old days.",
                modules = new object[] { new { id = "skilled-roles", span = 2 }, new { id = "favorite-ships", span = 1 } },
                skilledRoles = new[] { "pilot" }, supportCapabilities = Array.Empty<string>(), participationInterests = new[] { "racing" },
            },
        });
        // The older account signs in first so the host keeps its credential. That is why
        // linkLegacyAccount below can pass a null credential.
        var legacy = await host.RequestAsync("account.loginLegacy", new { schemaVersion = 1, accountName = "old-pilot", password = "secret" });
        Assert.Equal("signedIn", Text(legacy["payload"]!["outcome"]));
        var login = await host.RequestAsync("account.login");
        var context = login["accountContext"]!;
        var generation = await EventAsync(host, "account.changed");
        var linked = await host.RequestAsync("account.linkLegacyAccount", new { schemaVersion = 1, credential = (object?)null }, generation, context);
        Assert.Equal("linked", Text(linked["payload"]!["identityState"]));
        return (context, generation);
    }

    [Fact]
    public async Task TheOlderAccountsFriendsCommunitiesAndProfileMoveToTheLinkedAccount()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInLinkedAsync(stub, browser, host);

        // Linking has already run the migration. Status is completed, with two friends and one
        // community moved and a result waiting to be acknowledged.
        var moved = (await host.RequestAsync("account.migration.status", generation: generation, accountContext: context))["payload"]!;
        Assert.True(moved["available"]!.GetValue<bool>());
        Assert.Equal("completed", Text(moved["state"]));
        Assert.Equal(2, moved["friends"]!.GetValue<int>());
        Assert.Equal(1, moved["communities"]!.GetValue<int>());
        Assert.True(moved["resultPending"]!.GetValue<bool>());
        Assert.Equal("pending", Text(moved["localData"]));

        // A third friend is added on the stub before the retry. The retry moves only that new
        // friend (friends is 1), while merged counts all three.
        await stub.PostAsync(browser, "legacy/data", new
        {
            accountName = "old-pilot", password = "secret", friends = new[] { "Wingman", "Scout", "Medic" }, communities = new[] { "Night Haulers" },
        });
        var again = (await host.RequestAsync("account.migration.retry", generation: generation, accountContext: context))["payload"]!;
        Assert.Equal(1, again["friends"]!.GetValue<int>());
        Assert.Equal(3, again["merged"]!.GetValue<int>());
        // Acknowledging clears both the pending result and the local data the migration had kept.
        var seen = (await host.RequestAsync("account.migration.acknowledge", generation: generation, accountContext: context))["payload"]!;
        Assert.False(seen["resultPending"]!.GetValue<bool>());
        Assert.Equal("cleared", Text(seen["localData"]));

        // The preview selects only the skilled-roles module and the older call sign. The module
        // keeps the span of 2 it had in the older profile.
        var preview = (await host.RequestAsync("personalProfile.migrationPreview",
            new { schemaVersion = 1, modules = new[] { "skilled-roles" }, replaceModules = Array.Empty<string>(), useLegacyCallSign = true },
            generation, context))["payload"]!;
        Assert.Equal("previewed", Text(preview["state"]));
        Assert.Equal("OldHand", Text(preview["selectedContent"]!["callSign"]));
        Assert.Equal(2, preview["selectedContent"]!["modules"]![0]!["span"]!.GetValue<int>());
        // Confirm takes the id that this preview returned, and status afterwards reports that same
        // id as completed.
        var confirmed = (await host.RequestAsync("personalProfile.migrationConfirm",
            new { schemaVersion = 1, previewId = Text(preview["previewId"]) }, generation, context))["payload"]!;
        Assert.Equal("completed", Text(confirmed["state"]));
        var status = (await host.RequestAsync("personalProfile.migrationStatus", generation: generation, accountContext: context))["payload"]!;
        Assert.Equal("completed", Text(status["state"]));
        Assert.Equal(Text(preview["previewId"]), Text(status["previewId"]));
    }

    [Fact]
    public async Task AProfileImportIsConfirmedOnlyAfterItsPreview()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var (context, generation) = await SignInLinkedAsync(stub, browser, host);

        // A preview id that no preview returned is refused as needing a preview, and a module name
        // the host does not accept is refused as an invalid request.
        var unseen = await host.RequestAsync("personalProfile.migrationConfirm", new { schemaVersion = 1, previewId = "0123456789ABCDEF" },
            generation, context);
        var unknownModule = await host.RequestAsync("personalProfile.migrationPreview",
            new { schemaVersion = 1, modules = new[] { "guestbook" }, replaceModules = Array.Empty<string>(), useLegacyCallSign = false },
            generation, context);

        Assert.Equal("profile_local.import_preview_required", Code(unseen));
        Assert.Equal("profile_local.invalid_request", Code(unknownModule));
    }

    [Fact]
    public async Task ARestartShowsTheNameTheOfflineStoreKeptWhileTheSessionIsRestored()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        // Both hosts share this data root, which is what lets the restarted host find the first
        // host's stored session and offline snapshot.
        var root = HostConnection.NewDataRoot();
        string name;
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            var login = await host.RequestAsync("account.login");
            name = Text(login["payload"]!["displayName"])!;
            await EventAsync(host, "account.changed");
        }
        // The offline snapshot file must exist once the first host is disposed. The name shown on
        // restart is compared with the one the first login gave.
        Assert.True(File.Exists(Path.Combine(root, "offline-account-v1", "snapshot.bin")));
        await using var restarted = await HostConnection.StartAsync(root, stub.Settings(browser));

        // With restoreDisplayProgress, exactly one account.restoreDisplay event is expected among
        // the recorded events. It is still restoring and already shows the stored display name.
        var current = await restarted.RequestAsync("account.getCurrent", new { schemaVersion = 1, restoreDisplayProgress = true });

        Assert.Equal("signedIn", Text(current["payload"]!["state"]));
        var display = restarted.Events.Single(e => Text(e["name"]) == "account.restoreDisplay")["payload"]!;
        Assert.Equal("restoring", Text(display["state"]));
        Assert.Equal(name, Text(display["displayName"]));
    }

    /// <summary>
    /// The cache key is the lower-case hex SHA-256 of the URL's UTF-8 bytes, 64 characters long.
    /// Both image-cache tests open this same key, which is what lets the second test show isolation
    /// between accounts.
    /// </summary>
    private static readonly string ImageKey =
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData("https://example.invalid/avatar.png"u8)).ToLowerInvariant();

    /// <summary>
    /// Opens the avatar <see cref="ImageKey"/> in the image cache and writes the PNG into it, as the
    /// front end does after fetching it; returns the open's and the commit's payloads.
    /// </summary>
    private static async Task<(JsonNode Open, JsonNode Commit)> CacheImageAsync(HostConnection host, long generation)
    {
        // The write goes open, beginWrite, append, commit, all on the token from open. beginWrite
        // declares the length and lower-case hex SHA-256 of the decoded bytes, and the single
        // append at offset 0 then supplies them as base64.
        var image = Convert.FromBase64String(Png);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var open = (await host.RequestAsync("imageCache.open", new { schemaVersion = 1, key = ImageKey, kind = "avatar" }, generation))["payload"]!;
        var token = Text(open["cacheToken"]);
        // freshUntilMs is 60,000 ms after storedAtMs, so the entry is still fresh when a test
        // reopens it straight away. The etag given here is what that reopen reads back.
        await host.RequestAsync("imageCache.beginWrite", new
        {
            schemaVersion = 1, cacheToken = token, length = image.Length,
            sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(image)).ToLowerInvariant(),
            storedAtMs = now, freshUntilMs = now + 60_000, maxAgeSeconds = 3600, noCache = false, mustRevalidate = false,
            etag = "\"v1\"", validatorTarget = (string?)null,
        }, generation);
        await host.RequestAsync("imageCache.append", new { schemaVersion = 1, cacheToken = token, offset = 0, chunk = Png }, generation);
        return (open, (await host.RequestAsync("imageCache.commit", new { schemaVersion = 1, cacheToken = token }, generation))["payload"]!);
    }

    [Fact]
    public async Task TheSignedInAccountsImageCacheStoresAnImageAndServesItBack()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        // An open before any sign-in, sent without a generation, is refused as
        // imageCache.unavailable because there is no signed-in account to own a cache.
        var signedOut = await host.RequestAsync("imageCache.open", new { schemaVersion = 1, key = ImageKey, kind = "avatar" });
        await host.RequestAsync("account.login");
        var generation = await EventAsync(host, "account.changed");

        var (miss, committed) = await CacheImageAsync(host, generation);
        // Reopening the key after commit reports ready. One read from offset 0 returns the whole
        // image with done set, because the image fits in one chunk.
        var ready = (await host.RequestAsync("imageCache.open", new { schemaVersion = 1, key = ImageKey, kind = "avatar" }, generation))["payload"]!;
        var read = (await host.RequestAsync("imageCache.read", new { schemaVersion = 1, cacheToken = Text(ready["cacheToken"]), offset = 0 },
            generation))["payload"]!;

        Assert.Equal("imageCache.unavailable", Code(signedOut));
        Assert.Equal("miss", Text(miss["state"]));
        Assert.Equal("stored", Text(committed["state"]));
        Assert.Equal("ready", Text(ready["state"]));
        Assert.Equal("\"v1\"", Text(ready["etag"]));
        Assert.Equal(Png, Text(read["chunk"]));
        Assert.True(read["done"]!.GetValue<bool>());
    }

    [Fact]
    public async Task AnotherAccountDoesNotSeeTheImagesOfTheFirst()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var first = stub.Browser();
        using var second = stub.Browser();
        // OpenUrl reads opener each time a sign-in page opens. Switching opener to the second
        // browser after logout makes the next sign-in use that browser's cookies, and the
        // differing contexts checked below show it became another account.
        var opener = first;
        await using var host = await HostConnection.StartAsync(null, settings => stub.Settings(settings) with { OpenUrl = uri => _ = opener.GetAsync(uri) });
        var login = await host.RequestAsync("account.login");
        var generation = await EventAsync(host, "account.changed");
        await CacheImageAsync(host, generation);
        // Logout needs the first login's context and generation. Its account.changed must be read
        // before the next login, which takes its generation from LastChanged.
        await host.RequestAsync("account.logout", generation: generation, accountContext: login["accountContext"]);
        await EventAsync(host, "account.changed");
        opener = second;
        var other = await host.RequestAsync("account.login", generation: LastChanged(host));
        generation = await EventAsync(host, "account.changed");

        // The same key is a miss for the second account, so cached images are kept per account.
        var open = (await host.RequestAsync("imageCache.open", new { schemaVersion = 1, key = ImageKey, kind = "avatar" }, generation))["payload"]!;

        Assert.False(JsonNode.DeepEquals(login["accountContext"], other["accountContext"]));
        Assert.Equal("miss", Text(open["state"]));
    }
}
