// Stand-in for the Flutter front end (not in this repository): connects to the host's bridge pipe,
// follows the generation the host announces (the hello event, then the sessionGeneration of each
// event), sends each request given on the command line and prints every envelope the host sends
// back, one JSON line each.
//
//   dotnet run --project stubs/FrontEnd -- [&][@]<name> [payload-json | -] [[&][@]<name> [payload-json | -] ...]
//
// Without a payload a request carries {"schemaVersion":1}; "-" sends it with no payload at all.
// A name marked "&" is sent without waiting for its response, so the next request goes out while it
// waits (its response is still printed, and awaited before the end). A name marked "@" carries the
// account context of the latest response that named one, as the account's own requests (such as
// notificationPolicy.*) need; device requests refuse a context. In a payload, {{path}} stands
// for the value at that dotted path (array indexes as numbers) of the latest response that holds
// one, for example
// {"schemaVersion":1,"cacheToken":{{payload.cacheToken}}}.
// GARRERA_PIPE_NAME names the pipe (default GarreRa.Bridge); GARRERA_ACCOUNT_CONTEXT, as
// "environment,authority,subject", adds an account context to each request.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var pipeName = Environment.GetEnvironmentVariable("GARRERA_PIPE_NAME") is { Length: > 0 } named ? named : "GarreRa.Bridge";
var requests = new List<(string Name, string? Payload, bool Wait, bool Account)>();
for (var i = 0; i < args.Length; i++)
{
    var name = args[i];
    // A payload given is sent as it is; without one the request carries only its schema version.
    string? payload = i + 1 < args.Length && args[i + 1] == "-" ? null
        : i + 1 < args.Length && args[i + 1].TrimStart().StartsWith('{') ? args[++i] : "{\"schemaVersion\":1}";
    if (payload is null) i++;
    var markers = name[..^name.TrimStart('&', '@').Length];
    requests.Add((name[markers.Length..], payload, !markers.Contains('&'), markers.Contains('@')));
}
if (requests.Count == 0)
{
    Console.Error.WriteLine("usage: [&][@]<name> [payload-json] [[&][@]<name> [payload-json] ...]");
    return 2;
}

using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(30_000);
using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
var hello = JsonNode.Parse(await reader.ReadLineAsync() ?? throw new IOException("The host closed the pipe."))!;
Console.WriteLine(hello.ToJsonString());
var generation = hello["sessionGeneration"]!.GetValue<long>();
JsonNode? followed = null;
var responses = new ConcurrentStack<JsonNode>();
JsonNode? account = Environment.GetEnvironmentVariable("GARRERA_ACCOUNT_CONTEXT")?.Split(',') is [var environment, var authority, var subject]
    ? new JsonObject { ["environment"] = environment, ["authority"] = authority, ["subject"] = subject }
    : null;

// Reads every envelope the host sends: events move the generation on, responses complete the
// request that waits for them.
var pending = new ConcurrentDictionary<string, TaskCompletionSource<JsonNode>>();
var reading = Task.Run(async () =>
{
    while (await reader.ReadLineAsync() is { } reply)
    {
        Console.WriteLine(reply);
        var envelope = JsonNode.Parse(reply)!;
        if (envelope["messageType"]?.GetValue<string>() == "event")
        {
            if (envelope["sessionGeneration"] is JsonValue next && next.TryGetValue<long>(out var value) && value > Interlocked.Read(ref generation))
                Interlocked.Exchange(ref generation, value);
        }
        else if (envelope["correlationId"]?.GetValue<string>() is { } id && pending.TryRemove(id, out var waiting))
        {
            if (envelope["accountContext"] is JsonObject context) Volatile.Write(ref followed, context.DeepClone());
            responses.Push(envelope);
            waiting.SetResult(envelope);
        }
    }
    foreach (var waiting in pending.Values) waiting.TrySetException(new IOException("The host closed the pipe."));
});

var sent = new List<Task<JsonNode>>();
foreach (var (name, payload, wait, withAccount) in requests)
{
    var correlation = Guid.NewGuid().ToString("N");
    var request = new JsonObject
    {
        ["version"] = 1,
        ["messageType"] = "request",
        ["name"] = name,
        ["correlationId"] = correlation,
        ["sessionGeneration"] = Interlocked.Read(ref generation),
        ["accountContext"] = (withAccount ? Volatile.Read(ref followed) ?? account : account)?.DeepClone(),
    };
    if (payload is not null) request["payload"] = JsonNode.Parse(Regex.Replace(payload, @"\{\{([^{}]+)\}\}", match => responses.Select(response => Field(response, match.Groups[1].Value)).FirstOrDefault(value => value is not null) ?? "null"));
    var response = new TaskCompletionSource<JsonNode>(TaskCreationOptions.RunContinuationsAsynchronously);
    pending[correlation] = response;
    sent.Add(response.Task);
    await pipe.WriteAsync(Encoding.UTF8.GetBytes(request.ToJsonString() + "\n"));
    await pipe.FlushAsync();
    if (wait) await response.Task;
}
var failed = false;
foreach (var response in sent) failed |= (await response)["status"]?.GetValue<string>() != "ok";
// Events that follow the last response arrive within a moment.
await Task.WhenAny(reading, Task.Delay(500));
return failed ? 1 : 0;

// The JSON text of the value at a dotted path of a response; null where it holds none.
static string? Field(JsonNode? node, string path)
{
    foreach (var part in path.Trim().Split('.'))
        node = node is JsonArray array && int.TryParse(part, out var index) ? (index < array.Count ? array[index] : null) : node is JsonObject ? node[part] : null;
    return node?.ToJsonString();
}
