using System;
using System.Windows;
using System.Windows.Media;

namespace GarreRa.Desktop;

/// <summary>
/// Immutable display data for one squad line in the overlay; the three computed visibilities below
/// are derived from IconVisibility and IsPartyRoomIcon, so each row shows at most one of the two
/// icon kinds.
/// </summary>
public sealed record OverlaySquadRow
{
    public OverlaySquadRow(
        string Name,
        string Icon,
        string DetailLine,
        string SummaryLine,
        Brush StatusBrush,
        string EmblemPath,
        Visibility IconVisibility,
        Visibility IconTextVisibility,
        bool IsPartyRoomIcon = false)
    {
        this.Name = Name;
        this.Icon = Icon;
        this.DetailLine = DetailLine;
        this.SummaryLine = SummaryLine;
        this.StatusBrush = StatusBrush;
        this.EmblemPath = EmblemPath;
        this.IconVisibility = IconVisibility;
        this.IconTextVisibility = IconTextVisibility;
        this.IsPartyRoomIcon = IsPartyRoomIcon;
    }

    public string Name { get; init; }

    public string Icon { get; init; }

    public string DetailLine { get; init; }

    public string SummaryLine { get; init; }

    public Brush StatusBrush { get; init; }

    public string EmblemPath { get; init; }

    public Visibility IconVisibility { get; init; }

    public Visibility IconTextVisibility { get; init; }

    public bool IsPartyRoomIcon { get; init; }

    /// <summary>
    /// Any IconVisibility other than Visible, including Hidden, collapses the icon; for example,
    /// Visible with IsPartyRoomIcon false gives Visible here and Collapsed for the party-room icon.
    /// </summary>
    public Visibility StandardIconVisibility => IconVisibility == Visibility.Visible && !IsPartyRoomIcon
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility PartyRoomIconVisibility => IconVisibility == Visibility.Visible && IsPartyRoomIcon
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// The emblem follows the standard icon and also needs a non-blank EmblemPath, so a party-room
    /// row or a whitespace path never shows it.
    /// </summary>
    public Visibility EmblemVisibility => StandardIconVisibility == Visibility.Visible &&
                                          !string.IsNullOrWhiteSpace(EmblemPath)
        ? Visibility.Visible
        : Visibility.Collapsed;
}

public sealed record OverlayMemberRow(
    string DisplayName,
    string Status,
    string Ship,
    string Location,
    Brush StatusBrush,
    string LocationToolTip)
{
    /// <summary>
    /// These internal init-only values are not constructor parameters, so they stay at their
    /// defaults unless they are set in an object initializer or a with expression.
    /// </summary>
    internal string Key { get; init; }
    internal GarreRa.Core.Presence.PlayerPresenceKind? Presence { get; init; }

    internal OverlayRosterGroup? Group { get; init; }

    internal DateTimeOffset? CueStartedAtUtc { get; init; }

    internal bool IsSelf { get; init; }
}
