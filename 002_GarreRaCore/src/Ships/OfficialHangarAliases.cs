/*
 * Builds a table of alias and runtime-id pairs, parsed once from an embedded JSON resource on
 * first use of the class; a missing resource, one over 64 KiB, or a schemaVersion other than 1
 * yields an empty table.
 */
using System.Linq;
using System.Text.Json;

namespace GarreRa.Core.Ships;

/// <summary>
/// Official hangar aliases read from the embedded resource.
/// </summary>
internal static class OfficialHangarAliases
{
    internal static readonly (string Alias, string RuntimeId)[] Entries = Load();

    private static (string Alias, string RuntimeId)[] Load()
    {
        using var stream = typeof(OfficialHangarAliases).Assembly.GetManifestResourceStream("GarreRa.HangarOfficialAliases.json");
        if (stream is null || stream.Length > 64 * 1024) return [];
        using var json = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 8 });
        var root = json.RootElement;
        // An entry without an alias or runtimeId property makes GetProperty throw, which surfaces
        // as a type initialization failure on first access.
        if (root.GetProperty("schemaVersion").GetInt32() != 1) return [];
        return root.GetProperty("entries")
            .EnumerateArray()
            .Select(entry => (entry.GetProperty("alias").GetString()!, entry.GetProperty("runtimeId").GetString()!))
            .ToArray();
    }
}
