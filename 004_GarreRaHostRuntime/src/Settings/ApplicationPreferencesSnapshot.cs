using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// How the app starts and closes on this device. The two ChoiceMade flags record that the user
/// answered the startup and the close-behaviour questions; a missing JSON property reads as the
/// default.
/// </summary>
internal sealed record ApplicationPreferencesSnapshot(
    [property: JsonRequired] int SchemaVersion = 1,
    bool LaunchAtStartup = false,
    bool KeepRunningInBackground = false,
    bool StartMinimized = false,
    bool StartupChoiceMade = false,
    bool CloseBehaviorChoiceMade = false)
{
    /// <summary>
    /// Starting with the system is registered only on Windows, so elsewhere a snapshot that asks
    /// for it cannot be honoured and counts as unsupported.
    /// </summary>
    internal bool IsSupported() => SchemaVersion == 1 && (!LaunchAtStartup || OperatingSystem.IsWindows());
}

/// <summary>
/// StorageState is "ready" for a saved file, "defaulted" when there is none yet, and
/// "recoveredDefaults" when the saved file could not be used and defaults stand in for it.
/// </summary>
internal sealed record ApplicationPreferencesReadResult(ApplicationPreferencesSnapshot Snapshot, string StorageState);
