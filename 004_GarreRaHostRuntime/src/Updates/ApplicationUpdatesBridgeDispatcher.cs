using System.Runtime.InteropServices;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// <c>applicationUpdates.check</c>: checks the update manifest the settings name (see
/// <see cref="FlutterInstallerUpdateSource"/>) and answers the outcome; its progress goes out as
/// <c>applicationUpdates.progress</c> events. Without a manifest address it answers
/// <c>applicationUpdates.unavailable</c>. <c>applicationUpdates.install</c> installs the installer
/// that the last <c>ready</c> check left locked (see <see cref="FlutterUpdateInstall"/>), only on
/// Windows with the front end's executable known; it answers at once, as the front end is closed
/// for the install, and the host stays until the install has finished or rolled back.
/// </summary>
public sealed class ApplicationUpdatesBridgeDispatcher : IBridgeRequestDispatcher, IAsyncDisposable
{
    public const string Capability = "applicationUpdates.v1";
    public const string CheckRequest = "applicationUpdates.check";
    public const string InstallRequest = "applicationUpdates.install";
    private readonly FlutterInstallerUpdateSource? _source;
    private readonly string _directory;
    private readonly string? _client;
    private readonly object _gate = new();
    private Task? _install;
    private readonly NativeAccountRuntimeBinding _binding;
    private readonly Func<long> _generation;

    public ApplicationUpdatesBridgeDispatcher(Uri? manifest, string root, NativeAccountRuntimeBinding binding, Func<long> generation,
        string? client = null)
    {
        _binding = binding;
        _generation = generation;
        _client = client;
        _directory = Path.Combine(Path.GetFullPath(root), "updates");
        var current = typeof(ApplicationUpdatesBridgeDispatcher).Assembly.GetName().Version ?? new Version(0, 0, 0);
        _source = manifest is null ? null : new FlutterInstallerUpdateSource(manifest, RuntimeInformation.RuntimeIdentifier,
            new Version(current.Major, current.Minor, Math.Max(0, current.Build)), FlutterUpdateManifestVerifier.TrustedKeys,
            _directory, Progress);
    }

    public event Action<BridgeEnvelope>? EventReady;

    public static bool Handles(string name) => name is CheckRequest or InstallRequest;

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        if (!Handles(request.Name) || request.MessageType != "request" || request.AccountContext is not null
            || request.Payload.ValueKind != JsonValueKind.Object)
            return Error(request, "applicationUpdates.invalid_request");
        if (request.SessionGeneration != _generation()) return Error(request, "applicationUpdates.context_changed");
        if (_source is null) return Error(request, "applicationUpdates.unavailable");
        if (request.Name == InstallRequest)
        {
            var ready = _source.Ready;
            if (FlutterUpdateInstall.Refusal(ready, _client) is { } refusal) return Error(request, refusal);
            if (OperatingSystem.IsWindows())
                lock (_gate) _install ??= InstallAsync(ready!, _client!);
            return new(BridgeEnvelope.Response(request, new { schemaVersion = 1, state = "installing", version = ready!.Version }), []);
        }
        try
        {
            var check = await _source.CheckForUpdateAsync(token).ConfigureAwait(false);
            return new(BridgeEnvelope.Response(request, new
            {
                schemaVersion = 1, state = check.State, currentVersion = check.CurrentVersion, version = check.Version, notes = check.Notes, error = check.Error,
            }), []);
        }
        catch (OperationCanceledException) { return new(BridgeEnvelope.CancelledResponse(request), []); }
    }

    /// <summary>
    /// Runs the install detached from the request, reporting <c>installing</c>, then
    /// <c>installed</c>, <c>rolledBack</c> or <c>failed</c>.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private async Task InstallAsync(VerifiedInstallerDownload installer, string client)
    {
        await Task.Yield();
        Progress(new { state = "installing", version = installer.Version });
        string state;
        try
        {
            var operations = new WindowsInstalledUpdateOperations(installer, new WindowsFlutterUpdateActivation(client, _directory), client);
            state = await FlutterUpdateInstall.RunAsync(operations, installer.Version, Path.Combine(_directory, "registration.json"),
                CancellationToken.None).ConfigureAwait(false) ? "installed" : "rolledBack";
        }
        catch (Exception failure)
        {
            Console.Error.WriteLine($"GarreRa host: the update to {installer.Version} could not run: {failure.Message}");
            state = "failed";
        }
        Progress(new { state, version = installer.Version });
    }

    private void Progress(object payload)
    {
        try { EventReady?.Invoke(_binding.DeviceUpdateProgress(_generation(), payload)); }
        catch (OperationCanceledException) { }
    }

    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, request.Name == InstallRequest
            ? code == "applicationUpdates.not_ready" ? "No verified installer is ready; check for an update first."
                : "Installing an update needs an update manifest, Windows and the front end's executable."
            : "The update check could not run.", true)), []);

    public void Dispose() => _source?.Dispose();

    /// <summary>
    /// Waits for a running install before the installer's lock is let go.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_install is { } install) await install.ConfigureAwait(false);
        Dispose();
    }
}
