using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Onboarding;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Tools;

namespace GarreRa.HostRuntime.Host;

/// <summary>
/// What the Windows desktop part (003) hands to the start: its notification cards, celebration
/// cards, in-game hangar card, global menu hotkey, native overlay observation, overlay usage, own
/// health reading and file dialogs.
/// Each is optional; the Linux start passes <see cref="None"/>, and the owners then report the
/// part unavailable or use their own fallback (no dialog, no native overlay).
/// </summary>
public sealed record DesktopParts
{
    public static DesktopParts None { get; } = new();

    public IDesktopNotificationSink? Notifications { get; init; }

    /// <summary>Celebration cards, for the achievement runtime's celebration delivery.</summary>
    public IAchievementCelebrationSink? Celebrations { get; init; }

    public IExecHangarGameOverlaySink? ExecHangarOverlay { get; init; }

    /// <summary>Creates the global menu hotkey runtime, given what a press of a registration calls.</summary>
    public Func<Func<MenuHotkeyRegistration, bool>, IMenuHotkeyRuntime>? MenuHotkey { get; init; }

    public INativeOverlayObservationReader? OverlayObservation { get; init; }

    /// <summary>The in-game information overlay, synced with the overlay workspace.</summary>
    public IInformationOverlayRuntime? Overlay { get; init; }

    /// <summary>The in-game information overlay's open time, for the usage heartbeat.</summary>
    public IInformationOverlayUsageMeter? OverlayUsage { get; init; }

    public IFirstUseLogPicker? LogPicker { get; init; }

    public ILegacyHangarFilePicker? LegacyHangarPicker { get; init; }

    /// <summary>Creates an image picker; each owner (community logo, ship image, idea image) takes its own.</summary>
    public Func<ICommunityLogoPicker>? LogoPicker { get; init; }

    /// <summary>
    /// Creates the own health reading, given the journal of the running game's events that the
    /// host's game event feed fills (its life context: dead, downed).
    /// </summary>
    public Func<Support.LocalGameEventJournal, IDisposable>? HealthReading { get; init; }

    /// <summary>
    /// Whether the overlay is in eligible normal use of the pet appearance, as the overlay runtime
    /// reports it; it feeds the pet decoration progress.
    /// </summary>
    public Func<bool>? AppearanceUse { get; init; }
}
