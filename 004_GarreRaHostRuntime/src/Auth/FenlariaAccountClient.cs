using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace GarreRa.HostRuntime.Auth;

public sealed record HangarArchiveReadResult(
    HangarArchiveOutcome Outcome,
    bool Exists,
    // The FENLARIA-assigned optimistic-concurrency revision of the ciphertext.
    long Revision,
    JsonElement? Archive);

/// <summary>
/// The result of persisting a profile-equity archive ciphertext to Starship Comm
/// Manager, carrying the outcome and the stored revision.
/// </summary>
public sealed record HangarArchiveWriteResult(HangarArchiveOutcome Outcome, long Revision);

// The structured display-owner token read beside the archive.
internal sealed record FenlariaOfflineDisplayOwner(string Authority, string Subject, FenlariaCredentialRetirementStamp CredentialVersion);

internal sealed record FirstUseSessionResume(string State, FenlariaOAuthSession? Session = null);
// Same-user realtime signaling: the WebSocket client the chat protocol runs over.
internal sealed class ClientWebSocketChatTransport(bool realtime = false) : IFenlariaChatTransport, IAsyncDisposable
{
    private readonly bool _realtime = realtime;
    private readonly ClientWebSocket _socket = new();
    internal System.Net.HttpStatusCode HttpStatusCode => _socket.HttpStatusCode;

    public Task ConnectAsync(Uri endpoint, CancellationToken token) =>
        _socket.ConnectAsync(endpoint, token);

    public Task SendAsync(string text, CancellationToken token) =>
        _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token);

    public async Task<string?> ReceiveAsync(CancellationToken token)
    {
        // Each read takes at most 8192 bytes, so a 65536-byte realtime message needs at least
        // eight reads.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        for (var discarded = false; ;)
        {
            WebSocketReceiveResult result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame ends the read with null, and any partly collected message is
                // dropped.
                return null;
            }
            // Realtime is opportunistic: discard an oversized presence frame instead of breaking
            // the stream. Draining continues to its final fragment, then the next frame begins clean.
            if (_realtime && message.Length + result.Count > 65536)
            {
                // The flag stays set until EndOfMessage, so later fragments of the same message
                // are skipped even when they are small.
                discarded = true;
            }
            if (!discarded)
            {
                // This 262144-byte cap only applies to non-realtime transports. A realtime message
                // is marked discarded once it would pass 65536 bytes, so it never grows this far.
                if (message.Length + result.Count > 262144)
                {
                    throw new InvalidOperationException("FENLARIA chat frame too large.");
                }
                message.Write(buffer, 0, result.Count);
            }
            if (result.EndOfMessage)
            {
                if (discarded)
                {
                    FenlariaAuthDiagnostics.Write("realtime", "presence-websocket", "frame-discarded", "oversizedFrame=true");
                    // Clearing the stream lets the next message start from zero bytes instead of
                    // keeping the dropped one's prefix.
                    message.SetLength(0);
                    discarded = false;
                    continue;
                }
                // Decoding only after the final fragment keeps a multi-byte UTF-8 character that
                // is split across two fragments intact.
                return Encoding.UTF8.GetString(message.ToArray());
            }
        }
    }

    public ValueTask DisposeAsync()
    {
        _socket.Dispose();
        return ValueTask.CompletedTask;
    }
}

internal sealed record FenlariaChatPush(string Kind, JsonElement Content);

internal sealed record FenlariaChatSendResult(string Status, JsonElement Message, string? Reason = null);
