// Stand-in for the built-in effect wrappers of the Vortice.Direct2D1 package (3.8.3, namespace
// Vortice.Direct2D1.Effects), which the package registry here does not serve: the effects 003 creates and
// the properties it sets. Compile-only: every body throws PlatformNotSupportedException; 003 runs only on
// Windows, where the real package is used.
using System.Numerics;
using Vortice.Mathematics;

namespace Vortice.Direct2D1.Effects;

public sealed class ColorMatrix : ID2D1Effect
{
    public ColorMatrix(ID2D1DeviceContext context) : base(context.CreateEffect(default)) { }
    public Matrix5x4 Matrix { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
}

public sealed class Composite : ID2D1Effect
{
    public Composite(ID2D1DeviceContext context) : base(context.CreateEffect(default)) { }
}

public sealed class GaussianBlur : ID2D1Effect
{
    public GaussianBlur(ID2D1DeviceContext context) : base(context.CreateEffect(default)) { }
    public float StandardDeviation { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
    public GaussianBlurOptimization Optimization { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
}

public sealed class Shadow : ID2D1Effect
{
    public Shadow(ID2D1DeviceContext context) : base(context.CreateEffect(default)) { }
    public float BlurStandardDeviation { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
    public Vector4 Color { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
}

public sealed class Opacity : ID2D1Effect
{
    public Opacity(ID2D1DeviceContext context) : base(context.CreateEffect(default)) { }
    public float Value { get => throw StandIn.Fail(); set => throw StandIn.Fail(); }
}
