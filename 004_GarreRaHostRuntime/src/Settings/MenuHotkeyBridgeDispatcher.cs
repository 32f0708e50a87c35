using System.Text.Json;
using GarreRa.HostRuntime.Overlay;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// Reads and changes the menu hotkey (<c>menuHotkey.get</c>, <c>menuHotkey.update</c>), hands it
/// to the desktop's global hotkey runtime, and raises <c>menuHotkey.intent</c> when that runtime
/// reports a press; <c>menuHotkey.window</c> passes the menu window the front end opened for an
/// intent back to the runtime. A global hotkey is an OS feature of the desktop part: without a
/// runtime the hotkey is saved but reported "unavailable", and nothing is registered. A binding
/// equal to one of the temporary accept/decline hotkeys is reported as "conflict" and not
/// registered.
/// </summary>
public sealed class MenuHotkeyBridgeDispatcher : IBridgeRequestDispatcher
{
    public const string Capability = "menuHotkey.v1";
    public const string GetRequest = "menuHotkey.get";
    public const string UpdateRequest = "menuHotkey.update";
    public const string WindowRequest = "menuHotkey.window";
    private readonly IMenuHotkeyPreferences _preferences;
    private readonly NativeAccountRuntimeBinding _binding;
    private readonly IMenuHotkeyRuntime? _runtime;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private MenuHotkeyRegistration? _registration;
    private string _state = "unavailable";
    private long _intent;
    private volatile bool _disposed;

    public MenuHotkeyBridgeDispatcher(string root, NativeAccountRuntimeBinding binding, IMenuHotkeyRuntime? runtime = null)
    {
        _preferences = new MenuHotkeyStore(root);
        _binding = binding;
        _runtime = runtime;
    }

    public static bool Handles(string name) => name is GetRequest or UpdateRequest or WindowRequest;

    public event Action<BridgeEnvelope>? EventReady;

    /// <summary>
    /// Called by the desktop runtime for a press of <paramref name="registration"/>. A press of a
    /// registration that has been replaced, or of an overlay source scope that has moved on, is
    /// dropped and returns false.
    /// </summary>
    public bool Pressed(MenuHotkeyRegistration registration)
    {
        if (_disposed || !Equals(Volatile.Read(ref _registration), registration) || !registration.Enabled) return false;
        var request = Interlocked.Increment(ref _intent);
        try
        {
            EventReady?.Invoke(_binding.DeviceMenuHotkeyIntent(registration.Generation,
                new { schemaVersion = 1, request, binding = registration.Binding }));
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        try
        {
            LocalSettingsRequest.Validate(request);
            if (!Handles(request.Name)) return Error(request, "menuHotkey.invalid_request");
            await _gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                bool Current() => !_disposed && request.SessionGeneration >= 0 && request.SessionGeneration == _binding.Generation;
                if (!Current()) return Error(request, "menuHotkey.context_changed");
                var payload = request.Payload;
                if (request.Name == WindowRequest)
                {
                    LocalSettingsRequest.Fields(payload, ["request", "phase", "window"], []);
                    var intent = LocalSettingsRequest.Integer(payload, "request");
                    var phase = LocalSettingsRequest.Text(payload, "phase", "");
                    var window = LocalSettingsRequest.Integer(payload, "window");
                    if (intent < 1 || intent > Interlocked.Read(ref _intent) || window < 0 ||
                        phase.Length is < 1 or > 32 || !phase.All(char.IsAsciiLetter))
                        throw LocalSettingsRequest.Invalid();
                    if (_runtime is null) return Error(request, "menuHotkey.unavailable");
                    if (_registration is not { } registration || registration.Generation != ScopeGeneration())
                        return Error(request, "menuHotkey.context_changed");
                    await _runtime.UpdateMenuWindowAsync(registration, intent, phase, window, token).ConfigureAwait(false);
                    return new(BridgeEnvelope.Response(request, new { schemaVersion = 1, request = intent, phase }), []);
                }
                MenuHotkeyPreferences saved;
                if (request.Name == GetRequest)
                {
                    LocalSettingsRequest.Fields(payload, [], []);
                    saved = _preferences.ReadHotkey();
                    // The runtime is told again only when the overlay source scope moved on since
                    // the last registration, or nothing was registered since the start.
                    if (_registration is null || _registration.Generation != ScopeGeneration())
                        await ConfigureAsync(saved, token).ConfigureAwait(false);
                }
                else
                {
                    LocalSettingsRequest.Fields(payload, ["revision", "binding", "enabled"], []);
                    var options = new MenuHotkeyOptions(LocalSettingsRequest.Text(payload, "binding", ""),
                        payload.GetProperty("enabled").ValueKind is JsonValueKind.True or JsonValueKind.False
                            ? payload.GetProperty("enabled").GetBoolean() : throw LocalSettingsRequest.Invalid());
                    token.ThrowIfCancellationRequested();
                    if (!Current()) return Error(request, "menuHotkey.context_changed");
                    saved = _preferences.SaveHotkey(LocalSettingsRequest.Integer(payload, "revision"), options);
                    await ConfigureAsync(saved, token).ConfigureAwait(false);
                }
                if (!Current()) return Error(request, "menuHotkey.context_changed");
                return new(BridgeEnvelope.Response(request, new
                {
                    schemaVersion = 1,
                    revision = saved.Revision,
                    binding = saved.Binding,
                    enabled = saved.Enabled,
                    state = _state,
                }), []);
            }
            finally { _gate.Release(); }
        }
        catch (OperationCanceledException) { return new(BridgeEnvelope.CancelledResponse(request), []); }
        catch (BridgeProtocolException error) { return Error(request, error.Code); }
        catch (MenuHotkeyConflictException) { return Error(request, "menuHotkey.revision_conflict"); }
        catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return Error(request, "menuHotkey.invalid_request");
        }
        catch { return Error(request, "menuHotkey.storage_failed"); }
    }

    /// <summary>
    /// Hands the saved hotkey to the runtime under the current overlay source scope. A binding
    /// that the temporary accept/decline hotkeys already use is handed over switched off.
    /// </summary>
    private async ValueTask ConfigureAsync(MenuHotkeyPreferences saved, CancellationToken token)
    {
        var conflict = saved.Enabled && (string.Equals(saved.Binding, TemporaryHotkeyDefaults.Accept, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(saved.Binding, TemporaryHotkeyDefaults.Decline, StringComparison.OrdinalIgnoreCase));
        var registration = new MenuHotkeyRegistration(ScopeGeneration(), saved.Binding, saved.Enabled && !conflict);
        var state = _runtime is null ? "unavailable"
            : await _runtime.ConfigureMenuHotkeyAsync(registration, token).ConfigureAwait(false);
        Volatile.Write(ref _registration, registration);
        _state = _runtime is not null && conflict ? "conflict" : state;
    }

    private long ScopeGeneration() => _binding.Read(static owner => owner.CurrentOverlaySourceScope.Generation, -1L);

    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "The menu hotkey could not be read or saved.")), []);

    public void Dispose() => _disposed = true;
}
