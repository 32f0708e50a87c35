using System.Text.Json;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal sealed partial class AccountBridgeDispatcher
{
    /// <summary>
    /// bridge.cancel for an activity wait: the payload names the wait by targetCorrelationId, and
    /// only a wait of the request's own generation is cancelled. It never waits and collects no
    /// events.
    /// </summary>
    private AccountBridgeDispatchResult CancelActivityWait(BridgeEnvelope request)
    {
        try
        {
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            if (request.MessageType != "request" || request.AccountContext is not null ||
                request.Payload.ValueKind != JsonValueKind.Object || request.Payload.EnumerateObject().Count() != 1 ||
                !request.Payload.TryGetProperty("targetCorrelationId", out var target) || target.ValueKind != JsonValueKind.String)
                throw new BridgeProtocolException("bridge.invalid_envelope", "Cancellation needs one targetCorrelationId.");
            var cancelled = false;
            lock (_activityGate)
            {
                foreach (var active in _activityCancellations.Values)
                {
                    if (active.Id != target.GetString() || active.Generation != request.SessionGeneration) continue;
                    active.Cancellation.Cancel();
                    cancelled = true;
                }
            }
            return new(BridgeEnvelope.Response(request, new { schemaVersion = 1, cancelled }, null, false), Array.Empty<BridgeEnvelope>());
        }
        catch (BridgeProtocolException exception)
        {
            return new(BridgeEnvelope.ErrorResponse(request, new(exception.Code, "Bridge request was rejected.", false)),
                Array.Empty<BridgeEnvelope>());
        }
    }

    /// <summary>
    /// The older account's profile import: preview, confirm and status, each for the active account.
    /// </summary>
    private async Task<BridgeEnvelope> DispatchMigrationAsync(BridgeEnvelope request, CancellationToken token)
    {
        var context = RequireCurrentContext(request);
        var view = request.Name switch
        {
            "personalProfile.migrationPreview" => await _host.PreviewProfileMigrationAsync(context, request.Payload, token),
            "personalProfile.migrationConfirm" => await _host.ConfirmProfileMigrationAsync(context, request.Payload, token),
            _ => await _host.ReadProfileMigrationAsync(context, request.Payload, token),
        };
        return BridgeEnvelope.Response(request, view);
    }
}
