/*
 * Recording parts capture what the host hands them: Cards keeps notification cards, InGame keeps
 * overlay frames, and Hotkeys keeps the registration and the press callback the host supplies. The
 * first test sends a notification settings update, an exec hangar test, an overlay pin and a
 * hotkey update through one host, then presses the hotkey through the recorded callback to get an
 * intent message. The second checks that the journal the health reading receives is the
 * composition's own.
 */
using GarreRa.HostRuntime.Host;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Overlay;
using GarreRa.HostRuntime.Tools;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// The start with the parts the Windows desktop brings, stood in here: hangar notices reach its
/// cards (placed and previewed as the notification settings say), a pinned in-game hangar card
/// gets frames, a press of its global hotkey raises the menu intent, and its own health reading
/// gets the host's game event journal.
/// </summary>
public sealed class DesktopTests
{
    private sealed class Cards : IDesktopNotificationSink
    {
        internal readonly List<DesktopNotification> Shown = [];
        public ValueTask<bool> TryPresentAsync(DesktopNotification notification, CancellationToken cancellationToken = default)
        {
            // Every card is reported presented, which is why the test reply below reads delivered.
            lock (Shown) Shown.Add(notification);
            return ValueTask.FromResult(true);
        }
    }

    private sealed class InGame : IExecHangarGameOverlaySink
    {
        internal readonly List<ExecHangarGameOverlayFrame> Frames = [];
        public bool Available => true;
        /// <summary>
        /// Frames may arrive after the pin reply, so adds and the test's read both lock the list.
        /// isCurrent is ignored.
        /// </summary>
        public void Present(ExecHangarGameOverlayFrame frame, Func<bool> isCurrent) { lock (Frames) Frames.Add(frame); }
        public void Clear() { }
        public void Dispose() { }
    }

    private sealed class Hotkeys(Func<MenuHotkeyRegistration, bool> pressed) : IMenuHotkeyRuntime
    {
        /// <summary>
        /// The callback the host gives when it creates this runtime; calling it acts as a key
        /// press.
        /// </summary>
        internal Func<MenuHotkeyRegistration, bool> Pressed { get; } = pressed;
        internal MenuHotkeyRegistration? Registered { get; private set; }
        public ValueTask<string> ConfigureMenuHotkeyAsync(MenuHotkeyRegistration registration, CancellationToken cancellationToken = default)
        {
            // Kept so the test can press with exactly the registration the host configured.
            Registered = registration;
            return ValueTask.FromResult("registered");
        }
        public ValueTask UpdateMenuWindowAsync(MenuHotkeyRegistration registration, long request, string phase, long window,
            CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
    }

    [Fact]
    public async Task TheDesktopPartsJoinTheStart()
    {
        using var server = new ToolsTests.ConfigServer(() => ToolsTests.Config(DateTimeOffset.UtcNow.AddMinutes(-20)));
        var cards = new Cards();
        var inGame = new InGame();
        // Stays null until the host calls the factory below; the test assumes that has happened by
        // the time the hotkey update returns.
        Hotkeys? hotkeys = null;
        var desktop = new DesktopParts
        {
            Notifications = cards,
            ExecHangarOverlay = inGame,
            MenuHotkey = pressed => hotkeys = new Hotkeys(pressed),
        };
        // ApiBase points the host at the local config server.
        await using var host = await HostConnection.StartAsync(configure: settings => settings with { ApiBase = server.Base }, desktop: desktop);

        // Revision 0 for the first update of the settings; the position and preview set here show
        // up on the test card.
        await host.RequestAsync("notificationSettings.update", new { schemaVersion = 1, revision = 0, position = "topLeft", preview = "hiddenDetails" });
        await host.RequestAsync("execHangar.read");
        var tested = await host.RequestAsync("execHangar.test");
        var pinned = await host.RequestAsync("execHangar.gameOverlay.pin", new { schemaVersion = 1, position = "topRight" });
        var hotkey = await host.RequestAsync("menuHotkey.update", new { schemaVersion = 1, revision = 0, binding = "Ctrl+Shift+M", enabled = true });
        // The press must report true and makes the host send an intent message, which ReadAsync
        // takes.
        Assert.True(hotkeys!.Pressed(hotkeys.Registered!));
        var intent = await host.ReadAsync();

        Assert.Equal("delivered", tested["payload"]!["deliveryState"]!.GetValue<string>());
        // Exactly one card arrives, the exec hangar test, placed and previewed as the settings
        // say.
        var card = Assert.Single(cards.Shown);
        Assert.True(card.ExecHangar!.Test);
        Assert.Equal(("topLeft", "hiddenDetails"), (card.Position, card.Preview));
        Assert.True(pinned["payload"]!["pinned"]!.GetValue<bool>());
        // Polls up to 50 times at 100 ms, five seconds in all, for the first frame.
        for (var wait = 0; wait < 50 && inGame.Frames.Count == 0; wait++) await Task.Delay(100);
        lock (inGame.Frames) Assert.Equal("topRight", inGame.Frames[0].Position);
        Assert.Equal("registered", hotkey["payload"]!["state"]!.GetValue<string>());
        Assert.Equal("menuHotkey.intent", intent["name"]!.GetValue<string>());
        Assert.Equal("Ctrl+Shift+M", intent["payload"]!["binding"]!.GetValue<string>());
    }

    [Fact]
    public async Task TheHealthReadingGetsTheJournalTheGameEventFeedFills()
    {
        Support.LocalGameEventJournal? handed = null, fed = null;
        // The reading subscribes to the journal's new rows for its life context, as SelfHealthLifeContext does.
        await using var host = await HostConnection.StartAsync(desktop: new DesktopParts { HealthReading = journal => (handed = journal).SubscribeNewEntries(static _ => { }) },
            composed: composition => fed = composition.Journal);
        // The health reading gets the very instance the composition exposes, not just an equal
        // journal.
        Assert.NotNull(handed);
        Assert.Same(fed, handed);
    }
}
