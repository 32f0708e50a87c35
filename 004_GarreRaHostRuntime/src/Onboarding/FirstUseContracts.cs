/*
 * Handles the first-use choice between offline and online mode and the online installation step.
 * The records hold a revision-bound mode choice and observations of mode and online identity.
 * FirstUseOnlineCandidateIntent checks a pending online choice against the store. The dispatcher
 * accepts exactly two bridge requests, read and install, each carrying only schema version 1 and a
 * non-negative revision. Install first runs the native installation, then both return an
 * observation of it. Every error response has its account context cleared.
 */
using System.Text.Json.Serialization;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>Complete first-use mode identity and schema-1 projection observation.</summary>
internal sealed record FirstUseModeObservation(
    string State, long Revision, string? ActiveMode = null, bool PublicationSuspended = false);

/// <summary>Online identity projection.</summary>
internal sealed record FirstUseOnlineIdentityObservation(
    string State,
    string? LocalHandle = null,
    string? AuthoritativeHandle = null,
    string? AccountDisplayName = null,
    string? ConfirmationKey = null);

/// <summary>Exact revision-bound orchestration action.</summary>
internal sealed record FirstUseModeChoice(
    [property: JsonRequired] long Revision,
    [property: JsonRequired] string? OperationId,
    [property: JsonRequired] DateTimeOffset? SavedAt,
    [property: JsonRequired] string Phase)
{
    /// <summary>
    /// True for any phase other than "unchosen" and "online". For example, "onlinePending" blocks
    /// automatic account startup.
    /// </summary>
    internal bool BlocksAutomaticAccountStartup =>
        Phase is not "unchosen" and not "online";
    /// <summary>
    /// A new value on each access, with revision 0 and no operation id or save time. Records
    /// compare by value, so any two of these are equal.
    /// </summary>
    internal static FirstUseModeChoice Unchosen => new(0, null, null, "unchosen");
}

/// <summary>Revision-bound pending-online resume. Exact current pending state only.</summary>
internal sealed record FirstUseOnlineCandidateIntent(
    FirstUseModeStore Store, FirstUseModeChoice Choice,
    Lifecycle.AccountGenerationSequence? Generations = null, bool RetainSession = false)
{
    internal bool IsCurrent
    {
        get
        {
            try
            {
                // The choice must be pending and equal by value to the stored choice. The stored
                // origin must show a started candidate that belongs to this choice. RetainSession
                // must be true exactly when the origin's local phase is "offline". A
                // LocalFirstUseException from either store read makes the intent not current.
                return Choice.Phase == "onlinePending" && Store.Read() == Choice &&
                    Store.ReadOnlineOrigin() is { CandidateStarted: true } origin &&
                    origin.IsFor(Choice) && RetainSession == (origin.Local.Phase == "offline");
            }
            catch (LocalFirstUseException) { return false; }
        }
    }
}

/// <summary>Exactly two request/response bridge requests at schema 1.</summary>
public sealed class FirstUseOnlineInstallationBridgeDispatcher : IBridgeRequestDispatcher, IDisposable
{
    public const string Capability = "onboarding.onlineInstallation.v1";
    public const string ReadRequest = "onboarding.onlineInstallation.read";
    public const string InstallRequest = "onboarding.onlineInstallation.install";

    public static bool Handles(string name) => name is ReadRequest or InstallRequest;

    private readonly FirstUseModeRuntime _mode;
    private readonly NativeAccountRuntimeBinding _native;
    private readonly Action<AccountBridgeRuntime> _configure;
    private volatile bool _disposed;

    internal FirstUseOnlineInstallationBridgeDispatcher(
        FirstUseModeRuntime mode, NativeAccountRuntimeBinding native, Action<AccountBridgeRuntime> configure)
    {
        _mode = mode; _native = native; _configure = configure;
    }

    /// <summary>
    /// Handlers are dropped, so this dispatcher never raises events. Replies come only from
    /// DispatchAsync.
    /// </summary>
    public event Action<GarreRa.NativeBridge.BridgeEnvelope>? EventReady
    {
        add { } remove { }
    }

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(
        GarreRa.NativeBridge.BridgeEnvelope request, CancellationToken token = default)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            GarreRa.NativeBridge.BridgeEnvelopeValidator.ValidateWireShape(request);
            GarreRa.NativeBridge.BridgeEnvelopeValidator.RequireCurrentVersion(request);
            // A stale or negative session generation, or a disposed dispatcher, gives
            // context_changed before the payload is looked at.
            if (_disposed || request.SessionGeneration < 0 ||
                request.SessionGeneration != _mode.ControlGeneration)
                return Error(request, "firstUse.context_changed");
            if (request.MessageType != "request" || request.AccountContext is not null ||
                !Handles(request.Name) || request.Payload.ValueKind != System.Text.Json.JsonValueKind.Object)
                return Error(request, "firstUse.invalid_request");
            // JsonElement enumeration reports duplicate keys, so two "revision" entries make the
            // Distinct count differ and the request is rejected. A non-numeric value makes
            // TryGetInt32 or TryGetInt64 throw InvalidOperationException, which the handler below
            // turns into invalid_request.
            string[] names = [.. request.Payload.EnumerateObject().Select(static p => p.Name)];
            if (names.Length != 2 || names.Distinct(StringComparer.Ordinal).Count() != 2 ||
                names.Except(["schemaVersion", "revision"], StringComparer.Ordinal).Any() ||
                !request.Payload.GetProperty("schemaVersion").TryGetInt32(out int v) || v != 1 ||
                !request.Payload.GetProperty("revision").TryGetInt64(out long revision) || revision < 0)
                return Error(request, "firstUse.invalid_request");
            // Only install changes state. A read request goes straight to the observation for the
            // same revision.
            if (request.Name == InstallRequest)
                await _native.InstallConfirmedOnlineAsync(revision, _configure, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Checked again because the dispatcher may have been disposed while the install was
            // awaited.
            if (_disposed) return Error(request, "firstUse.context_changed");
            var observed = _native.ObserveOnlineInstallation(revision);
            var payload = new Dictionary<string, object?>
            {
                ["schemaVersion"] = 1, ["revision"] = observed.Revision,
                ["phase"] = observed.Phase, ["controlGeneration"] = observed.ControlGeneration,
                ["modeRevision"] = observed.Mode.Revision, ["modeState"] = observed.Mode.State,
            };
            // The failure key appears only when the observation carries one.
            if (observed.Failure is not null) payload["failure"] = observed.Failure;
            return new BridgeDispatchBatch(GarreRa.NativeBridge.BridgeEnvelope.Response(request, payload), []);
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any point, including during the install, gives a cancelled response.
            // The handlers below it map a LocalFirstUseException to its own code and JSON,
            // argument and lookup errors to invalid_request. Anything else becomes
            // installation_failed.
            return new BridgeDispatchBatch(
                GarreRa.NativeBridge.BridgeEnvelope.CancelledResponse(request with { AccountContext = null }), []);
        }
        catch (LocalFirstUseException exception) { return Error(request, exception.Code); }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or
            InvalidOperationException or ArgumentException or KeyNotFoundException)
        { return Error(request, "firstUse.invalid_request"); }
        catch { return Error(request, "firstUse.installation_failed"); }
    }
    /// <summary>
    /// All errors share one message and pass true as the third BridgeError argument.
    /// </summary>
    private static BridgeDispatchBatch Error(
        GarreRa.NativeBridge.BridgeEnvelope request, string code)
        => new(GarreRa.NativeBridge.BridgeEnvelope.ErrorResponse(request with { AccountContext = null }, new GarreRa.NativeBridge.BridgeError(
            code, "Online installation could not be confirmed.", true)), []);
    /// <summary>
    /// Only sets the flag, which DispatchAsync checks before the payload and again after the
    /// install.
    /// </summary>
    public void Dispose() => _disposed = true;
}
