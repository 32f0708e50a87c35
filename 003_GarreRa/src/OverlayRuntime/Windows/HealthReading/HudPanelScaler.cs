using GarreRa.HostRuntime.HealthReading;

namespace GarreRa.OverlayRuntime.Windows.HealthReading;

/// <summary>
/// Scales the captured HUD panel region (BGRA, packed rows) to the reader's fixed
/// <see cref="HudPanelFrame"/> (900×490 BGR) by bilinear sampling; alpha is dropped.
/// </summary>
internal static class HudPanelScaler
{
    public static void FromBgra(byte[] region, int width, int height, HudPanelFrame frame)
    {
        // This is checked up front so that every index below stays inside the region.
        if (width <= 0 || height <= 0 || region.Length < width * height * 4)
            throw new ArgumentException("The region does not hold width × height BGRA pixels.", nameof(region));
        // Source pixels per target pixel, e.g. a region 1800 wide gives sx = 2.
        double sx = (double)width / HudPanelFrame.W, sy = (double)height / HudPanelFrame.H;
        for (int y = 0; y < HudPanelFrame.H; y++)
        {
            // Target and source pixel centres are aligned. With sy = 2, row 0 samples fy = 0.5, an
            // even blend of rows 0 and 1. The clamp pins edge rows to the first and last source
            // rows.
            double fy = Math.Clamp((y + 0.5) * sy - 0.5, 0, height - 1);
            // At the last source row y1 equals y0, and wy is then 0.
            int y0 = (int)fy, y1 = Math.Min(y0 + 1, height - 1);
            double wy = fy - y0;
            for (int x = 0; x < HudPanelFrame.W; x++)
            {
                double fx = Math.Clamp((x + 0.5) * sx - 0.5, 0, width - 1);
                int x0 = (int)fx, x1 = Math.Min(x0 + 1, width - 1);
                double wx = fx - x0;
                // The target holds packed BGR rows, 3 bytes per pixel.
                int target = (y * HudPanelFrame.W + x) * 3;
                // Only channels 0 to 2 (B, G, R) are read; the alpha byte at offset 3 is skipped.
                for (int c = 0; c < 3; c++)
                {
                    double top = region[(y0 * width + x0) * 4 + c] * (1 - wx) + region[(y0 * width + x1) * 4 + c] * wx;
                    double bottom = region[(y1 * width + x0) * 4 + c] * (1 - wx) + region[(y1 * width + x1) * 4 + c] * wx;
                    frame.Bgr[target + c] = (byte)Math.Round(top * (1 - wy) + bottom * wy);
                }
            }
        }
    }
}
