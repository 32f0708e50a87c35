/*
 * Renders preview panel chrome straight into a DrawingContext. OnRender draws the Module panel
 * itself and passes every other ChromeKind to DrawRibbon, which picks the event rail, the ordered
 * notice or the generic ribbon, and below full RevealProgress draws a clipped partial reveal.
 * Outlines, plates and strokes are rebuilt each render from ActualWidth, ActualHeight and
 * RibbonHeight. Light geometry (LightRail sweeps, glow paths, the edge clip) and the pre-rendered
 * glow drawing are cached and rebuilt only when their size, kind or join keys change; SetJoins
 * clears both caches. Nothing here invalidates the visual, so new property values such as
 * MotionSeconds appear only on the next render, and CreateDrawing captures the same output as a
 * DrawingGroup.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GarreRa.DesignPreviews.VerdictNext;

/// <summary>
/// All output comes from OnRender, and the public settings are plain auto-properties, so assigning
/// one does not redraw the element by itself.
/// </summary>
internal sealed class VerdictModule : FrameworkElement
{
    /// <summary>
    /// A polyline measured by arc length, used to place animated light along chrome edges. Bands
    /// cuts nested sub-paths around a moving head, and drawing pen i of a Pens layer over band i
    /// stacks translucency into a bell-shaped brightness around that head. StartFade and EndFade
    /// are opacity masks that dim the light near each end. The point array must not be empty,
    /// because the constructor reads its first and last entries.
    /// </summary>
    private sealed class LightRail
    {
        /// <summary>
        /// Bands and CreateLayer both index 0..BandCount-1, so band i and pen i always pair up.
        /// </summary>
        private const int BandCount = 32;
        private readonly Point[] _points;
        /// <summary>
        /// _distances[i] is the arc length from the first point to _points[i]; _distances[0] stays
        /// 0.
        /// </summary>
        private readonly double[] _distances;
        internal double Length { get; }
        internal Brush StartFade { get; }
        internal Brush EndFade { get; }

        /// <summary>
        /// Builds one pen per band so that stacked bands composite to a linear alpha ramp. Band 0
        /// is the widest and is drawn first, so a point lying inside bands 0..m-1 receives pens
        /// 0..m-1 in that order.
        /// </summary>
        private static Pen[] CreateLayer(byte r, byte g, byte b, double alpha, double width)
        {
            var layer = new Pen[BandCount];
            for (var i = 0; i < BandCount; i++)
            {
                // Chosen so that a + c·(1 - a) steps the running alpha from i·alpha/N to
                // (i+1)·alpha/N. Example with alpha 0.95 and N 32: band 0 gets 0.0297, band 31
                // gets 0.0297/0.0797 ≈ 0.373, and after all 32 the total is exactly 0.95.
                var coverage = alpha / BandCount / (1 - alpha * i / BandCount);
                var pen = new Pen(AlphaBrush(r, g, b, coverage), width)
                {
                    LineJoin = PenLineJoin.Round,
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                };
                // Frozen pens are read-only, so every LightRail draw can reuse the same static
                // instances.
                pen.Freeze();
                layer[i] = pen;
            }
            return layer;
        }

        /// <summary>
        /// Five light layers, from a wide faint halo to a narrow near-opaque core. Draw code loops
        /// over these layers in order, each across the same bands, so the wider layers go down
        /// first and the cores land on top. The dock flow skips the first two layers.
        /// </summary>
        internal static readonly Pen[][] Pens =
        [
            CreateLayer(0xC9, 0xE4, 0xF7, 0.14, 15),
            CreateLayer(0xDA, 0xED, 0xFA, 0.34, 10),
            CreateLayer(0xEC, 0xF7, 0xFF, 0.58, 6),
            CreateLayer(0xFF, 0xFF, 0xFF, 0.95, 3.6),
            CreateLayer(0xFF, 0xFF, 0xFF, 0.98, 1.3),
        ];

        /// <summary>
        /// Precomputes cumulative arc lengths so PointAt and Slice can map a distance to a
        /// position. Example: points (0,0), (30,40), (30,100) give distances 0, 50, 110 and Length
        /// 110. StartFade then spans from the first point to 11 units along the rail, and EndFade
        /// from the last point back to distance 96.
        /// </summary>
        internal LightRail(Point[] points)
        {
            _points = points;
            _distances = new double[points.Length];
            for (var i = 1; i < points.Length; i++)
            {
                _distances[i] = _distances[i - 1] + (points[i] - points[i - 1]).Length;
            }
            Length = _distances[^1];
            StartFade = TerminalFade(points[0], PointAt(11));
            EndFade = TerminalFade(points[^1], PointAt(Length - 14));
        }

        /// <summary>
        /// Opacity mask in absolute coordinates, so it lines up with the rail's own points. Its
        /// alpha runs from 255·Smooth(0) at dark to 255·Smooth(1) at full, sampled in 13 stops at t
        /// = 0, 1/12, …, 1; only alpha matters when it is used as a mask. Past either end point the
        /// brush keeps the edge stop under the default pad spread, so the rest of the rail takes
        /// the final stop's alpha.
        /// </summary>
        private static Brush TerminalFade(Point dark, Point full)
        {
            var gradient = new LinearGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                StartPoint = dark,
                EndPoint = full,
            };
            for (var i = 0; i <= 12; i++)
            {
                var t = i / 12.0;
                gradient.GradientStops.Add(new GradientStop(
                    System.Windows.Media.Color.FromArgb(
                        (byte)Math.Round(byte.MaxValue * LightingTimeline.Smooth(t)),
                        byte.MaxValue, byte.MaxValue, byte.MaxValue),
                    t));
            }
            gradient.Freeze();
            return gradient;
        }

        /// <summary>
        /// Returns BandCount slices around head, widest first. Band i reaches z =
        /// sqrt(-2·ln((i+0.5)/32)) tail sigmas behind and lead sigmas ahead, so z runs from about
        /// 2.88 for band 0 down to about 0.18 for band 31. A point d sigmas away lies in roughly
        /// 32·exp(-d²/2) bands, so with CreateLayer's linear stacking the light follows a Gaussian,
        /// stretched by tailSigma behind and leadSigma ahead. Entries are null where a slice falls
        /// off the rail.
        /// </summary>
        internal Geometry[] Bands(double head, double tailSigma, double leadSigma)
        {
            var bands = new Geometry[BandCount];
            for (var i = 0; i < BandCount; i++)
            {
                var z = Math.Sqrt(-2 * Math.Log((i + 0.5) / BandCount));
                bands[i] = Slice(head - tailSigma * z, head + leadSigma * z);
            }
            return bands;
        }

        /// <summary>
        /// Clamps the range to the rail and returns null for spans under 0.001, which callers skip.
        /// The path starts and ends at interpolated points and keeps only the vertices strictly
        /// inside the range, so corners stay sharp. Example: with distances 0, 50, 110, Slice(40,
        /// 80) yields the point at 40, the vertex at 50 and the point at 80.
        /// </summary>
        private Geometry? Slice(double start, double end)
        {
            start = Math.Clamp(start, 0, Length);
            end = Math.Clamp(end, 0, Length);
            if (end - start < 0.001) return null;
            var points = new List<Point> { PointAt(start) };
            for (var i = 1; i < _points.Length - 1; i++)
            {
                if (_distances[i] > start && _distances[i] < end) points.Add(_points[i]);
            }
            points.Add(PointAt(end));
            return Shape(false, points.ToArray());
        }

        /// <summary>
        /// Scans for the first segment whose end distance is at least the query and interpolates
        /// within it; queries past Length return the last point. Example: with distances 0, 50, 110
        /// a query of 80 picks the second segment with amount (80 - 50)/60 = 0.5.
        /// </summary>
        private Point PointAt(double distance)
        {
            for (var i = 1; i < _points.Length; i++)
            {
                if (distance <= _distances[i])
                {
                    var segment = _distances[i] - _distances[i - 1];
                    var amount = (distance - _distances[i - 1]) / segment;
                    return _points[i - 1] + (_points[i] - _points[i - 1]) * amount;
                }
            }
            return _points[^1];
        }
    }

    /// <summary>
    /// Frozen brushes shared by every instance; MakeBrush freezes each one, so none can be changed
    /// later.
    /// </summary>
    private static readonly Brush White = MakeBrush("#E5EAEE");
    private static readonly Brush Gray = MakeBrush("#8997A2");
    private static readonly Brush Inner = MakeBrush("#39434C");
    private static readonly Brush Red = MakeBrush("#F12D3F");
    private static readonly Brush DarkRed = MakeBrush("#762333");
    private static readonly Brush Content = MakeBrush("#D3DAE0");
    private static readonly Typeface Heading = new(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Body = new("Microsoft YaHei UI");
    private static readonly Typeface Utility = new("Segoe UI");

    /// <summary>
    /// Sample text is drawn only when this is true.
    /// </summary>
    public bool ShowSample { get; set; }
    /// <summary>
    /// PanelOpacity scales the dark fills, and ChromeOpacity scales strokes, plates and light; each
    /// use clamps them to 0..1.
    /// </summary>
    public double PanelOpacity { get; set; } = 0.88;
    public double ChromeOpacity { get; set; } = 1;
    public bool ShowDetails { get; set; } = true;
    /// <summary>
    /// Most uses clamp these to 0..1, and a value of 0 or less skips the matching effect.
    /// </summary>
    public double GlowStrength { get; set; } = 0.8;
    public double SweepStrength { get; set; } = 0.95;
    /// <summary>
    /// Cached light rails: _noticeSweeps, _eventSweeps and _dockSweep are rebuilt when their size
    /// tuple below changes, and _rails and _glowPaths when _lightGeometryKey changes.
    /// </summary>
    private LightRail[] _noticeSweeps = [];
    private LightRail[] _rails = [];
    private Point[][] _glowPaths = [];
    /// <summary>
    /// JoinY and JoinOpacity describe the first join, and any further joins live in _extraJoins.
    /// Every join drawing path first checks JoinY &gt; 0, so a JoinY of zero or less hides the
    /// extras too.
    /// </summary>
    public double JoinOpacity { get; set; } = 1;
    public double JoinY { get; set; }
    private (double Y, double Opacity)[] _extraJoins = [];
    internal EventRailTextLayout[] EventContentLayouts { get; set; } = [];
    private LightRail[] _eventSweeps = [];
    /// <summary>
    /// Nullable, so the first render always builds the rails; the tuples are compared by value.
    /// </summary>
    private (double W, double H)? _noticeSweepSize;
    private (double W, double H)? _eventSweepSize;
    private (double W, double H)? _dockSweepSize;
    private LightRail? _dockSweep;
    /// <summary>
    /// Clamped to 0..1 in DrawRibbon, where 0 or less draws nothing for ribbon kinds.
    /// </summary>
    public double RevealProgress { get; set; } = 1;
    /// <summary>
    /// _glowKey guards _glowDrawing, and _lightGeometryKey guards _rails, _glowPaths and _edgeClip.
    /// Both are filled from width, height, Kind, JoinY and JoinOpacity; the glow key also holds the
    /// clamped strength.
    /// </summary>
    private (double W, double H, ChromeKind Kind, double Y0, double Y1, double Glow)? _glowKey;
    private (double W, double H, ChromeKind Kind, double Y0, double Y1)? _lightGeometryKey;
    private DrawingGroup? _glowDrawing;
    private Geometry? _edgeClip;

    /// <summary>
    /// Pixel snapping and layout rounding, together with the 7.5 and .5 offsets used throughout,
    /// centre one-unit strokes on device pixels.
    /// </summary>
    public VerdictModule()
    {
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
    }

    /// <summary>
    /// Parses a #RRGGBB string through ColorConverter and freezes the result; a string it cannot
    /// parse throws. Several paths call this on every render for the panel fill, so each call makes
    /// a new brush.
    /// </summary>
    internal static Brush MakeBrush(string hex)
    {
        var brush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Builds one figure from the first point through the rest. closed sets both filling and
    /// closing, so open shapes are stroke-only polylines and closed ones are filled polygons. Every
    /// segment is stroked without smooth joins, and the result is frozen. An empty array throws on
    /// points[0].
    /// </summary>
    private static StreamGeometry Shape(bool closed, params Point[] points)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(points[0], closed, closed);
            context.PolyLineTo(points.Skip(1).ToArray(), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Open polyline drawn with a miter-joined pen, made anew on each call.
    /// </summary>
    private static void Stroke(DrawingContext dc, Brush color, double thickness, params Point[] points)
    {
        var pen = new Pen(color, thickness) { LineJoin = PenLineJoin.Miter };
        dc.DrawGeometry(null, pen, Shape(false, points));
    }

    /// <summary>
    /// Filled closed polygon with no outline.
    /// </summary>
    private static void Plate(DrawingContext dc, Brush color, params Point[] points) =>
        dc.DrawGeometry(color, null, Shape(true, points));

    /// <summary>
    /// Announcement reveal driven by NoticeChromeFrame. Anchor fades the whole notice, Span spreads
    /// the panel from an 88-unit centre strip to the full width, Aperture opens a horizontal clip
    /// from the centre line, and Content fades in the marker glyphs. Example at width 400: Span 0
    /// puts the wings at 156 and 244, Span 0.5 at 82 and 318, and Span 1 at 8 and 392. Light sweeps
    /// start only once Span reaches 1.
    /// </summary>
    private void DrawOrderedNotice(DrawingContext dc, double progress)
    {
        var frame = NoticeChromeFrame.At(progress);
        if (frame.Anchor <= 0) return;
        var w = ActualWidth; var h = RibbonHeight; var centre = h / 2;
        var mid = w / 2;
        var leftWing = 8 + (mid - 52) * (1 - frame.Span);
        var rightWing = w - leftWing;
        var top = 8.0; var bottom = h - 8;
        // Corner plate length: at most 84, and at most half of what is left after 24 units, so the
        // mirrored plate ends stay at least 24 apart. Example: wings at 156 and 244 give (88 -
        // 24)/2 = 32.
        var join = Math.Min(84, (rightWing - leftWing - 24) / 2);
        // Half-height of the clip around the centre line. At Aperture 1 it reaches 14 units past
        // the top and bottom of the control, so the whole panel and its plates show.
        var aperture = (h / 2 + 14) * frame.Aperture;
        var screen = Shape(true,
            new Point(leftWing + 12, top), new Point(rightWing - 12, top),
            new Point(rightWing, top + 12), new Point(rightWing, bottom - 12),
            new Point(rightWing - 12, bottom), new Point(leftWing + 12, bottom),
            new Point(leftWing, bottom - 12), new Point(leftWing, top + 12));
        // The .001 floor keeps the clip height positive when Aperture is 0.
        dc.PushClip(new RectangleGeometry(new Rect(0, centre - aperture, w, Math.Max(.001, aperture * 2))));
        // Fill and chrome get separate opacity pushes, so PanelOpacity and ChromeOpacity act on
        // their own; Anchor scales both.
        dc.PushOpacity(Math.Clamp(PanelOpacity, 0, 1) * frame.Anchor);
        dc.DrawGeometry(MakeBrush("#0B1015"), null, screen);
        dc.Pop();
        // This push and the clip above stay open through the content block and are closed by the
        // two pops after it.
        dc.PushOpacity(Math.Clamp(ChromeOpacity, 0, 1) * frame.Anchor);
        dc.DrawGeometry(null, new Pen(Gray, .85), screen);
        // One top-left corner plate is drawn four times. The mirror transforms flip it about the
        // panel's horizontal centre (leftWing+rightWing) and about y=h/2, to reach the other
        // three corners.
        for (var horizontal = 0; horizontal < 2; horizontal++)
            for (var vertical = 0; vertical < 2; vertical++)
            {
                if (horizontal == 1) dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, leftWing + rightWing, 0));
                if (vertical == 1) dc.PushTransform(new MatrixTransform(1, 0, 0, -1, 0, h));
                Plate(dc, White,
                    new Point(leftWing - .5, 20), new Point(leftWing + 12, 7.5), new Point(leftWing + join, 7.5),
                    new Point(leftWing + join - 4, 11), new Point(leftWing + 14, 11),
                    new Point(leftWing + 3, 22), new Point(leftWing + 3, 28), new Point(leftWing - .5, 25));
                // The inner tick sits 36 to 40 units along the plate, so it is drawn only when the
                // plate is long enough to hold it.
                if (join > 44) Stroke(dc, Inner, .85, new Point(leftWing + 36, 7.5), new Point(leftWing + 40, 11));
                // Pops run in reverse push order, so the vertical flip comes off before the
                // horizontal one.
                if (vertical == 1) dc.Pop();
                if (horizontal == 1) dc.Pop();
            }
        // The long top and bottom rules fill only the gap between the plate ends, and only when
        // that gap exceeds 16.
        if (rightWing - join - 8 > leftWing + join + 8)
        {
            Stroke(dc, White, 1.2, new Point(leftWing + join + 8, 8), new Point(rightWing - join - 8, 8));
            Stroke(dc, White, 1.2, new Point(leftWing + join + 8, bottom), new Point(rightWing - join - 8, bottom));
        }
        // Ribbons shorter than 76 pull the inner rules and the channel lines closer to the edges.
        var inset = h < 76 ? 5.0 : 8;
        Stroke(dc, Inner, .8, new Point(leftWing + 22, top + inset), new Point(rightWing - 22, top + inset));
        Stroke(dc, Inner, .8, new Point(leftWing + 22, bottom - inset), new Point(rightWing - 22, bottom - inset));
        // Side rules need more than 48 units between top and bottom, which means a ribbon taller
        // than 64.
        if (bottom - top > 48)
        {
            Stroke(dc, Inner, .8, new Point(leftWing + 8, 32), new Point(leftWing + 8, bottom - 24));
            Stroke(dc, Inner, .8, new Point(rightWing - 8, 32), new Point(rightWing - 8, bottom - 24));
        }
        // run is the half-length of each red channel: at most 54, and at most 20% of the panel
        // width.
        var run = Math.Min(54, (rightWing - leftWing) * .2);
        var dotInset = h < 76 ? 3.0 : 6;
        // Each channel is clipped to the strip outside its inner rule plus one unit, so its glow
        // stays out of the panel interior.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, top + inset + 1)));
        DrawEventChannel(dc, new Point(mid - run, top + dotInset), new Point(mid + run, top + dotInset), .8);
        dc.Pop();
        dc.PushClip(new RectangleGeometry(new Rect(0, bottom - inset - 1, w, h - bottom + inset + 1)));
        DrawEventChannel(dc, new Point(mid - run, bottom - dotInset), new Point(mid + run, bottom - dotInset), .8);
        dc.Pop();
        if (frame.Span >= 1) DrawNoticeSweeps(dc, leftWing, top, rightWing, bottom);
        if (frame.Content > 0)
        {
            dc.PushOpacity(frame.Content);
            Stroke(dc, Gray, .9, new Point(leftWing + 23, centre - 7), new Point(leftWing + 16, centre - 7),
                new Point(leftWing + 16, centre + 7), new Point(leftWing + 23, centre + 7));
            dc.DrawRectangle(Red, null, new Rect(leftWing + 19, centre - 2, 4, 4));
            dc.DrawRectangle(White, null, new Rect(rightWing - 13, centre - 5, 3, 10));
            dc.Pop();
        }
        dc.Pop();
        dc.Pop();
        // While the aperture is opening, a pair of short motion channels moves outward from the
        // centre line. seam goes from the centre at Aperture 0 to the channel line at Aperture 1
        // and is mirrored to h - seam. Their intensity, Anchor·(1 - Aperture), fades as the panel
        // opens. They are drawn after both pops, so neither the clip nor the opacity pushes touch
        // them.
        if (frame.Aperture < 1)
        {
            var seam = centre + (top + dotInset - centre) * frame.Aperture;
            DrawMotionChannel(dc, new Point(mid - 14, seam), new Point(mid + 14, seam), frame.Anchor * (1 - frame.Aperture));
            DrawMotionChannel(dc, new Point(mid - 14, h - seam), new Point(mid + 14, h - seam), frame.Anchor * (1 - frame.Aperture));
        }
    }

    /// <summary>
    /// Runs one sweep along the top rule from left to right and one along the bottom rule from
    /// right to left, both timed by the same LightingTimeline sample. The rails are cached against
    /// (ActualWidth, RibbonHeight) only; the l, t, r and b passed in are read only when that size
    /// changes.
    /// </summary>
    private void DrawNoticeSweeps(DrawingContext dc, double l, double t, double r, double b)
    {
        if (ReducedMotion || !SweepEnabled || SweepStrength <= 0) return;
        var size = (ActualWidth, RibbonHeight);
        if (_noticeSweepSize != size)
        {
            _noticeSweepSize = size;
            _noticeSweeps = [new LightRail([new Point(l + 22, t), new Point(r - 22, t)]),
                new LightRail([new Point(r - 22, b), new Point(l + 22, b)])];
        }
        var f = LightingTimeline.Sample(MotionSeconds, 0);
        if (!f.Active) return;
        dc.PushOpacity(f.Opacity * Math.Clamp(SweepStrength, 0, 1));
        foreach (var rail in _noticeSweeps)
        {
            // The head starts 36 units before the rail and ends 36 past it. With tail sigma 18 and
            // lead sigma 7, the widest band reaches about 52 units behind the head and 20 ahead.
            // Example: Length 200 moves the head from -36 at Progress 0 to 236 at Progress 1.
            var bands = rail.Bands(-36 + f.Progress * (rail.Length + 72), 18, 7);
            // The two nested opacity masks multiply, dimming the light at both ends of the rail.
            dc.PushOpacityMask(rail.StartFade);
            dc.PushOpacityMask(rail.EndFade);
            // Layers form the outer loop, so each layer is composited over all bands before the
            // next, narrower one. Band i always uses pen i, so the stacking from CreateLayer
            // holds.
            foreach (var layer in LightRail.Pens)
                for (var i = 0; i < bands.Length; i++)
                    if (bands[i] is { } geometry) dc.DrawGeometry(null, layer[i], geometry);
            dc.Pop();
            dc.Pop();
        }
        dc.Pop();
    }

    /// <summary>
    /// Mask for the event rail's horizontal reveal: a rectangle whose left edge slides from width -
    /// 84 at Shell 0 to 8 at Shell 1, widened by pad on the other three sides. mirror flips x. It
    /// returns Geometry.Empty while Shell is 0 or less. Example: width 400 and Shell 0.5 give a
    /// left edge at 162.
    /// </summary>
    internal static Geometry EventRailRevealMask(double width, double height, double progress, bool mirror, double pad = 0)
    {
        Point P(double x, double y) => new(mirror ? width - x : x, y);
        var f = EventRailFrame.At(progress);
        if (f.Shell <= 0) return Geometry.Empty;
        var left = width - 84 + (8 - (width - 84)) * f.Shell;
        return Shape(true, P(left, -pad), P(width + pad, -pad),
            P(width + pad, height + pad), P(left, height + pad));
    }
    /// <summary>
    /// Event reveal in two parts driven by EventRailFrame. The spine, the right-hand dock, grows
    /// vertically from the centre as Spine rises, and the shell slides its left edge from r - 76
    /// toward 8 as Shell rises. Nothing draws until Spine is positive, the shell needs Shell above
    /// 0, and its sweeps need Shell at 1.
    /// </summary>
    private void DrawEventRail(DrawingContext dc, double progress)
    {
        var f = EventRailFrame.At(progress);
        if (f.Spine <= 0) return;
        var t = 8.0; var r = ActualWidth - 8; var b = RibbonHeight - 8;
        // Example: width 400 gives r = 392, so Shell 0 puts left at 316 and Shell 1 puts it at 8.
        var left = r - 76 + (8 - (r - 76)) * f.Shell;
        var centre = (t + b) * .5;
        var o = Math.Clamp(ChromeOpacity, 0, 1);
        if (f.Shell > 0)
        {
            var outline = Shape(true, new Point(left + 16, t), new Point(r - 20, t), new Point(r - 20, b),
                new Point(left + 16, b), new Point(left, b - 16), new Point(left, t + 16));
            dc.PushOpacity(Math.Clamp(PanelOpacity, 0, 1) * f.Shell);
            dc.DrawGeometry(MakeBrush("#0B1015"), null, outline);
            dc.Pop();
            // Chrome reaches full opacity once Shell is 0.125, well before the fill does.
            dc.PushOpacity(o * Math.Min(1, f.Shell * 8));
            dc.DrawGeometry(null, new Pen(Gray, .85), outline);
            Plate(dc, White, new Point(left + 54, t - .5), new Point(left + 16, t - .5), new Point(left - .5, t + 16),
                new Point(left - .5, b - 16), new Point(left + 16, b + .5), new Point(left + 54, b + .5),
                new Point(left + 50, b - 3), new Point(left + 18, b - 3), new Point(left + 3, b - 18),
                new Point(left + 3, t + 18), new Point(left + 18, t + 3), new Point(left + 50, t + 3));
            Stroke(dc, Inner, .85, new Point(left + 52, t + 8), new Point(left + 20, t + 8), new Point(left + 8, t + 20),
                new Point(left + 8, b - 20), new Point(left + 20, b - 8), new Point(left + 52, b - 8));
            Stroke(dc, Inner, .85, new Point(left + 36, t - .5), new Point(left + 40, t + 3));
            Stroke(dc, Inner, .85, new Point(left + 36, b + .5), new Point(left + 40, b - 3));
            Stroke(dc, Gray, .75, new Point(left + 1.25, centre - 7), new Point(left + 1.25, centre + 7));
            // The long rules fill the gap between the left bracket and the dock plates and are
            // skipped when the shell is too narrow.
            if (r - 74 > left + 62)
            {
                Stroke(dc, White, 1.2, new Point(left + 62, t), new Point(r - 74, t));
                Stroke(dc, White, 1.2, new Point(left + 62, b), new Point(r - 74, b));
                Stroke(dc, Inner, .8, new Point(left + 62, t + 8), new Point(r - 74, t + 8));
                Stroke(dc, Inner, .8, new Point(left + 62, b - 8), new Point(r - 74, b - 8));
            }
            if (JoinY > 0)
                foreach (var (y, opacity) in AllJoins)
                {
                    dc.PushOpacity(opacity);
                    Stroke(dc, Inner, .8, new Point(left + 24, y), new Point(r - 28, y));
                    dc.DrawRectangle(Gray, null, new Rect(left, y - 2, 3, 4));
                    dc.DrawRectangle(Gray, null, new Rect(r - 23, y - 2, 3, 4));
                    dc.Pop();
                }
            // Called inside the chrome opacity push, so the sweeps fade with ChromeOpacity and the
            // shell.
            DrawEventRailSweeps(dc, left, t, r, b, f.Shell);
            dc.Pop();
        }
        // halfY is negative and halfB positive, so the clip grows up and down from the centre line
        // and at Spine 1 reaches 14 units past the rail edges. The 0.1 floor keeps the rectangle
        // height positive at very small Spine.
        var halfY = (t - 14 - centre) * f.Spine;
        var halfB = (b + 14 - centre) * f.Spine;
        dc.PushClip(new RectangleGeometry(new Rect(r - 84, centre + halfY, 100, Math.Max(.1, halfB - halfY))));
        dc.PushOpacity(Math.Clamp(PanelOpacity, 0, 1) * f.Spine);
        // Dark backing under the dock, from r - 20 out to r + 8, which is the control's right
        // edge.
        dc.DrawRectangle(MakeBrush("#0B1015"), null, new Rect(r - 20, t, 28, b - t));
        dc.Pop();
        dc.PushOpacity(o * f.Spine);
        DrawEventScreenDock(dc, r, t, b, f);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Draws the fixed right-hand dock: plates and rules, a vertical red channel 3 units in from
    /// the edge, the flowing sweep along it, and a pulse while the frame locks. Everything is
    /// clipped to the rightmost 96 units, so the plates that overrun to width + 1 end at the
    /// control edge.
    /// </summary>
    private void DrawEventScreenDock(DrawingContext dc, double r, double t, double b, EventRailFrame frame)
    {
        var width = ActualWidth;
        dc.PushClip(new RectangleGeometry(new Rect(width - 96, 0, 96, RibbonHeight)));
        Plate(dc, White, new Point(r - 70, t - .5), new Point(width + 1, t - .5), new Point(width + 1, t + 3),
            new Point(r - 66, t + 3));
        Plate(dc, White, new Point(r - 70, b + .5), new Point(width + 1, b + .5), new Point(width + 1, b - 3),
            new Point(r - 66, b - 3));
        Stroke(dc, Inner, .85, new Point(r - 38, t - .5), new Point(r - 42, t + 3));
        Stroke(dc, Inner, .85, new Point(r - 38, b + .5), new Point(r - 42, b - 3));
        Stroke(dc, Inner, .8, new Point(r - 67, t + 8), new Point(width - 13, t + 8));
        Stroke(dc, Inner, .8, new Point(r - 67, b - 8), new Point(width - 13, b - 8));
        dc.DrawRectangle(MakeBrush("#172027"), null, new Rect(width - 12, t + 4, 12, b - t - 8));
        Stroke(dc, Gray, .75, new Point(width - 12, t + 12), new Point(width - 12, b - 12));
        dc.DrawRectangle(Gray, null, new Rect(width - 15, t + 15, 3, 7));
        dc.DrawRectangle(Gray, null, new Rect(width - 15, b - 22, 3, 7));
        DrawEventChannel(dc, new Point(width - 3, t + 12), new Point(width - 3, b - 12), .92);
        DrawEventDockFlow(dc, width, t, b, frame);
        // sin(π·Lock) is 0 at Lock 0 and 1 and peaks at 0.5, so the pulse appears only mid-lock.
        // Example: Lock 0.25 gives about 0.71, drawn at 0.55 of that.
        var locking = Math.Sin(Math.PI * frame.Lock);
        if (locking > .001)
            DrawMotionChannel(dc, new Point(width - 3, t + 17), new Point(width - 3, b - 17), locking * .55);
        dc.Pop();
    }

    /// <summary>
    /// Repeating light pulses down the dock channel, once the content is fully shown. Only the
    /// three narrower Pens layers are used, and tail and lead sigmas of 11 and 3.5 keep each pulse
    /// short.
    /// </summary>
    private void DrawEventDockFlow(DrawingContext dc, double edge, double t, double b, EventRailFrame frame)
    {
        if (ReducedMotion || !SweepEnabled || SweepStrength <= 0 || frame.Content < 1) return;
        var size = (ActualWidth, RibbonHeight);
        if (_dockSweepSize != size)
        {
            _dockSweepSize = size;
            // The rail runs top to bottom 3 units inside the edge, along the channel that
            // DrawEventScreenDock draws.
            _dockSweep = new LightRail([new Point(edge - 3, t + 12), new Point(edge - 3, b - 12)]);
        }
        var rail = _dockSweep!;
        // Keeps phase in [0, 4) even for negative MotionSeconds: -1 % 4 is -1, plus 4 gives 3.
        var phase = ((MotionSeconds % 4) + 4) % 4;
        dc.PushClip(new RectangleGeometry(new Rect(edge - 12, t + 10, 12, b - t - 20)));
        dc.PushOpacity(Math.Clamp(SweepStrength, 0, 1) * .94);
        dc.PushOpacityMask(rail.StartFade);
        dc.PushOpacityMask(rail.EndFade);
        // Heads move 80 units per second and repeat every 320 units, the distance covered in one
        // 4-second phase, so the pattern lines up when phase wraps from 4 back to 0. Rails longer
        // than 320 carry several pulses. Example: phase 1 puts heads at 44, 364, 684 and so on,
        // while they stay below Length + 40.
        for (var head = phase * 80 - 36; head < rail.Length + 40; head += 320)
        {
            var bands = rail.Bands(head, 11, 3.5);
            foreach (var layer in LightRail.Pens.Skip(2))
                for (var i = 0; i < bands.Length; i++)
                    if (bands[i] is { } geometry)
                        dc.DrawGeometry(null, layer[i], geometry);
        }
        // Four pops, for the two masks, the opacity and the clip pushed above.
        dc.Pop();
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Red channel segment with an optional soft glow. The glow is 20 round-capped strokes,
    /// thickest first, from 24 units down to 1. Each layer's alpha is chosen so the composite
    /// reaches target = 0.82·GlowStrength·exp(-w²/29) for half-width w, which gives a bell-shaped
    /// falloff across the line. opacity scales the glow through its alpha and the final 1.45-unit
    /// line through a push.
    /// </summary>
    private void DrawEventChannel(DrawingContext dc, Point a, Point b, double opacity)
    {
        var channel = Shape(false, a, b);
        if (GlowEnabled && GlowStrength > 0)
        {
            var applied = 0.0;
            for (var i = 0; i < 20; i++)
            {
                var width = 12 - i * 11.5 / 19.0;
                var target = 0.82 * Math.Clamp(GlowStrength, 0, 1) * Math.Exp(-width * width / 29.0);
                // Solves applied + alpha·(1 - applied) = target for alpha; the .001 floor avoids
                // dividing by zero if applied nears 1. Example with GlowStrength 1 at half-width
                // 12: target = 0.82·exp(-144/29) ≈ 0.0057.
                var alpha = (target - applied) / Math.Max(.001, 1 - applied);
                var layer = new Pen(AlphaBrush(255, 35, 57, alpha * opacity), width * 2)
                {
                    LineJoin = PenLineJoin.Round,
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                };
                dc.DrawGeometry(null, layer, channel);
                applied = target;
            }
        }
        dc.PushOpacity(opacity);
        var line = new Pen(Red, 1.45) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawGeometry(null, line, channel);
        dc.Pop();
    }

    /// <summary>
    /// Two sweeps follow the shell's top and bottom edges from the dock end leftward, then along
    /// the chamfer toward the side. The method returns unless reveal is at least 1, so the cached
    /// rails, keyed on size alone, are built from the fully open shell's edges.
    /// </summary>
    private void DrawEventRailSweeps(DrawingContext dc, double l, double t, double r, double b, double reveal)
    {
        if (ReducedMotion || !SweepEnabled || SweepStrength <= 0 || reveal < 1) return;
        var size = (ActualWidth, RibbonHeight);
        if (_eventSweepSize != size)
        {
            _eventSweepSize = size;
            _eventSweeps =
            [
                new LightRail([new Point(r - 78, t), new Point(l + 16.5, t), new Point(l + 1.25, t + 16)]),
                new LightRail([new Point(r - 78, b), new Point(l + 16.5, b), new Point(l + 1.25, b - 16)]),
            ];
        }
        for (var i = 0; i < _eventSweeps.Length; i++)
        {
            // Both rails take the same sample, so the top and bottom sweeps move together.
            var f = LightingTimeline.Sample(MotionSeconds, 0);
            if (!f.Active) continue;
            var rail = _eventSweeps[i];
            // The head runs from 38 units before the rail to 38 past its end.
            var bands = rail.Bands(-38 + f.Progress * (rail.Length + 76), 18, 7);
            dc.PushOpacity(f.Opacity * Math.Clamp(SweepStrength, 0, 1));
            dc.PushOpacityMask(rail.StartFade);
            dc.PushOpacityMask(rail.EndFade);
            foreach (var layer in LightRail.Pens)
                for (var j = 0; j < bands.Length; j++)
                    if (bands[j] is { } geometry) dc.DrawGeometry(null, layer[j], geometry);
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>
    /// Outline for the generic ribbon: a plain inset rectangle for announcements, and otherwise a
    /// shape with a chamfered left side and a full-height tab on the right. It is used for the fill
    /// and to clip the sample text.
    /// </summary>
    private Geometry RibbonOutline(double l, double t, double r, double b) => Kind == ChromeKind.Announcement
        ? Shape(true, new Point(l + 8, t + 9), new Point(r - 8, t + 9), new Point(r - 8, b - 9), new Point(l + 8, b - 9))
        : Shape(true, new Point(l + 8, t + 7), new Point(r - 17, t + 7), new Point(r - 17, t), new Point(r, t),
            new Point(r, b), new Point(r - 17, b), new Point(r - 17, b - 7), new Point(l + 8, b - 7),
            new Point(l, b - 15), new Point(l, t + 15));

    /// <summary>
    /// Light layout for non-Module kinds, reached from EnsureLightGeometry after its key check. The
    /// edge clip is the whole control, so no light is masked. Announcements get a rail along each
    /// long edge, running in opposite directions, plus two short glow paths whose far ends sit at
    /// min(198, 28% of width) from the left and min(138, 24% of width) from the right. Other kinds
    /// get a vertical rail inside the right tab and a bottom rail of at most 105 units.
    /// </summary>
    private void EnsureRibbonLightGeometry(double l, double t, double r, double b)
    {
        _edgeClip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        _edgeClip.Freeze();
        if (Kind == ChromeKind.Announcement)
        {
            _rails =
            [
                new LightRail([new Point(l + 43, t + 6), new Point(r - 28, t + 6)]),
                new LightRail([new Point(r - 43, b - 6), new Point(l + 28, b - 6)]),
            ];
            _glowPaths =
            [
                [new Point(l + 44, t + 1), new Point(l + Math.Min(198, ActualWidth * .28), t + 1)],
                [new Point(r - Math.Min(138, ActualWidth * .24), b - 1), new Point(r - 34, b - 1)],
            ];
            return;
        }

        _rails =
        [
            new LightRail([new Point(r - 4, t + 10), new Point(r - 4, b - 10)]),
            new LightRail([new Point(r - 25, b - 7), new Point(Math.Max(l + 20, r - 130), b - 7)]),
        ];
        _glowPaths =
        [
            [new Point(r - 11, t + 14), new Point(r - 11, b - 14)],
        ];
    }

    /// <summary>
    /// Full-state ribbon for the generic path, split by RibbonLayers so the reveal code can draw
    /// fill, chrome, marker and content under different clips and opacities. Nothing is drawn below
    /// 220 wide or 52 high. Lighting is drawn inside the chrome layer, after the glow-path strokes,
    /// so it is clipped and faded with the chrome.
    /// </summary>
    private void DrawRibbonCore(DrawingContext dc, RibbonLayers layers = RibbonLayers.All)
    {
        if (ActualWidth < 220 || RibbonHeight < 52) return;
        var l = 7.5; var t = 7.5; var r = ActualWidth - 7.5; var b = RibbonHeight - 7.5;
        var outline = RibbonOutline(l, t, r, b);
        if (layers.HasFlag(RibbonLayers.Fill))
        {
            dc.PushOpacity(Math.Clamp(PanelOpacity, 0, 1));
            dc.DrawGeometry(MakeBrush("#0B1015"), null, outline);
            dc.Pop();
        }
        if (layers.HasFlag(RibbonLayers.Chrome))
        {
            dc.PushOpacity(Math.Clamp(ChromeOpacity, 0, 1));
            if (Kind == ChromeKind.Announcement)
            {
                Plate(dc, White, new Point(l + 3, t + 3), new Point(r - 3, t + 3), new Point(r - 3, t + 10),
                    new Point(r - 30, t + 10), new Point(r - 30, t + 8), new Point(l + 30, t + 8),
                    new Point(l + 30, t + 10), new Point(l + 3, t + 10));
                Plate(dc, White, new Point(l + 3, b - 10), new Point(l + 30, b - 10), new Point(l + 30, b - 8),
                    new Point(r - 30, b - 8), new Point(r - 30, b - 10), new Point(r - 3, b - 10),
                    new Point(r - 3, b - 3), new Point(l + 3, b - 3));
                Stroke(dc, Gray, .8, new Point(l + 8, t + 12), new Point(l + 8, b - 12));
                Stroke(dc, Gray, .8, new Point(r - 8, t + 12), new Point(r - 8, b - 12));
                var marker = (t + b) / 2;
                dc.DrawRectangle(White, null, new Rect(l + 12, marker - 8, 15, 16));
                dc.DrawRectangle(MakeBrush("#0B1015"), null, new Rect(l + 15, marker - 5, 9, 10));
                dc.DrawRectangle(White, null, new Rect(r - 12, marker - 6, 4, 12));
                // Ticks at one quarter and three quarters of the span. Example: l 7.5 and r 392.5
                // give ticks at x 103.75 and 296.25.
                if (ShowDetails)
                {
                    var span = r - l;
                    var t1 = l + span * .25; var t2 = l + span * .75;
                    Stroke(dc, Inner, 1, new Point(t1, t + 3), new Point(t1, t + 8));
                    Stroke(dc, Inner, 1, new Point(t2, b - 8), new Point(t2, b - 3));
                }
            }
            else
            {
                Stroke(dc, Inner, .85, new Point(l + 9, t + 7), new Point(r - 22, t + 7));
                Stroke(dc, Gray, .9, new Point(l + 9, b - 7), new Point(r - 22, b - 7));
                Stroke(dc, Gray, .85, new Point(l + 8, t + 7), new Point(l, t + 15), new Point(l, b - 15), new Point(l + 8, b - 7));
                Stroke(dc, White, 1, new Point(l, t + 15), new Point(l + 8, t + 7), new Point(l + 22, t + 7));
                dc.DrawRectangle(White, null, new Rect(r - 6, t + 2, 4, b - t - 4));
                Stroke(dc, White, 1.4, new Point(r - 25, t + 7), new Point(r - 6, t + 7));
                Stroke(dc, White, 1.4, new Point(r - 25, b - 7), new Point(r - 6, b - 7));
                if (JoinY > 0)
                    foreach (var (y, opacity) in AllJoins)
                    {
                        dc.PushOpacity(opacity);
                        Stroke(dc, Inner, .85, new Point(l + 26, y), new Point(r - 24, y));
                        dc.DrawRectangle(White, null, new Rect(r - 20, y - 1.5, 14, 3));
                        dc.Pop();
                    }
            }
            // Makes sure _glowPaths matches the current key before it is stroked; DrawLighting
            // checks the same key again and finds it current.
            EnsureLightGeometry(l, t, r, b);
            foreach (var path in _glowPaths)
            {
                // A wide dark stroke under a thin red one gives each glow path a visible core even
                // when glow is off.
                Stroke(dc, DarkRed, 2.5, path);
                Stroke(dc, Red, 1.0, path);
            }
            DrawLighting(dc, l, t, r, b);
            dc.Pop();
        }
        if (Kind == ChromeKind.Announcement && layers.HasFlag(RibbonLayers.Marker))
        {
            dc.PushOpacity(Math.Clamp(ChromeOpacity, 0, 1));
            var y = l + 19; var centre = RibbonHeight / 2;
            dc.DrawRectangle(Red, null, new Rect(y - 2, centre - 2, 4, 4));
            dc.Pop();
        }
        // Content is clipped to the outline, so text never draws outside the panel shape.
        if (!ShowSample || !layers.HasFlag(RibbonLayers.Content)) return;
        dc.PushClip(outline);
        if (Kind == ChromeKind.Announcement)
        {
            DrawText(dc, "舰队公告", Heading, 13, White, new Point(l + 44, 32));
            DrawText(dc, "此处展示公告正文 · 独立外观示例", Body, 12, Content, new Point(l + 44, 58));
        }
        else
        {
            // Each row is drawn at its own Y offset and opacity. Nothing is drawn when Events or
            // its Rows is null.
            var rows = Events?.Rows;
            if (rows is not null)
            {
                foreach (var row in rows)
                {
                    dc.PushOpacity(row.Opacity);
                    DrawText(dc, $"事件示例 · {row.Id}", Heading, 13, White, new Point(l + 29, row.Y + 31));
                    DrawText(dc, "仅演示事件顺序，不连接实时数据", Body, 10.5, Gray, new Point(l + 29, row.Y + 56));
                    dc.Pop();
                }
            }
        }
        dc.Pop();
    }

    /// <summary>
    /// Non-Module kinds go straight to DrawRibbon. The Module panel needs at least 220 by 120. It
    /// draws the outline fill under PanelOpacity, then all strokes, plates, lighting, details and
    /// joins under one ChromeOpacity push, and the sample text last, outside that push, so the text
    /// ignores ChromeOpacity.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth; var h = ActualHeight;
        if (Kind != ChromeKind.Module) { DrawRibbon(dc); return; }
        if (w < 220 || h < 120) return;

        var l = 7.5; var t = 7.5; var r = w - 7.5; var b = h - 7.5;
        // Chamfers of 24, 15, 25 and 13 units at the top-left, top-right, bottom-right and
        // bottom-left corners.
        var outline = Shape(true,
            new Point(l + 24, t), new Point(r - 15, t), new Point(r, t + 15), new Point(r, b - 25),
            new Point(r - 25, b), new Point(l + 13, b), new Point(l, b - 13), new Point(l, t + 24));

        dc.PushOpacity(Math.Clamp(PanelOpacity, 0, 1));
        dc.DrawGeometry(MakeBrush("#0B1015"), null, outline);
        dc.Pop();

        dc.PushOpacity(Math.Clamp(ChromeOpacity, 0, 1));
        dc.DrawGeometry(null, new Pen(Gray, 1), outline);
        // marker and title
        Plate(dc, White, new Point(l - .5, t + 24), new Point(l + 24, t - .5), new Point(l + 104, t - .5),
            new Point(l + 110, t + 3.5), new Point(l + 27, t + 3.5), new Point(l + 3.5, t + 27), new Point(l + 3.5, t + 75), new Point(l - .5, t + 71));
        Stroke(dc, White, 1.3, new Point(l + 119, t), new Point(r - 22, t));
        Plate(dc, White, new Point(r - 18, t - .5), new Point(r - 14, t - .5), new Point(r + .5, t + 14),
            new Point(r + .5, t + 42), new Point(r - 2, t + 39), new Point(r - 2, t + 16), new Point(r - 18, t));

        // footer
        Plate(dc, White, new Point(r + .5, b - 70), new Point(r + .5, b - 24), new Point(r - 24, b + .5),
            new Point(r - 112, b + .5), new Point(r - 106, b - 3.5), new Point(r - 27, b - 3.5), new Point(r - 3.5, b - 27), new Point(r - 3.5, b - 75));
        Stroke(dc, White, 1.2, new Point(l + 20, b), new Point(r - 123, b));
        Stroke(dc, White, 2, new Point(l, b - 40), new Point(l, b - 13), new Point(l + 13, b), new Point(l + 31, b));

        // inner edge and corner marks
        Stroke(dc, Inner, 1, new Point(l + 9, t + 78), new Point(l + 9, b - 19), new Point(l + 19, b - 9), new Point(r - 128, b - 9));
        Stroke(dc, Inner, 1, new Point(l + 120, t + 9), new Point(r - 21, t + 9), new Point(r - 9, t + 21), new Point(r - 9, b - 78));
        // Wide dark strokes under thin red ones form the two accent corners, and the module glow
        // paths built in EnsureLightGeometry follow these same lines.
        Stroke(dc, DarkRed, 3.5, new Point(l + 8, t + 57), new Point(l + 8, t + 28), new Point(l + 29, t + 7), new Point(l + 95, t + 7));
        Stroke(dc, Red, 1.4, new Point(l + 8, t + 47), new Point(l + 8, t + 28), new Point(l + 29, t + 7), new Point(l + 76, t + 7));
        Stroke(dc, DarkRed, 3, new Point(r - 90, b - 7), new Point(r - 29, b - 7), new Point(r - 8, b - 28));
        Stroke(dc, Red, 1.4, new Point(r - 63, b - 7), new Point(r - 29, b - 7), new Point(r - 8, b - 28), new Point(r - 8, b - 42));

        Plate(dc, Red, new Point(l + 83, t + 5.5), new Point(l + 99, t + 5.5), new Point(l + 96, t + 8.5), new Point(l + 80, t + 8.5));
        Stroke(dc, Inner, 1, new Point(l + 21, t + 58), new Point(r - 49, t + 58), new Point(r - 41, t + 62), new Point(r - 21, t + 62));
        Stroke(dc, Red, 1.5, new Point(l + 21, t + 58), new Point(l + 42, t + 58));

        // Lighting comes after the frame strokes and before the details and joins, so those draw
        // over the glow.
        DrawLighting(dc, l, t, r, b);
        if (ShowDetails) DrawDetails(dc, l, t, r, b);
        if (JoinY > 0) DrawJoin(dc, l, r);
        dc.Pop();

        if (ShowSample)
        {
            DrawText(dc, "成员状态", Heading, 14, White, new Point(l + 22, t + 25));
            DrawText(dc, "MEMBER STATUS", Utility, 8.5, Gray, new Point(l + 98, t + 31));
            DrawText(dc, "预览成员", Body, 12, Content, new Point(l + 22, t + 82));
            DrawText(dc, "示例内容 · 不连接账号", Body, 10, Gray, new Point(l + 22, t + 103));
            DrawText(dc, "在线", Body, 10, Content, new Point(r - 50, t + 84));
            // The second header block is positioned relative to JoinY, so it moves with the first
            // join.
            if (JoinY > 0)
            {
                DrawText(dc, "舰队概览", Heading, 14, White, new Point(l + 22, JoinY + 24));
                DrawText(dc, "FLEET OVERVIEW", Utility, 8.5, Gray, new Point(l + 98, JoinY + 30));
                DrawText(dc, "独立外观示例", Body, 12, Content, new Point(l + 22, JoinY + 82));
                DrawText(dc, "不连接账号或实时数据", Body, 10, Gray, new Point(l + 22, JoinY + 103));
            }
        }
    }

    /// <summary>
    /// Static decorative marks for the Module panel: tick notches, short edge lines, and two side
    /// clips placed at 40% and 62% of the height.
    /// </summary>
    private static void DrawDetails(DrawingContext dc, double l, double t, double r, double b)
    {
        Stroke(dc, Inner, .85, new Point(l + 67, t - .5), new Point(l + 71, t + 3.5));
        Stroke(dc, Inner, .85, new Point(r - 68, b + .5), new Point(r - 72, b - 3.5));
        Stroke(dc, Gray, .65, new Point(l + 2, t + 36), new Point(l + 2, t + 58));
        Stroke(dc, Gray, .65, new Point(r - 2, b - 36), new Point(r - 2, b - 58));
        Stroke(dc, Inner, .85, new Point(l + 12, t + 44), new Point(l + 12, t + 30), new Point(l + 31, t + 11), new Point(l + 51, t + 11));
        Stroke(dc, Gray, .85, new Point(r - 54, b - 12), new Point(r - 33, b - 12), new Point(r - 29, b - 16));
        Stroke(dc, Inner, 1, new Point(l + 105, t + 7), new Point(l + 113, t + 7), new Point(l + 117, t + 11));

        // Rounded and then shifted by .5, so the clip's horizontal edges land on pixel centres.
        // Example: t 7.5 and b 292.5 give round(7.5 + 114) + .5 = 122.5.
        var y = Math.Round(t + (b - t) * .4) + .5;
        Plate(dc, Gray, new Point(l + .5, y), new Point(l + 3, y + 3), new Point(l + 3, y + 18), new Point(l + .5, y + 21));
        Stroke(dc, Inner, .8, new Point(l + .5, y + 9), new Point(l + 3, y + 9));
        var y2 = Math.Round(t + (b - t) * .62) + .5;
        Plate(dc, Gray, new Point(r - .5, y2), new Point(r - 3, y2 + 3), new Point(r - 3, y2 + 18), new Point(r - .5, y2 + 21));
        Stroke(dc, Inner, .8, new Point(r - .5, y2 + 9), new Point(r - 3, y2 + 9));

        Stroke(dc, Inner, .85, new Point(r - 54, t + 62), new Point(r - 46, t + 66), new Point(r - 22, t + 66));
        Stroke(dc, Gray, .85, new Point(r - 27, t + 62), new Point(r - 21, t + 62));
        Stroke(dc, Inner, .85, new Point(r - 128, b - 9), new Point(r - 122, b - 13), new Point(r - 106, b - 13));
        Stroke(dc, Gray, 1, new Point(r - 103, b - 13), new Point(r - 92, b - 13));
    }

    /// <summary>
    /// Formats the text with zh-CN culture at the element's current DPI scale and draws it with its
    /// top-left corner at origin.
    /// </summary>
    private void DrawText(DrawingContext dc, string text, Typeface typeface, double size, Brush brush, Point origin)
    {
        var formatted = new FormattedText(text, CultureInfo.GetCultureInfo("zh-CN"), System.Windows.FlowDirection.LeftToRight,
            typeface, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(formatted, origin);
    }

    /// <summary>
    /// GlowEnabled and SweepEnabled turn on the two light effects. ReducedMotion turns off sweeps,
    /// dock flow and the event contact pulses but leaves the static glow. MotionSeconds is the
    /// clock that every sweep reads.
    /// </summary>
    public bool GlowEnabled { get; set; }
    public bool SweepEnabled { get; set; }
    public bool MotionPaused { get; set; }
    public bool ReducedMotion { get; set; }
    public double MotionSeconds { get; set; }

    /// <summary>
    /// Builds _rails, _glowPaths and _edgeClip for the current size, kind and first join, and does
    /// nothing when _lightGeometryKey matches. Extra joins are not part of the key, so SetJoins
    /// clears the key when they change. Module panels get an even-odd edge clip, two corner rails,
    /// two glow paths and then the join lights; other kinds go to EnsureRibbonLightGeometry.
    /// </summary>
    private void EnsureLightGeometry(double l, double t, double r, double b)
    {
        // b + 7.5 recovers the height the caller used: ActualHeight for the Module panel and
        // RibbonHeight for ribbons.
        var key = (ActualWidth, b + 7.5, Kind, JoinY, JoinOpacity);
        if (_lightGeometryKey == key) return;
        _lightGeometryKey = key;
        if (Kind != ChromeKind.Module)
        {
            EnsureRibbonLightGeometry(l, t, r, b);
            return;
        }
        // Even-odd clip made of the full control minus an inner pentagon, so lighting draws only
        // on the frame band around the edge.
        var outside = new GeometryGroup { FillRule = FillRule.EvenOdd };
        outside.Children.Add(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        outside.Children.Add(Shape(true,
            new Point(27, 77), new Point(ActualWidth - 27, 77), new Point(ActualWidth - 27, ActualHeight - 54),
            new Point(ActualWidth - 54, ActualHeight - 27), new Point(27, ActualHeight - 27)));
        // Under the even-odd rule each join rectangle flips coverage where it overlaps. Inside the
        // cut-out that area becomes paintable again, so join lights across the interior are not
        // clipped away. Each rectangle spans from 18 units above the join to 66 below it.
        if (JoinY > 0)
            foreach (var (y, opacity) in AllJoins)
                outside.Children.Add(new RectangleGeometry(new Rect(27, y - 18, ActualWidth - 54, 84)));
        outside.Freeze();
        _edgeClip = outside;
        _rails =
        [
            new LightRail([new Point(l + 1.5, t + 68), new Point(l + 1.5, t + 25.5), new Point(l + 25.5, t + 1.5), new Point(l + 105, t + 1.5)]),
            new LightRail([new Point(r - 1.5, b - 68), new Point(r - 1.5, b - 25.5), new Point(r - 25.5, b - 1.5), new Point(r - 105, b - 1.5)]),
        ];
        _glowPaths =
        [
            [new Point(l + 8, t + 47), new Point(l + 8, t + 28), new Point(l + 29, t + 7), new Point(l + 96, t + 7)],
            [new Point(r - 90, b - 7), new Point(r - 29, b - 7), new Point(r - 8, b - 28), new Point(r - 8, b - 42)],
        ];
        // Join entries are appended after the two corner entries, so index i ≥ 2 in _rails and
        // _glowPaths belongs to join i - 2, which is what DrawLighting's JoinAlpha calls rely on.
        AppendJoinLights();
    }

    /// <summary>
    /// Draws the cached glow and the animated sweeps, both clipped to _edgeClip, and returns when
    /// both effects are off. The glow depends only on geometry and strength, so it is rendered once
    /// into a frozen DrawingGroup and replayed; the sweeps are drawn fresh on each call from
    /// MotionSeconds.
    /// </summary>
    private void DrawLighting(DrawingContext dc, double l, double t, double r, double b)
    {
        if (!GlowEnabled && !SweepEnabled) return;
        EnsureLightGeometry(l, t, r, b);
        dc.PushClip(_edgeClip!);
        var strength = Math.Clamp(GlowStrength, 0, 1);
        if (GlowEnabled && strength > 0)
        {
            // Strength is part of the key, so changing GlowStrength rebuilds the glow drawing.
            var key = (ActualWidth, b + 7.5, Kind, JoinY, JoinOpacity, strength);
            if (_glowKey != key)
            {
                _glowKey = key;
                _glowDrawing = new DrawingGroup();
                using (var content = _glowDrawing.Open())
                {
                    for (var i = 0; i < _glowPaths.Length; i++)
                    {
                        var path = Shape(false, _glowPaths[i]);
                        // Join glows, index 2 and up, take their own join's opacity.
                        content.PushOpacity(i >= 2 ? JoinAlpha(i - 2) : 1);
                        var applied = 0.0;
                        for (var depth = 0; depth < 48; depth++)
                        {
                            // 48 layers run from half-width 14 down to 0.45. edge feeds the first
                            // 3 units of width through Smooth so the outermost layers start faint.
                            // Each alpha is the increment that brings the composite to target, as
                            // in DrawEventChannel. Example with strength 1: half-width 5.8 gives
                            // 0.9·exp(-33.64/33.62) ≈ 0.33 before the edge factor.
                            var width = 14 - depth * 13.55 / 47;
                            var edge = LightingTimeline.Smooth((14 - width) / 3);
                            var target = 0.9 * strength * Math.Exp(-width * width / 33.62) * edge;
                            var alpha = (target - applied) / (1 - applied);
                            applied = target;
                            var layer = new Pen(AlphaBrush(255, 40, 64, alpha), width * 2)
                            {
                                LineJoin = PenLineJoin.Round,
                                StartLineCap = PenLineCap.Round,
                                EndLineCap = PenLineCap.Round,
                            };
                            layer.Freeze();
                            content.DrawGeometry(null, layer, path);
                        }
                        // A thin pale core is drawn over the glow layers of each path.
                        var core = new Pen(AlphaBrush(255, 182, 189, 0.72 * strength), .9);
                        core.Freeze();
                        content.DrawGeometry(null, core, path);
                        content.Pop();
                    }
                }
                _glowDrawing.Freeze();
            }
            dc.DrawDrawing(_glowDrawing);
        }

        if (SweepEnabled && !ReducedMotion && SweepStrength > 0)
        {
            for (var i = 0; i < _rails.Length; i++)
            {
                // Join rails run 0.85 seconds behind the corner rails, and rails alternate the
                // second Sample argument between 0 and 1.
                var partDelay = i >= 2 ? .85 : 0;
                var f = LightingTimeline.Sample(MotionSeconds - partDelay, i % 2);
                if (!f.Active) continue;
                var rail = _rails[i];
                // The head enters 22 units before the rail and is capped at the rail's end, so
                // late in the cycle the light stops at the end rather than leaving the rail.
                // Example: Length 100 and Progress 0.9 give min(100, -22 + 0.9·158) = 100.
                var head = Math.Min(rail.Length, -22 + f.Progress * (rail.Length + 58));
                // The tail grows over the first 20% of progress and collapses over the last 26%.
                // Its sigma is 24 with sweep 1 and exposure 0, 10.8 with both at 0, and 24·0.06 =
                // 1.44 with both at 1, which pulls the light into the capped head.
                var sweep = LightingTimeline.Smooth(f.Progress / .2);
                var exposure = LightingTimeline.Smooth((f.Progress - .74) / .26);
                var tail = 24 * (.45 + .55 * sweep) * (1 - .94 * exposure);
                dc.PushOpacity(f.Opacity * Math.Clamp(SweepStrength, 0, 1) * (i >= 2 ? JoinAlpha(i - 2) : 1));
                dc.PushOpacityMask(rail.StartFade);
                dc.PushOpacityMask(rail.EndFade);
                var bands = rail.Bands(head, tail, 7);
                foreach (var layer in LightRail.Pens)
                    for (var band = 0; band < bands.Length; band++)
                        if (bands[band] is { } geometry) dc.DrawGeometry(null, layer[band], geometry);
                dc.Pop();
                dc.Pop();
                dc.Pop();
            }
        }
        // Removes the edge clip pushed at the start.
        dc.Pop();
    }

    /// <summary>
    /// alpha is clamped to 0..1 and rounded to a byte; for example, 0.5 becomes 128.
    /// </summary>
    private static Brush AlphaBrush(byte red, byte green, byte blue, double alpha)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
            (byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), red, green, blue));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Chooses the render path in OnRender and DrawRibbon. Kind is part of both cache keys, so
    /// changing it rebuilds the light geometry.
    /// </summary>
    public ChromeKind Kind { get; set; }
    /// <summary>
    /// For ChromeKind.Event, its Height replaces ActualHeight as the ribbon height, and its Rows
    /// supply the sample rows and the contact pulses.
    /// </summary>
    public EventFrame? Events { get; set; }

    /// <summary>
    /// Replaces all joins at once: the first entry feeds JoinY and JoinOpacity, and the rest become
    /// _extraJoins. An empty array sets both to 0, which hides every join. If any value differs,
    /// both light caches are cleared; identical input returns early and keeps them.
    /// </summary>
    internal void SetJoins((double Y, double Opacity)[] joins)
    {
        var first = joins.FirstOrDefault();
        var extra = joins.Skip(1).ToArray();
        if (JoinY == first.Y && JoinOpacity == first.Opacity && _extraJoins.SequenceEqual(extra))
            return;
        JoinY = first.Y; JoinOpacity = first.Opacity; _extraJoins = extra;
        _lightGeometryKey = null;
        _glowKey = null;
    }

    /// <summary>
    /// The first join followed by the extras. Callers check JoinY &gt; 0 first, so extras never
    /// draw without a first join.
    /// </summary>
    private IEnumerable<(double Y, double Opacity)> AllJoins =>
        new[] { (JoinY, JoinOpacity) }.Concat(_extraJoins);

    /// <summary>
    /// Index 0 is the first join, and index n is _extraJoins[n - 1].
    /// </summary>
    private double JoinAlpha(int index) =>
        index == 0 ? JoinOpacity : _extraJoins[index - 1].Opacity;

    /// <summary>
    /// Event ribbons take their height from Events when it is set, so the chrome can be shorter
    /// than the element.
    /// </summary>
    private double RibbonHeight => Kind switch
    {
        ChromeKind.Event => Events?.Height ?? ActualHeight,
        _ => ActualHeight,
    };

    /// <summary>
    /// Read only by the legacy ribbon layout. The reaches are plate lengths along the top and
    /// bottom edges. The runs are plate heights down the sides, equal to RibbonHeight - 22 but kept
    /// between 29 and a cap of 54, 48 or 51. Example: RibbonHeight 60 gives runs of 38.
    /// </summary>
    private double LeftReach => Kind == ChromeKind.Announcement ? 166 : 90;
    private double RightReach => Kind == ChromeKind.Announcement ? 238 : 104;
    private double LeftRun => Math.Min(Kind == ChromeKind.Announcement ? 54 : 48, Math.Max(29, RibbonHeight - 22));
    private double RightRun => Math.Min(51, Math.Max(29, RibbonHeight - 22));

    /// <summary>
    /// Light layout matching DrawLegacyRibbonCore's corner plates. Its rails sit just inside the
    /// top-left and bottom-right outlines, with lengths that follow LeftReach, RightReach, LeftRun
    /// and RightRun. It also places glow paths over the red accents, adds the join lights, and sets
    /// an edge clip covering the whole control.
    /// </summary>
    private void EnsureLegacyRibbonLightGeometry(double l, double t, double r, double b)
    {
        _edgeClip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        _edgeClip.Freeze();
        _rails =
        [
            new LightRail([new Point(l + 1.5, t + LeftRun - 4), new Point(l + 1.5, t + 25.5), new Point(l + 25.5, t + 1.5), new Point(l + LeftReach - 1, t + 1.5)]),
            new LightRail([new Point(r - 1.5, b - RightRun + 4), new Point(r - 1.5, b - 25.5), new Point(r - 25.5, b - 1.5), new Point(r - RightReach + 5, b - 1.5)]),
        ];
        _glowPaths =
        [
            [new Point(l + 8, t + LeftRun - 8), new Point(l + 8, t + 28), new Point(l + 29, t + 7), new Point(l + LeftReach - 16, t + 7)],
            [new Point(r - RightReach + 22, b - 7), new Point(r - 29, b - 7), new Point(r - 8, b - 28), new Point(r - 8, b - RightRun + 9)],
        ];
        AppendJoinLights();
    }

    /// <summary>
    /// For each join, adds a rail 2 units above and a glow path 3 units below, spanning 40% to 72%
    /// of the width; these lie on the white and red strokes drawn by DrawJoinAt. Example: at width
    /// 400 the glow path spans x 160 to 288, and the rail reaches 8 further on each side.
    /// </summary>
    private void AppendJoinLights()
    {
        if (JoinY <= 0) return;
        var joinL = ActualWidth * .4;
        var joinR = ActualWidth * .72;
        // The deconstructed JoinY is each join's own Y, not the property.
        foreach (var (JoinY, _) in AllJoins)
        {
            _rails = [.. _rails, new LightRail([new Point(joinL - 8, JoinY - 2), new Point(joinR + 8, JoinY - 2)])];
            _glowPaths = [.. _glowPaths, [new Point(joinL, JoinY + 3), new Point(joinR, JoinY + 3)]];
        }
    }

    private void DrawJoin(DrawingContext dc, double l, double r)
    {
        foreach (var (JoinY, opacity) in AllJoins)
            DrawJoinAt(dc, l, r, JoinY, opacity);
    }

    /// <summary>
    /// One join divider under its own opacity: a full-width inner rule, the white and red segments
    /// that the join light rails follow, and small plates on both edges. Module panels also repeat
    /// the header underline 58 units below the join, matching the one under the title.
    /// </summary>
    private void DrawJoinAt(DrawingContext dc, double l, double r, double JoinY, double opacity)
    {
        dc.PushOpacity(opacity);
        Stroke(dc, Inner, .85, new Point(l + 9, JoinY), new Point(r - 9, JoinY));
        var left = ActualWidth * .4;
        var right = ActualWidth * .72;
        Stroke(dc, White, 1.1, new Point(left - 8, JoinY - 2), new Point(right + 8, JoinY - 2));
        Stroke(dc, Red, 1.0, new Point(left, JoinY + 3), new Point(right, JoinY + 3));
        Plate(dc, White, new Point(l, JoinY - 5), new Point(l + 3, JoinY - 2), new Point(l + 3, JoinY + 3), new Point(l, JoinY + 6));
        Plate(dc, White, new Point(r, JoinY - 5), new Point(r - 3, JoinY - 2), new Point(r - 3, JoinY + 3), new Point(r, JoinY + 6));
        if (Kind == ChromeKind.Module)
        {
            Stroke(dc, Inner, 1, new Point(l + 21, JoinY + 58), new Point(r - 49, JoinY + 58), new Point(r - 41, JoinY + 62), new Point(r - 21, JoinY + 62));
            Stroke(dc, Red, 1.5, new Point(l + 21, JoinY + 58), new Point(l + 42, JoinY + 58));
        }
        dc.Pop();
    }

    /// <summary>
    /// Ribbon layout that copies the Module panel's chamfered corners, scaled for short heights. It
    /// uses the same layer flags and the same 220 by 52 minimum as DrawRibbonCore.
    /// </summary>
    private void DrawLegacyRibbonCore(DrawingContext dc, RibbonLayers layers = RibbonLayers.All)
    {
        if (ActualWidth < 220 || RibbonHeight < 52) return;
        var l = 7.5; var t = 7.5; var r = ActualWidth - 7.5; var b = RibbonHeight - 7.5;
        // The right-hand chamfers shrink with height: e = min(15, H/4) and f = min(25, 0.62·(H -
        // 15)). Example: H 52 gives e 13 and f ≈ 22.9; H 60 gives 15 and 25.
        var e = Math.Min(15.0, RibbonHeight / 4);
        var f = Math.Min(25.0, (RibbonHeight - 15) * .62);
        var outline = Shape(true,
            new Point(l + 24, t), new Point(r - e, t), new Point(r, t + e), new Point(r, b - f),
            new Point(r - f, b), new Point(l + 13, b), new Point(l, b - 13), new Point(l, t + 24));
        if (layers.HasFlag(RibbonLayers.Fill))
        {
            dc.PushOpacity(Math.Clamp(PanelOpacity, 0, 1));
            dc.DrawGeometry(MakeBrush("#0B1015"), null, outline);
            dc.Pop();
        }
        if (layers.HasFlag(RibbonLayers.Chrome))
        {
            dc.PushOpacity(Math.Clamp(ChromeOpacity, 0, 1));
            dc.DrawGeometry(null, new Pen(Gray, 1), outline);
            Plate(dc, White, new Point(l - .5, t + 24), new Point(l + 24, t - .5), new Point(l + LeftReach, t - .5),
                new Point(l + LeftReach + 6, t + 3.5), new Point(l + 27, t + 3.5), new Point(l + 3.5, t + 27), new Point(l + 3.5, t + LeftRun + 3), new Point(l - .5, t + LeftRun - 1));
            Stroke(dc, White, 1.2, new Point(l + LeftReach + 15, t), new Point(r - 22, t));
            Stroke(dc, White, 2, new Point(r - 18, t), new Point(r - 15, t), new Point(r, t + 15), new Point(r, t + 29));
            Plate(dc, White, new Point(r + .5, b - RightRun + 5), new Point(r + .5, b - 24), new Point(r - 24, b + .5),
                new Point(r - RightReach, b + .5), new Point(r - RightReach + 6, b - 3.5), new Point(r - 27, b - 3.5), new Point(r - 3.5, b - 27), new Point(r - 3.5, b - RightRun));
            Stroke(dc, White, 1.2, new Point(l + 22, b), new Point(r - RightReach - 10, b));
            Stroke(dc, White, 1.6, new Point(l, b - 27), new Point(l, b - 13), new Point(l + 13, b), new Point(l + 27, b));
            Stroke(dc, Inner, .85, new Point(l + LeftReach + 16, t + 9), new Point(r - 21, t + 9), new Point(r - 9, t + 21));
            Stroke(dc, Inner, .85, new Point(l + 9, b - 22), new Point(l + 22, b - 9), new Point(r - RightReach - 10, b - 9));
            EnsureLightGeometry(l, t, r, b);
            // Only the two corner glow paths are stroked here; each join gets its red line from
            // DrawJoin instead.
            foreach (var path in _glowPaths.Take(2))
            {
                Stroke(dc, DarkRed, 3, path);
                Stroke(dc, Red, 1.35, path);
            }
            DrawLighting(dc, l, t, r, b);
            if (ShowDetails)
            {
                Stroke(dc, Inner, .85, new Point(l + 67, t - .5), new Point(l + 71, t + 3.5));
                Stroke(dc, Inner, .85, new Point(r - 68, b + .5), new Point(r - 72, b - 3.5));
                Stroke(dc, Inner, .85, new Point(l + 12, t + 39), new Point(l + 12, t + 30), new Point(l + 31, t + 11), new Point(l + 51, t + 11));
                Stroke(dc, Gray, .85, new Point(r - 54, b - 12), new Point(r - 33, b - 12), new Point(r - 29, b - 16));
                Stroke(dc, Inner, .85, new Point(r - RightReach - 10, b - 9), new Point(r - RightReach - 4, b - 13), new Point(r - RightReach + 7, b - 13));
            }
            if (JoinY > 0) DrawJoin(dc, l, r);
            dc.Pop();
        }
        if (Kind == ChromeKind.Announcement)
        {
            if (layers.HasFlag(RibbonLayers.Marker))
            {
                dc.PushOpacity(Math.Clamp(ChromeOpacity, 0, 1));
                var marker = new Point(l + 19, RibbonHeight / 2);
                // A faint disc behind the marker, scaled by GlowStrength and clamped by
                // AlphaBrush.
                if (GlowEnabled && GlowStrength > 0)
                    dc.DrawEllipse(AlphaBrush(255, 40, 64, .16 * GlowStrength), null, marker, 5.5, 5.5);
                Plate(dc, White, new Point(marker.X, marker.Y - 2), new Point(marker.X + 1.5, marker.Y),
                    new Point(marker.X, marker.Y + 2), new Point(marker.X - 1.5, marker.Y));
                dc.Pop();
            }
            if (ShowSample && layers.HasFlag(RibbonLayers.Content))
            {
                DrawText(dc, "舰队公告", Heading, 13, White, new Point(l + 44, 32));
                DrawText(dc, "ANNOUNCEMENT", Utility, 8.5, Gray, new Point(l + 113, 37));
                DrawText(dc, "此处展示公告正文 · 独立外观示例", Body, 12, Content, new Point(l + 44, 58));
            }
        }
        else if (ShowSample && layers.HasFlag(RibbonLayers.Content))
        {
            var rows = Events?.Rows;
            if (rows is not null)
            {
                dc.PushClip(outline);
                foreach (var row in rows)
                {
                    if (row.Opacity <= 0) continue;
                    dc.PushOpacity(row.Opacity);
                    // Each row is translated by its Y instead of offsetting every text origin, and
                    // rows at zero opacity are skipped.
                    dc.PushTransform(new TranslateTransform(0, row.Y));
                    DrawText(dc, $"事件示例 · {row.Id}", Heading, 13, White, new Point(l + 29, 31));
                    DrawText(dc, "仅演示事件顺序，不连接实时数据", Body, 10.5, Gray, new Point(l + 29, 56));
                    dc.Pop();
                    dc.Pop();
                }
                dc.Pop();
            }
        }
    }

    /// <summary>
    /// Dispatch for every non-Module kind. Event and Announcement use their own reveal methods.
    /// Other kinds draw the full ribbon plus the contact pulses at progress 1, and below that a
    /// layered reveal from RibbonRevealProfile.
    /// </summary>
    private void DrawRibbon(DrawingContext dc)
    {
        if (ActualWidth < 220 || RibbonHeight < 52) return;
        var progress = Math.Clamp(RevealProgress, 0, 1);
        if (progress <= 0) return;
        if (Kind == ChromeKind.Event)
        {
            DrawEventRail(dc, progress);
            return;
        }
        if (Kind == ChromeKind.Announcement)
        {
            DrawOrderedNotice(dc, progress);
            return;
        }
        if (progress >= 1)
        {
            DrawRibbonCore(dc);
            DrawEventContactEnergy(dc);
            return;
        }
        var f = RibbonRevealProfile.At(Kind, progress);
        if (Kind == ChromeKind.Announcement)
            DrawAnnouncementUnfold(dc, f);
        else
            DrawEventLatch(dc, f);
    }

    /// <summary>
    /// Clip for a partial reveal. fraction moves a vertical front across the ribbon, fromRight
    /// mirrors it, and aperture opens it vertically from the centre. Example: height 60 and
    /// aperture 0.5 give top = (30 + 18)·0.5 - 18 = 6 and bottom 54; fraction 0.5 on width 400 puts
    /// the front at -30 + 0.5·460 = 200.
    /// </summary>
    private Geometry RevealClip(double fraction, bool fromRight, double aperture = 1)
    {
        var width = ActualWidth;
        Point Flip(double x, double y) => new(fromRight ? width - x : x, y);
        var height = RibbonHeight;
        if (fraction <= 0 || aperture <= 0) return Geometry.Empty;
        // Constant proud overshoot avoids clip antialias seams at both ribbon ends.
        var overshoot = 18.0;
        var top = height / 2 + overshoot - (height / 2 + overshoot) * aperture - overshoot;
        var bottom = height - top;
        if (fraction >= 1)
            return Shape(true, new Point(-overshoot, top), new Point(width + overshoot, top),
                new Point(width + overshoot, bottom), new Point(-overshoot, bottom));
        // The front travels from 30 units left of the control at fraction 0 to 30 units past its
        // right edge at fraction 1.
        var front = -overshoot - 12 + fraction * (width + 2 * overshoot + 24);
        const double slant = 0;
        return Shape(true, Flip(-overshoot, top), Flip(front - slant, top), Flip(front, top + slant),
            Flip(front, bottom - slant), Flip(front - slant, bottom), Flip(-overshoot, bottom));
    }

    /// <summary>
    /// Draws the chosen layers of DrawRibbonCore under one clip and one opacity. It is skipped at
    /// opacity 0 or less, or when the clip is the Geometry.Empty that RevealClip returns for
    /// nothing visible.
    /// </summary>
    private void PaintRibbonLayer(DrawingContext dc, RibbonLayers layers, Geometry clip, double opacity = 1)
    {
        if (opacity <= 0 || clip == Geometry.Empty) return;
        dc.PushClip(clip);
        dc.PushOpacity(opacity);
        DrawRibbonCore(dc, layers);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Left-to-right reveal. Fill and content follow the Body fraction, chrome follows Rail at
    /// Anchor opacity, and the marker uses a full clip at Anchor. The draw order puts fill below
    /// chrome and content above it.
    /// </summary>
    private void DrawAnnouncementUnfold(DrawingContext dc, RibbonRevealProfile f)
    {
        var height = RibbonHeight;
        var width = ActualWidth;
        var shell = RevealClip(f.Rail, fromRight: false);
        PaintRibbonLayer(dc, RibbonLayers.Fill, RevealClip(f.Body, false), f.Body);
        PaintRibbonLayer(dc, RibbonLayers.Chrome, shell, f.Anchor);
        PaintRibbonLayer(dc, RibbonLayers.Content, RevealClip(f.Body, false), f.Content);
        if (f.Rail is > .01 and < .99)
        {
            // contact uses the same -30 + fraction·(width + 60) formula as RevealClip's front, so
            // the motion channels ride the leading edge of the chrome. It is kept 12 units from
            // each end, and the channels stay right of x 41. The top channel trails 24 units
            // behind; the bottom one spans 35 to 6 units behind at 65% energy.
            var contact = Math.Clamp(-30 + f.Rail * (width + 60), 12, width - 12);
            var left = Math.Max(41, contact - 24);
            var leftVisible = Math.Max(41, contact);
            DrawMotionChannel(dc, new Point(left, 13.5), new Point(leftVisible, 13.5), f.Energy);
            DrawMotionChannel(dc, new Point(Math.Max(41, contact - 35), height - 13.5),
                new Point(Math.Max(41, contact - 6), height - 13.5), f.Energy * .65);
        }
        PaintRibbonLayer(dc, RibbonLayers.Marker, RevealClip(1, false), f.Anchor);
    }

    /// <summary>
    /// Right-to-left reveal with a latch: Anchor alone reveals a small fixed strip of chrome at the
    /// right, and Rail carries the rest. Example: width 400 gives smallWidth = 66/460 ≈ 0.143, so
    /// with Anchor 1 and Rail 0 the front sits 36 units in from the right edge.
    /// </summary>
    private void DrawEventLatch(DrawingContext dc, RibbonRevealProfile f)
    {
        var width = ActualWidth;
        var height = RibbonHeight;
        var smallWidth = Math.Min(.25, 66 / (width + 60));
        var anchorFraction = smallWidth * f.Anchor + (1 - smallWidth) * f.Rail;
        PaintRibbonLayer(dc, RibbonLayers.Fill, RevealClip(f.Body, true), f.Body);
        PaintRibbonLayer(dc, RibbonLayers.Chrome, RevealClip(anchorFraction, true), f.Anchor);
        PaintRibbonLayer(dc, RibbonLayers.Content, RevealClip(f.Body, true), f.Content);
        // The vertical lock channel grows from the centre with Lock, up to 17 units short of the
        // top and bottom, and is never shorter than 1 unit each way.
        var half = Math.Max(1, (height / 2 - 17) * f.Lock);
        DrawMotionChannel(dc, new Point(width - 11.5, height / 2 - half), new Point(width - 11.5, height / 2 + half), f.Energy * f.Anchor);
    }

    /// <summary>
    /// Short pulses at the right edge beside event rows that are fading in or out. They need the
    /// Event kind, motion allowed and at least two rows. Rows at opacity 0 or 1 are skipped, and
    /// sin(π·opacity) peaks at half opacity. Example: opacity 0.25 gives 0.71, drawn at 0.71·0.32 ≈
    /// 0.23.
    /// </summary>
    private void DrawEventContactEnergy(DrawingContext dc)
    {
        var rows = Kind == ChromeKind.Event && !ReducedMotion ? Events?.Rows : null;
        if (rows is not { Length: > 1 }) return;
        foreach (var row in rows)
        {
            if (row.Opacity is <= 0 or >= 1) continue;
            var isolation = Math.Sin(Math.PI * row.Opacity);
            var y = Math.Clamp(row.Y + 3, 17, RibbonHeight - 17);
            DrawMotionChannel(dc, new Point(ActualWidth - 25, y), new Point(ActualWidth - 11, y), isolation * .32);
        }
    }

    /// <summary>
    /// Bright short segment used for reveal seams and pulses. It draws up to three glow strokes 13,
    /// 8 and 4 units wide, with alphas .06, .13 and .25 times intensity and GlowStrength, then a
    /// 1.25-unit core. Intensity is clamped and multiplied by ChromeOpacity, and at .001 or below
    /// nothing is drawn.
    /// </summary>
    private void DrawMotionChannel(DrawingContext dc, Point a, Point b, double intensity)
    {
        intensity = Math.Clamp(intensity, 0, 1) * Math.Clamp(ChromeOpacity, 0, 1);
        if (intensity <= .001) return;
        var path = Shape(false, a, b);
        if (GlowEnabled && GlowStrength > 0)
        {
            foreach (var (width, alpha) in new[] { (13.0, .06), (8.0, .13), (4.0, .25) })
            {
                var pen = new Pen(AlphaBrush(255, 40, 64, alpha * intensity * GlowStrength), width)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round,
                };
                dc.DrawGeometry(null, pen, path);
            }
        }
        var core = new Pen(AlphaBrush(255, 215, 220, intensity * .9), 1.25)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        dc.DrawGeometry(null, core, path);
    }

    /// <summary>Renders this module as a reusable component drawing.</summary>
    internal DrawingGroup CreateDrawing(double width, double height)
    {
        // Re-lays out the element only when the requested size differs, so ActualWidth and
        // ActualHeight match before rendering. The using context closes as the method exits, which
        // commits OnRender's output into the group before the caller receives it.
        if (ActualWidth != width || ActualHeight != height)
        {
            Measure(new Size(width, height));
            Arrange(new Rect(0, 0, width, height));
        }
        var drawing = new DrawingGroup();
        using var dc = drawing.Open();
        OnRender(dc);
        return drawing;
    }
}
