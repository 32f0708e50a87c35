namespace GarreRa.Desktop;

/// <summary>The players of a scene as last read, whether that read is still syncing, and the scene itself.</summary>
internal sealed record OverlaySceneSnapshot(IReadOnlyList<PlayerRow> Players, bool Syncing, OverlaySceneContext Context);
