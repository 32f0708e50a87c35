/*
 * Answers a single bridge request that reads the native overlay's current observation.
 * DispatchAsync checks the envelope, the current session generation and the payload, then awaits
 * the reader. After the await it checks disposal and generation again, validates the observation
 * with Valid, and maps it into a nested dictionary response. Cancellation gives a cancelled
 * response. A bad request, a stale context, an invalid observation or any other exception gives an
 * error response. No batch ever carries extra events.
 */
using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// Valid ties these fields together. A null SessionId requires a null revision and both flags
/// false. Otherwise the id must be 32 lowercase hex characters and a revision in range must be
/// present.
/// </summary>
public sealed record NativeOverlayPreviewObservation(
    string SessionId, long? AppliedRevision,
    bool NativeWindowVisible, bool FirstFrameCommitted);

public sealed class NativeOverlayObservationBridgeDispatcher(
    INativeOverlayObservationReader reader, Func<long> generation
) : IBridgeRequestDispatcher, IDisposable
{
    public const string Capability = "onboarding.nativeOverlayObservation.v1";
    public const string ReadRequest = "onboarding.nativeOverlayObservation.read";
    /// <summary>
    /// Every revision and counter in the response must lie between 0 and this bound, inclusive.
    /// </summary>
    private const long MaximumWireInteger = 9007199254740991L;
    /// <summary>
    /// The field is volatile so that a Dispose call on another thread is seen by a dispatch that is
    /// already running.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Both accessors are empty because this dispatcher never raises events, so subscribing has no
    /// effect.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }
    public async ValueTask<BridgeDispatchBatch> DispatchAsync(
        BridgeEnvelope request, CancellationToken token = default)
    {
        NativeOverlayObservation? observation = null;
        try
        {
            token.ThrowIfCancellationRequested();
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            // The generation delegate is called fresh on each check. A mismatch means the request
            // belongs to an older session.
            if (_disposed || request.SessionGeneration != generation())
                return Error(request, "firstUse.context_changed");
            // The payload must be exactly {"schemaVersion": 1}. {"schemaVersion": 1, "x": 0} fails
            // the property count. 1.5 fails TryGetInt32. "1" fails the number-kind check.
            if (request.MessageType != "request"
                || request.Name != ReadRequest || request.AccountContext is not null
                || request.Payload.ValueKind != JsonValueKind.Object
                || request.Payload.EnumerateObject().Count() != 1
                || !request.Payload.TryGetProperty("schemaVersion", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out int wireVersion) || wireVersion != 1
            ) return Error(request, "firstUse.invalid_request");

            observation = await reader.ReadNativeOverlayObservationAsync(token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The checks are repeated because the session may change, or Dispose may run, while
            // the reader is awaited. A reading taken for an outdated session is dropped.
            if (_disposed || request.SessionGeneration != generation())
                return Error(request, "firstUse.context_changed");
            if (observation is null || !Valid(observation))
                return Error(request, "firstUse.native_observation_unavailable");
            return new BridgeDispatchBatch(BridgeEnvelope.Response(request, new Dictionary<string, object?> {
                ["schemaVersion"] = 1, ["runtimeId"] = observation.RuntimeId,
                ["appliedRevision"] = observation.AppliedRevision,
                ["windowState"] = observation.WindowState,
                ["nativeWindowVisible"] = observation.NativeWindowVisible,
                ["firstFrameCommitted"] = observation.FirstFrameCommitted,
                ["hotkey"] = new Dictionary<string, object?> {
                    ["state"] = observation.Hotkey.State,
                    ["binding"] = observation.Hotkey.Binding,
                    ["configurationRevision"] = observation.Hotkey.ConfigurationRevision,
                    ["acceptedInputCount"] = observation.Hotkey.AcceptedInputCount,
                    ["lastOutcome"] = observation.Hotkey.LastOutcome
                },
                ["preview"] = new Dictionary<string, object?> {
                    ["sessionId"] = observation.Preview.SessionId,
                    ["appliedRevision"] = observation.Preview.AppliedRevision,
                    ["nativeWindowVisible"] = observation.Preview.NativeWindowVisible,
                    ["firstFrameCommitted"] = observation.Preview.FirstFrameCommitted
                }
            }), Array.Empty<BridgeEnvelope>());
        }
        catch (OperationCanceledException)
        {
            // This also catches cancellation thrown from inside the reader.
            return new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>());
        }
#pragma warning disable CA1031
        catch { return Error(request, "firstUse.native_observation_unavailable"); }
#pragma warning restore CA1031
    }
    private static bool Number(long number) => number >= 0 && number <= MaximumWireInteger;
    /// <summary>
    /// Uppercase hex digits fail this check, as does any length other than 32.
    /// </summary>
    private static bool Id(string? id) => id is { Length: 32 } && id.All(c =>
        (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
    /// <summary>
    /// This set also checks the hotkey's LastOutcome.
    /// </summary>
    private static bool WindowState(string state) => state is
        "open" or "closed" or "opening" or "suppressed" or "failed" or "unavailable";
    /// <summary>
    /// LastOutcome must be null exactly when AcceptedInputCount is 0. For example, a count of 3
    /// with LastOutcome "open" passes, while a count of 3 with null fails. Binding may be null, or
    /// at most 128 characters with no control characters.
    /// </summary>
    private static bool Valid(NativeOverlayObservation value)
    {
        NativeOverlayHotkeyObservation hotkey = value.Hotkey;
        NativeOverlayPreviewObservation preview = value.Preview;
        return Id(value.RuntimeId) && Number(value.AppliedRevision) && WindowState(value.WindowState)
            && hotkey is not null && hotkey.State is "unavailable" or "desktopOnly" or "disabled"
                or "conflict" or "invalid" or "registered" or "gameCompatibleOnly"
                or "failed"
            && (hotkey.Binding is null || (hotkey.Binding.Length <= 128 && !hotkey.Binding.Any(char.IsControl)))
            && Number(hotkey.ConfigurationRevision) && Number(hotkey.AcceptedInputCount)
            && (hotkey.AcceptedInputCount == 0 ? hotkey.LastOutcome is null : WindowState(hotkey.LastOutcome))
            && preview is not null
            && (preview.SessionId is null ? preview.AppliedRevision is null
                && preview.NativeWindowVisible is false && preview.FirstFrameCommitted is false
                : Id(preview.SessionId) && preview.AppliedRevision is { } previewRevision && Number(previewRevision));
    }
    /// <summary>
    /// Every error uses the same message; only the code differs.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(
            code, "Native overlay observation is unavailable.", true)), Array.Empty<BridgeEnvelope>());
    /// <summary>
    /// Dispose only sets the flag. A dispatch still running sees it at its next check and returns
    /// context_changed.
    /// </summary>
    public void Dispose() => _disposed = true;
}
