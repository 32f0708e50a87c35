namespace GarreRa.Desktop;

/// <summary>Which renderer draws the overlay skin. Value 2 is reserved.</summary>
internal enum OverlaySkinRenderKind
{
    Default = 0,
    NightShadow = 1,
    /// <summary>
    /// Numbers are explicit and skip 2. New kinds must keep existing values and leave 2 unused.
    /// </summary>
    Verdict = 3,
    Installed = 4,
    Visor = 5,
}

/// <summary>
/// Released is zero, so an unset state reads as Released.
/// </summary>
internal enum OverlaySkinPublicationState
{
    Released = 0,
    InDevelopment = 1,
    Archived = 2,
}

/// <summary>One module in the fleet command center layout.</summary>
internal enum OverlayCalmModule
{
    Squads,
    Members,
    Chat,
}

/// <summary>How the overview module lays out its location content.</summary>
internal enum OverlayOverviewLocationOrientation
{
    Horizontal,
    Vertical,
}

/// <summary>Module identity for the sidebar's visibility toggles.</summary>
[Flags]
internal enum OverlayModuleFlags
{
    /// <summary>
    /// None is zero and each module owns one distinct bit, so toggles combine with bitwise or.
    /// </summary>
    None = 0,
    Notice = 1 << 0,
    Overview = 1 << 1,
    Members = 1 << 2,
    Chat = 1 << 3,
    Events = 1 << 4,
}

/// <summary>Why a module currently has nothing to show.</summary>
internal enum OverlayModuleEmptyKind
{
    /// Data is still arriving.
    Syncing = 1,

    /// No data source is available now. This is never "nobody here".
    Unavailable = 0,
}

internal enum OverlayLocationMergePhase
{
    None,
    Provisional,
    Confirmed,
}
