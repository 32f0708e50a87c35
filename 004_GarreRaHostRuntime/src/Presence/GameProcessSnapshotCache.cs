using GarreRa.HostRuntime.Overlay;

namespace GarreRa.HostRuntime.Presence;

// GameProcessEvidence is one accepted executable identity at one process creation
// instant, never a synthesized path descended from a process name.
internal sealed record GameProcessEvidence(
    int Pid, string? Executable, DateTimeOffset? StartedAt, bool Uncertain = false);

internal interface IGameProcessHandle : IDisposable
{
    GameProcessEvidence Read();

    // true means the process has exited and its evidence must not be returned;
    // false means the process runs; null means the state is unknown and no
    // verdict can be drawn from it.
    bool? Exited() => null;
}

// GameProcessSnapshotCache owns the process observations and holds a handle
// for every identity it reads, watching each from the next cycle. A process
// snapshot can keep a named process enumerable for a while after it
// terminates; the held handle reports the exit directly.
//
// Opens are gated by refusal + 5s backoff.
internal sealed class GameProcessSnapshotCache
{
    /// <summary>
    /// A cached result younger than this is reused with no new snapshot, as long as no held process
    /// has exited or become unwatchable.
    /// </summary>
    internal static readonly TimeSpan DefaultFreshFor = TimeSpan.FromMilliseconds(2500);

    // How long a cached result may be reused while every cached process is
    // still held and none of them has exited.
    internal static readonly TimeSpan WatchedFreshFor = TimeSpan.FromSeconds(10);

    // Exact match on the process base name (no extension) — no StartsWith.
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "StarCitizen", "StarCitizen_LIVE", "StarCitizen_PTUR", "StarCitizen_EPTU",
        "StarCitizen_HOTFIX", "StarCitizen_TECH-PREVIEW",
    };

    /// <summary>
    /// After an uncertain or failed read, an entry is reported uncertain without being reopened
    /// until this much time has passed.
    /// </summary>
    private static readonly TimeSpan OpenRetry = TimeSpan.FromSeconds(5);

    // When no observation happened within this gap, everything held and known
    // is forgotten and read again.
    private static readonly TimeSpan MaxWatchGap = TimeSpan.FromSeconds(30);

    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private readonly Dictionary<GameProcessEntry, GameProcessEvidence> _known = [];
    /// <summary>
    /// Timestamp of the last uncertain read per entry; it drives the OpenRetry backoff.
    /// </summary>
    private readonly Dictionary<GameProcessEntry, long> _refused = [];
    /// <summary>
    /// Handles owned by this cache; each one is disposed when its entry is released or forgotten.
    /// </summary>
    private readonly Dictionary<GameProcessEntry, IGameProcessHandle> _held = [];
    private IGameProcessSource _source;
    private readonly TimeSpan _freshFor;
    private GameProcessEvidence[]? _cached;
    private long _capturedAt;
    /// <summary>
    /// Null after a failed capture, so the next cycle skips the watch-gap check.
    /// </summary>
    private long? _watchedAt;

    public GameProcessSnapshotCache(
        IGameProcessSource source, TimeProvider? time = null, TimeSpan? freshFor = null)
    {
        _source = source;
        _freshFor = freshFor ?? DefaultFreshFor;
        _time = time ?? TimeProvider.System;
    }

    // Observe returns current executable evidence for the game's processes; a
    // process whose executable or start time cannot be read is reported as
    // uncertain, and an uncertain result is never cached.
    internal GameProcessEvidence[] Observe()
    {
        lock (_gate)
        {
            var now = _time.GetTimestamp();
            if (_cached is not null)
            {
                var age = _time.GetElapsedTime(_capturedAt, now);
                // A negative age means the clock went backwards, so the cache is bypassed and the
                // processes are read again.
                if (age >= TimeSpan.Zero)
                {
                    // This is polled on every call, even inside freshFor, so an exit seen by a
                    // held handle ends reuse at once.
                    var exited = HeldExited();
                    if (!exited && age < _freshFor)
                    {
                        return _cached;
                    }

                    // Past freshFor the cached result still holds while every
                    // cached process is held, since each held handle reports
                    // an exit directly.
                    if (!exited && age < WatchedFreshFor
                        && _cached.Length > 0
                        && _cached.All(item => _held.Keys.Any(entry => entry.Pid == item.Pid)))
                    {
                        // Each reuse counts as a watch, so MaxWatchGap is measured from the last
                        // check.
                        _watchedAt = now;
                        return _cached;
                    }
                }
            }

            var evidence = new List<GameProcessEvidence>();
            try
            {
                if (_watchedAt is { } watched)
                {
                    var gap = _time.GetElapsedTime(watched, now);
                    // For example, with no call for 40s, every held handle is dropped and every
                    // process is read again. A negative gap gets the same treatment.
                    if (gap < TimeSpan.Zero || gap > MaxWatchGap)
                    {
                        Forget();
                    }
                }
                // Cleared before the capture so that a failing capture leaves no watch time
                // behind.
                _watchedAt = null;

                using var snapshot = _source.Capture();
                var live = new HashSet<GameProcessEntry>();
                foreach (var entry in snapshot.Entries)
                {
                    // Snapshot names may carry ".exe", which is stripped before the exact set
                    // lookup.
                    if (!Names.Contains(Path.GetFileNameWithoutExtension(entry.Name)))
                    {
                        continue;
                    }

                    if (_held.TryGetValue(entry, out var held))
                    {
                        var exit = Watch(held);
                        // A null result means the watch failed. The entry is released and falls
                        // through to be reopened in this same cycle.
                        if (exit != false)
                        {
                            // An exited identity is dropped; one whose watch
                            // failed is released and read again.
                            var dying = exit == true;
                            Release(entry);
                            if (dying)
                            {
                                continue;
                            }
                        }
                    }

                    // Marked live before the lookups so the sweep below keeps this entry.
                    live.Add(entry);
                    if (_known.TryGetValue(entry, out var value))
                    {
                        evidence.Add(value);
                        continue;
                    }

                    if (_refused.TryGetValue(entry, out var failed))
                    {
                        var sinceFailure = _time.GetElapsedTime(failed, now);
                        // A negative interval (clock went backwards) ends the backoff and retries
                        // the open.
                        if (sinceFailure >= TimeSpan.Zero && sinceFailure < OpenRetry)
                        {
                            evidence.Add(new GameProcessEvidence(entry.Pid, null, null, Uncertain: true));
                            continue;
                        }
                    }

                    GameProcessEvidence? read = null;
                    IGameProcessHandle? handle = null;
                    try
                    {
                        var opened = _source.Open(entry);
                        try
                        {
                            read = opened.Read();
                            // Read only proves alive-now. A null exit state
                            // offers no observation that holding is safe.
                            var exit = read is not null ? Watch(opened) : null;
                            if (exit == true)
                            {
                                // Nothing is added to the evidence for this entry and no backoff
                                // is set, so the next cycle opens it again.
                                read = null; // exited between access and read
                            }
                            else if (read is not null
                                && !IsUncertain(read)
                                && exit == false)
                            {
                                handle = opened;
                                // Ownership moves to handle; clearing opened stops the finally
                                // block from disposing it.
                                opened = null!;
                            }
                        }
                        finally
                        {
                            opened?.Dispose();
                        }
                    }
                    catch
                    {
                        // A failing Open or Read arms the backoff below rather than failing the
                        // whole observation.
                        read = new GameProcessEvidence(
                            entry.Pid, null, null, Uncertain: true);
                    }

                    if (read is not null)
                    {
                        evidence.Add(read);
                        if (IsUncertain(read))
                        {
                            _refused[entry] = now;
                        }
                        else
                        {
                            // A certain read whose watch gave null is kept without a handle. Reuse
                            // past freshFor then requires all processes to be held, so that path
                            // is blocked.
                            _known[entry] = read;
                            _refused.Remove(entry);
                            if (handle is not null)
                            {
                                _held[entry] = handle;
                            }
                        }
                    }
                }

                // Identities the snapshot no longer reports are released.
                foreach (var entry in _known.Keys.Where(entry => !live.Contains(entry)).ToArray())
                {
                    Release(entry);
                }
                foreach (var entry in _refused.Keys.Where(entry => !live.Contains(entry)).ToArray())
                {
                    _refused.Remove(entry);
                }

                _watchedAt = now;
            }
            catch
            {
                // The snapshot may have yielded partial evidence before
                // failing: back off reopening what was known, forget
                // everything held and known, and never memoize the degraded
                // read.
                foreach (var entry in _known.Keys)
                {
                    // Backoff stamps survive Forget, so previously known entries are not reopened
                    // for OpenRetry.
                    _refused[entry] = now;
                }
                Forget();
                // Pid 0 marks a failed capture. IsRunning ignores it and Startup turns it into
                // "unknown".
                evidence.Add(new GameProcessEvidence(0, null, null, Uncertain: true));
            }

            var result = evidence.ToArray();
            // Leaving the cache null forces a fresh read on the next call. _capturedAt is still
            // stamped.
            _cached = result.Any(IsUncertain) ? null : result;
            _capturedAt = now;
            return result;
        }
    }

    // True when any held process has exited or can no longer be watched.
    private bool HeldExited()
    {
        foreach (var handle in _held.Values)
        {
            var exit = Watch(handle);
            // Null counts as well: a handle that cannot be watched ends reuse of the cache.
            if (exit != false)
            {
                return true;
            }
        }

        return false;
    }

    // A handle that gave no observation offered no reason to hold
    // it; restart discovery rather than failing presence.
    private static bool? Watch(IGameProcessHandle handle)
    {
        try
        {
            return handle.Exited();
        }
        catch
        {
            return null;
        }
    }

    private void Release(GameProcessEntry entry)
    {
        _known.Remove(entry);
        if (_held.Remove(entry, out var handle))
        {
            handle.Dispose();
        }
    }

    private void Forget()
    {
        _known.Clear();
        foreach (var handle in _held.Values)
        {
            handle.Dispose();
        }

        _held.Clear();
    }

    // A session exists only for one certain game process; any uncertainty or
    // more than one process resolves to unknown.
    internal static GameProcessSession Resolve(IEnumerable<GameProcessEvidence> evidence)
    {
        var sessions = new List<GameProcessSession>();
        var uncertain = false;
        foreach (var item in evidence)
        {
            if (IsUncertain(item))
            {
                uncertain = true;
                continue;
            }

            // Executable names the game binary inside Bin64, so the game's
            // root is the parent of that directory.
            var directory = Path.GetDirectoryName(item.Executable!)!;
            // Example: X:\Game\LIVE\Bin64\StarCitizen.exe gives the root X:\Game\LIVE and the log
            // X:\Game\LIVE\Game.log. IsUncertain has already ensured the Bin64 parent and non-null
            // values.
            var root = Path.GetDirectoryName(directory)!;
            sessions.Add(new GameProcessSession(
                "running",
                Path.Combine(root, "Game.log"),
                item.StartedAt!.Value,
                $"{item.Pid}:{item.StartedAt!.Value.UtcTicks}"));
        }

        // No evidence at all gives notRunning; two certain processes give unknown.
        if (!uncertain && sessions.Count <= 1)
        {
            return sessions.FirstOrDefault()
                ?? new GameProcessSession("notRunning", null, null, null);
        }

        return new GameProcessSession("unknown", null, null, null);
    }

    private static bool IsUncertain(GameProcessEvidence item) =>
        item.Uncertain || item.Executable is null || item.StartedAt is null
        || Path.GetFileName(Path.GetDirectoryName(item.Executable))?
            .Equals("Bin64", StringComparison.OrdinalIgnoreCase) is not true;
}
