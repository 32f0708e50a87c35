/*
 * Defines two records for a personal profile page: one describing its presentation, the other
 * carrying an edit.
 */
namespace GarreRa.Core.Profiles;

public sealed record PersonalProfilePagePresentationContract(
    int SchemaVersion,
    Dictionary<string,string> Origins,
    string SourceVersion
);

/// <summary>
/// Record equality compares EditedGroups by array reference, not by its contents.
/// </summary>
public sealed record PersonalProfilePageEditContract(
    long ExpectedRevision,
    string SourceVersion,
    string[] EditedGroups,
    int AvatarStyle,
    string WallpaperId,
    PersonalProfileContentContract Content
);
