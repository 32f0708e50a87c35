namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// A refused local hangar operation: Code (hangar.*) names it for the bridge, the message
/// describes it.
/// </summary>
public sealed class LocalHangarStoreException(string code, string message, Exception? innerException = null)
    : Exception(message, innerException)
{
    public string Code { get; } = code;
}
