/*
 * Answers offline requests from a cached organization directory, either as 20-row pages of entries
 * or as base64 chunks of one entry's logo image. Both modes take an offset from the request body.
 * Callers continue a page or chunk sequence by sending back the returned nextOffset and the
 * version they were given. A version mismatch fails with a distinct "changed" error so the caller
 * can restart from zero. Every rejection is an AccountBridgeHostException whose code is
 * "offlineAccount." plus a suffix.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Account;

internal static class OfflineOrganizationProjection
{
    internal static object Read(
        OfflineOrganizationDirectory directory,
        JsonElement body,
        bool media
    )
    {
        var offset = body.TryGetProperty("offset", out var rawOffset) ? rawOffset.GetInt32() : 0;
        var requestedVersion = body.TryGetProperty("directoryVersion", out var version)
            ? version.GetString()
            : null;
        // The version check runs before any offset check, so a stale directory reports
        // directory_changed even for a bad offset.
        if (requestedVersion is not null && requestedVersion != directory.Version)
            throw Failure("directory_changed");
        if (offset < 0)
            throw Failure("invalid_request");
        if (!media)
        {
            // An offset equal to the item count is accepted and yields an empty page with a null
            // nextOffset. Any non-zero offset must carry the directory version, which keeps later
            // pages tied to the listing that produced the first one.
            if (offset > directory.Items.Count || (offset > 0 && requestedVersion is null))
                throw Failure("invalid_request");
            var page = directory.Items.Skip(offset).Take(20).ToArray();
            return new
            {
                schemaVersion = 1,
                updateTime = "cached",
                lastUpdateTime = directory.CachedAtUtc,
                complete = directory.Complete,
                directoryVersion = directory.Version,
                guilds = page
                    .Select(row => new
                    {
                        id = row.Id,
                        name = row.Name,
                        hasLogo = row.LogoImageData is not null,
                        logoVersion = row.LogoImageData is null
                            ? null
                            : ImageVersion(row.LogoImageData),
                        logoCachedAt = row.LogoCachedAtUtc,
                    })
                    .ToArray(),
                nextOffset = offset + page.Length >= directory.Items.Count
                    ? (int?)null
                    : offset + page.Length,
            };
        }
        var id = body.GetProperty("id").GetString();
        // Ids must be exactly 64 characters of lowercase hexadecimal. Uppercase letters are
        // rejected.
        if (
            id is null
            || id.Length != 64
            || id.Any(ch => (ch < '0' || ch > '9') && (ch < 'a' || ch > 'f'))
        )
            throw Failure("invalid_request");
        var image = directory.Items.FirstOrDefault(row => row.Id == id)?.LogoImageData;
        if (image is null)
            throw Failure("unavailable");
        // The media version is the lowercase hex SHA-256 of the decoded bytes, matching the
        // logoVersion given out in directory pages.
        var bytes = ImageBytes(image);
        var requestedImageVersion = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(bytes)
            )
            .ToLowerInvariant();
        var requestedImage = body.TryGetProperty("version", out var imageVersion)
            ? imageVersion.GetString()
            : null;
        // As with pages, continuing past offset zero requires the version, so every chunk after
        // the first is checked against the same image.
        if (offset > 0 && requestedImage is null)
            throw Failure("invalid_request");
        if (requestedImage is not null && requestedImage != requestedImageVersion)
            throw Failure("media_changed");
        // This also rejects any request for an image that decodes to zero bytes, since offset 0 is
        // not below length 0.
        if (offset >= bytes.Length)
            throw Failure("invalid_request");
        // For example, a 500000-byte logo yields chunks at offsets 0, 196608 and 393216. The last
        // chunk has a count of 106784 and a null nextOffset.
        var count = Math.Min(196608, bytes.Length - offset);
        return new
        {
            schemaVersion = 1,
            kind = "logo",
            error = (string?)null,
            version = requestedImageVersion,
            mimeType = image.StartsWith("data:image/png;", StringComparison.Ordinal)
                ? "image/png"
                : "image/jpeg",
            byteLength = bytes.Length,
            offset,
            nextOffset = offset + count >= bytes.Length ? (int?)null : offset + count,
            base64 = Convert.ToBase64String(bytes, offset, count),
        };
    }

    private static string ImageVersion(string image) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ImageBytes(image)))
            .ToLowerInvariant();

    /// <summary>
    /// Drops everything up to and including the first comma, such as a data-URL header, and
    /// base64-decodes the rest. A string with no comma is decoded whole.
    /// </summary>
    private static byte[] ImageBytes(string image) =>
        Convert.FromBase64String(image[(image.IndexOf(',') + 1)..]);

    private static AccountBridgeHostException Failure(string suffix) =>
        new("offlineAccount." + suffix, false, null, null);
}
