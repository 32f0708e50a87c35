/*
 * Holds two remote contracts for shared activity events. One writes a batch of events tagged with
 * an action, revision, session and sequence and returns a receipt. The other reads event sharing
 * state and saves it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using GarreRa.HostRuntime;
using GarreRa.HostRuntime.Auth;
using GarreRa.HostRuntime.Hangar;
using GarreRa.HostRuntime.Privacy;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal interface IEventFeedRemote
{
    Task<EventFeedReceipt> WriteEventFeedAsync(
        BridgeAccountContext owner,
        long generation,
        string action,
        long revision,
        string session,
        long sequence,
        Core.Events.SharedActivityEvent[] events,
        CancellationToken token);
}

internal interface IEventSharingRemote
{
    Task<EventSharingRemoteSnapshot> ReadEventsAsync(
        BridgeAccountContext owner,
        long generation,
        CancellationToken token);

    /// <summary>
    /// A save carries an expected revision, an operation id, the publication flag and the sharing
    /// preferences, and returns the resulting snapshot.
    /// </summary>
    Task<EventSharingRemoteSnapshot> SaveEventsAsync(
        BridgeAccountContext owner,
        long generation,
        long expectedRevision,
        string operationId,
        bool publicationEnabled,
        Core.Events.SharedEventPreferences settings,
        CancellationToken token);
}
