using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace GarreRa.HostRuntime.Presence;

// Produces only the executable name of a running process — never its
// path or metadata.
public static class ProcessSnapshotNames
{
    // The window-following loop asks for the foreground name often, so a
    // short-lived result is reused.
    private const long ForegroundMaxAgeMilliseconds = 5000L;

    /// <summary>
    /// ReadAt is in Environment.TickCount64 milliseconds.
    /// </summary>
    private sealed record Foreground(uint ProcessId, string Name, long ReadAt);

    private static Foreground? _foreground;

    public static string? FindForeground(uint processId)
    {
        var now = Environment.TickCount64;
        // The record is swapped whole without a lock. Racing callers can at worst each take a
        // snapshot.
        var cached = Volatile.Read(ref _foreground);
        if (cached is not null && cached.ProcessId == processId && IsFresh(cached.ReadAt, now))
        {
            return cached.Name;
        }

        var name = Find(processId);
        // A missing name is not cached, so the next call looks it up again.
        Volatile.Write(ref _foreground, name is null ? null : new Foreground(processId, name, now));
        return name;
    }

    /// <summary>
    /// For example, read at 1000: it is fresh at 5999 and stale at 6000. A now earlier than readAt
    /// counts as stale.
    /// </summary>
    internal static bool IsFresh(long readAt, long now) =>
        now >= readAt && now - readAt < ForegroundMaxAgeMilliseconds;

    /// <summary>
    /// Every call takes a new snapshot and returns the first entry with a matching pid.
    /// </summary>
    public static string? Find(uint processId)
    {
        try
        {
            using var snapshot = new WindowsGameProcessSource().Capture();
            foreach (var entry in snapshot.Entries)
            {
                if (entry.Pid == processId)
                {
                    return entry.Name;
                }
            }
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
            // A partially walked snapshot could omit the process — report
            // none rather than a name that does not exist.
        }

        return null;
    }

    // The process ids whose executable name satisfies the predicate —
    // the identity-returning counterpart to Any.
    public static IReadOnlySet<uint> FindProcessIds(Func<string, bool> match)
    {
        var ids = new HashSet<uint>();
        try
        {
            using var snapshot = new WindowsGameProcessSource().Capture();
            foreach (var entry in snapshot.Entries)
            {
                // Checking Pid > 0 before the uint cast excludes pid 0 and negative values.
                if (entry.Pid > 0 && match(entry.Name))
                {
                    ids.Add((uint)entry.Pid);
                }
            }
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
        }

        return ids;
    }

    /// <summary>
    /// A snapshot error gives false, even when a match might have come later in the walk.
    /// </summary>
    public static bool Any(Func<string, bool> match)
    {
        try
        {
            using var snapshot = new WindowsGameProcessSource().Capture();
            foreach (var entry in snapshot.Entries)
            {
                if (match(entry.Name))
                {
                    return true;
                }
            }
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException)
        {
        }

        return false;
    }
}
