/*
 * Serves the two device notification settings requests under one lock and hands the card sinks the
 * same settings through InspectLocalSetup. A request must carry the session generation the
 * generation function reports now; that check runs before the read, again just before an update
 * writes and once more before the reply. An update starts from the stored value, overlays each
 * known field the payload names, raises the revision by one and validates the result before the
 * single file write, while a get only reads. Opening a card is forwarded as an event built by the
 * account binding, and each caught failure becomes an error response with a fixed code.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Notifications;

/// <summary>
/// Reads and changes this device's notification settings (<c>notificationSettings.get</c> and
/// <c>notificationSettings.update</c>) in <c>notification.settings.json</c> under the data root,
/// and owns the per-account policy store that the policy dispatcher and the card checks share.
/// A missing or unreadable file gives the defaults at revision 0; an update names the revision
/// it read.
/// </summary>
public sealed class NotificationSettingsBridgeDispatcher : IBridgeRequestDispatcher
{
    public const string Capability = "notificationSettings.v1";
    public const string GetRequest = "notificationSettings.get";
    public const string UpdateRequest = "notificationSettings.update";
    internal const string FileName = "notification.settings.json";
    /// <summary>
    /// The payload names an update may carry; "rallyAlerts" is stored as RallyAlertsEnabled.
    /// </summary>
    private static readonly string[] Settings =
        ["inAppEnabled", "position", "preview", "windowsEnabled", "overlayEnabled", "directMessageWindowsEnabled", "tradeWindowsEnabled", "rallyAlerts"];
    /// <summary>
    /// The settings record is flat, so a shallow depth limit is enough.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 4 };
    private readonly string _path;
    private readonly Func<long> _generation;
    /// <summary>
    /// Shared by InspectLocalSetup and DispatchAsync, so a sink never reads the file while an
    /// update writes it.
    /// </summary>
    private readonly object _gate = new();
    private volatile bool _disposed;

    public NotificationSettingsBridgeDispatcher(string root, Func<long> generation)
    {
        _path = Path.Combine(Path.GetFullPath(root), FileName);
        _generation = generation;
        // The policy store is built from the same root and keeps its own folder beneath it.
        Policies = new NotificationPolicyStore(root);
    }

    internal NotificationPolicyStore Policies { get; }

    public static bool Handles(string name) => name is GetRequest or UpdateRequest;

    /// <summary>
    /// Raises <c>notificationSettings.activated</c> when a device notification card is opened.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady;

    /// <summary>
    /// Reports that the player opened a device notification card shown under
    /// <paramref name="generation"/>; a card of a generation that has moved on is dropped.
    /// </summary>
    internal void Activated(NativeAccountRuntimeBinding binding, long generation, object payload)
    {
        // After Dispose, activations are dropped without an event.
        if (_disposed) return;
        // A cancellation thrown by the binding or a handler is swallowed; other exceptions reach
        // whoever opened the card.
        try { EventReady?.Invoke(binding.DeviceNotificationActivation(generation, payload)); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The settings as the first-use device review sees them; a file system failure throws.
    /// </summary>
    internal LocalNotificationSettings InspectLocalSetup(CancellationToken token = default)
    {
        // Cancellation is checked only before the lock; the read itself is not cancelled.
        token.ThrowIfCancellationRequested();
        lock (_gate) return Read();
    }

    public ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request, CancellationToken token = default)
    {
        lock (_gate)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                LocalSettingsRequest.Validate(request);
                if (!Handles(request.Name)) return Error(request, "notificationSettings.invalid_request");
                // A negative generation is refused even when the generation function reports the
                // same value.
                bool Current() => !_disposed && request.SessionGeneration >= 0 && request.SessionGeneration == _generation();
                if (!Current()) return Error(request, "notificationSettings.context_changed");
                var update = request.Name == UpdateRequest;
                // An update must name its revision and may name any of the settings fields; a get
                // names none.
                LocalSettingsRequest.Fields(request.Payload, update ? ["revision"] : [], update ? Settings : [], update ? 1 : 0);
                var value = Read();
                if (update)
                {
                    var payload = request.Payload;
                    // Optimistic concurrency: with revision 3 stored, an update naming 2 gets
                    // revision_conflict, and the caller has to read again.
                    if (LocalSettingsRequest.Integer(payload, "revision") != value.Revision) throw new NotificationSettingsConflictException();
                    // A field the payload omits keeps its stored value; checked makes an overflow
                    // throw, which the catch-all reports as storage_failed.
                    var next = value with
                    {
                        Revision = checked(value.Revision + 1),
                        InAppEnabled = LocalSettingsRequest.Boolean(payload, "inAppEnabled", value.InAppEnabled),
                        Position = LocalSettingsRequest.Text(payload, "position", value.Position),
                        Preview = LocalSettingsRequest.Text(payload, "preview", value.Preview),
                        WindowsEnabled = LocalSettingsRequest.Boolean(payload, "windowsEnabled", value.WindowsEnabled),
                        OverlayEnabled = LocalSettingsRequest.Boolean(payload, "overlayEnabled", value.OverlayEnabled),
                        DirectMessageWindowsEnabled = LocalSettingsRequest.Boolean(payload, "directMessageWindowsEnabled", value.DirectMessageWindowsEnabled),
                        TradeWindowsEnabled = LocalSettingsRequest.Boolean(payload, "tradeWindowsEnabled", value.TradeWindowsEnabled),
                        RallyAlertsEnabled = LocalSettingsRequest.Boolean(payload, "rallyAlerts", value.RallyAlertsEnabled),
                    };
                    // Validation runs on the merged value, so a position such as "center" is
                    // refused and nothing is written.
                    if (!Valid(next)) throw LocalSettingsRequest.Invalid();
                    token.ThrowIfCancellationRequested();
                    // Checked again right before the write, so a session that changed during the
                    // merge leaves the file untouched.
                    if (!Current()) return Error(request, "notificationSettings.context_changed");
                    LocalSettingsFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(next, Json));
                    value = next;
                }
                // Also covers a get, so a reply never leaves after the session has moved on.
                if (!Current()) return Error(request, "notificationSettings.context_changed");
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.Response(request, new
                {
                    schemaVersion = 1,
                    revision = value.Revision,
                    inAppEnabled = value.InAppEnabled,
                    position = value.Position,
                    preview = value.Preview,
                    windowsEnabled = value.WindowsEnabled,
                    overlayEnabled = value.OverlayEnabled,
                    directMessageWindowsEnabled = value.DirectMessageWindowsEnabled,
                    tradeWindowsEnabled = value.TradeWindowsEnabled,
                    rallyAlerts = value.RallyAlertsEnabled,
                }), []));
            }
            catch (OperationCanceledException)
            {
                // Cancellation gets a cancelled response rather than an error code.
                return ValueTask.FromResult(new BridgeDispatchBatch(BridgeEnvelope.CancelledResponse(request), []));
            }
            catch (BridgeProtocolException error) { return Error(request, error.Code); }
            catch (NotificationSettingsConflictException) { return Error(request, "notificationSettings.revision_conflict"); }
            catch (Exception error) when (error is FormatException or JsonException or InvalidOperationException)
            {
                // Payload shape and type errors report invalid_request; anything else, such as a
                // failed write, reports storage_failed.
                return Error(request, "notificationSettings.invalid_request");
            }
            catch { return Error(request, "notificationSettings.storage_failed"); }
        }
    }

    /// <summary>
    /// Unreadable content, another schema or values outside the known sets give the defaults, as
    /// the card preferences beside it do; file system failures throw.
    /// </summary>
    private LocalNotificationSettings Read()
    {
        var bytes = LocalSettingsFile.Read(_path);
        // No file reads as the record's defaults.
        if (bytes is null) return new();
        try
        {
            var value = JsonSerializer.Deserialize<LocalNotificationSettings>(bytes, Json);
            // Content that fails validation also reads as the defaults, so the next successful
            // update overwrites it.
            return value is not null && Valid(value) ? value : new();
        }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Schema 1, a non-negative revision, one of the four corners and one of the three preview
    /// modes.
    /// </summary>
    private static bool Valid(LocalNotificationSettings value) =>
        value.SchemaVersion == 1 && value.Revision >= 0 &&
        value.Position is "topLeft" or "bottomLeft" or "topRight" or "bottomRight" &&
        value.Preview is "fullContent" or "sourceOnly" or "hiddenDetails";

    /// <summary>
    /// The message text is the same for every failure; only the code tells them apart.
    /// </summary>
    private static ValueTask<BridgeDispatchBatch> Error(BridgeEnvelope request, string code) =>
        ValueTask.FromResult(new BridgeDispatchBatch(
            BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Notification settings could not be read or saved.")), []));

    /// <summary>
    /// Only sets the flag; running requests then answer context_changed and later activations are
    /// ignored.
    /// </summary>
    public void Dispose() => _disposed = true;
}
