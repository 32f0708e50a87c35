/*
 * Answers the four mission-record bridge requests for the current account and runs at most one
 * import scan at a time in the background. DispatchAsync validates a request and refuses it when
 * the runtime is disposed or unavailable, or when the session generation differs. Otherwise it
 * reads the store for a summary, starts a Scan, or reports or cancels the current one. A scan runs
 * the log scanner, then merges its records into the store, and stops once the account, generation,
 * handle or availability changes. _sync guards the scan slot and each scan's shared fields, and
 * DisposeAsync cancels and awaits the running scan before disposing the store.
 */
namespace GarreRa.HostRuntime.Support;

using GarreRa.HostRuntime.Presence;
using GarreRa.HostRuntime.Profiles;
using GarreRa.NativeBridge;
using System.Text.Json;

internal sealed class MissionRecordsRuntime : IBridgeRequestDispatcher, IAsyncDisposable
{
    /// <summary>
    /// State of one import; Phase, Progress, Result and Finished are written by the worker and read
    /// by requests, each time under _sync.
    /// </summary>
    private sealed class Scan(BridgeAccountContext owner, long generation, string handle)
    {
        /// <summary>
        /// 32 hex digits without hyphens, the format ValidateRequest requires of scanId.
        /// </summary>
        internal readonly string Id = Guid.NewGuid().ToString("N");
        internal readonly BridgeAccountContext Owner = owner;
        internal readonly long Generation = generation;
        internal readonly string Handle = handle;
        internal readonly CancellationTokenSource Cancellation = new();
        internal GameplayHistoryProgress Progress = new("discovering", 0, 0, 0, 0);
        internal string Phase = "discovering";
        internal MissionRecordsImportResult? Result;
        internal Task Worker = Task.CompletedTask;
        /// <summary>
        /// Set last, in RunAsync's finally, whatever the outcome; until then importStart answers
        /// busy.
        /// </summary>
        internal bool Finished;
    }

    internal static bool Handles(string name) => name is
        "missionRecords.summary" or "missionRecords.importStart" or
        "missionRecords.importRead" or "missionRecords.importCancel";

    /// <summary>
    /// Returns the scanId for importRead and importCancel and null for the other two. The payload
    /// must be at most 512 characters of raw JSON, with schemaVersion 1 and no property besides
    /// schemaVersion and, for those two requests, scanId. A missing or mistyped property makes
    /// GetProperty, GetInt32 or GetString throw, which DispatchAsync turns into invalid_request.
    /// </summary>
    internal static string? ValidateRequest(BridgeEnvelope request)
    {
        BridgeEnvelopeValidator.ValidateWireShape(request);
        BridgeEnvelopeValidator.RequireCurrentVersion(request);
        var p = request.Payload;
        LocalPersonalProfileStore.RejectDuplicates(p);
        var needsId = request.Name is "missionRecords.importRead" or "missionRecords.importCancel";
        if (!Handles(request.Name) || request.MessageType != "request" ||
            p.GetRawText().Length > 512 ||
            p.GetProperty("schemaVersion").GetInt32() != 1 ||
            p.EnumerateObject().Any(p => p.Name != "schemaVersion" && (!needsId || p.Name != "scanId")))
            throw new ArgumentException("Invalid mission records request.");
        var scan = needsId ? p.GetProperty("scanId").GetString() : null;
        if (needsId && !Guid.TryParseExact(scan, "N", out _)) throw new ArgumentException("Invalid scan id.");
        return scan;
    }

    /// <summary>This dispatcher answers requests only; subscriptions are ignored.</summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    /// <summary>
    /// summary answers the stored records of the current account grouped by mission; importStart
    /// starts one scan of the bound game log and its backups for the verified handle (one at a
    /// time, "busy" otherwise) and answers it; importRead and importCancel answer and cancel the
    /// scan named by scanId ("not_found" for another). Without a usable account or handle the
    /// answer is "unavailable" with the reason.
    /// </summary>
    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        string? scanId;
        try { scanId = ValidateRequest(request); }
        catch (Exception error) when (error is ArgumentException or BridgeProtocolException or JsonException
            or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return Error(request, "invalid_request");
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (_disposed) return Error(request, "unavailable");
            if (_unavailableReason.Invoke() is { } reason) return Error(request, "unavailable", reason);
            var (owner, generation) = _current.Invoke();
            // A request issued under another session generation is refused before any store or
            // scan access.
            if (request.SessionGeneration != generation) return Error(request, "context_changed");
            switch (request.Name)
            {
                case "missionRecords.summary":
                    var stored = await _store.ReadAsync(owner, cancellationToken).ConfigureAwait(false);
                    // The account or generation may change during the read; the records are then
                    // withheld.
                    if (_current.Invoke() != (owner, generation)) return Error(request, "context_changed");
                    return Reply(request, new
                    {
                        schemaVersion = 1,
                        total = stored.Records.Length,
                        dropped = stored.Dropped,
                        groups = LocalMissionRecords.Summarize(stored.Records),
                    });
                case "missionRecords.importStart":
                    // A blank or missing verified handle refuses the start with reason handle.
                    if (_verifiedHandle.Invoke() is not { Length: > 0 } handle) return Error(request, "unavailable", "handle");
                    Scan started;
                    lock (_sync)
                    {
                        if (_disposed) return Error(request, "unavailable");
                        // Only one unfinished scan may exist; a finished one is replaced and its
                        // cancellation source disposed.
                        if (_scan is { Finished: false }) return Error(request, "busy");
                        _scan?.Cancellation.Dispose();
                        _scan = started = new Scan(owner, generation, handle);
                        // Worker is assigned inside the lock so DisposeAsync, which reads it under
                        // the same lock, awaits this run.
                        started.Worker = Task.Run(() => RunAsync(started));
                    }
                    return Reply(request, View(started));
                default:
                    Scan? scan;
                    lock (_sync) scan = _scan;
                    // A scan started under another account or generation answers not_found, the
                    // same as an unknown id.
                    if (scan is null || scan.Id != scanId || scan.Owner != owner || scan.Generation != generation)
                        return Error(request, "not_found");
                    if (request.Name == "missionRecords.importCancel")
                        lock (_sync) if (!scan.Finished) scan.Cancellation.Cancel();
                    return Reply(request, View(scan));
            }
        }
        catch (OperationCanceledException) { return new(BridgeEnvelope.CancelledResponse(request), []); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Error(request, "storage_failed");
        }
    }

    /// <summary>A scan as the front end reads it: its phase, progress and, once done, its result.</summary>
    private object View(Scan scan)
    {
        // Read under _sync so phase, progress and result come from one consistent moment.
        lock (_sync) return new { schemaVersion = 1, scanId = scan.Id, phase = scan.Phase, progress = scan.Progress, result = scan.Result };
    }

    private async Task RunAsync(Scan scan)
    {
        var token = scan.Cancellation.Token;
        // The scan stays valid only while these all hold: the runtime is live, the scan isn't
        // cancelled, and the owner and generation are unchanged. The verified handle must still
        // match, ignoring case, and no unavailable reason may be set. This check is also passed to
        // the store so its writes can be abandoned.
        bool Current()
        {
            var owner = _current.Invoke();
            return !_disposed && !token.IsCancellationRequested && owner.Owner == scan.Owner &&
                owner.Generation == scan.Generation &&
                string.Equals(_verifiedHandle.Invoke(), scan.Handle, StringComparison.OrdinalIgnoreCase) &&
                _unavailableReason.Invoke() is null;
        }
        void Guard() { if (!Current()) throw new OperationCanceledException(); }
        void Report(GameplayHistoryProgress progress)
        {
            // Each progress report checks first, so the scanner gets an OperationCanceledException
            // once the scan is no longer valid.
            Guard();
            lock (_sync) { scan.Progress = progress; scan.Phase = progress.Phase; }
        }
        try
        {
            Guard();
            var path = _boundLiveLog.Invoke();
            // No bound log ends the scan as failed.
            if (string.IsNullOrWhiteSpace(path)) throw new IOException();
            // Runs synchronously on the worker thread started by Task.Run.
            var archives = Scanner(path, scan.Handle, token, Report);

            Guard();
            var result = await (_store.MergeAsync(scan.Owner, archives.Records, Current, token))
                .ConfigureAwait(false);
            lock (_sync)
            {
                // The third count is every record the scanner returned; Added and AlreadyKnown
                // come from the merge.
                scan.Result = new(archives.FilesScanned, archives.FilesSkipped,
                    archives.Records.Length, result.Added, result.AlreadyKnown);
                scan.Phase = "done";
            }
        }
        catch (OperationCanceledException) { lock (_sync) scan.Phase = "cancelled"; }
        catch (Exception)
        {
            // Any other error, storage failures included, ends the scan as failed instead of
            // faulting the worker task.
            lock (_sync) scan.Phase = "failed";
        }
        finally { lock (_sync) scan.Finished = true; }
    }

    /// <summary>
    /// Defaults to GameplayHistoryScanner.ScanMissions and can be replaced. It receives the log
    /// path, the handle, the scan's token and the progress callback, and returns the records with
    /// file counts.
    /// </summary>
    internal Func<string, string, CancellationToken,
        Action<GameplayHistoryProgress>, MissionArchiveResult> Scanner { get; set; }

    private static BridgeDispatchBatch Reply(BridgeEnvelope request, object value)
        => new(BridgeEnvelope.Response(request, value), []);

    /// <summary>
    /// The code is prefixed with missionRecords. A given reason replaces the payload:
    /// Error(request, "unavailable", "handle") answers missionRecords.unavailable with
    /// schemaVersion 1 and reason handle.
    /// </summary>
    internal static BridgeDispatchBatch Error(BridgeEnvelope request,
        string code, string? reason = null)
    {
        var response = BridgeEnvelope.ErrorResponse(request,
            new BridgeError($"missionRecords.{code}",
                "Local mission records operation unavailable.", true));
        if (reason is not null) response = response with
        {
            Payload = BridgePayload.From(new { schemaVersion = 1, reason })
        };
        return new(response, []);
    }

    /// <summary>The start disposes asynchronously; this runs the same shutdown.</summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// _disposed is set under _sync first so no new scan can start. The worker is awaited outside
    /// the lock because it takes _sync itself, and only after it ends are its cancellation source
    /// and then the store disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? worker;
        lock (_sync)
        {
            _disposed = true;
            if (_scan is not null && !_scan.Finished) _scan.Cancellation.Cancel();
            worker = _scan?.Worker ?? Task.CompletedTask;
        }
        await worker.ConfigureAwait(false);
        lock (_sync) _scan?.Cancellation.Dispose();
        await _store.DisposeAsync().ConfigureAwait(false);
    }

    private LocalMissionRecords _store;
    /// <summary>
    /// Gives the current account and session generation; compared against each request and each
    /// scan.
    /// </summary>
    private Func<(BridgeAccountContext Owner, long Generation)> _current;
    private Func<string?> _unavailableReason;
    private Func<string?> _verifiedHandle;
    private Func<string?> _boundLiveLog;
    private readonly object _sync;
    private bool _disposed;
    /// <summary>
    /// Holds the latest scan, finished or not, so its result stays readable until the next
    /// importStart.
    /// </summary>
    private Scan? _scan;

    public MissionRecordsRuntime(LocalMissionRecords store,
        Func<(BridgeAccountContext Owner, long Generation)> current,
        Func<string?> unavailableReason, Func<string?> verifiedHandle,
        Func<string?> boundLiveLog)
    {
        _store = store; _current = current; _unavailableReason = unavailableReason; _verifiedHandle = verifiedHandle;
        _boundLiveLog = boundLiveLog;
        _sync = new(); Scanner = GameplayHistoryScanner.ScanMissions;
    }
}
