/*
 * Checks that binding the active overlay preset's sources to fleet mode makes the frames handed to
 * a recording overlay runtime list fleet members. Each test starts the web API stub, registers a
 * fleet, starts pilot hosts and calls BindToFleetAsync for the lead. It then polls runtime.Given
 * under a lock every 200 ms until a matching frame appears, and throws TimeoutException at the
 * deadline. In the first test the editor signs in before the binding; in the second it signs in
 * after the binding is in place.
 */
using System.Text.Json.Nodes;
using GarreRa.HostRuntime.Host;
using GarreRa.HostRuntime.Overlay;
using static GarreRa.HostRuntime.Tests.AccountTests;
using static GarreRa.HostRuntime.Tests.OfficialFleetTests;

namespace GarreRa.HostRuntime.Tests;

/// <summary>The overlay's rosters: the module sources of the active preset are read for the signed-in account and reach the overlay runtime.</summary>
public sealed class OverlayRosterTests
{
    [Fact]
    public async Task A_preset_bound_to_the_fleet_hands_the_overlay_the_fleets_members_who_use_the_app()
    {
        await using var stub = await WebApiStub.StartAsync();
        await RegisterFleetAsync(stub);
        await using var editor = await PilotAsync(stub, "Vega_Editor");
        await editor.RequestAsync("officialFleet.getCurrent");
        // Only the lead's host gets this runtime through DesktopParts.Overlay, so only the lead's
        // overlay deliveries are observed.
        var runtime = new InformationOverlayTests.Runtime();
        await using var lead = await PilotAsync(stub, "Nova_Lead", new DesktopParts { Overlay = runtime });
        await lead.RequestAsync("officialFleet.getCurrent");

        Assert.Equal("ok", Text((await BindToFleetAsync(lead))["status"]));

        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            InformationOverlayModuleFrame? frame;
            // The lock is held while querying because the host keeps adding to Given during
            // polling. Only workspaces whose binding mode is Fleet count, and the latest one
            // carrying a non-null module frame is taken.
            lock (runtime.Given) frame = runtime.Given.Where(given => given.Workspace.Sources?.Binding.Mode == Core.Overlay.OverlaySourceMode.Fleet)
                .Select(given => given.Workspace.Modules?.Frame).LastOrDefault(f => f is not null);
            // No fleet-bound frame yet: wait 200 ms and look again.
            if (frame is null) continue;
            var members = frame.Modules[Core.Overlay.OverlaySourceModule.Members];
            // The members module must be sourced from the fleet's organization key, not from a
            // personal source.
            Assert.Equal("organization:GRA", members.Source.Key);
            var roster = members.Snapshot.Community!.Members;
            // The editor appears as another member (IsSelf false) with appOnline presence, and the
            // lead appears as itself.
            Assert.Contains(roster, m => m is { Callsign: "Vega_Editor", IsSelf: false, Presence: "appOnline" });
            Assert.Contains(roster, m => m is { Callsign: "Nova_Lead", IsSelf: true });
            return;
        }
        // Reached only when 20 s pass without any fleet-bound frame.
        throw new TimeoutException();
    }

    [Fact]
    public async Task A_member_signing_in_later_reaches_the_overlay_while_the_preset_is_bound_to_the_fleet()
    {
        await using var stub = await WebApiStub.StartAsync();
        await RegisterFleetAsync(stub);
        var runtime = new InformationOverlayTests.Runtime();
        await using var lead = await PilotAsync(stub, "Nova_Lead", new DesktopParts { Overlay = runtime });
        await lead.RequestAsync("officialFleet.getCurrent");
        await BindToFleetAsync(lead);

        await using var editor = await PilotAsync(stub, "Vega_Editor");
        await editor.RequestAsync("officialFleet.getCurrent");

        // The editor signs in only after the binding, so its presence has to reach an already
        // bound preset; the deadline here is 30 s.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(200))
        {
            // Any frame counts, without filtering on binding mode. The null-conditional chain
            // compared with true treats a missing snapshot or community as no match rather than
            // throwing.
            lock (runtime.Given)
                if (runtime.Given.Select(given => given.Workspace.Modules?.Frame).OfType<InformationOverlayModuleFrame>()
                    .Any(frame => frame.Modules[Core.Overlay.OverlaySourceModule.Members].Snapshot?.Community?.Members
                        .Any(m => m is { Callsign: "Vega_Editor", Presence: "appOnline" }) == true))
                    return;
        }
        throw new TimeoutException();
    }

    /// <summary>Shows the members module and binds the active preset's sources to the fleet.</summary>
    private static async Task<JsonNode> BindToFleetAsync(Pilot lead)
    {
        // One workspace read supplies both the revision and the active preset id used by the two
        // writes.
        var read = (await lead.Host.RequestAsync("overlay.workspace.read", null, lead.Generation))["payload"]!;
        // The settings update is sent at the read revision, and the mutation at that revision plus
        // one because the update advances it. For example, a read revision of 4 gives an update at
        // 4 and a mutation sent with 5.
        await lead.Host.RequestAsync("overlay.settings.update",
            new { schemaVersion = 1, revision = read["revision"]!.GetValue<long>(), settings = new { showMembers = true } }, lead.Generation);
        // The sources switch the binding to fleet mode, with empty module overrides and no chat
        // sources.
        return await lead.Host.RequestAsync("overlay.workspace.mutate", new
        {
            schemaVersion = 1, revision = read["revision"]!.GetValue<long>() + 1, kind = "configurePresetSources",
            presetId = Text(read["activePresetId"]),
            sources = new { binding = new { mode = "fleet" }, modules = new { }, chatSources = Array.Empty<object>() },
        }, lead.Generation);
    }
}
