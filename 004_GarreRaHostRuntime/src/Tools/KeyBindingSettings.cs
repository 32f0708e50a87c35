/*
 * Positional records describe key bindings as a tree: defaults carry a version and a list of maps,
 * each map holds named actions, and each action holds its bindings.
 */
namespace GarreRa.HostRuntime.Tools;

internal sealed record KeyBindingAction(
    string Name,
    IReadOnlyList<KeyBinding> Bindings,
    string? LabelKey = null,
    string? LocalizedName = null,
    string? EnglishName = null);

internal sealed record KeyBindingMap(
    string Name,
    IReadOnlyList<KeyBindingAction> Actions,
    string? LabelKey = null,
    string? LocalizedName = null,
    string? EnglishName = null);

internal sealed record KeyBindingDefaults(
    string Version,
    IReadOnlyList<KeyBindingMap> Maps,
    string? Release = null);

/// <summary>
/// Only the first six values must be given; NamesState defaults to "unused", LocalizationFallback
/// to false, and every other optional value to null.
/// </summary>
internal sealed record KeyBindingsSnapshot(
    string State,
    string Channel,
    string Path,
    DateTimeOffset? ModifiedAt,
    string DefaultsVersion,
    IReadOnlyList<KeyBindingMap> Maps,
    string NamesState = "unused",
    string? NamesPath = null,
    string? DefaultsRelease = null,
    IReadOnlyList<string>? Localizations = null,
    string? Localization = null,
    bool LocalizationFallback = false);
