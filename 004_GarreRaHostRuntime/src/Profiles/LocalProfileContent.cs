using System.Text.Json.Serialization;
using GarreRa.Core.Profiles;

namespace GarreRa.HostRuntime.Profiles;

/// <summary>
/// The content of the local personal profile. Showcases and AchievementShowcase are kept beside the
/// import journal, not in it; FieldStates maps a field name (modules, roles, interests, support,
/// favoriteShipIds) to its state.
/// </summary>
public sealed record LocalProfileContent(
    string? CallSign,
    string? Introduction,
    int AvatarStyle,
    string? WallpaperId,
    IReadOnlyList<LocalProfileLayout> Modules,
    IReadOnlyList<string> FavoriteShipIds,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LocalProfilePlayStyle? PlayStyle = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LocalProfileSchedule? Schedule = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool PreserveEmptyFields = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<PersonalProfileShowcaseContract>? Showcases = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? AchievementShowcase = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? MainRole = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyDictionary<string, string>? FieldStates = null);
