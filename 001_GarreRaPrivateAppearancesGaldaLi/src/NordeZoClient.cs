/*
 * Posts JSON requests to a versioned appearance-progress endpoint and turns each response into an
 * AccountProgressReceipt or a ProgressClientFailure. ReadAsync, BeginAsync and ReportAsync all go
 * through SendAsync. SendAsync adds account and generation headers and sends the request through
 * the injected delegate, under a 12-second limit linked to the caller's token. It then parses a
 * body of at most 8 KiB, which must be either a receipt or an exact version/error object.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.PrivateAppearances.GaldaLia.Client;

/// <summary>
/// The Account is formatted into the GarreRa-Account header and the Generation into
/// GarreRa-Generation. The whole scope is also passed to the send delegate.
/// </summary>
internal sealed record ProgressScope(BridgeAccountContext Account, long Generation);

internal sealed record BeginProgress(Guid RequestId, Guid DeviceId);

internal sealed record SendProgress(Guid RequestId, Guid DeviceId, Guid LeaseId, long Sequence, long ObservedMs, bool Close);

internal sealed record AccountProgressReceipt(
    long Revision,
    long TotalMs,
    IReadOnlyList<string> Owned,
    Guid? LeaseId,
    long NextSequence);

internal sealed record ProgressSnapshot(
    ProgressScope Scope,
    long? Revision,
    long? TotalMs,
    IReadOnlyList<string> Owned,
    string State,
    bool CanObserveUsage,
    bool HasPendingReport);

internal sealed class ProgressClientFailure(string code) : Exception(code)
{
    /// <summary>
    /// Mirrors the exception message; Invalid always produces "protocolError".
    /// </summary>
    internal string Code => Message;
}

internal sealed partial class NordeZoClient
{
    private readonly Uri _route;
    /// <summary>
    /// Injected transport that receives the scope, the request and the linked timeout token;
    /// SendAsync disposes the response it returns.
    /// </summary>
    private readonly Func<ProgressScope, HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> _send;

    internal NordeZoClient(
        Uri origin,
        Func<ProgressScope, HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send)
    {
        if (!origin.IsAbsoluteUri || origin.UserInfo.Length != 0 || origin.Query.Length != 0 ||
            origin.Fragment.Length != 0 || origin.AbsolutePath != "/" ||
            origin.Scheme != "https" && (origin.Scheme != "http" || !origin.IsLoopback))
            throw new ArgumentException("Trusted HTTPS or loopback origin required.");
        // The trailing slash keeps v1 in place, so "start" resolves to ".../v1/start" instead of
        // replacing the last segment.
        _route = new Uri(origin, "/api/appearance-progress/galdalia/v1/");
        _send = send ?? throw new ArgumentNullException(nameof(send));
    }

    internal Task<AccountProgressReceipt> ReadAsync(ProgressScope scope, CancellationToken token)
        => SendAsync(scope, "", null, token);

    internal Task<AccountProgressReceipt> BeginAsync(
        ProgressScope scope,
        BeginProgress input,
        CancellationToken token)
        => SendAsync(scope, "start", new { version = 1, requestId = input.RequestId, deviceId = input.DeviceId }, token);

    internal Task<AccountProgressReceipt> ReportAsync(
        ProgressScope scope,
        SendProgress input,
        CancellationToken token)
        => SendAsync(scope, "report", new
        {
            version = 1,
            requestId = input.RequestId,
            deviceId = input.DeviceId,
            leaseId = input.LeaseId,
            sequence = input.Sequence,
            observedMs = input.ObservedMs,
            close = input.Close
        }, token);

    private async Task<AccountProgressReceipt> SendAsync(
        ProgressScope scope,
        string action,
        object? input,
        CancellationToken ambientToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ambientToken);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        var route = action.Length == 0 ? _route : new Uri(_route, action);
        using var request = new HttpRequestMessage(HttpMethod.Post, route)
        { Content = JsonContent.Create(input) };
        request.Headers.TryAddWithoutValidation(
            "GarreRa-Account",
            BridgeAccountContextCodec.Format(scope.Account));
        request.Headers.TryAddWithoutValidation(
            "GarreRa-Generation",
            scope.Generation.ToString());
        using var response = await _send(scope, request, timeout.Token).ConfigureAwait(false);
        using var stream = await response.Content.ReadAsStreamAsync()
            .WaitAsync(timeout.Token).ConfigureAwait(false);
        // The buffer is one byte larger than the 8 KiB limit, so a body of 8192 bytes is accepted
        // and one of 8193 bytes fills the buffer and is rejected. The loop never reads past that
        // byte.
        var storage = new byte[8 * 1024 + 1];
        var count = 0;
        while (count < storage.Length)
        {
            var read = await stream.ReadAsync(storage.AsMemory(count), timeout.Token)
                .ConfigureAwait(false);
            if (read == 0) break; count += read;
        }
        if (count > 8 * 1024) throw Invalid();
        var raw = Encoding.UTF8.GetString(storage.AsSpan(0, count));
        // Malformed JSON surfaces as a JsonException from Parse rather than as protocolError.
        using var document = JsonDocument.Parse(raw);
        if (!TryReceipt(document.RootElement, out var receipt))
        {
            // A non-receipt body must be an object holding exactly "version" and "error". It must
            // also come with a non-success status, carry version 1 and have a string error;
            // otherwise it is a protocol error.
            Exact(document.RootElement, "version", "error");
            if (response.IsSuccessStatusCode ||
                document.RootElement.GetProperty("version").GetInt32() != 1 ||
                document.RootElement.GetProperty("error").ValueKind != JsonValueKind.String)
                throw Invalid();
            throw Failure(document.RootElement.GetProperty("error").GetString()!);
        }
        // A receipt body returned under a non-2xx status is treated as a protocol error.
        if (response.StatusCode != HttpStatusCode.Created && !response.IsSuccessStatusCode)
            throw Invalid();
        return receipt!;
    }

    private static void Exact(JsonElement root, params string[] names)
    {
        // Property names are compared after ordinal sorting, so their order doesn't matter. An
        // extra, missing or duplicated name fails the match.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.EnumerateObject().Select(x => x.Name).Order(StringComparer.Ordinal)
                .SequenceEqual(names.Order(StringComparer.Ordinal)))
            throw Invalid();
    }

    private static ProgressClientFailure Invalid() => new("protocolError");
}
