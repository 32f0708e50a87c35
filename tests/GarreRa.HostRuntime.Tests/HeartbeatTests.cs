using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace GarreRa.HostRuntime.Tests;

public sealed class HeartbeatTests
{
    [Fact]
    public async Task HeartbeatsReachTheRelayUnderOneClientIdAcrossARestartAndFallBackWithoutV2()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var http = new HttpClient();
        var root = HostConnection.NewDataRoot();
        // The heartbeat runs every 30 seconds from the start; waits until the relay has counted
        // the given number of heartbeats.
        async Task<JsonObject> CountedAsync(int heartbeats)
        {
            // Polls the relay's stats every 500 ms for up to 50 seconds and returns once the
            // heartbeats summed over all clients reach the target.
            for (var deadline = DateTime.UtcNow.AddSeconds(50); DateTime.UtcNow < deadline; await Task.Delay(500))
            {
                var clients = (await http.GetFromJsonAsync<JsonObject>(new Uri(stub.Address, "app-stats")))!;
                if (clients.Sum(client => client.Value!["Heartbeats"]!.GetValue<int>()) >= heartbeats) return clients;
            }
            throw new TimeoutException();
        }

        await using (await HostConnection.StartAsync(root, stub.Settings)) await CountedAsync(1);
        (await http.PostAsJsonAsync(new Uri(stub.Address, "app-stats/v2"), new { enabled = false })).EnsureSuccessStatusCode();
        JsonObject counted;
        await using (await HostConnection.StartAsync(root, stub.Settings)) counted = await CountedAsync(2);

        var (id, client) = Assert.Single(counted);
        // A single client holding both heartbeats shows that the second run reused the id stored
        // in app-stats-client-id.
        Assert.Equal(File.ReadAllText(Path.Combine(root, "app-stats-client-id")), id);
        Assert.Equal(2, client!["Heartbeats"]!.GetValue<int>());
        Assert.Equal(1, client["LastProtocol"]!.GetValue<int>());
        Assert.True(client["CountedOnline"]!.GetValue<bool>());
    }
}
