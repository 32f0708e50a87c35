namespace GarreRa.HostRuntime.Support;

/// <summary>
/// Cancelled is kept separate from Failed.
/// </summary>
public enum LocalJournalClearResult
{
    Cleared,
    Cancelled,
    Failed,
    /// <summary>The request's account context went stale before anything was cleared.</summary>
    Faulted
}
