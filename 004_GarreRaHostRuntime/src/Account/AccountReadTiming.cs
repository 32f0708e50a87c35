/*
 * Timing hooks for account reads that do nothing: Begin and Measure return null, and Dispose,
 * Returned and the checkpoint hooks are empty.
 */
using System.Diagnostics;

namespace GarreRa.HostRuntime.Account;

internal sealed class AccountReadTiming : IDisposable
{
    internal static AccountReadTiming? Begin(string name) => null;

    /// <summary>
    /// The Conditional attributes drop calls to these methods unless the calling code defines
    /// GARRERA_SESSION_PROBE or GARRERA_MEMBER_READ_PROBE.
    /// </summary>
    [Conditional("GARRERA_SESSION_PROBE"), Conditional("GARRERA_MEMBER_READ_PROBE")]
    internal static void Checkpoint(MemberReadCheckpoint checkpoint) { }

    [Conditional("GARRERA_SESSION_PROBE"), Conditional("GARRERA_MEMBER_READ_PROBE")]
    internal static void G1Failure(Exception error) { }

    [Conditional("GARRERA_SESSION_PROBE"), Conditional("GARRERA_MEMBER_READ_PROBE")]
    internal static void Response(string name, string status, string code) { }

    internal static Measurement? Measure(AccountReadPhase phase) => null;
    public void Dispose() { }

    internal sealed class Measurement : IDisposable
    {
        internal void Returned() { }
        public void Dispose() { }
    }
}
