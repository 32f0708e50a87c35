using System.Text.Json;
using GarreRa.HostRuntime.Presence;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Overlay;

/// <summary>
/// Reads and saves the overlay workspace. <c>overlay.settings.get</c> and
/// <c>overlay.settings.update</c> cover the active preset's device settings: render mode, toggle
/// hotkey and display settings. <c>overlay.workspace.read</c> and <c>overlay.workspace.mutate</c>
/// cover the whole workspace: its presets, their layouts, sources and appearance options, and which
/// preset is active. A change names the revision it read; a workspace that is corrupt or still
/// waits for migration is not overwritten. The desktop's overlay runtime, where there is one, is
/// synced with the workspace each request reads or saves, when the account changes, and when a
/// roster the active preset's sources show changes.
/// </summary>
public sealed class OverlayBridgeDispatcher : IBridgeRequestDispatcher
{
    public const string Capability = "overlay.settings.v1";
    public const string WorkspaceCapability = "overlay.workspace.v1";
    public const string GetRequest = "overlay.settings.get";
    public const string UpdateRequest = "overlay.settings.update";
    public const string WorkspaceReadRequest = "overlay.workspace.read";
    public const string WorkspaceMutateRequest = "overlay.workspace.mutate";
    private static readonly string[] MutationFields =
        ["presetId", "name", "settings", "layout", "renderMode", "hotkey", "sources", "replaceAutoSwitchPresetId", "appearanceOptions"];
    private readonly OverlayWorkspaceStore _store;
    private readonly Func<long> _generation;
    private readonly IInformationOverlayRuntime? _runtime;
    private readonly object _gate = new();
    private long _syncs;
    private OverlayRosterWatch? _watched;
    private CancellationTokenSource? _watch;
    private volatile bool _disposed;

    public OverlayBridgeDispatcher(string root, Func<long> generation, IInformationOverlayRuntime? runtime = null)
    {
        _store = new OverlayWorkspaceStore(root);
        _generation = generation;
        _runtime = runtime;
    }

    /// <summary>
    /// The read of the active preset's module sources for the signed-in account, whose rosters the
    /// runtime is handed after each sync; without it the runtime gets the workspace alone.
    /// </summary>
    internal OverlayModuleSourceReader? Modules { get; set; }

    /// <summary>
    /// The confirmed profile's live game-log session (the own location) that each sync hands the
    /// runtime; without it, or while it captures none, the session is empty.
    /// </summary>
    internal IInformationOverlayLocalSource? Local { get; set; }

    public static bool Handles(string name) => name is GetRequest or UpdateRequest or WorkspaceReadRequest or WorkspaceMutateRequest;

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
                bool Current() => !_disposed && !token.IsCancellationRequested &&
                    request.SessionGeneration >= 0 && request.SessionGeneration == _generation();
                if (!Current()) return Error(request, "overlay.context_changed");
                var payload = request.Payload;
                OverlayWorkspaceReadResult result;
                if (request.Name is GetRequest or WorkspaceReadRequest)
                {
                    LocalSettingsRequest.Fields(payload, [], []);
                    result = _store.Load();
                }
                else if (request.Name == UpdateRequest)
                {
                    LocalSettingsRequest.Fields(payload, ["revision"], ["renderMode", "hotkey", "settings"], 1);
                    result = _store.Apply(new(LocalSettingsRequest.Integer(payload, "revision"), OverlayWorkspaceMutationKind.SaveActive,
                        Settings: Optional(payload, "settings", OverlayWorkspaceWireProjection.ParseSettings),
                        RenderMode: Optional(payload, "renderMode", Text),
                        Hotkey: Optional(payload, "hotkey", OverlayWorkspaceWireProjection.ParseHotkey)), Current);
                }
                else
                {
                    LocalSettingsRequest.Fields(payload, ["revision", "kind"], MutationFields);
                    result = _store.Apply(new(LocalSettingsRequest.Integer(payload, "revision"),
                        OverlayWorkspaceWireProjection.ParseKind(Text(payload.GetProperty("kind"))),
                        Optional(payload, "presetId", Text),
                        Optional(payload, "name", Text),
                        Optional(payload, "settings", OverlayWorkspaceWireProjection.ParseSettings),
                        Optional(payload, "layout", OverlayWorkspaceWireProjection.ParseLayout),
                        Optional(payload, "renderMode", Text),
                        Optional(payload, "hotkey", OverlayWorkspaceWireProjection.ParseHotkey),
                        Optional(payload, "sources", OverlayWorkspaceWireProjection.ParseSources),
                        Optional(payload, "replaceAutoSwitchPresetId", Text),
                        Optional(payload, "appearanceOptions", OverlayWorkspaceWireProjection.ParseAppearanceOptions)), Current);
                }
                if (!Current()) return Error(request, "overlay.context_changed");
                Sync(result);
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.Response(request,
                    request.Name is GetRequest or UpdateRequest ? Project(result) : OverlayWorkspaceWireProjection.Project(result)), []));
            }
            catch (OperationCanceledException)
            {
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request), []));
            }
            catch (BridgeProtocolException error) { return Error(request, error.Code); }
            catch (OverlayWorkspaceConflictException) { return Error(request, "overlay.revision_conflict"); }
            catch (OverlayWorkspaceRepairException) { return Error(request, "overlay.workspace_needs_repair"); }
            catch (OverlayWorkspacePresetException) { return Error(request, "overlay.workspace_invalid_preset"); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                return Error(request, "overlay.invalid_request");
            }
            catch { return Error(request, "overlay.storage_failed"); }
        }
    }

    /// <summary>
    /// Syncs the overlay runtime again with the saved workspace: the account changed, or a roster
    /// the active preset's sources show moved. A workspace that cannot be read is left as it was.
    /// </summary>
    internal void Resync()
    {
        lock (_gate)
        {
            if (_disposed) return;
            try { Sync(_store.Load()); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Hands the active preset to the overlay runtime without waiting for it; the runtime reports
    /// its own state to its subscribers. Once its module sources are read for the signed-in
    /// account, the preset is handed again with them, unless a newer sync came meanwhile. While the
    /// preset binds a source to a roster, that roster's changes are waited on and resync it.
    /// </summary>
    private void Sync(OverlayWorkspaceReadResult result)
    {
        if (_runtime is not { } runtime || result.StorageState is not ("ready" or "defaulted")) return;
        var active = result.Active;
        var workspace = new InformationOverlayRuntimeWorkspace(result.Revision, active.Settings, active.Layout,
            result.Hotkey.Binding, result.Hotkey.Enabled, Local?.Capture()?.Read().Session ?? GameLogSessionSnapshot.Empty, InformationOverlayLanguage.Resolve(""),
            active.Sources);
        _ = runtime.ExecuteAsync(InformationOverlayRuntimeCommand.Sync, workspace).AsTask();
        if (Modules is not { } modules) return;
        var watch = modules.Watch(workspace);
        if (watch != _watched)
        {
            _watch?.Cancel();
            _watched = watch;
            _watch = watch is null ? null : new();
            if (_watch?.Token is { } token) _ = Task.Run(() => modules.WatchAsync(watch!, Resync, token));
        }
        var sync = Interlocked.Increment(ref _syncs);
        _ = Task.Run(async () =>
        {
            var read = await modules.ReadAsync(workspace, CancellationToken.None).ConfigureAwait(false);
            if (read.Frame is not null && !_disposed && Interlocked.Read(ref _syncs) == sync)
                await runtime.ExecuteAsync(InformationOverlayRuntimeCommand.Sync, workspace with { Modules = read }).ConfigureAwait(false);
        });
    }

    private static T? Optional<T>(JsonElement payload, string name, Func<JsonElement, T> parse) where T : class =>
        payload.TryGetProperty(name, out var value) ? parse(value) : null;

    private static string Text(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString()! : throw LocalSettingsRequest.Invalid();

    private static object Project(OverlayWorkspaceReadResult result) => new
    {
        schemaVersion = 1,
        state = result.StorageState,
        revision = result.Revision,
        renderMode = result.RenderMode,
        hotkey = new { binding = result.Hotkey.Binding, enabled = result.Hotkey.Enabled },
        // Serialized with the store's options, so enums travel as the same names an update sends
        // back.
        settings = JsonSerializer.SerializeToElement(result.Settings, OverlayWorkspaceStore.Json),
    };

    private static ValueTask<BridgeDispatchBatch> Error(BridgeEnvelope request, string code) =>
        ValueTask.FromResult(new BridgeDispatchBatch(
            BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Overlay settings could not be read or saved.")), []));

    public void Dispose()
    {
        _disposed = true;
        lock (_gate) _watch?.Cancel();
    }
}
