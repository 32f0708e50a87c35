using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GarreRa.HostRuntime.Communities;

namespace GarreRa.Desktop;

/// <summary>
/// The desktop's image picker for logos and ship images: a file dialog, then the chosen image held
/// under an opaque reference until it is cropped or cleared. Images leave as PNG data URLs: the
/// preview at most <see cref="PreviewSide"/> pixels on its longer side, a crop (a square given in
/// the source's pixels) at most <see cref="CropSide"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DesktopLogoPicker : ICommunityLogoPicker
{
    internal const int PreviewSide = 256;
    internal const int CropSide = 384;
    private readonly object _gate = new();
    private (string Reference, BitmapSource Image)? _source;

    /// <summary>Closing the dialog without a choice cancels.</summary>
    public async Task<CommunityLogoSource> PickAsync(CancellationToken token)
    {
        var locale = System.Globalization.CultureInfo.CurrentUICulture.Name;
        var path = await DesktopFileDialog.PickAsync(DesktopFileDialog.Local(locale, "选择图片", "Choose an image"),
            DesktopFileDialog.Local(locale, "图片", "Images") + " (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif", token)
            .ConfigureAwait(false) ?? throw new OperationCanceledException();
        BitmapSource image;
        try
        {
            await using var file = File.OpenRead(path);
            var frame = BitmapFrame.Create(file, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            image = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
            image.Freeze();
        }
        catch (Exception error) when (error is NotSupportedException or FileFormatException or ArgumentException)
        {
            throw new InvalidDataException("The file is not an image.", error);
        }
        var reference = Guid.NewGuid().ToString("N");
        lock (_gate) _source = (reference, image);
        return new(reference, DataUrl(image, PreviewSide), image.PixelWidth, image.PixelHeight);
    }

    /// <summary>The square at <paramref name="x"/>, <paramref name="y"/> of side <paramref name="size"/>, in the source's pixels.</summary>
    public string Crop(string sourceRef, double x, double y, double size)
    {
        BitmapSource image;
        lock (_gate)
        {
            if (_source is not { } source || source.Reference != sourceRef) throw new InvalidDataException("No such image.");
            image = source.Image;
        }
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(size) || x < 0 || y < 0 || size < 1
            || x + size > image.PixelWidth || y + size > image.PixelHeight)
            throw new InvalidDataException("The crop leaves the image.");
        var side = (int)Math.Floor(size);
        return DataUrl(new CroppedBitmap(image, new Int32Rect((int)Math.Floor(x), (int)Math.Floor(y), side, side)), CropSide);
    }

    public void Clear() { lock (_gate) _source = null; }

    public void Dispose() => Clear();

    private static string DataUrl(BitmapSource image, int side)
    {
        var scale = Math.Min(1, (double)side / Math.Max(image.PixelWidth, image.PixelHeight));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scale < 1 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image));
        using var png = new MemoryStream();
        encoder.Save(png);
        return "data:image/png;base64," + Convert.ToBase64String(png.GetBuffer(), 0, (int)png.Length);
    }
}
