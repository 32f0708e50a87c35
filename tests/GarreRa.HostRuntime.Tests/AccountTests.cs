/*
 * Tests the host's account flows against the web API stub and holds helpers that the other test
 * classes import. These helpers read a reply's status, error code and strings, read events, and
 * supply the generation requests need. WebApiStub runs the stub project's built dll as a child
 * dotnet process on loopback port 0 and learns its addresses from the "listening" lines it prints.
 * It then hands out cookie-keeping browser clients and host settings that point the API, relay and
 * profile page at it. Each test starts its own stub and host, so no stub state carries from one
 * test to another.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;

namespace GarreRa.HostRuntime.Tests;

public sealed class AccountTests
{
    /// <summary>
    /// Status and Code throw when the field is missing, through the null-forgiving index and
    /// GetValue, so a reply of the wrong shape fails at the read. Text returns null only for a null
    /// node.
    /// </summary>
    internal static string Status(JsonNode reply) => reply["status"]!.GetValue<string>();
    internal static string Code(JsonNode reply) => reply["error"]!["code"]!.GetValue<string>();
    internal static string? Text(JsonNode? node) => node?.GetValue<string>();

    /// <summary>
    /// The generation of the last account.changed event seen so far.
    /// </summary>
    internal static long LastChanged(HostConnection host) =>
        host.Events.Last(e => Text(e["name"]) == "account.changed")["sessionGeneration"]!.GetValue<long>();

    /// <summary>
    /// Reads on until the host sends the event <paramref name="name"/> (events follow their
    /// response) and returns its generation.
    /// </summary>
    internal static async Task<long> EventAsync(HostConnection host, string name)
    {
        // Responses and other non-event messages read here are dropped, so a reply the test still
        // needs must be read before calling this. Every event passed on the way is recorded, so
        // LastChanged and later checks of Events can find it.
        while (true)
        {
            var next = await host.ReadAsync();
            if (Text(next["messageType"]) != "event") continue;
            host.Events.Add(next);
            if (Text(next["name"]) == name) return next["sessionGeneration"]!.GetValue<long>();
        }
    }

    [Fact]
    public async Task SignInSurvivesARestartAndSignOutRetiresIt()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        JsonNode context;
        await using (var host = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            var login = await host.RequestAsync("account.login");

            Assert.Equal("ok", Status(login));
            Assert.Equal("signedIn", Text(login["payload"]!["state"]));
            Assert.StartsWith("Pilot ", Text(login["payload"]!["displayName"]));
            context = login["accountContext"]!;
            Assert.Equal("local", Text(context["environment"]));
            Assert.Equal("fenlaria", Text(context["authority"]));
            // The account.changed generation must be greater than the generation the host
            // connection started with.
            Assert.True(await EventAsync(host, "account.changed") > host.Generation);
        }
        await using (var restarted = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            // The restarted host is signed in from stored state without a new browser sign-in, and
            // with a context equal to the first one.
            var current = await restarted.RequestAsync("account.getCurrent", new { schemaVersion = 1, restoreDisplayProgress = true });

            Assert.Equal("signedIn", Text(current["payload"]!["state"]));
            Assert.True(JsonNode.DeepEquals(context, current["accountContext"]));
            await EventAsync(restarted, "account.changed");
            Assert.Contains(restarted.Events, e => Text(e["name"]) == "account.restoreDisplay");

            // Logout sends the generation of the last account.changed, here the one the restarted
            // host emitted.
            var logout = await restarted.RequestAsync("account.logout", generation: LastChanged(restarted), accountContext: context);
            Assert.Equal("signedOut", Text(logout["payload"]!["state"]));
            await EventAsync(restarted, "account.changed");
            var after = await restarted.RequestAsync("account.getCurrent", generation: LastChanged(restarted));
            Assert.Equal("signedOut", Text(after["payload"]!["state"]));
        }
        // A third start on the same root is signed out, which shows that logout also removed the
        // stored session.
        await using (var again = await HostConnection.StartAsync(root, stub.Settings(browser)))
        {
            var current = await again.RequestAsync("account.getCurrent");
            Assert.Equal("signedOut", Text(current["payload"]!["state"]));
        }
    }

    [Fact]
    public async Task TheGameHandleIsVerifiedByTheCodeInItsProfile()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));
        var login = await host.RequestAsync("account.login");
        var context = login["accountContext"]!;
        var generation = await EventAsync(host, "account.changed");
        var before = await host.RequestAsync("gameIdentity.getPolicy", generation: generation, accountContext: context);
        Assert.Equal("notChecked", Text(before["payload"]!["state"]));

        var issued = await host.RequestAsync("account.gameIdentity.requestCode", new { schemaVersion = 1, handle = "Nova_Pilot" },
            generation, context);
        var code = Text(issued["payload"]!["code"])!;
        // The bio first holds a code other than the issued one, so the first verify fails with
        // code_not_found. The second save adds the issued code after other text.
        await stub.SaveRsiBioAsync(browser, "Nova_Pilot", "Flying since 2950. FEN-00000000");
        var wrong = await host.RequestAsync("account.gameIdentity.verify", new { schemaVersion = 1, handle = "Nova_Pilot" }, generation, context);
        await stub.SaveRsiBioAsync(browser, "Nova_Pilot", "Flying since 2950. " + code);
        var verified = await host.RequestAsync("account.gameIdentity.verify", new { schemaVersion = 1, handle = "Nova_Pilot" }, generation, context);

        Assert.Equal("gameIdentity.code_not_found", Code(wrong));
        Assert.Equal("verified", Text(verified["payload"]!["state"]));
        // Verification emits gameIdentity.changed with the sign-in's generation, so the session
        // itself does not change.
        Assert.Equal(generation, await EventAsync(host, "gameIdentity.changed"));
        var after = await host.RequestAsync("gameIdentity.getPolicy", generation: generation, accountContext: context);
        Assert.Equal("verified", Text(after["payload"]!["state"]));
        Assert.Equal("nova_pilot", Text(after["payload"]!["authoritativeHandle"]));
        // Once verified, the policy allows sensitive writes and names the handle in lower case.
        Assert.True(after["payload"]!["sensitiveWritesAllowed"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TheOlderAccountSignsInAfterAResetAndLinksToTheSignedInAccount()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await stub.PostAsync(browser, "legacy/register", new { accountName = "old-pilot", password = "first-secret" });
        await using var host = await HostConnection.StartAsync(null, stub.Settings(browser));

        // A wrong password is not an error reply: it comes back as a payload outcome of
        // invalidCredentials.
        var refused = await host.RequestAsync("account.loginLegacy", new { schemaVersion = 1, accountName = "old-pilot", password = "forgotten" });
        await host.RequestAsync("account.sendPasswordResetCode", new { schemaVersion = 1, accountName = "old-pilot" });
        // The stub's mail endpoint for the account returns the reset code as JSON. Prefixing
        // "not-" makes a code that differs from it, which must be refused.
        var mailed = Text(JsonNode.Parse(await browser.GetStringAsync(new Uri(stub.Address, "mail/old-pilot")))!["code"])!;
        var wrongCode = await host.RequestAsync("account.confirmPasswordReset",
            new { schemaVersion = 1, accountName = "old-pilot", code = "not-" + mailed, newPassword = "second-secret" });
        var reset = await host.RequestAsync("account.confirmPasswordReset",
            new { schemaVersion = 1, accountName = "old-pilot", code = mailed, newPassword = "second-secret" });
        var legacy = await host.RequestAsync("account.loginLegacy", new { schemaVersion = 1, accountName = "old-pilot", password = "second-secret" });

        Assert.Equal("invalidCredentials", Text(refused["payload"]!["outcome"]));
        Assert.Equal("account.password_reset_code_invalid", Code(wrongCode));
        Assert.Equal("passwordChanged", Text(reset["payload"]!["state"]));
        Assert.Equal("signedIn", Text(legacy["payload"]!["outcome"]));

        var login = await host.RequestAsync("account.login");
        var context = login["accountContext"]!;
        var generation = await EventAsync(host, "account.changed");
        // Before linking, the state is unlinked, but the credential from the older sign-in is
        // stored. That stored credential is what lets the link request pass null.
        var before = await host.RequestAsync("account.getCompatibilityState", generation: generation, accountContext: context);
        Assert.Equal("unlinked", Text(before["payload"]!["identityState"]));
        Assert.True(before["payload"]!["storedLegacyCredentialAvailable"]!.GetValue<bool>());

        var linked = await host.RequestAsync("account.linkLegacyAccount", new { schemaVersion = 1, credential = (object?)null }, generation, context);
        Assert.Equal("linked", Text(linked["payload"]!["identityState"]));
        Assert.True(linked["payload"]!["legacyFeaturesAvailable"]!.GetValue<bool>());
        // Nothing grants the older account an entitlement, so none is redeemed.
        var redeemed = await host.RequestAsync("account.redeemLegacyEntitlements", generation: generation, accountContext: context);
        Assert.Equal("none", Text(redeemed["payload"]!["outcome"]));
        Assert.Empty(redeemed["payload"]!["entitlements"]!.AsArray());
    }

    [Fact]
    public async Task ACancelledSignInEndsAsCancelled()
    {
        await using var stub = await WebApiStub.StartAsync();
        // RunContinuationsAsynchronously keeps the test's continuation from running inside the
        // host's OpenUrl call.
        var opened = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        // No browser follows the sign-in URL in this test, so the login stays pending until it is
        // cancelled.
        await using var host = await HostConnection.StartAsync(null, settings => stub.Settings(settings) with { OpenUrl = uri => opened.TrySetResult(uri) });

        // The login request is left unawaited while cancelLogin is sent, and its reply is awaited
        // only afterwards; the 30-second wait fails the test if the sign-in page never opens.
        var login = host.RequestAsync("account.login");
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await host.SendAsync("account.cancelLogin");
        var reply = await login;

        Assert.Equal("account.login_cancelled", Code(reply));
        var current = await host.RequestAsync("account.getCurrent");
        Assert.Equal("signedOut", Text(current["payload"]!["state"]));
    }

    [Fact]
    public async Task ASecondDeviceSigningInReplacesTheFirst()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        // Both hosts share one browser and so sign in as the same account, as the equal contexts
        // confirm.
        await using var first = await HostConnection.StartAsync(null, stub.Settings(browser));
        await using var second = await HostConnection.StartAsync(null, stub.Settings(browser));
        var signedIn = await first.RequestAsync("account.login");
        Assert.Equal("signedIn", Text(signedIn["payload"]!["state"]));
        await EventAsync(first, "account.changed");

        var other = await second.RequestAsync("account.login");
        Assert.True(JsonNode.DeepEquals(signedIn["accountContext"], other["accountContext"]));
        await EventAsync(second, "account.changed");

        // The first device learns of it at its next claim check, at most 15 seconds later.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(40);
        // Polls every 500 ms for up to 40 seconds, leaving margin over the check interval. The
        // loop stops as soon as the state is anything but signedIn, and the assertion after it
        // fails if that never happens.
        string? state = "signedIn";
        while (state == "signedIn" && DateTime.UtcNow < deadline)
        {
            await Task.Delay(500);
            // Each poll sends the generation from the latest recorded account.changed. A reply
            // without a payload gives a null state, which ends the loop and fails the assertion.
            state = Text((await first.RequestAsync("account.getCurrent", generation: LastChanged(first)))["payload"]?["state"]);
        }
        Assert.Equal("signedOut", state);
        Assert.Contains(first.Events, e => Text(e["name"]) == "session.replaced");
        var stillSignedIn = await second.RequestAsync("account.getCurrent", generation: LastChanged(second));
        Assert.Equal("signedIn", Text(stillSignedIn["payload"]!["state"]));
    }
}

/// <summary>
/// The web API and relay stand-in (stubs/WebApi) as a process on a free loopback port.
/// </summary>
internal sealed class WebApiStub : IAsyncDisposable
{
    private readonly Process _process;

    private WebApiStub(Process process, Uri address)
    {
        _process = process;
        Address = address;
    }

    internal Uri Address { get; }

    /// <summary>
    /// The HTTPS address of a stand-in started with <c>https</c>, served with the certificate of
    /// <see cref="StandInCertificate"/>.
    /// </summary>
    internal Uri? SecureAddress { get; private init; }

    /// <summary>
    /// Starts the dll with dotnet on loopback port 0 so the OS picks free ports. With https it adds
    /// an HTTPS endpoint and passes the certificate path to Kestrel through the environment.
    /// </summary>
    internal static async Task<WebApiStub> StartAsync(bool https = false)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add(Locate());
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add(https ? "http://127.0.0.1:0;https://127.0.0.1:0" : "http://127.0.0.1:0");
        if (https) start.Environment["Kestrel__Certificates__Default__Path"] = StandInCertificate.Path;
        var process = Process.Start(start)!;
        // Output is read for at most 60 seconds. The method returns once the plain address, and
        // also the secure one when https was asked, has been seen, and throws if output ends
        // first.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        Uri? plain = null, secure = null;
        while (await process.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
        {
            if (!line.StartsWith("listening ", StringComparison.Ordinal)) continue;
            var address = new Uri(line["listening ".Length..].TrimEnd('/') + "/");
            // Each address goes into the slot for its scheme, and a later line with the same
            // scheme replaces the earlier one.
            if (address.Scheme == Uri.UriSchemeHttps) secure = address; else plain = address;
            if (plain is not null && (!https || secure is not null)) return new WebApiStub(process, plain) { SecureAddress = secure };
        }
        throw new InvalidOperationException("The web API stand-in did not start.");
    }

    /// <summary>
    /// The stand-in's build beside this test build (same configuration).
    /// </summary>
    private static string Locate()
    {
        // For a test output folder such as bin/Debug/<tfm>, the parent's name gives the
        // configuration and the folder's own name the target framework. The method climbs to the
        // folder holding GarreRa.slnx and builds the matching path under stubs/WebApi.
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var configuration = output.Parent!.Name;
        var root = output;
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "GarreRa.slnx"))) root = root.Parent;
        var path = Path.Combine(root!.FullName, "stubs", "WebApi", "bin", configuration, output.Name, "GarreRa.WebApiStub.dll");
        return File.Exists(path) ? path : throw new FileNotFoundException("Build stubs/WebApi first.", path);
    }

    /// <summary>
    /// A browser: it keeps the website's cookies and follows redirects.
    /// </summary>
    internal HttpClient Browser() => new(new HttpClientHandler { CookieContainer = new CookieContainer() });

    /// <summary>
    /// Copies the settings, pointing the API base, relay origin and profile page at the plain
    /// address and keeping all other values.
    /// </summary>
    internal HostSettings Settings(HostSettings settings) => settings with
    {
        ApiBase = Address,
        RelayOrigin = Address,
        RsiProfileUrl = new Uri(Address, "rsi/account/settings/profile"),
    };

    /// <summary>
    /// Posts the body as JSON and throws on a non-success status, so a failed setup step stops the
    /// test at that point.
    /// </summary>
    internal async Task PostAsync(HttpClient browser, string path, object body) =>
        (await browser.PostAsync(new Uri(Address, path), System.Net.Http.Json.JsonContent.Create(body))).EnsureSuccessStatusCode();

    /// <summary>
    /// Saves <paramref name="bio"/> as the RSI profile text of <paramref name="handle"/>, as the
    /// player does on the profile settings page.
    /// </summary>
    internal async Task SaveRsiBioAsync(HttpClient browser, string handle, string bio)
    {
        // The form fields are the handle and the bio, posted to the same profile page the host's
        // RsiProfileUrl points at.
        using var form = new FormUrlEncodedContent([new("handle", handle), new("bio", bio)]);
        (await browser.PostAsync(new Uri(Address, "rsi/account/settings/profile"), form)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Settings whose sign-in pages <paramref name="browser"/> opens.
    /// </summary>
    internal Func<HostSettings, HostSettings> Settings(HttpClient browser) => settings => Settings(settings) with
    {
        OpenUrl = uri => _ = browser.GetAsync(uri),
    };

    public async ValueTask DisposeAsync()
    {
        // Kills the dotnet process together with its children, waits for it to exit, and then
        // releases the process handle.
        _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
