using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

public sealed partial class HangarCloudSettingsStore
{
    /// <summary>
    /// The setting of <paramref name="owner"/>: <see cref="Default"/> when none was saved, and
    /// <see cref="Unreadable"/> (the copy off) for a file that is too large, of another account,
    /// version or integrity, or that cannot be read.
    /// </summary>
    public Settings Read(BridgeAccountContext owner)
    {
        var hash = OwnerHash(owner);
        lock (_gate)
        {
            try
            {
                var file = PathFor(hash);
                if (!Exists(_directory, true) || !Exists(file, false)) return Default;
                var bytes = File.ReadAllBytes(file);
                if (bytes.Length is 0 or > MaximumBytes) return Unreadable;
                var data = JsonSerializer.Deserialize<FileData>(bytes, Json);
                return data is { SchemaVersion: 1 } && data.OwnerHash == hash
                    && data.Integrity == Integrity(hash, data.Enabled, data.NoticeShown)
                    ? new(data.Enabled, data.NoticeShown) : Unreadable;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                return Unreadable;
            }
        }
    }
}
