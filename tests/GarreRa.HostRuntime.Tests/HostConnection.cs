using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// Starts the host as the program does, on its own pipe and data root, and talks to it as the front
/// end would: one JSON envelope per line.
/// </summary>
internal sealed class HostConnection : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new(TimeSpan.FromMinutes(2));
    private readonly Task _host;
    private readonly NamedPipeClientStream _pipe;
    private readonly StreamReader _reader;

    private HostConnection(string dataRoot, Task host, NamedPipeClientStream pipe)
    {
        DataRoot = dataRoot; _host = host; _pipe = pipe;
        _reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
    }

    internal string DataRoot { get; }
    internal JsonNode Hello { get; private set; } = null!;
    internal long Generation => Hello["sessionGeneration"]!.GetValue<long>();
    internal List<JsonNode> Events { get; } = [];

    /// <summary>Sent as the payload of a request that carries none.</summary>
    internal static readonly object NoPayload = new();

    internal static string NewDataRoot() => Directory.CreateTempSubdirectory("garrera-test-").FullName;

    /// <summary>
    /// <paramref name="configure"/> may change the settings, for example to point the host at a
    /// stand-in server; <paramref name="desktop"/> stands in for the Windows desktop part and
    /// <paramref name="composed"/> sees the composition once it is built.
    /// </summary>
    internal static async Task<HostConnection> StartAsync(string? dataRoot = null, Func<HostSettings, HostSettings>? configure = null,
        DesktopParts? desktop = null, Action<HostComposition>? composed = null)
    {
        dataRoot ??= NewDataRoot();
        var pipeName = "garrera-test-" + Guid.NewGuid().ToString("N");
        var settings = new HostSettings(dataRoot, new Uri("http://127.0.0.1:9/"), new Uri("http://127.0.0.1:9/"), pipeName);
        if (configure is not null) settings = configure(settings);
        var stop = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        var host = Task.Run(() => Program.RunAsync(settings, stop.Token, desktop, composed));
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(30_000);
        var connection = new HostConnection(dataRoot, host, pipe);
        connection.Hello = await connection.ReadAsync();
        return connection;
    }

    internal async Task<JsonNode> ReadAsync()
    {
        var line = await _reader.ReadLineAsync(_stop.Token) ?? throw new IOException("The host closed the pipe.");
        return JsonNode.Parse(line)!;
    }

    /// <summary>
    /// Sends a request and returns its response; events read on the way are kept in Events.
    /// </summary>
    internal async Task<JsonNode> RequestAsync(string name, object? payload = null, long? generation = null, JsonNode? accountContext = null)
    {
        var correlation = await SendAsync(name, payload, generation, accountContext);
        while (true)
        {
            var reply = await ReadAsync();
            if (reply["messageType"]!.GetValue<string>() == "event") { Events.Add(reply); continue; }
            if (reply["correlationId"]?.GetValue<string>() == correlation) return reply;
        }
    }

    /// <summary>
    /// Sends a request without waiting for its response; returns its correlation id.
    /// </summary>
    internal async Task<string> SendAsync(string name, object? payload = null, long? generation = null, JsonNode? accountContext = null)
    {
        var correlation = Guid.NewGuid().ToString("N");
        var request = new JsonObject
        {
            ["version"] = 1,
            ["messageType"] = "request",
            ["name"] = name,
            ["correlationId"] = correlation,
            ["sessionGeneration"] = generation ?? Generation,
        };
        if (accountContext is not null) request["accountContext"] = accountContext.DeepClone();
        if (!ReferenceEquals(payload, NoPayload)) request["payload"] = JsonSerializer.SerializeToNode(payload ?? new { schemaVersion = 1 });
        await _pipe.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"), _stop.Token);
        await _pipe.FlushAsync(_stop.Token);
        return correlation;
    }

    public async ValueTask DisposeAsync()
    {
        await _pipe.DisposeAsync();
        try { await _host.WaitAsync(TimeSpan.FromSeconds(30)); }
        finally { _stop.Dispose(); }
    }
}
