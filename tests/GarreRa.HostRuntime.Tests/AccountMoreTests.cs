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
        var login = await host.RequestAsync("account.login");
        var context = login["accountContext"]!;
        var generation = await EventAsync(host, "account.changed");
        var issued = await host.RequestAsync("account.gameIdentity.requestCode", new { schemaVersion = 1, handle }, generation, context);
        await stub.SaveRsiBioAsync(browser, handle, Text(issued["payload"]!["code"])!);
        var verified = await host.RequestAsync("account.gameIdentity.verify", new { schemaVersion = 1, handle }, generation, context);
        Assert.Equal("verified", Text(verified["payload"]!["state"]));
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

        var prepared = await host.RequestAsync("gameIdentity.prepareHandleChange", generation: generation, accountContext: context);
        Assert.Equal("Nova_Pilot", Text(prepared["payload"]!["currentHandle"]));
        var changeId = Text(prepared["payload"]!["changeId"])!;
        await stub.SaveRsiBioAsync(browser, "Nova_Wing", "New name. " + Text(prepared["payload"]!["code"]));
        var confirmed = await host.RequestAsync("gameIdentity.confirmHandleChange",
            new { schemaVersion = 1, changeId, handle = "Nova_Wing" }, generation, context);

        Assert.Equal("verified", Text(confirmed["payload"]!["state"]));
        Assert.Equal("Nova_Wing", Text(confirmed["payload"]!["handle"]));
        Assert.Equal(generation, await EventAsync(host, "gameIdentity.changed"));
        var policy = await host.RequestAsync("gameIdentity.getPolicy", generation: generation, accountContext: context);
        Assert.Equal("nova_wing", Text(policy["payload"]!["authoritativeHandle"]));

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

        var cancelled = await host.RequestAsync("gameIdentity.cancelHandleChange", new { schemaVersion = 1, changeId }, generation, context);
        var confirmed = await host.RequestAsync("gameIdentity.confirmHandleChange",
            new { schemaVersion = 1, changeId, handle = "Nova_Wing" }, generation, context);

        Assert.Equal("Nova_Pilot", Text(cancelled["payload"]!["handle"]));
        Assert.Equal("gameIdentity.no_pending_change", Code(confirmed));
        var policy = await host.RequestAsync("gameIdentity.getPolicy", generation: generation, accountContext: context);
        Assert.Equal("nova_pilot", Text(policy["payload"]!["authoritativeHandle"]));
    }
}
