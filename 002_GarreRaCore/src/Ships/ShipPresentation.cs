namespace GarreRa.Core.Ships;

/// <summary>
/// Catalogue facts for one ship: size and delivery status codes, category text and the price in
/// USD when known.
/// </summary>
public sealed record ShipPresentation(
    string SizeClass,
    string Category,
    string DeliveryStatus,
    decimal? PriceUsd);
