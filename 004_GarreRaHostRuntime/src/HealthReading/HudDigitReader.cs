using System;
using System.Globalization;
using System.Linq;

namespace GarreRa.HostRuntime.HealthReading;

// Spatial reader for the HUD percentage value. A band around the value is
// resampled at one of several scales and matched against the percent
// templates. The 11x25 digit cells left of the match are then classified by
// the CNN. Scales run from 0.86 to 1.02 in steps of 0.02. Adjacent digit
// cells are 11 px apart.
internal sealed class HudDigitReader
{
    public static readonly double[] Scales =
        { 0.86, 0.88, 0.90, 0.92, 0.94, 0.96, 0.98, 1.00, 1.02 };

    private const int BW = 92, BH = 36;  // band window size

    private readonly HudHealthModel model;
    private readonly HudDigitCnn cnn;

    public HudDigitReader(HudHealthModel model, HudDigitCnn cnn) { this.model = model; this.cnn = cnn; }

    // Temporal scale tracking: the per-scale match confidences are averaged
    // over frames, and the pick moves to the centre of their plateau.
    public double LastScale { get; private set; } = 1;   // last frame's pick
    private readonly double[] pctAvg = new double[Scales.Length];
    private int avgCount = 0;
    private long frameNo = 0;      // scale-refresh cadence
    public int Spread = 0;          // multi-crop: blend digit probs over ±N scale-neighbours
    public bool MultiScale = true; // off = one fixed band at scale 1.0
    private int lastPx = -1, lastPy = -1;

    // Digit crops of the last sliced band, rightmost cell first.
    public readonly float[][] LastPatches = new float[3][];

    /// <summary>
    /// This clears the averaged profile and restarts the 30-frame full search at scale 1.0.
    /// </summary>
    public void ResetScale()
    {
        Array.Clear(pctAvg);
        avgCount = 0;
        frameNo = 0;
        LastScale = 1;
    }

    // Returns the match confidence at the chosen scale and the digit
    // probabilities. When Spread > 0, these are averaged over the confident
    // scale neighbours that show the same digit count.
    public (float Sum, float[][] Preds) Read(HudPanelFrame f, double cx, double cy)
    {
        if (!MultiScale)
        {
            var single = Band(f, cx, cy, 1.0, null);
            return single is null ? (-1f, new float[3][]) : Slice(single.Value);
        }
        var first = new (float[] Full, float Conf, int Px, int Py)?[Scales.Length];
        var conf = -2f;
        int cur0 = System.Array.IndexOf(Scales, LastScale);
        if (cur0 < 0) cur0 = System.Array.IndexOf(Scales, 1.0);
        // Every scale is searched on the first 30 frames and then on every 8th frame. Other frames
        // only search the current scale and its Spread neighbours.
        bool refresh = frameNo < 30 || frameNo % 8 == 0;
        frameNo++;
        first[cur0] = Band(f, cx, cy, Scales[cur0], null);
        for (int k = 0; k < Scales.Length; k++)
            if (k != cur0 && (refresh || Math.Abs(k - cur0) <= Spread))
                first[k] = Band(f, cx, cy, Scales[k], Hint(k));
        foreach (var b in first)
            if (b is not null && b.Value.Conf > conf) conf = b.Value.Conf;
        // Only frames whose best match reaches 0.8 feed the profile. A scale with no band counts
        // as confidence 0.
        if (refresh && conf >= 0.8f)
        {
            // The first 30 confident refreshes give a plain running mean, with weights 1, 1/2, 1/3
            // and so on. After that each refresh moves the average 1% toward the new frame.
            double al = avgCount < 30 ? 1.0 / (avgCount + 1) : 0.01;
            avgCount++;
            for (int k = 0; k < Scales.Length; k++)
                pctAvg[k] += al * ((first[k]?.Conf ?? 0) - pctAvg[k]);
        }
        int cur0b = System.Array.IndexOf(Scales, LastScale);
        if (cur0b < 0) cur0b = System.Array.IndexOf(Scales, 1.0);
        if (refresh && avgCount >= 5)
        {
            // The pick moves to the centre of the plateau around the averaged
            // peak when it lies outside it or at least two steps from its centre.
            int pk = 0, s, e;
            for (int k = 1; k < Scales.Length; k++)
                if (pctAvg[k] > pctAvg[pk]) pk = k;   // profile peak
            var tc = pk;
            s = tc; e = tc;
            while (s > 0 && pctAvg[s - 1] >= pctAvg[tc] - 0.006) s--;
            while (e < Scales.Length - 1 && pctAvg[e + 1] >= pctAvg[tc] - 0.006) e++;
            var bestK = (s + e) / 2;   // centre of the plateau
            // This is hysteresis. A pick already inside the plateau and within one step of its
            // centre stays put, so the scale does not flicker between near-equal neighbours.
            if (cur0b < s || cur0b > e)
                cur0b = bestK;
            else if (Math.Abs(cur0b - bestK) >= 2)
                cur0b = bestK;
        }
        LastScale = Scales[cur0b];
        // On frames without a refresh, a pick that just moved may have no band yet.
        first[cur0b] ??= Band(f, cx, cy, Scales[cur0b], Hint(cur0b));
        for (int k = Math.Max(0, cur0b - Spread); k <= Math.Min(Scales.Length - 1, cur0b + Spread); k++)
            first[k] ??= Band(f, cx, cy, Scales[k], Hint(k));
        if (first[cur0b] is null) return (-1f, new float[3][]);
        var single0 = Slice(first[cur0b].Value);   // Spread=0: the chosen scale alone
        if (Spread <= 0) return single0;
        var preds = new float[3][];
        int n = 0;
        for (int k = Math.Max(0, cur0b - Spread); k <= Math.Min(Scales.Length - 1, cur0b + Spread); k++)
        {
            // Neighbours with a match below 0.6 are left out of the blend.
            if (first[k] is null || first[k].Value.Conf < 0.6f) continue;
            // same digit count only
            var p = k == cur0b ? single0 : Slice(first[k].Value);
            bool same = true;
            // A neighbour that sliced a different number of cells would mix up digit positions, so
            // it is skipped.
            for (int d = 0; d < 3; d++) if ((p.Preds[d] is null) != (single0.Preds[d] is null)) same = false;
            if (!same) continue;
            for (int d = 0; d < 3; d++)
            {
                if (p.Preds[d] is null) continue;
                preds[d] ??= new float[11];
                for (int c = 0; c < 11; c++) preds[d][c] += p.Preds[d][c];
            }
            n++;
        }
        // With only the chosen scale counted, its own probabilities are returned unchanged.
        if (n <= 1) return single0;
        for (int d = 0; d < 3; d++)
        {
            if (preds[d] is null) continue;
            for (int c = 0; c < 11; c++) preds[d][c] /= n;
        }
        // The confidence is always the chosen scale's, even when the digits are blended.
        return (single0.Sum, preds);

        // Search hint for another scale: the current scale's confident match,
        // rescaled about (46, 18).
        (int, int)? Hint(int i)
        {
            var p = first[cur0];
            if (p is null || p.Value.Conf < 0.6f) return null;
            // (46, 18) is the window centre, BW/2 and BH/2. A match at x = 60 at scale 1.00 maps
            // to 46 + 14 × 0.90 / 1.00 = 58.6, which rounds to 59, at scale 0.90.
            return ((int)Math.Round(46 + (p.Value.Px - 46) * Scales[i] / Scales[cur0]), (int)Math.Round(18 + (p.Value.Py - 18) * Scales[i] / Scales[cur0]));
        }
    }

    // Resamples the BW x BH band around (cx, cy) at scale s and matches the
    // percent templates in it. A hint limits the coarse search to ±3 px.
    private (float[] Full, float Conf, int Px, int Py)? Band(HudPanelFrame f, double cx, double cy, double s, (int, int)? hint)
    {
        var c = (int)Math.Round(cx); var dc = (int)Math.Round(cy);
        var W = BW; var H = BH;
        // The band centre sits BH + H/2 = 54 px below cy, so with cy = 100 the window is centred
        // on row 154 of the panel.
        var rx = (double)c; var ry = (double)dc + BH + H / 2.0;
        // whole window must lie in the 900x490 panel with a 1 px resample margin
        var ox = rx - W / 2.0 / s; var oy = ry - H / 2.0 / s;
        // The source span is W/s by H/s, so at s = 0.86 the 92 x 36 window reads about 107 x 42
        // panel pixels. The extra pixel keeps the x0+1 and y0+1 reads of the bilinear step inside
        // the 900 x 490 buffer.
        if (ox < 0 || oy < 0 || ox + W / s + 1 >= 900 || oy + H / s + 1 >= 490) return null;
        double Vp(int xx, int yy) { var k = (yy * 900 + xx) * 3; return HudImageOps.V(f.Bgr[k], f.Bgr[k + 1], f.Bgr[k + 2]); }
        var w = new float[W * H];
        for (int ty = 0; ty < H; ty++)
        for (int tx = 0; tx < W; tx++)
        {
            // bilinear resample at scale s
            var sx = ox + (tx + 0.5) / s - 0.5; var sy = oy + (ty + 0.5) / s - 0.5;
            int x0 = (int)Math.Floor(sx), y0 = (int)Math.Floor(sy);
            double fx = sx - x0, fy = sy - y0;
            w[ty * W + tx] = (float)((1 - fy) * ((1 - fx) * Vp(x0, y0) + fx * Vp(x0 + 1, y0)) + fy * ((1 - fx) * Vp(x0, y0 + 1) + fx * Vp(x0 + 1, y0 + 1)));
        }
        var conf = -2f; int bx = 0, by = 0;
        // coarse scan over a subset of the templates
        for (int l = 0; l < model.Pct.Count; l += Math.Max(1, model.Pct.Count / 6))
        {
            var r = hint is { } hh
                ? HudImageOps.MatchBestDense(w, W, H, model.Pct[l], hh.Item1 - 3, hh.Item1 + 3, hh.Item2 - 3, hh.Item2 + 3)
                : HudImageOps.MatchBestDense(w, W, H, model.Pct[l], 0, int.MaxValue, 0, int.MaxValue);
            if (r.Item1 > conf) { conf = r.Item1; bx = r.Item2; by = r.Item3; }
        }
        var pbx = bx; var pby = by;   // coarse pick
        // fine scan: every template within ±1 px of the coarse pick
        foreach (var u in model.Pct)
        {
            // Only a strictly higher score replaces the coarse pick, so on a tie the coarse
            // position stays.
            var r = HudImageOps.MatchBestDense(w, W, H, u, pbx - 1, pbx + 1, pby - 1, pby + 1);
            if (r.Item1 > conf) { conf = r.Item1; bx = r.Item2; by = r.Item3; }
        }
        return (w, conf, bx, by);
    }

    // One band -> its three digit probability vectors, rightmost cell first.
    // Cells lie 11 px apart left of the match; cells outside the window are left null.
    private (float Sum, float[][] Preds) Slice((float[] Full, float Conf, int Px, int Py) band)
    {
        var (w, conf, bx, by) = band;
        var W = BW; var H = BH;
        // After a blended read this holds the patches of whichever band was sliced last, which may
        // be a neighbour scale.
        Array.Clear(LastPatches);
        var preds = new float[3][];
        for (int k = 1; k <= 3; k++)   // k: Nth digit cell left of the match
        {
            int bd = bx - 11 * k;
            // A 25-row cell fits only when by ≤ 11, because H is 36.
            if (bd < 0 || by + 25 > H) continue;   // cell partly outside the window
            var patch = new float[275];
            for (int row = 0; row < 25; row++)
                for (int col = 0; col < 11; col++)
                    patch[row * 11 + col] = w[(by + row) * W + bd + col];
            preds[k - 1] = cnn.Predict(patch);
            LastPatches[k - 1] = patch;
        }
        return (conf, preds);
    }

    // Digit probabilities -> the value. The most likely class is taken per
    // digit, leftmost first. Class 10 is a blank cell. Values above 100 are
    // rejected.
    public static int? RawValue(float[]?[] probs)
    {
        string s = "";
        // Index 2 is the leftmost cell, so the string is built left to right.
        for (int k = 2; k >= 0; k--)
        {
            var p = probs[k];
            if (p is null) continue;
            int z = Array.IndexOf(p, p.Max());
            // A blank cell adds nothing, so blank-5-0 reads as "50".
            if (z != 10) s += z.ToString(CultureInfo.InvariantCulture);
        }
        // When all cells are blank or null, the string is empty and the result is null.
        return s.Length > 0 && int.TryParse(s, out var v) && v <= 100 ? v : (int?)null;
    }
}
