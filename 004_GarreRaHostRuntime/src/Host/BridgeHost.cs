using System.Text;
using System.Text.Json;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Host;

/// <summary>
/// Serves one front-end connection: one JSON envelope per line each way. It greets with the
/// protocol version, the current generation and the capabilities, then routes each request by
/// exact name to its dispatcher and writes the response followed by its events.
/// </summary>
internal sealed class BridgeHost(IReadOnlyList<HostRoute> routes, Func<long> generation, IReadOnlyList<string> capabilities)
{
    internal const string HelloEvent = "bridge.hello";
    /// <summary>
    /// Activity waits run only on these 4 workers, so long waits cannot hold up ordinary requests,
    /// which each run as their own task.
    /// </summary>
    private const int ActivityWorkers = 4;
    /// <summary>
    /// Bounds the activity waits held for the workers. A wait that does not fit is answered
    /// bridge.backpressure.
    /// </summary>
    private const int ActivityQueue = 16;
    private readonly List<Task> _work = [];
    private readonly object _gate = new();

    internal async Task ServeAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var connection = new StreamBridgeConnection(stream);
        using var writer = new BridgeConnectionWriter(connection);
        var reads = new BridgeReadCancellation(lifetime.Token);
        var waits = new BridgeActivityWaitQueue(ActivityWorkers, ActivityQueue);
        // Each subscription returns its unsubscribe action, which the finally runs once everything
        // else has stopped.
        var events = routes.Select(route => Subscribe(route.Dispatcher, writer, lifetime.Token)).ToList();
        var workers = Enumerable.Range(0, ActivityWorkers).Select(_ => RunWaitsAsync(waits, reads, writer, lifetime.Token)).ToArray();
        try
        {
            await writer.SendAsync(BridgeEnvelope.Event(HelloEvent, generation(), 0, new
            {
                schemaVersion = 1,
                protocolVersion = BridgeProtocol.CurrentVersion,
                generation = generation(),
                capabilities,
            }), lifetime.Token).ConfigureAwait(false);
            // leaveOpen: the stream belongs to the caller. The encoding writes no byte-order mark.
            using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            while (await reader.ReadLineAsync(lifetime.Token).ConfigureAwait(false) is { } line)
            {
                // Blank lines are skipped without a reply.
                if (line.Length == 0) continue;
                BridgeEnvelope? request;
                try { request = JsonSerializer.Deserialize<BridgeEnvelope>(line, BridgeProtocol.JsonOptions); }
                catch (JsonException) { request = null; }
                if (request is null)
                {
                    // A line that does not parse has no id to answer, so the error goes out on an
                    // empty envelope.
                    await writer.SendAsync(BridgeEnvelope.ErrorResponse(new BridgeEnvelope(),
                        new BridgeError("bridge.invalid_envelope", "The line is not a bridge envelope.")), lifetime.Token).ConfigureAwait(false);
                    continue;
                }
                await AcceptAsync(request, reads, waits, writer, lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (IOException) { }
        finally
        {
            // Shutdown order matters. Cancel first so running requests and workers stop, then
            // close the wait queue, then await all work, and only then dispose reads, whose tokens
            // that work still uses.
            await lifetime.CancelAsync().ConfigureAwait(false);
            waits.Complete();
            Task[] pending; lock (_gate) pending = [.. _work, .. workers];
            // Failures are dropped here. ProcessAsync already reported each request's outcome
            // where it could.
            try { await Task.WhenAll(pending).ConfigureAwait(false); } catch (Exception) { }
            await reads.DisposeAsync().ConfigureAwait(false);
            foreach (var unsubscribe in events) unsubscribe();
        }
    }

    private async Task AcceptAsync(BridgeEnvelope request, BridgeReadCancellation reads, BridgeActivityWaitQueue waits,
        BridgeConnectionWriter writer, CancellationToken token)
    {
        if (request.Name == "bridge.cancel")
        {
            // bridge.cancel is never registered itself. Waits still queued have no worker to
            // answer them, so they are answered as cancelled and released here.
            var cancelled = reads.Cancel(request);
            if (cancelled)
            {
                foreach (var removed in waits.RemoveCancelled(reads.TokenFor))
                {
                    await writer.SendAsync(BridgeEnvelope.CancelledResponse(removed), token).ConfigureAwait(false);
                    await reads.CompleteAsync(removed).ConfigureAwait(false);
                }
            }
            await writer.SendAsync(BridgeEnvelope.Response(request, new { schemaVersion = 1, cancelled }), token).ConfigureAwait(false);
            return;
        }
        // Register refusing the request is the in-flight limit, answered as backpressure.
        if (!reads.Register(request))
        {
            await writer.SendAsync(Busy(request), token).ConfigureAwait(false);
            return;
        }
        if (BridgeRequestPolicy.IsActivityWait(request.Name))
        {
            if (waits.TryWrite(request)) return;
            // A wait that did not fit the queue must release its registration, or its slot stays
            // taken.
            await reads.CompleteAsync(request).ConfigureAwait(false);
            await writer.SendAsync(Busy(request), token).ConfigureAwait(false);
            return;
        }
        var work = ProcessAsync(request, reads, writer, token);
        // Finished tasks are pruned so _work holds only the running tasks that shutdown must
        // await.
        lock (_gate) { _work.RemoveAll(static task => task.IsCompleted); _work.Add(work); }
    }

    private async Task RunWaitsAsync(BridgeActivityWaitQueue waits, BridgeReadCancellation reads, BridgeConnectionWriter writer, CancellationToken token)
    {
        try
        {
            await foreach (var request in waits.ReadAllAsync(token).ConfigureAwait(false))
            {
                // CompleteRequest runs even when processing fails, so a worker's queue slot is
                // always freed.
                try { await ProcessAsync(request, reads, writer, token).ConfigureAwait(false); }
                finally { waits.CompleteRequest(); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ProcessAsync(BridgeEnvelope request, BridgeReadCancellation reads, BridgeConnectionWriter writer, CancellationToken token)
    {
        try
        {
            BridgeDispatchBatch batch;
            var route = routes.FirstOrDefault(route => route.Handles(request.Name));
            // requestToken is the one bridge.cancel can fire. token, the connection lifetime, is
            // used only for writing.
            var requestToken = reads.TokenFor(request);
            try
            {
                batch = route is null
                    ? new(BridgeEnvelope.ErrorResponse(request, new BridgeError("bridge.capability_unavailable", $"No capability handles {request.Name}.")), [])
                    : await route.Dispatcher.DispatchAsync(request, requestToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (requestToken.IsCancellationRequested)
            {
                // Counted as cancelled only when this request's own token fired.
                batch = new(BridgeEnvelope.CancelledResponse(request), []);
            }
            catch (BridgeProtocolException error)
            {
                batch = new(BridgeEnvelope.ErrorResponse(request, new BridgeError(error.Code, error.Message)), []);
            }
            catch (BridgeStaleGenerationException error)
            {
                batch = new(BridgeEnvelope.ErrorResponse(request, new BridgeError("bridge.stale_generation", error.Message, true)), []);
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                // The full exception goes to stderr only. The front end gets a generic message.
                Console.Error.WriteLine($"GarreRa host: {request.Name} failed: {error}");
                batch = new(BridgeEnvelope.ErrorResponse(request, new BridgeError("bridge.host_error", "The host could not complete the request.", true)), []);
            }
            // The response is always written before the events of the same batch.
            await writer.SendAsync(batch.Response, token).ConfigureAwait(false);
            foreach (var item in batch.Events) await writer.SendAsync(item, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (IOException) { }
        finally { await reads.CompleteAsync(request).ConfigureAwait(false); }
    }

    /// <summary>
    /// Also used for a full activity-wait queue, not only for reads.
    /// </summary>
    private static BridgeEnvelope Busy(BridgeEnvelope request) =>
        BridgeEnvelope.ErrorResponse(request, new BridgeError("bridge.backpressure", "Too many reads are in flight.", true));

    private static Action Subscribe(IBridgeRequestDispatcher dispatcher, BridgeConnectionWriter writer, CancellationToken token)
    {
        // The send is not awaited, so a dispatcher raising an event is never blocked by the
        // connection. SendEventAsync drops write failures once the connection is closing.
        Action<BridgeEnvelope> handler = envelope => _ = SendEventAsync(writer, envelope, token);
        dispatcher.EventReady += handler;
        return () => dispatcher.EventReady -= handler;
    }

    private static async Task SendEventAsync(BridgeConnectionWriter writer, BridgeEnvelope envelope, CancellationToken token)
    {
        try { await writer.SendAsync(envelope, token).ConfigureAwait(false); }
        catch (Exception error) when (error is OperationCanceledException or IOException or ObjectDisposedException) { }
    }
}

/// <summary>
/// Writes each envelope as one line of JSON.
/// </summary>
internal sealed class StreamBridgeConnection(Stream stream) : IBridgeConnection
{
    public async ValueTask SendAsync(BridgeEnvelope envelope, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, BridgeProtocol.JsonOptions);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        // Every envelope ends with a newline and is flushed at once, so the front end can read it
        // as one line.
        await stream.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
