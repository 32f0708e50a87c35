namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// One member row of the editor's preview: name, where they are, their presence and whether the
/// row is the player.
/// </summary>
public sealed record InformationOverlayEditorMember(string Name, string Location, string Presence, bool IsSelf);

/// <summary>
/// The editor preview's event notifications. Record equality compares Lines by list reference.
/// </summary>
public sealed record InformationOverlayEditorEvents(string Title, IReadOnlyList<string> Lines);

/// <summary>
/// The editor preview's chat. Record equality compares Lines by list reference.
/// </summary>
public sealed record InformationOverlayEditorChat(string Title, IReadOnlyList<string> Lines);
