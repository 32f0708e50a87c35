/*
 * Turns a raw JSON page-edit payload into a PersonalProfilePageEditContract under strict
 * structural rules. Read checks the payload's size, rejects duplicate property names anywhere,
 * pins the exact top-level and content field sets, requires schemaVersion 1, and then deserializes
 * with case-sensitive matching that disallows unmapped members. The built contract is passed once
 * through OAuthPkceClient.EncodePageEdit before being returned. Any JSON, format, argument,
 * overflow or invalid-operation failure along the way becomes the single non-retryable
 * "personalProfile.write_invalid" error. Other exception types propagate unchanged.
 */
using GarreRa.Core.Profiles;
using GarreRa.HostRuntime.Auth;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Account;

internal static class PageEditBridgeContract
{
    internal static PersonalProfilePageEditContract Read(JsonElement payload)
    {
        try
        {
            // The limit is measured in UTF-8 bytes of the raw text, not in characters, so 65,536
            // ASCII bytes pass but one more byte fails.
            if (System.Text.Encoding.UTF8.GetByteCount(payload.GetRawText()) > 65_536)
                throw new JsonException();
            // Duplicate checking must run before Exact and GetProperty, which look at properties
            // by name and would not reveal a repeated key.
            UniqueObjects(payload);
            Exact(
                payload,
                new[] {
                    "schemaVersion",
                    "expectedRevision",
                    "sourceVersion",
                    "editedGroups",
                    "avatarStyle",
                    "wallpaperId",
                    "content",
                }
            );
            // The content object must hold all thirteen listed fields and may also hold any of the
            // five optional showcase or role fields, but nothing else.
            Exact(
                payload.GetProperty("content"),
                new[] {
                    "showOnlineTime",
                    "onlineTimeStart",
                    "onlineTimeEnd",
                    "activityRhythm",
                    "introduction",
                    "skilledRoles",
                    "supportCapabilities",
                    "participationInterests",
                    "shipWishlist",
                    "favoriteShipCodes",
                    "modules",
                    "availabilityTimeZoneId",
                    "availabilityWindows",
                },
                new[] {
                    "showcases",
                    "achievementShowcase",
                    "favoriteShowcaseExtra",
                    "mainRole",
                    "favoriteShowcaseExtras",
                }
            );
            // These options apply to the typed deserialization of editedGroups and content.
            // Unmapped members and case-insensitive name matching are both refused, which adds to
            // the name checks done by Exact.
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
            {
                UnmappedMemberHandling =
                    JsonUnmappedMemberHandling.Disallow,
                PropertyNameCaseInsensitive = false,
            };
            if (payload.GetProperty("schemaVersion").GetInt32() != 1)
                throw new JsonException();
            var contract = new PersonalProfilePageEditContract(
                payload.GetProperty("expectedRevision").GetInt64(),
                payload.GetProperty("sourceVersion").GetString(),
                JsonSerializer.Deserialize<string[]>(payload.GetProperty("editedGroups"), options),
                payload.GetProperty("avatarStyle").GetInt32(),
                payload.GetProperty("wallpaperId").GetString(),
                JsonSerializer.Deserialize<PersonalProfileContentContract>(
                    payload.GetProperty("content"),
                    options
                )
            );
            // The return value is unused. Any exception it throws of the listed types is mapped to
            // write_invalid like any parse failure.
            OAuthPkceClient.EncodePageEdit(contract);
            return contract;
        }
        catch (Exception exception)
            when (exception
                is JsonException
                    or InvalidOperationException
                    or ArgumentException
                    or FormatException
                    or OverflowException
            )
        {
            throw new AccountBridgeHostException(
                "personalProfile.write_invalid",
                false,
                null,
                null
            );
        }
    }

    /// <summary>
    /// Fails unless the value is an object, every property name is required or optional (compared
    /// ordinally), and every required name is present. A null optional list allows only the
    /// required names.
    /// </summary>
    private static void Exact(
        JsonElement value,
        string[] fields,
        string[]? optional = null
    )
    {
        if (
            value.ValueKind != JsonValueKind.Object
            || value.EnumerateObject().Any(property =>
                !fields.Contains(property.Name) && optional?.Contains(property.Name) != true)
            || fields.Any(field => !value.TryGetProperty(field, out _))
        )
            throw new JsonException();
    }

    private static void UniqueObjects(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            // Comparison ignores case, so "name" and "Name" in the same object count as
            // duplicates. The recursion walks into nested objects and arrays at any depth.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new JsonException();
                UniqueObjects(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (var child in value.EnumerateArray())
                UniqueObjects(child);
    }
}
