/*
 * Holds a roster's pinned and excluded entries plus optional display settings, where null or zero
 * means unset. Serialization omits unset values, the Effective properties fill in defaults, and
 * ValidDisplay checks the raw values.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Overlay;

public sealed record InformationOverlayRosterPreferences(
    string[] Pinned,
    string[] Excluded,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] string? Overflow = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int RowLimit = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int RotationIntervalSeconds = 0)
{
    public const int DefaultRotationIntervalSeconds = 10;

    public const int MaximumRowLimit = 20;

    public static InformationOverlayRosterPreferences Empty { get; }
        = new([], [], null, 0, 0);

    /// <summary>
    /// Null overflow reads as "summary". ValidDisplay accepts only null, "rotate" or "truncate", so
    /// summary is chosen by leaving Overflow null.
    /// </summary>
    public string EffectiveOverflow => Overflow ?? "summary";

    public int EffectiveRotationIntervalSeconds
        => RotationIntervalSeconds != 0 ? RotationIntervalSeconds : DefaultRotationIntervalSeconds;

    /// <summary>
    /// An interval of zero means unset. Otherwise it must be 5 to 60 seconds: 3 fails and 5 passes.
    /// </summary>
    internal static bool ValidDisplay(string? overflow, int rowLimit, int rotationIntervalSeconds)
        => (overflow is null or "rotate" or "truncate")
           && rowLimit >= 0
           && rowLimit <= MaximumRowLimit
           && (rotationIntervalSeconds == 0 || (rotationIntervalSeconds >= 5 && rotationIntervalSeconds <= 60));
}
