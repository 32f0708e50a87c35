/*
 * Holds a role's display name, description, color and sort order.
 */
using System.Security.Cryptography;

namespace GarreRa.HostRuntime.Communities;

internal sealed record OfficialRoleMetadataValue(
    string DisplayName,
    string Description,
    string Color,
    int SortOrder);
