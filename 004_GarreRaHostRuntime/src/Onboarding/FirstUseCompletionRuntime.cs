/*
 * Decides whether first-use setup can be marked complete and records that completion once it is
 * confirmed. ReadAsync runs a staged check of mode, device identity, reviewed settings and
 * statistics consent. When every stage passes, it hands out a one-time key bound to a fingerprint
 * of everything it checked. FinishAsync accepts that key only if a fresh check yields the same
 * fingerprint. It then saves the completion under a guard that re-verifies currency. Both entry
 * points share one gate and a work-retirement tracker, so reads, finishes and retirement never
 * overlap unsafely.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.HostRuntime.Lifecycle;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed record FirstUseCompletionObservation(string State, string? CompletionKey = null,
  string? Mode = null, string? CompletedMode = null);

internal sealed class FirstUseCompletionRuntime
{
  /// <summary>
  /// Everything a completion depends on, captured at one moment; Fingerprint is the hash of those
  /// inputs plus the stored previous completion.
  /// </summary>
  private sealed record Scope(
    long Generation,
    FirstUseModeObservation Mode,
    LocalFirstUseSnapshot Local,
    LocalFirstUseSource? Source,
    LocalDeviceProfile? Profile,
    LocalDeviceSetupChoices Choices,
    GameplayRecordingConsent StatisticsConsent,
    FirstUseCompletion? Previous,
    string Fingerprint);
  /// <summary>
  /// Pairs the key given to the caller with the scope it was issued for.
  /// </summary>
  private sealed record Issued(string Key, Scope Scope);

  private readonly LocalFirstUseStore _local;
  private readonly LocalGameplayTimeStore _statistics;
  private readonly FirstUseCompletionStore _store;
  private readonly AsyncWorkRetirement _work = new();
  /// <summary>
  /// Serializes ReadCore with FinishAsync, so at most one of them touches _issued and the store at
  /// a time.
  /// </summary>
  private readonly SemaphoreSlim _gate = new(1, 1);
  private FirstUseModeRuntime _mode;
  private LocalDeviceSetupReviewRuntime _review;
  private volatile bool _closed;
  /// <summary>
  /// At most one outstanding key; it is cleared on every read, on every finish attempt and on
  /// retirement.
  /// </summary>
  private Issued? _issued;

  public FirstUseCompletionRuntime(string root, FirstUseModeRuntime mode,
    LocalDeviceSetupReviewRuntime review)
  {
    _mode = mode;
    _review = review;
    _local = new(root);
    _statistics = new(root);
    _store = new(root);
  }

  internal async Task<FirstUseCompletionObservation> ReadAsync(
    CancellationToken token = default)
  {
    using var work = _work.Enter(token);
    if (work is null)
      return new("unavailable");
    await _gate.WaitAsync(work.Token).ConfigureAwait(false);
    try
    {
      return await ReadCore(work.Token).ConfigureAwait(false);
    }
    finally
    {
      _gate.Release();
    }
  }

  private async Task<FirstUseCompletionObservation> ReadCore(
    CancellationToken token)
  {
    // Any new read invalidates a previously issued key, so a caller must finish with the key from
    // its latest read.
    _issued = null;
    var previous = _store.Read();
    if (previous is not null)
      return new("completed", Mode: _mode.Current.ActiveMode,
        CompletedMode: previous.Mode);
    var (state, scope) =
      await Capture(token).ConfigureAwait(false);
    if (scope is null)
      return new(state, CompletedMode: _store.Read()?.Mode);
    var old = scope.Previous;
    // An earlier completion that matches the current mode, deferral, profile and source is
    // reported as completed without issuing a new key.
    if (old is not null
      && old.Mode == scope.Mode.ActiveMode
      && old.LogDeferred == scope.Local.LogDeferred
      && old.ProfileId == scope.Profile?.Id
      && old.SourceKey == scope.Source?.SourceKey)
      return new("completed", Mode: old.Mode, CompletedMode: old.Mode);
    _issued = new(Guid.NewGuid().ToString("N"), scope);
    return new("ready", _issued.Key, scope.Mode.ActiveMode, old?.Mode);
  }

  internal async Task<FirstUseCompletionObservation> FinishAsync(
    string completionKey, CancellationToken token = default)
  {
    if (!LocalFirstUseValidation.Id(completionKey))
      throw new LocalFirstUseException("firstUse.invalid_request");
    using var work = _work.Enter(token);
    if (work is null)
      throw new LocalFirstUseException("firstUse.context_changed");
    // Zero timeout: a finish never queues behind another operation and fails immediately if the
    // gate is held.
    if (!await _gate.WaitAsync(0, work.Token).ConfigureAwait(false))
      throw new LocalFirstUseException("firstUse.operation_in_progress");
    try
    {
      // The key is consumed before any check, so a failed finish still leaves the caller needing a
      // fresh read.
      var issued = _issued;
      _issued = null;
      if (_store.Read() is not null)
        throw new LocalFirstUseException("firstUse.context_changed");
      if (issued is null || issued.Key != completionKey)
        throw new LocalFirstUseException("firstUse.context_changed");
      var (state, scope) =
        await Capture(work.Token).ConfigureAwait(false);
      // A matching fingerprint means mode generation, local state, choices, consent and the
      // previous record are unchanged since the key was issued.
      if (state != "ready" || scope is null
        || scope.Fingerprint != issued.Scope.Fingerprint)
        throw new LocalFirstUseException("firstUse.context_changed");
      if (scope.Mode.State is not ("local" or "offline" or "online"))
        throw new LocalFirstUseException("firstUse.mode_receipt_required");
      _store.Save(scope.Previous, Guid.NewGuid().ToString("N"),
        scope.Mode.ActiveMode, scope.Profile?.Id, scope.Source?.SourceKey,
        () => !_closed && !work.Token.IsCancellationRequested
          && FastCurrent(scope)
          && _review.CompletionChoicesCurrent(scope.Choices,
            work.Token),
        scope.Local.LogDeferred);
      work.Token.ThrowIfCancellationRequested();
      if (_closed)
        throw new LocalFirstUseException("firstUse.context_changed");
      // Re-reading after the save reports the new state, normally "completed", and clears _issued
      // again.
      return await ReadCore(work.Token).ConfigureAwait(false);
    }
    finally
    {
      _gate.Release();
    }
  }

  private async Task<(string state, Scope? scope)> Capture(
    CancellationToken token)
  {
    // Each early return names the first unmet stage, in order: needsMode, needsIdentity,
    // needsSettings, needsStatistics.
    token.ThrowIfCancellationRequested();
    if (_closed)
      return ("unavailable", null);
    var generation = _mode.ControlGeneration;
    var selectedMode = _mode.Current;
    if (!ModeReady(selectedMode))
      return ("needsMode", null);
    var local = _local.Read();
    // SingleOrDefault throws if more than one source or profile shares the key, rather than
    // picking one.
    var source = local.Sources.SingleOrDefault(s
      => s.SourceKey == local.SelectedSourceKey);
    var profile = local.Profiles.SingleOrDefault(p
      => p.Id == source?.ConfirmedProfileId);
    // Deferred logging applies only in local mode with no source, profile or active profile and no
    // authenticated online candidate; it skips the identity requirements.
    var deferred = local.LogDeferred && source is null
      && profile is null && local.ActiveProfileId is null
      && selectedMode.ActiveMode == "local"
      && selectedMode.State is "local" or "offline"
      && !_mode.HasAuthenticatedOnlineCandidate;
    if (!deferred && (source is null || profile is null
      || source.NeedsFreshGameEvidence
      || local.ActiveProfileId != profile.Id
      || source.ConfirmedObservedAt is null
      || source.ListeningEnabled is null))
      return ("needsIdentity", null);
    var review = await _review.ReadAsync(token).ConfigureAwait(false);
    if (review is null || review.State != "reviewed" || review.Choices is null)
      return ("needsSettings", null);
    var statisticsConsent = deferred ? DeferredConsent(local)
      : _statistics.Read(profile!.Id!).Consent;
    if (statisticsConsent == GameplayRecordingConsent.Unknown)
      return ("needsStatistics", null);
    var previous = _store.Read();
    // JSON-based hashing makes any serialized difference in these inputs change the fingerprint,
    // including a bumped control generation alone.
    var fingerprint = Hash(new {
      Generation = generation,
      Mode = selectedMode,
      LocalFirstUse = local,
      Choices = review.Choices,
      StatisticsConsent = statisticsConsent,
      Previous = previous
    });
    var scope = new Scope(generation, selectedMode, local, source, profile,
      review.Choices, statisticsConsent, previous, fingerprint);
    token.ThrowIfCancellationRequested();
    // A final cheap re-check catches changes made while the review was being awaited.
    return FastCurrent(scope) ? ("ready", scope) : ("contextChanged", null);
  }

  private bool FastCurrent(Scope scope)
  {
    try
    {
      return !_closed
        && _mode.ControlGeneration == scope.Generation
        && _mode.Current == scope.Mode
        && ModeReady(scope.Mode)
        && Hash(_local.Read()) == Hash(scope.Local)
        && (scope.Profile is null
          ? DeferredConsent(scope.Local)
          : _statistics.Read(scope.Profile.Id!).Consent)
          == scope.StatisticsConsent;
    }
    catch
    {
      return false;
    }
  }

  /// <summary>
  /// Local mode needs publication suspended and the first element of LocalMode() true; any mode
  /// other than local or online is never ready.
  /// </summary>
  private bool ModeReady(FirstUseModeObservation selected) => selected.ActiveMode switch {
    "local" => selected.PublicationSuspended && _mode.LocalMode().Item1,
    "online" => _mode.HasInstalledOnlineForCompletion,
    _ => false
  };

  /// <summary>
  /// Maps a nullable flag to consent: true gives Allowed, false gives Declined, and null gives
  /// Unknown, which Capture treats as needsStatistics.
  /// </summary>
  private static GameplayRecordingConsent DeferredConsent(
    LocalFirstUseSnapshot local)
    => local.DeferredStatisticsAllowed is { } allowed
      ? allowed ? GameplayRecordingConsent.Allowed
        : GameplayRecordingConsent.Declined : GameplayRecordingConsent.Unknown;

  private static string Hash<T>(T value)
    => Convert.ToHexString(SHA256.HashData(
      JsonSerializer.SerializeToUtf8Bytes(value)));

  internal Task RetireAsync()
  {
    // Setting _closed first makes Capture, FastCurrent and the save guard all fail before
    // outstanding work is drained.
    _closed = true;
    _issued = null;
    return _work.Close();
  }
}
