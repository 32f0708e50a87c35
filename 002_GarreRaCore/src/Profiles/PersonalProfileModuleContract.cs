using System.Text.Json.Serialization;

namespace GarreRa.Core.Profiles;

/// <summary>
/// One layout module of a personal profile. Order is the submission index, kept apart from the
/// client-supplied Position; -1 means unplaced. FavoriteShipIds is null for modules that hold no
/// ship picks.
/// </summary>
public sealed record PersonalProfileModuleContract(
    string Id,
    int Span,
    bool IsVisible,
    int Order,
    int Position = -1,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string[]? FavoriteShipIds = null);
