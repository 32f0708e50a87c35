/*
 * Finds the health plus icon in a 900×490 panel frame and remembers a home position between calls.
 * Find first tracks around the home with the plus templates, plus the alternate set when it is
 * complete. If tracking fails, it tries a colour search near the home, then a rate-limited
 * full-frame template search, then a less frequent full-frame colour search. Accepted results move
 * the home, and primary-template locks also set the confirmed position, which only Reset clears.
 * RejectAlt and RejectColour undo the last home move, so callers must use them before the next
 * Find clears the flags.
 */
namespace GarreRa.HostRuntime.HealthReading;

/// <summary>Find the health icon, full search then tracking.</summary>
internal sealed class HudIconLocator
{
    private const int ScreenW = 900, ScreenH = 490;

    private readonly HudHealthModel _m;
    /// <summary>
    /// A negative value means no home yet, and Find then skips tracking and the near-home colour
    /// search.
    /// </summary>
    private double _homeCx = -1, _homeCy = -1;
    private int _homeScale = 1;
    /// <summary>
    /// Starts far in the past so that the first Find passes the interval check and runs a full
    /// search.
    /// </summary>
    private double _lastFullT = -1e9;
    public double FullSearchMinInterval = 0.5;
    public int TrackRadius = 14;

    private readonly HudColourPlus _cp = new();
    private double _lastColourFullT = -1e9;
    public double ColourFullInterval = 2.0;
    public bool UseColour = true;

    public HudIconLocator(HudHealthModel m) => _m = m;

    /// <summary>
    /// Clears the home and confirmed position and rearms both full-search timers, so the next Find
    /// searches the whole frame.
    /// </summary>
    public void Reset()
    {
        _lastFullT = -1e9;
        _lastColourFullT = -1e9;
        _homeCx = _homeCy = -1;
        _confCx = _confCy = -1;
    }
    /// <summary>Last accepted home (cx, cy, scale index).</summary>
    public (double Cx, double Cy, int Scale) Home => (_homeCx, _homeCy, _homeScale);

    // Confirmed home: set by Confirm, survives until Reset.
    private double _confCx = -1, _confCy = -1;
    public (double Cx, double Cy)? Confirmed =>
        _confCx >= 0 ? (_confCx, _confCy) : null;

    internal void Confirm(double cx, double cy) { _confCx = cx; _confCy = cy; }

    public (float S, double Cx, double Cy, int Scale, bool Full) Find(HudPanelFrame f, double t)
    {
        LastFromColour = false;
        LastAlt = false;
        _altMoved = false;
        (float S, double Cx, double Cy, int Scale, bool Full) r = (-1f, _homeCx, _homeCy, _homeScale, false);
        if (_homeCx >= 0)
        {
            r = Track(f, _homeCx, _homeCy);
            // A track is returned at or above Thr (default 0.45), but only a score of 0.6 or more
            // moves the home. A score of 0.5 is reported while the home stays put.
            if (r.S >= _m.Thr)
            {
                if (r.S >= 0.6)
                {
                    SetHome(r.Cx, r.Cy, r.Scale, r.Full);
                    if (!r.Full) Confirm(r.Cx, r.Cy);
                }
                LastAlt = r.Full;
                return (r.S, r.Cx, r.Cy, r.Scale, false);
            }
        }

        float[]? cEdge = null;

        if (UseColour && _homeCx >= 0)
        {
            // Builds the colour map over a 120×120 window around the home and accepts only hits
            // within ±16 px of it.
            var near = HudColourPlus.Map(f, (int)_homeCx - 60, (int)_homeCy - 60, (int)_homeCx + 60, (int)_homeCy + 60);
            var hN = _cp.Find(near, (int)_homeCx - 16, (int)_homeCy - 16, (int)_homeCx + 16, (int)_homeCy + 16, false);
            if (hN != null) return FromColour(hN.Value, false);
        }
        // With the default 0.5 s interval, a call at t=10.2 after a full search at t=10.0 returns
        // the failed tracking result instead.
        if (t - _lastFullT < FullSearchMinInterval)
        {
            LastAlt = r.Full;
            return (r.S, r.Cx, r.Cy, r.Scale, false);
        }
        _lastFullT = t;

        var full = Full(f);
        if (full.S >= 0.6)
        {
            SetHome(full.Cx, full.Cy, full.Scale, full.Full);
            if (!full.Full) Confirm(full.Cx, full.Cy);
            LastAlt = full.Full;
            return (full.S, full.Cx, full.Cy, full.Scale, true);
        }

        // The full-frame colour search runs at most once per ColourFullInterval (2 s by default).
        if (UseColour && t - _lastColourFullT >= ColourFullInterval)
        {
            _lastColourFullT = t;
            cEdge ??= HudColourPlus.Map(f);
            var hF = _cp.Find(cEdge, 0, 0, ScreenW, ScreenH, true);
            if (hF != null) return FromColour(hF.Value, true);
        }

        // Fallback: returns whichever of the full and tracking scores is higher. Neither becomes
        // the home.
        if (full.S >= r.S)
        {
            LastAlt = full.Full;
            return (full.S, full.Cx, full.Cy, full.Scale, true);
        }
        LastAlt = r.Full;
        return (r.S, r.Cx, r.Cy, r.Scale, true);
    }

    private bool _altMoved;
    private (double, double, int) _prevAltHome = (-1, -1, 1);
    /// <summary>
    /// Saves the previous home only for alternate-set locks, so RejectAlt can restore it.
    /// </summary>
    private void SetHome(double cx, double cy, int si, bool alt)
    {
        if (alt)
        {
            _prevAltHome = (_homeCx, _homeCy, _homeScale); _altMoved = true;
        }
        _homeCx = cx; _homeCy = cy; _homeScale = si;
    }

    /// <summary>Roll back a rejected alternate lock without erasing prior lock.</summary>
    public void RejectAlt()
    {
        if (LastAlt && _altMoved)
        {
            var p = _prevAltHome;
            _homeCx = p.Item1;
            _homeCy = p.Item2;
            _homeScale = p.Item3;
        }
        LastAlt = false;
        _altMoved = false;
    }

    /// <summary>True when the last result came from the colour finder, not a
    /// template.</summary>
    public bool LastFromColour { get; private set; }

    private (double, double, int) _prevHome = (-1, -1, 1);

    /// <summary>Roll back a colour-located home that fails verification.</summary>
    public void RejectColour()
    {
        if (LastFromColour)
        {
            var p = _prevHome;
            _homeCx = p.Item1;
            _homeCy = p.Item2;
            _homeScale = p.Item3;
            LastFromColour = false;
        }
    }

    /// <summary>
    /// Maps the colour hit's scale times 1.08 to the nearest plus scale, keeping the lower index on
    /// ties. For a hit scale of 1.0 the target is 1.08; with scales 0.8, 1.0 and 1.25 the distances
    /// are 0.28, 0.08 and 0.17, so index 1 wins. The score is floored at 0.6, so the result always
    /// clears the home thresholds.
    /// </summary>
    private (float S, double Cx, double Cy, int Scale, bool Full) FromColour(HudColourPlus.Hit h, bool full)
    {
        double target = h.Scale * 1.08;
        int si = 0;
        for (int i = 1; i < _m.Plus.Count; i++)
            if (Math.Abs(_m.Plus[i].Scale - target) < Math.Abs(_m.Plus[si].Scale - target)) si = i;
        _prevHome = (_homeCx, _homeCy, _homeScale);
        _homeCx = h.Cx;
        _homeCy = h.Cy;
        _homeScale = si;
        LastFromColour = true;
        return ((float)Math.Max(0.6, h.Score), h.Cx, h.Cy, si, full);
    }

    /// <summary>
    /// Finds coarse peaks in the whole-frame edge map using each set's middle template. It then
    /// refines every scale within ±4 px of each peak and converts the top-left match position to a
    /// centre.
    /// </summary>
    private (float S, double Cx, double Cy, int Scale, bool Full) Full(HudPanelFrame f)
    {
        var r = HudImageOps.EdgeRegion(f, 0, 0, ScreenW, ScreenH);
        // Slot 0 holds the best primary-set result and slot 1 the best alternate-set result. A
        // start of -2 lets any real score replace them.
        var best = new[] { (-2f, 0d, 0d, 1), (-2f, 0d, 0d, 1) };
        foreach (var (set, alt) in Sets())
        {
            var bar = set[1];
            var peaks = HudImageOps.MatchTopK(r, ScreenW, ScreenH, bar, 3, 5, 12);
            foreach (var (px, py) in peaks)
            {
                for (int si = 0; si < set.Count; si++)
                {
                    var tpl = set[si];
                    int x0 = (int)Math.Round(px - tpl.W / 2.0);
                    int y0 = (int)Math.Round(py - tpl.H / 2.0);
                    var (s, x, y) = HudImageOps.MatchBest(r, ScreenW, ScreenH, tpl, x0 - 4, x0 + 4, y0 - 4, y0 + 4, 1);
                    int k = alt ? 1 : 0;
                    if (s > best[k].Item1) best[k] = (s, x + tpl.W / 2.0, y + tpl.H / 2.0, si);
                }
            }
        }
        return Pick(best);
    }

    private (float S, double Cx, double Cy, int Scale, bool Full) Pick(
        (float S, double Cx, double Cy, int Scale)[] best)
    {
        // The alternate result wins only if it reaches AltMin and beats the primary. Alt 0.75
        // against primary 0.72 picks alt; alt 0.68 against 0.5 picks primary.
        if (best[1].Item1 >= AltMin && best[1].Item1 > best[0].Item1)
            return (best[1].Item1, best[1].Item2, best[1].Item3, best[1].Item4, true);
        return (best[0].Item1, best[0].Item2, best[0].Item3, best[0].Item4, false);
    }

    public float AltMin = 0.7f;
    public bool UseAlt = true;
    /// <summary>Last result came from the alternate template set.</summary>
    public bool LastAlt { get; private set; }
    /// <summary>Template sets to match: the primary set, then the alternate
    /// set when it is complete.</summary>
    private IEnumerable<(List<HudTemplate> Templates, bool Alt)> Sets()
    {
        yield return (_m.Plus, false);
        if (UseAlt && _m.Alt.Count == _m.Plus.Count) yield return (_m.Alt, true);
    }

    /// <summary>
    /// Searches a window sized to the widest template plus the radius and padding on each side,
    /// clamped to the frame. For a home at (100,100) with width 40, R=14 and pad 6: ax=60 and
    /// cw=80. Match offsets are local to the window and are shifted back by ax and ay.
    /// </summary>
    private (float S, double Cx, double Cy, int Scale, bool Full)
        Track(HudPanelFrame f, double lastCx, double lastCy)
    {
        int R = TrackRadius;
        int tw = Sets().Max(z => z.Templates.Max(p => p.W));
        int pad = 6;
        int ax = Math.Max(0, (int)(lastCx - tw / 2.0 - R - pad));
        int ay = Math.Max(0, (int)(lastCy - tw / 2.0 - R - pad));
        int cw = Math.Min(ScreenW, (int)(lastCx + tw / 2.0 + R + pad)) - ax;
        int ch = Math.Min(ScreenH, (int)(lastCy + tw / 2.0 + R + pad)) - ay;
        // Near a frame edge the clipped window can be too small for a template, so tracking
        // reports a -1 score.
        if (cw < tw + 2 || ch < tw + 2)
            return (-1, lastCx, lastCy, 1, false);
        var r = HudImageOps.EdgeRegion(f, ax, ay, cw, ch);
        var best = new[] { (-2f, lastCx, lastCy, 1), (-2f, lastCx, lastCy, 1) };
        foreach (var (set, alt) in Sets())
        {
            for (int si = 0; si < set.Count; si++)
            {
                var tpl = set[si];
                int cx0 = (int)Math.Round(lastCx - tpl.W / 2.0) - ax;
                int cy0 = (int)Math.Round(lastCy - tpl.H / 2.0) - ay;
                var (s, x, y) = HudImageOps.MatchBest(r, cw, ch, tpl, cx0 - R, cx0 + R, cy0 - R, cy0 + R, 1);
                int k = alt ? 1 : 0;
                if (s > best[k].Item1) best[k] = (s, x + ax + tpl.W / 2.0, y + ay + tpl.H / 2.0, si);
            }
        }
        return Pick(best);
    }
}
