using System.Text.Json;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// A ship's names as the front end shows them; a name the ship name pack does not give is null.
/// </summary>
internal sealed record HangarShipName(string? EnglishName, string? ChineseName, string? TraditionalChineseName);

internal static partial class HangarShipNames
{
    private const string NamePack = "GarreRa.ShipNamePack.json";

    /// <summary>
    /// The ship name pack, keyed by ship key without regard to case: read once from the embedded
    /// resource, {"schemaVersion":1,"ships":[{"key","en","zhHans","zhHant"}]}. A build without the
    /// pack, a pack over 4 MiB or of another version knows no names.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, HangarShipName>> Names = new(() =>
    {
        var names = new Dictionary<string, HangarShipName>(StringComparer.OrdinalIgnoreCase);
        if (Resource(NamePack) is not { Length: <= 4 * 1024 * 1024 } text) return names;
        using var pack = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 8 });
        if (!pack.RootElement.TryGetProperty("schemaVersion", out var version) || version.GetInt32() != 1) return names;
        foreach (var ship in pack.RootElement.GetProperty("ships").EnumerateArray())
        {
            string? Name(string field) => ship.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 } name ? name.Trim() : null;
            if (Name("key") is { } key) names[key] = new(Name("en"), Name("zhHans"), Name("zhHant"));
        }
        return names;
    });

    /// <summary>
    /// The names of the ship <paramref name="model"/> (its key, trimmed); all null when the pack
    /// does not know it.
    /// </summary>
    internal static HangarShipName Lookup(string model) =>
        Names.Value.GetValueOrDefault(model.Trim()) ?? new(null, null, null);

    /// <summary>
    /// The text of the embedded resource <paramref name="name"/> of this assembly, or null when the
    /// build carries none.
    /// </summary>
    internal static string? Resource(string name)
    {
        using var stream = typeof(HangarShipNames).Assembly.GetManifestResourceStream(name);
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
