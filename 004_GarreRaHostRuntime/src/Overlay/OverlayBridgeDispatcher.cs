using System.Text.Json;
using GarreRa.Core.Overlay;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Reads and saves the active overlay workspace's device settings (<c>overlay.settings.get</c>
/// and <c>overlay.settings.update</c>): render mode, toggle hotkey and display settings. An
/// update names the revision it read; a workspace that is corrupt or still waits for migration
/// is not overwritten.
/// </summary>
public sealed class OverlayBridgeDispatcher : IBridgeRequestDispatcher
{
    public const string Capability = "overlay.settings.v1";
    public const string GetRequest = "overlay.settings.get";
    public const string UpdateRequest = "overlay.settings.update";
    private readonly OverlayWorkspaceStore _store;
    private readonly Func<long> _generation;
    private readonly object _gate = new();
    private volatile bool _disposed;

    public OverlayBridgeDispatcher(string root, Func<long> generation)
    {
        _store = new OverlayWorkspaceStore(root);
        _generation = generation;
    }

    public static bool Handles(string name) => name is GetRequest or UpdateRequest;

    /// <summary>
    /// This dispatcher answers requests only and never raises events, so subscriptions are ignored.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    /// <summary>
    /// The workspace as the first-use device review sees it; a file system failure throws.
    /// </summary>
    internal ValueTask<OverlayWorkspaceReadResult> InspectLocalSetupAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        return ValueTask.FromResult(_store.Inspect());
    }

    public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        lock (_gate)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                LocalSettingsRequest.Validate(request);
                if (!Handles(request.Name)) return Error(request, "overlay.invalid_request");
                bool Current() => !_disposed && request.SessionGeneration >= 0 && request.SessionGeneration == _generation();
                if (!Current()) return Error(request, "overlay.context_changed");
                OverlayWorkspaceReadResult? result;
                if (request.Name == GetRequest)
                {
                    LocalSettingsRequest.Fields(request.Payload, [], []);
                    result = _store.Load();
                }
                else
                {
                    var payload = request.Payload;
                    LocalSettingsRequest.Fields(payload, ["revision"], ["renderMode", "hotkey", "settings"], 1);
                    var hotkey = payload.TryGetProperty("hotkey", out var hotkeyValue) ? Hotkey(hotkeyValue) : null;
                    var settings = payload.TryGetProperty("settings", out var settingsValue)
                        ? settingsValue.ValueKind == JsonValueKind.Object
                            ? settingsValue.Deserialize<OverlayDisplaySettings>(OverlayWorkspaceStore.Json) ?? throw LocalSettingsRequest.Invalid()
                            : throw LocalSettingsRequest.Invalid()
                        : null;
                    token.ThrowIfCancellationRequested();
                    if (!Current()) return Error(request, "overlay.context_changed");
                    result = _store.SaveActive(LocalSettingsRequest.Integer(payload, "revision"), current => current with
                    {
                        RenderMode = LocalSettingsRequest.Text(payload, "renderMode", current.RenderMode),
                        Hotkey = hotkey ?? current.Hotkey,
                        Settings = settings ?? current.Settings,
                    });
                    if (result is null)
                        return Error(request, _store.Load().StorageState is "ready" or "defaulted"
                            ? "overlay.revision_conflict" : "overlay.workspace_needs_repair");
                }
                if (!Current()) return Error(request, "overlay.context_changed");
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.Response(request, new
                {
                    schemaVersion = 1,
                    state = result.StorageState,
                    revision = result.Revision,
                    renderMode = result.RenderMode,
                    hotkey = new { binding = result.Hotkey.Binding, enabled = result.Hotkey.Enabled },
                    // Serialized with the store's options, so enums travel as the same names an
                    // update sends back.
                    settings = JsonSerializer.SerializeToElement(result.Settings, OverlayWorkspaceStore.Json),
                }), []));
            }
            catch (OperationCanceledException)
            {
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request), []));
            }
            catch (BridgeProtocolException error) { return Error(request, error.Code); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                return Error(request, "overlay.invalid_request");
            }
            catch { return Error(request, "overlay.storage_failed"); }
        }
    }

    private static OverlayWorkspaceHotkeySnapshot Hotkey(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != 2 ||
            value.GetProperty("binding").ValueKind != JsonValueKind.String ||
            value.GetProperty("enabled").ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw LocalSettingsRequest.Invalid();
        return new(value.GetProperty("binding").GetString()!, value.GetProperty("enabled").GetBoolean());
    }

    private static ValueTask<BridgeDispatchBatch> Error(BridgeEnvelope request, string code) =>
        ValueTask.FromResult(new BridgeDispatchBatch(
            BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Overlay settings could not be read or saved.")), []));

    public void Dispose() => _disposed = true;
}
