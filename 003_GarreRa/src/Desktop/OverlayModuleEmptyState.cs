namespace GarreRa.Desktop;

/// <summary>
/// What a module shows when it has nothing to show: a headline of the given kind, an optional
/// detail, and, once expanded, the hint on where to change the source.
/// </summary>
internal sealed record OverlayModuleEmptyState(string Headline, OverlayModuleEmptyKind Kind)
{
    internal string? Detail { get; init; }
    internal bool Expanded { get; init; }
    internal string? Hint { get; init; }
}
