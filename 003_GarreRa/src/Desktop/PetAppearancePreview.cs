/*
 * Loads an embedded PNG thumbnail once, on first use of the type, and exposes it as base64 for the
 * appearance description, or null if the resource is absent or fails validation.
 */
using System.Buffers.Binary;
using System.IO;

namespace GarreRa.Desktop;

internal static class PetAppearancePreview
{
    private static readonly byte[]? Bytes = Read();
    internal static bool IsReady => Bytes is not null;
    internal static object? Description => Bytes is null ? null : new
    {
        format = "png", width = 640, height = 400,
        base64 = Convert.ToBase64String(Bytes)
    };

    private static byte[]? Read()
    {
        using Stream? stream = typeof(PetAppearancePreview).Assembly.GetManifestResourceStream(
            "PetAppearancePreview.Thumbnail.png");
        if (stream is null || stream.Length is < 45 or > 16 * 1024) return null;
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        // Accepts only a PNG whose first chunk is a 13-byte IHDR declaring 640 by 400, matching
        // the size reported in Description; anything else yields null.
        return bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) &&
               bytes.AsSpan(12, 4).SequenceEqual("IHDR"u8) &&
               BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8, 4)) == 13 &&
               BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(16, 4)) == 640 &&
               BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(20, 4)) == 400 ? bytes : null;
    }
}
