using System.Text.Json.Serialization;

namespace GarreRa.Core.Profiles;

/// <summary>
/// Personal visibility and content update request.
/// Gameplay counters have a dedicated statistics-management contract.
/// </summary>
public sealed record PersonalProfileUpdateRequestContract
{
    /// <summary>
    /// Explicit constructor parameters double as the JSON creator, so incoming property names must
    /// match these parameter names.
    /// </summary>
    public PersonalProfileUpdateRequestContract(
        long ExpectedRevision,
        bool IsPublic,
        PersonalProfileContentContract Content)
    {
        this.ExpectedRevision = ExpectedRevision;
        this.IsPublic = IsPublic;
        this.Content = Content;
    }

    /// <summary>
    /// Revision the client last read; a stale value marks a conflicting update.
    /// </summary>
    public long ExpectedRevision { get; init; }
    public bool IsPublic { get; init; }
    public PersonalProfileContentContract Content { get; init; }
}
