/*
 * Handles the onboarding bridge requests for first-use setup, one request at a time behind a
 * semaphore. Each request is validated, then Capture builds a View of local setup state, startup
 * eligibility, completion, account mode and control generation, and its SHA-256 fingerprint is the
 * state key the renderer must send back. A write is refused as context_changed unless that key and
 * the generation still match. execute then runs one named action through the mode, native account,
 * evidence and store owners, while saveProgress and finish only store the checkpoint. Store writes
 * carry guard lambdas that recheck the context at write time, and each response carries a freshly
 * captured view.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// Global first-use orchestrator. The renderer still owns event listeners and
/// the primary button; this class owns the product truth those actions mean.
/// </summary>
public sealed class FirstUseBridgeDispatcher : IBridgeRequestDispatcher, IDisposable
{
    public const string Capability = "onboarding.firstUse.v1";

    /// <summary>
    /// Last log search task. It is kept after a timeout, so a search that is still running makes
    /// the next locateLogs report blocked instead of starting a second search.
    /// </summary>
    private Task? _logSearchWorker;
    private readonly AccountBridgeRuntime _root;
    private readonly NativeAccountRuntimeBinding _native;
    private readonly FirstUseModeRuntime _mode;
    private readonly FirstUseCompletionRuntime _completion;
    private readonly FirstUseStartupReader _startup;
    private readonly LocalFirstUseStore _local;
    private readonly FirstUseCompletionStore _completed;
    private readonly LocalLogEvidenceOwner _evidence;
    private readonly IFirstUseLogPicker _picker;
    private readonly Action<AccountBridgeRuntime> _configure;
    /// <summary>
    /// Read at each use, so a locale change shows in the next capture and in the picker.
    /// </summary>
    private readonly Func<string> _locale;
    private readonly LocalGameLogSearch _logSearch;
    /// <summary>
    /// Each dispatch holds an entry from this tracker for its whole run, and RetireAsync returns
    /// the task from closing it.
    /// </summary>
    private readonly AsyncWorkRetirement _work = new();
    /// <summary>
    /// Admits one dispatch at a time, so the first Capture, the state-key check, the action and the
    /// second Capture run without another request in between.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Candidates from the last locateLogs. They count only while _logCandidateGeneration equals
    /// the current control generation, and they are cleared once a log is selected.
    /// </summary>
    private IReadOnlyList<LocalGameLogCandidate>? _logCandidates;
    /// <summary>
    /// Control generation in which the last search ended blocked or incomplete, or -1 for none.
    /// Capture combines it with an empty candidate list to raise logAttentionRequired.
    /// </summary>
    private long _logSearchBlocked = -1;
    private long _logCandidateGeneration = -1;
    /// <summary>
    /// Set by RetireAsync and read inside guard lambdas that may run on other threads, hence
    /// volatile. Once it is set, guarded writes and further write requests are refused.
    /// </summary>
    private volatile bool _closed;
    private Issued? _issued;

    /// <param name="configure">Configures the production
    /// <see cref="AccountBridgeRuntime"/>; it is passed on when a confirmed online
    /// account is installed.</param>
    internal FirstUseBridgeDispatcher(
        string root, AccountBridgeRuntime account, NativeAccountRuntimeBinding native,
        FirstUseStartupReader startup, IFirstUseLogPicker? picker, Action<AccountBridgeRuntime>? configure,
        Func<string> locale, LocalGameLogSearch? logSearch = null)
    {
        // The account runtime supplies the generation passed to ApplyLocalAsync and the statistics
        // owner used in FinishLogSetup.
        _root = account;
        _native = native;
        _startup = startup;
        _picker = picker;
        _configure = configure;
        _locale = locale;
        _logSearch = logSearch ?? new LocalGameLogSearch();
        // The account runtime must already carry both first-use owners. If either is missing,
        // construction throws instead of dispatch failing later.
        _mode = account.FirstUseMode
            ?? throw new InvalidOperationException("First-use mode owner missing.");
        // Startup eligibility is read once here. applyMode later treats "returning" as enough to
        // allow choosing online setup without local data.
        _mode.ReturningAtStartup = startup.Read().Eligibility == "returning";
        _completion = account.FirstUseCompletion
            ?? throw new InvalidOperationException("First-use completion owner missing.");
        // Both stores live under the root directory path, while the account runtime supplies
        // everything else.
        _local = new LocalFirstUseStore(root);
        _completed = new FirstUseCompletionStore(root);
        // The lambda reads _closed and the mode at call time, so the evidence owner can act only
        // while the dispatcher is open and local identity setup is allowed.
        _evidence = new LocalLogEvidenceOwner(_local, null, null,
            () => !_closed && _mode.AllowsLocalIdentitySetup);
    }

    /// <summary>
    /// The accessors drop every handler, so no subscriber is kept and this dispatcher raises no
    /// events; all output goes through DispatchAsync responses.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }
    /// <summary>
    /// saveProgress and finish take the same body shape, and both end in SaveProgress.
    /// </summary>
    public static bool Handles(string name) => name is
        "onboarding.read" or "onboarding.execute" or "onboarding.saveProgress" or "onboarding.finish";

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        // Unknown names and non-request messages fail before body validation, the gate or any
        // capture.
        if (request.MessageType != "request" || !Handles(request.Name))
            return Error(request, "onboarding.unsupported_method");
        try
        {
            // Validation runs before the gate, so a malformed body is rejected without waiting
            // behind another request.
            ValidateBody(request);
            using var _ = _work.Enter();
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // The view is taken inside the gate, so no concurrent dispatch can change the
                // state behind the fingerprint before the action runs.
                var view = await Capture(token).ConfigureAwait(false);
                if (request.Name != "onboarding.read")
                {
                    // A read skips these checks. A write fails if the dispatcher has closed or the
                    // control generation has moved since the view, for example after an online
                    // owner was installed.
                    if (_closed || _mode.ControlGeneration != view.Generation)
                        return Error(request, "onboarding.context_changed");
                    var body = request.Payload;
                    // expectedStateKey must equal the fingerprint of the current view, so the
                    // renderer must have seen the latest state; any changed fact, source, receipt
                    // or mode makes the two differ.
                    if (body.GetProperty("expectedStateKey").GetString() != view.Fingerprint)
                        return Error(request, "onboarding.context_changed");
                    var checkpoint = ReadCheckpoint(body.GetProperty("checkpoint"), view);
                    if (request.Name == "onboarding.execute")
                    {
                        var action = body.GetProperty("action").GetString()!;
                        // ValidateBody has already limited candidateIndex to 0 through 7 and to
                        // the selectLog action.
                        int? candidateIndex = body.TryGetProperty("candidateIndex", out var candidate)
                            ? candidate.GetInt32() : null;
                        await Execute(action, checkpoint, view, token, candidateIndex).ConfigureAwait(false);
                    }
                    else SaveProgress(checkpoint, view, token);
                    // Cancellation after the action surfaces as an OperationCanceledException
                    // rather than as a response, since that type is not among the caught ones.
                    token.ThrowIfCancellationRequested();
                    // The response reflects the state after the write, so the renderer's next
                    // expectedStateKey is this new fingerprint.
                    view = await Capture(token).ConfigureAwait(false);
                }
                // The payload order is fingerprint, the constant 1, the progress checkpoint (which
                // may be null) and the facts dictionary. AccountContext is stripped from the
                // echoed request.
                return new BridgeDispatchBatch(BridgeEnvelope.Response(
                    request with { AccountContext = null },
                    new object?[] { view.Fingerprint, 1, ProgressWire(view.Local.Progress, view), view.Facts }), Array.Empty<BridgeEnvelope>());
            }
            finally { _gate.Release(); }
        }
        catch (LocalFirstUseException failure) { return Error(request, failure.Code); }
        catch (InvalidOperationException) { return Error(request, "onboarding.mode_receipt_required"); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { return Error(request, "onboarding.unavailable"); }
    }

    private static void ValidateBody(BridgeEnvelope request)
    {
        var body = request.Payload;
        // Each method has an exact property set, and execute may add candidateIndex below.
        var allowed = request.Name == "onboarding.read" ? new[] { "schemaVersion" }
            : request.Name == "onboarding.execute"
                ? new[] { "schemaVersion", "expectedStateKey", "checkpoint", "action" }
                : new[] { "schemaVersion", "expectedStateKey", "checkpoint" };
        // The 4096 limit applies to the raw JSON text length of the whole body, checkpoint
        // included.
        if (body.ValueKind != JsonValueKind.Object || body.GetRawText().Length > 4096)
            throw new LocalFirstUseException("firstUse.invalid_request");
        var names = body.EnumerateObject().Select(p => p.Name).ToArray();
        // candidateIndex is legal only on execute with action selectLog and an integer from 0 to
        // 7. For example, index 8, or skipLog with any index, is rejected.
        if (request.Name == "onboarding.execute" && body.TryGetProperty("candidateIndex", out var candidate))
        {
            if (!body.TryGetProperty("action", out var action) || action.ValueKind != JsonValueKind.String ||
                action.GetString() != "selectLog" || !candidate.TryGetInt32(out var index) || index is < 0 or >= 8)
                throw new LocalFirstUseException("firstUse.invalid_request");
            allowed = [.. allowed, "candidateIndex"];
        }
        // An equal count, no duplicates and no names outside the set together mean the body holds
        // exactly the allowed names, so the GetProperty calls in this condition always find their
        // property.
        if (names.Length != allowed.Length || names.Distinct().Count() != names.Length ||
            names.Except(allowed).Any() ||
            !body.GetProperty("schemaVersion").TryGetInt32(out var version) || version != 1 ||
            (request.Name != "onboarding.read" &&
                body.GetProperty("expectedStateKey").ValueKind != JsonValueKind.String) ||
            (request.Name == "onboarding.execute" &&
                body.GetProperty("action").ValueKind != JsonValueKind.String))
            throw new LocalFirstUseException("firstUse.invalid_request");
    }

    /// <summary>
    /// Every error carries the same user text plus the code, and the true flag is passed for every
    /// code here.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request with { AccountContext = null },
            new BridgeError(code, "Setup could not be confirmed.", true)), Array.Empty<BridgeEnvelope>());

    private async Task Execute(
        string action, Dictionary<string, object?> checkpoint, View view, CancellationToken token,
        int? candidateIndex = null)
    {
        // ReadCheckpoint has already limited step to the known names and matched sourceKey and
        // evidenceKey against the view.
        var step = checkpoint["step"] as string;
        switch (action)
        {
            case "applyMode":
            {
                // Choosing a mode is legal on the mode step for either choice, and on the log step
                // only to pick local.
                if (checkpoint["mode"] is not string choice || step is not ("mode" or "log") ||
                    (step == "log" && choice != "local"))
                    throw new LocalFirstUseException("firstUse.invalid_request");
                if (choice == "online" && _completed.Read() is null && !_mode.ReturningAtStartup &&
                    !_mode.HasLocalIdentityForOnlineSelection)
                    // First use cannot choose online setup until this device either owns a
                    // local account/profile or has startup-proven returning data.
                    throw new LocalFirstUseException("firstUse.evidence_required");
                // If an online account is already installed, choosing online changes no mode and
                // only stores the checkpoint.
                if (choice == "online" && _mode.HasInstalledOnlineAccount)
                    SaveProgress(checkpoint, view, token);
                else
                {
                    // Choosing local while sign-in is pending first recovers or cancels that
                    // online attempt, and the result must land in local or offline.
                    if (_mode.Current.State == "signInRequired" && choice == "local")
                    {
                        var recovered = _mode.HasColdOnlinePending
                            ? await _mode.RecoverColdOnlineAsync(
                                _mode.Current.Revision, Op(), token).ConfigureAwait(false)
                            : await _mode.CancelOnlineAsync(
                                _mode.Current.Revision, Op(), token).ConfigureAwait(false);
                        var recoveredState = recovered.State;
                        if (recoveredState is not ("local" or "offline"))
                            throw new LocalFirstUseException("firstUse.recovery_required");
                    }
                    // Both choices pass through local mode first, and online is then requested
                    // from whichever local or offline state was reached.
                    await EnsureLocal(token).ConfigureAwait(false);
                    if (choice == "online")
                    {
                        var entered = _mode.Current;
                        // From offline the online session is resumed; otherwise a fresh online
                        // request is made.
                        if (entered.State == "offline") _mode.RequestResume(entered.Revision, Op());
                        else _mode.RequestOnline(entered.Revision, Op());
                    }
                    // Progress is written against the revision read now, after the mode steps
                    // above, not against the revision held in the view.
                    var local = _local.Read();
                    _local.SaveProgress(local.Revision, Op(), new LocalFirstUseProgress(
                        step, choice, local.SelectedSourceKey, checkpoint["evidenceKey"] as string), () =>
                            !_closed && !token.IsCancellationRequested && _mode.LocalMode().Item1);
                }
                break;
            }
            case "prepareLog":
                // prepareLog acts in only one case: the mode is not local, reports online, and has
                // no installed account and no authenticated candidate. Otherwise it succeeds
                // without changing anything.
                if (step != "log" || checkpoint["mode"] as string != "local")
                    throw new LocalFirstUseException("firstUse.invalid_request");
                if (!_mode.LocalMode().Item1 && _mode.Current.State == "online" &&
                    !_mode.HasInstalledOnlineAccount && !_mode.HasAuthenticatedOnlineCandidate)
                {
                    // The native account layer decides here. Only a successful signedOut answer
                    // switches to local, while signedIn or an error status leaves the mode
                    // untouched.
                    var current = await _native.DispatchAsync(
                        BridgeEnvelope.Request("account.getCurrent", Op(), _native.Generation,
                            new { schemaVersion = 1 }), token).ConfigureAwait(false);
                    if (current.Response.Status == "ok" &&
                        current.Response.Payload.GetProperty("state").GetString() == "signedOut")
                    {
                        token.ThrowIfCancellationRequested();
                        // The mode may change during the native call's await, so the view is
                        // rechecked before ApplyLocalAsync.
                        if (_closed || _mode.ControlGeneration != view.Generation ||
                            _mode.Current != view.Mode) throw new LocalFirstUseException(
                            "firstUse.context_changed");
                        await _mode.ApplyLocalAsync(_mode.Current.Revision, Op(), _root.Generation,
                            token).ConfigureAwait(false);
                        if (!_mode.LocalMode().Item1)
                            throw new LocalFirstUseException("firstUse.mode_receipt_required");
                        // Progress is pinned to the log step in local mode, keeping the selected
                        // source and the checkpoint's evidence key.
                        var local = _local.Read();
                        _local.SaveProgress(local.Revision, Op(), new LocalFirstUseProgress(
                            "log", "local", local.SelectedSourceKey, checkpoint["evidenceKey"] as string), () =>
                                !_closed && !token.IsCancellationRequested && _mode.LocalMode().Item1);
                    }
                }
                break;
            case "login":
                if (step != "mode" || checkpoint["mode"] as string != "online")
                    throw new LocalFirstUseException("firstUse.invalid_request");
                // A retained review session is resumed without a new authentication; otherwise
                // authentication must return true.
                if (_mode.RetainsOnlineReviewSession)
                    await _mode.ResumeOnlineCandidateAsync(_mode.Current.Revision, token)
                        .ConfigureAwait(false);
                else if (!await _mode.AuthenticateOnlineCandidateAsync(
                    _mode.Current.Revision, token).ConfigureAwait(false))
                    throw new LocalFirstUseException("firstUse.sign_in_not_confirmed");
                break;
            case "cancelLogin":
                // No step or mode check applies, so cancelling is accepted from any checkpoint.
                await _mode.CancelOnlineAsync(_mode.Current.Revision, Op(), token).ConfigureAwait(false);
                break;
            case "skipLog":
                // Dismissing the catalog is durable only while this runtime is in the exact
                // local-only world. The final revision fence rejects an online candidate,
                // a mode transition, or any concurrent local source/profile edit.
                if (step != "log" || checkpoint["mode"] as string != "local" ||
                    _mode.Current.State is not ("local" or "offline") || !_mode.LocalMode().Item1 ||
                    _mode.HasAuthenticatedOnlineCandidate)
                    throw new LocalFirstUseException("firstUse.mode_receipt_required");
                // On top of the checks just made, the guard also requires the generation captured
                // in the view at the moment DeferLog writes.
                _local.DeferLog(view.Local.Revision, Op(), () => !_closed &&
                    !token.IsCancellationRequested && _mode.ControlGeneration == view.Generation &&
                    _mode.Current.State is "local" or "offline" && _mode.LocalMode().Item1);
                break;
            case "selectLog":
            {
                // Selecting a log fails as context_changed, not invalid_request, when the step or
                // the mode no longer allows local identity setup.
                if (step != "log" || !_mode.AllowsLocalIdentitySetup)
                    throw new LocalFirstUseException("firstUse.context_changed");
                string? chosen;
                // An index picks from the cached search results, which must belong to this
                // generation. For example, index 3 with two cached candidates fails.
                if (candidateIndex is int choicePosition)
                {
                    if (!_mode.LocalMode().Item1 || _logCandidateGeneration != view.Generation ||
                        _logCandidates is not { Count: > 0 } found || choicePosition >= found.Count)
                        throw new LocalFirstUseException("firstUse.context_changed");
                    chosen = found[choicePosition].Path;
                }
                else chosen = await _picker!.PickAsync(_locale(), token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // The picker wait can be long, so the generation and the local revision are
                // checked again before anything is written.
                if (_closed || _mode.ControlGeneration != view.Generation ||
                    _local.Read().Revision != view.Local.Revision)
                    throw new LocalFirstUseException("firstUse.context_changed");
                if (chosen is not null)
                {
                    // A path whose channel cannot be determined is refused as an invalid source.
                    var channel = Presence.GameLogLocator.ChannelOf(chosen) ??
                        throw new LocalFirstUseException("firstUse.source_invalid");
                    _evidence.Select(view.Local.Revision, chosen, channel);
                    // A chosen log retires the cached candidates and the blocked marker, so
                    // localDaysAvailable and the search part of logAttentionRequired clear on the
                    // next capture.
                    _logCandidates = null;
                    _logSearchBlocked = -1;
                }
                break;
            }
            case "locateLogs":
            {
                if (step != "log" || !_mode.LocalMode().Item1)
                    throw new LocalFirstUseException("firstUse.context_changed");
                // Unchanged checks the full context, including mode and local revision, and runs
                // both before and after the search.
                void Unchanged()
                {
                    if (_closed || _mode.ControlGeneration != view.Generation || _mode.Current != view.Mode ||
                        !_mode.LocalMode().Item1 || _local.Read().Revision != view.Local.Revision)
                        throw new LocalFirstUseException("firstUse.context_changed");
                }
                // The live callback handed to the search checks this fence together with closure
                // and generation.
                var fence = _mode.CaptureLocalModeFence();
                Unchanged();
                // Known source paths are passed with the selected source's path first, because
                // OrderByDescending puts true before false.
                var (found, blocked) = await FindLogCandidatesAsync(
                    view.Local.Sources.OrderByDescending(s => s.SourceKey == view.Local.SelectedSourceKey)
                        .Select(s => s.LogPath).ToArray(),
                    () =>
                    {
                        if (_closed || _mode.ControlGeneration != view.Generation || !fence())
                            throw new LocalFirstUseException("firstUse.context_changed");
                    }, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                Unchanged();
                // A completed search resets the blocked marker to -1. Found candidates are cached
                // with this generation, while a null result, returned when a search is already
                // running, keeps the previous cache.
                _logSearchBlocked = blocked ? view.Generation : -1;
                if (found is not null)
                {
                    _logCandidates = found;
                    _logCandidateGeneration = view.Generation;
                }
                break;
            }
            case "refresh":
            {
                // refresh needs no particular step and re-reads evidence for the selected source,
                // if one is selected.
                var selected = _local.Read().SelectedSourceKey;
                if (selected is not null)
                    _evidence.Refresh(selected, token);
                break;
            }
            case "confirmHandle":
            {
                // Handle confirmation mutates the separate local-handle truth; it never
                // confirms or installs anything as an online account.
                if (step is not "identity" || checkpoint["sourceKey"] is not string sourceKey ||
                    checkpoint["evidenceKey"] is not string evidenceKey)
                    throw new LocalFirstUseException("firstUse.evidence_required");
                // If the renderer's evidence key is stale, evidence is refreshed once. The
                // refreshed key is then confirmed, even if it differs from the checkpoint,
                // provided identity is confirmed.
                var observed = _evidence.Current;
                if (observed.EvidenceKey != evidenceKey)
                {
                    observed = _evidence.Refresh(sourceKey, token);
                    if (!observed.IdentityConfirmed)
                        throw new LocalFirstUseException("firstUse.evidence_required");
                }
                _evidence.Confirm(sourceKey, observed.EvidenceKey);
                // It moves straight on to FinishLogSetup with a freshly read snapshot rather than
                // the one in the view.
                FinishLogSetup(_local.Read(), view, token);
                break;
            }
            case "finishLogSetup":
            {
                // The checkpoint mode must be online while sign-in is pending, and otherwise the
                // activeMode fact, for example local. The source must be the selected one, and its
                // identity must be confirmed in the view.
                if (step is not "identity" || checkpoint["mode"] as string !=
                    ((view.Facts["onlineSetupPending"] is true)
                        ? "online" : view.Facts["activeMode"] as string) ||
                    checkpoint["sourceKey"] is not string sourceKey ||
                    sourceKey != view.Local.SelectedSourceKey ||
                    view.Facts["localIdentityConfirmed"] is not true)
                    throw new LocalFirstUseException("firstUse.context_changed");
                // Unlike confirmHandle, this passes the snapshot in the view, so its revision must
                // still be current for FinishLogSetup's context checks.
                FinishLogSetup(view.Local, view, token);
                break;
            }
            case "reviewLocalSettings":
                // This is only a check and writes nothing; it fails unless completion is ready or
                // completed.
                if (step != "local" || (await _completion.ReadAsync(token).ConfigureAwait(false))
                    .State is not ("ready" or "completed"))
                    throw new LocalFirstUseException("firstUse.device_review_required");
                break;
            case "reviewOnlineChoices":
                // Fast path: with an online account already installed for completion, the review
                // succeeds without installing again.
                if (step == "online" && checkpoint["mode"] as string == "online" &&
                    _mode.HasInstalledOnlineForCompletion && (await _completion.ReadAsync(token)
                        .ConfigureAwait(false)).State is "ready" or "completed")
                    break;
                if (step != "online" || checkpoint["mode"] as string != "online" ||
                    (await _completion.ReadAsync(token).ConfigureAwait(false)).State is not
                        ("ready" or "completed") || !_mode.HasConfirmedOnlineIdentity(
                        _mode.Current.Revision))
                    throw new LocalFirstUseException("firstUse.completion_required");
                // Installation uses the current mode revision and the configure callback given to
                // the constructor, and the flag below then verifies it.
                await _native.InstallConfirmedOnlineAsync(
                    _mode.Current.Revision, _configure, token).ConfigureAwait(false);
                if (!_mode.HasInstalledOnlineForCompletion)
                    throw new LocalFirstUseException("firstUse.installation_failed");
                break;
            default: throw new LocalFirstUseException("firstUse.invalid_request");
        }
    }

    private void FinishLogSetup(LocalFirstUseSnapshot snapshot, View view, CancellationToken token)
    {
        // The selected source is found by key. If nothing is selected, it is null and the check
        // below fails.
        var source = snapshot.Sources.SingleOrDefault(s => s.SourceKey == snapshot.SelectedSourceKey);
        var mode = view.Mode;
        var revision = snapshot.Revision;
        // LocalContext is the guard for every write in this method. It rechecks the open state,
        // cancellation, mode, generation, and that the store still has the expected revision,
        // selection, active profile and an equal source entry.
        bool LocalContext() => !_closed && !token.IsCancellationRequested &&
            _mode.AllowsLocalIdentitySetup && _mode.ControlGeneration == view.Generation &&
            _mode.Current == mode && _local.Read() is { } now &&
            now.Revision == revision && now.SelectedSourceKey == source?.SourceKey &&
            now.ActiveProfileId == snapshot.ActiveProfileId &&
            now.Sources.SingleOrDefault(s => s.SourceKey == source?.SourceKey) == source;
        // The selected source must already be confirmed for the active profile and must not need
        // fresh game evidence.
        if (source is null || source.NeedsFreshGameEvidence ||
            source.ConfirmedProfileId is null || source.ConfirmedProfileId != snapshot.ActiveProfileId ||
            !LocalContext()) throw new LocalFirstUseException("firstUse.context_changed");
        // Evidence is refreshed before finishing, so confirmation must still hold on the latest
        // read.
        var evidence = _evidence.Refresh(source.SourceKey, token);
        if (!evidence.IdentityConfirmed || evidence.RequiresFreshEvidence || !LocalContext())
            throw new LocalFirstUseException("firstUse.context_changed");
        // Deferred statistics consent recorded in the snapshot is applied under the same guard.
        // The expected revision then goes up by one, so the later checks expect exactly one more
        // store revision.
        if (snapshot.DeferredStatisticsAllowed is { })
        {
            (_root.FirstUseStatistics ?? throw new LocalFirstUseException("firstUse.unavailable"))
                .ApplyDeferredConsent(LocalContext, token);
            revision++;
        }
        if (!LocalContext()) throw new LocalFirstUseException("firstUse.context_changed");
        // Listening is switched on when it is not already true or log setup is still pending;
        // otherwise nothing more is written.
        if (source.ListeningEnabled != true || snapshot.LogSetupPending)
            _local.SetListening(revision, Op(), source.SourceKey, true, LocalContext);
    }

    private async Task<(IReadOnlyList<LocalGameLogCandidate>? Found, bool Blocked)> FindLogCandidatesAsync(
        string[] previous, Action live, CancellationToken token)
    {
        // A search still running from an earlier timeout blocks a new one, and the result is no
        // candidates with blocked set to true.
        if (_logSearchWorker is { IsCompleted: false })
            return (null, true);
        var collected = new List<LocalGameLogCandidate>();
        // The linked source lets a timeout cancel the worker without cancelling the caller's
        // token.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // collected is handed to the worker, so whatever it holds when a timeout hits is what gets
        // returned.
        var search = Task.Run(() => _logSearch.Find(previous, live, stop.Token, collected), stop.Token);
        _logSearchWorker = search;
        try
        {
            // The wait ends at the search's hard-stop timeout or on the caller's token. A finished
            // search counts as blocked if it reports itself incomplete.
            var result = await search.WaitAsync(_logSearch.HardStop, token)
                .ConfigureAwait(false);
            stop.Dispose();
            return (result.Candidates, !result.Complete);
        }
        catch (TimeoutException)
        {
            // On timeout, the worker is cancelled but not awaited. The continuation observes any
            // fault and disposes the source once the worker ends.
            stop.Cancel();
            _ = search.ContinueWith(t =>
            {
                _ = t.Exception;
                stop.Dispose();
            }, TaskScheduler.Default);
            // A copy of the partial list is taken under a lock on the list and reported as
            // blocked.
            lock (collected) return ((IReadOnlyList<LocalGameLogCandidate>?)collected.ToArray(), true);
        }
    }

    private async Task EnsureLocal(CancellationToken token)
    {
        if (_mode.LocalMode().Item1) return;
        // A recovery state is resolved by recovering the local selection, which must end in local
        // or offline with local mode confirmed.
        if (_mode.Current is { State: "recoveryRequired" } recovery)
        {
            var recovered = (await _mode.RecoverLocalSelectionAsync(
                recovery.Revision, Op(), _native, token).ConfigureAwait(false)).State;
            if (recovered is not ("local" or "offline") || !_mode.LocalMode().Item1)
                throw new LocalFirstUseException("firstUse.recovery_required");
            return;
        }
        // Apart from recovery, only the online state can be converted here; any other non-local
        // state fails.
        if (_mode.Current.State != "online")
            throw new LocalFirstUseException("firstUse.mode_receipt_required");
        var current = await _native.DispatchAsync(
            BridgeEnvelope.Request("account.getCurrent", Op(), _native.Generation,
                new { schemaVersion = 1 }), token).ConfigureAwait(false);
        if (current.Response.Status != "ok")
            throw new LocalFirstUseException("firstUse.mode_receipt_required");
        var state = current.Response.Payload.GetProperty("state").GetString();
        // A signed-in native account leads to manual offline, a signed-out one to plain local, and
        // any other answer fails.
        if (state == "signedIn")
            await _mode.ApplyManualOfflineAsync(_mode.Current.Revision, Op(), _native, token).ConfigureAwait(false);
        else if (state == "signedOut")
            await _mode.ApplyLocalAsync(_mode.Current.Revision, Op(), _root.Generation, token).ConfigureAwait(false);
        else throw new LocalFirstUseException("firstUse.mode_receipt_required");
        // Every conversion path is confirmed afterwards by reading LocalMode again.
        if (!_mode.LocalMode().Item1)
            throw new LocalFirstUseException("firstUse.mode_receipt_required");
    }

    /// <summary>
    /// Makes a fresh 32-hex-digit operation id on each call, so no two writes share one.
    /// </summary>
    private static string Op() => Guid.NewGuid().ToString("N");

    private async Task<View> Capture(CancellationToken token)
    {
        // The reads come in a fixed order before any rebuild; local is read again below only for
        // the rebuild.
        var local = _local.Read();
        var startup = _startup.Read();
        var completion = await _completion.ReadAsync(token).ConfigureAwait(false);
        var mode = _mode.Current;
        // The control generation, which follows an installed online owner once there is one.
        var generation = _mode.ControlGeneration;
        FirstUseCompletion? completed = _completed.Read();
        // If the completion runtime reports setup completed but no completion record exists, the
        // record is rebuilt here. The rebuilt record uses the selected source and its confirmed
        // profile, or the first profile. An InvalidOperationException during this leaves the
        // receipt absent.
        if (completed is null && completion.State == "completed")
        {
            var latest = _local.Read();
            var sourceKey = latest.SelectedSourceKey;
            var source = latest.Sources.FirstOrDefault(s => s.SourceKey == sourceKey);
            var profile = latest.Profiles.FirstOrDefault(p => p.Id == source?.ConfirmedProfileId)
                ?? (latest.Profiles.Count > 0 ? latest.Profiles[0] : null);
            if (sourceKey is not null && profile is not null)
            {
                try
                {
                    // The rebuilt record is saved as online only when the mode state is exactly
                    // online and as local otherwise, and its guard requires only that the
                    // dispatcher be open.
                    _completed.Save(null, Op(), mode.State == "online" ? "online" : "local", profile.Id,
                        sourceKey, () => !_closed);
                    completed = _completed.Read();
                }
                catch (InvalidOperationException) { }
            }
        }
        // Source ids are positional, for example the third source is source-3, so they change if
        // the sources are reordered.
        var sources = new List<Dictionary<string, object?>>();
        foreach (var item in local.Sources)
        {
            var evidence = _evidence.Current;
            // Live evidence belongs only to the selected source. Other sources show null evidence
            // and the handle of their confirmed profile.
            var exposeEvidence = item.SourceKey == local.SelectedSourceKey;
            sources.Add(new()
            {
                ["id"] = $"source-{sources.Count + 1}",
                ["sourceKey"] = item.SourceKey,
                ["channel"] = item.Version,
                ["logPath"] = LocalFirstUseRelease.DisplayPath(item.LogPath),
                ["profileId"] = item.ConfirmedProfileId,
                ["evidenceKey"] = exposeEvidence ? evidence.EvidenceKey : null,
                ["identityConfirmed"] = exposeEvidence && evidence.IdentityConfirmed && !item.NeedsFreshGameEvidence,
                ["confirmedHandle"] = exposeEvidence ? evidence.Handle
                    : local.Profiles.FirstOrDefault(p => p.Id == item.ConfirmedProfileId)?.Handle,
                ["evidenceSummary"] = exposeEvidence ? evidence.State : null,
                ["currentSession"] = exposeEvidence && evidence.Origin is "current" or "freshSession",
                ["currentSignal"] = exposeEvidence && evidence.Origin == "current",
                ["history"] = item.ConfirmedOrigin == "history"
            });
        }
        // The receipt identity is the StableKey hash of the matching source, or null if that
        // source is gone. logFile is the file-name part of the source key.
        var receipt = completed is { } done
            ? new Dictionary<string, object?>()
            {
                ["state"] = done.Mode,
                ["identity"] = local.Sources.FirstOrDefault(s => s.SourceKey == done.SourceKey) is { } confirmed
                    ? StableKey(confirmed) : null,
                ["profileId"] = done.ProfileId,
                ["logFile"] = Path.GetFileName(done.SourceKey),
                ["sourceKey"] = done.SourceKey
            } : null;
        // Facts are what the renderer sees, and they feed the fingerprint. activeMode maps local
        // to local, signInRequired, online and offline to online, recoveryRequired to recovery,
        // and anything else to null. localDaysAvailable lists cached candidates only for the
        // current generation.
        var saved = new Dictionary<string, object?>
        {
            ["version"] = 1,
            ["locale"] = _locale(),
            ["activeMode"] = mode.State == "local" ? "local"
                : mode.State is "signInRequired" or "online" or "offline" ? "online"
                : mode.State == "recoveryRequired" ? "recovery" : null,
            ["onlineSetupPending"] = mode.State == "signInRequired",
            ["recoveryRequired"] = mode.State == "unavailable",
            ["onlineInstalled"] = _mode.HasInstalledOnlineAccount,
            ["eligibility"] = startup.Eligibility,
            ["profileCount"] = local.Profiles.Count,
            ["sourceCount"] = local.Sources.Count,
            ["readySourceCount"] = local.Sources.Count(s => s.ListeningEnabled == true),
            ["sources"] = sources,
            ["sourceKey"] = local.SelectedSourceKey,
            ["evidenceKey"] = _evidence.Current.EvidenceKey,
            ["evidenceFresh"] = _evidence.Current.Origin == "freshSession",
            ["evidenceSummary"] = _evidence.Current.State,
            ["currentSession"] = _evidence.Current.Origin is "current" or "freshSession",
            ["currentSignal"] = _evidence.Current.Origin == "current",
            ["activeProfileId"] = local.ActiveProfileId,
            ["localIdentityConfirmed"] = local.Sources.Any(s => s.SourceKey == local.SelectedSourceKey &&
                s.ConfirmedProfileId == local.ActiveProfileId && !s.NeedsFreshGameEvidence &&
                _evidence.Current is { IdentityConfirmed: true, RequiresFreshEvidence: false }),
            ["localDaysAvailable"] = _logCandidateGeneration == generation && _logCandidates is { } found
                ? found.Select(c => new { c.Path, c.Version }).ToArray()
                : Array.Empty<object>(),
            ["logAttentionRequired"] = LocalLogEvidenceOwner.AttentionRequired(local) ||
                (_logSearchBlocked == generation && _logCandidates is { Count: 0 }),
            ["readyAccounts"] = completion.State == "ready" ? 1 : 0
        };
        // DispatchAsync compares this generation and mode with the live values before writing.
        return new View(saved, local, completion, receipt, generation, mode);
    }

    /// <summary>
    /// Hex SHA-256 of the source record's JSON, so a change to any serialized field of the source
    /// gives a new identity value.
    /// </summary>
    private static string StableKey(LocalFirstUseSource source) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(source)));
    /// <summary>
    /// Builds the four-key checkpoint shape that ReadCheckpoint accepts back.
    /// </summary>
    private static Dictionary<string, object?> Checkpoint(
        string step, string? mode, string? source, string? evidence) => new()
    { ["step"] = step, ["mode"] = mode, ["sourceKey"] = source, ["evidenceKey"] = evidence };
    /// <summary>
    /// With no saved progress and sign-in pending, a checkpoint is made up: online mode at the mode
    /// step if local identity is confirmed, otherwise at the log step. Saved progress goes back at
    /// its step, except that a differing saved source key sends it to log; for example, an identity
    /// step saved for source A while B is selected becomes log. The keys always come from the
    /// current facts.
    /// </summary>
    private static Dictionary<string, object?>? ProgressWire(LocalFirstUseProgress? progress, View view) =>
        progress is null && view.Facts["onlineSetupPending"] is true
            ? Checkpoint(view.Facts["localIdentityConfirmed"] is true ? "mode" : "log", "online",
                view.Facts["sourceKey"] as string, view.Facts["evidenceKey"] as string)
            : progress is null ? null : Checkpoint(progress.SourceKey is not null &&
                progress.SourceKey != view.Facts["sourceKey"] as string
                ? "log" : progress.Step, progress.Mode, view.Facts["sourceKey"] as string,
                view.Facts["evidenceKey"] as string);

    private static Dictionary<string, object?> ReadCheckpoint(JsonElement body, View view)
    {
        if (body.ValueKind != JsonValueKind.Object) throw new LocalFirstUseException("firstUse.invalid_request");
        var names = body.EnumerateObject().Select(p => p.Name).ToArray();
        var expected = new[] { "step", "mode", "sourceKey", "evidenceKey" };
        // The checkpoint must hold exactly the four keys, each once, though any value may be null.
        if (names.Length != 4 || names.Distinct().Count() != 4 || names.Except(expected).Any())
            throw new LocalFirstUseException("firstUse.invalid_request");
        // A JSON null becomes null, and any other value is read with GetString.
        static string? Optional(string name, ref JsonElement body) => body.GetProperty(name).ValueKind == JsonValueKind.Null ? null : body.GetProperty(name).GetString();
        var step = Optional("step", ref body); var mode = Optional("mode", ref body);
        var sourceKey = Optional("sourceKey", ref body); var evidenceKey = Optional("evidenceKey", ref body);
        // A valid checkpoint has a known step, a mode that is null, local or online, a mode for
        // every step after welcome and mode, online mode on the online step, and keys equal to the
        // view's facts. Every failure is reported as context_changed; for example, step identity
        // with a null mode fails.
        if (step is not ("welcome" or "summary" or "mode" or "log" or "identity" or "local" or "online") ||
            (mode is not null && mode is not ("local" or "online")) ||
            (step is not ("welcome" or "mode") && mode is null) ||
            (step == "online" && mode != "online") ||
            sourceKey != view.Facts["sourceKey"] as string ||
            evidenceKey != view.Facts["evidenceKey"] as string)
            throw new LocalFirstUseException("firstUse.context_changed");
        // The returned dictionary holds the validated values, not the JSON element.
        return Checkpoint(step, mode, sourceKey, evidenceKey);
    }

    private void SaveProgress(Dictionary<string, object?> checkpoint, View view, CancellationToken token)
    {
        var step = (string)checkpoint["step"]!;
        // Only the final steps record the active profile as the completing profile; earlier steps
        // store null.
        var completingProfile = step is "local" or "online" or "summary" ? view.Local.ActiveProfileId : null;
        var progress = new LocalFirstUseProgress(
            step, checkpoint["mode"] as string, checkpoint["sourceKey"] as string,
            checkpoint["evidenceKey"] as string, completingProfile);
        // Progress is written against the view's revision. The guard checks the open state,
        // cancellation and generation, but not the mode.
        _local.SaveProgress(view.Local.Revision, Guid.NewGuid().ToString("N"), progress,
            () => !_closed && !token.IsCancellationRequested && _mode.ControlGeneration == view.Generation);
    }

    internal Task RetireAsync()
    {
        // _closed is set first, so every guard lambda and the evidence gate start failing before
        // the work tracker is closed.
        _closed = true;
        _issued = null;
        return _work.Close();
    }

    /// <summary>
    /// The retirement task is not awaited here.
    /// </summary>
    public void Dispose() => RetireAsync();

    private sealed record Issued(string Key, string Fingerprint, long Generation);
    /// <summary>
    /// A snapshot from one Capture call. DispatchAsync compares its Generation with the live value
    /// and its Fingerprint with expectedStateKey, and prepareLog also compares its Mode.
    /// </summary>
    private sealed record View(
        Dictionary<string, object?> Facts,
        LocalFirstUseSnapshot Local,
        FirstUseCompletionObservation Completion,
        Dictionary<string, object?>? Completed,
        long Generation,
        FirstUseModeObservation Mode)
    {
        /// <summary>
        /// Completion is not hashed directly; it enters the key only through facts derived from it,
        /// such as readyAccounts.
        /// </summary>
        internal string Fingerprint => Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { Facts, Local, Completed, Generation, Mode })));
    }
}
