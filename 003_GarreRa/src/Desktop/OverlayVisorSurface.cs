using System.Numerics;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using D2DAlphaMode = Vortice.DCommon.AlphaMode;
using D2DPixelFormat = Vortice.DCommon.PixelFormat;

namespace GarreRa.Desktop;

/// <summary>
/// The Direct2D device that draws the visor for the overlay window: a Direct3D 11 device with BGRA
/// support, the Direct2D device context over it and the <see cref="OverlayVisorRenderer"/>. Each
/// frame is rendered into a target bitmap, copied into a CPU-readable one and handed to WPF as the
/// <see cref="Bitmap"/> the window shows.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class OverlayVisorSurface : IDisposable
{
    private readonly ID3D11Device _d3d;
    private readonly IDXGIDevice _dxgi;
    private readonly ID2D1Factory1 _factory;
    private readonly ID2D1Device _device;
    private readonly ID2D1DeviceContext _dc;
    private readonly OverlayVisorRenderer _renderer;
    private ID2D1Bitmap1? _target;
    private ID2D1Bitmap1? _readback;

    internal OverlayVisorSurface()
    {
        D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, [FeatureLevel.Level_11_0],
            out ID3D11Device d3d, out ID3D11DeviceContext context).CheckError();
        context!.Dispose();
        _d3d = d3d!;
        _dxgi = _d3d.QueryInterface<IDXGIDevice>();
        _factory = D2D1.D2D1CreateFactory<ID2D1Factory1>();
        _device = _factory.CreateDevice(_dxgi);
        _dc = _device.CreateDeviceContext(DeviceContextOptions.None);
        _renderer = new OverlayVisorRenderer(_dc);
    }

    /// <summary>The last frame drawn, in device pixels.</summary>
    internal WriteableBitmap? Bitmap { get; private set; }

    /// <summary>The renderer's running totals and the process-wide refresh totals, for the self-ring watch.</summary>
    internal OverlayVisorRenderCounts Counts => new(_renderer.RingFlashes, _renderer.IntroFrames, _renderer.LiveClears,
        RingMissing: !_renderer.LastFrameRingComposed, Refresh: OverlayVisorRefreshCounts.Read());

    /// <summary>Whether the visor still moves (marquees, rings, the notice), so another frame is due.</summary>
    internal bool Animating(double now) => _renderer.Animating(now);

    /// <summary>Draws <paramref name="scene"/> at <paramref name="pixelWidth"/> × <paramref name="pixelHeight"/> into <see cref="Bitmap"/>.</summary>
    internal void Render(OverlayVisorScene scene, int pixelWidth, int pixelHeight, double dpi, double now)
    {
        if (Bitmap is null || Bitmap.PixelWidth != pixelWidth || Bitmap.PixelHeight != pixelHeight)
        {
            _target?.Dispose(); _readback?.Dispose();
            var format = new D2DPixelFormat(Format.B8G8R8A8_UNorm, D2DAlphaMode.Premultiplied);
            var size = new Vortice.Mathematics.SizeI(pixelWidth, pixelHeight);
            _target = _dc.CreateBitmap(size, 0, 0, new BitmapProperties1(format, 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
            _readback = _dc.CreateBitmap(size, 0, 0, new BitmapProperties1(format, 96, 96, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
            Bitmap = new WriteableBitmap(pixelWidth, pixelHeight, dpi, dpi, PixelFormats.Pbgra32, null);
        }
        _renderer.Render(_target!, Vector2.Zero, scene, pixelWidth, pixelHeight, now);
        _readback!.CopyFromBitmap(_target!);
        var mapped = _readback.Map(MapOptions.Read);
        try
        {
            Bitmap.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), mapped.Bits, (int)mapped.Pitch * pixelHeight, (int)mapped.Pitch);
        }
        finally { _readback.Unmap(); }
    }

    public void Dispose()
    {
        _renderer.Dispose();
        _target?.Dispose(); _readback?.Dispose();
        _dc.Dispose(); _device.Dispose(); _factory.Dispose(); _dxgi.Dispose(); _d3d.Dispose();
    }
}
