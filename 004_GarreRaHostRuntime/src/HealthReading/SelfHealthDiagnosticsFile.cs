namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// The opt-in diagnostics log kept under a root directory, written one
/// line at a time.
/// </summary>
internal static partial class SelfHealthDiagnosticsFile
{
    internal const string FileName = "self-health-diagnostics.log";

    /// <summary>
    /// The diagnostics log is capped at 128 KiB.
    /// </summary>
    internal const long MaximumBytes = 131072L;

    private static readonly object Gate = new();

    /// <summary>
    /// Each call appends to the log under the given root; the root is captured per delegate.
    /// </summary>
    public static Action<string> For(string root)
        => line => Append(root, line);
}
