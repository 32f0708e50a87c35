using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Auth;

/// The one long-lived FENLARIA chat link. [FocusAsync] shifts the one subscription onto the
/// conversation the window has open.
///
/// [SendAsync] sends over the shared link and awaits the id-correlated reply, so
/// nothing needs to parse a push to find the result.
internal sealed partial class FenlariaChatConnection : IAsyncDisposable
{
    /// <summary>
    /// The content is serialised twice, so it travels as a JSON string inside the outer object:
    /// ("chat-heartbeat", new { nonce = 5 }) gives
    /// {"type":"chat-heartbeat","content":"{\"nonce\":5}"}.
    /// </summary>
    private static string Frame(string type, object content) =>
        JsonSerializer.Serialize(new { type, content = JsonSerializer.Serialize(content) });

    /// The host's outbound heartbeat cadence.
    internal static TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(25);
    /// How long the channel may go without a frame before the host calls it dead.
    /// Three heartbeat intervals, so a late heartbeat and its reply still arrive in time.
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(75);

    private readonly Uri _endpoint;
    private readonly Func<CancellationToken, Task<string>> _issueTicket;
    private readonly Func<IFenlariaChatTransport> _transport;
    private readonly object _gate = new();
    private readonly Dictionary<string, TaskCompletionSource<FenlariaChatSendResult>> _pending =
        new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _run;
    private long? _focus;

    private Action<FenlariaChatPush> _pushed;

    /// <summary>
    /// Waiters' continuations never run inline on the thread that completes this task. It is read
    /// under _gate, so a waiter takes one consistent task.
    /// </summary>
    private TaskCompletionSource<IFenlariaChatTransport> _open =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// No reply to a send arrived in this long: the send is reported uncertain rather
    /// than stranded — it may have landed.
    internal static TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

    internal FenlariaChatConnection(Uri endpoint, Func<CancellationToken, Task<string>> issueTicket,
        Func<IFenlariaChatTransport> transport, Action<FenlariaChatPush> pushed)
    {
        _endpoint = endpoint;
        _issueTicket = issueTicket;
        _transport = transport;
        _pushed = pushed;
        // The loop starts at construction; DisposeAsync cancels _lifetime and awaits this task.
        _run = Task.Run(() => RunAsync(_lifetime.Token));
    }

    /// <summary>
    /// A volatile write so the pump thread sees the new sink without taking _gate.
    /// </summary>
    internal void OnPush(Action<FenlariaChatPush> pushed) =>
        Volatile.Write(ref _pushed, pushed);

    /// A sink that throws must not take the link down with it.
    private void Push(string kind, JsonElement content = default)
    {
        try
        {
            Volatile.Read(ref _pushed)(new FenlariaChatPush(kind, content));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            FenlariaAuthDiagnostics.Write("chat", "chat-websocket", "push-failed",
                "kind=" + kind + " exceptionType=" + exception.GetType().Name);
        }
    }

    internal bool Faulted { get; private set; }

    /// Moves the single subscription to [peer] — one conversation, or null for none.
    internal async Task FocusAsync(long? peer, CancellationToken token)
    {
        // Recorded before the open wait, so the choice stands even if that wait fails.
        lock (_gate)
            _focus = peer;
        var transport = await WaitOpenAsync(token);
        // A null peer is serialised as opponentUserId: null, which clears the subscription.
        await transport.SendAsync(Frame("chat-subscribe", new { opponentUserId = peer }), token);
    }

    /// A caller-supplied dedupe key, when present, must be 8 to 64 ASCII letters,
    /// digits or dashes.
    internal static void ValidateClientMessageId(string? id)
    {
        const int min = 8, max = 64;
        // Null skips the check. "ab-12345" (8) passes, "abc" (3) fails, and non-ASCII letters
        // fail.
        if (id is { } v && (v.Length < min || v.Length > max || v.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')))
            throw new AccountBridgeHostException("marketplace.invalid_request");
    }

    /// The reply is the channel's own `chat-send-result` for this exact
    /// `clientMessageId`. A reply the channel never gives — a timeout, a dead link —
    /// resolves the send as `uncertain` rather than stranding the caller. The
    /// reservation is released whichever way the wait ends.
    internal async Task<FenlariaChatSendResult> SendAsync(long toUserId, string content, string? quoteType, string? quoteId,
        CancellationToken token, string? clientMessageId = null)
    {
        ValidateClientMessageId(clientMessageId);
        // A generated id is 32 hex characters, inside the same 8 to 64 rule.
        clientMessageId ??= Guid.NewGuid().ToString("N");
        bool reserved;
        TaskCompletionSource<FenlariaChatSendResult> reply;
        // The lookup and the add share one lock, so two concurrent sends with the same id produce
        // one frame; the later caller awaits the first's task.
        lock (_gate)
            if (reserved = !_pending.TryGetValue(clientMessageId, out reply!))
                _pending.Add(clientMessageId,
                    reply = new TaskCompletionSource<FenlariaChatSendResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously));
        // An in-flight retry reflects the first attempt's eventual outcome.
        if (!reserved)
            return await reply.Task;
        try
        {
            var transport = await WaitOpenAsync(token);
            if (reply.Task.IsCompleted)
            {
                // [FailPending] ran between the open wait returning and this line
                // executing — the reply is already uncertain, do not send.
                return await reply.Task;
            }
            await transport.SendAsync(Frame("chat-send", new
            {
                clientMessageId,
                toUserId,
                messageContent = content,
                quoteType,
                quoteId
            }), token);
            // The reply clock starts only after the frame is written, so a slow open wait does not
            // eat into it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(ReplyTimeout);
            try
            {
                await reply.Task.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // TrySet, because Dispatch or FailPending may already have completed the reply.
                // Cancellation of the caller's own token is not turned into uncertain.
                reply.TrySetResult(new FenlariaChatSendResult("uncertain", default));
            }
        }
        catch (OperationCanceledException) { reply.TrySetCanceled(token); }
        catch (Exception exception) { reply.TrySetException(exception); }
        finally
        {
            // Removal runs on every exit. A later send reusing this id after this point starts a
            // fresh send instead of joining this one.
            lock (_gate)
                _pending.Remove(clientMessageId);
        }
        // Whichever completion won is returned: the channel result, uncertain, cancellation or the
        // send error.
        return await reply.Task;
    }

    private async Task<IFenlariaChatTransport> WaitOpenAsync(CancellationToken token)
    {
        Task<IFenlariaChatTransport> open;
        lock (_gate)
            open = _open.Task;
        // Linked to _lifetime so shutdown also ends the wait. ReplyTimeout bounds the wait for a
        // link as well.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        timeout.CancelAfter(ReplyTimeout);
        try
        {
            return await open.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only a timeout or a shutdown reaches here, not the caller's cancellation.
            throw new AccountBridgeHostException("marketplace.unavailable");
        }
    }

    private static bool IsTicketBusinessRejection(string code) => code switch
    {
        "marketplace.trade_rejected" or "marketplace.account_banned"
            or "marketplace.template_limit" or "marketplace.account_unbound"
            or "marketplace.listing_invalid" or "marketplace.template_system"
            or "marketplace.trade_time_required" or "marketplace.listing_has_ongoing"
            or "marketplace.contact_required" or "marketplace.account_abnormal"
            or "marketplace.own_listing" or "marketplace.listing_limit"
            or "marketplace.listing_same_item_limit" or "marketplace.listing_manifest_limit"
            or "marketplace.listing_cannot_publish" or "marketplace.listing_item_invalid"
            or "marketplace.listing_quantity_below_ongoing" or "marketplace.checklist_invalid"
            or "marketplace.not_owner" => true,
        _ => false,
    };

    /// <summary>
    /// Completes replies but leaves them in _pending; each SendAsync's finally removes its own.
    /// </summary>
    private void FailPending()
    {
        lock (_gate)
            // Uncertain rather than cancelled: the send already left, and a cancellation
            // would read as "the host refused this" when really it never heard back.
            foreach (var reply in _pending.Values)
                reply.TrySetResult(new FenlariaChatSendResult("uncertain", default));
    }

    private async Task PumpAsync(IFenlariaChatTransport transport, CancellationToken lifetime)
    {
        // Cancelled below to stop the heartbeat when the read loop ends for any reason.
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        var heartbeat = Task.Run(async () =>
        {
            while (!connection.IsCancellationRequested)
            {
                // The first heartbeat goes out one interval after the link opens.
                await Task.Delay(HeartbeatInterval, connection.Token);
                await transport.SendAsync(
                    Frame("chat-heartbeat", new { nonce = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }),
                    connection.Token);
            }
        });
        Exception? linkError = null;
        try
        {
            while (true)
            {
                // A fresh deadline for every read, so each frame restarts the silence window.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(connection.Token);
                wait.CancelAfter(SilenceLimit);
                /* Deadline the READ itself, not around it: a channel that holds the
                 * socket open but stays silent would otherwise hang this await. */
                string? text;
                try
                {
                    text = await transport.ReceiveAsync(wait.Token);
                }
                catch (OperationCanceledException) when (!lifetime.IsCancellationRequested)
                {
                    /* The pump OWNS liveness: a link that is open and silent is a
                     * failure. Fault the session and let the caller reconnect. */
                    throw new TimeoutException("FENLARIA chat went silent.");
                }
                if (text is null)
                    // EOF is not an acknowledgement of anything.
                    throw new WebSocketException("FENLARIA chat closed.");
                Dispatch(text);
                // A heartbeat failure is seen only after a frame arrives; a link that stays silent
                // is caught by the read deadline instead.
                if (heartbeat.IsFaulted)
                    await heartbeat; // its own error is the error
            }
        }
        catch (Exception exception)
        {
            linkError = exception;
        }

        // The heartbeat is stopped and awaited before rethrowing, so it never outlives this pump.
        // Its cancellation and socket errors are dropped because linkError is the one reported.
        connection.Cancel();
        try { await heartbeat; }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        if (linkError is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(linkError).Throw();
    }

    private void Dispatch(string text)
    {
        // The document is disposed when this method returns, so anything pushed or handed to a
        // reply is cloned first. Malformed text throws here and ends the pump like any link error.
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var kind))
            return;
        /* The channel may serialise content as a JSON string rather than an
         * object; normalise it, with a default fallback that still delivers
         * the event. */
        var content = root.TryGetProperty("content", out var raw) ? raw : default;
        if (content.ValueKind == JsonValueKind.String)
        {
            try
            {
                content = JsonDocument.Parse(content.GetString()!).RootElement;
                // The inner document is never disposed; the clone keeps the element valid on its
                // own.
                content = content.Clone();
            }
            catch (JsonException)
            {
                content = default;
            }
        }
        switch (kind.GetString())
        {
            case "chat-send-result":
                // A result whose id is no longer pending, for example one already reported
                // uncertain, completes nothing, but an accepted message is still pushed.
                if (content.ValueKind == JsonValueKind.Object
                    && content.TryGetProperty("clientMessageId", out var messageId)
                    && messageId.GetString() is { } key)
                {
                    TaskCompletionSource<FenlariaChatSendResult>? reply;
                    lock (_gate)
                        _pending.TryGetValue(key, out reply);
                    // Compare the channel boolean exactly — `true`; anything else
                    // (false / missing / string "false" / number) is a rejection.
                    var success = content.TryGetProperty("success", out var flag)
                        && flag.ValueKind == JsonValueKind.True;
                    // The raw channel error string rides with a rejection, capped in length.
                    var error = content.TryGetProperty("error", out var errorText)
                        && errorText.ValueKind == JsonValueKind.String
                            ? errorText.GetString() : null;
                    // A 250-character error keeps its first 200 characters.
                    reply?.TrySetResult(success
                        ? new FenlariaChatSendResult("sent", content.TryGetProperty("message", out var echo)
                                                        ? echo.Clone() : default)
                        : new FenlariaChatSendResult("rejected", default,
                            error is { Length: > 200 } ? error[..200] : error));
                    // An accepted result that carries a message object is also pushed.
                    if (success && content.TryGetProperty("message", out var accepted)
                        && accepted.ValueKind == JsonValueKind.Object)
                        Push("sent", accepted.Clone());
                }
                return;
            case "new-chat-message":
                // Kept separate from the echo below: a new message from the peer is
                // unread-relevant; the send you just made is not.
                if (content.ValueKind == JsonValueKind.Object)
                    Push("message", content.Clone());
                return;
            case "chat-message-echo":
                // The parity push for a message sent from one of your own online
                // devices; the page de-dupes this against the id it owns.
                if (content.ValueKind == JsonValueKind.Object)
                    Push("echo", content.Clone());
                return;
            case "chat-unread-count":
                // Only a numeric count is pushed; any other shape is ignored.
                if (content.ValueKind == JsonValueKind.Number)
                    Push("unread", content.Clone());
                return;
        }
    }

    /// Host shutdown — the one gesture that closes the link.
    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the loop. A cancellation on the way out is swallowed; any other
        // exception escapes to the caller.
        _lifetime.Cancel();
        try { await _run; }
        catch (OperationCanceledException) { }
        _lifetime.Dispose();
    }
}
