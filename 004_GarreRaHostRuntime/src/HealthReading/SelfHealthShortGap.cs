namespace GarreRa.HostRuntime.HealthReading;

internal sealed class SelfHealthShortGap
{
    public const double KeepSeconds = 0.6;

    private double _at = double.NegativeInfinity;
    private int? _value;

    public void Clear() => _value = null;

    // A source tick can arrive slightly after its deadline. Keeping the proven
    // display gives the next actual tick something to compare against; capture
    // loss clears this anyway.
    public (int? Shown, bool KeptAfterGap) Next(
        int? shown, SelfHealthHoldOutcome outcome, bool injured, double now, bool drop = false)
    {
        // A real value always replaces the memory and resets its time.
        if (shown is { } value)
        {
            _value = value;
            _at = now;
            return (value, false);
        }

        // A confirmed drop must not be masked by an older higher value.
        if (drop)
        {
            _value = null;
            return (null, false);
        }

        var age = now - _at;
        // A prior value is reused for at most 0.6 s and only after a full or raised outcome; when
        // injured, a prior of 99 or more is not repeated.
        if (_value is { } prior
            && outcome is SelfHealthHoldOutcome.AlreadyFull or SelfHealthHoldOutcome.Raised
            && age >= 0 && age <= KeepSeconds + 1e-9
            && (!injured || prior < 99))
        {
            return (prior, true);
        }

        _value = null;
        return (null, false);
    }
}
