namespace GarreRa.HostRuntime.Auth;

/// <summary>
/// Redacted observations of sign-in, routing, realtime and session probes, one line each in
/// fenlaria-auth-diagnostics.log under the data root. Best effort: a failed write is dropped and
/// never fails the operation observed.
/// </summary>
internal static class FenlariaAuthDiagnostics
{
    private const string FileName = "fenlaria-auth-diagnostics.log";
    private const long MaximumBytes = 128 * 1024;
    private static readonly object Gate = new();

    internal static void Write(string area, string channel, string code, string detail)
    {
        var line = FormattableString.Invariant(
            $"{DateTimeOffset.UtcNow:O} area={area} channel={channel} code={code} {Clean(detail)}{System.Environment.NewLine}");
        try
        {
            var root = Path.GetFullPath(HostDataRoot.CurrentRoot);
            var path = Path.Combine(root, FileName);
            lock (Gate)
            {
                if (!Directory.Exists(root)) return;
                if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) return;
                // Started over at 128 KiB, as the other diagnostics logs are.
                var mode = File.Exists(path) && new FileInfo(path).Length >= MaximumBytes ? FileMode.Create : FileMode.Append;
                using var stream = new FileStream(path, mode, FileAccess.Write, FileShare.Read | FileShare.Delete);
                using var writer = new StreamWriter(stream);
                writer.Write(line);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
    }

    private static string Clean(string detail) =>
        new(detail.Take(512).Select(static c => char.IsControl(c) ? ' ' : c).ToArray());
}
