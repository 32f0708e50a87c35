using System.Globalization;

namespace GarreRa.Core.Overlay;

/// <summary>
/// Handles only the preview values that were written before 0.7.3.0 stopped exposing
/// them. The original legacy CSV file is not a backup: its non-Latin custom names must
/// not be overwritten by a fixed English label.
/// </summary>
public static class OverlayArchivedAppearanceMigration
{
    /// <summary>
    /// Index is the CSV column. ArchivedValueIndex is the numeric form the same value may be saved
    /// as. The first two entries must stay the skin fields because Replacements takes exactly two.
    /// </summary>
    private static readonly (
        string Field, int Index, string ArchivedValue, int ArchivedValueIndex, string RestoredValue)[] Fields =
    [
        ("skin", 43, "LagrangeWeave", 2, "Default"),
        ("requestedSkin", 72, "LagrangeWeave", 2, "Default"),
        ("theme", 10, "LagrangeWeave", 14, "Default"),
        ("startupTransitionStyle", 20, "LagrangeWeaveEquilibrium", 6, "BridgeTerminal"),
    ];

    /// <summary>
    /// Name matches ignore case and surrounding spaces. The numeric check parses the untrimmed
    /// value. A null value matches neither.
    /// </summary>
    public static bool IsArchivedValue(string field, string value)
        => Fields.Any(item => item.Field == field && (
            string.Equals(value?.Trim(), item.ArchivedValue, StringComparison.OrdinalIgnoreCase)
            || (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                && index == item.ArchivedValueIndex)));

    public static IReadOnlyDictionary<string, string> Replacements(Func<string, string?> valueOf)
    {
        // Prefer the v4 preview model. A legacy row usually has Skin == Theme. A normal
        // non-Latin custom skin is impossible once skin holds the old English token.
        var skinArchived = Fields.Take(2).Any(item => IsArchivedValue(item.Field, valueOf(item.Field)));
        // If either skin field holds an archived value, every listed field is restored, even
        // fields whose own value is not archived.
        return Fields
            .Where(item => skinArchived || IsArchivedValue(item.Field, valueOf(item.Field)))
            .ToDictionary(
                item => item.Field,
                item => item.RestoredValue,
                StringComparer.Ordinal);
    }

    internal static void MigrateCsv(string[] parts)
    {
        var replacement = Replacements(field =>
        {
            var data = Fields.First(item => item.Field == field);
            // A row too short to reach a column reports null, so that field never counts as
            // archived and is left unchanged.
            return parts.Length > data.Index ? parts[data.Index] : null;
        });
        foreach (var data in Fields)
            if (parts.Length > data.Index && replacement.TryGetValue(data.Field, out var restored))
                parts[data.Index] = restored;
    }
}
