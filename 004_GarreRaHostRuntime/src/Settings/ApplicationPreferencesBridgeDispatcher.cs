using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Settings;

/// <summary>
/// Reads and changes this device's start and close behaviour (<c>applicationPreferences.get</c>
/// and <c>applicationPreferences.update</c>). Starting with the system is written to Windows'
/// Run key; on other systems it is reported as unsupported and cannot be switched on.
/// </summary>
public sealed class ApplicationPreferencesBridgeDispatcher : IBridgeRequestDispatcher
{
    public const string Capability = "applicationPreferences.v1";
    private static readonly string[] Preferences =
        ["launchAtStartup", "keepRunningInBackground", "startMinimized", "startupChoiceMade", "closeBehaviorChoiceMade"];
    private readonly IApplicationPreferencesStore _store;
    private readonly Func<long> _generation;
    private readonly object _gate = new();
    private volatile bool _disposed;

    public ApplicationPreferencesBridgeDispatcher(string root, Func<long> generation)
    {
        _store = new ApplicationPreferencesStore(root);
        _generation = generation;
    }

    public static bool Handles(string name) =>
        name is ApplicationPreferencesRequestNames.Get or ApplicationPreferencesRequestNames.Update;

    /// <summary>
    /// This dispatcher answers requests only and never raises events, so subscriptions are ignored.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    /// <summary>
    /// The saved preferences as the first-use device review sees them; a storage failure throws.
    /// </summary>
    internal ValueTask<ApplicationPreferencesReadResult> InspectLocalSetupAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        lock (_gate) return ValueTask.FromResult(_store.Load());
    }

    public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        lock (_gate)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                LocalSettingsRequest.Validate(request);
                if (!Handles(request.Name)) return Error(request, "applicationPreferences.invalid_request");
                // A request counts only with the current, non-negative generation.
                bool Current() => !_disposed && request.SessionGeneration >= 0 && request.SessionGeneration == _generation();
                if (!Current()) return Error(request, "applicationPreferences.context_changed");
                var update = request.Name == ApplicationPreferencesRequestNames.Update;
                // An update names at least one preference; a read names none.
                LocalSettingsRequest.Fields(request.Payload, [], update ? Preferences : [], update ? 1 : 0);
                var read = _store.Load();
                if (update)
                {
                    var payload = request.Payload;
                    var current = read.Snapshot;
                    var next = current with
                    {
                        LaunchAtStartup = LocalSettingsRequest.Boolean(payload, "launchAtStartup", current.LaunchAtStartup),
                        KeepRunningInBackground = LocalSettingsRequest.Boolean(payload, "keepRunningInBackground", current.KeepRunningInBackground),
                        StartMinimized = LocalSettingsRequest.Boolean(payload, "startMinimized", current.StartMinimized),
                        StartupChoiceMade = LocalSettingsRequest.Boolean(payload, "startupChoiceMade", current.StartupChoiceMade),
                        CloseBehaviorChoiceMade = LocalSettingsRequest.Boolean(payload, "closeBehaviorChoiceMade", current.CloseBehaviorChoiceMade),
                    };
                    if (!next.IsSupported()) return Error(request, "applicationPreferences.unsupported");
                    token.ThrowIfCancellationRequested();
                    if (!Current()) return Error(request, "applicationPreferences.context_changed");
                    Save(next);
                    read = new(next, "ready");
                }
                if (!Current()) return Error(request, "applicationPreferences.context_changed");
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.Response(request, Project(read)), []));
            }
            catch (OperationCanceledException)
            {
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request), []));
            }
            catch (BridgeProtocolException error) { return Error(request, error.Code); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException)
            {
                return Error(request, "applicationPreferences.invalid_request");
            }
            catch { return Error(request, "applicationPreferences.storage_failed"); }
        }
    }

    /// <summary>
    /// On Windows the Run key follows the choice before the file is written; if the file cannot be
    /// written the Run key is put back, so the two do not disagree.
    /// </summary>
    private void Save(ApplicationPreferencesSnapshot next)
    {
        if (!OperatingSystem.IsWindows())
        {
            _store.Save(next);
            return;
        }
        var registered = ApplicationStartupRegistration.IsRegistered();
        if (registered != next.LaunchAtStartup) ApplicationStartupRegistration.Apply(next.LaunchAtStartup);
        try { _store.Save(next); }
        catch
        {
            if (registered != next.LaunchAtStartup) ApplicationStartupRegistration.Apply(registered);
            throw;
        }
    }

    private static object Project(ApplicationPreferencesReadResult read) => new
    {
        schemaVersion = 1,
        state = read.StorageState,
        launchAtStartupSupported = OperatingSystem.IsWindows(),
        preferences = new
        {
            launchAtStartup = read.Snapshot.LaunchAtStartup,
            keepRunningInBackground = read.Snapshot.KeepRunningInBackground,
            startMinimized = read.Snapshot.StartMinimized,
            startupChoiceMade = read.Snapshot.StartupChoiceMade,
            closeBehaviorChoiceMade = read.Snapshot.CloseBehaviorChoiceMade,
        },
    };

    private static ValueTask<BridgeDispatchBatch> Error(BridgeEnvelope request, string code) =>
        ValueTask.FromResult(new BridgeDispatchBatch(
            BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Application preferences could not be read or saved.")), []));

    public void Dispose() => _disposed = true;
}
