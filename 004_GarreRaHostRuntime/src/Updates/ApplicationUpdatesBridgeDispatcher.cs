using System.Runtime.InteropServices;
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Updates;

/// <summary>
/// <c>applicationUpdates.check</c>: checks the update manifest the settings name (see
/// <see cref="FlutterInstallerUpdateSource"/>) and answers the outcome; its progress goes out as
/// <c>applicationUpdates.progress</c> events. Without a manifest address it answers
/// <c>applicationUpdates.unavailable</c>.
/// </summary>
public sealed class ApplicationUpdatesBridgeDispatcher : IBridgeRequestDispatcher
{
    public const string Capability = "applicationUpdates.v1";
    public const string CheckRequest = "applicationUpdates.check";
    private readonly IApplicationUpdateSource? _source;
    private readonly NativeAccountRuntimeBinding _binding;
    private readonly Func<long> _generation;

    public ApplicationUpdatesBridgeDispatcher(Uri? manifest, string root, NativeAccountRuntimeBinding binding, Func<long> generation)
    {
        _binding = binding;
        _generation = generation;
        var current = typeof(ApplicationUpdatesBridgeDispatcher).Assembly.GetName().Version ?? new Version(0, 0, 0);
        _source = manifest is null ? null : new FlutterInstallerUpdateSource(manifest, RuntimeInformation.RuntimeIdentifier,
            new Version(current.Major, current.Minor, Math.Max(0, current.Build)), FlutterUpdateManifestVerifier.TrustedKeys,
            Path.Combine(Path.GetFullPath(root), "updates"), Progress);
    }

    public event Action<BridgeEnvelope>? EventReady;

    public static bool Handles(string name) => name == CheckRequest;

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        if (request.Name != CheckRequest || request.MessageType != "request" || request.AccountContext is not null
            || request.Payload.ValueKind != JsonValueKind.Object)
            return Error(request, "applicationUpdates.invalid_request");
        if (request.SessionGeneration != _generation()) return Error(request, "applicationUpdates.context_changed");
        if (_source is null) return Error(request, "applicationUpdates.unavailable");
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

    private void Progress(object payload)
    {
        try { EventReady?.Invoke(_binding.DeviceUpdateProgress(_generation(), payload)); }
        catch (OperationCanceledException) { }
    }

    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "The update check could not run.", true)), []);

    public void Dispose() => _source?.Dispose();
}
