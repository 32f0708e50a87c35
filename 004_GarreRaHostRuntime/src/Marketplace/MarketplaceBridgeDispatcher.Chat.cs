using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Marketplace;

/// <summary>
/// Trader chat of the signed-in trader over the one ticketed chat link
/// (<see cref="FenlariaChatConnection"/>), opened by the first chat request:
/// <c>marketplace.chat.conversations</c>, <c>marketplace.chat.messages</c> (peer: a chat reference,
/// page), <c>marketplace.chat.focus</c> (peer, or null for none) and <c>marketplace.chat.send</c>
/// (peer, text of at most <see cref="MarketplaceChat.MaxContent"/> characters, optional
/// quoteOrder and clientMessageId). What the link pushes goes out as <c>marketplace.chat</c>:
/// kind message, echo or sent with the message, or unread with the count.
/// </summary>
internal sealed partial class MarketplaceBridgeDispatcher : IAsyncDisposable
{
    private readonly object _chatGate = new();
    private (string Owner, long Generation, FenlariaChatConnection Link)? _chat;
    private Action<BridgeEnvelope>? _events;

    private async Task<BridgeDispatchBatch> ChatAsync(BridgeEnvelope request, FenlariaAccountBridgeHost account, string owner, long self,
        Func<long, string?> chat, CancellationToken token)
    {
        var payload = request.Payload;
        var link = Link(request, account, owner, self);
        long Peer() => _references.Resolve(owner, 0, Text(payload, "peer", 64) ?? throw new ArgumentException("No peer."));
        Task<JsonElement> Call(string route) =>
            account.MarketplaceCallAsync(request.AccountContext, request.SessionGeneration, HttpMethod.Get, route, null, token);
        switch (request.Name)
        {
            case "marketplace.chat.conversations":
                Fields(payload, ["schemaVersion", "page"]);
                return Done(request, Rows(await Call("sc/chat/conversations?pageNo=" + Integer(payload, "page", 1, 10_000, 1)), row =>
                    MarketplaceChat.Conversation(row, chat(MarketplaceChat.Id(row, "otherUserId"))!, () => chat(MarketplaceChat.Id(row, "otherUserId"))!)));
            case "marketplace.chat.messages":
                Fields(payload, ["schemaVersion", "peer", "page"]);
                return Done(request, Rows(await Call("sc/chat/messages?opponentUserId=" + Peer() + "&pageNo=" + Integer(payload, "page", 1, 10_000, 1)),
                    row => MarketplaceChat.Message(row, self)));
            case "marketplace.chat.focus":
                Fields(payload, ["schemaVersion", "peer"]);
                await link.FocusAsync(payload.GetProperty("peer").ValueKind == JsonValueKind.Null ? null : Peer(), token).ConfigureAwait(false);
                return Done(request, new { focused = true });
            default:
                Fields(payload, ["schemaVersion", "peer", "text", "quoteOrder", "clientMessageId"]);
                var text = Text(payload, "text", MarketplaceChat.MaxContent);
                if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("No message.");
                var quote = Text(payload, "quoteOrder", 64);
                if (quote is not null && !MarketplaceChat.ValidOrderNumber(quote)) throw new ArgumentException("Invalid quoted order.");
                var sent = await link.SendAsync(Peer(), text, quote is null ? null : "order", quote, token, Text(payload, "clientMessageId", 64)).ConfigureAwait(false);
                return Done(request, new
                {
                    status = sent.Status, reason = sent.Reason,
                    message = sent.Message.ValueKind == JsonValueKind.Object ? MarketplaceChat.Message(sent.Message, self) : null,
                });
        }
    }

    /// <summary>
    /// The chat link of <paramref name="owner"/> at the request's generation, opened on first use;
    /// another trader's or generation's link is closed first. Its tickets are asked for with the
    /// request's account and generation, and a link whose account is no longer signed in there
    /// closes itself.
    /// </summary>
    private FenlariaChatConnection Link(BridgeEnvelope request, FenlariaAccountBridgeHost account, string owner, long self)
    {
        FenlariaChatConnection? retired = null;
        FenlariaChatConnection link;
        var context = request.AccountContext;
        var at = request.SessionGeneration;
        lock (_chatGate)
        {
            if (_chat is { } current && current.Owner == owner && current.Generation == at) return current.Link;
            retired = _chat?.Link;
            // The chat socket is served beside the app API, on ws or wss as the API base is http or https.
            var endpoint = new UriBuilder(new Uri(trader.Api, "app-api/chat/ws")) { Scheme = trader.Api.Scheme == Uri.UriSchemeHttps ? "wss" : "ws" }.Uri;
            link = new FenlariaChatConnection(endpoint, async token =>
                {
                    try
                    {
                        return MarketplaceTradePolicy.Text(await account.MarketplaceCallAsync(context, at, HttpMethod.Post, "chat/ticket", null, token)
                            .ConfigureAwait(false), "ticket") ?? throw new AccountBridgeHostException("marketplace.unavailable");
                    }
                    catch (AccountBridgeHostException ended) when (ended.Code is "marketplace.context_changed" or "marketplace.sign_in_required")
                    {
                        Retire(owner, at);
                        throw;
                    }
                },
                static () => new ClientWebSocketChatTransport(), push => Pushed(push, self));
            _chat = (owner, at, link);
        }
        if (retired is not null) _ = retired.DisposeAsync().AsTask();
        return link;
    }

    /// <summary>
    /// Closes the link of <paramref name="owner"/> at <paramref name="at"/> while it is the current
    /// one; its loop ends on its own.
    /// </summary>
    private void Retire(string owner, long at)
    {
        FenlariaChatConnection link;
        lock (_chatGate)
        {
            if (_chat is not { } current || current.Owner != owner || current.Generation != at) return;
            link = current.Link;
            _chat = null;
        }
        _ = link.DisposeAsync().AsTask();
    }

    private void Pushed(FenlariaChatPush push, long self) =>
        _events?.Invoke(BridgeEnvelope.Event("marketplace.chat", generation(), 0, push.Kind == "unread"
            ? new { schemaVersion = 1, kind = push.Kind, unread = push.Content.GetInt64() }
            : new { schemaVersion = 1, kind = push.Kind, message = MarketplaceChat.Message(push.Content, self) }));

    public async ValueTask DisposeAsync()
    {
        FenlariaChatConnection? link;
        lock (_chatGate) { link = _chat?.Link; _chat = null; }
        if (link is not null) await link.DisposeAsync().ConfigureAwait(false);
    }
}
