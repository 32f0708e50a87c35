/*
 * Checks that host settings are saved, reloaded and validated: application preferences, the menu
 * hotkey, notification settings and per-source policy rows, continuous play reminders, overlay
 * workspace presets and the onboarding device review. Most tests talk to a HostConnection, and the
 * persistence tests start a second host on the same data root. The other tests build a
 * HostComposition directly, pick dispatchers out of its routes and wire them to the test doubles
 * here. Those doubles let time, desktop notifications and hotkey registration be driven and
 * observed without a desktop. Revision fields act as optimistic concurrency: an update carries the
 * revision it last saw and gets the next one back.
 */
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Reminders;
using GarreRa.HostRuntime.Settings;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// A reply without an error makes reply["error"] null, so indexing it throws. A request that
    /// unexpectedly succeeds therefore fails the test here.
    /// </summary>
    private static string Code(JsonNode reply) => reply["error"]!["code"]!.GetValue<string>();
    private static JsonNode Payload(JsonNode reply) => reply["payload"]!;

    /// <summary>
    /// The update sets only two flags. After the restart they read true, and startMinimized, which
    /// was never sent, reads false.
    /// </summary>
    [Fact]
    public async Task ApplicationPreferencesSurviveARestart()
    {
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root))
        {
            var updated = await host.RequestAsync("applicationPreferences.update",
                new { schemaVersion = 1, keepRunningInBackground = true, closeBehaviorChoiceMade = true });
            Assert.Equal("ready", Payload(updated)["state"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var read = await restarted.RequestAsync("applicationPreferences.get");
            var preferences = Payload(read)["preferences"]!;
            Assert.Equal("ready", Payload(read)["state"]!.GetValue<string>());
            Assert.True(preferences["keepRunningInBackground"]!.GetValue<bool>());
            Assert.True(preferences["closeBehaviorChoiceMade"]!.GetValue<bool>());
            Assert.False(preferences["startMinimized"]!.GetValue<bool>());
        }
    }

    [Fact]
    public async Task StartingWithTheSystemIsRefusedOffWindows()
    {
        // On Windows the test returns at once and checks nothing.
        if (OperatingSystem.IsWindows()) return;
        await using var host = await HostConnection.StartAsync();

        var update = await host.RequestAsync("applicationPreferences.update", new { schemaVersion = 1, launchAtStartup = true });
        var read = await host.RequestAsync("applicationPreferences.get");

        // Elsewhere the update is refused with applicationPreferences.unsupported, the host
        // reports no support, and the stored flag stays false.
        Assert.Equal("applicationPreferences.unsupported", Code(update));
        Assert.False(Payload(read)["launchAtStartupSupported"]!.GetValue<bool>());
        Assert.False(Payload(read)["preferences"]!["launchAtStartup"]!.GetValue<bool>());
    }

    /// <summary>
    /// A HostConnection host has no desktop hotkey runtime, so the state is unavailable. The
    /// binding and enabled flag are still saved at revision 1 and survive a restart, and
    /// menuHotkey.v1 is still advertised.
    /// </summary>
    [Fact]
    public async Task TheMenuHotkeyIsSavedButNotRegisteredWithoutADesktop()
    {
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root))
        {
            var updated = await host.RequestAsync("menuHotkey.update",
                new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+M", enabled = true });
            Assert.Equal(1, Payload(updated)["revision"]!.GetValue<long>());
            Assert.Equal("unavailable", Payload(updated)["state"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var read = await restarted.RequestAsync("menuHotkey.get");
            Assert.Equal("Ctrl+Shift+M", Payload(read)["binding"]!.GetValue<string>());
            Assert.True(Payload(read)["enabled"]!.GetValue<bool>());
            Assert.Equal("unavailable", Payload(read)["state"]!.GetValue<string>());
            Assert.Contains("menuHotkey.v1", restarted.Hello["payload"]!["capabilities"]!.AsArray().Select(c => c!.GetValue<string>()));
        }
    }

    [Fact]
    public async Task AMenuHotkeySaveFromAnOldRevisionIsRefused()
    {
        await using var host = await HostConnection.StartAsync();
        // The first save moves the revision from 0 to 1, so a second save that still claims
        // revision 0 is stale.
        await host.RequestAsync("menuHotkey.update", new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+M", enabled = true });

        var stale = await host.RequestAsync("menuHotkey.update", new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+K", enabled = true });

        Assert.Equal("menuHotkey.revision_conflict", Code(stale));
    }

    [Fact]
    public async Task NotificationSettingsSurviveARestart()
    {
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root))
        {
            // Only position, preview and rallyAlerts are sent. After the restart inAppEnabled
            // still reads true although it was never sent.
            var updated = await host.RequestAsync("notificationSettings.update",
                new { schemaVersion = 1, revision = 0, position = "topLeft", preview = "hiddenDetails", rallyAlerts = false });
            Assert.Equal(1, Payload(updated)["revision"]!.GetValue<long>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var read = Payload(await restarted.RequestAsync("notificationSettings.get"));
            Assert.Equal("topLeft", read["position"]!.GetValue<string>());
            Assert.Equal("hiddenDetails", read["preview"]!.GetValue<string>());
            Assert.False(read["rallyAlerts"]!.GetValue<bool>());
            Assert.True(read["inAppEnabled"]!.GetValue<bool>());
        }
    }

    [Fact]
    public async Task ANotificationPositionOutsideTheCornersIsRefused()
    {
        await using var host = await HostConnection.StartAsync();

        // Only corner values are accepted; "middle" is refused as an invalid request.
        var reply = await host.RequestAsync("notificationSettings.update", new { schemaVersion = 1, revision = 0, position = "middle" });

        Assert.Equal("notificationSettings.invalid_request", Code(reply));
    }

    /// <summary>
    /// The policy belongs to a signed-in account, which this host has none of, so the dispatcher
    /// is built as the binding builds it, with an owner that holds one account.
    /// </summary>
    private static async Task<BridgeEnvelope> PolicyAsync(object row)
    {
        var root = HostConnection.NewDataRoot();
        // The composition is created directly, not through HostConnection, so its dispatchers can
        // be reached. It is disposed when the method returns.
        await using var composition = HostComposition.Create(new HostSettings(root, new Uri("http://127.0.0.1:9/"), new Uri("http://127.0.0.1:9/"), "unused"));
        var dispatchers = composition.Routes.Select(route => route.Dispatcher).ToArray();
        // Single() throws unless the composition holds exactly one dispatcher of this type.
        var native = dispatchers.OfType<NativeAccountRuntimeBinding>().Single();
        var account = new BridgeAccountContext("test", "fenlaria", "player-1");
        // The policy dispatcher wraps the settings dispatcher and the native binding. Its account
        // delegate always returns the fixed test account paired with the binding's current
        // generation.
        using var policy = new NotificationPolicyBridgeDispatcher(dispatchers.OfType<NotificationSettingsBridgeDispatcher>().Single(),
            native, () => (account, native.Generation));
        // The request is sent at the binding's generation with one row. The with expression
        // attaches the account, which BridgeEnvelope.Request does not take.
        var request = BridgeEnvelope.Request(NotificationPolicyBridgeDispatcher.UpdateRequest, "c1", native.Generation,
            new { schemaVersion = 1, revision = 0, operationId = "op-1", rows = new[] { row } }) with { AccountContext = account };
        // Only the response of the dispatch result is handed to the tests.
        return (await policy.DispatchAsync(request)).Response;
    }

    [Fact]
    public async Task APolicyRowIsSavedWithItsQuietHours()
    {
        // Quiet hours from minute 1320 (22:00) to minute 480 (08:00) wrap past midnight, and that
        // row is accepted.
        var reply = await PolicyAsync(new { sourceRef = "community:7", mode = "importantOnly",
            quietHours = new { enabled = true, startMinute = 1320, endMinute = 480, clock = "local" } });

        Assert.Equal("ok", reply.Status);
        var row = reply.Payload.GetProperty("rows")[0];
        Assert.Equal("importantOnly", row.GetProperty("mode").GetString());
        Assert.True(row.GetProperty("quietHours").GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public async Task APolicyRowWithAnUnknownModeIsRefused()
    {
        // "silent" is not one of the accepted modes, so the whole update is refused.
        var reply = await PolicyAsync(new { sourceRef = "community:7", mode = "silent" });

        Assert.Equal("notificationPolicy.invalid_request", reply.Error!.Code);
    }

    [Fact]
    public async Task QuietHoursWithoutLengthAreRefused()
    {
        // A start minute equal to the end minute (600) gives quiet hours of zero length, which are
        // refused.
        var reply = await PolicyAsync(new { sourceRef = "community:7", mode = "normal",
            quietHours = new { enabled = true, startMinute = 600, endMinute = 600, clock = "local" } });

        Assert.Equal("notificationPolicy.invalid_request", reply.Error!.Code);
    }

    [Fact]
    public async Task PlayReminderSettingsSurviveARestart()
    {
        var root = HostConnection.NewDataRoot();
        await using (var host = await HostConnection.StartAsync(root))
        {
            // The reminder update answers with status "ok", and both intervals are read back after
            // the restart.
            var updated = await host.RequestAsync("continuousPlayReminder.update",
                new { schemaVersion = 1, enabled = true, firstReminderMinutes = 30, repeatReminderMinutes = 15 });
            Assert.Equal("ok", updated["status"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var read = Payload(await restarted.RequestAsync("continuousPlayReminder.get"));
            Assert.Equal(30, read["firstReminderMinutes"]!.GetValue<int>());
            Assert.Equal(15, read["repeatReminderMinutes"]!.GetValue<int>());
        }
    }

    /// <summary>
    /// A TimeProvider whose clock moves only when the test assigns Now.
    /// </summary>
    private sealed class ManualTime(DateTimeOffset now) : TimeProvider
    {
        internal DateTimeOffset Now { get; set; } = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Records each notice it is handed and always reports it as queued.
    /// </summary>
    private sealed class Reminders : IContinuousPlayReminderSink
    {
        internal List<ContinuousPlayNotice> Queued { get; } = [];
        public ValueTask<bool> TryQueueAsync(ContinuousPlayNotice notice, CancellationToken cancellation)
        {
            Queued.Add(notice);
            return ValueTask.FromResult(true);
        }
    }

    [Fact]
    public async Task TheFirstReminderComesAfterTheFirstIntervalThenEveryRepeat()
    {
        var root = HostConnection.NewDataRoot();
        // The settings are written straight into the store before the runtime is built: reminders
        // on, first after 30 minutes, then every 15.
        new ContinuousPlayStore(root).SaveSettings(new(true, 30, 15));
        var started = new DateTimeOffset(2026, 8, 1, 20, 0, 0, TimeSpan.Zero);
        var time = new ManualTime(started);
        var sink = new Reminders();
        // The game session is reported as running since started, so elapsed play time is measured
        // from that instant.
        using var runtime = new ContinuousPlayReminderRuntime(root, () => 0, () => new GameStartupSession("running", 4242, started), sink, time);

        var counts = new List<int>();
        // At minute 29 nothing is due, 30 brings the first reminder, 44 nothing, 45 (30 + 15) the
        // second, and 46 no duplicate.
        foreach (var minutes in new[] { 29, 30, 44, 45, 46 })
        {
            time.Now = started.AddMinutes(minutes);
            await runtime.TickAsync();
            counts.Add(sink.Queued.Count);
        }

        Assert.Equal([0, 1, 1, 2, 2], counts);
        // Duration is the total play time when the reminder fired, 45 minutes, not the 15-minute
        // repeat interval.
        Assert.Equal(TimeSpan.FromMinutes(45), sink.Queued[1].Duration);
        // The session never changes, so the second notice still counts as current.
        Assert.True(sink.Queued[1].IsCurrent());
    }

    [Fact]
    public async Task AnActivatedOverlayPresetSurvivesARestart()
    {
        var root = HostConnection.NewDataRoot();
        string id;
        await using (var host = await HostConnection.StartAsync(root))
        {
            // Creating the preset moves the workspace revision from 0 to 1, and the activation
            // below moves it to 2.
            var created = Payload(await host.RequestAsync("overlay.workspace.mutate", new
            {
                schemaVersion = 1, revision = 0, kind = "createPreset", name = "Fleet night",
                layout = new[] { new { key = "Members", x = 0.7, y = 0.1, width = 0.25, height = 0.4, horizontalAnchor = "right",
                    verticalAnchor = "top", isLocked = false, textOpacity = 1.0, backgroundOpacity = 0.5, decorationOpacity = 0.8 } },
                sources = new { binding = new { mode = "local" }, modules = new { }, chatSources = Array.Empty<object>() },
            }));
            // Index 1 is used because a default preset already occupies index 0.
            id = created["presets"]![1]!["id"]!.GetValue<string>();
            var activated = await host.RequestAsync("overlay.workspace.mutate",
                new { schemaVersion = 1, revision = 1, kind = "activatePreset", presetId = id });
            Assert.Equal("ok", activated["status"]!.GetValue<string>());
        }
        await using (var restarted = await HostConnection.StartAsync(root))
        {
            var read = Payload(await restarted.RequestAsync("overlay.workspace.read"));
            Assert.Equal(2, read["revision"]!.GetValue<long>());
            Assert.Equal(id, read["activePresetId"]!.GetValue<string>());
            var preset = read["presets"]![1]!;
            Assert.Equal("Fleet night", preset["name"]!.GetValue<string>());
            Assert.Equal("local", preset["sources"]!["binding"]!["mode"]!.GetValue<string>());
            Assert.Equal("Members", preset["layout"]![0]!["key"]!.GetValue<string>());
        }
    }

    [Fact]
    public async Task ActivatingAPresetThatIsNotThereIsRefused()
    {
        await using var host = await HostConnection.StartAsync();

        // The refused mutation writes nothing, so the workspace is still in its defaulted state.
        var reply = await host.RequestAsync("overlay.workspace.mutate",
            new { schemaVersion = 1, revision = 0, kind = "activatePreset", presetId = "missing" });
        var read = Payload(await host.RequestAsync("overlay.workspace.read"));

        Assert.Equal("overlay.workspace_invalid_preset", Code(reply));
        Assert.Equal("defaulted", read["state"]!.GetValue<string>());
    }

    [Fact]
    public async Task AnOverlayLayoutOutsideTheSurfaceIsRefused()
    {
        await using var host = await HostConnection.StartAsync();

        // With a left anchor, x = 0.99 plus width 0.25 reaches 1.24, which is past the edge of the
        // surface.
        var reply = await host.RequestAsync("overlay.workspace.mutate", new
        {
            schemaVersion = 1, revision = 0, kind = "saveActive",
            layout = new[] { new { key = "Chat", x = 0.99, y = 0.1, width = 0.25, height = 0.4, horizontalAnchor = "left",
                verticalAnchor = "top", isLocked = false, textOpacity = 1.0, backgroundOpacity = 0.5, decorationOpacity = 0.8 } },
        });

        Assert.Equal("overlay.invalid_request", Code(reply));
    }

    [Fact]
    public async Task TheLastOverlayPresetIsNotDeleted()
    {
        await using var host = await HostConnection.StartAsync();

        // The default preset is the only one, and deleting the last preset is refused.
        var reply = await host.RequestAsync("overlay.workspace.mutate",
            new { schemaVersion = 1, revision = 0, kind = "deletePreset", presetId = "default" });

        Assert.Equal("overlay.workspace_invalid_preset", Code(reply));
    }

    /// <summary>
    /// Runs onboarding.execute with the fingerprint of the last read, as the front end does.
    /// </summary>
    private static async Task<JsonNode> OnboardingAsync(HostConnection host, string action, string step)
    {
        // The read payload is indexed by position: element 0 holds the state key sent back as
        // expectedStateKey, and element 3 holds the facts.
        var read = await host.RequestAsync("onboarding.read");
        var facts = read["payload"]![3]!;
        // sourceKey and evidenceKey may be absent, in which case the ?. operators send null.
        return await host.RequestAsync("onboarding.execute", new
        {
            schemaVersion = 1,
            expectedStateKey = read["payload"]![0]!.GetValue<string>(),
            checkpoint = new { step, mode = "local", sourceKey = facts["sourceKey"]?.GetValue<string>(), evidenceKey = facts["evidenceKey"]?.GetValue<string>() },
            action,
        });
    }

    [Fact]
    public async Task TheDeviceReviewReportsTheSavedChoices()
    {
        await using var host = await HostConnection.StartAsync();
        // Each call reads the state again first, so the second step sends the key left by the
        // first and is not stale.
        Assert.Equal("ok", (await OnboardingAsync(host, "applyMode", "mode"))["status"]!.GetValue<string>());
        var skipped = await OnboardingAsync(host, "skipLog", "log");
        Assert.Equal("ok", skipped["status"]!.GetValue<string>());
        await host.RequestAsync("applicationPreferences.update",
            new { schemaVersion = 1, startMinimized = true, startupChoiceMade = true, closeBehaviorChoiceMade = true });
        await host.RequestAsync("continuousPlayReminder.update", new { schemaVersion = 1, enabled = false, firstReminderMinutes = 90, repeatReminderMinutes = 30 });
        await host.RequestAsync("overlay.settings.update", new { schemaVersion = 1, revision = 0, renderMode = "compat" });

        // The device review reports reviewRequired, a review key and the values saved above
        // through three different settings requests.
        var review = Payload(await host.RequestAsync("onboarding.deviceReview.read", HostConnection.NoPayload));

        Assert.Equal("reviewRequired", review["state"]!.GetValue<string>());
        Assert.NotNull(review["reviewKey"]);
        Assert.True(review["preferences"]!["startMinimized"]!.GetValue<bool>());
        Assert.Equal("compat", review["overlay"]!["renderMode"]!.GetValue<string>());
        Assert.Equal(90, review["playReminder"]!["firstReminderMinutes"]!.GetValue<int>());
        Assert.False(review["playReminder"]!["enabled"]!.GetValue<bool>());
    }

    /// <summary>
    /// The same throwaway settings as PolicyAsync; the caller owns the returned composition and
    /// disposes it.
    /// </summary>
    private static HostComposition Compose(string root) =>
        HostComposition.Create(new HostSettings(root, new Uri("http://127.0.0.1:9/"), new Uri("http://127.0.0.1:9/"), "unused"));

    /// <summary>
    /// Records each notification presented to it and always reports success.
    /// </summary>
    private sealed class Desktop : IDesktopNotificationSink
    {
        internal List<DesktopNotification> Shown { get; } = [];
        public ValueTask<bool> TryPresentAsync(DesktopNotification notification, CancellationToken cancellationToken = default)
        {
            Shown.Add(notification);
            return ValueTask.FromResult(true);
        }
    }

    [Fact]
    public async Task OpeningAPlayReminderCardRaisesNotificationSettingsActivated()
    {
        var root = HostConnection.NewDataRoot();
        await using var composition = Compose(root);
        var dispatchers = composition.Routes.Select(route => route.Dispatcher).ToArray();
        var native = dispatchers.OfType<NativeAccountRuntimeBinding>().Single();
        var notifications = dispatchers.OfType<NotificationSettingsBridgeDispatcher>().Single();
        var events = new List<BridgeEnvelope>();
        notifications.EventReady += events.Add;
        var desktop = new Desktop();
        // The sink turns reminder notices into desktop notifications using the notification
        // settings. It reaches the native binding through a delegate.
        var sink = new ContinuousPlayDesktopSink(notifications, desktop, () => native);

        // 150 minutes is shown as the number "2.5", that is 150 / 60 hours.
        var queued = await sink.TryQueueAsync(new ContinuousPlayNotice(Guid.NewGuid(), TimeSpan.FromMinutes(150), () => true), default);
        // Calling Activated acts as a click on the card.
        desktop.Shown.Single().Activated!();

        Assert.True(queued);
        Assert.Equal("2.5", desktop.Shown.Single().ContinuousPlay!.Number);
        // Nothing was saved on this fresh root, so the card uses bottomRight.
        Assert.Equal("bottomRight", desktop.Shown.Single().Position);
        Assert.Equal("notificationSettings.activated", events.Single().Name);
        // The activation event is stamped with the binding's current generation.
        Assert.Equal(native.Generation, events.Single().SessionGeneration);
    }

    /// <summary>
    /// Keeps the last registration it was given and reports "registered" or "disabled" according to
    /// its Enabled flag.
    /// </summary>
    private sealed class Hotkeys : IMenuHotkeyRuntime
    {
        internal MenuHotkeyRegistration? Registered { get; private set; }
        public ValueTask<string> ConfigureMenuHotkeyAsync(MenuHotkeyRegistration registration, CancellationToken cancellationToken = default)
        {
            Registered = registration;
            return ValueTask.FromResult(registration.Enabled ? "registered" : "disabled");
        }
        public ValueTask UpdateMenuWindowAsync(MenuHotkeyRegistration registration, long request, string phase, long window,
            CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task APressOfTheRegisteredMenuHotkeyRaisesAnIntent()
    {
        var root = HostConnection.NewDataRoot();
        await using var composition = Compose(root);
        var native = composition.Routes.Select(route => route.Dispatcher).OfType<NativeAccountRuntimeBinding>().Single();
        var runtime = new Hotkeys();
        // The dispatcher gets the fake runtime, so it registers through Hotkeys instead of a
        // desktop.
        using var menu = new MenuHotkeyBridgeDispatcher(root, native, runtime);
        var events = new List<BridgeEnvelope>();
        menu.EventReady += events.Add;

        var saved = await menu.DispatchAsync(BridgeEnvelope.Request(MenuHotkeyBridgeDispatcher.UpdateRequest, "c1", native.Generation,
            new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+M", enabled = true }));
        // A press is checked against the registered binding. The copy with another binding is
        // ignored and raises nothing, while the real one raises exactly one intent, numbered
        // request 1.
        var stale = menu.Pressed(runtime.Registered! with { Binding = "Ctrl+Shift+K" });
        var pressed = menu.Pressed(runtime.Registered!);

        Assert.Equal("registered", saved.Response.Payload.GetProperty("state").GetString());
        Assert.False(stale);
        Assert.True(pressed);
        Assert.Equal("menuHotkey.intent", events.Single().Name);
        Assert.Equal(1, events.Single().Payload.GetProperty("request").GetInt64());
    }

    [Fact]
    public async Task AMenuHotkeyOnATemporaryHotkeyIsAConflict()
    {
        var root = HostConnection.NewDataRoot();
        await using var composition = Compose(root);
        var native = composition.Routes.Select(route => route.Dispatcher).OfType<NativeAccountRuntimeBinding>().Single();
        var runtime = new Hotkeys();
        using var menu = new MenuHotkeyBridgeDispatcher(root, native, runtime);

        // Binding the menu to the temporary hotkey's accept key gives a conflict state. The
        // registration handed to the runtime then has Enabled set to false.
        var saved = await menu.DispatchAsync(BridgeEnvelope.Request(MenuHotkeyBridgeDispatcher.UpdateRequest, "c1", native.Generation,
            new { schemaVersion = 1, revision = 0, binding = TemporaryHotkeyDefaults.Accept, enabled = true }));

        Assert.Equal("conflict", saved.Response.Payload.GetProperty("state").GetString());
        Assert.False(runtime.Registered!.Enabled);
    }
}
