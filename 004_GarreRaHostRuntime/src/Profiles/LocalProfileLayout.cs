/*
 * A profile layout entry: a module's id, span, visibility and position, plus favourite ship ids
 * that are serialized only when not null.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Profiles;

public sealed record LocalProfileLayout(string Id, int Span, bool IsVisible, int Position, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? FavoriteShipIds = null);
