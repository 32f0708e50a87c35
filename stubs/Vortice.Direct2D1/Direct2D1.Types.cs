// Stand-in for the Vortice.Direct2D1 package (3.8.3), which the package registry here does not serve:
// the Direct2D structs and enums that 003 uses, with the real names and values. Compile-only:
// 003 runs only on Windows, where the real package is used.
using System.Numerics;
using Vortice.DCommon;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum AntialiasMode { PerPrimitive = 0, Aliased = 1 }
public enum FigureBegin { Filled = 0, Hollow = 1 }
public enum FigureEnd { Open = 0, Closed = 1 }
public enum FillMode { Alternate = 0, Winding = 1 }
[Flags] public enum PathSegment { None = 0, ForceUnstroked = 1, ForceRoundLineJoin = 2 }
public enum SweepDirection { CounterClockwise = 0, Clockwise = 1 }
public enum ArcSize { Small = 0, Large = 1 }
public enum CapStyle { Flat = 0, Square = 1, Round = 2, Triangle = 3 }
public enum LineJoin { Miter = 0, Bevel = 1, Round = 2, MiterOrBevel = 3 }
public enum DashStyle { Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4, Custom = 5 }
public enum Gamma { StandardRgb = 0, Linear = 1 }
public enum ExtendMode { Clamp = 0, Wrap = 1, Mirror = 2 }
[Flags] public enum LayerOptions { None = 0, InitializeForClearType = 1 }
[Flags] public enum LayerOptions1 { None = 0, InitializeFromBackground = 1, IgnoreAlpha = 2 }
[Flags] public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4, GdiCompatible = 8 }
public enum FactoryType { SingleThreaded = 0, MultiThreaded = 1 }
[Flags] public enum DeviceContextOptions { None = 0, EnableMultithreadedOptimizations = 1 }
[Flags] public enum MapOptions { None = 0, Read = 1, Write = 2, Discard = 4 }
public enum InterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, MultiSampleLinear = 3, Anisotropic = 4, HighQualityCubic = 5 }
public enum CompositeMode
{
    SourceOver = 0, DestinationOver = 1, SourceIn = 2, DestinationIn = 3, SourceOut = 4, DestinationOut = 5,
    SourceAtop = 6, DestinationAtop = 7, Xor = 8, Plus = 9, SourceCopy = 10, BoundedSourceCopy = 11, MaskInvert = 12,
}
public enum GaussianBlurOptimization { Speed = 0, Balanced = 1, Quality = 2 }

public struct GradientStop
{
    public float Position;
    public Color4 Color;
    public GradientStop(float position, Color4 color) { Position = position; Color = color; }
}

public struct LinearGradientBrushProperties
{
    public Vector2 StartPoint;
    public Vector2 EndPoint;
    public LinearGradientBrushProperties(Vector2 startPoint, Vector2 endPoint) { StartPoint = startPoint; EndPoint = endPoint; }
}

public struct BrushProperties
{
    public float Opacity;
    public Matrix3x2 Transform;
}

public struct Ellipse
{
    public Vector2 Point;
    public float RadiusX;
    public float RadiusY;
    public Ellipse(Vector2 point, float radiusX, float radiusY) { Point = point; RadiusX = radiusX; RadiusY = radiusY; }
}

public struct RoundedRectangle
{
    public System.Drawing.RectangleF Rect;
    public float RadiusX;
    public float RadiusY;
    public RoundedRectangle(System.Drawing.RectangleF rect, float radiusX, float radiusY) { Rect = rect; RadiusX = radiusX; RadiusY = radiusY; }
}

public struct ArcSegment
{
    public Vector2 Point;
    public Size Size;
    public float RotationAngle;
    public SweepDirection SweepDirection;
    public ArcSize ArcSize;
}

public struct QuadraticBezierSegment
{
    public Vector2 Point1;
    public Vector2 Point2;
}

public struct StrokeStyleProperties
{
    public CapStyle StartCap;
    public CapStyle EndCap;
    public CapStyle DashCap;
    public LineJoin LineJoin;
    public float MiterLimit;
    public DashStyle DashStyle;
    public float DashOffset;
}

public struct LayerParameters
{
    public Rect ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public ID2D1Brush? OpacityBrush;
    public LayerOptions LayerOptions;
}

public struct LayerParameters1
{
    public RawRectF ContentBounds;
    public ID2D1Geometry? GeometricMask;
    public AntialiasMode MaskAntialiasMode;
    public Matrix3x2 MaskTransform;
    public float Opacity;
    public ID2D1Brush? OpacityBrush;
    public LayerOptions1 LayerOptions;
}

public struct MappedRectangle
{
    public uint Pitch;
    public nint Bits;
}

public struct BitmapProperties1
{
    public PixelFormat PixelFormat;
    public float DpiX;
    public float DpiY;
    public BitmapOptions BitmapOptions;
    public BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
    {
        PixelFormat = pixelFormat; DpiX = dpiX; DpiY = dpiY; BitmapOptions = bitmapOptions;
    }
}

/// <summary>The built-in effect class ids that 003 creates through <see cref="ID2D1DeviceContext.CreateEffect"/>.</summary>
public static class EffectGuids
{
    /// <summary>
    /// The package's EffectGuids holds the ids of many more built-in effects; only these two exist
    /// here, so code naming any other id fails to build against this stub.
    /// </summary>
    public static readonly Guid AlphaMask = new("c80ecff0-3fd5-4f05-8328-c5d1724b4f0a");
    public static readonly Guid PerspectiveTransform3D = new("c2844d0b-3d86-46e7-85ba-526c9240f3fb");
}
