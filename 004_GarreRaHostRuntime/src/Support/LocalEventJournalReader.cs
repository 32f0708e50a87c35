using System.Text.Json;

namespace GarreRa.HostRuntime.Support;

/// <summary>
/// Reads the stored local event rows. The contract history of one account is
/// local-contract-history.v1.json in its folder, with the previous good copy beside it as .bak.
/// Rows older than Retention or more than five minutes ahead of now are left out, as the store
/// leaves them out when it writes.
/// </summary>
public sealed class LocalEventJournalReader(string? root, Func<DateTimeOffset> now, Action<string>? diagnostics)
{
    private const string ContractFile = "local-contract-history.v1.json";
    private const long MaximumBytes = 8_388_608;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static TimeSpan Retention { get; } = TimeSpan.FromDays(365);

    /// <summary>
    /// "ready" for a readable file, "missing" when none was written yet, "recovered" when only the
    /// backup could be read, and "unavailable" when neither could (or no folder is known). A null
    /// directory reads the root.
    /// </summary>
    public LocalEventJournalSnapshot ReadContract(string? directory)
    {
        if ((directory ?? root) is not { } folder)
        {
            return new("unavailable", []);
        }

        var path = Path.Combine(folder, ContractFile);
        if (!File.Exists(path))
        {
            return new("missing", []);
        }

        if (Read(path) is { } entries)
        {
            return new("ready", entries);
        }

        if (Read(path + ".bak") is { } backup)
        {
            diagnostics?.Invoke("contract history recovered from its backup");
            return new("recovered", backup);
        }

        diagnostics?.Invoke("contract history unreadable");
        return new("unavailable", []);
    }

    private LocalEventEntry[]? Read(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > MaximumBytes)
            {
                return null;
            }

            var rows = JsonSerializer.Deserialize<LocalEventEntry?[]>(stream, Json);
            if (rows is null || rows.Any(row => row is null || row.Id is null || row.Category is null ||
                row.EventType is null || row.Title is null || row.Detail is null))
            {
                return null;
            }

            var at = now();
            return rows.Select(row => row!)
                .Where(row => row.OccurredAt <= at.AddMinutes(5) && at - row.OccurredAt <= Retention)
                .DistinctBy(row => row.Id)
                .OrderBy(row => row.OccurredAt)
                .ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
