/*
 * Checks an uploaded image given as a base64 data URL and returns it in a fixed form, or null if
 * it fails any check. Normalize checks the prefix and size, decodes the payload and hands the
 * bytes to the PNG or JPEG header check that matches the prefix. Both header checks call
 * HasValidDimensions to limit the width and height they read.
 */
using System.Buffers.Binary;

namespace GarreRa.Communities;

internal static class CommunityImageUpload
{
    internal const int MaximumBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Base64 length of MaximumBytes, plus room for the prefix: (2097152 + 2) / 3 * 4 = 2796204
    /// characters, plus 32.
    /// </summary>
    internal const int MaximumTextLength = ((MaximumBytes + 2) / 3 * 4) + 32;
    private const int MaximumDimension = 4096;
    private const long MaximumPixels = 16L * 1024 * 1024;
    private const int MaximumJpegMarkers = 4096;

    internal static string? Normalize(string source)
    {
        if (string.IsNullOrEmpty(source) || source.Length > MaximumTextLength)
        {
            return null;
        }

        var comma = source.IndexOf(',');
        // Only the text before the first comma is compared, so a missing comma gives an empty
        // prefix and the input is rejected.
        var prefix = comma < 0 ? "" : source.Substring(0, comma);
        if (prefix is not "data:image/png;base64" and not "data:image/jpeg;base64")
        {
            return null;
        }

        byte[] bytes;
        try
        {
            var body = source[(comma + 1)..];
            bytes = Convert.FromBase64String(body);
        }
        catch (FormatException)
        {
            return null;
        }

        if (bytes.Length is > MaximumBytes or 0)
        {
            return null;
        }
        var valid = prefix == "data:image/png;base64"
            ? HasPngHeader(bytes)
            : HasJpegHeader(bytes);
        // The result is rebuilt from the decoded bytes rather than returned as received, so it
        // holds the exact prefix and standard base64.
        return valid ? prefix + "," + Convert.ToBase64String(bytes) : null;
    }

    private static bool HasPngHeader(ReadOnlySpan<byte> bytes)
    {
        // The smallest accepted PNG is the 8-byte signature plus a full IHDR chunk: 4-byte length,
        // 4-byte type, 13 bytes of data and a 4-byte CRC, 33 bytes in all.
        if (bytes.Length < 8 + 25 ||
            !bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return false;
        }
        if (BinaryPrimitives.ReadUInt32BigEndian(bytes[8..]) != 0x0d ||
            !bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
        {
            return false;
        }
        var bitDepth = bytes[24];
        var bits = bytes[25] switch
        {
            0 => bitDepth is 1 or 2 or 4 or 8 or 16,
            2 or 4 or 6 => bitDepth is 8 or 16,
            3 => bitDepth is 1 or 2 or 4 or 8,
            _ => false
        };
        // Compression and filter method must be 0, and interlace must be 0 or 1.
        if (!bits || bytes[26] != 0 || bytes[27] != 0 || bytes[28] > 1)
        {
            return false;
        }
        // CRC-32 with the reflected polynomial, computed over the 17 bytes of chunk type and IHDR
        // data, then checked against the stored CRC at offset 29.
        uint crc = 0xffffffff;
        foreach (var value in bytes.Slice(12, 17))
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                crc = (crc >> 1) ^ ((crc & 1) == 0 ? 0 : 0xedb88320);
            }
        }
        return ~crc == BinaryPrimitives.ReadUInt32BigEndian(bytes[29..]) &&
               HasValidDimensions(BinaryPrimitives.ReadUInt32BigEndian(bytes[16..]),
                   BinaryPrimitives.ReadUInt32BigEndian(bytes[20..]));
    }

    private static bool HasJpegHeader(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2 || bytes[0] != 0xff || bytes[1] != 0xd8)
        {
            return false;
        }
        var offset = 2;
        var hasFrame = false;
        for (var markers = 0; markers < MaximumJpegMarkers; markers++)
        {
            // Each marker must begin with 0xFF, and any extra 0xFF fill bytes are skipped.
            if (offset >= bytes.Length || bytes[offset++] != 0xff)
            {
                return false;
            }
            while (offset < bytes.Length && bytes[offset] == 0xff)
            {
                offset++;
            }
            if (offset == bytes.Length)
            {
                return false;
            }
            var marker = bytes[offset++];
            if (marker == 0 || marker is 0xd8 or 0xd9)
            {
                return false;
            }
            // Restart markers and 0x01 carry no length field.
            if (marker is >= 0xd0 and <= 0xd7 or 0x01)
            {
                continue;
            }
            if (bytes.Length - offset < 2)
            {
                return false;
            }
            // The length counts its own two bytes, so adding it to offset moves to the next
            // marker.
            var length = BinaryPrimitives.ReadUInt16BigEndian(bytes[offset..]);
            if (length < 2 || length > bytes.Length - offset)
            {
                return false;
            }
            if (marker == 0xda)
            {
                // The check ends at the first start-of-scan without reading scan data. That
                // start-of-scan needs a frame before it and a length of 6 + 2 × its component
                // count.
                return hasFrame && length >= 6 && bytes[offset + 2] > 0 &&
                    length == 6 + 2 * bytes[offset + 2];
            }
            if (marker is >= 0xc0 and <= 0xcf and not 0xc4 and not 0xc8 and not 0xcc)
            {
                // Only one frame is allowed, and it must be 0xC0, 0xC1 or 0xC2. Its length must be
                // 8 + 3 × its component count. Height is read at offset + 3 and width at offset +
                // 5.
                if (hasFrame || marker is not (0xc0 or 0xc1 or 0xc2) ||
                    length < 8 || bytes[offset + 7] == 0 ||
                    length != 8 + 3 * bytes[offset + 7] ||
                    !HasValidDimensions(BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 5)..]),
                        BinaryPrimitives.ReadUInt16BigEndian(bytes[(offset + 3)..])))
                {
                    return false;
                }
                hasFrame = true;
            }
            offset += length;
        }
        // Running out of markers without reaching a start-of-scan rejects the image.
        return false;
    }

    private static bool HasValidDimensions(uint width, uint height)
    {
        return width is > 0 and <= MaximumDimension &&
            height is > 0 and <= MaximumDimension &&
            (long)width * height <= MaximumPixels;
    }
}
