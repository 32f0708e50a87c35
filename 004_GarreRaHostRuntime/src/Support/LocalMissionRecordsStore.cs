/*
 * Keeps one account's mission records as a JSON snapshot in a directory. It also keeps a backup
 * copy and a lock file that stays open for the life of the instance. Reads fall back from the main
 * file to the backup, then to an empty snapshot, and every record passes through Normalize. Merge
 * folds incoming rows into the stored ones with MergeFields, caps the total, saves the old
 * snapshot as the backup, then replaces the main file through a temporary file. Directories and
 * files that are reparse points are refused before use.
 */
namespace GarreRa.HostRuntime.Support;

using System.Text.Json;

internal sealed class LocalMissionRecordsStore : IDisposable
{
    internal const string FileName = "records.json";
    /// <summary>
    /// Cap on records kept; Merge drops the oldest beyond it and counts them in Dropped, and
    /// TryRead rejects a file holding more.
    /// </summary>
    internal const int MaximumRecords = 20000;
    /// <summary>
    /// 16 MiB; larger files are not read and larger snapshots are not written.
    /// </summary>
    private const long MaximumBytes = 16777216;

    private readonly string _path;
    /// <summary>
    /// Opened with FileShare.None, so a second store on the same directory fails to open the lock
    /// file while this one lives; DeleteOnClose removes it on Dispose.
    /// </summary>
    private readonly FileStream _lease;

    internal LocalMissionRecordsStore(string directory)
    {
        // The tree is checked before CreateDirectory so no directory is created through a reparse
        // point.
        CheckTree(directory);
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, FileName);
        CheckFiles();
        _lease = new(_path + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
    }

    internal MissionRecordsSnapshot Read()
    {
        CheckFiles();
        // An invalid main file falls back to the backup, and if both are missing or invalid the
        // result is an empty snapshot with nothing dropped.
        return TryRead(_path) ?? TryRead(_path + ".bak")
            ?? new([], 0);
    }

    private static MissionRecordsSnapshot? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > MaximumBytes) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var value = JsonSerializer.Deserialize<MissionRecordsSnapshot>(stream, Json);
            // The whole file is rejected when any record fails Normalize or two records normalize
            // to the same mission id.
            if (value is null || value.Records is null || value.Dropped < 0 ||
                value.Records.Length > MaximumRecords ||
                value.Records.Any(r => r is null || Normalize(r) is null) ||
                value.Records.Select(r => Normalize(r)!.MissionId).Distinct().Count() != value.Records.Length)
                return null;
            return value with { Records = [.. value.Records.Select(r => Normalize(r)!)] };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException) { return null; }
    }

    internal MissionRecordsMergeResult Merge(IEnumerable<LocalMissionRecord> incoming, Func<bool> current)
    {
        var existing = Read();
        var rows = existing.Records.ToDictionary(r => r.MissionId, StringComparer.Ordinal);
        // Invalid incoming rows are dropped; rows for one mission are folded earliest CompletedAt
        // first, then by Source, so the result doesn't depend on input order.
        var normalized = incoming
            .Select(Normalize).OfType<LocalMissionRecord>()
            .GroupBy(r => r.MissionId)
            .Select(g => g.OrderBy(r => r.CompletedAt).ThenBy(r => r.Source, StringComparer.Ordinal)
                .Aggregate(MergeFields))
            .ToArray();
        // Counted before the loop below adds them; the rest of normalized are reported as already
        // known.
        var missing = normalized.Count(r => !rows.ContainsKey(r.MissionId));
        foreach (var row in normalized)
            rows[row.MissionId] = rows.TryGetValue(row.MissionId, out var first) ? MergeFields(first, row) : row;
        // E.g. 19,990 stored plus 15 new missions gives 20,005 rows, so 5 are dropped: those with
        // the earliest CompletedAt, ties broken by MissionId.
        var dropped = Math.Max(0, rows.Count - MaximumRecords);
        var final = new MissionRecordsSnapshot(
            [.. rows.Values.OrderBy(r => r.CompletedAt)
                .ThenBy(r => r.MissionId, StringComparer.Ordinal).TakeLast(MaximumRecords)],
            existing.Dropped + dropped);
        CheckFiles();
        // The backup is replaced only when the main file is valid, so existing is then the main
        // file's content and a damaged main file never overwrites the backup.
        if (TryRead(_path) is not null) WriteAtomic(_path + ".bak", existing, current);
        WriteAtomic(_path, final, current);
        return new(missing, normalized.Length - missing);
    }

    /// <summary>
    /// Fields not set below keep first's value, so MissionId, CompletedAt and Source come from the
    /// earlier row of a group or from the stored row.
    /// </summary>
    internal static LocalMissionRecord MergeFields(LocalMissionRecord first, LocalMissionRecord next)
    {
        var joined = MergeFlag(first.Joined, next.Joined);
        var fromStart = first.Joined == true ? first.JoinedFromStart : null;
        var nextFromStart = next.Joined == true ? next.JoinedFromStart : null;
        // When the two sides differ in Joined (null counting as false), AcceptedAt takes the
        // joined side's time; otherwise it takes the earlier one. For example, first unjoined at
        // 10:00 and next joined at 10:05 gives 10:05, while both joined gives 10:00.
        // JoinedFromStart is null unless joined, and true only if every joined side that has a
        // value says true; Teammates takes the larger count.
        return first with
        {
            DefinitionId = Choose(first.DefinitionId, next.DefinitionId),
            ContractCode = Choose(first.ContractCode, next.ContractCode),
            AcceptedAt = (first.Joined ?? false) != (next.Joined ?? false) &&
                (first.Joined == true ? first.AcceptedAt : next.AcceptedAt) is { } chosen
                ? chosen
                : first.AcceptedAt is { } a && next.AcceptedAt is { } b ? a < b ? a : b
                : first.AcceptedAt ?? next.AcceptedAt,
            Joined = joined,
            Team = MergeFlag(first.Team, next.Team),
            JoinedFromStart = joined == true
                ? fromStart is { } x && nextFromStart is { } y ? x && y : (fromStart ?? nextFromStart)
                : null,
            Teammates = first.Teammates is { } i && next.Teammates is { } j
                ? Math.Max(i, j)
                : (first.Teammates ?? next.Teammates)
        };
    }

    /// <summary>
    /// True wins, then false over null: (null, false) gives false, (false, true) gives true.
    /// </summary>
    private static bool? MergeFlag(bool? a, bool? b) => a == true || b == true ? true : a ?? b;
    /// <summary>
    /// Prefers a present value, and of two the ordinally smaller, so the result is the same in
    /// either argument order.
    /// </summary>
    private static string? Choose(string? a, string? b) => a is null ? b : b is null ? a
        : string.CompareOrdinal(a, b) <= 0 ? a : b;

    internal static LocalMissionRecord? Normalize(LocalMissionRecord row)
    {
        // A record needs a non-empty GUID mission id, a set completion time and a source of live
        // or import; otherwise it is discarded.
        if (!Guid.TryParse(row.MissionId, out var mission) || mission == Guid.Empty ||
            row.CompletedAt == default || row.Source is not ("live" or "import")) return null;
        var definition = Clean(row.DefinitionId);
        // A GUID definition id is rewritten in D format and the empty GUID becomes null; other
        // cleaned text is kept as is.
        if (Guid.TryParse(definition, out var id))
            definition = id == Guid.Empty ? null : id.ToString("D");
        return row with
        {
            MissionId = mission.ToString("D"),
            DefinitionId = definition,
            ContractCode = Clean(row.ContractCode),
            AcceptedAt = row.AcceptedAt?.ToUniversalTime(),
            CompletedAt = row.CompletedAt.ToUniversalTime()
        };
    }

    /// <summary>
    /// Blank text, text over 256 characters or text containing any control character gives null;
    /// the length is checked before trimming.
    /// </summary>
    internal static string? Clean(string? text)
        => !string.IsNullOrWhiteSpace(text) && text.Length <= 256 && !text.Any(char.IsControl)
            ? text.Trim() : null;

    private static void WriteAtomic(
        string path, MissionRecordsSnapshot rows, Func<bool> current)
    {
        void Guard() { if (!current()) throw new OperationCanceledException(); }

        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Checked before writing and again before the move, so a write that is no longer
            // wanted leaves the target file unchanged.
            Guard();
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, rows, Json);
                // An oversized temporary file is removed by the finally block and the target is
                // left as it was.
                if (stream.Length > MaximumBytes) throw new IOException("Mission records size limit.");
                stream.Flush(true);
            }
            Guard();
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists; delete failures are
            // ignored.
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private void CheckFiles()
    {
        CheckTree(Path.GetDirectoryName(_path)!);
        // Missing files are allowed; an existing one that is a reparse point aborts with
        // IOException.
        foreach (var path in (string[])[_path, _path + ".bak", _path + ".lock"])
        {
            try
            {
                if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException();
            }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }

    private static void CheckTree(string path)
    {
        // Walks from the directory up to its root; any existing ancestor that is a reparse point
        // aborts.
        for (DirectoryInfo? item = new(path); item is not null; item = item.Parent)
        {
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException();
        }
    }

    public void Dispose() => _lease.Dispose();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { WriteIndented = true };
}
