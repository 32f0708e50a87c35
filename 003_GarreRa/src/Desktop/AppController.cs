/*
 * Accumulates open time from timestamped samples, crediting only short gaps that start while open,
 * and maps hotkey registration outcomes to a state string.
 */
using System;
using System.Diagnostics;

namespace GarreRa.Desktop;

/// <summary>Accumulates whole seconds spent open, skipping sample gaps longer than the maximum step.</summary>
sealed class OverlayUsageClock
{
    internal static readonly TimeSpan MaxStep = TimeSpan.FromSeconds(5);
    readonly long _frequency;
    long _last;
    bool _openAtLast;
    long _ticks;
    readonly object _gate = new();

    internal OverlayUsageClock(long? frequency = null) => _frequency = frequency ?? Stopwatch.Frequency;
    internal bool IsOpen { get { lock (_gate) return _openAtLast; } }

    internal void Sample(bool open, long timestamp)
    {
        lock (_gate)
        {
            var elapsed = timestamp - _last;
            // A gap counts only after a prior sample that was open, and only if it is positive and
            // at most five seconds: at frequency 1000, a 6000-tick gap is dropped.
            if (_last != 0 && _openAtLast && elapsed > 0 && elapsed <= (long)(MaxStep.TotalSeconds * _frequency)) _ticks += elapsed;
            _last = timestamp;
            _openAtLast = open;
        }
    }

    internal long TakeSeconds()
    {
        lock (_gate)
        {
            var seconds = _ticks / _frequency;
            // Only whole seconds are removed, so 2500 ticks at frequency 1000 returns 2 and keeps
            // 500.
            _ticks -= seconds * _frequency;
            return seconds;
        }
    }
}

/// <summary>Maps Information hotkey registration results to a reported state.</summary>
static class InformationHotkeyChannel
{
    /// <summary>
    /// Raw readiness always yields registered; otherwise successful registration gives desktopOnly,
    /// and conflict appears only when registration was used and failed.
    /// </summary>
    internal static string State(bool useRegistered, bool registered, bool rawReady, bool conflict) => useRegistered
        ? (registered ? (rawReady ? "registered" : "desktopOnly") : (rawReady ? "registered" : (conflict ? "conflict" : "failed")))
        : (rawReady ? "registered" : "failed");
}
