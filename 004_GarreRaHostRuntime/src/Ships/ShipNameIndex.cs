using System.Text.Json;

namespace GarreRa.HostRuntime.Ships;

/// <summary>
/// A ship the client knows by name: its English name and its runtime id, null when only the
/// display catalogue names it.
/// </summary>
internal sealed record ShipNameEntry(string EnglishName, string? RuntimeId);

/// <summary>
/// The ships the client knows, from the ship name pack (runtime id key and English name) and the
/// ship display catalogue (English names, column 英文飞船名), found by runtime id or by English name
/// without regard to case, spaces and punctuation.
/// </summary>
internal sealed class ShipNameIndex
{
    private readonly Dictionary<string, ShipNameEntry> _byRuntime = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ShipNameEntry> _byName = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing, oversized (over 4 MiB) or other-version pack or catalogue adds no ships.
    /// </summary>
    internal static ShipNameIndex Parse(string? namePack, string? displayCatalog)
    {
        var index = new ShipNameIndex();
        if (namePack is { Length: <= 4 * 1024 * 1024 })
        {
            using var pack = JsonDocument.Parse(namePack, new JsonDocumentOptions { MaxDepth = 8 });
            if (pack.RootElement.TryGetProperty("schemaVersion", out var version) && version.GetInt32() == 1)
                foreach (var ship in pack.RootElement.GetProperty("ships").EnumerateArray())
                    if (ship.GetProperty("key").GetString()?.Trim() is { Length: > 0 } key)
                        index.Add(new((ship.TryGetProperty("en", out var en) ? en.GetString()?.Trim() : null) is { Length: > 0 } name ? name : key, key));
        }
        if (displayCatalog is { Length: <= 4 * 1024 * 1024 })
        {
            var lines = displayCatalog.Split('\n');
            var column = Array.IndexOf(lines[0].TrimEnd('\r').TrimStart('\uFEFF').Split('\t'), "英文飞船名");
            foreach (var line in column < 0 ? [] : lines.Skip(1))
                if (line.TrimEnd('\r').Split('\t') is { } cells && cells.Length > column && cells[column].Trim() is { Length: > 0 } name
                    && !index._byName.ContainsKey(Key(name)))
                    index.Add(new(name, null));
        }
        return index;
    }

    private void Add(ShipNameEntry entry)
    {
        if (entry.RuntimeId is { } runtime) _byRuntime[runtime] = entry;
        _byName[Key(entry.EnglishName)] = entry;
    }

    /// <summary>
    /// The ship of runtime id or English name <paramref name="value"/>, or null.
    /// </summary>
    internal ShipNameEntry? Find(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null
            : _byRuntime.GetValueOrDefault(value.Trim()) ?? _byName.GetValueOrDefault(Key(value));

    private static string Key(string value) => string.Concat(value.Where(char.IsLetterOrDigit)).ToUpperInvariant();
}
