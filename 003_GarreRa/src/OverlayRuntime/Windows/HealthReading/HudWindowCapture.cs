/*
 * Reads the HUD panel of one game window through Windows Graphics Capture for the health reader.
 * Create builds the instance and runs Open, which sets up a Direct3D 11 device, wraps it for
 * WinRT, and starts a capture session with a two-buffer frame pool. Each TryCapture call drains
 * the pool down to its newest frame and copies only the panel rectangle into a CPU-readable
 * staging texture. It then packs that rectangle into a BGRA byte buffer and scales it into the
 * caller's frame. A buffer with no newer frame behind it is served again for up to 250 ms.
 */
using System.Runtime.InteropServices;
using GarreRa.HostRuntime.HealthReading;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics;

namespace GarreRa.OverlayRuntime.Windows.HealthReading;

/// <summary>
/// HUD frame source that captures the game window through Windows Graphics
/// Capture and copies only the HUD panel region out of each new frame.
/// </summary>
internal sealed class HudWindowCapture : IHudFrameSource
{
    // How long the last copied region may be served again without a new frame.
    internal const long ReuseForMilliseconds = 250;
    /// <summary>
    /// Process-wide flag, 0 or 1, shared by all instances so the borderless request runs once.
    /// </summary>
    private static int s_borderlessRequested;
    private readonly nint _window;
    /// <summary>
    /// Returns true while reading is allowed with the game in the background; Create turns null
    /// into always-false.
    /// </summary>
    private readonly Func<bool> _background;
    /// <summary>
    /// Environment.TickCount64 milliseconds of the last new frame, compared by MayReuse.
    /// </summary>
    private long _lastNewFrameAt;
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    private global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice? _winrtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private ID3D11Texture2D? _staging;
    /// <summary>
    /// Buffer size of the frame pool, compared against each frame's ContentSize to detect a window
    /// resize.
    /// </summary>
    private SizeInt32 _poolSize;
    /// <summary>
    /// Width and height of the staging texture and _region, equal to the last panel rectangle.
    /// </summary>
    private int _rw, _rh;
    /// <summary>
    /// True only while _region holds pixels from a successful copy.
    /// </summary>
    private bool _haveFrame;
    private (int Width, int Height) _clientSize;
    /// <summary>
    /// BGRA pixels of the panel, 4 bytes each, with rows packed and no padding.
    /// </summary>
    private byte[] _region = Array.Empty<byte>();

    private HudWindowCapture(nint window, Func<bool> background)
    {
        _window = window;
        _background = background;
    }

    public static HudWindowCapture Create(nint window, Func<bool>? background = null)
    {
        var capture = new HudWindowCapture(window, background ?? (() => false));
        try
        {
            capture.Open();
            return capture;
        }
        catch
        {
            // Dispose null-checks every field, so it can release a half-opened instance before the
            // exception is rethrown.
            capture.Dispose();
            throw;
        }
    }

    /// Requests the borderless capture capability once per process and waits
    /// for the answer for at most two seconds.
    private static void RequestBorderlessOnce()
    {
        // Exchange makes the check-and-set atomic, so two threads cannot both send the request.
        if (Interlocked.Exchange(ref s_borderlessRequested, 1) != 0) return;
        try { GraphicsCaptureAccess.RequestAccessAsync(GraphicsCaptureAccessKind.Borderless).AsTask().Wait(TimeSpan.FromSeconds(2)); }
        catch (Exception) { /* fall through: bordered capture when unsupported */ }
    }

    private void Open()
    {
        if (!GraphicsCaptureSession.IsSupported())
            throw new InvalidOperationException("graphics capture is not supported");
        RequestBorderlessOnce();
        // BgraSupport matches the B8G8R8A8 format used by the frame pool and staging texture.
        D3D11.D3D11CreateDevice(null, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport, new[] { FeatureLevel.Level_11_0 },
            out _device, out _context).CheckError();

        using (var dxgi = _device!.QueryInterface<IDXGIDevice>())
        {
            // The native device is wrapped as a WinRT IDirect3DDevice, which the frame pool
            // requires; the Release in finally balances the reference the call returned.
            Marshal.ThrowExceptionForHR(
                CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var winrtPtr));
            try { _winrtDevice = MarshalInterface<global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice>.FromAbi(winrtPtr); }
            finally { Marshal.Release(winrtPtr); }
        }

        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        // The static readonly Guid is copied to a local because the interop method takes it by
        // ref.
        Guid iid = ItemIid;
        nint ptr = interop.CreateForWindow(_window, ref iid);
        try { _item = GraphicsCaptureItem.FromAbi(ptr); }
        finally { Marshal.Release(ptr); }

        // The pool starts at the window's current size; TryCapture recreates it when frames report
        // a different size.
        _poolSize = _item.Size;
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice!, global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            2, _poolSize);
        _session = _pool.CreateCaptureSession(_item);
        // The mouse cursor is not game state: keep it out of the captured frames.
        try { _session.IsCursorCaptureEnabled = false; } catch (Exception) { }
        // Ask for no capture border and remember whether the request held.
        try { _session.IsBorderRequired = false; BorderRemoved = true; }
        catch (Exception) { BorderRemoved = false; }
        _session.StartCapture();
    }

    /// <summary>Whether the last read carried a *new* game frame (a reused
    /// frame or a failed read is false).</summary>
    public bool LastFrameWasNew { get; private set; }

    /// True once the game window may no longer be read.
    public bool TargetLost { get; private set; }

    /// Whether the request to drop the capture border succeeded.
    internal bool BorderRemoved { get; private set; }

    private static readonly Guid ItemIid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid TextureIid = typeof(ID3D11Texture2D).GUID;

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(
        nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// Declaration order follows the COM vtable, so CreateForMonitor stays even though only
    /// CreateForWindow is called.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow([In] nint window, [In] ref Guid iid);
        nint CreateForMonitor([In] nint monitor, [In] ref Guid iid);
    }

    /// <summary>
    /// Exposes the Direct3D texture behind a WinRT capture surface.
    /// </summary>
    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface([In] ref Guid iid);
    }

    public bool TryCapture(HudPanelFrame frame)
    {
        LastFrameWasNew = false;
        if (_pool is null) return false;
        // Stop reading as soon as the game window may no longer be read.
        if (!HudGameWindow.MayRead(_window, HudWindowCaptureFactory.Allowed(_background)))
        {
            _haveFrame = false;
            TargetLost = true;
            return false;
        }

        Direct3D11CaptureFrame? firstNew = null;
        bool retainFramePool = false;
        try
        {
            // Each fetched frame replaces and disposes the previous one, so only the newest
            // remains once the pool returns null.
            Direct3D11CaptureFrame? next = _pool.TryGetNextFrame();
            while (next is not null)
            {
                firstNew?.Dispose();
                firstNew = next;
                next = _pool.TryGetNextFrame();
            }
            if (firstNew is not null)
            {
                // Only the newest queued frame is kept; older ones were
                // disposed while draining the pool.
                var size = firstNew.ContentSize;
                if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
                {
                    _poolSize = size;
                    // After a resize, for example from 1920x1080 to 1280x720, this call returns
                    // false. The old region is dropped, and the next frame arrives at the new
                    // size.
                    _pool.Recreate(_winrtDevice!,
                        global::Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                        2, size);
                    _haveFrame = false;
                    return false;
                }
                // Computes the panel rectangle in image pixels plus the window's client size;
                // failure drops the cached region.
                if (!HudGameWindow.TryPanelInImage(_window, size.Width, size.Height,
                        out int x, out int y, out int w, out int h, out int clientWidth, out int clientHeight))
                {
                    _haveFrame = false;
                    return false;
                }
                _clientSize = (clientWidth, clientHeight);

                // The staging texture and buffer are rebuilt only when the panel size changes; a
                // 200x50 panel gives a 40,000-byte region.
                if (_staging is null || w != _rw || h != _rh)
                {
                    _staging?.Dispose();
                    _staging = null;
                    _rw = w;
                    _rh = h;
                    _region = new byte[w * h * 4];
                    _staging = _device!.CreateTexture2D(new Texture2DDescription
                    {
                        Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                        Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0),
                        Usage = ResourceUsage.Staging,
                        CPUAccessFlags = CpuAccessFlags.Read,
                    });
                }

                using (var surface = firstNew.Surface)
                {
                    var access = surface.As<IDirect3DDxgiInterfaceAccess>();
                    Guid texIid = TextureIid;
                    // The copy box is half-open, covering columns x to x+w and rows y to y+h.
                    using var texture = new ID3D11Texture2D(access.GetInterface(ref texIid));
                    // Only the HUD panel region is copied; there is no
                    // full-frame readback.
                    _context!.CopySubresourceRegion(_staging, 0, 0, 0, 0, texture, 0,
                        new Box(x, y, 0, x + w, y + h, 1));
                }
                // Mapping the staging texture for read waits until the GPU copy has finished.
                var mapped = _context!.Map(_staging!, 0, MapMode.Read);
                try
                {
                    // RowPitch can be larger than w*4, so rows are copied one by one into the
                    // packed buffer.
                    for (int row = 0; row < h; row++)
                        Marshal.Copy(mapped.DataPointer + row * (nint)mapped.RowPitch,
                            _region, row * w * 4, w * 4);
                }
                finally { _context.Unmap(_staging!, 0); }
                _haveFrame = true;
                LastFrameWasNew = true;
                retainFramePool = true;
                _lastNewFrameAt = Environment.TickCount64;
            }
        }
        finally
        {
            // The frame is disposed on every path, including the early returns after a resize or a
            // failed panel lookup.
            firstNew?.Dispose();
        }

        // With no new frame, a region from tick 1000 is still served at 1250 (250 ≤ 250) but not
        // at 1251.
        if (!_haveFrame || (!retainFramePool && !MayReuse(_lastNewFrameAt, Environment.TickCount64)))
            return false;
        HudPanelScaler.FromBgra(_region, _rw, _rh, frame);
        return true;
    }

    /// <summary>The last copied region may be served again for at most
    /// ReuseForMilliseconds after the last new frame.</summary>
    internal static bool MayReuse(long lastNewFrameAt, long now) => now - lastNewFrameAt <= ReuseForMilliseconds;

    /// <summary>
    /// Reports the client size only while a region is held; otherwise it reports (0, 0).
    /// </summary>
    public (int Width, int Height) CaptureSize => _haveFrame ? _clientSize : (0, 0);

    /// <summary>
    /// Releases the session before its pool and the WinRT device, then the staging texture, then
    /// the context and device. ClearState unbinds everything from the context first, and each field
    /// is nulled so a repeated call does nothing.
    /// </summary>
    public void Dispose()
    {
        try { _session?.Dispose(); } catch (Exception) { }
        _session = null;
        try { _pool?.Dispose(); } catch (Exception) { }
        _pool = null;
        _item = null;
        try { (_winrtDevice as IDisposable)?.Dispose(); } catch (Exception) { }
        _winrtDevice = null;
        _staging?.Dispose();
        _staging = null;
        _context?.ClearState();
        _context?.Dispose();
        _context = null;
        _device?.Dispose();
        _device = null;
    }
}
