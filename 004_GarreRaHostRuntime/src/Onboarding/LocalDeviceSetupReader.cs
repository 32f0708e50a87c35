/*
 * Reads this device's local setup for four areas (application preferences, overlay, notifications
 * and the play reminder) and reports it only when it is stable and tied to a confirmed identity.
 * ReadAsync captures a scope from the first-use store and the host generation, reads every area
 * twice, and checks after each pass that the scope has not moved. It returns "observed" with the
 * choices only when both passes are equal; otherwise a state string says why. A failing area read
 * becomes "unavailable" for that area alone, while cancellation still propagates. IsScopeCurrent
 * lets a caller later check whether returned choices still match the current scope.
 */
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Reminders;
using GarreRa.HostRuntime.Settings;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// Compared with record value equality in ReadAsync, so two passes match only when every member's
/// Equals reports them equal.
/// </summary>
internal sealed record LocalDeviceSetupChoices(
    long HostGeneration,
    long LocalRevision,
    string GameVersion,
    bool? ListeningEnabled,
    LocalDeviceSetting<ApplicationPreferencesSnapshot> Application,
    LocalDeviceSetting<LocalOverlaySetupChoices> Overlay,
    LocalDeviceSetting<LocalNotificationSettings> Notifications,
    LocalDeviceSetting<ContinuousPlaySettings> PlayReminder);

internal sealed record LocalDeviceSetupObservation(string State, LocalDeviceSetupChoices? Choices = null);

internal sealed class LocalDeviceSetupReader
{
    private readonly LocalFirstUseStore local;
    private readonly Func<long> generation;
    private readonly ApplicationPreferencesBridgeDispatcher application;
    private readonly OverlayBridgeDispatcher overlay;
    private readonly NotificationSettingsBridgeDispatcher notifications;
    private readonly ContinuousPlayReminderRuntime reminder;
    public LocalDeviceSetupReader(LocalFirstUseStore local, Func<long> generation,
        ApplicationPreferencesBridgeDispatcher application, OverlayBridgeDispatcher overlay,
        NotificationSettingsBridgeDispatcher notifications, ContinuousPlayReminderRuntime reminder)
    {
        this.local = local; this.generation = generation; this.application = application;
        this.overlay = overlay; this.notifications = notifications; this.reminder = reminder;
    }

    internal long Generation => generation();

    internal async ValueTask<LocalDeviceSetupObservation> ReadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Scope? scope;
        // Any exception from the generation delegate, the store read or source lookup, such as
        // SingleOrDefault finding a duplicate source key, ends the read as "unavailable".
        try { scope = Capture(); } catch { return new("unavailable"); }
        if (scope is null) return new("needsIdentity");
        // A negative host generation is reported as a changed context instead of being read.
        if (scope.Generation < 0) return new("contextChanged");
        var first = await Observe(scope, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Current(scope)) return new("contextChanged");
        // A second full pass catches a save landing mid-read: if any area differs between the
        // passes, "settingsChanged" is returned instead of a mixed result.
        var second = await Observe(scope, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (!Current(scope)) return new("contextChanged");
        return first == second ? new("observed", second) : new("settingsChanged");
    }

    private Scope? Capture()
    {
        var gen = generation();
        var snapshot = local.Read();
        // A deferred log with no selected source and no active profile still gets a scope, with
        // null key and profile and an empty version, so setup can be read without an identity.
        if (snapshot.LogDeferred && snapshot.SelectedSourceKey is null && snapshot.ActiveProfileId is null)
            return new Scope(gen, snapshot.Revision, null, null, "", null);
        var source = snapshot.Sources.SingleOrDefault(s => s.SourceKey == snapshot.SelectedSourceKey);
        // Returns null, surfaced as "needsIdentity", when the selected source is missing, needs
        // fresh game evidence, is unconfirmed, or its confirmed profile differs from the active
        // one.
        if (source is null || source.NeedsFreshGameEvidence || source.ConfirmedProfileId is null ||
            snapshot.ActiveProfileId != source.ConfirmedProfileId) return null;
        return new Scope(gen, snapshot.Revision, source.SourceKey, source.ConfirmedProfileId, source.Version, source.ListeningEnabled);
    }

    private bool Current(Scope scope)
    {
        try
        {
            // Record equality compares all six scope fields, so a changed source key or profile
            // also counts as a context change.
            return Capture() == scope;
        }
        catch
        {
            return false;
        }
    }

    internal bool IsScopeCurrent(LocalDeviceSetupChoices choices)
    {
        try
        {
            var scope = Capture();
            // Only generation, revision, version and listening flag can be checked, because the
            // choices carry no source key or profile id.
            return scope is not null && scope.Generation >= 0 && scope.Generation == choices.HostGeneration
                && scope.Revision == choices.LocalRevision && scope.Version == choices.GameVersion
                && scope.ListeningEnabled == choices.ListeningEnabled;
        }
        catch
        {
            return false;
        }
    }

    private async ValueTask<LocalDeviceSetupChoices> Observe(Scope scope, CancellationToken token)
    {
        var app = await ReadArea<ApplicationPreferencesSnapshot>(async () =>
        {
            var result = await application.InspectLocalSetupAsync(token);
            // The thrown exception is turned into an "unavailable" area by ReadArea.
            if (!result.Snapshot.IsSupported()) throw new InvalidDataException();
            return result.StorageState == "ready" ? new("saved", result.Snapshot)
                : result.StorageState == "defaulted" ? new("defaulted", result.Snapshot)
                : result.StorageState == "recoveredDefaults" ? new("needsRepair", null)
                : new("unavailable", null);
        }, token);
        var hud = await ReadArea<LocalOverlaySetupChoices>(async () =>
        {
            var result = await overlay.InspectLocalSetupAsync(token);
            // These storage states mean the stored overlay data cannot be used as is, so the area
            // is marked for repair without a value.
            if (result.StorageState is "corrupt" or "recoveredDefaults" or "migrationPending")
                return new LocalDeviceSetting<LocalOverlaySetupChoices>("needsRepair", null);
            if (result.StorageState is not ("ready" or "defaulted"))
                return new LocalDeviceSetting<LocalOverlaySetupChoices>("unavailable", null);
            var value = new LocalOverlaySetupChoices(result.Revision, result.RenderMode, result.Hotkey.Binding,
                result.Hotkey.Enabled, result.Settings.Opacity, result.Settings.AutoOpenOverlayOnGameStart,
                result.Settings.AutoOpenOverlayOnGameForeground,
                result.Settings.AutoCloseOverlayOnGameBackground, result.Settings.ShowEventNotifications);
            return new(result.StorageState == "ready" ? "saved" : "defaulted", value);
        }, token);
        // The synchronous inspect runs inside the lambda, so ReadArea still catches anything it
        // throws.
        var notices = await ReadArea(() => ValueTask.FromResult(
            new LocalDeviceSetting<LocalNotificationSettings>("observed", notifications.InspectLocalSetup(token))), token);
        var play = await ReadArea(async () =>
        {
            var value = await reminder.ReadAsync(token);
            return new LocalDeviceSetting<ContinuousPlaySettings>("observed", value);
        }, token);
        return new(scope.Generation, scope.Revision, scope.Version, scope.ListeningEnabled,
            app, hud, notices, play);
    }

    private static async ValueTask<LocalDeviceSetting<T>> ReadArea<T>(
        Func<ValueTask<LocalDeviceSetting<T>>> read, CancellationToken token) where T : class
    {
        token.ThrowIfCancellationRequested();
        try
        {
            var value = await read();
            // A read that finishes after cancellation is discarded rather than returned.
            token.ThrowIfCancellationRequested();
            return value;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not hidden as an "unavailable" area.
            throw;
        }
        catch
        {
            return new("unavailable", default);
        }
    }
    /// <summary>
    /// Identity and version context a read belongs to; compared as a whole to detect changes
    /// between passes.
    /// </summary>
    private sealed record Scope(long Generation, long Revision, string? SourceKey, string? ProfileId,
        string Version, bool? ListeningEnabled);
}
