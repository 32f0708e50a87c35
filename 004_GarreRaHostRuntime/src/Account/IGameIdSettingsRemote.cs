/*
 * Declares asynchronous remote operations that read game-ID settings, save them, save a display
 * callsign and retry display sync. Each call is scoped to an account context and generation and
 * can be cancelled. The two save calls also pass a revision and an identity stamp. Every result
 * comes back as an untyped object.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarreRa.HostRuntime.Browser;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

internal interface IGameIdSettingsRemote
{
    Task<object> ReadGameIdAsync(BridgeAccountContext owner, long generation,
        CancellationToken token);
    Task<object> SaveGameIdAsync(BridgeAccountContext owner, long generation,
        long revision, string stamp, int locations, CancellationToken token);
    Task<object> SaveDisplayCallsignAsync(BridgeAccountContext owner,
        long generation, long revision, string stamp, string callsign,
        CancellationToken token);
    Task<object> RetryDisplaySyncAsync(BridgeAccountContext owner,
        long generation, bool automatic, CancellationToken token);
    /// <summary>
    /// A default interface member: an implementation that does not override it reports zero.
    /// </summary>
    long HkCallsignConfirmations => 0;
}
