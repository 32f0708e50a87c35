/*
 * Immutable record bundling one overlay module's scene snapshot, optional command state, chat
 * messages and labels, plus init-only settings.
 */
namespace GarreRa.Desktop;
using GarreRa.Core;
using GarreRa.HostRuntime;

internal sealed record OverlayModuleScene(
    OverlaySceneSnapshot Scene,
    OverlayCommandState? Command,
    IReadOnlyList<OverlayChatMessage> Chat,
    string SourceLabel,
    bool Available,
    string Identity)
{
    internal string ResourceKey { get; init; }
    internal OverlayModuleEmptyState EmptyMessage { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not by its contents.
    /// </summary>
    internal IReadOnlyList<string> ChatSourceKeys { get; init; }
    internal bool OwnSource { get; init; }
}
