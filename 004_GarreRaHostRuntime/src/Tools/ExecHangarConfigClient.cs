/*
 * Downloads the hangar schedule configuration from one fixed path under an API base and turns it
 * into an ExecHangarConfig. The constructor accepts only https, or plain http to a loopback host,
 * and rejects any base carrying user info. The fetch caps the body at 32,768 bytes, requires a
 * JSON envelope whose "code" is 0, and reads the fields from its "data" object before validating
 * the result.
 */
using GarreRa.Core.Tools;
using System.Net.Http.Json;
using System.Text.Json;

namespace GarreRa.HostRuntime.Tools;

public sealed class ExecHangarConfigClient : IExecHangarConfigClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;

    public ExecHangarConfigClient(Uri apiBase, HttpMessageHandler? handler = null)
    {
        if (apiBase.Scheme != "https" && !(apiBase.Scheme == "http" && apiBase.IsLoopback) ||
            apiBase.UserInfo.Length != 0) throw new ArgumentException("Invalid FENLARIA authority.");
        _endpoint = new Uri(apiBase, "app-api/system/exec-hangar/config");
        // With the default handler, redirects are not followed, so a 3xx answer fails the success
        // check below, and no cookies are sent or stored.
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        _http.Timeout = TimeSpan.FromSeconds(8);
    }

    public async Task<ExecHangarConfig> FetchAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(_endpoint, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        // This check catches an oversized declared length early; bodies without a length header
        // are still bounded by the loop below.
        if (response.Content.Headers.ContentLength is > 32768L) throw new InvalidDataException();
        using var stream = await response.Content.ReadAsStreamAsync(token);
        using var bytes = new MemoryStream();
        byte[] buffer = new byte[4096]; int read;
        while ((read = await stream.ReadAsync(buffer, token)) != 0)
        {
            // The running total is checked before each write, so 30,000 buffered bytes plus a
            // 4,096-byte chunk (34,096) throws.
            if (bytes.Length + read > 32768L) throw new InvalidDataException();
            bytes.Write(buffer, 0, read);
        }
        using JsonDocument document = JsonDocument.Parse(bytes.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
        JsonElement root = document.RootElement, data;
        if (root.GetProperty("code").GetInt32() != 0) throw new InvalidDataException();
        data = root.GetProperty("data");
        // Duplicate names inside "data" are rejected because GetProperty would match only one of
        // the copies and silently ignore the others.
        if (data.EnumerateObject().Select(p => p.Name).Distinct().Count() !=
            data.EnumerateObject().Count()) throw new InvalidDataException();
        // Each field read with GetProperty is required and throws if it is absent or of the wrong
        // kind; only "sourceUrl" and "stale" are optional.
        var config = new ExecHangarConfig(data.GetProperty("version").GetString(),
            data.GetProperty("lastModified").GetString(),
            data.TryGetProperty("sourceUrl", out JsonElement source) ? source.GetString() : null,
            data.GetProperty("initialOpenTime").GetDateTimeOffset(),
            data.GetProperty("cycleDriftMs").GetInt32(),
            data.GetProperty("designOnlineMin").GetInt32(),
            data.GetProperty("designOfflineMin").GetInt32(),
            data.GetProperty("cycleNumberOffset").GetInt32(),
            !data.TryGetProperty("stale", out JsonElement staleness) || staleness.GetBoolean());
        config.Validate();
        return config;
    }

    public void Dispose() => _http.Dispose();
}
