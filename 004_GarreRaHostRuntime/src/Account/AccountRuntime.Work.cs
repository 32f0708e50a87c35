namespace GarreRa.HostRuntime.Account;

internal sealed partial class ElteroInstalledAppearanceProgress
{
    /// <summary>
    /// Runs one work item for its scope, then settles the retry state: success clears the failures,
    /// a failure waits 1 s, doubling up to 60 s, before new work starts. A granted lease is checked
    /// with a zero-length report before any use is counted under it. Work whose epoch is gone
    /// changes nothing.
    /// </summary>
    private async Task Perform(Work work)
    {
        try
        {
            await _client.ExecuteForScopeAsync(
                work.Scope, work.Action, work.Duration, work.Close, _lifetime.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        lock (_gate)
        {
            _running = false;
            if (_disposed || CurrentEpoch() != work.Epoch) return;
            if (_client.Snapshot.State == "ready")
            {
                _failures = 0;
                _retryStamp = null;
                _needsLeaseCheck = work.Action is "read" or "begin";
            }
            else
            {
                _failures = Math.Min(_failures + 1, 7);
                _retryDelay = Math.Min(60_000, 1_000 << (_failures - 1));
                _retryStamp = _clock.GetTimestamp();
            }
        }
        Notify();
    }
}
