namespace GarreRa.Desktop;

/// <summary>The scene each overlay module renders, and the identity of the chat it reads.</summary>
internal sealed record OverlayModulePresentation(
    OverlayModuleScene Members,
    OverlayModuleScene Notice,
    OverlayModuleScene Overview,
    OverlayModuleScene Chat,
    OverlayModuleScene Events,
    string ChatIdentity);
