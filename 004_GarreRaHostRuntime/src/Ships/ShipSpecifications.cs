/*
 * Immutable records for projected ship data: a top-level ShipSpecifications with state, model and
 * fetch details, holding section groups of key/value/unit fields and a list of equipped
 * components.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Ships;

internal sealed record ShipSpecificationField(
    string Key,
    string Value,
    string Unit = "");

internal sealed record ShipSpecificationGroup(
    string Key,
    IReadOnlyList<ShipSpecificationField> Fields);

internal sealed record ShipSpecificationComponent(
    string Group,
    string Name,
    string ChineseName,
    string Size,
    string Grade,
    bool? Editable);

/// <summary>
/// Optional members default to null, and Stale defaults to false, so callers set only what they
/// know.
/// </summary>
internal sealed record ShipSpecifications(
    string State,
    string ModelName,
    string? DataVersion = null,
    DateTimeOffset? FetchedAt = null,
    bool Stale = false,
    IReadOnlyList<ShipSpecificationGroup>? Groups = null,
    IReadOnlyList<ShipSpecificationComponent>? Components = null,
    string? PaintBaseModel = null,
    string? BundleBaseModel = null,
    string? ThumbnailUrl = null);
