/*
 * Logs each change of the installed-identity reason to a small file in the host data root and
 * keeps the latest reason in memory. One lock orders reads, notes and appends, so each line's from
 * value is the reason it replaced.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarreRa.HostRuntime.Onboarding;

internal static class FirstUseIdentityDiagnostics
{
    internal const string FileName = "first-use-identity-diagnostics.log";
    private const long MaximumBytes = 64 * 1024;
    private static readonly object Gate = new();
    private static string? _last;

    internal static string? Last
    {
        get
        {
            lock (Gate) return _last;
        }
    }

    internal static void Note(string reason)
    {
        lock (Gate)
        {
            // A repeated reason writes nothing, so the log holds only transitions.
            if (reason == _last) return;
            var from = _last;
            // The in-memory reason moves even when the write below fails, and write errors are
            // swallowed.
            _last = reason;
            try
            {
                var root = HostDataRoot.CurrentRoot;
                Directory.CreateDirectory(root);
                var path = Path.Combine(root, FileName);
                // Once past 64 KiB the log is deleted, not trimmed, so this line starts a fresh
                // file.
                if (File.Exists(path) && new FileInfo(path).Length > MaximumBytes) File.Delete(path);
                File.AppendAllText(
                    path,
                    $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] installedIdentity " +
                        $"from={from ?? "start"} to={reason}" + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
