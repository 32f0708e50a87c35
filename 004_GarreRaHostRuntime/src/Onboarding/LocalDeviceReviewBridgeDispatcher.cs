/*
 * InstalledSetupStatisticsChoice reads and then confirms one profile's gameplay-recording consent.
 * A read hands out a one-time key tied to a snapshot of mode and local first-use state, and a
 * confirm must present that key while the snapshot still matches.
 * LocalDeviceReviewBridgeDispatcher answers the bridge's device-review read and confirm requests.
 * It checks the exact payload shape, forwards the request with the current generation to the
 * setup-review runtime, and flattens the resulting observation into a versioned response object.
 * After Dispose, every request gets a retired-instance error.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Presence;
using GarreRa.HostRuntime.Reminders;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Onboarding;

internal sealed class InstalledSetupStatisticsChoice
{
    internal bool Active => _mode.HasInstalledOnlineAccount;

    private FirstUseModeRuntime _mode;
    private readonly LocalFirstUseStore _local;
    private readonly LocalGameplayTimeStore _store;
    private readonly object _gate = new();
    /// <summary>
    /// The only outstanding key, from the most recent read. Every Read and Confirm clears it first,
    /// so only the latest key works, and it works at most once.
    /// </summary>
    private Issued? _issued;

    public InstalledSetupStatisticsChoice(string root, FirstUseModeRuntime mode)
    {
        _mode = mode;
        _local = new LocalFirstUseStore(root);
        _store = new LocalGameplayTimeStore(root);
    }

    /// <summary>
    /// Returns null unless online completion is available, the selected source has a confirmed
    /// profile that needs no fresh game evidence, and that profile is the active one.
    /// </summary>
    private Scope? Capture()
    {
        if (!_mode.HasInstalledOnlineForCompletion) return null;
        var local = _local.Read();
        var source = local.Sources.SingleOrDefault(s => s.SourceKey == local.SelectedSourceKey);
        if (source is null || source.ConfirmedProfileId is null || source.NeedsFreshGameEvidence ||
            local.ActiveProfileId != source.ConfirmedProfileId) return null;
        return new Scope(_mode.ControlGeneration, _mode.Current.Revision, local, source.ConfirmedProfileId);
    }

    /// <summary>
    /// Recaptures and compares generation, mode revision, local snapshot revision and profile. For
    /// example, if the local revision moved from 4 to 5 after the key was issued, this returns
    /// false.
    /// </summary>
    private bool Current(Scope scope)
    {
        var actual = Capture();
        return actual is not null && actual.Generation == scope.Generation &&
               actual.ModeRevision == scope.ModeRevision && actual.Local.Revision == scope.Local.Revision &&
               actual.Profile == scope.Profile;
    }

    internal LocalStatisticsChoice Read(Func<bool> current, CancellationToken token)
    {
        // The lock keeps a read from replacing or clearing _issued while a confirm is between
        // checking and saving.
        lock (_gate) return ReadCore(current, token);
    }

    private LocalStatisticsChoice ReadCore(Func<bool> current, CancellationToken token)
    {
        // Cleared before any check, so an inactive, unavailable or cancelled read leaves no usable
        // key.
        _issued = null;
        token.ThrowIfCancellationRequested();
        if (!current() || Capture() is not { } scope)
            return new LocalStatisticsChoice("inactive", null, "unknown", null, false);
        var saved = _store.Read(scope.Profile);
        // Checked again after the store read, so a context change during the read yields
        // "unavailable" and no key is issued.
        if (!current() || !Current(scope))
            return new LocalStatisticsChoice("unavailable", null, "unknown", null, false);
        var issued = new Issued(Guid.NewGuid().ToString("N"), scope, saved);
        _issued = issued;
        // State is "choiceRequired" only while consent is Unknown, otherwise "saved". The consent
        // name is lowercased, so Allowed becomes "allowed".
        return new LocalStatisticsChoice(saved.Consent == GameplayRecordingConsent.Unknown ? "choiceRequired" : "saved",
            issued.Key, saved.Consent.ToString().ToLowerInvariant(), saved.Seconds, false);
    }

    internal LocalStatisticsChoice Confirm(string key, bool allowed, Func<bool> current, CancellationToken token)
    {
        lock (_gate)
        {
            Issued? issued = _issued;
            // Taking and clearing the key up front means even a wrong key or a failed confirm uses
            // up the outstanding one.
            _issued = null;
            // Rechecks cancellation, the caller's condition and the issued scope. It is handed to
            // the store so it can be checked again while opening and saving.
            bool Valid() => issued is not null && !token.IsCancellationRequested && current() && Current(issued.Scope);
            if (issued is null || issued.Key != key || !Valid()) throw new LocalFirstUseException("firstUse.context_changed");
            using var lease = _store.Open(issued.Scope.Profile, Valid);
            // Passes the value read when the key was issued together with a copy in which only
            // Consent is changed.
            lease.Save(issued.Saved, issued.Saved with
            {
                Consent = allowed ? GameplayRecordingConsent.Allowed : GameplayRecordingConsent.Declined
            }, Valid);
            // Reads again after saving, so the response shows the stored choice and carries a
            // fresh key.
            return ReadCore(current, token);
        }
    }

    private sealed record Scope(long Generation, long ModeRevision, LocalFirstUseSnapshot Local, string Profile);
    private sealed record Issued(string Key, Scope Scope, LocalGameplayTimeSaved Saved);
}

public sealed class LocalDeviceReviewBridgeDispatcher : IBridgeRequestDispatcher, IDisposable
{
    public const string Capability = "onboarding.deviceReview.v1";
    public const string ReadRequest = "onboarding.deviceReview.read";
    public const string ConfirmRequest = "onboarding.deviceReview.confirm";
    private readonly LocalDeviceSetupReviewRuntime _runtime;
    private readonly Func<long> _generation;
    /// <summary>
    /// Volatile so that a Dispose on another thread is seen by later DispatchAsync calls.
    /// </summary>
    private volatile bool _disposed;

    internal LocalDeviceReviewBridgeDispatcher(LocalDeviceSetupReviewRuntime runtime, Func<long> generation)
    {
        _runtime = runtime;
        _generation = generation;
    }

    /// <summary>
    /// Handlers are discarded, so subscribers never receive events from this dispatcher.
    /// </summary>
    public event Action<BridgeEnvelope>? EventReady { add { } remove { } }

    public async ValueTask<BridgeDispatchBatch> DispatchAsync(BridgeEnvelope request,
        CancellationToken token = default)
    {
        if (_disposed) return Error(request, "start.instance_retired");
        if (request.Name == ReadRequest)
        {
            // A read must carry no payload at all. Even an empty object is rejected.
            if (request.Payload.ValueKind != JsonValueKind.Undefined) return Error(request, "onboarding.invalid_request");
            var observed = await _runtime.CollectAsync(_generation(), token);
            return new(BridgeEnvelope.Response(request, Project(observed)), []);
        }
        // Any other request name, or a confirm whose payload is not a JSON object, is rejected.
        if (request.Name != ConfirmRequest || request.Payload is not { ValueKind: JsonValueKind.Object } payload)
            return Error(request, "onboarding.invalid_request");
        // Property names are sorted ordinally and compared with the exact expected sets, so a
        // missing or extra name fails, whatever the key order. For example,
        // {"review":…,"active":…} sorts to active, review and passes.
        if (payload.EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(["active", "review"], StringComparer.Ordinal) is false
            || payload.GetProperty("review").EnumerateObject().Select(p => p.Name).Order(StringComparer.Ordinal).SequenceEqual(["fingerprint", "operationId", "revision", "savedAt"], StringComparer.Ordinal) is false)
            return Error(request, "onboarding.invalid_request");
        // The generation is sampled for each request, not at construction.
        LocalDeviceReviewObservation observation = await _runtime.ConfirmAsync(_generation(),
            payload.GetProperty("active").Deserialize<bool>(),
            new LocalDeviceReview(
                payload.GetProperty("review").GetProperty("revision").Deserialize<long>(),
                payload.GetProperty("review").GetProperty("operationId").Deserialize<string>(),
                payload.GetProperty("review").GetProperty("savedAt").Deserialize<DateTimeOffset?>(),
                payload.GetProperty("review").GetProperty("fingerprint").Deserialize<string>()), token);
        // The response is sent with an empty list of extra envelopes.
        return new(BridgeEnvelope.Response(request, Project(observation)), []);
    }

    public void Dispose()
    {
        // The flag is set before the runtime is retired, so new requests are refused at once.
        _disposed = true;
        _runtime.RetireAsync();
    }

    /// <summary>
    /// Builds a schemaVersion 1 object with camelCase names. Each settings group is null when the
    /// observation has no choices or that group's value is null.
    /// </summary>
    private static object Project(LocalDeviceReviewObservation value)
    {
        ApplicationPreferencesSnapshot? application = value.Choices?.Application.Value;
        LocalOverlaySetupChoices? overlayChoices = value.Choices?.Overlay.Value;
        LocalNotificationSettings? notificationSettings = value.Choices?.Notifications.Value;
        ContinuousPlaySettings? reminder = value.Choices?.PlayReminder.Value;
        return new
        {
            schemaVersion = 1,
            state = value.State,
            reviewKey = value.ReviewKey,
            preferences = application is null ? null : new
            {
                launchAtStartup = application.LaunchAtStartup,
                keepRunningInBackground = application.KeepRunningInBackground,
                startMinimized = application.StartMinimized,
                startupChoiceMade = application.StartupChoiceMade,
                closeBehaviorChoiceMade = application.CloseBehaviorChoiceMade
            },
            overlay = overlayChoices is null ? null : new
            {
                renderMode = overlayChoices.RenderMode,
                hotkeyBinding = overlayChoices.HotkeyBinding,
                hotkeyEnabled = overlayChoices.HotkeyEnabled,
                opacity = overlayChoices.Opacity,
                autoOpenOnGameStart = overlayChoices.AutoOpenOnGameStart,
                autoOpenOnGameForeground = overlayChoices.AutoOpenOnGameForeground,
                autoCloseOnGameBackground = overlayChoices.AutoCloseOnGameBackground,
                showEventNotifications = overlayChoices.ShowEventNotifications
            },
            notifications = notificationSettings is null ? null : new
            {
                inAppEnabled = notificationSettings.InAppEnabled,
                windowsEnabled = notificationSettings.WindowsEnabled,
                overlayEnabled = notificationSettings.OverlayEnabled,
                directMessageWindowsEnabled = notificationSettings.DirectMessageWindowsEnabled,
                position = notificationSettings.Position,
                preview = notificationSettings.Preview
            },
            playReminder = reminder is null ? null : new
            {
                enabled = reminder.Enabled,
                firstReminderMinutes = reminder.FirstReminderMinutes,
                repeatReminderMinutes = reminder.RepeatReminderMinutes
            }
        };
    }

    /// <summary>
    /// Every failure carries the same message text. Only the code differs, and no extra envelopes
    /// are sent.
    /// </summary>
    private static BridgeDispatchBatch Error(BridgeEnvelope request, string code) =>
        new(BridgeEnvelope.ErrorResponse(request, new BridgeError(code, "Device choices could not be confirmed.", (true))),
            Array.Empty<BridgeEnvelope>());
}
