/*
 * Renders a WPF Drawing tree through Direct2D on a render target supplied by the caller. WPF
 * geometries, brushes and pen styles become native objects, cached by source instance or by style
 * key. Each frame is bracketed by two calls: BeginFrame drops brushes bound to a previous target
 * and resets the set of used geometries, and EndFrame disposes the cached paths not touched since
 * then. Draw and WithLayer do the conversion and drawing in between. Only groups, geometry
 * drawings, solid brushes and linear gradients with Absolute mapping are accepted; other kinds
 * throw NotSupportedException.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace GarreRa.DesignPreviews.VerdictNext;

// Renders WPF vector drawings through Direct2D. The private chrome must remain
// pure geometry: no text, image, effect, or other content drawing may use this path.
internal sealed class DrawingBridge : IDisposable
{
    /// <summary>
    /// Path geometries and stroke styles are created from this factory; Dispose releases what was
    /// made from it but not the factory itself.
    /// </summary>
    private ID2D1Factory _factory;
    /// <summary>
    /// Keyed by object identity, so two equal but separate Geometry instances each get their own
    /// native path.
    /// </summary>
    private readonly Dictionary<Geometry, ID2D1PathGeometry> _geometries = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Brushes are created on one render target, so this cache is emptied whenever BeginFrame sees
    /// a different target.
    /// </summary>
    private readonly Dictionary<Brush, ID2D1Brush> _brushes = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Thickness is passed with each draw call, so styles are shared by cap, join and miter-limit
    /// combination alone.
    /// </summary>
    private readonly Dictionary<(PenLineCap, PenLineCap, PenLineJoin, double), ID2D1StrokeStyle> _strokes = [];
    /// <summary>
    /// Geometries requested since the last BeginFrame; EndFrame evicts cached paths that are not in
    /// this set.
    /// </summary>
    private readonly HashSet<Geometry> _used = new(ReferenceEqualityComparer.Instance);
    // One bridge backs one redrawing scene. Reset only cached backend state on a
    // new render target rather than accumulating every frame's brushes forever.
    private nint _target;
    public DrawingBridge(ID2D1Factory factory) { _factory = factory; }
    internal void BeginFrame(ID2D1RenderTarget target)
    {
        // Comparing native pointers detects a new or recreated target, and the old target's
        // brushes are disposed before any reuse; geometries and stroke styles stay, since they
        // come from the factory.
        if (_target != target.NativePointer) { foreach (var brush in _brushes.Values) brush.Dispose(); _brushes.Clear(); _target = target.NativePointer; }
        _used.Clear();
    }
    internal void EndFrame()
    {
        // ToArray snapshots the keys first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var key in _geometries.Keys.Where(key => !_used.Contains(key)).ToArray())
        {
            _geometries[key].Dispose();
            _geometries.Remove(key);
        }
        // Brushes are not tracked per frame, so the whole cache is dropped once it passes 1024
        // entries, for example when a fresh gradient brush arrives every frame; they are rebuilt
        // on next use.
        if (_brushes.Count > 1024)
        {
            foreach (var brush in _brushes.Values) brush.Dispose();
            _brushes.Clear();
        }
    }
    internal void Draw(ID2D1RenderTarget target, Drawing drawing)
    {
        switch (drawing)
        {
            case DrawingGroup group: DrawGroup(target, group); break;
            case GeometryDrawing geometry:
                var body = Geometry(geometry.Geometry);
                // The fill is painted first so that the stroke lies on top of it.
                if (geometry.Brush is { } fill) target.FillGeometry(body, Brush(target, fill));
                // A pen with no brush, or with zero or negative thickness, draws nothing.
                if (geometry.Pen is { Brush: { } stroke, Thickness: > 0 } pen) target.DrawGeometry(body, Brush(target, stroke), (float)pen.Thickness, Stroke(pen));
                break;
            default: throw new NotSupportedException("Private chrome must remain vectors without content: " + drawing.GetType().Name);
        }
    }
    internal void WithLayer(ID2D1RenderTarget target, System.Windows.Media.Geometry? clip, double opacity, Action draw)
    {
        // A layer at zero or negative opacity returns without invoking draw at all.
        if (opacity <= 0) return;
        // The content rectangle is a fixed large area rather than the clip bounds, and opacity is
        // clamped so values above 1 render as 1; a null clip gives an unmasked, opacity-only
        // layer.
        target.PushLayer(new LayerParameters { ContentBounds = new Vortice.Mathematics.Rect(-10000, -10000, 20000, 20000), GeometricMask = clip is null ? null : Geometry(clip), MaskTransform = System.Numerics.Matrix3x2.Identity, MaskAntialiasMode = AntialiasMode.PerPrimitive, Opacity = (float)Math.Clamp(opacity, 0, 1), LayerOptions = LayerOptions.None }, null);
        // PopLayer runs in finally so pushes and pops on the target stay balanced even if draw
        // throws.
        try { draw(); }
        finally { target.PopLayer(); }
    }
    private void DrawGroup(ID2D1RenderTarget target, DrawingGroup group)
    {
        // A group at zero or negative opacity is skipped along with all its children.
        if (group.Opacity <= 0) return;
        var saved = target.Transform;
        var transform = group.Transform?.Value ?? System.Windows.Media.Matrix.Identity;
        // System.Numerics uses row vectors, so group * saved applies the group's transform first
        // and the parent's second; a group translate of (10,0) under a parent scale of 2 lands at
        // x = 20.
        target.Transform = new System.Numerics.Matrix3x2((float)transform.M11, (float)transform.M12, (float)transform.M21, (float)transform.M22, (float)transform.OffsetX, (float)transform.OffsetY) * saved;
        // Keep an ordinary group as a plain recursive walk, and push a layer only
        // for a genuine opacity/clip/mask boundary.
        bool layered = group.Opacity < 1 || group.ClipGeometry is not null || group.OpacityMask is not null;
        // The nested finally blocks pop the layer before restoring the transform, the reverse of
        // the order in which they were applied.
        try
        {
            // The opacity mask goes through the same brush cache, so it must be one of the brush
            // kinds that Brush accepts.
            if (layered) target.PushLayer(new LayerParameters { ContentBounds = new Vortice.Mathematics.Rect(-10000, -10000, 20000, 20000), GeometricMask = group.ClipGeometry is { } clip ? Geometry(clip) : null,
                MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = System.Numerics.Matrix3x2.Identity, Opacity = (float)group.Opacity, OpacityBrush = group.OpacityMask is { } mask ? Brush(target, mask) : null, LayerOptions = LayerOptions.None }, null);
            // Children recurse through Draw, so nested groups stack their transforms and layers in
            // order.
            try { foreach (var child in group.Children) Draw(target, child); }
            finally { if (layered) target.PopLayer(); }
        }
        finally { target.Transform = saved; }
    }
    /// <summary>
    /// Returns the native path cached for this exact instance, or builds one by converting to
    /// PathGeometry, flattening curves into lines and replaying those lines into a Direct2D sink.
    /// </summary>
    private ID2D1PathGeometry Geometry(Geometry source)
    {
        // The geometry is marked before the cache lookup so that cache hits also survive
        // EndFrame's eviction.
        _used.Add(source);
        if (_geometries.TryGetValue(source, out var cached)) return cached;
        var path = PathGeometry.CreateFromGeometry(source);
        // A path made only of lines is used as it is; any other segment makes the whole path
        // flattened, with an absolute tolerance of 0.025 units.
        var flattened = path.Figures.All(figure => figure.Segments.All(segment => segment is LineSegment or PolyLineSegment))
            ? path : path.GetFlattenedPathGeometry(0.025, ToleranceType.Absolute);
        // No figures after flattening is accepted only for an empty source; a non-empty shape that
        // lost all its figures throws instead of silently drawing nothing.
        if (flattened.Figures.Count == 0 && !source.IsEmpty()) throw new InvalidOperationException($"Flattening lost {source.GetType().Name}, {source.Bounds}.");
        var native = _factory.CreatePathGeometry();
        try
        {
            using var sink = native.Open();
            // WPF EvenOdd maps to Direct2D Alternate, and Nonzero maps to Winding.
            sink.SetFillMode(flattened.FillRule == System.Windows.Media.FillRule.EvenOdd ? FillMode.Alternate : FillMode.Winding);
            // The flattened path's own Transform is applied to every point, because the native
            // geometry carries no transform.
            var transform = flattened.Transform?.Value ?? System.Windows.Media.Matrix.Identity;
            System.Numerics.Vector2 Point(System.Windows.Point value) { value = transform.Transform(value); return new((float)value.X, (float)value.Y); }
            foreach (PathFigure figure in flattened.Figures)
            {
                sink.BeginFigure(Point(figure.StartPoint), figure.IsFilled ? FigureBegin.Filled : FigureBegin.Hollow);
                foreach (System.Windows.Media.PathSegment segment in figure.Segments)
                {
                    // Segments that are not stroked still bound the fill but are left out of
                    // DrawGeometry outlines.
                    sink.SetSegmentFlags(segment.IsStroked ? Vortice.Direct2D1.PathSegment.None : Vortice.Direct2D1.PathSegment.ForceUnstroked);
                    if (segment is PolyLineSegment poly)
                        foreach (var point in poly.Points) sink.AddLine(Point(point));
                    else if (segment is LineSegment line) sink.AddLine(Point(line.Point));
                    else throw new NotSupportedException("Flattened chrome must contain lines only.");
                }
                sink.EndFigure(figure.IsClosed ? FigureEnd.Closed : FigureEnd.Open);
            }
            // The path is cached only after Close succeeds; on any failure the catch disposes the
            // half-built path and rethrows.
            sink.Close();
            _geometries.Add(source, native);
            return native;
        }
        catch { native.Dispose(); throw; }
    }
    /// <summary>
    /// Gradient stops are interpolated in sRGB and clamp at both ends.
    /// </summary>
    private ID2D1Brush Brush(ID2D1RenderTarget target, Brush source)
    {
        if (_brushes.TryGetValue(source, out var cached)) return cached;
        ID2D1Brush brush;
        if (source is SolidColorBrush solid) brush = target.CreateSolidColorBrush(Convert(solid.Color), default);
        else if (source is LinearGradientBrush linear && linear.MappingMode == BrushMappingMode.Absolute)
            using (var stops = target.CreateGradientStopCollection(linear.GradientStops.Select(stop => new Vortice.Direct2D1.GradientStop((float)stop.Offset, Convert(stop.Color))).ToArray(), Gamma.StandardRgb, ExtendMode.Clamp))
                brush = target.CreateLinearGradientBrush(new LinearGradientBrushProperties { StartPoint = new((float)linear.StartPoint.X, (float)linear.StartPoint.Y), EndPoint = new((float)linear.EndPoint.X, (float)linear.EndPoint.Y) }, stops);
        else throw new NotSupportedException("Unsupported private chrome brush: " + source.GetType().Name);
        // Opacity and transform are copied once, at creation; while the brush stays cached, later
        // edits to an unfrozen source brush are not seen.
        brush.Opacity = (float)source.Opacity;
        var transform = source.Transform?.Value ?? System.Windows.Media.Matrix.Identity;
        brush.Transform = new System.Numerics.Matrix3x2((float)transform.M11, (float)transform.M12, (float)transform.M21, (float)transform.M22, (float)transform.OffsetX, (float)transform.OffsetY);
        _brushes.Add(source, brush);
        return brush;
    }
    private ID2D1StrokeStyle Stroke(System.Windows.Media.Pen pen)
    {
        // Unknown caps fall back to Flat, and any join other than Round or Bevel becomes Miter.
        static CapStyle Cap(PenLineCap cap) => cap switch { PenLineCap.Round => CapStyle.Round, PenLineCap.Square => CapStyle.Square, PenLineCap.Triangle => CapStyle.Triangle, _ => CapStyle.Flat };
        var key = (pen.StartLineCap, pen.EndLineCap, pen.LineJoin, pen.MiterLimit);
        if (_strokes.TryGetValue(key, out var cached)) return cached;
        // Dash settings on the pen are not carried over; every style is created solid.
        var native = _factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = Cap(pen.StartLineCap), EndCap = Cap(pen.EndLineCap),
            LineJoin = pen.LineJoin == PenLineJoin.Round ? LineJoin.Round : pen.LineJoin == PenLineJoin.Bevel ? LineJoin.Bevel : LineJoin.Miter,
            MiterLimit = (float)pen.MiterLimit, DashStyle = Vortice.Direct2D1.DashStyle.Solid });
        _strokes.Add(key, native); return native;
    }
    public void Dispose()
    {
        foreach (var geometry in _geometries.Values) geometry.Dispose();
        foreach (var brush in _brushes.Values) brush.Dispose();
        foreach (var stroke in _strokes.Values) stroke.Dispose();
        _geometries.Clear(); _brushes.Clear(); _strokes.Clear(); _used.Clear();
    }
    /// <summary>
    /// Scales 0–255 byte channels to 0–1 floats; for example, A = 128 gives about 0.502.
    /// </summary>
    internal static Vortice.Mathematics.Color4 Convert(System.Windows.Media.Color color) => new(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f);
}
