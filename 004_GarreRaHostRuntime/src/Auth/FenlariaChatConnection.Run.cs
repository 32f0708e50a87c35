using GarreRa.HostRuntime.Account;

namespace GarreRa.HostRuntime.Auth;

internal sealed partial class FenlariaChatConnection
{
    /// <summary>
    /// The wait before the link is opened again after it ended: one second, doubling to a minute; a
    /// link that opened starts again from one second.
    /// </summary>
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(1), LastRetry = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Keeps the link open until shutdown: a fresh ticket for each link, the endpoint with the
    /// ticket, the subscription to the conversation in focus, then the pump. When a link ends, sends
    /// waiting on it are reported uncertain and the next link is awaited; a ticket the platform
    /// refuses for the account's own reason is asked for again only after the longest wait.
    /// </summary>
    private async Task RunAsync(CancellationToken lifetime)
    {
        var delay = FirstRetry;
        while (!lifetime.IsCancellationRequested)
        {
            IFenlariaChatTransport? transport = null;
            try
            {
                var ticket = await _issueTicket(lifetime).ConfigureAwait(false);
                transport = _transport();
                var endpoint = new UriBuilder(_endpoint) { Query = "ticket=" + Uri.EscapeDataString(ticket) }.Uri;
                await transport.ConnectAsync(endpoint, lifetime).ConfigureAwait(false);
                long? focus;
                TaskCompletionSource<IFenlariaChatTransport> open;
                lock (_gate) { focus = _focus; open = _open; }
                if (focus is not null)
                    await transport.SendAsync(Frame("chat-subscribe", new { opponentUserId = focus }), lifetime).ConfigureAwait(false);
                Faulted = false;
                delay = FirstRetry;
                open.TrySetResult(transport);
                await PumpAsync(transport, lifetime).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
                break;
            }
            catch (AccountBridgeHostException rejected) when (IsTicketBusinessRejection(rejected.Code))
            {
                Faulted = true;
                delay = LastRetry;
                FenlariaAuthDiagnostics.Write("chat", "chat-websocket", "ticket-rejected", "code=" + rejected.Code);
            }
            catch (Exception exception)
            {
                Faulted = true;
                FenlariaAuthDiagnostics.Write("chat", "chat-websocket", "link-ended", "exceptionType=" + exception.GetType().Name);
            }
            finally
            {
                // A link that opened is done with; later waits are for the next one.
                lock (_gate)
                    if (_open.Task.IsCompleted)
                        _open = new TaskCompletionSource<IFenlariaChatTransport>(TaskCreationOptions.RunContinuationsAsynchronously);
                FailPending();
                if (transport is not null) await transport.DisposeAsync().ConfigureAwait(false);
            }
            try { await Task.Delay(delay, lifetime).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            delay = delay * 2 < LastRetry ? delay * 2 : LastRetry;
        }
    }
}
