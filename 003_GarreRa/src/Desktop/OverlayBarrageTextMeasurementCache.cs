/*
 * Caches text widths keyed by text, font size and format role, and calls the measure delegate only
 * on a miss.
 */
namespace GarreRa.Desktop;

internal sealed class OverlayBarrageTextMeasurementCache
{
    private const int MaximumEntries = 512;
    private readonly Dictionary<MeasurementKey, float> _measurements = new();

    public float GetOrAdd(string? text, float fontSize, int formatRole, Func<float> measure)
    {
        // Null text is keyed as an empty string, so null and empty text share one cached width.
        var key = new MeasurementKey(text ?? string.Empty, fontSize, formatRole);
        if (_measurements.TryGetValue(key, out var width))
        {
            return width;
        }

        // A full cache is emptied rather than trimmed, so the 513th distinct key leaves just one
        // entry.
        if (_measurements.Count >= MaximumEntries)
        {
            _measurements.Clear();
        }

        width = measure();
        _measurements[key] = width;
        return width;
    }

    public void Clear()
    {
        _measurements.Clear();
    }

    private readonly record struct MeasurementKey(string Text, float FontSize, int FormatRole);
}
