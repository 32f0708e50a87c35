// Stand-in for the game platform's marketplace (app-api/sc/* and app-api/product/items/*, the
// timezone and item acquisition lists). It keeps in memory what the platform's editors post (items,
// categories, trade locations, timezones, acquisition notes: /market/{collection}, each a JSON object
// in the platform's own fields) and the orders traders place (/market/orders as from the website)
// and answers the public reads from them; order counts, best prices, trends and trending items are
// worked out from the orders held. For a signed-in trader (its bearer) it keeps the trade profile,
// the listings it places, hides and changes, its contracts, the trades it takes part in through
// their stages (approve, ship, receive, review, cancel, report), reviews (of its trades, and of its
// contracts as the website sends them: /account/contract-reviews), reports, blocks and the trade
// notices sent to it (titled by the trade's new stage), with times in the platform's zone-less UTC+8,
// and refuses as the platform does: a listing needs a trade time and a
// contact in the trade profile, a trader cannot trade with its own listing, only the owner changes a
// listing, and a trade moves only from the stage its role may move it from. Trader chat: a ticket
// (app-api/chat/ticket) opens the chat WebSocket (app-api/chat/ws?ticket=), whose frames
// ({type, content: "<json>"}) carry chat-subscribe, chat-send and chat-heartbeat in and
// chat-send-result, new-chat-message, chat-message-echo and chat-unread-count out; the messages are
// kept and read back as conversations and message pages. A trader who blocked another gets no
// messages from it.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class MarketplaceStandIn(Platform platform)
{
    private static readonly string[] Collections = ["items", "categories", "locations", "timezones", "acquisitions"];
    private readonly object _gate = new();
    private readonly Dictionary<string, List<JsonObject>> _held = Collections.ToDictionary(c => c, _ => new List<JsonObject>());
    private readonly List<JsonObject> _orders = [];
    private readonly CatalogStandIn _catalog = new();
    private long _nextOrder = 5000;

    private List<JsonObject> Items => _held["items"];

    internal void Map(WebApplication app)
    {
        _catalog.Map(app);
        MapTrader(app);
        MapChat(app);
        app.MapPost("/market/{collection}", async (string collection, HttpContext http) =>
        {
            var row = await http.Request.ReadFromJsonAsync<JsonObject>();
            if (row is null) return Results.BadRequest();
            lock (_gate)
            {
                if (collection == "orders") Place(row, null);
                else if (_held.TryGetValue(collection, out var rows)) rows.Add(row);
                else return Results.NotFound();
            }
            return Results.Json(row);
        });
        app.MapGet("/app-api/product/items/category-list", () => { lock (_gate) return Platform.Ok(_held["categories"].ToArray()); });
        app.MapGet("/app-api/member/timezone/list", () => { lock (_gate) return Platform.Ok(_held["timezones"].ToArray()); });
        app.MapGet("/app-api/member/item/acquisition/list", (long itemId) =>
        {
            lock (_gate) return Platform.Ok(_held["acquisitions"].Where(a => (long?)a["itemId"] == itemId).ToArray());
        });
        app.MapGet("/app-api/sc/address/simple-page", (HttpContext http) =>
        {
            lock (_gate) return Page(_held["locations"].Where(l => Contains(l, http.Request.Query["keyword"], "name", "nameEn")).ToList(), http.Request.Query);
        });
        app.MapGet("/app-api/product/items/get", (long id) =>
        {
            lock (_gate) return Items.FirstOrDefault(i => (long?)i["id"] == id) is { } item ? Platform.Ok(Counted(item)) : Missing();
        });
        app.MapGet("/app-api/product/items/search-list", (HttpContext http) =>
        {
            var q = http.Request.Query;
            lock (_gate)
            {
                var rows = Items.Select(Counted).Where(i => Contains(i, q["keyword"], "itemName", "itemNameEn")
                    && (string.IsNullOrEmpty(q["categoryId"]) || i["categoryId"]?.ToString() == q["categoryId"])
                    && (string.IsNullOrEmpty(q["itemType"]) || i["itemType"]?.ToString() == q["itemType"]));
                var listed = (JsonObject i) => (long)i["sellOrderCount"]! + (long)i["buyOrderCount"]!;
                if (long.TryParse(q["minOrderCount"], out var least)) rows = rows.Where(i => listed(i) >= least);
                if (long.TryParse(q["maxOrderCount"], out var most)) rows = rows.Where(i => listed(i) <= most);
                return Page(rows.ToList(), q);
            }
        });
        app.MapGet("/app-api/product/items/warehouse-profiles", (string ids) =>
        {
            var wanted = ids.Split(',').Select(long.Parse).ToHashSet();
            lock (_gate) return Platform.Ok(Items.Where(i => (long?)i["id"] is { } id && wanted.Contains(id))
                .Select(i => new { id = (long?)i["id"], itemNameEn = (string?)i["itemNameEn"], keyWord = (string?)i["keyWord"] }).ToArray());
        });
        app.MapGet("/app-api/product/items/hot-words", () =>
        {
            lock (_gate) return Platform.Ok(Items.OrderByDescending(i => Active(i).Count()).Take(10)
                .Select(i => new { itemId = (long?)i["id"], itemName = (string?)i["itemName"], itemNameEn = (string?)i["itemNameEn"] }).ToArray());
        });
        app.MapGet("/app-api/product/items/weapon-attachments", (string subType, int minSize, int maxSize) =>
        {
            lock (_gate) return Platform.Ok(Items.Where(i => (string?)i["subType"] == subType && (int?)i["size"] is { } size
                && size >= minSize && size <= maxSize).ToArray());
        });
        app.MapGet("/app-api/sc/orders/page", (HttpContext http) =>
        {
            var q = http.Request.Query;
            lock (_gate)
            {
                var rows = _orders.Where(o => (int?)o["status"] == 1 && Equal(o, "creatorType", q["creatorType"]) && Equal(o, "displayType", q["displayType"])
                    && (string.IsNullOrEmpty(q["productId"]) || ItemId(o)?.ToString() == q["productId"])
                    && (string.IsNullOrEmpty(q["categoryId"]) || Item(ItemId(o))?["categoryId"]?.ToString() == q["categoryId"])
                    && Contains(o, q["keyword"], "itemName") && Within(Quality(o), q["minQuality"], q["maxQuality"]));
                rows = q["sortType"] == "price" ? rows.OrderBy(o => (decimal?)o["unitPrice"] ?? 0) : rows.OrderBy(o => (long?)o["id"] ?? 0);
                if (q["sortOrder"] == "desc") rows = rows.Reverse();
                return Page(rows.ToList(), q);
            }
        });
        app.MapGet("/app-api/sc/orders/get", (string orderNumber) =>
        {
            lock (_gate) return _orders.FirstOrDefault(o => (string?)o["orderNumber"] == orderNumber) is { } order ? Platform.Ok(order) : Missing();
        });
        app.MapGet("/app-api/sc/orders/trending-items", (int? pageSize) =>
        {
            lock (_gate)
                return Platform.Ok(Items.Where(i => Active(i).Any()).OrderByDescending(i => Active(i).Count()).Take(pageSize ?? 15).Select(i => new
                {
                    id = (long?)i["id"], itemName = (string?)i["itemName"], itemNameEn = (string?)i["itemNameEn"], thumbnailUrl = (string?)i["thumbnailUrl"],
                    price = Best(i, 1) ?? Best(i, 0), sellPrice = Best(i, 1), buyPrice = Best(i, 0), orderCount = Active(i).Count(),
                }).ToArray());
        });
        app.MapGet("/app-api/sc/orders/price-trend-v2", (long productId) =>
        {
            lock (_gate)
            {
                var rows = _orders.Where(o => ItemId(o) == productId).ToList();
                decimal? Weighted(int side)
                {
                    var sided = rows.Where(o => (int?)o["creatorType"] == side).ToList();
                    var quantity = sided.Sum(o => (decimal?)o["remainingQuantity"] ?? 1);
                    return sided.Count == 0 ? null : sided.Sum(o => ((decimal?)o["unitPrice"] ?? 0) * ((decimal?)o["remainingQuantity"] ?? 1)) / quantity;
                }
                return Platform.Ok(new
                {
                    overallPrice = rows.Count == 0 ? (decimal?)null : rows.Average(o => (decimal?)o["unitPrice"] ?? 0),
                    sellVWAP = Weighted(1), buyVWAP = Weighted(0),
                    trendData = rows.GroupBy(o => ((string?)o["createTime"])?[..10]).Select(day => new
                    {
                        date = day.Key,
                        sellPrice = day.Where(o => (int?)o["creatorType"] == 1).Select(o => (decimal?)o["unitPrice"]).Min(),
                        buyPrice = day.Where(o => (int?)o["creatorType"] == 0).Select(o => (decimal?)o["unitPrice"]).Max(),
                        transactionVolume = day.Count(),
                    }).ToArray(),
                });
            }
        });
    }

    private readonly Dictionary<long, JsonObject> _profiles = [];
    private readonly List<JsonObject> _contracts = [];
    private readonly List<JsonObject> _trades = [];
    private readonly List<JsonObject> _reviews = [];
    private readonly List<JsonObject> _contractReviews = [];
    private readonly List<JsonObject> _reports = [];
    private readonly List<JsonObject> _blocks = [];
    private readonly List<JsonObject> _notices = [];
    private long _next = 100;

    private void MapTrader(WebApplication app)
    {
        // Every trader path: the member of the bearer, the body if any, under the lock.
        void Trader(string method, string path, Func<Member, JsonObject, IQueryCollection, IResult> handle) =>
            app.MapMethods("/app-api/" + path, [method], async (HttpContext http) =>
            {
                if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
                var body = method == "GET" ? new JsonObject() : await http.Request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
                lock (_gate) return handle(family.Member, body, http.Request.Query);
            });
        Trader("GET", "sc/trade-profile/get", (member, _, _) => Platform.Ok(Profile(member)));
        Trader("PUT", "sc/trade-profile/update", (member, body, _) =>
        {
            foreach (var field in body) Profile(member)[field.Key] = field.Value?.DeepClone();
            return Platform.Ok(Profile(member));
        });
        Trader("POST", "sc/orders/create", (member, body, _) =>
        {
            var profile = Profile(member);
            if (profile["tradeTime"] is not JsonArray days || !days.Any(d => (int?)d == 1)) return Refused("marketplace.trade_time_required");
            if (string.IsNullOrWhiteSpace((string?)profile["userMobile"])) return Refused("marketplace.contact_required");
            var items = body["items"] as JsonArray ?? [];
            if (items.Count == 0 || items.Any(i => Item((long?)i?["itemId"]) is null)) return Refused("marketplace.listing_item_invalid");
            var location = _held["locations"].FirstOrDefault(l => l["id"]?.ToString() == body["location"]?.ToString());
            return Platform.Ok(Place(new JsonObject
            {
                ["creatorType"] = (int?)body["direction"], ["displayType"] = body["wantedItems"] is JsonArray ? 3 : items.Count > 1 ? 2 : 1,
                ["unitPrice"] = items[0]!["amount"]?.DeepClone(), ["remainingQuantity"] = (long?)body["reward"], ["locationId"] = body["location"]?.DeepClone(),
                ["locationName"] = (string?)location?["name"], ["visibleToFleet"] = body["visibleToFleet"]?.DeepClone(), ["expiryDays"] = body["expiryDays"]?.DeepClone(),
                ["timezoneId"] = profile["timezoneId"]?.DeepClone(), ["tradeTime"] = profile["tradeTime"]!.ToJsonString(),
                ["tradeStartTime"] = (string?)profile["tradeStartTime"], ["tradeEndTime"] = (string?)profile["tradeEndTime"],
                ["itemDetails"] = new JsonArray([.. items.Select(i => (JsonNode)new JsonObject
                {
                    ["itemId"] = (long?)i!["itemId"], ["itemName"] = (string?)Item((long?)i["itemId"])!["itemName"], ["quantity"] = i["quantity"]?.DeepClone(),
                    ["unitPrice"] = i["amount"]?.DeepClone(), ["qualityData"] = i["quality"]?.DeepClone(),
                })]),
                ["wantedItems"] = body["wantedItems"]?.DeepClone(),
            }, member));
        });
        Trader("PUT", "sc/orders/update", (member, body, _) =>
        {
            if (Own(member, (string?)body["id"]) is not { } order) return Refused("marketplace.not_owner");
            order["unitPrice"] = body["amount"]?.DeepClone();
            order["remainingQuantity"] = body["quantity"]?.DeepClone();
            order["visibleToFleet"] = body["visibleToFleet"]?.DeepClone();
            order["expiryDays"] = body["expiryDays"]?.DeepClone();
            if (order["itemDetails"] is JsonArray and [JsonObject first, ..]) { first["unitPrice"] = body["amount"]?.DeepClone(); first["qualityData"] = body["quality"]?.DeepClone(); }
            return Platform.Ok(order);
        });
        Trader("POST", "sc/orders/hide", (member, body, _) =>
        {
            if (Own(member, (string?)body["id"]) is not { } order) return Refused("marketplace.not_owner");
            if (_trades.Any(t => (long?)t["orderId"] == (long?)order["id"] && (int?)t["transactionStatus"] == 1)) return Refused("marketplace.listing_has_ongoing");
            order["status"] = 0;
            return Platform.Ok(true);
        });
        Trader("GET", "sc/orders/my-page", (member, _, q) => Page(_orders.Where(o => (long?)o["creatorId"] == member.Id).ToList(), q));
        Trader("POST", "sc/contracts/create", (member, body, _) =>
        {
            var id = ++_next;
            body["id"] = id; body["contractNumber"] = "CT" + id; body["creatorId"] = member.Id; body["creatorNickname"] = member.Nickname;
            body["currentParticipants"] = 0; body["status"] = 1; body["createTime"] = Now();
            _contracts.Add(body);
            return Platform.Ok(body);
        });
        Trader("PUT", "sc/contracts/update", (member, body, _) =>
        {
            if (_contracts.FirstOrDefault(c => (long?)c["id"] == (long?)body["id"] && (long?)c["creatorId"] == member.Id) is not { } contract) return Refused("marketplace.not_owner");
            foreach (var field in body) contract[field.Key] = field.Value?.DeepClone();
            return Platform.Ok(contract);
        });
        Trader("POST", "sc/contracts/hide", (member, body, _) =>
        {
            if (_contracts.FirstOrDefault(c => (long?)c["id"] == (long?)body["id"] && (long?)c["creatorId"] == member.Id) is not { } contract) return Refused("marketplace.not_owner");
            contract["status"] = 0;
            return Platform.Ok(true);
        });
        Trader("GET", "sc/contracts/my-page", (member, _, q) => Page(_contracts.Where(c => (long?)c["creatorId"] == member.Id).ToList(), q));
        Trader("POST", "sc/transactions/create", (member, body, _) =>
        {
            var order = _orders.FirstOrDefault(o => (string?)o["orderNumber"] == (string?)body["orderNumber"] && (int?)o["status"] == 1);
            if (order is null) return Refused("marketplace.listing_invalid");
            if ((long?)order["creatorId"] == member.Id) return Refused("marketplace.own_listing");
            var quantity = (long?)body["quantity"] ?? 0;
            if (quantity < 1 || quantity > ((long?)order["remainingQuantity"] ?? 0)) return Refused("marketplace.trade_rejected");
            order["remainingQuantity"] = (long)order["remainingQuantity"]! - quantity;
            var id = ++_next;
            var trade = new JsonObject
            {
                ["transactionNumber"] = "T" + id, ["orderId"] = (long?)order["id"], ["creatorType"] = (int?)order["creatorType"],
                ["orderOwnerId"] = (long?)order["creatorId"], ["orderOwnerName"] = (string?)order["nickname"], ["tradingerId"] = member.Id, ["tradingerName"] = member.Nickname,
                ["itemsId"] = ItemId(order), ["itemsName"] = (string?)order["itemName"], ["displayType"] = (int?)order["displayType"], ["number"] = quantity,
                ["amount"] = ((decimal?)order["unitPrice"] ?? 0) * quantity, ["transactionStatus"] = 1, ["deliveryStatus"] = (int?)order["creatorType"] == 0 ? 0 : 1,
                ["locationName"] = (string?)order["locationName"], ["createTime"] = Now(), ["receiptDeadline"] = Now(3),
                ["itemDetails"] = order["itemDetails"]?.DeepClone(), ["reporters"] = new JsonArray(),
            };
            _trades.Add(trade);
            Notify(trade, member.Id, "新的交易请求");
            return Platform.Ok(Seen(trade, member));
        });
        Trader("GET", "sc/transactions/my-page", (member, _, q) => Page(_trades.Where(t => Role(t, member) is not null).Select(t => Seen(t, member)).ToList(), q));
        Trader("GET", "sc/transactions/get", (member, _, q) =>
            _trades.FirstOrDefault(t => (string?)t["transactionNumber"] == q["transactionNumber"] && Role(t, member) is not null) is { } trade
                ? Platform.Ok(Seen(trade, member)) : Missing());
        foreach (var action in new[] { "approve", "ship", "receive", "review", "cancel", "report" })
            Trader("POST", "sc/transactions/" + action, (member, body, _) =>
            {
                var trade = _trades.FirstOrDefault(t => (string?)t["transactionNumber"] == (string?)body["transactionNumber"]);
                var role = trade is null ? null : Role(trade, member);
                if (trade is null || role is null) return Refused("marketplace.trade_rejected");
                int status = (int)trade["transactionStatus"]!, delivery = (int)trade["deliveryStatus"]!;
                var allowed = action switch
                {
                    "approve" => status == 1 && delivery == 0 && role == "buyer",
                    "ship" => status == 1 && delivery == 1 && role == "seller",
                    "receive" => status == 1 && delivery == 2 && role == "buyer",
                    "review" => status == 2 && trade[role + "CommentId"] is null,
                    "cancel" => status == 1 && delivery <= 1,
                    _ => !((JsonArray)trade["reporters"]!).Any(r => (long?)r == member.Id),
                };
                if (!allowed) return Refused("marketplace.trade_rejected");
                switch (action)
                {
                    case "approve": trade["deliveryStatus"] = 1; break;
                    case "ship": trade["deliveryStatus"] = 2; break;
                    case "receive": trade["deliveryStatus"] = 3; trade["transactionStatus"] = 2; trade["completionTime"] = Now(); break;
                    case "cancel":
                        trade["transactionStatus"] = 3; trade["cancellationTime"] = Now();
                        if (_orders.FirstOrDefault(o => (long?)o["id"] == (long?)trade["orderId"]) is { } order)
                            order["remainingQuantity"] = (long)order["remainingQuantity"]! + (long)trade["number"]!;
                        break;
                    case "review":
                        var review = new JsonObject { ["id"] = ++_next, ["reviewerName"] = member.Nickname, ["rating"] = body["rating"]?.DeepClone(),
                            ["content"] = (string?)body["content"], ["createTime"] = Now(), ["aboutId"] = Peer(trade, member) };
                        _reviews.Add(review);
                        trade[role + "CommentId"] = (long)review["id"]!; trade[role + "Rating"] = body["rating"]?.DeepClone(); trade[role + "Content"] = (string?)body["content"];
                        break;
                    case "report":
                        ((JsonArray)trade["reporters"]!).Add(member.Id);
                        _reports.Add(new JsonObject { ["id"] = ++_next, ["reporterId"] = member.Id, ["transactionNumber"] = (string?)trade["transactionNumber"],
                            ["reportedUserNickname"] = Peer(trade, member) == (long?)trade["orderOwnerId"] ? (string?)trade["orderOwnerName"] : (string?)trade["tradingerName"],
                            ["reportTypeName"] = "trade", ["reportContent"] = (string?)body["content"], ["handleStatusName"] = "pending", ["createTime"] = Now() });
                        break;
                }
                if (action is not ("review" or "report")) Notify(trade, member.Id, Stage(trade));
                return Platform.Ok(Seen(trade, member));
            });
        Trader("GET", "sc/comments/page", (member, _, q) => Page(_reviews.Where(r => (long?)r["aboutId"] == member.Id).ToList(), q));
        Trader("GET", "sc/contracts/comments/page", (member, _, q) => Page(_contractReviews.Where(r => (long?)r["aboutId"] == member.Id).ToList(), q));
        // The website, as the member of its cookie, reviews another trader's contract.
        app.MapPost("/account/contract-reviews", async (HttpContext http) =>
        {
            var body = await http.Request.ReadFromJsonAsync<JsonObject>() ?? new JsonObject();
            if (!http.Request.Cookies.TryGetValue(Platform.MemberCookie, out var cookie) || !long.TryParse(cookie, out var id)
                || platform.Member(id) is not { } member) return Results.Unauthorized();
            lock (_gate)
            {
                if (_contracts.FirstOrDefault(c => (long?)c["id"] == (long?)body["contractId"]) is not { } contract || (long?)contract["creatorId"] == member.Id
                    || (int?)body["rating"] is not (>= 1 and <= 5)) return Refused("marketplace.invalid_request");
                var review = new JsonObject { ["id"] = ++_next, ["contractId"] = (long?)contract["id"], ["contractTitle"] = (string?)contract["title"], ["reviewerName"] = member.Nickname,
                    ["rating"] = (int?)body["rating"], ["comment"] = (string?)body["comment"], ["createTime"] = Now(), ["aboutId"] = (long?)contract["creatorId"] };
                _contractReviews.Add(review);
                return Platform.Ok(review);
            }
        }).DisableAntiforgery();
        Trader("GET", "sc/reports/my-page", (member, _, q) => Page(_reports.Where(r => (long?)r["reporterId"] == member.Id).ToList(), q));
        Trader("GET", "sc/blocks/page", (member, _, q) => Page(_blocks.Where(b => (long?)b["blockerId"] == member.Id).ToList(), q));
        Trader("POST", "sc/blocks/create", (member, body, _) =>
        {
            var user = (long?)body["userId"];
            if (platform.Member(user ?? 0) is not { } blocked) return Refused("marketplace.invalid_request");
            if (!_blocks.Any(b => (long?)b["blockerId"] == member.Id && (long?)b["blockedUserId"] == user))
                _blocks.Add(new JsonObject { ["blockerId"] = member.Id, ["blockedUserId"] = user, ["blockedUserNickname"] = blocked.Nickname, ["status"] = 1, ["createTime"] = Now() });
            return Platform.Ok(true);
        });
        Trader("POST", "sc/blocks/delete", (member, body, _) =>
        {
            _blocks.RemoveAll(b => (long?)b["blockerId"] == member.Id && (long?)b["blockedUserId"] == (long?)body["userId"]);
            return Platform.Ok(true);
        });
        Trader("GET", "sc/notices/page", (member, _, q) => Page(_notices.Where(n => (long?)n["memberId"] == member.Id).Reverse().ToList(), q));
    }

    private readonly List<JsonObject> _messages = [];
    private readonly Dictionary<string, (Member Member, DateTimeOffset Expires)> _tickets = [];
    private readonly List<(Member Member, WebSocket Socket, SemaphoreSlim Send)> _sockets = [];

    private void MapChat(WebApplication app)
    {
        app.UseWebSockets();
        app.MapPost("/app-api/chat/ticket", (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var ticket = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
            var expires = DateTimeOffset.UtcNow.AddMinutes(1);
            lock (_gate) _tickets[ticket] = (family.Member, expires);
            return Platform.Ok(new { ticket, expiresAt = expires });
        });
        app.Map("/app-api/chat/ws", async (HttpContext http) =>
        {
            Member? member = null;
            lock (_gate)
                if (_tickets.Remove(http.Request.Query["ticket"].ToString(), out var issued) && issued.Expires > DateTimeOffset.UtcNow) member = issued.Member;
            if (member is null || !http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 401; return; }
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            var entry = (member, (WebSocket)socket, new SemaphoreSlim(1));
            lock (_gate) _sockets.Add(entry);
            try
            {
                var buffer = new byte[65536];
                while (true)
                {
                    var read = await socket.ReceiveAsync(buffer, http.RequestAborted);
                    if (read.MessageType == WebSocketMessageType.Close) break;
                    var frame = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, read.Count));
                    var content = JsonNode.Parse((string?)frame?["content"] ?? "{}");
                    switch ((string?)frame?["type"])
                    {
                        case "chat-heartbeat": await Send(entry, "chat-heartbeat", content); break;
                        case "chat-send": await Deliver(entry, content!.AsObject()); break;
                    }
                }
            }
            catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
            finally { lock (_gate) _sockets.Remove(entry); }
        });
        app.MapGet("/app-api/sc/chat/conversations", (HttpContext http) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var member = family.Member;
            lock (_gate)
                return Page(_messages.Where(m => (long?)m["fromUserId"] == member.Id || (long?)m["toUserId"] == member.Id)
                    .GroupBy(m => (long?)m["fromUserId"] == member.Id ? (long)m["toUserId"]! : (long)m["fromUserId"]!)
                    .Select(talk => new JsonObject
                    {
                        ["otherUserId"] = talk.Key, ["otherUserNickname"] = platform.Member(talk.Key)?.Nickname,
                        ["otherUserSignInStatus"] = _sockets.Any(s => s.Member.Id == talk.Key) ? 1 : 0,
                        ["lastMessageContent"] = (string?)talk.Last()["content"], ["lastMessageTime"] = (string?)talk.Last()["createTime"],
                        ["unreadCount"] = talk.Count(m => (long?)m["toUserId"] == member.Id && (bool?)m["isRead"] == false),
                        ["isBlockedByOther"] = Blocked(talk.Key, member.Id), ["hasBlockedOther"] = Blocked(member.Id, talk.Key),
                    }).ToList(), http.Request.Query);
        });
        app.MapGet("/app-api/sc/chat/messages", (HttpContext http, long opponentUserId) =>
        {
            if (platform.Bearer(http) is not { } family) return Results.Unauthorized();
            var member = family.Member;
            lock (_gate)
            {
                var talk = _messages.Where(m => (long?)m["fromUserId"] == member.Id && (long?)m["toUserId"] == opponentUserId
                    || (long?)m["fromUserId"] == opponentUserId && (long?)m["toUserId"] == member.Id).ToList();
                var page = Page(talk.Select(m => m.DeepClone().AsObject()).ToList(), http.Request.Query);
                foreach (var message in talk.Where(m => (long?)m["toUserId"] == member.Id)) message["isRead"] = true;
                return page;
            }
        });
    }

    private bool Blocked(long blocker, long blocked) =>
        _blocks.Any(b => (long?)b["blockerId"] == blocker && (long?)b["blockedUserId"] == blocked);

    /// <summary>
    /// Keeps a sent message and answers its sender; the recipient's links get it, the sender's other
    /// links its echo, and the recipient its unread count. A recipient who blocked the sender
    /// refuses it.
    /// </summary>
    private async Task Deliver((Member Member, WebSocket Socket, SemaphoreSlim Send) from, JsonObject sent)
    {
        var to = (long?)sent["toUserId"] ?? 0;
        var text = (string?)sent["messageContent"] ?? "";
        JsonObject message;
        List<(Member Member, WebSocket Socket, SemaphoreSlim Send)> recipients, echoes;
        long unread;
        lock (_gate)
        {
            if (platform.Member(to) is null || Blocked(to, from.Member.Id) || text.Length is 0 or > 150)
            {
                message = null!; recipients = echoes = []; unread = 0;
            }
            else
            {
                message = new JsonObject
                {
                    ["id"] = ++_next, ["fromUserId"] = from.Member.Id, ["toUserId"] = to, ["content"] = text, ["quoteType"] = (string?)sent["quoteType"],
                    ["quoteId"] = (string?)sent["quoteId"], ["createTime"] = Now(), ["isRead"] = false,
                };
                _messages.Add(message);
                recipients = [.. _sockets.Where(s => s.Member.Id == to)];
                echoes = [.. _sockets.Where(s => s.Member.Id == from.Member.Id && s.Socket != from.Socket)];
                unread = _messages.LongCount(m => (long?)m["toUserId"] == to && (bool?)m["isRead"] == false);
            }
        }
        await Send(from, "chat-send-result", message is null
            ? new JsonObject { ["clientMessageId"] = (string?)sent["clientMessageId"], ["success"] = false, ["error"] = "refused" }
            : new JsonObject { ["clientMessageId"] = (string?)sent["clientMessageId"], ["success"] = true, ["message"] = message.DeepClone() });
        foreach (var link in recipients) { await Send(link, "new-chat-message", message!.DeepClone()); await Send(link, "chat-unread-count", unread); }
        foreach (var link in echoes) await Send(link, "chat-message-echo", message!.DeepClone());
    }

    private static async Task Send((Member Member, WebSocket Socket, SemaphoreSlim Send) link, string type, JsonNode? content)
    {
        var frame = Encoding.UTF8.GetBytes(new JsonObject { ["type"] = type, ["content"] = content?.ToJsonString() ?? "{}" }.ToJsonString());
        await link.Send.WaitAsync();
        try { await link.Socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        finally { link.Send.Release(); }
    }

    private JsonObject Profile(Member member)
    {
        if (!_profiles.TryGetValue(member.Id, out var profile)) _profiles[member.Id] = profile = new JsonObject();
        profile["completedTransactionCount"] = _trades.Count(t => (int?)t["transactionStatus"] == 2 && Role(t, member) is not null);
        return profile;
    }

    private JsonObject? Own(Member member, string? number) =>
        _orders.FirstOrDefault(o => (string?)o["orderNumber"] == number && (long?)o["creatorId"] == member.Id);

    /// <summary>
    /// The member's side of a trade: the owner of a sell order and the taker of a buy order sell.
    /// </summary>
    private static string? Role(JsonObject trade, Member member)
    {
        var owner = (long?)trade["orderOwnerId"] == member.Id;
        if (!owner && (long?)trade["tradingerId"] != member.Id) return null;
        return owner == ((int?)trade["creatorType"] == 1) ? "seller" : "buyer";
    }

    private static long? Peer(JsonObject trade, Member member) =>
        (long?)trade["orderOwnerId"] == member.Id ? (long?)trade["tradingerId"] : (long?)trade["orderOwnerId"];

    /// <summary>
    /// The trade as <paramref name="member"/> sees it: its role and whether it reported the trade.
    /// </summary>
    private static JsonObject Seen(JsonObject trade, Member member)
    {
        var copy = trade.DeepClone().AsObject();
        copy["actorRole"] = Role(trade, member);
        copy["hasReported"] = ((JsonArray)trade["reporters"]!).Any(r => (long?)r == member.Id);
        copy.Remove("reporters");
        return copy;
    }

    /// <summary>
    /// Sends the other side of a trade the notice of what <paramref name="actor"/> did.
    /// </summary>
    private void Notify(JsonObject trade, long actor, string title)
    {
        var other = (long?)trade["orderOwnerId"] == actor ? (long?)trade["tradingerId"] : (long?)trade["orderOwnerId"];
        _notices.Add(new JsonObject
        {
            ["id"] = ++_next, ["memberId"] = other, ["type"] = "trade", ["subType"] = title, ["title"] = title, ["isRead"] = 0, ["createTime"] = Now(),
            ["orderInfo"] = new JsonObject
            {
                ["orderId"] = (long?)trade["orderId"], ["orderNumber"] = (string?)_orders.FirstOrDefault(o => (long?)o["id"] == (long?)trade["orderId"])?["orderNumber"],
                ["transactionId"] = (string?)trade["transactionNumber"], ["productName"] = (string?)trade["itemsName"],
                ["quantity"] = (long?)trade["number"], ["amount"] = trade["amount"]?.DeepClone(), ["traderId"] = actor,
                ["traderName"] = actor == (long?)trade["orderOwnerId"] ? (string?)trade["orderOwnerName"] : (string?)trade["tradingerName"],
            },
        });
    }

    /// <summary>
    /// A refusal as the platform gives it: a result code and the marketplace code as its message.
    /// </summary>
    private static IResult Refused(string code) => Results.Json(new { code = 1400, data = (object?)null, msg = code });

    /// <summary>
    /// The title of a trade notice: the stage the trade has reached, as the platform words it.
    /// </summary>
    private static string Stage(JsonObject trade) => (int?)trade["transactionStatus"] switch
    {
        3 => "交易已取消",
        2 => "交易已完成",
        _ => (int?)trade["deliveryStatus"] == 2 ? "卖家已交付，请确认收货" : "交易进行中，请交付物品",
    };

    /// <summary>
    /// A time as the platform writes it: its own zone, UTC+8, without the zone.
    /// </summary>
    private static string Now(int days = 0) => DateTimeOffset.UtcNow.AddDays(days).ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Holds an order: a number, active, its time, and its first item's name and image from the
    /// item it names.
    /// </summary>
    private JsonObject Place(JsonObject order, Member? creator)
    {
        var id = ++_nextOrder;
        order["id"] = id;
        order["orderNumber"] ??= "SC" + id;
        order["status"] ??= 1;
        order["displayType"] ??= 1;
        order["createTime"] ??= Now();
        if (creator is not null) { order["creatorId"] = creator.Id; order["nickname"] = creator.Nickname; }
        if (Item(ItemId(order)) is { } item)
        {
            order["itemName"] ??= (string?)item["itemName"];
            order["thumbnailUrl"] ??= (string?)item["thumbnailUrl"];
        }
        _orders.Add(order);
        return order;
    }

    private static long? ItemId(JsonObject order) => order["itemDetails"] is JsonArray { Count: > 0 } details ? (long?)details[0]?["itemId"] : null;

    private static long? Quality(JsonObject order)
    {
        var raw = order["itemDetails"] is JsonArray { Count: > 0 } details ? details[0]?["qualityData"] : null;
        try { return (long?)(raw is JsonValue text && text.TryGetValue<string>(out var json) ? JsonNode.Parse(json) : raw)?["quality"]; }
        catch (Exception error) when (error is JsonException or InvalidOperationException or FormatException) { return null; }
    }

    private static bool Within(long? quality, string? minimum, string? maximum) =>
        (string.IsNullOrEmpty(minimum) || quality >= long.Parse(minimum)) && (string.IsNullOrEmpty(maximum) || quality <= long.Parse(maximum));

    private JsonObject? Item(long? id) => Items.FirstOrDefault(i => (long?)i["id"] == id);

    private IEnumerable<JsonObject> Active(JsonObject item) => _orders.Where(o => (int?)o["status"] == 1 && ItemId(o) == (long?)item["id"]);

    private decimal? Best(JsonObject item, int side)
    {
        var prices = Active(item).Where(o => (int?)o["creatorType"] == side).Select(o => (decimal?)o["unitPrice"]).ToList();
        return side == 1 ? prices.Min() : prices.Max();
    }

    /// <summary>
    /// The item with its sell and buy order counts as the orders held give them.
    /// </summary>
    private JsonObject Counted(JsonObject item)
    {
        var copy = item.DeepClone().AsObject();
        copy["sellOrderCount"] = Active(item).LongCount(o => (int?)o["creatorType"] == 1);
        copy["buyOrderCount"] = Active(item).LongCount(o => (int?)o["creatorType"] == 0);
        return copy;
    }

    private static IResult Page(List<JsonObject> rows, IQueryCollection q)
    {
        var page = int.TryParse(q["pageNo"], out var number) && number > 0 ? number : 1;
        var size = int.TryParse(q["pageSize"], out var count) && count > 0 ? count : 20;
        return Platform.Ok(new { list = rows.Skip((page - 1) * size).Take(size).ToArray(), total = rows.Count });
    }

    /// <summary>
    /// An unknown item or order is answered as the platform answers it: a result code, no data.
    /// </summary>
    private static IResult Missing() => Results.Json(new { code = 404, data = (object?)null, msg = "not found" });

    private static bool Contains(JsonObject row, string? keyword, params string[] fields) =>
        string.IsNullOrEmpty(keyword) || fields.Any(f => ((string?)row[f])?.Contains(keyword, StringComparison.OrdinalIgnoreCase) == true);

    private static bool Equal(JsonObject row, string field, string? value) => string.IsNullOrEmpty(value) || row[field]?.ToString() == value;
}
