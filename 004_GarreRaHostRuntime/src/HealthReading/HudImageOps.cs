namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// Pixel helpers of the health reading over a <see cref="HudPanelFrame"/>: brightness, the edge
/// map the icon templates are matched on, and template matching by zero-mean normalised
/// cross-correlation (scores from -1 to 1; a flat window scores 0).
/// </summary>
internal static class HudImageOps
{
    /// <summary>The HSV value (brightest channel), 0–255.</summary>
    public static double V(byte b, byte g, byte r) => Math.Max(b, Math.Max(g, r));

    /// <summary>The mean of every channel of every pixel, 0–255.</summary>
    public static double MeanBgr(HudPanelFrame f)
    {
        long sum = 0;
        foreach (var value in f.Bgr) sum += value;
        return (double)sum / f.Bgr.Length;
    }

    /// <summary>
    /// The edge strength (sum of the absolute horizontal and vertical brightness differences) of the
    /// w×h region at (x, y), row-major; the region is clipped to the panel.
    /// </summary>
    public static float[] EdgeRegion(HudPanelFrame f, int x, int y, int w, int h)
    {
        var edges = new float[w * h];
        double At(int px, int py)
        {
            px = Math.Clamp(px, 0, HudPanelFrame.W - 1);
            py = Math.Clamp(py, 0, HudPanelFrame.H - 1);
            int o = (py * HudPanelFrame.W + px) * 3;
            return V(f.Bgr[o], f.Bgr[o + 1], f.Bgr[o + 2]);
        }
        for (int ry = 0; ry < h; ry++)
            for (int rx = 0; rx < w; rx++)
            {
                int px = x + rx, py = y + ry;
                edges[ry * w + rx] = (float)(Math.Abs(At(px + 1, py) - At(px - 1, py)) + Math.Abs(At(px, py + 1) - At(px, py - 1)));
            }
        return edges;
    }

    /// <summary>
    /// The best match of <paramref name="t"/> with its top-left corner in [x0, x1]×[y0, y1]
    /// (clipped to the image), every <paramref name="step"/> pixels: score and corner.
    /// </summary>
    public static (float S, int X, int Y) MatchBest(float[] img, int w, int h, HudTemplate t, int x0, int x1, int y0, int y1, int step)
    {
        (float S, int X, int Y) best = (-2f, Math.Max(0, x0), Math.Max(0, y0));
        x0 = Math.Max(0, x0); y0 = Math.Max(0, y0);
        x1 = Math.Min(x1, w - t.W); y1 = Math.Min(y1, h - t.H);
        for (int y = y0; y <= y1; y += Math.Max(1, step))
            for (int x = x0; x <= x1; x += Math.Max(1, step))
            {
                var s = Score(img, w, t, x, y);
                if (s > best.S) best = (s, x, y);
            }
        return best;
    }

    /// <summary>As <see cref="MatchBest"/>, at every position.</summary>
    public static (float, int, int) MatchBestDense(float[] img, int w, int h, HudTemplate t, int x0, int x1, int y0, int y1)
        => MatchBest(img, w, h, t, x0, x1, y0, y1, 1);

    /// <summary>
    /// The centres of the <paramref name="k"/> best matches over the whole image, scanned every
    /// <paramref name="step"/> pixels, each at least <paramref name="separation"/> pixels from a
    /// better one.
    /// </summary>
    public static List<(int X, int Y)> MatchTopK(float[] img, int w, int h, HudTemplate t, int k, int step, int separation)
    {
        var scored = new List<(float S, int X, int Y)>();
        for (int y = 0; y + t.H <= h; y += Math.Max(1, step))
            for (int x = 0; x + t.W <= w; x += Math.Max(1, step))
                scored.Add((Score(img, w, t, x, y), x, y));
        var peaks = new List<(int X, int Y)>();
        foreach (var (_, x, y) in scored.OrderByDescending(static s => s.S))
        {
            if (peaks.Count == k) break;
            int cx = x + t.W / 2, cy = y + t.H / 2;
            if (peaks.All(p => Math.Abs(p.X - cx) >= separation || Math.Abs(p.Y - cy) >= separation)) peaks.Add((cx, cy));
        }
        return peaks;
    }

    private static float Score(float[] img, int w, HudTemplate t, int x, int y)
    {
        int n = t.W * t.H;
        double sumI = 0, sumT = 0;
        for (int ty = 0; ty < t.H; ty++)
            for (int tx = 0; tx < t.W; tx++)
            {
                sumI += img[(y + ty) * w + x + tx];
                sumT += t.Data[ty * t.W + tx];
            }
        double meanI = sumI / n, meanT = sumT / n, cross = 0, varI = 0, varT = 0;
        for (int ty = 0; ty < t.H; ty++)
            for (int tx = 0; tx < t.W; tx++)
            {
                double di = img[(y + ty) * w + x + tx] - meanI, dt = t.Data[ty * t.W + tx] - meanT;
                cross += di * dt; varI += di * di; varT += dt * dt;
            }
        return varI <= 1e-9 || varT <= 1e-9 ? 0f : (float)(cross / Math.Sqrt(varI * varT));
    }
}
