/*
 * Turns one decoded panel frame into a health sample and passes it through the shared
 * SelfHealthFilter before returning it. Process treats a near-black frame as black; otherwise it
 * asks the locator for the icon. On a good lock it measures the ring arc, drops the ring when its
 * surroundings are bright, reads the digits, and may reject or confirm a fallback position. When
 * the lock fails it can still read digits at the locator's home position, but only soon after a
 * normal lock and only if the reading stays near the filter's shown value. Every path ends in
 * Filter.Step, which fills in the displayed value.
 */
namespace GarreRa.HostRuntime.HealthReading;

/// 健康图标识读器：定位图标、测圆环、读数字、判断背景亮度，
/// 再把结果交给滤波器。
/// 调用方按 Display 显示图标状态。
internal sealed class HudHealthRecognizer
{
    public readonly HudHealthModel A;
    private readonly HudIconLocator loc;
    private readonly HudDigitReader dr;
    public readonly SelfHealthFilter Filter = new();
    /// <summary>
    /// Fallback positions within this many pixels of the confirmed position are accepted even when
    /// the ring can't be read; see AcceptOffHome.
    /// </summary>
    public const double ConfirmedNearPx = 8.0;

    public HudIconLocator Loc => loc;
    /// <summary>
    /// In-place reads: an on/off switch, the seconds allowed since the last normal lock, and the
    /// largest difference in points from the shown value.
    /// </summary>
    public bool UseInPlace = true;
    public double InPlaceWindow = 8.0;
    public int InPlaceNear = 10;
    // 上一次正常定位到图标的时间。InPlaceWindow 内才允许原位置直读
    private double lastLockT = -1e9;

    // 环外背景亮度超过这个值时，圆环判为看不清
    public double BrightBackground = 150.0;

    /// <summary>
    /// The locator and digit reader are both built on the same model, and Reset clears them
    /// together.
    /// </summary>
    public HudHealthRecognizer(HudHealthModel model)
    {
        A = model;
        loc = new HudIconLocator(A);
        dr = new HudDigitReader(A, new HudDigitCnn(A));
    }

    // 新的一场开始时调用，清掉滤波器、定位和数字缩放的状态
    public void Reset()
    {
        Filter.Reset();
        loc.Reset();
        dr.ResetScale();
        lastLockT = -1e9;
    }

    /// <summary>
    /// Clears only the filter's estimate and the in-place window; unlike Reset, the locator
    /// position and digit scale survive.
    /// </summary>
    public void ResetEstimate()
    {
        Filter.Reset();
        lastLockT = -1e9;
    }

    // 兜底位置的采信条件：圆环读得清，或离已确认的位置不超过 ConfirmedNearPx
    internal static bool AcceptOffHome(double? distance, bool ringReadable)
        => ringReadable || distance is { } d && d <= ConfirmedNearPx;

    /// <summary>
    /// Euclidean distance from (cx, cy) to the locator's confirmed position, or null when nothing
    /// is confirmed, in which case AcceptOffHome decides on ring readability alone.
    /// </summary>
    private double? DistanceToConfirmed(double cx, double cy)
        => loc.Confirmed is not var (hx, hy) ? null
            : Math.Sqrt((cx - hx) * (cx - hx) + (cy - hy) * (cy - hy));

    /// 原位置直读是否值得做。
    internal static bool InPlaceEligible(int? shown, double sinceLock, double window)
        => shown is < 99 && sinceLock <= window;

    /// 原位置直读成立：数字认清了，读数也和上一个显示值差得够近。
    internal static bool InPlaceAccept(int? shown, int? reading, int near)
        => shown is { } s && reading is { } r && Math.Abs(r - s) <= near;

    /// 环外背景亮度的中位数超过 limit 时，把圆环标成看不清。
    public static void ApplyBrightBackground(HudHealthSample r, HudPanelFrame f,
        double cx, double cy, double ringR, double limit)
    {
        // A ring over a bright backdrop is marked unreadable and its estimate cleared, so the
        // filter gets no ring evidence and AcceptOffHome sees the ring as unreadable.
        if (OutsideBrightness(f, cx, cy, ringR) <= limit) return;
        r.RingUnreliable = true;
        r.ArcDeg = -1;
        r.RingEst = null;
    }

    /// <summary>
    /// Samples 6 radii (r+5 to r+10) at 40 angles each, at most 240 points, skipping points outside
    /// the frame, and returns the upper-middle sorted value; when every point falls outside it
    /// returns 0, which never exceeds a non-negative limit.
    /// </summary>
    private static double OutsideBrightness(HudPanelFrame f, double cx, double cy, double r)
    {
        var vals = new List<int>(240);
        // 环外 5～10 px 的带，避开环本身
        for (var rr = (int)r + 5; rr <= (int)r + 10; rr++)
            for (var k = 0; k < 40; k++)
            {
                var ang = k * Math.PI * 2 / 40;
                int x = (int)Math.Round(cx + rr * Math.Cos(ang));
                int y = (int)Math.Round(cy + rr * Math.Sin(ang));
                if (x < 0 || y < 0 || x >= HudPanelFrame.W || y >= HudPanelFrame.H) continue;
                // Three bytes per pixel, row-major in a buffer W pixels wide.
                int o = (y * HudPanelFrame.W + x) * 3;
                vals.Add((int)HudImageOps.V(f.Bgr[o], f.Bgr[o + 1], f.Bgr[o + 2]));
            }
        if (vals.Count == 0) return 0;
        vals.Sort();
        return vals[vals.Count / 2];
    }

    public HudDigitReader Digits => dr;

    /// 处理一帧：定位、圆环、数字，然后交给滤波器
    public HudHealthSample Process(HudPanelFrame f, double t, double hz)
    {
        var r = new HudHealthSample { T = t };
        // One stopwatch times every stage; each Ms field is a difference of its elapsed time.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // 整黑帧直接当成黑屏交给滤波器
        if (HudImageOps.MeanBgr(f) < 10.0)
        {
            r.State = "black";
        }
        else
        {
            // A score below A.Thr means no lock; ri indexes A.Plus to scale the ring radius below.
            var (score, cx, cy, ri, full) = loc.Find(f, t);
            r.Score = score;
            r.Cx = cx; r.Cy = cy; r.FullSearch = full;
            r.MsLocate = sw.Elapsed.TotalMilliseconds;
            if (score < A.Thr)
            {
                r.State = "not_found";
                // 定位失败时在上次的位置直接读数字
                var (homeX, homeY, homeScale) = loc.Home;
                // Runs only when the home x is non-negative and InPlaceEligible holds. After
                // Reset, lastLockT is -1e9, so no in-place read happens before the first normal
                // lock.
                if (UseInPlace && homeX >= 0 && InPlaceEligible(Filter.Shown, t - lastLockT, InPlaceWindow))
                {
                    var (rs0, pr0) = dr.Read(f, homeX, homeY);
                    // Digits only count when the reader's score is at least 0.6; otherwise raw0
                    // stays null and InPlaceAccept fails.
                    var raw0 = rs0 >= 0.6f ? HudDigitReader.RawValue(pr0) : null;
                    if (InPlaceAccept(Filter.Shown, raw0, InPlaceNear))
                    {
                        r.InPlace = true;
                        // A score of 0.6 meets the filter's default Strong threshold, so the
                        // filter can use this sample. lastLockT is not updated for in-place reads,
                        // so they can't extend their own window.
                        r.Cx = homeX; r.Cy = homeY; r.Score = 0.6f;
                        var roff = A.R0 * A.Plus[homeScale].Scale;
                        r.ArcDeg = HudRing.ArcDegrees(f, homeX, homeY, roff);
                        ApplyBrightBackground(r, f, homeX, homeY, roff, BrightBackground);
                        r.State = r.ArcDeg < 0 ? "no_ring" : "ok";
                        // Ring percent: a full 360° gives 100, otherwise degrees/3.6 minus 3,
                        // floored at 0; e.g. 180° gives 47 and 10° gives 0.
                        if (r.ArcDeg >= 0)
                            r.RingEst = r.ArcDeg >= 360 ? 100 : Math.Max(0, r.ArcDeg / 3.6 - 3);
                        r.PctScore = rs0; r.Probs = pr0; r.CnnRaw = raw0;
                    }
                }
            }
            else
            {
                var msLoc = sw.Elapsed.TotalMilliseconds;
                var rOff = A.R0 * A.Plus[ri].Scale;
                r.ArcDeg = HudRing.ArcDegrees(f, cx, cy, rOff);
                ApplyBrightBackground(r, f, cx, cy, rOff, BrightBackground);
                r.State = r.ArcDeg < 0 ? "no_ring" : "ok";
                if (r.ArcDeg >= 0)
                    r.RingEst = r.ArcDeg >= 360 ? 100 : Math.Max(0, r.ArcDeg / 3.6 - 3);
                r.MsRing = sw.Elapsed.TotalMilliseconds - msLoc;
                var (dig, pr) = dr.Read(f, cx, cy);
                r.PctScore = dig;
                r.Probs = pr;
                // RawValue is taken only for confident reads; a null CnnRaw is treated as unclear
                // digits by the checks below.
                if (dig >= 0.6f) r.CnnRaw = HudDigitReader.RawValue(pr);
                // 兜底位置找到的帧要数字认得清才采信，否则放弃这个位置
                if (loc.LastAlt && (dig < 0.6f || r.CnnRaw == null))
                {
                    // The sample is cleared to not_found with empty Probs, so the filter treats it
                    // as unusable.
                    loc.RejectAlt();
                    r.State = "not_found";
                    r.RingEst = null;
                    r.ArcDeg = -1;
                    r.Probs = new float[3][];
                    r.PctScore = dig;
                }
                // 按颜色找到的位置同样处理
                else if (loc.LastFromColour && (dig < 0.6f || r.CnnRaw == null))
                {
                    loc.RejectColour();
                    r.State = "not_found";
                    r.RingEst = null;
                    r.ArcDeg = -1;
                    r.Probs = new float[3][];
                    r.PctScore = dig;
                }
                // 兜底位置圆环读不清且离已确认的位置太远时也放弃
                else if ((loc.LastAlt || loc.LastFromColour)
                    && !AcceptOffHome(DistanceToConfirmed(cx, cy), r.ArcDeg >= 0 && !r.RingUnreliable))
                {
                    if (loc.LastAlt) loc.RejectAlt();
                    else loc.RejectColour();
                    r.State = "not_found";
                    r.RingEst = null;
                    r.ArcDeg = -1;
                    r.Probs = new float[3][];
                    r.PctScore = dig;
                    r.CnnRaw = null;
                    r.OffHomeRejected = true;
                }
                // 兜底位置圆环读得清时，把它记为已确认的位置
                else if ((loc.LastAlt || loc.LastFromColour) && r.ArcDeg >= 0 && !r.RingUnreliable)
                    loc.Confirm(cx, cy);
                // MsDigits leaves out the locate and ring time and includes any rejection
                // handling.
                r.MsDigits = sw.Elapsed.TotalMilliseconds - msLoc - r.MsRing;
            }
        }
        // Only normal locks with a score of at least 0.6 in state ok or no_ring restart the
        // in-place window; black frames, failed locks and rejected fallbacks leave it unchanged.
        if (!r.InPlace && r.State is "ok" or "no_ring" && r.Score >= 0.6f)
            lastLockT = t;
        var msPre = sw.Elapsed.TotalMilliseconds;
        // Runs on every path, including black and not_found samples, and sets Display, Note and P
        // on r.
        Filter.Step(r, hz);
        r.MsHmm = sw.Elapsed.TotalMilliseconds - msPre;
        r.MsTotal = sw.Elapsed.TotalMilliseconds;
        return r;
    }
}
