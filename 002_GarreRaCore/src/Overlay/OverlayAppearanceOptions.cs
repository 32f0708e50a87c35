using System.Text.Json;

namespace GarreRa.Core.Overlay;

/// <summary>
/// Per-appearance options of the information overlay, kept as the JSON document
/// <c>{"version":1,"profiles":{"&lt;id&gt;":{"version":1,"values":{…}}}}</c>. Only the frame is
/// checked here; what a profile's values mean is up to the appearance that owns it. Two options
/// are equal when their JSON text is.
/// </summary>
public sealed record OverlayAppearanceOptions
{
    public static OverlayAppearanceOptions Empty { get; } = Parse("""{"version":1,"profiles":{}}""");

    private OverlayAppearanceOptions(string json) => Json = json;

    /// <summary>The document as compact JSON text.</summary>
    public string Json { get; }

    public JsonElement ToElement()
    {
        using var document = JsonDocument.Parse(Json);
        return document.RootElement.Clone();
    }

    /// <summary>The profile's <c>{"version":1,"values":{…}}</c>, or null when it has none.</summary>
    public JsonElement? Profile(string id) =>
        ToElement().GetProperty("profiles").TryGetProperty(id, out var profile) ? profile : null;

    /// <summary>
    /// Throws <see cref="FormatException"/> unless the text is exactly that frame: version 1, and
    /// profiles named by 1 to 64 ASCII letters, digits, '-' or '_', each with version 1 and an
    /// object of values.
    /// </summary>
    public static OverlayAppearanceOptions Parse(string json)
    {
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException error) { throw new FormatException("Invalid appearance options.", error); }
        if (!Exact(root, "profiles", "version") || !One(root.GetProperty("version")) ||
            root.GetProperty("profiles").ValueKind != JsonValueKind.Object ||
            root.GetProperty("profiles").EnumerateObject().Any(profile => !Id(profile.Name) ||
                !Exact(profile.Value, "values", "version") || !One(profile.Value.GetProperty("version")) ||
                profile.Value.GetProperty("values").ValueKind != JsonValueKind.Object) ||
            root.GetProperty("profiles").EnumerateObject().Select(profile => profile.Name).Distinct(StringComparer.Ordinal).Count()
                != root.GetProperty("profiles").EnumerateObject().Count())
            throw new FormatException("Invalid appearance options.");
        return new(JsonSerializer.Serialize(root));
    }

    private static bool Exact(JsonElement value, params string[] names) => value.ValueKind == JsonValueKind.Object &&
        value.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(names, StringComparer.Ordinal);

    private static bool One(JsonElement value) => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) && number == 1;

    private static bool Id(string id) => id.Length is >= 1 and <= 64 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
