using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;
using GarreRa.HostRuntime.Overlay;

namespace GarreRa.HostRuntime.Tests;

/// <summary>What the desktop's information overlay hands the host: its open time reaches the usage heartbeat.</summary>
public sealed class InformationOverlayTests
{
    /// <summary>An overlay open for the given seconds between any two takes.</summary>
    private sealed class OpenOverlay(long seconds) : IInformationOverlayUsageMeter
    {
        public bool IsOverlayOpen => true;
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
            if (clients.Count == 0 || Assert.Single(clients).Value!["Heartbeats"]!.GetValue<int>() < 2) continue;
            Assert.Equal(25, clients.Single().Value!["OverlaySeconds"]!.GetValue<long>());
            return;
        }
        throw new TimeoutException();
    }
}
