/*
 * Keeps one JSON preferences file per account in a fixed subfolder of the given root. Each file is
 * named by a SHA-256 hash, so no owner data appears in the path. Read salvages whatever fields
 * still validate and falls back to empty preferences, while Parse checks a request body strictly
 * and throws. Save applies optimistic concurrency on Revision under an in-process lock and an
 * exclusive lock file. It writes a temporary file that is moved into place only if the caller's
 * check still allows it, and Validate holds the limits shared by all these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Marketplace;

internal sealed class MarketplacePreferencesStore {
    private readonly string _directory;
    private readonly object _gate;
    public MarketplacePreferencesStore(string root) {
        _directory = Path.Combine(Path.GetFullPath(root), "marketplace-local-v1");
        _gate = new();
    }

    /// <summary>
    /// A null owner shares one anonymous-device file; otherwise the owner's whole JSON form is
    /// hashed, so any difference in its serialized fields gives a different file.
    /// </summary>
    private string PathFor(BridgeAccountContext owner) {
        var ordinal = owner is null ? "anonymous-device" : JsonSerializer.Serialize(owner);
        return Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ordinal))) + ".json");
    }
    /// <summary>
    /// Walks from the full path up through every ancestor and refuses if any existing entry is a
    /// reparse point, such as a symlink or junction; entries not yet created are skipped.
    /// </summary>
    private static void Safe(string path) { for (var cur = Path.GetFullPath(path); cur is not null; cur = Path.GetDirectoryName(cur)) if ((File.Exists(cur) || Directory.Exists(cur)) && File.GetAttributes(cur).HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Unsafe local preference path."); }
    internal MarketplacePreferences Read(BridgeAccountContext owner) { lock (_gate) return ReadCore(owner); }
    /// <summary>
    /// A missing file, one over 64 KiB, or malformed JSON all read as empty preferences instead of
    /// failing; parsed JSON goes to Recover.
    /// </summary>
    private MarketplacePreferences ReadCore(BridgeAccountContext owner) { Safe(_directory); var path = PathFor(owner); Safe(path); if (!File.Exists(path)) return MarketplacePreferences.Empty; if (new FileInfo(path).Length > 65536) return MarketplacePreferences.Empty; try { using var document = JsonDocument.Parse(File.ReadAllText(path)); return Recover(document.RootElement); } catch (JsonException) { return MarketplacePreferences.Empty; } }
    /// <summary>
    /// Builds the result field by field, so a bad field drops only itself; names match
    /// case-insensitively, and a later duplicate replaces an earlier one.
    /// </summary>
    private static MarketplacePreferences Recover(JsonElement body) {
        if (body.ValueKind is not JsonValueKind.Object) return MarketplacePreferences.Empty;
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var fields = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in body.EnumerateObject()) fields[property.Name] = property.Value;
        T? Value<T>(string name) { try { return fields.TryGetValue(name, out var value) ? JsonSerializer.Deserialize<T>(value, options) : default; } catch (JsonException) { return default; } }
        // Keeps only positive Int64 numbers, removes repeats and caps the count; [5, "x", 5, -1,
        // 7] with limit 100 gives [5, 7].
        long[] Ids(string name, int limit) => !fields.TryGetValue(name, out var value) || value.ValueKind is not JsonValueKind.Array ? Array.Empty<long>() : value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var id) ? id : 0).Where(id => id > 0).Distinct().Take(limit).ToArray();
        var result = MarketplacePreferences.Empty with { Revision = Math.Max(Value<long>("revision"), 0), Favorites = Ids("favorites", 100), RecentItems = Ids("recentItems", 20), RecentSearches = fields.TryGetValue("recentSearches", out var searches) && searches.ValueKind is JsonValueKind.Array ? searches.EnumerateArray().Where(e => e.ValueKind is JsonValueKind.String).Select(e => e.GetString()!).Where(s => s.Length <= 100 && !s.Any(char.IsControl)).Distinct(StringComparer.Ordinal).Take(20).ToArray() : Array.Empty<string>() };
        var priceFormat = Value<string>("priceFormat"); if (priceFormat is not null) result = Candidate(result with { PriceFormat = priceFormat }) ?? result;
        // A view that fails validation is retried with Side set to 1 before being dropped, so a
        // bad side alone does not lose the rest of the view.
        var view = Value<MarketplaceView>("view"); if (view is not null) result = Candidate(result with { View = view }) ?? Candidate(result with { View = view with { Side = 1 } }) ?? result;
        // Favorites are set first because each watch is appended only if the whole record still
        // validates; a row whose id is not a favorite, is repeated, would exceed 100 rows, or
        // fails to deserialize is skipped.
        if (fields.TryGetValue("watched", out var watched) && watched.ValueKind is JsonValueKind.Array) foreach (var row in watched.EnumerateArray()) { MarketplaceWatch? snapshot; try { snapshot = JsonSerializer.Deserialize<MarketplaceWatch>(row, options); } catch (JsonException) { continue; } if (snapshot is not null) result = Candidate(result with { Watched = [.. result.Watched ?? Array.Empty<MarketplaceWatch>(), snapshot] }) ?? result; }
        return result;
    }
    /// <summary>
    /// Throws InvalidDataException on a non-object, a name repeated in any casing, an unknown or
    /// missing required field, or an unexpected view key, then deserializes and validates.
    /// </summary>
    internal static MarketplacePreferences Parse(JsonElement body) {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (body.ValueKind is not JsonValueKind.Object) throw new InvalidDataException("Invalid preferences.");
        var known = new[] { "revision", "favorites", "recentitems", "priceformat", "recentsearches", "view", "watched" };
        foreach (var property in body.EnumerateObject()) if (!names.Add(property.Name) || !known.Contains(property.Name.ToLowerInvariant())) throw new InvalidDataException("Invalid preference fields.");
        if (!new[] { "revision", "favorites", "recentitems", "recentsearches" }.All(names.Contains)) throw new InvalidDataException("Missing preference fields.");
        if (body.TryGetProperty("view", out var view) && view.ValueKind is not JsonValueKind.Null) { string[] fields = ["keyword", "category", "relation", "relatedid", "layout", "side", "itemlayout", "orderlayout"]; if (view.ValueKind is not JsonValueKind.Object || view.EnumerateObject().Any(p => !fields.Contains(p.Name.ToLowerInvariant()))) throw new InvalidDataException("Invalid view fields."); }
        var result = JsonSerializer.Deserialize<MarketplacePreferences>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Invalid preferences.");
        Validate(result);
        return result;
    }
    /// <summary>
    /// value.Revision must equal the stored revision, and the stored copy gets one more: with 3
    /// stored, a save carrying 3 writes and returns 4, and another save still carrying 3 then
    /// throws.
    /// </summary>
    internal MarketplacePreferences Save(BridgeAccountContext owner, MarketplacePreferences value, System.Func<bool> canCommit) {
        Validate(value);
        lock (_gate) {
            Safe(_directory); Directory.CreateDirectory(_directory); var path = PathFor(owner); Safe(path); Safe(path + ".lock"); Safe(path + ".tmp");
            // FileShare.None makes this an exclusive cross-process lock, held until return, around
            // the read, compare and replace.
            using var ownerLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var existing = ReadCore(owner); if (existing.Revision != value.Revision) throw new InvalidDataException("Preference revision changed.");
            var next = value with { Revision = checked(existing.Revision + 1) };
            // The temporary file is flushed to disk before canCommit is asked; a false answer
            // throws with the stored file untouched, since only the final move replaces it.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(next); using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } if (!canCommit.Invoke()) throw new OperationCanceledException(); File.Move(path + ".tmp", path, true); return next;
        }
    }
    private static void Validate(MarketplacePreferences p) {
        // Relation must be empty, attachments or blueprints, and a non-empty relation needs a
        // positive RelatedId; Category may be null but not zero or negative.
        var view = p.View; if (view is not null && (view.Keyword is null || view.Keyword.Length > 100 || view.Keyword.Any(char.IsControl) || view.Category is not null and <= 0 || view.RelatedId < 0 || view.Relation is not "" and not "attachments" and not "blueprints" || (view.Relation != "" && view.RelatedId <= 0) || view.Layout is not ("cards"or"rows") || view.Side is < 0 or > 2 || view.ItemLayout is not ("cards"or"rows") || view.OrderLayout is not ("cards"or"rows"))) throw new InvalidDataException("Invalid view preferences.");
        // A watch price is optional but must be at most 32 characters and parse as a non-negative
        // invariant-culture decimal, so "1,234.50" passes; watch ids must be unique and listed in
        // Favorites.
        var watched = p.Watched; if (watched is not null && (watched.Length > 100 || watched.Any(w => w is null || w.Id <= 0 || w.At < 0 || w.Count is < 0 || (w.Price is not null && (w.Price.Length > 32 || !decimal.TryParse(w.Price, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price < 0))) || watched.Select(w => w.Id).Distinct().Count() != watched.Length || watched.Any(w => !p.Favorites.Contains(w.Id)))) throw new InvalidDataException("Invalid watch snapshots.");
        if (p.PriceFormat is null || !MarketplacePreferences.PriceFormats.Contains(p.PriceFormat)) throw new InvalidDataException("Invalid price format.");
        if (p.Revision < 0 || p.Favorites is null || p.RecentItems is null || p.RecentSearches is null || p.Favorites.Length > 100 || p.RecentItems.Length > 20 || p.RecentSearches.Length > 20 || p.Favorites.Concat(p.RecentItems).Any(id => id <= 0) || p.Favorites.Distinct().Count() != p.Favorites.Length || p.RecentItems.Distinct().Count() != p.RecentItems.Length || p.RecentSearches.Distinct().Count() != p.RecentSearches.Length || p.RecentSearches.Any(s => s is null || s.Length > 100 || s.Any(char.IsControl))) throw new InvalidDataException("Invalid preferences.");
    }
    internal static MarketplacePreferences? Candidate(MarketplacePreferences candidate) { try { Validate(candidate); return candidate; } catch (Exception e) when (e is InvalidDataException or ArgumentException) { return null; } }
}
