using System;
using System.Linq;

namespace GarreRa.Desktop;

/// <summary>
/// Keeps the visor's columns steady while their content settles. A column that needs more
/// width gets it at once. A column that needs less keeps its width until the wanted widths
/// have stayed unchanged for <see cref="SettleSeconds"/>. It then eases down to the new width
/// over <see cref="NarrowSeconds"/> instead of jumping.
/// </summary>
internal sealed class OverlayVisorColumnWidths
{
    public const double SettleSeconds = 5;
    public const double NarrowSeconds = 0.3;

    /// <summary>
    /// Widths currently returned; Update hands out this array itself, so callers see later changes
    /// to it.
    /// </summary>
    private float[] _shown = Array.Empty<float>();
    private float[] _wanted = Array.Empty<float>();
    private float[] _from = Array.Empty<float>();
    private double _changedAt = double.NegativeInfinity;
    /// <summary>
    /// NaN means no narrowing is running; otherwise it holds the time the ease-down began.
    /// </summary>
    private double _narrowAt = double.NaN;
    public bool Narrowing => !double.IsNaN(_narrowAt);

    public bool Waiting { get; private set; }

    public bool Busy => Narrowing || Waiting;



    /// <summary>
    /// Lowers the shown widths, and the starting widths of a running narrowing, to the given
    /// ceilings. Does nothing when the number of columns differs.
    /// </summary>
    public void Clamp(float[] caps)
    {
        if (_shown.Length != caps.Length) return;
        for (var i = 0; i < caps.Length; i++)
        {
            _shown[i] = MathF.Min(_shown[i], caps[i]);
            if (_from.Length == caps.Length) _from[i] = MathF.Min(_from[i], caps[i]);
        }
    }

    public void Reset()
    {
        _shown = Array.Empty<float>();
        _wanted = Array.Empty<float>();
        _from = Array.Empty<float>();
        _narrowAt = double.NaN;
        Waiting = false;
    }

    /// <summary>
    /// A change in column count adopts the wanted widths outright, with no waiting or easing.
    /// </summary>
    public float[] Update(float[] wanted, double now)
    {
        if (_shown.Length != wanted.Length)
        {
            _shown = wanted.ToArray();
            _wanted = wanted.ToArray();
            _narrowAt = double.NaN;
            Waiting = false;
            return _shown;
        }
        // Any change to the wanted widths restarts the settle clock and cancels a running
        // narrowing.
        if (!wanted.SequenceEqual(_wanted))
        {
            _wanted = wanted.ToArray();
            _changedAt = now;
            _narrowAt = double.NaN;
        }

        // Growing is immediate.
        for (var i = 0; i < wanted.Length; i++)
            if (wanted[i] > _shown[i]) _shown[i] = wanted[i];

        // Differences of 0.01 or less count as equal, so float noise never starts a narrowing.
        if (!wanted.Where((w, i) => w < _shown[i] - 0.01f).Any())
        {
            Waiting = false;
            _narrowAt = double.NaN;
            return _shown;
        }

        if (!Narrowing)
        {
            if (now - _changedAt < SettleSeconds)
            {
                Waiting = true;
                return _shown;
            }
            Waiting = false;
            _narrowAt = now;
            _from = _shown.ToArray();
        }

        // Cubic ease-out over NarrowSeconds, e.g. t = 0.5 gives 1 - 0.125 = 0.875 of the way down.
        var t = (float)Math.Clamp((now - _narrowAt) / NarrowSeconds, 0, 1);
        var eased = 1 - MathF.Pow(1 - t, 3);
        for (var i = 0; i < wanted.Length; i++)
            if (wanted[i] < _from[i]) _shown[i] = _from[i] + (wanted[i] - _from[i]) * eased;

        // Once the ease completes, narrowing stops and the shown widths equal the wanted ones.
        if (t >= 1) _narrowAt = double.NaN;
        return _shown;
    }
}
