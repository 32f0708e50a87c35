/*
 * Parses and checks a signed version-2 installer manifest for the Flutter client. Read checks the
 * raw JSON shape first: exact property counts, no repeated names, and no unmapped or differently
 * cased members. Verify then validates the mirror list and every field, looks up the signing key
 * by id, and checks an RSA PKCS#1 SHA-256 signature over the newline-joined text from
 * BuildPayload. Mirrors can also be parsed from a semicolon-separated metadata string and
 * reordered by region.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// The keys and address rules that an installer manifest is verified against.
/// </summary>
internal static class FlutterUpdateManifestVerifier
{
    /// <summary>
    /// The publisher's RSA public keys (XML) by <c>signatureKeyId</c>. None is in this tree, so every
    /// well-formed signed manifest is refused as signed by an unknown key.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> TrustedKeys = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// An absolute HTTPS address without user info; anything else is refused.
    /// </summary>
    internal static Uri RequireHttps(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
            ? uri
            : throw new InvalidDataException("mirror-list-invalid");
}

internal sealed record FlutterInstallerManifestV2
{
    /// <summary>
    /// Case-sensitive matching plus Disallow makes any extra property, or one spelled with
    /// different casing, fail deserialization with a JsonException.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    public FlutterInstallerManifestV2(string ClientKind, string Platform, string PackageKind, string Version, FlutterUpdateMirror[] DownloadUrls, long DownloadBytes, string DownloadSha256, string Notes, string SignatureKeyId, string Signature)
    {
        this.ClientKind = ClientKind;
        this.Platform = Platform;
        this.PackageKind = PackageKind;
        this.Version = Version;
        this.DownloadUrls = DownloadUrls;
        this.DownloadBytes = DownloadBytes;
        this.DownloadSha256 = DownloadSha256;
        this.Notes = Notes;
        this.SignatureKeyId = SignatureKeyId;
        this.Signature = Signature;
    }

    public string ClientKind { get; init; }
    public string Platform { get; init; }
    public string PackageKind { get; init; }
    public string Version { get; init; }
    public FlutterUpdateMirror[] DownloadUrls { get; init; }
    public long DownloadBytes { get; init; }
    public string DownloadSha256 { get; init; }
    public string Notes { get; init; }
    public string SignatureKeyId { get; init; }
    public string Signature { get; init; }

    internal static FlutterInstallerManifestV2 Read(JsonElement root)
    {
        // Ten is the number of constructor parameters. Counting names here refuses a missing
        // field, and refuses a key that appears twice in the raw JSON before the deserializer ever
        // sees it.
        RequireProperties(root, 10);
        if (!root.TryGetProperty("downloadUrls", out var urls) || urls.ValueKind != JsonValueKind.Array) throw new InvalidDataException("manifest-invalid");
        // Each mirror object must carry exactly two distinct names; which two is then enforced by
        // the Disallow option during deserialization.
        foreach (var url in urls.EnumerateArray()) RequireProperties(url, 2);
        return JsonSerializer.Deserialize<FlutterInstallerManifestV2>(root, Json) ?? throw new InvalidDataException("manifest-invalid");
    }

    /// <summary>
    /// Example: {"a":1,"a":2} checked with count 2 has two names but only one distinct name, so it
    /// is refused.
    /// </summary>
    private static void RequireProperties(JsonElement root, int count)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("manifest-invalid");
        var names = root.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Length != count || names.Distinct(StringComparer.Ordinal).Count() != count) throw new InvalidDataException("manifest-invalid");
    }

    internal Version Verify(string platform, IReadOnlyDictionary<string, string> keys)
    {
        FlutterUpdateMirror.Validate(DownloadUrls);
        // The mirrors are checked first. The key lookup sits inside this condition, so publicKey
        // is only used once every field check has passed. The size limit of 1_073_741_824 is 2^30
        // bytes. The hash must be 64 hex digits, which is 32 bytes, in either case.
        if (ClientKind != "flutter" || Platform != platform || PackageKind != "inno-setup" || DownloadBytes <= 0 || DownloadBytes > 1_073_741_824 || Notes is null || Notes.Length > 16384 || SignatureKeyId is null || !keys.TryGetValue(SignatureKeyId, out var publicKey) || DownloadSha256 is null || DownloadSha256.Length != 64 || DownloadSha256.Any(c => !Uri.IsHexDigit(c)) || string.IsNullOrEmpty(Signature) || Signature.Length > 2048) throw new InvalidDataException("manifest-invalid");
        var version = ApplicationUpdateVersion.Parse(Version);
        byte[] signature;
        // A Signature that is not valid Base64 is reported as a signature error, not as a general
        // manifest error.
        try { signature = Convert.FromBase64String(Signature); } catch (FormatException) { throw new InvalidDataException("manifest-signature-invalid"); }
        using var rsa = RSA.Create();
        rsa.FromXmlString(publicKey);
        // A key under 2048 bits is refused even if the signature would verify. The signed bytes
        // are the UTF-8 encoding of BuildPayload.
        if (rsa.KeySize < 2048 || !rsa.VerifyData(Encoding.UTF8.GetBytes(BuildPayload()), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new InvalidDataException("manifest-signature-invalid");
        return version;
    }

    internal string BuildPayload()
    {
        // SignatureKeyId and Signature are left out of the payload. The hash is lowercased, so
        // either case signs the same. Notes enter only as their lowercase SHA-256 hex, so newlines
        // inside them cannot add payload lines. Example: two mirrors give 9 + 4 = 13 lines.
        var lines = new[] { "garrera-flutter-installer-manifest-v2", ClientKind, Platform, PackageKind, Version, DownloadBytes.ToString(System.Globalization.CultureInfo.InvariantCulture), DownloadSha256.ToLowerInvariant(), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Notes))).ToLowerInvariant(), DownloadUrls.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            .Concat(DownloadUrls.SelectMany(m => new[] { m.Region, m.Url }));
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Only the first mirror's URL is carried over. Indexing relies on DownloadUrls being
    /// non-empty, which Validate requires.
    /// </summary>
    internal FlutterInstallerUpdateSource.Manifest Common => new(ClientKind, Platform, PackageKind, Version, DownloadUrls[0].Url, DownloadSha256, Notes, SignatureKeyId, Signature);
}

internal sealed record FlutterUpdateMirror
{
    public FlutterUpdateMirror(string Region, string Url) { this.Region = Region; this.Url = Url; }

    public string Region { get; init; }
    public string Url { get; init; }

    /// <summary>
    /// Accepts one to four mirrors. Each must have region "jp" or "hk", a URL with no control
    /// characters that is absolute, HTTPS, non-loopback and without user info, and a URL that is
    /// not repeated.
    /// </summary>
    internal static void Validate(FlutterUpdateMirror[]? mirrors)
    {
        if (mirrors is null || mirrors.Length < 1 || mirrors.Length > 4) throw new InvalidDataException("mirror-list-invalid");
        var seen = new HashSet<Uri>();
        foreach (var mirror in mirrors)
        {
            if (mirror is null || mirror.Region is not ("jp" or "hk") || mirror.Url is null || mirror.Url.Any(char.IsControl)) throw new InvalidDataException("mirror-list-invalid");
            var uri = FlutterUpdateManifestVerifier.RequireHttps(mirror.Url);
            // Duplicates are compared as Uri values, not as raw strings.
            if (uri.IsLoopback || !seen.Add(uri)) throw new InvalidDataException("mirror-list-invalid");
        }
    }

    internal static FlutterUpdateMirror[] ParseMetadata(string? value)
    {
        // Null, empty and any malformed input all give an empty array, so a caller never receives
        // a partial list.
        if (string.IsNullOrEmpty(value)) return [];
        try
        {
            var mirrors = value.Split(';').Select(entry =>
            {
                var parts = entry.Split('|');
                if (parts.Length != 2) throw new InvalidDataException();
                return new FlutterUpdateMirror(parts[0], parts[1]);
            }).ToArray();
            Validate(mirrors);
            return mirrors;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or UriFormatException) { return []; }
    }

    /// <summary>
    /// When domestic is true, "hk" mirrors come first; when false, "jp" mirrors come first. OrderBy
    /// is stable, so mirrors keep their order within each group. When domestic is null, an
    /// unchanged copy is returned.
    /// </summary>
    internal static FlutterUpdateMirror[] Order(FlutterUpdateMirror[] mirrors, bool? domestic)
        => domestic is null ? mirrors.ToArray() : mirrors.OrderBy(m => m.Region == (domestic.Value ? "hk" : "jp") ? 0 : 1).ToArray();
}
