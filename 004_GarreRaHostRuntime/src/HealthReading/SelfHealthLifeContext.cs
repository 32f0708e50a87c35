using GarreRa.HostRuntime.Support;

namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// The tracker's whole picture of whose client runs the game right now.
/// </summary>
internal sealed record SelfHealthLife(
    SelfHealthPresence Presence,
    bool Dead,
    long Revision,
    long LifeStart = 0,
    bool NewLifeOpen = false,
    long Joins = 0)
{
    /// <summary>
    /// Revision 0 with no joins or spawns: the state before any journal event.
    /// </summary>
    public static readonly SelfHealthLife Unknown = new(SelfHealthPresence.Unknown, false, 0);
}

/// <summary>
/// Follows the client's passage through servers from the local game
/// event journal: starts, stops, joins, locations, respawns, deaths,
/// downs and revivals.
/// </summary>
/// <remarks>
/// LifeStart is not <see cref="Revision"/>: the revision steps on
/// every change of presence or death. LifeStart steps once per spawn —
/// a respawn, or the first location after a join. NewLifeOpen stays
/// set from that spawn until the next change.
///
/// A null journal means "feed nobody".
/// </remarks>
internal sealed class SelfHealthLifeContext : IDisposable
{
    private readonly IDisposable? _subscription;

    private readonly object _gate = new();

    private SelfHealthPresence _presence;

    private bool _dead;

    private bool _newLifeOpen;
    private bool _waitingForSpawn;
    private long _revision;

    private long _lifeStart;

    private long _joins;

    /// <summary>
    /// Without a journal the context stays Unknown with every counter at zero.
    /// </summary>
    public SelfHealthLifeContext(LocalGameEventJournal? journal)
    {
        if (journal is null)
        {
            return;
        }

        try
        {
            _subscription = journal.SubscribeNewEntries(
                entry => Apply(entry.EventType));
        }
        catch (ObjectDisposedException)
        {
            // Lost the race with shutdown: nothing to feed.
        }
    }

    public SelfHealthLife Current
    {
        get
        {
            lock (_gate)
            {
                // A fresh snapshot under the lock, so the six fields always come from one
                // consistent state.
                return new(_presence, _dead, _revision, _lifeStart, _newLifeOpen, _joins);
            }
        }
    }

    internal void Apply(string type)
    {
        lock (_gate)
        {
            switch (type)
            {
                case "GameStarted":
                    Change(SelfHealthPresence.Unknown, false);
                    break;

                case "GameStopped":
                case "ServerLeft":
                    Change(SelfHealthPresence.Away, false);
                    break;

                case "ServerJoined":
                    // A join is Away until the first location arrives; that location opens the new
                    // life.
                    Change(SelfHealthPresence.Away, false);
                    _waitingForSpawn = true;
                    // Counted so the hold can tell a fresh server passage from a change within
                    // one.
                    _joins++;
                    break;

                case "PlayerLocationChanged":
                    // A location without a pending join sets presence without stepping the
                    // revision or opening a new life.
                    _presence = SelfHealthPresence.InUniverse;
                    if (_waitingForSpawn)
                    {
                        NewLife();
                    }
                    break;

                case "PlayerRespawned":
                    // A respawn opens a new life without stepping the revision; only LifeStart
                    // moves.
                    _presence = SelfHealthPresence.InUniverse;
                    _dead = false;
                    NewLife();
                    break;

                case "PlayerDied":
                    // Death keeps the current presence and steps the revision.
                    Change(_presence, true);
                    break;

                case "PlayerDowned":
                    // Not believed as death: only the revision steps.
                    Change(_presence, _dead);
                    break;

                case "PlayerRevived":
                    Change(_presence, false);
                    break;
            }
        }
    }

    private void Change(SelfHealthPresence presence, bool dead)
    {
        _presence = presence;
        _dead = dead;
        _revision++;
        // Every change closes the new-life window and cancels a pending spawn from a join.
        _newLifeOpen = false;
        _waitingForSpawn = false;
    }

    private void NewLife()
    {
        _lifeStart++;
        _newLifeOpen = true;
        _waitingForSpawn = false;
    }

    public void Dispose() => _subscription?.Dispose();
}
