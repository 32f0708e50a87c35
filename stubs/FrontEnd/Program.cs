// Stand-in for the Flutter front end (not in this repository): connects to the host's bridge pipe,
// takes the generation from the hello event, sends each request given on the command line and
// prints every envelope the host sends back, one JSON line each.
//
//   dotnet run --project stubs/FrontEnd -- <name> [payload-json | -] [<name> [payload-json | -] ...]
//
// Without a payload a request carries {"schemaVersion":1}; "-" sends it with no payload at all.
// GARRERA_PIPE_NAME names the pipe (default GarreRa.Bridge); GARRERA_ACCOUNT_CONTEXT, as
// "environment,authority,subject", adds an account context to each request.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var pipeName = Environment.GetEnvironmentVariable("GARRERA_PIPE_NAME") is { Length: > 0 } named ? named : "GarreRa.Bridge";
var requests = new List<(string Name, JsonNode? Payload)>();
for (var i = 0; i < args.Length; i++)
{
    var name = args[i];
    // A payload given is sent as it is; without one the request carries only its schema version.
    JsonNode? payload = i + 1 < args.Length && args[i + 1] == "-" ? null
        : i + 1 < args.Length && args[i + 1].TrimStart().StartsWith('{') ? JsonNode.Parse(args[++i])! : new JsonObject { ["schemaVersion"] = 1 };
    if (payload is null) i++;
    requests.Add((name, payload));
}
if (requests.Count == 0)
{
    Console.Error.WriteLine("usage: <name> [payload-json] [<name> [payload-json] ...]");
    return 2;
}

using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(30_000);
using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
var hello = JsonNode.Parse(await reader.ReadLineAsync() ?? throw new IOException("The host closed the pipe."))!;
Console.WriteLine(hello.ToJsonString());
var generation = hello["sessionGeneration"]!.GetValue<long>();
JsonNode? account = Environment.GetEnvironmentVariable("GARRERA_ACCOUNT_CONTEXT")?.Split(',') is [var environment, var authority, var subject]
    ? new JsonObject { ["environment"] = environment, ["authority"] = authority, ["subject"] = subject }
    : null;

var failed = false;
foreach (var (name, payload) in requests)
{
    var correlation = Guid.NewGuid().ToString("N");
    var request = new JsonObject
    {
        ["version"] = 1,
        ["messageType"] = "request",
        ["name"] = name,
        ["correlationId"] = correlation,
        ["sessionGeneration"] = generation,
        ["accountContext"] = account?.DeepClone(),
    };
    if (payload is not null) request["payload"] = payload;
    var line = Encoding.UTF8.GetBytes(request.ToJsonString() + "\n");
    await pipe.WriteAsync(line);
    await pipe.FlushAsync();
    while (await reader.ReadLineAsync() is { } reply)
    {
        Console.WriteLine(reply);
        var envelope = JsonNode.Parse(reply)!;
        if (envelope["messageType"]?.GetValue<string>() == "event")
        {
            if (envelope["payload"]?["generation"] is JsonValue next && next.TryGetValue<long>(out var value)) generation = value;
            continue;
        }
        if (envelope["correlationId"]?.GetValue<string>() != correlation) continue;
        failed |= envelope["status"]?.GetValue<string>() != "ok";
        break;
    }
}
// Events that follow the last response arrive within a moment.
using var linger = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
try { while (await reader.ReadLineAsync(linger.Token) is { } late) Console.WriteLine(late); }
catch (OperationCanceledException) { }
return failed ? 1 : 0;
