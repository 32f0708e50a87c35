/*
 * Turns a JSON preview frame into a draft of appearance id, display settings, layout, appearance
 * options, language and reduce-motion flag, and defines the contract a runtime uses to open,
 * update, renew, read placement states for and close live appearance preview sessions. Parse
 * checks the field set, size and value kinds before handing nested parts to the shared settings,
 * layout and options parsers. The scope wraps caller-supplied callbacks so that their exceptions
 * read as "not current" or "no viewport".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarreRa.Core.Overlay;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Overlay;
public sealed class InformationOverlayLivePreviewDraft
{
    private readonly InformationOverlayLayoutItem[] _layout;
    public string AppearanceId { get; }
    public OverlayDisplaySettings Settings { get; }
    public OverlayAppearanceOptions Options { get; }
    public string Language { get; }
    public bool ReduceMotion { get; }
    /// <summary>
    /// Each call builds new item instances, so the draft's stored array is never handed out.
    /// </summary>
    public IReadOnlyList<InformationOverlayLayoutItem> CopyLayout() =>
        _layout.Select(Copy).ToArray();
    private InformationOverlayLivePreviewDraft(string id, OverlayDisplaySettings settings, IReadOnlyList<InformationOverlayLayoutItem> layout, OverlayAppearanceOptions options, string language, bool reduced)
    { AppearanceId = id; Settings = settings; _layout = layout.Select(Copy).ToArray(); Options = options; Language = language; ReduceMotion = reduced; }
    public static InformationOverlayLivePreviewDraft Parse(JsonElement value)
    {
        Exact(value, "appearanceId", "settings", "layout", "appearanceOptions", "language", "reduceMotion");
        // The raw frame may be at most 65536 UTF-8 bytes. Value kinds are checked here because
        // GetString and GetBoolean would otherwise throw on the wrong kind.
        if (Encoding.UTF8.GetByteCount(value.GetRawText()) > 65536 || value.GetProperty("appearanceId").ValueKind != JsonValueKind.String || value.GetProperty("language").ValueKind != JsonValueKind.String || value.GetProperty("reduceMotion").ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw new FormatException("Invalid preview frame.");
        var id = value.GetProperty("appearanceId").GetString()!; var language = value.GetProperty("language").GetString()!;
        // The id must be 1 to 64 characters, each an ASCII letter, a digit, '-' or '_'. For
        // example, "warm-dark_2" passes, while "a b" fails on the space. The language must equal
        // one of five tags exactly, so "EN" is rejected.
        if (id.Length is < 1 or > 64 || id.Any(c=>!char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_') || language is not ("zh" or "zh-CN" or "zh-Hant" or "en" or "en-US")) throw new FormatException("Invalid preview identity.");
        // The array check comes first because GetArrayLength throws on non-arrays. At most 8
        // layout entries are accepted.
        var layout = value.GetProperty("layout"); if (layout.ValueKind != JsonValueKind.Array || layout.GetArrayLength() > 8) throw new FormatException("Invalid preview layout.");
        var settings = OverlayWorkspaceWireProjection.ParseSettings(value.GetProperty("settings")); var placement = OverlayWorkspaceStore.ValidateLayout(OverlayWorkspaceWireProjection.ParseLayout(layout)); var options = OverlayAppearanceOptions.Parse(value.GetProperty("appearanceOptions").GetRawText());
        return new(id, settings, placement, options, language, value.GetProperty("reduceMotion").GetBoolean());
    }
    /// <summary>
    /// Sorts the object's property names and the expected keys with ordinal comparison, then
    /// requires the two sequences to match. A missing key, an extra key, or a repeated property
    /// name makes them differ, as does a value that isn't an object.
    /// </summary>
    internal static void Exact(JsonElement value, params string[] keys) { if (value.ValueKind != JsonValueKind.Object || !value.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(keys.Order(StringComparer.Ordinal))) throw new FormatException("Invalid preview fields."); }
    private static InformationOverlayLayoutItem Copy(InformationOverlayLayoutItem item)=> new(item.Key,item.X,item.Y,item.Width,item.Height,item.HorizontalAnchor,item.VerticalAnchor,item.IsLocked,item.TextOpacity,item.BackgroundOpacity,item.DecorationOpacity);
}
public sealed class InformationOverlayLivePreviewScope
{
    private readonly Func<bool> _isCurrent; private readonly Func<OverlayPreviewClientViewport?>? _clientViewport;
    public InformationOverlayLivePreviewScope(long generation, Func<bool> isCurrent, Func<OverlayPreviewClientViewport?>? clientViewport = null)
    { _isCurrent = isCurrent; _clientViewport = clientViewport; Generation = generation; }
    public long Generation { get; }
    /// <summary>
    /// An exception from the callback is treated as the scope no longer being current.
    /// </summary>
    public bool IsCurrent() { try { return _isCurrent(); } catch { return false; } }
    public bool HasClientViewport => _clientViewport is not null;
    public OverlayPreviewClientViewport? CurrentClientViewport() { try { return _clientViewport?.Invoke(); } catch { return null; } }
}
public interface IInformationOverlayLivePreviewRuntime
{
    IReadOnlyList<string> GetLiveAppearancePreviewIds();
    ValueTask<string> OpenLiveAppearancePreviewAsync(InformationOverlayLivePreviewDraft draft, InformationOverlayLivePreviewScope scope, CancellationToken cancellationToken = default);
    ValueTask<long?> UpdateLiveAppearancePreviewAsync(string sessionId, long revision, InformationOverlayLivePreviewDraft draft, CancellationToken cancellationToken = default);
    ValueTask<long?> RenewLiveAppearancePreviewAsync(string sessionId, long revision, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default implementation reports no placement states.
    /// </summary>
    ValueTask<IReadOnlyList<OverlayAppearancePlacementState>> ReadLivePreviewPlacementStatesAsync(string sessionId, long revision, CancellationToken cancellationToken = default) => ValueTask.FromResult<IReadOnlyList<OverlayAppearancePlacementState>>(Array.Empty<OverlayAppearancePlacementState>());
    ValueTask CloseLiveAppearancePreviewAsync(string sessionId, CancellationToken cancellationToken = default);
}
public readonly record struct OverlayAppearancePlacementState(string SlotId, string Reason);
/// <summary>
/// Coordinates are fractions of the whole area. The edges may exceed 1 by a small tolerance for
/// rounding: X 0.5 with Width 0.5000000005 sums to 1.0000000005 and is still valid.
/// </summary>
public readonly record struct OverlayPreviewControlArea(double X, double Y, double Width, double Height) { public bool IsValid => double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Width) && double.IsFinite(Height) && X >= 0 && Y >= 0 && Width > 0 && Height > 0 && X + Width <= 1.000000001 && Y + Height <= 1.000000001; }
/// <summary>
/// Position is limited to ±262144 pixels on each axis, and width and height to 1 through 16384.
/// </summary>
public readonly record struct OverlayPreviewClientViewport(int X, int Y, int Width, int Height) { public bool IsValid => X is >= -262144 and <= 262144 && Y is >= -262144 and <= 262144 && Width is >= 1 and <= 16384 && Height is >= 1 and <= 16384; }
public readonly record struct OverlayPreviewPlaybackReceipt(long Revision, bool Accepted);
