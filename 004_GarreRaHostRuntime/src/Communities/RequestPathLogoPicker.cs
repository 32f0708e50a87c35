using GarreRa.Communities;
using SkiaSharp;

namespace GarreRa.HostRuntime.Communities;

/// <summary>
/// The logo picker of a host that shows no desktop file dialog: the image file is the one the
/// request names, as a dialog would have given its path. Only a PNG or JPEG that
/// <see cref="CommunityImageUpload"/> accepts is picked; a crop is a square of the picked image,
/// in its pixels, encoded as PNG.
/// </summary>
internal sealed class RequestPathLogoPicker(string path) : ICommunityLogoPicker
{
    private readonly Dictionary<string, SKBitmap> _picked = new(StringComparer.Ordinal);

    public async Task<CommunityLogoSource> PickAsync(CancellationToken token)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > CommunityImageUpload.MaximumBytes) throw new InvalidDataException("The image is missing or too large.");
        var bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        var png = bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[137, 80, 78, 71]);
        var image = CommunityImageUpload.Normalize((png ? "data:image/png;base64," : "data:image/jpeg;base64,") + Convert.ToBase64String(bytes))
            ?? throw new InvalidDataException("The image is not an accepted PNG or JPEG.");
        var bitmap = SKBitmap.Decode(bytes) ?? throw new InvalidDataException("The image cannot be decoded.");
        var source = new CommunityLogoSource(Guid.NewGuid().ToString("N"), image, bitmap.Width, bitmap.Height);
        _picked[source.SourceRef] = bitmap;
        return source;
    }

    public string Crop(string sourceRef, double x, double y, double size)
    {
        if (!_picked.TryGetValue(sourceRef, out var bitmap)) throw new InvalidDataException("The image is no longer picked.");
        var square = SKRectI.Create((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(size), (int)Math.Round(size));
        using var cropped = new SKBitmap();
        if (square.Width <= 0 || square.Left < 0 || square.Top < 0 || square.Right > bitmap.Width || square.Bottom > bitmap.Height
            || !bitmap.ExtractSubset(cropped, square))
            throw new InvalidDataException("The crop lies outside the image.");
        using var frame = SKImage.FromBitmap(cropped);
        using var encoded = frame.Encode(SKEncodedImageFormat.Png, 100);
        return "data:image/png;base64," + Convert.ToBase64String(encoded.AsSpan());
    }

    public void Clear()
    {
        foreach (var bitmap in _picked.Values) bitmap.Dispose();
        _picked.Clear();
    }

    public void Dispose() => Clear();
}
