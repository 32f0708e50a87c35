/*
 * Checks avatar URLs against the RSI site and downloads them with a size cap, following redirects
 * by hand. Validate gates both the first URL and every redirect target. DownloadAsync streams the
 * body under a 512 KiB cap. ToImageData base64-encodes the bytes and passes them to
 * RoomAvatarProjection.Normalize with the same cap. The shared client has automatic redirects
 * turned off, so each hop can be checked again.
 */
using GarreRa.HostRuntime.PartyRooms;

namespace GarreRa.HostRuntime.Account;

internal static class RsiAvatarImage
{
    internal const string ProfileSettingsUrl =
        "https://robertsspaceindustries.com/en/account/settings/profile";
    internal const int MaximumBytes = 512 * 1024;
    private const int MaximumRedirects = 3;
    private static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(10)
    })
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// <paramref name="site"/> is any page of the RSI site, as the RSI profile setting names it;
    /// without one it is the real site.
    /// </summary>
    internal static Uri? Validate(string? value, Uri? site = null)
    {
        // With no site given, the host to match is the one in the profile settings URL.
        site ??= new Uri(ProfileSettingsUrl);
        // Only https on the default port and without user info, or plain http on the loopback
        // address and port of a site that the setting points there. The host must be the site
        // itself or one of its subdomains.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 ||
            !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort ||
              uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && site.Scheme == Uri.UriSchemeHttp && site.IsLoopback && uri.Port == site.Port) ||
            uri.UserInfo.Length != 0)
            return null;
        // IdnHost yields the ASCII form, so hosts are compared as plain lowercase text. With the
        // default site, a subdomain such as media.robertsspaceindustries.com passes.
        // xrobertsspaceindustries.com fails because the suffix must start with a dot.
        var host = uri.IdnHost.ToLowerInvariant();
        var root = site.IdnHost.ToLowerInvariant();
        return host == root ||
               host.EndsWith("." + root, StringComparison.Ordinal)
            ? uri
            : null;
    }

    internal static async Task<byte[]?> DownloadAsync(
        Uri uri,
        CancellationToken token,
        Uri? site = null)
    {
        var current = uri;
        // Hop 0 is the original request, so at most three redirects are followed. A redirect on
        // the last hop ends the loop and returns null.
        for (var hop = 0; hop <= MaximumRedirects; hop++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.Accept.ParseAdd("image/png");
            request.Headers.Accept.ParseAdd("image/jpeg");
            using var response = await Client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    token)
                .ConfigureAwait(false);
            var status = (int)response.StatusCode;
            if (status is >= 300 and < 400)
            {
                var redirect = response.Headers.Location;
                // A relative Location is resolved against the current URL, and the result goes
                // through Validate with the same site, so an off-site or plain-http target returns
                // null.
                if (redirect is null ||
                    Validate(new Uri(current, redirect).AbsoluteUri, site) is not { } next)
                    return null;
                current = next;
                continue;
            }
            // A declared Content-Length over the cap is rejected up front. A missing length passes
            // here and is caught by the read loop instead.
            if (!response.IsSuccessStatusCode ||
                response.Content.Headers.ContentLength > MaximumBytes)
                return null;
            await using var stream = await response.Content.ReadAsStreamAsync(token)
                .ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
            {
                // Stops as soon as the total would pass 512 KiB. For example, 510 KiB already
                // buffered plus a 16 KiB chunk returns null.
                if (buffer.Length + read > MaximumBytes) return null;
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        return null;
    }

    /// <summary>
    /// Null or empty input gives null; otherwise the result is whatever Normalize returns for the
    /// base64 text.
    /// </summary>
    internal static string? ToImageData(byte[]? bytes) =>
        bytes is { Length: > 0 } &&
        RoomAvatarProjection.Normalize(
            Convert.ToBase64String(bytes),
            MaximumBytes) is { } normalized
            ? normalized
            : null;
}
