namespace GarreRa.HostRuntime.HealthReading;

/// <summary>
/// The health ring around the icon: it fills clockwise from twelve o'clock as health rises.
/// </summary>
internal static class HudRing
{
    /// <summary>Brightness from which a ring pixel counts as lit.</summary>
    public const double Lit = 120;

    /// <summary>Brightness from which the unlit part of the ring's track still shows.</summary>
    public const double Track = 40;

    /// <summary>
    /// The lit arc in degrees (0–360) of the ring of radius <paramref name="r"/> (±2 px) around
    /// (cx, cy), counted clockwise from the top and bridging gaps of up to 3 degrees; -1 when fewer
    /// than 90 degrees of ring show at all, lit or not.
    /// </summary>
    public static int ArcDegrees(HudPanelFrame f, double cx, double cy, double r)
    {
        var lit = new bool[360];
        int shown = 0;
        for (int deg = 0; deg < 360; deg++)
        {
            double a = deg * Math.PI / 180, brightest = 0;
            for (double rr = r - 2; rr <= r + 2; rr += 1)
            {
                int x = (int)Math.Round(cx + rr * Math.Sin(a)), y = (int)Math.Round(cy - rr * Math.Cos(a));
                if (x < 0 || y < 0 || x >= HudPanelFrame.W || y >= HudPanelFrame.H) continue;
                int o = (y * HudPanelFrame.W + x) * 3;
                brightest = Math.Max(brightest, HudImageOps.V(f.Bgr[o], f.Bgr[o + 1], f.Bgr[o + 2]));
            }
            lit[deg] = brightest >= Lit;
            if (brightest >= Track) shown++;
        }
        if (shown < 90) return -1;
        int arc = 0, gap = 0;
        for (int deg = 0; deg < 360; deg++)
        {
            if (lit[deg]) { arc = deg + 1; gap = 0; }
            else if (++gap > 3) break;
        }
        return arc;
    }
}
