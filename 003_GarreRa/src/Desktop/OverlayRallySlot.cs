namespace GarreRa.Desktop;

/// <summary>User-facing Rally sentence. It deliberately carries no server room, peer or routing fields.</summary>
internal sealed record OverlayRallySlot(
    Guid Id,
    string Title,
    string Body,
    string Hint,
    string ActiveLabel,
    DateTimeOffset ExpiresAt,
    bool Chinese,
    bool Traditional);
