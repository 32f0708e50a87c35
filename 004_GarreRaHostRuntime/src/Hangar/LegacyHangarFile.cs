using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarreRa.Core.Hangar;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// The legacy hangar file picker of a host that shows no desktop file dialog: the file is the one
/// the request names, and a request that names none picks nothing.
/// </summary>
internal sealed class RequestedLegacyHangarFile(string? path) : ILegacyHangarFilePicker
{
    public Task<string?> PickAsync(string locale, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return Task.FromResult(path);
    }
}

/// <summary>
/// Reads a hangar file the older app saved: UTF-8 text, one ship a line as a JSON object
/// {instanceId, code, displayName, source, importedAt, syncedAt, imageMediaId, cropFocusX,
/// cropFocusY, cropZoom}; blank lines are skipped. A line that is no such ship, or repeats an
/// instance id, is kept with its issue and no ship, and makes the source partial.
/// </summary>
internal static class LegacyHangarFile
{
    private const int MaximumBytes = 4 * 1024 * 1024;

    internal const string IdentityNamespace = "garrera-legacy-hangar";

    /// <summary>
    /// State "cancelled" when no file was picked, "unreadable" when it is missing, empty, over 4 MiB
    /// or no UTF-8 text, else "read" with its rows.
    /// </summary>
    internal static LegacyHangarFileResult Read(string? path, BridgeAccountContext owner)
    {
        if (string.IsNullOrWhiteSpace(path)) return new("cancelled");
        byte[] bytes;
        string text;
        try
        {
            bytes = File.ReadAllBytes(path);
            if (bytes.Length is 0 or > MaximumBytes) return new("unreadable");
            text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or DecoderFallbackException)
        {
            return new("unreadable");
        }
        var rows = new List<LegacyHangarRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var raw = lines[index].TrimEnd('\r');
            if (raw.Trim().Length == 0) continue;
            var ship = Ship(raw);
            var issue = ship is null ? "invalidRow" : !seen.Add(ship.InstanceId) ? "duplicateInstance" : null;
            rows.Add(new(index + 1, raw, issue is null ? ship : null, issue));
        }
        var ships = rows.Where(static row => row.Ship is not null).Select(static row => row.Ship!).ToArray();
        return new("read", new(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            new(new(owner.Environment, owner.Authority, owner.Subject), IdentityNamespace,
                ships.Length == rows.Count ? MigrationSourceState.Complete : MigrationSourceState.Partial, ships),
            rows));
    }

    private static MigrationShip? Ship(string raw)
    {
        try
        {
            using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 4 });
            var row = document.RootElement;
            string Text(string name) => row.GetProperty(name).GetString() is { } value ? value.Trim() : throw new InvalidDataException();
            var (instance, code) = (Text("instanceId"), Text("code"));
            if (instance.Length is 0 or > 128 || code.Length is 0 or > 160) return null;
            return new(instance, new(code, Text("displayName"), Text("source"), row.GetProperty("importedAt").GetDateTimeOffset(),
                row.GetProperty("syncedAt").GetDateTimeOffset(), Text("imageMediaId"), row.GetProperty("cropFocusX").GetDouble(),
                row.GetProperty("cropFocusY").GetDouble(), row.GetProperty("cropZoom").GetDouble()));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException
            or FormatException or InvalidDataException)
        {
            return null;
        }
    }
}
