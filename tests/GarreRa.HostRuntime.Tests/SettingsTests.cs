using System.Text.Json.Nodes;

namespace GarreRa.HostRuntime.Tests;

public sealed class SettingsTests
{
    private static string Code(JsonNode reply) => reply["error"]!["code"]!.GetValue<string>();
    private static JsonNode Payload(JsonNode reply) => reply["payload"]!;

    [Fact]
    public async Task ApplicationPreferencesSurviveARestart()
    {
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root))
        {
            var updated = await host.RequestAsync("applicationPreferences.update",
                new { schemaVersion = 1, keepRunningInBackground = true, closeBehaviorChoiceMade = true });
            Assert.Equal("ready", Payload(updated)["state"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var read = await restarted.RequestAsync("applicationPreferences.get");
            var preferences = Payload(read)["preferences"]!;
            Assert.Equal("ready", Payload(read)["state"]!.GetValue<string>());
            Assert.True(preferences["keepRunningInBackground"]!.GetValue<bool>());
            Assert.True(preferences["closeBehaviorChoiceMade"]!.GetValue<bool>());
            Assert.False(preferences["startMinimized"]!.GetValue<bool>());
        }
    }

    [Fact]
    public async Task StartingWithTheSystemIsRefusedOffWindows()
    {
        if (OperatingSystem.IsWindows()) return;
        await using var host = await HostConnection.StartAsync();

        var update = await host.RequestAsync("applicationPreferences.update", new { schemaVersion = 1, launchAtStartup = true });
        var read = await host.RequestAsync("applicationPreferences.get");

        Assert.Equal("applicationPreferences.unsupported", Code(update));
        Assert.False(Payload(read)["launchAtStartupSupported"]!.GetValue<bool>());
        Assert.False(Payload(read)["preferences"]!["launchAtStartup"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TheMenuHotkeyIsSavedButNotRegisteredWithoutADesktop()
    {
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root))
        {
            var updated = await host.RequestAsync("menuHotkey.update",
                new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+M", enabled = true });
            Assert.Equal(1, Payload(updated)["revision"]!.GetValue<long>());
            Assert.Equal("unavailable", Payload(updated)["state"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var read = await restarted.RequestAsync("menuHotkey.get");
            Assert.Equal("Ctrl+Shift+M", Payload(read)["binding"]!.GetValue<string>());
            Assert.True(Payload(read)["enabled"]!.GetValue<bool>());
            Assert.Equal("unavailable", Payload(read)["state"]!.GetValue<string>());
            Assert.Contains("menuHotkey.v1", restarted.Hello["payload"]!["capabilities"]!.AsArray().Select(c => c!.GetValue<string>()));
        }
    }

    [Fact]
    public async Task AMenuHotkeySaveFromAnOldRevisionIsRefused()
    {
        await using var host = await HostConnection.StartAsync();
        await host.RequestAsync("menuHotkey.update", new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+M", enabled = true });

        var stale = await host.RequestAsync("menuHotkey.update", new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+K", enabled = true });

        Assert.Equal("menuHotkey.revision_conflict", Code(stale));
    }
}
