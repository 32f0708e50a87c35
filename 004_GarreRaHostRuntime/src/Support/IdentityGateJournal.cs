using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// Redacted state transitions for the identity gate.
/// Does not change decisions. Disabled unless a runtime root is configured
/// or a capture sink is active. Previous value is stored only for dedupe; never in records.
/// </summary>
internal static class IdentityGateJournal
{
    private static readonly object Gate = new();
    private static readonly AsyncLocal<Action<string, string>?> Sink = new();
    private static string? _root;
    // Process dedupe baseline: suppresses repeated snapshots of the same stage. Never persisted.
    private static readonly Dictionary<string, string> Last = new(StringComparer.Ordinal);

    /// <summary>
    /// Test/operator capture without rebinding the production journal root.
    /// The sink receives the stage and value; restore on dispose.
    /// </summary>
    internal static IDisposable Capture(Action<string, string> sink)
    {
        // Sink is AsyncLocal, so a capture applies only to the current async flow. The prior sink
        // is kept so Dispose restores it, which lets captures nest.
        var previous = Sink.Value;
        // Clearing the dedupe baseline means the first value seen inside a capture is reported,
        // even if it matches an earlier one.
        lock (Gate)
            Last.Clear();
        Sink.Value = sink;
        return new CaptureScope(() => Sink.Value = previous);
    }

    internal static void Configure(string? dataRoot)
    {
        lock (Gate)
        {
            _root = string.IsNullOrWhiteSpace(dataRoot) ? null : dataRoot;
            Last.Clear();
        }
    }

    internal static void Changed(string stage, string value)
    {
        lock (Gate)
        {
            // With no root and no sink the journal is off, and the dedupe baseline is not updated.
            if (_root is null && Sink.Value is null)
                return;
            // Only Changed deduplicates, per stage. Event always writes.
            if (Last.TryGetValue(stage, out var old) && old == value)
                return;
            // The baseline is set before writing, so a value whose write fails still counts as
            // seen.
            Last[stage] = value;
            WriteCore(stage, value);
        }
    }

    internal static void Event(string stage, string value)
    {
        lock (Gate)
        {
            if (_root is null && Sink.Value is null)
                return;
            WriteCore(stage, value);
        }
    }

    internal static string Type(Exception error) => error.GetType().Name;

    private static void WriteCore(string stage, string value)
    {
        try
        {
            // An active sink replaces the file entirely. Nothing reaches disk while capturing.
            var capture = Sink.Value;
            if (capture is not null)
            {
                capture(stage, value);
                return;
            }
            var root = Path.GetFullPath(_root!);
            // A reparse point on the root or any ancestor drops the record.
            for (DirectoryInfo? current = new(root); current is not null; current = current.Parent)
                if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    return;
            var file = Path.Combine(root, "identity-gate-diagnostics.log");
            var archive = file + ".1";
            if (IsReparsePoint(file) || IsReparsePoint(archive))
                return;
            // Only printable ASCII is kept, so the value cannot break the one-line-per-record
            // format. It is cut to 300 characters.
            var safe = new string(value.Where(c => c >= 32 && c <= 126)
                .Take(300).ToArray());
            var line = $"{DateTimeOffset.UtcNow:O} stage={stage} {safe}{Environment.NewLine}";
            // At 256 KiB (262144) the file moves over the single archive, overwriting it.
            if (File.Exists(file) && new FileInfo(file).Length + line.Length > 256 * 1024)
                File.Move(file, archive, true);
            File.AppendAllText(file, line);
        }
        catch
        {
            // Diagnostics only; identity truth/gating remain unchanged.
        }
    }

    private sealed class CaptureScope : IDisposable
    {
        private Action? _restore;
        public CaptureScope(Action restore)
        {
            _restore = restore;
        }

        public void Dispose()
        {
            _restore!();
        }
    }

    /// <summary>
    /// A missing path counts as not a reparse point. Other errors propagate to WriteCore, which
    /// drops the record.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }
}
