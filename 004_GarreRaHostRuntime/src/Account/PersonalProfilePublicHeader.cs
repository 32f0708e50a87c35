/*
 * Validates a restricted-profile JSON response against a strict shape and turns it into an
 * immutable public header that can be re-emitted for the bridge. Parse is the entry point and
 * rewraps lookup and type failures from ParseCore so callers see a single error type. ParseCore
 * checks the top-level envelope first, then the publicHeader payload, and reads the v2 flags only
 * after the v1 fields pass.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace GarreRa.HostRuntime.Account;

internal sealed record PersonalProfilePublicHeader(
  string Visibility, string Callsign, string? AvatarAssetId, PersonalProfileTradeWindow? TradeWindow,
  string FleetAffiliationStatus = "unavailable", bool Defaulted = false, bool NameMasked = false,
  PersonalProfilePublicFacts? Facts = null)
{
  internal const string AcceptHeader = "X-GarreRa-Profile-Accept";
  internal const string AcceptValue = "public-header-v1";
  internal const string AcceptValues = AcceptValue + ", public-header-v2";
  private const int MaxAvatarLength = 4_194_304;
  /// <summary>
  /// Only checks that the key exists; Parse validates its value and the rest of the shape.
  /// </summary>
  internal static bool IsRestricted(JsonElement root) => root.ValueKind == JsonValueKind.Object && root.TryGetProperty("restricted", out _);
  internal static PersonalProfilePublicHeader Parse(JsonElement root, string? legacyAccountId)
  {
    // GetProperty on a missing key throws KeyNotFoundException, and GetString or GetInt32 on the
    // wrong kind throws InvalidOperationException or FormatException; all of these surface as
    // JsonException with the cause kept as the inner exception.
    try { return ParseCore(root, legacyAccountId); }
    catch (Exception error) when (error is InvalidOperationException or FormatException or System.Collections.Generic.KeyNotFoundException) { throw new JsonException("Invalid restricted profile.", error); }
  }
  private static PersonalProfilePublicHeader ParseCore(JsonElement root, string? legacyAccountId)
  {
    var expectedTop = legacyAccountId is null
      ? new[] { "publicHeader", "restricted", "schemaVersion", "visibility" }
      : new[] { "legacyAccountId", "publicHeader", "restricted", "schemaVersion", "visibility" };
    var affiliation = "hidden";
    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("fleetAffiliationStatus", out var restrictedAffiliation))
    {
      if (restrictedAffiliation.ValueKind != JsonValueKind.String || restrictedAffiliation.GetString() != "hidden")
        throw new JsonException("Invalid restricted affiliation status.");
      affiliation = "hidden";
      // The optional key is appended and the list re-sorted so the ordered comparison below still
      // lines up.
      expectedTop = expectedTop.Append("fleetAffiliationStatus").Order(StringComparer.Ordinal).ToArray();
    }
    if (root.ValueKind != JsonValueKind.Object
        || !root.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(expectedTop, StringComparer.Ordinal)
        || root.GetProperty("schemaVersion").GetInt32() is not (1 or 2) ||
        (legacyAccountId is not null && root.GetProperty("schemaVersion").GetInt32() != 1)
        || root.GetProperty("restricted").ValueKind != JsonValueKind.True
        || (legacyAccountId is not null && root.GetProperty("legacyAccountId").GetString() != legacyAccountId))
      throw new JsonException("Invalid restricted profile.");
    var visibility = root.GetProperty("visibility").GetString();
    if (visibility is not ("friendsAndMainFleet"
      or "friendsOnly" or "private"))
      throw new JsonException("Invalid restricted visibility.");
    var payload = root.GetProperty("publicHeader");
    var isV2 = root.GetProperty("schemaVersion").GetInt32() == 2;
    var allowed = isV2 ? new[] { "avatarAssetId", "avatarOrigin", "callSignOrigin", "callsign", "defaulted", "facts", "nameMasked", "tradeWindow" }
      : new[] { "avatarAssetId", "avatarOrigin", "callSignOrigin", "callsign", "tradeWindow" };
    // No key is required at this point; required fields are checked one by one below. Duplicates
    // are caught by comparing the distinct count with the total count.
    if (payload.ValueKind != JsonValueKind.Object || payload.EnumerateObject().Any(p => !allowed.Contains(p.Name, StringComparer.Ordinal))
        || payload.EnumerateObject().Select(p => p.Name).Distinct(StringComparer.Ordinal).Count() != payload.EnumerateObject().Count())
      throw new JsonException("Invalid public header.");
    var callsign = payload.TryGetProperty("callsign", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
    if (callsign is null || callsign.Length > 128 || callsign.Any(char.IsControl)) throw new JsonException("Invalid public callsign.");
    string? avatar = null;
    // An absent or JSON null avatar stays null; any other value must be a PNG or JPEG data URL
    // within MaxAvatarLength characters.
    if (payload.TryGetProperty("avatarAssetId", out var a) && a.ValueKind != JsonValueKind.Null)
    {
      avatar = a.ValueKind == JsonValueKind.String ? a.GetString() : null;
      if (avatar is null || avatar.Length > MaxAvatarLength
          || (!avatar.StartsWith("data:image/png;base64,", StringComparison.Ordinal)
            && !avatar.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal)))
        throw new JsonException("Invalid public avatar.");
    }
    foreach (var name in new[] { "callSignOrigin", "avatarOrigin" })
      if (payload.TryGetProperty(name, out var origin) && origin.ValueKind is not (JsonValueKind.String or JsonValueKind.Null)) throw new JsonException("Invalid public header origin.");
    var window = payload.TryGetProperty("tradeWindow", out var w) ? PersonalProfileTradeWindow.Parse(w) : null;
    if (!isV2) return new PersonalProfilePublicHeader(visibility, callsign, avatar, window, affiliation);
    // In v2 both flags are required, and a missing key throws KeyNotFoundException, which Parse
    // rewraps.
    var defaulted = payload.GetProperty("defaulted");
    var nameMasked = payload.GetProperty("nameMasked");
    if (defaulted.ValueKind is not (JsonValueKind.True or JsonValueKind.False) || nameMasked.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
      throw new JsonException("Invalid public header flags.");
    var facts = payload.TryGetProperty("facts", out var factsJson) ? PersonalProfilePublicFacts.Parse(factsJson) : null;
    // Because && binds tighter than ||, facts are allowed only on a defaulted header, and a
    // defaulted header must be private. For example, defaulted true with friendsOnly fails.
    if (facts is not null && !defaulted.GetBoolean() || defaulted.GetBoolean() && visibility != "private") throw new JsonException("Invalid public header flags.");
    return new PersonalProfilePublicHeader(visibility, callsign, avatar, window, affiliation, defaulted.GetBoolean(), nameMasked.GetBoolean(), facts);
  }
  /// <summary>
  /// Always emits schemaVersion 1 with restricted false and visitorRestricted true; a false flag is
  /// written as null.
  /// </summary>
  internal object ToBridge() => new
  {
    schemaVersion = 1,
    restricted = false,
    visitorRestricted = true,
    visibility = Visibility,
    fleetAffiliationStatus = FleetAffiliationStatus,
    publicHeader = new
    {
      callsign = Callsign,
      avatarAssetId = AvatarAssetId,
      tradeWindow = TradeWindow?.ToPayload(),
      defaulted = Defaulted ? true : (bool?)null,
      nameMasked = NameMasked ? true : (bool?)null,
      facts = Facts?.ToPayload()
    }
  };
}
internal sealed class PersonalProfileRestrictedException : Exception
{
  /// <summary>
  /// The message is a fixed code, and the parsed header travels on the exception.
  /// </summary>
  public PersonalProfileRestrictedException(PersonalProfilePublicHeader header) : base("profile.visitor_restricted") { Header = header; }
  internal PersonalProfilePublicHeader Header { get; }
}
