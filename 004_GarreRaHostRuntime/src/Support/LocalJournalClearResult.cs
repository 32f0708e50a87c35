namespace GarreRa.HostRuntime.Support;

/// <summary>
/// Cancelled is kept separate from Failed.
/// </summary>
public enum LocalJournalClearResult
{
    Cleared,
    Cancelled,
    Failed
}
