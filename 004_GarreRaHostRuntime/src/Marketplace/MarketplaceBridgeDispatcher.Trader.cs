using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Notifications;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Marketplace;

/// <summary>
/// The signed-in trader's requests, each for the request's account at its generation:
/// <list type="bullet">
/// <item><c>tradeProfile.read</c>, <c>tradeProfile.update</c> (changes: the profile fields);</item>
/// <item><c>marketplace.listings</c>, <c>marketplace.listing.create</c> (the fields of
/// <see cref="MarketplaceListingRequest.Create"/>), <c>.update</c> (id: the order number, and the
/// fields of <see cref="MarketplaceListingRequest.Update"/>), <c>.hide</c> (id);</item>
/// <item><c>marketplace.contracts</c>, <c>marketplace.contract.create</c> and <c>.update</c> (type,
/// title, description, rewardUec, slots, minReputation; update also id), <c>.hide</c> (id);</item>
/// <item><c>marketplace.trades</c>, <c>marketplace.trade.start</c> (orderNumber, quantity) and the
/// trade actions <c>marketplace.trade.approve</c>, <c>.ship</c>, <c>.receive</c>, <c>.review</c>
/// (rating, content), <c>.cancel</c>, <c>.report</c> (content), each taking transactionNumber and
/// allowed only as <see cref="MarketplaceTradePolicy"/> allows it;</item>
/// <item><c>marketplace.reviews</c>, <c>marketplace.reports</c>, <c>marketplace.blocks</c>,
/// <c>marketplace.block</c> (peer: a chat reference), <c>marketplace.unblock</c> (reference: a block
/// reference), <c>marketplace.notices</c>;</item>
/// <item><c>marketplace.preferences.read</c>, <c>marketplace.preferences.save</c> (preferences): the
/// local preferences of the signed-in account, or of this device without an account context.</item>
/// </list>
/// Lists take page; trader chat is in MarketplaceBridgeDispatcher.Chat.cs. A trade read that finds a trade at a new stage sends <c>social.notification</c>
/// with its <see cref="TradeNotificationContent"/> while in-app notifications are on, and hands it to the desktop's notification
/// cards, when there are any, while trade cards are on.
/// </summary>
internal sealed partial class MarketplaceBridgeDispatcher : IMarketplaceTraderProfileTargets
{
    private readonly MarketplaceContractReferences _references = new();
    private readonly object _stagesGate = new();
    private readonly Dictionary<string, Dictionary<string, string>> _stages = new(StringComparer.Ordinal);

    /// <summary>
    /// What the trader's requests go through: the game web API base (for the chat link), the
    /// account host, the local preferences, the notification settings, the in-app notice event of a
    /// generation, the notice language and the desktop's notification cards (none off Windows).
    /// </summary>
    internal sealed record TraderServices(Uri Api, Func<FenlariaAccountBridgeHost?> Account, MarketplacePreferencesStore Preferences,
        Func<LocalNotificationSettings> Notifications, Func<long, object, BridgeEnvelope> Notice, Func<string> Language,
        IDesktopNotificationSink? Desktop);

    private async Task<BridgeDispatchBatch> TraderAsync(BridgeEnvelope request, CancellationToken token)
    {
        var payload = request.Payload;
        var name = request.Name;
        if (name.StartsWith("marketplace.preferences.", StringComparison.Ordinal)) return Done(request, Preferences(request));
        var account = trader.Account() ?? throw new AccountBridgeHostException("marketplace.sign_in_required");
        var self = account.MarketplaceTrader(request.AccountContext, request.SessionGeneration);
        var owner = BridgeAccountContextCodec.Format(request.AccountContext!);
        _references.Touch(owner);
        string? Chat(long user) => user > 0 ? _references.Reference(owner, 0, user) : null;
        Task<JsonElement> Call(HttpMethod method, string route, object? body = null, Func<long, string?, string>? refusal = null) =>
            account.MarketplaceCallAsync(request.AccountContext, request.SessionGeneration, method, route, body, token, refusal);
        if (name.StartsWith("marketplace.chat.", StringComparison.Ordinal)) return await ChatAsync(request, account, owner, self, Chat, token).ConfigureAwait(false);
        var page = (int)Integer(payload, "page", 1, 10_000, 1);
        switch (name)
        {
            case "tradeProfile.read":
                Fields(payload, ["schemaVersion"]);
                return Done(request, TradeProfileContract.Project(await Call(HttpMethod.Get, "sc/trade-profile/get", null, TradeProfileContract.Rejection)));
            case "tradeProfile.update":
                Fields(payload, ["schemaVersion", "changes"]);
                var current = await Call(HttpMethod.Get, "sc/trade-profile/get", null, TradeProfileContract.Rejection);
                var merged = TradeProfileContract.Merge(current, payload.GetProperty("changes"));
                return Done(request, TradeProfileContract.Project(await Call(HttpMethod.Put, "sc/trade-profile/update", merged, TradeProfileContract.Rejection)));
            case "marketplace.listings":
                return Done(request, Rows(await Call(HttpMethod.Get, "sc/orders/my-page?pageNo=" + page), MarketplaceListingProjection.Order));
            case "marketplace.listing.create":
                return Done(request, MarketplaceListingProjection.Order(await Call(HttpMethod.Post, "sc/orders/create", MarketplaceListingRequest.Create(payload))));
            case "marketplace.listing.update":
                var order = await Call(HttpMethod.Get, "sc/orders/get?orderNumber=" + Uri.EscapeDataString(MarketplaceListingRequest.Text(payload, "id", 100)));
                var update = MarketplaceListingRequest.Update(payload, MarketplaceTradePolicy.Number(order, "displayType") == 3,
                    MarketplaceTradePolicy.Number(order, "creatorType") == 0);
                return Done(request, MarketplaceListingProjection.Order(await Call(HttpMethod.Put, "sc/orders/update", update)));
            case "marketplace.listing.hide":
                await Call(HttpMethod.Post, "sc/orders/hide", new { id = MarketplaceListingRequest.Text(payload, "id", 100) });
                return Done(request, new { hidden = true });
            case "marketplace.contracts":
                return Done(request, Rows(await Call(HttpMethod.Get, "sc/contracts/my-page?pageNo=" + page), row => MarketplaceContracts.Contract(row, Chat, self)));
            case "marketplace.contract.create" or "marketplace.contract.update":
                var contract = MarketplaceContracts.Contract(await Call(name.EndsWith(".create", StringComparison.Ordinal) ? HttpMethod.Post : HttpMethod.Put,
                    name.EndsWith(".create", StringComparison.Ordinal) ? "sc/contracts/create" : "sc/contracts/update", Contract(payload, name.EndsWith(".update", StringComparison.Ordinal))), Chat, self);
                return Done(request, contract);
            case "marketplace.contract.hide":
                await Call(HttpMethod.Post, "sc/contracts/hide", new { id = MarketplaceListingRequest.Integer(payload, "id", 1, long.MaxValue) });
                return Done(request, new { hidden = true });
            case "marketplace.trades":
                var trades = await Call(HttpMethod.Get, "sc/transactions/my-page?pageNo=" + page);
                var projected = RawRows(trades).Select(row => JsonSerializer.SerializeToElement(MarketplaceTradePolicy.Project(row, Chat))).ToArray();
                var found = Stages(owner, projected, notify: true);
                var settings = found.Length > 0 ? trader.Notifications() : null;
                // Each is also a desktop card, placed and previewed as the notification settings say.
                if (trader.Desktop is { } desktop && settings is { TradeWindowsEnabled: true })
                    foreach (var notice in found)
                        await desktop.TryPresentAsync(new DesktopNotification(Guid.NewGuid(), true, request.SessionGeneration, 0, settings.Preview,
                            settings.Position, notice.Content.Title, notice.Content.Body, () => request.SessionGeneration == generation(), false,
                            null, notice.Content, false, null, null, 0, false, null, null), token).ConfigureAwait(false);
                var notices = (settings is { InAppEnabled: true } ? found : [])
                    .Select(notice => trader.Notice(request.SessionGeneration, new { schemaVersion = 1, kind = "trade", notice.TransactionNumber, notice.Stage, trade = notice.Content })).ToArray();
                return new(BridgeEnvelope.Response(request, new { schemaVersion = 1, data = new { items = projected, total = Total(trades) } }), notices);
            case "marketplace.trade.start":
                var started = await Call(HttpMethod.Post, "sc/transactions/create", new { orderNumber = MarketplaceListingRequest.Text(payload, "orderNumber", 64),
                    quantity = MarketplaceListingRequest.Integer(payload, "quantity") });
                return Done(request, Observed(owner, started, Chat));
            case "marketplace.reviews":
                return Done(request, MarketplaceRecords.ReviewPage(await Call(HttpMethod.Get, "sc/comments/page?pageNo=" + page),
                    await Call(HttpMethod.Get, "sc/contracts/comments/page?pageNo=" + page)));
            case "marketplace.reports":
                return Done(request, Rows(await Call(HttpMethod.Get, "sc/reports/my-page?pageNo=" + page), MarketplaceRecords.Report));
            case "marketplace.blocks":
                return Done(request, Rows(await Call(HttpMethod.Get, "sc/blocks/page?pageNo=" + page), row => MarketplaceRecords.Block(row, user => Chat(user)!)));
            case "marketplace.block" or "marketplace.unblock":
                var user = _references.Resolve(owner, 0, MarketplaceListingRequest.Text(payload, name == "marketplace.block" ? "peer" : "reference", 64));
                await Call(HttpMethod.Post, name == "marketplace.block" ? "sc/blocks/create" : "sc/blocks/delete", new { userId = user });
                return Done(request, new { blocked = name == "marketplace.block" });
            case "marketplace.notices":
                return Done(request, Rows(await Call(HttpMethod.Get, "sc/notices/page?pageNo=" + page), row => MarketplaceNotices.Notice(row, Chat)!));
        }
        // The trade actions: the trade as its detail and list row give it, then the action when the
        // policy allows it.
        var action = name["marketplace.trade.".Length..];
        var number = MarketplaceListingRequest.Text(payload, "transactionNumber", 64);
        var detail = await Call(HttpMethod.Get, "sc/transactions/get?transactionNumber=" + Uri.EscapeDataString(number));
        var listed = RawRows(await Call(HttpMethod.Get, "sc/transactions/my-page?pageNo=1")).FirstOrDefault(row => MarketplaceTradePolicy.Text(row, "transactionNumber") == number);
        var trade = MarketplaceTradeDetails.Merge(detail, listed.ValueKind == JsonValueKind.Object ? listed : null);
        if (!MarketplaceTradePolicy.Allows(trade, action)) throw new AccountBridgeHostException("marketplace.trade_rejected");
        object body = action switch
        {
            "review" => new { transactionNumber = number, rating = MarketplaceListingRequest.Integer(payload, "rating", 1, 5), content = MarketplaceListingRequest.Text(payload, "content", 500) },
            "report" => new { transactionNumber = number, content = MarketplaceListingRequest.Text(payload, "content", 500) },
            _ => new { transactionNumber = number },
        };
        return Done(request, Observed(owner, await Call(HttpMethod.Post, "sc/transactions/" + action, body), Chat));
    }

    /// <summary>
    /// For the reads of a signed-in trader: maps an order row to the chat reference of the trader
    /// who placed it (none for the trader's own orders or once the generation moved on).
    /// </summary>
    public Task<Func<JsonElement, string?>> PrepareMarketTraderReferencesAsync(BridgeAccountContext context, long at, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var self = (trader.Account() ?? throw new AccountBridgeHostException("marketplace.sign_in_required")).MarketplaceTrader(context, at);
        var owner = BridgeAccountContextCodec.Format(context);
        _references.Touch(owner);
        return Task.FromResult<Func<JsonElement, string?>>(row => MarketplaceChat.Id(row, "creatorId") is var trader && trader > 0 && trader != self
            && at == generation() ? _references.Reference(owner, 0, trader) : null);
    }

    /// <summary>
    /// The trade the trader's own request changed, projected; its stage is noted without a notice,
    /// since the trader made it.
    /// </summary>
    private object Observed(string owner, JsonElement row, Func<long, string?> chat)
    {
        var projected = JsonSerializer.SerializeToElement(MarketplaceTradePolicy.Project(row, chat));
        _ = Stages(owner, [projected], notify: false);
        return projected;
    }

    /// <summary>
    /// Notes the stage of each trade and returns the notices of those seen before at another stage,
    /// or new since an earlier read; the first read of an owner only notes.
    /// </summary>
    private TradeNotificationEvent[] Stages(string owner, JsonElement[] trades, bool notify)
    {
        List<TradeNotificationEvent> notices = [];
        lock (_stagesGate)
        {
            var first = !_stages.TryGetValue(owner, out var seen);
            if (first) _stages[owner] = seen = new(StringComparer.Ordinal);
            foreach (var trade in trades)
            {
                var number = TradeNotificationEvent.TextField(trade, "transactionNumber");
                var stage = TradeNotificationEvent.StageOf(trade);
                if (notify && !first && seen!.GetValueOrDefault(number) != stage) notices.Add(TradeNotificationEvent.From(trade, trader.Language()));
                seen![number] = stage;
            }
        }
        return [.. notices];
    }

    /// <summary>
    /// The local preferences of the request's signed-in account, or of this device when the request
    /// names no account; a save commits only while the generation is current.
    /// </summary>
    private object Preferences(BridgeEnvelope request)
    {
        var owner = request.AccountContext;
        if (owner is not null) (trader.Account() ?? throw new AccountBridgeHostException("marketplace.sign_in_required")).MarketplaceTrader(owner, request.SessionGeneration);
        if (request.Name == "marketplace.preferences.read")
        {
            Fields(request.Payload, ["schemaVersion"]);
            return trader.Preferences.Read(owner!);
        }
        Fields(request.Payload, ["schemaVersion", "preferences"]);
        return trader.Preferences.Save(owner!, MarketplacePreferencesStore.Parse(request.Payload.GetProperty("preferences")),
            () => request.SessionGeneration == generation());
    }

    /// <summary>
    /// A contract as the platform takes it: its type, title, description, UEC reward, slots and
    /// minimum reputation, with the contract id on an update.
    /// </summary>
    private static object Contract(JsonElement input, bool update)
    {
        var type = MarketplaceListingRequest.Text(input, "type", 20);
        if (!MarketplaceContracts.Types.Contains(type)) throw MarketplaceListingRequest.Invalid();
        return new
        {
            id = update ? MarketplaceListingRequest.Integer(input, "id", 1, long.MaxValue) : (long?)null, contractType = type,
            title = MarketplaceListingRequest.Text(input, "title", 100), description = MarketplaceListingRequest.Text(input, "description", 2_000),
            rewardType = "UEC", rewardUec = MarketplaceListingRequest.Integer(input, "rewardUec", 0, 1_000_000_000_000),
            maxParticipants = MarketplaceListingRequest.Integer(input, "slots", 1, 100),
            minReputation = input.TryGetProperty("minReputation", out _) ? MarketplaceListingRequest.Integer(input, "minReputation", 0, 1_000_000) : 0,
        };
    }

    private static BridgeDispatchBatch Done(BridgeEnvelope request, object data) =>
        new(BridgeEnvelope.Response(request, new { schemaVersion = 1, data }), Array.Empty<BridgeEnvelope>());

    private static JsonElement[] RawRows(JsonElement page) =>
        page.ValueKind == JsonValueKind.Object && page.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array
            ? [.. list.EnumerateArray()] : throw new JsonException("Invalid marketplace page.");

    private static long Total(JsonElement page) => page.GetProperty("total").GetInt64();

    private static object Rows(JsonElement page, Func<JsonElement, object> project) =>
        new { items = RawRows(page).Select(project).ToArray(), total = Total(page) };
}
