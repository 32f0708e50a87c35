/*
 * Records describing one overlay module's content: the resolved source, its snapshot, whether to
 * label it, nested chat sources that callers must set, and display details.
 */
using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

public sealed record InformationOverlayModuleContent(
    OverlayResolvedSource Source,
    InformationOverlaySourceSnapshot Snapshot,
    bool ShowSourceLabel)
{
    public required IReadOnlyList<InformationOverlayModuleContent> ChatSources { get; init; }

    public InformationOverlayModuleSourceDisplay Display { get; init; } =
        InformationOverlayModuleSourceDisplay.None;
}

public sealed record InformationOverlayModuleSourceDisplay(
    string? Name,
    bool OwnSource,
    bool SignedOut,
    bool RoomAbsent = false)
{
    /// <summary>
    /// Default for Display: it has no name and every flag is false.
    /// </summary>
    public static InformationOverlayModuleSourceDisplay None { get; } = new(null, false, false);
}
