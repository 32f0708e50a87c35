namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// A community (or the official fleet) as the overlay shows it: its code, name and roster.
/// Record equality compares Members by list reference.
/// </summary>
public sealed record InformationOverlayCommunityContent(
    string Code,
    string Name,
    IReadOnlyList<InformationOverlayCommunityMember> Members);
