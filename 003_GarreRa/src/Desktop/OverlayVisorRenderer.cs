/*
 * Renders the team, events, chat, notice ("top") and direct-message ("dm") groups into one
 * Direct2D target bitmap, once per Render call. Build keeps a set of render-target bitmaps and an
 * effect graph for each group, rebuilding them only when the scale or bloom style changes. Render
 * settles auto widths, redraws a group's bitmaps through DrawLayer only when its signature string
 * changes, and lays groups out with OverlayVisorLayout.Arrange in up to two passes. It then
 * advances marquee offsets and health-ring motion and applies the perspective tilt before
 * compositing every group onto the target, with DrawBracket and the reveal effects during the open
 * and close windows. State carried between frames (layers, ring motion, debouncers, notice clock)
 * is why Animating must be polled to know whether another frame is needed.
 */
using System.Numerics;
using GarreRa.Core.Overlay;
using Vortice;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace GarreRa.Desktop;

/// <summary>
/// Draws the same visor groups as the WPF <see cref="OverlayVisor"/> scene with per-bitmap bloom,
/// a blurred shadow bed, a soft haze background, scrolling text and a 3D tilt through a
/// perspective effect.
///
/// This is the only surface that draws through Direct2D. WPF requests rendering and receives the
/// resulting bitmap. This class does not create windows or any fallback presentation path.
/// </summary>
internal sealed class OverlayVisorRenderer : IDisposable
{
    /// <summary>The room each panel draws in around its own content, so the plate has a margin to
    /// fade into and the perspective is not evaluated against the work area's edge.</summary>
    public const float Pad = 40f;

    /// <summary>The scale applied to the 1080p layout before it is composited.</summary>
    public const float Compact = 0.53f;

    /// <summary>Layer rasters are rendered at twice their target scale.</summary>
    public const int Supersample = 2;
    public const float ViewingDistance = 1000f;
    public const float MaxSideWidthPx = 280f;
    public const int MaxScrolling = 2;
    /// <summary>
    /// Property indices of the Direct2D 3D perspective transform effect: depth, perspective origin,
    /// rotation origin and rotation. Place and DrawLayer set them through SetValue.
    /// </summary>
    private const uint PerspectiveDepth = 2;
    private const uint PerspectiveOrigin = 3;
    private const uint PerspectiveRotationOrigin = 6;
    private const uint PerspectiveRotation = 7;
    /// <summary>
    /// Build creates layers in this order and Render composites in it, so later groups (top, then
    /// dm) are drawn over the side panels.
    /// </summary>
    private static readonly string[] Order = ["team", "events", "chat", "top", "dm"];
    /// <summary>
    /// Fixed layout-unit boxes per group; each bitmap is (W + 80) by (H + 80) times the
    /// supersampled scale. At 1080p with size factor 1, kL is 0.53 × 2 = 1.06, so the team bitmap
    /// is ceil(560 × 1.06) = 594 by ceil(1080 × 1.06) = 1145 pixels. DrawLayer clamps content
    /// height to H.
    /// </summary>
    private static readonly Dictionary<string, (float W, float H)> Box = new()
    {
        ["team"] = (480, 1000f), ["events"] = (480, OverlayVisorDraw.EventsBoxHeight(5)),
        ["chat"] = (480, OverlayVisorDraw.ChatBoxHeight(8)), ["top"] = (1100, 220), ["dm"] = (480, 40),
    };
    private readonly ID2D1DeviceContext _dc;
    private readonly OverlayVisorPainter _p;
    private readonly Dictionary<string, Layer> _layers = [];
    private readonly PixelFormat _pf;
    /// <summary>
    /// Scale and style key of the last Build; Build returns early while both still match.
    /// </summary>
    private float _builtK;
    private string _builtStyle = "";
    /// <summary>
    /// Title and body of the notice being shown, and when it first appeared; _noticeAt is negative
    /// infinity while no notice is shown.
    /// </summary>
    private string _noticeKey = "";
    private double _noticeAt;
    /// <summary>
    /// Debounces the team column widths; its Busy and Narrowing feed Animating and the team
    /// signature.
    /// </summary>
    private readonly OverlayVisorColumnWidths _columns = new();
    /// <summary>
    /// Starts at each column's basis width until Columns has run for a visible team panel.
    /// </summary>
    private float[] _teamColumns = OverlayVisorDraw.MemberColumns.Select(c => c.basis).ToArray();
    private float _teamWidth = OverlayVisorDraw.TeamWidth();
    /// <summary>
    /// The configured members width and height, set by Columns; right-aligned team content is
    /// shifted by _teamBox.W minus _teamWidth.
    /// </summary>
    private (float W, float H) _teamBox;
    /// <summary>
    /// One width debouncer per auto-width side group, reset whenever that group is hidden or
    /// switched to a fixed width.
    /// </summary>
    private readonly Dictionary<string, OverlayVisorColumnWidths> _groupDebounce = new()
    {
        ["events"] = new(),
        ["chat"] = new(),
    };
    /// <summary>
    /// Settled drawn width of events and chat; _groupBox holds the configured box width, and the
    /// difference shifts right-aligned content.
    /// </summary>
    private readonly Dictionary<string, float> _groupWidth = new() { ["events"] = 480, ["chat"] = 480 };
    private readonly Dictionary<string, float> _groupBox = new() { ["events"] = 480, ["chat"] = 480 };
    /// <summary>
    /// Animation state per ring key, matched against member names; entries for rings no longer on
    /// the team panel are removed in Render.
    /// </summary>
    private readonly Dictionary<string, RingMotion> _ringMotion = new();

    /// <summary>The settled widths after <see cref="Render"/>.</summary>
    public IReadOnlyDictionary<string, float> GroupWidths => _groupWidth;

    /// <summary>
    /// Settled team panel width in layout units, never above the configured members width once
    /// Columns has run.
    /// </summary>
    public float TeamWidth => _teamWidth;
    public IReadOnlyList<float> TeamColumns => _teamColumns;

    /// <summary>Where each visible group sits on the work area for the last frame, plus its size.
    /// This is what hit-testing routes to.</summary>
    public Dictionary<string, (float X, float Y)> Positions { get; private set; } = new();
    /// <summary>
    /// Sizes are layout units already multiplied by the compact scale g, matching Positions.
    /// </summary>
    public Dictionary<string, (float W, float H)> Sizes { get; private set; } = new();

    /// <summary>Which groups the last frame tilted, and whether each is right-aligned.</summary>
    internal Dictionary<string, bool> Tilted { get; } = [];

    /// <summary>Set to one group id to draw only that group on the next frame, for the capture
    /// helpers. Production never sets it.</summary>
    internal string? Only { get; set; }

    /// <summary>Number of per-group redraws performed.</summary>
    public int Redraws { get; private set; }
    /// <summary>
    /// Counters and flags read by the capture and check helpers; rendering does not depend on them.
    /// </summary>
    internal int RingFlashes { get; private set; }
    internal bool LastFrameRingComposed { get; private set; }
    internal int IntroFrames { get; private set; }
    internal int LiveClears { get; private set; }

    /// <summary>
    /// Seconds a loss flash lasts, seconds the post-revival glow lasts, and the blink period of a
    /// downed ring.
    /// </summary>
    internal const double RingFlash = 0.4;
    internal const double RingGlow = 0.5;
    internal const double RingBlink = 1.8;

    /// <summary>Advances one health ring's motion and returns how it looks now, and whether it is
    /// still moving.</summary>
    private (OverlayVisorDraw.HealthLook Look, bool Busy) StepRing(string key, OverlayVisorMember m, double now)
    {
        // Only a living member with finite health has a ring target; NaN, infinite or non-alive
        // health reads as empty. Values are clamped to 0..1.
        var target = m.Vitals == OverlayVisorVitals.Alive && float.IsFinite(m.Health)
            ? Math.Clamp(m.Health, 0, 1) : 0f;
        if (!_ringMotion.TryGetValue(key, out var motion)) _ringMotion[key] = motion = new();
        // The first sighting snaps to the current state so a ring that appears mid-game does not
        // animate in from empty.
        if (!motion.Seen)
        {
            motion.Seen = true;
            motion.Vitals = m.Vitals;
            motion.Target = motion.Shown = target;
            motion.Since = motion.Last = now;
        }
        // The per-frame step is capped at 1/30 s so a long pause does not jump the fill, and clock
        // rewinds give zero.
        var step = Math.Clamp(now - motion.Last, 0, 1 / 30.0);
        motion.Last = now;
        if (m.Vitals != motion.Vitals)
        {
            // Coming back to Alive from Lost or Ended restarts the fill from empty with a zero
            // step, so it rises over the next frames and ends in a glow. Any other change to
            // Alive, such as from Downed, snaps to the current health.
            var toAlive = m.Vitals == OverlayVisorVitals.Alive;
            var fromAway = motion.Vitals is OverlayVisorVitals.Lost or OverlayVisorVitals.Ended;
            if (toAlive && fromAway)
            {
                motion.Shown = 0; step = 0; motion.Reviving = true;
            }
            else if (m.Vitals == OverlayVisorVitals.Alive) motion.Shown = target;
            motion.Vitals = m.Vitals; motion.Since = now; motion.Target = target;
        }
        // Every non-alive state shows an empty ring and cancels any pending revival or glow.
        if (m.Vitals != OverlayVisorVitals.Alive)
        {
            motion.Shown = motion.Target = 0f; motion.Reviving = false; motion.GlowAt = double.NegativeInfinity;
            if (m.Vitals == OverlayVisorVitals.Downed)
            {
                // Alpha swings between 0.35 and 1 over RingBlink: 1 when the state began, 0.35 at
                // 0.9 s, and 1 again at 1.8 s. Downed is reported busy so frames keep coming for
                // the blink.
                var blink = 0.5 + 0.5 * Math.Cos(2 * Math.PI * (now - motion.Since) / RingBlink);
                return (new(m.Vitals, 0, (float)(0.35 + 0.65 * blink), 0, 0), true);
            }
            return (new(m.Vitals, 0, 1, 0, 0), false);
        }
        // Small drops accumulate until they reach 0.004, so two losses of 0.002 flash on the
        // second. Any gain clears the sum.
        if (target < motion.Target) motion.Loss += motion.Target - target;
        else if (target > motion.Target) motion.Loss = 0;
        if (motion.Loss >= 0.004f) { motion.FlashAt = now; motion.Reviving = false; motion.Loss = 0; RingFlashes++; }
        motion.Target = target;
        // Losses show at once; gains rise by the larger of 0.3 per second and an exponential
        // approach at rate 5. With a 1/30 s step and a 0.5 gap, that is max(0.01, 0.5 × 0.153) =
        // 0.077; near the target the linear term finishes it.
        if (motion.Shown > target) motion.Shown = target;
        else if (motion.Shown < target)
        {
            var rise = (float)Math.Max(step * 0.3, (target - motion.Shown) * (1 - Math.Exp(-step * 5)));
            motion.Shown = Math.Min(target, motion.Shown + rise);
            if (motion.Shown >= target && motion.Reviving) { motion.Reviving = false; motion.GlowAt = now; }
        }
        else if (motion.Reviving) { motion.Reviving = false; motion.GlowAt = now; }
        var since = now - motion.FlashAt;
        // The flash decays quadratically: 0.2 s after the loss it is (1 − 0.5)² = 0.25.
        var flash = since is >= 0 and < RingFlash ? (float)Math.Pow(1 - since / RingFlash, 2) : 0f;
        var glowSince = now - motion.GlowAt;
        var live = glowSince is >= 0 and < RingGlow;
        // The glow is a half-sine over RingGlow seconds, peaking at 1 after 0.25 s.
        var glow = live ? (float)Math.Sin(Math.PI * glowSince / RingGlow) : 0f;
        var busy = flash > 0 || live || motion.Shown < target || motion.Reviving;
        return (new(OverlayVisorVitals.Alive, motion.Shown, 1, flash, glow), busy);
    }

    /// <summary>Number of marquee fields this renderer carries.</summary>
    public int ScrollFields { get; private set; }

    /// <summary>Number of marquee redraws performed. Stays at zero for content that fits.</summary>
    public int ScrollRedraws { get; private set; }

    /// <summary>
    /// True when any visible layer carried marquee fields on the last frame; Animating reads it.
    /// </summary>
    private bool _scrolling;
    /// <summary>
    /// The plate colour is the decoration colour times 0.09 with full alpha, so (1, 0.5, 0) becomes
    /// (0.09, 0.045, 0).
    /// </summary>
    private const float PlateShade = 0.09f;
    /// <summary>
    /// The background setting at which the plate starts; below it only mist and scaled haze are
    /// drawn.
    /// </summary>
    private const float LegacyBackground = 0.15f;

    /// <summary>How far the plate reaches beyond its panel on the open edge, where the dissolve
    /// runs.</summary>
    private const float DissolveReach = 56f;

    internal static Color4 PlateColor(Color4 deco) => new(deco.R * PlateShade, deco.G * PlateShade, deco.B * PlateShade, 1);

    /// <summary>
    /// Below 0.15 the plate is 0 and mist rises linearly to 0.13; above it, mist stays 0.13 and the
    /// plate rises to 1. Background 0.575 gives plate 0.5, and 0.075 gives plate 0 with mist 0.065.
    /// </summary>
    internal static (float Plate, float Mist) Plate(float background)
    {
        var p = Math.Clamp(background, 0f, 1f);
        return (MathF.Max(0, (p - LegacyBackground) / (1 - LegacyBackground)), 0.13f * MathF.Min(1, p / LegacyBackground));
    }

    /// <summary>
    /// Below 0.15 the old haze is scaled down towards 0; above, it is lerped towards 1. With old
    /// 0.4, background 0.15 keeps 0.4 and 0.575 gives 0.7.
    /// </summary>
    internal static float TopHaze(float old, float background)
    {
        var p = Math.Clamp(background, 0f, 1f);
        return p <= LegacyBackground ? old * p / LegacyBackground
            : old + (1 - old) * (p - LegacyBackground) / (1 - LegacyBackground);
    }

    /// <summary>
    /// True while anything time-based still needs frames: the notice animation, marquees, moving
    /// rings, narrowing column or group widths, or the open and close windows.
    /// </summary>
    public bool Animating(double now) => OverlayVisorDraw.TopAnimating(now - _noticeAt)
        || _scrolling || _ringsBusy || _columns.Busy || _groupDebounce.Values.Any(d => d.Busy)
        || IntroBusy(_intro.open, _intro.close, now);

    /// <summary>
    /// Set in Render from the ring steps of the last frame.
    /// </summary>
    private bool _ringsBusy;
    /// <summary>
    /// Open and close times copied from the last scene so Animating can check them without a scene.
    /// </summary>
    private (double open, double close) _intro;

    /// <summary>
    /// Seconds after opening at which the bracket wipe hands over to the panels fading in; most
    /// open timings are measured from here.
    /// </summary>
    internal const double BracketLock = 0.32;
    internal static (double Open, double Close) Durations => (0.94, 0.3);
    /// <summary>
    /// Each window is padded by 0.11 s, slightly past Render's own 0.1 s, so frames keep being
    /// requested until the last intro frame has drawn. A close counts only once now reaches
    /// CloseAt. For example, with OpenAt 10, now 11.0 is busy (1.0 &lt; 1.05) and 11.06 is not.
    /// </summary>
    internal static bool IntroBusy(double openAt, double closeAt, double now) =>
        (double.IsFinite(openAt) && now - openAt < Durations.Open + 0.11) ||
        (double.IsFinite(closeAt) && now >= closeAt && now - closeAt < Durations.Close + 0.11);

    /// <summary>
    /// Intro effects shared by all layers, created on first use and re-pointed at each layer in
    /// DrawFx.
    /// </summary>
    private ColorMatrix? _fxPanelGain, _fxTextGain, _fxMarqueeGain;
    private Composite? _fxJoin;
    private GaussianBlur? _fxGlow;
    /// <summary>
    /// Set by DrawBracket and read by DrawFromMiddle and the wipe in DrawPanelOnBeat, which Render
    /// only reaches during opening after DrawBracket has run in the same frame.
    /// </summary>
    private float _bracketScale;
    private Color4 _bracketAccent;

    /// <summary>One frame's intro mixing parameters: panel alpha, text alpha, exposure and flash.</summary>
    internal readonly record struct Fx(float Panel, float Text, float Exposure, float Flash)
    {
        /// <summary>
        /// Mix that leaves a layer unchanged: full panel and text alpha, unit exposure, no flash.
        /// </summary>
        public static readonly Fx Shown = new(1, 1, 1, 0);
    }

    /// <summary>
    /// All five effects are made together, so the join alone marks whether they exist; the join
    /// takes panel, text and marquee as its three inputs.
    /// </summary>
    private void EnsureFx()
    {
        if (_fxJoin is not null) return;
        _fxPanelGain = new(_dc); _fxTextGain = new(_dc); _fxMarqueeGain = new(_dc); _fxJoin = new(_dc);
        _fxJoin.InputCount = 3;
        _fxGlow = new(_dc) { Optimization = GaussianBlurOptimization.Speed };
    }

    private void DisposeFx()
    {
        // Nulls are skipped, so this can run before EnsureFx ever has.
        foreach (var fx in new IDisposable?[] { _fxPanelGain, _fxTextGain, _fxMarqueeGain, _fxJoin, _fxGlow }) fx?.Dispose();
        _fxPanelGain = _fxTextGain = _fxMarqueeGain = null; _fxJoin = null; _fxGlow = null;
    }

    /// <summary>
    /// Colour matrix that scales red, green and blue by exposure and alpha by alpha, with no
    /// offsets.
    /// </summary>
    private static Matrix5x4 Gain(float exposure, float alpha)
        => new(exposure, 0, 0, 0, 0, exposure, 0, 0, 0, 0, exposure, 0, 0, 0, 0, alpha, 0, 0, 0, 0);

    private static float Clamp01(double v) => (float)Math.Clamp(v, 0, 1);

    /// <summary>
    /// Quadratic fall from 1 at x = 0 to 0 at x = length, and 0 before x reaches 0. Decay(0.08,
    /// 0.16) = 0.5² = 0.25.
    /// </summary>
    private static float Decay(double x, double length) => x < 0 ? 0 : Clamp01(1 - x / length) * Clamp01(1 - x / length);

    /// <summary>Draws one group's layers through the gain effects, joined into one image, with an
    /// additive glow while the flash is up.</summary>
    private void DrawFx(Layer l, Fx fx, float kL, Matrix3x2 at)
    {
        EnsureFx();
        // Panel and marquee share the plain exposure; text is boosted by up to 60% more while the
        // flash is up.
        _fxPanelGain!.Matrix = Gain(fx.Exposure, fx.Panel);
        _fxTextGain!.Matrix = Gain(fx.Exposure * (1 + 0.6f * fx.Flash), fx.Text);
        _fxMarqueeGain!.Matrix = Gain(fx.Exposure, fx.Text);
        // Gains read the layers' Fade outputs, so the perspective, dissolve and module opacity
        // already apply before the mix.
        Chain(_fxPanelGain, l.Fade); Chain(_fxTextGain, l.TextFade); Chain(_fxMarqueeGain, l.MarqueeFade);
        using (var a = _fxPanelGain.Output) _fxJoin!.SetInput(0, a, true);
        using (var a = _fxTextGain.Output) _fxJoin!.SetInput(1, a, true);
        using (var a = _fxMarqueeGain.Output) _fxJoin!.SetInput(2, a, true);
        _dc.Transform = at;
        DrawOutput(_fxJoin!, InterpolationMode.HighQualityCubic);
        // Above a flash of 0.02 the joined image is blurred and added on top, twice above 0.5. The
        // blur of 5 × kL / Supersample keeps it at about 5 layout units on screen.
        if (fx.Flash > 0.02f)
        {
            _fxGlow!.StandardDeviation = 5 * kL / Supersample;
            Chain(_fxGlow, _fxJoin!);
            for (var i = 0; i < (fx.Flash > 0.5f ? 2 : 1); i++) DrawOutput(_fxGlow, InterpolationMode.Linear, CompositeMode.Plus);
        }
        _dc.Transform = at;
    }

    private static float OutBackShared(double v)
    {
        // Overshooting ease-out: 0 at v = 0 and 1 at v = 1, but above 1 in between. At v = 0.8, x
        // = −0.2 gives 1 − 0.0232 + 0.076 = 1.0528.
        var x = Math.Clamp(v, 0, 1) - 1;
        return (float)(1 + 2.9 * x * x * x + 1.9 * x * x);
    }

    /// <summary>
    /// Reveal for a side group: while opening, the panel is uncovered from its anchored edge behind
    /// a bright leading line; afterwards and while closing it fades through <see cref="DrawFx"/>.
    /// </summary>
    private void DrawPanelOnBeat(Layer l, float kL, Matrix3x2 at, double t, double c)
    {
        // Render passes negative infinity for c while no close has begun, which is not finite.
        var closing = double.IsFinite(c) && c >= 0;
        if (!closing && t < BracketLock)
        {
            // The wipe starts 0.06 s after opening and its ease completes at 0.32 s, the lock
            // time. At t = 0.1 it has uncovered about 60% of the bitmap width; overshoot is
            // clipped by the MathF.Min.
            var i = l.Shapes.PixelSize; var p = OutBackShared((t - 0.06) / 0.26);
            if (p <= 0) return;
            var w = MathF.Min(i.Width, i.Width * p);
            // Right-aligned panels are uncovered from their right edge leftwards, so the leading
            // edge is at Width − w.
            var edge = l.Right ? i.Width - w : 0;
            _dc.Transform = at;
            // The clip is in bitmap pixels under the caller's half-scale transform, and the
            // vertical extent is simply large enough for any layer.
            _dc.PushAxisAlignedClip(new Rect(edge, -100000, w, 200000), AntialiasMode.Aliased);
            DrawOutput(l.Fade, InterpolationMode.HighQualityCubic);
            _dc.PopAxisAlignedClip();
            var x = l.Right ? edge : w;
            // Bottom of the content in bitmap pixels: content height plus both pads. The leading
            // line is inset half a pad at each end.
            var y = (l.ContentH + 80) * kL;
            using (var board = _dc.CreateSolidColorBrush(_bracketAccent))
            using (var whiteHot = _dc.CreateSolidColorBrush(new Color4(0.86f, 0.97f, 1, 1)))
            {
                // Both line opacities follow the layer's Fade value, so a dimmed or hidden module
                // also hides its wipe line.
                board.Opacity = 0.4f * l.Fade.Value;
                _dc.DrawLine(new Vector2(x, Pad * kL * 0.5f), new Vector2(x, y - Pad * kL * 0.5f), board, 10 * kL);
                whiteHot.Opacity = 0.95f * l.Fade.Value;
                _dc.DrawLine(new Vector2(x, Pad * kL * 0.5f), new Vector2(x, y - Pad * kL * 0.5f), whiteHot, 1.6f * kL);
            }
            return;
        }
        // Closing fades the panel over 0.1 s and text over 0.05 s while exposure and flash briefly
        // rise. After the lock, text fades in from 0.33 s over 0.06 s while exposure and flash
        // decay. At t = 0.40, exposure is 1 + 0.6 × 0.25 = 1.15 and flash is about 0.18.
        var fx = closing
            ? new Fx(Clamp01(1 - c / 0.1), Clamp01(1 - c / 0.05), 1 + 0.3f * Clamp01(c / 0.05), 0.3f * Clamp01(c / 0.05))
            : new Fx(1, Clamp01((t - BracketLock - 0.01) / 0.06), 1 + 0.6f * Decay(t - BracketLock, 0.16), Decay(t - BracketLock, 0.14));
        if (fx.Panel > 0 || fx.Text > 0) DrawFx(l, fx, kL, at);
    }

    /// <summary>
    /// The centre groups' entry and exit: a short dissolve through the same gain pipeline with a
    /// brief flash on arrival. Closing mirrors it.
    /// </summary>
    private static Fx CentreGroupFx(double t, double c)
    {
        // Closing mirrors the side panels but the panel fades in 0.08 s.
        if (double.IsFinite(c) && c >= 0)
            return new(Clamp01(1 - c / 0.08), Clamp01(1 - c / 0.05), 1 + 0.3f * Clamp01(c / 0.05), 0.3f * Clamp01(c / 0.05));
        // Before the lock, every term is zero, and Render then skips drawing the group. After it,
        // the panel fades in over 0.05 s and text from 0.01 s over 0.06 s.
        var since = t - BracketLock;
        return new(Clamp01(since / 0.05), Clamp01((since - 0.01) / 0.06), 1 + 0.6f * Decay(since, 0.16), Decay(since, 0.14));
    }

    /// <summary>Draws the part of a path that lies within <paramref name="share"/> of its arc length
    /// around the middle, so the mark grows outward from its midpoint in both directions, with an
    /// accent halo under a pale core line.</summary>
    private void DrawFromMiddle(Vector2[] path, float share, float alpha)
    {
        // Nothing is drawn for an almost empty share or an almost transparent alpha.
        if (share <= 0.001f || alpha <= 0.003f) return;
        var k = _bracketScale;
        var lengths = new float[path.Length - 1];
        for (var i = 0; i < lengths.Length; i++) lengths[i] = Vector2.Distance(path[i], path[i + 1]);
        var total = lengths.Sum();
        // Window of arc length centred on the midpoint: a total of 100 with share 0.4 keeps
        // 30..70.
        var lo = total / 2 * (1 - share); var hi = total / 2 * (1 + share);
        var at = 0f;
        using var bead = _dc.CreateSolidColorBrush(new Color4(0.84f, 0.97f, 1, 1));
        using var halo = _dc.CreateSolidColorBrush(_bracketAccent);
        for (var i = 0; i < lengths.Length; i++)
        {
            var s = at; var e = at += lengths[i];
            // Each segment is clipped to the window and its ends found by interpolating along that
            // segment; segments outside the window are skipped.
            var a = MathF.Max(s, lo); var b = MathF.Min(e, hi);
            if (b <= a) continue;
            var from = Vector2.Lerp(path[i], path[i + 1], (a - s) / lengths[i]);
            var to = Vector2.Lerp(path[i], path[i + 1], (b - s) / lengths[i]);
            halo.Opacity = 0.3f * alpha;
            // Path points are layout units, scaled by the bracket scale k at draw time.
            _dc.DrawLine(from * k, to * k, halo, 7 * k);
            bead.Opacity = alpha;
            _dc.DrawLine(from * k, to * k, bead, MathF.Max(1.3f, 1.6f * k));
        }
    }

    /// <summary>
    /// The full-canvas open/close decoration: a dimming scrim, corner brackets with depth echoes,
    /// rolling readouts, arcs at the top and bottom, a side ruler, a centre reticle, corner sweeps
    /// and a scan line. <paramref name="t"/> is seconds since opening, <paramref name="c"/> seconds
    /// since closing began, infinite when it has not.
    /// </summary>
    private void DrawBracket(OverlayVisorScene s, double t, double c, float w, float h)
    {
        // Layout is 1080 units tall; right is the target's width in those units, so wider screens
        // get a wider layout.
        var k = h / 1080f; var right = w / k;
        _bracketScale = k;
        _bracketAccent = s.Style.Deco;
        var closing = double.IsFinite(c) && c >= 0;
        float spanP, ensureP, scrimP;
        // spanP drives the brackets, ensureP the readouts, dock and reticle, and scrimP the dark
        // fill. While closing, brackets rise over 0.04 s and fade between 0.2 and 0.28 s, readouts
        // fade over 0.06 s, and the scrim starts at 0.18 and fades over 0.12 s.
        if (closing)
        {
            spanP = Clamp01(c / 0.04) * (1 - Clamp01((c - 0.2) / 0.08));
            ensureP = 1 - Clamp01(c / 0.06);
            scrimP = 0.18f * (1 - Clamp01(c / 0.12));
        }
        else
        {
            // Opening brackets rise over 0.05 s, hold, and fade between 0.62 and 0.88 s. The scrim
            // ramps to 0.28 at the lock and fades over 0.12 s; readouts rise over 0.1 s after the
            // lock.
            spanP = Clamp01(t / 0.05) * (1 - Clamp01((t - BracketLock - 0.3) / 0.26));
            ensureP = Clamp01((t - BracketLock) / 0.1);
            scrimP = t < BracketLock ? 0.28f * Clamp01(t / BracketLock) : 0.28f * (1 - Clamp01((t - BracketLock) / 0.12));
        }
        if (spanP <= 0.005f && scrimP <= 0.005f) return;       // idle costs nothing
        using (var blackScrim = _dc.CreateSolidColorBrush(new Color4(0, 0, 0, 1)))
        {
            blackScrim.Opacity = scrimP * s.Opacity;
            if (scrimP > 0.005f) _dc.FillRectangle(new Rect(0, 0, w, h), blackScrim);
        }
        // Master alpha for brackets and readouts: bracket strength times scene opacity.
        var at = spanP * s.Opacity;
        // Everything below is in 1920×1080 layout units scaled by `k`.
        var cx = right / 2;
        // Brackets rest 23.5% of the layout width either side of centre, between rows 216 and 864.
        // n is the diagonal leg height and o the horizontal lip.
        var half = right * 0.235f;
        const float top = 216, bottom = 864;
        const float n = 172.8f, o = 54f;
        var ink = new Color4(0.84f, 0.97f, 1, 1);
        using var pen = _dc.CreateSolidColorBrush(ink);
        using var glow = _dc.CreateSolidColorBrush(s.Style.Deco);
        var thin = MathF.Max(1.3f, 1.6f * k); var soft = 7 * k;
        // The spine sweep peaks 0.02 s after the lock and lasts ±0.07 s; beads travel over 0.14 s
        // from the lock. Both are off while closing.
        var sweepP = closing ? 0 : Clamp01(1 - Math.Abs(t - BracketLock - 0.02) / 0.07);
        var sweepS = closing ? -1 : (t - BracketLock) / 0.14;

        void Line(Vector2 p, Vector2 q, float alpha, float width = 0)
        {
            // Every line is a wide accent glow at 30% alpha under a thin pale core.
            if (alpha <= 0.003f) return;
            glow.Opacity = 0.3f * alpha;
            _dc.DrawLine(p * k, q * k, glow, soft);
            pen.Opacity = alpha;
            _dc.DrawLine(p * k, q * k, pen, width > 0 ? width * k : thin);
        }

        // Pulls an end 9 units towards the other point, so the segments of one bracket stop short
        // of each shared corner.
        static Vector2 Pin(Vector2 from, Vector2 to) => from + Vector2.Normalize(to - from) * 9;

        // 0 means the bracket is at rest and 1 at the screen-edge pocket. Opening starts at 1 and
        // eases to 0 by delay + 0.32 s, dipping below 0 on the overshoot. Closing rises
        // quadratically over 0.2 s after 0.04 s plus half the delay.
        float Progress(double delay)
        {
            if (closing) { var e = Clamp01((c - 0.04 - delay * 0.5) / 0.2); return e * e; }
            return 1 - OutBackShared((t - delay) / BracketLock);
        }

        foreach (var side in new[] { -1f, 1f })
        {
            var x = cx + side * half;
            // The pocket is 24 units in from the screen edge on that side.
            var pocket = side < 0 ? 24f : right - 24;
            // The main bracket, then an inner copy offset 16 units towards the centre, 0.05 s
            // later and at half alpha.
            foreach (var (layer, delay, width, reach) in new (int Layer, double Delay, float Width, float Reach)[] { (0, 0, 0, 1), (1, 0.05, 16, 0.5f) })
            {
                var progress = Progress(delay);
                // The main bracket carries three fainter echoes further out.
                for (var depth = layer == 0 && progress > 0.02f ? 3 : 0; depth >= 0; depth--)
                {
                    // Echoes trail further towards the pocket by 0.07 per depth, scaled in as
                    // progress grows to 0.25, and fade as 0.28 / depth.
                    var zed = progress + depth * 0.07f * MathF.Min(1, progress * 4);
                    var echo = depth == 0 ? 1f : 0.28f / depth;
                    // Moving outwards also stretches the bracket by up to 12%, mirrored about row
                    // 540.
                    var lane = x - side * width + (pocket - x) * zed;
                    var grow = 1 + 0.12f * MathF.Max(0, zed);
                    var tickTop = 540 - (540 - top + width) * grow;
                    var tickBottom = 540 + (bottom - 540 - width) * grow;
                    var outer = n * grow;
                    // The lip points towards the centre: +54 on the left side and −54 on the
                    // right.
                    var goalpost = -side * o;
                    var crop = new Vector2(lane + goalpost, tickTop); var shelf = new Vector2(lane, tickTop + outer);
                    var hook = new Vector2(lane, tickBottom - outer); var foot = new Vector2(lane + goalpost, tickBottom);
                    var stroke = at * reach * echo;
                    Line(Pin(crop, shelf), Pin(shelf, crop), stroke);
                    Line(Pin(shelf, hook), Pin(hook, shelf), stroke, layer == 0 ? 2.2f : 0);
                    Line(Pin(hook, foot), Pin(foot, hook), stroke);
                    // Ticks, leads, dashes, beads and the sweep are drawn only for the main
                    // bracket's front copy.
                    if (depth > 0 || layer > 0) continue;
                    pen.Opacity = 0.55f * at;
                    // Ticks every 22 units along the spine, lengthened to 16 within 12 units of
                    // the centre row.
                    for (var py = shelf.Y + 18; py < hook.Y - 14; py += 22)
                        _dc.DrawLine(new Vector2(lane - side * 4, py) * k, new Vector2(lane - side * (MathF.Abs(py - 540) < 12 ? 16 : 9), py) * k, pen, MathF.Max(1, 1.1f * k));
                    foreach (var fraction in new[] { 0.36f, 0.64f })
                    {
                        var leadY = tickTop + (tickBottom - tickTop) * fraction;
                        Line(new(lane + side * 14, leadY), new(lane + side * 70, leadY), at * 0.8f);
                        pen.Opacity = 0.5f * at;
                        for (var tw = 24f; tw <= 68f; tw += 11) _dc.DrawLine(new Vector2(lane + side * tw, leadY - 4) * k, new Vector2(lane + side * tw, leadY) * k, pen, MathF.Max(1, k));
                    }
                    // Tie lines from the pocket to the bracket at top, centre and bottom; they
                    // show only while the bracket is away from rest.
                    if (progress > 0.02f)
                        foreach (var dashY in new[] { tickTop, 540f, tickBottom })
                        {
                            pen.Opacity = 0.35f * at * MathF.Min(1, progress * 3);
                            _dc.DrawLine(new Vector2(pocket, dashY) * k, new Vector2(lane, dashY) * k, pen, MathF.Max(1, k));
                        }
                    if (sweepS >= 0 && sweepS <= 1)
                        foreach (var e in new[] { -1f, 1f })
                        {
                            var u = (float)sweepS;
                            var extent = (hook.Y - shelf.Y) / 2;
                            // For the first 60% each bead runs from the centre row along the
                            // spine, then along the diagonal leg out to the lip.
                            var position = u < 0.6f ? new Vector2(lane, 540 + e * extent * u / 0.6f)
                                : Vector2.Lerp(e < 0 ? shelf : hook, e < 0 ? crop : foot, (u - 0.6f) / 0.4f);
                            glow.Opacity = 0.6f * s.Opacity; _dc.FillEllipse(new Ellipse(position * k, 9 * k, 9 * k), glow);
                            pen.Opacity = s.Opacity; _dc.FillEllipse(new Ellipse(position * k, 2.4f * k, 2.4f * k), pen);
                        }
                    if (sweepP > 0.01f)
                    {
                        glow.Opacity = 0.55f * sweepP * s.Opacity;
                        _dc.DrawLine(shelf * k, hook * k, glow, 16 * k);
                    }
                }
            }
            if (ensureP > 0.01f)
            {
                // Rails at the top and bottom of each bracket extend outwards by up to 130 units.
                var rise = 130 * ensureP;
                foreach (var (edgeY, end) in new[] { (top, false), (bottom, true) })
                {
                    var railage = new Vector2(x - side * o - side * 9, edgeY);
                    Line(railage, railage - new Vector2(side * rise, 0), at);
                    var live = closing ? 1 : Clamp01((t - BracketLock - 0.04) / 0.2);
                    // A fixed value for each corner; the rolling text settles on it.
                    var value = (side, end) switch { (-1f, false) => 42.6, (-1f, true) => 7.0, (1f, false) => 609.28, _ => 1.0 };
                    // Until live reaches 1 the value is blended with scrambled digits from 0 to
                    // 99.9, hashed from side, end and a tick that changes 40 times a second.
                    // HashCode.Combine is seeded per process, so the scramble differs between
                    // runs.
                    var shown = live >= 1 ? value : value * live + (1 - live) * (unchecked((uint)HashCode.Combine(side, end, (int)(t * 40))) % 1000 / 10.0);
                    // The format follows the magnitude of the settled value, so the digit count
                    // stays fixed while it rolls.
                    var text = value >= 100 ? shown.ToString("000.00") : value >= 10 ? shown.ToString("00.0") : shown.ToString("0.00");
                    var column = side < 0 ? railage.X - rise + 6 : railage.X + rise - 70;
                    // The painter draws in layout units, so the scale is set around each text call
                    // and reset after. Pass and alpha are set because the painter keeps them from
                    // earlier draws.
                    _dc.Transform = Matrix3x2.CreateScale(k);
                    _p.Pass = OverlayVisorPass.All;
                    _p.Alpha = 1;
                    _p.Text(text, column, end ? edgeY + 6 : edgeY - 22, true, FontWeight.Medium, 12, ink, at * ensureP * 0.9f);
                    _dc.Transform = Matrix3x2.Identity;
                }
            }
        }
        if (ensureP > 0.01f)
        {
            // A box under the bottom frame whose readout rolls up to 0.92.
            var length = 92f; var width = 20f;
            var height = bottom + 14;
            var dock = new Rect((cx - length / 2) * k, height * k, length * k, width * k);
            pen.Opacity = 0.7f * at * ensureP;
            _dc.DrawRectangle(dock, pen, MathF.Max(1, k));
            var readout = closing ? 1 : Clamp01((t - BracketLock - 0.04) / 0.2);
            _dc.Transform = Matrix3x2.CreateScale(k);
            _p.Text((0.92 * readout).ToString("0.00") + " / 1.00", cx - length / 2 + 12, height + 2, true, FontWeight.Medium, 12, ink, at * ensureP);
            _dc.Transform = Matrix3x2.Identity;
        }
        // Top and bottom arcs slide in from 90 units off-screen. Opening eases from 1 to 0 between
        // 0.03 s and the lock; closing slides back quadratically.
        float lift;
        if (closing)
        {
            var memberS = Clamp01((c - 0.02) / 0.2);
            lift = memberS * memberS;
        }
        else lift = 1 - OutBackShared((t - 0.03) / (BracketLock - 0.03));
        // Share of each arc revealed from its middle: opening over 0.26 s from 0.02 s, closing
        // from 0.06 s over 0.16 s.
        var haloD = closing ? 1 - Clamp01((c - 0.06) / 0.16) : Clamp01((t - 0.02) / 0.26);

        // Top arc with its underline and tab row.
        var topY = 54 - 90 * lift;
        var topOuter = right * 0.29f; var topInner = right * 0.245f;
        DrawFromMiddle([new(cx - topOuter, topY - 54), new(cx - topInner, topY), new(cx + topInner, topY), new(cx + topOuter, topY - 54)], haloD, at);
        Line(new(cx - topInner + 30, topY + 14), new(cx - topInner + 30 + (2 * topInner - 60) * haloD, topY + 14), at * 0.45f);
        var tabs = closing ? 1 - Clamp01(c / 0.06) : Clamp01((t - BracketLock) / 0.2);
        for (var i = 0; i < 5; i++)
        {
            // Tabs fill in turn: with tabs at 0.5, tabs 0 and 1 are full, tab 2 is half and the
            // rest are hidden.
            var tab = Clamp01(tabs * 5 - i);
            if (tab <= 0) continue;
            var tabX = cx - 160 + i * 80;
            pen.Opacity = (i == 0 ? 0.95f : 0.55f) * at * tab;
            _dc.DrawRectangle(new Rect((tabX - 26) * k, (topY + 22) * k, 52 * k, 14 * k), pen, MathF.Max(1, k));
            if (i == 0)
            {
                glow.Opacity = 0.25f * at * tab;
                _dc.FillRectangle(new Rect((tabX - 26) * k, (topY + 22) * k, 52 * k, 14 * k), glow);
            }
            _dc.FillRectangle(new Rect((tabX - 12) * k, (topY + 27) * k, 24 * k * tab, 4 * k), pen);
        }

        // Bottom arc with its rolling readout chips.
        var bottomY = 1022 + 90 * lift;
        var bottomOuter = right * 0.3f; var bottomInner = right * 0.2f;
        DrawFromMiddle([new(cx - bottomOuter, bottomY + 58), new(cx - bottomInner, bottomY), new(cx + bottomInner, bottomY), new(cx + bottomOuter, bottomY + 58)], haloD, at);
        var roll = closing ? 1 : Clamp01((t - BracketLock - 0.04) / 0.24);
        double[] readings = [1500, 7, 0, 443];
        for (var i = 0; i < 4; i++)
        {
            // Chips start 0.04 s apart after the lock and each fades in over 0.1 s.
            var chip = closing ? 1 - Clamp01(c / 0.06) : Clamp01((t - BracketLock - i * 0.04) / 0.1);
            if (chip <= 0) continue;
            var chipX = cx - 210 + i * 140;
            pen.Opacity = 0.7f * at * chip;
            _dc.DrawRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF((chipX - 54) * k, (bottomY - 34) * k, 108 * k, 24 * k), 3 * k, 3 * k), pen, MathF.Max(1, k));
            // While rolling, each reading is blended with a scrambled value from 0 to 999 that
            // changes 40 times a second.
            var reading = roll >= 1 ? readings[i] : readings[i] * roll + (1 - roll) * (float)(unchecked((uint)HashCode.Combine(i, (int)(t * 40))) % 1000);
            _dc.Transform = Matrix3x2.CreateScale(k);
            _p.Text(i == 2 ? $"{reading:0}%" : $"{reading:0}", chipX - 18, bottomY - 32, true, FontWeight.Medium, 13, ink, at * chip);
            _dc.Transform = Matrix3x2.Identity;
        }

        // Side rulers drifting into place around the centre line.
        var ruler = closing ? 1 - Clamp01(c / 0.08) : Clamp01((t - BracketLock + 0.06) / 0.22);
        if (ruler > 0.01f)
        {
            var drift = (1 - ruler) * 60;
            foreach (var flank in new[] { -1f, 1f })
            {
                var rulerX = cx + flank * 230;
                pen.Opacity = 0.65f * at * ruler;
                for (var j = -10; j <= 10; j++)
                {
                    // Drifting by drift % 12 moves ticks within one spacing; the labels step by 2
                    // for each whole spacing, so the numbers appear to scroll.
                    var tickY = 540 + j * 12 + drift % 12;
                    if (MathF.Abs(tickY - 540) > 130) continue;
                    // Every fifth tick is major, with a longer mark and a label.
                    var major = (j + 100) % 5 == 0;
                    // Ticks exist only within 130 units of the centre row and fade towards that
                    // limit, down to about 0.07.
                    var falloff = 1 - MathF.Abs(tickY - 540) / 140;
                    pen.Opacity = (major ? 0.85f : 0.5f) * at * ruler * falloff;
                    _dc.DrawLine(new Vector2(rulerX, tickY) * k, new Vector2(rulerX + flank * (major ? 14 : 7), tickY) * k, pen, MathF.Max(1, k));
                    if (major)
                    {
                        _dc.Transform = Matrix3x2.CreateScale(k);
                        _p.Text($"{360 - j * 2 + (int)(drift / 12) * 2}", flank < 0 ? rulerX - 42 : rulerX + 20, tickY - 9, true, FontWeight.Medium, 12, ink, at * ruler * falloff);
                        _dc.Transform = Matrix3x2.Identity;
                    }
                }
            }
        }

        // Centre reticle.
        if (ensureP > 0.01f)
        {
            // The reticle shrinks from radius 26 to 16 as ensureP reaches 1. Sides are drawn
            // between 18% and 82% of each edge, leaving gaps at the points.
            var r = 16 + 10 * (1 - ensureP);
            Vector2[] diamond = [new(cx, 540 - r), new(cx + r, 540), new(cx, 540 + r), new(cx - r, 540)];
            for (var i = 0; i < 4; i++)
                Line(Vector2.Lerp(diamond[i], diamond[(i + 1) % 4], 0.18f), Vector2.Lerp(diamond[i], diamond[(i + 1) % 4], 0.82f), at * ensureP);
            foreach (var (dx, dy) in new[] { (-1f, 0f), (1f, 0f), (0f, -1f), (0f, 1f) })
                Line(new(cx + dx * (r + 6), 540 + dy * (r + 6)), new(cx + dx * (r + 22), 540 + dy * (r + 22)), at * ensureP * 0.8f);
        }

        // Corner sweeps.
        var arcs = closing ? 0.6f * (1 - Clamp01(c / 0.1)) : Clamp01(1 - Math.Abs(t - BracketLock - 0.03) / 0.12);
        if (arcs > 0.01f)
        {
            using var factory = _dc.Factory;
            foreach (var (sx, sy) in new[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f) })
            {
                using var arc = factory.CreatePathGeometry();
                using (var sink = arc.Open())
                {
                    // Each sweep is a quadratic curve from 330 units along the vertical edge to
                    // 380 along the horizontal one, bent by a control point near the corner.
                    var corner = new Vector2(sx < 0 ? 0 : right, sy < 0 ? 0 : 1080);
                    var arcStart = corner + new Vector2(-sx * 40, -sy * 330);
                    var arcEnd = corner + new Vector2(-sx * 380, -sy * 30);
                    sink.BeginFigure(arcStart * k, FigureBegin.Hollow);
                    sink.AddQuadraticBezier(new QuadraticBezierSegment { Point1 = (corner + new Vector2(-sx * 70, -sy * 60)) * k, Point2 = arcEnd * k });
                    sink.EndFigure(FigureEnd.Open);
                    sink.Close();
                }
                glow.Opacity = 0.35f * arcs * s.Opacity;
                _dc.DrawGeometry(arc, glow, 12 * k);
                pen.Opacity = 0.9f * arcs * s.Opacity;
                _dc.DrawGeometry(arc, pen, MathF.Max(1.3f, 1.8f * k));
            }
        }

        // Scan line opening from the centre.
        var scan = closing ? -1 : (t - BracketLock) / 0.12;
        if (scan >= 0 && scan <= 1)
        {
            var spread = (float)scan * half;
            var fade = 1 - (float)scan;
            glow.Opacity = 0.45f * fade * s.Opacity;
            _dc.DrawLine(new Vector2(cx - spread, 540) * k, new Vector2(cx + spread, 540) * k, glow, 8 * k);
            pen.Opacity = fade * s.Opacity;
            _dc.DrawLine(new Vector2(cx - spread, 540) * k, new Vector2(cx + spread, 540) * k, pen, MathF.Max(1, 1.2f * k));
        }
    }

    private void Build(float k, OverlayVisorStyle st)
    {
        // Rebuild key for the style values Build reads.
        var style = $"{st.Bloom}|{st.BloomThreshold}|{st.Haze}";
        // Layers are reused while the scale moves less than 0.0001 and the style key matches.
        if (MathF.Abs(_builtK - k) < 0.0001f && _builtStyle == style && _layers.Count > 0) return;
        // Old layers are disposed before replacements are created, so the cache never holds two
        // sets.
        foreach (var old in _layers.Values) old.Dispose();
        _layers.Clear();
        _builtK = k;
        _builtStyle = style;
        foreach (var id in Order)
        {
            var (boxW, boxH) = Box[id];
            // Pixel size for the box plus a Pad on each side, at the supersampled scale passed in.
            var size = new SizeI((int)MathF.Ceiling((boxW + 80) * k), (int)MathF.Ceiling((boxH + 80) * k));
            // Every bitmap is a premultiplied BGRA render target at 96 DPI, so device units equal
            // pixels.
            ID2D1Bitmap1 Target() => _dc.CreateBitmap(size, IntPtr.Zero, 0, new BitmapProperties1(_pf, 96, 96, BitmapOptions.Target));
            // Tracks everything made for this group; on failure it is disposed in reverse and the
            // exception rethrown. Layers already stored for earlier groups stay in _layers.
            var owned = new List<IDisposable>();
            try
            {
                var shapes = Target(); owned.Add(shapes);
                var text = Target(); owned.Add(text);
                var combined = Target(); owned.Add(combined);
                var textCombined = Target(); owned.Add(textCombined);
                var hazeMask = Target(); owned.Add(hazeMask);
                // The notice gets 0.1 more bloom than the side panels.
                var bloom = id == "top" ? st.Bloom + 0.1f : st.Bloom;
                var both = new Composite(_dc); owned.Add(both);
                both.SetInput(0, shapes, true);
                both.SetInput(1, text, true);
                var shadow = new Shadow(_dc); owned.Add(shadow);
                shadow.BlurStandardDeviation = 4.5f * k;
                shadow.Color = new Vector4(0, 0, 0, 0.95f);
                shadow.SetInput(0, shapes, true);
                var bed = new Shadow(_dc); owned.Add(bed);
                bed.BlurStandardDeviation = 22 * k;
                bed.Color = new Vector4(0, 0, 0, 0.75f);
                // The bed is a wide shadow under shapes and text together, while the shadow below
                // sits under shapes alone.
                Chain(bed, both);
                var bright = new ColorMatrix(_dc); owned.Add(bright);
                // Subtracts the threshold from each colour channel and scales alpha by the bloom
                // strength, so the blurred glow comes from the brighter parts of the shapes.
                bright.Matrix = new Matrix5x4(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, bloom, -st.BloomThreshold, -st.BloomThreshold, -st.BloomThreshold, 0);
                bright.SetInput(0, shapes, true);
                var near = new GaussianBlur(_dc); owned.Add(near);
                near.StandardDeviation = 3 * k;
                Chain(near, bright);
                var hazeBlur = new GaussianBlur(_dc); owned.Add(hazeBlur);
                hazeBlur.StandardDeviation = (id == "top" ? 46 : 34) * k;
                hazeBlur.SetInput(0, hazeMask, true);
                var textShadow = new Shadow(_dc); owned.Add(textShadow);
                textShadow.BlurStandardDeviation = 4.5f * k;
                textShadow.Color = new Vector4(0, 0, 0, 0.95f);
                textShadow.SetInput(0, text, true);
                var dissolveMask = Target(); owned.Add(dissolveMask);
                // The combined layer is masked by the dissolve mask before the perspective, so the
                // fade-out edge tilts with the panel.
                var dissolve = _dc.CreateEffect(EffectGuids.AlphaMask); owned.Add(dissolve);
                dissolve.SetInput(0, combined, true);
                dissolve.SetInput(1, dissolveMask, true);
                var persp = _dc.CreateEffect(EffectGuids.PerspectiveTransform3D); owned.Add(persp);
                Chain(persp, dissolve);
                var textPersp = _dc.CreateEffect(EffectGuids.PerspectiveTransform3D); owned.Add(textPersp);
                textPersp.SetInput(0, textCombined, true);
                // The final stage of the panel chain; Render sets its value each frame from module
                // and scene opacity.
                var fade = new Opacity(_dc); owned.Add(fade);
                fade.Value = 1;
                Chain(fade, persp);
                var textFade = new Opacity(_dc); owned.Add(textFade);
                textFade.Value = 1;
                Chain(textFade, textPersp);
                var marquee = Target(); owned.Add(marquee);
                var marqueeCombined = Target(); owned.Add(marqueeCombined);
                var marqueeShadow = new Shadow(_dc); owned.Add(marqueeShadow);
                marqueeShadow.BlurStandardDeviation = 4.5f * k;
                marqueeShadow.Color = new Vector4(0, 0, 0, 0.95f);
                marqueeShadow.SetInput(0, marquee, true);
                var textBright = new ColorMatrix(_dc); owned.Add(textBright);
                textBright.Matrix = bright.Matrix;
                textBright.SetInput(0, text, true);
                var textNear = new GaussianBlur(_dc); owned.Add(textNear);
                textNear.StandardDeviation = 3 * k;
                Chain(textNear, textBright);
                // Glows are added at fixed strength: 35% for shapes and 30% for text.
                var shapeGlow = new Opacity(_dc); owned.Add(shapeGlow);
                shapeGlow.Value = 0.35f;
                Chain(shapeGlow, near);
                var textGlow = new Opacity(_dc); owned.Add(textGlow);
                textGlow.Value = 0.3f;
                Chain(textGlow, textNear);
                // These values replace the ones set when each effect was made, so they are the
                // ones the layer renders with.
                shadow.BlurStandardDeviation = 1.2f * k;
                shadow.Color = new Vector4(0, 0, 0, 0.8f);
                bed.BlurStandardDeviation = 5 * k;
                bed.Color = new Vector4(0, 0, 0, 0.55f);
                hazeBlur.StandardDeviation = 2.5f * k;
                // Dividing by Compact keeps text shadows from shrinking with the compact scale: at
                // k = 1.06 the blur is 1.3 × 1.06 / 0.53 = 2.6 pixels.
                textShadow.BlurStandardDeviation = marqueeShadow.BlurStandardDeviation = 1.3f * k / Compact;
                textShadow.Color = marqueeShadow.Color = new Vector4(0, 0, 0, 1);
                // Marquee chain: the combined marquee bitmap through its own perspective and fade.
                var marqueePersp = _dc.CreateEffect(EffectGuids.PerspectiveTransform3D); owned.Add(marqueePersp);
                marqueePersp.SetInput(0, marqueeCombined, true);
                var marqueeFade = new Opacity(_dc); owned.Add(marqueeFade);
                marqueeFade.Value = 1;
                Chain(marqueeFade, marqueePersp);
                _layers[id] = new Layer
                {
                    Shapes = shapes, Text = text, Combined = combined, TextCombined = textCombined, HazeMask = hazeMask,
                    Both = both, Shadow = shadow, Bed = bed, TextShadow = textShadow, Bright = bright, Near = near,
                    HazeBlur = hazeBlur, Persp = persp, TextPersp = textPersp, Fade = fade, TextFade = textFade,
                    Marquee = marquee, MarqueeCombined = marqueeCombined, MarqueeShadow = marqueeShadow,
                    MarqueePersp = marqueePersp, MarqueeFade = marqueeFade, TextBright = textBright, TextNear = textNear,
                    GameShapeGlow = shapeGlow, GameTextGlow = textGlow, DissolveMask = dissolveMask, Dissolve = dissolve,
                };
            }
            catch
            {
                for (var i = owned.Count - 1; i >= 0; i--) owned[i].Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Content signature per group; any change makes Render redraw that layer. Event and chat
    /// fractions are rounded to three decimals, so they redraw while they animate but not for
    /// changes under 0.0005.
    /// </summary>
    private static string Sig(OverlayVisorScene s, string id) => id switch
    {
        "team" => $"{s.TeamHeading}|{s.Online}|{s.InGame}|{s.SameServer}|{s.RealtimeUnknown}|{s.YouAt}|{s.PageLabel}|"
            + string.Join(";", s.Members.Select(m => $"{m.Name},{m.Ship},{m.Place},{m.Status},{m.State},{m.Pinned},{m.SameServer}")),
        "events" => s.EventsTitle + "|" + string.Join(";", s.Events.Select(e =>
            $"{e.Title},{e.Detail},{e.Time},{MathF.Round(e.Reveal, 3)},{MathF.Round(e.Opacity, 3)},{MathF.Round(e.Leave, 3)}")),
        "chat" => s.ChatTitle + "|" + string.Join(";", s.Chat.Select(c => $"{c.Who},{c.Text},{MathF.Round(c.Opacity, 3)}")),
        "top" => $"{s.NoticeTitle}|{s.NoticeBody}|{s.NoticeTimer}|{s.NoticeHint}|{s.NoticeIsRally}",
        _ => s.DirectMessage ?? "",
    };

    /// <summary>
    /// Returns the content height the group drew; the notice gets seconds since it appeared.
    /// </summary>
    private float DrawGroup(string id, OverlayVisorDraw g, OverlayVisorScene s, double now) => id switch
    {
        "team" => g.Team(s),
        "events" => g.Events(s),
        "chat" => g.Chat(s),
        "top" => g.Top(s, now - _noticeAt),
        _ => g.DirectMessage(s.DirectMessage ?? ""),
    };

    private void WithOpacity(float opacity, Action draw)
    {
        // Full and near-zero opacity skip the layer push; in between, one layer fades the whole
        // draw as a unit so overlapping parts do not darken each other.
        if (opacity >= 0.999f) { draw(); return; }
        if (opacity <= 0.001f) return;
        _dc.PushLayer(new LayerParameters1
        {
            ContentBounds = new RawRectF(-1e6f, -1e6f, 1e6f, 1e6f), MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity, Opacity = opacity, LayerOptions = LayerOptions1.None,
        }, null);
        draw();
        _dc.PopLayer();
    }

    /// <summary>Redraws one group's shape, text and haze bitmaps and their combined layers.</summary>
    private float DrawLayer(string id, Layer l, OverlayVisorScene s, float k, double now)
    {
        var st = s.Style;
        // Only side groups can be right-aligned, tilted or dissolved.
        var side = id is "team" or "events" or "chat";
        var width = id switch { "top" => 1100f, "team" => _teamWidth, "events" or "chat" => _groupWidth[id], _ => 480f };
        // Right-aligned side content is pushed to the right of its box: an events box of 480 with
        // width 360 shifts by 120.
        var shift = !side || !l.Right ? 0f : id == "team" ? _teamBox.W - width : _groupBox[id] - width;
        // Panel units are offset by the pad and shift, then scaled to bitmap pixels.
        var tr = Matrix3x2.CreateTranslation(Pad + shift, Pad) * Matrix3x2.CreateScale(k);
        var contentH = 0f;
        // The same group draw runs twice, once into Shapes and once into Text, with the painter
        // filtering by pass.
        foreach (var (bitmap, pass) in new[] { (l.Shapes, OverlayVisorPass.Shapes), (l.Text, OverlayVisorPass.Text) })
        {
            _dc.Target = bitmap;
            _dc.BeginDraw();
            _dc.Clear(new Color4(0, 0, 0, 0));
            _dc.Transform = tr;
            _p.Base = tr;
            _p.Alpha = 1;
            _p.Pass = pass;
            // Narrowing comes from the debouncer of this group, FixedHeight 0 lets the team panel
            // size itself, and Bare drops the chat plate.
            var draw = new OverlayVisorDraw(_p, st, l.Right, now, width)
            {
                Columns = _teamColumns,
                Narrowing = id == "team" ? _columns.Narrowing : side && _groupDebounce.TryGetValue(id, out var debounce) && debounce.Narrowing,
                Bare = id == "chat" && !s.ChatPlate,
                FixedHeight = s.MembersAutoHeight ? 0 : _teamBox.H,
            };
            contentH = DrawGroup(id, draw, s, now);
            // Ring spots come from the shapes pass and marquee fields from the text pass. Clearing
            // ScrollKey forces the marquee bitmap to be redrawn on this frame.
            if (pass == OverlayVisorPass.Shapes) l.Rings = draw.Rings.ToArray();
            if (pass == OverlayVisorPass.Text)
            {
                l.Scrolls = draw.Scrolls.ToArray();
                l.ScrollTransform = tr;
                l.ScrollKey = "";
            }
            _p.Pass = OverlayVisorPass.All;
            _dc.Transform = Matrix3x2.Identity;
            _p.Base = Matrix3x2.Identity;
            _dc.EndDraw().CheckError();
        }
        // Content cannot exceed the box height the bitmaps were sized for.
        contentH = MathF.Min(contentH, Box[id].H);
        var dissolving = side;
        // Module opacity settings, full when the scene has none for this group.
        var calm = s.ModuleOpacity.GetValueOrDefault(id, OverlayVisorModuleOpacity.Full);
        _dc.Target = l.HazeMask;
        _dc.BeginDraw();
        _dc.Clear(new Color4(0, 0, 0, 0));
        _dc.Transform = tr;
        // The notice haze is a fixed rectangle. Side plates reach 10 units past the content, plus
        // DissolveReach on the open edge: leftwards for right-aligned panels, rightwards
        // otherwise. The dm badge gets no haze.
        if (id == "top")
            _p.Fill(310, 56, 480, 96, new Color4(0, 0, 0, 1), TopHaze(st.Haze * 0.85f, calm.Background));
        else if (id != "dm")
        {
            var reach = dissolving ? DissolveReach : 0f;
            var left = -10f - (l.Right ? reach : 0f);
            if (id != "chat" || s.ChatPlate)
            {
                var (plate, mist) = Plate(calm.Background);
                // The dark plate appears only above background 0.15; the accent mist is drawn at
                // every setting.
                if (plate > 0) _p.Fill(left, -10, width + 20 + reach, contentH + 20, PlateColor(st.Deco), plate);
                _p.Fill(left, -10, width + 20 + reach, contentH + 20, st.Deco, mist);
            }
        }
        _dc.Transform = Matrix3x2.Identity;
        _dc.EndDraw().CheckError();
        DrawDissolveMask(l, tr, width, contentH, dissolving);
        _dc.Target = l.Combined;
        _dc.BeginDraw();
        _dc.Clear(new Color4(0, 0, 0, 0));
        // Blurred haze sits underneath. Bed, shadow, shapes and their additive glow are all dimmed
        // together by the module's decoration opacity.
        DrawOutput(l.HazeBlur);
        WithOpacity(calm.Decoration, () =>
        {
            DrawOutput(l.Bed);
            DrawOutput(l.Shadow);
            _dc.DrawImage(l.Shapes, InterpolationMode.Linear, CompositeMode.SourceOver);
            DrawOutput(l.GameShapeGlow, InterpolationMode.Linear, CompositeMode.Plus);
        });
        _dc.EndDraw().CheckError();
        // Text is composed separately so text opacity can be applied at composite time through
        // TextFade without a redraw.
        _dc.Target = l.TextCombined;
        _dc.BeginDraw();
        _dc.Clear(new Color4(0, 0, 0, 0));
        DrawOutput(l.TextShadow);
        _dc.DrawImage(l.Text, InterpolationMode.Linear, CompositeMode.SourceOver);
        DrawOutput(l.GameTextGlow, InterpolationMode.Linear, CompositeMode.Plus);
        _dc.EndDraw().CheckError();
        // Clears the target so none of these bitmaps is still bound when later drawn as an image.
        _dc.Target = null;
        // Rotation is zeroed and SpaceKey cleared, so Place sets the tilt again this frame for
        // tilted layers. Because a tilt change forces a redraw, a layer that stops tilting is
        // flattened here.
        foreach (var effect in new[] { l.Persp, l.TextPersp, l.MarqueePersp })
            effect.SetValue(PerspectiveRotation, new Vector3(0, 0, 0));
        l.ContentH = contentH;
        l.SpaceKey = "";
        Redraws++;
        return contentH;
    }

    private static List<string> Visible(OverlayVisorScene s)
    {
        // Events and chat count as visible only when they have items; the notice and team follow
        // their flags.
        var visible = new List<string>();
        if (s.ShowTeam) visible.Add("team");
        if (s.ShowEvents && s.Events.Count > 0) visible.Add("events");
        if (s.ShowChat && s.Chat.Count > 0) visible.Add("chat");
        if (s.ShowNotice) visible.Add("top");
        if (s.DirectMessage is not null) visible.Add("dm");
        return visible;
    }

    private void Columns(OverlayVisorScene s, double now)
    {
        // The width left for columns after a 16-unit margin and 10 units between neighbours is
        // shared out in proportion to the basis widths. With four columns summing to 400 in a 480
        // box, 434 / 400 gives a share of 1.085.
        _teamBox = (s.MembersWidth, s.MembersHeight);
        var c = OverlayVisorDraw.MemberColumns;
        float unsized = s.MembersWidth - 16 - 10 * (c.Length - 1);
        var share = unsized / c.Sum(c => c.basis);
        // Every column keeps its own proportional share as its cap.
        var caps = c.Select(c => MathF.Floor(c.basis * share)).ToArray();
        // A fixed width uses those caps directly and resets the debouncer.
        if (!s.MembersAutoWidth)
        {
            _columns.Reset(); _teamColumns = caps; _teamWidth = s.MembersWidth;
            return;
        }
        // Natural widths are measured, clamped to the caps and rounded up, then debounced. The
        // panel is at least as wide as its header and at most the configured width.
        var draw = new OverlayVisorDraw(_p, s.Style, false, now, 480);
        var natural = draw.NaturalColumns(s.Members)
            .Select((w, i) => MathF.Ceiling(MathF.Min(w, caps[i]))).ToArray();
        _columns.Clamp(caps);
        _teamColumns = _columns.Update(natural, now).ToArray();
        _teamWidth = MathF.Min(s.MembersWidth, MathF.Max(
            OverlayVisorDraw.TeamWidth(_teamColumns),
            MathF.Ceiling(draw.HeaderWidth(s))));
    }

    private void GroupWidth(string id, OverlayVisorScene s, double now)
    {
        // Events and chat each carry their own auto flag and cap; the cap is also the box used for
        // right-aligned shifting.
        var (auto, cap) = id == "events"
            ? (s.EventsAutoWidth, s.EventsWidth)
            : (s.ChatAutoWidth, s.ChatWidth);
        _groupBox[id] = cap;
        var d = _groupDebounce[id];
        if (!auto) { d.Reset(); _groupWidth[id] = cap; return; }
        var draw = new OverlayVisorDraw(_p, s.Style, false, now, 480);
        var natural = id == "events" ? draw.EventsNaturalWidth(s) : draw.ChatNaturalWidth(s);
        d.Clamp([cap]);
        // The natural width is clamped to the cap and rounded up before the debouncer smooths it.
        _groupWidth[id] = d.Update([MathF.Ceiling(MathF.Min(natural, cap))], now)[0];
    }

    private static void Chain(ID2D1Effect to, ID2D1Effect from)
    {
        // Connects the output of one effect to input 0 of another; the output wrapper is released
        // here.
        using var image = from.Output;
        to.SetInput(0, image, true);
    }

    private void DrawOutput(
        ID2D1Effect effect,
        InterpolationMode interpolationMode = InterpolationMode.Linear,
        CompositeMode compositeMode = CompositeMode.SourceOver)
    {
        using var image = effect.Output; _dc.DrawImage(image, interpolationMode, compositeMode);
    }

    public OverlayVisorRenderer(ID2D1DeviceContext dc)
    {
        _dc = dc;
        // The painter gets its own DirectWrite factory; the pixel format is used for every layer
        // bitmap.
        _p = new OverlayVisorPainter(dc, DWrite.DWriteCreateFactory<IDWriteFactory5>());
        _pf = new PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied);
    }

    /// <summary>
    /// Paints one frame onto the target. Group layers are redrawn only when their signature
    /// changes; marquees and health rings are redrawn only when their state moves.
    /// </summary>
    public void Render(ID2D1Bitmap1 target, Vector2 offset, OverlayVisorScene s, int pixelWidth, int pixelHeight, double now)
    {
        // Pixels per layout unit for a 1080-tall layout, and the view width in those units:
        // 2560×1440 gives 1.333 and 1920. k is pixels per panel unit after the compact size, and
        // kL the supersampled bitmap scale.
        var scale = pixelHeight / 1080f;
        var viewWidth = pixelWidth / scale;
        var g = Compact * s.Style.SizeFactor; var k = scale * g;
        var kL = k * Supersample;
        (float X, float Y) Around((float X, float Y) pos) => (MathF.Round(pos.X * scale - Pad * k), MathF.Round(pos.Y * scale - Pad * k));
        Build(kL, s.Style);
        var key = s.ShowNotice ? s.NoticeTitle + "|" + s.NoticeBody : "";
        // A new notice restarts the notice clock.
        if (key != _noticeKey) { _noticeKey = key; _noticeAt = key.Length > 0 ? now : double.NegativeInfinity; }
        var visible = Visible(s);
        // Width debouncers run only for visible groups; hidden ones reset so they start fresh when
        // shown.
        if (visible.Contains("team")) Columns(s, now); else _columns.Reset();
        foreach (var id in new[] { "events", "chat" })
            if (visible.Contains(id)) GroupWidth(id, s, now);
            else _groupDebounce[id].Reset();
        // Working copy of the scene's spots; the passes below read RightAligned from it before and
        // after Arrange.
        var eff = new Dictionary<string, OverlayVisorSpot>(s.Spots);
        for (var pass = 0; pass < 2; pass++)
        {
            foreach (var id in visible)
            {
                var l = _layers[id];
                // The notice is never right-aligned; the badge uses its own setting.
                var right = id == "top" ? false : id == "dm" ? s.Badge.RightAligned : eff[id].RightAligned;
                // Only side groups placed freely or in a side slot are tilted.
                var tilt = id is "team" or "events" or "chat" && (eff[id].Free || OverlayVisorLayout.IsSideSlot(eff[id].Slot));
                var calm = s.ModuleOpacity.GetValueOrDefault(id, OverlayVisorModuleOpacity.Full);
                var geometry = Sig(s, id);
                // Everything that changes the bitmaps goes into the signature. Text opacity is
                // left out because it is applied through TextFade at composite time.
                var sig = $"|{right}|{tilt}|{kL}|{s.Style.GetHashCode()}|{s.ChatPlate}|{calm.Background:F3}|{calm.Decoration:F3}";
                var cols = id == "team" ? $"|{string.Join(",", _teamColumns.Select(c => c.ToString("F1")))}|{_columns.Narrowing}|{_teamBox}|{s.MembersAutoHeight}" : "";
                var drag = (id == "events" || id == "chat") ? $"|{_groupWidth[id]:F1}|{_groupBox[id]}|{_groupDebounce[id].Narrowing}" : "";
                // While the notice animates, the time is part of its signature, so it redraws
                // every frame.
                var pulse = id == "top" && OverlayVisorDraw.TopAnimating(now - _noticeAt) ? $"|{now:F3}" : "";
                sig = geometry + sig + cols + drag + pulse;
                if (right != l.Right || tilt != l.Tilt || sig != l.Signature)
                { l.Right = right; l.Tilt = tilt; l.Signature = sig; DrawLayer(id, l, s, kL, now); }
            }
            // Events and chat keep a place when shown or already placed, even while empty, sized
            // from their configured boxes. Chat is at least 104 units tall.
            var pinned = visible.Where(id => id == "team").ToList();
            if (s.ShowEvents || s.EventsPlaced == true) pinned.Add("events");
            if (s.ShowChat || s.ChatPlaced == true) pinned.Add("chat");
            var spots = pinned.ToDictionary(id => id, id => id switch
            {
                "team" => (_teamBox.W * g, _teamBox.H * g),
                "events" => (s.EventsWidth * g, OverlayVisorDraw.EventsBoxHeight(s.EventsCount) * g),
                _ => (s.ChatWidth * g, MathF.Max(104, OverlayVisorDraw.ChatBoxHeight(s.ChatCount) * g)),
            });
            // Positions are layout-unit corners; Sizes are the same spots.
            Positions = OverlayVisorLayout.Arrange(eff, spots, viewWidth);
            Sizes = spots;
            // Settling can move a group to the other side: redraw it once more in that case.
            if (!visible.Any(id => id is "team" or "events" or "chat" && eff[id].RightAligned != _layers[id].Right))
                break;
        }
        // The notice is centred horizontally, near the top or lower when rallying at the bottom:
        // at g = 0.53 the top case is 84 − 31.8 = 52.2.
        if (visible.Contains("top")) Positions["top"] = (viewWidth / 2f - 1100 * g / 2, s.RallyBottom ? 858 - 180 * g : 84 - 60 * g);
        if (visible.Contains("dm"))
        {
            var w = 480 * g; var h = 30 * g;
            var (x, y) = s.Badge.Free ? s.Badge.Corner(w, h) : OverlayVisorLayout.DirectMessageBadge(w, h, viewWidth);
            // The badge may run off the left edge by its own width but is held between rows 8 and
            // 1072 − h.
            Positions["dm"] = (Math.Clamp(x, -w, viewWidth), Math.Clamp(y, 8, 1072 - h));
            Sizes["dm"] = (w, h);
        }
        _intro = (s.OpenAt, s.CloseAt);
        foreach (var id in visible)
        {
            // Group calm times scene opacity, clamped to 0..1, drives the panel; text and marquee
            // are further scaled by the module text opacity.
            var calm = Math.Clamp(id switch { "team" => s.TeamCalm, "events" => s.EventsCalm, "chat" => s.ChatCalm, "top" => s.NoticeCalm, _ => 1f } * s.Opacity, 0f, 1f);
            var text = s.ModuleOpacity.GetValueOrDefault(id, OverlayVisorModuleOpacity.Full).Text;
            _layers[id].Fade.Value = calm;
            _layers[id].TextFade.Value = _layers[id].MarqueeFade.Value = calm * Math.Clamp(text, 0f, 1f);
        }
        // Per-frame live flags are rebuilt below from each visible layer.
        _scrolling = false; ScrollFields = 0;
        _ringsBusy = false; LastFrameRingComposed = false;
        Dictionary<string, OverlayVisorMember>? byName = null;
        if (visible.Contains("team") && _layers.TryGetValue("team", out var teamL))
        {
            // Drop motion for a ring that left the panel.
            var onPanel = teamL.Rings.Select(r => r.Key).ToHashSet();
            foreach (var gone in _ringMotion.Keys.Where(name => !onPanel.Contains(name)).ToList()) _ringMotion.Remove(gone);
        }
        foreach (var id in visible)
        {
            var l = _layers[id];
            // A layer with nothing live has its marquee bitmaps cleared once, then is skipped.
            if (l.Scrolls.Length == 0 && l.Rings.Length == 0)
            {
                if (l.LiveDrawn) ClearLive(l);
                continue;
            }
            if (l.Scrolls.Length > 0) { _scrolling = true; ScrollFields += l.Scrolls.Length; }
            var offsets = ScrollOffsets(l.Scrolls, now);
            // Member lookup is built once per frame; the first member with a given name wins.
            if (l.Rings.Length > 0 && byName is null)
                byName = s.Members.GroupBy(m => m.Name).ToDictionary(group => group.Key, group => group.First());
            var rings = new OverlayVisorDraw.HealthLook[l.Rings.Length];
            var busy = false;
            for (var r = 0; r < l.Rings.Length; r++)
            {
                var ring = l.Rings[r];
                // A member absent from the scene falls back to the copy captured when the layer
                // was drawn.
                var (look, moving) = StepRing(ring.Key, byName!.GetValueOrDefault(ring.Key, ring.Member), now);
                rings[r] = look; busy |= moving;
            }
            _ringsBusy |= busy;
            // Marquee state key: offsets to quarter units and ring looks rounded to coarse steps.
            // An unchanged key skips the redraw.
            var state = string.Join(",", offsets.Select(o => MathF.Round(o * 4))) + "|" + string.Join(",", rings.Select(r => $"{r.Vitals}{(r.Fraction > 0.5f ? 2 : r.Fraction >= 0.25f ? 1 : 0)}{MathF.Round(r.Fraction * 240)}:{MathF.Round(r.Alpha * 40)}:{MathF.Round(r.Flash * 40)}:{MathF.Round(r.Glow * 40)}"));
            // While anything moves, each layer is redrawn at most once per 1/30 s.
            if (state == l.ScrollKey || ((_scrolling | busy) && now - l.ScrollAt < 1 / 30.0 && l.ScrollKey.Length > 0)) continue;
            l.ScrollKey = state; l.ScrollAt = now; ScrollRedraws++;
            DrawScrolls(l, offsets, rings, s.Style);
        }
        Tilted.Clear();
        // Tilt is applied only to tilted groups that received a position; Tilted records each
        // one's alignment.
        foreach (var id in visible)
            if (_layers[id].Tilt && Positions.TryGetValue(id, out var pos))
            { Place(_layers[id], Around(pos), s.Style.Tilt, s.Style.Distance, scale, pixelWidth, pixelHeight); Tilted[id] = _layers[id].Right; }
        _dc.Target = target;
        _dc.BeginDraw();
        _dc.Clear(new Color4(0, 0, 0, 0));
        var at = Matrix3x2.CreateTranslation(offset);
        // Positive infinity means no open has happened and negative infinity no close, so neither
        // window matches.
        var introNow = double.IsFinite(s.OpenAt) ? now - s.OpenAt : double.PositiveInfinity;
        var closeNow = double.IsFinite(s.CloseAt) ? now - s.CloseAt : double.NegativeInfinity;
        var opening = introNow >= 0 && introNow < Durations.Open + 0.1;
        var closing = closeNow >= 0 && closeNow < Durations.Close + 0.1;
        if (opening || closing)
        {
            _dc.Transform = at;
            // The bracket is drawn in target pixels at the offset, with the inactive direction
            // passed as infinity.
            DrawBracket(s, opening ? introNow : double.PositiveInfinity, closing ? closeNow : double.NegativeInfinity, pixelWidth, pixelHeight);
        }
        foreach (var id in Order)
        {
            if (!visible.Contains(id) || !Positions.TryGetValue(id, out var pos)) continue;
            if (Only is not null && id != Only) continue;
            var p = Around(pos);
            // Half scale shows the supersampled bitmaps at their target size.
            _dc.Transform = Matrix3x2.CreateScale(0.5f) * Matrix3x2.CreateTranslation(p.X, p.Y) * at;
            // Once CloseAt has passed, groups always take this path, and their fx reach zero
            // within 0.1 s, so a closed overlay draws no groups.
            if (closeNow >= 0 | opening)
            {
                if (id == "team") IntroFrames++;
                if (id is "team" or "events" or "chat") DrawPanelOnBeat(_layers[id], kL, _dc.Transform, introNow, closeNow);
                else
                {
                    var centre = CentreGroupFx(introNow, closeNow);
                    if (centre.Panel > 0 || centre.Text > 0) DrawFx(_layers[id], centre, kL, _dc.Transform);
                }
                continue;
            }
            // Outside the intro, panel and text are drawn from their fade chains, and the marquee
            // only for layers with live fields.
            DrawOutput(_layers[id].Fade, InterpolationMode.HighQualityCubic);
            DrawOutput(_layers[id].TextFade, InterpolationMode.HighQualityCubic);
            if (_layers[id].Scrolls.Length > 0 || _layers[id].Rings.Length > 0)
            {
                DrawOutput(_layers[id].MarqueeFade, InterpolationMode.HighQualityCubic);
                LastFrameRingComposed |= id == "team" && _layers[id].RingLive && _layers[id].Rings.Length > 0;
            }
        }
        _dc.Transform = Matrix3x2.Identity;
        _dc.EndDraw().CheckError();
        _dc.Target = null;
    }

    private void DrawDissolveMask(Layer l, Matrix3x2 tr, float width, float h, bool dissolving)
    {
        // Opaque over the panel, ramping to transparent across the reach beyond its open edge.
        _dc.Target = l.DissolveMask;
        _dc.BeginDraw();
        // A non-dissolving mask is fully opaque, so the alpha mask passes the layer unchanged.
        _dc.Clear(new Color4(0, 0, 0, dissolving ? 0 : 1));
        if (dissolving)
        {
            _dc.Transform = tr;
            // Solid over the panel side of the open edge, then a ramp to clear over DissolveReach.
            // Left-aligned width 400 is solid up to 400 and fades over 400..456; right-aligned is
            // solid from 0 and fades over −56..0.
            var begin = l.Right ? 0 : width;
            var end = l.Right ? -DissolveReach : width + DissolveReach;
            using var solid = _dc.CreateSolidColorBrush(new Color4(1, 1, 1, 1));
            using (var stops = _dc.CreateGradientStopCollection(new GradientStop[] { new(0, new Color4(1, 1, 1, 1)), new(1, new Color4(1, 1, 1, 0)) }))
            using (var ramp = _dc.CreateLinearGradientBrush(new LinearGradientBrushProperties(new Vector2(begin, 0), new Vector2(end, 0)), stops))
            {
                _dc.FillRectangle(l.Right ? new Rect(begin, -2000, 2000, 4000) : new Rect(-2000, -2000, 2000 + begin, 4000), solid);
                _dc.FillRectangle(new Rect(MathF.Min(begin, end), -2000, DissolveReach, 4000), ramp);
            }
            _dc.Transform = Matrix3x2.Identity;
        }
        _dc.EndDraw().CheckError();
        _dc.Target = null;
    }

    /// <summary>
    /// Tilts one layer's perspective effects about the screen centre, rotating around its anchored
    /// edge. <paramref name="corner"/> is the layer's placement on the target.
    /// </summary>
    private static void Place(Layer l, (float X, float Y) corner, float degrees, float distance, float scale, int pixelWidth, int pixelHeight)
    {
        // Perspective values are set only when placement or settings change.
        var key = $"{corner.X}|{corner.Y}|{degrees}|{distance}|{scale}|{pixelWidth}|{pixelHeight}|{l.Right}";
        if (key == l.SpaceKey) return;
        l.SpaceKey = key;
        // Distance in bitmap pixels from the layer to the screen edge it is anchored to, so it
        // rotates about that edge. The centre is the screen centre in the same pixels, which keeps
        // the vanishing point shared by all groups.
        var u = ((l.Right ? pixelWidth : 0) - corner.X) * 2;
        var centre = new Vector2((pixelWidth / 2f - corner.X) * 2, (pixelHeight / 2f - corner.Y) * 2);
        foreach (var effect in new[] { l.Persp, l.TextPersp, l.MarqueePersp })
        {
            // Depth scales with screen and supersample; right-aligned groups rotate the opposite
            // way.
            effect.SetValue(PerspectiveDepth, distance * scale * Supersample);
            effect.SetValue(PerspectiveOrigin, centre);
            effect.SetValue(PerspectiveRotationOrigin, new Vector3(u, centre.Y, 0));
            effect.SetValue(PerspectiveRotation, new Vector3(0, l.Right ? -degrees : degrees, 0));
        }
    }

    /// <summary>
    /// Marquee speed in panel units per second, hold at the start and at the end in seconds; the
    /// return runs at three times the speed.
    /// </summary>
    private const float ScrollSpeed = 28f;
    private const float ScrollTail = 8f;
    private const float ScrollHold = 1.75f;
    private const float ScrollEndHold = 1f;

    /// <summary>
    /// One marquee cycle: hold, travel, hold at the end, then a faster return.
    /// </summary>
    internal static float ScrollRun(OverlayVisorDraw.ScrollField f) => ScrollHold + (f.TextW - f.W + 8) / ScrollSpeed + ScrollEndHold + (f.TextW - f.W + 8) / (3 * ScrollSpeed);

    /// <summary>
    /// Text 200 wide in a 150 field gives head 58, so a run lasts 1.75 + 2.07 + 1 + 0.69 ≈ 5.51 s.
    /// At 3.0 s into it the offset is (3.0 − 1.75) × 28 = 35.
    /// </summary>
    internal static float[] ScrollOffsets(IReadOnlyList<OverlayVisorDraw.ScrollField> fields, double now)
    {
        var offsets = new float[fields.Count];
        // Fields alternate between two lanes; the fields of one lane take turns, each giving way to the next.
        foreach (var lane in fields.Select((f, i) => (f, i)).OrderBy(x => x.f.Row).ThenBy(x => x.f.Order)
                     .Select((x, n) => (x, lane: n % 2)).GroupBy(y => y.lane, y => y.x))
        {
            // Fields sorted by row then order alternate between two lanes. A lane runs its fields
            // one after another, the second lane 2.3 s later, and fields not currently running
            // stay at offset 0.
            var group = lane.ToArray();
            var total = group.Sum(x => ScrollRun(x.f));
            var clock = (float)((now + lane.Key * 2.3) % total);
            foreach (var x in group)
            {
                var run = ScrollRun(x.f);
                if (clock >= run) { clock -= run; continue; }
                var head = x.f.TextW - x.f.W + 8;
                var travel = head / ScrollSpeed;
                offsets[x.i] = clock < ScrollHold ? 0
                    : clock < ScrollHold + travel ? (clock - ScrollHold) * ScrollSpeed
                    : clock < ScrollHold + travel + ScrollEndHold ? head
                    : MathF.Max(0, head - (clock - ScrollHold - travel - ScrollEndHold) * ScrollSpeed * 3);
                // Only the field whose turn it is moves; the rest of the lane keeps its zero
                // offset.
                break;
            }
        }
        return offsets;
    }

    /// <summary>Clears a layer's marquee bitmaps once it no longer has anything live to show.</summary>
    private void ClearLive(Layer l)
    {
        foreach (var bitmap in new[] { l.Marquee, l.MarqueeCombined })
        {
            _dc.Target = bitmap;
            _dc.BeginDraw();
            _dc.Clear(new Color4(0, 0, 0, 0));
            _dc.EndDraw().CheckError();
        }
        _dc.Target = null;
        // An empty ScrollKey makes the next live state redraw.
        l.LiveDrawn = false; l.RingLive = false; l.ScrollKey = "";
        LiveClears++;
    }

    private void DrawScrolls(Layer l, float[] offsets, OverlayVisorDraw.HealthLook[] rings, OverlayVisorStyle st)
    {
        l.LiveDrawn = true;
        // RingLive is set when any ring is not alive; Render counts it only for the team panel.
        l.RingLive = rings.Any(r => r.Vitals != OverlayVisorVitals.Alive);
        _dc.Target = l.Marquee;
        _dc.BeginDraw();
        _dc.Clear(new Color4(0, 0, 0, 0));
        // The text pass transform is reused so marquee fields line up with the static text.
        _dc.Transform = l.ScrollTransform;
        _p.Base = l.ScrollTransform;
        _p.Alpha = 1;
        for (var i = 0; i < l.Scrolls.Length; i++)
        {
            var f = l.Scrolls[i]; var o = offsets[i];
            var span = f.TextW - f.W + 8;
            // Each edge fades only while text runs past it.
            var feather = MathF.Min(0.45f, 12 / f.W);
            var noToMatter = o > 0.5f ? 0f : 1f;
            var fullBackground = o < span - 0.5f ? 0f : 1f;
            using (var stops = _dc.CreateGradientStopCollection(new GradientStop[] { new(0, new Color4(1, 1, 1, noToMatter)), new(feather, new Color4(1, 1, 1, 1)), new(1 - feather, new Color4(1, 1, 1, 1)), new(1, new Color4(1, 1, 1, fullBackground)) }))
            using (var fade = _dc.CreateLinearGradientBrush(new LinearGradientBrushProperties(new Vector2(f.X, 0), new Vector2(f.X + f.W, 0)), stops))
            {
                // The clip band is 1.7 times the drawn font size plus 4 units above and below.
                var top = f.Y - 4; var bottom = f.Y + OverlayVisorPainter.DrawnSize(f.Run.Size) * 1.7f + 4;
                _dc.PushLayer(new LayerParameters1 { ContentBounds = new RawRectF(f.X, top, f.X + f.W, bottom), MaskAntialiasMode = AntialiasMode.PerPrimitive,
                    MaskTransform = Matrix3x2.Identity, Opacity = 1, OpacityBrush = fade, LayerOptions = LayerOptions1.None }, null);
                // The run is drawn shifted left by its offset through the opacity brush of the
                // layer.
                _p.Draw(f.Run, f.X - o, f.Y); _dc.PopLayer();
            }
        }
        _dc.Transform = Matrix3x2.Identity; _p.Base = Matrix3x2.Identity;
        _dc.EndDraw().CheckError();
        // The rings are drawn onto the combined marquee bitmap only.
        _dc.Target = l.MarqueeCombined;
        _dc.BeginDraw();
        _dc.Clear(new Color4(0, 0, 0, 0));
        // Marquee text gets its shadow; rings are then painted over it without one.
        DrawOutput(l.MarqueeShadow);
        _dc.DrawImage(l.Marquee, InterpolationMode.Linear, CompositeMode.SourceOver);
        _dc.Transform = l.ScrollTransform;
        _p.Base = l.ScrollTransform; _p.Alpha = 1; _p.Pass = OverlayVisorPass.All;
        for (var i = 0; i < l.Rings.Length; i++) OverlayVisorDraw.HealthRing(_p, st, l.Rings[i].X, l.Rings[i].Y, rings[i]);
        _dc.Transform = Matrix3x2.Identity;
        _p.Base = Matrix3x2.Identity;
        _dc.EndDraw().CheckError();
        _dc.Target = null;
    }

    /// <summary>Where a window pixel lands once the perspective is applied, for the checks.</summary>
    internal static Vector2 SpacePoint(bool right, float u, float y, float degrees, float distance, int w, int h)
    { var a=degrees*MathF.PI/180;var px=right?w-u*MathF.Cos(a):u*MathF.Cos(a);var f=distance/(distance+u*MathF.Sin(a));return new(w/2f+(px-w/2f)*f,h/2f+(y-h/2f)*f); }

    public void Dispose()
    {
        // The shared intro effects go first, then every layer and the painter.
        DisposeFx();
        foreach (var layer in _layers.Values) layer.Dispose();
        _layers.Clear();
        _p.Dispose();
    }

    /// <summary>
    /// Owns every bitmap and effect for one group, filled by Build and released in Dispose, plus
    /// the cache keys that decide when each part is redrawn.
    /// </summary>
    private sealed class Layer : IDisposable
    {
        public required ID2D1Bitmap1 Shapes;
        public required ID2D1Bitmap1 Text;
        public required ID2D1Bitmap1 Combined;
        public required ID2D1Bitmap1 TextCombined;
        public required ID2D1Bitmap1 HazeMask;
        public required Composite Both;
        public required Shadow Shadow;
        public required Shadow Bed;
        public required Shadow TextShadow;
        public required ColorMatrix Bright;
        public required ColorMatrix TextBright;
        public required GaussianBlur Near;
        public required GaussianBlur HazeBlur;
        public required GaussianBlur TextNear;
        public required Opacity GameShapeGlow;
        public required Opacity GameTextGlow;
        public required ID2D1Bitmap1 DissolveMask;
        public required ID2D1Effect Dissolve;
        public required ID2D1Effect Persp;
        public required ID2D1Effect TextPersp;
        public required ID2D1Effect MarqueePersp;
        public required Opacity Fade;
        public required Opacity TextFade;
        public required Opacity MarqueeFade;
        public required ID2D1Bitmap1 Marquee;
        public required ID2D1Bitmap1 MarqueeCombined;
        public required Shadow MarqueeShadow;
        /// <summary>
        /// LiveDrawn marks marquee bitmaps holding content; RingLive marks a drawn ring that was
        /// not alive.
        /// </summary>
        public bool LiveDrawn;
        public bool RingLive;
        public bool Right;
        public bool Tilt;
        /// <summary>
        /// Fields and ring spots captured by the last DrawLayer, drawn at ScrollTransform.
        /// </summary>
        public OverlayVisorDraw.ScrollField[] Scrolls = [];
        public OverlayVisorDraw.RingSpot[] Rings = [];
        public Matrix3x2 ScrollTransform = Matrix3x2.Identity;
        /// <summary>
        /// State key and time of the last marquee draw; an empty key forces a redraw.
        /// </summary>
        public string ScrollKey = "";
        public double ScrollAt = double.NegativeInfinity;
        /// <summary>
        /// Signature of the last full redraw, and the last perspective placement key.
        /// </summary>
        public string Signature = "";
        public string SpaceKey = "";
        /// <summary>
        /// Content height of the last draw, used for the length of the wipe line.
        /// </summary>
        public float ContentH = 100f;

        public void Dispose()
        {
            // Each bitmap and effect is disposed once.
            foreach (var item in new IDisposable[]
                     {
                         Shapes, Text, Combined, TextCombined, HazeMask, Both, Shadow, Bed, TextShadow, Bright, Near, HazeBlur,
                         Persp, TextPersp, Fade, TextFade, MarqueePersp, MarqueeFade, Marquee, MarqueeCombined, MarqueeShadow,
                         TextBright, TextNear, GameShapeGlow, GameTextGlow, DissolveMask, Dissolve,
                     })
                item.Dispose();
        }
    }

    /// <summary>
    /// Motion of one health ring across frames, advanced by StepRing.
    /// </summary>
    private sealed class RingMotion
    {
        /// <summary>
        /// Last seen vitals, the health target, the fraction shown, when vitals last changed and
        /// when the ring last stepped.
        /// </summary>
        public OverlayVisorVitals Vitals;
        public float Target;
        public float Shown;
        public double Since;
        public double Last;
        public bool Seen;
        /// <summary>
        /// Reviving holds until the fill completes; Loss sums drops towards the flash threshold.
        /// </summary>
        public bool Reviving;
        public float Loss;
        /// <summary>
        /// Start times of the current flash and glow; negative infinity means none.
        /// </summary>
        public double FlashAt = double.NegativeInfinity;
        public double GlowAt = double.NegativeInfinity;
    }
}
