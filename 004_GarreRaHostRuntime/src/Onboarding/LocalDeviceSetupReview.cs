/*
 * Tracks whether the user has reviewed the current device setup choices by comparing a SHA-256
 * fingerprint of those choices with the one held in the review store. ReadAsync issues a one-time
 * review key tied to the choices it observed and the stored review. ConfirmAsync accepts that key
 * only with all four section names, checks that the choices have not changed, saves the new
 * fingerprint and reads again. A single-slot semaphore serializes reads and confirms. RetireAsync
 * sets the closed flag and drops the issued key.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarreRa.HostRuntime.Lifecycle;

namespace GarreRa.HostRuntime.Onboarding;

/// <summary>
/// ReviewKey is set only for the "reviewed" and "reviewRequired" states.
/// </summary>
internal sealed record LocalDeviceReviewObservation(string State, string? ReviewKey = null, LocalDeviceSetupChoices? Choices = null);

internal sealed partial class LocalDeviceSetupReviewRuntime
{
    /// <summary>
    /// A confirm must name each of these exactly once, in any order.
    /// </summary>
    static readonly string[] Sections = ["application", "overlay", "notifications", "playReminder"];
    readonly LocalDeviceSetupReader reader;
    readonly LocalDeviceReviewStore store;
    readonly SemaphoreSlim _gate;
    readonly AsyncWorkRetirement _work;
    /// <summary>
    /// The key from the latest successful read; each read clears it first, so an older key stops
    /// matching.
    /// </summary>
    Issued? _issued;
    volatile bool _closed;

    internal LocalDeviceSetupReviewRuntime(LocalDeviceSetupReader reader, LocalDeviceReviewStore store)
    {
        this.reader = reader;
        this.store = store;
        _gate = new(1, 1);
        _work = new();
    }

    internal async Task<LocalDeviceReviewObservation> ReadAsync(CancellationToken token = default)
    {
        using var work = _work.Enter(token);
        // With no work scope, reads report "unavailable" rather than throwing.
        if (work is null) return new("unavailable");
        await _gate.WaitAsync(work.Token).ConfigureAwait(false);
        try { return await ReadCore(work.Token).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    async Task<LocalDeviceReviewObservation> ReadCore(CancellationToken token)
    {
        // Cleared before anything can return early, so a failed read also invalidates the previous
        // key.
        _issued = null;
        var observation = await reader.ReadAsync(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if (_closed) return new("unavailable");
        // A non-observed state from the reader is passed through, and a null observation becomes
        // "unavailable".
        if (observation is null || observation.State != "observed" || observation.Choices is null) return new(observation?.State ?? "unavailable");
        var choices = observation.Choices;
        if (!Usable(choices)) return new("unavailable", Choices: choices);
        var stored = store.Read();
        // The scope is checked again after the store read, so a change during the reads yields
        // "contextChanged".
        if (!reader.IsScopeCurrent(choices) || _closed) return new("contextChanged");
        var application = choices.Application.Value;
        // A key is issued only after both the startup choice and the close-behavior choice are
        // made.
        if (application is null || !application.StartupChoiceMade || !application.CloseBehaviorChoiceMade) return new("choicesRequired", Choices: choices);
        _issued = new(Guid.NewGuid().ToString("N"), choices, stored);
        return new(stored.Fingerprint == Fingerprint(choices) ? "reviewed" : "reviewRequired", _issued.Key, choices);
    }

    internal async Task<LocalDeviceReviewObservation> ConfirmAsync(string reviewKey, IReadOnlyList<string> reviewedSections, CancellationToken token = default)
    {
        if (!LocalFirstUseValidation.Id(reviewKey) || reviewedSections is null || reviewedSections.Count != Sections.Length ||
            reviewedSections.Distinct(StringComparer.Ordinal).Count() != Sections.Length || reviewedSections.Except(Sections, StringComparer.Ordinal).Any())
            throw new LocalFirstUseException("firstUse.invalid_request");
        using var work = _work.Enter(token) ?? throw new LocalFirstUseException("firstUse.context_changed");
        // A zero timeout never waits: while another read or confirm holds the gate, this throws
        // "operation_in_progress".
        if (!await _gate.WaitAsync(0, work.Token).ConfigureAwait(false)) throw new LocalFirstUseException("firstUse.operation_in_progress");
        try
        {
            var issued = _issued;
            if (_closed || issued is null || issued.Key != reviewKey || !reader.IsScopeCurrent(issued.Choices)) throw new LocalFirstUseException("firstUse.context_changed");
            var observation = await reader.ReadAsync(work.Token).ConfigureAwait(false);
            work.Token.ThrowIfCancellationRequested();
            // This compares whole records, so any changed choice since the key was issued drops
            // the key and rejects the confirm.
            if (_closed || observation is null || observation.State != "observed" || observation.Choices is null || observation.Choices != issued.Choices)
            {
                _issued = null;
                throw new LocalFirstUseException("firstUse.context_changed");
            }
            // The condition handed to the store holds only while not closed or cancelled, the
            // issued key is still this instance and the scope is current.
            store.Save(issued.Stored, Guid.NewGuid().ToString("N"), Fingerprint(issued.Choices), () => !_closed && !work.Token.IsCancellationRequested && ReferenceEquals(_issued, issued) && reader.IsScopeCurrent(issued.Choices));
            // The fresh read reports "reviewed" if the saved fingerprint now matches, and it
            // issues a new key.
            return await ReadCore(work.Token).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Application and overlay must be "saved" or "defaulted", notifications and reminder must be
    /// "observed", and every value must be non-null.
    /// </summary>
    static bool Usable(LocalDeviceSetupChoices value) =>
        value.Application is { State: "saved" or "defaulted", Value: not null } &&
        value.Overlay is { State: "saved" or "defaulted", Value: not null } &&
        value.Notifications is { State: "observed", Value: not null } &&
        value.PlayReminder is { State: "observed", Value: not null };

    /// <summary>
    /// Only the listed fields, serialized in this order to JSON, feed the uppercase hex hash, so
    /// other fields never force a new review.
    /// </summary>
    static string Fingerprint(LocalDeviceSetupChoices value)
    {
        var app = value.Application.Value!; var overlay = value.Overlay.Value!; var notifications = value.Notifications.Value!; var reminder = value.PlayReminder.Value!;
        return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            app = new { app.LaunchAtStartup, app.KeepRunningInBackground, app.StartMinimized, app.StartupChoiceMade, app.CloseBehaviorChoiceMade },
            overlay = new { overlay.RenderMode, overlay.HotkeyBinding, overlay.HotkeyEnabled, overlay.Opacity, overlay.AutoOpenOnGameStart, overlay.AutoOpenOnGameForeground, overlay.AutoCloseOnGameBackground, overlay.ShowEventNotifications },
            notifications = new { notifications.InAppEnabled, notifications.Position, notifications.Preview, notifications.WindowsEnabled, notifications.OverlayEnabled, notifications.DirectMessageWindowsEnabled },
            reminder = new { reminder.Enabled, reminder.FirstReminderMinutes, reminder.RepeatReminderMinutes }
        })));
    }

    internal Task RetireAsync()
    {
        _closed = true;
        Volatile.Write(ref _issued, null);
        return _work.Close();
    }

    /// <summary>
    /// Blocks on the reader without taking the gate, and checks the scope both before and after
    /// reading.
    /// </summary>
    internal bool CompletionChoicesCurrent(LocalDeviceSetupChoices expected, CancellationToken token)
    {
        if (_closed || !reader.IsScopeCurrent(expected)) return false;
        var observation = reader.ReadAsync(token).AsTask().GetAwaiter().GetResult();
        return !_closed && observation is { State: "observed", Choices: not null } && observation.Choices == expected &&
            store.Read().Fingerprint == Fingerprint(expected) && reader.IsScopeCurrent(expected);
    }

    sealed record Issued(string Key, LocalDeviceSetupChoices Choices, LocalDeviceReview Stored);
}
