using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Presence;
using GarreRa.HostRuntime.Settings;

namespace GarreRa.HostRuntime.Privacy;

/// <summary>
/// The presence visibility the player chose on this device, in <c>privacy.v1.json</c> under the
/// data root; the live publication and the usage heartbeat read it. A missing or unreadable file
/// gives friends only at revision 0; file system failures throw.
/// </summary>
internal sealed class LocalPrivacyStore
{
    internal const string FileName = "privacy.v1.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 4,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };
    private static readonly PublicationVisibilitySnapshot Default = new(0, PlayerPresenceVisibilityMode.FriendsOnly);
    private readonly string _path;

    internal LocalPrivacyStore(string root) => _path = Path.Combine(Path.GetFullPath(root), FileName);

    internal PublicationVisibilitySnapshot ReadVisibility()
    {
        var bytes = LocalSettingsFile.Read(_path);
        if (bytes is null) return Default;
        try
        {
            var value = JsonSerializer.Deserialize<FileData>(bytes, Json);
            return value is { SchemaVersion: 1, Revision: > 0, Visibility: { } visibility } && Enum.IsDefined(visibility)
                ? new(value.Revision, visibility) : Default;
        }
        catch (JsonException) { return Default; }
    }

    private sealed record FileData(int SchemaVersion, long Revision, PlayerPresenceVisibilityMode? Visibility);
}

/// <summary>
/// The presence visibility the player chose, at the revision of the local privacy file that holds it.
/// </summary>
internal sealed record PublicationVisibilitySnapshot(long Revision, PlayerPresenceVisibilityMode Visibility);
