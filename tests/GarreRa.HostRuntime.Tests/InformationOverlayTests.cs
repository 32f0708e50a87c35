using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.HostRuntime.Tests;

/// <summary>The desktop's information overlay and the host: the workspace reaches it, its open time reaches the usage heartbeat.</summary>
public sealed class InformationOverlayTests
{
    /// <summary>An overlay runtime that keeps the workspaces it is given.</summary>
    internal sealed class Runtime : IInformationOverlayRuntime
    {
        internal List<(InformationOverlayRuntimeCommand Command, InformationOverlayRuntimeWorkspace Workspace)> Given { get; } = [];
        public ValueTask<InformationOverlayRuntimeSnapshot> ExecuteAsync(InformationOverlayRuntimeCommand command,
            InformationOverlayRuntimeWorkspace workspace, CancellationToken cancellationToken = default)
        {
            // The host may call ExecuteAsync from its own threads, so additions to Given are made
            // under its lock.
            lock (Given) Given.Add((command, workspace));
            // The snapshot reuses the workspace's revision, so it always matches what the host
            // just saved.
            return ValueTask.FromResult(new InformationOverlayRuntimeSnapshot(workspace.Revision, "closed", false, "Default", false));
        }
        public void Dispose() { }
    }

    [Fact]
    public async Task The_overlay_runtime_is_synced_with_the_workspace_each_overlay_request_saves()
    {
        var runtime = new Runtime();
        await using var host = await HostConnection.StartAsync(desktop: new DesktopParts { Overlay = runtime });
        await host.RequestAsync("overlay.settings.update",
            new { schemaVersion = 1, revision = 0, hotkey = new { binding = "Ctrl+Alt+O", enabled = true } });
        // One update request must cause exactly one runtime call, and that call must be a Sync.
        var (command, workspace) = Assert.Single(runtime.Given);
        Assert.Equal(InformationOverlayRuntimeCommand.Sync, command);
        // The request was sent at revision 0; the saved workspace comes back at 1.
        Assert.Equal(1, workspace.Revision);
        Assert.Equal("Ctrl+Alt+O", workspace.HotkeyBinding);
        Assert.True(workspace.HotkeyEnabled);
    }

    /// <summary>An overlay open for the given seconds between any two takes.</summary>
    private sealed class OpenOverlay(long seconds) : IInformationOverlayUsageMeter
    {
        public bool IsOverlayOpen => true;
        /// <summary>
        /// Every take returns the same 25, so any counted heartbeat carries exactly 25.
        /// </summary>
        public long TakeOpenSeconds() => seconds;
    }

    [Fact]
    public async Task The_desktop_overlays_open_seconds_go_out_with_the_heartbeat()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var http = new HttpClient();
        await using var host = await HostConnection.StartAsync(null, stub.Settings, new DesktopParts { OverlayUsage = new OpenOverlay(25) });
        // The first heartbeat only opens the sampling window; the seconds of the next one count.
        for (var deadline = DateTime.UtcNow.AddSeconds(80); DateTime.UtcNow < deadline; await Task.Delay(500))
        {
            var clients = (await http.GetFromJsonAsync<JsonObject>(new Uri(stub.Address, "app-stats")))!;
            // Polling continues until the single client has sent at least two heartbeats.
            if (clients.Count == 0 || Assert.Single(clients).Value!["Heartbeats"]!.GetValue<int>() < 2) continue;
            Assert.Equal(25, clients.Single().Value!["OverlaySeconds"]!.GetValue<long>());
            return;
        }
        throw new TimeoutException();
    }
}
