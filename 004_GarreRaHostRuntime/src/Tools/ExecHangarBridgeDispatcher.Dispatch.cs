using System.Text.Json;
using System.Text.Json.Serialization;
using GarreRa.Core.Tools;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Tools;

/// <summary>
/// Requests carry schemaVersion 1 and only their own fields: save takes expectedRevision and
/// reminders; start takes expectedRevision, durationMinutes and onlyNext; the other monitoring
/// actions take expectedRevision; preview takes reminders, durationMinutes and onlyNext;
/// gameOverlay.pin takes position. A mutation commits only while the request's generation is
/// current. Error codes: invalid_request, context_changed, conflict (a stale revision),
/// not_ready (no current schedule or target for the action), overlay_unavailable and
/// storage_failed.
/// </summary>
public sealed partial class ExecHangarBridgeDispatcher
{
    private static readonly JsonSerializerOptions Reminders = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken cancellationToken = default)
    {
        bool Current() => request.SessionGeneration >= 0 && request.SessionGeneration == generation();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            BridgeEnvelopeValidator.ValidateWireShape(request);
            BridgeEnvelopeValidator.RequireCurrentVersion(request);
            if (request.MessageType != "request" || !Capabilities.Contains(request.Name) || request.AccountContext is not null)
                return Error(request, "invalid_request");
            if (!Current()) return Error(request, "context_changed");
            var payload = request.Payload;
            var action = request.Name["execHangar.".Length..];
            object result;
            switch (action)
            {
                case "read" or "refresh":
                    Fields(payload);
                    result = await runtime.ReadAsync(action == "refresh", cancellationToken).ConfigureAwait(false);
                    break;
                case "save":
                    Fields(payload, "expectedRevision", "reminders");
                    result = await runtime.SaveAsync(ReadReminders(payload), Integer(payload, "expectedRevision"), Current,
                        cancellationToken).ConfigureAwait(false);
                    break;
                case "start":
                    Fields(payload, "expectedRevision", "durationMinutes", "onlyNext");
                    result = await runtime.MonitorAsync(action, Integer(payload, "expectedRevision"),
                        Integer(payload, "durationMinutes"), Flag(payload, "onlyNext"), Current, cancellationToken).ConfigureAwait(false);
                    break;
                case "continuous" or "stop" or "extend" or "addHour" or "restore":
                    Fields(payload, "expectedRevision");
                    result = await runtime.MonitorAsync(action, Integer(payload, "expectedRevision"), 0, false, Current,
                        cancellationToken).ConfigureAwait(false);
                    break;
                case "preview":
                    Fields(payload, "reminders", "durationMinutes", "onlyNext");
                    result = await runtime.PreviewAsync(ReadReminders(payload), Integer(payload, "durationMinutes"),
                        Flag(payload, "onlyNext"), cancellationToken).ConfigureAwait(false);
                    break;
                case "test":
                    Fields(payload);
                    result = await runtime.TestAsync(Current, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    if (gameOverlay is null) return Error(request, "overlay_unavailable");
                    if (action == "gameOverlay.pin") Fields(payload, "position");
                    else Fields(payload);
                    result = action == "gameOverlay.read" ? gameOverlay.Read()
                        : gameOverlay.Change(action == "gameOverlay.pin" ? Text(payload, "position") : null, Current);
                    break;
            }
            // A mutation that ran while the generation moved on is not answered as current.
            if (!Current()) return Error(request, "context_changed");
            return new(BridgeEnvelope.Response(request, result), Array.Empty<BridgeEnvelope>());
        }
        catch (OperationCanceledException)
        {
            // The commit fence refuses with a cancellation when the generation moved on.
            return cancellationToken.IsCancellationRequested || Current()
                ? new(BridgeEnvelope.CancelledResponse(request), Array.Empty<BridgeEnvelope>())
                : Error(request, "context_changed");
        }
        catch (BridgeProtocolException) { return Error(request, "invalid_request"); }
        catch (ExecHangarConflictException) { return Error(request, "conflict"); }
        // Payload reads throw these, and the runtime throws ArgumentException for rules,
        // durations or positions it refuses.
        catch (Exception error) when (error is JsonException or ArgumentException or KeyNotFoundException or FormatException)
        {
            return Error(request, "invalid_request");
        }
        // The runtime refuses an action without a current schedule, rules or target, and a pin
        // while the overlay cannot show.
        catch (InvalidOperationException) { return Error(request, "not_ready"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Error(request, "storage_failed");
        }
    }

    /// <summary>schemaVersion 1 and exactly the named fields, each once.</summary>
    private static void Fields(JsonElement payload, params string[] names)
    {
        var present = payload.EnumerateObject().Select(static field => field.Name).ToArray();
        if (present.Length != names.Length + 1 || present.Distinct(StringComparer.Ordinal).Count() != present.Length
            || !present.All(name => name == "schemaVersion" || names.Contains(name)) || Integer(payload, "schemaVersion") != 1)
            throw new ArgumentException("Invalid hangar request.");
    }

    private static int Integer(JsonElement payload, string name) => payload.GetProperty(name) is
        { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number)
        ? number : throw new ArgumentException("Invalid hangar request.");

    private static bool Flag(JsonElement payload, string name) => payload.GetProperty(name).ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new ArgumentException("Invalid hangar request."),
    };

    private static string Text(JsonElement payload, string name) =>
        payload.GetProperty(name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : throw new ArgumentException("Invalid hangar request.");

    /// <summary>The reminder rules as their record's camel-case fields; an unknown field is refused.</summary>
    private static ExecHangarReminders ReadReminders(JsonElement payload) =>
        payload.GetProperty("reminders") is { ValueKind: JsonValueKind.Object } value
            ? value.Deserialize<ExecHangarReminders>(Reminders) ?? throw new ArgumentException("Invalid hangar request.")
            : throw new ArgumentException("Invalid hangar request.");
}
