// Stand-in for the relay's realtime push: POST /api/client/realtime hands a signed-in member a
// one-time ticket, a session token and the gateway path; the WebSocket at the gateway takes the
// ticket, is authenticated with the token, answers "ready" and the heartbeats, and carries the
// events that any area of this stand-in pushes to a member (Push). Each member's events are
// numbered in one sequence; an event pushed while none of the member's sockets is open is not kept,
// but GET /api/client/activity (the long poll) answers with the sequence once it passes the
// caller's, or after waitMs (at most 25 s).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>
/// The members' open realtime sockets, their tickets and their event sequences.
/// </summary>
internal sealed class RelayRealtime
{
    private const string Gateway = "/api/client/realtime/socket";
    private static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(30);
    private readonly ConcurrentDictionary<string, (Member Member, string Token, DateTimeOffset Expires)> _tickets = new();
    private readonly ConcurrentDictionary<long, Connections> _members = new();

    /// <summary>
    /// Maps the ticket request and the gateway; other areas push their events through the instance.
    /// </summary>
    internal static RelayRealtime Map(WebApplication app, Platform platform)
    {
        var realtime = new RelayRealtime();
        app.UseWebSockets();
        app.MapPost("/api/client/realtime", (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            realtime._tickets[ticket] = (family.Member, token, DateTimeOffset.UtcNow + TicketLifetime);
            return Results.Json(new { ticket, token, gateway = Gateway });
        });
        app.Map(Gateway, realtime.AcceptAsync);
        app.MapGet("/api/client/activity", async (HttpContext http, long? after, int? waitMs) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var connections = realtime._members.GetOrAdd(family.Member.Id, static _ => new());
            Task changed;
            lock (connections)
            {
                if (connections.Sequence > (after ?? -1)) return Results.Json(new { version = connections.Sequence });
                changed = connections.Changed.Task;
            }
            try { await changed.WaitAsync(TimeSpan.FromMilliseconds(Math.Clamp(waitMs ?? 25000, 0, 25000)), http.RequestAborted); }
            catch (TimeoutException) { }
            lock (connections) return Results.Json(new { version = connections.Sequence });
        });
        return realtime;
    }

    /// <summary>
    /// Sends one event to every open socket of <paramref name="member"/>.
    /// </summary>
    internal void Push(long member, string type, object data)
    {
        var connections = _members.GetOrAdd(member, static _ => new());
        lock (connections)
        {
            var seq = ++connections.Sequence;
            foreach (var socket in connections.Sockets)
                socket.Send("events", new { events = new[] { new { seq, type, data } } }, seq);
            connections.Changed.TrySetResult();
            connections.Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private async Task AcceptAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest || !_tickets.TryRemove(http.Request.Query["ticket"].ToString(), out var ticket)
            || ticket.Expires < DateTimeOffset.UtcNow)
        {
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var first = await ReceiveAsync(socket, http.RequestAborted);
        if (first is not ("authenticate", { } auth) || auth.ValueKind != JsonValueKind.Object
            || !auth.TryGetProperty("token", out var token) || token.GetString() != ticket.Token)
        {
            await socket.CloseAsync((WebSocketCloseStatus)4000, "authenticate", http.RequestAborted);
            return;
        }
        var connections = _members.GetOrAdd(ticket.Member.Id, static _ => new());
        var open = new Open(socket);
        lock (connections)
        {
            connections.Sockets.Add(open);
            open.Send("ready", new { heartbeatIntervalMs = 15000 }, -1);
        }
        try
        {
            while (await ReceiveAsync(socket, http.RequestAborted) is ({ } op, var data))
            {
                if (op != "heartbeat") continue;
                lock (connections)
                {
                    var seq = data.TryGetProperty("seq", out var value) && value.TryGetInt64(out var told) ? told : -1;
                    open.Send("heartbeatAck", new { latestSeq = Math.Max(open.LastSeq, seq) }, -1);
                }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (connections) connections.Sockets.Remove(open);
            await open.Drained;
        }
    }

    private static async Task<(string? Op, JsonElement Data)> ReceiveAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[64 * 1024];
        var count = 0;
        while (true)
        {
            if (count == buffer.Length) return (null, default);
            var result = await socket.ReceiveAsync(buffer.AsMemory(count), token);
            if (result.MessageType == WebSocketMessageType.Close) return (null, default);
            count += result.Count;
            if (result.EndOfMessage) break;
        }
        using var document = JsonDocument.Parse(buffer.AsMemory(0, count));
        return (document.RootElement.GetProperty("op").GetString(),
            document.RootElement.TryGetProperty("d", out var d) ? d.Clone() : default);
    }

    private sealed class Connections
    {
        internal long Sequence { get; set; }
        internal List<Open> Sockets { get; } = [];
        internal TaskCompletionSource Changed { get; set; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// One open socket; its frames are sent one after another in the order they were queued.
    /// </summary>
    private sealed class Open(WebSocket socket)
    {
        private Task _sending = Task.CompletedTask;

        internal long LastSeq { get; private set; } = -1;
        internal Task Drained => _sending;

        internal void Send(string op, object d, long seq)
        {
            if (seq >= 0) LastSeq = seq;
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new { op, d }, JsonSerializerOptions.Web);
            _sending = _sending.ContinueWith(async _ =>
            {
                try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
                catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
            }).Unwrap();
        }
    }
}
