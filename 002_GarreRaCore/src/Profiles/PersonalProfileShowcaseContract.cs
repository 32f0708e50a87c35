/*
 * Pairs a showcase identifier with a visibility flag; both properties are marked JsonRequired, so
 * System.Text.Json deserialization fails when either one is missing.
 */
using System.Text.Json.Serialization;

namespace GarreRa.Core.Profiles;

public sealed record PersonalProfileShowcaseContract
{
    public PersonalProfileShowcaseContract(
        string Id,
        bool IsVisible)
    {
        this.Id = Id;
        this.IsVisible = IsVisible;
    }

    [JsonRequired]
    public string Id { get; init; }

    [JsonRequired]
    public bool IsVisible { get; init; }
}
