namespace GarreRa.Core.Overlay;

/// <summary>OS-free screen facts the visor-size policy needs, for the monitor the cursor sits on.
/// <see cref="PixelHeight"/> is in physical pixels; <see cref="Scale"/> comes from DPI;
/// <see cref="PhysicalHeightMm"/> is the panel height when it is known, else null.</summary>
public readonly record struct OverlayScreenFacts(int PixelHeight, double Scale, double? PhysicalHeightMm);

/// <summary>The visor size policy.
/// With a plausible physical height (<see cref="MinPlausibleMm"/>..<see cref="MaxPlausibleMm"/>), panels below
/// <see cref="LargeBelowMm"/> get the large visor and all others the medium one.
/// Otherwise a scaled screen (≥125% up to 1200 px high, or ≥150% up to 1600 px high) gets the medium visor, any other the large one.</summary>
public static class OverlayVisorAutoSize
{
    public const double LargeBelowMm = 260.0;
    public const double MinPlausibleMm = 100.0, MaxPlausibleMm = 1500.0;

    public static OverlayVisorSize Pick(OverlayScreenFacts screen)
    {
        // A non-finite or implausible panel height is ignored, and the pixel/scale profile decides
        // instead. Example: 240 mm is Large, 300 mm is Medium, 50 mm falls through.
        if (screen.PhysicalHeightMm is { } h && double.IsFinite(h)
            && h >= MinPlausibleMm && h <= MaxPlausibleMm)
            return h < LargeBelowMm ? OverlayVisorSize.Large : OverlayVisorSize.Medium;
        // Scale thresholds sit just under 1.25 and 1.5 so a DPI-derived scale like 1.2499999 still
        // counts. Example: 1080 px at 1.25 gives Medium; 1440 px at 1.25 gives Large, but at 1.5
        // gives Medium.
        bool profile = screen.PixelHeight > 0 && double.IsFinite(screen.Scale)
            && ((screen.Scale >= 1.249999 && screen.PixelHeight <= 1200)
                || (screen.Scale >= 1.499999 && screen.PixelHeight <= 1600));
        // A zero or negative pixel height, or a NaN scale, always ends here as Large.
        return profile ? OverlayVisorSize.Medium : OverlayVisorSize.Large;
    }
}
