/*
 * Draws a split seal in which two dark panes meet along the SealGeometry.Seam polyline, each edged
 * with offset white, red and dark lines. OnRender slides the panes apart diagonally by
 * SealGeometry.Offset(Seconds). The panes are built and frozen once per instance, and each render
 * adds only translations, optional red halos and, for a short window of Seconds, a highlight
 * moving along the seam. CreateDrawing records the same output into a DrawingGroup instead of
 * rendering it on screen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GarreRa.DesignPreviews.VerdictNext;

internal sealed class SealVisual : FrameworkElement
{
    private static readonly Brush White = VerdictModule.MakeBrush("#E5EAEE"), Red = VerdictModule.MakeBrush("#F12D3F"), Inner = VerdictModule.MakeBrush("#39434C"), DarkRed = VerdictModule.MakeBrush("#762333");
    /// <summary>
    /// Each pane is built once per element and frozen, so renders only reposition it.
    /// </summary>
    private readonly DrawingGroup _left = BuildPane(false), _right = BuildPane(true);
    private readonly System.Windows.Media.Geometry _seam = Path(false, SealGeometry.Seam);
    /// <summary>
    /// Animation time fed to SealGeometry.Offset; at the default of 1.68 the highlight window of
    /// 0.82 to 1.04 has already passed.
    /// </summary>
    internal double Seconds { get; set; } = 1.68;
    internal double Strength { get; set; } = 0.8;
    internal bool Glow { get; set; } = true;
    internal Rect Viewport { get; set; } = new Rect(0, 0, 2560, 1440);
    /// <summary>
    /// Builds a single polyline figure in which closed sets both filled and closed; the array needs
    /// at least one point, or points[0] throws.
    /// </summary>
    internal static StreamGeometry Path(bool closed, params Point[] points)
    {
        var path = new StreamGeometry();
        using (var context = path.Open()) { context.BeginFigure(points[0], closed, closed); context.PolyLineTo(points.Skip(1).ToArray(), true, false); }
        path.Freeze(); return path;
    }
    /// <summary>
    /// Freezing makes the pen immutable, so it can sit inside the frozen panes and the recorded
    /// drawing.
    /// </summary>
    private static Pen Pen(Brush brush, double width) { var pen = new Pen(brush, width) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }; pen.Freeze(); return pen; }
    private static DrawingGroup BuildPane(bool right)
    {
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // The left polygon runs from far top-left corners along the seam and back, and the
            // right one follows the seam out to far bottom-right corners, so together the two
            // panes cover both sides of the seam.
            var points = right ? SealGeometry.Seam.Concat([new Point(7000, 6000), new Point(7000, -4000)]).ToArray()
                : [new Point(-4000, -4000), new Point(5000, -4000), .. SealGeometry.Seam, new Point(-4000, 6000)];
            dc.DrawGeometry(VerdictModule.MakeBrush(right ? "#131A21" : "#10161C"), null, Path(true, points));
            // Edge lines are pushed away from the seam toward each pane's own side, up-left for
            // the left pane and down-right for the right, by 12, 3.5 and 7 units on each axis.
            int side = right ? 1 : -1;
            dc.PushTransform(new TranslateTransform(side * 12, side * 12));
            dc.DrawGeometry(null, Pen(Inner, 1.0), Path(false, SealGeometry.Seam));
            dc.Pop();
            dc.PushTransform(new TranslateTransform(side * 3.5, side * 3.5));
            dc.DrawGeometry(null, Pen(White, 2.1), Path(false, SealGeometry.Seam));
            // The two thick white strokes swap widths between the panes, 7.0 against 5.5.
            dc.DrawGeometry(null, Pen(White, right ? 5.5 : 7.0), Path(false, new Point(1860, 140), new Point(1760, 240), new Point(1704, 240), new Point(1704, 296), new Point(1640, 360)));
            dc.DrawGeometry(null, Pen(White, right ? 7.0 : 5.5), Path(false, new Point(1396, 604), new Point(1320, 680), new Point(1320, 744), new Point(1196, 868)));
            dc.DrawGeometry(null, Pen(Inner, 1.0), Path(false, new Point(1778, 217), new Point(1785, 223)));
            dc.DrawGeometry(null, Pen(Inner, 1.0), Path(false, new Point(1216, 842), new Point(1223, 849)));
            dc.Pop();
            dc.PushTransform(new TranslateTransform(side * 7, side * 7));
            dc.DrawGeometry(null, Pen(DarkRed, 2.5), Path(false, SealGeometry.Seam));
            dc.DrawGeometry(null, Pen(Red, 0.85), Path(false, SealGeometry.Seam));
            dc.Pop();
        }
        group.Freeze(); return group;
    }
    protected override void OnRender(DrawingContext dc)
    {
        var offset = SealGeometry.Offset(Seconds);
        // Once the separation reaches about 1320 units nothing is drawn; the small epsilon absorbs
        // floating-point error.
        if (offset >= 1320d - 0.001) return;
        dc.PushClip(new RectangleGeometry(Viewport));
        // While the panes are still closed, a background fill with the same colour string as the
        // left pane is painted under them.
        if (offset <= 0.001) dc.DrawRectangle(VerdictModule.MakeBrush("#10161C"), null, Viewport);
        // Both canonical panes shift by the same translation, so their seam
        // remains as continuous as the split itself.
        dc.PushTransform(new TranslateTransform(-offset, -offset));
        dc.DrawDrawing(_left); DrawHalo(dc, -1);
        dc.Pop();
        dc.PushTransform(new TranslateTransform(offset, offset));
        dc.DrawDrawing(_right); DrawHalo(dc, 1);
        dc.Pop();
        double completion = Seconds;
        // The highlight appears only while 0.82 ≤ Seconds ≤ 1.04; at 0.93, progress is 0.5 and y =
        // 720, so the gradient spans 540 to 760 and its 0.82 stop peaks at about 720, right on y.
        if (completion >= 0.82 && completion <= 1.04)
        {
            double progress = (Seconds - 0.82) / (1.04 - 0.82), y = -160 + progress * 1760;
            // Absolute mapping ties the band to seam coordinates, and it is also the only
            // linear-gradient form that DrawingBridge.Brush converts.
            var highlight = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, y - 180), EndPoint = new Point(0, y + 40) };
            highlight.GradientStops.Add(new(Colors.Transparent, 0));
            highlight.GradientStops.Add(new(Color.FromArgb(210, 255, 218, 224), .82));
            highlight.GradientStops.Add(new(Colors.Transparent, 1));
            highlight.Freeze();
            // The highlight strokes the seam at its unsplit position, outside both pane
            // translations.
            dc.DrawGeometry(null, Pen(highlight, 2.8), _seam);
        }
        dc.Pop();
    }
    private void DrawHalo(DrawingContext dc, int side)
    {
        // With Glow off, or with Strength at zero or below, no halo strokes are drawn.
        if (!Glow || Strength <= 0) return;
        // The 7-unit shift lines the halo up with the red seam lines drawn inside the pane.
        dc.PushTransform(new TranslateTransform(side * 7, side * 7));
        (double width, double opacity)[] layers = [(24, .035), (15, .065), (8, .14), (4, .22)];
        foreach (var (width, opacity) in layers)
        {
            var brush = new SolidColorBrush(Color.FromArgb((byte)(255 * opacity * Math.Clamp(Strength, 0, 1)), 255, 40, 64));
            brush.Freeze(); dc.DrawGeometry(null, Pen(brush, width), _seam);
        }
        dc.Pop();
    }
    /// <summary>
    /// Records OnRender into a new, unfrozen DrawingGroup, using the current Seconds, Strength,
    /// Glow and Viewport values.
    /// </summary>
    internal DrawingGroup CreateDrawing() { var group = new DrawingGroup(); using (var dc = group.Open()) OnRender(dc); return group; }
}
