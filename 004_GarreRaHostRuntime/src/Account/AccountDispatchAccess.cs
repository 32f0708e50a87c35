/*
 * Describes how a dispatched account operation may run; Barrier is exclusive, not reorderable, and
 * at normal priority.
 */
using System.Threading.Channels;
using System.Collections.Concurrent;

namespace GarreRa.HostRuntime.Account;

internal readonly record struct AccountDispatchAccess(
    bool Shared,
    bool Reorderable,
    AccountDispatchPriority Priority)
{
    internal static AccountDispatchAccess Barrier => new(false, false, AccountDispatchPriority.Normal);
}
