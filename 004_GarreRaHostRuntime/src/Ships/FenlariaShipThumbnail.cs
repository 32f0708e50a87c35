/*
 * Picks a ship thumbnail URL from a JSON item, trying the HD field first and then the plain one,
 * and keeps a value only if it passes strict URL checks.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Ships;

internal static class FenlariaShipThumbnail
{
    internal static string? From(JsonElement item)
    {
        return Read(item, "thumbnailUrlHd") ?? Read(item, "thumbnailUrl");
    }

    /// <summary>
    /// Returns null for a missing, non-string or empty field, so From falls back to the next field.
    /// </summary>
    private static string? Read(JsonElement item, string field)
    {
        JsonElement raw = ShipSpecificationProjection.At(item, field);
        if (raw.ValueKind != JsonValueKind.String || raw.GetString() is not { Length: > 0 } value)
        {
            return null;
        }

        // Only absolute https URLs on port 443 pass, with at most 2048 characters, no control
        // characters, no user info or fragment, and an allowed host; the result is the normalized
        // AbsoluteUri.
        return value.Length <= 2048 &&
               !value.Any(char.IsControl) &&
               Uri.TryCreate(value, UriKind.Absolute, out Uri uri) &&
               uri.Scheme == "https" &&
               uri.Port == 443 &&
               uri.UserInfo.Length == 0 &&
               uri.Fragment.Length == 0 &&
               AllowedHost(uri.Host)
                ? uri.AbsoluteUri
                : null;
    }

    private static bool AllowedHost(string host)
    {
        return new[] { "flowcld.com", "flowcld.xyz", "flowcld.top" }
            .Any(delegate(string domain)
            {
                // The bare domain or any subdomain matches, ignoring case; the leading dot keeps a
                // host that merely ends in the same letters from matching.
                return host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
                       host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
            });
    }
}
