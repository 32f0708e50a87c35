namespace GarreRa.HostRuntime.Hangar;

/// <summary>
/// One ship of the local hangar. Image and ImageCrop are local fields that
/// <see cref="HangarArchive"/> leaves out of the archive; RemovedAt is set on a former ship.
/// </summary>
public sealed record LocalHangarShip(
    string Id,
    string PledgeKey,
    string Title,
    string Liner,
    string AcquiredText,
    DateTimeOffset AddedAt,
    string? Image,
    string? ImageCrop,
    DateTimeOffset? RemovedAt,
    bool IsFavorite,
    string? Nickname,
    string? Notes);
