/*
 * Defines a repeating 4.8 s cycle in which each of two rails gets one eased 1.75 s light sweep,
 * plus a clock that walks that cycle from frame deltas.
 */
namespace GarreRa.DesignPreviews.VerdictNext;

internal readonly record struct SweepFrame(
    bool Active,
    double Progress,
    double Opacity);

internal static class LightingTimeline
{
    internal const double Period = 4.8;

    internal static double Smooth(double x)
    {
        x = Math.Clamp(x, 0, 1);
        return x * x * (3 - 2 * x);
    }

    internal static SweepFrame Sample(double seconds, int rail)
    {
        // The double modulo keeps phase in [0, 4.8) even for negative input: -1 gives 3.8.
        double phase = ((seconds % Period) + Period) % Period;
        double origin = rail == 0 ? .10 : 2.05;
        double p = (phase - origin) / 1.75;
        if (p <= 0 || p >= 1)
            return default;

        // Opacity eases in over the first 13% of a sweep and out over the last 20%.
        return new(
            true,
            p,
            Smooth(p / .13) * Smooth((1 - p) / .20));
    }
}

internal sealed class LightingClock
{
    internal double Seconds { get; private set; }

    internal void Advance(double delta, bool running)
    {
        if (!running || !double.IsFinite(delta))
            return;
        // A frame after pause is capped to 100 ms; no jump/catch-up.
        Seconds = (Seconds +
            Math.Clamp(delta, 0, .10)) % LightingTimeline.Period;
    }

    internal void Restart() => Seconds = 0;
}
