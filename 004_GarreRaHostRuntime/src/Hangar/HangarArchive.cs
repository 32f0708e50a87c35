/*
 * Converts a local hangar snapshot into a versioned JSON document and back. FromSnapshot and
 * ToShip project the snapshot's ships and former ships, and Serialize writes them with the shared
 * Json options. Parse reads a JsonElement with those same options, then checks the version, null
 * entries and timestamps. Every failure ends as a LocalHangarStoreException with code
 * "hangar.archive_invalid". ToLocal maps an archived ship back into the local shape.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core;

namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// 账号馆藏存档：本机馆藏快照的可序列化投影。
///
/// 外层留了 <see cref="SchemaVersion"/>，读回时版号不符的存档一律拒绝读；
/// 条目为空、或时间戳超前本机时钟的存档同样被拒绝。
/// </summary>
public static class HangarArchive
{
    /// <summary>当前存档版本号；读回时版本号不同的存档一律被挡下。</summary>
    public const int SchemaVersion = 1;

    /// <summary>存档大小的兜底上限。</summary>
    public const int MaximumBytes = 2 * 1024 * 1024;

    /// <summary>快照里的本机字段（图片、图片裁切）不进存档。</summary>
    public static HangarArchive.Document FromSnapshot(LocalHangarSnapshot snapshot) => new(
        SchemaVersion,
        snapshot.Partial,
        snapshot.Ships.Select(ToShip).ToArray(),
        snapshot.FormerShips?.Select(ToShip).ToArray(),
        snapshot.InventorySavedAt ?? snapshot.SavedAt);

    /// <summary>
    /// Arguments are positional. Reordering the parameters of Ship or LocalHangarShip would
    /// silently swap same-typed strings such as Title and Liner.
    /// </summary>
    private static HangarArchive.Ship ToShip(LocalHangarShip ship) => new(
        ship.Id,
        ship.PledgeKey,
        ship.Title,
        ship.Liner,
        ship.AcquiredText,
        ship.AddedAt,
        ship.RemovedAt,
        ship.IsFavorite,
        ship.Nickname,
        ship.Notes);

    /// <summary>
    /// Uses the same Json options that Parse reads with, so property naming matches in both
    /// directions. No validation happens on write.
    /// </summary>
    public static byte[] Serialize(HangarArchive.Document document) =>
        JsonSerializer.SerializeToUtf8Bytes(document, Json);

    /// <summary>读回存档并校验：不是对象、版本号不符、含空条目或时间戳不合理时抛 <see cref="LocalHangarStoreException"/>。</summary>
    public static HangarArchive.Document Parse(JsonElement archive)
    {
        // Arrays, strings and JSON null are rejected before deserialization is attempted.
        if (archive.ValueKind != JsonValueKind.Object)
        {
            throw new LocalHangarStoreException("hangar.archive_invalid", "The account hangar copy is not usable.", null);
        }

        HangarArchive.Document? document;
        try
        {
            // A missing JsonRequired property or an unknown member raises JsonException here.
            document = archive.Deserialize<HangarArchive.Document>(Json);
        }
        catch (JsonException exception)
        {
            // The serializer's exception is kept as the inner exception; callers see the same code
            // and message as for other failures.
            throw new LocalHangarStoreException("hangar.archive_invalid", "The account hangar copy is not usable.", exception);
        }

        // 时间戳不得超前本机时钟 10 分钟以上，移除时刻不得早于入库时刻。
        var now = DateTimeOffset.UtcNow;
        // Ten minutes of slack allows for clock skew. With now at 12:00 UTC, an AddedAt of 12:09
        // passes and one of 12:11 is rejected.
        var latest = now.AddMinutes(10);
        // Ships must be present and non-null. An empty Ships list passes, and only null elements
        // are rejected. A RemovedAt earlier than AddedAt fails. A null InventorySavedAt compares
        // as false and passes.
        if (document is { SchemaVersion: SchemaVersion, Ships: not null }
            && !document.Ships.Any(s => s is null)
            && !(document.FormerShips?.Any(s => s is null) ?? false)
            && !document.Ships.Concat(document.FormerShips ?? Array.Empty<Ship>()).Any(s =>
                s.AddedAt > latest
                || s.RemovedAt is { } removed && (removed > latest || removed < s.AddedAt))
            && !(document.InventorySavedAt > latest))
        {
            return document;
        }

        // A wrong version, a null entry and a bad timestamp all produce the same exception, with
        // no inner cause.
        throw new LocalHangarStoreException("hangar.archive_invalid", "The account hangar copy is not usable.", null);
    }

    /// <summary>还原成本机馆藏形状，时刻归一到 UTC；图片与裁切存档不带。</summary>
    internal static LocalHangarShip ToLocal(HangarArchive.Ship ship) => new(
        ship.Id,
        ship.PledgeKey,
        ship.Title,
        ship.Liner,
        ship.AcquiredText,
        ship.AddedAt.ToUniversalTime(),
        null,
        null,
        ship.RemovedAt?.ToUniversalTime(),
        ship.IsFavorite,
        ship.Nickname,
        ship.Notes);

    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive property matching on read. The
    /// same instance is used for both Serialize and Parse.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // 读时拒绝未知字段，不静默丢弃。
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        // 存档只有三层深，留些余量。
        MaxDepth = 8,
    };

    /// <summary>一条馆藏：本机 <see cref="LocalHangarShip"/> 的可序列化投影。</summary>
    public sealed record Ship(
        [property: JsonRequired] string Id,
        [property: JsonRequired] string PledgeKey,
        [property: JsonRequired] string Title,
        string Liner,
        string AcquiredText,
        [property: JsonRequired] DateTimeOffset AddedAt,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? RemovedAt = null,
        // 缺省时不写。
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsFavorite = false,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Nickname = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Notes = null);

    /// <summary>馆藏存档本体；FormerShips 与 InventorySavedAt 缺省时不写。</summary>
    public sealed record Document(
        [property: JsonRequired] int SchemaVersion,
        [property: JsonRequired] bool Partial,
        [property: JsonRequired] IReadOnlyList<Ship> Ships,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<Ship>? FormerShips = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? InventorySavedAt = null);
}
