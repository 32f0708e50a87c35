/*
 * Times one account operation's wait and work phases and passes them to one process-wide summary
 * that writes to a log file. A caller marks Waiting, then Working, and sets the public fields
 * before Dispose records the durations; any failure while recording is swallowed. The summary
 * keeps totals per path and reason, queues rate-limited detail lines for full-path operations and
 * drains them on the thread pool. It writes a full summary every five minutes, on Flush, and at
 * process exit.
 */
using System.Diagnostics;
using System.IO;

namespace GarreRa.HostRuntime.Account;

internal sealed class AccountCurrentDiagnostics : IDisposable
{
    private static readonly AccountCurrentDiagnosticSummary Summary = CreateSummary();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _waitStart;
    private long _workStart;
    private bool _waiting, _working;
    internal bool Projected;
    internal CurrentProjectionReason Reason = CurrentProjectionReason.projectionUnsupported;
    internal int Readers, QueuedShared;

    private static AccountCurrentDiagnosticSummary CreateSummary()
    {
        var summary = new AccountCurrentDiagnosticSummary(WriteLine);
        // Disposing at process exit stops the timer and flushes pending details and totals.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => summary.Dispose();
        return summary;
    }

    internal static void Flush() => Summary.Flush();

    internal void Waiting()
    {
        _waiting = true;
        _working = false;
        _waitStart = _clock.ElapsedMilliseconds;
    }

    internal void Working()
    {
        _working = true;
        _workStart = _clock.ElapsedMilliseconds;
    }

    public void Dispose()
    {
        var end = _clock.ElapsedMilliseconds;
        // Wait ends at the work start if Working was called, otherwise at Dispose: Waiting at 100,
        // Working at 250 and Dispose at 400 give wait 150 and work 150.
        var wait = _waiting ? (_working ? _workStart : end) - _waitStart : 0;
        var work = _working ? end - _workStart : 0;
        try
        {
            Summary.Record(Projected, Reason, wait, work, Readers, QueuedShared);
        }
        catch
        {
            // Diagnostics must never mask the owner operation.
        }
    }

    private static void WriteLine(string line)
    {
        var diagnosticRoot = Path.GetFullPath(HostDataRoot.CurrentRoot);
        // Writing is skipped if the log root or any ancestor directory is a reparse point, and
        // likewise for the log file itself.
        for (var directory = new DirectoryInfo(diagnosticRoot); directory is not null; directory = directory.Parent)
            if (directory.Exists && directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return;
        var path = Path.Combine(diagnosticRoot, "account-current-diagnostics.log");
        if (File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) return;
        Directory.CreateDirectory(diagnosticRoot);
        // A file already at 131072 bytes or more is truncated and restarted; otherwise the line is
        // appended.
        var mode = File.Exists(path) && new FileInfo(path).Length >= 131072
            ? FileMode.Create
            : FileMode.Append;
        using var stream = OpenLogStream(path, mode);
        using var writer = new StreamWriter(stream);
        writer.Write(line);
    }

    /// <summary>
    /// Other handles may read or delete the file while it is open for writing.
    /// </summary>
    internal static FileStream OpenLogStream(string path, FileMode mode) => new(path, mode, FileAccess.Write, FileShare.Read | FileShare.Delete);
}

internal sealed class AccountCurrentDiagnosticSummary : IDisposable
{
    private readonly object _gate = new(), _writerGate = new();
    private readonly TimeProvider _time;
    private readonly Action<string> _write;
    private readonly ITimer _timer;
    /// <summary>
    /// Totals are cleared after each full summary, so each summary covers only the interval since
    /// the previous one.
    /// </summary>
    private readonly Dictionary<(bool Projected, CurrentProjectionReason Reason), Totals> _totals = [];
    private readonly Dictionary<CurrentProjectionReason, Budget> _budgets = [];
    private readonly Queue<string> _details = [];
    private bool _scheduled, _disposed;

    internal AccountCurrentDiagnosticSummary(Action<string> write, TimeProvider? time = null)
    {
        _write = write;
        _time = time ?? TimeProvider.System;
        _timer = _time.CreateTimer(_ => Flush(), null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    internal void Record(bool projected, CurrentProjectionReason reason, long wait, long work, int readers, int queued)
    {
        // Undefined reasons are counted as projectionUnsupported, and durations are clamped to 0
        // through 3,600,000 ms.
        if (!Enum.IsDefined(reason)) reason = CurrentProjectionReason.projectionUnsupported;
        wait = Math.Clamp(wait, 0, 60 * 60 * 1000);
        work = Math.Clamp(work, 0, 60 * 60 * 1000);
        var schedule = false;
        lock (_gate)
        {
            if (_disposed) return;
            if (!_totals.TryGetValue((projected, reason), out var totals)) _totals[(projected, reason)] = totals = new();
            totals.Count++; totals.WaitTotal += wait; totals.WorkTotal += work;
            totals.WaitMax = Math.Max(totals.WaitMax, wait); totals.WorkMax = Math.Max(totals.WorkMax, work);
            if (!projected)
            {
                var now = _time.GetTimestamp();
                // A reason's detail budget restarts when it is missing or its window began a
                // minute or more ago.
                if (!_budgets.TryGetValue(reason, out var budget) || _time.GetElapsedTime(budget.Start, now) >= TimeSpan.FromMinutes(1))
                    _budgets[reason] = budget = new(now);
                // A reason gets at most 10 detail lines per window, and at most 256 lines are
                // queued overall; the rest show only as suppressed in the summary.
                if (budget.Used < 10 && _details.Count < 256)
                {
                    budget.Used++; totals.Detailed++;
                    _details.Enqueue(FormattableString.Invariant($"{_time.GetUtcNow():O} path=full reason={reason} waitMs={wait} workMs={work} readers={readers} queuedShared={queued}{Environment.NewLine}"));
                    // Only one drain is pending at a time; Drain clears the flag, and the work
                    // item is queued after the lock is released.
                    if (!_scheduled) { _scheduled = true; schedule = true; }
                }
            }
        }
        if (schedule) ThreadPool.QueueUserWorkItem(_ => Drain(false));
    }

    internal void Flush() => Drain(true);

    private void Drain(bool summary)
    {
        // The writer lock keeps concurrent drains from interleaving lines, while the state lock is
        // held only to snapshot and clear.
        lock (_writerGate)
        {
            List<string> lines;
            lock (_gate)
            {
                lines = [.. _details];
                _details.Clear(); _scheduled = false;
                if (summary)
                {
                    foreach (var ((projected, reason), totals) in _totals)
                        lines.Add(FormattableString.Invariant($"{_time.GetUtcNow():O} summary path={(projected ? "projection" : "full")} reason={reason} count={totals.Count} detailed={totals.Detailed} suppressed={totals.Count - totals.Detailed} waitMsMax={totals.WaitMax} waitMsTotal={totals.WaitTotal} workMsMax={totals.WorkMax} workMsTotal={totals.WorkTotal}{Environment.NewLine}"));
                    _totals.Clear();
                }
            }
            foreach (var line in lines) { try { _write(line); } catch { /* best-effort observability */ } }
        }
    }

    public void Dispose()
    {
        // Disposal runs once; afterwards Record ignores new data, and the final Flush writes
        // whatever remains.
        lock (_gate) { if (_disposed) return; _disposed = true; }
        _timer.Dispose(); Flush();
    }

    private sealed class Totals
    {
        internal long Count, Detailed, WaitTotal, WorkTotal, WaitMax, WorkMax;
    }

    private sealed class Budget(long start) { internal long Start = start; internal int Used; }
}
