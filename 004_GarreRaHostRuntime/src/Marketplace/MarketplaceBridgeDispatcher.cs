using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Marketplace;

/// <summary>
/// Routes the marketplace: the public reads of <see cref="FenlariaMarketplaceReader"/> as
/// <c>marketplace.&lt;operation&gt;</c>. A read takes schemaVersion 1 and, as its operation needs
/// them, id, keyword, category, side (0 buy, 1 sell, 2 fleet, 3 all; default 1), page (default 1),
/// language (CN or EN; default CN) and options (the browse and offer filters); it needs no account,
/// and a signed-in trader's read gives each order the chat reference of the trader who placed it.
/// Without a reader (the API base is neither HTTPS nor this machine) every read is unavailable.
/// Error codes: marketplace.invalid_request, marketplace.context_changed,
/// marketplace.unavailable (a read the platform refused or did not answer),
/// marketplace.storage_failed, and for the trader's requests the codes of the rules
/// (marketplace.listing_invalid, trade_profile.*, …) and of the platform's refusals.
/// </summary>
internal sealed partial class MarketplaceBridgeDispatcher(FenlariaMarketplaceReader? reader, Func<long> generation,
    MarketplaceBridgeDispatcher.TraderServices trader) : IBridgeRequestDispatcher
{
    private const string Prefix = "marketplace.";
    private static readonly string[] Reads = ["order", "marketItems", "marketOrders", "locations", "categories", "qualityTiers", "bestPrices",
        "categoryListings", "trending", "latest", "timezones", "hotWords", "search", "item", "offers", "trend", "acquisition", "blueprints", "attachments"];
    private static readonly string[] TradeActions = ["approve", "ship", "receive", "review", "cancel", "report"];
    // The trader's requests (MarketplaceBridgeDispatcher.Trader.cs); declared here, before the
    // capabilities built from them.
    private static readonly string[] TraderRequests = ["tradeProfile.read", "tradeProfile.update", "marketplace.listings", "marketplace.listing.create",
        "marketplace.listing.update", "marketplace.listing.hide", "marketplace.contracts", "marketplace.contract.create", "marketplace.contract.update",
        "marketplace.contract.hide", "marketplace.trades", "marketplace.trade.start", .. TradeActions.Select(static action => "marketplace.trade." + action),
        "marketplace.reviews", "marketplace.reports", "marketplace.blocks", "marketplace.block", "marketplace.unblock", "marketplace.notices",
        "marketplace.preferences.read", "marketplace.preferences.save",
        "marketplace.chat.conversations", "marketplace.chat.messages", "marketplace.chat.focus", "marketplace.chat.send"];
    private static readonly string[] ReadFields = ["schemaVersion", "id", "keyword", "category", "side", "page", "language", "options"];

    /// <summary>
    /// Raises what the chat link pushes; trade notices go back in the batch of the read that found
    /// them.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add => _events += value; remove => _events -= value; }

    internal static IReadOnlyList<string> Capabilities { get; } = [.. Reads.Select(static read => Prefix + read), .. TraderRequests];

    internal static bool Handles(string name) => Capabilities.Contains(name);

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        try
        {
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            if (request.MessageType != "request" || !Handles(request.Name)) return Error(request, "marketplace.invalid_request");
            if (request.SessionGeneration < 0 || request.SessionGeneration != generation()) return Error(request, "marketplace.context_changed");
            if (!Reads.Contains(request.Name[Prefix.Length..])) return await TraderAsync(request, cancellationToken).ConfigureAwait(false);
            if (reader is null) return Error(request, "marketplace.unavailable");
            var payload = request.Payload;
            Fields(payload, ReadFields);
            var result = await reader.ReadAsync(request.Name[Prefix.Length..], Integer(payload, "id", 0, long.MaxValue, 0),
                Text(payload, "keyword", 200) ?? "", Integer(payload, "category", 0, long.MaxValue, 0), (int)Integer(payload, "side", 0, 3, 1),
                (int)Integer(payload, "page", 1, 10_000, 1), cancellationToken, Text(payload, "language", 2) is { } language
                    ? language is "CN" or "EN" ? language : throw new ArgumentException("Unknown language.") : "CN",
                payload.TryGetProperty("options", out var options) ? options : default, request.AccountContext is { } context
                    ? await PrepareMarketTraderReferencesAsync(context, request.SessionGeneration, cancellationToken).ConfigureAwait(false) : null).ConfigureAwait(false);
            return new(BridgeEnvelope.Response(request, result), Array.Empty<BridgeEnvelope>());
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>());
        }
        catch (AccountBridgeHostException error)
        {
            return new(BridgeEnvelope.ErrorResponse(request, new BridgeError(error.Code, "Marketplace request refused.", error.Retryable)),
                Array.Empty<BridgeEnvelope>());
        }
        // A save whose generation moved on before it committed.
        catch (OperationCanceledException) when (request.SessionGeneration != generation())
        {
            return Error(request, "marketplace.context_changed");
        }
        catch (Exception error) when (error is BridgeProtocolException or ArgumentException or InvalidOperationException or KeyNotFoundException
            or InvalidDataException or FormatException)
        {
            return Error(request, "marketplace.invalid_request");
        }
        // The reader's own deadline, a refused or failed read and a malformed answer.
        catch (Exception error) when (error is OperationCanceledException or HttpRequestException or JsonException or ObjectDisposedException)
        {
            return Error(request, "marketplace.unavailable");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Error(request, "marketplace.storage_failed");
        }
    }

    /// <summary>
    /// schemaVersion 1 and no field outside <paramref name="names"/>, each once.
    /// </summary>
    private static void Fields(JsonElement payload, IReadOnlyCollection<string> names)
    {
        var present = payload.EnumerateObject().Select(static field => field.Name).ToArray();
        if (present.Distinct(StringComparer.Ordinal).Count() != present.Length || !present.All(names.Contains)
            || Integer(payload, "schemaVersion", 1, 1, 0) != 1)
            throw new ArgumentException("Invalid marketplace request.");
    }

    /// <summary>
    /// The whole number <paramref name="name"/> from <paramref name="minimum"/> to
    /// <paramref name="maximum"/>, or <paramref name="fallback"/> when absent.
    /// </summary>
    private static long Integer(JsonElement payload, string name, long minimum, long maximum, long fallback) =>
        !payload.TryGetProperty(name, out var value) ? fallback
        : value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= minimum && number <= maximum ? number
        : throw new ArgumentException("Invalid marketplace request.");

    private static string? Text(JsonElement payload, string name, int maximum) =>
        !payload.TryGetProperty(name, out var value) ? null
        : value.ValueKind == JsonValueKind.String && value.GetString()!.Length <= maximum ? value.GetString()
        : throw new ArgumentException("Invalid marketplace request.");

    /// <summary>
    /// An unavailable marketplace may come back, so that one is retryable.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Marketplace request refused.", code == "marketplace.unavailable")),
            Array.Empty<BridgeEnvelope>());

    /// <summary>
    /// The reader belongs to the start, which disposes it.
    /// </summary>
    public void Dispose() { }
}
