/*
 * Converts catalog JSON for missions and blueprints into reduced objects that keep only listed
 * fields, with the shape chosen by an operation name. Project dispatches each operation to a
 * builder. Top-level lists and identifiers are checked strictly, and a bad shape throws
 * JsonException. Nested optional parts go through JsonObject and TolerantArray, which accept
 * either a JSON value or a string holding JSON, and yield null or an empty array instead of
 * failing. Every string field passes through Clean, and collection sizes, text lengths and parse
 * depth are capped by the constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GarreRa.HostRuntime.Catalog;

internal static class CatalogProjection
{
    /// <summary>
    /// Largest array accepted anywhere. Array throws above this, so a tolerant list longer than
    /// 1000 entries comes back empty rather than cut short.
    /// </summary>
    private const int MaxCollection = 1000;
    /// <summary>
    /// Characters kept from a string field before tags are stripped.
    /// </summary>
    private const int MaxText = 16000;
    /// <summary>
    /// Longest string that JsonObject or TolerantArray will parse as embedded JSON. Anything longer
    /// is treated as absent.
    /// </summary>
    private const int MaxObjectText = 262144;

    /// <summary>
    /// Returns a default element, whose ValueKind is Undefined, when the value is not an object or
    /// lacks the key. Callers read that as a missing field.
    /// </summary>
    internal static JsonElement At(JsonElement value, string key)
        => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var child) ? child : default;

    /// <summary>
    /// An operation name that is not listed throws ArgumentException, which is kept apart from the
    /// JsonException raised for bad data.
    /// </summary>
    internal static object Project(string operation, JsonElement data) => operation switch
    {
        "missions.page" => Page(data, Mission),
        "blueprints.page" => Page(data, Blueprint),
        "missions.detail" => MissionDetail(data),
        "blueprints.detail" => BlueprintDetail(data),
        "blueprints.missions" => new { list = Array(data, Mission) },
        "missions.filters" => MissionFilters(data),
        "blueprints.filters" => BlueprintFilters(data),
        _ => throw new ArgumentException()
    };

    private static object Page(JsonElement data, Func<JsonElement, object> project)
    {
        var total = At(data, "total");
        // Total must be a whole number of zero or more. For example, 12.5 fails TryGetInt64 and -1
        // fails the range check, so both reject the page.
        if (total.ValueKind != JsonValueKind.Number || !total.TryGetInt64(out var count) || count < 0) throw new JsonException();
        return new { list = Array(At(data, "list"), project), total = count };
    }

    private static object[] Array(JsonElement data, Func<JsonElement, object> project)
    {
        if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > MaxCollection) throw new JsonException();
        return data.EnumerateArray().Select(project).ToArray();
    }

    /// <summary>
    /// Every requested key appears in the output. Strings are cleaned, numbers and booleans are
    /// cloned, and anything else, including a missing key, becomes null.
    /// </summary>
    private static Dictionary<string, object> Pick(JsonElement value, params string[] keys)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new JsonException();
        var output = new Dictionary<string, object>();
        foreach (var key in keys)
        {
            var field = At(value, key);
            output[key] = field.ValueKind switch
            {
                JsonValueKind.String => Clean(field.GetString()),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => field.Clone(),
                _ => null!
            };
        }
        return output;
    }

    private static string Clean(string? text)
    {
        if (text is not null && text.Length > MaxText) text = text[..MaxText];
        // Tags are removed before entities are decoded. So "<b>A&amp;B</b>" becomes "A&B", while
        // "&lt;b&gt;" turns into the literal text "<b>" and is kept. Null becomes an empty string.
        return WebUtility.HtmlDecode(Regex.Replace(text ?? "", "<[^>]*>", string.Empty, RegexOptions.None, TimeSpan.FromMilliseconds(100)));
    }

    private static object Mission(JsonElement value)
    {
        var output = Pick(value, "missionGuid", "title", "titleCn", "missionType", "missionTypeCn", "issuerName", "issuerNameCn", "rewardUec", "baseXp", "blueprintRewardCount", "minRankIndex", "maxRankIndex", "cargoMinScu", "cargoMaxScu", "canBeShared", "illegal", "onceOnly", "buyIn", "timeToComplete", "rewardChance", "factionName", "factionNameCn", "isCombatMission");
        output["minStanding"] = JsonObject(At(value, "minStanding"), Standing)!;
        // The check runs after Pick, so a non-object value fails there first. A missionGuid that
        // is missing, numeric or not a valid GUID rejects the whole item, and through Array the
        // whole page.
        if (At(value, "missionGuid").ValueKind != JsonValueKind.String || !Guid.TryParse(At(value, "missionGuid").GetString(), out _)) throw new JsonException();
        output["systems"] = Strings(At(value, "systems"));
        return output;
    }

    private static object MissionDetail(JsonElement value)
    {
        // The cast holds because Mission returns the dictionary built by Pick. The detail view
        // adds its keys on top of the summary ones.
        var output = (Dictionary<string, object>)Mission(value);
        foreach (var pair in Pick(value, "description", "descriptionCn", "cargoPickupCount", "cargoDropoffCount")) output[pair.Key] = pair.Value!;
        output["maxStanding"] = JsonObject(At(value, "maxStanding"), Standing)!;
        output["difficulty"] = JsonObject(At(value, "difficulty"), Difficulty)!;
        output["destinations"] = SimpleRows(At(value, "destinations"), "name", "nameCn");
        output["shipEncounters"] = JsonObject(At(value, "shipEncounters"), Encounters)!;
        output["itemRewards"] = TolerantArray(At(value, "itemRewards"), p => ItemReward(p, 0));
        output["locations"] = SimpleRows(At(value, "locations"), "name", "nameCn", "type", "guid");
        output["prerequisiteContracts"] = SimpleRows(At(value, "prerequisiteContracts"), "title", "titleCn", "name", "nameCn");
        output["rewardBlueprints"] = SimpleRows(At(value, "rewardBlueprints"), "id", "name", "nameCn", "categoryName", "chance", "thumbnailUrl");
        return output;
    }

    private static object Blueprint(JsonElement value)
    {
        var output = Pick(value, "id", "blueprintName", "blueprintNameCn", "categoryName", "subcategory", "grade", "craftTimeSeconds", "thumbnailUrl", "thumbnailUrlHd", "rewardMissionCount", "manufacturer", "itemClass");
        // The id must be a positive integer. A string "5", a 0 or a fraction throws.
        if (At(value, "id").ValueKind != JsonValueKind.Number || !At(value, "id").TryGetInt64(out var id) || id <= 0) throw new JsonException();
        return output;
    }

    private static object BlueprintDetail(JsonElement value)
    {
        var output = (Dictionary<string, object>)Blueprint(value);
        // Only listed stats with numeric values are kept. Any others are dropped.
        output["baseStats"] = JsonObject(At(value, "baseStats"), p => Numbers(p, "Weapon_ReloadSpeed", "Weapon_FireRate", "Armor_DamageMitigation", "Armor_RadiationCapacity", "Armor_RadiationDissipation", "Armor_TemperatureMax", "Armor_TemperatureMin", "Health_MaxHealth", "ItemResource_PowerGeneration"))!;
        output["weaponRawStats"] = JsonObject(At(value, "weaponRawStats"), p => Numbers(p, "dps", "damagePerShot", "rateOfFire"))!;
        output["slots"] = TolerantArray(At(value, "slots"), slot =>
        {
            var row = Pick(slot, "slotDisplayName", "slotDisplayNameCn", "requiredCount");
            row["options"] = SimpleRows(At(slot, "options"), "materialName", "materialNameCn", "materialType", "quantity", "standardCargoUnits", "minQuality");
            return row;
        });
        return output;
    }

    private static object MissionFilters(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new JsonException();
        return new { missionTypes = Strings(At(value, "missionTypes")), systems = Strings(At(value, "systems")), missionTypeOptions = SimpleRows(At(value, "missionTypeOptions"), "value", "label", "labelCn"), categories = SimpleRows(At(value, "categories"), "value", "label", "labelCn", "missionCount"), factions = SimpleRows(At(value, "factions"), "value", "label", "labelCn", "missionCount"), issuers = SimpleRows(At(value, "issuers"), "value", "label", "labelCn", "missionCount"), blueprintPools = SimpleRows(At(value, "blueprintPools"), "poolGuid", "poolName", "missionCount") };
    }

    private static object BlueprintFilters(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new JsonException();
        return new { grades = Strings(At(value, "grades")), manufacturers = Strings(At(value, "manufacturers")), itemClasses = Strings(At(value, "itemClasses")), missionTypes = SimpleRows(At(value, "missionTypes"), "name", "nameCn", "count", "missionTypeCn") };
    }

    /// <summary>
    /// Returns null for a value that is neither an object nor a string holding an object, for text
    /// that is too long or not valid JSON, and for a JsonException thrown by project.
    /// </summary>
    private static object? JsonObject(JsonElement value, Func<JsonElement, object?> project)
    {
        try
        {
            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (text is null || text.Length > MaxObjectText) return null;
                // The depth limit of 16 bounds nesting in embedded JSON. Deeper input throws
                // JsonException, which the catch below turns into null.
                using var document = JsonDocument.Parse(text, new() { MaxDepth = 16 });
                return document.RootElement.ValueKind == JsonValueKind.Object ? project(document.RootElement) : null;
            }
            return value.ValueKind == JsonValueKind.Object ? project(value) : null;
        }
        catch (JsonException) { return null; }
    }

    private static object Numbers(JsonElement value, params string[] fields)
    {
        // Unlike Pick, a missing or non-numeric field is left out rather than stored as null.
        var output = new Dictionary<string, JsonElement>();
        foreach (var field in fields)
        {
            var child = At(value, field);
            if (child.ValueKind == JsonValueKind.Number) output[field] = child.Clone();
        }
        return output;
    }
    private static object Standing(JsonElement value) => Pick(value, "name", "rankNameCn", "rankIndex", "minReputation", "scopeName", "scopeDisplayName", "scopeDisplayNameCn");
    private static object Difficulty(JsonElement value) => Pick(value, "name", "nameCn", "level", "value");
    /// <summary>
    /// A spawnGroups value that is a JSON string is not an Array, so in that case the groups come
    /// from spawnConfig.groups instead.
    /// </summary>
    private static object Encounters(JsonElement value) => new { possibleShips = SimpleRows(At(value, "possibleShips"), "name", "nameEn", "nameCn"), spawnGroups = TolerantArray(At(value, "spawnGroups").ValueKind == JsonValueKind.Array ? At(value, "spawnGroups") : At(At(value, "spawnConfig"), "groups"), group => new { possibleShips = SimpleRows(At(group, "possibleShips"), "name", "nameEn", "nameCn"), waves = TolerantArray(At(group, "waves"), wave => new { slots = TolerantArray(At(wave, "slots"), slot => new { possibleShips = SimpleRows(At(slot, "possibleShips"), "name", "nameEn", "nameCn") }) }) }) };

    private static object ItemReward(JsonElement value, int depth)
    {
        var output = Pick(value, "name", "nameEn", "nameCn", "amount");
        // Nesting stops at depth 4. Rewards at depths 0 to 3 carry a groups key, while items
        // reached at depth 4 keep only name, nameEn, nameCn and amount.
        if (depth < 4) output["groups"] = TolerantArray(At(value, "groups"), group => new { items = TolerantArray(At(group, "items"), item => ItemReward(item, depth + 1)) });
        return output;
    }

    /// <summary>
    /// One non-string element throws inside TolerantArray, which then returns an empty array, so
    /// the whole list is dropped rather than that one entry.
    /// </summary>
    private static string[] Strings(JsonElement value) => TolerantArray(value, p => p.ValueKind == JsonValueKind.String ? Clean(p.GetString()) : throw new JsonException()).Cast<string>().ToArray();
    /// <summary>
    /// A bare string becomes a one-key row under the first field name, so destinations ["Area18"]
    /// gives [{name: "Area18"}]. Other non-object elements make Pick throw, which empties the list.
    /// </summary>
    private static object[] SimpleRows(JsonElement value, params string[] fields) => TolerantArray(value, p => p.ValueKind == JsonValueKind.String ? (object)new Dictionary<string, object> { [fields[0]] = Clean(p.GetString()) } : Pick(p, fields));

    private static object[] TolerantArray(JsonElement value, Func<JsonElement, object> project)
    {
        try
        {
            // Embedded JSON is parsed and then checked by Array under the same size cap as a real
            // array.
            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (text is null || text.Length > MaxObjectText) return [];
                using var document = JsonDocument.Parse(text, new() { MaxDepth = 16 });
                return Array(document.RootElement, project);
            }
            return Array(value, project);
        }
        catch (JsonException) { return []; }
    }
}
