/*
 * Cuts one page out of a friends directory snapshot held as JSON with five arrays. Entries are
 * counted across the arrays in the fixed group order, up to 100 per page. The page copies "query"
 * and "refreshedAt" when present and adds paging metadata. If the serialized page is too large,
 * the entry count is halved and the page is rebuilt until it fits, or fails at one entry.
 */
namespace GarreRa.HostRuntime.Friends;

using System.Text.Json;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Account;
using GarreRa.NativeBridge;

internal static class FriendsDirectoryPages
{
    /// <summary>
    /// The order here sets how offsets map onto arrays, so reordering changes every page's
    /// contents.
    /// </summary>
    internal static readonly string[] Groups = ["friends", "incoming", "outgoing", "blocked", "results"];
    internal static JsonElement Page(JsonElement directory, string id, int offset)
    {
        // GetProperty throws if any group array is absent from the snapshot.
        var total = Groups.Sum(group => directory.GetProperty(group).GetArrayLength());
        // An offset equal to total is accepted and yields an empty page whose nextOffset is null.
        if (offset < 0 || offset > total)
        {
            throw new AccountBridgeHostException("friends.invalid_request", false);
        }
        var limit = Math.Min(100, total - offset);
        while (true)
        {
            var page = new JsonObject { ["schemaVersion"] = 1 };
            foreach (var property in new[] { "query", "refreshedAt" })
            {
                if (directory.TryGetProperty(property, out var value))
                {
                    page[property] = JsonNode.Parse(value.GetRawText());
                }
            }
            var seen = 0;
            foreach (var group in Groups)
            {
                var values = directory.GetProperty(group);
                // Example with group lengths 3 and 5, offset 2 and limit 4: friends takes index 2
                // only (end min(3,6)=3); incoming starts at 0 and ends at 2+4-3=3, taking three.
                var start = Math.Max(0, offset - seen);
                var end = Math.Min(values.GetArrayLength(), offset + limit - seen);
                var selected = new JsonArray();
                for (var index = start; index < end; index++)
                {
                    selected.Add(JsonNode.Parse(values[index].GetRawText()));
                }
                page[group] = selected;
                seen += values.GetArrayLength();
            }
            page["page"] = new JsonObject
            {
                ["snapshotId"] = id, ["offset"] = offset,
                ["nextOffset"] = offset + limit < total ? JsonValue.Create(offset + limit) : null, ["total"] = total
            };
            var payload = JsonSerializer.SerializeToUtf8Bytes(page, BridgeProtocol.JsonOptions);
            // A page holding one entry gets a larger byte allowance, since it cannot be split
            // further.
            var pageLimit = limit <= 1 ? 786432 : 524288;
            if (payload.Length <= pageLimit)
            {
                return JsonSerializer.SerializeToElement(page, BridgeProtocol.JsonOptions);
            }
            if (limit <= 1)
            {
                throw new AccountBridgeHostException("friends.snapshot_too_large", false);
            }
            // Example: 100 becomes 50, 25, 12, 6, 3, 1 before giving up.
            limit = Math.Max(1, limit / 2);
        }
    }
}
