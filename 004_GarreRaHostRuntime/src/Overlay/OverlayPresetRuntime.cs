/*
 * Builds the overlay's per-module source choices and display labels, plus two helpers: a read that
 * is cancelled once its request stops being current, and a hashed member identifier derived from
 * an account id. OverlayModuleSourceRequests.From resolves which binding each module reads from.
 * Describe and DescribeChat then attach a display block to module content using those bindings.
 * Name prefers a saved snapshot's title and otherwise looks up a community name only for
 * unavailable account-bound sources of the same owner.
 */
using System.Security.Cryptography;
using System.Text;
using GarreRa.Core.Overlay;

namespace GarreRa.HostRuntime.Overlay;

public sealed record OverlayPresetTrigger(
    string OwnerKey,
    long Generation,
    string Source);

internal static class OverlayDemandRead
{
    internal static async Task<T> RunAsync<T>(
        Func<CancellationToken, Task<T>> read,
        Func<bool> isCurrent,
        CancellationToken token)
    {
        // The linked source lets either the caller's token or a lost "current" status cancel the
        // read through one token.
        using var pending = CancellationTokenSource.CreateLinkedTokenSource(token);
        if (!isCurrent()) pending.Cancel();
        pending.Token.ThrowIfCancellationRequested();
        // The monitor starts only after the first currency check passes, so a stale request never
        // begins reading.
        var monitor = MonitorAsync(isCurrent, pending);
        try
        {
            var result = await read(pending.Token).ConfigureAwait(false);
            pending.Token.ThrowIfCancellationRequested();
            // A request that went stale during the final polling gap is still rejected, even if
            // the read finished.
            if (!isCurrent()) throw new OperationCanceledException(pending.Token);
            return result;
        }
        finally
        {
            // Cancelling here ends the monitor's delay, and awaiting it keeps the background loop
            // from outliving this call.
            pending.Cancel();
            await monitor.ConfigureAwait(false);
        }
    }
    private static async Task MonitorAsync(Func<bool> isCurrent, CancellationTokenSource pending)
    {
        try
        {
            // isCurrent is polled every 100 ms, and the read is cancelled on the first false
            // result.
            do await Task.Delay(100, pending.Token).ConfigureAwait(false);
            while (isCurrent());
            pending.Cancel();
        }
        catch (OperationCanceledException) when (pending.IsCancellationRequested) { }
    }
}

public static class OverlayMemberIdentity
{
    public static string? FromAccountId(string? accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId)) return null;
        // The prefix is matched case-insensitively and stripped, and the rest is upper-cased
        // before hashing. For example, " account:abc " and "ABC" give the same member id.
        var account = accountId.Trim();
        if (account.StartsWith("account:", StringComparison.OrdinalIgnoreCase))
            account = account[8..];
        return "member:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(account.ToUpperInvariant())));
    }
}

internal sealed class OverlayModuleSourceRequests
{
    private readonly IReadOnlyDictionary<OverlaySourceModule, OverlaySourceBinding> _modules;
    private readonly IReadOnlyList<OverlaySourceBinding> _chat;
    private readonly IReadOnlySet<OverlaySourceModule> _own;
    private readonly Func<string, string?>? _communityName;
    private readonly bool _signedOut;
    private readonly bool _roomAbsent;
    private OverlayModuleSourceRequests(
        IReadOnlyDictionary<OverlaySourceModule, OverlaySourceBinding> modules,
        IReadOnlyList<OverlaySourceBinding> chat,
        IReadOnlySet<OverlaySourceModule> own,
        Func<string, string?>? communityName,
        bool signedOut,
        bool roomAbsent)
    {
        _modules = modules;
        _chat = chat;
        _own = own;
        _communityName = communityName;
        _signedOut = signedOut;
        _roomAbsent = roomAbsent;
    }
    internal static OverlayModuleSourceRequests From(
        OverlayPresetSources preset,
        OverlaySourceResolutionContext context,
        OverlaySourceBinding? temporaryChoice,
        OverlayModuleSourcePlan plan,
        Func<string, string?>? communityName,
        bool signedOut,
        bool roomAbsent)
    {
        // This is the fallback binding for modules left on Automatic. If the plan marks the preset
        // binding unavailable, it is forced to Automatic. Otherwise a temporary choice wins, then
        // the account choice when the preset itself is Automatic, then the preset's binding.
        var selectorBinding = plan.PresetBindingUnavailable
            ? OverlaySourceBinding.Automatic
            : temporaryChoice ?? (preset.Binding.Mode == OverlaySourceMode.Automatic
                ? context.AccountChoice : preset.Binding);
        var modules = new Dictionary<OverlaySourceModule, OverlaySourceBinding>();
        var own = new HashSet<OverlaySourceModule>();
        // Every enum value gets an entry, so lookups in Binding and Describe find a key for any
        // defined module. A module the preset does not list defaults to Follow.
        foreach (OverlaySourceModule module in Enum.GetValues<OverlaySourceModule>())
        {
            var bound = preset.Modules.GetValueOrDefault(module, OverlaySourceBinding.Follow);
            if (bound.Mode != OverlaySourceMode.Automatic) own.Add(module);
            modules[module] = bound.Mode == OverlaySourceMode.Automatic ? selectorBinding : bound;
        }
        // Explicit chat sources override the Chat module with the first source and mark Chat as
        // owned by the preset.
        if (preset.ChatSources.Count > 0)
        {
            own.Add(OverlaySourceModule.Chat);
            modules[OverlaySourceModule.Chat] = preset.ChatSources[0];
        }
        return new(modules, preset.ChatSources, own, communityName, signedOut, roomAbsent);
    }
    /// <summary>The binding <paramref name="module"/> reads from after the preset's choices.</summary>
    internal OverlaySourceBinding Binding(OverlaySourceModule module) => _modules[module];
    internal InformationOverlayModuleContent Describe(
        OverlaySourceModule module,
        InformationOverlayModuleContent content,
        string ownerKey) => content with
        {
            Display = new(Name(content, _modules[module], ownerKey), _own.Contains(module),
                _signedOut, _roomAbsent)
        };
    internal InformationOverlayModuleContent DescribeChat(
        int index,
        InformationOverlayModuleContent content,
        string ownerKey) => content with
        {
            Display = new(Name(content, index < _chat.Count ? _chat[index] : null, ownerKey),
                true, _signedOut, _roomAbsent)
        };
    private string? Name(
        InformationOverlayModuleContent content,
        OverlaySourceBinding? requested,
        string ownerKey)
    {
        // A saved snapshot owns its display name.
        if (content.Snapshot is { } snapshot)
            return Text(snapshot.Room?.Title ?? snapshot.Community?.Name);
        // The name lookup runs only for a source that is unavailable for a reason other than being
        // hidden, and only when the request is account-bound with a community code and belongs to
        // the same owner.
        if (!content.Source.Available
            && content.Source.UnavailableReason != "module_hidden"
            && requested?.Mode == OverlaySourceMode.Account
            && requested.CommunityCode is { } communityCode
            && requested.OwnerKey == ownerKey
            && _communityName is not null)
        {
            // A failing lookup produces no name instead of failing the whole description.
            try { return Text(_communityName(communityCode)); }
            catch { return null; }
        }
        return null;
    }
    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value)
        ? null : value.Trim();
}
