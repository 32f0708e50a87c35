namespace GarreRa.Desktop;

/// <summary>Event card and presence motion used by <see cref="PetShellRenderer" />.</summary>
internal sealed class PetShellMotion
{
    /// <summary>Accepted notice may appear, hold and return within this time, in milliseconds.</summary>
    internal const double EventDuration = 3820;
    private double _noticeFrom;
    private double _noticeStart;
    private double _noticeDuration;
    private double? _eventStart;
    private bool _staticPair;
    private double _noticeTo = 1;

    /// <summary>Initial compact notice opacity, from 0.0 to 1.0.</summary>
    internal PetShellMotion(double initialNotice = 1)
    {
        // Both ends start equal with zero duration, so Notice returns this value until the first
        // fade.
        _noticeFrom = _noticeTo = Math.Clamp(initialNotice, 0, 1);
    }

    /// <summary>Starts one clipped opacity fade for the compact notice.</summary><param name="visible">True fades in.</param><param name="now">Monotonic milliseconds.</param><param name="reduced">Disables motion.</param>
    internal void SetNotice(bool visible, double now, bool reduced)
    {
        var target = visible ? 1.0 : 0.0;
        if (reduced)
        {
            _noticeFrom = _noticeTo = target;
            _noticeDuration = 0;
            return;
        }
        // Repeating the current target keeps the running fade instead of restarting it from the
        // sampled value.
        if (_noticeTo == target) return;
        _noticeFrom = Notice(now);
        _noticeTo = target;
        _noticeStart = now;
        // Duration scales with the distance left, so reversing a half-finished fade from 0.5 to 1
        // takes 200 ms instead of 400.
        _noticeDuration = Math.Abs(_noticeTo - _noticeFrom) * (visible ? 400 : 300);
    }

    /// <summary>Cubic ease-out.</summary>
    internal static float Ease(double p){var t=(float)Math.Clamp(p,0,1);return 1-MathF.Pow(1-t,3);}

    /// <summary>Samples compact notice opacity, from 0.0 to 1.0.</summary>
    internal double Notice(double now)
    {
        // Zero duration means a snapped value, which also avoids dividing by zero.
        if (_noticeDuration == 0) return _noticeTo;
        return _noticeFrom + ((_noticeTo - _noticeFrom) * Ease((now - _noticeStart) / _noticeDuration));
    }

    /// <summary>Toggles compact notice opacity between 0.0 and 1.0.</summary><param name="now">Monotonic milliseconds.</param><param name="reduced">Disables motion.</param>
    internal void ToggleNotice(double now, bool reduced)
    {
        _noticeFrom = Notice(now);
        // Targets flip around 0.5, so a toggle during a fade reverses toward the other end from
        // the sampled opacity.
        _noticeTo = _noticeTo > .5 ? 0 : 1;
        _noticeStart = now;
        _noticeDuration = reduced ? 0 : Math.Abs(_noticeTo - _noticeFrom) * (_noticeTo == 1 ? 400 : 300);
    }

    /// <summary>Plays deck or its reduced-motion retarget.</summary>
    internal void PlayEvents(double now,bool reduced)
    {
        // A running deck is never restarted; a new play is only accepted after EventDuration has
        // elapsed.
        if (!reduced&&_eventStart is {} start&&now-start<EventDuration)return;
        _eventStart=reduced?null:now;
        // With reduced motion every play flips between the one-card and two-card static decks
        // instead of animating.
        if(reduced)_staticPair=!_staticPair;
    }

    /// <summary>Cancels motion.</summary>
    internal void Reduce(){_noticeDuration=0;_eventStart=null;}
    /// <summary>Reports motion.</summary>
    internal bool Active(double now)=>now<_noticeStart+_noticeDuration||_eventStart is {} s&&now-s<EventDuration;

    /// <summary>Samples the upper-left event deck.</summary>
    internal Deck Events(double now,float h)=>_eventStart is {} s?SampleEvents(now-s,h):
        _staticPair?new([new(1,0,1),new(2,h+10,1)],h*2+10,1):new([new(1,0,1)],h,1);

    /// <summary>Maps elapsed time to event-deck state.</summary>
    internal static Deck SampleEvents(double time, float h)
    {
        // Negative elapsed time is clamped so a clock behind the start samples the first frame.
        var t = Math.Max(0, time);
        var g = h + 10;
        // Card 1 slides up from 22 px below its rest while fading in; card 2 later enters at gap g
        // = h + 10 below card 1 the same way.
        if (t < 260) { var p = Ease(t / 260); return new([new(1, 22 * (1 - p), p)], h, p); }
        if (t < 1100) return new([new(1, 0, 1)], h, 1);
        if (t < 1360) { var p = Ease((t - 1100) / 260); return new([new(1, 0, 1), new(2, g + (22 * (1 - p)), p)], h + (g * p), 1); }
        if (t < 2300) return new([new(1, 0, 1), new(2, g, 1)], h + g, 1);
        if (t < 2500) { var p = Ease((t - 2300) / 200); return new([new(1, -g * p, 1), new(2, g, 1)], h + g, 1); }
        if (t < 2720) { var p = Ease((t - 2500) / 220); return new([new(2, g * (1 - p), 1)], h + (g * (1 - p)), 1); }
        if (t < 3500) return new([new(2, 0, 1)], h, 1);
        if (t < 3700) { var p = Ease((t - 3500) / 200); return new([new(2, -g * p, 1)], h, 1); }
        // The final 120 ms fade the rail out after both cards have left, so no cards remain during
        // this span.
        if (t < EventDuration) return new([], h, 1 - Ease((t - 3700) / 120));
        return new([], h, 0);
    }

    /// <summary>One event card translation and opacity.</summary>
    /// <param name="Y">Vertical offset, in pixels.</param>
    /// <param name="Alpha">Opacity, from 0.0 to 1.0.</param>
    internal readonly record struct Card(int Id,float Y,float Alpha);
    /// <summary>Event-deck frame.</summary>
    internal readonly record struct Deck(Card[] Cards,float Height,float RailAlpha);
}
