/*
 * These tests cover the tools that read the game on the device: key bindings read from a game
 * folder written to a temp directory, the executive hangar schedule fetched from a loopback config
 * server, mission records imported from written game logs, and the journal of the running game's
 * log events. Some tests start a whole host connection. Others build one dispatcher, runtime or
 * feed directly over the temp folder, because a selected log, a signed-in account or a game
 * process is not at hand there. Replies from directly built dispatchers are serialized to JsonNode
 * so they are read the same way as host replies. Each test instance gets its own temp folder,
 * which Dispose deletes with everything in it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Tools;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Tests;

/// <summary>
/// The tools that read the game on this device: key bindings, the executive hangar schedule,
/// mission records and the game log events they rest on.
/// </summary>
public sealed class ToolsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, and Write places every game file under it.
    /// </summary>
    private readonly string _game = Directory.CreateTempSubdirectory("garrera-game-").FullName;

    /// <summary>
    /// The delete is recursive, so it removes the logs and any data folders the tools wrote under
    /// the same root.
    /// </summary>
    public void Dispose() => Directory.Delete(_game, true);

    private static string Status(JsonNode reply) => reply["status"]!.GetValue<string>();

    /// <summary>
    /// Every request gets a new 32-digit hex correlation id. The generation defaults to 1, which
    /// matches the () =&gt; 1 generation providers given to the dispatchers built here.
    /// </summary>
    private static BridgeEnvelope Request(string name, object payload, long generation = 1) =>
        BridgeEnvelope.Request(name, Guid.NewGuid().ToString("N"), generation, payload);

    /// <summary>
    /// Missing parent folders are created first. The full path is returned so a test can hand it
    /// over as the selected or bound log.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_game, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // ---- key bindings ----

    [Fact]
    public async Task KeyBindingsWithoutASelectedLogAnswerUnselectedAndTheViewIsKept()
    {
        await using var host = await HostConnection.StartAsync();

        // With no log selected, the read answers "unselected" with no view. The view is still
        // saved and comes back on the next read.
        var read = await host.RequestAsync("keyBindings.read", new { schemaVersion = 1, channel = "LIVE", language = "zh-CN" });
        var saved = await host.RequestAsync("keyBindings.saveView", new { schemaVersion = 1, mouse = "many", keyboard = "tkl", listHeight = 300 });
        var again = await host.RequestAsync("keyBindings.read", new { schemaVersion = 1, channel = "LIVE", language = "zh-CN" });

        Assert.Equal("unselected", read["payload"]!["state"]!.GetValue<string>());
        Assert.Null(read["payload"]!["view"]);
        Assert.True(saved["payload"]!["saved"]!.GetValue<bool>());
        Assert.Equal("many", again["payload"]!["view"]!["mouse"]!.GetValue<string>());
        Assert.Equal(300, again["payload"]!["view"]!["listHeight"]!.GetValue<int>());
    }

    /// <summary>
    /// The program's dispatcher reads beside the first-use selected log, which cannot be selected
    /// off Windows, so this one is made as the program makes it with a selected log: a reader over
    /// a game folder made here.
    /// </summary>
    [Fact]
    public async Task KeyBindingsLieThePlayersRebindsOverTheGameDefaults()
    {
        // The empty Game.log only serves as the selected log path. The defaults, the player's
        // rebinds and the localization are written in the same LIVE folder beside it.
        var log = Write(Path.Combine("LIVE", "Game.log"), "");
        // The defaults are version 7. Jump has both a keyboard attribute and a nested keyboard
        // element with multiTap 2.
        Write(Path.Combine("LIVE", "Data", "Libs", "Config", "defaultProfile.xml"), """
            <profile version="7">
              <actionmap name="spaceship_general" UILabel="@ui_CGSpaceFlight">
                <action name="v_eject" UILabel="@ui_CIEject" activationMode="delayed_press" keyboard="ralt+y" />
                <action name="v_exit" UILabel="@ui_CIExit" keyboard="y" gamepad="shoulderl+a" />
              </actionmap>
              <actionmap name="player" UILabel="@ui_CGPlayer">
                <action name="jump" UILabel="@ui_CIJump" keyboard="space"><keyboard input="space" multiTap="2" /></action>
              </actionmap>
            </profile>
            """);
        // The kb1_ rebind replaces v_eject's ralt+y default with lalt+u and a multiTap of 2. The
        // gp1_ rebind with an empty input clears v_exit's gamepad default. The rebind of an action
        // absent from the defaults is dropped.
        Write(Path.Combine("LIVE", "user", "client", "0", "Profiles", "default", "actionmaps.xml"), """
            <ActionMaps>
              <ActionProfiles profileName="default">
                <actionmap name="spaceship_general">
                  <action name="v_eject"><rebind input="kb1_lalt+u" multiTap="2" /></action>
                  <action name="v_exit"><rebind input="gp1_ " /></action>
                  <action name="v_not_an_action"><rebind input="kb1_p" /></action>
                </actionmap>
              </ActionProfiles>
            </ActionMaps>
            """);
        // The file starts with a byte order mark, and its eject key carries a ",P" suffix. Both
        // the eject name and the map name are asserted, so the reader finds keys written either
        // way. The zh-CN language reads this chinese_(simplified) folder.
        Write(Path.Combine("LIVE", "data", "Localization", "chinese_(simplified)", "global.ini"),
            "\uFEFFui_CGSpaceFlight=飞行\nui_CIEject,P=弹射\nui_CIJump=跳跃\n");
        using var dispatcher = new KeyBindingsBridgeDispatcher(new KeyBindingsReader(() => log, realGameDefaults: true), () => 1);

        var reply = await dispatcher.DispatchAsync(Request("keyBindings.read", new { schemaVersion = 1, channel = "LIVE", language = "zh-CN" }));

        // The payload is serialized to a JsonNode so its fields are read the same way as a host
        // reply.
        var payload = JsonSerializer.SerializeToNode(reply.Response.Payload)!;
        Assert.Equal("ready", payload["state"]!.GetValue<string>());
        Assert.Equal("7", payload["defaultsVersion"]!.GetValue<string>());
        Assert.Equal("chinese_(simplified)", payload["localization"]!.GetValue<string>());
        Assert.Equal("ready", payload["namesState"]!.GetValue<string>());
        var general = payload["maps"]![0]!;
        Assert.Equal("飞行", general["localizedName"]!.GetValue<string>());
        // The unknown action is left out; the eject rebind replaces its keyboard default.
        Assert.Equal(["v_eject", "v_exit"], general["actions"]!.AsArray().Select(a => a!["name"]!.GetValue<string>()));
        var eject = general["actions"]![0]!;
        Assert.Equal("弹射", eject["localizedName"]!.GetValue<string>());
        var binding = Assert.Single(eject["bindings"]!.AsArray())!;
        Assert.Equal(("keyboard", "lalt+u", true, 2), (binding["device"]!.GetValue<string>(), binding["input"]!.GetValue<string>(),
            binding["customized"]!.GetValue<bool>(), binding["multiTap"]!.GetValue<int>()));
        // The cleared gamepad input removes the gamepad default and keeps the keyboard one.
        var exit = general["actions"]![1]!["bindings"]!.AsArray();
        Assert.Equal("keyboard", Assert.Single(exit)!["device"]!.GetValue<string>());
        // Jump, in the second map, keeps two bindings.
        Assert.Equal(2, payload["maps"]![1]!["actions"]![0]!["bindings"]!.AsArray().Count);
    }

    [Fact]
    public async Task AMalformedBindingsFileReadsAsFormatAndAnUnknownLocalizationFallsBack()
    {
        // The actionmaps file stops in the middle of an attribute, so the read reports state
        // "format". The requested German localization has no folder here, so names fall back to
        // english and the fallback is flagged.
        var log = Write(Path.Combine("PTU", "Game.log"), "");
        Write(Path.Combine("PTU", "user", "client", "0", "Profiles", "default", "actionmaps.xml"), "<ActionMaps><actionmap name=");
        Write(Path.Combine("PTU", "data", "Localization", "english", "global.ini"), "ui_CIEject=Eject\n");
        using var dispatcher = new KeyBindingsBridgeDispatcher(new KeyBindingsReader(() => log, realGameDefaults: false), () => 1);

        var reply = await dispatcher.DispatchAsync(Request("keyBindings.read",
            new { schemaVersion = 1, channel = "PTU", language = "en", localization = "german_(germany)" }));

        var payload = JsonSerializer.SerializeToNode(reply.Response.Payload)!;
        Assert.Equal("format", payload["state"]!.GetValue<string>());
        Assert.Equal("english", payload["localization"]!.GetValue<string>());
        Assert.True(payload["localizationFallback"]!.GetValue<bool>());
    }

    // ---- executive hangar schedule ----

    /// <summary>
    /// Serves app-api/system/exec-hangar/config on loopback with the given answer and counts the
    /// requests.
    /// </summary>
    internal sealed class ConfigServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<object> _answer;
        internal int Requests;

        internal ConfigServer(Func<object> answer)
        {
            _answer = answer;
            // Starting a listener on port 0 makes the system pick a free port. The port is read,
            // the probe is stopped, and the HTTP listener is then bound to it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Base = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(Base.ToString());
            _listener.Start();
            // Serving runs in the background for the server's whole lifetime. Its task is not
            // awaited.
            _ = ServeAsync();
        }

        internal Uri Base { get; }

        /// <summary>
        /// Every request is counted, including 404s, before the path is checked. Closing the
        /// listener makes the pending GetContextAsync throw, and the loop ends quietly.
        /// </summary>
        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
                Interlocked.Increment(ref Requests);
                var found = context.Request.Url!.AbsolutePath == "/app-api/system/exec-hangar/config";
                context.Response.StatusCode = found ? 200 : 404;
                // The answer function is called once per served request, so each fetch gets a
                // freshly built body.
                if (found) await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(_answer()));
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener stops it, which ends ServeAsync through the exception it catches.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// The schedule cycles between 65 minutes online and 80 minutes offline, with no drift. The
    /// cycle number offset of 100 makes the first window's cycle 100, as the hangar test asserts. A
    /// stale flag of true makes the host treat the schedule as unreliable.
    /// </summary>
    internal static object Config(DateTimeOffset initialOpen, bool stale = false) => new
    {
        code = 0,
        data = new
        {
            version = "2025.1",
            lastModified = "2025-01-02T00:00:00Z",
            sourceUrl = "https://schedule.example/hangar",
            initialOpenTime = initialOpen,
            cycleDriftMs = 0,
            designOnlineMin = 65,
            designOfflineMin = 80,
            cycleNumberOffset = 100,
            stale,
        },
    };

    private static string Code(JsonNode reply) => reply["error"]!["code"]!.GetValue<string>();

    [Fact]
    public async Task TheHangarScheduleIsFetchedSavedAndWatched()
    {
        // The hangar opened 20 minutes ago, so it is open for 45 more minutes.
        var opened = DateTimeOffset.UtcNow.AddMinutes(-20);
        using var server = new ConfigServer(() => Config(opened));
        // The host's ApiBase is pointed at the loopback server, so the schedule comes from the
        // Config answer.
        await using var host = await HostConnection.StartAsync(configure: settings => settings with { ApiBase = server.Base });
        var reminders = new { enabled = true, onOpen = true, beforeOpen = true, beforeOpenMinutes = 10, beforeChange = true,
            beforeChangeMinutes = 5, onClose = true, leaveWarning = false, autoDuringGame = false };

        var read = await host.RequestAsync("execHangar.read");
        // Saving with revision 0 gives revision 1. Repeating the save with revision 0 conflicts.
        // Starting with revision 1 gives revision 2, with a manual monitoring source.
        var saved = await host.RequestAsync("execHangar.save", new { schemaVersion = 1, expectedRevision = 0, reminders });
        var stale = await host.RequestAsync("execHangar.save", new { schemaVersion = 1, expectedRevision = 0, reminders });
        var started = await host.RequestAsync("execHangar.start",
            new { schemaVersion = 1, expectedRevision = 1, durationMinutes = 120, onlyNext = false });
        var tested = await host.RequestAsync("execHangar.test");
        var overlay = await host.RequestAsync("execHangar.gameOverlay.pin", new { schemaVersion = 1, position = "topRight" });

        var schedule = read["payload"]!;
        Assert.True(schedule["reliable"]!.GetValue<bool>());
        Assert.Equal("2025.1", schedule["config"]!["version"]!.GetValue<string>());
        var window = schedule["windows"]![0]!;
        Assert.Equal(opened.ToUnixTimeMilliseconds(), window["open"]!.GetValue<DateTimeOffset>().ToUnixTimeMilliseconds());
        Assert.Equal(100, window["cycle"]!.GetValue<long>());
        Assert.Equal(1, saved["payload"]!["revision"]!.GetValue<int>());
        Assert.Equal(10, saved["payload"]!["reminders"]!["beforeOpenMinutes"]!.GetValue<int>());
        Assert.Equal("execHangar.conflict", Code(stale));
        Assert.Equal("manual", started["payload"]!["monitoringSource"]!.GetValue<string>());
        Assert.Equal(2, started["payload"]!["revision"]!.GetValue<int>());
        // Off Windows there is no desktop to show the test card, nor an in-game overlay.
        Assert.Equal("unavailable", tested["payload"]!["deliveryState"]!.GetValue<string>());
        Assert.Equal("execHangar.overlay_unavailable", Code(overlay));
        // Read, save, start, test and pin together made a single request to the server.
        Assert.Equal(1, server.Requests);
    }

    [Fact]
    public async Task AStaleScheduleIsKeptButNothingIsWatchedOnIt()
    {
        using var server = new ConfigServer(() => Config(DateTimeOffset.UtcNow.AddMinutes(-20), stale: true));
        await using var host = await HostConnection.StartAsync(configure: settings => settings with { ApiBase = server.Base });

        var read = await host.RequestAsync("execHangar.refresh");
        // Starting continuous watching on a stale schedule is refused as not ready.
        var started = await host.RequestAsync("execHangar.continuous", new { schemaVersion = 1, expectedRevision = 0 });
        // An unknown extra field makes the whole read invalid.
        var unknown = await host.RequestAsync("execHangar.read", new { schemaVersion = 1, extra = true });

        Assert.False(read["payload"]!["reliable"]!.GetValue<bool>());
        Assert.True(read["payload"]!["config"]!["stale"]!.GetValue<bool>());
        Assert.Equal("execHangar.not_ready", Code(started));
        Assert.Equal("execHangar.invalid_request", Code(unknown));
    }

    // ---- mission records from the game's logs ----

    private static string Line(DateTimeOffset at, string text) => $"<{at:yyyy-MM-ddTHH:mm:ss.fff}Z> [Notice] {text}";

    /// <summary>
    /// The handle in this sign-in line is what ties the missions that follow in the same file to a
    /// player.
    /// </summary>
    private static string SignIn(DateTimeOffset at, string handle) =>
        Line(at, $"<Legacy login response> User Login Success - nickname=\"{handle}\" playerGEID=1234567 [Team_GameServices][Login]");

    private static string Marker(DateTimeOffset at, Guid mission, string definition) => Line(at,
        $"<CLocalMissionPhaseMarker::CreateMarker> Creating objective marker: missionId [{mission}], generator [Hauling], contract [Hauling_Stanton], contractDefinitionId [{definition}] [Team_MissionFeatures][Missions]");

    /// <summary>
    /// The completion type decides whether a mission counts. Only "Complete" endings are found, so
    /// the "Fail" ending adds nothing.
    /// </summary>
    private static string End(DateTimeOffset at, string mission, string completion) => Line(at,
        $"<EndMission> Ending mission for player. MissionId[{mission}] Player[Pilot_One] PlayerId[1234567] CompletionType[{completion}] Reason[Done] [Team_MissionFeatures][Missions]");

    /// <summary>
    /// The whole Response is serialized with the bridge's JSON options, so status, payload and
    /// error read as they do in host replies.
    /// </summary>
    private static async Task<JsonNode> DispatchAsync(IBridgeRequestDispatcher dispatcher, string name, object payload)
    {
        var reply = await dispatcher.DispatchAsync(Request(name, payload));
        return JsonSerializer.SerializeToNode(reply.Response, BridgeProtocol.JsonOptions)!;
    }

    [Fact]
    public async Task MissionRecordsNeedASignedInAccount()
    {
        await using var host = await HostConnection.StartAsync();

        var summary = await host.RequestAsync("missionRecords.summary");
        var import = await host.RequestAsync("missionRecords.importStart");

        // Without an account, both the summary and the import start are refused, and the summary
        // gives signedOut as its reason.
        Assert.Equal("missionRecords.unavailable", Code(summary));
        Assert.Equal("signedOut", summary["payload"]!["reason"]!.GetValue<string>());
        Assert.Equal("missionRecords.unavailable", Code(import));
    }

    /// <summary>
    /// The start has no signed-in account here, so the runtime is made as the program makes it
    /// for one: its account, its verified handle and a bound game log in a folder made here.
    /// </summary>
    [Fact]
    public async Task AnImportFindsTheHandlesFinishedMissionsInTheLogAndItsBackups()
    {
        var day = new DateTimeOffset(2024, 1, 10, 12, 0, 0, TimeSpan.Zero);
        var definition = Guid.NewGuid().ToString();
        Guid first = Guid.NewGuid(), failed = Guid.NewGuid(), second = Guid.NewGuid(), other = Guid.NewGuid();
        // In a.log, Pilot_One completes first in 330 seconds, from the marker at 1 minute to the
        // end at 6 minutes 30. The failed mission ends with "Fail". Every line in b.log belongs to
        // another handle.
        Write(Path.Combine("LIVE", "logbackups", "a.log"), string.Join("\n", SignIn(day, "Pilot_One"),
            Marker(day.AddMinutes(1), first, definition), End(day.AddMinutes(6).AddSeconds(30), first.ToString(), "Complete"),
            Marker(day.AddMinutes(10), failed, definition), End(day.AddMinutes(20), failed.ToString(), "Fail")));
        Write(Path.Combine("LIVE", "logbackups", "b.log"), string.Join("\n", SignIn(day, "Someone_Else"),
            Marker(day.AddMinutes(1), other, definition), End(day.AddMinutes(2), other.ToString(), "Complete")));
        // The malformed line names no mission the code accepts and adds nothing.
        var log = Write(Path.Combine("LIVE", "Game.log"), string.Join("\n", SignIn(day.AddDays(1), "pilot_one"),
            Marker(day.AddDays(1).AddMinutes(1), second, definition), End(day.AddDays(1).AddMinutes(4), "not-a-mission", "Complete"),
            End(day.AddDays(1).AddMinutes(4), second.ToString(), "Complete")));
        // The account with generation 1 and the handle Pilot_One stand for the signed-in, verified
        // player. The last provider binds Game.log, and the logbackups folder beside it is scanned
        // as well.
        var owner = new BridgeAccountContext("local", "https://accounts.example", "subject-1");
        await using var runtime = new Support.MissionRecordsRuntime(new Support.LocalMissionRecords(Path.Combine(_game, "data")),
            () => (owner, 1), static () => null, static () => "Pilot_One", () => log);

        // The first import scans three files, finds two completed missions and adds both. The
        // second import finds the same two already known. Both missions share one definition and
        // form one group with a count of 2. The lowercase handle in Game.log still matches, and
        // its 180-second run beats 330.
        var scan = await ImportAsync(runtime);
        var again = await ImportAsync(runtime);
        var summary = await DispatchAsync(runtime, "missionRecords.summary", new { schemaVersion = 1 });

        Assert.Equal("done", scan["phase"]!.GetValue<string>());
        Assert.Equal((3, 0, 2, 2, 0), Result(scan["result"]!));
        Assert.Equal((3, 0, 2, 0, 2), Result(again["result"]!));
        var group = Assert.Single(summary["payload"]!["groups"]!.AsArray())!;
        Assert.Equal(definition, group["definitionId"]!.GetValue<string>());
        Assert.Equal(2, group["count"]!.GetValue<int>());
        Assert.Equal(180, group["soloFastestSeconds"]!.GetValue<double>());
    }

    /// <summary>
    /// The tuple order is files scanned, files skipped, completed found, added and already known,
    /// as the Assert.Equal tuples above read.
    /// </summary>
    private static (int, int, int, int, int) Result(JsonNode result) => (result["filesScanned"]!.GetValue<int>(),
        result["filesSkipped"]!.GetValue<int>(), result["completedFound"]!.GetValue<int>(), result["added"]!.GetValue<int>(),
        result["alreadyKnown"]!.GetValue<int>());

    /// <summary>
    /// The import is polled every 25 ms, up to 200 times, which is about five seconds. Any phase
    /// other than discovering or reading ends the wait and is returned. Otherwise a
    /// TimeoutException fails the test.
    /// </summary>
    private static async Task<JsonNode> ImportAsync(IBridgeRequestDispatcher runtime)
    {
        var started = await DispatchAsync(runtime, "missionRecords.importStart", new { schemaVersion = 1 });
        var id = started["payload"]!["scanId"]!.GetValue<string>();
        for (var i = 0; i < 200; i++)
        {
            var read = (await DispatchAsync(runtime, "missionRecords.importRead", new { schemaVersion = 1, scanId = id }))["payload"]!;
            if (read["phase"]!.GetValue<string>() is not ("discovering" or "reading")) return read;
            await Task.Delay(25);
        }
        throw new TimeoutException();
    }

    [Fact]
    public async Task AnotherScanIdIsNotFoundAndExtraFieldsAreRefused()
    {
        // The log provider returns null, so no game log is bound.
        var owner = new BridgeAccountContext("local", "https://accounts.example", "subject-1");
        await using var runtime = new Support.MissionRecordsRuntime(new Support.LocalMissionRecords(Path.Combine(_game, "data")),
            () => (owner, 1), static () => null, static () => "Pilot_One", static () => null);

        // A scan id that was never started is not found, and a summary sent with an extra scanId
        // field is refused.
        var unknown = await DispatchAsync(runtime, "missionRecords.importRead", new { schemaVersion = 1, scanId = Guid.NewGuid().ToString("N") });
        var extra = await DispatchAsync(runtime, "missionRecords.summary", new { schemaVersion = 1, scanId = Guid.NewGuid().ToString("N") });
        var failed = await ImportAsync(runtime);

        Assert.Equal("missionRecords.not_found", Code(unknown));
        Assert.Equal("missionRecords.invalid_request", Code(extra));
        // Without a bound game log the scan fails.
        Assert.Equal("failed", failed["phase"]!.GetValue<string>());
    }

    // ---- the journal of the running game ----

    /// <summary>
    /// Off Windows no game process runs, so the feed is given a probe that reports the game
    /// running on a log made here, as the process source would on Windows.
    /// </summary>
    [Fact]
    public async Task TheJournalFollowsTheRunningGamesSelectedLog()
    {
        // The log opens with one location line from five minutes ago. A line with a raw Latin-1
        // 0xFF byte follows, and it must produce no event.
        var now = DateTimeOffset.UtcNow.AddMinutes(-5);
        var log = Write(Path.Combine("LIVE", "Game.log"), Line(now, "<RequestLocationInventory> Player[Pilot_One] Location[Stanton1_Lorville_Hospital]") + "\n");
        File.AppendAllText(log, "<broken \u00ff line\n", System.Text.Encoding.Latin1);
        var session = new Presence.GameProcessSession("running", log, now, "41:1");
        var entries = new List<Support.LocalEventEntry>();
        using var journal = new Support.LocalGameEventJournal(new GarreRa.Core.Parsing.GameLogEventParser());
        // The subscription appends each new journal entry to the list in the order it arrives.
        using var subscription = journal.SubscribeNewEntries(entries.Add);
        await using var feed = new Support.LocalGameEventFeed(journal, () => session, () => log);

        // The first sample sees the game running and reads the existing line. The second picks up
        // the appended line, and the third finds nothing new. After the session turns to
        // notRunning, the last sample gives GameStopped, which gives the asserted order.
        feed.Sample();
        File.AppendAllText(log, Line(now.AddMinutes(1), "<RequestLocationInventory> Player[Pilot_One] Location[Stanton2_Orison_Shop]") + "\n");
        feed.Sample();
        feed.Sample();
        session = new("notRunning", null, null, null);
        feed.Sample();

        Assert.Equal(["GameStarted", "PlayerLocationChanged", "PlayerLocationChanged", "GameStopped"], entries.Select(e => e.EventType));
        // Location entries are titled with localized place names, in Chinese here.
        Assert.Equal(["位置：罗威尔", "位置：奥里森"], entries.Where(e => e.Category == "location").Select(e => e.Title));
    }
}
