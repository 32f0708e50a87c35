namespace GarreRa.Desktop;

/// <summary>The fleet command shown over the roster; every part is absent when no command is set.</summary>
internal sealed record OverlayCommandState(
    string? Title,
    string? Body,
    string? Issuer,
    DateTimeOffset? IssuedAt,
    string? Target,
    string? Color);
