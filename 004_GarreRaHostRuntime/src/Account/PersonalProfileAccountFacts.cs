/*
 * Validates an account-facts response envelope and turns its facts object into
 * PersonalProfilePublicFacts. The response must contain exactly schemaVersion 1 and facts. A null
 * facts value means no facts. The lastOnlineVisible flag is taken out before the remaining
 * properties are parsed, and it decides whether LastOnlineDay survives.
 */
using System.Text.Json;

namespace GarreRa.HostRuntime.Account;

internal static class PersonalProfileAccountFacts
{
    internal static PersonalProfilePublicFacts? Parse(JsonElement root)
    {
        // Sorting the property names and comparing them to the sorted pair requires exactly these
        // two names, each once. An extra, missing or repeated key fails.
        if (
            root.ValueKind != JsonValueKind.Object
            || !new[] { "facts", "schemaVersion" }.SequenceEqual(
                root.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal),
                StringComparer.Ordinal
            )
            || root.GetProperty("schemaVersion").ValueKind != JsonValueKind.Number
            || !root.GetProperty("schemaVersion").TryGetInt32(out var schemaVersion)
            || schemaVersion != 1
        )
            throw new JsonException("Invalid account facts response.");
        var facts = root.GetProperty("facts");
        if (facts.ValueKind == JsonValueKind.Null)
            return null;
        // Comparing the distinct count with the total rejects repeated names, which ToDictionary
        // below would otherwise throw on.
        if (
            facts.ValueKind != JsonValueKind.Object
            || facts.EnumerateObject()
                .Select(p => p.Name)
                .Distinct(StringComparer.Ordinal)
                .Count()
                != facts.EnumerateObject().Count()
        )
            throw new JsonException("Invalid account facts.");
        // The visibility flag defaults to false when absent; only an explicit
        // true keeps the last online day.
        var exposesLastOnline = false;
        if (facts.TryGetProperty("lastOnlineVisible", out var visible))
        {
            if (visible.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw new JsonException("Invalid last online visibility.");
            exposesLastOnline = visible.GetBoolean();
        }
        // The facts are rebuilt without the visibility flag, so PersonalProfilePublicFacts.Parse
        // never sees it.
        var parsed = PersonalProfilePublicFacts.Parse(
            JsonSerializer.SerializeToElement(
                facts.EnumerateObject()
                    .Where(p => p.Name != "lastOnlineVisible")
                    .ToDictionary(p => p.Name, p => p.Value)
            )
        );
        // A null parse result passes through unchanged. Otherwise, a hidden flag returns a copy
        // with LastOnlineDay cleared.
        return exposesLastOnline || parsed is null ? parsed : parsed with { LastOnlineDay = null };
    }
}
