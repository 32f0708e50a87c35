/*
 * Keeps the in-game hangar overlay pinned or unpinned at one of six positions and, when pinned,
 * turns a hangar snapshot into a frame for the sink. Pinning records the current generation as
 * owner; once the generation source returns a different value, the next call into the overlay
 * drops the pin and clears the sink. Every state change increments an epoch, so a tick that
 * started before the change sees a different epoch and presents nothing. All fields are read and
 * written under _gate, and the sink is cleared on each change.
 */
using GarreRa.Core.Tools;
using System.Collections.Generic;

namespace GarreRa.HostRuntime.Tools;

public sealed record ExecHangarGameOverlayState(int SchemaVersion, bool Pinned, string Position);
public sealed record ExecHangarGameOverlayFrame(DateTimeOffset Now, DateTimeOffset Boundary,
    bool Open, int Green, int Red, string Position)
{ public bool Leaving => Open && Green == 0 && Red == 0; }

public sealed class ExecHangarGameOverlay : IDisposable
{
    public static readonly IReadOnlyList<string> Positions = new[]
        { "topLeft", "topCenter", "topRight", "bottomRight", "bottomCenter", "bottomLeft" };
    private readonly Func<CancellationToken, Task<ExecHangarSnapshot>> _read;
    private readonly IExecHangarGameOverlaySink _sink;
    private readonly Func<long> _generation;
    private string _position = Positions[0];
    private bool _pinned, _disposed;
    /// <summary>
    /// _owner is the generation value at the last Change; _epoch only grows and marks each pin,
    /// unpin, retirement or disposal.
    /// </summary>
    private long _owner, _epoch;
    private readonly object _gate = new();

    public ExecHangarGameOverlay(Func<CancellationToken, Task<ExecHangarSnapshot>> read,
        IExecHangarGameOverlaySink sink, Func<long> generation)
    { _read = read; _sink = sink; _generation = generation; }

    public ExecHangarGameOverlayState Read()
    {
        lock (_gate) { RetireChangedOwner(); return new(1, _pinned, _position); }
    }

    /// <summary>
    /// A null position unpins and keeps the last position; a non-null position pins there.
    /// canCommit runs inside the lock, so the caller's condition and the commit cannot be separated
    /// by another change.
    /// </summary>
    public ExecHangarGameOverlayState Change(string? position, Func<bool> canCommit)
    {
        if (position != null && !Positions.Contains(position)) throw new ArgumentException("Invalid overlay position.");
        lock (_gate)
        {
            RetireChangedOwner();
            if (_disposed || !canCommit()) throw new OperationCanceledException();
            // Only pinning needs an available sink; unpinning always succeeds.
            if (position != null && !_sink.Available) throw new InvalidOperationException("Overlay unavailable.");
            _epoch++;
            _owner = _generation();
            _pinned = position != null;
            if (position != null) _position = position;
            _sink.Clear();
            return new(1, _pinned, _position);
        }
    }
    /// <summary>
    /// Callers hold _gate; this is what ends a pin after the generation has moved on.
    /// </summary>
    private void RetireChangedOwner()
    {
        if (_pinned && _owner != _generation()) { _pinned = false; _epoch++; _sink.Clear(); }
    }

    public async Task TickAsync(CancellationToken token = default)
    {
        long epoch, owner;
        string position;
        lock (_gate)
        {
            RetireChangedOwner();
            if (_disposed || !_pinned) return;
            epoch = _epoch; owner = _owner; position = _position;
        }
        // The captured epoch and owner make this true only while nothing has changed since the
        // tick began; it is also handed to the sink so the sink can recheck later.
        bool Active() { lock (_gate) return !_disposed && _pinned && _epoch == epoch && _owner == owner &&
            _generation() == owner; }
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The read is capped at five seconds but still ends early if the caller's token is
            // cancelled.
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            ExecHangarSnapshot snapshot = await _read(timeout.Token);
            token.ThrowIfCancellationRequested();
            lock (_gate)
            {
                // Monitor locks are reentrant, so Active can take _gate again while it is already
                // held here.
                if (!Active()) return;
                DateTimeOffset now = snapshot.Now;
                ExecHangarPhase? phase = snapshot.Phases.FirstOrDefault(p => now >= p.Start && now < p.End);
                // For an open phase the boundary is the close of the window containing now;
                // otherwise it is the next window's opening, so at 10:00 with a 10:30–11:00 window
                // a closed phase shows 10:30.
                DateTimeOffset? boundary = phase?.Open == true
                    ? snapshot.Windows.FirstOrDefault(w => now >= w.Open && now < w.Close)?.Close
                    : snapshot.Windows.FirstOrDefault(w => w.Open > now)?.Open;
                // The overlay is blanked if data is unreliable, lacks a fetch time, predates the
                // fetch, is older than MaxConfigAge, has no phase or future boundary, or shows
                // negative lights or more than five in total.
                if (!snapshot.Reliable || snapshot.FetchedAt is not DateTimeOffset fetched || now < fetched ||
                    now - fetched > ExecHangarRuntime.MaxConfigAge || phase == null || boundary == null ||
                    boundary <= now || phase.GreenLights < 0 || phase.RedLights < 0 ||
                    phase.GreenLights + phase.RedLights > 5) { _sink.Clear(); return; }
                _sink.Present(new ExecHangarGameOverlayFrame(now, boundary.Value, phase.Open,
                    phase.GreenLights, phase.RedLights, position), Active);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { lock (_gate) if (Active()) _sink.Clear(); }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Repeat calls return early, and the sink is disposed outside the lock.
            _disposed = true; _pinned = false; _epoch++; _sink.Clear();
        }
        _sink.Dispose();
    }
}
