namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// Remembers fullness across momentary evidence failures.
///
/// History has to show the client running FULL for a while before
/// a gap may read as full. Black frames do not count as running.
///
/// A fresh server passage does not inherit the old belief about how
/// long the client has run full. A new spawn is not a verdict either:
/// Full off a new life is only given where the size is known readable,
/// and a fresh death forgets the spawn as well.
///
/// A frame that finds the tile and reads injured is believed
/// immediately and ends any belief in fullness.
///
/// A value carried without a fresh frame is dropped; a carried value
/// below full is dropped once the tile has gone unseen for
/// <see cref="CarryWithoutTileSeconds"/>.
/// </summary>
internal sealed class SelfHealthFullHold
{
    /// <summary>
    /// Readings at or above this count as full; 99 and 100 are treated alike.
    /// </summary>
    public const int FullAt = 99;

    /// <summary>
    /// A ring-only frame below this line is believed as an injury; between this and FullAt it only
    /// blocks fullness.
    /// </summary>
    public const double RingInjuredBelow = 90.0;

    /// <summary>
    /// Two consecutive unbroken full reads are needed before fullness is believed, so one lucky
    /// frame cannot set it.
    /// </summary>
    public const int FullReadsNeeded = 2;

    /// <summary>
    /// A spawn only counts as a new life if nothing below full was seen for at least this long of
    /// continuous watching.
    /// </summary>
    public const double RecentBelowFullSeconds = 10.0;

    /// <summary>
    /// A below-full sighting within this many seconds of the spawn step also rules out a new life,
    /// even if the watched time says otherwise.
    /// </summary>
    public const double LateLineSeconds = 5.0;

    /// <summary>
    /// For example, a carried value of 80 with the tile last seen at t=3.0 is dropped from t=3.5
    /// on.
    /// </summary>
    public const double CarryWithoutTileSeconds = 0.5;

    /// <summary>
    /// Infinity means no below-full sighting is on record, so the first spawn can open a new life.
    /// </summary>
    private double _watchedSinceBelowFull = double.PositiveInfinity;

    /// <summary>
    /// NaN until the first step, so the first step adds no watched time.
    /// </summary>
    private double _lastStepAt = double.NaN;

    private double _belowFullAt = double.NegativeInfinity;
    private double _lastTileAt = double.NegativeInfinity;

    private bool _full;

    private bool _injured;

    private bool _newLife;

    private bool _synced;
    private long _joins;
    private int _fullReads;
    private long _revision;

    private long _lifeStart;

    internal bool Full => _full;

    internal bool Injured => _injured;

    internal bool NewLife => _newLife;

    internal long Revision => _revision;

    internal SelfHealthHoldOutcome Last { get; private set; }

    internal bool NewLifeWaitingForSize { get; private set; }

    internal bool DropKept { get; private set; }

    public void Forget(SelfHealthLife? life = null)
    {
        _full = false;
        _fullReads = 0;
        _newLife = false;
        // Only a change of server passage clears the injury; a same-passage forget keeps it.
        if (life is not null && _synced && life.Joins != _joins)
        {
            _injured = false;
            _watchedSinceBelowFull = double.PositiveInfinity;
        }

        if (life is not null)
        {
            _revision = life.Revision;
            _lifeStart = life.LifeStart;
            _joins = life.Joins;
            _synced = true;
        }
        else
        {
            // Unsynced makes the next step adopt its life as the baseline rather than react to it
            // as a change.
            _synced = false;
        }

        Last = SelfHealthHoldOutcome.None;
        NewLifeWaitingForSize = false;
    }

    internal void EndNewLife() => _newLife = false;

    internal void RememberFullForTest()
    {
        _full = true;
        _injured = false;
    }

    /// <summary>
    /// <paramref name="logLive"/> says whether this gate's start line made it
    /// into the log; without it no new life is believed.
    /// </summary>
    public int? Next(
        int? display,
        bool evidence,
        bool tileFound,
        bool black,
        bool newFrame,
        int? frameDigits,
        SelfHealthLife life,
        double now = 0.0,
        bool continuous = true,
        double? frameRing = null,
        bool readableHere = false,
        bool logLive = true)
    {
        NewLifeWaitingForSize = false;
        DropKept = false;
        if (!_synced)
        {
            _revision = life.Revision;
            _lifeStart = life.LifeStart;
            _joins = life.Joins;
            _synced = true;
        }

        // A held value built across reads that kept coming is not a
        // reading; the count restarts with each break.
        if (!continuous)
        {
            _fullReads = 0;
        }

        // Time watched since the last below-full sighting grows only
        // across unbroken steps.
        if (continuous && !double.IsNaN(_lastStepAt) && now > _lastStepAt)
        {
            _watchedSinceBelowFull += now - _lastStepAt;
        }

        _lastStepAt = now;
        // Checked before the below-full sighting below, so a sighting on this very step still sets
        // the watched time to zero.
        if (life.Joins != _joins)
        {
            // A new server passage: how long the client ran full before
            // says nothing about now.
            _joins = life.Joins;
            _watchedSinceBelowFull = double.PositiveInfinity;
        }

        bool sighted = evidence && newFrame;
        // A fresh frame with no digits but a ring below FullAt; it rules out full without proving
        // an injury.
        bool frameFullReading = sighted
            && frameDigits is null
            && frameRing is < FullAt;
        if (sighted && !black && ((frameDigits is < FullAt) || frameFullReading || (display is < FullAt)))
        {
            _watchedSinceBelowFull = 0.0;
            _belowFullAt = now;
        }

        // Revision steps on presence or death changes, including downs, so each of them drops
        // fullness and injury.
        if (life.Revision != _revision)
        {
            // Off to Away or Dead: what was true of the last life
            // says nothing about the next.
            _revision = life.Revision;
            _full = false;
            _fullReads = 0;
            _injured = false;
            _newLife = false;
        }
        if (life.LifeStart != _lifeStart)
        {
            // A fresh spawn counts as a new life only while its window is
            // open and nothing below full was seen recently.
            _lifeStart = life.LifeStart;
            _newLife = life.NewLifeOpen
                && _watchedSinceBelowFull >= RecentBelowFullSeconds
                && !((now - _belowFullAt) < LateLineSeconds);
        }

        // Flags a new life that is about to be dropped because the start line is missing from the
        // log.
        if (!logLive && _newLife)
        {
            DropKept = true;
        }

        if (!life.NewLifeOpen || !logLive)
        {
            _newLife = false;
        }

        // Away or dead: no reading at all.
        if (life.Presence == SelfHealthPresence.Away || life.Dead)
        {
            _full = false;
            _fullReads = 0;
            _newLife = false;
            Last = SelfHealthHoldOutcome.Away;
            return null;
        }

        if (black)
        {
            _fullReads = 0;
            Last = SelfHealthHoldOutcome.Black;
            return null;
        }

        if (tileFound && newFrame)
        {
            _lastTileAt = now;
        }
        // A value counts as carried whenever this step has no fresh frame with evidence.
        bool carrying = display is not null && !(evidence && newFrame);
        // A carried full value is always dropped: full without a fresh frame must come from the
        // held belief, not the carry.
        if (carrying && display is >= FullAt)
        {
            display = null;
        }
        else if (carrying && !tileFound && (now - _lastTileAt) >= CarryWithoutTileSeconds - 1e-9)
        {
            display = null;
            DropKept = true;
        }

        // Both the fresh digits and the displayed value must be full; either alone resets the
        // count.
        bool fullRead = evidence && newFrame
            && frameDigits is >= FullAt && (display is >= FullAt);
        if (!fullRead)
        {
            _fullReads = 0;
        }

        if (evidence && newFrame)
        {
            if (frameDigits is { } fresh)
            {
                if (fresh < FullAt)
                {
                    Hurt();
                }
                else if (fullRead && ++_fullReads >= FullReadsNeeded)
                {
                    _full = true;
                    _injured = false;
                }
            }
            else if (frameRing is < RingInjuredBelow)
            {
                Hurt();
            }
            else if (display is < FullAt)
            {
                // A read below full with nothing injured to believe on
                // its own (the ring stayed above the line, or there is
                // no ring): not full, nothing believed.
                _full = false;
                _fullReads = 0;
                _newLife = false;
            }

            // A fresh frame with no number but a ring below full is
            // never full.
            if (frameFullReading)
            {
                _full = false;
                _fullReads = 0;
                _newLife = false;
            }
        }

        // A hurt believed this frame trumps a full running on
        // stale evidence.
        if (display is { } believed)
        {
            // A full value while an injury is believed is withheld.
            if (believed >= FullAt && _injured)
            {
                Last = SelfHealthHoldOutcome.TileUnread;
                return null;
            }

            // Checked after the injured case; a display of full contradicted by a low ring on the
            // same frame is withheld.
            if (evidence && frameFullReading && believed >= FullAt)
            {
                Last = SelfHealthHoldOutcome.TileUnread;
                DropKept = true;
                return null;
            }

            Last = evidence && newFrame
                ? SelfHealthHoldOutcome.Reading
                : SelfHealthHoldOutcome.Carried;

            // Only in a new life at a readable size does 99 become 100; otherwise the value passes
            // through.
            int heldAt = InNewLife(believed, readableHere);
            return heldAt;
        }

        // The tile was seen but gave no value: the held full is not used, only a new-life full may
        // stand in.
        if (tileFound)
        {
            return NewLifeOr(SelfHealthHoldOutcome.TileUnread, readableHere);
        }

        // Reached only with no value and no tile, so this is the gap that the held full bridges.
        if (_full && !_injured)
        {
            Last = SelfHealthHoldOutcome.Held;
            return 100;
        }

        return NewLifeOr(SelfHealthHoldOutcome.NoTile, readableHere);
    }

    // A full value inside a new life at a readable size reads as 100.
    private int InNewLife(int value, bool readableHere)
        => _newLife && readableHere && value >= FullAt ? 100 : value;

    // Without a value, a new life at a readable size reads as full; at any other size it waits for the size.
    private int? NewLifeOr(SelfHealthHoldOutcome otherwise, bool readableHere)
    {
        // Any injury seen since the spawn cancels the new-life full.
        if (_newLife && !_injured)
        {
            if (readableHere)
            {
                Last = SelfHealthHoldOutcome.NewLifeFull;
                return 100;
            }

            NewLifeWaitingForSize = true;
        }

        Last = otherwise;
        return null;
    }

    private void Hurt()
    {
        _full = false;
        _fullReads = 0;
        _injured = true;
        _newLife = false;
    }

}
