using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace GarreRa.Desktop;

/// <summary>
/// One styled text segment for the painter. Gap is extra space before the text, Dy shifts it
/// vertically, and Boxed adds an outline frame that widens the segment by 10 units.
/// </summary>
internal readonly record struct OverlayVisorRun(
    string Text,
    bool Numeric,
    FontWeight Weight,
    float Size,
    Color4 Color,
    float Dy = 0,
    float Gap = 0,
    bool Boxed = false);

/// <summary>
/// Draws overlay text and shapes on a caller-supplied Direct2D device context. It caches text
/// formats and measured widths, and it scales every brush by the shared Alpha. The Pass field lets
/// a caller split one layout into a shapes-only pass and a text-only pass; any other value draws
/// both.
/// </summary>
internal sealed class OverlayVisorPainter : IDisposable
{
    private readonly ID2D1DeviceContext _dc;
    private readonly IDWriteFactory5 _dw;
    private readonly IDWriteFontCollection1? _fonts;
    /// <summary>
    /// Keyed by the already scaled drawn size, so different logical sizes that map to the same
    /// drawn size share one format.
    /// </summary>
    private readonly Dictionary<(bool Numeric, int Weight, float Size), IDWriteTextFormat> _formats = [];
    /// <summary>
    /// Keyed by the logical, unscaled size. The cache is emptied once it holds more than 4000
    /// entries, to keep it bounded.
    /// </summary>
    private readonly Dictionary<(string Text, bool Numeric, int Weight, float Size), float> _widths = [];
    public readonly string Han;
    public readonly string Num;
    public ID2D1DeviceContext Dc => _dc;
    public OverlayVisorPass Pass;

    private const float Medium1440 = 0.70666665f;
    private const float BodyScale = 1.1320755f;
    private const float TitleScale = 1.1497642f;

    /// <summary>
    /// Starts with system font families, then tries to load the bundled font files into a private
    /// collection. A family name is switched only if that collection actually contains it. Any
    /// exception is logged, and the system families stay in use.
    /// </summary>
    public OverlayVisorPainter(ID2D1DeviceContext dc, IDWriteFactory5 dw)
    {
        _dc = dc;
        _dw = dw;
        Han = "Microsoft YaHei UI";
        Num = "Bahnschrift";
        try
        {
            var dir = FindFontDirectory();
            if (dir is not null)
            {
                using var builder = dw.CreateFontSetBuilder();
                // Missing files are skipped, so a partial font set still builds a collection.
                foreach (var file in new[] { "SourceHanSansCN-VF.ttf", "Rajdhani-Medium.ttf", "Rajdhani-SemiBold.ttf", "Rajdhani-Bold.ttf" })
                {
                    var path = Path.Combine(dir, file);
                    if (File.Exists(path))
                    {
                        using var fileRef = dw.CreateFontFileReference(path);
                        builder.AddFontFile(fileRef);
                    }
                }
                using var fontSet = builder.CreateFontSet();
                _fonts = dw.CreateFontCollectionFromFontSet(fontSet);
                if (_fonts.FindFamilyName("Source Han Sans CN VF", out _)) Han = "Source Han Sans CN VF";
                if (_fonts.FindFamilyName("Rajdhani", out _)) Num = "Rajdhani";
            }
        }
        catch (Exception ex) { DesktopRuntimeDiagnostics.WriteDiagnosticLog($"overlay-visor fonts fallback=system error={ex.GetType().Name}"); }
    }

    // 部署目录或 repo 根下的运行时字体
    internal static string? FindFontDirectory()
    {
        // Checks the base directory and up to three parents, which covers both a deployed layout
        // and a run from deeper build folders.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        for (var i = 0; i < 4 && dir is not null; i++, dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "data", "flutter_assets", "assets", "fonts");
            if (File.Exists(Path.Combine(candidate, "SourceHanSansCN-VF.ttf"))) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Text at 15 or below uses the smaller factor. For example, 12 draws at about 13.58 and 20
    /// draws at about 23.0.
    /// </summary>
    internal static float DrawnSize(float size) => size <= 15f ? size * 1.1320755f : size * 1.1497642f;

    public IDWriteTextFormat Format(bool numeric, FontWeight weight, float size)
    {
        size = DrawnSize(size);
        var key = (numeric, (int)weight, size);
        if (_formats.TryGetValue(key, out var cached)) return cached;
        var family = numeric ? Num : Han;
        // The private collection is used only when it holds the chosen family. Otherwise a null
        // collection means system fonts.
        var format = _fonts is not null && _fonts.FindFamilyName(family, out _)
            ? _dw.CreateTextFormat(family, _fonts, weight, FontStyle.Normal, FontStretch.Normal, size, "zh-cn")
            : _dw.CreateTextFormat(family, null, weight, FontStyle.Normal, FontStretch.Normal, size, "zh-cn");
        // NoWrap: 避免长文本折行把紧凑胶囊撑高
        format.WordWrapping = WordWrapping.NoWrap;
        return _formats[key] = format;
    }

    public float Measure(string text, bool numeric, FontWeight weight, float size)
    {
        if (text.Length == 0) return 0;
        var key = (text, numeric, (int)weight, size);
        if (_widths.TryGetValue(key, out var w)) return w;
        // The large layout box keeps the measurement from being clipped. Trailing spaces are
        // counted so that runs placed side by side keep their spacing.
        using var layout = _dw.CreateTextLayout(text, Format(numeric, weight, size), 4000, 400);
        if (_widths.Count > 4000) _widths.Clear();
        return _widths[key] = layout.Metrics.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// The 10 extra units for a boxed run match the box drawn in Draw, which is 9 wide plus a 0.5
    /// offset. Example: Gap 4, text 30, boxed gives 44.
    /// </summary>
    public float Width(OverlayVisorRun run) => run.Gap + Measure(run.Text, run.Numeric, run.Weight, run.Size) + (run.Boxed ? 10 : 0);

    /// <summary>
    /// A global opacity multiplier applied by Brush and Gradient.
    /// </summary>
    public float Alpha = 1;
    public Matrix3x2 Base = Matrix3x2.Identity;

    /// <summary>
    /// Each call creates a new brush, which the caller must dispose.
    /// </summary>
    public ID2D1SolidColorBrush Brush(Color4 color, float alpha = 1) =>
        _dc.CreateSolidColorBrush(new Color4(color.R, color.G, color.B, color.A * alpha * Alpha));

    public void Text(string text, float x, float y, bool numeric, FontWeight weight, float size, Color4 color, float alpha = 1)
    {
        // Empty text is skipped because nothing would draw. Text is also suppressed during the
        // shapes-only pass.
        if (text.Length == 0 || Pass == OverlayVisorPass.Shapes) return;
        using var brush = Brush(color, alpha);
        // The rectangle height of 1.7 times the drawn size leaves room for ascenders and
        // descenders, because the format does not wrap.
        _dc.DrawText(text, Format(numeric, weight, size), new Rect(x, y, 4000, DrawnSize(size) * 1.7f), brush);
    }

    public void Draw(OverlayVisorRun run, float x, float y)
    {
        x += run.Gap;
        if (run.Boxed)
        {
            var w = Measure(run.Text, run.Numeric, run.Weight, run.Size);
            using var box = Brush(run.Color, 0.9f);
            // The half-unit offset keeps the thin outline aligned. The text itself is still routed
            // through Text, which applies its own pass check.
            if (Pass != OverlayVisorPass.Text)
                _dc.DrawRectangle(new Rect(x + 0.5f, y + run.Dy + 2.5f, w + 9, DrawnSize(run.Size) * 1.42f), box);
            Text(run.Text, x + 5, y + run.Dy + 1, run.Numeric, run.Weight, run.Size, run.Color);
        }
        else
        {
            Text(run.Text, x, y + run.Dy, run.Numeric, run.Weight, run.Size, run.Color);
        }
    }

    public void Line(float x1, float y1, float x2, float y2, Color4 color, float alpha = 1, float width = 1)
    {
        if (Pass == OverlayVisorPass.Text) return;
        using var brush = Brush(color, alpha);
        _dc.DrawLine(new Vector2(x1, y1), new Vector2(x2, y2), brush, width);
    }

    public void Fill(float x, float y, float w, float h, Color4 color, float alpha = 1)
    {
        if (Pass == OverlayVisorPass.Text) return;
        using var brush = Brush(color, alpha);
        _dc.FillRectangle(new Rect(x, y, w, h), brush);
    }

    public void Stroke(float x, float y, float w, float h, Color4 color, float alpha = 1, float width = 1)
    {
        if (Pass == OverlayVisorPass.Text) return;
        using var brush = Brush(color, alpha);
        _dc.DrawRectangle(new Rect(x, y, w, h), brush, width);
    }

    public void RoundStroke(float x, float y, float w, float h, float r, Color4 color, float alpha = 1, float width = 1)
    {
        if (Pass == OverlayVisorPass.Text) return;
        using var brush = Brush(color, alpha);
        _dc.DrawRoundedRectangle(new RoundedRectangle(new System.Drawing.RectangleF(x, y, w, h), r, r), brush, width);
    }

    public void Diamond(float cx, float cy, float size, Color4 color, bool hollow = false)
    {
        if (Pass == OverlayVisorPass.Text) return;
        // Rotates 45 degrees about the centre on top of Base, so the square fill or stroke becomes
        // a diamond. The transform is reset to Base afterwards, whatever it held before the call.
        _dc.Transform = Matrix3x2.CreateRotation(MathF.PI / 4, new Vector2(cx, cy)) * Base;
        if (hollow) Stroke(cx - size / 2, cy - size / 2, size, size, color, width: 1.4f);
        else Fill(cx - size / 2, cy - size / 2, size, size, color);
        _dc.Transform = Base;
    }

    // 进度环:底环 + 顺时针扫到 12 点的覆层
    public void Ring(float cx, float cy, float r, float fraction, Color4 color, float width, float trackAlpha = 0.22f, float alpha = 1)
    {
        if (Pass == OverlayVisorPass.Text) return;
        if (trackAlpha > 0)
        {
            using var track = Brush(color, trackAlpha);
            _dc.DrawEllipse(new Ellipse(new Vector2(cx, cy), r, r), track, width);
        }
        fraction = Math.Clamp(fraction, 0f, 1f);
        if (fraction <= 0 || alpha <= 0) return;
        using var accent = Brush(color, alpha);
        // A nearly full ring is drawn as an ellipse, because the arc's start and end points would
        // coincide and the arc would collapse.
        if (fraction >= 0.999f) { _dc.DrawEllipse(new Ellipse(new Vector2(cx, cy), r, r), accent, width); return; }
        // The arc always ends at 12 o'clock, which is angle 3π/2 in y-down coordinates. For a
        // fraction of 0.25, it starts at π (9 o'clock) and sweeps a quarter of the circle
        // clockwise.
        var from = -MathF.PI / 2 + (1 - fraction) * 2 * MathF.PI;
        var to = 3 * MathF.PI / 2;
        using var factory = _dc.Factory;
        using var geom = factory.CreatePathGeometry();
        using (var sink = geom.Open())
        {
            sink.BeginFigure(new Vector2(cx + r * MathF.Cos(from), cy + r * MathF.Sin(from)), FigureBegin.Hollow);
            sink.AddArc(new ArcSegment
            {
                Point = new Vector2(cx + r * MathF.Cos(to), cy + r * MathF.Sin(to)),
                Size = new Size(r, r),
                RotationAngle = 0,
                SweepDirection = SweepDirection.Clockwise,
                ArcSize = fraction > 0.5f ? ArcSize.Large : ArcSize.Small,
            });
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        _dc.DrawGeometry(geom, accent, width);
    }

    public void Gradient(float x, float y, float w, float h, Color4 from, Color4 to)
    {
        if (Pass == OverlayVisorPass.Text) return;
        // The gradient runs horizontally across the rectangle. The stop colours keep their own
        // alpha, and only the global Alpha is applied, as brush opacity.
        using var stops = _dc.CreateGradientStopCollection([new GradientStop(0, from), new GradientStop(1, to)]);
        using var brush = _dc.CreateLinearGradientBrush(
            new LinearGradientBrushProperties(new Vector2(x, y), new Vector2(x + w, y)), stops);
        brush.Opacity = Alpha;
        _dc.FillRectangle(new Rect(x, y, w, h), brush);
    }

    /// <summary>
    /// Only the cached formats and the font collection are released. The device context and factory
    /// belong to the caller.
    /// </summary>
    public void Dispose()
    {
        foreach (var f in _formats.Values) f.Dispose();
        _formats.Clear();
        _fonts?.Dispose();
    }
}
