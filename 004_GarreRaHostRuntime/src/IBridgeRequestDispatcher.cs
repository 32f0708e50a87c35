using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Achievements;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Calibration;
using GarreRa.HostRuntime.Capture;
using GarreRa.HostRuntime.Communities;
using GarreRa.HostRuntime.Diagnostics;
using GarreRa.HostRuntime.Events;
using GarreRa.HostRuntime.Friends;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.HealthReading;
using GarreRa.HostRuntime.Inventory;
using GarreRa.HostRuntime.LegacyRelay;
using GarreRa.HostRuntime.Logbook;
using GarreRa.HostRuntime.Messages;
using GarreRa.HostRuntime.Notifications;
using GarreRa.HostRuntime.Privacy;
using GarreRa.HostRuntime.Settings;
using GarreRa.HostRuntime.Update;
using GarreRa.HostRuntime.Voice;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime;

/// <summary>
/// Replies come back two ways: DispatchAsync returns a batch for each request, and EventReady
/// pushes single envelopes. Disposable, so its owner must dispose it.
/// </summary>
public interface IBridgeRequestDispatcher : IDisposable
{
    /// <summary>
    /// EventReady is nullable, so raise it only through a null check.
    /// </summary>
    event Action<BridgeEnvelope>? EventReady;

    ValueTask<BridgeDispatchBatch> DispatchAsync(
        BridgeEnvelope request,
        CancellationToken cancellationToken = default);
}
