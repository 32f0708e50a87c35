/*
 * Outcomes for writing visitor gameplay time, and a contract that reports whether an account
 * context and generation are supported and writes a visitor gameplay time value for them.
 */
using GarreRa.NativeBridge;

namespace GarreRa.HostRuntime.Presence;

public enum VisitorGameplayTimeOutcome
{
    Ok,
    Invalid,
    StaleRevision,
    AuthorizationRejected,
    Unavailable,
    TemporaryFailure,
    ProtocolError
}

public interface IVisitorGameplayTimeRemote
{
    bool Supports(BridgeAccountContext owner, long generation);

    Task<VisitorGameplayTimeResult> WriteAsync(
        BridgeAccountContext owner,
        long generation,
        VisitorGameplayTime value,
        CancellationToken token);
}
