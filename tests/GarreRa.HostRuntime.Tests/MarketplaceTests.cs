using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Notifications;
using static GarreRa.HostRuntime.Tests.AccountTests;

namespace GarreRa.HostRuntime.Tests;

public sealed class MarketplaceTests
{
    private static JsonNode Payload(JsonNode reply) => reply["payload"]!;

    /// <summary>
    /// The responses to the requests sent with <paramref name="correlations"/>, in any order.
    /// </summary>
    private static async Task<List<JsonNode>> RepliesAsync(HostConnection host, params string[] correlations)
    {
        // Reads lines until one reply has arrived for each correlation id; events and other
        // replies read meanwhile are dropped, not kept in Events.
        List<JsonNode> replies = [];
        while (replies.Count < correlations.Length)
        {
            var reply = await host.ReadAsync();
            if (correlations.Contains(Text(reply["correlationId"]))) replies.Add(reply);
        }
        return replies;
    }

    [Fact]
    public async Task TheCatalogueIsReadOverHttpsWithinItsCacheAndBudget()
    {
        await using var stub = await WebApiStub.StartAsync(https: true);
        using var editor = stub.Browser();
        var cheap = Guid.NewGuid();
        var rich = Guid.NewGuid();
        await stub.PostAsync(editor, "catalog/missions", new { missionGuid = cheap, title = "Box delivery", missionType = "Delivery",
            rewardUec = 1200, systems = new[] { "Stanton" } });
        await stub.PostAsync(editor, "catalog/missions", new { missionGuid = rich, title = "<b>Bounty</b> &amp; escort", missionType = "Bounty",
            rewardUec = 48000, systems = new[] { "Pyro" }, description = "Hunt<br>them", rewardBlueprints = new[] { new { id = 7, name = "Arclight" } } });
        await stub.PostAsync(editor, "catalog/blueprints", new { id = 7, blueprintName = "Arclight", categoryName = "Weapons", grade = "A" });
        await using var host = await HostConnection.StartAsync(null, settings => stub.Settings(settings) with { ApiBase = stub.SecureAddress! });

        var page = await host.RequestAsync("missions.page", new { schemaVersion = 1 });
        // The extra field is not part of a detail request, so it is refused as invalid.
        var unknownField = await host.RequestAsync("missions.detail", new { schemaVersion = 1, guid = rich, extra = 1 });
        // Two reads at once: the budget admits at most one request a second.
        var burst = await RepliesAsync(host, await host.SendAsync("blueprints.page", new { schemaVersion = 1 }),
            await host.SendAsync("blueprints.filters", new { schemaVersion = 1 }));
        // A mission posted after the first read does not show up: the second page read is served
        // from cache and equals the first.
        await stub.PostAsync(editor, "catalog/missions", new { missionGuid = Guid.NewGuid(), title = "Later", rewardUec = 1 });
        var cached = await host.RequestAsync("missions.page", new { schemaVersion = 1, pageNo = 1 });
        // Waits just over a second so the budget admits the detail read.
        await Task.Delay(1100);
        var detail = await host.RequestAsync("missions.detail", new { schemaVersion = 1, guid = rich });

        Assert.Equal("ok", Status(page));
        var rows = Payload(page)["data"]!["list"]!.AsArray();
        // The mission with the larger reward is listed first, and its title loses the tags and has
        // its entity decoded.
        Assert.Equal([rich.ToString(), cheap.ToString()], rows.Select(r => Text(r!["missionGuid"])));
        Assert.Equal("Bounty & escort", Text(rows[0]!["title"]));
        Assert.Equal("catalog.invalid_request", Code(unknownField));
        Assert.Contains("catalog.rate_limited", burst.Where(r => Status(r) == "error").Select(Code));
        Assert.True(JsonNode.DeepEquals(Payload(page), Payload(cached)));
        Assert.Equal("ok", Status(detail));
        // The br tag is dropped without adding a space.
        Assert.Equal("Huntthem", Text(Payload(detail)["data"]!["description"]));
        Assert.Equal("Arclight", Text(Payload(detail)["data"]!["rewardBlueprints"]![0]!["name"]));
    }

    [Fact]
    public async Task TheMarketIsReadAnonymouslyAndItsOffersProjected()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var editor = stub.Browser();
        await stub.PostAsync(editor, "market/categories", new { id = 3, parentId = 0, name = "矿物", nameEn = "Minerals" });
        await stub.PostAsync(editor, "market/items", new { id = 11, categoryId = 3, uuid = Guid.NewGuid(), itemName = "石英", itemNameEn = "Quartz", thumbnailUrl = "https://img.example/q.png" });
        await stub.PostAsync(editor, "market/items", new { id = 12, categoryId = 3, uuid = Guid.NewGuid(), itemName = "金", itemNameEn = "Gold", thumbnailUrl = "https://img.example/g.png" });
        // Two creatorType 1 orders for quartz at 900 and 750, only the first with a creatorStatus,
        // and a creatorType 0 order for gold.
        await stub.PostAsync(editor, "market/orders", new { creatorType = 1, unitPrice = 900, remainingQuantity = 5, nickname = "Nova", creatorStatus = 2,
            itemDetails = new[] { new { itemId = 11, quantity = 5, unitPrice = 900 } } });
        await stub.PostAsync(editor, "market/orders", new { creatorType = 1, unitPrice = 750, remainingQuantity = 2, nickname = "Orion",
            itemDetails = new[] { new { itemId = 11, quantity = 2, unitPrice = 750 } } });
        await stub.PostAsync(editor, "market/orders", new { creatorType = 0, unitPrice = 40, remainingQuantity = 9, nickname = "Vega",
            itemDetails = new[] { new { itemId = 12, quantity = 9, unitPrice = 40 } } });
        await using var host = await HostConnection.StartAsync(null, stub.Settings);

        var items = await host.RequestAsync("marketplace.marketItems", new { schemaVersion = 1, options = new { minOrderCount = "1" } });
        var offers = await host.RequestAsync("marketplace.offers", new { schemaVersion = 1, id = 11, side = 1 });
        var barterOffers = await host.RequestAsync("marketplace.offers", new { schemaVersion = 1, id = 11, side = 1, options = new { displayType = "3" } });
        var unknown = await host.RequestAsync("marketplace.item", new { schemaVersion = 1, id = 99 });

        Assert.Equal("ok", Status(items));
        var data = Payload(items)["data"]!;
        Assert.Equal(2, data["total"]!.GetValue<long>());
        Assert.Equal(2, data["allListingsTotal"]!.GetValue<long>());
        Assert.Equal(["Quartz", "Gold"], data["items"]!.AsArray().Select(i => Text(i!["itemNameEn"])));
        Assert.Equal("ok", Status(offers));
        var quotes = Payload(offers)["data"]!["items"]!.AsArray();
        // Offers come cheapest first; a seller name keeps its first and last letters around five
        // stars whatever its length, so Orion gives O*****n and Nova gives N*****a.
        Assert.Equal(["750", "900"], quotes.Select(q => Text(q!["unitPrice"])));
        Assert.Equal(["O*****n", "N*****a"], quotes.Select(q => Text(q!["seller"])));
        // The order with creatorStatus 2 shows presence game, the one without a status unknown.
        Assert.Equal(["unknown", "game"], quotes.Select(q => Text(q!["presence"])));
        // displayType 3 is refused as an invalid request, and an unknown item id as unavailable.
        Assert.Equal("marketplace.invalid_request", Code(barterOffers));
        Assert.Equal("marketplace.unavailable", Code(unknown));
    }

    [Fact]
    public async Task AQualityBandWithoutOffersIsAnEmptyBand()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var editor = stub.Browser();
        await stub.PostAsync(editor, "market/items", new { id = 11, categoryId = 3, itemName = "石英", itemNameEn = "Quartz", qualityInfo = new { min = 0, max = 1000 } });
        await stub.PostAsync(editor, "market/orders", new { creatorType = 1, unitPrice = 300, remainingQuantity = 4, nickname = "Nova",
            itemDetails = new[] { new { itemId = 11, quantity = 4, unitPrice = 300, qualityData = "{\"quality\":500}" } } });
        await using var host = await HostConnection.StartAsync(null, stub.Settings);

        var tiers = await host.RequestAsync("marketplace.qualityTiers", new { schemaVersion = 1, keyword = "11" });

        Assert.Equal("ok", Status(tiers));
        var bands = Payload(tiers)["data"]!["tiers"]!.AsArray().ToDictionary(t => Text(t!["key"])!);
        // Quality 500 out of 0 to 1000 falls in the normal band; legendary has no best offer and a
        // count of 0 but is still listed.
        Assert.Null(bands["legendary"]!["best"]);
        Assert.Equal(0, bands["legendary"]!["count"]!.GetValue<long>());
        Assert.Equal(500, bands["normal"]!["best"]!["quality"]!.GetValue<long>());
    }

    /// <summary>
    /// A trader signed in on its own host (its own browser, so its own member), whose requests
    /// carry its account context and generation.
    /// </summary>
    private sealed class Trader(HostConnection host, JsonNode context, long generation) : IAsyncDisposable
    {
        internal HostConnection Host => host;
        internal JsonNode Context => context;

        /// <summary>
        /// Starts a host on root (a new one when null) with the given notification sink, logs in,
        /// and keeps the login's account context and the generation from the account.changed event.
        /// </summary>
        internal static async Task<Trader> SignInAsync(WebApiStub stub, HttpClient browser, string? root = null, IDesktopNotificationSink? desktop = null)
        {
            var host = await HostConnection.StartAsync(root, stub.Settings(browser), new Host.DesktopParts { Notifications = desktop });
            var login = await host.RequestAsync("account.login");
            return new(host, login["accountContext"]!, await EventAsync(host, "account.changed"));
        }

        internal Task<JsonNode> Request(string name, object payload) => host.RequestAsync(name, payload, generation, context);

        /// <summary>A device request (no account context) at the trader's generation.</summary>
        internal Task<JsonNode> DeviceRequest(string name, object payload) => host.RequestAsync(name, payload, generation);

        public ValueTask DisposeAsync() => host.DisposeAsync();
    }

    [Fact]
    public async Task TradersListTradeAndAreToldOfEachNewStage()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var editor = stub.Browser();
        await stub.PostAsync(editor, "market/items", new { id = 11, categoryId = 3, itemName = "石英", itemNameEn = "Quartz" });
        await stub.PostAsync(editor, "market/locations", new { id = 1, name = "Area18" });
        using var sellerBrowser = stub.Browser();
        using var buyerBrowser = stub.Browser();
        await using var seller = await Trader.SignInAsync(stub, sellerBrowser);
        await using var buyer = await Trader.SignInAsync(stub, buyerBrowser);
        // A hidden sell listing of 3 quartz at Area18 for seven days; later calls vary only its
        // expiry.
        var listing = new { schemaVersion = 1, side = "sell", itemId = 11, quantity = 3, price = 500, location = 1, visible = false, expiryDays = 7 };

        // Before any trade profile exists, listing is refused for want of trade times.
        var noTradeTime = await seller.Request("marketplace.listing.create", listing);
        // A 22:30 to 23:00 window is refused as a time range, while 20:00 to 23:00 on weekdays
        // only is accepted.
        var shortWindow = await seller.Request("tradeProfile.update", new { schemaVersion = 1, changes = new { tradeTime = new[] { 1, 1, 1, 1, 1, 0, 0 },
            tradeStartTime = "22:30", tradeEndTime = "23:00", timezoneId = 1, userMobile = "qq 123456" } });
        var profile = await seller.Request("tradeProfile.update", new { schemaVersion = 1, changes = new { tradeTime = new[] { 1, 1, 1, 1, 1, 0, 0 },
            tradeStartTime = "20:00", tradeEndTime = "23:00", timezoneId = 1, userMobile = "qq 123456" } });
        // A five-day expiry is refused; the seven-day listing succeeds and yields the order number
        // the trades use.
        var fiveDays = await seller.Request("marketplace.listing.create", listing with { expiryDays = 5 });
        var created = await seller.Request("marketplace.listing.create", listing);
        var number = Text(Payload(created)["data"]!["orderNumber"])!;
        // A trader cannot start a trade on their own listing.
        var ownTrade = await seller.Request("marketplace.trade.start", new { schemaVersion = 1, orderNumber = number, quantity = 1 });
        // The contract's HTML description is stored as plain text and marked as the seller's own.
        var contract = await seller.Request("marketplace.contract.create", new { schemaVersion = 1, type = "BOUNTY", title = "Clear the belt", description = "<p>Two ships</p>",
            rewardUec = 20000, slots = 2 });
        await seller.Request("marketplace.trades", new { schemaVersion = 1 });

        // The buyer takes 2 of the 3, so the seller's listing later shows 1 remaining.
        var started = await buyer.Request("marketplace.trade.start", new { schemaVersion = 1, orderNumber = number, quantity = 2 });
        var trade = Text(Payload(started)["data"]!["transactionNumber"])!;
        // Listing trades after the start gives the seller a ship action, and a social.notification
        // event at stage awaitingDelivery naming the item by its Chinese name.
        var sellerTrades = await seller.Request("marketplace.trades", new { schemaVersion = 1 });
        await EventAsync(seller.Host, "social.notification");
        // Only the seller may ship: the buyer's attempt is rejected, and after the seller ships
        // the seller has no action left.
        var buyerShips = await buyer.Request("marketplace.trade.ship", new { schemaVersion = 1, transactionNumber = trade });
        var shipped = await seller.Request("marketplace.trade.ship", new { schemaVersion = 1, transactionNumber = trade });
        await buyer.Request("marketplace.trades", new { schemaVersion = 1 });
        await EventAsync(buyer.Host, "social.notification");
        // Receiving leaves the buyer a review action; the 5-star review then shows first among the
        // seller's reviews.
        var received = await buyer.Request("marketplace.trade.receive", new { schemaVersion = 1, transactionNumber = trade });
        await buyer.Request("marketplace.trade.review", new { schemaVersion = 1, transactionNumber = trade, rating = 5, content = "Fast and fair" });
        var reviews = await seller.Request("marketplace.reviews", new { schemaVersion = 1 });
        var listings = await seller.Request("marketplace.listings", new { schemaVersion = 1 });

        Assert.Equal("marketplace.trade_time_required", Code(noTradeTime));
        Assert.Equal("trade_profile.time_range", Code(shortWindow));
        Assert.Equal([1, 1, 1, 1, 1, 0, 0], Payload(profile)["data"]!["tradeTime"]!.AsArray().Select(d => d!.GetValue<int>()));
        Assert.Equal("marketplace.listing_invalid", Code(fiveDays));
        Assert.Equal("sell", Text(Payload(created)["data"]!["side"]));
        Assert.Equal("marketplace.own_listing", Code(ownTrade));
        Assert.Equal("Two ships", Text(Payload(contract)["data"]!["description"]));
        Assert.True(Payload(contract)["data"]!["mine"]!.GetValue<bool>());
        Assert.Equal("buyer", Text(Payload(started)["data"]!["actorRole"]));
        Assert.Equal("ship", Text(Payload(sellerTrades)["data"]!["items"]![0]!["action"]));
        var sellerNotice = seller.Host.Events.Last(e => Text(e["name"]) == "social.notification")["payload"]!;
        Assert.Equal("awaitingDelivery", Text(sellerNotice["stage"]));
        Assert.Equal("石英", Text(sellerNotice["trade"]!["item"]));
        Assert.Equal("marketplace.trade_rejected", Code(buyerShips));
        Assert.Null(Text(Payload(shipped)["data"]!["action"]));
        Assert.Equal("shipped", Text(buyer.Host.Events.Last(e => Text(e["name"]) == "social.notification")["payload"]!["stage"]));
        Assert.Equal("review", Text(Payload(received)["data"]!["action"]));
        Assert.Equal(5, Payload(reviews)["data"]!["rows"]![0]!["rating"]!.GetValue<int>());
        Assert.Equal(1, Payload(listings)["data"]!["items"]![0]!["remaining"]!.GetValue<int>());
    }

    private sealed class Cards : IDesktopNotificationSink
    {
        internal readonly List<DesktopNotification> Shown = [];
        public ValueTask<bool> TryPresentAsync(DesktopNotification notification, CancellationToken cancellationToken = default)
        {
            // Records each card under a lock on Shown and reports every card as presented.
            lock (Shown) Shown.Add(notification);
            return ValueTask.FromResult(true);
        }
    }

    [Fact]
    public async Task ATradeAtANewStageIsADesktopCardWhileTradeCardsAreOn()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var editor = stub.Browser();
        await stub.PostAsync(editor, "market/items", new { id = 11, categoryId = 3, itemName = "石英", itemNameEn = "Quartz" });
        await stub.PostAsync(editor, "market/locations", new { id = 1, name = "Area18" });
        using var sellerBrowser = stub.Browser();
        using var buyerBrowser = stub.Browser();
        var cards = new Cards();
        await using var seller = await Trader.SignInAsync(stub, sellerBrowser, desktop: cards);
        await using var buyer = await Trader.SignInAsync(stub, buyerBrowser);
        // An all-week, all-day trade profile, so the listing that follows is allowed.
        await seller.Request("tradeProfile.update", new { schemaVersion = 1, changes = new { tradeTime = new[] { 1, 1, 1, 1, 1, 1, 1 },
            tradeStartTime = "00:00", tradeEndTime = "23:59", timezoneId = 1, userMobile = "qq 123456" } });
        var created = await seller.Request("marketplace.listing.create", new { schemaVersion = 1, side = "sell", itemId = 11, quantity = 3, price = 500,
            location = 1, visible = false, expiryDays = 7 });
        await seller.Request("marketplace.trades", new { schemaVersion = 1 });
        // Device settings turn trade cards off at revision 0; a request without account context
        // carries them.
        await seller.DeviceRequest("notificationSettings.update", new { schemaVersion = 1, revision = 0, tradeWindowsEnabled = false });

        var started = await buyer.Request("marketplace.trade.start", new { schemaVersion = 1, orderNumber = Text(Payload(created)["data"]!["orderNumber"]), quantity = 1 });
        var trade = Text(Payload(started)["data"]!["transactionNumber"]);
        await seller.Request("marketplace.trades", new { schemaVersion = 1 });
        // No card may have been shown while trade cards were off, even though the trade started.
        var whileOff = cards.Shown.Count;
        // Revision 1 turns cards on with a position and a preview, which the card must carry.
        await seller.DeviceRequest("notificationSettings.update", new { schemaVersion = 1, revision = 1, tradeWindowsEnabled = true,
            position = "topLeft", preview = "hiddenDetails" });
        await seller.Request("marketplace.trade.ship", new { schemaVersion = 1, transactionNumber = trade });
        await buyer.Request("marketplace.trade.receive", new { schemaVersion = 1, transactionNumber = trade });
        await seller.Request("marketplace.trades", new { schemaVersion = 1 });

        Assert.Equal(0, whileOff);
        // Of the ship, receive and trade listing that follow, exactly one card is expected, of
        // kind completed.
        var card = Assert.Single(cards.Shown);
        Assert.Equal("completed", card.Trade!.Kind);
        Assert.Equal(("topLeft", "hiddenDetails"), (card.Position, card.Preview));
    }

    [Fact]
    public async Task ATradersLocalPreferencesSurviveARestartApartFromTheDevices()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var browser = stub.Browser();
        var root = HostConnection.NewDataRoot();
        // Preferences saved at revision 0: favorites, recent items and searches, a price format
        // and a view.
        var saved = new { revision = 0, favorites = new[] { 11L, 12L }, recentItems = new[] { 12L }, recentSearches = new[] { "quartz" }, priceFormat = "comma",
            view = new { keyword = "quartz", layout = "rows", side = 0 } };
        JsonNode context, first, stale, duplicate;
        await using (var trader = await Trader.SignInAsync(stub, browser, root))
        {
            context = trader.Context;
            first = await trader.Request("marketplace.preferences.save", new { schemaVersion = 1, preferences = saved });
            // Repeating revision 0 after it became 1 is refused, as is a favorites list with a
            // duplicate id.
            stale = await trader.Request("marketplace.preferences.save", new { schemaVersion = 1, preferences = saved });
            duplicate = await trader.Request("marketplace.preferences.save", new { schemaVersion = 1, preferences = saved with { revision = 1, favorites = new[] { 11L, 11L } } });
        }
        // A second host on the same data root, restored to the same account; its reads use the new
        // generation.
        await using var restarted = await HostConnection.StartAsync(root, stub.Settings(browser));
        await restarted.RequestAsync("account.getCurrent", new { schemaVersion = 1, restoreDisplayProgress = true });
        var again = await EventAsync(restarted, "account.changed");
        // With the old account context the saved preferences come back; without it the device's
        // own preferences are still at revision 0.
        var read = await restarted.RequestAsync("marketplace.preferences.read", null, again, context);
        var device = await restarted.RequestAsync("marketplace.preferences.read", null, again);

        Assert.Equal(1, Payload(first)["data"]!["revision"]!.GetValue<long>());
        Assert.Equal("marketplace.invalid_request", Code(stale));
        Assert.Equal("marketplace.invalid_request", Code(duplicate));
        Assert.Equal([11L, 12L], Payload(read)["data"]!["favorites"]!.AsArray().Select(f => f!.GetValue<long>()));
        Assert.Equal("comma", Text(Payload(read)["data"]!["priceFormat"]));
        Assert.Equal("rows", Text(Payload(read)["data"]!["view"]!["layout"]));
        Assert.Equal(0, Payload(device)["data"]!["revision"]!.GetValue<long>());
    }

    [Fact]
    public async Task AMessageBetweenTwoTradersArrivesOverTheChatLink()
    {
        await using var stub = await WebApiStub.StartAsync();
        using var editor = stub.Browser();
        await stub.PostAsync(editor, "market/items", new { id = 11, itemName = "石英", itemNameEn = "Quartz" });
        using var sellerBrowser = stub.Browser();
        using var buyerBrowser = stub.Browser();
        await using var seller = await Trader.SignInAsync(stub, sellerBrowser);
        await using var buyer = await Trader.SignInAsync(stub, buyerBrowser);
        await seller.Request("tradeProfile.update", new { schemaVersion = 1, changes = new { tradeTime = new[] { 1, 1, 1, 1, 1, 1, 1 },
            tradeStartTime = "08:00", tradeEndTime = "23:00", timezoneId = 1, userMobile = "qq 123456" } });
        var listing = await seller.Request("marketplace.listing.create", new { schemaVersion = 1, side = "sell", itemId = 11, quantity = 3, price = 500, location = 1,
            visible = false, expiryDays = 7 });
        // The buyer starts a trade, then takes the seller's chat reference from the offers and
        // focuses a chat on it.
        var started = await buyer.Request("marketplace.trade.start", new { schemaVersion = 1, orderNumber = Text(Payload(listing)["data"]!["orderNumber"]), quantity = 1 });
        var offers = await buyer.Request("marketplace.offers", new { schemaVersion = 1, id = 11, side = 1 });
        var focused = await buyer.Request("marketplace.chat.focus", new { schemaVersion = 1, peer = Text(Payload(offers)["data"]!["items"]![0]!["traderRef"]) });
        var trades = await seller.Request("marketplace.trades", new { schemaVersion = 1 });
        // The seller's reference to the buyer comes from the trade's counterpartyChat field.
        var buyerRef = Text(Payload(trades)["data"]!["items"]![0]!["counterpartyChat"])!;

        // Refused: a 151-character text and a reference that belongs to no known peer.
        var tooLong = await seller.Request("marketplace.chat.send", new { schemaVersion = 1, peer = buyerRef, text = new string('x', 151) });
        var unknownPeer = await seller.Request("marketplace.chat.send", new { schemaVersion = 1, peer = "0123456789abcdef0123456789abcdef", text = "Hello?" });
        // The sent copy is outgoing; the buyer's host gets a marketplace.chat event with the same
        // text marked incoming.
        var sent = await seller.Request("marketplace.chat.send", new { schemaVersion = 1, peer = buyerRef, text = "Quartz is ready at Area18" });
        await EventAsync(buyer.Host, "marketplace.chat");
        var conversations = await buyer.Request("marketplace.chat.conversations", new { schemaVersion = 1 });

        Assert.Equal("ok", Status(focused));
        Assert.Equal("marketplace.invalid_request", Code(tooLong));
        Assert.Equal("marketplace.invalid_request", Code(unknownPeer));
        Assert.Equal("sent", Text(Payload(sent)["data"]!["status"]));
        Assert.False(Payload(sent)["data"]!["message"]!["incoming"]!.GetValue<bool>());
        var pushed = buyer.Host.Events.First(e => Text(e["name"]) == "marketplace.chat")["payload"]!;
        Assert.Equal("message", Text(pushed["kind"]));
        Assert.Equal("Quartz is ready at Area18", Text(pushed["message"]!["text"]));
        Assert.True(pushed["message"]!["incoming"]!.GetValue<bool>());
        var talk = Payload(conversations)["data"]!["items"]![0]!;
        Assert.Equal("Quartz is ready at Area18", Text(talk["lastMessage"]));
        // The buyer's conversation holds the message as last and unread, under the reference the
        // trade start returned.
        Assert.Equal(1, talk["unread"]!.GetValue<int>());
        Assert.Equal(Text(Payload(started)["data"]!["counterpartyChat"]), Text(talk["ref"]));
    }
}

/// <summary>
/// The certificate the HTTPS stand-in serves: made here for 127.0.0.1 and localhost, kept in the
/// temporary folder and trusted by this user's .NET root store, so the host (and any .NET client of
/// this user) accepts the stand-in's HTTPS origin. A run reuses it while it is valid and trusted.
/// </summary>
internal static class StandInCertificate
{
    /// <summary>
    /// Lazy makes Make run at most once per process, on first use of Path.
    /// </summary>
    private static readonly Lazy<string> Made = new(Make);

    internal static string Path => Made.Value;

    private static string Make()
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "garrera-stand-in-tls.pfx");
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // An existing file is reused if it stays valid for more than a day and is already in the
        // current user's root store; otherwise a new one replaces it.
        if (File.Exists(path))
        {
            using var existing = X509CertificateLoader.LoadPkcs12FromFile(path, null);
            if (existing.NotAfter > DateTime.Now.AddDays(1) && store.Certificates.Contains(existing)) return path;
        }
        // A 2048-bit RSA self-signed certificate for the loopback address and localhost, with one
        // enhanced key usage, valid from a day ago for a year.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=GarreRa web API stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // Writing under a name with the process id and then moving it over the path replaces the
        // shared file in one move instead of writing it in place.
        var written = path + "." + Environment.ProcessId;
        File.WriteAllBytes(written, certificate.Export(X509ContentType.Pfx));
        File.Move(written, path, true);
        // Loaded from its raw data, the copy added to the root store holds only the public
        // certificate, not the private key.
        using var trusted = X509CertificateLoader.LoadCertificate(certificate.RawData);
        store.Add(trusted);
        return path;
    }
}
