using GarreRa.Core.Presence;

namespace GarreRa.Desktop;

/// <summary>The presence a roster row shows, read from the raw values it carries.</summary>
internal static class PlayerPresencePresentation
{
    /// <summary>
    /// The live status wins over the online status; each is a presence name, read without regard
    /// to case. A row with neither recognized value is Missing.
    /// </summary>
    internal static PlayerPresenceKind Resolve(string? liveStatus, string? onlineStatus) =>
        Parse(liveStatus) ?? Parse(onlineStatus) ?? PlayerPresenceKind.Missing;

    private static PlayerPresenceKind? Parse(string? value) =>
        PlayerSessionStatePresentation.HasRecognizedValue(value) &&
        Enum.TryParse<PlayerPresenceKind>(value!.Trim(), true, out var kind) && Enum.IsDefined(kind) ? kind : null;
}

/// <summary>Whether a raw session value (location, ship, shard, status) carries anything.</summary>
internal static class PlayerSessionStatePresentation
{
    internal static bool HasRecognizedValue(string? value) => !string.IsNullOrWhiteSpace(value);
}

/// <summary>The key under which a roster row's preferences and paging state are kept.</summary>
internal static class OverlayRosterPreferenceIdentity
{
    /// <summary>The row's trimmed name; a blank name has no identity.</summary>
    internal static string? Resolve(PlayerRow player) =>
        string.IsNullOrWhiteSpace(player.Name) ? null : player.Name.Trim();
}
