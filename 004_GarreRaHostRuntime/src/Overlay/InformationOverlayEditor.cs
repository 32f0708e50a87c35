/*
 * Immutable records carry overlay editor content: the top-level record bundles a sample flag and
 * decoration text with member, event and chat sections.
 */
using System.Collections.Generic;

namespace GarreRa.HostRuntime.Overlay;

public sealed record InformationOverlayEditorContent(
    bool Sample,
    string Decoration,
    InformationOverlayEditorMembers Members,
    InformationOverlayEditorEvents Events,
    InformationOverlayEditorChat Chat);

/// <summary>
/// Record equality compares the two lists by reference, not by their items.
/// </summary>
public sealed record InformationOverlayEditorMembers(
    string Title,
    string YouAt,
    int Online,
    int InGame,
    int SameServer,
    string Page,
    IReadOnlyList<InformationOverlayEditorMember> Rows,
    IReadOnlyList<string> CountLabels);
