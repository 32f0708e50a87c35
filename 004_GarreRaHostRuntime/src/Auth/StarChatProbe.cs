/*
 * Names the phases of a session probe and the kinds of snapshot it can record.
 */
namespace GarreRa.HostRuntime.Auth;

internal enum SessionProbePhase
{
    Ticket,
    Connect,
    Heartbeat
}

internal enum SessionProbeSnapshot
{
    ValidatedResponse,
    AcceptedByHost
}
