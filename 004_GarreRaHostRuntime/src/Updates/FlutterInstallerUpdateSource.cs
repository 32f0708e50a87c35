/*
 * Checks a signed installer manifest and, when it names a version newer than the running one,
 * downloads and keeps a verified installer for the install. CheckForUpdateAsync runs one check at
 * a time behind a single-slot semaphore. Each check reads the manifest under a byte cap, has it
 * verify itself against the platform and trusted keys, compares versions, and then downloads
 * through DownloadAsync unless the kept installer already has that version. The kept installer is
 * the shared state that checks replace and Dispose releases. Refusals travel as
 * InvalidDataException messages, while network, IO, JSON and timeout failures become "failed".
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// Checks the installer manifest at the address the settings name: the manifest must pass
/// <see cref="FlutterInstallerManifestV2"/>'s rules and carry a signature by a trusted key; a newer
/// version's installer is then downloaded from its mirrors, checked against the signed size and
/// SHA-256, and kept locked for the install. Progress is reported as it goes.
/// </summary>
internal sealed class FlutterInstallerUpdateSource : IApplicationUpdateSource
{
    /// <summary>
    /// The fields of a verified manifest that the install reads, with the first mirror's address.
    /// </summary>
    internal sealed record Manifest(string ClientKind, string Platform, string PackageKind, string Version, string DownloadUrl,
        string DownloadSha256, string Notes, string SignatureKeyId, string Signature);

    /// <summary>
    /// The 65536-byte cap is enforced twice: against a declared Content-Length and again while
    /// reading, because the header may be missing or wrong.
    /// </summary>
    private const int MaximumManifestBytes = 64 * 1024;
    private readonly Uri _manifest;
    private readonly string _platform;
    private readonly Version _current;
    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly string _directory;
    private readonly Action<object> _progress;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds an open read lease on the installer file, so replacing it must dispose the old one
    /// first.
    /// </summary>
    private VerifiedInstallerDownload? _ready;

    internal FlutterInstallerUpdateSource(Uri manifest, string platform, Version current, IReadOnlyDictionary<string, string> keys,
        string directory, Action<object>? progress = null, HttpMessageHandler? handler = null)
    {
        // HTTPS, or plain HTTP to a loopback host, as the other clients of this host accept.
        if (manifest.Scheme != Uri.UriSchemeHttps && !(manifest.Scheme == Uri.UriSchemeHttp && manifest.IsLoopback) || manifest.UserInfo.Length != 0)
            throw new ArgumentException("Invalid update manifest address.", nameof(manifest));
        (_manifest, _platform, _current, _keys, _directory) = (manifest, platform, current, keys, directory);
        _progress = progress ?? (static _ => { });
        // Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode and is
        // reported as "failed". When the ten-minute timeout elapses, the resulting cancellation
        // was not requested by the caller and is also reported as "failed".
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>The installer of the last check that found a newer version, locked until disposal.</summary>
    internal VerifiedInstallerDownload? Ready => _ready;

    public async Task<ApplicationUpdateCheck> CheckForUpdateAsync(CancellationToken cancellation = default)
    {
        // The wait happens before the try, so a wait that is cancelled never reaches Release.
        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var current = _current.ToString();
            Report(new { state = "checking" });
            ApplicationUpdateCheck result;
            try
            {
                var manifest = await ReadManifestAsync(cancellation).ConfigureAwait(false);
                var version = manifest.Verify(_platform, _keys);
                // An equal version counts as up to date.
                if (version <= _current) result = new("upToDate", current, manifest.Version);
                else
                {
                    // A repeat check for the same version keeps the already locked installer and
                    // does not download again.
                    if (_ready?.Version != manifest.Version)
                    {
                        // The old lease is cleared before downloading. If the download fails, no
                        // installer is left ready, and a later install is refused as not ready.
                        _ready?.Dispose();
                        _ready = null;
                        Report(new { state = "downloading", version = manifest.Version, totalBytes = manifest.DownloadBytes });
                        _ready = await DownloadAsync(manifest, cancellation).ConfigureAwait(false);
                    }
                    result = new("ready", current, manifest.Version, manifest.Notes);
                }
            }
            catch (InvalidDataException refused) { result = new("refused", current, Error: refused.Message); }
            catch (Exception failure) when (failure is HttpRequestException or IOException or JsonException
                || failure is OperationCanceledException && !cancellation.IsCancellationRequested)
            { result = new("failed", current, Error: "unavailable"); }
            // When the caller cancels, the exception escapes past this line and no final state is
            // reported.
            Report(new { state = result.State, version = result.Version, error = result.Error });
            return result;
        }
        finally { _gate.Release(); }
    }

    private async Task<FlutterInstallerManifestV2> ReadManifestAsync(CancellationToken cancellation)
    {
        using var response = await _http.GetAsync(_manifest, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is > MaximumManifestBytes) throw new InvalidDataException("manifest-invalid");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        var bytes = new MemoryStream();
        var buffer = new byte[8192];
        for (int read; (read = await stream.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0;)
        {
            // For example, a body without Content-Length is read in 8192-byte chunks: eight chunks
            // reach exactly 65536 and are accepted, and a ninth chunk of 4464 bytes makes 70000
            // and is refused.
            if (bytes.Length + read > MaximumManifestBytes) throw new InvalidDataException("manifest-invalid");
            bytes.Write(buffer, 0, read);
        }
        // Nesting deeper than 8 throws a JsonException here, outside the try below. The caller
        // therefore reports it as "failed", not "refused".
        using var document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        try { return FlutterInstallerManifestV2.Read(document.RootElement); }
        catch (JsonException) { throw new InvalidDataException("manifest-invalid"); }
    }

    /// <summary>
    /// Tries the mirrors in order; the first whose bytes match the signed size and SHA-256 is kept,
    /// opened so that it cannot be changed or deleted while the lease lives.
    /// </summary>
    private async Task<VerifiedInstallerDownload> DownloadAsync(FlutterInstallerManifestV2 manifest, CancellationToken cancellation)
    {
        Directory.CreateDirectory(_directory);
        var path = Path.Combine(_directory, $"installer-{manifest.Version}.exe");
        foreach (var mirror in manifest.DownloadUrls)
        {
            // The final name is only ever given to bytes that passed both the size check and the
            // hash check.
            var partial = path + ".partial";
            try
            {
                using (var response = await _http.GetAsync(FlutterUpdateManifestVerifier.RequireHttps(mirror.Url), HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    await using var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
                    await using var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    var buffer = new byte[81920];
                    for (int read; (read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0;)
                    {
                        // A mirror sending more than the signed size is stopped before any extra
                        // byte is written.
                        if (output.Length + read > manifest.DownloadBytes) throw new InvalidDataException("installer-invalid");
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
                    }
                    // A short body is caught here. The hex comparison ignores case because
                    // ToHexString yields uppercase.
                    if (output.Length != manifest.DownloadBytes
                        || !Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.DownloadSha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("installer-invalid");
                }
                File.Move(partial, path, overwrite: true);
                // FileShare.Read lets others read the installer but not write or delete it while
                // the lease is open.
                var lease = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                return new VerifiedInstallerDownload(path, manifest.Common, lease, manifest);
            }
            catch (Exception failure) when (failure is HttpRequestException or IOException or InvalidDataException)
            {
                try { File.Delete(partial); } catch (IOException) { }
                // A failure on any earlier mirror moves on to the next one. The failure of the
                // last mirror is rethrown so the caller can classify it. Cancellation is not
                // caught here and stops the loop at once.
                if (ReferenceEquals(mirror, manifest.DownloadUrls[^1])) throw;
            }
        }
        // Reached only when the mirror list is empty.
        throw new InvalidDataException("mirror-list-invalid");
    }

    private void Report(object progress)
    {
        try { _progress(progress); } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Releasing the lease here means the installer can be changed or deleted afterwards.
    /// </summary>
    public void Dispose()
    {
        _ready?.Dispose();
        _http.Dispose();
        _gate.Dispose();
    }
}
