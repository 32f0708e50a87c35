namespace GarreRa.HostRuntime.Sessions;

internal static class Constants
{
    /// <summary>
    /// The relay's answer to a claim when it keeps no one-device session for this client: writes
    /// then go without a device header.
    /// </summary>
    internal const string CompatibilityMode = "compatibility";
}
