using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// The signed-in state as the front end sees it. State is "signedIn" or "signedOut" (or
/// "restoring" while a stored session is being restored); Context is null when no account is
/// active, and then the response carries no context.
/// </summary>
internal sealed record AccountBridgeSessionProjection(
    string State,
    string? DisplayName,
    string? AvatarUrl,
    string? AvatarImageData,
    string? MaskedAccount,
    BridgeAccountContext? Context)
{
    internal static AccountBridgeSessionProjection SignedOut { get; } = new("signedOut", null, null, null, null, null);
}

/// <summary>
/// The own profile with its source ("remote", "cache") and the directories the editor offers.
/// </summary>
internal sealed record AccountBridgeProfileProjection(
    object? Profile,
    string Source,
    DateTimeOffset? CachedAtUtc,
    DateTimeOffset? ObservedAtUtc,
    IReadOnlyList<string> Locales,
    IReadOnlyList<AccountBridgeTimeZone> TimeZones);

internal sealed record AccountBridgeTimeZone(string Id, string Label, string Offset, int OffsetMinutes);

/// <summary>
/// A preference patch; each field is either left unspecified or set (null clears it).
/// </summary>
internal sealed record AccountBridgePreferencePatch(AccountBridgePatchField Locale, AccountBridgePatchField TimeZone)
{
    internal bool IsEmpty => !Locale.IsSpecified && !TimeZone.IsSpecified;
}

internal readonly record struct AccountBridgePatchField(bool IsSpecified, string? Value)
{
    internal static AccountBridgePatchField Unspecified => default;
    internal static AccountBridgePatchField Set(string? value) => new(true, value);
}
