using System.Text.Json.Serialization;

namespace GarreRa.Core.Overlay;

/// <summary>
/// Where a module of the information overlay reads from. Account bindings name a community of the
/// signed-in account (<see cref="CommunityCode"/>) and the account they were chosen under
/// (<see cref="OwnerKey"/>).
/// </summary>
public sealed record OverlaySourceBinding(OverlaySourceMode Mode, string? CommunityCode = null, string? OwnerKey = null)
{
    /// <summary>A preset binding that takes the account's own choice.</summary>
    public static OverlaySourceBinding Automatic { get; } = new(OverlaySourceMode.Automatic);

    /// <summary>
    /// A module binding that follows its preset's binding; it is the automatic mode, so a module
    /// left at it is not the preset's own.
    /// </summary>
    public static OverlaySourceBinding Follow => Automatic;

    /// <summary>
    /// A defined mode; an account binding names its community and account, any other binding
    /// names no account; codes and keys are 1 to 128 visible ASCII characters.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => Enum.IsDefined(Mode) &&
        (CommunityCode is null || Text(CommunityCode)) && (OwnerKey is null || Text(OwnerKey)) &&
        (Mode == OverlaySourceMode.Account ? CommunityCode is not null && OwnerKey is not null : OwnerKey is null);

    private static bool Text(string value) => value.Length is >= 1 and <= 128 && value.All(static c => c is > ' ' and < '\u007f');
}

/// <summary>
/// The sources of one overlay preset: the preset's own binding, per-module bindings (a module left
/// out follows the preset's binding) and the chat sources in order, the first of which the chat
/// module reads.
/// </summary>
public sealed record OverlayPresetSources(
    OverlaySourceBinding Binding,
    IReadOnlyDictionary<OverlaySourceModule, OverlaySourceBinding> Modules,
    IReadOnlyList<OverlaySourceBinding> ChatSources)
{
    public const int MaximumChatSources = 8;

    public static OverlayPresetSources Default { get; } =
        new(OverlaySourceBinding.Automatic, new Dictionary<OverlaySourceModule, OverlaySourceBinding>(), []);

    [JsonIgnore]
    public bool IsValid => Binding is { IsValid: true } && Modules is not null && ChatSources is not null &&
        Modules.All(static pair => Enum.IsDefined(pair.Key) && pair.Value is { IsValid: true }) &&
        ChatSources.Count <= MaximumChatSources && ChatSources.All(static source => source is { IsValid: true });
}
