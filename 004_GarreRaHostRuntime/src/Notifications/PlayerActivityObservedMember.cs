using GarreRa.Core.Presence;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// One member as a player activity observation saw it: its stable key, the name a card shows and
/// its presence at that moment.
/// </summary>
public sealed record PlayerActivityObservedMember(
    string MemberKey,
    string DisplayName,
    PlayerPresenceKind Presence);
