// Stand-in for the Vortice.Direct2D1 package (3.8.3), which the package registry here does not serve:
// the Direct2D interfaces and the members of them that 003 calls, with the real signatures. Compile-only:
// every body throws PlatformNotSupportedException; 003 runs only on Windows, where the real package is used.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

internal static class StandIn
{
    internal static PlatformNotSupportedException Fail() =>
        new("Vortice.Direct2D1 stand-in: Direct2D needs the real package on Windows.");
}

public class ID2D1Resource : ComObject
{
    public ID2D1Resource(nint nativePtr) : base(nativePtr) { }
    public ID2D1Factory Factory => throw StandIn.Fail();
}

public class ID2D1Factory : ComObject
{
    public ID2D1Factory(nint nativePtr) : base(nativePtr) { }
    public ID2D1PathGeometry CreatePathGeometry() => throw StandIn.Fail();
    public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[]? dashes = null) => throw StandIn.Fail();
}

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded) where T : ID2D1Factory => throw StandIn.Fail();
}

public class ID2D1Factory1 : ID2D1Factory
{
    public ID2D1Factory1(nint nativePtr) : base(nativePtr) { }
    public ID2D1Device CreateDevice(Vortice.DXGI.IDXGIDevice dxgiDevice) => throw StandIn.Fail();
}

public class ID2D1Device : ID2D1Resource
{
    public ID2D1Device(nint nativePtr) : base(nativePtr) { }
    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => throw StandIn.Fail();
}

public class ID2D1Image : ID2D1Resource
{
    public ID2D1Image(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Bitmap : ID2D1Image
{
    public ID2D1Bitmap(nint nativePtr) : base(nativePtr) { }
    public SizeI PixelSize => throw StandIn.Fail();
    public void CopyFromBitmap(ID2D1Bitmap sourceBitmap) => throw StandIn.Fail();
}

public class ID2D1Bitmap1 : ID2D1Bitmap
{
    public ID2D1Bitmap1(nint nativePtr) : base(nativePtr) { }
    public MappedRectangle Map(MapOptions options) => throw StandIn.Fail();
    public void Unmap() => throw StandIn.Fail();
}

public class ID2D1Brush : ID2D1Resource
{
    public ID2D1Brush(nint nativePtr) : base(nativePtr) { }
    public float Opacity { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
    public Matrix3x2 Transform { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
}

public class ID2D1SolidColorBrush : ID2D1Brush
{
    public ID2D1SolidColorBrush(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1LinearGradientBrush : ID2D1Brush
{
    public ID2D1LinearGradientBrush(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1GradientStopCollection : ID2D1Resource
{
    public ID2D1GradientStopCollection(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1StrokeStyle : ID2D1Resource
{
    public ID2D1StrokeStyle(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Layer : ID2D1Resource
{
    public ID2D1Layer(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1Geometry : ID2D1Resource
{
    public ID2D1Geometry(nint nativePtr) : base(nativePtr) { }
}

public class ID2D1PathGeometry : ID2D1Geometry
{
    public ID2D1PathGeometry(nint nativePtr) : base(nativePtr) { }
    public ID2D1GeometrySink Open() => throw StandIn.Fail();
}

public class ID2D1GeometrySink : ComObject
{
    public ID2D1GeometrySink(nint nativePtr) : base(nativePtr) { }
    public void SetFillMode(FillMode fillMode) => throw StandIn.Fail();
    public void SetSegmentFlags(PathSegment vertexFlags) => throw StandIn.Fail();
    public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) => throw StandIn.Fail();
    public void AddLine(Vector2 point) => throw StandIn.Fail();
    public void AddArc(ArcSegment arc) => throw StandIn.Fail();
    public void AddQuadraticBezier(QuadraticBezierSegment bezier) => throw StandIn.Fail();
    public void EndFigure(FigureEnd figureEnd) => throw StandIn.Fail();
    public Result Close() => throw StandIn.Fail();
}

public class ID2D1RenderTarget : ID2D1Resource
{
    public ID2D1RenderTarget(nint nativePtr) : base(nativePtr) { }
    public Matrix3x2 Transform { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
    public void BeginDraw() => throw StandIn.Fail();
    public Result EndDraw() => throw StandIn.Fail();
    public void Clear(Color4? clearColor) => throw StandIn.Fail();
    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color, BrushProperties? brushProperties = null) => throw StandIn.Fail();
    public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] gradientStops, Gamma colorInterpolationGamma = Gamma.StandardRgb, ExtendMode extendMode = ExtendMode.Clamp) => throw StandIn.Fail();
    public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties linearGradientBrushProperties, ID2D1GradientStopCollection gradientStopCollection) => throw StandIn.Fail();
    public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null) => throw StandIn.Fail();
    public void DrawRectangle(Rect rect, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null) => throw StandIn.Fail();
    public void FillRectangle(Rect rect, ID2D1Brush brush) => throw StandIn.Fail();
    public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null) => throw StandIn.Fail();
    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null) => throw StandIn.Fail();
    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) => throw StandIn.Fail();
    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null) => throw StandIn.Fail();
    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush, ID2D1Brush? opacityBrush = null) => throw StandIn.Fail();
    public void DrawText(string text, DirectWrite.IDWriteTextFormat textFormat, Rect layoutRect, ID2D1Brush defaultFillBrush) => throw StandIn.Fail();
    public void PushLayer(LayerParameters layerParameters, ID2D1Layer? layer) => throw StandIn.Fail();
    public void PopLayer() => throw StandIn.Fail();
    public void PushAxisAlignedClip(Rect clipRect, AntialiasMode antialiasMode) => throw StandIn.Fail();
    public void PopAxisAlignedClip() => throw StandIn.Fail();
}

public class ID2D1DeviceContext : ID2D1RenderTarget
{
    public ID2D1DeviceContext(nint nativePtr) : base(nativePtr) { }
    public ID2D1Image? Target { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
    public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 bitmapProperties) => throw StandIn.Fail();
    public ID2D1Effect CreateEffect(Guid effectId) => throw StandIn.Fail();
    public void DrawImage(ID2D1Image image, InterpolationMode interpolationMode = InterpolationMode.Linear, CompositeMode compositeMode = CompositeMode.SourceOver) => throw StandIn.Fail();
    public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer) => throw StandIn.Fail();
}

public class ID2D1Properties : ComObject
{
    public ID2D1Properties(nint nativePtr) : base(nativePtr) { }
    public void SetValue(uint index, float value) => throw StandIn.Fail();
    public void SetValue(uint index, Vector2 value) => throw StandIn.Fail();
    public void SetValue(uint index, Vector3 value) => throw StandIn.Fail();
}

public class ID2D1Effect : ID2D1Properties
{
    public ID2D1Effect(nint nativePtr) : base(nativePtr) { }
    public ID2D1Effect(ID2D1Effect effect) : base(effect.NativePointer) { }
    public uint InputCount { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
    public ID2D1Image Output => throw StandIn.Fail();
    public void SetInput(int index, ID2D1Image input, bool invalidate) => throw StandIn.Fail();
}
