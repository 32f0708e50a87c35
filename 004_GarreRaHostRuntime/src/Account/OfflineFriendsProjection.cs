/*
 * Names the outcomes of an offline friends read and the checkpoints that a member read passes
 * through.
 */
using System.Text.Json;
using GarreRa.HostRuntime.Account;
using GarreRa.HostRuntime.Auth;
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Account;

/// <summary>
/// Abandoned is 0, so an unset outcome reads as Abandoned.
/// </summary>
internal enum OfflineFriendsReadOutcome
{
    Abandoned,
    Success,
    Transient,
    Rejected,
    ConfirmedWrite,
    Unchanged,
    Abort
}

/// <summary>
/// None is 0 and is the default checkpoint.
/// </summary>
internal enum MemberReadCheckpoint
{
    None,
    OwnerFence,
    Bootstrap,
    RegisteredPage,
    G1Read,
    G1Deadline,
    Relay,
    Materialize
}
