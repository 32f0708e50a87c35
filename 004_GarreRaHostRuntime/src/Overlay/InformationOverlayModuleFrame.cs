using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Where each module of a preset reads from at one moment, for the owner and generation it was
/// captured under; the chat module also lists its chat sources.
/// </summary>
public sealed record InformationOverlayModuleFrame(
    string OwnerKey,
    long Generation,
    IReadOnlyDictionary<OverlaySourceModule, InformationOverlayModuleContent> Modules)
{
    /// <summary>
    /// Resolves every module of <paramref name="sources"/> against <paramref name="context"/>. A
    /// module the settings hide reads nothing ("module_hidden"); a module whose source differs
    /// from the preset's shows a source label; a saved snapshot of a source is taken from
    /// <paramref name="snapshot"/> by its key. The frame counts only if
    /// <paramref name="isCurrent"/> holds before and after; otherwise the failure is
    /// "overlay.identity_unavailable".
    /// </summary>
    internal static InformationOverlayModuleReadResult TryCapture(
        OverlayPresetSources sources,
        OverlaySourceResolutionContext context,
        Func<string, InformationOverlaySourceSnapshot?> snapshot,
        Func<bool> isCurrent,
        Func<string, bool> reachable,
        IReadOnlySet<OverlaySourceModule>? visibleModules = null)
    {
        if (!isCurrent()) return new(null, "overlay.identity_unavailable");
        var preset = OverlayModuleSourceResolver.Resolve(sources.Binding, context, reachable);
        var requests = OverlayModuleSourceRequests.From(sources, context, null, new(!preset.Available), null,
            signedOut: false, roomAbsent: context.RoomCode is null);
        InformationOverlayModuleContent Content(OverlaySourceModule module, OverlaySourceBinding binding,
            IReadOnlyList<InformationOverlayModuleContent> chat)
        {
            var source = visibleModules?.Contains(module) == false
                ? new OverlayResolvedSource(binding.Mode, null, false, "module_hidden")
                : OverlayModuleSourceResolver.Resolve(binding, context, reachable);
            return new(source, source.Key is { } key ? snapshot(key)! : null!, source.Key != preset.Key) { ChatSources = chat };
        }
        var modules = new Dictionary<OverlaySourceModule, InformationOverlayModuleContent>();
        foreach (var module in Enum.GetValues<OverlaySourceModule>())
        {
            var chat = module == OverlaySourceModule.Chat
                ? sources.ChatSources.Select((binding, index) =>
                    requests.DescribeChat(index, Content(module, binding, []), context.OwnerKey)).ToArray()
                : [];
            modules[module] = requests.Describe(module, Content(module, requests.Binding(module), chat), context.OwnerKey);
        }
        return isCurrent() ? new(new(context.OwnerKey, context.Generation, modules)) : new(null, "overlay.identity_unavailable");
    }
}
