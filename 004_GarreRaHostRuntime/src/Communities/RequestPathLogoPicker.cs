using GarreRa.Communities;

namespace GarreRa.HostRuntime.Communities;

/// <summary>
/// The logo picker of a host that shows no desktop file dialog: the image file is the one the
/// request names, as a dialog would have given its path. Only a PNG or JPEG that
/// <see cref="CommunityImageUpload"/> accepts is picked. This host has no image codec, so a crop
/// keeps the picked image only when the square covers all of it.
/// </summary>
internal sealed class RequestPathLogoPicker(string path) : ICommunityLogoPicker
{
    private readonly Dictionary<string, CommunityLogoSource> _picked = new(StringComparer.Ordinal);

    public async Task<CommunityLogoSource> PickAsync(CancellationToken token)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > CommunityImageUpload.MaximumBytes) throw new InvalidDataException("The image is missing or too large.");
        var bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
        var png = bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)[137, 80, 78, 71]);
        var image = CommunityImageUpload.Normalize((png ? "data:image/png;base64," : "data:image/jpeg;base64,") + Convert.ToBase64String(bytes))
            ?? throw new InvalidDataException("The image is not an accepted PNG or JPEG.");
        var (width, height) = png
            ? ((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16)),
                (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20)))
            : JpegSize(bytes);
        var source = new CommunityLogoSource(Guid.NewGuid().ToString("N"), image, width, height);
        _picked[source.SourceRef] = source;
        return source;
    }

    public string Crop(string sourceRef, double x, double y, double size) =>
        _picked.TryGetValue(sourceRef, out var source) && x == 0 && y == 0 && size == source.Width && size == source.Height
            ? source.PreviewImageData
            : throw new InvalidDataException("The crop is not available.");

    public void Clear() => _picked.Clear();

    public void Dispose() => Clear();

    /// <summary>
    /// Width and height of the first baseline, extended or progressive frame, which
    /// <see cref="CommunityImageUpload"/> already found well formed.
    /// </summary>
    private static (int Width, int Height) JpegSize(byte[] bytes)
    {
        var offset = 2;
        while (true)
        {
            while (bytes[offset] == 0xff) offset++;
            var marker = bytes[offset++];
            if (marker is >= 0xd0 and <= 0xd7 or 0x01) continue;
            if (marker is 0xc0 or 0xc1 or 0xc2)
                return ((bytes[offset + 5] << 8) | bytes[offset + 6], (bytes[offset + 3] << 8) | bytes[offset + 4]);
            offset += (bytes[offset] << 8) | bytes[offset + 1];
        }
    }
}
