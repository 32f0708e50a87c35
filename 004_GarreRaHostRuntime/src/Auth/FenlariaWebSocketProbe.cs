/*
 * Checks whether a WebSocket endpoint answers an upgrade request and reduces the outcome to a
 * result whose Failure is null when the endpoint counts as reachable. ConnectAsync opens one
 * socket, classifies any connect failure by its HTTP status, and otherwise closes its output side.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace GarreRa.HostRuntime.Auth;

internal sealed record FenlariaWebSocketProbeResult(string? Failure)
{
    /// <summary>
    /// 101 and the rejections 400, 401 and 426 count as success because the server answered the
    /// upgrade; any other status, for example 403, gives "ws-http status=403".
    /// </summary>
    internal static FenlariaWebSocketProbeResult FromHttpStatus(int status) =>
        new(status is 101 or 400 or 401 or 426 ? null : $"ws-http status={status}");
}

internal static class FenlariaWebSocketProbe
{
    internal static async Task<FenlariaWebSocketProbeResult> ConnectAsync(
        Uri endpoint,
        CancellationToken token)
    {
        using var socket = new ClientWebSocket();
        socket.Options.CollectHttpResponseDetails = true;
        try
        {
            await socket.ConnectAsync(endpoint, token).ConfigureAwait(false);
        }
        catch (WebSocketException)
        {
            // Cancellation is rethrown instead of being reported as a transport failure.
            token.ThrowIfCancellationRequested();
            var status = (int)socket.HttpStatusCode;
            // A zero status means no HTTP response was recorded, so the failure is "ws-transport".
            return status > 0
                ? FenlariaWebSocketProbeResult.FromHttpStatus(status)
                : new FenlariaWebSocketProbeResult("ws-transport");
        }
        // Close failures are ignored because the handshake already succeeded.
        try
        {
            await socket.CloseOutputAsync(
                WebSocketCloseStatus.NormalClosure,
                string.Empty,
                token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // Detection is complete once the server accepted the upgrade.
        }
        return new FenlariaWebSocketProbeResult(null);
    }
}
