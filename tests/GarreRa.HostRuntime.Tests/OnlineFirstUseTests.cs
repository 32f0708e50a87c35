using System.Text.Json.Nodes;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// The online steps of first use against the stand-in: an online candidate with its own account
/// host signs in through onboarding, proves its game handle, and is reviewed before it could be
/// installed.
/// </summary>
public sealed class OnlineFirstUseTests
{
    private static string Status(JsonNode reply) => reply["status"]!.GetValue<string>();
    private static string Code(JsonNode reply) => reply["error"]!["code"]!.GetValue<string>();
    private static string? Text(JsonNode? node) => node?.GetValue<string>();

    /// <summary>
    /// A data root where an older install left its desktop settings: startup sees a returning
    /// device, which may choose online setup.
    /// </summary>
    private static string ReturningDataRoot()
    {
        var root = HostConnection.NewDataRoot();
        File.WriteAllText(Path.Combine(root, "desktop.config"), "{}");
        return root;
    }

    /// <summary>
    /// Sends onboarding.execute with the fingerprint of a fresh read, as the front end does;
    /// returns its correlation id.
    /// </summary>
    private static async Task<string> SendExecuteAsync(HostConnection host, string action, string step, string? mode)
    {
        var read = await host.RequestAsync("onboarding.read");
        var facts = read["payload"]![3]!;
        return await host.SendAsync("onboarding.execute", new
        {
            schemaVersion = 1,
            expectedStateKey = read["payload"]![0]!.GetValue<string>(),
            checkpoint = new { step, mode, sourceKey = Text(facts["sourceKey"]), evidenceKey = Text(facts["evidenceKey"]) },
            action,
        });
    }

    /// <summary>
    /// Reads on until every one of <paramref name="correlations"/> has its response.
    /// </summary>
    private static async Task<Dictionary<string, JsonNode>> ResponsesAsync(HostConnection host, params string[] correlations)
    {
        var responses = new Dictionary<string, JsonNode>();
        while (responses.Count < correlations.Length)
        {
            var next = await host.ReadAsync();
            if (Text(next["messageType"]) == "event") { host.Events.Add(next); continue; }
            if (Text(next["correlationId"]) is { } id && correlations.Contains(id)) responses[id] = next;
        }
        return responses;
    }

    private static async Task<JsonNode> ExecuteAsync(HostConnection host, string action, string step, string? mode)
    {
        var correlation = await SendExecuteAsync(host, action, step, mode);
        return (await ResponsesAsync(host, correlation))[correlation];
    }

    [Fact]
    public async Task TheSignedInCandidateProvesItsHandleButIsNotInstalledWithoutALocalIdentity()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        await using var host = await HostConnection.StartAsync(ReturningDataRoot(), stub.Settings(browser));

        var online = await ExecuteAsync(host, "applyMode", "mode", "online");
        Assert.True(online["payload"]![3]!["onlineSetupPending"]!.GetValue<bool>());
        var login = await ExecuteAsync(host, "login", "mode", "online");
        Assert.Equal("ok", Status(login));

        // The candidate is signed in: its game identity steps reach the account.
        var review = await host.RequestAsync("onboarding.onlineReview.review");
        var revision = review["payload"]!["revision"]!.GetValue<long>();
        var issued = await host.RequestAsync("onboarding.onlineReview.gameIdentity.requestCode", new { revision, handle = "Nova_Pilot" });
        Assert.Equal("codeIssued", Text(issued["payload"]!["state"]));
        await stub.SaveRsiBioAsync(browser, "Nova_Pilot", "Flying since 2950. " + Text(issued["payload"]!["code"]));
        var verified = await host.RequestAsync("onboarding.onlineReview.gameIdentity.verify", new { revision, handle = "Nova_Pilot" });
        Assert.Equal("verified", Text(verified["payload"]!["state"]));

        // Without a local identity from a game log no review is issued, so nothing can be
        // confirmed or installed.
        Assert.Equal("signInRequired", Text(review["payload"]!["state"]));
        var confirm = await host.RequestAsync("onboarding.onlineReview.confirm");
        Assert.Equal("firstUse.context_changed", Code(confirm));
        var install = await host.RequestAsync("onboarding.onlineInstallation.install", new { schemaVersion = 1, revision });
        Assert.Equal("firstUse.context_changed", Code(install));
        var installation = await host.RequestAsync("onboarding.onlineInstallation.read", new { schemaVersion = 1, revision });
        Assert.Equal("idle", Text(installation["payload"]!["phase"]));

        // Cancelling the online setup retires the candidate: its account signs out and leaves no
        // credential on this device.
        var vault = new Auth.WindowsTokenVault(Directory.GetFiles(host.DataRoot, "fenlaria-token-vault*.json").Single());
        Assert.NotNull(vault.LoadActiveAccountKey());
        var cancelled = await ExecuteAsync(host, "cancelLogin", "mode", "online");
        Assert.Null(vault.LoadActiveAccountKey());
        Assert.Equal("local", Text(cancelled["payload"]![3]!["activeMode"]));
        var after = await host.RequestAsync("onboarding.onlineReview.read");
        Assert.Equal("local", Text(after["payload"]!["state"]));
    }

    [Fact]
    public async Task TheReviewBeginsNoOnlineSetupWithoutEvidence()
    {
        await using var host = await HostConnection.StartAsync();
        await ExecuteAsync(host, "applyMode", "mode", "local");

        var begin = await host.RequestAsync("onboarding.onlineReview.begin");

        Assert.Equal("firstUse.context_changed", Code(begin));
        var mode = await host.RequestAsync("onboarding.onlineReview.read");
        Assert.Equal("local", Text(mode["payload"]!["state"]));
    }

    [Fact]
    public async Task CancellingTheReviewEndsASignInInProgress()
    {
        await using var stub = await WebApiStub.StartAsync();
        var opened = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var host = await HostConnection.StartAsync(ReturningDataRoot(),
            settings => stub.Settings(settings) with { OpenUrl = uri => opened.TrySetResult(uri) });
        await ExecuteAsync(host, "applyMode", "mode", "online");

        var login = await SendExecuteAsync(host, "login", "mode", "online");
        await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var cancel = await host.SendAsync("onboarding.onlineReview.cancel");
        var replies = await ResponsesAsync(host, login, cancel);

        Assert.Equal("firstUse.sign_in_not_confirmed", Code(replies[login]));
        Assert.Equal("local", Text(replies[cancel]["payload"]!["state"]));
        var read = await host.RequestAsync("onboarding.read");
        Assert.Equal("local", Text(read["payload"]![3]!["activeMode"]));
    }
}
