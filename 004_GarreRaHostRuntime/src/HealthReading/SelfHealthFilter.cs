/*
 * Tracks the icon's percentage as a posterior over 101 bins and decides, with debouncing, which
 * value to display. Each Step predicts through a transition matrix that is rebuilt when the frame
 * rate changes. For usable samples it then multiplies in a digit likelihood and a Gaussian ring
 * likelihood, each mixed with a uniform floor, and normalises. A stable ring that disagrees with
 * the peak can override it. A new value replaces the shown one only after a settle time set by the
 * change's size and direction, with separate candidate timers for rises and big drops. Long black
 * spells reset the posterior, and the display is held briefly after the last confirmation.
 */
namespace GarreRa.HostRuntime.HealthReading;

/// 健康图标的前向滤波器（HMM）。1% 一格，从 0 到 100 共 101 格，
/// 外加黑屏处理以及上涨、大跌的确认逻辑。
internal sealed class SelfHealthFilter
{
    // 101 格网格（对应 1% 一格）
    private const int N = 101;

    // 转移矩阵参数：按 15 Hz 一帧计的保留、漂移、突变概率。
    // 帧率变化时 EnsureT 按实际帧率重算一次。
    public double PStay15 = 0.985;
    public double PDrift15 = 0.010;
    public double PJump15 = 0.001;
    // 圆环似然的高斯宽度和权重
    public double RingSigma = 8.0;
    public double RingTrust = 0.40;
    // 数字似然的混合权重
    public double DigitTrust = 0.30;
    // 把一个读法显示出来需要的后验概率下限
    public double ShowP = 0.60;
    // 没读到时沿用上一个读法的 2 秒窗口
    public double Hold = 2.0;
    // 强读法的定位分数门限
    public double Strong = 0.60;
    // 上涨时的确认时间
    public double SettleUp = 0.25;
    // 普通变化、小变化、反转的确认时间
    public double Settle = 0.07;
    public double SettleSmall = 0.07;
    public double SettleRev = 0.07;
    public double RevWin = 3.0;
    // 数字对数似然的权重
    public double Gamma = 1.5;
    /// <summary>
    /// Big is the change in points that counts as big; RingAgree is how far the one-second ring
    /// median may be from the new value; DeepBelow and DeepDrop define a deep drop; DownKeep lowers
    /// Big while a drop candidate is open; BlackSameTarget is the largest target shift allowed
    /// across black; UpGap is the shortest expiry gap for candidates.
    /// </summary>
    public int Big = 15;
    public int RingAgree = 12;
    public int DeepBelow = 20;
    public int DeepDrop = 30;
    public int DownKeep = 3;
    public int BlackSameTarget = 6;
    public double UpGap = 0.3;
    // 大跌、深跌的确认时间
    public double SettleBigDown = 0.375;
    public double SettleDeepDown = 1.0;

    // 数字和圆环对不上时的处理参数
    public double ConflictPts = 6.0;
    public double AltNear = 5.0;
    public double AltMargin = 7.0;
    public double RingSpread = 8.0;
    public bool ConflictGuard = true;
    public string ConflictNote { get; private set; } = "";

    /// <summary>
    /// A negative start time means no black spell, rise candidate or drop candidate is open.
    /// </summary>
    private double blackSince = -1.0;
    private double upSince = -1.0, lastUpT = -1e9;
    private double downSince = -1.0, lastDownT = -1e9;
    // 大跌候选的目标值；隔着黑屏后目标差太多就放弃这个候选
    private int? downM = null;
    private bool downCrossedBlack = false;
    private double lastStepT = -1e9;
    // 下跌前、上涨前的显示值，用来识别反转
    private int? beforeDrop = null;
    private int? beforeUp = null;
    // 当前显示值，供识读器读取
    public int? Shown => shown;

    private double[,] T = new double[N, N];
    // 转移矩阵对应的帧率
    private double tHz = -1.0;

    private double[] post = Uniform();
    private int? shown = null;
    /// <summary>
    /// pend is the value waiting to replace shown and pendT is when it first appeared; lastDir and
    /// lastChangeT describe the last committed change, for reversal checks.
    /// </summary>
    private int? pend = null;
    private double pendT = 0.0;
    private double lastConfT = -1e9;
    private int lastDir = 0;
    private double lastChangeT = -1e9;
    /// <summary>
    /// Position of the last strong ok sample; weaker samples within 10 px of it still count as
    /// usable.
    /// </summary>
    private (double x, double y)? home = null;
    private readonly List<(double t, double v)> ringHist = new();
    private readonly List<(double t, double v)> ringLong = new();
    // 最近一次的数字对数似然
    private double[]? lastLL = null;
    private double lastLLT = -1e9;

    private static double[] Uniform() => Enumerable.Repeat(1.0 / N, N).ToArray();

    /// <summary>
    /// The matrix and tHz are kept. pendT, lastConfT, lastChangeT and lastLLT are not cleared, but
    /// resetting pend, shown, lastDir and lastLL makes them ignored until they are set again.
    /// </summary>
    public void Reset()
    {
        post = Uniform();
        shown = null; pend = null; lastDir = 0;
        home = null;
        ringHist.Clear();
        ringLong.Clear();
        lastLL = null;
        blackSince = -1.0; beforeDrop = null;
        upSince = -1.0; lastUpT = -1e9;
        downSince = -1.0; lastDownT = -1e9; beforeUp = null; lastStepT = -1e9;
        downM = null; downCrossedBlack = false;
    }

    // 这一步有一个没定下来的大跌候选
    internal bool BigDropPending => downSince >= 0.0;

    /// <summary>
    /// Sets BigDropAbandoned only when a candidate was open, but always clears the target and the
    /// black-crossing flag.
    /// </summary>
    private void AbandonDown(HudHealthSample r)
    {
        if (downSince >= 0.0)
        {
            downSince = -1.0;
            r.BigDropAbandoned = true;
        }
        downM = null;
        downCrossedBlack = false;
    }

    /// <summary>
    /// An even count averages the two middle values; every caller checks for at least three entries
    /// first.
    /// </summary>
    private static double Median(List<(double t, double v)> xs)
    {
        var a = xs.Select(z => z.v).OrderBy(x => x).ToArray();
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2.0;
    }

    /// <summary>
    /// Rebuilds only when hz differs from the cached rate. Each row spreads jump evenly over all
    /// bins, keeps stay on the diagonal, and splits drift 60/40 between neighbours one and two bins
    /// away, half on each side. Rows near 0 and 100 lose their out-of-range share, so every row is
    /// renormalised.
    /// </summary>
    private void EnsureT(double hz)
    {
        if (Math.Abs(hz - tHz) < 1e-6)
            return;
        tHz = hz;
        // Example at 30 Hz: scale 0.5, drift 0.005, jump 0.0005, stay 0.9945; at very low rates
        // the caps of 0.30 and 0.10 apply.
        var scale = 15.0 / hz;
        var drift = Math.Min(0.30, PDrift15 * scale);       // 每帧相邻格的漂移概率
        var jump = Math.Min(0.10, PJump15 * scale);         // 每帧任意格的突变概率
        var stay = 1.0 - drift - jump;                        // 留在原地的概率
        var offsets = new (int w, double p)[] { (1, 0.6), (2, 0.4) };
        for (var i = 0; i < N; i++)
        {
            var rows = 0.0;
            for (var j = 0; j < N; j++)
                T[i, j] = jump / N;
            T[i, i] += stay;
            foreach (var (w, p) in offsets)
                foreach (var j in new[] { i - w, i + w })
                    if (j is >= 0 and < N)
                        T[i, j] += drift * p / 2.0;
            for (var j = 0; j < N; j++) rows += T[i, j];
            for (var j = 0; j < N; j++) T[i, j] /= rows;
        }
    }

    public void Step(HudHealthSample r, double hz)
    {
        var t = r.T;
        // 按实际经过的画面时间
        var dt = Math.Clamp(t - lastStepT, 0.0, 0.45);
        lastStepT = t;
        if (r.State == "black")
        {
            blackSince = blackSince < 0.0 ? t : blackSince;
            // 黑屏持续 0.45 秒以上就清掉后验
            if (t - blackSince >= 0.45)
            {
                post = Uniform();
                if (shown is < 99)
                    shown = null;
                r.Display = null;
                r.Note = "黑屏";
                r.P = 0.0;
                return;
            }
            // 短暂黑屏期间过期的大跌候选放弃
            if (downSince >= 0.0 && t - lastDownT > Math.Max(UpGap, 2.5 / hz) + 1e-9)
                AbandonDown(r);
            // 黑屏时间不计入大跌候选的持续时间
            if (downSince >= 0.0)
            {
                // Shifting the start by dt keeps black time out of the candidate's age; e.g. a
                // start of 10.0 and a 0.067 s black frame give 10.067.
                downSince += dt;
                lastDownT = t;
                downCrossedBlack = true;
            }
        }
        else
        {
            blackSince = -1.0;
        }
        EnsureT(hz);
        int? frameDigits = null;
        // 时间流逝一步：后验概率过一遍转移矩阵
        var pred = new double[N];
        // Prediction: pred[j] is the sum of post[i]·T[i,j] over every i.
        for (var j = 0; j < N; j++)
        {
            var s = 0.0;
            for (var i = 0; i < N; i++)
                s += post[i] * T[i, j];
            pred[j] = s;
        }
        post = pred;

        // 强读法的位置记下来，作为后续较弱读法是否可信的参照
        if (r.Score >= Strong && r.State == "ok")
            home = (r.Cx, r.Cy);
        var ringReadable = !r.RingUnreliable;
        // Example: with home at (100,100), a 0.5 score at (103,98) is usable; the same score 12 px
        // away on either axis is not.
        var usable = r.State is "ok" or "no_ring"
            && (r.Score >= Strong || (home is { } h && Math.Abs(r.Cx - h.x) < 10.0
                && Math.Abs(r.Cy - h.y) < 10.0 && r.Score >= 0.45));
        var evid = new List<string>();
        if (usable)
        {
            var estRing = r.RingEst;
            // 后验在 15 以上的总质量超过 0.9
            var highMass = 0.0;
            for (var i = 15; i < N; i++) highMass += post[i];
            var mostlyHigh = highMass > 0.9;
            // Class 10 of each position means the position is empty; c = 0 is units, 1 tens, 2
            // hundreds.
            if (r.PctScore >= 0.6)
            {
                var ll = new double[N];
                for (var c = 0; c < 3; c++)
                {
                    var p = r.Probs[c];
                    if (p == null) continue;
                    // The 0.02 floor stops one zero probability from vetoing a value; the classes
                    // are renormalised after the tens clamp.
                    var probs = p.Select(x => Math.Max((double)x, 0.02)).ToArray();
                    // 值应在 15 以上时，十位为空的概率压到 0.1
                    if (c == 1 && ((estRing is >= 15) || mostlyHigh))
                        probs[10] = Math.Min(probs[10], 0.1);
                    var sum = probs.Sum();
                    for (var i = 0; i < 11; i++) probs[i] /= sum;
                    for (var v = 0; v < N; v++)
                    {
                        var s = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        // Example: v = 7 reads digit 7 at c = 0 and class 10 at c = 1 and 2; v =
                        // 100 reads 0, 0, 1.
                        var d = c < s.Length ? s[s.Length - 1 - c] - '0' : 10;
                        ll[v] += Gamma * Math.Log(probs[d]);
                    }
                }
                lastLL = (double[])ll.Clone();
                lastLLT = t;
                var mi = 0;
                for (var v = 1; v < N; v++) if (ll[v] > ll[mi]) mi = v;
                frameDigits = mi;
                // Softmax with the max subtracted to avoid overflow, then mixed with uniform: with
                // the default DigitTrust each bin gets 0.3·ps/esum + 0.7/101, so digits never zero
                // a bin.
                var mx = ll.Max(); double esum = 0; var ps = new double[N];
                for (var v = 0; v < N; v++) { ps[v] = Math.Exp(ll[v] - mx); esum += ps[v]; }
                for (var v = 0; v < N; v++)
                    post[v] *= DigitTrust * ps[v] / esum + (1.0 - DigitTrust) / N;
                evid.Add("数字");
            }
            if (estRing is { } est)
            {
                // A normalised Gaussian centred on the ring estimate with width RingSigma, mixed
                // 0.4/0.6 with uniform by default.
                var gl = new double[N];
                double gs = 0;
                for (var v = 0; v < N; v++)
                {
                    gl[v] = Math.Exp(-0.5 * Math.Pow((v - est) / RingSigma, 2.0));
                    gs += gl[v];
                }
                for (var v = 0; v < N; v++)
                    post[v] *= RingTrust * gl[v] / gs + (1.0 - RingTrust) / N;
                evid.Add("圆环");
                r.FrameRing = est;
            }
            var norm = post.Sum();
            for (var i = 0; i < N; i++) post[i] /= norm;
            if (estRing is { } ev)
            {
                ringHist.Add((t, ev));
                ringLong.Add((t, ev));
            }
        }
        // Pruning runs on every step, usable or not, so both windows are measured in time rather
        // than sample count.
        ringHist.RemoveAll(z => t - z.t > 1.0);
        var longWin = Math.Max(2.0, 4.0 / hz);
        ringLong.RemoveAll(z => t - z.t > longWin);

        var best = 0;
        for (var v = 1; v < N; v++) if (post[v] > post[best]) best = v;
        var bp = post[best];
        ConflictNote = "";
        // 圆环长时间稳定却和后验最大值差得远时，按圆环纠正
        if (ConflictGuard && ringReadable && ringLong.Count >= 3)
        {
            var vsArr = ringLong.Select(z => z.v).OrderBy(x => x).ToArray();
            // 取中位数而不是最后一个值，一个孤立的大尖峰不会改这里的判断
            var med = vsArr.Length % 2 == 1 ? vsArr[vsArr.Length / 2] : (vsArr[vsArr.Length / 2 - 1] + vsArr[vsArr.Length / 2]) / 2.0;
            // Example: ring readings 40, 42, 41 give a median of 41 and a spread of 2; a peak at
            // 55 is 14 away, above ConflictPts, so a digit value in 36–46 is sought.
            if (vsArr[vsArr.Length - 1] - vsArr[0] <= RingSpread && Math.Abs(med - best) > ConflictPts)
            {
                // 长窗口内收到过足够清楚的数字读法，才认为数字是对的
                var alt = -1;
                if (lastLL != null && t - lastLLT <= longWin)
                {
                    var bScore = double.NegativeInfinity;
                    for (var v = 0; v < N; v++)
                    {
                        // The 0.05-per-point penalty breaks near-ties toward the ring median.
                        var sc = lastLL[v] - 0.05 * Math.Abs(v - med);
                        if (Math.Abs(v - med) <= AltNear && sc > bScore) { bScore = sc; alt = v; }
                    }
                    // When the peak beats the chosen alternative by more than AltMargin, the
                    // alternative is dropped and the rounded ring median is used.
                    if (alt >= 0 && lastLL[best] - lastLL[alt] > AltMargin) alt = -1;
                }
                // 0.60 equals the default ShowP, so a ring override still passes the show
                // threshold.
                if (alt >= 0) { best = alt; bp = 0.75; ConflictNote = "数字和圆环对不上，取接近圆环的读法"; }
                else { best = (int)Math.Round(Math.Clamp(med, 0.0, 100.0)); bp = 0.60; ConflictNote = "数字和圆环对不上，按圆环"; }
            }
        }
        // A candidate expires when no supporting frame arrives within max(UpGap, 2.5/hz) s: 0.3 s
        // at 15 Hz, 0.5 s at 5 Hz.
        if (upSince >= 0.0 && t - lastUpT > Math.Max(UpGap, 2.5 / hz) + 1e-9) upSince = -1.0;
        if (downSince >= 0.0 && t - lastDownT > Math.Max(UpGap, 2.5 / hz) + 1e-9) AbandonDown(r);
        // Below ShowP nothing changes and lastConfT is not refreshed, so the display times out
        // after the hold window.
        if (bp >= ShowP)
        {
            if (shown == null)
            {
                shown = best; lastConfT = t; pend = null; upSince = -1.0; AbandonDown(r);
            }
            else if (best == shown)
            {
                shown = best; lastConfT = t; pend = null; upSince = -1.0; AbandonDown(r);
            }
            else
            {
                // pendT restarts whenever the candidate value changes, so ordinary changes need a
                // steady candidate.
                if (pend != best) { pend = best; pendT = t; }
                var dir = best > shown ? 1 : -1;
                var revWin = lastDir != 0 && dir != lastDir && (t - lastChangeT) < RevWin;
                // 刚跌过之后回升到不超过下跌前的水平，算作恢复
                var upSettle = dir > 0 && revWin && beforeDrop is { } bd && best <= bd;
                // Changes of 2 or less use SettleSmall; a rise that isn't a recovery uses
                // max(SettleUp, Settle), 0.25 s by default; a reversal within RevWin uses
                // SettleRev; others use Settle.
                var need = Math.Abs(best - shown.Value) <= 2 ? SettleSmall : dir > 0 && !upSettle ? Math.Max(SettleUp, Settle) : revWin ? SettleRev : Settle;
                var ringOk = true;
                // With fewer than 3 ring samples or an unreadable ring this check is skipped and
                // ringOk stays true.
                if (ringReadable && Math.Abs(best - shown.Value) >= Big && ringHist.Count >= 3)
                {
                    var sorted = ringHist.Select(z => z.v).OrderBy(x => x).ToArray();
                    var medval = sorted.Length % 2 == 1 ? sorted[sorted.Length / 2] : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;
                    ringOk = Math.Abs(medval - best) <= RingAgree;
                }
                // 不是恢复、幅度超过 2 的上涨才按上涨确认
                var isUp = dir > 0 && !upSettle && Math.Abs(best - shown.Value) > 2;
                // 这一帧直接看到了高于显示值的读数
                var upSeen = usable && ((frameDigits is { } fu && fu > shown.Value + 2)
                    || (ringReadable && r.RingEst is { } ru && ru > shown.Value + 2));
                if (!isUp)
                    upSince = -1.0;
                else if (upSeen)
                {
                    if (upSince < 0.0) upSince = t;
                    lastUpT = t;
                }
                // 已有大跌候选时，门限放宽 DownKeep
                var bigStep = downSince >= 0.0 ? Big - DownKeep : Big;
                // 刚涨过之后回落到上涨前附近，不算大跌
                var backDown = revWin && beforeUp is { } bu && best >= bu - 2;
                var isDown = dir < 0 && !backDown && shown.Value - best >= bigStep;
                // 这一帧直接看到了大跌后的读数
                var downSeen = usable && ((frameDigits is { } fd && fd <= shown.Value - bigStep)
                    || (ringReadable && r.RingEst is { } rd && rd <= shown.Value - bigStep));
                if (!isDown)
                    AbandonDown(r);
                else
                {
                    // Prefers this frame's digits, then the rounded ring estimate, each only if it
                    // shows the big drop itself.
                    var target = frameDigits is { } cap && cap <= shown.Value - bigStep ? cap
                        : ringReadable && r.RingEst is { } cin && cin <= shown.Value - bigStep ? (int)Math.Round(cin)
                        : (int?)null;
                    // 隔着黑屏后目标值差太多，当成另一次变化，候选重来
                    if (downSeen && downSince >= 0.0 && downCrossedBlack && downM is { } dmm && target is { } bb && Math.Abs(bb - dmm) > BlackSameTarget)
                        AbandonDown(r);
                    if (downSeen)
                    {
                        if (downSince < 0.0) { downSince = t; r.BigDropStarted = true; }
                        lastDownT = t;
                        downM = target;
                        downCrossedBlack = false;
                    }
                    // Example: going from 80 to 50 needs 0.375 s; going from 40 to 5 is a deep
                    // drop and needs 1.0 s unless the ring median backs it.
                    need = Math.Max(need, SettleBigDown);
                    // 跌到很低且圆环不支持时，要求更长的确认时间
                    var ringBacks = ringReadable && ringHist.Count >= 3 && Math.Abs(Median(ringHist) - best) <= RingAgree;
                    if (best < DeepBelow && (shown.Value - best) >= DeepDrop && !ringBacks)
                        need = Math.Max(need, SettleDeepDown);
                }
                // Rises and big drops age only while the current frame shows them; otherwise their
                // age is 0. Example: a drop candidate opened at 10.0 with a supporting frame at
                // 10.4 gives 0.4 ≥ 0.375, so it commits if ringOk.
                var age = isUp ? (upSeen && upSince >= 0.0 ? t - upSince : 0.0)
                    : isDown ? (downSeen && downSince >= 0.0 ? t - downSince : 0.0)
                    : t - pendT;
                if (age >= need - 1e-9 && ringOk)
                {
                    if (isDown) { r.BigDropShown = true; downSince = -1.0; }
                    // Keeping the value before this change lets a later opposite move be
                    // recognised as a recovery or a fall-back.
                    beforeDrop = dir < 0 ? shown : null;
                    beforeUp = dir > 0 ? shown : null;
                    shown = best; lastConfT = t; pend = null;
                    lastDir = dir; lastChangeT = t; upSince = -1.0;
                }
                else
                    lastConfT = t;   // 证据还没定下来时沿用上一个读法
            }
        }
        r.P = bp;
        // Evidence is set before the conflict note is appended, so it reflects digit or ring use
        // only.
        r.Evidence = evid.Count > 0;
        r.FrameDigits = frameDigits;
        if (ConflictNote.Length > 0)
            evid.Add(ConflictNote);
        // The hold is max(Hold, 3/hz) seconds since the last confirmation, e.g. 2 s at 15 Hz.
        if (shown != null && (t - lastConfT) <= Math.Max(Hold, 3.0 / hz))
        {
            r.Display = shown;
            r.Note = string.Join("+", evid);
        }
        else if (shown is >= 99)
        {
            // 显示到 100 的图标折叠后变整黑，这是正常的
            r.Display = 100;
            r.Note = "图标已收起";
            r.FoldedFull = true;
        }
        else
        {
            r.Display = null;
            r.Note = "图标不在或被挡";
        }
    }
}
