using System.Text;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.HostRuntime.Presence;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// Feeds the local event journal from the start: every two seconds the game process is probed and
/// given to the journal, and when the running game writes the selected game log, the complete
/// lines it gained since the previous sample go to it one by one. A new game session, another log or a log shorter than what was read
/// is read from its beginning. A line that is not UTF-8 is skipped; a log that cannot be read is
/// tried again at the next sample.
/// </summary>
internal sealed class LocalGameEventFeed : IAsyncDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly LocalGameEventJournal _journal;
    private readonly Func<GameProcessSession> _probe;
    private readonly Func<string?> _selected;
    private readonly TimeProvider _time;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly Task _sampling;
    private string? _session;
    private string? _path;
    private long _cursor;

    internal LocalGameEventFeed(LocalGameEventJournal journal, Func<GameProcessSession> probe, Func<string?> selectedLog,
        TimeProvider? time = null)
    {
        _journal = journal;
        _probe = probe;
        _selected = selectedLog;
        _time = time ?? TimeProvider.System;
        _sampling = SampleAsync();
    }

    /// <summary>
    /// The running game's session as the selected game log tells it; Empty while no game log is
    /// selected (or listening to it was stopped).
    /// </summary>
    internal GameLogSessionSnapshot Session
    {
        get
        {
            if (_selected() is null) return GameLogSessionSnapshot.Empty;
            lock (_gate) return _journal.Session(_time.GetUtcNow());
        }
    }

    private async Task SampleAsync()
    {
        using var timer = new PeriodicTimer(Interval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false)) Sample();
        }
        catch (OperationCanceledException) { }
    }

    internal void Sample()
    {
        lock (_gate)
        {
            GameProcessSession session;
            try { session = _probe(); }
            catch { session = new("unknown", null, null, null); }
            _journal.ObserveProcess(session, _time.GetUtcNow());
            if (session is not { State: "running", LogPath: { } path } || !File.Exists(path)
                || !string.Equals(Path.GetFullPath(path), _selected() is { } selected ? Path.GetFullPath(selected) : null,
                    StringComparison.OrdinalIgnoreCase)) return;
            if (session.SessionId != _session || path != _path)
            {
                _session = session.SessionId;
                _path = path;
                _cursor = 0;
            }

            try
            {
                using var stream = new FileStream(CheckedGameLogAccess.OpenChecked(path, false, true), FileAccess.Read, 16 * 1024);
                var length = stream.Length;
                if (length < _cursor) _cursor = 0;
                _cursor = CheckedGameLogAccess.ReadLines(stream, _cursor, length, new byte[16 * 1024], new byte[64 * 1024],
                    static () => { }, false, Take);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or LocalFirstUseException) { }
        }
    }

    private bool Take(ReadOnlySpan<byte> bytes)
    {
        try { _journal.ObserveLine(Utf8.GetString(bytes)); }
        catch (DecoderFallbackException) { }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        await _sampling.ConfigureAwait(false);
        _stop.Dispose();
    }
}
