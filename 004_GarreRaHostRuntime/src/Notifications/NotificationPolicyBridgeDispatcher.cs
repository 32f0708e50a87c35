/*
 * Serves the two notification policy bridge requests, one at a time under a lock. Each request is
 * checked for wire shape, version and account context, then against the binding's generation and
 * the current owner, before the shared policy store is read or, for an update, the parsed rows are
 * saved against the revision the caller read. A local Current check is passed into the save and
 * repeated after it, so a change of owner, generation, disposal or cancellation during the request
 * becomes context_changed. Stored rules are projected back to the wire, and each caught failure
 * becomes an error response with a fixed code.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Reads and changes the signed-in account's per-source notification policy
/// (<c>notificationPolicy.get</c> and <c>notificationPolicy.update</c>). A request must carry the
/// account that currently owns native notifications and the binding's current generation; an
/// owner change while the request runs discards its result.
/// </summary>
public sealed class NotificationPolicyBridgeDispatcher : IBridgeRequestDispatcher
{
    public const string Capability = "notificationPolicy.v1";
    public const string GetRequest = "notificationPolicy.get";
    public const string UpdateRequest = "notificationPolicy.update";
    private readonly NotificationPolicyStore _store;
    private readonly NativeAccountRuntimeBinding _binding;
    /// <summary>
    /// Returns the account that currently owns native notifications and its generation; it is
    /// called once for the initial check and again inside every Current test.
    /// </summary>
    private readonly Func<(BridgeAccountContext? Context, long Generation)> _owner;
    private readonly object _gate = new();
    /// <summary>
    /// Volatile, so a Dispose on another thread is seen by Current without taking the gate.
    /// </summary>
    private volatile bool _disposed;

    internal NotificationPolicyBridgeDispatcher(NotificationSettingsBridgeDispatcher notifications, NativeAccountRuntimeBinding binding,
        Func<(BridgeAccountContext? Context, long Generation)> owner)
    {
        // The store comes from the settings dispatcher, so this dispatcher, the settings
        // dispatcher and the card checks all share one store and its lock.
        _store = notifications.Policies;
        _binding = binding;
        _owner = owner;
    }

    public static bool Handles(string name) => name is GetRequest or UpdateRequest;

    /// <summary>
    /// This dispatcher raises no events; the empty accessors drop any handler added.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        lock (_gate)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                BridgeEnvelopeValidator.ValidateWireShape(request);
                BridgeEnvelopeValidator.RequireCurrentVersion(request);
                BridgeEnvelopeValidator.RequireAccountContext(request.Name, request.AccountContext);
                // The validators run first, so a malformed envelope gets their protocol code
                // rather than invalid_request.
                if (request.MessageType != "request" || !Handles(request.Name)) return Error(request, "notificationPolicy.invalid_request");
                if (request.AccountContext is null)
                    return Error(request, "bridge.account_context_required");
                // A negative generation, or one other than the binding's current one, means the
                // request belongs to an earlier session.
                if (_disposed || request.SessionGeneration < 0 || request.SessionGeneration != _binding.Generation)
                    return Error(request, "notificationPolicy.context_changed");
                var owner = _owner();
                // The request must name exactly the owner that the owner function reports now.
                if (owner.Context is null || owner.Generation < 0 || owner.Context != request.AccountContext)
                    return Error(request, "notificationPolicy.account_changed");
                // Captures the owner tuple read above; the tuple comparison covers context and
                // generation, so a sign-out, account switch or new generation while the request
                // runs makes it false.
                bool Current() => !_disposed && !token.IsCancellationRequested &&
                    request.SessionGeneration == _binding.Generation && _owner() == owner;
                NotificationPolicySnapshot? snapshot;
                if (request.Name == GetRequest)
                {
                    LocalSettingsRequest.Fields(request.Payload, [], []);
                    snapshot = _store.Read(owner.Context);
                }
                else
                {
                    LocalSettingsRequest.Fields(request.Payload, ["revision", "operationId", "rows"], []);
                    var operation = LocalSettingsRequest.Text(request.Payload, "operationId", "");
                    // The operation id lets the store return the earlier result when the same save
                    // is sent again after its revision has already moved on by one.
                    if (!Operation(operation)) throw LocalSettingsRequest.Invalid();
                    // Current is handed to the store so it can give up before writing; it then
                    // returns null.
                    snapshot = _store.Save(owner.Context, LocalSettingsRequest.Integer(request.Payload, "revision"), operation,
                        Rows(request.Payload.GetProperty("rows")), Current);
                }
                // A save abandoned by the store and a change noticed after the read both answer
                // context_changed, so no result reaches an owner who is no longer current.
                if (snapshot is null || !Current()) return Error(request, "notificationPolicy.context_changed");
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.Response(request, new
                {
                    schemaVersion = 1,
                    revision = snapshot.Revision,
                    rows = snapshot.Rules.Select(Project).ToArray(),
                }), []));
            }
            catch (OperationCanceledException)
            {
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request), []));
            }
            catch (BridgeProtocolException error) { return Error(request, error.Code); }
            catch (NotificationSettingsConflictException) { return Error(request, "notificationPolicy.revision_conflict"); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException or KeyNotFoundException)
            {
                // A missing property makes GetProperty throw KeyNotFoundException and a wrong
                // value kind throws InvalidOperationException, so malformed rows land here as
                // invalid_request.
                return Error(request, "notificationPolicy.invalid_request");
            }
            catch { return Error(request, "notificationPolicy.storage_failed"); }
        }
    }

    /// <summary>
    /// One to 65 rows (64 communities and the official fleet), each source once. Type rules and
    /// quiet hours apply to organization sources only.
    /// </summary>
    private static NotificationPolicyRule[] Rows(JsonElement rows)
    {
        // Zero rows or 66 rows are refused; 65 allows 64 communities and the official fleet.
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() is < 1 or > 65) throw LocalSettingsRequest.Invalid();
        var values = rows.EnumerateArray().Select(row =>
        {
            if (row.ValueKind != JsonValueKind.Object || row.GetProperty("sourceRef").ValueKind != JsonValueKind.String) throw LocalSettingsRequest.Invalid();
            var source = row.GetProperty("sourceRef").GetString()!;
            if (!Source(source)) throw LocalSettingsRequest.Invalid();
            // Whether the source is an organization decides whether type rules and quiet hours may
            // appear in the row.
            NotificationPolicyWire.ValidateRow(row, Organization(source));
            // The mode must be one of the three strings; a number or any other text is invalid.
            var mode = row.GetProperty("mode").ValueKind == JsonValueKind.String ? row.GetProperty("mode").GetString() switch
            {
                "normal" => NotificationSourceMode.Normal,
                "importantOnly" => NotificationSourceMode.ImportantOnly,
                "doNotDisturb" => NotificationSourceMode.DoNotDisturb,
                _ => throw LocalSettingsRequest.Invalid(),
            } : throw LocalSettingsRequest.Invalid();
            return new NotificationPolicyRule(source, mode) { TypeRules = NotificationPolicyWire.Types(row), QuietHours = NotificationPolicyWire.Quiet(row) };
        }).ToArray();
        // Duplicates are compared ordinally: two rows for "community:7" give one distinct source
        // against a length of two and are refused, while "Community:7" counts as a different
        // source.
        if (values.Select(value => value.Source).Distinct(StringComparer.Ordinal).Count() != values.Length) throw LocalSettingsRequest.Invalid();
        return values;
    }

    private static object Project(NotificationPolicyRule rule)
    {
        // Any mode outside the two named ones is written to the wire as "normal".
        var mode = rule.Mode switch
        {
            NotificationSourceMode.ImportantOnly => "importantOnly",
            NotificationSourceMode.DoNotDisturb => "doNotDisturb",
            _ => "normal",
        };
        // The cast gives the conditional one type, since the two anonymous shapes differ.
        return Organization(rule.Source)
            ? (object)new { sourceRef = rule.Source, mode, typeRules = NotificationPolicyWire.TypeOutput(rule), quietHours = NotificationPolicyWire.QuietOutput(rule) }
            : new { sourceRef = rule.Source, mode };
    }

    private static bool Organization(string source) =>
        source.StartsWith("community:", StringComparison.Ordinal) || source.StartsWith("officialFleet:", StringComparison.Ordinal);

    /// <summary>
    /// A source reference is 1 to 128 visible ASCII characters without spaces.
    /// </summary>
    private static bool Source(string source) => source.Length is >= 1 and <= 128 && source.All(static c => c is > ' ' and < '\u007f');

    /// <summary>
    /// 1 to 64 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    private static bool Operation(string operation) => operation.Length is >= 1 and <= 64 &&
        operation.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>
    /// The message text is the same for every failure; only the code tells them apart.
    /// </summary>
    private static ValueTask<BridgeDispatchBatch> Error(BridgeEnvelope request, string code) =>
        ValueTask.FromResult(new BridgeDispatchBatch(
            BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "The notification policy could not be read or saved.")), []));

    /// <summary>
    /// Only sets the flag; a request already running then fails its Current check and answers
    /// context_changed.
    /// </summary>
    public void Dispose() => _disposed = true;
}
