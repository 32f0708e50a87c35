using GarreRa.HostRuntime;

namespace GarreRa.Desktop;

/// <summary>
/// The desktop part's diagnostic log: one timestamped line per call in
/// <c>desktop-runtime-diagnostics.log</c> under the host's data root.
/// </summary>
internal static class DesktopRuntimeDiagnostics
{
    private static readonly object Gate = new();

    internal static void WriteDiagnosticLog(string message)
    {
        try
        {
            var root = HostDataRoot.CurrentRoot;
            Directory.CreateDirectory(root);
            var line = $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(Path.Combine(root, "desktop-runtime-diagnostics.log"), line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Diagnostics must never mask the caller's own work.
        }
    }
}
