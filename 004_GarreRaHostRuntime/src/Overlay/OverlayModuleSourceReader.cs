using GarreRa.Core.Overlay;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Reads the modules of a preset's sources for the signed-in account: the rosters its bindings
/// name (the official fleet for an organization binding, a joined community for a community
/// binding) are read from the account's readers, and each module is resolved against them. A
/// roster that cannot be read leaves its source unavailable.
/// </summary>
internal sealed class OverlayModuleSourceReader(
    Func<(BridgeAccountContext? Context, long Generation)> scope,
    IOverlayFleetReader? fleet,
    IOverlayCommunityReader? communities)
{
    internal async Task<InformationOverlayModuleReadResult> ReadAsync(InformationOverlayRuntimeWorkspace workspace, CancellationToken token)
    {
        if (workspace.HasInvalidConfiguration) return new(null, "overlay.workspace_invalid_preset");
        var (owner, generation) = scope();
        if (!workspace.UsesModuleSources || owner is null) return new(null, "overlay.identity_unavailable");
        var sources = workspace.Sources!;
        var ownerKey = BridgeAccountContextCodec.Format(owner);
        bool Current() => scope() == (owner, generation);
        OverlaySourceBinding[] bindings = [sources.Binding, .. sources.Modules.Values, .. sources.ChatSources];
        var snapshots = new Dictionary<string, InformationOverlaySourceSnapshot>();
        async Task<T?> Read<T>(Func<Task<T>> read) where T : class
        {
            try { return await read().ConfigureAwait(false); }
            catch (Exception) when (!token.IsCancellationRequested) { return null; }
        }
        OverlayCommunityTarget? organization = null;
        if (fleet is not null && bindings.Any(static b => b.Mode is OverlaySourceMode.Organization or OverlaySourceMode.Channel or OverlaySourceMode.Fleet))
        {
            organization = await Read(() => fleet.ReadFleetTargetAsync(owner, token)).ConfigureAwait(false);
            if (organization is not null &&
                await Read(() => fleet.ReadFleetContentAsync(owner, organization, static _ => { }, false, token)).ConfigureAwait(false) is { } content)
                snapshots["organization:" + organization.Code] = new(null, content);
        }
        var codes = bindings.Where(static b => b.Mode is OverlaySourceMode.Community or OverlaySourceMode.Account)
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
}
