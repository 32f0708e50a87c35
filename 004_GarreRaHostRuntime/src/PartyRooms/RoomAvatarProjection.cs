namespace GarreRa.HostRuntime.PartyRooms;

/// <summary>
/// Avatar image data as rooms, profiles and rosters carry it: base64 of a PNG or JPEG, bare or as a
/// data URL of that image type.
/// </summary>
internal static class RoomAvatarProjection
{
    /// <summary>
    /// The canonical form of <paramref name="value"/>, or null when it is not a PNG or JPEG of at
    /// most <paramref name="maximumBytes"/> bytes. The canonical form keeps the input's shape
    /// (bare or data URL) and re-encodes the base64, so a value that is already canonical comes
    /// back unchanged.
    /// </summary>
    internal static string? Normalize(string? value, int maximumBytes)
    {
        if (string.IsNullOrWhiteSpace(value) || maximumBytes <= 0) return null;
        var text = value.Trim();
        string? prefix = null;
        if (text.StartsWith("data:", StringComparison.Ordinal))
        {
            var comma = text.IndexOf(',');
            if (comma < 0) return null;
            prefix = text[..(comma + 1)];
            if (prefix is not ("data:image/png;base64," or "data:image/jpeg;base64,")) return null;
            text = text[(comma + 1)..];
        }
        // A base64 text longer than the encoding of the largest allowed image is refused unread.
        if (text.Length > (maximumBytes + 2) / 3 * 4) return null;
        var bytes = new byte[text.Length / 4 * 3 + 3];
        if (!Convert.TryFromBase64String(text, bytes, out var length) || length == 0 || length > maximumBytes) return null;
        var image = bytes.AsSpan(0, length);
        var png = image.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var jpeg = image.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]);
        if (!png && !jpeg || prefix == "data:image/png;base64," && !png || prefix == "data:image/jpeg;base64," && !jpeg) return null;
        return prefix + Convert.ToBase64String(image);
    }
}
