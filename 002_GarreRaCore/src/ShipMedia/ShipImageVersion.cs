using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GarreRa.Core.ShipMedia;

/// <summary>
/// The version of a shown ship image: it changes when the media, its content or its crop does.
/// </summary>
public static class ShipImageVersion
{
    /// <summary>
    /// SHA-256, as lowercase hex, of the media id, the content hash and the three crop values in
    /// invariant round-trip form, joined by '|'.
    /// </summary>
    public static string Compute(string mediaId, string contentHash, double cropFocusX, double cropFocusY, double cropZoom) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('|', mediaId, contentHash,
            cropFocusX.ToString("R", CultureInfo.InvariantCulture), cropFocusY.ToString("R", CultureInfo.InvariantCulture),
            cropZoom.ToString("R", CultureInfo.InvariantCulture))))).ToLowerInvariant();
}
