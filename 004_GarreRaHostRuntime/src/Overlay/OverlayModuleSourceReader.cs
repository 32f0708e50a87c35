using GarreRa.Core.Overlay;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Reads the modules of a preset's sources for the signed-in account: the rosters its bindings
/// name (the official fleet for an organization binding, a joined community for a community
/// binding) are read from the account's readers, and each module is resolved against them. A
/// roster that cannot be read leaves its source unavailable. While a preset binds a source to a
/// roster, the roster's changes are waited on so that the preset is read again when they come.
/// </summary>
internal sealed class OverlayModuleSourceReader(
    Func<(BridgeAccountContext? Context, long Generation)> scope,
    IOverlayFleetReader? fleet,
    IOverlayCommunityReader? communities,
    IOverlayCommunityChangeReader? communityChanges = null)
{
    internal async Task<InformationOverlayModuleReadResult> ReadAsync(InformationOverlayRuntimeWorkspace workspace, CancellationToken token)
    {
        if (workspace.HasInvalidConfiguration) return new(null, "overlay.workspace_invalid_preset");
        var (owner, generation) = scope();
        if (!workspace.UsesModuleSources || owner is null) return new(null, "overlay.identity_unavailable");
        var sources = workspace.Sources!;
        var ownerKey = BridgeAccountContextCodec.Format(owner);
        bool Current() => scope() == (owner, generation);
        var bindings = Bindings(sources);
        var snapshots = new Dictionary<string, InformationOverlaySourceSnapshot>();
        async Task<T?> Read<T>(Func<Task<T>> read) where T : class
        {
            try { return await read().ConfigureAwait(false); }
            catch (Exception) when (!token.IsCancellationRequested) { return null; }
        }
        OverlayCommunityTarget? organization = null;
        if (fleet is not null && bindings.Any(OfFleet))
        {
            organization = await Read(() => fleet.ReadFleetTargetAsync(owner, token)).ConfigureAwait(false);
            if (organization is not null &&
                await Read(() => fleet.ReadFleetContentAsync(owner, organization, static _ => { }, false, token)).ConfigureAwait(false) is { } content)
                snapshots["organization:" + organization.Code] = new(null, content);
        }
        var codes = bindings.Where(OfCommunity)
            .Select(static b => b.CommunityCode).OfType<string>().ToHashSet(StringComparer.Ordinal);
        if (communities is not null && codes.Count > 0)
        {
            foreach (var target in await Read(() => communities.ReadTargetsAsync(owner, token)).ConfigureAwait(false) ?? [])
            {
                if (codes.Contains(target.Code) &&
                    await Read(() => communities.ReadRosterAsync(owner, target, token)).ConfigureAwait(false) is { } content)
                    snapshots["community:" + target.Code] = new(null, content);
            }
        }
        var context = new OverlaySourceResolutionContext(ownerKey, generation, DateTimeOffset.UtcNow,
            workspace.TemporarySource?.ForScope(ownerKey, generation) ?? OverlaySourceBinding.Automatic, null, organization?.Code,
            new Dictionary<string, OverlaySourceLease>());
        return InformationOverlayModuleFrame.TryCapture(sources, context, key => snapshots.GetValueOrDefault(key), Current,
            snapshots.ContainsKey, OverlayModuleSourceResolver.VisibleModules(workspace.Settings));
    }

    /// <summary>
    /// The rosters whose changes the workspace's sources wait on for the signed-in account (the
    /// official fleet, the communities), or null when it binds none or no account is signed in.
    /// </summary>
    internal OverlayRosterWatch? Watch(InformationOverlayRuntimeWorkspace workspace)
    {
        var (owner, generation) = scope();
        if (owner is null || workspace.HasInvalidConfiguration || !workspace.UsesModuleSources) return null;
        var bindings = Bindings(workspace.Sources!);
        var watch = new OverlayRosterWatch(owner, generation, fleet is not null && bindings.Any(OfFleet),
            communityChanges is not null && bindings.Any(OfCommunity));
        return watch.Fleet || watch.Communities ? watch : null;
    }

    private static OverlaySourceBinding[] Bindings(OverlayPresetSources sources) =>
        [sources.Binding, .. sources.Modules.Values, .. sources.ChatSources];

    /// <summary>Whether a binding reads the official fleet's roster.</summary>
    private static bool OfFleet(OverlaySourceBinding binding) =>
        binding.Mode is OverlaySourceMode.Organization or OverlaySourceMode.Channel or OverlaySourceMode.Fleet;

    /// <summary>Whether a binding reads a joined community's roster.</summary>
    private static bool OfCommunity(OverlaySourceBinding binding) =>
        binding.Mode is OverlaySourceMode.Community or OverlaySourceMode.Account;

    /// <summary>
    /// Waits on the watched rosters' changes until the account changes or the token is cancelled,
    /// and calls <paramref name="changed"/> each time one moved; a failed wait is tried again
    /// after a pause.
    /// </summary>
    internal Task WatchAsync(OverlayRosterWatch watch, Action changed, CancellationToken token)
    {
        async Task Wait(Func<OverlayActivityCursor, Task<OverlayActivityCursor>> next)
        {
            var cursor = new OverlayActivityCursor();
            while (!token.IsCancellationRequested && scope() == (watch.Owner, watch.Generation))
            {
                try
                {
                    var moved = await next(cursor).ConfigureAwait(false);
                    if (moved != cursor && !token.IsCancellationRequested) changed();
                    cursor = moved;
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), token).ContinueWith(static _ => { }).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
            }
        }
        return Task.WhenAll(
            watch.Fleet ? Wait(cursor => fleet!.WaitFleetChangesAsync(watch.Owner, watch.Generation, cursor, token)) : Task.CompletedTask,
            watch.Communities ? Wait(cursor => communityChanges!.WaitForChangesAsync(watch.Owner, watch.Generation, cursor, token)) : Task.CompletedTask);
    }
}

/// <summary>The account and generation a preset's rosters are watched for, and which rosters.</summary>
internal sealed record OverlayRosterWatch(BridgeAccountContext Owner, long Generation, bool Fleet, bool Communities);
