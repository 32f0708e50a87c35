using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// <c>application-preferences.v1.json</c> under the data root, the file the first-use startup
/// reader takes as a sign of earlier use. Read failures of the file system throw; unreadable
/// content gives defaults marked "recoveredDefaults", which the next save replaces.
/// </summary>
internal sealed class ApplicationPreferencesStore : IApplicationPreferencesStore
{
    internal const string FileName = "application-preferences.v1.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
    };
    private readonly string _path;

    internal ApplicationPreferencesStore(string root) => _path = Path.Combine(Path.GetFullPath(root), FileName);

    public ApplicationPreferencesReadResult Load()
    {
        var bytes = LocalSettingsFile.Read(_path);
        if (bytes is null) return new(new(), "defaulted");
        try
        {
            var value = JsonSerializer.Deserialize<ApplicationPreferencesSnapshot>(bytes, Json);
            return value is { SchemaVersion: 1 } ? new(value, "ready") : new(new(), "recoveredDefaults");
        }
        catch (JsonException) { return new(new(), "recoveredDefaults"); }
    }

    public void Save(ApplicationPreferencesSnapshot snapshot) =>
        LocalSettingsFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(snapshot, Json));
}
