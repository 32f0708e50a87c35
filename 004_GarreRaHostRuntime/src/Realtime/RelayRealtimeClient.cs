/*
 * Keeps one relay WebSocket session for the bearer that last waited, and turns its event stream
 * into two version counters that long-poll callers wait on. TryWaitAsync starts or restarts the
 * background loop when the bearer changes, answers at once when the caller's instance or version
 * is behind, and otherwise waits on a shared signal. RunAsync repeats ConnectOnceAsync (HTTP
 * negotiate, gateway check, socket connect, authenticate, wait for ready) and SessionAsync (event
 * reading plus a heartbeat monitor), and the outcome picks the retry delay. Apply advances
 * _lastSeq, bumps the counters, signals waiters and forwards events to listeners, all under _gate.
 * ResetCursorLocked issues a new instance id, so callers holding an older cursor are told to
 * resync.
 */
using System.Buffers;
using System.Net;
using System.Text.Json;

namespace GarreRa.HostRuntime.Realtime;

/// <summary>
/// Long-lived relay WebSocket client. One instance per host
/// process; it follows the session of whichever bearer last asked to wait.
/// Long polling remains untouched as the fallback when this client is not Connected.
///
/// Threading: all cursor/state fields below are guarded by one monitor.
/// Network I/O happens outside the monitor; changes between a snapshot and the next
/// wait are reported through a coalesced "something changed" signal.
/// </summary>
internal sealed partial class RelayRealtimeClient : IDisposable
{
    internal enum State
    {
        Idle,
        Connecting,
        Connected,
        Unsupported,
        Backoff
    }

    /// <summary>
    /// Indexed by attempt and capped at the last entry: attempt 0 waits 1s and attempt 5 or more
    /// waits 30s, each plus up to 20% jitter.
    /// </summary>
    static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4),
        TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(16), TimeSpan.FromSeconds(30)
    ];

    internal static readonly TimeSpan UnsupportedRetry = TimeSpan.FromMinutes(10);

    readonly HttpClient _http;
    readonly Uri _origin;
    readonly Func<System.Net.WebSockets.ClientWebSocket> _socketFactory;
    readonly object _gate = new();
    readonly Random _jitter = new();
    CancellationTokenSource? _loop;
    string? _bearer;
    State _state = State.Idle;
    /// <summary>
    /// Renewed on every cursor reset, so a caller quoting an old id gets the new one back
    /// immediately.
    /// </summary>
    string _instance = Guid.NewGuid().ToString("N");
    long _socialVersion;
    long _communityVersion;
    /// <summary>
    /// Replaced on each Signal; a waiter holds the task it captured, so every change completes
    /// exactly the waiters that were present.
    /// </summary>
    TaskCompletionSource _changed;
    string? _serverInstance;
    /// <summary>
    /// Starts at -1 so that an event with seq 0 is accepted.
    /// </summary>
    long _lastSeq = -1;
    bool _disposed;

    internal RelayRealtimeClient(
        Uri origin,
        HttpMessageHandler? handler = null,
        Func<System.Net.WebSockets.ClientWebSocket>? socketFactory = null)
    {
        _changed = NewSignal();
        _origin = origin;
        HttpMessageHandler owned = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        // The handler is disposed with the client only when it was created here; redirects are off
        // for the default handler.
        _http = new HttpClient(owned, disposeHandler: handler == null) { Timeout = TimeSpan.FromSeconds(12) };
        Support.RelayClientVersion.Apply(_http);
        _socketFactory = socketFactory ?? (() => new System.Net.WebSockets.ClientWebSocket());
        // Track only E2EE conversation metadata locally.
        EventReceived += ObserveDirectMessageHint;
    }

    internal State CurrentState { get { lock (_gate) return _state; } }

    /// <summary>Coarse non-secret diagnostics (state, attempts). Never bearer/ticket.</summary>
    internal Action<string, string>? Diagnostic { get; set; }
    void Diag(string kind, string value) { try { Diagnostic?.Invoke(kind, value); } catch { /* telemetry is best-effort */ } }

    internal event Action<string, JsonElement>? EventReceived;

    /// <summary>
    /// Returns null unless the socket is Connected, which lets the caller use long polling.
    /// Example: the same instance with version 3 while the counter is 5 returns (instance, 5) at
    /// once; version 5 waits for the next signal or the timeout.
    /// </summary>
    internal async Task<(string Instance, long Version)?> TryWaitAsync(
        string bearer, bool community, string instance, long version, TimeSpan wait, CancellationToken token)
    {
        Task changed;
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            if (_disposed) return null;
            if (!string.Equals(_bearer, bearer, StringComparison.Ordinal))
                RestartLocked(bearer);
            else if (_state == State.Idle)
                StartLocked();
            if (_state != State.Connected) return null;
            long current = community ? _communityVersion : _socialVersion;
            if (!string.Equals(instance, _instance, StringComparison.Ordinal) || version < current)
                return (_instance, current);
            changed = _changed.Task;
        }

        // A timeout is normal; the current version is reported afterwards whether or not it
        // changed.
        try { await changed.WaitAsync(wait, token); }
        catch (TimeoutException) { /* normal long-poll timeout */ }
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            // Null when another bearer took over during the wait.
            return _bearer != bearer ? null : (_instance, community ? _communityVersion : _socialVersion);
        }
    }

    /// <summary>Stops the connection and forgets the bearer and cursor.</summary>
    internal void Stop()
    {
        lock (_gate)
        {
            _loop?.Cancel();
            _loop = null;
            _bearer = null;
            _state = State.Idle;
            // Clearing _bearer first means ResetCursorLocked also drops the direct-message
            // targets.
            ResetCursorLocked();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _loop?.Cancel();
            _loop = null;
        }
        // The HttpClient is disposed outside the lock; the cancelled loop exits on its own token.
        _http.Dispose();
    }

    void RestartLocked(string bearer)
    {
        // Cancelling first makes the old RunAsync leave without touching _state, because its
        // finally skips cancelled tokens.
        _loop?.Cancel();
        _bearer = bearer;
        ResetCursorLocked();
        StartLocked();
    }

    void ResetCursorLocked()
    {
        _instance = Guid.NewGuid().ToString("N");
        _socialVersion = _communityVersion = 0;
        _serverInstance = null;
        _lastSeq = -1;
        ResetDirectMessageHints();
        // Targets survive a reset only if they belong to the same non-null bearer.
        if (_directTargetOwner != _bearer || _bearer == null)
        {
            _directTargets.Clear();
            _directTargetOwner = null;
        }
        // Wakes waiters so they see the new instance id.
        Signal();
    }

    void StartLocked()
    {
        if (_bearer == null) return;
        _loop = new CancellationTokenSource();
        _state = State.Connecting;
        CancellationToken token = _loop.Token;
        string bearer = _bearer;
        // The loop captures its bearer and token, so a later restart cannot redirect it; it is cut
        // off only by cancellation.
        _ = Task.Run(() => RunAsync(bearer, token), CancellationToken.None);
    }

    enum Outcome { Unsupported, Failed, Reauthenticate }

    async Task RunAsync(string bearer, CancellationToken token)
    {
        int attempt = 0;
        try
        {
            while (!token.IsCancellationRequested)
            {
                Outcome failure;
                // Any exception while not cancelled counts as a failed attempt.
                try { failure = await ConnectOnceAsync(bearer, token); }
                catch (Exception ex) when (!token.IsCancellationRequested)
                { Diag("attempt", ex.GetType().Name); failure = Outcome.Failed; }
                if (token.IsCancellationRequested) return;
                TimeSpan delay;
                lock (_gate)
                {
                    token.ThrowIfCancellationRequested();
                    if (failure == Outcome.Unsupported)
                    {
                        _state = State.Unsupported;
                        delay = UnsupportedRetry;
                        attempt = 0;
                    }
                    else
                    {
                        _state = State.Backoff;
                        // Reauthenticate resets the attempt count and retries with zero delay.
                        // Example: a failure at attempt 2 waits 4s plus up to 0.8s of jitter.
                        if (failure == Outcome.Reauthenticate) attempt = 0;
                        TimeSpan delayBase = failure == Outcome.Reauthenticate
                            ? TimeSpan.Zero
                            : Backoff[Math.Min(attempt++, Backoff.Length - 1)];
                        delay = delayBase + TimeSpan.FromMilliseconds(delayBase.TotalMilliseconds * 0.2 * _jitter.NextDouble());
                    }
                }
                Diag("state", failure switch
                { Outcome.Reauthenticate => "reauthenticate", Outcome.Unsupported => "unsupported", _ => "backoff" });
                try { await Task.Delay(delay, token); }
                catch (OperationCanceledException) { return; }
                // Connecting is set only if nothing marked the client Connected in the meantime.
                lock (_gate)
                    if (!token.IsCancellationRequested && _state != State.Connected)
                        _state = State.Connecting;
            }
        }
        finally
        {
            // A cancelled token means Stop or a restart already owns _state, so it is left alone.
            lock (_gate) if (!token.IsCancellationRequested) _state = State.Idle;
        }
    }

    internal static Uri? GatewayUri(Uri origin, string gateway, string ticket)
    {
        // Accepts only a rooted path that starts with a single slash, has no backslash or control
        // character, and resolves to the origin's scheme, host and port.
        if (gateway.Length == 0 || gateway[0] != '/' || gateway.StartsWith("//", StringComparison.Ordinal)
            || gateway.Contains('\\') || gateway.Any(char.IsControl)
            || !Uri.TryCreate(origin, gateway, out Uri? absolute)
            || Uri.Compare(absolute, origin, UriComponents.SchemeAndServer,
                UriFormat.UriEscaped, StringComparison.OrdinalIgnoreCase) != 0) return null;
        var builder = new UriBuilder(absolute)
        { Scheme = origin.Scheme == "https" ? "wss" : "ws", Query = "ticket=" + Uri.EscapeDataString(ticket) };
        return builder.Uri;
    }

    async Task<Outcome> ConnectOnceAsync(string bearer, CancellationToken token)
    {
        using var negotiate = new HttpRequestMessage(HttpMethod.Post, new Uri(_origin, "/api/client/realtime"));
        negotiate.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        using HttpResponseMessage response = await _http.SendAsync(negotiate, HttpCompletionOption.ResponseHeadersRead, token);
        string body = await response.Content.ReadAsStringAsync(token);
        // A 404 status or a body with ok set to false means the relay lacks the feature and
        // retries after UnsupportedRetry.
        if (response.StatusCode == HttpStatusCode.NotFound) return Outcome.Unsupported;
        if (!response.IsSuccessStatusCode) return Outcome.Failed;
        try
        {
            JsonElement root = JsonDocument.Parse(body).RootElement;
            if (root.TryGetProperty("ok", out JsonElement ok) && ok.ValueKind == JsonValueKind.False)
                return Outcome.Unsupported; // application error: relay lacks the capability
            // GetProperty throws on a missing field; the catch below turns that into Failed.
            JsonElement ticketE = root.GetProperty("ticket"), tokenE = root.GetProperty("token"), gateway = root.GetProperty("gateway");
            if (ticketE.ValueKind != JsonValueKind.String || ticketE.GetString()!.Length == 0
                || tokenE.ValueKind != JsonValueKind.String || tokenE.GetString()!.Length == 0
                || gateway.ValueKind != JsonValueKind.String) return Outcome.Failed;
            string ticket = ticketE.GetString()!, sessionToken = tokenE.GetString()!;
            Uri? uri = GatewayUri(_origin, gateway.GetString()!, ticket);
            if (uri == null) return Outcome.Failed;
            System.Net.WebSockets.ClientWebSocket socket = _socketFactory();
            using (socket)
            {
                await socket.ConnectAsync(uri, token);
                // The ticket travels in the URI query and the session token in the first frame.
                await SendAsync(socket, "authenticate", new { token = sessionToken }, token);
                for (;;)
                {
                    (string Op, JsonElement Data)? message = await ReceiveAsync(socket, TimeSpan.FromSeconds(15), token);
                    if (message == null) // close, malformed frame or oversize
                        return socket.CloseStatus == (System.Net.WebSockets.WebSocketCloseStatus)4000 ? Outcome.Reauthenticate : Outcome.Failed;
                    (string op, JsonElement d) = message.Value;
                    if (op == "ready")
                    {
                        lock (_gate)
                        {
                            token.ThrowIfCancellationRequested();
                            _state = State.Connected;
                        }
                        // The heartbeat interval comes from the ready payload; a missing field
                        // throws and counts as Failed.
                        return await SessionAsync(socket, TimeSpan.FromMilliseconds(d.GetProperty("heartbeatIntervalMs").GetInt32()), token);
                    }
                    // Do not publish Connected before Ready.
                    // A connection that cannot reach Ready must not become Connected.
                    return Outcome.Failed;
                }
            }
        }
        catch (Exception ex) { Diag("protocol", ex.GetType().Name); return Outcome.Failed; }
    }

    /// <summary>
    /// The monitor counts heartbeat ticks with no inbound message in between. Ticks one and two
    /// send a heartbeat carrying _lastSeq; if nothing arrives, the third tick cancels the session.
    /// Any received message resets the count.
    /// </summary>
    async Task<Outcome> SessionAsync(System.Net.WebSockets.ClientWebSocket socket, TimeSpan heartbeat, CancellationToken token)
    {
        using CancellationTokenSource session = CancellationTokenSource.CreateLinkedTokenSource(token);
        int unanswered = 0;
        Task monitor = Task.Run(async () =>
        {
            while (!session.IsCancellationRequested)
            {
                TimeSpan jitter = TimeSpan.FromMilliseconds(heartbeat.TotalMilliseconds * 0.1 * _jitter.NextDouble());
                await Task.Delay(heartbeat + jitter, session.Token);
                if (Interlocked.Increment(ref unanswered) > 2)
                { session.Cancel(); return; }
                long cursor;
                lock (_gate) cursor = _lastSeq;
                await SendAsync(socket, "heartbeat", new { seq = cursor }, session.Token);
            }
        }, CancellationToken.None);

        Outcome failure = Outcome.Failed;
        Exception? stopped = null;
        try
        {
            while (!session.IsCancellationRequested)
            {
                (string Op, JsonElement Data)? message = await ReceiveAsync(socket, Timeout.InfiniteTimeSpan, session.Token);
                if (message == null)
                    return socket.CloseStatus == (System.Net.WebSockets.WebSocketCloseStatus)4000 ? Outcome.Reauthenticate : Outcome.Failed;
                Interlocked.Exchange(ref unanswered, 0);
                (string op, JsonElement d) = message.Value;
                // Events are applied with the outer token, so only a restart or stop, not a
                // session end, aborts an apply.
                if (op == "events") Apply(d.GetProperty("events"), token);
                else if (op == "heartbeatAck")
                {
                    long behind;
                    // If the server's latestSeq is ahead of _lastSeq, events were missed, so the
                    // session ends and reconnects; otherwise reading continues.
                    lock (_gate) behind = d.GetProperty("latestSeq").GetInt64() - _lastSeq;
                    if (behind > 0) failure = Outcome.Failed;
                    else continue;
                    break;
                }
                else if (op == "invalidSession") { failure = Outcome.Failed; break; }
            }
        }
        catch (Exception ex) { stopped = ex; }
        finally
        {
            session.Cancel();
            // The monitor is awaited before returning so it never sends on a disposed socket.
            try { await monitor; } catch { /* monitor cancellation is normal */ }
        }
        // A stored exception, including cancellation caused by the monitor, is rethrown with its
        // stack; RunAsync then counts it as Failed unless its own token was cancelled.
        if (stopped != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(stopped).Throw();
        return failure;
    }

    internal void Apply(JsonElement events, CancellationToken token = default)
    {
        List<(string Type, JsonElement Data)> deliveries = new();
        lock (_gate)
        {
            token.ThrowIfCancellationRequested();
            bool social = false, community = false;
            foreach (JsonElement item in events.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object
                    || !item.TryGetProperty("seq", out JsonElement seqE)
                    || seqE.ValueKind != JsonValueKind.Number
                    || !seqE.TryGetInt64(out long seq) || seq < 0 || seq <= _lastSeq) continue;
                _lastSeq = seq;
                string type = item.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() ?? "" : "";
                if (type.StartsWith("community.", StringComparison.Ordinal)) community = true;
                else if (type != "dm.message.created") social = true;
                // Data is cloned so that listeners hold an element independent of the events
                // array.
                deliveries.Add((type, item.TryGetProperty("data", out JsonElement data) ? data.Clone() : default));
            }
            if (social)
            {
                // Any accepted generic event is the long-poll invalidation signal.
                _genericSocialVersion = ++_socialVersion;
            }
            if (community) _communityVersion++;
            if (social || community) Signal();
            // Listeners run under _gate in seq order, and an exception from one does not stop the
            // rest.
            foreach ((string type, JsonElement data) in deliveries)
                try { EventReceived?.Invoke(type, data); } catch { /* one listener cannot stop ordered event delivery */ }
        }
    }

    void Signal()
    {
        // The new signal is installed before the old one completes, and continuations run
        // asynchronously, so woken waiters do not run inside the lock.
        TaskCompletionSource old = _changed;
        _changed = NewSignal();
        old.TrySetResult();
    }

    static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    static Task SendAsync(System.Net.WebSockets.ClientWebSocket socket, string op, object d, CancellationToken token) =>
        socket.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(new { op, d })), System.Net.WebSockets.WebSocketMessageType.Text, true, token);

    static async Task<(string Op, JsonElement Data)?> ReceiveAsync(System.Net.WebSockets.ClientWebSocket socket, TimeSpan limit, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (limit != Timeout.InfiniteTimeSpan) timeout.CancelAfter(limit);
        // A message of up to 64 KiB is accepted; one that fills the buffer without ending returns
        // null.
        byte[] buffer = new byte[64 * 1024];
        int count = 0;
        for (;;)
        {
            if (count == buffer.Length) return null; // larger than the message budget
            System.Net.WebSockets.ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(count), timeout.Token);
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close) return null;
            count += result.Count;
            if (result.EndOfMessage) break;
        }
        using JsonDocument doc = JsonDocument.Parse(buffer.AsMemory(0, count));
        JsonElement root = doc.RootElement;
        // A missing op or d throws to the caller instead of returning null.
        return (root.GetProperty("op").GetString() ?? "", root.GetProperty("d").Clone());
    }

}
