namespace GarreRa.Core.Overlay;

/// <summary>
/// A read of a remote overlay source that is still held, so the source counts as available until
/// <see cref="ExpiresAt"/> even while it does not answer.
/// </summary>
public sealed record OverlaySourceLease(DateTimeOffset ExpiresAt);

/// <summary>
/// What bindings resolve against: the owner and generation the overlay reads under, the time of
/// the read, the account's own choice (which an automatic preset takes), the party room and the
/// organization the player is in (null when none), and the remote reads held, by source key.
/// </summary>
public sealed record OverlaySourceResolutionContext(
    string OwnerKey,
    long Generation,
    DateTimeOffset Now,
    OverlaySourceBinding AccountChoice,
    string? RoomCode,
    string? OrganizationCode,
    IReadOnlyDictionary<string, OverlaySourceLease> Leases);

/// <summary>
/// Where one module reads from: the mode it resolved to, the source key ("local",
/// "room:&lt;code&gt;", "organization:&lt;code&gt;" or "community:&lt;code&gt;"; null when there is none),
/// and whether it can be read; UnavailableReason is "module_hidden", "room_unavailable",
/// "organization_unavailable", "account_changed", "no_source" or "source_unavailable".
/// </summary>
public sealed record OverlayResolvedSource(OverlaySourceMode Mode, string? Key, bool Available, string? UnavailableReason = null);

/// <summary>
/// How a preset's modules are planned: when the preset's own binding cannot be read from, its
/// modules fall back to the automatic choice.
/// </summary>
public sealed record OverlayModuleSourcePlan(bool PresetBindingUnavailable);

public static class OverlayModuleSourceResolver
{
    /// <summary>
    /// The modules the display settings show: notice, overview (the squads), members, chat, and
    /// events when event notifications are on.
    /// </summary>
    public static IReadOnlySet<OverlaySourceModule> VisibleModules(OverlayDisplaySettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var visible = new HashSet<OverlaySourceModule>();
        if (settings.ShowNotice) visible.Add(OverlaySourceModule.Notice);
        if (settings.ShowSquads) visible.Add(OverlaySourceModule.Overview);
        if (settings.ShowMembers) visible.Add(OverlaySourceModule.Members);
        if (settings.ShowChat) visible.Add(OverlaySourceModule.Chat);
        if (settings.ShowEventNotifications) visible.Add(OverlaySourceModule.Events);
        return visible;
    }

    /// <summary>
    /// Resolves <paramref name="binding"/>. An automatic binding takes the account's choice, and
    /// an automatic choice reads locally. The local source is always there; a remote one is
    /// available while it answers (<paramref name="reachable"/>) or a lease on it is still held.
    /// </summary>
    public static OverlayResolvedSource Resolve(OverlaySourceBinding binding, OverlaySourceResolutionContext context,
        Func<string, bool> reachable)
    {
        if (binding.Mode is OverlaySourceMode.Automatic or OverlaySourceMode.Auto) binding = context.AccountChoice;
        var mode = binding.Mode;
        OverlayResolvedSource Remote(string key)
        {
            var available = reachable(key) ||
                (context.Leases.TryGetValue(key, out var lease) && lease.ExpiresAt > context.Now);
            return new(mode, key, available, available ? null : "source_unavailable");
        }
        return mode switch
        {
            OverlaySourceMode.Automatic or OverlaySourceMode.Auto or OverlaySourceMode.Local => new(OverlaySourceMode.Local, "local", true),
            OverlaySourceMode.Room => context.RoomCode is { } room ? Remote("room:" + room) : new(mode, null, false, "room_unavailable"),
            OverlaySourceMode.Organization or OverlaySourceMode.Channel or OverlaySourceMode.Fleet => context.OrganizationCode is { } organization
                ? Remote("organization:" + organization) : new(mode, null, false, "organization_unavailable"),
            OverlaySourceMode.Account when binding.OwnerKey != context.OwnerKey => new(mode, null, false, "account_changed"),
            OverlaySourceMode.Account or OverlaySourceMode.Community => binding.CommunityCode is { } community
                ? Remote("community:" + community) : new(mode, null, false, "no_source"),
            _ => new(mode, null, false, "no_source"),
        };
    }
}
