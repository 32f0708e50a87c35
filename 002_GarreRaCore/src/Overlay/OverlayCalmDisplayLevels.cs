namespace GarreRa.Core.Overlay;

/// <summary>
/// Resolved, /overlay-preview-only Calm Display values. This is a safe subset of the
/// final wiring: callers still decide whether a relayer's direct freshness may pass.
/// </summary>
public readonly record struct OverlayCalmDisplayLevels(
    bool Enabled,
    double Idle,
    double Lit,
    TimeSpan Wait,
    OverlayCalmLightWhen LightWhen)
{
    public const double MinimumOpacity = 0.15d;
    public const double DefaultIdleCeiling = 0.35d;
    public const double DefaultLitFloor = 0.85d;
    public const int DefaultWaitSeconds = 10;

    // Fixed gesture list; no configuration is parsed, saved or installed here.
    public static IReadOnlyList<int> WaitChoices { get; } = [5, 10, 20, 30];

    /// <summary>
    /// Idle is capped at lit so the idle state never ends up brighter than the active one. For
    /// example, idle 0.9 and lit 0.5 give Idle 0.5 and Lit 0.5.
    /// </summary>
    public static OverlayCalmDisplayLevels Resolve(OverlayDisplaySettings settings)
    {
        // Defaults are the informative primary value (35 %) and the existing calm
        // main floor (85 %). Either one is clamped independently here.
        var idle = settings.CalmIdleOpacity > 0d
            ? Math.Clamp(settings.CalmIdleOpacity, MinimumOpacity, 1d)
            : Math.Max(MinimumOpacity, Math.Min(1d, DefaultIdleCeiling));
        // Zero or a negative setting means unset and takes the default. Other values are clamped
        // to 0.15–1, so 0.05 becomes 0.15 and 1.4 becomes 1.
        var lit = settings.CalmLitOpacity > 0d
            ? Math.Clamp(settings.CalmLitOpacity, MinimumOpacity, 1d)
            : Math.Min(1d, DefaultLitFloor);
        return new(
            settings.CalmDisplay == OverlayCalmDisplay.On,
            Math.Min(idle, lit),
            lit,
            TimeSpan.FromSeconds(NormalizeWaitSeconds(settings.CalmWaitSeconds)),
            settings.CalmLightWhen);
    }

    /// <summary>
    /// Any value outside the fixed choices, including 0 or negative values, falls back to 10
    /// seconds.
    /// </summary>
    public static int NormalizeWaitSeconds(int seconds)
        => WaitChoices.Contains(seconds) ? seconds : DefaultWaitSeconds;

    /// <summary>
    /// NaN, infinity, zero and negative values all map to 0, which Resolve reads as unset. Other
    /// values are clamped, so 0.05 becomes 0.15.
    /// </summary>
    public static double NormalizeOpacity(double value)
        => double.IsFinite(value) && value > 0
            ? Math.Clamp(value, MinimumOpacity, 1d)
            : 0d;

    /// <summary>
    /// Input that is empty, longer than 32 characters, or contains a comma or semicolon becomes the
    /// empty string.
    /// </summary>
    public static string NormalizePeekHotkey(string? value)
    {
        var text = (value ?? "").Trim();
        // A tiny tokenless display value. Do not register or parse this as a hotkey.
        return text is { Length: > 0 and <= 32 }
               && !text.Contains(',')
               && !text.Contains(';')
            ? text
            : "";
    }
}
