/*
 * A chat transport that connects to an endpoint, sends and receives text, and is disposed
 * asynchronously.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace GarreRa.HostRuntime.Auth;

internal interface IFenlariaChatTransport : IAsyncDisposable
{
    Task ConnectAsync(Uri endpoint, CancellationToken token);

    Task SendAsync(string text, CancellationToken token);

    /// <summary>
    /// The received text is nullable, so callers must handle a null result.
    /// </summary>
    Task<string?> ReceiveAsync(CancellationToken token);
}
